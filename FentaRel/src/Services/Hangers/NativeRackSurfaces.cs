/*
 * Attaches analytic evidence to native hanger meshes and uses it for clash checks. Split breaks a
 * shell into connected pieces, each tagged with an Evidence that carries the pipe axis and radius.
 * MeasureRod then checks the rod side triangles around a tip and stores one Rod on the surfaces
 * that lie inside that cylinder. BindBearingBounds shares one box among an owner's remaining
 * pieces. Because it treats any piece whose Rod is still null as part of that box, it has to run
 * after MeasureRod. QueryBounds and AnalyticPair only read this state.
 */
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Hangers;

/// <summary>Extracts native hanger rod geometry; rejects proxy records.</summary>
internal static class NativeRackSurfaces
{
    /// <summary>
    /// Per-mesh state kept in ClashMesh.Tag. Owner groups the pieces of one object, a PipeRadius
    /// above zero marks the pipe axis as usable, Rod is filled by MeasureRod and BearingBounds by
    /// BindBearingBounds.
    /// </summary>
    internal sealed class Evidence
    {
        internal string Owner;
        internal Vec3 PipeStart, PipeEnd;
        internal double PipeRadius;
        internal Rod Rod;
        internal Aabb? BearingBounds;
    }

    internal sealed class Rod
    {
        internal Vec3 Bottom, Top; internal double Radius;
    }

    /// <summary>
    /// Only tagged meshes that are neither proxy nor parity-trusted count as surfaces.
    /// </summary>
    internal static bool IsSurface(ClashMesh mesh) => mesh?.Tag is Evidence && !mesh.IsProxy && !mesh.ParityTrusted;

    /// <summary>
    /// Accepts non-proxy meshes that are either parity-trusted or tagged surfaces.
    /// </summary>
    internal static bool IsPhysical(ClashMesh mesh) => mesh != null && !mesh.IsProxy && (mesh.ParityTrusted || IsSurface(mesh));

    /// <summary>
    /// Assumes a vertical rod whose top sits at tip. A usable side triangle straddles the height
    /// half the exposed length below the tip. For example, with tip.Z 10 and length 2, a triangle
    /// must cross Z 9, span at least 1.8 in Z, and keep all corners off the axis and no more than
    /// 1/12 from it.
    /// </summary>
    internal static Rod MeasureRod(IReadOnlyList<ClashMesh> physical, Vec3 tip, double exposedLength)
    {
        if (!tip.IsFinite || !TrapezeNwcGeometry.Finite(exposedLength) || exposedLength <= 0)
            throw new System.InvalidOperationException("The native rod axis/length is unreadable.");
        double expectedBottom = tip.Z - exposedLength * 0.5;
        var side = new List<(Vec3 A, Vec3 B, Vec3 C)>();
        foreach (var mesh in physical)
        {
            if (!IsPhysical(mesh)) throw new System.InvalidOperationException("The native rod surfaces are unverified.");
            for (int i = 0; i < mesh.TriangleCount; i++)
            {
                mesh.GetTriangle(i, out var p, out var q, out var r);
                double lo = System.Math.Min(p.Z, System.Math.Min(q.Z, r.Z));
                double hi = System.Math.Max(p.Z, System.Math.Max(q.Z, r.Z));
                if (lo < expectedBottom && hi > expectedBottom && hi - lo >= exposedLength * 0.9
                    && new[] { p, q, r }.All(v =>
                    {
                        double radial = System.Math.Sqrt((v.X - tip.X) * (v.X - tip.X) + (v.Y - tip.Y) * (v.Y - tip.Y));
                        return radial > 1e-5 && radial <= 1.0 / 12.0;
                    }))
                    side.Add((p, q, r));
            }
        }
        // Fewer than eight side triangles is not accepted as a cylinder.
        if (side.Count < 8)
            throw new System.InvalidOperationException("Continuous actual cylindrical rod side surfaces could not be measured.");
        var points = side.SelectMany(triangle => new[] { triangle.A, triangle.B, triangle.C }).ToList();
        double bottom = points.Min(p => p.Z), top = points.Max(p => p.Z);
        // The highest side point must be within 1/768 of the tip, and the side must cover the
        // reported length less that tolerance.
        if (System.Math.Abs(top - tip.Z) > 1.0 / 768.0 || top - bottom < exposedLength - 1.0 / 768.0)
            throw new System.InvalidOperationException("Actual rod surfaces do not cover the native reported length.");
        // The radius is the widest radial distance. Every side point must lie within 1e-5 of it
        // and sit at either the bottom or the top height, so each triangle runs from end to end.
        double radius = points.Max(p => System.Math.Sqrt((p.X - tip.X) * (p.X - tip.X) + (p.Y - tip.Y) * (p.Y - tip.Y)));
        if (points.Any(p => System.Math.Abs(System.Math.Sqrt((p.X - tip.X) * (p.X - tip.X) + (p.Y - tip.Y) * (p.Y - tip.Y)) - radius) > 1e-5
            || (System.Math.Abs(p.Z - bottom) > 1e-6 && System.Math.Abs(p.Z - top) > 1e-6)))
            throw new System.InvalidOperationException("The native rod is not a measurable straight cylindrical side profile.");

        // Vertices are merged only when their coordinates match exactly. due maps each id back to
        // its position.
        var ids = new Dictionary<(double, double, double), int>(); var due = new List<Vec3>();
        int Id(Vec3 p)
        {
            var key = (p.X, p.Y, p.Z);
            if (!ids.TryGetValue(key, out int id)) { id = ids.Count; ids.Add(key, id); due.Add(p); }
            return id;
        }
        // Edge keys are stored with the smaller id first, so both winding directions count toward
        // the same edge.
        var edgeUses = new Dictionary<(int, int), int>();
        foreach (var triangle in side)
        {
            int[] v = { Id(triangle.A), Id(triangle.B), Id(triangle.C) };
            for (int i = 0; i < 3; i++)
            {
                int a = v[i], b = v[(i + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                edgeUses.TryGetValue(key, out int uses); edgeUses[key] = uses + 1;
            }
        }
        foreach (var edge in edgeUses)
        {
            var a = due[edge.Key.Item1]; var b = due[edge.Key.Item2];
            // Edges lying entirely in the bottom or top ring must be used exactly once, since they
            // are the open boundary. Every edge that runs along the side must be shared by exactly
            // two triangles.
            bool longitudinal = (System.Math.Abs(a.Z - bottom) < 1e-6 && System.Math.Abs(b.Z - bottom) < 1e-6)
                || (System.Math.Abs(a.Z - top) < 1e-6 && System.Math.Abs(b.Z - top) < 1e-6);
            if (edge.Value != (longitudinal ? 1 : 2)) throw new System.InvalidOperationException("A native rod has an uncovered or nonmanifold longitudinal side edge.");
        }

        // Each end must form a single closed ring. It needs at least four vertices, each with
        // degree two, and its edges must sweep a full turn about the axis. A square ring, for
        // instance, sweeps four quarter turns, which adds up to 2π.
        foreach (double height in new[] { bottom, top })
        {
            var edges = edgeUses.Where(edge => edge.Value == 1
                && System.Math.Abs(due[edge.Key.Item1].Z - height) < 1e-6
                && System.Math.Abs(due[edge.Key.Item2].Z - height) < 1e-6).ToList();
            var degree = new Dictionary<int, int>();
            double swept = 0d;
            foreach (var edge in edges)
            {
                int a = edge.Key.Item1, b = edge.Key.Item2;
                degree.TryGetValue(a, out int da); degree[a] = da + 1;
                degree.TryGetValue(b, out int db); degree[b] = db + 1;
                var pa = due[a]; var pb = due[b];
                double cross = (pa.X - tip.X) * (pb.Y - tip.Y) - (pa.Y - tip.Y) * (pb.X - tip.X);
                double dot = (pa.X - tip.X) * (pb.X - tip.X) + (pa.Y - tip.Y) * (pb.Y - tip.Y);
                swept += System.Math.Abs(System.Math.Atan2(cross, dot));
            }
            if (degree.Count < 4 || degree.Values.Any(n => n != 2) || System.Math.Abs(swept - 2d * System.Math.PI) > 1e-4)
                throw new System.InvalidOperationException("A complete actual rod end ring around its native axis could not be verified.");
            // A depth-first walk from one ring vertex must reach every vertex of the ring, which
            // rules out several separate loops.
            var seen = new HashSet<int>(); var stack = new Stack<int>(); stack.Push(degree.Keys.First());
            while (stack.Count > 0)
            {
                int n = stack.Pop(); if (!seen.Add(n)) continue;
                foreach (var edge in edges) { if (edge.Key.Item1 == n) stack.Push(edge.Key.Item2); if (edge.Key.Item2 == n) stack.Push(edge.Key.Item1); }
            }
            if (seen.Count != degree.Count) throw new System.InvalidOperationException("A native rod ring has disconnected boundary loops.");
        }
        // The rod axis is vertical through the tip, between the measured bottom and top.
        var rod = new Rod { Bottom = new Vec3(tip.X, tip.Y, bottom), Top = new Vec3(tip.X, tip.Y, top), Radius = radius };
        // Only surface meshes whose vertices all fit inside the measured cylinder, within 1e-6,
        // receive the shared Rod. Other meshes keep a null Rod.
        foreach (var mesh in physical.Where(IsSurface))
            if (Enumerable.Range(0, mesh.VertexCount).Select(mesh.GetVertex)
                .All(p => p.Z >= bottom - 1e-6 && p.Z <= top + 1e-6
                    && System.Math.Sqrt((p.X - tip.X) * (p.X - tip.X) + (p.Y - tip.Y) * (p.Y - tip.Y)) <= radius + 1e-6))
                ((Evidence)mesh.Tag).Rod = rod;
        return rod;
    }

    /// <summary>Each hanger Tag is one native object, so the complete verified surfaces are its queryable support/bearing bounds.</summary>
    internal static void BindBearingBounds(IReadOnlyList<ClashMesh> physical)
    {
        // GroupBy also accepts a null Owner, so pieces with no owner are grouped together.
        foreach (var owner in physical.Where(IsSurface).GroupBy(mesh => ((Evidence)mesh.Tag).Owner))
        {
            // Pieces with no rod and no pipe radius are pooled, and every one of them gets the
            // same union box. A query against any single piece therefore covers the whole bearing.
            var trays = owner.Where(mesh => ((Evidence)mesh.Tag).Rod == null && ((Evidence)mesh.Tag).PipeRadius <= 0).ToList();
            if (trays.Count == 0) continue;
            var box = trays.Select(mesh => mesh.Bounds).Aggregate((a, b) => Aabb.Union(a, b));
            foreach (var tray in trays) ((Evidence)tray.Tag).BearingBounds = box;
        }
    }

    /// <summary>True physical envelope for clash broad-phase.  A native pipe bearing is a cylinder, not its axis-aligned AABB.</summary>
    internal static Aabb QueryBounds(ClashMesh mesh)
    {
        // Without Evidence, the mesh's own bounds are returned unchanged.
        Aabb box = mesh.Bounds;
        if (mesh.Tag is Evidence evidence)
        {
            if (evidence.BearingBounds is Aabb bearing) box = Aabb.Union(box, bearing);
            if (evidence.PipeRadius > 0)
            {
                double r = evidence.PipeRadius; var s = evidence.PipeStart; var e = evidence.PipeEnd;
                // The box around the two axis endpoints is padded by r on every side, so it
                // contains the whole cylinder. For example, an axis from (0,0,0) to (10,0,0) with
                // r 1 gives a box from (-1,-1,-1) to (11,1,1).
                var cylinder = new Aabb(System.Math.Min(s.X, e.X) - r, System.Math.Min(s.Y, e.Y) - r, System.Math.Min(s.Z, e.Z) - r,
                    System.Math.Max(s.X, e.X) + r, System.Math.Max(s.Y, e.Y) + r, System.Math.Max(s.Z, e.Z) + r);
                return Aabb.Union(box, cylinder);
            }
        }
        return box;
    }

    internal static bool Analytic(ClashMesh mesh, out Vec3 start, out Vec3 end, out double radius)
    {
        // When a rod has been measured it takes precedence over the pipe axis.
        start = end = default; radius = 0;
        if (mesh.Tag is not Evidence evidence) return false;
        if (evidence.Rod != null) { start = evidence.Rod.Bottom; end = evidence.Rod.Top; radius = evidence.Rod.Radius; return true; }
        if (evidence.PipeRadius > 0) { start = evidence.PipeStart; end = evidence.PipeEnd; radius = evidence.PipeRadius; return true; }
        return false;
    }
    /// <summary>
    /// Splits one open native shell into its connected pieces (triangles sharing a vertex
    /// position), each an open surface mesh carrying the part's analytic axis and radius.
    /// </summary>
    internal static List<ClashMesh> Split(string key, string category, string owner, double[] vertices, int[] indices,
        Vec3 analyticStart, Vec3 analyticEnd, double analyticRadius)
    {
        // Union-find over the triangles with path halving. Triangles whose corners share an exact
        // position are joined through the first triangle recorded at that position. A trailing
        // partial triangle is ignored.
        int triangles = indices.Length / 3;
        var parent = Enumerable.Range(0, triangles).ToArray();
        int Root(int t) { while (parent[t] != t) t = parent[t] = parent[parent[t]]; return t; }
        var firstAt = new Dictionary<(double, double, double), int>();
        for (int t = 0; t < triangles; t++)
            for (int v = 0; v < 3; v++)
            {
                int i = indices[t * 3 + v] * 3;
                var position = (vertices[i], vertices[i + 1], vertices[i + 2]);
                if (firstAt.TryGetValue(position, out int other)) parent[Root(t)] = Root(other);
                else firstAt.Add(position, t);
            }
        var result = new List<ClashMesh>();
        foreach (var piece in Enumerable.Range(0, triangles).GroupBy(Root))
        {
            var pieceVertices = new List<double>(); var pieceIndices = new List<int>();
            foreach (int t in piece)
                for (int v = 0; v < 3; v++)
                {
                    int i = indices[t * 3 + v] * 3;
                    // Each corner is copied as its own vertex, so a piece's indices simply count
                    // up from zero.
                    pieceIndices.Add(pieceVertices.Count / 3);
                    pieceVertices.Add(vertices[i]); pieceVertices.Add(vertices[i + 1]); pieceVertices.Add(vertices[i + 2]);
                }
            // Pieces are numbered in order after the key. Every piece carries the same pipe axis
            // and radius.
            var mesh = ClashMesh.Create(key + ":" + result.Count, "Revit", category, pieceVertices.ToArray(), pieceIndices.ToArray(), false, false, 0);
            mesh.Tag = new Evidence { Owner = owner, PipeStart = analyticStart, PipeEnd = analyticEnd, PipeRadius = analyticRadius };
            result.Add(mesh);
        }
        return result;
    }

    /// <summary>
    /// Decides a pair from analytic envelopes where it can: two cylinders by their axis gap, a
    /// cylinder and a closed solid by the axis-to-surface gap. Anything else stays undecided.
    /// </summary>
    internal static string AnalyticPair(ClashMesh envelope, ClashMesh obstacle, double clearanceFt, out bool decided)
    {
        decided = false;
        // A null return has two meanings: undecided when decided is false, and clear when decided
        // is true.
        bool first = Analytic(envelope, out var s1, out var e1, out double r1);
        bool second = Analytic(obstacle, out var s2, out var e2, out double r2);
        double gap;
        if (first && second)
            gap = System.Math.Sqrt(TriangleTests.ClosestPtSegmentSegment(s1, e1, s2, e2, out _, out _)) - r1 - r2;
        else if (first != second && (first ? obstacle : envelope).ParityTrusted)
        {
            // Exactly one side is analytic here, and the other side is parity-trusted.
            var solid = first ? obstacle : envelope;
            Vec3 s = first ? s1 : s2, e = first ? e1 : e2; double r = first ? r1 : r2;
            // An axis running inside the closed solid is an intersection whatever its surface gap.
            if (solid.GetBvh().ContainsPoint(s) || solid.GetBvh().ContainsPoint(e)) { decided = true; return "intersects the proposed support."; }
            double nearest = double.PositiveInfinity;
            // The gap is the smallest distance from the axis segment to any triangle of the solid,
            // minus the radius.
            for (int t = 0; t < solid.TriangleCount; t++)
            {
                solid.GetTriangle(t, out var a, out var b, out var c);
                nearest = System.Math.Min(nearest, TriangleTests.SegmentTriangleDistance(s, e, a, b, c, out _, out _));
            }
            gap = nearest - r;
        }
        else return null;
        decided = true;
        // A negative gap means overlap. Any other gap is reported only when it is below the
        // clearance.
        if (gap < 0) return "intersects the proposed support.";
        return gap < clearanceFt ? "falls within the required clearance." : null;
    }
}
