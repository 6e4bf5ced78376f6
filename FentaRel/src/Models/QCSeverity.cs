/*
 * Three severities; the enum's default value is Error, its first member.
 */
namespace FentaRel.Models
{
    public enum QCSeverity
    {
        Error,
        Warning,
        Info
    }
}
