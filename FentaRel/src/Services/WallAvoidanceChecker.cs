using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Geometric "is this candidate point inside a wall?" predicate. Builds an in-memory
    /// list of wall bounding boxes, location curves and half-widths from the active
    /// document + linked Revit instances. A candidate is rejected if it falls within a
    /// wall padded by `padFt` (default 1 inch = 0.0833 ft).
    /// </summary>
    internal sealed class WallAvoidanceChecker
    {
        /// <summary>
        /// One inch in feet (1/12).
        /// </summary>
        private const double DefaultPadFt = 0.08333333333333333;
        /// <summary>
        /// Added to the pad in run clipping so points exactly on a padded face still count as
        /// inside.
        /// </summary>
        private const double BoundaryToleranceFt = 1e-07;

        private readonly List<WallEntry> _walls = new List<WallEntry>();

        private struct WallEntry
        {
            public double MinX, MinY, MinZ;
            public double MaxX, MaxY, MaxZ;
            public Curve Curve;
            public double HalfWidthFt;
            /// <summary>
            /// Stays null unless the straight-slab conditions in AddWall all hold;
            /// GetRunExclusionZones uses that null as its test.
            /// </summary>
            public XYZ StraightOrigin;
            public double NormalX;
            public double NormalY;
        }

        public int WallCount => _walls.Count;

        /// <summary>
        /// Scan the active document AND any RevitLinkInstance-loaded documents for
        /// walls. Each wall's bounding box is stored in active-document coordinates
        /// (link bboxes are transformed via the link instance's TotalTransform).
        /// </summary>
        public static WallAvoidanceChecker Build(Document doc)
        {
            var checker = new WallAvoidanceChecker();
            // A checker with no walls reports every point as outside and every run as free.
            if (doc == null) return checker;

            // 1. Active-document walls (no transform — already in active coords).
            try
            {
                foreach (Wall w in new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall)).WhereElementIsNotElementType())
                {
                    checker.AddWall(w, null);
                }
            }
            catch { /* best-effort */ }

            // 2. Linked-document walls — apply each link's TotalTransform to the
            //    wall's bbox so coords are in active-document space.
            try
            {
                foreach (RevitLinkInstance li in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance)))
                {
                    Document linkDoc = null;
                    Autodesk.Revit.DB.Transform linkXf = null;
                    // An unloaded link yields no document (or throws) and is skipped without
                    // affecting the other links.
                    try { linkDoc = li.GetLinkDocument(); } catch { }
                    if (linkDoc == null) continue;
                    try { linkXf = li.GetTotalTransform(); } catch { continue; }
                    if (linkXf == null) continue;
                    try
                    {
                        foreach (Wall w in new FilteredElementCollector(linkDoc)
                                    .OfClass(typeof(Wall)).WhereElementIsNotElementType())
                        {
                            checker.AddWall(w, linkXf);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return checker;
        }

        private void AddWall(Wall w, Autodesk.Revit.DB.Transform linkXf)
        {
            try
            {
                // 8-corner sweep: the ELEMENT bbox is an axis-aligned box in the source
                // document. Transforming only (Min,Max) would miss the extents of a
                // rotated link, so the active-doc bbox is built from all 8 transformed corners.
                BoundingBoxXYZ eb = w.get_BoundingBox(null);
                if (eb == null) return;
                var entry = new WallEntry();
                // Untransformed boxes are copied directly; the corner sweep is needed only when a
                // real transform applies.
                if (linkXf == null || linkXf.IsIdentity)
                {
                    entry.MinX = eb.Min.X; entry.MinY = eb.Min.Y; entry.MinZ = eb.Min.Z;
                    entry.MaxX = eb.Max.X; entry.MaxY = eb.Max.Y; entry.MaxZ = eb.Max.Z;
                }
                else
                {
                    // Extreme sentinels guarantee the first transformed corner sets every bound.
                    entry.MinX = entry.MinY = entry.MinZ = double.MaxValue;
                    entry.MaxX = entry.MaxY = entry.MaxZ = double.MinValue;
                    XYZ lo = eb.Min, hi = eb.Max;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick low or high for X, Y and Z, covering all eight
                        // corners once.
                        XYZ c = new XYZ(
                            ((i & 1) == 0) ? lo.X : hi.X,
                            ((i & 2) == 0) ? lo.Y : hi.Y,
                            ((i & 4) == 0) ? lo.Z : hi.Z);
                        XYZ p = linkXf.OfPoint(c);
                        if (p.X < entry.MinX) entry.MinX = p.X;
                        if (p.Y < entry.MinY) entry.MinY = p.Y;
                        if (p.Z < entry.MinZ) entry.MinZ = p.Z;
                        if (p.X > entry.MaxX) entry.MaxX = p.X;
                        if (p.Y > entry.MaxY) entry.MaxY = p.Y;
                        if (p.Z > entry.MaxZ) entry.MaxZ = p.Z;
                    }
                }

                // Capture the wall's location curve and its half-width. Drives the
                // distance-to-axis check in IsInsideWall. When linkXf is supplied we
                // also transform the curve into the active-doc frame.
                Curve curve = null;
                try
                {
                    curve = (w.Location as LocationCurve)?.Curve;
                    if (curve != null && linkXf != null && !linkXf.IsIdentity)
                        curve = curve.CreateTransformed(linkXf);
                }
                catch { curve = null; }
                entry.Curve = curve;

                double halfWidth = 0;
                // A zero half-width from a failed Width read turns off both the precise band check
                // and the slab.
                try { halfWidth = w.Width / 2.0; } catch { }
                entry.HalfWidthFt = halfWidth;

                // Straight-wall slab. Only when the location line is the wall centerline,
                // the width is positive, the curve is a bound horizontal Line, and the wall
                // is a basic vertical wall. The slab tightens the wall fence from the bbox
                // down to the actual narrow band.
                try
                {
                    // The slab is built only when all the conditions below hold; otherwise the
                    // wall keeps bbox-only clipping for runs.
                    if (w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger() == 0 && halfWidth > 0)
                    {
                        Line line = curve as Line;
                        if (line != null && line.IsBound)
                        {
                            WallType wallType = w.WallType;
                            bool isBasic = wallType != null && wallType.Kind == WallKind.Basic;
                            if (isBasic && w.CrossSection == WallCrossSection.Vertical)
                            {
                                XYZ dir = line.Direction;
                                if (Math.Abs(dir.Z) < 1e-9)
                                {
                                    entry.StraightOrigin = line.GetEndPoint(0);
                                    // Rotating the horizontal unit direction by 90° gives a unit
                                    // XY normal, so the dot product with it is a signed distance
                                    // in feet.
                                    entry.NormalX = -dir.Y;
                                    entry.NormalY = dir.X;
                                }
                            }
                        }
                    }
                }
                catch { }

                _walls.Add(entry);
            }
            catch { /* skip wall on bbox/curve failure */ }
        }

        /// <summary>
        /// True if `pt` falls inside any wall volume. Padded by `padFt` (default 1
        /// inch) so a candidate sitting flush against the face still rejects.
        ///
        /// Uses the wall's location curve + half-width when available. Falls back to
        /// the padded axis-aligned bbox when the wall has no curve or width, or when
        /// the projection fails.
        /// </summary>
        public bool IsInsideWall(XYZ pt, double padFt = 1.0 / 12.0)
        {
            for (int i = 0; i < _walls.Count; i++)
            {
                var wb = _walls[i];

                // Cheap AABB reject first — most walls won't contain the point, and
                // computing curve-projection distance against every wall in the doc
                // for every candidate would be prohibitively slow on a dense model.
                if (pt.X < wb.MinX - padFt || pt.X > wb.MaxX + padFt) continue;
                if (pt.Y < wb.MinY - padFt || pt.Y > wb.MaxY + padFt) continue;
                if (pt.Z < wb.MinZ - padFt || pt.Z > wb.MaxZ + padFt) continue;

                // Precise check: project pt onto the wall's curve and measure
                // the XY distance to the projected point.
                if (wb.Curve != null && wb.HalfWidthFt > 0)
                {
                    try
                    {
                        IntersectionResult ir = wb.Curve.Project(pt);
                        // A failed projection counts as inside, erring toward rejecting the
                        // candidate.
                        if (ir == null) return true;
                        XYZ proj = ir.XYZPoint;
                        double dx = pt.X - proj.X;
                        double dy = pt.Y - proj.Y;
                        double distXY = Math.Sqrt(dx * dx + dy * dy);
                        // Only XY distance is measured; height is bounded solely by the padded
                        // bbox test above.
                        if (distXY <= wb.HalfWidthFt + padFt) return true;
                        continue;  // inside bbox but outside the wall band — keep scanning
                    }
                    catch { return true; }
                }

                // Bbox-only fallback for walls without a usable curve.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Return the parameter ranges along `line` (in feet from its start point) that
        /// pass inside a wall, padded by 1 inch. Overlapping ranges are merged.
        ///
        /// Returns empty when the line is null or unbound, or the checker holds no walls.
        /// </summary>
        public List<(double a, double b)> GetRunExclusionZones(Line line)
        {
            var zones = new List<(double a, double b)>();
            if (line == null || !line.IsBound || _walls.Count == 0) return zones;

            XYZ p0 = line.GetEndPoint(0);
            XYZ dir = line.Direction;
            double lineLen = line.Length;
            const double pad = DefaultPadFt + BoundaryToleranceFt;  // 1 inch in ft + safety epsilon

            foreach (var wb in _walls)
            {
                // Straight walls (StraightOrigin != null) are additionally clipped to their
                // slab; other walls use the padded axis-aligned bbox only.
                double t0 = 0.0, t1 = lineLen;

                // 1. Axis-aligned bbox clip — restricts the candidate range to the
                // wall's axis-aligned footprint.
                if (!ClipAxis(p0.X, dir.X, wb.MinX - pad, wb.MaxX + pad, ref t0, ref t1)) continue;
                if (!ClipAxis(p0.Y, dir.Y, wb.MinY - pad, wb.MaxY + pad, ref t0, ref t1)) continue;
                if (!ClipAxis(p0.Z, dir.Z, wb.MinZ - pad, wb.MaxZ + pad, ref t0, ref t1)) continue;

                // 2. Slab tightening when the wall is straight (StraightOrigin != null).
                //    Clips t-range so the wall volume is the slab, not the bbox.
                if (wb.StraightOrigin != null)
                {
                    // Wall volume = slab perpendicular to normal: d in [-(hw+pad), +(hw+pad)]
                    // along the line's offset. Line crosses the slab where:
                    //   (p0.x + t*dirx - ox) * nx + (p0.y + t*diry - oy) * ny
                    //   must lie between -(hw+pad) and +(hw+pad).
                    //
                    // Linear: aCoef + t*bCoef in [-(hw+pad), +(hw+pad)].
                    double aCoef = (p0.X - wb.StraightOrigin.X) * wb.NormalX
                                 + (p0.Y - wb.StraightOrigin.Y) * wb.NormalY;
                    double bCoef = dir.X * wb.NormalX + dir.Y * wb.NormalY;
                    double hw = wb.HalfWidthFt + pad;
                    // A run parallel to the wall gives bCoef 0, so it is wholly kept or wholly
                    // dropped by its offset from the centerline.
                    if (!ClipAxis(aCoef, bCoef, -hw, +hw, ref t0, ref t1)) continue;
                }

                // Clamping keeps each zone inside [0, lineLen].
                zones.Add((Math.Max(t0, 0), Math.Min(t1, lineLen)));
            }

            // Sort by start, merge overlapping zones (union).
            zones.Sort((x, y) => x.a.CompareTo(y.a));
            int write = 0;
            for (int i = 0; i < zones.Count; i++)
            {
                var z = zones[i];
                // Strict greater-than also merges zones that merely touch, e.g. (2, 5) and (5, 7)
                // become (2, 7).
                if (write == 0 || z.a > zones[write - 1].b)
                {
                    zones[write++] = z;
                }
                else
                {
                    var prev = zones[write - 1];
                    zones[write - 1] = (prev.a, Math.Max(prev.b, z.b));
                }
            }
            // Entries past the write index are leftovers of merged zones.
            zones.RemoveRange(write, zones.Count - write);
            return zones;
        }

        private static bool ClipAxis(double origin, double direction,
                                     double min, double max,
                                     ref double start, ref double end)
        {
            // Only an exact zero component is treated as parallel; tiny components give very large
            // but finite t values.
            if (direction == 0)
            {
                // Parallel to the axis — contained or not, no clipping
                return origin >= min && origin <= max;
            }
            // Example: origin 0, direction 0.5, slab [1, 3] gives t from 2 to 6.
            double t0 = (min - origin) / direction;
            double t1 = (max - origin) / direction;
            start = Math.Max(start, Math.Min(t0, t1));
            end   = Math.Min(end,   Math.Max(t0, t1));
            return start <= end;
        }
    }
}
