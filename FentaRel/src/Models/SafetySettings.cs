/*
 * Controls for applying fixes: whether to confirm before fixing, whether to group changes for
 * undo, and how much to log.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace FentaRel.Models {
    public class SafetySettings {
        public bool RequireConfirmationBeforeFix { get; set; } = true;
        public bool CreateUndoGroup { get; set; } = true;

        [JsonConverter(typeof(StringEnumConverter))]
        public MagicLoggingLevel LoggingLevel { get; set; } = MagicLoggingLevel.Detailed;
    }
}
