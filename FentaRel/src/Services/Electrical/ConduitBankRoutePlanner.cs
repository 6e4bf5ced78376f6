/*
 * Validates a JSON planning request, groups destination paths into electrical banks by shared
 * circuit keys, and builds for each bank a tree of shared route prefixes whose root, junctions and
 * path ends become panel, branch-box and device nodes. Each run between two nodes is offset onto
 * the bank's lane and tier, fitted to the panel and device ends, reviewed by
 * ConduitPullPlanner.Plan, split at its pull points and emitted as sections; overhead runs also
 * add merged support stations. Problems are recorded as unresolved entries: some abort the whole
 * plan, some skip one bank, and InvalidOperationException thrown while building a section skips
 * only that section. Port directions and output count limits are applied after all banks are
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>Pure server planner for drawn electrical bank members. It owns no UI or Revit mutation state.</summary>
    public static class ConduitBankRoutePlanner
    {
        /// <summary>
        /// Shared tolerance in feet, used both for whole-point distances and for single coordinate
        /// components in the level and vertical tests.
        /// </summary>
        const double Tolerance = 1.0e-7;
        /// <summary>
        /// Only JSON float or integer tokens count as numbers; a numeric string, a boolean or a
        /// missing token yields NaN, which the Finite checks and comparisons later reject.
        /// </summary>
        static double Number(JToken token)
        {
            return token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                ? (double)token : double.NaN;
        }
        static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        static string Text(JToken token) { return token != null && token.Type == JTokenType.String ? (string)token : null; }
        /// <summary>
        /// Accepts either an object with x, y and z members or an array of exactly three numbers;
        /// any non-numeric, infinite or beyond-1e7 coordinate gives null, which callers treat as an
        /// invalid point.
        /// </summary>
        static Point Read(JToken token)
        {
            JArray a = token as JArray;
            if (!(token is JObject) && (a == null || a.Count != 3)) return null;
            double x = Number(a == null ? token["x"] : a[0]), y = Number(a == null ? token["y"] : a[1]), z = Number(a == null ? token["z"] : a[2]);
            if (!Finite(x) || !Finite(y) || !Finite(z) || Math.Abs(x) > 1.0e7 || Math.Abs(y) > 1.0e7 || Math.Abs(z) > 1.0e7) return null;
            return new Point(x, y, z);
        }
        static Point Add(Point a, Point b) { return new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        static Point Sub(Point a, Point b) { return new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        static Point Scale(Point p, double factor) { return new Point(p.X * factor, p.Y * factor, p.Z * factor); }
        static double Dot(Point a, Point b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        static double Length(Point p) { return Math.Sqrt(Dot(p, p)); }
        static double Distance(Point a, Point b) { return Length(Sub(a, b)); }
        /// <summary>
        /// A zero vector would give NaN components; Horizontal guards its own call by rejecting
        /// legs whose plan length is at most Tolerance.
        /// </summary>
        static Point Unit(Point p) { return Scale(p, 1 / Length(p)); }
        static JObject Json(Point p) { return new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z }; }
        /// <summary>
        /// Builds a culture-independent text key by rounding each coordinate to seven decimals, so
        /// the bank tree merges path points that agree after rounding; two points within Tolerance
        /// that round to different values still get distinct keys.
        /// </summary>
        static string PointKey(Point p)
        {
            return string.Join(",", new[] { p.X, p.Y, p.Z }.Select(n => Math.Round(n, 7).ToString("R", CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Returns the first 12 bytes of the SHA-256 of the UTF-8 text as 24 lowercase hex
        /// characters, so node, section and support keys depend only on their input strings and
        /// repeat between runs.
        /// </summary>
        static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Take(12).Select(b => b.ToString("x2")));
        }
        /// <summary>
        /// Returns null unless the token is a non-empty array of distinct, non-blank strings; a
        /// valid set comes back sorted ordinally, so equal key sets compare the same whatever their
        /// input order.
        /// </summary>
        static string[] Keys(JToken token)
        {
            JArray a = token as JArray;
            if (a == null || a.Count == 0 || a.Any(k => k.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)k))) return null;
            var result = a.Values<string>().ToArray();
            if (result.Distinct(StringComparer.Ordinal).Count() != result.Length) return null;
            return result.OrderBy(k => k, StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Drops each point lying within Tolerance of the last kept point, so consecutive
        /// duplicates collapse; (0,0,0), (0,0,5e-8), (1,0,0) keeps the first and third.
        /// </summary>
        static List<Point> Normalize(IEnumerable<Point> points)
        {
            var result = new List<Point>();
            foreach (var point in points) if (result.Count == 0 || Distance(result[result.Count - 1], point) > Tolerance) result.Add(point);
            return result;
        }
        /// <summary>
        /// Returns the unit plan direction from a to b only for a level leg with measurable plan
        /// length; vertical, sloped or zero-length legs give null, which callers use as the
        /// not-horizontal signal.
        /// </summary>
        static Point Horizontal(Point a, Point b)
        {
            Point d = Sub(b, a);
            if (Math.Abs(d.Z) > Tolerance || Math.Sqrt(d.X * d.X + d.Y * d.Y) <= Tolerance) return null;
            return Unit(new Point(d.X, d.Y, 0));
        }
        /// <summary>
        /// Rotates a plan direction 90 degrees counterclockwise, so a positive lateral offset lies
        /// to the left of travel: (1,0,0) becomes (0,1,0).
        /// </summary>
        static Point Normal(Point direction) { return new Point(-direction.Y, direction.X, 0); }
        /// <summary>
        /// Picks the plan direction for a lane offset at a vertex: first the nearest horizontal leg
        /// walking up toward the root, then breadth-first the first horizontal leg below the
        /// vertex, and +X only when neither exists.
        /// </summary>
        static Point NearestDirection(Vertex vertex)
        {
            for (Vertex current = vertex; current.Parent != null; current = current.Parent) {
                Point toParent = Horizontal(current.Parent.Point, current.Point);
                if (toParent != null) return toParent;
            }
            var descendants = new Queue<Vertex>(); descendants.Enqueue(vertex);
            while (descendants.Count > 0) {
                Vertex current = descendants.Dequeue();
                foreach (var child in current.Children.Values) {
                    Point direction = Horizontal(current.Point, child.Point);
                    if (direction != null) return direction;
                    descendants.Enqueue(child);
                }
            }
            return new Point(1, 0, 0);
        }
        /// <summary>
        /// Shifts the vertex sideways by lateral along the left normal of its nearest plan
        /// direction and raises it by elevation; both ends of a riser resolve to the same upstream
        /// leg when one exists, so the riser stays vertical after the shift.
        /// </summary>
        static Point LanePoint(Vertex vertex, double lateral, double elevation)
        {
            return Add(vertex.Point, Add(Scale(Normal(NearestDirection(vertex)), lateral), new Point(0, 0, elevation)));
        }
        /// <summary>
        /// Position for a node record: the root stays at its measured panel entry or source point,
        /// a destination keeps its actual device point, and any other vertex moves onto the bank
        /// lane.
        /// </summary>
        static Point OffsetNode(Vertex vertex, double lateral, double elevation)
        {
            if (vertex.Parent != null) return vertex.Destination == null ? LanePoint(vertex, lateral, elevation) : vertex.Point;
            return vertex.PanelEntry ?? vertex.Point;
        }
        /// <summary>
        /// Turns one chain of tree vertices, from a box to the next box, into the member's actual
        /// polyline: mitred lane offsets at plan corners, plain lane shifts elsewhere, a panel
        /// approach at the root and a level-then-vertical end at a device, then rejects any leg
        /// that changes height and plan position together.
        /// </summary>
        static List<Point> OffsetSection(List<Vertex> vertices, double lateral, double elevation, double fanoutReserve, bool underground, bool directSmallAngleTrial)
        {
            var source = vertices.Select(v => v.Point).ToList();
            // Separate risers are finite, local arrangements. An upstream riser followed by a
            // different downstream plan leg still crosses a bend and is not lane-separable.
            if (Math.Abs(lateral) > Tolerance) {
                // Each vertical leg in a laterally offset section is checked against the nearest
                // horizontal leg found scanning outward on each side; differing plan directions
                // throw, while a missing side passes.
                for (int i = 1; i < source.Count; i++)
                    if (Math.Abs(Sub(source[i], source[i - 1]).Z) > Tolerance) {
                        Point upstream = null, downstream = null;
                        for (int index = i - 1; index > 0 && upstream == null; index--) upstream = Horizontal(source[index - 1], source[index]);
                        for (int index = i; index < source.Count - 1 && downstream == null; index++) downstream = Horizontal(source[index], source[index + 1]);
                        if (upstream != null && downstream != null && Dot(upstream, downstream) < 0.99999)
                            throw new InvalidOperationException("Offset risers between different plan directions require an explicit fitting arrangement.");
                    }
            }
            // The first and last points start as plain lane shifts; only interior vertices can
            // receive mitred corners.
            var collapsed = new List<Point> { LanePoint(vertices[0], lateral, elevation) };
            for (int i = 1; i < source.Count - 1; i++) {
                Point incoming = Horizontal(source[i - 1], source[i]), outgoing = Horizontal(source[i], source[i + 1]);
                if (incoming != null && outgoing != null) {
                    // At a plan corner the offset point lies on both offset lines: incoming
                    // (1,0,0) and outgoing (0,1,0) give normals (0,1,0) and (-1,0,0), their sum
                    // (-1,1,0), denominator 1, so lateral 0.5 shifts the corner by (-0.5,0.5).
                    Point normal = Add(Normal(incoming), Normal(outgoing));
                    double denominator = Dot(normal, Normal(incoming));
                    // The denominator equals one plus the cosine of the turn angle, so it
                    // approaches zero as the route doubles back and the mitre distance grows
                    // without bound.
                    if (denominator < 1.0e-6) throw new InvalidOperationException("A reversing/near-reversing bank corner cannot be offset safely.");
                    collapsed.Add(Add(source[i], Add(Scale(normal, lateral / denominator), new Point(0, 0, elevation))));
                } else collapsed.Add(OffsetNode(vertices[i], lateral, elevation));
            }
            collapsed.Add(LanePoint(vertices[vertices.Count - 1], lateral, elevation));
            // Only a section starting at the root gets a panel approach; sections starting at a
            // branch box begin directly on their lane point.
            if (vertices[0].Parent == null) {
                Point panel = vertices[0].PanelEntry ?? vertices[0].Point;
                // riserFirst means the source chain starts with a vertical leg; firstPlane is then
                // the lane height at the riser top, otherwise the lane height at the start.
                bool riserFirst = Math.Abs(source[1].Z - source[0].Z) > Tolerance;
                double firstPlane = riserFirst ? collapsed[1].Z : collapsed[0].Z;
                bool internalHandoff = vertices[0].InternalFloorHandoff;
                if (internalHandoff) {
                    // A floor lock-out is a downstream building-side member lane. Its first local
                    // leg must therefore be horizontal and the provenance point must be that lane.
                    if (riserFirst || Horizontal(source[0], source[1]) == null || Distance(panel, LanePoint(vertices[0], lateral, elevation)) > Tolerance)
                        throw new InvalidOperationException("An internal floor handoff requires a horizontal first leg and an entry exactly on its computed lane plane/position.");
                }
                // With a measured entry, the lane plane where members separate must lie below the
                // panel point by more than Tolerance underground, or above it by more than
                // Tolerance overhead.
                if (!internalHandoff && vertices[0].PanelEntry != null && (underground ? firstPlane >= panel.Z - Tolerance : firstPlane <= panel.Z + Tolerance))
                    throw new InvalidOperationException(underground
                        ? "The underground main must descend below the measured panel bottom before the separated bank entries fan out."
                        : "The main route must rise above the measured panel top before the separated bank entries can fan out.");
                // Riser-first sections are rebuilt around the panel entry below; otherwise the
                // route gains a vertical leg from the panel to the first lane height at the
                // panel's plan position before joining the lane start.
                if (riserFirst) {
                    // The provenance point often starts at the enclosure origin. Separate riser
                    // members first meet at the surveyed vertical support face (same effective
                    // plane and member lane), never through the equipment body.
                    Point trunkBase = collapsed[1];
                    // panelEntry is the panel's plan position lifted to the lane plane at the
                    // riser top; when it already equals trunkBase the riser simply starts under
                    // the panel.
                    Point panelEntry = new Point(panel.X, panel.Y, trunkBase.Z);
                    if (vertices[0].PanelEntry != null && Distance(panelEntry, trunkBase) > Tolerance) {
                        if (collapsed.Count < 3) throw new InvalidOperationException("A separated panel entry requires an explicit forward horizontal main approach.");
                        Point along = Horizontal(trunkBase, collapsed[2]);
                        if (along == null) throw new InvalidOperationException("The panel fanout cannot infer a horizontal main direction.");
                        // join advances over points that continue straight and forward along the
                        // main from trunkBase, so collapsed[join] is the far end of the first
                        // straight run; a turn, backward step or sideways deviation stops it.
                        int join = 2;
                        while (join + 1 < collapsed.Count) {
                            Point relative = Sub(collapsed[join + 1], trunkBase);
                            double travel = Dot(relative, along);
                            if (travel <= Dot(Sub(collapsed[join], trunkBase), along) + Tolerance || Length(Sub(relative, Scale(along, travel))) > Tolerance) break;
                            join++;
                        }
                        Point bottomRelative = Sub(collapsed[join], panelEntry);
                        double travelDistance = Length(bottomRelative);
                        // The direct approach needs the trial flag and the end of that straight
                        // run to lie level with and straight ahead of panelEntry along the main,
                        // so one straight leg from panelEntry reaches it.
                        bool directSmallAngle = directSmallAngleTrial
                            && travelDistance > Tolerance && Math.Abs(bottomRelative.Z) <= Tolerance
                            && Dot(Scale(bottomRelative, 1 / travelDistance), along) > 0.99999;
                        if (directSmallAngle) {
                            // Removes the riser bottom, trunkBase and any run points before join,
                            // so the route becomes panel, panelEntry and then collapsed[join]
                            // onward.
                            collapsed.RemoveRange(0, join);
                            collapsed.Insert(0, panelEntry);
                            collapsed.Insert(0, panel);
                        } else {
                            // A controlling 90° main must be materially longer than one native outside
                            // diameter. Keep that proven length, then join the local trunk tangentially.
                            double joinDistance = Distance(trunkBase, collapsed[2]);
                            Point vertical = Sub(panelEntry, trunkBase);
                            double horizontalTravel = Dot(vertical, along);
                            double lateralTravel = Length(Sub(vertical, Scale(along, horizontalTravel)));
                            // Example: trunkBase (0,0,10), main along +X toward (20,0,10),
                            // panelEntry (1,0.5,10) and reserve 1 give horizontalTravel 1,
                            // lateralTravel 0.5 and joinTravel 2.5; 20 is at least 2.5 + 1, so the
                            // join point is (2.5,0,10).
                            double joinTravel = Math.Max(0, horizontalTravel) + lateralTravel + fanoutReserve;
                            // The rise between panel and lane plane must be at least the reserve,
                            // and at least the reserve of straight main must remain between the
                            // join point and collapsed[2]; with the panel at z 8 above the rise is
                            // 2.
                            if ((underground ? panel.Z - trunkBase.Z : trunkBase.Z - panel.Z) < fanoutReserve || joinTravel > joinDistance - fanoutReserve)
                                throw new InvalidOperationException("The measured panel entry lacks reserved rise/main length for a forward fanout; actual native fitting takeoffs require review.");
                            Point joinPoint = Add(trunkBase, Scale(along, joinTravel));
                            if (Dot(Sub(joinPoint, panelEntry), along) <= Tolerance) throw new InvalidOperationException("Panel entry fanout would reverse against the main direction.");
                            // Replaces the riser bottom and trunkBase with panel, panelEntry and
                            // the join point, so the route rises at the panel's plan position,
                            // crosses in plan to the main and continues from collapsed[2].
                            collapsed.RemoveRange(0, 2);
                            collapsed.Insert(0, joinPoint);
                            collapsed.Insert(0, panelEntry);
                            collapsed.Insert(0, panel);
                        }
                    } else { collapsed.RemoveAt(0); collapsed.Insert(0, panelEntry); collapsed.Insert(0, panel); }
                } else { Point baseline = collapsed[0]; collapsed.Insert(0, new Point(panel.X, panel.Y, baseline.Z)); collapsed.Insert(0, panel); }
            }
            // A destination section swaps its last lane point for a level move at the previous
            // height to the device's plan position, followed by a vertical leg to the actual
            // device point.
            if (vertices[vertices.Count - 1].Destination != null) {
                Point actual = vertices[vertices.Count - 1].Point;
                collapsed.RemoveAt(collapsed.Count - 1);
                Point previous = collapsed[collapsed.Count - 1];
                collapsed.Add(new Point(actual.X, actual.Y, previous.Z));
                collapsed.Add(actual);
            }
            // Normalizing removes zero-length legs these insertions can create, such as an
            // inserted panel point repeating the lane start when lateral and elevation are zero;
            // the loop then rejects any leg that changes height and plan position together.
            var normalized = Normalize(collapsed);
            for (int i = 1; i < normalized.Count; i++)
                if (Math.Abs(normalized[i].Z - normalized[i - 1].Z) > Tolerance && (Math.Abs(normalized[i].X - normalized[i - 1].X) > Tolerance || Math.Abs(normalized[i].Y - normalized[i - 1].Y) > Tolerance))
                    throw new InvalidOperationException("Bank section contains an unsupported diagonal vertical transition.");
            return normalized;
        }
        /// <summary>
        /// Coordinate triple in feet with no equality override, so dictionaries keyed by Point
        /// compare object identity.
        /// </summary>
        sealed class Point
        {
            internal double X, Y, Z;
            internal Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        }
        /// <summary>
        /// Node of the per-bank prefix tree: paths sharing leading points share vertices, Members
        /// and Circuits collect every path and bank circuit passing through, and Destination names
        /// the path that ends here.
        /// </summary>
        sealed class Vertex
        {
            internal string Key; internal Point Point, PanelEntry; internal bool InternalFloorHandoff; internal Vertex Parent; internal string Destination;
            /// <summary>
            /// Children are keyed by PointKey in ordinal order, which fixes traversal order and
            /// therefore node and section order.
            /// </summary>
            internal readonly SortedDictionary<string, Vertex> Children = new SortedDictionary<string, Vertex>(StringComparer.Ordinal);
            internal readonly SortedSet<string> Members = new SortedSet<string>(StringComparer.Ordinal), Circuits = new SortedSet<string>(StringComparer.Ordinal);
        }
        /// <summary>
        /// Reports problems as unresolved entries in the returned object; ok starts false and is
        /// set only at the end from the section count.
        /// </summary>
        public static JObject Plan(JObject request)
        {
            var bankRecords = new JArray(); var sections = new JArray(); var nodes = new JArray(); var supportStations = new JArray();
            var unresolved = new JArray();
            // The result is built up front so each early return hands back the same shape, with
            // ok, complete and canApply false and the unresolved entries recorded so far.
            var result = new JObject { ["ok"] = false, ["complete"] = false, ["canApply"] = false,
                ["banks"] = bankRecords, ["sections"] = sections, ["nodes"] = nodes, ["supportStations"] = supportStations, ["unresolved"] = unresolved,
                ["verificationStatus"] = "coordinate-topology-only-native-ports-boxes-supports-and-clearance-pending",
                ["sectionDatum"] = "input-route-points-plus-schedule-section-offsets"
            };
            // issue only records a problem; whether planning stops, skips a bank or skips a
            // section depends on the return, continue or catch that follows each call.
            Action<string, string> issue = (key, reason) => unresolved.Add(new JObject { ["key"] = key, ["reason"] = reason });
            // A missing or non-numeric maxBendDegrees reads as NaN, which also fails this
            // comparison.
            if (request == null || Number(request["maxBendDegrees"]) != 360) { issue("request", "The explicit 360-degree policy is required."); return result; }
            bool underground;
            // Any exception from ConduitInstallationPolicy.Mode becomes an installation-mode
            // issue, and any mode other than "underground" is treated as overhead.
            try { underground = ConduitInstallationPolicy.Mode(request) == "underground"; }
            catch (Exception ex) { issue("installation-mode", ex.Message); return result; }
            result["installationMode"] = underground ? "underground" : "overhead";
            if (!(request["route"] is JObject) || !(request["sizing"] is JObject) || !(request["rack"] is JObject))
            {
                issue("request", "Route, sizing and rack object records are required.");
                return result;
            }
            // Zero is the explicit default: an unproven merge fails closed rather than
            // moving, erasing or healing supplied path endpoints/branch candidates.
            double nodeCoincidence = 0;
            if (request["nodeCoincidenceToleranceFt"] != null) {
                JToken coincidenceToken = request["nodeCoincidenceToleranceFt"];
                nodeCoincidence = Number(coincidenceToken);
                // Only values in (0, 0.001] ft enable clustering; a present but non-numeric, zero
                // or larger value aborts the plan.
                if (!Finite(nodeCoincidence) || nodeCoincidence <= 0 || nodeCoincidence > .001) { issue("node-coincidence", "An explicit finite native vertex coincidence tolerance in (0,.001]ft is required."); return result; }
            }
            bool hasLaneOffset = request["projectLaneOffsetFt"] != null;
            double projectLaneInFeet = hasLaneOffset ? Number(request["projectLaneOffsetFt"]) : 0;
            // Without the key the offset is 0; with it the magnitude is capped at 1 ft on either
            // side, the half-width of a 24-inch corridor.
            if (!Finite(projectLaneInFeet) || Math.Abs(projectLaneInFeet) > 1.0) { issue("project-lane", "Project lane offset must be a finite numeric distance within the 24-inch corridor envelope."); return result; }
            if (hasLaneOffset) result["projectLaneOffsetFt"] = projectLaneInFeet;
            JArray paths = request["route"]?["orderedPaths"] as JArray, banks = request["sizing"]?["conduits"] as JArray, placements = request["sizing"]?["sectionPlacements"] as JArray, bindings = request["sizeBindings"] as JArray;
            double commonStrut = Number(request["sizing"]?["commonStrutWidthIn"]), spacing = Number(request["rack"]?["spacingFt"]), endOffset = Number(request["rack"]?["endOffsetFt"]), rodDiameter = Number(request["rack"]?["rodDiameterFt"]), rodExtension = Number(request["rack"]?["rodExtensionFt"]);
            // Limits: 1 to 256 paths, 1 to 32 banks, 1 to 64 bindings, a common strut width in (0,
            // 24] inches and positive rack dimensions; placements may be empty here but must later
            // match the bank count.
            if (paths == null || paths.Count == 0 || paths.Count > 256 || banks == null || banks.Count == 0 || banks.Count > 32 || placements == null || bindings == null || bindings.Count == 0 || bindings.Count > 64 || !Finite(commonStrut) || commonStrut <= 0 || commonStrut > 24 || !Finite(spacing) || spacing <= 0 || !Finite(endOffset) || endOffset <= 0 || !Finite(rodDiameter) || rodDiameter <= 0 || !Finite(rodExtension) || rodExtension <= 0)
            { issue("request", "Bounded route/sizing inventories and finite rack dimensions are required (256 targets, 32 banks, 64 bindings; channel at most 24 inches)."); return result; }
            // Non-object paths and paths without a points array count as zero here; the loop below
            // rejects them individually.
            if (paths.Sum(p => (long?)((p is JObject && (p["points"] as JArray) != null) ? ((JArray)p["points"]).Count : 0)) > 8192) { issue("paths", "Pilot ordered path inventory exceeds 8192 points."); return result; }
            var selectedPaths = new SortedDictionary<string, JObject>(StringComparer.Ordinal);
            var pathPoints = new Dictionary<string, List<Point>>(StringComparer.Ordinal);
            var allPathCircuits = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in paths)
            {
                JObject p = item as JObject; string key = Text(p?["memberKey"]); string[] pathCircuits = Keys(p?["circuitKeys"]); JArray raw = p?["points"] as JArray;
                // An invalid or duplicate path aborts the whole plan, not just that member; each
                // path needs 2 to 512 readable points.
                if (string.IsNullOrWhiteSpace(key) || selectedPaths.ContainsKey(key) || pathCircuits == null || raw == null || raw.Count < 2 || raw.Count > 512 || raw.Any(t => Read(t) == null)) { issue(key ?? "path", "Each unique destination requires a finite ordered path and unique actual circuit keys."); return result; }
                // With clustering enabled the raw points are kept so near-duplicate vertices reach
                // NormalizePathCoincidences; otherwise consecutive duplicates are dropped now.
                var points = nodeCoincidence > 0 ? raw.Select(Read).ToList() : Normalize(raw.Select(Read));
                if (points.Count < 2) { issue(key, "Destination path has no measurable leg."); return result; }
                // Each leg must be purely vertical or purely level; a leg that changes height and
                // plan position at once is refused.
                for (int i = 1; i < points.Count; i++) { Point delta = Sub(points[i], points[i - 1]); if (Math.Abs(delta.Z) > Tolerance && (Math.Abs(delta.X) > Tolerance || Math.Abs(delta.Y) > Tolerance)) { issue(key, "Mixed horizontal/vertical diagonal path requires explicit fitting resolution."); return result; } }
                selectedPaths.Add(key, p); pathPoints.Add(key, points);
                foreach (string c in pathCircuits) allPathCircuits.Add(c);
            }
            var sizeByKey = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JToken item in bindings)
            {
                var binding = item as JObject; string key = Text(binding?["racewaySizeKey"]);
                // A null or non-object entry already fails the key test, so the binding[...] reads
                // after it run only on objects.
                if (string.IsNullOrWhiteSpace(key) || sizeByKey.ContainsKey(key) || string.IsNullOrWhiteSpace(Text(binding["conduitTypeUniqueId"])) || !Finite(Number(binding["nominalDiameterFt"])) || Number(binding["nominalDiameterFt"]) <= 0 || !Finite(Number(binding["outerDiameterFt"])) || Number(binding["outerDiameterFt"]) <= 0) { issue(key ?? "binding", "Native size bindings must be unique and explicit, with positive finite nominal and actual outer diameters."); return result; }
                sizeByKey.Add(key, binding);
            }
            // Only an explicit false stops planning; a missing flag is accepted.
            if ((bool?)request["sizing"]?["completeInventoryProposal"] == false) { issue("sizing", "The chosen sizing schedule has unresolved circuit inventory."); return result; }
            if (banks.Any(t => !(t is JObject)) || placements.Any(t => !(t is JObject)) || banks.OfType<JObject>().GroupBy(t => Text(t["key"]), StringComparer.Ordinal).Any(g => string.IsNullOrWhiteSpace(g.Key) || g.Count() != 1)) { issue("sizing", "Sizing banks must be unique object records, with object placements."); return result; }
            // Placements must match the banks in count and have unique conduit keys; whether each
            // key names a real bank is checked later.
            var placementsList = placements.OfType<JObject>().ToList(); if (placementsList.Count != banks.Count || placementsList.GroupBy(p => Text(p["conduitKey"]), StringComparer.Ordinal).Any(g => g.Count() != 1)) { issue("placements", "Every scheduled bank requires exactly one unique placement, with no extra records."); return result; }
            var panelEntries = new Dictionary<string, Point>(StringComparer.Ordinal);
            JObject entryFrame = request["panelEntry"] as JObject;
            // A provided value must be a real frame object.
            if (request["panelEntry"] != null && entryFrame == null) { issue("panel-entry", "Panel entry must be an actual server-read frame object."); return result; }
            bool internalFloorHandoff = false;
            if (entryFrame?["internalFloorHandoff"] != null)
            {
                if (entryFrame["internalFloorHandoff"].Type != JTokenType.Boolean) { issue("panel-entry", "Internal floor handoff must be an explicit boolean."); return result; }
                internalFloorHandoff = (bool)entryFrame["internalFloorHandoff"];
                if (internalFloorHandoff && (underground || banks.Count != 1)) { issue("panel-entry", "An internal floor handoff is limited to one overhead bank and never substitutes for a measured source-panel entry."); return result; }
            }
            // A second separated vertical bank must not share one origin/family axis token.
            // Schedule validation may authorize bank count, but physical entries need frame.
            if (banks.Count > 1 && entryFrame == null) { issue("panel-entry", "Multiple banks require a measured panel-top entry frame; a shared family origin cannot serve as separated conduit stubs."); return result; }
            if (entryFrame != null)
            {
                Point origin = Read(entryFrame["origin"]), across = Read(entryFrame["across"]), along = Read(entryFrame["along"]);
                double width = Number(entryFrame["usableWidthFt"]), depth = Number(entryFrame["usableDepthFt"]);
                double gap = entryFrame["clearSpacingFt"] == null ? 0 : Number(entryFrame["clearSpacingFt"]);
                // The frame needs an origin, two horizontal, mutually perpendicular unit axes
                // within 1e-6, positive usable width and depth, and a non-negative clear spacing
                // that defaults to 0.
                if (origin == null || across == null || along == null || Math.Abs(Length(across) - 1) > 1.0e-6 || Math.Abs(Length(along) - 1) > 1.0e-6 || Math.Abs(across.Z) > Tolerance || Math.Abs(along.Z) > Tolerance || Math.Abs(Dot(across, along)) > 1.0e-6 || !Finite(width) || width <= 0 || !Finite(depth) || depth <= 0 || !Finite(gap) || gap < 0)
                { issue("panel-entry", "Panel top needs finite actual dimensions and perpendicular horizontal unit family axes."); return result; }
                // The default row pitch is the widest packing width in feet plus the gap; packing
                // widths 4 and 6 inches with a 0.1 ft gap give 0.6 ft.
                double pitch = entryFrame["rowPitchFt"] == null ? placementsList.Max(p => Number(p["packingWidthIn"])) / 12 + gap : Number(entryFrame["rowPitchFt"]);
                double minimumRow = placementsList.Min(p => Number(p["tierIndex"])), maximumRow = placementsList.Max(p => Number(p["tierIndex"]));
                if (!Finite(pitch) || pitch <= 0 || !Finite(minimumRow) || !Finite(maximumRow)) { issue("panel-entry", "Panel entry row pitch/tier inventory is invalid."); return result; }
                var occupied = new List<Tuple<double, double, double>>();
                foreach (var row in placementsList)
                {
                    string bank = Text(row["conduitKey"]); var placed = banks.OfType<JObject>().SingleOrDefault(s => Text(s["key"]) == bank);
                    if (placed == null) { issue("panel-entry", "Panel entry placement references an unknown bank."); return result; }
                    // xIn becomes the across offset in feet and tiers are centred on the middle
                    // tier, so tiers 0, 1 and 2 at pitch 0.6 ft sit at -0.6, 0 and 0.6 ft along
                    // the depth axis; the envelope is the larger of outside diameter and packing
                    // width.
                    double x = Number(row["xIn"]) / 12, y = (Number(row["tierIndex"]) - (minimumRow + maximumRow) / 2) * pitch, diameter = Math.Max(Number(placed["outerDiameterIn"]), Number(row["packingWidthIn"])) / 12;
                    // Half of each envelope plus half the gap must stay inside half the usable
                    // width and half the usable depth.
                    if (!Finite(x) || !Finite(y) || !Finite(diameter) || diameter <= 0 || Math.Abs(x) + diameter / 2 + gap / 2 > width / 2 + Tolerance || Math.Abs(y) + diameter / 2 + gap / 2 > depth / 2 + Tolerance)
                    { issue(bank ?? "panel-entry", "Bank entry outside-diameter/packing envelope does not fit the measured panel top."); return result; }
                    // The centre spacing of any two entries must be at least the sum of their
                    // radii plus the full gap.
                    if (occupied.Any(p => Math.Sqrt((p.Item1 - x) * (p.Item1 - x) + (p.Item2 - y) * (p.Item2 - y)) < (p.Item3 + diameter) / 2 + gap - Tolerance))
                    { issue(bank, "Measured panel top cannot contain separated bank entry envelopes."); return result; }
                    // The entry point in model space is origin + across * x + along * y.
                    occupied.Add(Tuple.Create(x, y, diameter)); panelEntries.Add(bank, Add(origin, Add(Scale(across, x), Scale(along, y))));
                }
                result["panelEntryStatus"] = internalFloorHandoff ? "internal-unbuilt-floor-handoff-not-a-physical-port" : underground ? "coordination-panel-bottom-entry-not-a-physical-port" : "coordination-panel-top-entry-not-a-physical-port"; result["panelEntryRowPitchFt"] = pitch; result["panelEntryFrame"] = ((JToken)entryFrame).DeepClone(); result["panelFanoutPolicy"] = "forward-main-join-with-reserved-straight-length-native-fitting-fit-required";
            }
            // Every unordered pair of placements is compared once, with all values in schedule
            // inches.
            for (int i = 0; i < placementsList.Count; i++) for (int j = i + 1; j < placementsList.Count; j++)
            {
                var a = placementsList[i]; var b = placementsList[j];
                // On one tier, xIn 0 and 5 with packing widths 4 and 6 overlap because 5 is less
                // than (4 + 6) / 2.
                if (Number(a["tierIndex"]) == Number(b["tierIndex"]) && Math.Abs(Number(a["xIn"]) - Number(b["xIn"])) < (Number(a["packingWidthIn"]) + Number(b["packingWidthIn"])) / 2 - Tolerance)
                { issue("placements", "Scheduled clamp/conduit widths overlap within a shared tier."); return result; }
                var sameTierBank = banks.OfType<JObject>().SingleOrDefault(t => Text(t["key"]) == Text(a["conduitKey"])); var otherBank = banks.OfType<JObject>().SingleOrDefault(t => Text(t["key"]) == Text(b["conduitKey"]));
                if (sameTierBank == null || otherBank == null) { issue("placements", "A section placement refers to an unknown bank."); return result; }
                // Members of one tier share the same plane of action; otherwise a bearing
                // rod cannot be assigned truthfully. Different rows must keep every actual
                // outside diameter and required interior separation separate.
                if (Number(a["tierIndex"]) == Number(b["tierIndex"]) && Math.Abs(Number(a["yIn"]) - Number(sameTierBank["outerDiameterIn"]) / 2 - (Number(b["yIn"]) - Number(otherBank["outerDiameterIn"]) / 2)) > Tolerance)
                { issue("placements", "Members of one tier must share the same actual bearing bottom."); return result; }
                double dx = Number(a["xIn"]) - Number(b["xIn"]), dy = Number(a["yIn"]) - Number(b["yIn"]);
                if (Math.Sqrt(dx * dx + dy * dy) < (Number(sameTierBank["outerDiameterIn"]) + Number(otherBank["outerDiameterIn"])) / 2 - Tolerance)
                { issue("placements", "Actual conduit outer envelopes overlap between scheduled banks."); return result; }
            }
            // occupiedCircuits grows as banks are processed in key order, so a circuit already
            // claimed by an earlier bank makes a later bank fail.
            var supports = new SortedDictionary<string, JObject>(StringComparer.Ordinal); var occupiedCircuits = new HashSet<string>(StringComparer.Ordinal);
            var seenBanks = new HashSet<string>(StringComparer.Ordinal);
            foreach (var family in banks.OfType<JObject>().OrderBy(b => Text(b["key"]), StringComparer.Ordinal))
            {
                string bankKey = Text(family["key"]), binding = Text(family["racewaySizeKey"]); string[] circuitKeys = Keys(family["circuitKeys"]);
                // This failure aborts the whole plan; the Any stops at the first repeated circuit.
                if (string.IsNullOrWhiteSpace(bankKey) || !seenBanks.Add(bankKey) || circuitKeys == null || circuitKeys.Any(c => !occupiedCircuits.Add(c)) || binding == null || !sizeByKey.ContainsKey(binding)) { issue(bankKey ?? "bank", "Each unique bank needs disjoint scheduled circuits and an exact native size binding."); return result; }
                var sectionRows = placements.OfType<JObject>().Where(p => Text(p["conduitKey"]) == bankKey).ToList();
                // Placements were already matched to banks by count and unique key, so this
                // catches a bank whose key no placement names.
                if (sectionRows.Count != 1) { issue(bankKey, "Exactly one schedule section placement is required."); return result; }
                JObject sectionRow = sectionRows[0]; double lateral = Number(sectionRow["xIn"]), elevation = Number(sectionRow["yIn"]), tierDouble = Number(sectionRow["tierIndex"]);
                JObject size = sizeByKey[binding]; double sizeOuter = Number(size["outerDiameterFt"]);
                double outerInches = Number(family["outerDiameterIn"]);
                double width = Number(sectionRow["packingWidthIn"]);
                // Tier must be a non-negative whole number, outerDiameterIn must match the binding
                // within 1e-6 ft, packing width must cover the outside diameter, and lane plus
                // half the width must fit in half the strut: a 12-inch strut and 4-inch width
                // allow |xIn| up to 4.
                if (!Finite(lateral) || !Finite(elevation) || !Finite(tierDouble) || tierDouble < 0 || tierDouble != Math.Floor(tierDouble) || !Finite(outerInches) || Math.Abs(outerInches / 12 - sizeOuter) > 1.0e-6 || !Finite(width) || width < sizeOuter * 12 - Tolerance || Math.Abs(lateral) + width / 2 > commonStrut / 2 + Tolerance)
                { issue(bankKey, "Section placement or actual outside diameter conflicts with the native size binding/channel width."); return result; }
                // The project offset alone and the member's combined offset, each plus the outer
                // radius, must stay within the 1 ft half-corridor; the small excess over 1 absorbs
                // rounding.
                if (hasLaneOffset && (Math.Abs(projectLaneInFeet) + sizeOuter / 2 > 1.0000001 || Math.Abs(lateral / 12 + projectLaneInFeet) + sizeOuter / 2 > 1.0000001))
                { issue(bankKey, "Project lane offset and actual conduit outer radius exceed the 24-inch corridor envelope."); return result; }
                // A path joins the bank when it shares at least one circuit key, so one path can
                // feed several banks, each carrying only its own circuits.
                var selected = selectedPaths.Where(p => Keys(p.Value["circuitKeys"]).Intersect(circuitKeys, StringComparer.Ordinal).Any()).ToList();
                // A bank with no matching path is reported and skipped without stopping the plan.
                if (selected.Count == 0) { issue(bankKey, "Scheduled bank has no destination path."); continue; }
                // Unserved circuits are reported, but the bank is still planned.
                if (Keys(family["circuitKeys"])?.Any(c => !allPathCircuits.Contains(c)) == true) issue(bankKey, "Some scheduled circuits have no destination inventory.");
                // A null return means the coincidence step already recorded an issue, and the
                // whole plan stops.
                var bankPoints = NormalizePathCoincidences(selected, bankKey); if (bankPoints == null) return result;
                Point origin = bankPoints[selected[0].Key][0]; if (selected.Any(p => Distance(bankPoints[p.Key][0], origin) > Tolerance)) { issue(bankKey, "A bank cannot combine different panel path origins."); continue; }
                // The root key derives from the bank key alone and each child key hashes its
                // parent key with its point key, so keys repeat between runs and differ for equal
                // coordinates reached through different prefixes.
                Vertex root = new Vertex { Key = "node-" + Hash(bankKey + "|root"), Point = origin, InternalFloorHandoff = internalFloorHandoff, PanelEntry = panelEntries.TryGetValue(bankKey, out Point panelEntry) ? panelEntry : null };
                foreach (var selectedPath in selected)
                {
                    var points = bankPoints[selectedPath.Key]; Vertex current = root;
                    string[] circuits = Keys(selectedPath.Value["circuitKeys"]).Intersect(family["circuitKeys"].Select(c => (string)c), StringComparer.Ordinal).ToArray();
                    current.Members.Add(selectedPath.Key); foreach (string circuit in circuits) current.Circuits.Add(circuit);
                    for (int point = 1; point < points.Count; point++)
                    {
                        // Paths sharing leading points reuse the same child vertices, so shared
                        // prefixes become one trunk and the first differing point starts a branch.
                        string key = PointKey(points[point]); if (!current.Children.TryGetValue(key, out Vertex next)) current.Children.Add(key, next = new Vertex { Point = points[point], Parent = current, Key = "node-" + Hash(current.Key + "|" + key) });
                        current = next; current.Members.Add(selectedPath.Key); foreach (string circuit in circuits) current.Circuits.Add(circuit);
                    }
                    // Two members ending at the same vertex would need one device port for both,
                    // so the plan stops.
                    if (current.Destination != null) { issue(bankKey, "Different targets occupy the same complete path; explicit device port topology is required."); return result; }
                    current.Destination = selectedPath.Key;
                }
                // Lateral is xIn in feet plus any project lane; underground, elevation is measured
                // from the lowest yIn of all placements, so yIn 2 and 8 give 0 and 0.5 ft. The
                // default fanout reserve is the outside diameter in feet times 12.
                double lateralFeet = hasLaneOffset ? lateral / 12 + projectLaneInFeet : lateral / 12, elevationFeet = (elevation - (underground ? placementsList.Min(t => Number(t["yIn"])) : 0)) / 12, fanoutReserve = entryFrame?["fanoutMinimumStraightFt"] == null ? sizeOuter * 12 : Number(entryFrame["fanoutMinimumStraightFt"]);
                if (!Finite(fanoutReserve) || fanoutReserve <= 0) { issue(bankKey, "The panel fanout straight reserve must be positive and finite."); continue; }
                var chain = new List<Vertex>(); var queue = new Queue<Vertex>(); queue.Enqueue(root);
                // Breadth-first collection of every vertex in the bank tree, visiting children in
                // key order.
                while (queue.Count > 0) { var v = queue.Dequeue(); chain.Add(v); foreach (var child in v.Children.Values) queue.Enqueue(child); }
                // A destination that also has children would be both a device end and a
                // pass-through, so the bank is skipped.
                if (chain.Any(v => v.Destination != null && v.Children.Count > 0)) { issue(bankKey, "A device destination lies on a transit junction; explicit box/port topology is required."); continue; }
                // Boxes are the root plus every vertex that branches or ends a path; straight
                // pass-through vertices stay inside sections.
                var boxes = chain.Where(v => v.Parent == null || v.Children.Count != 1).ToList();
                // requiredPortCount is one port per child plus one toward the parent, so a device
                // leaf needs 1 and a two-way branch box needs 3.
                foreach (var box in boxes) nodes.Add(new JObject { ["key"] = box.Key, ["bankKey"] = bankKey, ["kind"] = box.Parent == null ? "panel" : box.Children.Count == 0 ? "device" : "branch-box", ["position"] = Json(OffsetNode(box, lateralFeet, elevationFeet)), ["memberKey"] = box.Destination, ["actualSourceOrigin"] = box.Parent == null ? Json(box.Point) : null, ["entryStatus"] = box.Parent == null ? box.PanelEntry == null ? "actual-source-coordinate-not-a-physical-port" : box.InternalFloorHandoff ? "internal-unbuilt-floor-handoff-not-a-physical-port" : underground ? "coordination-panel-bottom-entry-not-a-physical-port" : "coordination-panel-top-entry-not-a-physical-port" : null, ["requiredPortCount"] = box.Children.Count + (box.Parent != null ? 1 : 0), ["placementStatus"] = "coordinate-node-requires-native-port-and-fit-review" });
                bankRecords.Add(new JObject { ["key"] = bankKey, ["circuitKeys"] = new JArray(circuitKeys), ["conduitTypeUniqueId"] = size["conduitTypeUniqueId"], ["nominalDiameterFt"] = size["nominalDiameterFt"], ["outerDiameterFt"] = sizeOuter, ["tierIndex"] = tierDouble, ["lateralOffsetFt"] = lateralFeet, ["verticalOffsetFt"] = elevationFeet, ["panelFanoutReserveFt"] = fanoutReserve, ["panelFanoutReserveBasis"] = entryFrame?["fanoutMinimumStraightFt"] == null ? "provisional-12-outside-diameters-not-native-takeoff-proof" : "explicit-entry-frame-reserve-native-fit-required" });
                foreach (var box in boxes.Where(b => b.Children.Count > 0)) foreach (var child in box.Children.Values)
                {
                    // Each outgoing child of a box starts one chain; the walk follows single-child
                    // vertices and stops at the next box, which closes the chain.
                    var nativeMembers = new List<Vertex> { box, child }; var current = child;
                    while (current.Children.Count == 1) { current = current.Children.Values.First(); nativeMembers.Add(current); }
                    // Any InvalidOperationException from offsetting, limits, pull review or
                    // supports is recorded under this chain's section key and skips only this
                    // chain; sections, nodes and supports it already added remain.
                    try {
                        // The direct small-angle approach is tried only for a single bank with an
                        // entry frame whose allowDirectSmallAngleApproachTrial is the boolean
                        // true.
                        var orderedPoints = OffsetSection(nativeMembers, lateralFeet, elevationFeet, fanoutReserve, underground, banks.Count == 1 && entryFrame != null && entryFrame["allowDirectSmallAngleApproachTrial"]?.Type == JTokenType.Boolean && (bool)entryFrame["allowDirectSmallAngleApproachTrial"]);
                        if (orderedPoints.Count > 64) throw new InvalidOperationException("A collapsed native section exceeds the 64-point pilot limit.");
                        if (orderedPoints.Count < 2) throw new InvalidOperationException("Offset section has no measurable leg.");
                        string sectionKey = "section-" + Hash(bankKey + "|" + box.Key + "|" + current.Key);
                        // The polyline goes to ConduitPullPlanner.Plan as one path; only a result
                        // with ok true and no unresolved entries is accepted, and its sections
                        // list then divides the polyline at pull points.
                        JObject nativePlan = ConduitPullPlanner.Plan(new JObject { ["paths"] = new JArray(new JObject { ["key"] = sectionKey, ["memberKey"] = current.Destination ?? "shared-trunk", ["circuitKeys"] = new JArray(child.Circuits), ["upstreamRouteKey"] = bankKey + "|" + box.Key, ["pullGroupKey"] = bankKey,
                            ["points"] = new JArray(orderedPoints.Select(Json)) }) });
                        bool proved = (bool?)nativePlan["ok"] == true && ((JArray)nativePlan["unresolved"]).Count == 0;
                        if (!proved) throw new InvalidOperationException("Pull-point policy could not review the complete bank section.");
                        // start, nextPoint and fromKey carry over between pieces, so each emitted
                        // section begins where the previous one ended and links to the previous
                        // node key.
                        string fromKey = box.Key; Point start = orderedPoints[0]; int nextPoint = 1, pullPoints = 0;
                        foreach (JObject piece in ((JArray)nativePlan["paths"][0]["sections"]).OfType<JObject>())
                        {
                            Point end = Read(piece["end"]); var orderedSection = new List<Point> { start };
                            // Copies polyline vertices before this piece's end: a vertex is taken
                            // while the leg from the current start to it does not contain end.
                            while (nextPoint < orderedPoints.Count && !OnLeg(start, orderedPoints[nextPoint], end)) { orderedSection.Add(orderedPoints[nextPoint]); start = orderedPoints[nextPoint]; nextPoint++; }
                            // When end coincides with the next polyline vertex, that vertex is
                            // consumed so the following piece does not repeat it.
                            orderedSection.Add(end); if (nextPoint < orderedPoints.Count && Distance(orderedPoints[nextPoint], end) <= Tolerance) nextPoint++;
                            // A piece ending at a pull point links to a new pull-box node;
                            // otherwise it ends at the box closing the chain.
                            string pull = Text(piece["endPullPointKey"]); string toKey = pull ?? current.Key;
                            if (pull != null) nodes.Add(new JObject { ["key"] = pull, ["bankKey"] = bankKey, ["kind"] = "pull-box", ["position"] = Json(end), ["requiredPortCount"] = 2, ["placementStatus"] = "requires-native-fit-access-and-sizing" });
                            // Section keys append a running index to the hashed chain key, so the
                            // pieces of one chain are numbered 0, 1, 2 in order.
                            sections.Add(new JObject { ["key"] = sectionKey + "-" + pullPoints++, ["bankKey"] = bankKey, ["fromNodeKey"] = fromKey, ["toNodeKey"] = toKey, ["points"] = new JArray(Normalize(orderedSection).Select(Json)), ["circuitKeys"] = new JArray(child.Circuits), ["memberKeys"] = new JArray(child.Members), ["conduitTypeUniqueId"] = size["conduitTypeUniqueId"], ["nominalDiameterFt"] = size["nominalDiameterFt"], ["outerDiameterFt"] = sizeOuter, ["expectedBendDegrees"] = piece["bendDegrees"] });
                            start = end;
                            fromKey = toKey;
                        }
                        // Supports are planned only overhead; the bearing offset is yIn minus the
                        // outer radius in inches (outer feet times 6), converted to feet, which is
                        // the conduit bottom.
                        if (!underground) AddSupportCandidates(nativeMembers, bankKey, (int)tierDouble, commonStrut, (elevation - sizeOuter * 6) / 12, spacing, endOffset, request["route"]?["trunkSegments"] as JArray, child.Members.Count > 1, supports);
                    } catch (InvalidOperationException ex) { issue(sectionKeyForError(bankKey, box.Key, current.Key), ex.Message); }
                }
            }
            // Every destination path's circuits must be in the supplied schedule's bank/circuit inventory.
            if (!allPathCircuits.IsSubsetOf(occupiedCircuits)) issue("circuits", "Destination circuit inventory includes circuits absent from the chosen sizing schedule.");
            // Rod dimensions are copied onto each merged station, and stations are emitted in key
            // order.
            foreach (JObject s in supports.Values) { s["rodDiameterFt"] = rodDiameter; s["rodExtensionFt"] = rodExtension; s["placementStatus"] = "requires-native-member-bearing-rod-and-structure-review"; supportStations.Add(s); }
            foreach (JObject node in nodes.OfType<JObject>()) {
                JArray ports = new JArray(); string nodeKey = Text(node["key"]);
                // Each port direction points out of the node into the section: from the first
                // toward the second point at a start, from the last toward the second-to-last at
                // an end.
                foreach (JObject section in sections.OfType<JObject>()) { bool start = Text(section["fromNodeKey"]) == nodeKey, end = Text(section["toNodeKey"]) == nodeKey; if (!start && !end) continue; var points = ((JArray)section["points"]).Select(Read).ToList(); Point direction = start ? Unit(Sub(points[1], points[0])) : Unit(Sub(points[points.Count - 2], points[points.Count - 1])); ports.Add(new JObject { ["sectionKey"] = section["key"], ["role"] = start ? "start" : "end", ["direction"] = Json(direction), ["nominalDiameterFt"] = section["nominalDiameterFt"] }); }
                node["requiredPortDirections"] = ports;
            }
            // Exceeding any limit clears sections, nodes and support stations and returns with ok
            // false; bank records and unresolved entries remain.
            if (sections.Count > 64 || nodes.Count > 64 || supportStations.Count > 256) {
                result["exceededCounts"] = new JObject { ["sections"] = sections.Count, ["nodes"] = nodes.Count, ["supportStations"] = supportStations.Count };
                sections.Clear(); nodes.Clear(); supportStations.Clear();
                issue("pilot-limit", "Pilot exceeds 64 sections, 64 nodes or 256 support stations; reduce scope.");
                result["ok"] = false;
                return result;
            }
            result["supportPolicy"] = new JObject { ["maximumSpacingFt"] = spacing, ["endOffsetFt"] = endOffset };
            // ok needs at least one section; complete also needs no unresolved entries, so a
            // result that has issues can still be ok.
            result["ok"] = sections.Count > 0;
            result["complete"] = sections.Count > 0 && unresolved.Count == 0;
            return result;

            // Normalize before deriving ports or any bearing station, so a 1e-7ft corner and an
            // exactly coincident displaced candidate cannot both survive into geometry.
            Dictionary<string, List<Point>> NormalizePathCoincidences(List<KeyValuePair<string, JObject>> selectedPaths, string bankKey) {
                // A new dictionary holds this bank's paths, so replacing entries below leaves
                // pathPoints unchanged for other banks; without a tolerance the already normalized
                // lists are returned as they are.
                var paths = selectedPaths.ToDictionary(pair => pair.Key, pair => pathPoints[pair.Key], StringComparer.Ordinal);
                if (nodeCoincidence <= 0) return paths;
                var candidates = new List<Point>();
                var clusterMembers = new Dictionary<Point, List<Point>>();
                var canonical = new Dictionary<Point, Point>();
                var changes = new JArray(); int collapsed = 0;
                // Only interior points are clustered, taken from all of the bank's paths and
                // sorted by X, then Y, then Z, so the outcome does not depend on path order.
                foreach (var point in paths.OrderBy(p => p.Key, StringComparer.Ordinal).SelectMany(p => p.Value.Skip(1).Take(p.Value.Count - 2)).OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z)) {
                    // A point joins the first cluster whose seed and every member lie within the
                    // tolerance, keeping each cluster's diameter within it; with tolerance 0.001,
                    // x = 0, 0.0008 and 0.0016 form two clusters because 0.0016 is too far from 0.
                    Point existing = candidates.FirstOrDefault(p => Distance(p, point) <= nodeCoincidence && clusterMembers[p].All(existingPoint => Distance(existingPoint, point) <= nodeCoincidence));
                    if (existing == null) { existing = point; candidates.Add(point); clusterMembers.Add(point, new List<Point>()); }
                    clusterMembers[existing].Add(point);
                    // Each point object maps to the seed of its cluster, which becomes its
                    // replacement below.
                    canonical[point] = existing;
                }
                foreach (string pathKey in paths.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList()) {
                    var original = paths[pathKey]; var compact = new List<Point> { original[0] };
                    for (int i = 1; i < original.Count - 1; i++) {
                        // Each moved interior point is logged with its original ordinal and
                        // displacement; a seed maps to itself with displacement 0 and is not
                        // logged.
                        Point candidate = canonical[original[i]]; double displacement = Distance(original[i], candidate);
                        if (displacement > 0) changes.Add(new JObject { ["memberKey"] = pathKey, ["originalOrdinal"] = i, ["original"] = Json(original[i]), ["candidate"] = Json(candidate), ["displacementFt"] = displacement });
                        // Consecutive points that land within Tolerance of each other collapse
                        // into one and are counted.
                        if (Distance(compact.Last(), candidate) > Tolerance) compact.Add(candidate); else collapsed++;
                    }
                    // The endpoint is never moved: if the last compacted interior point coincides
                    // with it, that interior point is dropped instead.
                    if (compact.Count > 1 && Distance(compact.Last(), original.Last()) <= Tolerance) { compact.RemoveAt(compact.Count - 1); collapsed++; }
                    compact.Add(original.Last());
                    // Any remaining leg no longer than Tolerance, such as a source point
                    // coinciding with the device point, aborts the plan.
                    if (compact.Count < 2 || compact.Zip(compact.Skip(1), (a, b) => Distance(a, b)).Any(length => length <= Tolerance)) { issue(pathKey, "Coincidence candidate would erase or coincide distinct source/device endpoints; explicit endpoint topology is required."); return null; }
                    for (int i = 1; i < compact.Count; i++) { Point delta = Sub(compact[i], compact[i - 1]); if (Math.Abs(delta.Z) > Tolerance && (Math.Abs(delta.X) > Tolerance || Math.Abs(delta.Y) > Tolerance)) { issue(pathKey, "Coincidence candidate would create a diagonal vertical transition; no native path inferred."); return null; } }
                    paths[pathKey] = compact;
                }
                var proof = new JObject { ["bankKey"] = bankKey, ["toleranceFt"] = nodeCoincidence, ["changedIntermediatePoints"] = changes, ["collapsedConsecutiveEdges"] = collapsed, ["sourceAndDestinationEndpointsUnchanged"] = true,
                    ["clusterPairwiseDistanceBoundFt"] = nodeCoincidence,
                    ["policy"] = "Deterministic intermediate candidate vertices within one bank/panel only; no database repair, endpoint movement or native clearance approval." };
                // One proof record per bank is appended to a shared result array created on first
                // use.
                JArray proofs = result["nodeCoincidenceNormalizations"] as JArray; if (proofs == null) { proofs = new JArray(); result["nodeCoincidenceNormalizations"] = proofs; } proofs.Add(proof);
                return paths;
            }
        }

        /// <summary>
        /// Rebuilds the same key as sectionKey in Plan so an error is reported under the section it
        /// concerns.
        /// </summary>
        static string sectionKeyForError(string bank, string a, string b) { return "section-" + Hash(bank + "|" + a + "|" + b); }

        /// <summary>
        /// True when candidate lies on the segment from start to end within Tolerance, both along
        /// its length and perpendicular to it; a degenerate segment reduces to a point match.
        /// </summary>
        static bool OnLeg(Point start, Point end, Point candidate)
        {
            Point direction = Sub(end, start); double length = Length(direction);
            if (length < Tolerance) return Distance(start, candidate) <= Tolerance;
            double along = Dot(Sub(candidate, start), Scale(direction, 1 / length));
            return along >= -1.0e-7 && along <= length + Tolerance && Distance(Add(start, Scale(direction, along / length)), candidate) <= Tolerance;
        }

        /// <summary>
        /// Adds support stations along level legs of a chain, using the tree points before lane
        /// offsets; with trunk segments given, only legs lying wholly on one trunk qualify, and
        /// without them only chains shared by more than one member do.
        /// </summary>
        static void AddSupportCandidates(List<Vertex> chain, string bank, int tier, double width, double bearingOffset, double spacing, double endWindow, JArray mainTrunks, bool shared, SortedDictionary<string, JObject> output)
        {
            for (int i = 1; i < chain.Count; i++) {
                Point a = chain[i - 1].Point, b = chain[i].Point; Point direction = Horizontal(a, b);
                if (direction == null) continue;
                if (mainTrunks != null && mainTrunks.Count > 0)
                {
                    if (!mainTrunks.OfType<JObject>().Any(t => { Point start = Read(t["start"]), end = Read(t["end"]); return start != null && end != null && OnLeg(start, end, a) && OnLeg(start, end, b); })) continue;
                }
                else if (!shared) continue;
                // Stations cover the leg minus an end window at each end; a leg no longer than
                // twice the window gets none.
                double length = Distance(a, b) - 2 * endWindow; if (length < Tolerance) continue;
                // maximum intervals give maximum + 1 evenly spaced stations: a 22 ft leg with
                // endOffset 1 and spacing 8 leaves 20 ft, maximum 3, and stations at 1, 7.667,
                // 14.333 and 21 ft.
                int maximum = Math.Max(1, (int)Math.Ceiling(length / spacing));
                if (maximum > 256) throw new InvalidOperationException("Support spacing creates more than 256 stations on one leg.");
                for (int station = 0; station <= maximum; station++) {
                    double along = endWindow + length * station / maximum;
                    // Keys hash the rounded position and direction, so identical stations from
                    // different banks or chains merge into one record.
                    Point position = Add(a, Scale(direction, along)); string key = "support-" + Hash(PointKey(position) + "|" + PointKey(direction));
                    if (!output.TryGetValue(key, out JObject support)) output.Add(key, support = new JObject { ["key"] = key, ["position"] = Json(position), ["along"] = Json(direction), ["bankKeys"] = new JArray(), ["tiers"] = new JArray() });
                    JArray owners = (JArray)support["bankKeys"]; JArray tiers = (JArray)support["tiers"];
                    // A merged station lists each bank once and each tier index once; the first
                    // bank seen on a tier fixes that tier's strut width and bearing offset.
                    if (!owners.Values<string>().Contains(bank)) owners.Add(bank);
                    if (!tiers.OfType<JObject>().Any(t => (int)t["tierIndex"] == tier)) tiers.Add(new JObject { ["tierIndex"] = tier, ["strutWidthIn"] = width, ["bearingOffsetFt"] = bearingOffset });
                }
            }
        }
    }
}
