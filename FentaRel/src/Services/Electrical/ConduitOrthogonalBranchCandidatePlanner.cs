/*
 * Proposes unbuilt point changes for the device branch sections of one complete conduit bank,
 * using a measured box port profile and a measured 90-degree takeoff. Plan validates and
 * deep-clones the input, then reroutes any single device branch that leaves a box off-square to
 * that box's straight main. It runs ConduitJunctionLayoutCandidatePlanner.Plan, replaces
 * box-to-device sections that fail the per-leg reserve Audit with a shorter square return, and
 * runs that planner and Audit again over every section. It finishes by checking that node
 * identities, section endpoints and untouched paths match the original. Every guard throws through
 * Need, and Plan's catch turns that into an unsuccessful result carrying the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    public static class ConduitOrthogonalBranchCandidatePlanner
    {
        /// <summary>
        /// Mutable 3D point or vector, used for both positions and unit directions.
        /// </summary>
        private sealed class P
        {
            public double X, Y, Z;
            public P(double x, double y, double z) { X = x; Y = y; Z = z; }
        }
        /// <summary>
        /// One section seen from a node: Start is true when the node is the section's fromNodeKey,
        /// and Direction is the unit vector of the section's first segment pointing away from that
        /// node.
        /// </summary>
        private sealed class Leg
        {
            public JObject Section;
            public bool Start;
            public P Direction;
        }
        /// <summary>
        /// Single guard used throughout; the InvalidOperationException it throws is one of the
        /// types Plan's catch converts into an unresolved reason.
        /// </summary>
        private static void Need(bool b, string message)
        {
            if (!b) { throw new InvalidOperationException(message); }
        }
        /// <summary>
        /// Accepts only JSON Float or Integer tokens, so a missing value, a null or a numeric
        /// string fails here rather than being converted.
        /// </summary>
        private static double N(JToken t)
        {
            Need(t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer), "Numeric native measurement required");
            double v = (double)t;
            Need(!double.IsNaN(v) && !double.IsInfinity(v), "Finite native measurement required");
            return v;
        }
        /// <summary>
        /// Parses an {x,y,z} object and requires each coordinate to be at most 1e7 in absolute
        /// value.
        /// </summary>
        private static P Read(JToken p)
        {
            Need(p is JObject, "Actual point object required");
            var q = new P(N(p["x"]), N(p["y"]), N(p["z"]));
            Need(Math.Abs(q.X) <= 1e7 && Math.Abs(q.Y) <= 1e7 && Math.Abs(q.Z) <= 1e7, "Bounded native point required");
            return q;
        }
        private static JObject Json(P p) { return new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z }; }
        private static P Add(P a, P b) { return new P(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        private static P Sub(P a, P b) { return new P(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        private static P Mul(P a, double n) { return new P(a.X * n, a.Y * n, a.Z * n); }
        private static double Dot(P a, P b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        private static double Length(P a) { return Math.Sqrt(Dot(a, a)); }
        /// <summary>
        /// Normalises a vector; a length of 1e-7 or less throws, so repeated consecutive points in
        /// a section fail any caller that takes segment directions.
        /// </summary>
        private static P Unit(P a)
        {
            double l = Length(a);
            Need(l > 1e-7, "Zero branch direction");
            return Mul(a, 1.0 / l);
        }
        /// <summary>
        /// Section points come from the junction planner's normalisation and are then re-read
        /// through Read, so every point is also finite and bounded.
        /// </summary>
        private static List<P> Points(JObject s)
        {
            return ConduitJunctionLayoutCandidatePlanner.NormalizedSectionPoints(s).Select(Read).ToList();
        }
        private static bool Box(JObject n)
        {
            return (string)n["kind"] == "branch-box" || (string)n["kind"] == "pull-box";
        }
        /// <summary>
        /// Returns how far the matching port sits from the box position along the outward
        /// direction; non-box nodes contribute zero. For example, a profile port with origin
        /// (0.5,0,0) and direction (1,0,0) under a yaw of pi/2 rotates to about (0,0.5,0) pointing
        /// +Y, so outward (0,1,0) yields 0.5.
        /// </summary>
        private static double PortOffset(JObject node, P outward, JObject profile)
        {
            if (!Box(node)) { return 0.0; }
            // Measured box yaw rotates the canonical authored ports into place.
            double yaw = N(node["boxRotationRadians"]);
            Need(Math.Abs(yaw) <= 4.0 * Math.PI, "Bounded actual box yaw required");
            double c = Math.Cos(yaw), sn = Math.Sin(yaw);
            Func<P, P> rotate = p => new P(p.X * c - p.Y * sn, p.X * sn + p.Y * c, p.Z);
            var matches = ((JArray)profile["ports"]).OfType<JObject>()
                .Where(p => Dot(rotate(Read(p["direction"])), outward) > 0.99999)
                .ToList();
            // Zero matches means no port faces this leg; the profile check in Plan makes more than
            // one match impossible for canonical axes.
            Need(matches.Count == 1, "Exactly one actual box port required for physical leg audit");
            P origin = rotate(Read(matches[0]["origin"]));
            double projection = Dot(origin, outward);
            // The rotated port origin must lie on the outward ray through the box position, within
            // 1e-5, and not behind it.
            Need(projection >= 0.0 && Length(Sub(origin, Mul(outward, projection))) <= 1e-5,
                "Actual box port is not on the requested straight approach axis");
            return projection;
        }
        /// <summary>
        /// Builds a per-leg reserve report for one section: each leg's length, less any box port
        /// setback at the section ends, must cover one takeoff per bend at its ends plus the outer
        /// diameter. The result's complete flag is the AND of every leg's fit.
        /// </summary>
        private static JObject Audit(JObject section, Dictionary<string, JObject> nodes,
            JObject profile, double t, double od)
        {
            List<P> pts = Points(section);
            // Each interior point's incoming and outgoing unit directions must have a dot product
            // of at least about zero, which limits every bend to 90 degrees or less and also
            // throws on zero-length segments.
            for (int i = 1; i < pts.Count - 1; i++)
            {
                Need(Dot(Unit(Sub(pts[i], pts[i - 1])), Unit(Sub(pts[i + 1], pts[i]))) >= -1e-7,
                    "Measured T90 reserve proposal does not support obtuse or reversing section bends");
            }
            // Canonical source ports are setbacks along an existing exact leg.
            double startSetback = PortOffset(nodes[(string)section["fromNodeKey"]],
                Unit(Sub(pts[1], pts[0])), profile);
            // The end direction points from the last point back toward the previous one, which is
            // outward from the to-node, matching how PortOffset expects its axis.
            double endSetback = PortOffset(nodes[(string)section["toNodeKey"]],
                Unit(Sub(pts[pts.Count - 2], pts.Last())), profile);
            var legs = new JArray();
            bool complete = true;
            for (int q = 1; q < pts.Count; q++)
            {
                // Example: three points, first leg 3 ft with a 0.5 ft start setback gives 2.5 ft
                // available; with one bend, t = 0.5 and od = 0.1 the requirement is 0.6, so the
                // leg fits.
                double physical = Length(Sub(pts[q], pts[q - 1])) -
                    (q == 1 ? startSetback : 0.0) -
                    (q == pts.Count - 1 ? endSetback : 0.0);
                // End legs have one bend and interior legs two; a two-point section has a single
                // leg with no bends, so it only needs od.
                var bends = (q > 1 ? 1 : 0) + (q < pts.Count - 1 ? 1 : 0);
                // Audit reserves od, whereas Plan's own rerouting uses the larger clearance of od
                // or twice the curve tolerance.
                double required = t * bends + od;
                bool fit = physical >= required;
                complete &= fit;
                legs.Add(new JObject { ["legIndex"] = q - 1,
                    ["physicalAvailableFt"] = physical,
                    ["requiredMeasuredTakeoffAndODFt"] = required,
                    ["startBoxPortSetbackFt"] = q == 1 ? startSetback : 0.0,
                    ["endBoxPortSetbackFt"] = q == pts.Count - 1 ? endSetback : 0.0, ["fits"] = fit });
            }
            return new JObject { ["sectionKey"] = section["key"].DeepClone(), ["complete"] = complete, ["legs"] = legs,
                ["basis"] = "Actual canonical port projections deducted before T90 and OD proposal reserves for bends at most90 degrees; actual native fitting proof still mandatory at every angle" };
        }
        /// <summary>
        /// Axis-aligned XY bounding box of the given points with 1e-7 slack; Z is ignored so
        /// vertical drops do not widen or limit the test.
        /// </summary>
        private static bool InsideEnvelope(P p, List<P> original)
        {
            return p.X >= original.Min(x => x.X) - 1e-7 && p.X <= original.Max(x => x.X) + 1e-7 &&
                p.Y >= original.Min(x => x.Y) - 1e-7 && p.Y <= original.Max(x => x.Y) + 1e-7;
        }
        /// <summary>
        /// Collects every section touching the node key; a section whose from and to keys are both
        /// the node appears once, treated as starting there.
        /// </summary>
        private static List<Leg> Legs(string key, List<JObject> sections)
        {
            return sections.Where(s => (string)s["fromNodeKey"] == key || (string)s["toNodeKey"] == key).Select(s =>
            {
                List<P> p = Points(s);
                bool start = (string)s["fromNodeKey"] == key;
                // For a section ending at the node the direction runs from the last point to the
                // one before it, so every Leg direction points away from the node.
                return new Leg { Section = s, Start = start, Direction = start ? Unit(Sub(p[1], p[0])) : Unit(Sub(p[p.Count - 2], p.Last())) };
            }).ToList();
        }
        public static JObject Plan(JObject input)
        {
            var changes = new JArray();
            var unresolved = new JArray();
            // Output starts as a refusal; ok and complete are set true only after every check
            // passes, and canApply and nativeGeometryVerified are never set true here.
            var output = new JObject { ["ok"] = false, ["complete"] = false, ["canApply"] = false,
                ["nativeGeometryVerified"] = false, ["changes"] = changes, ["unresolved"] = unresolved,
                ["verification"] = "Unbuilt candidate; fresh full native build/connectivity/internal/external/attachment and support verification required" };
            try
            {
                var original = input?["bankPlan"] as JObject;
                var profile = input?["boxProfile"] as JObject;
                var takeoff = input?["takeoff"] as JObject;
                Need(original != null && profile != null && takeoff != null && (bool?)original["ok"] == true && (bool?)original["complete"] == true, "Complete original bank and measured profile/takeoff required");
                // A null nodes or sections array makes the lifted comparison false, so absence is
                // refused along with oversize.
                Need(((original["banks"] as JArray)?.Count == 1) && ((original["nodes"] as JArray)?.Count <= 64) && ((original["sections"] as JArray)?.Count <= 64), "One bounded bank required");
                // All mutation happens on this clone; original stays untouched for originalPoints
                // and the final identity comparison.
                var b = (JObject)original.DeepClone();
                // Duplicate or null node keys make ToDictionary throw an ArgumentException, which
                // the catch reports as unresolved.
                var nodes = ((JArray)b["nodes"]).OfType<JObject>().ToDictionary(n => (string)n["key"], StringComparer.Ordinal);
                var sections = ((JArray)b["sections"]).OfType<JObject>().ToList();
                // Comparing counts against the raw arrays refuses any array entry that is not a
                // JSON object, since OfType drops those silently.
                Need(nodes.Count == ((JArray)b["nodes"]).Count && sections.Count == ((JArray)b["sections"]).Count && sections.Count > 0 && sections.Select(s => (string)s["key"]).Distinct().Count() == sections.Count, "Unique node/section objects required");
                JObject bank = b["banks"][0] as JObject;
                string bankKey = (string)bank?["key"];
                Need(!string.IsNullOrWhiteSpace(bankKey) && nodes.Values.All(n => (string)n["bankKey"] == bankKey) && sections.All(s => (string)s["bankKey"] == bankKey), "Every node and section must have the same exact bank owner");
                // Attached bank ownership is a closed bounded set.
                var circuitKeys = bank["circuitKeys"] as JArray;
                Need(circuitKeys != null && circuitKeys.Count > 0 && circuitKeys.Count <= 3 &&
                    circuitKeys.All(k => k.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)k)) &&
                    circuitKeys.Values<string>().Distinct(StringComparer.Ordinal).Count() == circuitKeys.Count,
                    "Exact bounded unique bank circuit ownership required");
                // Exactly one panel node is required, and every node kind must be panel, device,
                // branch-box or pull-box.
                Need(nodes.Values.Count(n => (string)n["kind"] == "panel") == 1 && nodes.Values.All(n => new[]{"panel","device","branch-box","pull-box"}.Contains((string)n["kind"])), "One exact source panel and known semantic node kinds required");
                // Reading each position now rejects malformed or out-of-range coordinates before
                // any geometry runs; a null actualSourceOrigin is allowed, any other value must
                // parse.
                foreach (var n in nodes.Values) { Read(n["position"]); if (n["actualSourceOrigin"] != null && n["actualSourceOrigin"].Type != JTokenType.Null) { Read(n["actualSourceOrigin"]); } Need(!string.IsNullOrWhiteSpace((string)n["key"]), "Exact node key required"); if ((string)n["kind"] == "device") { Need(!string.IsNullOrWhiteSpace((string)n["memberKey"]), "Actual device member ownership required"); } }
                double od = N(takeoff["outerDiameterFt"]); double t = N(takeoff["maximum90TakeoffFt"]); double tol = N(takeoff["shortCurveToleranceFt"]);
                // Takeoff and profile must agree on nominal diameter within 1e-8, and od, t and
                // tol must fall inside the stated ranges.
                double nominal = N(profile["nominalDiameterFt"]); Need(od > 0.0 && od <= 2.0 && t > 0.0 && t < 20.0 && tol > 0.0 && tol <= .1 && nominal > 0.0 && Math.Abs(N(takeoff["nominalDiameterFt"]) - nominal) < 1e-8, "Bounded measured matching native takeoff required");
                var ports = profile["ports"] as JArray; Need(ports != null && ports.Count >= 2 && ports.Count <= 32, "Bounded actual physical port profile required");
                var offsets = ports.Select(p => Read(p["origin"])).ToList();
                var axes = ports.Select(p => Read(p["direction"])).ToList();
                Need(offsets.All(p => Length(p) <= 100.0) && axes.All(a => Math.Abs(Length(a) - 1.0) < 1e-7) && ports.All(p => Math.Abs(N(p["nominalDiameterFt"]) - nominal) < 1e-8), "Finite actual unit port axes and matching nominal sizes required");
                // Pairwise port directions must differ; with unit vectors a dot above 0.99999
                // means two ports face the same way.
                for (int i = 0; i < axes.Count; i++) { for (int j = i + 1; j < axes.Count; j++) { Need(Dot(axes[i], axes[j]) <= .99999, "Duplicate compatible physical port axis"); } }
                var coordinate = new[] { new P(1,0,0), new P(-1,0,0), new P(0,1,0), new P(0,-1,0), new P(0,0,1), new P(0,0,-1) };
                // Combined with the uniqueness check, the six directions must be exactly +X, -X,
                // +Y, -Y, +Z and -Z, each matched by one port.
                Need(axes.Count == 6 && coordinate.All(a => axes.Count(b => Length(Sub(a,b)) <= 1e-7) == 1), "Exactly six actual canonical +/-XYZ ports required; noncanonical primary-axis yaw is unsupported");
                foreach (var s in sections)
                {
                    Need(nodes.ContainsKey((string)s["fromNodeKey"]) && nodes.ContainsKey((string)s["toNodeKey"]), "Missing node ownership");
                    var sk = s["circuitKeys"] as JArray;
                    Need(sk != null && sk.Count > 0 && sk.Count <= 3 && sk.All(k => k.Type == JTokenType.String && circuitKeys.Values<string>().Contains((string)k, StringComparer.Ordinal)) && sk.Values<string>().Distinct(StringComparer.Ordinal).Count() == sk.Count, "Section circuit ownership differs from actual bank");
                    Need(Math.Abs(N(s["nominalDiameterFt"]) - nominal) < 1e-8 && Math.Abs(N(s["outerDiameterFt"]) - od) < 1e-8, "Section and measured native sizes differ");
                    // Endpoints are compared as raw JSON tokens against node positions, so they
                    // must match exactly with no tolerance.
                    Points(s); Need(JToken.DeepEquals(s["points"].First, nodes[(string)s["fromNodeKey"]]["position"]) && JToken.DeepEquals(s["points"].Last, nodes[(string)s["toNodeKey"]]["position"]), "Actual section endpoints must exactly match semantic node positions");
                }
                // Example: od 0.1, tol 0.02, t 0.5 and a largest port offset of 0.5 give clearance
                // 0.1, required90 = 1.1 plus 1e-5, and required45Port = 0.5 + 0.5 + 0.1 = 1.1 plus
                // 1e-5.
                double clearance = Math.Max(od, 2.0 * tol);
                double maxPort = offsets.Max(Length);
                double required90 = 2.0 * t + clearance + 1e-5;
                double required45Port = maxPort + t + clearance + 1e-5;
                var remodeled = new HashSet<string>(StringComparer.Ordinal);
                // Boxes are visited in ordinal key order so the sequence of changes is
                // deterministic.
                foreach (var node in nodes.Values.Where(Box).OrderBy(n => (string)n["key"], StringComparer.Ordinal))
                {
                    var local = Legs((string)node["key"], sections);
                    var pairs = new List<Tuple<Leg,Leg>>();
                    // A pair is a horizontal leg and a leg leaving the box in the opposite
                    // direction, forming the straight main through the box.
                    for (int i = 0; i < local.Count; i++) { for (int j = i + 1; j < local.Count; j++) { if (Math.Abs(local[i].Direction.Z) < 1e-7 && Dot(local[i].Direction, local[j].Direction) < -.99999) { pairs.Add(Tuple.Create(local[i], local[j])); } } }
                    Need(pairs.Count == 1, "Unproven unique finite straight main; fan splitting needs explicit original mainPath interval: " + node["key"]);
                    // At most one leg may leave the box off that main; a box with only the main
                    // pair is left as is.
                    var pair = pairs[0]; var branches = local.Where(l => l != pair.Item1 && l != pair.Item2).ToList(); Need(branches.Count <= 1, "Same-node fan requires finite-main station splitting proof: " + node["key"]);
                    if (branches.Count == 0) { continue; }
                    var branch = branches[0]; var s = branch.Section;
                    Need(branch.Start && (string)nodes[(string)s["toNodeKey"]]["kind"] == "device", "Only complete outward device branches supported");
                    // norm is the device position lifted to the branch's starting height, i.e. the
                    // foot of the final vertical drop; to is the horizontal offset from the box to
                    // that foot.
                    List<P> p = Points(s); P end = p.Last(); P norm = new P(end.X, end.Y, p[0].Z); P to = Sub(norm, p[0]);
                    // horiz is the main axis turned 90 degrees counterclockwise in plan, and
                    // normal takes whichever sign faces the device.
                    P axis = pair.Item1.Direction; P horiz = new P(-axis.Y, axis.X, 0.0);
                    P normal = Dot(to, horiz) > 0 ? horiz : Mul(horiz, -1.0);
                    Need(Math.Abs(end.X - p[p.Count - 2].X) < 1e-7 && Math.Abs(end.Y - p[p.Count - 2].Y) < 1e-7 && p.Take(p.Count - 1).All(q => Math.Abs(q.Z - p[0].Z) < 1e-7), "Exact vertical final arrival and single route plane required");
                    // d is the reach straight out from the main toward the device and along is the
                    // remaining offset parallel to the main.
                    double d = Dot(to, normal), along = Dot(to, axis); Need(d > 0.0, "No forward normal target reach");
                    // A branch already leaving along the normal needs no reroute.
                    if (Dot(branch.Direction, normal) > .99999) { continue; }
                    double angle = Math.Atan2(axis.Y, axis.X); double c = Math.Cos(angle), sn = Math.Sin(angle);
                    Func<P,P> rotate = a => new P(a.X * c - a.Y * sn, a.X * sn + a.Y * c, a.Z);
                    Need(axes.Count(a => Dot(rotate(a), normal) > .99999) == 1, "One actual measured canonical branch port required");
                    Need(Math.Abs(along) <= 6.0, "Bounded main-axis correction exceeds 6ft");
                    P cur = p[0]; List<P> points;
                    // When the parallel offset alone has room for two takeoffs plus clearance, the
                    // route is an L: out along the normal by d, along the main to norm, then down
                    // to the device.
                    if (Math.Abs(along) >= required90) { Need(d >= required45Port, "Insufficient normal stem after actual port setback"); points = new List<P> { cur, Add(cur, Mul(normal, d)), norm, end }; }
                    else
                    {
                        // Otherwise a square dogleg is used. Example: along 0.4 with required90
                        // 1.1 gives excursion 1.5, so the route steps out required45Port, runs 1.5
                        // along the main, continues out to depth d, then returns 1.1 to norm
                        // before dropping.
                        Need(d >= required45Port + required90, "No measured square-dogleg interval");
                        double excursion = required90 + Math.Abs(along);
                        Need(excursion <= 6.0, "Dogleg main-axis excursion exceeds 6ft");
                        double lateral = (along >= 0.0 ? 1 : -1) * excursion;
                        points = new List<P> { cur, Add(cur, Mul(normal, required45Port)), Add(Add(cur, Mul(normal, required45Port)), Mul(axis, lateral)), Add(Add(cur, Mul(normal, d)), Mul(axis, lateral)), norm, end };
                    }
                    // Every new leg must cover one takeoff per bend plus clearance, and the first
                    // leg also the largest port offset, so a leg shortened by the layout is
                    // refused rather than emitted.
                    for (int q = 1; q < points.Count; q++) { double reqd = t * ((q > 1 ? 1 : 0) + (q < points.Count - 1 ? 1 : 0)) + clearance + (q == 1 ? maxPort : 0.0); Need(Length(Sub(points[q], points[q - 1])) >= reqd, "Measured actual fitting/port reserve insufficient"); }
                    s["points"] = new JArray(points.Select(Json)); remodeled.Add((string)s["key"]);
                    // originalPoints is read from the untouched input, so the record shows the
                    // before and after geometry of the same section.
                    changes.Add(new JObject { ["kind"] = "unbuilt-measured-orthogonal-device-branch", ["sectionKey"] = s["key"].DeepClone(), ["nodeKey"] = node["key"].DeepClone(), ["originalPoints"] = original["sections"].Single(x => (string)x["key"] == (string)s["key"])["points"].DeepClone(), ["candidatePoints"] = s["points"].DeepClone(), ["measuredTakeoffFt"] = t, ["portSetbackBoundFt"] = maxPort, ["maximumMainAxisExcursionFt"] = 6 });
                }
                // The junction planner may adjust the mutated clone under a 6 ft shift limit; its
                // bankPlan replaces b, and nodes are re-indexed because positions and box data may
                // have changed.
                var adjusted = ConduitJunctionLayoutCandidatePlanner.Plan(new JObject { ["bankPlan"] = b, ["boxProfile"] = profile.DeepClone(), ["takeoff"] = takeoff.DeepClone(), ["maximumShiftFt"] = 6 });
                Need((bool?)adjusted["complete"] == true, "Existing exact port/pull-limit candidate policy refused: " + adjusted["unresolved"]);
                b = (JObject)adjusted["bankPlan"];
                var adjustedNodes = ((JArray)b["nodes"]).OfType<JObject>().ToDictionary(n => (string)n["key"], StringComparer.Ordinal);
                // Short-return replacement: the device stub is replaced by one
                // straight run from the box departure to the same device XY,
                // leaving both endpoints unchanged.
                foreach (var section in ((JArray)b["sections"]).OfType<JObject>())
                {
                    // Sections that already pass the per-leg reserve audit are kept unchanged.
                    var post = Audit(section, adjustedNodes, profile, t, od);
                    if ((bool)post["complete"]) { continue; }
                    var from = adjustedNodes[(string)section["fromNodeKey"]]; var to = adjustedNodes[(string)section["toNodeKey"]];
                    // Only box-to-device sections not already rerouted above may be replaced; any
                    // other short section ends the whole plan.
                    Need(Box(from) && (string)to["kind"] == "device" && !remodeled.Contains((string)section["key"]), "Unsupported short native section cannot be silently repaired: " + section["key"]);
                    var old = Points(section);
                    Need(old.Count >= 4 && Math.Abs(old.Last().X - old[old.Count - 2].X) < 1e-7 && Math.Abs(old.Last().Y - old[old.Count - 2].Y) < 1e-7 && old.Take(old.Count - 1).All(p => Math.Abs(p.Z - old[0].Z) < 1e-7), "Short-return repair requires one route plane and exact final vertical approach");
                    P startDirection = Unit(Sub(old[1], old[0]));
                    Need(Math.Abs(startDirection.Z) <= 1e-7, "Short-return departure must be an actual horizontal box port");
                    // The returned setback is not needed here; the call only enforces that a box
                    // port faces the departure direction.
                    PortOffset(from, startDirection, profile);
                    P deviceSame = new P(old.Last().X, old.Last().Y, old[0].Z);
                    double along = Dot(Sub(deviceSame, old[0]), startDirection);
                    Need(along > 0.0, "Measured device target is behind the actual box departure");
                    // The midpoint projects the device foot onto the departure line. Example:
                    // start (0,0,10), direction +X, device (4,3,2) gives candidate (0,0,10),
                    // (4,0,10), (4,3,10), (4,3,2).
                    P midpoint = Add(old[0], Mul(startDirection, along));
                    var candidate = new List<P> { old[0], midpoint, deviceSame, old.Last() };
                    // The new route must stay within the plan-view box of the old route, so it
                    // never spreads beyond the area the section already used.
                    Need(candidate.All(p => InsideEnvelope(p, old)), "Short-return candidate leaves its original finite XY route envelope");
                    var test = (JObject)section.DeepClone();
                    test["points"] = new JArray(candidate.Select(Json));
                    // The candidate is audited on a copy, and the section is overwritten only once
                    // that copy passes.
                    Need((bool?)Audit(test, adjustedNodes, profile, t, od)["complete"] == true, "Short-return candidate lacks actual post-port takeoff reserve");
                    section["points"] = test["points"].DeepClone(); remodeled.Add((string)section["key"]);
                    changes.Add(new JObject { ["kind"] = "unbuilt-measured-orthogonal-device-branch", ["reason"] = "remove-measured-short-return-with-unchanged-device-entry", ["sectionKey"] = section["key"].DeepClone(), ["nodeKey"] = from["key"].DeepClone(), ["originalPoints"] = original["sections"].Single(s => (string)s["key"] == (string)section["key"])["points"].DeepClone(), ["candidatePoints"] = section["points"].DeepClone(), ["originalPhysicalLegReserveAudit"] = post, ["candidatePhysicalLegReserveAudit"] = Audit(test, adjustedNodes, profile, t, od), ["measuredTakeoffFt"] = t, ["movementScope"] = "Original section XY envelope; no source/device endpoint movement" });
                }
                // A run that changed nothing is refused rather than reported as a successful empty
                // plan.
                Need(remodeled.Count > 0, "No eligible axis-conflict or measured short-return replacement");
                // Re-audit the combined mutation through the same exact bounded
                // port/pull/reachability engine without proposing endpoint moves.
                adjusted = ConduitJunctionLayoutCandidatePlanner.Plan(new JObject { ["bankPlan"] = b, ["boxProfile"] = profile.DeepClone(), ["takeoff"] = takeoff.DeepClone(), ["maximumShiftFt"] = 6 });
                // Both junction planner passes use the same 6 ft shift limit and must report
                // complete.
                Need((bool?)adjusted["complete"] == true, "Final exact port/pull-limit audit refused: " + adjusted["unresolved"]);
                b = (JObject)adjusted["bankPlan"]; adjustedNodes = ((JArray)b["nodes"]).OfType<JObject>().ToDictionary(n => (string)n["key"], StringComparer.Ordinal);
                var final = new JArray();
                foreach (var section in ((JArray)b["sections"]).OfType<JObject>())
                {
                    var audit = Audit(section, adjustedNodes, profile, t, od);
                    // Every section must pass the reserve audit on this final geometry, not only
                    // the ones that were changed.
                    Need((bool)audit["complete"], "Final adjusted section lacks physical post-port takeoff reserve: " + section["key"]);
                    final.Add(audit);
                }
                output["physicalLegReserveAudit"] = final;
                // The planner must neither add nor drop nodes or sections.
                Need(((JArray)b["nodes"]).Count == nodes.Count && ((JArray)b["sections"]).Count == sections.Count, "Node/section inventory changed");
                foreach (var old in ((JArray)original["nodes"]))
                {
                    var cad = ((JArray)b["nodes"]).Single(n => (string)n["key"] == (string)old["key"]);
                    var a = (JObject)old.DeepClone(); var c = (JObject)cad.DeepClone();
                    // Only these three fields may differ on a node; every other field, including
                    // position, must equal the original.
                    foreach (var remove in new[]{"requiredPortDirections","requiredPortCount","boxRotationRadians"}) { a.Remove(remove); c.Remove(remove); }
                    Need(JToken.DeepEquals(a, c), "Native source/device/node identity or position changed");
                }
                foreach (var old in ((JArray)original["sections"]))
                {
                    var cad = ((JArray)b["sections"]).Single(s => (string)s["key"] == (string)old["key"]);
                    var a = (JObject)old.DeepClone(); var c = (JObject)cad.DeepClone();
                    // Section endpoints must stay exactly where they were, even on rerouted
                    // sections.
                    Need(JToken.DeepEquals(old["points"][0], cad["points"][0]) && JToken.DeepEquals(old["points"].Last, cad["points"].Last), "Exact section endpoint moved");
                    // Only remodeled sections may differ in their points.
                    if (remodeled.Contains((string)old["key"])) { a.Remove("points"); c.Remove("points"); }
                    // expectedBendDegrees is excluded from the identity check and instead checked
                    // separately against a 360-degree limit with a small tolerance.
                    a.Remove("expectedBendDegrees"); c.Remove("expectedBendDegrees");
                    Need(JToken.DeepEquals(a, c), "Section semantic identity or untouched path changed");
                    Need(N(cad["expectedBendDegrees"]) <= 360.0000001, "Pull limit exceeded");
                }
                // bankPlan is only attached on success, so a refused plan returns no geometry.
                output["bankPlan"] = b; output["ok"] = true; output["complete"] = true; output["requiresFullNativeBuild"] = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is NullReferenceException || ex is InvalidCastException || ex is FormatException || ex is OverflowException) { changes.Clear(); output.Remove("physicalLegReserveAudit"); unresolved.Add(new JObject { ["reason"] = ex.Message }); }
            return output;
        }
    }
}
