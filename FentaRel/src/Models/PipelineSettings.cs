/*
 * Options for a pipeline pass: which view is active, and how original elements are treated
 * afterwards.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FentaRel.Models {
    public class PipelineSettings {
        public ElementId ActiveViewId { get; set; } = ElementId.InvalidElementId;
        public bool KeepOriginalsForQA { get; set; } = false;
        public bool AlwaysExportCsv { get; set; } = true;
        public bool GhostOriginalsInsteadOfDelete { get; set; } = false;
    }
}
