using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Clash.Core
{
    /// <summary>An orthogonal translation candidate for the lower-priority host.</summary>
    public sealed class ClashOffsetCandidate
    {
        public string Label { get; }

        /// <summary>Translation to apply to host coordinates.</summary>
        public Vec3 Translation { get; }

        /// <summary>Translation distance used to order the candidates.</summary>
        public double DistanceFt { get; }

        internal ClashOffsetCandidate(string label, Vec3 translation, double distanceFt)
        {
            Label = label;
            Translation = translation;
            DistanceFt = distanceFt;
        }
    }

    /// <summary>Resolution candidates for an overlapping host/obstacle pair.</summary>
    public static partial class ClashOffsetCandidates
    {
        /// <summary>
        /// Returns axis-aligned translations that move the host along +/-Z, +/-X, or +/-Y
        /// so that it does not overlap the obstacle plus <paramref name="clearanceFt"/>.
        /// Candidates are ordered by distance.
        /// </summary>
        public static IReadOnlyList<ClashOffsetCandidate> Build(Aabb host, Aabb obstacle, double clearanceFt)
        {
            ValidateBounds(host, nameof(host));
            ValidateBounds(obstacle, nameof(obstacle));
            // The negated comparison with NaN excluded explicitly keeps NaN from getting through
            // as a clearance.
            if (!IsFinite(clearanceFt) || clearanceFt < 0.0)
                throw new ArgumentOutOfRangeException(nameof(clearanceFt), "Clearance must be finite and nonnegative.");

            var offsets = new List<ClashOffsetCandidate>(6);
            // Each distance is the shift needed for this host side to clear the far side of the
            // obstacle plus clearance. For example, host MinZ 10, obstacle MaxZ 12 and clearance
            // 0.5 give an upward move of 2.5.
            Add(offsets, host, "Up (+Z)", 2, 1, obstacle.MaxZ - host.MinZ + clearanceFt);
            // Moving down, the host MaxZ has to drop below obstacle MinZ, so the distance is
            // host.MaxZ - obstacle.MinZ + clearance.
            Add(offsets, host, "Down (-Z)", 2, -1, host.MaxZ - obstacle.MinZ + clearanceFt);
            Add(offsets, host, "+X", 0, 1, obstacle.MaxX - host.MinX + clearanceFt);
            Add(offsets, host, "-X", 0, -1, host.MaxX - obstacle.MinX + clearanceFt);
            Add(offsets, host, "+Y", 1, 1, obstacle.MaxY - host.MinY + clearanceFt);
            Add(offsets, host, "-Y", 1, -1, host.MaxY - obstacle.MinY + clearanceFt);

            // OrderBy is a stable sort, so equal distances keep the insertion order Z first, then
            // X, then Y.
            return offsets
                .OrderBy(candidate => candidate.DistanceFt)
                .ToArray();
        }

        private static void ValidateBounds(Aabb bounds, string parameterName)
        {
            // Empty bounds and non-finite corners are rejected, because the subtractions above
            // would then give meaningless or NaN distances.
            if (!bounds.Min.IsFinite || !bounds.Max.IsFinite || bounds.IsEmpty)
                throw new ArgumentException("Bounds must be finite, with each minimum at or below its maximum.", parameterName);
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
