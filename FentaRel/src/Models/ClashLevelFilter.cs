using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    /// <summary>
    /// Filters clash detection results to a set of levels, identified by their
    /// world Z elevations.
    /// </summary>
    public class ClashLevelFilter
    {
        /// <summary>
        /// Vertical band [ZMin, ZMax] in host world coords.  Default is unbounded
        /// (all levels — legacy behaviour).
        /// </summary>
        public double ZMin { get; private set; } = double.NegativeInfinity;
        public double ZMax { get; private set; } = double.PositiveInfinity;

        /// <summary>ElementIds of the specific Revit Level elements which define this band.</summary>
        public IList<ElementId> LevelIds { get; private set; } = new List<ElementId>();

        /// <summary>Display names parallel to LevelIds (e.g. "1AA", "10F").</summary>
        public IList<string> LevelNames { get; private set; } = new List<string>();

        /// <summary>
        /// The filter counts as enabled as soon as either bound is finite, so a band open on one
        /// side still filters.
        /// </summary>
        public bool IsEnabled => !double.IsNegativeInfinity(ZMin) || !double.IsPositiveInfinity(ZMax);

        /// <summary>Pass-through, all clashes classified as relevant.</summary>
        public static ClashLevelFilter All() => new ClashLevelFilter();

        /// <summary>
        /// Build a filter from one or more Revit Level elements.
        ///
        ///   ZMin = minSelected − 2 ft   (clashes just below the lowest picked level)
        ///   ZMax = maxSelected + headroom (clashes up to headroomFeet above the highest)
        /// </summary>
        public static ClashLevelFilter FromLevels(Document doc, IEnumerable<ElementId> levelIds,
                                                  double headroomFeet = 20.0)
        {
            var f = new ClashLevelFilter();
            // A null document or id list yields the unbounded pass-through filter rather than an
            // error.
            if (doc == null || levelIds == null) return f;

            var elevations = new List<double>();
            var ids        = new List<ElementId>();
            var names      = new List<string>();
            const double belowPlane = 2.0; // small negative-Z margin

            foreach (var id in levelIds)
            {
                // Ids that are not Level elements, or do not resolve, are dropped without warning;
                // LevelIds keeps only the accepted ones.
                if (!(doc.GetElement(id) is Level lvl)) continue;
                elevations.Add(lvl.ProjectElevation);
                ids.Add(id);
                names.Add(lvl.Name);
            }
            // If nothing resolved to a Level, the band stays unbounded instead of collapsing to an
            // empty range.
            if (elevations.Count == 0) return f;

            double minE = elevations.Min();
            double maxE = elevations.Max();

            // Example: levels at 0 and 12 ft with the default headroom give a band of -2 ft to 32
            // ft.
            f.ZMin = minE - belowPlane;
            f.ZMax = maxE + headroomFeet;
            f.LevelIds = ids;
            f.LevelNames = names;
            return f;
        }

        /// <summary>True if the bounding box's Z range overlaps the band.</summary>
        public bool BoxInBand(BoundingBoxXYZ bb)
        {
            if (bb == null) return false;
            // A null box is rejected before the enabled check, so even the pass-through filter
            // returns false for it.
            if (!IsEnabled) return true;
            // Touching counts as overlap: a box whose top sits exactly at ZMin is in the band.
            return bb.Max.Z >= ZMin && bb.Min.Z <= ZMax;
        }

        public override string ToString()
        {
            if (!IsEnabled) return "All levels";
            // An enabled band with no names can only come from a filter built outside FromLevels.
            string lvlList = LevelNames.Count == 0
                ? "(custom band)"
                : string.Join(", ", LevelNames);
            return $"{lvlList}  [Z {ZMin:F1}′ → {ZMax:F1}′]";
        }
    }
}
