using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace FentaRel.Services.Electrical
{
    // Places a rect-sleeve coordination opening on every wall that any
    // listed conduit passes through. The opening's HEIGHT is sized from the
    // vertical extent of the conduits that cross it, WIDTH from their extent
    // along the wall, and LENGTH is the wall thickness + 1 in clearance.
    public class RackOpeningService
    {
        private readonly Document _doc;

        public RackOpeningService(Document doc)
        {
            _doc = doc;
        }

        public const double EdgeClearanceIn = 1.0;   // per side
        public const double MinOpenWidthIn = 6.0;
        public const double MinOpenHeightIn = 4.0;
        public const double ClusterRadiusFt = 2.5;    // ~30 in: fan-out siblings -> one opening

        public class Result
        {
            public bool Ok { get; set; }
            public int OpeningsPlaced { get; set; }
            public int ConduitsConsidered { get; set; }
            public int WallsHit { get; set; }
            public List<long> OpeningIds { get; set; } = new List<long>();
            public string Error { get; set; }
            public List<string> Warnings { get; set; } = new List<string>();
        }

        // One (wall-in-this-document) entry; for linked walls, points and
        // faces must be mapped through the link transform first.
        private sealed class WallEntry
        {
            public Wall Wall;
            public bool IsLinked;
            public Autodesk.Revit.DB.Transform LinkTransform;  // identity when host
            public BoundingBoxXYZ WorldBBox;
            public double Thickness;                            // wall width
            public long LinkInstanceId;
        }

        private sealed class Hit
        {
            public Element Conduit;
            public double OdFt;
            public WallEntry Wall;
            public XYZ Point;            // world, at the wall centerline crossing
            public XYZ DirPlan;          // world plan direction of the hit conduit (normalized)
        }

        private sealed class HitCluster
        {
            public WallEntry Wall;
            public List<Hit> Hits = new List<Hit>();
        }

        // True if a Z value is inside [min,max] including a 0.0001 ft epsilon.
        // A missing or infinite bound is not checked.
        private static bool IsWithinZBand(double z, double? minZFt, double? maxZFt)
        {
            if (minZFt.HasValue && z < minZFt.Value - 0.0001) return false;
            if (maxZFt.HasValue && !double.IsPositiveInfinity(maxZFt.Value) && z > maxZFt.Value + 0.0001)
                return false;
            return true;
        }

        // minZFt/maxZFt clip the Z band: crossings outside it are rejected and,
        // when BOTH are provided, walls whose world bbox lies outside it are
        // skipped, so openings don't blow through the slabs of other floors.
        // Null = no clip.
        public Result PlaceOpenings(IList<Element> conduits, double? minZFt = null, double? maxZFt = null,
                                     string commentsStamp = null)
        {
            var result = new Result();
            if (conduits == null || conduits.Count == 0)
            {
                result.Error = "No conduits supplied.";
                return result;
            }
            result.ConduitsConsidered = conduits.Count;

            // Constructing a SleeveService is attempted only for its side effects; any failure is
            // swallowed so opening placement still proceeds.
            try { _ = new SleeveService(_doc); } catch { }
            var symbol = ResolveRectSymbol();
            if (symbol == null)
            {
                result.Error = "No rect sleeve family loaded — open Sleeves panel + Generate Rect Sleeve first.";
                return result;
            }
            if (!symbol.IsActive)
            {
                try { symbol.Activate(); } catch { }
            }
            // Spool parameter binding is best-effort; a failure here does not stop the openings
            // from being placed.
            try { new SpoolParameterService(_doc.Application, _doc).EnsureSpoolParametersBound(); }
            catch { }

            // Collect candidate walls whose world bbox Z overlaps the band,
            // so an opening doesn't land on a wall of another floor.
            // Unclipped (null, null) collects every wall.
            var walls = CollectAllWalls(minZFt, maxZFt);
            if (walls.Count == 0)
            {
                result.Error = "No walls found in this project (host or linked).";
                return result;
            }

            var hits = new List<Hit>();
            foreach (var c in conduits)
            {
                if (c == null) continue;
                LocationCurve loc = c.Location as LocationCurve;
                if (loc == null) continue;
                if (!(loc.Curve is Line line)) continue;

                double od = ReadConduitOdFt(c);
                // A conduit with no readable diameter is sized as 1 in (1/12 ft), so it still
                // widens the cluster instead of giving a zero-width opening.
                if (od <= 0) od = 1.0 / 12.0; // 1 in fallback

                // Cheap broad-phase so a 32-conduit run doesn't do 32 x N walls
                // full line-line math when most pairs are well clear.
                var cBbox = c.get_BoundingBox(null);
                foreach (var w in walls)
                {
                    // The bbox test is skipped when either box is null, so those pairs fall
                    // through to the exact crossing test rather than being dropped.
                    if (cBbox != null && w.WorldBBox != null && !FentaRel.Helpers.BBoxUtils.Overlap(cBbox, w.WorldBBox))
                        continue;
                    XYZ pt = LineWallCrossing(line, w);
                    if (pt == null) continue;
                    // The band check runs on the actual crossing point, so a wall collected for an
                    // overlapping bbox still rejects crossings outside the band.
                    if (!IsWithinZBand(pt.Z, minZFt, maxZFt)) continue;
                    var dirX = line.GetEndPoint(1).X - line.GetEndPoint(0).X;
                    var dirY = line.GetEndPoint(1).Y - line.GetEndPoint(0).Y;
                    var plan = new XYZ(dirX, dirY, 0);
                    hits.Add(new Hit
                    {
                        Conduit = c,
                        OdFt = od,
                        Wall = w,
                        Point = pt,
                        DirPlan = plan.GetLength() > 1e-9 ? plan.Normalize() : null
                    });
                }
            }

            if (hits.Count == 0)
            {
                // No crossings is a successful run with a warning, not an error.
                result.Ok = true;
                result.Warnings.Add("No wall crossings detected — conduits don't pass through any walls.");
                return result;
            }

            var clusters = ClusterHits(hits);
            // WallsHit counts clusters, so one wall with two far-apart groups counts twice.
            result.WallsHit = clusters.Count;

            foreach (var cluster in clusters)
            {
                var fi = PlaceClusterOpening(cluster, symbol, result.Warnings, commentsStamp);
                if (fi == null) continue;
                result.OpeningsPlaced++;
                result.OpeningIds.Add(FentaRel.Models.ElementIdCompat.IntegerValueCompat(fi.Id));
            }

            result.Ok = true;
            return result;
        }

        private List<WallEntry> CollectAllWalls(double? minZFt = null, double? maxZFt = null)
        {
            var result = new List<WallEntry>();
            // The wall prefilter applies only when both bounds are given; a single bound still
            // filters crossings by Z but keeps every wall.
            bool clipped = minZFt.HasValue && maxZFt.HasValue;
            foreach (var w in new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                BoundingBoxXYZ bb = null;
                try { bb = w.get_BoundingBox(null); } catch { }
                // Skip host walls entirely outside the band so they are never
                // considered as opening hosts.
                if (clipped && bb != null)
                {
                    // A wall whose bbox cannot be read is kept, because it cannot be proven
                    // outside the band.
                    if (bb.Max.Z < minZFt.Value || bb.Min.Z >= maxZFt.Value)
                        continue;
                }
                result.Add(new WallEntry
                {
                    Wall = w,
                    IsLinked = false,
                    LinkTransform = Autodesk.Revit.DB.Transform.Identity,
                    WorldBBox = bb,
                    Thickness = w.Width
                });
            }
            foreach (var link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document ld = null;
                try { ld = link.GetLinkDocument(); } catch { }
                if (ld == null) continue;
                // Linked wall geometry is in link coordinates; this transform maps it into host
                // coordinates for every later test.
                Autodesk.Revit.DB.Transform total = link.GetTotalTransform() ?? Autodesk.Revit.DB.Transform.Identity;
                foreach (var w in new FilteredElementCollector(ld).OfClass(typeof(Wall)).Cast<Wall>())
                {
                    BoundingBoxXYZ bb = null;
                    try { bb = w.get_BoundingBox(null); } catch { }
                    var world = FentaRel.Helpers.BBoxUtils.TransformBBox(bb, total);
                    if (clipped && world != null)
                    {
                        if (world.Max.Z < minZFt.Value || world.Min.Z >= maxZFt.Value)
                            continue;
                    }
                    result.Add(new WallEntry
                    {
                        Wall = w,
                        IsLinked = true,
                        LinkTransform = total,
                        WorldBBox = world,
                        Thickness = w.Width,
                        LinkInstanceId = Models.ElementIdCompat.IntegerValueCompat(link.Id)
                    });
                }
            }
            return result;
        }

        // 2D (plan) segment-segment intersection between a conduit and a wall
        // centerline, then checked against the wall's world Z extent. Linked
        // wall centerlines are transformed into host coordinates first.
        private static XYZ LineWallCrossing(Line conduit, WallEntry w)
        {
            LocationCurve wloc = w.Wall.Location as LocationCurve;
            if (!(wloc?.Curve is Line wline)) return null;
            Curve wallCurve = w.IsLinked
                ? (Curve)Line.CreateBound(
                    w.LinkTransform.OfPoint(wline.GetEndPoint(0)),
                    w.LinkTransform.OfPoint(wline.GetEndPoint(1)))
                : wline;

            XYZ p1 = conduit.GetEndPoint(0);
            XYZ p2 = conduit.GetEndPoint(1);
            XYZ p3 = wallCurve.GetEndPoint(0);
            XYZ p4 = wallCurve.GetEndPoint(1);

            double d1x = p2.X - p1.X, d1y = p2.Y - p1.Y;
            double d2x = p4.X - p3.X, d2y = p4.Y - p3.Y;
            // Plan cross product of the two directions; near zero means parallel or collinear
            // lines with no single crossing.
            double denom = d1x * d2y - d1y * d2x;
            if (Math.Abs(denom) < 1e-9) return null; // parallel

            double px = p3.X - p1.X, py = p3.Y - p1.Y;
            // t is the crossing's fraction along the conduit (0 at start, 1 at end), u the
            // fraction along the wall centerline.
            double t = (px * d2y - py * d2x) / denom;
            double u = (px * d1y - py * d1x) / denom;

            // Slight extension so a conduit that terminates IN the wall is
            // still a hit.
            double lenConduit = Math.Sqrt(d1x * d1x + d1y * d1y);
            double lenWall = Math.Sqrt(d2x * d2x + d2y * d2y);
            if (lenConduit < 1e-9 || lenWall < 1e-9) return null;

            // Conduit tolerance is half the wall thickness, clamped to
            // 0.1..0.75 ft; the wall centerline gets 0.25 ft at each end.
            double tEpsilon = Math.Min(0.75, Math.Max(0.1, w.Thickness * 0.5)) / lenConduit;
            double uEpsilon = 0.25 / lenWall;
            if (t < -tEpsilon || t > 1.0 + tEpsilon) return null;
            if (u < -uEpsilon || u > 1.0 + uEpsilon) return null;

            // Z is interpolated along the conduit, so a sloped run gets its height at the crossing
            // point.
            var pt = new XYZ(p1.X + t * d1x, p1.Y + t * d1y,
                p1.Z + t * (p2.Z - p1.Z));

            // A plan crossing is only a hit when it also lies within the
            // wall's world Z extent (0.1 ft tolerance).
            var bb = w.WorldBBox;
            if (bb != null)
            {
                if (pt.Z < bb.Min.Z - 0.1 || pt.Z > bb.Max.Z + 0.1) return null;
            }
            return pt;
        }

        // Group nearby hits on the same wall into a single opening so a 32-conduit
        // fan-out becomes one cut, not 32. ClusterRadiusFt is 2.5ft, generous
        // because hanger fan-outs can sprawl ~2ft per wall.
        private static List<HitCluster> ClusterHits(List<Hit> hits)
        {
            var clusters = new List<HitCluster>();
            foreach (var h in hits)
            {
                HitCluster best = null;
                double bestDist = double.PositiveInfinity;
                foreach (var c in clusters)
                {
                    // Hits join a cluster only on the same wall in the same document; element ids
                    // may repeat across links, so link id and linked flag must also match.
                    if (c.Wall.Wall.Id != h.Wall.Wall.Id) continue;
                    if (c.Wall.IsLinked != h.Wall.IsLinked) continue;
                    if (c.Wall.LinkInstanceId != h.Wall.LinkInstanceId) continue;
                    double dx = 0, dy = 0;
                    if (c.Hits.Count > 0)
                    {
                        // Distance is measured to the cluster's current plan centroid, so the
                        // centroid drifts as hits are added and results depend on hit order.
                        double cx = c.Hits.Average(x => x.Point.X);
                        double cy = c.Hits.Average(x => x.Point.Y);
                        dx = h.Point.X - cx;
                        dy = h.Point.Y - cy;
                    }
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    // A hit joins the nearest cluster within 2.5 ft; otherwise it starts a new
                    // one.
                    if (dist <= ClusterRadiusFt && dist < bestDist)
                    {
                        bestDist = dist;
                        best = c;
                    }
                }

                if (best == null)
                {
                    best = new HitCluster { Wall = h.Wall };
                    clusters.Add(best);
                }
                best.Hits.Add(h);
            }
            return clusters;
        }

        // Size and place one rect-sleeve opening for a cluster of hits on a wall.
        private FamilyInstance PlaceClusterOpening(HitCluster cluster, FamilySymbol rectSymbol,
                                                    List<string> warnings = null, string commentsStamp = null)
        {
            if (cluster.Hits.Count == 0) return null;
            Wall wall = cluster.Wall.Wall;
            LocationCurve wloc = wall.Location as LocationCurve;
            if (!(wloc?.Curve is Line wline)) return null;

            // Wall direction in WORLD coordinates (linked walls use link transform).
            XYZ wstart = cluster.Wall.IsLinked ? cluster.Wall.LinkTransform.OfPoint(wline.GetEndPoint(0)) : wline.GetEndPoint(0);
            XYZ wend = (cluster.Wall.IsLinked ? cluster.Wall.LinkTransform.OfPoint(wline.GetEndPoint(1)) : wline.GetEndPoint(1));
            XYZ wallDir = (wend - wstart);
            if (wallDir.GetLength() < 1e-6) return null;
            wallDir = wallDir.Normalize();

            // Cluster extent along the wall axis (so the opening covers the
            // group of crossings) and Z extent so stacked conduits get a tall
            // opening.
            double minAlong = double.PositiveInfinity,
                   maxAlong = double.NegativeInfinity;
            double minZ = double.PositiveInfinity,
                   maxZ = double.NegativeInfinity;
            // A conduit crossing the wall at an angle covers more of the wall:
            // its half-width grows by 1/cos plus its run through the wall
            // thickness. The widening is skipped when the conduit runs nearly
            // parallel to the wall (cos to the wall normal not above 0.2).
            const double MinHitAlongCos = 0.2;
            foreach (var h in cluster.Hits)
            {
                // ALONG = signed distance along wall.
                double along = (h.Point - wstart).DotProduct(wallDir);
                double halfOd = h.OdFt * 0.5;
                if (h.DirPlan != null)
                {
                    // normalCos is 1 for a square crossing and falls toward 0 as the conduit turns
                    // parallel to the wall.
                    double normalCos = Math.Abs(h.DirPlan.DotProduct(new XYZ(-wallDir.Y, wallDir.X, 0)));
                    double wallCos = Math.Abs(h.DirPlan.DotProduct(wallDir));
                    if (normalCos > MinHitAlongCos)
                        halfOd = h.OdFt * 0.5 / normalCos + cluster.Wall.Thickness * 0.5 * (wallCos / normalCos);
                }
                if (along - halfOd < minAlong) minAlong = along - halfOd;
                if (along + halfOd > maxAlong) maxAlong = along + halfOd;

                // Height uses the bare OD; only width is widened for angled crossings.
                double rad = h.OdFt * 0.5;
                if (h.Point.Z - rad < minZ) minZ = h.Point.Z - rad;
                if (h.Point.Z + rad > maxZ) maxZ = h.Point.Z + rad;
            }

            double extAlongIn = (maxAlong - minAlong) * 12.0;
            double extZIn = (maxZ - minZ) * 12.0;

            // Extent plus 1 in per side, rounded up to an even inch, never under the minimum.
            // Example: 7.3 in becomes 9.3, then 10 in.
            double openWidthIn = Math.Max(MinOpenWidthIn, Math.Ceiling((extAlongIn + 2.0 * EdgeClearanceIn) / 2.0) * 2.0);
            double openHeightIn = Math.Max(MinOpenHeightIn, Math.Ceiling((extZIn + 2.0 * EdgeClearanceIn) / 2.0) * 2.0);

            double openWidthFt = openWidthIn / 12.0;
            double openHeightFt = openHeightIn / 12.0;

            // Opening center: midpoint of along- + midpoint of z-extent.
            double midAlong = (minAlong + maxAlong) * 0.5;
            double midZ = (minZ + maxZ) * 0.5;

            XYZ alongPoint = wstart + wallDir.Multiply(midAlong);
            // The center point is on the wall centerline in plan, because wstart lies on the
            // location line.
            var placePt = new XYZ(alongPoint.X, alongPoint.Y, midZ);

            FamilyInstance fi = null;
            var lvl = ResolveBestLevel(placePt.Z);
            try
            {
                if (lvl != null)
                    fi = _doc.Create.NewFamilyInstance(placePt, rectSymbol, lvl, StructuralType.NonStructural);
            }
            catch { fi = null; }

            if (fi == null)
            {
                try { fi = _doc.Create.NewFamilyInstance(placePt, rectSymbol, StructuralType.NonStructural); }
                catch { return null; }
            }

            // Rotate the opening so its bore crosses the wall.
            try { RotateToWallDir(fi, placePt, wallDir); } catch { }

            if (fi == null) return null;

            // Several parameter names are set because the candidate families name size parameters
            // differently; SetParam ignores ones that are absent or read-only.
            SetParam(fi, "Sleeve Width", openWidthFt);
            SetParam(fi, "Sleeve Height", openHeightFt);
            SetParam(fi, "Width", openWidthFt);
            SetParam(fi, "Height", openHeightFt);
            SetParam(fi, "FF_SleeveWidth", openWidthFt);
            SetParam(fi, "FF_SleeveHeight", openHeightFt);
            // Opening length = wall thickness + 1 in clearance so the rect box
            // fully cuts through both faces.
            double lenFt = cluster.Wall.Thickness + EdgeClearanceIn / 12.0;
            SetParam(fi, "Length", lenFt);
            SetParam(fi, "Sleeve Length", lenFt);
            SetParam(fi, "FF_SleeveLength", lenFt);

            // Rated wall -> a plain cored hole is NOT a listed fire stop.
            // Warn (never refuse) and stamp the Comments so the firestop
            // can be coordinated.
            string ffRating = "";
            try { ffRating = FentaRel.Services.SleeveService.DetectWallRatingCode(wall) ?? ""; }
            catch { }
            if (!string.IsNullOrEmpty(ffRating))
            {
                warnings?.Add("Opening in RATED wall (" + ffRating + ", \"" + wall.Name + "\") — " +
                              "coordinate firestop; a plain blockout is not a listed penetration.");
            }
            try
            {
                var cp = fi.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (cp != null && !cp.IsReadOnly)
                {
                    string cmt = "Rack opening · " + cluster.Hits.Count + " conduit" +
                        (cluster.Hits.Count == 1 ? "" : "s");
                    if (!string.IsNullOrEmpty(ffRating)) cmt += " · RATED " + ffRating;
                    // A caller stamp is prefixed with a pipe so the caller's tag and the opening
                    // summary both survive in Comments.
                    cp.Set(string.IsNullOrEmpty(commentsStamp) ? cmt : (commentsStamp + "|" + cmt));
                }
            }
            catch { }

            return fi;
        }

        // Two-step orientation: (1) if the family's bbox is shallowest in Z,
        // rotate +90 deg about global X; (2) then rotate about Z by the
        // wall's plan direction.
        private void RotateToWallDir(FamilyInstance fi, XYZ pivot, XYZ wallDir)
        {
            // The X rotation must come before the Z rotation; reversing them would tilt the
            // already-aimed opening out of alignment.
            if (BoreAxisIsAlongLocalZ(fi))
            {
                try
                {
                    var rotX = Line.CreateBound(pivot, pivot + XYZ.BasisX);
                    ElementTransformUtils.RotateElement(
                        _doc, fi.Id, rotX, Math.PI / 2.0);
                }
                catch { }
            }

            double angle = Math.Atan2(wallDir.Y, wallDir.X);  // +X is angle 0
            // A wall already along +X needs no plan rotation.
            if (Math.Abs(angle) < 1e-6) return;

            var axis = Line.CreateBound(pivot, pivot + XYZ.BasisZ);
            try
            {
                ElementTransformUtils.RotateElement(
                    _doc, fi.Id, axis, angle);
            }
            catch { }
        }

        // True if the family symbol's bounding box is shallower in Z than in
        // both X and Y. False when it is not, or when the bbox can't be read.
        private static bool BoreAxisIsAlongLocalZ(FamilyInstance fi)
        {
            try
            {
                var bb = fi?.Symbol?.get_BoundingBox(null);
                if (bb == null) return false;
                var dx = Math.Abs(bb.Max.X - bb.Min.X);
                var dy = Math.Abs(bb.Max.Y - bb.Min.Y);
                var dz = Math.Abs(bb.Max.Z - bb.Min.Z);
                // The 1e-6 margins make a near-cube read as false, so no X rotation is applied.
                return dz < dy - 1e-6 && dz < dx - 1e-6;  // Z is the cross-axis
            }
            catch { return false; }
        }

        private FamilySymbol ResolveRectSymbol()
        {
            // The first family found, in this order of preference, is used; names match without
            // regard to case.
            string[] families = { "FentaRel_Sleeve_SQ", "FentaRel_WallSleeve_Rect", "MEP Sleeve" };
            foreach (var fam in families)
            {
                var sym = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(fs => string.Equals(fs.FamilyName, fam, StringComparison.OrdinalIgnoreCase));
                if (sym != null) return sym;
            }
            return null;
        }

        private Level ResolveBestLevel(double z)
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => ProjectLevelElevation.Distance(l, z)).FirstOrDefault();
        }

        // Conduit outer diameter in feet: the outer-diameter parameter first,
        // then the curve diameter; 0 when neither can be read.
        private static double ReadConduitOdFt(Element c)
        {
            try
            {
                var p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM);
                if (p != null && p.StorageType == StorageType.Double)
                {
                    double v = p.AsDouble();
                    if (v > 0) return v;
                }
            }
            catch { }
            try
            {
                var p = c.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                if (p != null && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            return 0;
        }

        private static void SetParam(Element elem, string paramName, double value)
        {
            var p = FFParamCompat.GetFF(elem, paramName);
            if (p == null || p.IsReadOnly) return;
            if (p.StorageType == StorageType.Double)
                try { p.Set(value); } catch { }
        }
    }
}
