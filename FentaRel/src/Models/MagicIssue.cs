/*
 * Describes one issue found in a scan: the element, its type and severity, a text description, a
 * suggested fix, and the outcome of any fix attempt. Enums serialize as their names, so saved JSON
 * stays readable.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace FentaRel.Models {
    public class MagicIssue {
        public int RowIndex { get; set; }
        [JsonIgnore] public ElementId ElementId { get; set; }
        [JsonProperty("ElementId")]
        public int ElementIdValue { get => (int)(ElementId?.Value ?? -1L); set => ElementId = new ElementId(value); }
        public string ElementDescription { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MagicIssueType IssueType { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MagicIssueSeverity Severity { get; set; }
        public string Description { get; set; }
        public string SuggestedFix { get; set; }
        /// <summary>
        /// The point is not saved, so an issue read back from JSON has a null Location.
        /// </summary>
        [JsonIgnore]
        public XYZ Location { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MagicFixStatus FixStatus { get; set; }
        public string FixNote { get; set; }
        public bool CanAutoFix { get; set; }
    }
}
