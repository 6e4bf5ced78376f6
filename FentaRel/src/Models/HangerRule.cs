using System;
using System.Collections.Generic;

namespace FentaRel.Models
{
    /// <summary>
    /// One row in a project's hanger config — selects a fab support button (or, when
    /// <see cref="HangerSource"/> is <c>DirectShape</c>, a bundled solid catalog entry) and
    /// a max span for all pipes that fall within the size range.
    /// </summary>
    public class HangerRule
    {
        public string Name { get; set; } = "";
        public string Category { get; set; } = "Pipe";   // Pipe / Duct / Conduit
        public string FabSupportServiceName { get; set; } = "";   // kept for backward-compat with older configs
        public string FabSupportButtonName { get; set; } = "";    // kept for backward-compat with older configs
        /// <summary>
        /// A list of supports that replaces the two single-name fields above; ResolveSupport still
        /// reads those for older configs.
        /// </summary>
        public System.Collections.Generic.List<FabSupport> Supports { get; set; } = new System.Collections.Generic.List<FabSupport>();
        /// <summary>
        /// Inches for size and feet for span; the code does not enforce that MinSizeInches is at
        /// most MaxSizeInches.
        /// </summary>
        public double MinSizeInches { get; set; }
        public double MaxSizeInches { get; set; }
        public double MaxSpanFeet { get; set; }
        public string SystemNameFilter { get; set; } = "";   // optional comma-separated list

        /// <summary>
        /// Where the hanger geometry comes from: <c>Fabrication</c> or <c>DirectShape</c>.
        /// </summary>
        public string HangerSource { get; set; } = "DirectShape";

        /// <summary>
        /// When <see cref="HangerSource"/> is <c>DirectShape</c>, the catalog id of the selected entry.
        /// </summary>
        public string DirectShapeId { get; set; } = "";

        /// <summary>
        /// When <c>DirectShape</c>, whether the hanger is sized to fit the pipe.
        /// </summary>
        public bool DirectShapeAutoFit { get; set; } = true;

        /// <summary>
        /// <c>nearStructure</c> (default) or <c>centered</c>.
        /// </summary>
        public string DirectShapeSpringLocation { get; set; } = "nearStructure";

        /// <summary>
        /// Structural anchor type; <c>none</c> by default.
        /// </summary>
        public string DirectShapeAnchorType { get; set; } = "none";

        /// <summary>Diameter of the hanger rod.</summary>
        public double DirectShapeRodDiameterInches { get; set; }

        /// <summary>
        /// Needs both DirectShape, in any letter case, and a non-blank id; a DirectShape rule with
        /// no id does not count.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool UsesSolidCatalog => string.Equals(HangerSource, "DirectShape", StringComparison.OrdinalIgnoreCase)
                                        && !string.IsNullOrWhiteSpace(DirectShapeId);

        [Newtonsoft.Json.JsonIgnore]
        public FabSupport MatchedSupport { get; set; }  // populated at apply time

        /// <summary>
        /// Order: the support matched at apply time first, then the first Supports row with a
        /// service or button name, then one built from the legacy fields, else null.
        /// </summary>
        public FabSupport ResolveSupport()
        {
            if (MatchedSupport != null) return MatchedSupport;

            // Fallback — the first non-empty support row.
            if (Supports != null)
            {
                foreach (var s in Supports)
                {
                    // Null rows and rows with both names empty are skipped.
                    if (s != null && (!string.IsNullOrEmpty(s.ServiceName) || !string.IsNullOrEmpty(s.ButtonName)))
                        return s;
                }
            }
            if (!string.IsNullOrEmpty(FabSupportServiceName) || !string.IsNullOrEmpty(FabSupportButtonName))
                return new FabSupport { ServiceName = FabSupportServiceName, ButtonName = FabSupportButtonName };
            return null;
        }

        public override string ToString()
        {
            string s = $"{Category}  {MinSizeInches}\"–{MaxSizeInches}\"  →  {MaxSpanFeet}' max span";
            if (!string.IsNullOrEmpty(SystemNameFilter)) s += $"  (sys:{SystemNameFilter})";
            if (!string.IsNullOrEmpty(FabSupportServiceName)) s += $"  [{FabSupportServiceName}]";
            return s;
        }
    }
}
