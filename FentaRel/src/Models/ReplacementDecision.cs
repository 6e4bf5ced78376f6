/*
 * Three decisions; the enum's default value is Pending, its first member.
 */
namespace FentaRel.Models
{
    public enum ReplacementDecision
    {
        Pending,
        Apply,
        Skip
    }
}
