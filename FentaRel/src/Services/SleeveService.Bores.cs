using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        // The bore of an opening, as a solid. It is built once and kept on the opening, together
        // with its bounds, whether or not it could be made.
        private static Solid Bore(OpeningProbe o, out XYZ min, out XYZ max)
        {
            if (!o.BoreMade)
            {
                // The bore is marked made even when BoreSolid gives null, so a failed bore is not
                // retried.
                o.BoreShape = BoreSolid(o, out o.BoreMin, out o.BoreMax, FootingTolerance);
                o.BoreMade = true;
            }
            min = o.BoreMin;
            max = o.BoreMax;
            return o.BoreShape;
        }

        private static PartBody ReadBody(Element e)
        {
            try
            {
                var fab = e is FabricationPart;
                var body = new PartBody();
                CollectBody(e.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = fab,
                }), body);
                // The cache view is tried only when the plain read gave neither solids nor mesh
                // vertices.
                if (fab && body.Solids.Count == 0 && body.MeshMin == null)
                {
                    // A fabrication part with no body in its plain form is read again through the
                    // geometry cache view; a body taken from there is marked partial.
                    var cache = GeometryHelper.EnsureGeometryCacheView(e.Document);
                    if (cache != null)
                    {
                        CollectBody(e.get_Geometry(new Options { View = cache, IncludeNonVisibleObjects = true }), body);
                        body.Partial = true;
                    }
                }
                return body;
            }
            catch { return null; }
        }

        // Walks one geometry tree, keeping the solids that enclose a volume and the vertices of
        // every mesh, and descending into instances and nested geometry.
        private static void CollectBody(GeometryElement root, PartBody body)
        {
            var stack = new Stack<GeometryElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var el = stack.Pop();
                if (el == null) continue;
                foreach (GeometryObject go in el)
                {
                    var solid = go as Solid;
                    if (solid != null)
                    {
                        // Solids with no faces or a volume of 1e-9 or less are empty shells and
                        // are dropped.
                        if (solid.Faces.Size > 0 && solid.Volume > 1e-9) body.Solids.Add(solid);
                        continue;
                    }
                    if (go is Mesh mesh)
                    {
                        foreach (XYZ v in mesh.Vertices) body.Take(v);
                        continue;
                    }
                    // Instance geometry is pushed in model coordinates, so its solids and vertices
                    // are comparable with the rest.
                    if (go is GeometryInstance inst) stack.Push(inst.GetInstanceGeometry());
                    else if (go is GeometryElement nested) stack.Push(nested);
                }
            }
        }

        // The body a part is measured by, read once per measuring call. Outside one nothing is
        // remembered, so a single check reads exactly what it always has.
        private PartBody BodyOf(Element e)
        {
            if (_measure == null) return ReadBody(e);
            long id = e.Id.Value;
            // A part that could not be read is stored as null too, so it is not read again within
            // the same scope.
            if (!_measure.Bodies.TryGetValue(id, out var body))
                _measure.Bodies[id] = body = ReadBody(e);
            return body;
        }

        // Opens a measuring scope unless one is already open, and closes only the scope it opened.
        private IDisposable Measuring()
        {
            var outer = _measure;
            // A nested call reuses the outer scope, so bodies read there are shared; EndMeasuring
            // restores outer, ending the scope only at the outermost call.
            _measure = outer ?? new MeasureScope();
            return new EndMeasuring(this, outer);
        }


        // Whether one of a part's centreline segments spans the opening from its low face to its
        // high face and lies within the footprint at both.
        private static bool CrossesFully(OpeningProbe o, Element part)
        {
            if (o == null || part == null) return false;
            var segments = PartPath(part);
            if (segments == null) return false;
            foreach (var (p0, p1) in segments)
            {
                var s0 = (p0 - o.C).DotProduct(o.N);
                var s1 = (p1 - o.C).DotProduct(o.N);
                // The segment must reach at least from the low face to the high face along the
                // normal; one that stops inside the opening, or misses it, is skipped.
                if (Math.Min(s0, s1) > o.Lo || Math.Max(s0, s1) < o.Hi) continue;
                bool InsideAt(double s)
                {
                    // Linear interpolation along the segment to the point at depth s. s0 equals s1
                    // is only possible when both equal Lo and Hi, i.e. a zero-depth opening.
                    var pt = p0 + (p1 - p0) * ((s - s0) / (s1 - s0));
                    // The point is moved back to the opening centre's plane, so only its in-plane
                    // offset from the axis is tested against the footprint.
                    return Inside(o, o.C + ((pt - (o.C + o.N * s))), DamperExtraClearance); // in-plane offset from the axis
                }
                if (InsideAt(o.Lo) && InsideAt(o.Hi)) return true;
            }
            return false;
        }

        // Whether a point is within the footprint, widened by lat: the opening's box when it has
        // one, otherwise its round or rectangular section.
        private static bool Inside(OpeningProbe o, XYZ x, double lat)
        {
            if (o.Bounds != null)
                return x.X >= o.Bounds.Min.X - lat && x.X <= o.Bounds.Max.X + lat
                    && x.Y >= o.Bounds.Min.Y - lat && x.Y <= o.Bounds.Max.Y + lat
                    && x.Z >= o.Bounds.Min.Z - lat && x.Z <= o.Bounds.Max.Z + lat;
            var d = x - o.C;
            var a = d.DotProduct(o.U);
            var b = d.DotProduct(o.V);
            return o.R > 0 ? Math.Sqrt(a * a + b * b) <= o.R + lat
                           : Math.Abs(a) <= o.A + lat && Math.Abs(b) <= o.B + lat;
        }

        // The line a part's own centreline follows, as its straight segments — or null when it
        // cannot be read. A flex part gives its points, a curve-based part its tessellated curve;
        // anything else is rebuilt from its end connectors.
        private static List<(XYZ, XYZ)> PartPath(Element part)
        {
            try
            {
                var points = (part as FlexPipe)?.Points ?? (part as FlexDuct)?.Points;
                if (points == null || points.Count < 2)
                    if (part.Location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound)
                        points = lc.Curve is Line ? new List<XYZ> { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) } : lc.Curve.Tessellate();
                if (points != null && points.Count >= 2)
                {
                    var ends = new List<(XYZ, XYZ)>();
                    for (var i = 0; i + 1 < points.Count; i++) ends.Add((points[i], points[i + 1]));
                    return ends;
                }
                // No curve says anything, so the ends are the ports.
                var conns = ((part as MEPCurve)?.ConnectorManager ?? (part as FabricationPart)?.ConnectorManager
                    ?? (part as FamilyInstance)?.MEPModel?.ConnectorManager)?.Connectors;
                if (conns == null) return null;
                var ports = new List<Connector>();
                foreach (Connector c in conns)
                    if (c.ConnectorType == ConnectorType.End) ports.Add(c);
                if (ports.Count < 2) return null;
                var center = (part.Location as LocationPoint)?.Point;
                if (ports.Count == 2)
                {
                    var a = ports[0].Origin; var b = ports[1].Origin;
                    // An opposite pair on one axis is one straight line; otherwise the line turns
                    // where the two port axes meet, or at the part's location point.
                    var u = ports[0].CoordinateSystem.BasisZ.Normalize();
                    var v = ports[1].CoordinateSystem.BasisZ.Normalize();
                    var chord = b - a;
                    if (chord.GetLength() < 1e-6)
                    {
                        return null;
                    }
                    // Ports facing opposite ways make a straight part only if the chord between
                    // them runs along their axis; opposite ports that are offset sideways give no
                    // path at all.
                    if (u.DotProduct(v) <= -0.999)
                        return Math.Abs(chord.Normalize().DotProduct(u)) >= 0.999
                            ? new List<(XYZ, XYZ)> { (a, b) } : null;
                    // When the port axes do not meet behind both ports, the part's location point
                    // is taken as the bend; with neither, the path cannot be read.
                    var vertex = AxesMeet(a, u, b, v) ?? center;
                    return vertex == null ? null : new List<(XYZ, XYZ)> { (a, vertex), (vertex, b) };
                }
                if (center == null) return null;
                // With three or more end ports, each port is joined straight to the location
                // point, giving one segment per branch.
                return ports.Select(p => (center, p.Origin)).ToList();
            }
            catch { return null; }
        }

        // Where two axes through points p and q meet behind both points; null when they are
        // parallel, meet ahead of either point, or miss each other by more than DamperExtraClearance.
        private static XYZ AxesMeet(XYZ p, XYZ a, XYZ q, XYZ b)
        {
            var r = p - q;
            double aa = a.DotProduct(a), ab = a.DotProduct(b), bb = b.DotProduct(b);
            double ar = a.DotProduct(r), br = b.DotProduct(r);
            double den = aa * bb - ab * ab;
            // Parallel or nearly parallel axes have no single nearest pair.
            if (Math.Abs(den) < 1e-9) return null;
            // t and s are the parameters of the closest points on the two lines, p + a·t and q +
            // b·s, from the usual closest-approach solution.
            double t = (ab * br - bb * ar) / den, s = (aa * br - ab * ar) / den;
            // Both parameters must be zero or negative: the axes are expected to meet behind each
            // port, opposite to the direction it faces.
            if (t > 1e-6 || s > 1e-6) return null;
            var P = p + a * t; var Q = q + b * s;
            return P.DistanceTo(Q) > DamperExtraClearance ? null : (P + Q) * 0.5;
        }

        // The unique ids of the given parts together with the fittings joined to them.
        private static HashSet<string> WithJoinedFittings(IEnumerable<Element> parts)
        {
            // Unique ids are matched ignoring case.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (parts == null) return ids;
            foreach (var part in parts)
            {
                try
                {
                    if (part == null) continue;
                    ids.Add(part.UniqueId);
                    var conns = ((part as MEPCurve)?.ConnectorManager
                        ?? (part as FabricationPart)?.ConnectorManager
                        ?? (part as FamilyInstance)?.MEPModel?.ConnectorManager)?.Connectors;
                    if (conns == null) continue;
                    foreach (Connector c in conns)
                        foreach (Connector r in c.AllRefs)
                        {
                            var fitting = r?.Owner;
                            // Joined parts that are straights are not added here; only fittings
                            // are.
                            if (fitting != null && fitting.Id != part.Id && IsJoinedFitting(fitting))
                                ids.Add(fitting.UniqueId);
                        }
                }
                catch { }
            }
            return ids;
        }

        private static bool IsJoinedFitting(Element e)
        {
            try
            {
                // Fabrication fittings are any part that is neither a straight nor a hanger.
                if (e is FabricationPart fp)
                    return !fp.IsAStraight() && !fp.IsAHanger();
                return e is FamilyInstance && e.Category != null && JoinedCategories.Contains(e.Category.Id.Value);
            }
            catch { return false; }
        }

        /// The pipes, ducts and conduits within a region, each with its bounds grown by the
        /// insulation lining it. Null when one of them cannot be read: that is an answer, not an
        /// error, and the caller decides what it is worth.
        private List<(Element Element, BoundingBoxXYZ Bbox)> PassThroughParts(Outline within, ISet<string> skip)
        {
            var result = new List<(Element Element, BoundingBoxXYZ Bbox)>();
            try
            {
                var linings = new Dictionary<long, (ElementId Host, BoundingBoxXYZ Bbox)>();
                var insulations = new FilteredElementCollector(_doc)
                    .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_DuctInsulations
                    }))
                    .WhereElementIsNotElementType();
                if (within != null) insulations = insulations.WherePasses(new BoundingBoxIntersectsFilter(within));
                foreach (var ins in insulations)
                {
                    if (!(ins is InsulationLiningBase lining) || lining.HostElementId == null) continue;
                    var bbox = ins.get_BoundingBox(null);
                    if (bbox == null)
                    {
                        // Within a region a lining without bounds makes the whole answer
                        // unreadable; for a model-wide search it is only skipped.
                        if (within != null) { DiagLog("Parts that pass through openings could not be read: insulation " + ins.Id.Value + " has no bounds."); return null; }
                        continue;
                    }
                    var host = lining.HostElementId.Value;
                    // Several linings on one host are merged into one box.
                    linings[host] = linings.TryGetValue(host, out var held)
                        ? (held.Host, Grow(held.Bbox, bbox)) : (lining.HostElementId, bbox);
                }
                var seen = new HashSet<long>();
                var parts = new FilteredElementCollector(_doc)
                    .WherePasses(new ElementMulticategoryFilter(PassThroughCategories))
                    .WhereElementIsNotElementType();
                if (within != null) parts = parts.WherePasses(new BoundingBoxIntersectsFilter(within));
                foreach (var part in parts)
                {
                    if (skip != null && skip.Contains(part.UniqueId)) continue;
                    var bbox = part.get_BoundingBox(null);
                    if (bbox == null)
                    {
                        if (within != null) { DiagLog("Parts that pass through openings could not be read: part " + part.Id.Value + " has no bounds."); return null; }
                        continue;
                    }
                    if (linings.TryGetValue(part.Id.Value, out var lining)) bbox = Grow(bbox, lining.Bbox);
                    result.Add((part, bbox));
                    seen.Add(part.Id.Value);
                }
                // A lining whose host lay outside the region, or was skipped by the collector,
                // still brings its host in, grown by the lining.
                foreach (var entry in linings)
                {
                    if (seen.Contains(entry.Key)) continue;
                    var part = _doc.GetElement(entry.Value.Host);
                    // This check comes before the category test, so a lining whose host cannot be
                    // found fails the whole read even for a model-wide search.
                    if (part == null || part.Category == null)
                    {
                        DiagLog("Parts that pass through openings could not be read: insulation on " + entry.Key + " has no part.");
                        return null;
                    }
                    if (!PassThroughCategories.Contains((BuiltInCategory)part.Category.Id.Value)) continue;
                    if (skip != null && skip.Contains(part.UniqueId)) continue;
                    var pb = part.get_BoundingBox(null);
                    // A host without bounds of its own is represented by its lining's box alone.
                    result.Add((part, pb == null ? entry.Value.Bbox : Grow(pb, entry.Value.Bbox)));
                }
                return result;
            }
            catch (Exception ex) { DiagLog("Parts that pass through openings could not be read: " + ex.Message); return null; }
        }

        private static BoundingBoxXYZ Grow(BoundingBoxXYZ a, BoundingBoxXYZ b) => new BoundingBoxXYZ
        {
            Min = new XYZ(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
            Max = new XYZ(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z))
        };

        // Whether an element other than the sleeve's own runs through this one. A sleeve that
        // cannot be measured, or whose surroundings cannot be read, counts as passed through, and
        // why says which part or reason holds it.
        private bool OtherPartPassesThrough(Element sleeve, ISet<string> skip, out string why, OpeningProbe opening = null)
        {
            why = null;
            opening = opening ?? ReadOpening(sleeve);
            BoundingBoxXYZ sleeveBbox = null;
            try { sleeveBbox = sleeve.get_BoundingBox(null); } catch { }
            if (opening == null || sleeveBbox == null) { why = "it could not be measured"; return true; }
            // The search region is the sleeve box grown by 0.1 ft on every side, so parts touching
            // its faces are also found.
            var probe = new XYZ(0.1, 0.1, 0.1);
            var region = new Outline(sleeveBbox.Min - probe, sleeveBbox.Max + probe);
            var parts = PassThroughParts(region, skip);
            if (parts == null) { why = "the parts around it could not be read"; return true; }
            foreach (var (p, _) in parts)
            {
                var verdict = RunsThrough(opening, p);
                // A part that cannot be measured against the opening counts as passing through,
                // the same as a full crossing.
                if (verdict != Crossing.NotThrough)
                {
                    why = "part " + p.Id.Value + (verdict == Crossing.Through ? " passes through it" : " could not be measured against it");
                    return true;
                }
            }
            return false;
        }

        // Deletes the layout points of a batch of removed sleeves, matched on the identity the
        // marker instances carry.
        private void DeleteLayoutPointsFor(List<string> sleeveUids)
        {
            DeleteLayoutPointsFor(_doc, sleeveUids);
        }

        // strict: a failure, or a layout point still in the model afterwards, is thrown instead of
        // logged. logLayoutHealth: false leaves a non-strict failure unlogged.
        internal static void DeleteLayoutPointsFor(Document doc, List<string> sleeveUids, bool strict = false,
            bool logLayoutHealth = true)
        {
            if (doc == null || sleeveUids == null || sleeveUids.Count == 0) return;
            try
            {
                var markers = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Where(fi => { var uid = ReadLayoutIdentity(fi); return uid != null && sleeveUids.Contains(uid); })
                    .Select(fi => fi.Id).ToList();
                if (markers.Count > 0) doc.Delete(markers);
                // After Delete, any marker still found by id is treated as a failure in strict
                // mode.
                if (strict && markers.Any(id => doc.GetElement(id) != null))
                    throw new InvalidOperationException("a layout point is still in the model");
            }
            catch (Exception e)
            {
                // In strict mode the error passes on to the caller; otherwise it is only logged
                // and the deletion of the batch may be incomplete.
                if (strict) throw;
                if (logLayoutHealth)
                    DiagLog("Layout points of removed sleeves could not be deleted: " + e.Message);
            }
        }

        // Sleeves are family instances or direct shapes.
        private static ElementMulticlassFilter SleeveClassFilter() => new ElementMulticlassFilter(
                new List<Type> { typeof(FamilyInstance), typeof(DirectShape) });

        // The sleeves already in the model, with the host and gang members their comments name.
        // A sleeve whose position cannot be read is left out.
        private List<SleevePt> CollectExistingSleevePoints()
        {
            var pts = new List<SleevePt>();
            var collector = new FilteredElementCollector(_doc).WherePasses(SleeveClassFilter()).ToElements();
            foreach (Element e in collector)
            {
                if (!ElementHelper.IsSleeve(e)) continue;
                if (IsFootingSleeve(e)) continue;
                // Empty rather than null, so the kind searches below work when the comments cannot
                // be read.
                string parent = "";
                string sig = "";
                try
                {
                    sig = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    parent = ParseSleeveParentUid(sig) ?? "";
                }
                catch { }
                // A wall sleeve's point is the centre of the hole its visible solid makes.
                XYZ pt = null;
                BoundingBoxXYZ holeBbox = null;
                // Only family instances whose comments name the wall kind use the hole centre; all
                // others, or a wall sleeve without readable solid bounds, fall back to the sleeve
                // point.
                if (e is FamilyInstance && sig.IndexOf("|Kind:wall", StringComparison.OrdinalIgnoreCase) >= 0
                    && TryGetVisibleSleeveSolidBounds(e, out holeBbox, out _))
                    pt = (holeBbox.Min + holeBbox.Max) * 0.5;
                pt = pt ?? ElementHelper.GetSleevePoint(e);
                if (pt == null) continue;
                var members = ParseSleeveGangMemberUids(sig);
                SleeveFrame frame = null;
                if (members.Count > 0 && e is DirectShape gangBox)
                {
                    string why = null;
                    try { frame = TryGetSleeveFrame(gangBox, out why); }
                    catch { frame = null; }
                    // A gang box without a frame is still listed, but GangBoxHolds then always
                    // answers false for it.
                    if (frame == null)
                        DiagLog("Gang box " + e.Id.Value + " could not be measured, so it holds back no part's own sleeve. " + why);
                }
                pts.Add(new SleevePt
                {
                    Pt = pt,
                    ParentUid = parent,
                    Members = members.Count > 0 ? new HashSet<string>(members, StringComparer.OrdinalIgnoreCase) : null,
                    Frame = frame,
                    Floor = sig.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) >= 0,
                    Wall = sig.IndexOf("|Kind:wall", StringComparison.OrdinalIgnoreCase) >= 0,
                    Id = e.Id
                });
            }
            return pts;
        }

        /// Whether a position is already taken by an existing sleeve: a gang box that lists the
        /// host and holds its part there, any sleeve within the coincidence tolerance, or a sleeve
        /// made for the same host within the own tolerance. With a z tolerance, distances are
        /// measured in plan and sleeves farther off in z are passed over.
        private bool IsNearAnyPoint(XYZ probe, List<SleevePt> pts, string parentUid, double ownTolerance = 0.5,
            double coincidenceTolerance = 0.1, double zTolerance = 0, Element mep = null)
        {
            if (probe == null) return false;
            var own = ownTolerance * ownTolerance;
            var coincidence = coincidenceTolerance * coincidenceTolerance;
            for (int i = 0; i < pts.Count; i++)
            {
                var c = pts[i];
                // A gang box that lists the host is judged only by whether it holds the part; it
                // is never also tested by distance, even when the probe lies right on it.
                if (c.Members != null && !string.IsNullOrEmpty(parentUid) && c.Members.Contains(parentUid))
                {
                    if (GangBoxHolds(c.Frame, mep, probe, zTolerance)) return true;
                    continue;
                }
                var p = pts[i].Pt;
                var dx = probe.X - p.X; var dy = probe.Y - p.Y; var dz = probe.Z - p.Z;
                // With a z tolerance, sleeves farther off in z are skipped and the distance below
                // is taken in plan only.
                if (zTolerance > 0 && Math.Abs(dz) > zTolerance) continue;
                // Squared distances are compared with squared tolerances: with the defaults, 0.3
                // ft off in plan (0.09) falls within the coincidence tolerance of 0.1 ft (0.01)?
                // No, 0.09 > 0.01, but it is within the own tolerance of 0.5 ft (0.25), so only a
                // sleeve with the same host takes it.
                var o = zTolerance > 0 ? dx * dx + dy * dy : dx * dx + dy * dy + dz * dz;
                if (o < coincidence) return true;
                // An empty parent uid never matches a host, so such a probe is taken only by
                // coincidence.
                if (o < own && !string.IsNullOrEmpty(parentUid) && string.Equals(pts[i].ParentUid, parentUid, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // Whether a gang box holds a part at a position: within its length (widened to the z
        // tolerance for a floor box) and, across it, with room for the part's required width and
        // height within 1/16 in.
        private bool GangBoxHolds(SleeveFrame box, Element mep, XYZ probe, double zTolerance)
        {
            if (box?.Center == null || box.Axis == null || mep == null || probe == null) return false;
            try
            {
                var zAxis = box.Axis.Normalize();
                // A near-vertical box axis takes world X, projected square to it, as its cross
                // axis; otherwise the cross axis is the plan perpendicular of the axis, so width
                // lies level and height follows from the cross product.
                var xAxis = Math.Abs(zAxis.Z) > 0.9 ? (XYZ.BasisX - zAxis * zAxis.X).Normalize() : new XYZ(-zAxis.Y, zAxis.X, 0).Normalize();
                var yAxis = zAxis.CrossProduct(xAxis).Normalize();
                var d = probe - box.Center;
                // Half the box length plus 0.05 ft, so a probe lying just off either end face
                // still counts as within the box.
                var alongHalf = box.GeomLengthFt / 2 + 0.05;
                // For a floor box a z tolerance larger than the half length takes over, so a floor
                // probe within the tolerance is held even beyond the box's faces.
                if (box.Floor && zTolerance > alongHalf) alongHalf = zTolerance;
                if (box.GeomLengthFt <= 0 || Math.Abs(d.DotProduct(zAxis)) > alongHalf) return false;
                if (!RequiredFor(mep, box, out var minimum, out var minimumWidth, out var minimumHeight)) return false;
                // A width or height of zero falls back to the single minimum; if both are zero the
                // check below fails, so a part with no known size is never held.
                var needWidth = (minimumWidth > 0 ? minimumWidth : minimum) / 2;
                var needHeight = (minimumHeight > 0 ? minimumHeight : minimum) / 2;
                // 1.0 / 192 ft is 1/16 in (12 × 16 = 192), so a part that needs 0.5 ft across fits
                // a box 0.5 ft wide with up to 1/16 in to spare.
                return needWidth > 0 && needHeight > 0 && Math.Abs(d.DotProduct(xAxis)) + needWidth <= box.SolidW / 2 + 1.0 / 192
                    && Math.Abs(d.DotProduct(yAxis)) + needHeight <= box.SolidH / 2 + 1.0 / 192;
            }
            catch { return false; }
        }
    }
}
