using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>Whether the element's box reaches into the height range lo..hi.</summary>
        private static bool BBoxIntersectsZ(Element e, double lo, double hi)
        {
            BoundingBoxXYZ bb = null;
            try { bb = e?.get_BoundingBox(null); } catch { }
            return bb != null && bb.Max.Z >= lo && bb.Min.Z <= hi;
        }

        /// <summary>Whether the level plane passes through the floor's slab, give or take a foot.</summary>
        private static bool IsFloorAtSelectedLevelPlane(FloorEntry entry, double levelZ) =>
            entry != null && levelZ >= entry.BottomZ - 1d && levelZ <= entry.TopZ + 1d;
    }
}
