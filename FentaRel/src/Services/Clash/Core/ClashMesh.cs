using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FentaRel.Services.Clash.Core
{
    /// <summary>
    /// A triangle solid stored as float coordinates relative to a double-precision origin,
    /// so that meshes far from the project origin keep their precision.
    /// </summary>
    public sealed class ClashMesh
    {
        public string Key { get; }
        public string Source { get; }
        public string Category { get; }

        /// <summary>UI-facing name. Not a matching identity - use <see cref="Key"/> for that.</summary>
        public string DisplayName { get; set; }

        /// <summary>Key of the host mesh this mesh belongs to, or null.</summary>
        public string HostKey { get; set; }

        /// <summary>Host-chosen classification (a proxy, not a real obstruction).</summary>
        public bool IsProxy { get; set; }

        /// <summary>Watertightness claimed by the host. Together with <see cref="SolidCount"/>
        /// it defines when the parity test is trusted - see <see cref="ParityTrusted"/>.</summary>
        public bool IsClosedHint { get; set; }

        /// <summary>Number of solid components merged into this mesh by the host.</summary>
        public int SolidCount { get; set; }

        /// <summary>True when the host asserted a single closed solid.</summary>
        public bool ParityTrusted => IsClosedHint && SolidCount == 1;

        /// <summary>The local origin: the centre of the input bounds.</summary>
        public Vec3 Origin { get; }
        public float[] Vertices { get; }
        /// <summary>
        /// Indices hold three vertex indices per triangle, each checked at creation to lie in
        /// 0..VertexCount-1.
        /// </summary>
        public int[] Indices { get; }

        /// <summary>
        /// Vertices is a flat x,y,z array of float offsets from Origin, so it always has three
        /// entries per vertex and any world reading must add Origin back.
        /// </summary>
        public int VertexCount => Vertices.Length / 3;
        public int TriangleCount => Indices.Length / 3;

        /// <summary>Absolute world bounds, recomputed from the final float vertices.</summary>
        public Aabb Bounds { get; }

        /// <summary>Host link back to the element, opaque to the engine.</summary>
        public object Tag { get; set; }

        /// <summary>Element id when the host supplied one; -1 = no element.</summary>
        public long ElementId { get; set; } = -1;

        /// <summary>Keys of meshes related to this one (see <see cref="Connect"/>).</summary>
        public HashSet<string> ConnectedKeys { get; } = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards the lazy BVH so concurrent narrow-phase workers build it at most once and read a
        /// fully assigned reference.
        /// </summary>
        private readonly object _bvhLock = new object();
        private TriangleBvh _bvh;

        /// <summary>Build wall time of the cached BVH (0 until built).</summary>
        public double BvhBuildMs { get; private set; }

        /// <summary>True once a BVH has been built for this mesh and cached.</summary>
        public bool HasBvh { get { lock (_bvhLock) return _bvh != null; } }

        /// <summary>Resident bytes of the vertex + index buffers.</summary>
        public long MeshBytes => (long)Vertices.Length * sizeof(float) + (long)Indices.Length * sizeof(int);

        /// <summary>Resident bytes of the cached BVH.</summary>
        public long BvhBytes { get { lock (_bvhLock) return _bvh?.ApproxBytes ?? 0L; } }

        /// <summary>Approximate resident footprint: mesh buffers + cached BVH (if built).</summary>
        public long ApproxBytes => MeshBytes + BvhBytes;

        private ClashMesh(string key, string source, string category, in Vec3 origin,
                          float[] vertices, int[] indices, Aabb bounds)
        {
            Key = key;
            Source = source;
            Category = category;
            Origin = origin;
            Vertices = vertices;
            Indices = indices;
            Bounds = bounds;
        }

        /// <summary>
        /// Build a mesh from caller coordinates. The origin is the bounds centroid, so local
        /// coordinates are centred near zero regardless of where the solid sits in the project.
        /// </summary>
        public static ClashMesh Create(string key,
                                       string source,
                                       string category,
                                       double[] vertices,
                                       int[] indices,
                                       bool isClosedHint = true,
                                       bool isProxy = false,
                                       int solidCount = 1)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("mesh key is required", nameof(key));
            if (vertices == null) throw new ArgumentNullException(nameof(vertices));
            if (indices == null) throw new ArgumentNullException(nameof(indices));
            if (vertices.Length % 3 != 0)
                throw new ArgumentException("vertex array length must be a multiple of 3", nameof(vertices));
            if (indices.Length % 3 != 0)
                throw new ArgumentException("index array length must be a multiple of 3", nameof(indices));
            // Zero solids is allowed; only negative counts are rejected.
            if (solidCount < 0) throw new ArgumentOutOfRangeException(nameof(solidCount));

            int vc = vertices.Length / 3;

            // Pass 1: finiteness + true bounds over the doubles.
            Aabb raw = Aabb.Empty;
            for (int i = 0; i < vertices.Length; i += 3)
            {
                double x = vertices[i], y = vertices[i + 1], z = vertices[i + 2];
                // Rejecting NaN and infinity first keeps the bounds and centroid finite; a single
                // bad vertex would otherwise poison every origin-relative offset.
                if (double.IsNaN(x) || double.IsInfinity(x) ||
                    double.IsNaN(y) || double.IsInfinity(y) ||
                    double.IsNaN(z) || double.IsInfinity(z))
                    throw new ArgumentException("vertex " + (i / 3) + " is not finite", nameof(vertices));
                raw.Include(x, y, z);
            }

            // The local origin is the bounds centroid, so local values stay within half the extent.
            Vec3 origin = vc == 0 ? Vec3.Zero : raw.Centre;

            // Pass 2: store each vertex as a float offset from the origin.
            var fv = new float[vertices.Length];
            var bounds = Aabb.Empty;
            for (int i = 0; i < vertices.Length; i += 3)
            {
                float lx = (float)(vertices[i] - origin.X);
                float ly = (float)(vertices[i + 1] - origin.Y);
                float lz = (float)(vertices[i + 2] - origin.Z);
                // A float cast overflows to infinity for offsets beyond the float range; the first
                // pass only rejected non-finite doubles, so this is checked separately.
                if (float.IsInfinity(lx) || float.IsInfinity(ly) || float.IsInfinity(lz))
                    throw new ArgumentException("vertex " + (i / 3) + " is too far from the mesh origin to store as float", nameof(vertices));
                fv[i] = lx; fv[i + 1] = ly; fv[i + 2] = lz;
                // Bounds are taken from origin plus the rounded float offset, not the input
                // double, so they enclose exactly the points GetVertex and GetTriangle return.
                bounds.Include(origin.X + lx, origin.Y + ly, origin.Z + lz); // the values a tri read gives
            }

            // Indices are validated after the vertices so vc is known; an empty index array is
            // accepted and gives a mesh with no triangles.
            for (int i = 0; i < indices.Length; i++)
            {
                int ix = indices[i];
                if (ix < 0 || ix >= vc)
                    throw new ArgumentException("index " + i + " = " + ix + " is outside the " + vc + " vertices", nameof(indices));
            }

            // Null source and category become empty strings so ToString and grouping never meet
            // null.
            return new ClashMesh(
                key, source ?? "", category ?? "", in origin, fv, indices, bounds)
            { IsClosedHint = isClosedHint, IsProxy = isProxy, SolidCount = solidCount };
        }

        /// <summary>
        /// No range check here: an index outside 0..VertexCount-1 throws from the array access.
        /// </summary>
        public Vec3 GetVertex(int index)
        {
            int b = index * 3;
            return new Vec3(Origin.X + Vertices[b], Origin.Y + Vertices[b + 1], Origin.Z + Vertices[b + 2]);
        }

        public void GetTriangle(int triangle, out Vec3 a, out Vec3 b, out Vec3 c)
        {
            // Triangle t uses Indices[3t..3t+2]; for example, triangle 2 reads entries 6, 7 and 8.
            int t = triangle * 3;
            a = GetVertex(Indices[t]);
            b = GetVertex(Indices[t + 1]);
            c = GetVertex(Indices[t + 2]);
        }

        /// <summary>Record a host relationship.</summary>
        public void Connect(string otherKey)
        {
            if (!string.IsNullOrEmpty(otherKey)) ConnectedKeys.Add(otherKey);
        }

        /// <summary>Lazily build and cache this mesh's BVH.</summary>
        public TriangleBvh GetBvh() { bool _; return GetBvh(out _); }

        /// <summary>As <see cref="GetBvh()"/>; <paramref name="builtNow"/> is true only on
        /// the call that actually built.</summary>
        public TriangleBvh GetBvh(out bool builtNow)
        {
            builtNow = false;
            lock (_bvhLock)
            {
                // Returns the cached tree without rebuilding, so BvhBuildMs keeps the time of the
                // one build and builtNow stays false for later callers.
                if (_bvh != null) return _bvh;
                var sw = Stopwatch.StartNew();
                // Building while holding the lock makes other callers wait for this build instead
                // of starting one of their own.
                _bvh = TriangleBvh.Build(this, 8);
                sw.Stop();
                BvhBuildMs = sw.Elapsed.TotalMilliseconds;
                builtNow = true;
                return _bvh;
            }
        }

        public override string ToString() =>
            Key + " [" + Source + "/" + Category + "] " + TriangleCount + " tris, " +
            SolidCount + " solids " + Bounds;
    }
}
