/*
 * Lays a horizontal conduit trunk along a polyline in a Revit document, then connects a panel and
 * a set of fixtures to it. RouteAlongPath checks its inputs, picks a conduit type and a level, and
 * flattens the spine to the trunk elevation. It creates one conduit per spine segment, then a
 * riser and stub from the panel to the trunk. For each fixture it adds a horizontal branch from
 * its nearest trunk point plus a vertical drop. The closest-point helpers measure in plan only,
 * ignoring Z, and every outcome accumulates in one PathRouteResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using FentaRel.Models;
using FentaRel.Services.Electrical;

namespace FentaRel.Services
{
    /// <summary>
    /// Routes conduits along a polyline.
    /// </summary>
    public class ElectricalPathRouter
    {
        private readonly Document _doc;

        public ElectricalPathRouter(Document doc) => _doc = doc;

        /// <summary>
        /// Early returns leave Ok false. Otherwise Ok is true once any conduit was created, so Ok
        /// can be true while Error holds the first failure met.
        /// </summary>
        public PathRouteResult RouteAlongPath(
            ElementId panelId,
            IList<XYZ> spinePoints,
            IList<ElementId> fixtureIds,
            ElectricalSettings settings)
        {
            var r = new PathRouteResult();
            if (spinePoints == null || spinePoints.Count < 2)
            {
                r.Error = "Spine must have at least 2 points.";
                return r;
            }
            if (fixtureIds == null || fixtureIds.Count == 0)
            {
                r.Error = "No fixtures to route.";
                return r;
            }
            r.SpinePoints = spinePoints.Count;

            var ctypes = new FilteredElementCollector(_doc)
                .OfClass(typeof(ConduitType))
                .Cast<ConduitType>()
                .ToList();
            if (ctypes.Count == 0)
            {
                r.Error = "No ConduitType in project.";
                return r;
            }

            // Conduit type preference is a case-insensitive name match with ConduitTypeName, then
            // the first type whose IsWithFitting is true (a throwing getter counts as false), then
            // the first type collected.
            var cf = ctypes.FirstOrDefault(t => string.Equals(t.Name, settings.ConduitTypeName, StringComparison.OrdinalIgnoreCase))
                     ?? ctypes.FirstOrDefault(t => { try { return t.IsWithFitting; } catch { return false; } })
                     ?? ctypes[0];
            ElementId cfId = cf.Id;

            ElementId levelId = ElementId.InvalidElementId;
            double trunkZ = 0;

            FamilyInstance panel = null;
            // The level comes from the panel first. If the panel is absent or its LevelId is not a
            // Level, the loop below takes the first fixture whose LevelId resolves to a Level.
            if (panelId != null && panelId != ElementId.InvalidElementId)
            {
                panel = _doc.GetElement(panelId) as FamilyInstance;
                if (panel?.LevelId != null && panel.LevelId != ElementId.InvalidElementId)
                {
                    levelId = panel.LevelId;
                    if (_doc.GetElement(levelId) is Level lvl)
                        trunkZ = ProjectLevelElevation.Absolute(lvl, settings.TrunkHeightFt);
                    else
                        levelId = ElementId.InvalidElementId;
                }
            }
            if (levelId == ElementId.InvalidElementId)
            {
                foreach (var fid in fixtureIds)
                {
                    var fe = _doc.GetElement(fid);
                    if (fe?.LevelId != null && fe.LevelId != ElementId.InvalidElementId)
                    {
                        levelId = fe.LevelId;
                        if (_doc.GetElement(levelId) is Level lvl)
                        {
                            trunkZ = ProjectLevelElevation.Absolute(lvl, settings.TrunkHeightFt);
                            break;
                        }
                        // Reset here so a LevelId that is not a Level does not end the search; the
                        // loop moves on to the next fixture.
                        levelId = ElementId.InvalidElementId;
                    }
                }
            }
            if (levelId == ElementId.InvalidElementId)
            {
                r.Error = "No level resolved for routing.";
                return r;
            }

            // Only X and Y of each spine point are kept; Z becomes trunkZ, so the trunk is level
            // whatever heights the input points had.
            var poly = spinePoints.Select(p => new XYZ(p.X, p.Y, trunkZ)).ToList();
            for (int i = 0; i < poly.Count - 1; i++)
            {
                // Consecutive points closer than 0.001 ft, such as duplicates, produce no segment.
                if (poly[i].DistanceTo(poly[i + 1]) < 0.001) continue;
                try
                {
                    var c = Conduit.Create(_doc, cfId, poly[i], poly[i + 1], levelId);
                    if (c != null)
                    {
                        r.ConduitIds.Add(c.Id.Value);
                        r.SegmentsCreated++;
                    }
                }
                catch (Exception ex)
                {
                    // Only the first failure message is kept, and the remaining segments are still
                    // attempted.
                    if (string.IsNullOrEmpty(r.Error))
                        r.Error = "Trunk segment failed: " + ex.Message;
                }
            }

            // Panel drop to nearest point on the spine
            if (panel != null)
            {
                var pp = (panel.Location as LocationPoint)?.Point;
                if (pp != null)
                {
                    int idx;
                    // tap lies at trunkZ because the helper returns points on the flattened
                    // polyline.
                    var tap = ClosestPointOnPolyline(pp, poly, out idx);
                    var panelOnTrunk = new XYZ(pp.X, pp.Y, trunkZ);
                    try
                    {
                        // The riser runs from the panel's actual point straight up or down to the
                        // same XY at trunk height.
                        var up = pp.DistanceTo(panelOnTrunk) > 0.001 ? Conduit.Create(_doc, cfId, new XYZ(pp.X, pp.Y, pp.Z), panelOnTrunk, levelId) : null;
                        if (up != null)
                        {
                            r.ConduitIds.Add(up.Id.Value);
                            r.SegmentsCreated++;
                        }
                        // The horizontal stub is created only when the panel is off the spine; the
                        // vertical riser above is created only when the panel is off trunk height.
                        if (panelOnTrunk.DistanceTo(tap) > 0.001)
                        {
                            var stub = Conduit.Create(_doc, cfId, panelOnTrunk, tap, levelId);
                            if (stub != null)
                            {
                                r.ConduitIds.Add(stub.Id.Value);
                                r.SegmentsCreated++;
                            }
                        }
                    }
                    catch { }
                }
            }

            foreach (var fid in fixtureIds)
            {
                try
                {
                    var fe = _doc.GetElement(fid);
                    if (fe == null) continue;
                    // Elements without a point location fall back to the centre of their model
                    // bounding box; elements with neither are skipped without counting.
                    var fp = (fe.Location as LocationPoint)?.Point;
                    if (fp == null)
                    {
                        var bb = fe.get_BoundingBox(null);
                        if (bb != null) fp = (bb.Min + bb.Max) * 0.5;
                    }
                    if (fp == null) continue;

                    int idx;
                    var tap = ClosestPointOnPolyline(fp, poly, out idx);
                    var tapZ = new XYZ(fp.X, fp.Y, trunkZ);
                    // The horizontal branch runs at trunk height from the trunk to the point above
                    // or below the fixture. It is skipped when the fixture already sits on the
                    // spine in plan.
                    if (tap.DistanceTo(tapZ) > 0.001)
                    {
                        var branch = Conduit.Create(_doc, cfId, tap, tapZ, levelId);
                        if (branch != null)
                        {
                            r.ConduitIds.Add(branch.Id.Value);
                            r.SegmentsCreated++;
                        }
                    }
                    // Vertical drop from trunk height to the fixture's own point, skipped when the
                    // fixture is already at trunk height.
                    var dr = fp.DistanceTo(tapZ) > 0.001 ? Conduit.Create(_doc, cfId, tapZ, new XYZ(fp.X, fp.Y, fp.Z), levelId) : null;
                    if (dr != null)
                    {
                        r.ConduitIds.Add(dr.Id.Value);
                        r.SegmentsCreated++;
                    }
                    // A fixture counts as routed even when both conduits were skipped because it
                    // lies on the trunk at trunk height.
                    r.FixturesRouted++;
                }
                catch (Exception ex)
                {
                    if (string.IsNullOrEmpty(r.Error))
                        r.Error = "Fixture branch failed: " + ex.Message;
                }
            }

            r.Ok = r.SegmentsCreated > 0;
            return r;
        }

        /// <summary>
        /// Each segment is tested, and the one with the smallest plan distance wins. Because the
        /// comparison is strict, a tie keeps the earlier segment. The caller guarantees at least
        /// two points, so at least one segment is checked.
        /// </summary>
        private static XYZ ClosestPointOnPolyline(XYZ p, IList<XYZ> poly, out int segIdx)
        {
            XYZ best = poly[0];
            double bestD = double.MaxValue;
            segIdx = 0;
            for (int i = 0; i < poly.Count - 1; i++)
            {
                var c = ClosestPointOnSegment(p, poly[i], poly[i + 1]);
                double d = HorizDist(p, c);
                if (d < bestD) { bestD = d; best = c; segIdx = i; }
            }
            return best;
        }

        /// <summary>
        /// Projects p onto segment ab in plan and clamps the parameter t to [0,1]. For a=(0,0),
        /// b=(10,0), p=(4,3): t=0.4, giving (4,0). For p=(-2,5): t=-0.2, clamped to 0, giving a. A
        /// near-zero-length segment returns a.
        /// </summary>
        private static XYZ ClosestPointOnSegment(XYZ p, XYZ a, XYZ b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            if (lenSq < 1e-12) return a;
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            // Z is taken from a, so the result stays at the polyline's height rather than p's.
            return new XYZ(a.X + t * dx, a.Y + t * dy, a.Z);
        }

        private static double HorizDist(XYZ a, XYZ b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// ConduitIds holds ElementId.Value numbers for every conduit created, in creation order.
        /// SegmentsCreated counts the same conduits.
        /// </summary>
        public class PathRouteResult
        {
            public bool Ok { get; set; }
            public List<long> ConduitIds { get; set; } = new List<long>();
            public int SpinePoints { get; set; }
            public int FixturesRouted { get; set; }
            public int SegmentsCreated { get; set; }
            public string Error { get; set; }
        }
    }
}
