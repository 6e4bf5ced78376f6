/*
 * Prepares and re-checks shared overhead rack supports built from retained conduit bank receipts.
 * ProjectPrepareSharedSupports filters receipts to non-underground ones, maps each created conduit
 * to the task keys that produced it, and passes a bounded policy to the planner. It then stamps
 * every planned station with its source conduits, task keys, shapes and hashes, and stores the
 * plan on the run. ProjectVerifySharedSupport later recomputes source geometry, the built element,
 * structural attachment and clearance, and compares them with what the record holds.
 * ProjectSharedCanonical and ProjectSharedClearanceEvidence make those comparisons independent of
 * property and row order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using FentaRel.Services.Electrical;
using Forms = System.Windows.Forms;
using F = System.Windows.Forms;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Builds a copy whose object properties are sorted by ordinal name at every depth, so
        /// equal content always serializes to the same text. Array element order is kept; a null
        /// token becomes a JSON null value.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken ProjectSharedCanonical(Newtonsoft.Json.Linq.JToken token)
        {
            if (token is Newtonsoft.Json.Linq.JObject obj) return new Newtonsoft.Json.Linq.JObject(obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new Newtonsoft.Json.Linq.JProperty(p.Name, ProjectSharedCanonical(p.Value))));
            if (token is Newtonsoft.Json.Linq.JArray array) return new Newtonsoft.Json.Linq.JArray(array.Select(ProjectSharedCanonical));
            return token?.DeepClone() ?? Newtonsoft.Json.Linq.JValue.CreateNull();
        }

        /// <summary>
        /// Reduces a clearance result to an order-independent evidence object for DeepEquals
        /// comparison. A failed result or truncated diagnostics is rejected, not compared.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ProjectSharedClearanceEvidence(Newtonsoft.Json.Linq.JObject clearance)
        {
            ProjectRequire(clearance != null && (bool?)clearance["ok"] == true, "Shared-rack external clearance must be operationally successful.");
            var truncated = clearance["diagnosticsTruncated"];
            // An absent flag passes, but a present one must be a real boolean false; a string
            // "false" or a number is rejected.
            ProjectRequire(truncated == null || truncated.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && !(bool)truncated, "Shared-rack clearance diagnostics are truncated or malformed.");
            var output = new Newtonsoft.Json.Linq.JObject();
            foreach (var field in new[] { "collisions", "unresolved", "unloadedLinkReferences" })
            {
                var rows = clearance[field] as Newtonsoft.Json.Linq.JArray;
                ProjectRequire(rows != null && rows.Count <= 20000 && rows.All(r => r is Newtonsoft.Json.Linq.JObject), "Full bounded shared-rack clearance object rows missing: " + field);
                // NaN or infinity would make the serialized sort keys and equality checks
                // unreliable, so any nonfinite float anywhere inside the rows is rejected.
                ProjectRequire(!rows.Descendants().OfType<Newtonsoft.Json.Linq.JValue>().Any(v => v.Type == Newtonsoft.Json.Linq.JTokenType.Float && (double.IsNaN((double)v) || double.IsInfinity((double)v))), "Nonfinite shared-rack clearance evidence.");
                // Rows are canonicalized first, then sorted by their compact text, so two results
                // listing the same collisions in a different order give equal evidence.
                output[field] = new Newtonsoft.Json.Linq.JArray(rows.Select(ProjectSharedCanonical).OrderBy(r => r.ToString(Newtonsoft.Json.Formatting.None), StringComparer.Ordinal));
            }
            return output;
        }

        /// <summary>
        /// Collects every conduit UniqueId named by any tier of the station request, removing
        /// duplicates and sorting ordinally. Missing tiers or id arrays make the casts throw.
        /// </summary>
        private static Newtonsoft.Json.Linq.JArray ProjectSharedStationSources(Newtonsoft.Json.Linq.JObject station)
        {
            return new Newtonsoft.Json.Linq.JArray(((Newtonsoft.Json.Linq.JArray)station["request"]["tiers"]).OfType<Newtonsoft.Json.Linq.JObject>().SelectMany(t => ((Newtonsoft.Json.Linq.JArray)t["supportedConduitUniqueIds"]).Values<string>()).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal));
        }

        /// <summary>
        /// Builds the shared-support plan for a finished run and stores it on the run, resetting
        /// the progress index, cancel flag and error. The caller gets a deep copy, so edits to the
        /// returned object cannot change the stored plan.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ProjectPrepareSharedSupports(ProjectRun run)
        {
            ProjectRequire(!run.Fatal && !run.ExternalChange, "A changed or failed native job cannot prepare shared supports.");
            var doc = run.Review.Document;
            var control = ProjectControl(run.Review);
            // A receipt counts as overhead unless its installationMode is exactly "underground"; a
            // receipt with no mode is kept.
            var receipts = new Newtonsoft.Json.Linq.JArray(run.Receipts.OfType<Newtonsoft.Json.Linq.JObject>().Where(r => r["request"]?["options"]?["installationMode"]?.ToString() != "underground").Select(r => (Newtonsoft.Json.Linq.JToken)r.DeepClone()));
            // With no overhead receipts, a non-applicable plan with empty arrays is stored, so
            // later steps see canApply false rather than a missing plan.
            if (receipts.Count == 0)
            {
                run.SharedSupportPlan = new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = true, ["complete"] = false, ["applicable"] = false,
                    ["stations"] = new Newtonsoft.Json.Linq.JArray(), ["unresolved"] = new Newtonsoft.Json.Linq.JArray(), ["verticalSupportReview"] = new Newtonsoft.Json.Linq.JArray(),
                    ["reason"] = "No retained overhead bank receipts; underground routes do not receive overhead rack supports.",
                    ["coverageStatus"] = "not-applicable-no-overhead-receipts", ["canApply"] = false
                };
                return (Newtonsoft.Json.Linq.JObject)run.SharedSupportPlan.DeepClone();
            }
            // If any kept receipt already owns a rack-support element, preparation stops; the
            // shared pass only works on banks that have no supports of their own.
            ProjectRequire(!receipts.OfType<Newtonsoft.Json.Linq.JObject>().Any(r => (r["built"]?["createdElements"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).Any(e => e["kind"]?.ToString() == "rack-support")), "Existing per-bank support ownership cannot be silently duplicated or migrated by the shared-support pass.");
            // Maps each source conduit UniqueId to the sorted set of task keys whose receipts
            // created it; a conduit shared by two banks gets both keys.
            var sourceTasks = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            foreach (var receipt in receipts.OfType<Newtonsoft.Json.Linq.JObject>())
            {
                string task = receipt["taskKey"]?.ToString();
                ProjectRequire(!string.IsNullOrWhiteSpace(task), "A retained source bank lacks its exact task identity.");
                foreach (var record in ((Newtonsoft.Json.Linq.JArray)receipt["built"]["createdElements"]).OfType<Newtonsoft.Json.Linq.JObject>().Where(r => r["kind"]?.ToString() == "conduit"))
                {
                    string uid = record["uniqueId"]?.ToString();
                    // The UniqueId must still resolve to a conduit whose element id equals the
                    // recorded id, so a deleted or replaced conduit halts preparation.
                    var source = doc.GetElement(uid) as Conduit; ProjectRequire(source != null && source.Id.Value == (long)record["id"], "A retained source conduit ID/UID changed.");
                    if (!sourceTasks.TryGetValue(uid, out var tasks)) { tasks = new SortedSet<string>(StringComparer.Ordinal); sourceTasks.Add(uid, tasks); }
                    tasks.Add(task);
                }
            }
            // At least one and at most 20000 distinct source conduits are allowed.
            ProjectRequire(sourceTasks.Count > 0 && sourceTasks.Count <= 20000, "Bounded actual overhead source inventory required.");
            var sourceShapes = ProjectSharedSourceShapes(doc, sourceTasks.Keys);
            // The last two arguments of each ConduitRackNumber call are the bounds for that
            // control value. The rod inset is 0.8125 divided by 12, about 0.0677 ft.
            var policy = new Newtonsoft.Json.Linq.JObject
            {
                ["maximumSpacingFt"] = ConduitRackNumber(control, "supportSpacingFt", 1, 20), ["endWindowFt"] = 1,
                ["rodDiameterFt"] = ConduitRackNumber(control, "rodDiameterFt", 0.001, 0.25), ["rodInsetFt"] = 0.8125 / 12,
                ["rodClearanceFt"] = ConduitRackNumber(control, "clearanceFt", 0, 10), ["maxWidthFt"] = 2,
                ["declaredRodLengthFt"] = ConduitRackNumber(control, "rodLengthFt", 0.25, 20)
            };
            var plan = ConduitProjectSharedSupportPlanner.Plan(doc, receipts, policy);
            foreach (var station in ((Newtonsoft.Json.Linq.JArray)plan["stations"]).OfType<Newtonsoft.Json.Linq.JObject>())
            {
                // The flag is set before stationFingerprint is computed, so it becomes part of the
                // fingerprinted request.
                station["request"]["projectSharedSupportStation"] = true;
                var ids = ProjectSharedStationSources(station); station["sourceConduitUniqueIds"] = ids;
                // Task keys for a station are the union of the sets recorded for its source
                // conduits. For example, conduits A {t1} and B {t1, t2} give [t1, t2].
                station["sourceTaskKeys"] = new Newtonsoft.Json.Linq.JArray(ids.Values<string>().SelectMany(uid => sourceTasks[uid]).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal));
                station["sourceShapes"] = new Newtonsoft.Json.Linq.JArray(((Newtonsoft.Json.Linq.JArray)sourceShapes).OfType<Newtonsoft.Json.Linq.JObject>().Where(s => ids.Values<string>().Contains(s["uniqueId"].ToString(), StringComparer.Ordinal)).Select(s => (Newtonsoft.Json.Linq.JToken)s.DeepClone()));
                // Only the shapes of this station's own conduits are hashed, so a geometry change
                // in an unrelated conduit does not change this station's fingerprint.
                station["sourceGeometryFingerprint"] = ProjectSharedHash(station["sourceShapes"]);
                station["stationFingerprint"] = ProjectSharedHash(new Newtonsoft.Json.Linq.JObject { ["key"] = station["key"].DeepClone(), ["request"] = station["request"].DeepClone(), ["sourceTaskKeys"] = station["sourceTaskKeys"].DeepClone(), ["sourceShapes"] = station["sourceShapes"].DeepClone() });
            }
            plan["applicable"] = true; plan["policy"] = policy; plan["sourceShapes"] = sourceShapes; plan["sourceGeometryFingerprint"] = ProjectSharedHash(sourceShapes);
            plan["sourceTaskKeys"] = new Newtonsoft.Json.Linq.JArray(receipts.OfType<Newtonsoft.Json.Linq.JObject>().Select(r => r["taskKey"].ToString()).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal));
            // When the control gives no attachmentMode, "structure" is used, which requires
            // measured structural contacts.
            plan["attachmentMode"] = control["attachmentMode"]?.DeepClone() ?? (Newtonsoft.Json.Linq.JToken)"structure";
            plan["coverageStatus"] = (bool?)plan["complete"] == true ? "horizontal-station-proposals-native-construction-pending" : "partial-horizontal-proposals-with-explicit-unresolved-or-vertical-review";
            run.SharedSupportPlan = plan; run.SharedSupportIndex = 0; run.SharedSupportCancelled = false; run.SharedSupportError = null;
            return (Newtonsoft.Json.Linq.JObject)plan.DeepClone();
        }

        /// <summary>
        /// Resolves how a station's rods attach. In "structure" mode it writes the measured rod
        /// tops and attachment into the request passed in, so callers that must not change their
        /// own request pass a copy. Any mode other than the two named is rejected.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ProjectSharedAttachment(Document doc, Newtonsoft.Json.Linq.JObject request, Newtonsoft.Json.Linq.JArray sources, string mode)
        {
            if (mode == "declared-length")
            {
                // Declared-length mode measures nothing: it returns ok but incomplete, with one
                // unresolved entry for the station key.
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = true, ["complete"] = false, ["mode"] = "declared-length", ["unresolved"] = new Newtonsoft.Json.Linq.JArray(new Newtonsoft.Json.Linq.JObject { ["key"] = request["key"].DeepClone(), ["reason"] = "Provisional user-declared rod length; structural attachment, anchor and capacity remain unverified." }) };
            }
            ProjectRequire(mode == "structure", "Shared supports require explicit structure or declared-length attachment mode.");
            // The request is cloned into a one-element array so the reader cannot change the
            // caller's request.
            var read = new ConduitRackAttachmentReader(doc).Read(new Newtonsoft.Json.Linq.JArray((Newtonsoft.Json.Linq.JToken)request.DeepClone()), sources, 20);
            ProjectRequire((bool?)read["ok"] == true && (bool?)read["complete"] == true, "Shared station lacks both measured native structural contacts: " + read["unresolved"]);
            // Single throws if the reader returns no station, or more than one, with the request's
            // key.
            var station = ((Newtonsoft.Json.Linq.JArray)read["stations"]).OfType<Newtonsoft.Json.Linq.JObject>().Single(s => (string)s["key"] == (string)request["key"]);
            ProjectRequire((string)station["status"] == "both-rod-surface-contacts-measured", "Both shared-station rod contacts must be actual solid surface measurements.");
            request["leftRodTopZFt"] = station["leftTopZFt"].DeepClone(); request["rightRodTopZFt"] = station["rightTopZFt"].DeepClone();
            // The rod top is the higher of the two contacts. For example, left 12.5 and right
            // 12.75 give 12.75.
            request["rodTopZFt"] = Math.Max((double)station["leftTopZFt"], (double)station["rightTopZFt"]); request["attachment"] = ((Newtonsoft.Json.Linq.JObject)station).DeepClone();
            return read;
        }

        /// <summary>
        /// Re-checks a built shared station against its record: source geometry hash, the existing
        /// native element, structural attachment in structure mode, and external clearance. Returns
        /// complete only when both clearance and attachment are complete.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ProjectVerifySharedSupport(Document doc, Newtonsoft.Json.Linq.JObject record)
        {
            var request = (Newtonsoft.Json.Linq.JObject)record["request"]; var built = (Newtonsoft.Json.Linq.JObject)record["built"];
            ProjectRequire(ProjectSharedHash(ProjectSharedSourceShapes(doc, ((Newtonsoft.Json.Linq.JArray)record["sourceConduitUniqueIds"]).Values<string>())) == (string)record["sourceGeometryFingerprint"], "A shared station's exact source conduit geometry changed.");
            var element = new ConduitRackSupportBuilder(doc).VerifyExisting(request, built);
            string mode = (string)record["attachmentMode"];
            // Attachment is re-read into a copy, so the stored request keeps its values for the
            // comparison below.
            var current = (Newtonsoft.Json.Linq.JObject)request.DeepClone();
            var attachment = ProjectSharedAttachment(doc, current, (Newtonsoft.Json.Linq.JArray)record["attachmentSourceKeys"], mode);
            // Only structure mode compares contacts; declared-length mode writes no measured
            // values into the copy.
            if (mode == "structure") ProjectRequire(Newtonsoft.Json.Linq.JToken.DeepEquals(request["attachment"], current["attachment"]) && Newtonsoft.Json.Linq.JToken.DeepEquals(request["leftRodTopZFt"], current["leftRodTopZFt"]) && Newtonsoft.Json.Linq.JToken.DeepEquals(request["rightRodTopZFt"], current["rightRodTopZFt"]), "The exact structural owners or measured rod tips changed since shared-station construction.");
            element["supports"] = new Newtonsoft.Json.Linq.JArray((Newtonsoft.Json.Linq.JToken)built.DeepClone());
            var clearance = new ConduitAssemblyClearanceReader(doc).Check((Newtonsoft.Json.Linq.JObject)record["clearanceRequest"], element);
            // Collisions fail verification even when the clearance check is otherwise incomplete.
            ProjectRequire((bool?)clearance["ok"] == true && ((Newtonsoft.Json.Linq.JArray)clearance["collisions"]).Count == 0, "A shared rack collides with external native geometry or clearance could not run.");
            // A record already marked native-verified may not become incomplete; other statuses
            // may stay partial.
            if ((string)record["status"] == "native-verified")
            {
                ProjectRequire((bool?)clearance["complete"] == true && (bool?)attachment["complete"] == true, "A previously verified shared rack lost complete clearance or structural attachment.");
            }
            // Current clearance evidence must equal the stored evidence as canonical, sorted rows,
            // so reordered rows pass but any added or removed row fails.
            ProjectRequire(Newtonsoft.Json.Linq.JToken.DeepEquals(ProjectSharedClearanceEvidence(clearance), ProjectSharedClearanceEvidence((Newtonsoft.Json.Linq.JObject)record["clearance"])), "Current shared-rack clearance coverage differs from its immutable review register.");
            return new Newtonsoft.Json.Linq.JObject { ["ok"] = true, ["complete"] = (bool?)clearance["complete"] == true && (bool?)attachment["complete"] == true, ["built"] = element, ["clearance"] = clearance, ["attachmentVerification"] = attachment };
        }
    }
}
