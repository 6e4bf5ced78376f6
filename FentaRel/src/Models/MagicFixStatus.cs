/*
 * Four fix states; the enum's default value is NotAttempted, its first member.
 */
namespace FentaRel.Models
{
    public enum MagicFixStatus
    {
        NotAttempted,
        Applied,
        Failed,
        Skipped
    }
}
