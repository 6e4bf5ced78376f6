/*
 * Two dimension modes; the enum's default value is Continuous, its first member.
 */
namespace FentaRel.Models
{
    public enum DimMode
    {
        Continuous,
        Baseline
    }
}
