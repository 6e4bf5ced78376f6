// Stand-in for Navisworks' clash engine: a hard test over the model file's triangles.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;

namespace Autodesk.Navisworks.Api.Clash
{
    /// <summary>
    /// Tests every visible geometry item under side A against every one under side B (and, with
    /// SelfIntersect, the items of one side against each other). Two items clash when an edge of a
    /// triangle of one passes through a triangle of the other and their bounding boxes overlap deeper
    /// than the tolerance. The depth is the smallest extent of the boxes' overlap; the result's box is
    /// that overlap and its centre is the middle of the points where the surfaces cross. One item wholly
    /// inside another, and faces that only lie on each other, are not found.
    /// </summary>
    internal static class ClashDetector
    {
        public static List<ClashResult> Run(Document document, ClashTest test)
        {
            var sideA = test.SelectionA.Selection.GetSelectedItems(document);
            var sideB = test.SelectionB.Selection.GetSelectedItems(document);
            var leavesA = Leaves(sideA);
            var leavesB = Leaves(sideB);
            var pairs = new List<Tuple<ModelItem, ModelItem>>();
            var seen = new HashSet<Tuple<ModelItem, ModelItem>>();
            Action<ModelItem, ModelItem> pair = (a, b) =>
            {
                if (a == b || seen.Contains(Tuple.Create(b, a)) || !seen.Add(Tuple.Create(a, b))) return;
                pairs.Add(Tuple.Create(a, b));
            };
            foreach (var a in leavesA)
                foreach (var b in leavesB)
                    pair(a, b);
            if (test.SelectionA.SelfIntersect)
                for (int i = 0; i < leavesA.Count; i++)
                    for (int j = i + 1; j < leavesA.Count; j++)
                        pair(leavesA[i], leavesA[j]);
            if (test.SelectionB.SelfIntersect)
                for (int i = 0; i < leavesB.Count; i++)
                    for (int j = i + 1; j < leavesB.Count; j++)
                        pair(leavesB[i], leavesB[j]);

            var results = new List<ClashResult>();
            foreach (var p in pairs)
            {
                var result = Test(p.Item1, p.Item2, test.Tolerance);
                if (result == null) continue;
                result.DisplayName = "Clash" + (results.Count + 1);
                result.TestType = test.TestType;
                result.Selection1 = Holders(sideA, p.Item1);
                result.Selection2 = Holders(sideB, p.Item2);
                results.Add(result);
            }
            return results;
        }

        private static List<ModelItem> Leaves(ModelItemCollection side)
        {
            var leaves = new List<ModelItem>();
            foreach (var item in side)
                foreach (var it in item.DescendantsAndSelf)
                    if (it.HasGeometry && !it.AncestorsAndSelf.Any(a => a.IsHidden) && !leaves.Contains(it))
                        leaves.Add(it);
            return leaves;
        }

        // The side's items that hold the clashing item.
        private static ModelItemCollection Holders(ModelItemCollection side, ModelItem item)
        {
            var holders = new ModelItemCollection();
            foreach (var s in side)
                if (item.AncestorsAndSelf.Contains(s)) holders.Add(s);
            return holders;
        }

        private static ClashResult Test(ModelItem a, ModelItem b, double tolerance)
        {
            var boxA = a.Geometry.BoundingBox;
            var boxB = b.Geometry.BoundingBox;
            double[] lo = { Math.Max(boxA.Min.X, boxB.Min.X), Math.Max(boxA.Min.Y, boxB.Min.Y), Math.Max(boxA.Min.Z, boxB.Min.Z) };
            double[] hi = { Math.Min(boxA.Max.X, boxB.Max.X), Math.Min(boxA.Max.Y, boxB.Max.Y), Math.Min(boxA.Max.Z, boxB.Max.Z) };
            double depth = Math.Min(hi[0] - lo[0], Math.Min(hi[1] - lo[1], hi[2] - lo[2]));
            if (depth <= 0 || depth <= tolerance) return null;

            var crossings = new List<double>();
            double[] ta = a.Triangles, tb = b.Triangles;
            for (int i = 0; i < ta.Length; i += 9)
                for (int j = 0; j < tb.Length; j += 9)
                {
                    if (!TrianglesMayMeet(ta, i, tb, j)) continue;
                    EdgesThrough(ta, i, tb, j, crossings);
                    EdgesThrough(tb, j, ta, i, crossings);
                }
            if (crossings.Count == 0) return null;

            var where = BoundingBox3D.Around(new[] { crossings.ToArray() });
            return new ClashResult
            {
                Guid = Guid.NewGuid(),
                Status = ClashResultStatus.New,
                Distance = -depth,
                Description = "Hard",
                CreatedTime = DateTime.Now,
                Center = new Point3D((where.Min.X + where.Max.X) / 2, (where.Min.Y + where.Max.Y) / 2, (where.Min.Z + where.Max.Z) / 2),
                BoundingBox = new BoundingBox3D(new Point3D(lo[0], lo[1], lo[2]), new Point3D(hi[0], hi[1], hi[2])),
                Item1 = a,
                Item2 = b
            };
        }

        private static bool TrianglesMayMeet(double[] t, int i, double[] u, int j)
        {
            for (int k = 0; k < 3; k++)
            {
                double tMin = Math.Min(t[i + k], Math.Min(t[i + 3 + k], t[i + 6 + k]));
                double tMax = Math.Max(t[i + k], Math.Max(t[i + 3 + k], t[i + 6 + k]));
                double uMin = Math.Min(u[j + k], Math.Min(u[j + 3 + k], u[j + 6 + k]));
                double uMax = Math.Max(u[j + k], Math.Max(u[j + 3 + k], u[j + 6 + k]));
                if (tMax < uMin || uMax < tMin) return false;
            }
            return true;
        }

        // Adds the points where the three edges of triangle t pass through triangle u.
        private static void EdgesThrough(double[] t, int i, double[] u, int j, List<double> crossings)
        {
            for (int e = 0; e < 3; e++)
            {
                int p = i + 3 * e, q = i + 3 * ((e + 1) % 3);
                double[] from = { t[p], t[p + 1], t[p + 2] };
                double[] dir = { t[q] - t[p], t[q + 1] - t[p + 1], t[q + 2] - t[p + 2] };
                double[] hit = SegmentThroughTriangle(from, dir, u, j);
                if (hit != null) crossings.AddRange(hit);
            }
        }

        // Moller-Trumbore: the point where from + s*dir (0 <= s <= 1) meets the triangle, or null.
        private static double[] SegmentThroughTriangle(double[] from, double[] dir, double[] u, int j)
        {
            double[] v0 = { u[j], u[j + 1], u[j + 2] };
            double[] e1 = { u[j + 3] - v0[0], u[j + 4] - v0[1], u[j + 5] - v0[2] };
            double[] e2 = { u[j + 6] - v0[0], u[j + 7] - v0[1], u[j + 8] - v0[2] };
            double[] h = Cross(dir, e2);
            double det = Dot(e1, h);
            // An edge lying in the triangle's plane does not pass through it.
            if (Math.Abs(det) <= 1e-12 * Length(e1) * Length(e2) * Length(dir)) return null;
            double f = 1.0 / det;
            double[] s = { from[0] - v0[0], from[1] - v0[1], from[2] - v0[2] };
            double a = f * Dot(s, h);
            if (a < 0 || a > 1) return null;
            double[] qv = Cross(s, e1);
            double b = f * Dot(dir, qv);
            if (b < 0 || a + b > 1) return null;
            double along = f * Dot(e2, qv);
            if (along < 0 || along > 1) return null;
            return new[] { from[0] + along * dir[0], from[1] + along * dir[1], from[2] + along * dir[2] };
        }

        private static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        private static double Length(double[] a) => Math.Sqrt(Dot(a, a));
    }
}
