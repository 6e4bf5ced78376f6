namespace FentaRel.Services.Clash.Core
{
    /// <summary>
    /// One reported interference: the ordered pair that collided, the geometry that measured it,
    /// and how badly. Pure data, no dependencies.
    /// </summary>
    public sealed class ClashHit
    {
        /// <summary>
        /// Triangle of <see cref="MeshA"/>'s BVH behind this hit, matched by object reference
        /// rather than key; -1 when none was recorded.
        /// </summary>
        public int TriangleA { get; internal set; } = -1;

        /// <summary>
        /// Triangle of <see cref="MeshB"/>'s BVH behind this hit; -1 when none was recorded.
        /// </summary>
        public int TriangleB { get; internal set; } = -1;

        /// <summary>
        /// KeyA &lt;= KeyB in ordinal order, matching PairKey.
        /// </summary>
        public string KeyA { get; internal set; }
        public string KeyB { get; internal set; }

        /// <summary>
        /// The ordered pair as a single comparable string. Canonical orientation by
        /// <c>string.CompareOrdinal</c>, so a hit for (X,Y) and a hit for (Y,X) share one key.
        /// </summary>
        public string PairKey { get; internal set; }

        /// <summary>
        /// The operand objects behind <see cref="KeyA"/> / <see cref="KeyB"/>, in canonical key
        /// order. The caller's orientation is read from <see cref="SubjectKey"/> /
        /// <see cref="TargetKey"/> or from reference equality with these.
        /// </summary>
        public ClashMesh MeshA { get; internal set; }
        public ClashMesh MeshB { get; internal set; }

        /// <summary>
        /// Non-canonical orientation as the caller passed it: the subject and the target of the
        /// run that produced this hit.
        /// </summary>
        public string SubjectKey { get; internal set; }
        public string TargetKey { get; internal set; }

        /// <summary>
        /// Hard or Soft for crossings and containment, depending on whether the depth exceeds
        /// HardToleranceFt; Touching or Clearance for closest-pair hits.
        /// </summary>
        public ClashHitKind Kind { get; internal set; }

        /// <summary>
        /// True when one mesh is entirely inside the other and no surface edges cross. In that
        /// case <see cref="DistanceFt"/> is negative (minus the containment depth) and the
        /// reported point is the centre of the contained mesh's bounds rather than a surface
        /// crossing.
        /// </summary>
        public bool IsContainment { get; internal set; }

        /// <summary>
        /// True when <see cref="MeshA"/> or <see cref="MeshB"/> is proxy geometry.
        /// </summary>
        public bool IsProxy { get; internal set; }

        /// <summary>
        /// Signed distance in internal feet. Negative means overlapping, zero means touching
        /// within <see cref="ClashOptions.SurfaceEpsilonFt"/>, positive means clearance.
        /// </summary>
        public double DistanceFt { get; internal set; }

        /// <summary>
        /// Estimated penetration depth, internal feet, >= 0. Zero for clearance hits. For
        /// containment hits this is the smallest extent of the contained mesh's bounds.
        /// </summary>
        public double PenetrationFt { get; internal set; }

        /// <summary>
        /// How <see cref="DistanceFt"/> was measured: "none", "vertex-depth", "separating-plane",
        /// "bounds-overlap", "bounds-overlap/multi-solid", "containment", "containment-bounds",
        /// or "closest-pair". The methods are not comparable.
        /// </summary>
        public string DistanceMethod { get; internal set; }

        /// <summary>
        /// Representative point for the overlay marker, internal units. For an edge crossing
        /// this comes from the crossing triangle pairs; for containment it is the centre of the
        /// contained mesh's bounds; for a clearance hit it is the midpoint of the closest
        /// approach.
        /// </summary>
        public Vec3 Centre { get; internal set; }

        /// <summary>
        /// Number of crossing triangle pairs behind this hit.
        /// </summary>
        public int IntersectingPairs { get; internal set; }

        /// <summary>
        /// How many of the crossing pairs were coplanar.
        /// </summary>
        public int CoplanarPairs { get; internal set; }

        /// <summary>
        /// Wall-clock milliseconds the narrow phase spent on this pair.
        /// </summary>
        public double NarrowMs { get; internal set; }

        /// <summary>
        /// Canonical ordered key for a pair. Pure string compare.
        /// </summary>
        public static string MakePairKey(string k1, string k2)
        {
            // For example, ("B", "A") gives "A|B", and equal keys give "A|A". The order does not
            // depend on culture.
            return string.CompareOrdinal(k1, k2) <= 0 ? k1 + "|" + k2 : k2 + "|" + k1;
        }

        public override string ToString()
        {
            // Formats with the current culture's number formatting, for diagnostics.
            return PairKey + " " + Kind + (IsContainment ? " (containment)" : "") +
                   " d=" + DistanceFt.ToString("0.0000") + " ft [" + DistanceMethod + "] at " + Centre +
                   " pairs=" + IntersectingPairs + " tri " + TriangleA + "/" + TriangleB +
                   " " + NarrowMs.ToString("0.00") + " ms";
        }
    }
}
