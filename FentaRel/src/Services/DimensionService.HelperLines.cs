using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class DimensionService
    {
        // ---------- helper: stud / wall core face datum refs ----------
        // Creates 2 helper lines per wall: one at the outer face of the
        // wall's core and one at the inner face of the core. Helper Z is
        // fixed to the helper elevation. Walls without a compound structure
        // or core fall back to the wall's own datum.

        private List<DatumRef> CreateStudWallCoreFaceDatums(
            List<Wall> walls, RevitLinkInstance linkInst, Transform linkTx)
        {
            var result = new List<DatumRef>();
            double helperZ = GetHelperZ();
            SketchPlane sp = null;

            // Committed (xform'd to host coords for clip math). Also capture
            // the wall's reference element id + curve endpoints + a label
            // for description, so we can create the helper curve first and
            // THEN look up its real Reference after Regenerate.
            var committedHelpers = new List<(CurveElement el, Curve hostCurve, ElementId wallId, string desc)>();

            foreach (Wall wall in walls)
            {
                try
                {
                    LocationCurve lc = wall.Location as LocationCurve;
                    if (lc == null) continue;
                    WallType wt = wall.WallType;
                    CompoundStructure cs =
                        (wt != null && wt.Kind == WallKind.Basic) ?
                        wt.GetCompoundStructure() : null;
                    int coreFirst = (cs != null) ? cs.GetFirstCoreLayerIndex() : -1;
                    if (cs == null || coreFirst < 0)
                    {
                        // Fallback: no compound structure / core index, so
                        // use the wall's own datum (linked or host).
                        DatumRef edge = (linkInst != null)
                            ? TryLinkedWall(wall, linkInst, linkTx)
                            : TryHostWall(wall);
                        if (edge != null) result.Add(edge);
                        continue;
                    }

                    var (outerOffset, innerOffset) = GetCoreFaceOffsets(cs, wall.Width);

                    XYZ basis = wall.Orientation;
                    if (basis == null || basis.IsZeroLength())
                    {
                        XYZ wallDir = CurveDirection(lc.Curve);
                        basis = wallDir.CrossProduct(XYZ.BasisZ).Normalize();
                    }

                    Curve wallCurve = lc.Curve;
                    if (linkTx != null)
                    {
                        wallCurve = wallCurve.CreateTransformed(linkTx);
                        basis = linkTx.OfVector(basis).Normalize();
                    }

                    XYZ p0 = wallCurve.GetEndPoint(0);
                    XYZ p1 = wallCurve.GetEndPoint(1);

                    // Inserts of a linked wall live in the link's document, so they must be looked
                    // up there.
                    Document wallDoc = (linkInst != null) ? wall.Document : _doc;
                    var gaps = GetOpeningGaps(wall, wallDoc, wallCurve, linkTx);

                    // Helper-line geometry = outer face of CORE only.
                    XYZ outOff = basis * outerOffset;
                    XYZ outA = new XYZ(p0.X + outOff.X, p0.Y + outOff.Y, helperZ);
                    XYZ outB = new XYZ(p1.X + outOff.X, p1.Y + outOff.Y, helperZ);
                    CurveElement outElem = TryCreateClippedHelper(outA, outB, gaps, ref sp);
                    if (outElem != null)
                    {
                        // The dimension math uses a full-length unclipped line at wall height, in
                        // host coordinates. The element drawn is the clipped copy at helper Z.
                        Line analyticalOut = Line.CreateBound(
                            new XYZ(p0.X + outOff.X, p0.Y + outOff.Y, p0.Z),
                            new XYZ(p1.X + outOff.X, p1.Y + outOff.Y, p1.Z));
                        committedHelpers.Add((outElem, analyticalOut, wall.Id,
                            "Stud: " + (wt.Name ?? "Wall") + " [ExtCore]"));
                    }

                    // The interior core face lies on the opposite side of the wall's orientation,
                    // so its offset is negated.
                    XYZ inOff = basis * (-innerOffset);
                    XYZ inA = new XYZ(p0.X + inOff.X, p0.Y + inOff.Y, helperZ);
                    XYZ inB = new XYZ(p1.X + inOff.X, p1.Y + inOff.Y, helperZ);
                    CurveElement inElem = TryCreateClippedHelper(inA, inB, gaps, ref sp);
                    if (inElem != null)
                    {
                        Line analyticalIn = Line.CreateBound(
                            new XYZ(p0.X + inOff.X, p0.Y + inOff.Y, p0.Z),
                            new XYZ(p1.X + inOff.X, p1.Y + inOff.Y, p1.Z));
                        committedHelpers.Add((inElem, analyticalIn, wall.Id,
                            "Stud: " + (wt.Name ?? "Wall") + " [IntCore]"));
                    }
                }
                catch { }
            }

            // Regenerate so helper curves' References actually resolve — then
            // wrap each one with its real Reference + analytical Curve.
            if (committedHelpers.Count > 0)
            {
                // References on new curves only resolve after a regenerate. A regeneration failure
                // is rethrown so the caller's transaction is not committed in a bad state, while
                // other errors are ignored.
                try { _doc.Regenerate(); }
                catch (RegenerationFailedException) { throw; }
                catch { }

                foreach (var (el, hostCurve, wallId, desc) in committedHelpers)
                {
                    try
                    {
                        // Helpers whose reference still fails to resolve are dropped, so a wall
                        // may yield zero, one or two datums.
                        Reference r = el.GeometryCurve?.Reference;
                        if (r != null)
                            result.Add(new DatumRef(wallId, r, hostCurve, desc));
                    }
                    catch { }
                }
            }

            return result;
        }

        // Get (or create) the helper subcategory under Lines, with a light
        // gray colour and line weight 1, and return its projection style.
        private GraphicsStyle GetOrCreateHelperLineStyle()
        {
            // The style is cached for the run. A failed lookup leaves the cache null, so the next
            // call tries again.
            if (_helperLineStyle != null) return _helperLineStyle;

            try
            {
                Category lines = _doc.Settings.Categories[BuiltInCategory.OST_Lines];
                Category sub = null;
                foreach (Category c in lines.SubCategories)
                {
                    if (c.Name == HelperSubcategoryName)
                    {
                        sub = c;
                        break;
                    }
                }
                // The gray colour and weight 1 are set only on creation. An existing subcategory
                // keeps whatever the user has set.
                if (sub == null)
                {
                    sub = _doc.Settings.Categories.NewSubcategory(lines, HelperSubcategoryName);
                    sub.SetLineWeight(1, GraphicsStyleType.Projection);
                    sub.LineColor = new Color(200, 200, 200);
                }
                _helperLineStyle = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { }
            return _helperLineStyle;
        }

        // Hide the helper subcategory in the current view.
        private void HideHelperSubcategoryInView()
        {
            try
            {
                foreach (Category c in _doc.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories)
                {
                    if (c.Name == HelperSubcategoryName)
                    {
                        _view.SetCategoryHidden(c.Id, true);
                        break;
                    }
                }
            }
            catch { }
        }

        // Create a helper line from ptA..ptB AT THE HELPER Z, clipped so it
        // doesn't pass through any openings.
        //
        // Clipping happens BEFORE NewModelCurve, so exactly one element is
        // created with the already-clipped geometry. If clipping leaves
        // nothing usable, we return null without creating anything.
        private CurveElement TryCreateClippedHelper(
            XYZ ptA, XYZ ptB, List<(double, double)> gaps, ref SketchPlane sp)
        {
            // Minimum helper length (~0.125").
            if (ptA.DistanceTo(ptB) < 0.01041666666666666666666666666667)
                return null;

            XYZ a = ptA;
            XYZ b = ptB;

            // Find the longest gap-free segment and use that as the
            // analytical curve.
            if (gaps != null && gaps.Count > 0)
            {
                var segs = new List<(double, double)>();
                double cur = 0.0;
                foreach (var g in gaps)
                {
                    // Gaps arrive sorted and merged on [0,1]. Free spans shorter than 0.001 of the
                    // line are not kept as segments. Example: gaps (0.2,0.4) and (0.7,0.9) leave
                    // segments (0,0.2), (0.4,0.7) and (0.9,1), and the longest, (0.4,0.7), wins.
                    if (g.Item1 > cur + 0.001) segs.Add((cur, g.Item1));
                    cur = Math.Max(cur, g.Item2);
                }
                // If a gap reaches within 0.001 of the end, no tail segment is added. If gaps
                // cover everything, segs stays empty and a and b remain the full unclipped
                // endpoints.
                if (cur < 0.999) segs.Add((cur, 1.0));

                double bestLen = -1;
                foreach (var s in segs)
                {
                    double len = s.Item2 - s.Item1;
                    // With equal lengths, the earlier segment is kept because only strictly longer
                    // ones replace it.
                    if (len <= bestLen) continue;
                    bestLen = len;
                    a = Lerp(ptA, ptB, s.Item1);
                    b = Lerp(ptA, ptB, s.Item2);
                }
            }

            // After clipping, re-check the minimum length. If the longest
            // gap-free segment is too short, don't create a helper at all.
            if (a.DistanceTo(b) < 0.01041666666666666666666666666667)
                return null;

            Line ln;
            try { ln = Line.CreateBound(a, b); }
            catch { return null; }

            try
            {
                // Create (or reuse) a helper sketch plane at the helper Z.
                if (sp == null)
                {
                    // One sketch plane is shared through the ref parameter for every helper
                    // created in the same call. It takes the Z of the first helper point.
                    sp = GetOrCreateHelperSketchPlane(ptA.Z);
                    if (sp == null) return null;
                }

                ModelCurve mc = _doc.Create.NewModelCurve(ln, sp);
                if (mc != null)
                {
                    // Pin immediately so users don't accidentally move the
                    // helper, which would invalidate the Reference.
                    mc.Pinned = true;
                    GraphicsStyle helperStyle = GetOrCreateHelperLineStyle();
                    if (helperStyle != null)
                        mc.LineStyle = helperStyle;
                    TagScaffolding(mc, HelperCommentsTag);
                    _createdHelperIds.Add(mc.Id);
                    return mc;
                }
            }
            catch { }
            return null;
        }

        // Linearly interpolate between two XYZ points by parameter t in [0,1].
        // Used by TryCreateClippedHelper to build a sub-segment between two
        // gap boundary parameters when clipping a helper line around a wall
        // opening.
        private static XYZ Lerp(XYZ a, XYZ b, double t)
        {
            return new XYZ(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Z + (b.Z - a.Z) * t);
        }

        // ---------- gaps (openings) on a wall span ----------
        // Returns normalized [0,1] gaps along the helper line (host coords),
        // where each gap is the interval of a wall insert padded by 2" each
        // side, sorted and merged. Used to shrink the helper line so it
        // doesn't span across a door/window.
        private static List<(double, double)> GetOpeningGaps(
            Wall wall, Document wallDoc, Curve txCurve, Transform linkTx)
        {
            var gaps = new List<(double, double)>();
            try
            {
                var insertIds = wall.FindInserts(true, false, false, true);
                if (insertIds == null || insertIds.Count == 0) return gaps;

                XYZ p0 = txCurve.GetEndPoint(0);
                XYZ p1 = txCurve.GetEndPoint(1);
                double dist = p0.DistanceTo(p1);
                if (dist < 0.01041666666666666666666666666667) return gaps;
                XYZ dir = (p1 - p0).Normalize();

                foreach (ElementId insertId in insertIds)
                {
                    try
                    {
                        Element insert = wallDoc.GetElement(insertId);
                        if (insert == null) continue;
                        BoundingBoxXYZ bb = insert.get_BoundingBox(null);
                        if (bb == null) continue;
                        // Sample the 8 bbox corners, transform into host
                        // world (apply element world + linkTx), project to
                        // the wall curve axis to get u ∈ [0,1].
                        double uMin = double.MaxValue;
                        double uMax = double.MinValue;
                        Transform instTx = bb.Transform;
                        for (int ix = 0; ix < 8; ix++)
                        {
                            XYZ c = new XYZ(
                                (ix & 1) == 0 ? bb.Min.X : bb.Max.X,
                                (ix & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                                (ix & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                            if (instTx != null && !instTx.IsIdentity)
                                c = instTx.OfPoint(c);
                            if (linkTx != null)
                                c = linkTx.OfPoint(c);
                            // Projecting onto the chord from p0 to p1 treats the wall as straight.
                            // For an arc, u measures along the chord, not the arc length.
                            double u = (c - p0).DotProduct(dir) / dist;
                            if (u < uMin) uMin = u;
                            if (u > uMax) uMax = u;
                        }
                        // The 2" pad is in feet and is converted to curve-parameter units.
                        // Example: on a 10 ft wall, (2/12)/10 ≈ 0.0167 is taken off each side.
                        double padU = (2.0 / 12.0) / dist;
                        uMin = Math.Max(0.0, uMin - padU);
                        uMax = Math.Min(1.0, uMax + padU);
                        // Inserts lying fully beyond one end clamp to an empty or inverted
                        // interval and are dropped.
                        if (uMax > uMin) gaps.Add((uMin, uMax));
                    }
                    catch { }
                }

                gaps.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                var merged = new List<(double, double)>();
                foreach (var gp in gaps)
                {
                    // Gaps that touch or overlap merge into one interval, so the clipping loop can
                    // rely on them not overlapping.
                    if (merged.Count > 0 && gp.Item1 <= merged[merged.Count - 1].Item2)
                    {
                        var last = merged[merged.Count - 1];
                        merged[merged.Count - 1] = (last.Item1, Math.Max(last.Item2, gp.Item2));
                    }
                    else merged.Add(gp);
                }
                return merged;
            }
            catch { return gaps; }
        }

        // ---------- HELPERS ----------

        // Returns the OUTER core face offset and the INNER core face offset
        // from the wall's centre line, in the same units as wall.Width:
        //
        //   outer = WallHalf − (sum of widths of layers before first core layer)
        //   inner = WallHalf − (sum of widths of layers after last core layer)
        //
        // Without core info both fall back to half the wall width.
        private static (double outer, double inner) GetCoreFaceOffsets(
            CompoundStructure cs, double wallWidth)
        {
            double wh = wallWidth / 2.0;
            int coreFirst = cs.GetFirstCoreLayerIndex();
            int coreLast  = cs.GetLastCoreLayerIndex();
            IList<CompoundStructureLayer> layers = cs.GetLayers();
            if (coreFirst < 0 || coreLast < 0 || layers.Count == 0)
                return (wh, wh);

            double sumAbove = 0.0;
            // Layers are ordered from the exterior side. The exterior face offset shrinks by the
            // non-core layers before the core, and the interior face offset by those after it.
            for (int i = 0; i < coreFirst; i++) sumAbove += layers[i].Width;
            double sumBelow = 0.0;
            for (int i = coreLast + 1; i < layers.Count; i++) sumBelow += layers[i].Width;

            return (wh - sumAbove, wh - sumBelow);
        }

        // True iff a wall looks like a stud / framing / partition wall.
        // First by type NAME (stud, metal, gypsum, partition, ...). Otherwise
        // a basic wall qualifies when it has at least one structure/substrate
        // layer no thicker than 8" and not made of concrete, masonry or
        // similar, plus at least one finish layer.
        private static bool IsStudWall(Wall w)
        {
            try
            {
                WallType wt = w.WallType;
                if (wt == null) return false;
                string name = (wt.Name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("stud") || name.Contains("mtl") || name.Contains("metal")
                    || name.Contains("light gauge") || name.Contains("lgs")
                    || name.Contains("gwb") || name.Contains("gypsum") || name.Contains("gyp")
                    || name.Contains("drywall") || name.Contains("dry wall")
                    || name.Contains("partition") || name.Contains("furring")
                    || name.Contains("shaft") || name.Contains("chase")
                    || name.Contains("demising") || name.Contains("interior"))
                    return true;

                if (wt.Kind != WallKind.Basic) return false;
                CompoundStructure cs = wt.GetCompoundStructure();
                // Type names alone are not conclusive, so the layers decide: framing means a
                // Structure or Substrate layer, finish means a Finish1 or Finish2 layer. Curtain
                // and stacked walls return false here because they have no compound structure to
                // inspect.
                if (cs == null) return false;

                bool hasFraming = false;
                bool hasFinish = false;
                double maxFramingWidth = 8.0 / 12.0;
                IList<CompoundStructureLayer> layers = cs.GetLayers();
                for (int i = 0; i < layers.Count; i++)
                {
                    CompoundStructureLayer layer = layers[i];
                    MaterialFunctionAssignment fn = layer.Function;
                    if (fn == MaterialFunctionAssignment.Structure || fn == MaterialFunctionAssignment.Substrate)
                    {
                        // Any structure or substrate layer wider than 8" (8/12 ft) rejects the
                        // whole wall at once, even if other layers look like framing.
                        if (layer.Width > maxFramingWidth) return false;
                        string mat = GetLayerMaterialName(layer.MaterialId, w.Document);
                        if (mat.Contains("concrete") || mat.Contains("masonry") || mat.Contains("cmu")
                            || mat.Contains("brick") || mat.Contains("block") || mat.Contains("stone")
                            || mat.Contains("precast"))
                            return false;
                        hasFraming = true;
                    }
                    else if (fn == MaterialFunctionAssignment.Finish1 || fn == MaterialFunctionAssignment.Finish2)
                    {
                        hasFinish = true;
                    }
                }
                // Both flags are needed. A wall made only of framing layers, or only of finish
                // layers, does not count as a stud wall.
                return hasFraming & hasFinish;
            }
            catch { return false; }
        }

        private static string GetLayerMaterialName(ElementId matId, Document doc)
        {
            if (matId == null || matId == ElementId.InvalidElementId) return "";
            try
            {
                Material m = doc.GetElement(matId) as Material;
                return (m != null ? m.Name : "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        // ---------- BASIC / HELPER FUNCTIONS ----------

        private List<DatumRef> FilterByDirection(List<DatumRef> datums, DimDirection dir)
        {
            return datums.Where(d =>
            {
                (double dvx, double dvy) = CurveDirInView(d.Curve);
                double dx = System.Math.Abs(dvx);
                double dy = System.Math.Abs(dvy);
                // The datum must be at least 10:1 aligned with the perpendicular view axis, about
                // within 5.7 degrees. Horizontal dimensions need near-vertical datums, and
                // vertical dimensions need near-horizontal ones. Diagonal datums are dropped for
                // both directions.
                return dir == DimDirection.X ? dy > dx * 10 : dx > dy * 10;
            }).ToList();
        }

        // EnsureBound:
        //   1. Returns null if input is null.
        //   2. Returns input unchanged if already bounded.
        //   3. For Line: reconstructs from origin ± direction * 500 ft.
        //   4. For other unbounded curves: tries curve.MakeBound(0,1) as
        //      a last resort, returns null on failure.
        private static Curve EnsureBound(Curve curve)
        {
            if (curve == null) return null;
            if (curve.IsBound) return curve;

            if (curve is Line ln)
            {
                XYZ o = ln.Origin;
                XYZ dirv = ln.Direction;
                // 500 ft each side of the origin gives an effectively unbounded line for view
                // projection.
                try { return Line.CreateBound(o - dirv * 500.0, o + dirv * 500.0); }
                catch { return null; }
            }

            // MakeBound changes the curve in place and uses parameters 0 to 1. For curves not
            // parameterised in feet, this may give a very short span.
            try { curve.MakeBound(0, 1); return curve; }
            catch { return null; }
        }

        // Normalized direction of a curve. Falls back to BasisX for null or
        // unusable curves so the caller never has to handle that case.
        private static XYZ CurveDirection(Curve c)
        {
            try
            {
                Curve b = EnsureBound(c);
                if (b == null) return XYZ.BasisX;
                return (b.GetEndPoint(1) - b.GetEndPoint(0)).Normalize();
            }
            catch { return XYZ.BasisX; }
        }

        // Group each part by its closest datum along the chosen dimension
        // direction, measured in view coordinates. Parts farther than
        // maxPull (when positive) are skipped and counted. A summary of
        // datums, per-part distances and decisions is appended to a debug
        // file in the temp folder.
        private Dictionary<DatumRef, List<Element>> GroupByNearestDatum(
            List<Element> parts, List<DatumRef> datums, DimDirection dir, double maxPull,
            ref int skippedFarParts)
        {
            // Groups are keyed by object identity, so two DatumRef instances with equal contents
            // still form separate groups.
            var groups = new Dictionary<DatumRef, List<Element>>(IdentityComparer<DatumRef>.Instance);
            if (datums.Count == 0 || parts.Count == 0) return groups;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"=== GroupByNearestDatum (view-local) dir={dir}, {parts.Count} parts, {datums.Count} datums, maxPull={maxPull:F1} ===");
            foreach (var d in datums)
            {
                try
                {
                    Curve b = EnsureBound(d.Curve) ?? d.Curve;
                    XYZ p0 = b.GetEndPoint(0);
                    XYZ p1 = b.GetEndPoint(1);
                    sb.AppendLine($"  Datum '{d.Name}' id={d.Id}: viewXY ({ToViewX(p0):F1},{ToViewY(p0):F1})-({ToViewX(p1):F1},{ToViewY(p1):F1})");
                }
                catch { sb.AppendLine($"  Datum '{d.Name}' id={d.Id}: (error)"); }
            }

            foreach (Element part in parts)
            {
                XYZ c = GetCenter(part);
                if (c == null) continue;
                double pvx = ToViewX(c);
                double pvy = ToViewY(c);

                DatumRef nearest = null;
                // Ties keep the first datum in list order, because only a strictly smaller
                // distance replaces the current nearest.
                double nd = double.MaxValue;
                sb.AppendLine($"  Part {part.Id} viewXY=({pvx:F1},{pvy:F1}):");
                foreach (DatumRef dr in datums)
                {
                    double dist = AxisDistanceToDatumInView(pvx, pvy, dr.Curve, dir);
                    sb.AppendLine($"    → '{dr.Name}' viewDist={dist:F3}");
                    if (dist < nd) { nd = dist; nearest = dr; }
                }
                if (nearest != null)
                {
                    // maxPull <= 0 means unlimited; positive values cap
                    // parts farther than that from any datum.
                    if (maxPull > 0 && nd > maxPull)
                    {
                        skippedFarParts++;
                        sb.AppendLine($"    SKIPPED (>{maxPull:F1} ft cap)");
                    }
                    else
                    {
                        sb.AppendLine($"    WINNER: '{nearest.Name}' viewDist={nd:F3}");
                        if (!groups.ContainsKey(nearest))
                            groups[nearest] = new List<Element>();
                        groups[nearest].Add(part);
                    }
                }
            }
            // The debug log is appended on every call and never trimmed. A write failure does not
            // affect grouping.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FentaRel_DimDebug.txt"),
                sb.ToString() + "\n\n"); }
            catch { }
            return groups;
        }

        private double AxisDistanceToDatumInView(
            double pvx, double pvy, Curve curve, DimDirection dir)
        {
            try
            {
                Curve b = EnsureBound(curve) ?? curve;
                XYZ h0 = b.GetEndPoint(0);
                XYZ h1 = b.GetEndPoint(1);

                double h0vx = ToViewX(h0), h0vy = ToViewY(h0);
                double h1vx = ToViewX(h1), h1vy = ToViewY(h1);
                double dvx = h1vx - h0vx;
                double dvy = h1vy - h0vy;

                double distPerp, t;
                if (dir == DimDirection.X)
                {
                    // The datum has no extent along view Y, so there is no line position to
                    // project onto. The nearer endpoint's X offset stands in for the distance, and
                    // t is snapped to 0 or 1 so it always passes the range check below.
                    if (Math.Abs(dvy) < 1e-9)
                    {
                        double d0 = Math.Abs(pvx - h0vx);
                        double d1 = Math.Abs(pvx - h1vx);
                        distPerp = Math.Min(d0, d1);
                        t = d0 < d1 ? 0.0 : 1.0;
                    }
                    else
                    {
                        // For a horizontal dimension, the datum is parameterised by the part's
                        // view Y, and the X gap at that height is the distance. Vertical
                        // dimensions below mirror this with the axes swapped.
                        t = (pvy - h0vy) / dvy;
                        double lineX = h0vx + t * dvx;
                        distPerp = Math.Abs(pvx - lineX);
                    }
                }
                else
                {
                    if (Math.Abs(dvx) < 1e-9)
                    {
                        double d0 = Math.Abs(pvy - h0vy);
                        double d1 = Math.Abs(pvy - h1vy);
                        distPerp = Math.Min(d0, d1);
                        t = d0 < d1 ? 0.0 : 1.0;
                    }
                    else
                    {
                        t = (pvx - h0vx) / dvx;
                        double lineY = h0vy + t * dvy;
                        distPerp = Math.Abs(pvy - lineY);
                    }
                }

                // A part is judged only against the datum line's extent. A small tolerance of 5%
                // of the span on each end still counts as on the line, so parts at a datum's tip
                // are not penalised.
                if (t >= -0.05 && t <= 1.05) return distPerp;

                // Past the tolerance, half the overshoot in span lengths is added as a penalty.
                // Example: span 10, t = 1.4 gives overshoot 0.4, so 0.4 * 10 * 0.5 = 2 is added to
                // the perpendicular distance.
                double overshoot = t < 0 ? -t : t - 1.0;
                double spanLen = Math.Sqrt(dvx * dvx + dvy * dvy);
                return distPerp + overshoot * spanLen * 0.5;
            }
            catch { return double.MaxValue; }
        }

        // ---------- REFERENCE RESOLUTION ----------

        // Resolve a reference for a single part along the chosen axis. Tries
        // in order: cached layout point, the part's LocationCurve, an
        // instance face, geometry (two passes), then a helper line.
        private Reference GetPartRef(Element elem, DimDirection dir)
        {
            // The lookup order sets precedence. A later source is tried only when every earlier
            // one gives nothing, and each success adds exactly one to the diagnostics count.
            if (_useLayoutPoints && _layoutPointCache.TryGetValue(elem.Id.Value, out FamilyInstance ptInst))
            {
                Reference lpRef = GetLayoutPointRef(ptInst, dir);
                if (lpRef != null)
                {
                    LastDiagnostics.PartsWithReferences++;
                    return lpRef;
                }
            }

            LocationCurve lc = elem.Location as LocationCurve;
            if (lc != null && lc.Curve != null)
            {
                try
                {
                    Reference r = lc.Curve.Reference;
                    // The location curve's reference is used only when the curve lies in the view
                    // plane and suits the direction. Otherwise the dimension would fail or measure
                    // the wrong axis.
                    if (r != null && CurveLiesInViewPlane(lc.Curve)
                        && CurveUsableForDirection(lc.Curve, dir))
                    {
                        LastDiagnostics.PartsWithReferences++;
                        return r;
                    }
                }
                catch { }
            }

            Reference faceRef = TryInstanceFaceRef(elem, dir);
            if (faceRef != null)
            {
                LastDiagnostics.PartsWithReferences++;
                return faceRef;
            }

            Reference geomRef = TryRefFromGeometry(elem, true, dir);
            if (geomRef != null)
            {
                LastDiagnostics.PartsWithReferences++;
                return geomRef;
            }

            Reference geomRef2 = TryRefFromGeometry(elem, false, dir);
            if (geomRef2 != null)
            {
                LastDiagnostics.PartsWithReferences++;
                return geomRef2;
            }

            // A helper line is the last resort because it adds a new element to the model.
            Reference helperRef = GetOrCreateHelperRef(elem, dir);
            if (helperRef != null)
            {
                LastDiagnostics.PartsWithReferences++;
                return helperRef;
            }

            return null;
        }
    }
}
