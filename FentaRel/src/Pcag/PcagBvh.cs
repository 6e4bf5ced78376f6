/*
 * A bounding-volume hierarchy answers point-containment and box-overlap queries over space
 * outlines. Callers Add outline/record pairs, call Build once, then query. Build reorders the
 * shared item list in place so that every node owns one contiguous slice of it, given by Start and
 * Count. Queries descend only into nodes whose combined bounds pass the test. At the leaves they
 * test each item's own outline and append matches to the caller's list, which is never cleared
 * here.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Pcag
{
    /// <summary>
    /// Lightweight top-down median-split bounding-volume hierarchy over space
    /// Outlines. Built once from the space records and queried per-element,
    /// turning an O(elements × spaces) containment sweep into O(elements × log S).
    /// </summary>
    public sealed class PcagBvh
    {
        /// <summary>
        /// Build stops splitting once a slice has this many items or fewer, and such a node becomes
        /// a leaf that is scanned linearly.
        /// </summary>
        private const int LeafSize = 16;
        /// <summary>
        /// Build sorts sub-ranges of this list in place, and nodes keep only index ranges into it.
        /// Records added after Build are therefore not found by queries until Build runs again.
        /// </summary>
        private readonly List<KeyValuePair<Outline, PcagSpaceRecord>> _items = new List<KeyValuePair<Outline, PcagSpaceRecord>>();
        private Node _root;

        public int Count => _items.Count;

        public void Add(Outline o, PcagSpaceRecord rec)
        {
            if (o == null || rec == null) return;
            _items.Add(new KeyValuePair<Outline, PcagSpaceRecord>(o, rec));
        }

        public void Build()
        {
            // With no items the root is null, and both query methods return without adding
            // anything.
            if (_items.Count == 0) { _root = null; return; }
            _root = BuildRecursive(0, _items.Count);
        }

        private Node BuildRecursive(int start, int count)
        {
            var node = new Node { Start = start, Count = count, Bounds = Combined(start, count) };
            if (count <= LeafSize) return node;

            // The split axis is the longest side of the node's bounds, with ties going to X, then
            // Y. For extents (10, 40, 5) the axis is 1 (Y).
            var c = node.Bounds.MaximumPoint - node.Bounds.MinimumPoint;
            int axis = (c.X >= c.Y && c.X >= c.Z) ? 0 : (c.Y >= c.Z ? 1 : 2);
            _items.Sort(start, count, new CenterComparer(axis));
            // The split is by count, not by space. A slice of 37 becomes 18 left and 19 right. Any
            // slice larger than LeafSize yields two non-empty halves, so recursion always ends.
            int mid = count / 2;
            node.Left = BuildRecursive(start, mid);
            node.Right = BuildRecursive(start + mid, count - mid);
            return node;
        }

        /// <summary>
        /// Needs count of at least 1, which holds because Build rejects an empty list and splits
        /// never produce an empty slice.
        /// </summary>
        private Outline Combined(int start, int count)
        {
            var min = _items[start].Key.MinimumPoint;
            var max = _items[start].Key.MaximumPoint;
            for (int i = 1; i < count; i++) {
                var b = _items[start + i].Key;
                min = new XYZ(System.Math.Min(min.X, b.MinimumPoint.X), System.Math.Min(min.Y, b.MinimumPoint.Y), System.Math.Min(min.Z, b.MinimumPoint.Z));
                max = new XYZ(System.Math.Max(max.X, b.MaximumPoint.X), System.Math.Max(max.Y, b.MaximumPoint.Y), System.Math.Max(max.Z, b.MaximumPoint.Z));
            }
            return new Outline(min, max);
        }

        /// <summary>All records whose outline contains the point (host-space query).</summary>
        public void QueryPoint(XYZ p, List<PcagSpaceRecord> hits)
        {
            if (_root == null || p == null) return;
            QueryPointRec(_root, p, hits);
        }

        /// <summary>
        /// Each item sits in exactly one leaf, so a record added once is reported at most once per
        /// query.
        /// </summary>
        private void QueryPointRec(Node n, XYZ p, List<PcagSpaceRecord> hits)
        {
            if (!Contains(n.Bounds, p)) return;
            if (n.IsLeaf)
            {
                for (int i = 0; i < n.Count; i++) {
                    var kv = _items[n.Start + i];
                    if (Contains(kv.Key, p)) hits.Add(kv.Value);
                }
                return;
            }
            QueryPointRec(n.Left, p, hits);
            QueryPointRec(n.Right, p, hits);
        }

        /// <summary>All records whose outline overlaps the box (spatial rules).</summary>
        public void QueryBox(BoundingBoxXYZ bb, List<PcagSpaceRecord> hits)
        {
            if (_root == null || bb == null) return;
            var o = new Outline(bb.Min, bb.Max);
            QueryBoxRec(_root, o, hits);
        }

        private void QueryBoxRec(Node n, Outline q, List<PcagSpaceRecord> hits)
        {
            if (!Overlaps(n.Bounds, q)) return;
            if (n.IsLeaf)
            {
                for (int i = 0; i < n.Count; i++) {
                    var kv = _items[n.Start + i];
                    if (Overlaps(kv.Key, q)) hits.Add(kv.Value);
                }
                return;
            }
            QueryBoxRec(n.Left, q, hits);
            QueryBoxRec(n.Right, q, hits);
        }

        /// <summary>
        /// Bounds are inclusive, so a point on a face or corner of an outline counts as inside it.
        /// </summary>
        private static bool Contains(Outline o, XYZ p)
        {
            return p.X >= o.MinimumPoint.X && p.X <= o.MaximumPoint.X
                && p.Y >= o.MinimumPoint.Y && p.Y <= o.MaximumPoint.Y
                && p.Z >= o.MinimumPoint.Z && p.Z <= o.MaximumPoint.Z;
        }

        /// <summary>
        /// This is an inclusive interval test on all three axes, so outlines that only touch on a
        /// face still count as overlapping.
        /// </summary>
        private static bool Overlaps(Outline a, Outline b)
        {
            return a.MaximumPoint.X >= b.MinimumPoint.X && a.MinimumPoint.X <= b.MaximumPoint.X
                && a.MaximumPoint.Y >= b.MinimumPoint.Y && a.MinimumPoint.Y <= b.MaximumPoint.Y
                && a.MaximumPoint.Z >= b.MinimumPoint.Z && a.MinimumPoint.Z <= b.MaximumPoint.Z;
        }

        private sealed class Node
        {
            public Outline Bounds;
            public int Start, Count;
            public Node Left, Right;
            /// <summary>
            /// BuildRecursive sets either both children or neither, so a single null check would
            /// also do.
            /// </summary>
            public bool IsLeaf => Left == null && Right == null;
        }

        private sealed class CenterComparer : IComparer<KeyValuePair<Outline, PcagSpaceRecord>>
        {
            private readonly int _axis;
            public CenterComparer(int axis) { _axis = axis; }
            public int Compare(KeyValuePair<Outline, PcagSpaceRecord> x, KeyValuePair<Outline, PcagSpaceRecord> y)
            {
                double a = Center(x.Key, _axis), b = Center(y.Key, _axis);
                // Equal centres compare as 0. List.Sort is not stable, so the order of such ties
                // is not fixed.
                return a < b ? -1 : (a > b ? 1 : 0);
            }
            private static double Center(Outline o, int axis)
            {
                if (axis == 0) return 0.5 * (o.MinimumPoint.X + o.MaximumPoint.X);
                if (axis == 1) return 0.5 * (o.MinimumPoint.Y + o.MaximumPoint.Y);
                return 0.5 * (o.MinimumPoint.Z + o.MaximumPoint.Z);
            }
        }
    }
}
