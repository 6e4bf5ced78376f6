/*
 * Three severities; the enum's default value is Info, its first member.
 */
namespace FentaRel.Models
{
    public enum MagicIssueSeverity
    {
        Info,
        Warning,
        Error
    }
}
