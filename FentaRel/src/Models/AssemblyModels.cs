using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    // ── AssemblyModels.cs ─────────────────────────────────────────────────────
    // Data models for the Smart Spools — Pick Your Pieces wizard.

    /// <summary>A single resolved fitting step within an assembly sequence.</summary>
    public class AssemblyStep
    {
        public AssemblyCategory Category      { get; set; }
        public string           DisplayName   { get; set; }   // for wizard UI results grid
        public ElementId        FamilySymbolId{ get; set; }
        /// <summary>
        /// Sizes are in feet, matching Revit internal units.
        /// </summary>
        public double           UpstreamSizeFt  { get; set; }
        public double           DownstreamSizeFt{ get; set; }
        public bool             IsAutoReducer   { get; set; }
        public bool             HasSizeMismatchWarning { get; set; }
    }
}
