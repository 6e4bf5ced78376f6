/*
 * Duct part types; the default value is Unknown, the first member.
 */
namespace FentaRel.Models
{
    public enum DuctPartType
    {
        Unknown,
        Straight,
        Elbow,
        Transition,
        Offset,
        Tee,
        Cross,
        Cap,
        Other
    }
}
