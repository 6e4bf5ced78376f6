/*
 * Narrows host candidates to those whose axis-aligned box contains a point in x and y and whose
 * top is not below it, with a 0.00001 margin.
 */
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers
{
    internal static class SolidHangerRayCandidates
    {
        internal sealed class Candidate
        {
            internal long HostElementId;
            internal bool Link;
            // Minimum x/y/z, then maximum x/y/z
            internal double[] Bounds;
        }

        internal static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Six finite values, each minimum at most its maximum; a flat box passes.
        /// </summary>
        internal static bool Valid(double[] bounds)
        {
            return bounds != null && bounds.Length == 6 && bounds.All(Finite)
                && bounds[0] <= bounds[3] && bounds[1] <= bounds[4] && bounds[2] <= bounds[5];
        }

        /// <summary>
        /// A non-finite point returns null, not an empty list. Only the box top limits z, so a box
        /// spanning z 0 to 3 is kept for z -5 but dropped for z 3.1.
        /// </summary>
        internal static List<Candidate> Select(IEnumerable<Candidate> candidates, double x, double y, double z)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z)) return null;
            // Candidates without valid bounds are kept rather than treated as misses.
            return candidates.Where(candidate => !Valid(candidate.Bounds)
                || candidate.Bounds[0] - 0.00001 <= x && candidate.Bounds[3] + 0.00001 >= x
                && candidate.Bounds[1] - 0.00001 <= y && candidate.Bounds[4] + 0.00001 >= y
                && candidate.Bounds[5] + 0.00001 >= z).ToList();
        }
    }
}
