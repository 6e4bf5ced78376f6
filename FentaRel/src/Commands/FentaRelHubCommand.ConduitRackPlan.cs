/*
 * Two static handlers on the hub command each take a JSON payload, check it against a fresh read
 * of the Revit model, and return a JSON result; any exception is caught and turned into a failure
 * object by ConduitRackFailure. ConduitRackPlan reads the panel's circuit network and compares its
 * fingerprint with the one the caller sent. It optionally narrows the circuits to a scope and
 * gathers corridors, either from user-traced manual paths or from the corridor reader. It then
 * builds a request for ConduitRackRoutePlanner and adds provenance fields to its result.
 * ConduitRackSizeSchedule repeats the network fingerprint check and then sends a caller-supplied
 * schedule to one of two schedule planners.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using FentaRel.Services;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using UiApp = Autodesk.Revit.UI.UIApplication;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Builds a conduit route plan for one panel. Validation failures are thrown inside the try
        /// block and come back as failure messages, not exceptions.
        /// </summary>
        static JObject ConduitRackPlan(UIDocument uidoc, JObject payload)
        {
            try
            {
                var doc = ConduitRackRequireDocument(uidoc, payload);
                var level = ConduitRackRequireLevel(doc, payload);
                var sourceKey = ConduitRackRequiredText(payload, "sourceKey");
                var panelUid = ConduitRackRequiredText(payload, "panelUniqueId");
                var network = new FentaRel.Services.Electrical.ConduitRackNetworkReader(doc).Read(sourceKey, panelUid, 5000);
                // The reader reports ok, truncated and fingerprint values. Planning goes ahead
                // only on a complete read whose fingerprint matches the one the caller saw when it
                // built the payload.
                if ((bool?)network["ok"] != true) throw new InvalidOperationException("The selected electrical source cannot be read.");
                if ((bool?)network["truncated"] == true) throw new InvalidOperationException("The circuit inventory is incomplete. Review a smaller panel scope.");
                if ((string)network["fingerprint"] != ConduitRackRequiredText(payload, "sourceFingerprint"))
                    throw new InvalidOperationException("Electrical assignments or positions changed. Refresh the panel map.");

                // Members are deep-cloned because the scope step below rewrites their circuitKeys,
                // and without the clone that would change the network object the reader returned.
                var circuits = (JArray)network["circuits"]; var members = (JArray)network["members"].DeepClone();
                var scope = ConduitRackScope(payload, circuits);
                // A null scope keeps every circuit. Otherwise the circuits are filtered to the
                // scoped keys, and the members are cut down to those that belong to a kept
                // circuit.
                if (scope != null)
                {
                    circuits = new JArray(circuits.OfType<JObject>().Where(c => scope.Contains((string)c["key"])).Select(c => (JToken)c.DeepClone()));
                    var memberKeys = new HashSet<string>(circuits.OfType<JObject>().SelectMany(c => ((JArray)c["members"]).Values<string>()), StringComparer.Ordinal);
                    members = new JArray(members.OfType<JObject>().Where(m => memberKeys.Contains((string)m["key"])));
                    // A member shared with circuits outside the scope loses those references. For
                    // example, circuitKeys [A, B] with scope {A} becomes [A].
                    foreach (var m in members.OfType<JObject>())
                        m["circuitKeys"] = new JArray(((JArray)m["circuitKeys"]).Values<string>().Where(scope.Contains));
                }
                // Every remaining circuit must have membershipStatus "read" and must belong to the
                // selected panel. An empty circuit list passes this check.
                if (circuits.OfType<JObject>().Any(c => (string)c["membershipStatus"] != "read" || (string)c["baseEquipmentKey"] != (string)network["selectedPanelKey"]))
                    throw new InvalidOperationException("Some selected circuits have incomplete or conflicting panel assignments. Review the panel diagnostics first.");

                // An absent routingMode defaults to corridors, and any other value must be exactly
                // corridors or manual.
                var mode = payload["routingMode"] == null ? "corridors" : ConduitRackRequiredText(payload, "routingMode");
                if (mode != "corridors" && mode != "manual") throw new InvalidOperationException("Choose corridors or manual routing mode.");
                JObject corridorReport;
                List<JObject> selectedCorridors;
                if (mode == "manual")
                {
                    if (!(payload["manualPaths"] is JArray manual) || manual.Count < 1 || manual.Count > 32)
                        throw new InvalidOperationException("Provide between one and 32 manual paths.");
                    // Keys are checked for uniqueness with ordinal comparison, and segCount adds
                    // up segments across all manual paths.
                    var keys = new HashSet<string>(StringComparer.Ordinal); var corrs = new JArray(); int segCount = 0;
                    foreach (var raw in manual)
                    {
                        var item = raw as JObject; var ckey = ConduitRackRequiredText(item, "key");
                        if (ckey.Length > 200 || !keys.Add(ckey)) throw new InvalidOperationException("Manual path keys must be unique and at most 200 characters.");
                        var pts = item["centerline"] as JArray;
                        if (pts == null || pts.Count < 2 || pts.Count > 256) throw new InvalidOperationException("Each manual path requires two to 256 coordinate objects.");
                        // A path with n points adds n - 1 segments. Eight paths of 256 points give
                        // 2040 segments, so a ninth such path raises the total to 2295 and is
                        // rejected.
                        segCount += pts.Count - 1; if (segCount > 2048) throw new InvalidOperationException("Manual paths exceed 2048 segments.");
                        // Zero lies inside the range passed here, so the next check is what makes
                        // the width strictly positive.
                        var width = ConduitRackNumber(item, "widthFt", 0, 200);
                        if (width <= 0) throw new InvalidOperationException("Manual path width must be greater than zero.");
                        var converted = new JArray();
                        foreach (var p in pts)
                        {
                            var point = p as JObject; if (point == null) throw new InvalidOperationException("Manual path points require numeric x and y coordinates.");
                            // Every manual point takes the level's elevation as z, so manual paths
                            // lie flat on the chosen level.
                            converted.Add(new JObject { ["x"] = ConduitRackNumber(point, "x", -10000000, 10000000), ["y"] = ConduitRackNumber(point, "y", -10000000, 10000000), ["z"] = level.ProjectElevation });
                        }
                        // Keys get the "manual|" prefix, and the name falls back to the key when
                        // it is missing or is not a string.
                        corrs.Add(new JObject { ["key"] = "manual|" + ckey, ["name"] = item["name"]?.Type == JTokenType.String ? (string)item["name"] : ckey, ["centerline"] = converted, ["widthFt"] = width, ["classification"] = "user-traced-centerline", ["levelZ"] = level.ProjectElevation });
                    }
                    // This report has the same shape as the corridor reader's output, and
                    // fingerprinting it means corridorFingerprint on the result is filled in
                    // manual mode too.
                    corridorReport = new JObject { ["ok"] = true, ["truncated"] = false, ["corridors"] = corrs, ["unresolved"] = new JArray() };
                    corridorReport["fingerprint"] = FentaRel.Services.Electrical.ConduitRackNetworkModels.Fingerprint(corridorReport);
                    selectedCorridors = corrs.OfType<JObject>().ToList();
                }
                else
                {
                    var corridorSourceKey = ConduitRackRequiredText(payload, "corridorSourceKey");
                    corridorReport = new FentaRel.Services.Electrical.ConduitRackCorridorReader(doc).Read(corridorSourceKey, level.ProjectElevation, 2);
                    if ((bool?)corridorReport["ok"] != true || (bool?)corridorReport["truncated"] == true)
                        throw new InvalidOperationException("The corridor inventory is unavailable or incomplete. Review its diagnostics.");
                    if ((string)corridorReport["fingerprint"] != ConduitRackRequiredText(payload, "corridorFingerprint"))
                        throw new InvalidOperationException("Corridor geometry or link placement changed. Refresh the corridors.");
                    // Between 1 and 256 corridor keys are allowed, and each must be a JSON string.
                    if (!(payload["selectedCorridorKeys"] is JArray chosen) || chosen.Count == 0 || chosen.Count > 256 || chosen.Any(k => k.Type != JTokenType.String))
                        throw new InvalidOperationException("Choose between one and 256 corridor candidates.");
                    var selected = chosen.Values<string>().ToArray();
                    if (selected.Distinct(StringComparer.Ordinal).Count() != selected.Length) throw new InvalidOperationException("Duplicate corridor selection. Reload the corridors.");
                    // Duplicates were rejected above, so a shorter match list means a chosen key
                    // is missing from the current report.
                    selectedCorridors = ((JArray)corridorReport["corridors"]).OfType<JObject>().Where(c => selected.Contains((string)c["key"], StringComparer.Ordinal)).ToList();
                    if (selectedCorridors.Count != selected.Length) throw new InvalidOperationException("A selected corridor is no longer available.");
                }
                // Single throws when zero panels or several panels match, and that exception
                // becomes a failure message.
                var panel = ((JArray)network["panels"]).OfType<JObject>().Single(p => (string)p["uniqueId"] == panelUid);
                var installationMode = FentaRel.Services.Electrical.ConduitInstallationPolicy.Mode(payload);
                // Underground mode zeroes the offsets, and the underground datum below then
                // replaces both Z bounds.
                var lowerOffset = installationMode == "underground" ? 0 : ConduitRackNumber(payload, "minimumOffsetFt", -1000, 5000);
                var upperOffset = installationMode == "underground" ? 0 : ConduitRackNumber(payload, "maximumOffsetFt", -1000, 5000);
                var count = ConduitRackNumber(payload, "conduitCount", 1, 256);
                // Fractional counts such as 2.5 are rejected even though they lie within 1 to 256.
                if (count != Math.Floor(count)) throw new InvalidOperationException("Conduit count must be a whole number.");
                // The Z bounds are the level elevation plus the offsets. For example, level 10
                // with offsets 8 and 12 gives a range of 18 to 22.
                var request = new JObject
                {
                    ["sourceFingerprint"] = network["fingerprint"], ["panel"] = panel.DeepClone(), ["members"] = members,
                    ["circuits"] = circuits.DeepClone(), ["corridors"] = new JArray(selectedCorridors.Select(c => (JToken)c.DeepClone())),
                    ["levelElevationFt"] = level.ProjectElevation, ["minimumZFt"] = level.ProjectElevation + lowerOffset,
                    ["maximumZFt"] = level.ProjectElevation + upperOffset, ["clearanceFt"] = ConduitRackNumber(payload, "clearanceFt", 0, 100),
                    ["outerDiameterFt"] = ConduitRackNumber(payload, "outerDiameterFt", 0.001, 10), ["conduitCount"] = count,
                    ["maxApproachDistanceFt"] = ConduitRackNumber(payload, "maxApproachDistanceFt", 0.01, 500)
                };
                JObject? undergroundDatum = null;
                if (installationMode == "underground")
                {
                    // The datum is derived from the payload, the level elevation, the conduit
                    // diameter and the clearance, and its bounds overwrite the ones set in the
                    // request.
                    undergroundDatum = FentaRel.Services.Electrical.ConduitInstallationPolicy.UndergroundDatum(payload, level.ProjectElevation,
                        (double)request["outerDiameterFt"], (double)request["clearanceFt"]);
                    request["minimumZFt"] = undergroundDatum["minimumZFt"].DeepClone();
                    request["maximumZFt"] = undergroundDatum["maximumZFt"].DeepClone();
                }
                // This touches only the cloned circuits in the request; each circuit gets
                // memberKeys copied from its members array.
                foreach (var c in ((JArray)request["circuits"]).OfType<JObject>()) c["memberKeys"] = c["members"]?.DeepClone();
                var result = FentaRel.Services.Electrical.ConduitRackRoutePlanner.Plan(request);
                result["installationMode"] = installationMode;
                if (undergroundDatum != null) { result["undergroundDatum"] = undergroundDatum; result["elevationStatus"] = "explicit-underground-routing-plane-not-grade-or-cover-proof"; }
                // The session token ties the result to the current document session.
                result["sessionToken"] = FentaRel.Services.DocumentSessionIdentity.GetToken(doc);
                result["routingMode"] = mode;
                if (mode == "manual") { result["manualCenterlineStatus"] = "user-traced"; result["manualGeometryVerification"] = "no-actual-corridor-or-clearance-proof"; }
                result["corridorFingerprint"] = corridorReport["fingerprint"]; result["levelUniqueId"] = level.UniqueId;
                result["networkDiagnostics"] = network["diagnostics"]?.DeepClone(); result["corridorDiagnostics"] = corridorReport["unresolved"]?.DeepClone();
                // The study fingerprint covers the final request, including the added memberKeys
                // and any underground bounds, so changing any planning input changes it.
                result["studyFingerprint"] = FentaRel.Services.Electrical.ConduitRackNetworkModels.Fingerprint(request);
                // Only sourceKey "host" gets the native-endpoint policy, and every other source is
                // treated as linked.
                result["linkedEndpointPolicy"] = sourceKey == "host" ? "native-endpoints-require-review" : "linked-devices-are-coordination-targets-only";
                return result;
            }
            catch (Exception ex) { return ConduitRackFailure(ex.Message); }
        }

        /// <summary>
        /// Checks a sizing schedule against the panel's current circuits and returns the planner's
        /// result, with fingerprints and the list of in-scope circuits the schedule omits.
        /// </summary>
        static JObject ConduitRackSizeSchedule(UIDocument uidoc, JObject payload)
        {
            try
            {
                var doc = ConduitRackRequireDocument(uidoc, payload);
                // The schedule is serialized without indentation, and anything over 524288
                // characters (512 × 1024) is rejected.
                if (!(payload["schedule"] is JObject schedule) || schedule.ToString(Formatting.None).Length > 524288)
                    throw new InvalidOperationException("Choose a project schedule no larger than 512 KB.");
                var network = new FentaRel.Services.Electrical.ConduitRackNetworkReader(doc).Read(ConduitRackRequiredText(payload, "sourceKey"), ConduitRackRequiredText(payload, "panelUniqueId"), 5000);
                // The same freshness rule as in planning applies: the read must be complete and
                // its fingerprint must match.
                if ((bool?)network["ok"] != true || (bool?)network["truncated"] == true || (string)network["fingerprint"] != ConduitRackRequiredText(payload, "sourceFingerprint"))
                    throw new InvalidOperationException("Panel assignments changed or are incomplete. Refresh the panel map before sizing.");
                var circuits = ((JArray)network["circuits"]).OfType<JObject>().ToList();
                // The scope only filters the circuits; when it is null, every circuit counts.
                var circuitScope = ConduitRackScope(payload, (JArray)network["circuits"]);
                if (circuits.Where(c => circuitScope == null || circuitScope.Contains((string)c["key"])).Any(c => (string)c["membershipStatus"] != "read" || (string)c["baseEquipmentKey"] != (string)network["selectedPanelKey"]))
                    throw new InvalidOperationException("Review incomplete or conflicting panel circuit assignments before sizing.");
                var known = circuits.Where(c => circuitScope == null || circuitScope.Contains((string)c["key"])).Select(c => (string)c["key"]).ToArray();
                // The schedule needs 1 to 1000 entries, and each must be an object whose key is an
                // in-scope circuit of this panel.
                if (!(schedule["circuits"] is JArray entries) || entries.Count == 0 || entries.Count > 1000 || entries.Any(r => !(r is JObject) || !known.Contains((string)r["key"], StringComparer.Ordinal)))
                    throw new InvalidOperationException("Schedule circuit keys must belong to the current selected panel.");
                // The prescribed-raceways mode also receives the full, unscoped circuit array,
                // while the other planner receives only the schedule.
                var result = (string)schedule["mode"] == "prescribed-raceways"
                    ? FentaRel.Services.Electrical.ConduitPrescribedSchedulePlanner.Plan(schedule, (JArray)network["circuits"])
                    : FentaRel.Services.Electrical.ConduitRackSchedulePlanner.Plan(schedule);
                result["sourceFingerprint"] = network["fingerprint"];
                result["scheduleFingerprint"] = FentaRel.Services.Electrical.ConduitRackNetworkModels.Fingerprint(schedule);
                var scheduled = entries.Select(r => (string)r["key"]).ToArray();
                // Unscheduled keys are the known keys minus the scheduled ones. For example, known
                // [A, B, C] with a schedule of [A, C] gives [B].
                result["unscheduledCircuitKeys"] = new JArray(known.Where(k => !scheduled.Contains(k, StringComparer.Ordinal)));
                result["nativeSizeMatchStatus"] = "project-schedule-dimensions-require-loaded-type-match-before-creation";
                return result;
            }
            catch (Exception ex) { return ConduitRackFailure(ex.Message); }
        }
    }
}
