using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services.Routing
{
    /// <summary>
    /// Empty-space clash detection for a waypoint runout path.
    ///
    /// We do NOT clash against every Revit element -- rooms, spaces, levels, grids,
    /// views, links and annotation would make every runout "clash". Those
    /// categories are excluded; everything else that is model geometry with a
    /// bounding box counts. We test the path's padded bounding box (built
    /// from the path centerline + run radius + buffer) via a bounding-box
    /// intersection filter on the current Revit document and, when ON, every
    /// loaded Revit link.
    ///
    /// Hits in the current document whose element id is in excludeHostIds are
    /// skipped -- those are the run's own salvaged host ducts/pipes, which
    /// legitimately sit along the path.
    /// </summary>
    public sealed class RunoutClashService
    {
        // Categories that never count as clashable geometry.
        private static readonly HashSet<int> ExcludedCats = new HashSet<int>
        {
            unchecked((int)BuiltInCategory.OST_Rooms),
            unchecked((int)BuiltInCategory.OST_MEPSpaces),
            unchecked((int)BuiltInCategory.OST_Levels),
            unchecked((int)BuiltInCategory.OST_Grids),
            -2000530,
            -2000500,
            -2000301,
            unchecked((int)BuiltInCategory.OST_RvtLinks),
            -2000700,
            -2006000,
            -2001271,
            -2001272,
            unchecked((int)BuiltInCategory.OST_TextNotes),
            unchecked((int)BuiltInCategory.OST_GenericAnnotation),
            unchecked((int)BuiltInCategory.OST_Dimensions),
            -2000083,
        };

        /// <summary>
        /// Kept null only when the caller passed a null document; every query below then throws and
        /// is swallowed, so nothing ever reports a clash.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Each entry pairs a loaded link document with its instance's total transform, which maps
        /// link coordinates into host coordinates.
        /// </summary>
        private readonly List<KeyValuePair<Document, Transform>> _links = new List<KeyValuePair<Document, Transform>>();

        public RunoutClashService(Document doc, bool includeLinks)
        {
            _doc = doc;
            // Links that are unloaded, or whose document or transform cannot be read, are skipped
            // one by one, so one broken link never stops the others from being checked.
            if (includeLinks && doc != null)
            {
                try
                {
                    foreach (RevitLinkInstance ri in new FilteredElementCollector(doc)
                        .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        Document ld = null;
                        Transform tr = null;
                        try { ld = ri.GetLinkDocument(); tr = ri.GetTotalTransform(); }
                        catch { }
                        if (ld != null && tr != null)
                        {
                            _links.Add(new KeyValuePair<Document, Transform>(ld, tr));
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true when a clashable element's bbox intersects the padded box of
        /// any path segment, and describes the first hit in <paramref name="firstHit"/>.
        /// <paramref name="centerline"/> is the ordered path polyline in host-doc
        /// coords; <paramref name="radiusFt"/> is the run's bend radius (padding for
        /// the swept volume); <paramref name="bufferFt"/> is user padding.
        /// <paramref name="excludeHostIds"/> contains element ids that should never
        /// count as a clash (the run's own host/stub/takeoff).
        /// </summary>
        public bool PathClashes(IList<XYZ> centerline, double radiusFt, double bufferFt,
                                ISet<ElementId> excludeHostIds, out string firstHit)
        {
            firstHit = "";
            if (centerline == null || centerline.Count < 2) return false;

            // Negative radius or buffer values are clamped to zero, so a bad input can only shrink
            // the box to the bare segment extent, never invert it.
            double pad = Math.Max(0, radiusFt) + Math.Max(0, bufferFt);

            // Ids are compared as long values so the lookup does not depend on ElementId equality;
            // a null set means nothing is excluded.
            var exclude = new HashSet<long>((excludeHostIds ?? new HashSet<ElementId>())
                .Select(id => ElementIdCompat.IntegerValueCompat(id)));

            // Each segment gets its own box rather than one box for the whole path, so an L-shaped
            // path doesn't cover the empty corner between its legs.
            for (int i = 0; i + 1 < centerline.Count; i++)
            {
                // With a 0.25 ft radius, a 0.1 ft buffer and a segment from (0,0,0) to (10,0,0),
                // the box runs from (-0.35,-0.35,-0.35) to (10.35,0.35,0.35).
                Outline o = SegmentOutline(centerline[i], centerline[i + 1], pad);
                if (o == null) continue;
                // Stops at the first segment that hits, so firstHit always describes the earliest
                // clashing segment along the path.
                if (HitsAnything(o, exclude, out firstHit)) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds clashable elements whose BBOX intersects any of the given part boxes
        /// (host/doc coords), expanded by <paramref name="bufferFt"/>. Excludes the
        /// run's own salvaged host/stub ids. We use TIGHT PER-PART bounding boxes
        /// (not a swept range) so a diagonal doesn't sweep up unrelated ducts.
        /// </summary>
        public bool PartsClash(IEnumerable<ElementId> partIds, double bufferFt,
                               ISet<ElementId> excludeHostIds, out string firstHit)
        {
            firstHit = "";
            // A null or empty list reports no clash. partIds is enumerated more than once, so a
            // lazy sequence gets evaluated again on each pass.
            if (partIds == null) return false;
            double pad = Math.Max(0, bufferFt);
            var exclude = new HashSet<long>((excludeHostIds ?? new HashSet<ElementId>())
                .Select(id => ElementIdCompat.IntegerValueCompat(id)));
            // ALSO exclude the OTHER parts of this same network. Each part is
            // clash-checked independently, but a part's bbox routinely brushes
            // against a sibling part of the same network. Those are not clashes
            // with coordinated geometry, so they must never flag.
            foreach (var pid in partIds) exclude.Add(ElementIdCompat.IntegerValueCompat(pid));

            foreach (var pid in partIds)
            {
                // Parts are looked up only in the current document; ids that no longer resolve or
                // have no bounding box are skipped without a clash.
                Element pe = _doc.GetElement(pid);
                if (pe == null) continue;
                BoundingBoxXYZ b = null;
                try { b = pe.get_BoundingBox(null); } catch { }
                if (b == null) continue;

                // Hairline (0.5 mm) tolerance on every axis so a part sitting
                // right on top of a sibling/host (flush contact, not a real
                // clash) doesn't throw a false positive.
                const double pHair = 1.0 / 25.4 / 304.8;
                // A 0.1 ft buffer widens a part's box by about 0.1016 ft on each side once the
                // hairline is added.
                var o = new Outline(
                    new XYZ(b.Min.X - pad - pHair, b.Min.Y - pad - pHair, b.Min.Z - pad - pHair),
                    new XYZ(b.Max.X + pad + pHair, b.Max.Y + pad + pHair, b.Max.Z + pad + pHair));
                if (HitsAnything(o, exclude, out firstHit)) return true;
            }
            return false;
        }

        private bool HitsAnything(Outline o, HashSet<long> excludeHostIds, out string firstHit)
        {
            firstHit = "";

            // Current document.
            try
            {
                // The bounding-box filter tests axis-aligned boxes only, so a hit means the boxes
                // overlap, not that the solids touch.
                var hits = new FilteredElementCollector(_doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(o));
                foreach (Element e in hits)
                {
                    if (!IsClashable(e)) continue;
                    if (excludeHostIds != null && excludeHostIds.Contains(ElementIdCompat.IntegerValueCompat(e.Id))) continue;
                    firstHit = Describe(e, null);
                    return true;
                }
            }
            catch { }

            // Linked documents — filter in each link's own coords.
            foreach (var link in _links)
            {
                try
                {
                    // The host box is taken into link coordinates with the inverse transform. A
                    // rotated link gets an enlarged axis-aligned box, which can add hits but never
                    // drop any.
                    Outline lo = TransformOutline(o, link.Value.Inverse);
                    if (lo == null) continue;
                    var hits = new FilteredElementCollector(link.Key)
                        .WhereElementIsNotElementType()
                        .WherePasses(new BoundingBoxIntersectsFilter(lo));
                    foreach (Element e in hits)
                    {
                        if (!IsClashable(e)) continue;
                        firstHit = Describe(e, link.Key);
                        return true;
                    }
                }
                catch { continue; }
            }
            return false;
        }

        private static bool IsClashable(Element e)
        {
            if (e == null) return false;
            try
            {
                // DWG imports and point clouds have large boxes that would cover almost any path.
                if (e is ImportInstance || e is PointCloudInstance) return false;
                if (e.Category == null) return false;
                // Category ids are negative built-in values that fit in int, so the narrowing cast
                // keeps them as they are.
                if (ExcludedCats.Contains((int)ElementIdCompat.IntegerValueCompat(e.Category.Id))) return false;
                // Must be model geometry of a real category (has materials / model
                // category) -- skip analytical, lines, annotations.
                if (!e.Category.HasMaterialQuantities && e.Category.CategoryType != CategoryType.Model)
                    return false;
                // Elements reporting a subcategory are not treated as model geometry here.
                if (e.Category.Parent != null) return false; // skip sub-categories
                // Skip centerline categories by name.
                if (e.Category.BuiltInCategory.ToString().IndexOf("CenterLine", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (string.Equals(e.Category.Name, "Center Line", StringComparison.OrdinalIgnoreCase)) return false;
                // The element's own box must exist; the filter can match elements whose box is
                // computed differently.
                return e.get_BoundingBox(null) != null;
            }
            catch { return false; }
        }

        private static string Describe(Element e, Document linkDoc)
        {
            try
            {
                string cat = e.Category?.Name ?? "Element";
                string nm = e.Name ?? "";
                string link = linkDoc == null ? "" : " (link: " + linkDoc.Title + ")";
                // Trim removes the trailing space left when the name is empty and there is no
                // link, e.g. "Walls 12345".
                return (cat + " " + ElementIdCompat.IntegerValueCompat(e.Id) + " " + nm + link).Trim();
            }
            catch { return "element"; }
        }

        private static Outline SegmentOutline(XYZ a, XYZ b, double exp)
        {
            if (a == null || b == null) return null;
            var min = new XYZ(Math.Min(a.X, b.X) - exp, Math.Min(a.Y, b.Y) - exp, Math.Min(a.Z, b.Z) - exp);
            var max = new XYZ(Math.Max(a.X, b.X) + exp, Math.Max(a.Y, b.Y) + exp, Math.Max(a.Z, b.Z) + exp);
            return new Outline(min, max);
        }

        private static Outline TransformOutline(Outline o, Transform t)
        {
            // Returns null for a missing transform so the caller skips that link instead of
            // filtering with a bad box.
            if (o == null || t == null) return null;
            var mn = o.MinimumPoint; var mx = o.MaximumPoint;
            // All eight corners are transformed because under rotation the new extremes can come
            // from any corner, not only from Min and Max.
            XYZ[] pts = new[]
            {
                new XYZ(mn.X, mn.Y, mn.Z), new XYZ(mx.X, mn.Y, mn.Z),
                new XYZ(mn.X, mx.Y, mn.Z), new XYZ(mn.X, mn.Y, mx.Z),
                new XYZ(mx.X, mx.Y, mn.Z), new XYZ(mx.X, mn.Y, mx.Z),
                new XYZ(mn.X, mx.Y, mx.Z), new XYZ(mx.X, mx.Y, mx.Z),
            };
            double minx = double.MaxValue, miny = double.MaxValue, minz = double.MaxValue;
            double maxx = double.MinValue, maxy = double.MinValue, maxz = double.MinValue;
            foreach (var p in pts)
            {
                var q = t.OfPoint(p);
                if (q.X < minx) minx = q.X; if (q.X > maxx) maxx = q.X;
                if (q.Y < miny) miny = q.Y; if (q.Y > maxy) maxy = q.Y;
                if (q.Z < minz) minz = q.Z; if (q.Z > maxz) maxz = q.Z;
            }
            return new Outline(new XYZ(minx, miny, minz), new XYZ(maxx, maxy, maxz));
        }
    }
}
