/*
 * Five selection scopes; the enum's default value is DuctsOnly, its first member.
 */
namespace FentaRel.Models
{
    public enum MagicSelectionScope
    {
        DuctsOnly,
        DuctsAndFittings,
        AllMEP,
        OnlyITMs,
        OnlyNonITMs
    }
}
