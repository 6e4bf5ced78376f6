/*
 * Carries metadata for one hanger catalog entry: its shape id, display name and source, the
 * fabrication service, palette, button and profile it maps to, a SAT file name, category, size in
 * inches and UTC import time.
 */
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    /// <summary>Metadata for a hanger catalog entry.</summary>
    public sealed class HangerCatalogEntry
    {
        public string ShapeId { get; set; }
        public string DisplayName { get; set; }
        public string Source { get; set; }
        public string FabServiceName { get; set; }
        public int FabServiceId { get; set; }
        public int FabPaletteIndex { get; set; }
        public string FabPaletteName { get; set; }
        public int FabButtonIndex { get; set; }
        public string FabButtonName { get; set; }
        public string FabProfileName { get; set; }
        public string SatFileName { get; set; }
        public string Category { get; set; }
        public double SizeInches { get; set; }
        public System.DateTime ImportedUtc { get; set; }
    }
}
