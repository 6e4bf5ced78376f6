using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    // ── AssemblyModels.cs ─────────────────────────────────────────────────────
    // Data models for the Smart Spools — Pick Your Pieces wizard.

    /// <summary>Category of a single fitting step in the 11-step mid-pipe assembly.</summary>
    public enum AssemblyCategory
    {
        /// <summary>
        /// Enum order is not step order; steps come from the assembly sequence, not these values.
        /// </summary>
        LeadingStub,    // step 1 — short mid8 with downstop, auto-placed
        Reducer,        // steps 2, 7, 10 — System Reducer auto-placement
        MidPipe,        // steps 5, 8 — mid8 Male → Female
        DrillPipe,      // steps 3, 4 — 1-ft drill slices
        Elbow,          // steps 6, 9, 11 — 90° elbows
        TapCut,         // cut logic passes, no user family pick
    }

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
