/*
 * Ten issue types; the default value is TransitionAngle, the first member, and Clash is the last.
 */
namespace FentaRel.Models
{
    public enum MagicIssueType
    {
        TransitionAngle,
        TransitionLength,
        TransitionSizeRate,
        OffsetAngle,
        OffsetLegLength,
        ElbowRadius,
        MinStraight,
        TapSpacing,
        Slope,
        Clash
    }
}
