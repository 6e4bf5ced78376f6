using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.Commands
{
    /// <summary>
    /// Which elements a pipe rack takes: straight native pipes and straight fabrication pipework,
    /// the same test PipeRackService applies to its own input.
    /// </summary>
    internal static class PipeRackFilters
    {
        internal static bool IsPipeLike(Element e)
        {
            if (e is Pipe pipe) return pipe.Location is LocationCurve lc && lc.Curve is Line;
            if (e is FabricationPart fp)
            {
                if (fp.Category == null || fp.Category.Id.Value != (long)BuiltInCategory.OST_FabricationPipework) return false;
                try { return fp.IsAStraight(); }
                catch { return false; }
            }
            return false;
        }
    }
}
