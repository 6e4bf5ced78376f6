/*
 * Holds the settings, link, row and report shapes of a riser review, along with internal vector,
 * bounds and verdict types and the math that judges riser geometry. RiserReviewMath works on
 * RiserPoint values. NearVertical screens a segment by its axis and its end directions,
 * AtElevation interpolates the point at a given height, and Wall grades offsets sampled across a
 * wall. PhysicalJoint tests whether two ends meet, and IntervalsCover checks that spans leave no
 * gap along a length. On non-finite or degenerate input the checks return false or an invalid
 * verdict, except AtElevation, which throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Clash.Risers {
    public sealed class RiserReviewSettings {
        /// <summary>
        /// Null by default, unlike LinkInstanceIds, which starts as an empty list.
        /// </summary>
        public List<string> SelectedElementIds { get; set; }
        public List<string> LinkInstanceIds { get; set; } = new List<string>();
        public double ClearanceIn { get; set; }
        public double ToleranceIn { get; set; } = 0.25;
        public string CenterReference { get; set; } = "wall-center";
        public int MaxParts { get; set; } = 20000;
        public int MaxBackgroundElements { get; set; } = 30000;
        public int MaxRows { get; set; } = 10000;
    }

    public sealed class RiserReviewLink {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Loaded { get; set; }
    }

    public sealed class RiserReviewRow {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Status { get; set; }
        public string Severity { get; set; }
        public string Reason { get; set; }
        public string SourceLinkId { get; set; }
        public string SourceLinkName { get; set; }
        public string WallId { get; set; }
        public string FloorId { get; set; }
        public string LowerFloorId { get; set; }
        public string UpperFloorId { get; set; }
        public string LowerLinkId { get; set; }
        public string UpperLinkId { get; set; }
        public List<string> HostElementIds { get; set; } = new List<string>();
        public string LevelText { get; set; }
        public string PrimaryElementId { get; set; }
        public double? OffsetIn { get; set; }
        public double? OffsetXIn { get; set; }
        public double? OffsetYIn { get; set; }
        public double? AvailableIn { get; set; }
        public double? RequiredIn { get; set; }
        public double? ElevationFeet { get; set; }
        public double? LowerElevationFeet { get; set; }
        public double? UpperElevationFeet { get; set; }
        public double? RadiusFeet { get; set; }
        public double[] TranslationFeet { get; set; }
        public double[] AnchorFeet { get; set; }
        public bool CanPreview { get; set; }
    }

    public sealed class RiserReviewReport {
        /// <summary>
        /// Each new report gets a fresh 32-hex-digit id from the "N" Guid format.
        /// </summary>
        public string ScanId { get; set; } = System.Guid.NewGuid().ToString("N");
        public bool Complete { get; set; }
        public bool Cancelled { get; set; }
        public bool Limited { get; set; }
        public string Phase { get; set; } = "parts";
        public int PartsRead { get; set; }
        public int PartsTotal { get; set; }
        public int BackgroundRead { get; set; }
        public int BackgroundTotal { get; set; }
        public int VerticalParts { get; set; }
        public int EligibleRisers { get; set; }
        public int SelectionCount { get; set; }
        public int SkippedNonvertical { get; set; }
        public int SkippedOutsideSelection { get; set; }
        public int UnreadableParts { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public List<RiserReviewRow> Rows { get; set; } = new List<RiserReviewRow>();
    }

    internal readonly struct RiserPoint {
        public readonly double X, Y, Z;
        public RiserPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// True only when no coordinate is NaN or infinite.
        /// </summary>
        public bool Finite { get { return RiserReviewMath.Finite(X) && RiserReviewMath.Finite(Y) && RiserReviewMath.Finite(Z); } }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>
        /// A zero-length vector gives NaN components, so the math below checks Length before it
        /// uses Unit.
        /// </summary>
        public RiserPoint Unit { get { return this * (1 / Length); } }
        public double Dot(RiserPoint b) { return X * b.X + Y * b.Y + Z * b.Z; }
        public double[] Array { get { return new[] { X, Y, Z }; } }
        public static RiserPoint operator +(RiserPoint a, RiserPoint b) { return new RiserPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static RiserPoint operator -(RiserPoint a, RiserPoint b) { return new RiserPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static RiserPoint operator *(RiserPoint a, double v) { return new RiserPoint(a.X * v, a.Y * v, a.Z * v); }
    }

    internal sealed class RiserBounds {
        public RiserPoint Min, Max;
        /// <summary>
        /// An inclusive overlap test on all three axes, so boxes that only touch still intersect;
        /// margin widens this box on every side.
        /// </summary>
        public bool Intersects(RiserBounds b, double margin = 0) {
            return Min.X - margin <= b.Max.X && Max.X + margin >= b.Min.X &&
                Min.Y - margin <= b.Max.Y && Max.Y + margin >= b.Min.Y &&
                Min.Z - margin <= b.Max.Z && Max.Z + margin >= b.Min.Z;
        }
        /// <summary>
        /// Pads the box by radius in X and Y only; Z spans exactly the two end elevations.
        /// </summary>
        public static RiserBounds ForSegment(RiserPoint a, RiserPoint b, double radius) {
            return new RiserBounds {
                Min = new RiserPoint(Math.Min(a.X, b.X) - radius, Math.Min(a.Y, b.Y) - radius, Math.Min(a.Z, b.Z)),
                Max = new RiserPoint(Math.Max(a.X, b.X) + radius, Math.Max(a.Y, b.Y) + radius, Math.Max(a.Z, b.Z))
            };
        }
    }

    internal sealed class RiserWallVerdict {
        /// <summary>
        /// All flags stay false and all numbers zero when Wall rejects its inputs.
        /// </summary>
        public bool Valid, OccupiesWall, Centered, Fits, UniformTranslation;
        public double Offset, CenterShift, Available, Required;
    }

    internal static class RiserReviewMath {
        internal const double Degrees = Math.PI / 180.0;
        public static bool Finite(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }

        /// <summary>
        /// Accepts a segment only when it is at least 1/192 long and within 2 degrees of vertical,
        /// and its end directions are near unit length and opposed within 2 degrees, with outwardA
        /// pointing back along the axis and outwardB forward. Example: a (0,0,0), b (0,0,10),
        /// outwardA (0,0,-1) and outwardB (0,0,1) pass, while swapping the two outward vectors
        /// fails.
        /// </summary>
        public static bool NearVertical(RiserPoint a, RiserPoint b, RiserPoint outwardA, RiserPoint outwardB) {
            var axis = b - a;
            if (!a.Finite || !b.Finite || !outwardA.Finite || !outwardB.Finite ||
                axis.Length < 1.0 / 192 || outwardA.Length < 0.99 || outwardB.Length < 0.99)
                return false;
            double cosine = Math.Cos(2 * Degrees);
            // The absolute Z lets a downward-drawn axis pass this test; the end-direction test
            // that follows then decides.
            if (Math.Abs(axis.Unit.Z) < cosine || outwardA.Unit.Dot(outwardB.Unit) > -cosine) return false;
            return outwardA.Unit.Dot(axis.Unit) <= -cosine && outwardB.Unit.Dot(axis.Unit) >= cosine;
        }

        public static RiserPoint AtElevation(RiserPoint a, RiserPoint b, double elevation) {
            if (!a.Finite || !b.Finite || !Finite(elevation) || Math.Abs(b.Z - a.Z) < 1e-8 ||
                elevation < Math.Min(a.Z, b.Z) - 1e-7 || elevation > Math.Max(a.Z, b.Z) + 1e-7)
                throw new ArgumentOutOfRangeException("elevation");
            // Interpolates by height fraction: with a.Z 0, b.Z 10 and elevation 2.5, the result is
            // a plus a quarter of (b − a). Elevations up to 1e-7 outside the span are accepted,
            // and near-horizontal segments throw.
            return a + (b - a) * ((elevation - a.Z) / (b.Z - a.Z));
        }

        public static RiserWallVerdict Wall(double width, IList<double> distances, double target,
                double usableStart, double usableEnd, double radius, double clearance, double tolerance) {
            var v = new RiserWallVerdict();
            // Needs at least three finite samples, a positive radius and tolerance, a nonnegative
            // clearance, and a target inside a usable range that itself lies within the wall
            // width.
            if (!Finite(width) || width <= 1e-6 || distances == null || distances.Count < 3 ||
                distances.Any(x => !Finite(x)) || !Finite(target) || !Finite(radius) || radius <= 0 ||
                !Finite(clearance) || clearance < 0 || !Finite(tolerance) || tolerance <= 0 ||
                !Finite(usableStart) || !Finite(usableEnd) ||
                usableStart < -1e-6 || usableEnd > width + 1e-6 || usableEnd <= usableStart ||
                target < usableStart || target > usableEnd) return v;
            v.Valid = true;
            v.OccupiesWall = distances.All(x => x >= -1e-6 && x <= width + 1e-6);
            // Offset is the largest deviation of any sample from the target.
            v.Offset = distances.Max(x => Math.Abs(x - target));
            // Takes the sample at index Count/2 in the given order, not a sorted median.
            v.CenterShift = target - distances[distances.Count / 2];
            v.Available = usableEnd - usableStart;
            v.Required = 2 * (radius + clearance);
            v.Centered = v.Offset <= tolerance;
            // Fits tests each sample's full span against the usable range; Available and Required
            // are only reported and are not compared.
            v.Fits = distances.All(x => x - radius - clearance >= usableStart - 1e-7 &&
                x + radius + clearance <= usableEnd + 1e-7);
            // Example: distances 2.0, 2.1 and 2.2, target 2.5, tolerance 0.25. Offset is 0.5, so
            // the wall is not Centered. CenterShift is 0.4, and the shifted samples 2.4, 2.5 and
            // 2.6 all lie within tolerance, so UniformTranslation is true.
            v.UniformTranslation = distances.All(x => Math.Abs(x + v.CenterShift - target) <= tolerance);
            return v;
        }

        /// <summary>
        /// True only when the caller's three flags all hold, the ends lie within 1/192 of each
        /// other, and their outward directions are near unit length and opposed within 2 degrees.
        /// </summary>
        public static bool PhysicalJoint(RiserPoint a, RiserPoint b, RiserPoint outwardA, RiserPoint outwardB,
                bool reciprocal, bool piping, bool sameHost) {
            return reciprocal && piping && sameHost && a.Finite && b.Finite &&
                outwardA.Finite && outwardB.Finite && outwardA.Length > 0.99 && outwardB.Length > 0.99 &&
                (a - b).Length <= 1.0 / 192 && outwardA.Unit.Dot(outwardB.Unit) < -Math.Cos(2 * Degrees);
        }

        public static bool IntervalsCover(double length, IEnumerable<double[]> intervals) {
            if (!Finite(length) || length <= 0 || intervals == null) return false;
            var all = intervals.ToList();
            // Rejects an empty list and any span that is null, not two values, non-finite or
            // reversed.
            if (all.Count == 0 || all.Any(s => s == null || s.Length != 2 || !Finite(s[0]) || !Finite(s[1]) || s[1] < s[0])) return false;
            double reached = 0;
            // Sweeps the spans by start from 0 and fails at the first gap wider than 1e-6.
            // Example: length 10 with [0,4], [3,7], [7,10] is covered, while [0,4], [5,10] fails
            // at 5.
            foreach (var span in all.OrderBy(s => s[0])) {
                if (span[0] > reached + 1e-6) return false;
                reached = Math.Max(reached, span[1]);
            }
            // Spans may start before 0 or run past the length; only how far they reach matters.
            return reached >= length - 1e-6;
        }
    }
}
