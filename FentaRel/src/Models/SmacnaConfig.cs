/*
 * Plain settings objects that hold duct-layout limits with built-in defaults. SmacnaConfig groups
 * one instance each of the transition, offset, elbow and general rule classes, and each is created
 * when SmacnaConfig is built, so a new config is usable before anything is loaded.
 */
using Newtonsoft.Json;

namespace FentaRel.Models
{
    public class TransitionRules
    {
        /// <summary>
        /// Defaults to 30 degrees, tighter than the 45-degree default in OffsetRules.
        /// </summary>
        public double MaxAngleDeg { get; set; } = 30.0;
        public double MinLengthFactor { get; set; } = 2.5;
        public bool AllowShortTransitions { get; set; } = false;
        public double MaxPercentSizeChangePerFoot { get; set; } = 50.0;
    }

    public class OffsetRules
    {
        public double MaxAngleDeg { get; set; } = 45.0;
        public double MinLegLengthFactor { get; set; } = 1.5;
        public bool AllowDoglegs { get; set; } = true;
    }

    public class ElbowRules
    {
        public bool AllowMiteredElbows { get; set; } = false;
        public double MinRadiusFactor { get; set; } = 1.0;
    }

    public class GeneralDuctRules
    {
        /// <summary>
        /// These limits are in inches, while the other rule classes use degrees, percentages or
        /// unitless factors.
        /// </summary>
        public double MinStraightBetweenFittingsInches { get; set; } = 12.0;
        public double MinTapSpacingInches { get; set; } = 18.0;
        public double MaxAllowedSlopeDegrees { get; set; } = 2.0;
    }

    public class SmacnaConfig
    {
        public TransitionRules Transitions { get; set; } = new TransitionRules();
        public OffsetRules Offsets { get; set; } = new OffsetRules();
        public ElbowRules Elbows { get; set; } = new ElbowRules();
        public GeneralDuctRules General { get; set; } = new GeneralDuctRules();
    }
}
