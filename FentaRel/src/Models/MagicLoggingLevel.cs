/*
 * Four logging levels; the enum's default value is None, its first member.
 */
namespace FentaRel.Models
{
    public enum MagicLoggingLevel
    {
        None,
        Summary,
        Detailed,
        Debug
    }
}
