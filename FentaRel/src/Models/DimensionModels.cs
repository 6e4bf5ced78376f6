using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    // ── DimensionModels.cs ───────────────────────────────────────────────────
    // Everything Dimension From Walls needs to carry from its setup window into
    // its engine runs.

    /// <summary>
    /// Which direction(s) to place dimensions.
    ///   X          — dimensions running left/right (X-axis) only.
    ///   Y          — dimensions running up/down  (Y-axis) only.
    ///   Both       — dimensions in both X and Y directions simultaneously.
    ///   Aligned    — dimensions aligned to the selected wall face (wall-aligned mode).
    /// </summary>
    public enum DimDirection
    {
        X       = 0,
        Y       = 1,
        Both    = 2,
        Aligned = 3
    }

    public class DimensionSettings
    {
        public bool UseLinkedModel        { get; set; } = false;
        public bool IncludeHostWithLink   { get; set; } = false;

        /// <summary>How connector / center-point dimensions anchor — see DimAnchorMode.</summary>
        public DimAnchorMode AnchorMode   { get; set; } = DimAnchorMode.Connectors;

        /// <summary>
        /// InvalidElementId means no link is picked; meaningful only when UseLinkedModel is set.
        /// </summary>
        public ElementId LinkInstanceId   { get; set; } = ElementId.InvalidElementId;
        public DimDirection Direction     { get; set; } = DimDirection.Both;

        /// <summary>
        /// When true, all visible elements in the active view are included.
        /// When false, only SelectedIds are processed.
        /// </summary>
        public bool EntireView            { get; set; } = true;
        /// <summary>
        /// Read only when EntireView is false.
        /// </summary>
        public List<ElementId> SelectedIds { get; set; } = new List<ElementId>();
        public List<ElementId> PickedWallIds { get; set; } = new List<ElementId>();
        public DimGrouping Grouping       { get; set; } = DimGrouping.Runs;
        public DimRunLayout RunLayout     { get; set; } = DimRunLayout.Lines;
        public DimWallReference WallReference { get; set; }
        public DimRefType RefType         { get; set; } = DimRefType.Walls;
        public DimMode Mode               { get; set; }

        /// <summary>
        /// Dimension color as an sRGB tuple, or null to leave Revit's default
        /// black.
        /// </summary>
        public (byte R, byte G, byte B)? DimensionColor { get; set; }

        // ── Part-type inclusion filters ────────────────────────────────────────
        // Each flag gates whether elements of a given MEP category are handed to
        // the dimension engine at all.  All but equipment default to true.
        public bool IncludeFabParts       { get; set; } = true;
        public bool IncludePipes          { get; set; } = true;
        public bool IncludeDucts          { get; set; } = true;
        public bool IncludeFittings       { get; set; } = true;
        public bool IncludeAccessories    { get; set; } = true;
        /// <summary>
        /// Equipment is the one category left out by default.
        /// </summary>
        public bool IncludeEquipment      { get; set; } = false;

        // ── Per-segment slope filter (applies to the whole selection) ──────────
        public bool IncludeHorizontal     { get; set; } = true;
        public bool IncludeSloped         { get; set; } = true;
        public bool IncludeVertical       { get; set; } = true;

        // ── Layout point options ───────────────────────────────────────────────
        // The bundled FF_Point family next to the add-in, falling back to the
        // shared family database path.
        public string LayoutFamilyPath { get; set; } =
            ResolveBundledLayoutFamily();

        private static string ResolveBundledLayoutFamily()
        {
            try
            {
                // GetDirectoryName can return null for a root path, hence the empty fallback.
                string dir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                string p = System.IO.Path.Combine(dir, "Families", "Trimble", "FF_Point.rfa");
                if (System.IO.File.Exists(p)) return p;
                // The bundled family is preferred; the fixed network path is returned without
                // checking that it exists.
                return @"O:\Database\Documents\Projects\Revit Family Database\Trimble\FF_Point.rfa";
            }
            catch { return ""; }
        }

        public double MaxPullDistance     { get; set; } = 30.0;  // feet (post-processing proximity window)
        public double ClusterTolerance    { get; set; } = 0.5;   // feet (parallel-run clustering window)

        /// <summary>True to place layout-point dimensions.</summary>
        public bool UseLayoutPoints { get; set; }

        /// <summary>True when only layout points are placed.</summary>
        public bool LayoutPointsOnly { get; set; }

        /// <summary>
        /// Layout-point compatibility.  Layout point dimensions support X/Y/Both,
        /// one reference model and wall centerlines.  Returns a user-facing reason
        /// when an option is impossible, otherwise null.
        /// </summary>
        public string LayoutPointCompatibilityError()
        {
            // No error when layout points are off, or when only layout points are placed.
            if (!UseLayoutPoints || LayoutPointsOnly) return null;
            // Layout-point dimensions need a single reference model, X/Y/Both direction and
            // centerline walls; any other choice returns the message.
            if (Direction == DimDirection.Aligned || IncludeHostWithLink || WallReference != DimWallReference.Centerline)
                return "Layout point dimensions support X/Y/Both, one reference model, and wall centerlines. Turn off Use Layout Points to use Aligned, active + linked references, wall faces or core references; or choose the supported layout-point settings.";
            return null;
        }
    }
}
