/*
 * Validates the measurements for a sleeve where a pipe passes through a footing, and stores that
 * sleeve's identity as text. Geometry helpers first require every number to be finite, then
 * compute a sleeve's outer diameter and length, or decide whether a measured interval along the
 * pipe is an interior crossing. MergeIntervals joins overlapping or nearly touching intervals
 * before they are used. The identity travels as a pipe-separated comments string:
 * BuildTrackingComments writes it, TryParseIdentity reads it back into a FootingSleeveIdentity,
 * and SamePenetration compares two parsed identities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FentaRel.Services
{
    internal static class FootingSleevePolicy
    {
        /// <summary>
        /// A quarter-inch sleeve wall expressed in feet (about 0.0208 ft), counted once on each
        /// side of the pipe.
        /// </summary>
        internal const double SleeveWallThicknessFeet = 0.25 / 12.0;
        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        internal static bool IsFinitePositive(double value) => Finite(value) && value > 0;
        /// <summary>
        /// Returns false without throwing when the pipe diameter is not positive, or when
        /// insulation or clearance is negative or not finite. Insulation is taken in feet and
        /// clearance in inches.
        /// </summary>
        internal static bool TryRequiredOuterDiameter(double pipeDiameterFeet, double insulationFeet, double clearanceInches, out double outerDiameterFeet)
        {
            outerDiameterFeet = 0;
            if (!IsFinitePositive(pipeDiameterFeet) || !Finite(insulationFeet) || insulationFeet < 0 ||
                !Finite(clearanceInches) || clearanceInches < 0) return false;
            // Each side adds insulation, clearance and wall, so the total is doubled. Example: a
            // 0.5 ft pipe, no insulation and 1" clearance gives 0.5 + 2 × (0 + 0.0833 + 0.0208) ≈
            // 0.7083 ft.
            outerDiameterFeet = pipeDiameterFeet + 2.0 * (insulationFeet + clearanceInches / 12.0 + SleeveWallThicknessFeet);
            // The final check also rejects a sum that overflowed to infinity.
            return IsFinitePositive(outerDiameterFeet);
        }
        /// <summary>
        /// Returns the intervals sorted by start, with overlaps and gaps no wider than tolerance
        /// joined together. A null source gives an empty list. A negative tolerance, or any empty,
        /// reversed or non-finite interval, throws instead of being skipped.
        /// </summary>
        internal static List<FootingInterval> MergeIntervals(IEnumerable<FootingInterval> source, double tolerance)
        {
            if (!Finite(tolerance) || tolerance < 0) throw new ArgumentOutOfRangeException(nameof(tolerance));
            var input = source?.ToList() ?? new List<FootingInterval>();
            if (input.Any(x => !Finite(x.Start) || !Finite(x.End) || x.End <= x.Start)) throw new ArgumentException("Invalid measured footing interval.", nameof(source));
            var result = new List<FootingInterval>();
            foreach (var value in input.OrderBy(x => x.Start).ThenBy(x => x.End))
            {
                // A value joins the last merged interval when its start is at most tolerance past
                // that interval's end. Math.Max keeps a contained interval from shrinking the
                // result. Example with tolerance 0.01: [0,2], [1,1.5] and [2.005,3] merge into
                // [0,3].
                if (result.Count == 0 || value.Start > result[^1].End + tolerance) result.Add(value);
                else { var prior = result[^1]; result[^1] = new FootingInterval(prior.Start, Math.Max(prior.End, value.End)); }
            }
            return result;
        }
        /// <summary>
        /// True only when the interval is longer than tolerance and both ends lie more than
        /// tolerance inside the pipe, so an interval touching either pipe end is not a through
        /// crossing. Example: for a pipe of length 10 with tolerance 0.01, [0,3] fails and [0.5,3]
        /// passes.
        /// </summary>
        internal static bool IsThroughCrossing(FootingInterval interval, double pipeLength, double tolerance) =>
            IsFinitePositive(pipeLength) && Finite(tolerance) && tolerance >= 0 && Finite(interval.Start) && Finite(interval.End) &&
            interval.End - interval.Start > tolerance && interval.Start > tolerance && interval.End < pipeLength - tolerance;
        /// <summary>
        /// Adds the extension at both ends after converting it from inches. Example: a 1 ft
        /// interval with a 2" extension gives 1 + 4/12 ≈ 1.333 ft.
        /// </summary>
        internal static bool TrySleeveLength(FootingInterval interval, double extensionInches, out double length)
        {
            length = 0;
            if (!Finite(interval.Start) || !Finite(interval.End) || interval.End <= interval.Start || !Finite(extensionInches) || extensionInches < 0) return false;
            length = (interval.End - interval.Start) + 2.0 * extensionInches / 12.0;
            return IsFinitePositive(length);
        }
        /// <summary>
        /// Two identities match only when their parent, host and link ids are equal ordinally and
        /// each pair of interval endpoints lies within tolerance. An empty link id is accepted but
        /// a null one is not. Any invalid interval gives false.
        /// </summary>
        internal static bool SamePenetration(FootingSleeveIdentity a, FootingSleeveIdentity b, double tolerance) =>
            a != null && b != null && Finite(tolerance) && tolerance >= 0 && !string.IsNullOrWhiteSpace(a.ParentUid) &&
            !string.IsNullOrWhiteSpace(a.HostUid) && !string.IsNullOrWhiteSpace(b.ParentUid) && !string.IsNullOrWhiteSpace(b.HostUid) &&
            a.LinkUid != null && b.LinkUid != null &&
            string.Equals(a.ParentUid, b.ParentUid, StringComparison.Ordinal) && string.Equals(a.HostUid, b.HostUid, StringComparison.Ordinal) &&
            string.Equals(a.LinkUid, b.LinkUid, StringComparison.Ordinal) && Finite(a.Interval.Start) && Finite(a.Interval.End) &&
            Finite(b.Interval.Start) && Finite(b.Interval.End) && a.Interval.End > a.Interval.Start && b.Interval.End > b.Interval.Start &&
            Math.Abs(a.Interval.Start - b.Interval.Start) <= tolerance && Math.Abs(a.Interval.End - b.Interval.End) <= tolerance;
        /// <summary>
        /// Reads the instance Comments parameter. A null sleeve or a missing parameter yields a
        /// null string, which does not parse as a footing identity.
        /// </summary>
        internal static bool HasCompleteIdentity(Autodesk.Revit.DB.Element sleeve) =>
            TryParseIdentity(sleeve?.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(), out _);
        /// <summary>
        /// Matches a whole segment, ignoring case, so "Kind:footing" inside a longer segment does
        /// not count.
        /// </summary>
        internal static bool IsFootingComments(string comments) => (comments ?? "").Split('|').Any(x => string.Equals(x, "Kind:footing", StringComparison.OrdinalIgnoreCase));
        internal static string BuildTrackingComments(string parentUid, string hostUid, string linkUid, double startFt, double endFt)
        {
            // The parent id is written unescaped as the third segment, so it must not contain the
            // separator. Host and link ids are escaped instead.
            if (string.IsNullOrWhiteSpace(parentUid) || parentUid.Contains("|") || string.IsNullOrWhiteSpace(hostUid) ||
                !Finite(startFt) || !Finite(endFt) || endFt <= startFt) throw new ArgumentException("A footing sleeve requires complete measured ownership.");
            // Layout: FentaRel|Sleeve|parent|Kind:footing|FH:host|FL:link|FS:start|FE:end. The "R"
            // format with the invariant culture lets TryParseIdentity recover the exact doubles. A
            // null link is written as an empty FL value.
            return "FentaRel|Sleeve|" + parentUid + "|Kind:footing|FH:" + Uri.EscapeDataString(hostUid) + "|FL:" + Uri.EscapeDataString(linkUid ?? "") +
                "|FS:" + startFt.ToString("R", CultureInfo.InvariantCulture) + "|FE:" + endFt.ToString("R", CultureInfo.InvariantCulture);
        }
        internal static bool TryParseIdentity(string comments, out FootingSleeveIdentity identity)
        {
            identity = null;
            if (!IsFootingComments(comments)) return false;
            var parts = comments.Split('|');
            string? Read(string p) => parts.FirstOrDefault(x => x.StartsWith(p, StringComparison.Ordinal))?.Substring(p.Length);
            // The header must be FentaRel|Sleeve followed by a non-blank parent id.
            if (parts.Length < 3 || parts[0] != "FentaRel" || parts[1] != "Sleeve" || string.IsNullOrWhiteSpace(parts[2])) return false;
            // Each of the five prefixes must appear exactly once, counted ignoring case, so a
            // duplicated or missing field rejects the whole string.
            foreach (var prefix in new[] { "Kind:", "FH:", "FL:", "FS:", "FE:" })
                if (parts.Count(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) != 1) return false;
            try
            {
                // Read matches prefixes ordinally. A field whose prefix differs only in case
                // therefore passes the count above but reads as null here and fails. FL may be
                // empty but must be present.
                var host = Read("FH:"); var link = Read("FL:");
                if (string.IsNullOrEmpty(host) || link == null || !double.TryParse(Read("FS:"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ||
                    !double.TryParse(Read("FE:"), NumberStyles.Float, CultureInfo.InvariantCulture, out var e) || !Finite(s) || !Finite(e) || e <= s) return false;
                identity = new FootingSleeveIdentity { ParentUid = parts[2], HostUid = Uri.UnescapeDataString(host), LinkUid = Uri.UnescapeDataString(link), Interval = new FootingInterval(s, e) };
                // A host id that unescapes to only whitespace, such as "%20", still fails; on that
                // path identity has already been assigned even though false is returned. An
                // exception while unescaping also yields false.
                return !string.IsNullOrWhiteSpace(identity.HostUid);
            }
            catch { return false; }
        }
    }
}
