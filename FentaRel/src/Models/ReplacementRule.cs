using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace FentaRel.Models
{
    /// <summary>
    /// Maps a detected pattern (and optionally category, family and an angle range) to the
    /// fabrication fitting that replaces it. Rules come from ReplacementRulesTable's defaults,
    /// ReplacementRules.json, or the service buttons picked in the parts-matching dialog.
    /// </summary>
    public class ReplacementRule
    {
        /// <summary>Detected pattern name; '*' matches any run of characters; empty matches all.</summary>
        public string PatternPattern { get; set; }
        public string CategoryPattern { get; set; }
        public string FamilyPattern { get; set; }
        /// <summary>Inclusive angle limits in degrees; null means no limit.</summary>
        public double? AngleMin { get; set; }
        public double? AngleMax { get; set; }
        /// <summary>CID of the replacement fitting; 0 when any CID will do.</summary>
        public int ReplacementCid { get; set; }
        /// <summary>Name of the replacement ITM / service button.</summary>
        public string ReplacementItm { get; set; }
        public string DisplayName { get; set; }
        public string Reason { get; set; }
        /// <summary>Fabrication service and encoded button key picked for this rule; -1 when none.</summary>
        public int ServiceId { get; set; } = -1;
        public int EncodedButtonKey { get; set; } = -1;
        /// <summary>The service button found in the loaded fabrication configuration.</summary>
        [JsonIgnore]
        public FabricationServiceButton ResolvedButton { get; set; }
        /// <summary>True when the fitting is in the client's fabrication database.</summary>
        public bool ExistsInClientDb { get; set; }

        public override string ToString() => DisplayName ?? ReplacementItm ?? "";
    }
}
