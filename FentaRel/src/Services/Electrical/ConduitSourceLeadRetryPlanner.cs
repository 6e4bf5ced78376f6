/*
 * Decides whether a conduit build may get one retry, and builds that retry request, when fittings
 * in the panel's source lead intersect confirmed walls. It checks the input envelope and the built
 * result's clearance proof. It then requires every non-conduit collision to be a fitting from the
 * source section against a confirmed wall owner. Next it asks the junction layout planner for an
 * offset candidate and checks that only the source lead's interior points and bend total changed,
 * and that each new segment keeps its takeoff reserve. Any refusal comes back as an ok=false
 * object instead of an exception.
 */
using System.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Builds a candidate-only retry request for actual source-section fitting hits on a confirmed wall.
    /// The caller must roll back the original created conduit group, rebuild the same request with the candidate,
    /// and rerun all review/clearance/takeoff gates.
    /// </summary>
    public static class ConduitSourceLeadRetryPlanner
    {
        /// <summary>
        /// Every refusal is thrown and caught below, so failed casts, missing members and Single
        /// calls that match zero or several items also become ok=false results, each carrying the
        /// runtime's own message.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject Plan(Newtonsoft.Json.Linq.JObject input)
        {
            try
            {
                Newtonsoft.Json.Linq.JObject request = input["request"] as Newtonsoft.Json.Linq.JObject;
                Newtonsoft.Json.Linq.JObject built = input["built"] as Newtonsoft.Json.Linq.JObject;
                Newtonsoft.Json.Linq.JObject box = input["boxProfile"] as Newtonsoft.Json.Linq.JObject;
                Newtonsoft.Json.Linq.JObject takeoff = input["takeoff"] as Newtonsoft.Json.Linq.JObject;
                // The count must be a JSON integer, so a string "0" or a float 0.0 refuses; the
                // zero-only check waits until after the other validations, so their messages take
                // precedence.
                if (input["priorRetryCount"] == null ||
                    input["priorRetryCount"].Type != Newtonsoft.Json.Linq.JTokenType.Integer) throw new System.Exception("Explicit priorRetryCount required");
                int retryCount = (int)input["priorRetryCount"];
                if (request?["projectTask"] as Newtonsoft.Json.Linq.JObject == null)
                    throw new System.Exception("Project task required");
                // The return value is discarded; this call only changes the outcome if it throws.
                ConduitProjectPackagePolicy.MaxPhysicalElements(request);
                // If built is null, the right side is null and DeepEquals fails, which refuses the
                // plan.
                if (!Newtonsoft.Json.Linq.JToken.DeepEquals(request["projectTask"], built?["projectTask"]))
                    throw new System.Exception("Build project identity differs from request");
                // The deferred-support flag must be a JSON boolean set to true; a string "true" or
                // a missing flag refuses.
                if ((string)request["options"]?["installationMode"] != "overhead" ||
                    request["options"]?["projectSharedSupportsDeferred"] == null ||
                    request["options"]["projectSharedSupportsDeferred"].Type != Newtonsoft.Json.Linq.JTokenType.Boolean ||
                    !(bool)request["options"]["projectSharedSupportsDeferred"])
                    throw new System.Exception("Explicit overhead deferred-support project required");
                // The internal clearance proof must be complete with empty collisions and
                // unresolved arrays; the clearance collisions read later are a separate list.
                if (!((bool?)built?["ok"] == true && (bool?)built?["clearance"]?["ok"] == true && (bool?)built?["internalClearance"]?["ok"] == true &&
                    (bool?)built?["internalClearance"]?["complete"] == true && built?["internalClearance"]?["collisions"] is Newtonsoft.Json.Linq.JArray ic1 && ic1.Count == 0 &&
                    built?["internalClearance"]?["unresolved"] is Newtonsoft.Json.Linq.JArray ic2 && ic2.Count == 0))
                    throw new System.Exception("Operational build and complete internal proof required");
                var truncated = built?["clearance"]?["diagnosticsTruncated"];
                // A missing flag passes, but a present flag must be a boolean false.
                if (truncated != null && (truncated.Type != Newtonsoft.Json.Linq.JTokenType.Boolean || (bool)truncated))
                    throw new System.Exception("Truncated or malformed clearance diagnostics cannot authorize retry");
                if (box?["ports"] as Newtonsoft.Json.Linq.JArray is not { Count: >=1 and <=64 } ports)
                    throw new System.Exception("Actual bounded box-port profile required");
                // The largest distance of any port origin from the profile origin; it is added
                // only to the last segment's reserve below.
                var portRadiusFt = ports.Max(port => PortRadius(port["origin"]));
                // An empty list is accepted, but then no fitting can be confirmed, so any
                // non-conduit hit refuses the plan.
                if (input["confirmedWallOwners"] as Newtonsoft.Json.Linq.JArray is not { Count: <=128 } confirmedOwners)
                    throw new System.Exception("Bounded native wall-owner confirmations required");
                if (retryCount != 0) throw new System.Exception("One retry maximum");
                var plan = (Newtonsoft.Json.Linq.JObject)request["bankPlan"];
                var nodes = (Newtonsoft.Json.Linq.JArray)plan["nodes"];
                var sections = (Newtonsoft.Json.Linq.JArray)plan["sections"];
                // There must be exactly one panel node and exactly one section leaving it; that
                // section is the source lead being retried.
                var panel = nodes.Single(n => (string)n["kind"] == "panel");
                var section = sections.Single(s => (string)s["fromNodeKey"] == (string)panel["key"]);
                var key = (string)section["key"];
                var source = ConduitJunctionLayoutCandidatePlanner.NormalizedSectionPoints((Newtonsoft.Json.Linq.JObject)section);
                if (source.Count != 3) throw new System.Exception("Source lead must already be normalized to three points");
                var created = (Newtonsoft.Json.Linq.JArray)built["createdElements"];
                // Unique ids of the native elements the build created for the source section, used
                // to tie each hit to this section's group.
                var groupUids = ((Newtonsoft.Json.Linq.JArray)built["sections"]).Single(s => (string)s["key"] == key)["native"]["createdElements"].Select(x => (string)x["uniqueId"]).ToArray();
                bool actual = false;
                var evidence = new Newtonsoft.Json.Linq.JArray();
                foreach (Newtonsoft.Json.Linq.JToken hit in (Newtonsoft.Json.Linq.JArray)built["clearance"]["collisions"])
                {
                    // A missing volume fails the cast; zero, negative, NaN or infinite volumes
                    // refuse the plan.
                    var volume = (double)hit["volumeFt3"];
                    if (double.IsNaN(volume) || double.IsInfinity(volume) || volume <= 0.0) throw new System.Exception("Invalid positive intersection evidence");
                    if ((string)hit["geometryBasis"] != "actual-native-solid-boolean-intersection") throw new System.Exception("Native Boolean evidence required");
                    var item = created.Single(x => (string)x["uniqueId"] == (string)hit["createdUID"]);
                    // Conduit hits are skipped: they neither refuse the plan nor count as
                    // evidence.
                    if ((string)item["kind"] == "conduit") continue;
                    // A fitting counts only if some owner entry has an integer categoryId equal to
                    // the value checked here, matches the hit's sourceKey and obstacleUID, and the
                    // fitting belongs to the source group; one unconfirmed non-conduit hit refuses
                    // everything.
                    bool confirmed = (string)item["kind"] == "fitting" &&
                        confirmedOwners.Any(w => w["categoryId"] != null && w["categoryId"].Type == Newtonsoft.Json.Linq.JTokenType.Integer &&
                            (int)w["categoryId"] == -2000011 && (string)w["sourceKey"] == (string)hit["sourceKey"] &&
                            (string)w["obstacleUID"] == (string)hit["obstacleUID"]) && groupUids.Contains((string)hit["createdUID"]);
                    if (!confirmed) throw new System.Exception("Non-source-wall-fitting collision cannot trigger this bounded retry");
                    actual = true;
                    evidence.Add(hit.DeepClone());
                }
                // An empty collision list, or one with only conduit hits, ends here.
                if (!actual) throw new System.Exception("No actual source-section wall/fitting collision");
                // Deep clones keep the planner from altering the request, box profile or takeoff
                // that are reused below.
                var layout = ConduitJunctionLayoutCandidatePlanner.Plan(new Newtonsoft.Json.Linq.JObject {
                    ["bankPlan"] = plan.DeepClone(), ["boxProfile"] = box.DeepClone(), ["takeoff"] = takeoff.DeepClone(),
                    ["maximumShiftFt"] = 6, ["panelApproachMode"] = "offset" });
                if ((bool?)layout["complete"] != true) throw new System.Exception("Existing offset helper refused: " + layout["unresolved"]);
                var candidatePlan = (Newtonsoft.Json.Linq.JObject)layout["bankPlan"];
                // Nodes must match exactly, so endpoints stay put.
                if (!Newtonsoft.Json.Linq.JToken.DeepEquals(plan["nodes"], candidatePlan["nodes"]))
                    throw new System.Exception("Node identity/endpoint invariance failed");
                // Each non-source section must appear exactly once in the candidate and be
                // unchanged.
                foreach (var s in sections.Where(s => (string)s["key"] != key))
                    if (!Newtonsoft.Json.Linq.JToken.DeepEquals(s, candidatePlan["sections"].Single(q => (string)q["key"] == (string)s["key"])))
                        throw new System.Exception("Non-source section changed");
                var cs = candidatePlan["sections"].Single(s => (string)s["key"] == key);
                var points = (Newtonsoft.Json.Linq.JArray)cs["points"];
                var originalIdentity = (Newtonsoft.Json.Linq.JObject)section.DeepClone();
                var retryIdentity = (Newtonsoft.Json.Linq.JObject)cs.DeepClone();
                // Only points and the bend total may differ; every other member of the source
                // section must match.
                foreach (var volatileMember in new[] { "points", "expectedBendDegrees" }) { originalIdentity.Remove(volatileMember); retryIdentity.Remove(volatileMember); }
                if (!Newtonsoft.Json.Linq.JToken.DeepEquals(originalIdentity, retryIdentity))
                    throw new System.Exception("Source section membership/identity changed");
                if (!Newtonsoft.Json.Linq.JToken.DeepEquals(source.First, points.First) || !Newtonsoft.Json.Linq.JToken.DeepEquals(source.Last, points.Last))
                    throw new System.Exception("Source lead endpoints changed");
                // The first and last legs must keep their direction. The cosine must exceed
                // 0.9999999999, which allows only about 0.0008 degrees of change, and zero-length
                // legs fail.
                if (!SameDirection(source[0], source[1], points[0], points[1]) || !SameDirection(source[1], source[2], points[points.Count - 2], points.Last))
                    throw new System.Exception("Source departure/box arrival axis changed");
                // Exactly 360 degrees passes; a missing value fails the cast and refuses.
                if ((double)cs["expectedBendDegrees"] > 360.0) throw new System.Exception("Pull limit exceeded");
                var cm = (double)takeoff["maximum90TakeoffFt"]; var od = (double)section["outerDiameterFt"];
                // Each segment must cover one takeoff per bend at its ends plus the outer
                // diameter, plus the port radius on the last segment. With four points, takeoff
                // 0.5, diameter 0.1 and radius 0.2, the minimums are 0.6, 1.1 and 0.8; the 1e-8
                // tolerance absorbs rounding.
                for (int p = 1; p < points.Count; ++p)
                    if (Distance(points[p - 1], points[p]) < cm * ((p > 1 ? 1 : 0) + (p < points.Count - 1 ? 1 : 0)) + od + (p == points.Count - 1 ? portRadiusFt : 0.0) - 1e-8)
                        throw new System.Exception("Measured takeoff reserve insufficient");
                // Only bankPlan is replaced; all other request members are copied unchanged.
                var candidateRequest = (Newtonsoft.Json.Linq.JObject)request.DeepClone();
                candidateRequest["bankPlan"] = candidatePlan.DeepClone();
                // canApply stays false even on success; the full layout result is returned
                // alongside the rebuilt request.
                return new Newtonsoft.Json.Linq.JObject {
                    ["ok"] = true, ["eligible"] = true, ["candidateRequest"] = candidateRequest,
                    ["sourceSectionKey"] = key, ["originalSourcePath"] = source.DeepClone(), ["candidateSourcePath"] = points.DeepClone(),
                    ["sourceWallEvidence"] = evidence, ["reason"] = "actual-source-wall-fitting-intersection",
                    ["candidate"] = layout, ["canApply"] = false, ["requiresOriginalGroupRollback"] = true,
                    ["maximumRetryCount"] = 1, ["verification"] = "candidate-only-new-native-build-and-all-review-proofs-required" };
            }
            catch (System.Exception ex)
            {
                // Failure results have a fixed shape, and the exception message is the only
                // diagnostic.
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["eligible"] = false, ["canApply"] = false, ["reason"] = ex.Message };
            }
        }
        /// <summary>
        /// Returns the Euclidean length of a port origin; for example (3, 4, 0) gives 5. Each
        /// coordinate must be a JSON number with magnitude at most 100.
        /// </summary>
        static double PortRadius(Newtonsoft.Json.Linq.JToken origin)
        {
            if (origin as Newtonsoft.Json.Linq.JObject == null) throw new System.Exception("Actual box-port origin required");
            double sumSquares = 0.0;
            foreach (var name in new[] { "x", "y", "z" })
            {
                var c = origin[name];
                if (c == null || (c.Type != Newtonsoft.Json.Linq.JTokenType.Integer && c.Type != Newtonsoft.Json.Linq.JTokenType.Float))
                    throw new System.Exception("Finite actual box-port origin required");
                var value = (double)c;
                if (double.IsNaN(value) || double.IsInfinity(value) || System.Math.Abs(value) > 100.0)
                    throw new System.Exception("Box-port origin exceeds bounded finite profile");
                sumSquares += value * value;
            }
            return System.Math.Sqrt(sumSquares);
        }
        /// <summary>
        /// Vector from a to b; a missing coordinate fails the cast, which Plan turns into a
        /// refusal.
        /// </summary>
        static double[] V(Newtonsoft.Json.Linq.JToken a, Newtonsoft.Json.Linq.JToken b) =>
            new[] { (double)b["x"] - (double)a["x"], (double)b["y"] - (double)a["y"], (double)b["z"] - (double)a["z"] };
        static double Distance(Newtonsoft.Json.Linq.JToken a, Newtonsoft.Json.Linq.JToken b) => System.Math.Sqrt(V(a, b).Sum(x => x * x));
        /// <summary>
        /// True only when both segments have length and their unit directions nearly coincide;
        /// opposite or perpendicular directions fail.
        /// </summary>
        static bool SameDirection(Newtonsoft.Json.Linq.JToken a, Newtonsoft.Json.Linq.JToken b, Newtonsoft.Json.Linq.JToken c, Newtonsoft.Json.Linq.JToken d)
        {
            var v1 = V(a, b); var v2 = V(c, d); var l1 = System.Math.Sqrt(v1.Sum(x => x * x)); var l2 = System.Math.Sqrt(v2.Sum(x => x * x));
            return l1 > 0 && l2 > 0 && v1.Zip(v2, (x, y) => x * y).Sum() / (l1 * l2) > 0.9999999999;
        }
    }
}
