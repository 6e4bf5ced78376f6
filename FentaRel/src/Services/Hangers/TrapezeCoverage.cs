/*
 * Pure numeric checks for shared pipe trapeze supports. Each check returns null when it passes and
 * a user-facing message when it fails, so callers treat any non-null string as a refusal. Member
 * extents arrive as endpoint pairs in either order and are normalized to (low, high). Support
 * stations are positions along the same axis, with a 0.5 ft end allowance and a 0.0001 tolerance
 * on every comparison. RetainedPlanError derives the range to cover from the planned stations and
 * hands it to StationError, which checks end coverage and the gaps between stations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers
{
    /// <summary>Shared-trapeze review checks independent of Revit element objects.</summary>
    internal static class TrapezeCoverage
    {
        /// <summary>
        /// This is the half-foot clearance at each pipe end. A common interval must be at least
        /// twice this long, and the outermost stations must lie within it of each end.
        /// </summary>
        internal const double EndAllowance = 0.5;
        private const double Tolerance = 0.0001;

        internal static string RetainedPlanError(IEnumerable<double> planned,
            IEnumerable<double> retained, double maximumSpan)
        {
            // The input is materialized once so the emptiness, finiteness, Min and Max checks all
            // read the same values.
            double[] actual = planned == null ? null : planned.ToArray();
            if (actual == null || actual.Length == 0 || actual.Any(p => !Finite(p)))
            {
                return "The requested support stations could not be verified.";
            }
            // The range to cover runs half a foot past the outermost planned stations. For
            // example, planned {2, 10} gives 1.5 to 10.5, and the retained stations must cover
            // that range.
            double start = actual.Min() - EndAllowance;
            double end = actual.Max() + EndAllowance;
            return StationError(start, end, retained, maximumSpan);
        }

        /// <summary>Fail closed unless selected parallel runs can share one trapeze station set.</summary>
        internal static string SelectionError(IEnumerable<(double, double)> members)
        {
            // Fewer than two members, a non-finite endpoint or a zero-length member fails the
            // whole selection.
            var spans = members?.Select(p => (
                Math.Min(p.Item1, p.Item2), Math.Max(p.Item1, p.Item2))).ToList();
            if (spans == null || spans.Count < 2 ||
                spans.Any(p => !Finite(p.Item1) || !Finite(p.Item2) || p.Item2 <= p.Item1))
            {
                return "The selected pipe extents could not be verified.";
            }

            // Do not retain supports for a sparse multi-end tree unless every
            // pipe has a common interval covering both six-inch support ends.
            double commonStart = spans.Max(p => p.Item1);
            double commonEnd = spans.Min(p => p.Item2);
            // The overlap runs from the latest start to the earliest end, so (0,10) and (2,8) give
            // 2 to 8. An overlap shorter than 1.0 fails, and that includes the negative result for
            // disjoint members.
            if (commonEnd - commonStart < 2 * EndAllowance - Tolerance)
            {
                return "The selection contains separate or fragmented run sections " +
                    "without a common support interval. Select corresponding " +
                    "overlapping straight sections for each shared trapeze group; " +
                    "no supports were retained.";
            }
            // Passing requires every member to match the common interval within tolerance. So
            // (0,10) with (2,8) is refused here even though its overlap is long enough.
            if (spans.Any(p => commonStart - p.Item1 > Tolerance ||
                p.Item2 - commonEnd > Tolerance))
            {
                return "Some selected pipe lengths extend beyond the shared " +
                    "interval. Shared-trapeze review cannot verify those remaining " +
                    "lengths in one group. Select matching run sections or review " +
                    "their separate support layout; no supports were retained.";
            }
            return null;
        }

        /// <summary>Shortest common straight interval for shared-trapeze creation.</summary>
        internal static string CommonIntervalError(
            IEnumerable<(double, double)> members,
            out double start, out double end, out bool outboardUnverified)
        {
            // The outputs are zeroed for the invalid-input return. After the overlap check fails,
            // they hold the computed interval, which may be inverted.
            start = end = 0;
            outboardUnverified = false;
            var spans = members?.Select(member => (
                Math.Min(member.Item1, member.Item2),
                Math.Max(member.Item1, member.Item2))).ToList();
            if (spans == null || spans.Count < 2 ||
                spans.Any(span => !Finite(span.Item1) || !Finite(span.Item2) ||
                    span.Item2 <= span.Item1))
            {
                return "The selected pipe extents could not be verified.";
            }
            start = spans.Max(span => span.Item1);
            end = spans.Min(span => span.Item2);
            if (end - start < 2 * EndAllowance - Tolerance)
            {
                return "The selected pipes have no common support interval " +
                    "with six-inch end clearance. Select corresponding " +
                    "overlapping straight sections; no member was omitted.";
            }
            // Preserve every member; only flag lengths outside the common interval.
            double commonStart = start, commonEnd = end;
            // Unlike SelectionError, members longer than the common interval are accepted here and
            // only reported through this flag.
            outboardUnverified = spans.Any(span =>
                span.Item1 < commonStart - Tolerance ||
                span.Item2 > commonEnd + Tolerance);
            return null;
        }

        internal static string StationError(double start, double end,
            IEnumerable<double> measuredStations, double maximumSpan)
        {
            // A maximum span below the end allowance, or an empty or inverted range, is refused
            // before any station is read.
            if (!Finite(start) || !Finite(end) || !Finite(maximumSpan) ||
                maximumSpan < EndAllowance || end <= start)
            {
                return "The support-spacing contract could not be verified.";
            }
            // Stations are sorted so end coverage can read the first and last entries and each gap
            // is measured between neighbours. Duplicate stations give zero gaps and pass.
            double[] stations = measuredStations == null ? null
                : measuredStations.OrderBy(p => p).ToArray();
            if (stations == null || stations.Length == 0 ||
                stations.Any(p => !Finite(p) || p < start - Tolerance ||
                    p > end + Tolerance))
            {
                return "A selected pipe has no complete set of measured support stations.";
            }
            // Short ranges shrink the allowance to half their length. For example, 0 to 0.6 allows
            // 0.3 at each end, so one central station can cover both ends.
            double allowance = Math.Min(EndAllowance, (end - start) / 2.0);
            if (stations[0] - start > allowance + Tolerance ||
                end - stations[stations.Length - 1] > allowance + Tolerance)
            {
                return "The retained supports leave an uncovered pipe end " +
                    "beyond the placement allowance. No complete shared-trapeze " +
                    "layout was verified.";
            }
            // Worked case: start 0, end 20, span 8 and stations {0.4, 8, 16, 19.6} pass with gaps
            // of 7.6, 8 and 3.6. The first gap over 8 would be reported.
            for (int i = 1; i < stations.Length; i++)
            {
                double gap = stations[i] - stations[i - 1];
                if (gap > maximumSpan + Tolerance)
                {
                    return $"The retained supports leave a {gap:F2} ft gap, exceeding " +
                        $"the saved {maximumSpan:F2} ft maximum span. Review the " +
                        "blocked station; no complete shared-trapeze layout was verified.";
                }
            }
            return null;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
