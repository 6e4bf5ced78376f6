/*
 * Five clash targets; the enum's default value is Structure, its first member.
 */
namespace FentaRel.Models
{
    public enum MagicClashType
    {
        Structure,
        Ceiling,
        OtherDuct,
        Pipe,
        CableTray
    }
}
