/*
 * Splits a flat triangle mesh into its separate closed shells, and rejects any mesh that is not a
 * set of watertight, consistently wound, manifold surfaces. Split first welds vertices whose
 * coordinates are exactly equal. It then joins triangles that share a welded edge through a
 * union-find, so each connected component becomes one shell. Checks on each triangle (distinct
 * corners, unique face, nonzero area) and on each edge (exactly two uses, opposite directions) run
 * during that pass. Vertex-neighbourhood and signed-volume checks then run once per component, and
 * every failed check throws InvalidOperationException through Need.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers;

internal static class NativeRackMeshShells
{
    /// <summary>
    /// One connected shell. Its vertices are copied from the input and its triangle indices are
    /// renumbered to local positions; the two Source arrays map local vertices and triangles back
    /// to the input arrays.
    /// </summary>
    internal sealed class Shell
    {
        public double[] Vertices { get; internal set; }
        public int[] Indices { get; internal set; }
        public int[] SourceVertexIndices { get; internal set; }
        public int[] SourceTriangleIndices { get; internal set; }
    }

    /// <summary>
    /// The minimum lengths of twelve demand at least four vertices and four triangles, the fewest a
    /// closed surface such as a tetrahedron can have. Shells come back ordered by their lowest
    /// input triangle index.
    /// </summary>
    internal static IReadOnlyList<Shell> Split(double[] worldFeetVertices, int[] indices)
    {
        Need(worldFeetVertices != null && worldFeetVertices.Length >= 12 && worldFeetVertices.Length % 3 == 0,
            "The native mesh has malformed vertex coordinates.");
        Need(indices != null && indices.Length >= 12 && indices.Length % 3 == 0,
            "The native mesh has malformed triangle indices.");

        int inputVertices = worldFeetVertices.Length / 3;
        int triangles = indices.Length / 3;
        // Welding uses exact coordinate equality, so points that differ in the last bit stay
        // apart. remap gives each input vertex the id of the first vertex seen at its position, so
        // inputs 0 and 5 at the same point both map to 0.
        var mapped = new Dictionary<(double X, double Y, double Z), int>();
        var remap = new int[inputVertices];
        for (var v = 0; v < inputVertices; v++)
        {
            var x = worldFeetVertices[v * 3];
            var y = worldFeetVertices[v * 3 + 1];
            var z = worldFeetVertices[v * 3 + 2];
            Need(Finite(x) && Finite(y) && Finite(z), "The native mesh contains nonfinite coordinates.");
            var key = (x, y, z);
            if (!mapped.TryGetValue(key, out var index))
            {
                index = mapped.Count;
                mapped.Add(key, index);
            }
            remap[v] = index;
        }

        // This runs after welding but before any triangle reads remap, so an out-of-range index
        // fails with this message rather than an array fault.
        foreach (var source in indices)
            Need(source >= 0 && source < inputVertices, "A native triangle refers to an unavailable vertex.");

        var parents = Enumerable.Range(0, triangles).ToArray();
        // Find uses path halving, pointing each visited node at its grandparent; Union hangs a's
        // root under b's root.
        int Find(int id)
        {
            while (parents[id] != id)
            {
                parents[id] = parents[parents[id]];
                id = parents[id];
            }
            return id;
        }
        void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            if (a != b) parents[a] = b;
        }

        var edges = new Dictionary<(int A, int B), Edge>();
        // Faces are keyed by their sorted welded corners, so the same three points count as a
        // duplicate whatever their winding.
        var faces = new HashSet<(int, int, int)>();
        for (var t = 0; t < triangles; t++)
        {
            int a = remap[indices[t * 3]], b = remap[indices[t * 3 + 1]], c = remap[indices[t * 3 + 2]];
            Need(a != b && b != c && c != a, "The native mesh contains a collapsed triangle.");
            var sorted = new[] { a, b, c }; Array.Sort(sorted);
            Need(faces.Add((sorted[0], sorted[1], sorted[2])), "The native mesh contains duplicate triangle faces.");
            RequireArea(worldFeetVertices, indices[t * 3], indices[t * 3 + 1], indices[t * 3 + 2]);
            AddEdge(a, b, t); AddEdge(b, c, t); AddEdge(c, a, t);
        }
        // Every edge must be used by exactly two triangles that traverse it in opposite
        // directions. A winding 3→7 adds 1 and the neighbour's 7→3 subtracts 1, leaving 0; two
        // triangles with the same direction leave 2 or -2.
        Need(edges.Values.All(edge => edge.Count == 2 && edge.Balance == 0),
            "The native mesh has an open edge or inconsistent triangle orientation.");

        // Triangles are grouped by union-find root, each group is sorted ascending, and groups are
        // ordered by their smallest triangle, so the output order does not depend on root choice.
        var triangleGroups = Enumerable.Range(0, triangles).GroupBy(Find)
            .Select(group => group.OrderBy(t => t).ToArray())
            .OrderBy(group => group[0])
            .ToList();
        var shells = new List<Shell>();
        foreach (var trianglesInShell in triangleGroups)
        {
            RequireManifoldVertices(trianglesInShell, indices, remap);
            RequireVolume(trianglesInShell, indices, worldFeetVertices);
            // Local vertices are keyed by input vertex index, not welded id, so coincident input
            // vertices stay separate copies within a shell. They are numbered in first-use order.
            var vertexMap = new List<int>();
            var localMap = new Dictionary<int, int>();
            var localIndices = new int[trianglesInShell.Length * 3];
            for (var t = 0; t < trianglesInShell.Length; t++)
                for (var corner = 0; corner < 3; corner++)
                {
                    var source = indices[trianglesInShell[t] * 3 + corner];
                    if (!localMap.TryGetValue(source, out var local))
                    {
                        local = vertexMap.Count;
                        vertexMap.Add(source);
                        localMap.Add(source, local);
                    }
                    localIndices[t * 3 + corner] = local;
                }
            var localVertices = new double[vertexMap.Count * 3];
            for (var i = 0; i < vertexMap.Count; i++)
                Array.Copy(worldFeetVertices, vertexMap[i] * 3, localVertices, i * 3, 3);
            shells.Add(new Shell { Vertices = localVertices, Indices = localIndices, SourceVertexIndices = vertexMap.ToArray(), SourceTriangleIndices = trianglesInShell });
        }
        // Every triangle lands in exactly one group, so this holds whenever grouping covered all
        // triangles.
        Need(shells.Sum(shell => shell.Indices.Length) == indices.Length,
            "The native shell split did not retain every source triangle.");
        return shells.AsReadOnly();

        void AddEdge(int a, int b, int triangle)
        {
            var key = a < b ? (a, b) : (b, a);
            // A missing key leaves edge at its default of zero counts, so the first triangle is
            // recorded. A second triangle on the same edge is joined with the first, and this is
            // what groups triangles into shells.
            if (!edges.TryGetValue(key, out var edge)) edge.FirstTriangle = triangle; else Union(edge.FirstTriangle, triangle);
            edge.Count++;
            edge.Balance += a < b ? 1 : -1;
            Need(edge.Count <= 2, "A native mesh edge belongs to more than two triangles.");
            // Edge is a struct, so the updated copy must be stored back.
            edges[key] = edge;
        }
    }

    /// <summary>
    /// For each welded vertex, gathers the edge opposite it in every incident triangle, which is
    /// its link. On a manifold surface those edges form one closed cycle: each link vertex has
    /// exactly two neighbours, and a walk from any one reaches all of them. Two cones touching at
    /// an apex pass the degree test but form two cycles, so they fail the connectivity test.
    /// </summary>
    private static void RequireManifoldVertices(int[] triangles, int[] indices, int[] remap)
    {
        var links = new Dictionary<int, List<(int A, int B)>>();
        void Add(int vertex, int a, int b)
        {
            if (!links.TryGetValue(vertex, out var list)) links.Add(vertex, list = new List<(int, int)>());
            list.Add((a, b));
        }
        foreach (var triangle in triangles)
        {
            var a = remap[indices[triangle * 3]]; var b = remap[indices[triangle * 3 + 1]]; var c = remap[indices[triangle * 3 + 2]];
            Add(a, b, c); Add(b, c, a); Add(c, a, b);
        }
        foreach (var link in links.Values)
        {
            var graph = new Dictionary<int, List<int>>();
            void Connect(int a, int b)
            {
                if (!graph.TryGetValue(a, out var neighbours)) graph.Add(a, neighbours = new List<int>());
                neighbours.Add(b);
            }
            foreach (var edge in link) { Connect(edge.A, edge.B); Connect(edge.B, edge.A); }
            Need(graph.Values.All(neighbours => neighbours.Count == 2),
                "A native shell vertex has a nonmanifold neighbourhood.");
            var seen = new HashSet<int>();
            var stack = new Stack<int>(); stack.Push(graph.Keys.First());
            while (stack.Count > 0)
            {
                var vertex = stack.Pop();
                if (!seen.Add(vertex)) continue;
                foreach (var neighbour in graph[vertex]) stack.Push(neighbour);
            }
            Need(seen.Count == graph.Count, "A native shell has a pinched or disconnected vertex neighbourhood.");
        }
    }

    private struct Edge { internal int FirstTriangle; internal int Count; internal int Balance; }

    /// <summary>
    /// The cross product of edges ab and ac is zero only when the corners are collinear. An
    /// overflowing product is rejected as not finite.
    /// </summary>
    private static void RequireArea(double[] vertices, int a, int b, int c)
    {
        double ax = vertices[b * 3] - vertices[a * 3], ay = vertices[b * 3 + 1] - vertices[a * 3 + 1], az = vertices[b * 3 + 2] - vertices[a * 3 + 2];
        double bx = vertices[c * 3] - vertices[a * 3], by = vertices[c * 3 + 1] - vertices[a * 3 + 1], bz = vertices[c * 3 + 2] - vertices[a * 3 + 2];
        double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
        Need(Finite(nx) && Finite(ny) && Finite(nz) && (nx != 0 || ny != 0 || nz != 0),
            "A native triangle has zero or unmeasurable area.");
    }

    /// <summary>
    /// Sums the scalar triple product of each triangle's corners relative to a fixed shell vertex,
    /// which for a closed shell is six times the signed enclosed volume. The sign follows the
    /// winding, and either sign is accepted. The compensation term carries each addition's rounding
    /// error into the next step (Kahan summation).
    /// </summary>
    private static void RequireVolume(int[] triangles, int[] indices, double[] vertices)
    {
        // The origin is a shell vertex, so every triangle that uses that vertex contributes
        // exactly zero.
        var origin = indices[triangles[0] * 3] * 3;
        double sum = 0, compensation = 0;
        foreach (var triangle in triangles)
        {
            var a = indices[triangle * 3] * 3; var b = indices[triangle * 3 + 1] * 3; var c = indices[triangle * 3 + 2] * 3;
            double ax = vertices[a] - vertices[origin], ay = vertices[a + 1] - vertices[origin + 1], az = vertices[a + 2] - vertices[origin + 2];
            double bx = vertices[b] - vertices[origin], by = vertices[b + 1] - vertices[origin + 1], bz = vertices[b + 2] - vertices[origin + 2];
            double cx = vertices[c] - vertices[origin], cy = vertices[c + 1] - vertices[origin + 1], cz = vertices[c + 2] - vertices[origin + 2];
            double raw = ax * (by * cz - bz * cy) + ay * (bz * cx - bx * cz) + az * (bx * cy - by * cx);
            Need(Finite(raw), "The native shell volume is not finite.");
            var adjusted = raw - compensation;
            var next = sum + adjusted;
            compensation = (next - sum) - adjusted;
            sum = next;
        }
        Need(Finite(sum) && sum != 0, "The native shell encloses no measurable signed volume.");
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static void Need(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); }
}
