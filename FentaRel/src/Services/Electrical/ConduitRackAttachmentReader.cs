/*
 * Turns JSON rack-support requests into pairs of vertical rod rays and measures where each ray
 * first meets solid structure in the host model or in linked models. AnalyzeRequest checks a
 * request and derives the left and right rod positions and a rise interval. Read first gathers the
 * solids of floors, roofs, structural framing and structural columns from every selected source,
 * once. It then casts both rays of each request against those solids and passes the hits to
 * SelectContact, which returns one nearest lower-surface contact or a status explaining why none
 * was chosen. Validation throws InvalidOperationException through Need, and Read catches that type
 * only around AnalyzeRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical;

/// <summary>Pure engineering-request/decision layer plus a read-only model reader.</summary>
public sealed class ConduitRackAttachmentReader
{
    /// <summary>
    /// Model that Read searches when the source key is the literal "host", and the document in
    /// which link instances are looked up for every other key.
    /// </summary>
    private readonly Document host;
    public ConduitRackAttachmentReader(Document document) { host = document ?? throw new ArgumentNullException(nameof(document)); }

    /// <summary>
    /// Every validation failure in this class goes through here, so callers can tell rule
    /// violations apart by the InvalidOperationException type.
    /// </summary>
    private static void Need(bool valid, string message)
    {
        if (!valid) throw new InvalidOperationException(message);
    }

    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

    /// <summary>
    /// Only JSON integer or float tokens are accepted, so a numeric string such as "3" is rejected.
    /// A float token can still carry NaN or infinity, which is why the finite check follows the
    /// cast.
    /// </summary>
    private static double Number(JToken token)
    {
        Need(token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float), "Finite numeric support dimensions are required.");
        double n = (double)token; Need(Finite(n), "Support value is nonfinite."); return n;
    }

    private static string Key(JToken token)
    {
        Need(token != null && token.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)token), "An explicit support identity is required.");
        return (string)token;
    }

    /// <summary>
    /// Each coordinate is also bounded to plus or minus 1e7, which keeps later sums and products
    /// finite.
    /// </summary>
    private static double[] Point(JToken token)
    {
        Need(token is JObject, "Support origin/direction requires x/y/z.");
        double[] p =[Number(token["x"]), Number(token["y"]), Number(token["z"])];
        Need(p.All(x => Math.Abs(x) <= 10000000.0), "Support coordinates exceed bounds.");
        return p;
    }

    /// <summary>Validates the rack request and creates deterministic horizontal contact rays.</summary>
    public static JObject AnalyzeRequest(JObject request, double maxRiseFt = 30.0)
    {
        // Rise must lie in (0, 100] feet; the default gives a 30 ft search above the hardware.
        Need(request != null && Finite(maxRiseFt) && maxRiseFt > 0 && maxRiseFt <= 100, "Maximum rise must be finite, positive and no more than 100 feet.");
        string key = Key(request["key"]); double[] origin = Point(request["origin"]), direction = Point(request["direction"]);
        // Length must be 1 and z must be 0, each within 1e-6, because the perpendicular offset
        // below assumes a horizontal unit vector.
        Need(Math.Abs(Math.Sqrt(direction.Sum(v => v * v)) - 1) <= 1e-6 && Math.Abs(direction[2]) <= 1e-6, "Rack direction must be a horizontal unit vector.");
        JArray tiers = request["tiers"] as JArray; Need(tiers != null && tiers.Count >= 1 && tiers.Count <= 8 && tiers.All(t => t is JObject), "Provide one to eight actual tier requests.");
        // The first tier's width becomes the reference for the other tiers. highestHardware starts
        // at negative infinity so the first bearing always replaces it.
        double rod = Number(request["rodInsetFt"]), width = Number(tiers[0]["widthFt"]), highestHardware = double.NegativeInfinity;
        // Width must exceed twice the rod inset so both rods land inside the channel, and must be
        // at most 2 ft (24 in) with a tiny tolerance.
        Need(rod > 0 && width > 2 * rod && width <= 2.00000001, "Actual common channel width/inset must fit within 24 inches.");
        // Each tier must match the reference width within 1e-8, and the loop keeps the highest
        // bearing elevation.
        foreach (JToken t in tiers) { double w = Number(t["widthFt"]), bearing = Number(t["bearingZFt"]); Need(Math.Abs(w - width) <= 1e-8 && Math.Abs(bearing) <= 1e7, "Tiers must share one actual channel cut and finite elevations."); highestHardware = Math.Max(highestHardware, bearing); }
        // An optional declared hardware top overrides the top bearing, but it may only raise the
        // start, never lower it.
        double suppliedHardware = request["highestHardwareZFt"] == null ? highestHardware : Number(request["highestHardwareZFt"]);
        Need(suppliedHardware >= highestHardware, "Highest hardware cannot be below the upper bearing plane.");
        // Example: width 1.5 and rodInsetFt 0.125 give inset 0.625. Hardware at 10.0 with
        // maxRiseFt 30 gives start 10.1 and end 40.1.
        double start = suppliedHardware + 0.1, end = start + maxRiseFt, inset = width / 2.0 - rod;
        // (-dy, dx) is the direction turned 90 degrees in plan, scaled by the inset. For direction
        // (1,0,0), origin (0,0) and inset 0.625, sign -1 gives (0, -0.625) and sign 1 gives (0,
        // 0.625). Only x and y are returned; the elevations travel as startZFt and endZFt.
        Func<double,JObject> ray = sign => new JObject { ["x"] = origin[0] + sign * (-direction[1] * inset), ["y"] = origin[1] + sign * (direction[0] * inset) };
        return new JObject { ["key"] = key, ["left"] = ray(-1), ["right"] = ray(1), ["startZFt"] = start, ["endZFt"] = end, ["rayBasis"] = request["highestHardwareZFt"] == null ? "top-tier-bearing-plus-0.1ft" : "declared-highest-hardware-plus-0.1ft" };
    }

    /// <summary>Selects one actual solid lower-surface contact above the ray start. Equal nearest owners are reported rather than ranked.</summary>
    public static JObject SelectContact(JArray candidates, double startZFt, double endZFt)
    {
        Need(candidates != null && Finite(startZFt) && Finite(endZFt) && startZFt < endZFt, "An explicit finite ray interval is required.");
        List<JObject> accepted = new();
        foreach (JToken a in candidates)
        {
            // A malformed candidate throws instead of being skipped, so one bad entry fails the
            // whole selection.
            JObject c = a as JObject; Need(c != null, "Contact candidates require objects."); Key(c["sourceKey"]); Key(c["ownerUniqueId"]); Need(c["rayStartsInside"]?.Type == JTokenType.Boolean, "Actual contact must explicitly report whether the ray starts inside structure.");
            // A single inside-structure report ends the selection whatever the other candidates
            // hold, and any candidates after it go unchecked.
            if ((bool)c["rayStartsInside"])
                return new JObject { ["status"] = "ray-start-inside-structure", ["contactZFt"] = null };
            double z = Number(c["contactZFt"]);
            // Contacts outside (start, end] with 1e-7 slack throw. In Read, hits at or below the
            // start are already flagged as inside, so they return before this check.
            Need(z > startZFt + 1e-7 && z <= endZFt + 1e-7, "Actual contact must lie strictly above the ray start and inside the finite rise interval.");
            accepted.Add(c);
        }
        if (accepted.Count == 0) return new JObject { ["status"] = "no-structure-contact", ["contactZFt"] = null };
        // The ordinal tie-breakers make the order, and so accepted[0], independent of the order
        // the candidates arrived in.
        accepted = accepted.OrderBy(c => (double)c["contactZFt"]).ThenBy(c => (string)c["sourceKey"], StringComparer.Ordinal).ThenBy(c => (string)c["ownerUniqueId"], StringComparer.Ordinal).ToList();
        // Hits within 1e-7 of the lowest are grouped by source and owner, so several segments of
        // one element count as one owner.
        double nearest = (double)accepted[0]["contactZFt"]; var nearestGroup = accepted.Where(c => Math.Abs((double)c["contactZFt"] - nearest) <= 1e-7).GroupBy(c => (string)c["sourceKey"] + "|" + (string)c["ownerUniqueId"], StringComparer.Ordinal).ToList();
        // Two or more distinct owners at the same height are reported with one sample each instead
        // of being ranked.
        if (nearestGroup.Count > 1) return new JObject { ["status"] = "ambiguous-nearest-structure-contact", ["contactZFt"] = nearest, ["candidates"] = new JArray(nearestGroup.Select(g => g.First())) };
        return new JObject { ["status"] = "actual-solid-lower-surface-contact-measured", ["contactZFt"] = nearest, ["sourceKey"] = accepted[0]["sourceKey"].DeepClone(), ["ownerUniqueId"] = accepted[0]["ownerUniqueId"].DeepClone() };
    }

    /// <summary>
    /// All eight corners pass through the box's own transform and then the link transform. The
    /// result is an axis-aligned box in host coordinates that encloses a rotated box.
    /// </summary>
    private static Bounds Box(BoundingBoxXYZ box, Transform transform)
    {
        Need(box != null, "Structure bounds are unavailable.");
        var b = new Bounds();
        for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
        {
            XYZ p = transform.OfPoint(box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X, y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z)));
            Need(Finite(p.X) && Finite(p.Y) && Finite(p.Z), "Structure bounds are nonfinite.");
            b.Add(p);
        }
        return b;
    }

    /// <summary>
    /// Solids stay in the source document's coordinates, while Box is already in host coordinates.
    /// </summary>
    private sealed class Body { internal string Source; internal string Owner; internal List<Solid> Solids; internal Bounds Box; }
    private sealed class Bounds
    {
        /// <summary>
        /// The bounds start inverted so the first Add sets every limit.
        /// </summary>
        internal double X0 = double.PositiveInfinity, Y0 = double.PositiveInfinity, Z0 = double.PositiveInfinity, X1 = double.NegativeInfinity, Y1 = double.NegativeInfinity, Z1 = double.NegativeInfinity;
        internal void Add(XYZ p) { X0 = Math.Min(X0, p.X); Y0 = Math.Min(Y0, p.Y); Z0 = Math.Min(Z0, p.Z); X1 = Math.Max(X1, p.X); Y1 = Math.Max(Y1, p.Y); Z1 = Math.Max(Z1, p.Z); }
        /// <summary>
        /// This is a coarse prefilter: the plan point must fall inside the footprint with 1e-7
        /// slack, and the z ranges must overlap.
        /// </summary>
        internal bool Crosses(double x, double y, double low, double high) => x >= X0 - 1e-7 && x <= X1 + 1e-7 && y >= Y0 - 1e-7 && y <= Y1 + 1e-7 && Z1 >= low && Z0 <= high;
    }

    /// <summary>
    /// Problems are reported through the callback rather than thrown, so one element's bad geometry
    /// does not stop the read.
    /// </summary>
    private static void Extract(GeometryElement geometry, List<Solid> solids, Action<string> issue, int depth = 0)
    {
        if (geometry == null) { issue("Structure geometry is unavailable."); return; }
        if (depth > 16) { issue("Nested geometry depth exceeds16."); return; }
        foreach (GeometryObject g in geometry)
        {
            // The 256-solid cap counts the shared list across all recursion levels for one
            // element.
            if (solids.Count >= 256) { issue("Element solid cap256 reached."); return; }
            // Solids without faces are dropped silently. Faced solids with non-finite or near-zero
            // volume are reported and left out.
            if (g is Solid s) { if (s.Faces.Size > 0) { if (!Finite(s.Volume) || s.Volume <= 1e-9) issue("Faces-bearing geometry has unsupported tiny/zero volume."); else solids.Add(s); } continue; }
            if (g is GeometryInstance instance) { Extract(instance.GetInstanceGeometry(), solids, issue, depth + 1); continue; }
            // Meshes are reported and skipped because only solids are intersected with the rays.
            if (g is Mesh) { issue("Mesh structure cannot prove an exact rod contact."); continue; }
            if (g is GeometryElement child) Extract(child, solids, issue, depth + 1);
        }
    }

    /// <summary>
    /// Measures both rod tops of every station: each rod ray rises from the request's ray start and
    /// takes the nearest actual solid lower surface of the floors, roofs, framing and columns in
    /// the selected host/direct-link sources.
    /// </summary>
    public JObject Read(JArray requests, JArray sourceKeys, double maxRiseFt)
    {
        var stations = new JArray(); var unresolved = new JArray();
        void Issue(string key, string reason) => unresolved.Add(new JObject { ["key"] = key, ["reason"] = reason });
        Need(requests != null && requests.All(r => r is JObject), "Support requests must be objects.");
        // The keys are sorted with ordinal comparison so the source order and the echoed
        // sourceKeys do not depend on input order. Duplicates are then rejected.
        Need(sourceKeys != null && sourceKeys.Count > 0 && sourceKeys.Count <= 16 && sourceKeys.All(t => t.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)t)), "Source keys must be one to sixteen explicit strings.");
        string[] keys = sourceKeys.Select(t => (string)t).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        Need(keys.Distinct(StringComparer.Ordinal).Count() == keys.Length, "Source keys must be distinct.");
        var bodies = new List<(Body Body, Transform Transform)>();
        var categories = new[] { BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns };
        foreach (string sourceKey in keys)
        {
            Document doc = host; Transform transform = Transform.Identity;
            if (sourceKey != "host")
            {
                var link = new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().SingleOrDefault(l => l.UniqueId == sourceKey);
                // A missing or unloaded link is recorded and skipped, and the remaining sources
                // are still read.
                if (link?.GetLinkDocument() == null) { Issue(sourceKey, "Selected direct source is missing or unloaded."); continue; }
                doc = link.GetLinkDocument(); transform = link.GetTotalTransform();
            }
            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ElementMulticategoryFilter(categories)))
            {
                var solids = new List<Solid>();
                // Fine detail is used for the geometry, and geometry issues are keyed as
                // source|element UniqueId.
                Extract(element.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine }), solids, reason => Issue(sourceKey + "|" + element.UniqueId, reason));
                if (solids.Count == 0) continue;
                // The bounding box is taken in the source's coordinates and mapped into host
                // coordinates with the same link transform.
                bodies.Add((new Body { Source = sourceKey, Owner = element.UniqueId, Solids = solids, Box = Box(element.get_BoundingBox(null), transform) }, transform));
            }
        }
        foreach (JObject request in requests.OfType<JObject>())
        {
            JObject analysis;
            // A rejected request is recorded under its key and produces no station, which also
            // keeps complete false.
            try { analysis = AnalyzeRequest(request, maxRiseFt); }
            catch (InvalidOperationException ex) { Issue((string)request["key"], ex.Message); continue; }
            double start = (double)analysis["startZFt"], end = (double)analysis["endZFt"];
            var row = new JObject { ["key"] = analysis["key"].DeepClone(), ["analysis"] = analysis };
            bool both = true;
            foreach (string side in new[] { "left", "right" })
            {
                double x = (double)analysis[side]["x"], y = (double)analysis[side]["y"];
                var candidates = new JArray();
                // The box test avoids exact intersections with bodies whose extent misses this rod
                // ray.
                foreach (var (body, transform) in bodies.Where(b => b.Body.Box.Crosses(x, y, start, end)))
                {
                    // The host ray is carried into the source's own coordinates; contacts come back
                    // through the link transform.
                    Line ray = Line.CreateBound(transform.Inverse.OfPoint(new XYZ(x, y, start)), transform.Inverse.OfPoint(new XYZ(x, y, end)));
                    foreach (Solid solid in body.Solids)
                        foreach (Curve inside in solid.IntersectWithCurve(ray, new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside }))
                        {
                            // A segment inside a solid enters it at its lower end, so that end in
                            // host z is the solid's underside on this ray. Example: a segment from
                            // 12.8 down to 12.0 gives contact 12.0.
                            double low = Math.Min(transform.OfPoint(inside.GetEndPoint(0)).Z, transform.OfPoint(inside.GetEndPoint(1)).Z);
                            // A segment reaching down to the start within 1e-7 means the ray
                            // begins inside the structure.
                            candidates.Add(new JObject { ["sourceKey"] = body.Source, ["ownerUniqueId"] = body.Owner, ["rayStartsInside"] = low <= start + 1e-7, ["contactZFt"] = low });
                        }
                }
                JObject contact = SelectContact(candidates, start, end);
                row[side] = contact;
                // A failed side is still stored in the row with its status, and is also listed as
                // key|side with that status as the reason.
                if ((string)contact["status"] != "actual-solid-lower-surface-contact-measured") { both = false; Issue((string)analysis["key"] + "|" + side, (string)contact["status"]); continue; }
                row[side + "TopZFt"] = contact["contactZFt"].DeepClone(); row[side + "SourceKey"] = contact["sourceKey"].DeepClone(); row[side + "OwnerUniqueId"] = contact["ownerUniqueId"].DeepClone();
            }
            row["status"] = both ? "both-rod-surface-contacts-measured" : "rod-surface-contact-unresolved";
            stations.Add(row);
        }
        // complete needs no issue of any kind, including geometry issues from elements no ray
        // touched, and a station for every request.
        return new JObject { ["ok"] = true, ["complete"] = unresolved.Count == 0 && stations.Count == requests.Count, ["sourceKeys"] = new JArray(keys), ["stations"] = stations, ["unresolved"] = unresolved };
    }

    /// <summary>Reports the coverage status of a nested model reference.</summary>
    public static string NestedCoverageStatus(bool loaded) => !loaded ? "unloaded-reference-outside-selected-loaded-model-scope" : "loaded-nested-unsupported";
}
