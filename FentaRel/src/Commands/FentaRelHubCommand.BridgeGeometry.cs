using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MessageBox = Autodesk.Revit.UI.TaskDialog;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ──────────────────────────────────────────────────────────────────
        // Fitting-catalog angle helpers
        // ──────────────────────────────────────────────────────────────────
        // We compute the actual angle between two direction vectors d1, d2 via
        // dot product, then check whether cos(angle) matches 0°, 45° or 90°
        // (with the chosen tolerance).
        private static bool IsStockFittingAngle(XYZ d1, XYZ d2)
        {
            double dot = d1.DotProduct(d2);   // cos of angle for unit vectors
            return AngleNear(dot, 1.0)                       // 0°
                || AngleNear(dot, Math.Sqrt(2) / 2)          // 45°
                || AngleNear(dot, 0.0);                       // 90°
        }

        // L-shape perpendicular specific: rack-out must be a stock angle to bridge-fwd.
        private static bool IsStockJunctionAngle(XYZ rackOut, XYZ bridgeFwd)
        {
            double dot = rackOut.DotProduct(bridgeFwd);
            return AngleNear(dot, 1.0)
                || AngleNear(dot, Math.Sqrt(2) / 2)
                || AngleNear(dot, 0.0);
        }

        // For unit vectors cos(angle) = dot, so two angles are near when
        // |cos - target| ≤ sin(slop).
        private static bool AngleNear(double cos, double target)
        {
            return Math.Abs(cos - target) <= Math.Sin(AngleSlopRad);
        }

        // Generic bridge builder — pairs each conduit on rack A with the matching one
        // on rack B (by sort order) and returns a BridgeOption for all routed pairs:
        //   - For "perp-*" options, routeFunc routes each pair's endpoints directly.
        //   - For all other options, we first route the centerline (from rack centroid
        //     to rack centroid), then for each conduit pair compute the transposed route:
        //     same 3D shape, shifted so it starts at this pair's A and ends at its B.
        private static BridgeOption BuildBridgeOption(
            System.Collections.Generic.List<(Conduit C, XYZ StartBase, Connector Conn)> sortedA,
            System.Collections.Generic.List<(Conduit C, XYZ StartBase, Connector Conn)> sortedB,
            string id, string label, string desc,
            System.Func<XYZ, XYZ, System.Collections.Generic.List<XYZ>> build)
        {
            // Only the first min(A, B) conduits are paired; extra picks on the longer rack get no
            // route.
            int n = Math.Min(sortedA.Count, sortedB.Count);
            var routes = new System.Collections.Generic.List<System.Collections.Generic.List<XYZ>>(n);
            int totalElbows = 0;
            double totalLen = 0;
            double maxDz = 0;
            int segs = 0;
            // "perp-" ids skip the centerline transpose because each pair needs its own L corner;
            // all other ids reuse one centroid route.
            bool isRackParallelOption = id.StartsWith("perp-");

            // For the transpose transform: route the centroid centerline once.
            XYZ centroidA = Centroid3D(sortedA.Select(s => s.StartBase));
            // Centroid3D skips null points and returns the origin when none remain, so an empty
            // rack list yields a centerline from (0,0,0).
            XYZ centroidB = Centroid3D(sortedB.Select(s => s.StartBase));
            System.Collections.Generic.List<XYZ> centerRoute =
                isRackParallelOption ? null : build(centroidA, centroidB);

            for (int i = 0; i < n; i++)
            {
                XYZ aPt = sortedA[i].StartBase;
                XYZ bPt = sortedB[i].StartBase;

                System.Collections.Generic.List<XYZ> offsetRoute;
                if (isRackParallelOption)
                {
                    // Perpendicular bridge: each pair routes its own path.
                    offsetRoute = build(aPt, bPt);
                }
                else
                {
                    // Transpose centerline to this pair: same shape, t=0 at this.A, t=1 at this.B.
                    XYZ startShift = aPt - centroidA;
                    XYZ endShift = bPt - centroidB;
                    offsetRoute = new System.Collections.Generic.List<XYZ>(centerRoute.Count);
                    for (int k = 0; k < centerRoute.Count; k++)
                    {
                        // t is the waypoint index fraction, not arc length: on a 4-point route the
                        // shift blends at t = 0, 1/3, 2/3, 1 no matter how long each segment is.
                        double t = centerRoute.Count <= 1 ? 0.0 : (double)k / (centerRoute.Count - 1);
                        XYZ deltaInterp = new XYZ(
                            startShift.X + t * (endShift.X - startShift.X),
                            startShift.Y + t * (endShift.Y - startShift.Y),
                            startShift.Z + t * (endShift.Z - startShift.Z));
                        offsetRoute.Add(new XYZ(
                            centerRoute[k].X + deltaInterp.X,
                            centerRoute[k].Y + deltaInterp.Y,
                            centerRoute[k].Z + deltaInterp.Z));
                    }
                }

                // Pin endpoints: first stays on rack A, last stays on rack B.
                if (offsetRoute.Count > 0) offsetRoute[0] = aPt;
                // Pinning removes rounding drift from the blended shift so routes start and end
                // exactly on the picked connectors.
                if (offsetRoute.Count > 1) offsetRoute[offsetRoute.Count - 1] = bPt;
                // Snap interior waypoints Z to 1/8″ precision.
                for (int k = 1; k < offsetRoute.Count - 1; k++)
                {
                    XYZ cur = offsetRoute[k];
                    // Only interior Z is snapped; endpoints keep the connector elevation and X/Y
                    // are never snapped.
                    offsetRoute[k] = new XYZ(cur.X, cur.Y, SnapZ(cur.Z));
                }
                routes.Add(offsetRoute);

                // Track stats. Use cumulative path length (sum of segment distances),
                // not straight-line distance.
                for (int k = 1; k < offsetRoute.Count; k++)
                    totalLen += offsetRoute[k - 1].DistanceTo(offsetRoute[k]);
                // A route of k points has k − 1 segments; the elbow estimate adds 2 to the k − 2
                // interior turns, so a 4-point route counts 4.
                int segElbows90 = offsetRoute.Count - 1; // Sum of fixed-angle gaps
                // segs is overwritten on each pair, so SegmentCount reflects the last routed pair
                // only.
                segs = segElbows90;
                totalElbows += Math.Max(0, segElbows90 - 1) + 2; // approx

                // ΔZ is measured from this pair's A elevation, and maxDz keeps the largest
                // excursion over all pairs.
                double rangeZ = aPt.Z;
                foreach (var p in offsetRoute)
                    if (Math.Abs(p.Z - rangeZ) > maxDz) maxDz = Math.Abs(p.Z - rangeZ);
            }

            return new BridgeOption
            {
                Id = id, Name = label, Description = desc,
                ElbowCount = totalElbows, TotalLengthFt = totalLen, DeltaZFt = maxDz,
                SegmentCount = segs, RoutesByPair = routes
            };
        }

        // ──────────────────────────────────────────────────────────────────
        // Bridge feasibility diagnostic
        // ──────────────────────────────────────────────────────────────────
        // When neither a 45° rolling offset nor a 90° bridge can form a clean
        // offset for the picked conduits, this returns the gaps and
        // a specific recommendation:
        //   - Racks perpendicular — L-shape bridges need clearance from the corner
        //   - ΔZ too small for a rolling offset
        //   - Run too short for a 90° bridge (need at least 2·(R + OD) + offset)
        //   - Both — suggests either a new elevation or a longer run
        // The recommendation gives concrete inch values (snapped to 1/8″) so
        // the user knows exactly where to move the second conduit.

        private static BridgeFeasibilityDiag ComputeFeasibilityDiagnostic(
            System.Collections.Generic.List<(Conduit C, XYZ StartBase, Connector Conn)> sortedA,
            System.Collections.Generic.List<(Conduit C, XYZ StartBase, Connector Conn)> sortedB)
        {
            var diag = new BridgeFeasibilityDiag();
            // With no pair there is nothing to measure, so only the reason is filled and all
            // numbers stay at their defaults.
            if (sortedA.Count == 0 || sortedB.Count == 0)
            {
                diag.Reasons.Add("Pick at least one conduit on each rack.");
                return diag;
            }
            XYZ a0 = sortedA[0].StartBase;
            XYZ b0 = sortedB[0].StartBase;

            // Compute current ΔZ between picked conduits.
            diag.CurrentDzFt = b0.Z - a0.Z;
            // Run uses plan distance only; the vertical gap is reported separately as CurrentDzFt.
            double horizDist = Math.Sqrt((b0.X - a0.X) * (b0.X - a0.X) + (b0.Y - a0.Y) * (b0.Y - a0.Y));
            diag.CurrentRunFt = horizDist;

            // Required for clean 45° rolling offset:
            //   per-end setback = R × 0.4142 + OD, plus a small clearance,
            //   carried through the 45° roll: ΔZ_min = √2 × (setback + clearance).
            double bendR = GetBendRadiusFt(sortedA[0].C);
            double conduitOd = ReadConduitOdFt(sortedA[0].C);
            // 0.4142 is tan(22.5°), the setback of a 45° bend of radius R. Example: R = 0.5 ft, OD
            // = 0.1 ft gives 0.307 ft per end.
            double shrinkPerEnd = bendR * 0.4142 + conduitOd;          // perpendicular setback
            // Continuing that example: √2 × (0.307 + 0.042) ≈ 0.494 ft of rise, about 5.92″.
            double dzMinFt = Math.Sqrt(2) * (shrinkPerEnd + 0.042);    // 45° roll adds clearance
            // Ceiling to eighths rounds the needed rise up, never down: 5.92″ becomes 6″.
            diag.SuggestedDzInch = Math.Ceiling(dzMinFt * 12.0 * 8.0) / 8.0;     // snap up to 1/8″
            double dirZ = diag.CurrentDzFt >= 0 ? +1 : -1;
            // The target keeps the current rise direction and never suggests less than the current
            // |ΔZ|; a ΔZ of exactly zero is treated as upward.
            diag.SuggestedTargetElevFt = SnapZ(a0.Z + dirZ * Math.Max(Math.Abs(diag.CurrentDzFt), dzMinFt));

            // Required for 90° top-mount bridge with clean straight lead-ins:
            //   each side needs R + OD (from centerline at AC to the arc tangent)
            //   then the offset run, then R + OD again on B side.
            //   So total = 2 × (R + OD) + offset, where offset ≥ small (0.5 ft typ).
            double straightSetback = bendR + conduitOd;                 // 90° setback from rack centerline to bridge line
            double runOffset = 0.5;
            // Example: R = 0.5, OD = 0.1 gives 2 × 0.6 + 0.5 + 0.083 = 1.783 ft, rounded up to
            // 1.75 → 2.0 ft in quarter-foot steps.
            diag.SuggestedRunFt = Math.Ceiling((2 * straightSetback + runOffset + 0.083) * 4.0) / 4.0;  // snap up to 1/4 ft

            // Compute the actual angle between the two racks (via Conduit 0 directions).
            double racksAngleDeg = 0.0;
            try
            {
                // A connector's BasisZ points along the conduit at that end, so it gives each
                // rack's direction.
                XYZ u = sortedA[0].Conn?.CoordinateSystem?.BasisZ;
                XYZ v = sortedB[0].Conn?.CoordinateSystem?.BasisZ;
                if (u != null && v != null)
                {
                    // Dropping Z compares plan directions; a vertical connector with no plan part
                    // keeps its 3D vector instead.
                    XYZ u2 = new XYZ(u.X, u.Y, 0.0); u2 = u2.IsZeroLength() ? u : u2.Normalize();
                    XYZ v2 = new XYZ(v.X, v.Y, 0.0); v2 = v2.IsZeroLength() ? v : v2.Normalize();
                    // Taking |dot| folds opposing directions together, so the angle stays in
                    // 0°–90° regardless of which way each conduit runs.
                    double absDot = Math.Abs(u2.DotProduct(v2));
                    // Clamping guards Acos against rounding just above 1.0, which would return
                    // NaN.
                    absDot = Math.Max(-1.0, Math.Min(1.0, absDot));
                    racksAngleDeg = Math.Acos(absDot) * 180.0 / Math.PI;
                }
            }
            catch { }
            diag.RackAngleDeg = racksAngleDeg;

            // Re-evaluate the options for "why they did not SUCCEED" — based
            // on the same constants used by the builders.
            bool dzIsTooSmall = Math.Abs(diag.CurrentDzFt) < dzMinFt;
            bool runIsTooShort = horizDist < diag.SuggestedRunFt;

            // Above 60° the racks count as perpendicular, and this takes priority over the ΔZ and
            // run checks.
            if (racksAngleDeg > 60.0)
            {
                diag.IssueKind = "perpendicular";
                // The quoted clearance uses a 0.75 ft offset, not the 0.5 ft in SuggestedRunFt, so
                // it is larger than the run suggestion.
                diag.Headline = $"The two racks are {racksAngleDeg:F0}° to each other (perpendicular). The L-shape bridges (over the top) need at least ~{2*straightSetback + 0.75 + 0.083:F1} ft of clearance on each rack from the corner to host stock fittings. Move the picks farther from the corner or reduce the lift, then retry.";
                // Zeroed suggestions tell the caller that no elevation or run change applies for
                // this case.
                diag.SuggestedTargetElevFt = 0;
                diag.SuggestedDzInch = 0;
                diag.SuggestedRunFt = 0;
            }
            else if (dzIsTooSmall && runIsTooShort)
            {
                diag.IssueKind = "dz-and-run";
                diag.Headline = $"Bridge can't form a clean offset. Either set the second pick's elevation to {FmtFtIn(diag.SuggestedTargetElevFt)} (or farther), OR move the picks ≥ {diag.SuggestedRunFt:F2} ft apart to allow a 90° bridge over.";
            }
            else if (dzIsTooSmall)
            {
                diag.IssueKind = "dz-too-small";
                diag.Headline = $"ΔZ = {Math.Abs(diag.CurrentDzFt) * 12.0:F1}″ is too small for a 45° rolling offset to host stock fittings. Set the second pick's conduit elevation to {FmtFtIn(diag.SuggestedTargetElevFt)} (= {diag.SuggestedDzInch:F1}″ ΔZ minimum) for a clean offset, or use a 90° Bridge over instead.";
            }
            else if (runIsTooShort)
            {
                diag.IssueKind = "run-too-short";
                diag.Headline = $"Run is {horizDist:F2} ft — too short for clean fittings. Pick conduits ≥ {diag.SuggestedRunFt:F2} ft apart so the bridge can host 90° elbows + stock straight pieces.";
                diag.SuggestedTargetElevFt = 0;
                diag.SuggestedDzInch = 0;
            }
            else
            {
                // This branch is reached when ΔZ and run both pass but no bridge was found, and it
                // is reported as a skew-angle problem.
                diag.IssueKind = "skew-angle";
                diag.Headline = $"Racks are at an unusual angle ({racksAngleDeg:F1}°) — not parallel and not perpendicular. Bridge needs racks aligned. Try Manual Conduit Draw to lay out the corner manually.";
                diag.SuggestedTargetElevFt = 0;
                diag.SuggestedDzInch = 0;
                diag.SuggestedRunFt = 0;
            }

            // Reasons are added for every issue kind, so a zeroed suggestion shows here as "need ≥
            // 0.0".
            diag.Reasons.Add($"ΔZ: {diag.CurrentDzFt * 12.0:+0.0;-0.0}″ (need ≥ {diag.SuggestedDzInch:F1}″ for 45°)");
            diag.Reasons.Add($"Run: {horizDist:F2} ft (need ≥ {diag.SuggestedRunFt:F2} ft for 90° over)");
            diag.Reasons.Add($"Bend radius R = {bendR*12.0:F1}″ · OD = {conduitOd*12.0:F2}″ · 45° setback {shrinkPerEnd*12.0:F2}″/end · 90° setback {straightSetback*12.0:F2}″/end");

            return diag;
        }

        // Format feet as e.g. "5'-3 1/2\"" for readable diagnostic suggestions.
        private static string FmtFtIn(double zFt)
        {
            string sign = zFt < 0 ? "-" : "";
            double totalIn = Math.Abs(zFt) * 12.0;
            // Feet and inches come from the magnitude and the sign is printed in front:
            // −0.5 ft gives -0'-6".
            int feet = (int)Math.Floor(totalIn / 12.0);
            double remainder = totalIn - feet * 12.0;
            int whole = (int)Math.Floor(remainder);
            // Rounding can reach 8/8; that case carries into the whole inch. A remainder that
            // rounds to 12″ is not carried into feet.
            int eighths = (int)Math.Round((remainder - whole) * 8.0);
            if (eighths == 8) { whole++; eighths = 0; }
            if (eighths == 0) return $"{sign}{feet}'-{whole}\"";
            // Reduces the fraction: 4/8 prints as 1/2 and 6/8 as 3/4.
            int gcd = Gcd(eighths, 8);
            return $"{sign}{feet}'-{whole} {eighths / gcd}/{8 / gcd}\"";
        }
        private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

        private static XYZ Centroid3D(IEnumerable<XYZ> pts)
        {
            double sx = 0, sy = 0, sz = 0; int n = 0;
            foreach (var p in pts) if (p != null) { sx += p.X; sy += p.Y; sz += p.Z; n++; }
            if (n == 0) return new XYZ(0, 0, 0);
            return new XYZ(sx / n, sy / n, sz / n);
        }

        // ──────────────────────────────────────────────────────────────────
        // Bridge-jump mode: rise straight up from A to A.Z + ΔZ, run level
        // over to above B, then drop straight down to B.
        // ──────────────────────────────────────────────────────────────────

        private static System.Collections.Generic.List<XYZ> BridgeJumpPoints(XYZ a, XYZ b, double deltaZ)
        {
            // Two waypoints beyond the endpoints, both at A.Z + deltaZ, give one
            // horizontal plateau in the middle. A and B are preserved exactly.
            double bridgeZ = a.Z + deltaZ;
            // Both plateau points copy the endpoint X/Y, so the rise and drop are exactly
            // vertical.
            var p0 = new XYZ(a.X, a.Y, bridgeZ);
            var p1 = new XYZ(b.X, b.Y, bridgeZ);
            return new System.Collections.Generic.List<XYZ> { a, p0, p1, b };
        }

        private static System.Collections.Generic.List<XYZ> SweepPoints(XYZ a, XYZ b, double sweep)
        {
            // Offset sweeps: two control points on the straight A→B line, each
            // `sweep` in from its end (capped at 40% of the length).
            XYZ span = b - a;
            double length = span.GetLength();
            // Coincident endpoints give no direction to step along, so only the endpoints are
            // returned.
            if (length < 1e-6) return new System.Collections.Generic.List<XYZ> { a, b };

            // The 40% cap keeps p0 before p1: insets from both ends total at most 80% of the
            // length.
            double inset = Math.Min(sweep, length * 0.4);
            XYZ dir = span / length;
            XYZ p0 = a + dir * inset;
            XYZ p1 = b - dir * inset;
            return new System.Collections.Generic.List<XYZ> { a, p0, p1, b };
        }

        // ──────────────────────────────────────────────────────────────────
        // Bend-marks text by nominal angle (degrees): snaps the angle to the
        // nearest table entry and scales its constants by the rise.
        // ──────────────────────────────────────────────────────────────────
        private static string BendInfo(double angleDeg, double riseIn)
        {
            // Angles below 16° snap to 10 and anything at or above 52° to 60; the bands are
            // half-open on the upper side.
            int snap = angleDeg < 16.0 ? 10
                     : angleDeg < 26.0 ? 22
                     : angleDeg < 37.0 ? 30
                     : angleDeg < 52.0 ? 45
                                      : 60;
            // An angle missing from BendConst gives an empty string, not an exception.
            if (!BendConst.TryGetValue(snap, out var c)) return "";
            // Item1 is the mark multiplier and Item2 the shrink per unit of rise. Both scale
            // linearly with riseIn.
            string riseStr   = (riseIn * c.Item1).ToString("F1");
            string shrinkStr = (riseIn * c.Item2).ToString("F3");
            return $"{riseStr}\" marks · {shrinkStr}\" shrink";
        }
        // Bend radius of the conduit in feet.
        // Reads the conduit's bending-radius parameter, then its type's.
        // Fall-back: 4 × OD (at least 0.5 ft).
        private static double GetBendRadiusFt(Conduit c)
        {
            // A null conduit gets the 0.5 ft floor radius without any lookup.
            if (c == null) return 0.5;
            try
            {
                var p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_BENDING_RADIUS);
                if (p != null && p.StorageType == StorageType.Double)
                {
                    double ft = p.AsDouble();
                    // Zero or negative radii fall through to the type value and then to the OD
                    // rule.
                    if (ft > 0) return ft;
                }
            }
            catch { }
            // OD is read before the type lookup so the last fallback does not need a second read.
            double actualOd = ReadConduitOdFt(c);
            // Try conduit type's bend radius as backup.
            try
            {
                var ftype = c.Document.GetElement(c.GetTypeId()) as ConduitType;
                if (ftype != null)
                {
                    var p = ftype.get_Parameter(BuiltInParameter.RBS_CONDUIT_BENDING_RADIUS);
                    if (p != null && p.StorageType == StorageType.Double)
                    {
                        double ft = p.AsDouble();
                        if (ft > 0) return ft;
                    }
                }
            }
            catch { }
            // Standard OD-based fallback.
            if (actualOd > 0) return Math.Max(0.5, 4.0 * actualOd);
            return 0.5;
        }

        private static double ReadConduitOdFt(Conduit c)
        {
            // OD from the outer-diameter parameter; if none, the nominal
            // diameter as a proxy.
            if (c == null) return 0;
            try
            {
                var p = c.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                // A present outer-diameter parameter is returned as is, even when it is zero.
                if (p != null && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            // Fallback: try nominal trade diameter as a proxy.
            try
            {
                var p = c.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                // Example: 0.0833 ft nominal becomes about 0.0867 ft.
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble() * 1.04;  // ~4% shell thickness
            }
            catch { }
            // Zero means OD is unknown; callers use it as an additive term and GetBendRadiusFt
            // skips the OD rule.
            return 0;
        }

        private static double Min90ElbowElevationDeltaFt(Conduit c)
        {
            // For a 90° bend with 2 fixed-angle setbacks (one per end), the cleanest
            // bridging requires at least 2 × (R + OD) = 2R + 2OD in elevation between ends.
            double R = GetBendRadiusFt(c);
            double OD = ReadConduitOdFt(c);
            // Example: R = 0.5, OD = 0.1 gives 1.2 ft of elevation.
            return 2 * R + 2 * OD;
        }

        // 45° bend radius estimate: 0.7 × the conduit's bend radius.
        private static double GetBend45RadiusFt(Conduit c)
        {
            return GetBendRadiusFt(c) * 0.7;
        }

        // Snap a Z elevation to the standard 1/8″ conduit-fitting precision so the
        // user can read the value straight off the bend tablet.
        private static double SnapZ(double zFt, int denomInch = 8)
        {
            // A denominator of zero or less turns snapping off, which avoids dividing by zero.
            if (denomInch <= 0) return zFt;
            double inches = zFt * 12.0;
            // Math.Round uses banker's rounding, so exact half-eighths go to the even eighth.
            double snapped = Math.Round(inches * denomInch) / denomInch;
            return snapped / 12.0;
        }

        // ──────────────────────────────────────────────────────────────────
        // Rolling-offset script
        //
        // Geometry:
        //     * Plan distance L = horizontal distance A→B
        //     * Rise Z = |B.Z − A.Z|
        //     * cp1 sits leadInFt along the plan from A at A.Z
        //     * cp2 sits Z further along the plan at B.Z (45° change)
        //     * the rest of the run to B is straight at B.Z
        // ──────────────────────────────────────────────────────────────────
        private static System.Collections.Generic.List<XYZ> RollingOffsetPoints(
            XYZ a, XYZ b, double leadInFt)
        {
            XYZ horizVec  = b - a;
            XYZ flatHoriz = new XYZ(horizVec.X, horizVec.Y, 0.0);
            double horizDist = flatHoriz.GetLength();
            // A purely vertical A→B has no plan direction, so only a straight A→B can be returned.
            if (horizDist < 1e-6) return new System.Collections.Generic.List<XYZ> { a, b };

            XYZ dir = flatHoriz / horizDist;
            double deltaZ = Math.Abs(b.Z - a.Z);
            // Below 0.01 ft of rise there is no offset to form.
            if (deltaZ < 0.01) return new System.Collections.Generic.List<XYZ> { a, b };

            // Hard floor: rise × √2 must reach 0.5 ft to form a 45° fitting.
            // Below this, return A → B as straight pass-through.
            double hardMinDelta = 0.5;
            // Example: a 0.3 ft rise gives 0.42 ft < 0.5 and is rejected; the smallest accepted
            // rise is about 0.354 ft.
            if (deltaZ * Math.Sqrt(2.0) < hardMinDelta)
                return new System.Collections.Generic.List<XYZ> { a, b };

            // At 45°, plan length of the change = rise.
            double plan = deltaZ;
            // This is the straight run left at B.Z after the lead-in and the 45° change, which
            // must be at least 0.5 ft.
            double availableForOffset = horizDist - leadInFt - plan;

            if (leadInFt < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };
            if (availableForOffset < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };

            double offset4 = leadInFt;              // straight portion from A
            double arcFrom45End = offset4 + plan;   // 45° change ends here, exit straight begins

            var cp1 = new XYZ(a.X + dir.X * offset4, a.Y + dir.Y * offset4, a.Z);
            // cp2 takes B's elevation directly, so the change goes up or down to match the sign of
            // B.Z − A.Z.
            var cp2 = new XYZ(a.X + dir.X * arcFrom45End, a.Y + dir.Y * arcFrom45End, b.Z);

            return new System.Collections.Generic.List<XYZ> { a, cp1, cp2, b };
        }

        // ──────────────────────────────────────────────────────────────────
        // angleDeg-controlled rolling offset variant
        // Same structure as RollingOffsetPoints (cp1, cp2 = 2 interior waypoints)
        // — but with PARAMETERIZED bend angle.
        //
        // Geometry for arbitrary angleDeg (0°–90° exclusive):
        //   offset_along = rise / tan(angleDeg)   ← plan-projection length of the bend
        //   bend length  = rise / sin(angleDeg)
        //
        // packAtA = true:  bend placed leadInFt from port A.
        // packAtA = false: bend placed leadInFt from port B.
        //
        // Returns waypoint list of length 4 with cp1 and cp2 distances derived from
        // the angle.
        // ──────────────────────────────────────────────────────────────────

        private static System.Collections.Generic.List<XYZ> RollingOffsetPointsAtAngle(
            XYZ a, XYZ b, double leadInFt, double angleDeg, bool packAtA)
        {
            XYZ horizVec  = b - a;
            XYZ flatHoriz = new XYZ(horizVec.X, horizVec.Y, 0.0);
            double horizDist = flatHoriz.GetLength();
            if (horizDist < 1e-6) return new System.Collections.Generic.List<XYZ> { a, b };

            XYZ dir = flatHoriz / horizDist;
            double deltaZ = Math.Abs(b.Z - a.Z);
            if (deltaZ < 0.01) return new System.Collections.Generic.List<XYZ> { a, b };
            // Tan is zero at 0° and infinite at 90°, so both bounds and anything outside them
            // return a straight A→B.
            if (angleDeg <= 0.0 || angleDeg >= 90.0) return new System.Collections.Generic.List<XYZ> { a, b };

            double ang = angleDeg * Math.PI / 180.0;
            // Example: a 1 ft rise at 30° needs 1/tan30° ≈ 1.732 ft of plan; at 60° it needs about
            // 0.577 ft.
            double offsetAlongFt = deltaZ / Math.Tan(ang);

            // Hard floor: bend length must reach 0.5 ft to form a meaningful bend.
            if (deltaZ / Math.Sin(ang) < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };

            double availableForLeads = horizDist - leadInFt - offsetAlongFt;
            // A lead-in under 0.5 ft is rejected on either side; packAtA only decides which port
            // it is measured from.
            if (leadInFt < 0.5) return new System.Collections.Generic.List<XYZ> { a, b };
            // The run left after lead-in and bend must be at least 0.5 ft.
            if (availableForLeads < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };

            XYZ cp1, cp2;
            if (packAtA)
            {
                cp1 = new XYZ(a.X + dir.X * leadInFt,                       a.Y + dir.Y * leadInFt, a.Z);
                cp2 = new XYZ(a.X + dir.X * (leadInFt + offsetAlongFt),     a.Y + dir.Y * (leadInFt + offsetAlongFt), b.Z);
                return new System.Collections.Generic.List<XYZ> { a, cp1, cp2, b };
            }
            else
            {
                // Mirror of packAtA: the bend ends leadInFt before B, and the long straight is at
                // A.Z instead of B.Z.
                cp1 = new XYZ(b.X - dir.X * (leadInFt + offsetAlongFt), b.Y - dir.Y * (leadInFt + offsetAlongFt), a.Z);
                cp2 = new XYZ(b.X - dir.X * leadInFt,                       b.Y - dir.Y * leadInFt, b.Z);
                return new System.Collections.Generic.List<XYZ> { a, cp1, cp2, b };
            }
        }

        // ──────────────────────────────────────────────────────────────────
        // Compound offset: climbs to an INTERMEDIATE plateau height above the
        // higher rack (= max(A.Z, B.Z) + intermediateLiftFt), then descends
        // back down to B.
        //
        // Geometry (6-waypoint, z profile):
        //
        //   max + intermediateLift ┤●────────────────●   ← intermediate plateau
        //                         ╱                ╲
        //                  ●─────●                  ●────●  B.Z
        //               A.Z     cp1                cp4
        //
        //   leadIn + lift1 + flatBetween + lift2 + leadIn ≤ horizontal distance
        // ──────────────────────────────────────────────────────────────────
        private static System.Collections.Generic.List<XYZ> CompoundOffsetPoints(
            XYZ a, XYZ b, double intermediateLiftFt, double leadInFt, double flatBetweenFt)
        {
            XYZ horizVec  = b - a;
            XYZ flatHoriz = new XYZ(horizVec.X, horizVec.Y, 0.0);
            double horizDist = flatHoriz.GetLength();
            if (horizDist < 1e-6) return new System.Collections.Generic.List<XYZ> { a, b };

            XYZ dir = flatHoriz / horizDist;
            double zA = a.Z;
            double zB = b.Z;

            // Intermediate plateau height — always above the HIGHER rack.
            double zInter = Math.Max(zA, zB) + intermediateLiftFt;

            // Because zInter is set from the higher rack, a zero lift makes one of these heights
            // zero and that side's 45° check fails.
            double lift_1 = zInter - zA;       // climb height
            double lift_2 = zInter - zB;       // descent height
            double bend45_1 = lift_1;          // at 45°, plan = rise
            double bend45_2 = lift_2;
            double bendRoll_1 = lift_1 * Math.Sqrt(2.0);
            double bendRoll_2 = lift_2 * Math.Sqrt(2.0);

            // Budget: leadIn + lift1 + flatBetween + lift2 + leadIn ≤ horizDist
            if (leadInFt + bend45_1 + flatBetweenFt + bend45_2 + leadInFt > horizDist - 0.05)
                return new System.Collections.Generic.List<XYZ> { a, b };

            // Run left over after the descent.
            double flatBetween = horizDist - (leadInFt + bend45_1 + flatBetweenFt + bend45_2);
            if (leadInFt < 0.5) return new System.Collections.Generic.List<XYZ> { a, b };
            // flatBetweenFt is the plateau length the caller asked for. It must be at least 0.5
            // ft, separate from the leftover check below.
            if (flatBetweenFt < 0.5) return new System.Collections.Generic.List<XYZ> { a, b };
            if (flatBetween < 0.5) return new System.Collections.Generic.List<XYZ> { a, b };

            // Sanity guards: each 45° must be large enough.
            if (bendRoll_1 < 0.5) return new System.Collections.Generic.List<XYZ> { a, b };
            if (bendRoll_2 < 0.5) return new System.Collections.Generic.List<XYZ> { a, b };

            double off1 = leadInFt;
            double off2 = off1 + bend45_1;
            double off3 = off2 + flatBetweenFt;
            double off4 = off3 + bend45_2;

            var cp1 = new XYZ(a.X + dir.X * off1, a.Y + dir.Y * off1, zA);
            var cp2 = new XYZ(a.X + dir.X * off2, a.Y + dir.Y * off2, zInter);
            var cp3 = new XYZ(a.X + dir.X * off3, a.Y + dir.Y * off3, zInter);
            var cp4 = new XYZ(a.X + dir.X * off4, a.Y + dir.Y * off4, zB);

            // B follows cp4 with no waypoint of its own, so the leftover run after the descent is
            // one straight piece at B.Z.
            return new System.Collections.Generic.List<XYZ> { a, cp1, cp2, cp3, cp4, b };
        }

        // ──────────────────────────────────────────────────────────────────
        // TOP-MOUNT PERPENDICULAR ELBOW (L-shape over the top)
        //
        // When the two racks are perpendicular, the L-shape bridge leads out
        // along rack A, climbs to topZ = max(A.Z, B.Z) + liftFt, runs level
        // along dirA to the corner in line with B, turns 90° in plan and runs
        // level along dirB to above B, then drops down to B.
        //
        // If B lies on rack A's line (no dirB component), the level run goes
        // straight to above B.
        //
        // dirA / dirB must be the RACK-axis unit direction at each endpoint.
        // ──────────────────────────────────────────────────────────────────
        private static System.Collections.Generic.List<XYZ> PerpendicularLOverTheTop(
            XYZ a, XYZ b, XYZ dirA, XYZ dirB,
            double liftFt, double leadInFt)
        {
            if (dirA == null || dirB == null)
                return new System.Collections.Generic.List<XYZ> { a, b };

            double topZ = Math.Max(a.Z, b.Z) + liftFt;
            // A liftFt of 0.01 ft or less gives no plateau above the higher end, so the route is
            // rejected.
            if (topZ <= a.Z + 0.01 || topZ <= b.Z + 0.01)
                return new System.Collections.Generic.List<XYZ> { a, b };

            // Plan distances from A to B along rack A and along rack B.
            double sumAB = (b.X - a.X) * dirA.X + (b.Y - a.Y) * dirA.Y;
            double dotBfromA = (b.X - a.X) * dirB.X + (b.Y - a.Y) * dirB.Y;

            // Step 1: lead out along dirA at A's elevation, then climb to the top.
            XYZ cp1 = new XYZ(a.X + dirA.X * leadInFt, a.Y + dirA.Y * leadInFt, a.Z);
            XYZ corner = new XYZ(cp1.X, cp1.Y, topZ);

            // Level run left along dirA after the climb.
            double availableAlongDirAFromCorner = sumAB - leadInFt;

            // Within 0.05 ft of rack A's line, no turn is made. This also bypasses the |dotBfromA|
            // ≥ 0.5 check further down.
            if (Math.Abs(dotBfromA) < 0.05)
            {
                // B lies on rack A's line: run level straight over to B, then drop.
                XYZ climbEnd = new XYZ(b.X, b.Y, topZ);
                if (availableAlongDirAFromCorner < 0.5)
                    return new System.Collections.Generic.List<XYZ> { a, b };
                return new System.Collections.Generic.List<XYZ> { a, cp1, corner, climbEnd, b };
            }

            // Level run along dirA to the L-corner, then the 90° turn along dirB to above B.
            XYZ beyondCorner = new XYZ(
                corner.X + dirA.X * availableAlongDirAFromCorner,
                corner.Y + dirA.Y * availableAlongDirAFromCorner,
                topZ);
            // finalTop lands above B only when dirA and dirB are perpendicular; otherwise the
            // final drop is not vertical.
            XYZ finalTop = new XYZ(beyondCorner.X + dirB.X * dotBfromA, beyondCorner.Y + dirB.Y * dotBfromA, topZ);

            if (availableAlongDirAFromCorner < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };
            // A sideways offset between 0.05 and 0.5 ft is too short for the 90° turn, so the
            // route is rejected.
            if (Math.Abs(dotBfromA) < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };

            return new System.Collections.Generic.List<XYZ> { a, cp1, corner, beyondCorner, finalTop, b };
        }

        // ──────────────────────────────────────────────────────────────────
        // Perpendicular L in plan: run along rack A at A.Z to the corner in
        // line with B, change elevation vertically at the corner, then run
        // along rack B to B.
        //
        //   A ──────────────● cp1 (z = A.Z)
        //                   ● cp2 (z = B.Z)
        //                   └──────── B
        // ──────────────────────────────────────────────────────────────────
        private static System.Collections.Generic.List<XYZ> PerpendicularLNaturalStep(
            XYZ a, XYZ b, XYZ dirA, XYZ dirB)
        {
            if (dirA == null || dirB == null)
                return new System.Collections.Generic.List<XYZ> { a, b };

            double alongDirA = (b.X - a.X) * dirA.X + (b.Y - a.Y) * dirA.Y;
            double stepPerp  = (b.X - a.X) * dirB.X + (b.Y - a.Y) * dirB.Y;

            // Rejects a B behind A along dirA, or less than 0.5 ft ahead of it.
            if (alongDirA < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };
            if (Math.Abs(stepPerp) < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };

            // Same Z: a plain plan L. Small nonzero Z changes are rejected.
            double deltaZ = Math.Abs(b.Z - a.Z);
            if (deltaZ < 0.01)   // essentially same Z
            {
                XYZ corner = new XYZ(a.X + dirA.X * alongDirA, a.Y + dirA.Y * alongDirA, a.Z);
                // With equal Z, B.Z is taken to equal A.Z, and the corner stays at A's elevation.
                return new System.Collections.Generic.List<XYZ> { a, corner, b };
            }
            // A Z change between 0.01 and 0.5 ft is too small for the vertical step and is
            // rejected.
            if (deltaZ < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };

            // Vertical elevation change at the corner: cp1 sits at A.Z, cp2 sits at B.Z.
            XYZ cp1 = new XYZ(a.X + dirA.X * alongDirA, a.Y + dirA.Y * alongDirA, a.Z);
            XYZ cp2 = new XYZ(cp1.X, cp1.Y, b.Z);
            return new System.Collections.Generic.List<XYZ> { a, cp1, cp2, b };
        }

        // ──────────────────────────────────────────────────────────────────
        // Perpendicular L-bridge with a 45° rolling change along rack A.
        //
        //   cp1 = A + dirA × leadInFt            (z = A.Z)
        //   cp2 = cp1 + dirA × rise              (z = B.Z, 45° change)
        //   cp3 = corner along dirA in line with B (z = B.Z)
        //   then 90° in plan along dirB to B.
        //
        // Rejects the route when rack A's run can't hold lead-in + rise + 0.5 ft
        // or when B is not offset along dirB.
        // ──────────────────────────────────────────────────────────────────
        private static System.Collections.Generic.List<XYZ> PerpendicularLRolling(
            XYZ a, XYZ b, XYZ dirA, XYZ dirB,
            double leadInFt)
        {
            if (dirA == null || dirB == null)
                return new System.Collections.Generic.List<XYZ> { a, b };

            double alongDirA = (b.X - a.X) * dirA.X + (b.Y - a.Y) * dirA.Y;
            double stepPerp  = (b.X - a.X) * dirB.X + (b.Y - a.Y) * dirB.Y;

            double deltaZ = Math.Abs(b.Z - a.Z);
            if (deltaZ < 0.01)
                return new System.Collections.Generic.List<XYZ> { a, b };
            // Rack A must hold the lead-in, the 45° plan length (equal to the rise), and at least
            // 0.5 ft to the corner.
            if (alongDirA < leadInFt + deltaZ + 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };
            if (Math.Abs(stepPerp) < 0.5)
                return new System.Collections.Generic.List<XYZ> { a, b };

            double signZ = b.Z >= a.Z ? 1.0 : -1.0;
            XYZ cp1 = new XYZ(a.X + dirA.X * leadInFt, a.Y + dirA.Y * leadInFt, a.Z);
            // Climbing deltaZ over a plan distance of deltaZ makes a 45° change, so cp2 lands
            // exactly at B.Z.
            XYZ cp2 = new XYZ(cp1.X + dirA.X * deltaZ, cp1.Y + dirA.Y * deltaZ, a.Z + signZ * deltaZ);
            // cp3 is the corner in line with B, and the last leg runs level along dirB at B.Z.
            XYZ cp3 = new XYZ(a.X + dirA.X * alongDirA, a.Y + dirA.Y * alongDirA, b.Z);
            return new System.Collections.Generic.List<XYZ> { a, cp1, cp2, cp3, b };
        }
    }
}
