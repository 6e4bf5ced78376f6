/*
 * Adds one MepRun to fa.Mep for each straight duct, pipe, conduit, tray or fabrication run on a
 * level. The band starts at the level's elevation and ends at the next level's elevation, or 20 ft
 * higher. Each run keeps its endpoints, category and system name, plus a size read from its first
 * connector.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class ProjectAnalysisService
    {
        // ── MEP ────────────────────────────────────────────────────────────
        // Straight duct, pipe, conduit and tray runs (native curves and fabrication straights)
        // whose mid-height lies in the level band, as centreline segments with their size.
        private static void CollectMep(Document doc, ElementId levelId, FloorAnalysis fa)
        {
            // A level id that is not a Level gives a band base of 0. When fa.Level is null, the
            // top falls back to the base plus 20 ft.
            var closeLvl = doc.GetElement(levelId) as Level;
            double lvlZ  = closeLvl?.Elevation ?? 0;
            double topZ  = fa.Level?.NextLevelElevFt ?? lvlZ + 20.0;

            var cats = new[]
            {
                BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_Conduit, BuiltInCategory.OST_CableTray,
                BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationPipework,
                BuiltInCategory.OST_FabricationContainment,
            };
            var coll = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(cats));
            foreach (var el in coll)
            {
                // Arcs, splines and point-located parts are skipped; only Line centrelines are
                // stored.
                if (!(el.Location is LocationCurve lc) || !(lc.Curve is Line line)) continue;
                XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                double midZ = 0.5 * (a.Z + b.Z);
                // The band is half-open. With lvlZ 0 and topZ 12, a run centred at Z 12 belongs to
                // the floor above. A run from Z 10 to 16 (midpoint 13) is also skipped, even
                // though part of it lies in this band.
                if (midZ < lvlZ || midZ >= topZ) continue;

                var run = new MepRun
                {
                    Id         = el.Id.IntegerValueCompat(),
                    Category   = el.Category?.Name ?? "",
                    SystemName = el.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString() ?? "",
                    X1 = a.X, Y1 = a.Y, Z1 = a.Z,
                    X2 = b.X, Y2 = b.Y, Z2 = b.Z,
                };
                // Size comes from the first connector: diameter for round ends, width and height
                // otherwise, in feet.
                try
                {
                    // Elements that are neither MEP curves nor fabrication parts get no manager,
                    // and their size fields stay unset.
                    ConnectorManager cm = el is MEPCurve mc ? mc.ConnectorManager : (el as FabricationPart)?.ConnectorManager;
                    // Only the first connector in enumeration order is read. Any exception leaves
                    // the run unsized but still adds it.
                    var c = cm?.Connectors.Cast<Connector>().FirstOrDefault();
                    if (c != null)
                    {
                        // Radius 0.25 ft gives a diameter of 0.5 ft.
                        if (c.Shape == ConnectorProfileType.Round) run.Diameter = c.Radius * 2.0;
                        else { run.Width = c.Width; run.Height = c.Height; }
                    }
                }
                catch { }
                fa.Mep.Add(run);
            }
        }
    }
}
