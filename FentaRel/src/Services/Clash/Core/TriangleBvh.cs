using System;

namespace FentaRel.Services.Clash.Core;

/// <summary>
/// Bounding-volume hierarchy over one mesh's triangles: a median-split binary
/// tree stored as a flat node array.
/// <para>
/// The node array is sized <c>2 * n</c> up front (a binary tree over <c>n</c>
/// leaves has at most <c>2n - 1</c> nodes) and trimmed to the used count after
/// the build. The split permutation array has exactly <c>n</c> slots.
/// </para>
/// </summary>
public sealed class TriangleBvh
{
    /// <summary>
    /// Leaves hold at most this many triangles, except when all centroids coincide.
    /// </summary>
    public const int DefaultLeafSize = 8;

    /// <summary>One node: 48 B bounds + four 4 B ints = 64 B.</summary>
    public const int NodeBytes = 64;

    /// <summary>One packed triangle box: 6 doubles = 48 B.</summary>
    public const int AabbBytes = 48;

    private readonly Aabb[] _triBounds;

    public ClashMesh Mesh { get; }
    public Node[] Nodes { get; }
    public int NodeCount { get; }

    /// <summary>
    /// Triangle indexes in leaf order. Leaf node <c>i</c> owns the contiguous
    /// run starting at <see cref="Node.Start"/>. Always length
    /// <see cref="ClashMesh.TriangleCount"/>, so every triangle appears exactly
    /// once.
    /// </summary>
    public int[] Order { get; }

    /// <summary>Leaf-ordered triangle boxes, parallel to <see cref="Order"/>.</summary>
    public Aabb[] TriBounds => _triBounds;

    public int LeafSize { get; }
    public int Depth { get; }

    /// <summary>Root bounds.</summary>
    public Aabb Bounds => Nodes[0].Bounds;

    /// <summary>Deterministic allocation size: node array + triangle boxes + split order.</summary>
    public long ApproxBytes => NodeCount * (long)NodeBytes
                             + _triBounds.Length * (long)AabbBytes
                             + Order.Length * 4L;

    private TriangleBvh(ClashMesh mesh, Node[] nodes, int nodeCount, int[] order,
                        Aabb[] triBounds, int leafSize, int depth)
    {
        Mesh = mesh;
        Nodes = nodes;
        NodeCount = nodeCount;
        Order = order;
        _triBounds = triBounds;
        LeafSize = leafSize;
        Depth = depth;
    }

    /// <summary>
    /// Build a BVH over <paramref name="mesh"/>'s triangles.
    /// </summary>
    /// <exception cref="ArgumentException">The mesh has no triangles.</exception>
    public static TriangleBvh Build(ClashMesh mesh, int leafSize = DefaultLeafSize)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (leafSize < 1) throw new ArgumentOutOfRangeException(nameof(leafSize));

        int n = mesh.TriangleCount;
        if (n == 0)
            throw new ArgumentException(
                "cannot build a BVH over a mesh with no triangles: " + mesh.Key, nameof(mesh));

        var b = new Builder(mesh, leafSize, n);
        b.BuildNode(0, n, 0);

        // Reorder the per-id bounds into leaf order so the pair traversal
        // reads TriBounds contiguously inside a leaf.
        var triBounds = new Aabb[n];
        // Slot i holds the box of triangle Order[i], which is what every traversal indexes with i.
        for (int i = 0; i < n; i++) triBounds[i] = b.TriBoundsById[b.Order[i]];

        var nodes = b.Nodes;
        // Resize copies the nodes into a new array of exactly NodeCount entries.
        System.Array.Resize(ref nodes, b.NodeCount); // hand back unused tail

        return new TriangleBvh(mesh, nodes, b.NodeCount, b.Order, triBounds,
            leafSize, b.Depth);
    }

    // ------------------------------------------------------------------
    // Ray–triangle crossings and point containment
    // ------------------------------------------------------------------

    // Slightly oblique ray directions, one per world axis, so the probe rays
    // are unlikely to run parallel to model edges or faces.
    private static readonly Vec3 RayDirX = new Vec3(1.0,          0.0007313, 0.0003171).Normalized();
    private static readonly Vec3 RayDirY = new Vec3(0.0004271,    1.0,       0.0006133).Normalized();
    private static readonly Vec3 RayDirZ = new Vec3(0.0005527,    0.0002389, 1.0      ).Normalized();

    /// <summary>
    /// Count how many triangles a ray from <paramref name="origin"/> along
    /// <paramref name="dir"/> crosses.
    /// </summary>
    public int CountRayCrossings(in Vec3 origin, in Vec3 dir)
    {
        // A zero component becomes 1e-12, so its reciprocal is very large but finite. A true
        // infinity could meet a zero slab offset in RayHitsBox and turn 0 * ∞ into NaN.
        double dx = dir.X != 0.0 ? dir.X : 1e-12;
        double dy = dir.Y != 0.0 ? dir.Y : 1e-12;
        double dz = dir.Z != 0.0 ? dir.Z : 1e-12;
        double ix = 1.0 / dx, iy = 1.0 / dy, iz = 1.0 / dz;

        int count = 0;
        // Explicit traversal stack sized to the tree depth.
        var stack = new int[Depth + 2];
        int sp = 0;
        stack[sp++] = 0;

        while (sp > 0)
        {
            int ni = stack[--sp];
            ref readonly Node node = ref Nodes[ni];
            // A box the ray misses cannot hold a crossed triangle, so the whole subtree is
            // skipped.
            if (!RayHitsBox(node.Bounds, origin, ix, iy, iz)) continue;

            if (node.IsLeaf)
            {
                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    Mesh.GetTriangle(Order[i], out Vec3 a, out Vec3 b, out Vec3 c);
                    // Every crossing is counted, including ones at the same distance. Parity
                    // depends on the total count.
                    if (TriangleTests.RayTriangle(origin, dir, a, b, c, out _)) count++;
                }
            }
            else
            {
                stack[sp++] = node.Left;
                stack[sp++] = node.Right;
            }
        }
        return count;
    }

    /// <summary>
    /// Point-in-closed-solid test by crossing parity along oblique rays near the
    /// three world axes. When the first two rays agree their verdict stands;
    /// otherwise the third ray decides.
    /// </summary>
    public bool ContainsPoint(in Vec3 p)
    {
        // A point outside the root box cannot be inside the closed solid, so no ray is cast.
        if (!Bounds.ContainsPoint(p)) return false;

        int hits = 0;
        // An odd crossing count means the point is inside along that ray.
        if ((CountRayCrossings(p, RayDirX) & 1) == 1) hits++;
        if ((CountRayCrossings(p, RayDirY) & 1) == 1) hits++;
        // This is a majority of three. Two agreeing rays settle the answer, and only a split vote
        // pays for the third ray.
        if (hits == 2) return true;
        if (hits == 0) return false;
        return (CountRayCrossings(p, RayDirZ) & 1) == 1;
    }

    // ------------------------------------------------------------------
    // Closest point on the surface (containment-depth estimate)
    // ------------------------------------------------------------------

    /// <summary>
    /// Unsigned distance from <paramref name="p"/> to the nearest point of this
    /// mesh's surface, found by branch-and-bound over the node and triangle
    /// boxes. Reports the nearest triangle and the closest point on it.
    /// </summary>
    public double DistanceToSurface(in Vec3 p, out int triangle, out Vec3 closest)
    {
        double bestSq = double.PositiveInfinity;
        triangle = -1;
        closest = p;

        var stack = new int[Depth + 2];
        int sp = 0;
        stack[sp++] = 0;

        while (sp > 0)
        {
            int ni = stack[--sp];
            ref readonly Node node = ref Nodes[ni];
            // Skip any node whose box is already no nearer than the best triangle found. A box
            // distance never exceeds the distance to a triangle inside it.
            if (node.Bounds.DistanceSqToPoint(p) >= bestSq) continue;

            if (node.IsLeaf)
            {
                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    // The same test at triangle level avoids the closest-point computation for
                    // most triangles in a leaf.
                    if (_triBounds[i].DistanceSqToPoint(p) >= bestSq) continue;
                    Mesh.GetTriangle(Order[i], out Vec3 a, out Vec3 b, out Vec3 c);
                    Vec3 q = TriangleTests.ClosestPtPointTriangle(p, a, b, c);
                    double dsq = Vec3.DistanceSq(p, q);
                    if (dsq < bestSq) { bestSq = dsq; triangle = Order[i]; closest = q; }
                }
            }
            else
            {
                // Near child first, so the far subtree is usually culled against
                // the tightened bound.
                double dl = Nodes[node.Left].Bounds.DistanceSqToPoint(p);
                double dr = Nodes[node.Right].Bounds.DistanceSqToPoint(p);
                // The stack is LIFO, so the near child is pushed last and popped first.
                if (dl <= dr) { stack[sp++] = node.Right; stack[sp++] = node.Left; }
                else          { stack[sp++] = node.Left;  stack[sp++] = node.Right; }
            }
        }

        // When p lies on a triangle this returns 0.
        return Math.Sqrt(bestSq);
    }

    /// <summary>Whether a ray's reciprocal-direction AABB test hits (slab method).</summary>
    private static bool RayHitsBox(in Aabb b, in Vec3 o,
                                   double ix, double iy, double iz)
    {
        double t1 = (b.MinX - o.X) * ix, t2 = (b.MaxX - o.X) * ix;
        double tmin = Math.Min(t1, t2), tmax = Math.Max(t1, t2);
        t1 = (b.MinY - o.Y) * iy; t2 = (b.MaxY - o.Y) * iy;
        tmin = Math.Max(tmin, Math.Min(t1, t2));
        double hi = Math.Min(tmax, Math.Max(t1, t2));
        t1 = (b.MinZ - o.Z) * iz; t2 = (b.MaxZ - o.Z) * iz;
        tmin = Math.Max(tmin, Math.Min(t1, t2));
        // The test needs tmax ≥ max(tmin, 0). A box wholly behind the origin is rejected. An
        // origin inside the box gives tmin < 0, and the box is kept.
        return Math.Min(hi, Math.Max(t1, t2)) >= Math.Max(tmin, 0.0);
    }

    // ------------------------------------------------------------------
    // Pair traversal
    // ------------------------------------------------------------------

    /// <summary>
    /// Whether any triangle of <paramref name="a"/> overlaps any triangle of
    /// <paramref name="b"/>. Stops at the first hit.
    /// </summary>
    public static bool AnyIntersect(TriangleBvh a, TriangleBvh b)
    {
        var acc = new IntersectionAccumulator { StopAtFirst = true };
        Descend(a, 0, b, 0, acc);
        return acc.Count > 0;
    }

    /// <summary>Collect every intersecting triangle pair into <paramref name="acc"/>.</summary>
    public static void CollectIntersections(TriangleBvh a, TriangleBvh b, IntersectionAccumulator acc)
    {
        if (a == null) throw new ArgumentNullException(nameof(a));
        if (b == null) throw new ArgumentNullException(nameof(b));
        if (acc == null) throw new ArgumentNullException(nameof(acc));
        Descend(a, 0, b, 0, acc);
    }

    private static void Descend(TriangleBvh a, int na, TriangleBvh b, int nb,
                                IntersectionAccumulator acc)
    {
        // Once StopAtFirst has a hit, every pending recursion returns here at once.
        if (acc.StopAtFirst && acc.Count > 0) return;

        ref readonly Node A = ref a.Nodes[na];
        ref readonly Node B = ref b.Nodes[nb];
        if (!A.Bounds.Overlaps(B.Bounds)) return;

        if (A.IsLeaf && B.IsLeaf)
        {
            LeafPairs(a, in A, b, in B, acc);
            return;
        }

        // Split the node with the larger extent. A leaf cannot be split, so in
        // the mixed case the branch is forced toward the internal node.
        bool splitA = !A.IsLeaf && (B.IsLeaf || A.Bounds.LongestExtent >= B.Bounds.LongestExtent);
        if (splitA)
        {
            Descend(a, A.Left, b, nb, acc);
            Descend(a, A.Right, b, nb, acc);
        }
        else
        {
            Descend(a, na, b, B.Left, acc);
            Descend(a, na, b, B.Right, acc);
        }
    }

    private static void LeafPairs(TriangleBvh a, in Node A, TriangleBvh b, in Node B,
                                  IntersectionAccumulator acc)
    {
        for (int i = A.Start; i < A.Start + A.Count; i++)
        {
            ref readonly Aabb ba = ref a._triBounds[i];
            // The triangle box is tested against the other leaf's box first, which rejects the
            // triangle without walking B's triangles.
            if (!ba.Overlaps(B.Bounds)) continue;
            int ta = a.Order[i];
            a.Mesh.GetTriangle(ta, out Vec3 a0, out Vec3 a1, out Vec3 a2);

            for (int j = B.Start; j < B.Start + B.Count; j++)
            {
                if (!ba.Overlaps(b._triBounds[j])) continue;
                int tb = b.Order[j];
                b.Mesh.GetTriangle(tb, out Vec3 b0, out Vec3 b1, out Vec3 b2);

                if (TriangleTests.TriTriIntersectWithLine(
                        a0, a1, a2, b0, b1, b2, out bool coplanar, out Vec3 p1, out Vec3 p2))
                {
                    // ta and tb are mesh triangle ids taken from Order, not leaf slots.
                    acc.Add(ta, tb, p1, p2, coplanar);
                    // This return only leaves this leaf pair. The guard at the top of Descend
                    // stops the other branches.
                    if (acc.StopAtFirst) return;
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Closest pair (containment diagnostics)
    // ------------------------------------------------------------------

    /// <summary>
    /// Minimum surface-to-surface distance between two meshes, capped by
    /// <paramref name="maxDistance"/>: returns the true minimum when the gap is
    /// ≤ <paramref name="maxDistance"/>, otherwise <c>+∞</c>.
    /// <para>
    /// Branch-and-bound over node-pair box distance. Because a box distance is a
    /// lower bound on any triangle distance inside those boxes, pruning node
    /// pairs whose box distance exceeds the best found is exact. Each leaf pair
    /// is resolved by <see cref="TriangleTests.TriTriDistance"/>, which returns
    /// <c>0</c> for an intersecting pair.
    /// </para>
    /// </summary>
    public static ClosestPairResult ClosestPair(TriangleBvh a, TriangleBvh b, double maxDistance)
    {
        if (a == null) throw new ArgumentNullException(nameof(a));
        if (b == null) throw new ArgumentNullException(nameof(b));
        // The negated comparison also rejects NaN, which fails every comparison.
        if (!(maxDistance >= 0.0)) throw new ArgumentOutOfRangeException(nameof(maxDistance));

        // The search starts with the cap as its bound, so a pair farther than maxDistance is never
        // recorded. Found then stays false and Distance becomes +∞.
        var ctx = new ClosestCtx { BestSq = maxDistance * maxDistance };
        ClosestDescend(a, 0, b, 0, ctx);

        return new ClosestPairResult
        {
            Found = ctx.Found,
            Distance = ctx.Found ? Math.Sqrt(ctx.BestSq) : double.PositiveInfinity,
            TriangleA = ctx.Ta,
            TriangleB = ctx.Tb,
            PointA = ctx.Pa,
            PointB = ctx.Pb,
        };
    }

    private static void ClosestDescend(TriangleBvh a, int na, TriangleBvh b, int nb,
                                       ClosestCtx ctx)
    {
        ref readonly Node A = ref a.Nodes[na];
        ref readonly Node B = ref b.Nodes[nb];
        // Pruning uses >, not ≥, so a gap exactly equal to the cap is still explored. With
        // maxDistance = 0, touching pairs are still found at distance 0.
        if (A.Bounds.DistanceSq(B.Bounds) > ctx.BestSq) return;

        if (A.IsLeaf && B.IsLeaf)
        {
            for (int i = A.Start; i < A.Start + A.Count; i++)
            {
                ref readonly Aabb ba = ref a._triBounds[i];
                if (ba.DistanceSq(B.Bounds) > ctx.BestSq) continue;
                int ta = a.Order[i];
                a.Mesh.GetTriangle(ta, out Vec3 a0, out Vec3 a1, out Vec3 a2);

                for (int j = B.Start; j < B.Start + B.Count; j++)
                {
                    if (ba.DistanceSq(b._triBounds[j]) > ctx.BestSq) continue;
                    int tb = b.Order[j];
                    b.Mesh.GetTriangle(tb, out Vec3 b0, out Vec3 b1, out Vec3 b2);

                    double d = TriangleTests.TriTriDistance(
                                   a0, a1, a2, b0, b1, b2, out Vec3 pa, out Vec3 pb);
                    double dsq = d * d;
                    // Using <= keeps equal distances, so a pair exactly at the cap sets Found. A
                    // later equal pair replaces an earlier one.
                    if (dsq <= ctx.BestSq)
                    {
                        ctx.BestSq = dsq;
                        ctx.Found = true;
                        ctx.Ta = ta; ctx.Tb = tb; ctx.Pa = pa; ctx.Pb = pb;
                    }
                }
            }
            return;
        }

        bool splitA = !A.IsLeaf && (B.IsLeaf || A.Bounds.LongestExtent >= B.Bounds.LongestExtent);
        if (splitA)
        {
            // Visit the nearer child first so the bound tightens early.
            double dl = a.Nodes[A.Left].Bounds.DistanceSq(B.Bounds);
            double dr = a.Nodes[A.Right].Bounds.DistanceSq(B.Bounds);
            // The nearer child goes first so BestSq shrinks before the farther child is tested.
            if (dl <= dr) { ClosestDescend(a, A.Left, b, nb, ctx); ClosestDescend(a, A.Right, b, nb, ctx); }
            else          { ClosestDescend(a, A.Right, b, nb, ctx); ClosestDescend(a, A.Left, b, nb, ctx); }
        }
        else
        {
            double dl = A.Bounds.DistanceSq(b.Nodes[B.Left].Bounds);
            double dr = A.Bounds.DistanceSq(b.Nodes[B.Right].Bounds);
            if (dl <= dr) { ClosestDescend(a, na, b, B.Left, ctx); ClosestDescend(a, na, b, B.Right, ctx); }
            else          { ClosestDescend(a, na, b, B.Right, ctx); ClosestDescend(a, na, b, B.Left, ctx); }
        }
    }

    // ------------------------------------------------------------------
    // Node
    // ------------------------------------------------------------------

    /// <summary>
    /// One BVH node: 64 bytes.
    /// </summary>
    public struct Node
    {
        /// <summary>Bounds of every triangle in the subtree.</summary>
        public Aabb Bounds;

        /// <summary>Child node index, or <c>-1</c> for a leaf.</summary>
        public int Left;
        public int Right;

        /// <summary>First <see cref="TriangleBvh.Order"/> slot owned by this node.</summary>
        public int Start;
        public int Count;

        /// <summary>
        /// Leaves are marked only by Left = -1. Right is also set to -1 but is never read for this.
        /// </summary>
        public bool IsLeaf => Left < 0;
    }

    // ------------------------------------------------------------------
    // Construction
    // ------------------------------------------------------------------

    /// <summary>
    /// Median split along the longest centroid axis. Where every centroid is
    /// identical the longest axis has zero extent, so recursion stops and the
    /// cluster becomes one oversized leaf rather than an endless split.
    /// <para>
    /// The recursion sorts slices of one permutation array in place instead of
    /// copying triangle arrays per level.
    /// </para>
    /// </summary>
    private sealed class Builder
    {
        private readonly int _leafSize;
        private readonly double[] _cx, _cy, _cz;
        private readonly double[] _keys;          // reusable centroid buffer for the sort slice
        public readonly int[] Order;
        public readonly Aabb[] TriBoundsById;
        public readonly Node[] Nodes;
        public int NodeCount;
        public int Depth;

        public Builder(ClashMesh mesh, int leafSize, int n)
        {
            _leafSize = leafSize;
            Order = new int[n];
            TriBoundsById = new Aabb[n];
            _cx = new double[n]; _cy = new double[n]; _cz = new double[n];
            _keys = new double[n];
            // A median split always gives both children at least one triangle, so there are at
            // most 2n - 1 nodes.
            Nodes = new Node[2 * n];

            for (int i = 0; i < n; i++)
            {
                Order[i] = i;
                mesh.GetTriangle(i, out Vec3 a, out Vec3 b, out Vec3 c);
                TriBoundsById[i] = Aabb.FromTriangle(a, b, c);
                _cx[i] = (a.X + b.X + c.X) / 3.0;
                _cy[i] = (a.Y + b.Y + c.Y) / 3.0;
                _cz[i] = (a.Z + b.Z + c.Z) / 3.0;
            }
        }

        public int BuildNode(int start, int count, int level)
        {
            // The index is claimed before the children are built, so the root is node 0 and every
            // parent index is below its children's.
            int idx = NodeCount++;
            // Depth is the deepest level reached, counting from 0 at the root.
            if (level > Depth) Depth = level;

            Aabb bounds = Aabb.Empty;
            Aabb centroids = Aabb.Empty;
            for (int i = start; i < start + count; i++)
            {
                int t = Order[i];
                bounds.Include(TriBoundsById[t]);
                centroids.Include(_cx[t], _cy[t], _cz[t]);
            }

            // The negated test also stops on a NaN extent. A zero extent, where all centroids
            // coincide, makes an oversized leaf instead of recursing forever.
            if (count <= _leafSize || !(centroids.LongestExtent > 0.0))
            {
                Nodes[idx] = new Node { Bounds = bounds, Left = -1, Right = -1, Start = start, Count = count };
                return idx;
            }

            int axis = centroids.LongestAxis;
            double[] c = axis == 0 ? _cx : axis == 1 ? _cy : _cz;
            // _keys is indexed by slot, not by triangle id, so the slice lines up with
            // Order[start..start+count).
            for (int i = start; i < start + count; i++) _keys[i] = c[Order[i]];
            // This overload sorts the keys and reorders Order the same way, only within the slice.
            Array.Sort(_keys, Order, start, count);

            // Example: count 9 gives left 4 and right 5. Count exceeds leafSize ≥ 1 here, so count
            // ≥ 2 and neither side is empty.
            int mid = start + count / 2;
            int l = BuildNode(start, mid - start, level + 1);
            int r = BuildNode(mid, start + count - mid, level + 1);
            Nodes[idx] = new Node { Bounds = bounds, Left = l, Right = r, Start = start, Count = count };
            return idx;
        }
    }

    private sealed class ClosestCtx
    {
        public double BestSq;
        public bool Found;
        public Vec3 Pa, Pb;
        public int Ta = -1, Tb = -1;
    }
}
