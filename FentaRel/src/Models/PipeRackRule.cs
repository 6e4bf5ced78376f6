/*
 * One pipe-rack rule: the pipe sizes and counts it covers, the spacing and span limits, and how
 * struts, clamps and embeds are sourced. PipeRackSettings.GetRule treats MinSizeInches as
 * inclusive and MaxSizeInches as exclusive, and uses SystemNameFilter as a case-insensitive
 * substring match.
 */
namespace FentaRel.Models {
    public class PipeRackRule {
        public string Name { get; set; } = "";
        public string SystemNameFilter { get; set; } = "";
        public double MinSizeInches { get; set; } = 0.5;
        public double MaxSizeInches { get; set; } = 12.0;
        public int MinPipeCount { get; set; } = 2;
        public int MaxPipeCount { get; set; } = 6;
        public double MaxPipeSpacingFeet { get; set; } = 4.0;
        public double ElevationToleranceInches { get; set; } = 4.0;
        public double MaxSpanFeet { get; set; } = 8.0;

        public string Source { get; set; } = "Family";
        public int? StrutServiceId { get; set; }
        public string StrutName { get; set; } = "";

        public int? StrutPaletteIndex { get; set; }
        public int? StrutButtonIndex { get; set; }
        public bool UseSeparateClamps { get; set; }

        public string DirectShapeRecipeId { get; set; } = "";
        public double DirectShapeRodLengthInches { get; set; } = 24.0;

        public string ClampName { get; set; } = "";
        public string EmbedName { get; set; } = "";
    }
}
