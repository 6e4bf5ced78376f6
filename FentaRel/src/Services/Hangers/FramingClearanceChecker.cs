using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Services.Hangers
{
    // Bounding boxes of the structural framing and trusses in the model (and, optionally,
    // its links), in host coordinates. A member near a run is refined once, on demand, to
    // the plan convex hull of its tessellated geometry.
    internal sealed class FramingClearanceChecker
    {
        private readonly List<Member> _members = new List<Member>();

        internal int Count => _members.Count;

        /// <summary>
        /// Counts members taken from links, not link instances.
        /// </summary>
        internal int LinkCount { get; private set; }

        internal static readonly BuiltInCategory[] Categories = new[]
        {
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralTruss,
        };

        internal static FramingClearanceChecker Build(Document doc, bool includeLinks)
        {
            var checker = new FramingClearanceChecker();
            // A null document gives an empty checker, which yields no crossings.
            if (doc == null) return checker;

            checker.AddFrom(doc, null);
            if (!includeLinks) return checker;

            // A link that is unloaded or throws is skipped; only a regeneration failure stops the
            // whole build.
            foreach (RevitLinkInstance instance in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
            {
                Document linkDoc = null;
                Transform total = null;
                try
                {
                    linkDoc = instance.GetLinkDocument();
                    total = instance.GetTotalTransform();
                }
                catch (RegenerationFailedException) { throw; }   // model fault
                catch (Exception) { }

                if (linkDoc != null && total != null)
                {
                    int before = checker._members.Count;
                    checker.AddFrom(linkDoc, total);
                    // The before/after difference counts just the members this link added.
                    checker.LinkCount += checker._members.Count - before;
                }
            }
            return checker;
        }

        private void AddFrom(Document source, Transform link)
        {
            IList<Element> elements;
            try
            {
                elements = new FilteredElementCollector(source)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(Categories))
                    .ToElements();
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception) { return; }

            foreach (Element e in elements)
            {
                BoundingBoxXYZ box;
                try { box = e.get_BoundingBox(null); }
                catch (RegenerationFailedException) { throw; }
                catch (Exception) { continue; }
                // Elements with no box in the model are skipped and can never produce a crossing.
                if (box == null) continue;

                var member = new Member
                {
                    Element = e,
                    Link = link,
                    MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue,
                    MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue,
                };
                // Transform all eight corners of the box (and through the link, if any) and
                // keep their extents.
                Transform local = box.Transform ?? Transform.Identity;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index pick Min or Max for X, Y and Z, covering
                    // all eight combinations.
                    XYZ raw = new XYZ(
                        (corner & 1) == 0 ? box.Min.X : box.Max.X,
                        (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
                        (corner & 4) == 0 ? box.Min.Z : box.Max.Z);
                    XYZ p = local.OfPoint(raw);
                    if (link != null) p = link.OfPoint(p);
                    member.MinX = Math.Min(member.MinX, p.X); member.MaxX = Math.Max(member.MaxX, p.X);
                    member.MinY = Math.Min(member.MinY, p.Y); member.MaxY = Math.Max(member.MaxY, p.Y);
                    member.MinZ = Math.Min(member.MinZ, p.Z); member.MaxZ = Math.Max(member.MaxZ, p.Z);
                }
                _members.Add(member);
            }
        }

        // The stretches of `line` each member crosses, as intervals along the line (feet from
        // the start), padded by padFt. Only the part of a member's plan hull inside the
        // corridor of halfWidth + padFt either side of the line counts, and only members
        // whose height range meets footZ..topZ.
        internal List<Crossing> Crossings(Line line, double halfWidth, double footZ, double topZ, double padFt)
        {
            var crossings = new List<Crossing>();
            // An empty or inverted height range returns no crossings.
            if (line == null || _members.Count == 0 || !(topZ > footZ)) return crossings;

            XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
            XYZ d = line.Direction;
            double length = line.Length;
            double hxy = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            // The run's plan direction is normalized; a plumb line has no plan direction and
            // yields nothing.
            if (hxy < 1e-6) return crossings;   // vertical line
            double ux = d.X / hxy, uy = d.Y / hxy;

            // Skip members whose box lies wholly outside the padded corridor before
            // measuring their geometry.
            double spanWithCushion = Math.Max(0, halfWidth) + padFt;
            double loX = Math.Min(a.X, b.X) - spanWithCushion - padFt;
            double hiX = Math.Max(a.X, b.X) + spanWithCushion + padFt;
            double loY = Math.Min(a.Y, b.Y) - spanWithCushion - padFt;
            double hiY = Math.Max(a.Y, b.Y) + spanWithCushion + padFt;

            foreach (Member m in _members)
            {
                if (m.MaxZ < footZ || m.MinZ > topZ) continue;
                if (m.MaxX < loX || m.MinX > hiX || m.MaxY < loY || m.MinY > hiY) continue;

                // Geometry is read at most once per member and cached, even if the member gives no
                // hull.
                if (!m.Measured) Measure(m);
                // The measured height range is checked again since the tessellated geometry can be
                // tighter than the box.
                if (m.Hull == null || m.Hull.Length == 0 || m.Top < footZ || m.Bottom > topZ) continue;

                // Project the hull onto the run direction (u) and across it (v), then clip it
                // to the corridor.
                var projected = new List<(double u, double v)>(m.Hull.Length);
                foreach (XYZ P in m.Hull)
                {
                    double rx = P.X - a.X, ry = P.Y - a.Y;
                    // u is the distance along the run from its start, v the signed offset to its
                    // left; both in plan feet.
                    projected.Add((rx * ux + ry * uy, -rx * uy + ry * ux));
                }
                // Two half-plane clips keep the part of the hull with -span <= v <= span.
                var clipped = Clip(Clip(projected, q => q.Item2 + spanWithCushion), q => spanWithCushion - q.Item2);
                if (clipped.Count == 0) continue;
                // Dividing by hxy turns plan distance into distance along the sloped line; a 3 ft
                // plan offset on a run with hxy 0.6 is 5 ft along it.
                double s = (clipped.Min(q => q.Item1) - padFt) / hxy;
                double e = (clipped.Max(q => q.Item1) + padFt) / hxy;
                if (e < 0 || s > length) continue;

                // The interval is clamped to 0..length, so a member straddling an end gives a
                // partial zone.
                crossings.Add(new Crossing { S = Math.Max(0, s), E = Math.Min(length, e), Member = m });
            }
            return crossings;
        }

        // Union the zones that overlap, touch, or lie no more than `gapFt` apart along the run.
        internal static List<(double S, double E)> Merge(List<(double S, double E)> zones, double gapFt)
        {
            var merged = new List<(double S, double E)>();
            if (zones == null || zones.Count == 0) return merged;

            // Sorting by start lets one pass merge; a zone is folded in when it begins within
            // gapFt of the current end, and a zone inside another leaves the end unchanged.
            var ordered = zones.OrderBy(z => z.S).ToList();
            merged.Add(ordered[0]);
            for (int i = 1; i < ordered.Count; i++)
            {
                var top = merged[merged.Count - 1];
                if (ordered[i].S <= top.E + gapFt)
                    merged[merged.Count - 1] = (top.S, Math.Max(top.E, ordered[i].E));
                else
                    merged.Add(ordered[i]);
            }
            return merged;
        }

        // Tessellate the solids' edges (and instance geometry under the element) and keep their
        // 2-D convex hull and height range. A RegenerationFailedException still propagates;
        // any other failure leaves the member without a hull.
        private static void Measure(Member member)
        {
            // Set first so a failed measure is not retried on every call.
            member.Measured = true;
            var points = new List<XYZ>();
            try
            {
                Collect(member.Element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), points, 0);
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception) { points.Clear(); }
            if (points.Count == 0) return;   // no hull

            double bottom = double.MaxValue, top = double.MinValue;
            var flat = new List<XYZ>(points.Count);
            foreach (XYZ raw in points)
            {
                // Geometry comes in link coordinates and is moved to host coordinates before
                // heights and plan points are taken.
                XYZ p = member.Link == null ? raw : member.Link.OfPoint(raw);
                bottom = Math.Min(bottom, p.Z);
                top = Math.Max(top, p.Z);
                flat.Add(new XYZ(p.X, p.Y, 0));
            }
            member.Hull = ConvexHull(flat);
            member.Bottom = bottom;
            member.Top = top;
        }

        private static void Collect(GeometryElement geometry, List<XYZ> points, int depth)
        {
            // Nesting depth is capped at four levels of instance geometry.
            if (geometry == null || depth > 4) return;
            foreach (GeometryObject g in geometry)
            {
                if (g is Solid solid)
                {
                    foreach (Edge edge in solid.Edges)
                        points.AddRange(edge.Tessellate());
                    continue;
                }
                if (g is GeometryInstance inst)
                {
                    Collect(inst.GetInstanceGeometry(), points, depth + 1);
                    continue;
                }
                if (g is Mesh mesh)
                    points.AddRange(mesh.Vertices);
            }
        }

        // Andrew's monotone chain.
        private static XYZ[] ConvexHull(List<XYZ> points)
        {
            var p = points.OrderBy(v => v.X).ThenBy(v => v.Y).ToList();
            // Fewer than three points are returned as is, which may be a point or a segment rather
            // than a polygon.
            if (p.Count < 3) return p.ToArray();

            var hull = new List<XYZ>(p.Count + 1);
            foreach (XYZ v in p)
            {
                // Collinear and near-collinear points (cross <= 1e-12) are dropped, keeping only
                // hull corners.
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], v) <= 1e-12)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(v);
            }
            // The upper chain may not pop into the finished lower chain.
            int floor = hull.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                XYZ v = p[i];
                while (hull.Count >= floor && Cross(hull[hull.Count - 2], hull[hull.Count - 1], v) <= 1e-12)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(v);
            }
            // The last point repeats the first one and is removed.
            hull.RemoveAt(hull.Count - 1);
            return hull.ToArray();
        }

        private static double Cross(XYZ o, XYZ a, XYZ b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        // Sutherland–Hodgman clip of a convex polygon by the half-plane side≥0.
        private static List<(double, double)> Clip(List<(double, double)> polygon, Func<(double, double), double> side)
        {
            var output = new List<(double, double)>();
            int n = polygon.Count;
            for (int i = 0; i < n; i++)
            {
                var cur = polygon[i];
                var prev = polygon[(i + n - 1) % n];
                double c = side(cur), q = side(prev);
                if (c >= 0)
                {
                    if (q < 0) output.Add(Between(prev, cur, q / (q - c)));
                    output.Add(cur);
                }
                else if (q >= 0)
                {
                    output.Add(Between(prev, cur, q / (q - c)));
                }
            }
            return output;
        }

        private static (double, double) Between((double, double) p, (double, double) q, double t)
            => (p.Item1 + (q.Item1 - p.Item1) * t, p.Item2 + (q.Item2 - p.Item2) * t);

        internal sealed class Member
        {
            internal double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            internal Element Element;
            internal Transform Link;
            internal bool Measured;
            internal XYZ[] Hull;    // xy of the element's 2-D convex hull, host coordinates
            internal double Bottom, Top;   // z of the element in model feet
        }

        internal struct Crossing
        {
            internal double S, E;   // feet along the run, 0..length
            internal Member Member;
        }
    }
}
