/*
 * Turns conduits created by earlier package receipts into a proposal of shared support stations
 * and reports whether every straight conduit has enough of them. Plan resolves each conduit
 * receipt against the live Revit document and reduces it to a JSON descriptor. PlanDescriptors
 * then projects horizontal runs onto a station axis along their direction and a lateral offset
 * across it. It groups runs by level, direction and bearing height, splits each group into
 * elementary station intervals, and greedily packs side-by-side conduits into racks no wider than
 * the policy allows. It places stations within each merged interval, then checks every run's end
 * distances and gaps against the policy. Any failure is collected in "unresolved" instead of
 * thrown, so the result arrays stay usable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Pure, fully bounded post-fit support planner.
    /// </summary>
    public static class ConduitProjectSharedSupportPlanner
    {
        /// <summary>
        /// Shared tolerance in feet for zero length, level-ness, equal bearing heights and the
        /// slack allowed in every coverage comparison.
        /// </summary>
        private const double Tol = 1e-7;

        private static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Yields NaN for a missing or non-numeric token, so every caller can reject absent values
        /// with a single Finite check.
        /// </summary>
        private static double N(JToken t)
        {
            return t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
                ? (double)t
                : double.NaN;
        }

        /// <summary>
        /// Returns null unless the token is a JSON string, so numbers or objects in identity fields
        /// count as missing.
        /// </summary>
        private static string S(JToken t)
        {
            return t != null && t.Type == JTokenType.String ? (string)t : null;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes, used to turn long station identity strings
        /// into fixed-length keys.
        /// </summary>
        private static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value))
                    .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        private static JObject Point(double x, double y, double z)
        {
            return new JObject { ["x"] = x, ["y"] = y, ["z"] = z };
        }

        /// <summary>
        /// Build exact descriptors from current native document objects only.
        /// The receipt must resolve to the exact UID/element identifier/category kind.
        /// </summary>
        public static JObject Plan(Document document, JArray packageReceipts, JObject policy)
        {
            // Rejects a disposed document as well as a null one, and caps the receipt list before
            // any element lookups run.
            if (document == null || !document.IsValidObject ||
                packageReceipts == null || packageReceipts.Count > 10000)
                throw new ArgumentException("Bounded actual document receipts required.");
            var descriptors = new JArray();
            var actual = new HashSet<string>(StringComparer.Ordinal);
            foreach (JObject package in packageReceipts.OfType<JObject>())
            {
                // Packages without a built.createdElements array contribute nothing instead of
                // failing; only receipts whose kind is the string "conduit" are checked.
                JArray created = package["built"]?["createdElements"] as JArray ?? new JArray();
                foreach (JObject receipt in created.OfType<JObject>().Where(r => S(r["kind"]) == "conduit"))
                {
                    string uid = S(receipt["uniqueId"]);
                    var conduit = document.GetElement(uid) as Conduit;
                    // A receipt must name an element that is still a Conduit and whose integer id
                    // equals the receipt's id; any mismatch aborts the whole plan instead of
                    // skipping that receipt.
                    if (conduit == null || receipt["id"]?.Type != JTokenType.Integer ||
                        conduit.Id.Value != (long)receipt["id"])
                        throw new InvalidOperationException("Exact native conduit ID/UID no longer matches receipt: " + uid);
                    // The same UID listed by several packages yields one descriptor, carrying the
                    // first package's task and bank keys.
                    if (!actual.Add(uid)) continue;
                    if (actual.Count > 20000)
                        throw new InvalidOperationException("Actual conduit cap20000 exceeded; no truncated support proposal.");
                    // Curved or non-curve locations leave start and end null, which
                    // PlanDescriptors later reports as unavailable endpoints.
                    var line = (conduit.Location as LocationCurve)?.Curve as Line;
                    var level = document.GetElement(conduit.LevelId) as Level;
                    // Revit internal length units are feet, which matches the Ft suffix that the
                    // descriptor fields carry.
                    double od = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM)
                        ?.AsDouble() ?? double.NaN;
                    descriptors.Add(new JObject
                    {
                        ["uniqueId"] = uid,
                        ["taskKey"] = package["taskKey"]?.DeepClone(),
                        ["bankKey"] = package["bankKey"]?.DeepClone(),
                        ["levelUniqueId"] = level?.UniqueId,
                        ["outerDiameterFt"] = od,
                        ["start"] = line == null ? null : Point(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, line.GetEndPoint(0).Z),
                        ["end"] = line == null ? null : Point(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, line.GetEndPoint(1).Z)
                    });
                }
            }
            return PlanDescriptors(descriptors, policy);
        }

        /// <summary>
        /// Works only from JSON descriptors, so it can run on descriptors built without a document;
        /// all limits are checked here, not in Plan.
        /// </summary>
        public static JObject PlanDescriptors(JArray descriptors, JObject policy)
        {
            var coverage = new JArray();
            var stationIntervals = new JArray();
            var supports = new JArray();
            var unresolved = new JArray();
            var verticalReviews = new JArray();
            var activeIntervals = new JArray();
            // The arrays are put into the result by reference, so entries added later are visible
            // even when an early return leaves the flags false.
            var result = new JObject
            {
                ["ok"] = false, ["complete"] = false, ["coverageComplete"] = false, ["canApply"] = false,
                ["stations"] = supports,
                ["coverage"] = coverage, ["verticalSupportReview"] = verticalReviews,
                ["unresolved"] = unresolved, ["activeIntervals"] = activeIntervals,
                ["verification"] = "Post-fit coordinate station proposal only; actual structure contacts, support bearing, clearance and final installation require native verification."
            };
            Action<string, string> fail = (key, reason) =>
                unresolved.Add(new JObject { ["key"] = key, ["reason"] = reason });

            // Every policy value must be present and numeric; a missing policy object makes all of
            // them NaN and fails the check below.
            double spacing = N(policy?["maximumSpacingFt"]);
            double window = N(policy?["endWindowFt"]);
            double rodDiameter = N(policy?["rodDiameterFt"]);
            double inset = N(policy?["rodInsetFt"]);
            double clearance = N(policy?["rodClearanceFt"]);
            double maxWidth = N(policy?["maxWidthFt"]);
            double rodLength = N(policy?["declaredRodLengthFt"]);
            // The end window may not exceed the spacing, and a rack at most 2 ft wide is the
            // largest accepted; any violation returns before any run is built.
            if (descriptors == null || descriptors.Count == 0 || descriptors.Count > 20000 ||
                descriptors.Any(t => !(t is JObject)) ||
                !Finite(spacing) || spacing < 0.5 || spacing > 20.0 ||
                !Finite(window) || window < 0.5 || window > spacing ||
                !Finite(rodDiameter) || rodDiameter <= 0 ||
                !Finite(inset) || inset < 0 || !Finite(clearance) || clearance < 0 ||
                !Finite(maxWidth) || maxWidth <= 0 || maxWidth > 2.0 ||
                !Finite(rodLength) || rodLength <= 0 || rodLength > 20.0)
            {
                fail("policy", "Explicit bounded spacing/endwindow>=0.5ft, rod geometry, clearance, maxwidth<=2ft and provisional declared rod length required.");
                return result;
            }

            var runs = new List<Run>();
            var seen = new Dictionary<string, string>(StringComparer.Ordinal);
            // Ordinal UID order makes the run list, and with it group order and the first member
            // of each group, independent of input order.
            foreach (JObject d in descriptors.OfType<JObject>().OrderBy(d => S(d["uniqueId"]), StringComparer.Ordinal))
            {
                string uid = S(d["uniqueId"]);
                if (string.IsNullOrWhiteSpace(uid)) { fail("identity", "Actual conduit UID missing."); continue; }
                // Compact JSON text is the identity for duplicates: an identical repeat is dropped
                // silently, while any differing field counts as a conflict.
                string canon = d.ToString(Formatting.None);
                if (seen.TryGetValue(uid, out string old))
                {
                    if (old != canon) fail(uid, "Conflicting duplicate native conduit descriptors.");
                    continue;
                }
                seen.Add(uid, canon);
                double x0 = N((d["start"] as JObject)?["x"]), y0 = N((d["start"] as JObject)?["y"]), z0 = N((d["start"] as JObject)?["z"]);
                double x1 = N((d["end"] as JObject)?["x"]), y1 = N((d["end"] as JObject)?["y"]), z1 = N((d["end"] as JObject)?["z"]);
                double od = N(d["outerDiameterFt"]);
                string level = S(d["levelUniqueId"]);
                // Every coordinate and the OD must be finite, the OD positive, and the level
                // present; a null start or end object yields NaN coordinates here.
                if (new [] { x0, y0, z0, x1, y1, z1, od }.Any(v => !Finite(v)) || od <= 0 ||
                    string.IsNullOrWhiteSpace(level))
                {
                    fail(uid, "Actual straight-line endpoints/OD/native level unavailable.");
                    continue;
                }
                double dx = x1 - x0, dy = y1 - y0;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // A run with an end-to-end height change is treated as vertical only when its plan
                // length is also near zero; otherwise it is sloped and unresolved. Vertical runs
                // are listed for separate review and are not counted as unresolved.
                if (Math.Abs(z1 - z0) > Tol)
                {
                    if (length <= Tol)
                        verticalReviews.Add(new JObject
                        {
                            ["uniqueId"] = uid,
                            ["status"] = "requires-separate-native-vertical-riser-support-design",
                            ["start"] = d["start"].DeepClone(),
                            ["end"] = d["end"].DeepClone()
                        });
                    else fail(uid, "Sloped conduit needs an explicit support design.");
                    continue;
                }
                if (length <= Tol) { fail(uid, "Degenerate actual straight interval."); continue; }
                // The direction is flipped so that x is positive, or y is non-negative when x is
                // near zero. Parallel conduits drawn in opposite directions then share one
                // direction and can be grouped.
                dx /= length; dy /= length;
                if (dx < -1e-7 || (Math.Abs(dx) <= Tol && dy < 0)) { dx = -dx; dy = -dy; }
                // Stations are positions along the unit direction. V is the signed offset along
                // the left normal (-dy, dx). For direction (1,0), the point (3,2) gets station 3
                // and V 2.
                double s0 = x0 * dx + y0 * dy, s1 = x1 * dx + y1 * dy;
                // Z is the start point's height minus half the OD, that is, the conduit's
                // underside, where a tier would bear.
                runs.Add(new Run
                {
                    Id = uid, Level = level, X = dx, Y = dy, V = -x0 * dy + y0 * dx,
                    A = Math.Min(s0, s1), B = Math.Max(s0, s1), Z = z0 - od / 2.0,
                    OD = od, Original = d
                });
            }
            // Placeholder entries keep one coverage row per run even when an early cap return
            // prevents the final coverage pass.
            foreach (Run r in runs)
                coverage.Add(new JObject
                {
                    ["uniqueId"] = r.Id, ["levelUniqueId"] = r.Level,
                    ["startStationFt"] = r.A, ["endStationFt"] = r.B,
                    ["coverageComplete"] = false, ["status"] = "pending-station-proposal"
                });
            var groups = new List<List<Run>>();
            // Runs shorter than 1 ft are never grouped, so they get no stations and always end up
            // unresolved in the coverage pass.
            foreach (Run run in runs.Where(r => r.B - r.A >= 1.0 - Tol))
            {
                // Membership is tested only against each group's first run, with exact-looking
                // direction and Z tolerances, so runs on one level at the same bearing height and
                // heading share a rack.
                List<Run> group = groups.FirstOrDefault(g =>
                    g[0].Level == run.Level && Math.Abs(g[0].X - run.X) <= 1e-9 &&
                    Math.Abs(g[0].Y - run.Y) <= 1e-9 && Math.Abs(g[0].Z - run.Z) <= Tol);
                if (group == null) { group = new List<Run>(); groups.Add(group); }
                group.Add(run);
            }
            // UIDs are unique among runs because duplicates were dropped above, so ToDictionary
            // cannot collide.
            var stationsPerConduit = runs.ToDictionary(r => r.Id, r => new List<double>(), StringComparer.Ordinal);
            var requestKeys = new HashSet<string>(StringComparer.Ordinal);
            result["stationIntervals"] = stationIntervals;
            int proposalCount = 0;
            foreach (List<Run> group in groups)
            {
                Run f = group[0];
                // Every run end becomes a boundary, so within each elementary interval the set of
                // covering runs is constant.
                List<double> boundaries = group.SelectMany(r => new[] { r.A, r.B }).Distinct()
                    .OrderBy(v => v).ToList();
                var intervals = new List<ClusterInterval>();
                var byMembership = new Dictionary<string, ClusterInterval>(StringComparer.Ordinal);
                for (int i = 1; i < boundaries.Count; i++)
                {
                    double a = boundaries[i - 1], b = boundaries[i];
                    if (b - a <= Tol) continue;
                    // Membership is sampled at the interval midpoint, which lies strictly inside
                    // every run that spans the interval.
                    double m = (a + b) / 2.0;
                    // Members are sorted by their lower lateral edge, so the greedy packing below
                    // sweeps across the rack from one side.
                    List<Run> members = group.Where(r => r.A <= m && r.B >= m)
                        .OrderBy(r => r.V - r.OD / 2).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
                    if (members.Count == 0) continue;
                    var packages = new List<List<Run>>();
                    foreach (Run r in members)
                    {
                        List<Run> current = packages.LastOrDefault();
                        // A candidate's span runs from the current package's lowest edge to the
                        // highest edge of either the package or the candidate.
                        double low = current == null ? r.V - r.OD / 2 : current.Min(c => c.V - c.OD / 2);
                        double high = current == null ? r.V + r.OD / 2 :
                            Math.Max(current.Max(c => c.V + c.OD / 2), r.V + r.OD / 2);
                        // The span is widened on both sides by inset, rod radius, clearance and a
                        // small margin. For example, inset 0.1, rod 0.05 and clearance 0.05 add
                        // 0.35004 ft in total.
                        double required = high - low + 2.0 * (inset + rodDiameter / 2.0 + clearance + 2e-5);
                        // The first conduit always opens a package, and later ones open a new
                        // package only when adding them would exceed maxWidth. An oversized
                        // package can therefore hold only a single conduit.
                        if (current == null || required > maxWidth) { current = new List<Run>(); packages.Add(current); }
                        current.Add(r);
                    }
                    foreach (List<Run> package in packages)
                    {
                        double low = package.Min(c => c.V - c.OD / 2);
                        double high = package.Max(c => c.V + c.OD / 2);
                        double req = high - low + 2.0 * (inset + rodDiameter / 2.0 + clearance + 2e-5);
                        // Despite its name, this is the lateral centre of the package, stored as
                        // Lateral and used to offset the station origin.
                        double width = (low + high) / 2.0;
                        activeIntervals.Add(new JObject
                        {
                            ["startStationFt"] = a, ["endStationFt"] = b,
                            ["conduitUniqueIds"] = new JArray(package.Select(r => r.Id)),
                            ["requiredWidthFt"] = req
                        });
                        if (req > maxWidth)
                        {
                            foreach (Run r in package)
                                fail(r.Id, "Single conduit and rod clearance exceed24inch rack envelope.");
                            continue;
                        }
                        // Packages are matched across intervals by their sorted UID list
                        // serialized as JSON.
                        string ids = new JArray(package.Select(r => r.Id).OrderBy(k => k, StringComparer.Ordinal)).ToString(Formatting.None);
                        // An interval is merged only when it starts exactly where the prior one
                        // ended and its width and centre are bit-identical; otherwise a new
                        // cluster interval begins.
                        if (byMembership.TryGetValue(ids, out ClusterInterval prior) &&
                            prior.High == a && prior.Width == req && prior.Lateral == width)
                        { prior.High = b; prior.RawCount++; }
                        else
                        {
                            // The cap counts cluster intervals across all groups; hitting it
                            // returns with every coverage row still pending.
                            if (++proposalCount > 10000)
                            {
                                fail("station-cap", "Shared cluster interval cap10000 reached; all actual interval coverage remains pending.");
                                return result;
                            }
                            var candidate = new ClusterInterval { Runs = package, Low = a, High = b, Width = req, Lateral = width, RawCount = 1 };
                            intervals.Add(candidate);
                            byMembership[ids] = candidate;
                        }
                    }
                }
                // Intervals are processed by start station, then by joined UIDs, so station order
                // and key order are deterministic.
                foreach (ClusterInterval interval in intervals.OrderBy(v => v.Low)
                    .ThenBy(v => string.Join("|", v.Runs.Select(r => r.Id).OrderBy(k => k, StringComparer.Ordinal)), StringComparer.Ordinal))
                {
                    List<Run> id = interval.Runs;
                    double low = interval.Low, high = interval.High, middle = (low + high) / 2.0;
                    double width = interval.Width, lateral = interval.Lateral;
                    stationIntervals.Add(new JObject
                    {
                        ["startStationFt"] = low, ["endStationFt"] = high,
                        ["conduitUniqueIds"] = new JArray(id.Select(r => r.Id).OrderBy(k => k, StringComparer.Ordinal)),
                        ["requiredWidthFt"] = width, ["lateralFt"] = lateral,
                        ["rawPartitionCount"] = interval.RawCount
                    });
                    // Stations are kept at least 0.5 ft inside the ends of every member run, and
                    // within the interval itself.
                    double boundaryLow = Math.Max(low, id.Max(r => r.A + 0.5));
                    double boundaryHigh = Math.Min(high, id.Min(r => r.B - 0.5));
                    // When no position satisfies every member's 0.5 ft end margin, the interval
                    // gets no stations, and any coverage shortfall shows up in the coverage pass.
                    if (boundaryHigh < boundaryLow - Tol)
                        continue;
                    var stations = new List<double>();
                    // A single midpoint station suffices only if it lies in the allowed range and
                    // is within the end window of both ends of every member run.
                    if (middle >= boundaryLow - Tol && middle <= boundaryHigh + Tol &&
                        id.All(r => middle - r.A <= window + Tol && r.B - middle <= window + Tol))
                        stations.Add(middle);
                    else
                    {
                        double travel = Math.Max(0, boundaryHigh - boundaryLow);
                        // Segment count is the allowed travel over spacing, rounded up. For
                        // example, travel 9 and spacing 4 give 3 segments and stations at offsets
                        // 0, 3, 6 and 9.
                        double raw = Math.Ceiling(travel / spacing);
                        // This is checked before any station is added, counting the n+1 stations
                        // this interval could add.
                        if (!Finite(raw) || raw + 1 + supports.Count > 10000)
                        {
                            fail("station-cap", "Shared station cap10000 reached; all actual interval coverage remains pending.");
                            return result;
                        }
                        if (travel <= Tol) stations.Add(boundaryLow);
                        else
                        {
                            int n = Math.Max(1, (int)raw);
                            // The last station is set directly to boundaryHigh, so rounding in
                            // travel*k/n cannot leave it short of the end.
                            for (int k = 0; k <= n; k++) stations.Add(k == n ? boundaryHigh : boundaryLow + travel * k / n);
                        }
                    }
                    foreach (double station in stations)
                    {
                        string ids = string.Join("|", id.Select(r => r.Id).OrderBy(k => k, StringComparer.Ordinal));
                        // The key hashes the group's level, direction and bearing height, the
                        // station and the supported UIDs. The "R" format keeps round-trip
                        // precision, so distinct stations give distinct keys.
                        string key = "shared-support-" + Hash(f.Level + "|" + f.X.ToString("R", CultureInfo.InvariantCulture) +
                            "|" + f.Y.ToString("R", CultureInfo.InvariantCulture) + "|" + f.Z.ToString("R", CultureInfo.InvariantCulture) +
                            "|" + station.ToString("R", CultureInfo.InvariantCulture) + "|" + ids);
                        // A repeated key means the same package already has a station at the same
                        // spot, so it is skipped and not counted twice.
                        if (!requestKeys.Add(key)) continue;
                        if (supports.Count >= 10000)
                        {
                            fail("station-cap", "Shared station cap10000 reached; proposal incomplete.");
                            return result;
                        }
                        // Stations are recorded per conduit only after the cap check, so the
                        // coverage pass sees only stations that were emitted.
                        foreach (Run run in id) stationsPerConduit[run.Id].Add(station);
                        JObject common = new JObject
                        {
                            ["key"] = key,
                            ["origin"] = Point(f.X * station - f.Y * lateral, f.Y * station + f.X * lateral, f.Z),
                            ["direction"] = Point(f.X, f.Y, 0.0),
                            ["rodDiameterFt"] = rodDiameter, ["rodInsetFt"] = inset, ["rodTopZFt"] = f.Z + rodLength,
                            ["tiers"] = new JArray(new JObject
                            {
                                ["bearingZFt"] = f.Z,
                                ["widthFt"] = width,
                                ["supportedConduitUniqueIds"] = new JArray(id.Select(r => r.Id).OrderBy(k => k, StringComparer.Ordinal))
                            })
                        };
                        supports.Add(new JObject
                        {
                            ["key"] = key, ["levelUniqueId"] = f.Level, ["request"] = common,
                            ["attachmentStatus"] = "requires-both-native-rod-structure-contact-measurements",
                            ["provisionalRodTop"] = "declared-search-length-only-not-a-measured-attachment"
                        });
                    }
                }
            }
            foreach (Run r in runs)
            {
                // Each run's stations come from every package it was in, so overlapping intervals
                // contribute to one sorted, distinct list.
                List<double> nativeLocations = stationsPerConduit[r.Id].Distinct().OrderBy(v => v).ToList();
                // With no stations, the end distances are infinite and fail the window test; they
                // are written as JSON null below.
                double firstDistance = nativeLocations.Count == 0 ? double.PositiveInfinity : nativeLocations[0] - r.A;
                double lastDistance = nativeLocations.Count == 0 ? double.PositiveInfinity : r.B - nativeLocations[nativeLocations.Count - 1];
                // This is the largest difference between consecutive sorted stations, or zero when
                // there are fewer than two.
                double maxGap = nativeLocations.Count < 2 ? 0.0 :
                    nativeLocations.Skip(1).Select((v, i) => v - nativeLocations[i]).Max();
                // Coverage needs at least one station, both ends within the end window, and no
                // interior gap wider than the spacing.
                bool complete = nativeLocations.Count > 0 &&
                    firstDistance <= window + Tol && lastDistance <= window + Tol &&
                    maxGap <= spacing + Tol;
                if (!complete)
                    fail(r.Id, "Actual straight interval lacks required end-window/maximum-spacing station coverage.");
                // The placeholder for this UID is replaced in place inside the coverage array,
                // keeping its original position.
                JObject err = (JObject)coverage.First(c => (string)c["uniqueId"] == r.Id);
                var replacement = new JObject
                {
                    ["uniqueId"] = r.Id, ["levelUniqueId"] = r.Level,
                    ["startStationFt"] = r.A, ["endStationFt"] = r.B,
                    ["bearingZFt"] = r.Z,
                    ["stationPositionsFt"] = new JArray(nativeLocations),
                    ["coverageComplete"] = complete,
                    ["maximumInteriorGapFt"] = maxGap,
                    ["firstEndDistanceFt"] = Finite(firstDistance) ? new JValue(firstDistance) : JValue.CreateNull(),
                    ["lastEndDistanceFt"] = Finite(lastDistance) ? new JValue(lastDistance) : JValue.CreateNull()
                };
                err.Replace(replacement);
            }
            // Vertical reviews do not count as unresolved, so ok and coverageComplete can be true
            // while complete stays false.
            result["ok"] = unresolved.Count == 0;
            result["coverageComplete"] = unresolved.Count == 0 && coverage.Count > 0;
            result["complete"] = unresolved.Count == 0 && coverage.Count > 0 && verticalReviews.Count == 0;
            return result;
        }

        /// <summary>
        /// A run of consecutive elementary intervals sharing one package membership, width and
        /// lateral centre. RawCount is the number of intervals merged into it.
        /// </summary>
        private sealed class ClusterInterval
        {
            internal List<Run> Runs;
            internal double Low;
            internal double High;
            internal double Width;
            internal double Lateral;
            internal int RawCount;
        }

        /// <summary>
        /// A horizontal conduit in station coordinates. X and Y are the canonical unit direction, V
        /// the lateral offset, and A and B the station range with A not greater than B. Z is the
        /// underside height and OD the outer diameter in feet.
        /// </summary>
        private sealed class Run
        {
            internal string Id;
            internal string Level;
            internal double X;
            internal double Y;
            internal double V;
            internal double A;
            internal double B;
            internal double Z;
            internal double OD;
            internal JObject Original;
        }

    }
}
