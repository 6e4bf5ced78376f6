/*
 * Static checks that decide whether a pipe's insulation, nominal size, opening and rod geometry
 * agree well enough for automatic solid-hanger sizing. They also decide which hangers to requeue
 * after a model change and how many to refresh in one pass. Validators throw
 * InvalidOperationException with a message meant for the user rather than returning a fallback
 * value. Predicates return false on NaN, infinity or non-positive input. Each check uses its own
 * tolerance: 0.00001 for nominal sizes, 0.02 inch for openings, and 0.000001 feet for vertical
 * alignment and zero insulation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers
{
    // Pure rules for automatic solid hangers. They do not touch Revit documents.
    internal static class SolidHangerPolicy
    {
        /// <summary>
        /// Upper bound used by BatchSize(int): with 450 queued hosts, a pass takes 200.
        /// </summary>
        internal const int RefreshBatch = 200;

        internal static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }

        /// <summary>
        /// True only when both values are finite, positive and differ by less than 0.00001. So 2.0
        /// and 2.000005 match, but 0 and 0 do not.
        /// </summary>
        internal static bool ExactNominal(double a, double b)
        {
            return Finite(a) && Finite(b) && a > 0 && b > 0 && Math.Abs(a - b) < 0.00001;
        }

        /// <summary>
        /// The tolerance is inclusive and in inches: an actual 1.67 against an approved 1.68
        /// matches, while 1.65 against 1.68 (0.03 apart) does not.
        /// </summary>
        internal static bool OpeningMatches(double actualInches, double approvedInches)
        {
            return Finite(actualInches) && Finite(approvedInches) && actualInches > 0
                && approvedInches > 0 && Math.Abs(actualInches - approvedInches) <= 0.02;
        }

        /// <summary>
        /// Exact string comparison, so null, "25" or " 2025" all return false.
        /// </summary>
        internal static bool FabricationYearQualified(string year)
        {
            return year == "2025" || year == "2026";
        }

        /// <summary>
        /// An insulated pipe needs a thickness of at least 0.000001 ft, and an uninsulated one
        /// needs less than that. A null argument, a negative or non-finite thickness, or a mismatch
        /// such as true with 0 throws. Otherwise the thickness is returned unchanged.
        /// </summary>
        internal static double VerifiedInsulationThickness(bool? hasInsulation, double? thicknessFeet)
        {
            if (!hasInsulation.HasValue || !thicknessFeet.HasValue || !Finite(thicknessFeet.Value)
                || thicknessFeet.Value < 0 || hasInsulation.Value != (thicknessFeet.Value >= 0.000001))
            {
                throw new InvalidOperationException("The pipe's native insulation flag and thickness disagree or cannot be read. Correct the host insulation data before automatic hanger sizing.");
            }
            return thicknessFeet.Value;
        }

        /// <summary>
        /// Passes only when the flag is explicitly false and the thickness is finite and in [0,
        /// 0.000001). A null flag counts as unverified and throws.
        /// </summary>
        internal static void RequireBareFabrication(bool? hasInsulation, double? thicknessFeet)
        {
            if (hasInsulation != false || !thicknessFeet.HasValue || !Finite(thicknessFeet.Value)
                || thicknessFeet.Value < 0 || thicknessFeet.Value >= 0.000001)
            {
                throw new InvalidOperationException("This fabrication pipe is insulated or its insulation state is unverified. Select a support approved for its actual insulation outside diameter.");
            }
        }

        /// <summary>
        /// The outside diameter is checked first, so it is the error reported even when the nominal
        /// sizes also disagree. Primary is returned only when secondary, the Diameter dimension and
        /// exactly two connectors all equal it under ExactNominal. The outside diameter is
        /// validated but never returned.
        /// </summary>
        internal static double VerifiedFabricationNominal(double primaryInches, double secondaryInches,
            double dimensionInches, double[] connectorInches, double outsideInches)
        {
            if (!Finite(outsideInches) || outsideInches <= 0)
            {
                throw new InvalidOperationException("The fabrication pipe requires an explicit positive native physical outside diameter; nominal and connector sizes are not an OD substitute.");
            }
            if (connectorInches == null || connectorInches.Length != 2 || !ExactNominal(primaryInches, secondaryInches)
                || !ExactNominal(primaryInches, dimensionInches)
                || connectorInches.Any(x => !ExactNominal(primaryInches, x)))
            {
                throw new InvalidOperationException("The fabrication pipe's primary/secondary nominal diameters, Diameter dimension and two end connectors disagree. Correct that host's size data before selecting a solid hanger.");
            }
            return primaryInches;
        }

        /// <summary>
        /// Both ends must share x and y within 0.000001, and the end must be more than 0.00001
        /// above the start. The length is the z difference: start z 10.0 and end z 12.5 give 2.5
        /// feet. diameterFeet is only checked to be positive.
        /// </summary>
        internal static double RodLength(double startX, double startY, double startZ,
            double endX, double endY, double endZ, double diameterFeet)
        {
            if (!new[] { startX, startY, startZ, endX, endY, endZ, diameterFeet }.All(Finite)
                || diameterFeet <= 0 || Math.Abs(startX - endX) >= 0.000001
                || Math.Abs(startY - endY) >= 0.000001 || endZ - startZ <= 0.00001)
            {
                throw new InvalidOperationException("A rod needs finite, vertically aligned endpoints, positive catalog diameter, and room below the fixed hardware.");
            }
            return endZ - startZ;
        }

        /// <summary>
        /// Accepts one or two segments, each longer than 0.00001, whose sum lies within [min, max]
        /// widened by 0.000001 on each side. For example, 1.2 + 0.8 = 2.0 passes with limits 0.5 to
        /// 2.0. An empty list sums to 0 but is still rejected by the count check.
        /// </summary>
        internal static double TotalCutLength(IEnumerable<double> segmentLengths, double minFeet, double maxFeet)
        {
            var lengths = segmentLengths.ToArray();
            double total = lengths.Sum();
            if (lengths.Length < 1 || lengths.Length > 2
                || lengths.Any(x => !Finite(x) || x <= 0.00001)
                || !Finite(minFeet) || !Finite(maxFeet) || minFeet < 0
                || maxFeet < minFeet || total < minFeet - 0.000001
                || total > maxFeet + 0.000001)
            {
                throw new InvalidOperationException("The actual sum of rod segment lengths is outside the configured limits; rods were not clamped to invent an attachment.");
            }
            return total;
        }

        /// <summary>
        /// A structure or shape change requeues every owned hanger that has a non-blank host id.
        /// Otherwise only hangers whose host is in changedHosts are requeued. Because of
        /// short-circuiting, changedHosts is read only when both flags are false.
        /// </summary>
        internal static bool ShouldQueue(bool owned, string hostUniqueId, ISet<string> changedHosts,
            bool structureChanged, bool shapeChanged)
        {
            return owned && !string.IsNullOrWhiteSpace(hostUniqueId)
                && (structureChanged || shapeChanged || changedHosts.Contains(hostUniqueId));
        }

        /// <summary>
        /// For an uncommitted change, clears alreadyPending when it is not null and returns false.
        /// A committed change leaves the set untouched.
        /// </summary>
        internal static bool AcceptCommittedChange(bool committed, ISet<string> alreadyPending)
        {
            if (committed) return true;
            if (alreadyPending != null) alreadyPending.Clear();
            return false;
        }

        // Match a deletion event when any element the hanger depends on was deleted.
        internal static bool RelevantDeletion(ISet<long> deleted, IEnumerable<long> dependencies)
        {
            // Negative ids are never matched, even if they appear in deleted.
            return dependencies.Any(id => id >= 0 && deleted.Contains(id));
        }

        internal static int BatchSize(int queued)
        {
            return BatchSize(queued, RefreshBatch);
        }

        /// <summary>
        /// Raises the limit to at least 1 and the count to at least 0, then takes the smaller. So
        /// BatchSize(5, 0) is 1, BatchSize(-3, 200) is 0 and BatchSize(450, 200) is 200.
        /// </summary>
        internal static int BatchSize(int queued, int limit)
        {
            return Math.Min(Math.Max(1, limit), Math.Max(0, queued));
        }
    }
}
