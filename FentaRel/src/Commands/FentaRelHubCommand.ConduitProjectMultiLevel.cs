/*
 * Turns a reviewed conduit task into a native routing request, and for overhead banks that span
 * several floors it stitches the per-floor plans together. ProjectNativeRequest sends single-floor
 * tasks and underground multi-level tasks to ProjectNativeFloorRequest as one level bank, and
 * overhead multi-level tasks to ProjectNativeMultiLevelRequest. That method narrows the panel
 * network to the task's circuits and finds a riser point on the nearest corridor. It then measures
 * the panel entry, box and takeoff, and prepares one floor plan per level that has members, rooted
 * at the riser XY. ConduitMultiLevelBankPlanner joins those plans, and the first prepared floor's
 * request is reused as the returned result. Every failed check throws InvalidOperationException
 * through ProjectRequire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services.Electrical;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        private static JObject ProjectNativeMultiLevelRequest(ProjectRun run, JObject task)
        {
            Document document = run.Review.Document;
            JObject controls = ProjectControl(run.Review);
            // Any mode other than "overhead", including a missing value, is rejected, so
            // underground banks must reach the floor path through ProjectNativeRequest instead.
            ProjectRequire((string)task["installationMode"] == "overhead", "A bank spanning several levels needs an explicit underground-to-overhead transition; it was not silently placed below every floor.");
            JObject network = ProjectTaskNetwork(run.Review, task);
            string panelKey = (string)task["panelKey"];
            string sourceKey = (string)task["sourceKey"];
            // Keys are pipe-delimited and the text after the last '|' is used as the panel
            // UniqueId; for example "src|abc" yields "abc", and a key with no '|' is used whole
            // because LastIndexOf returns -1.
            string panelUniqueId = panelKey[(panelKey.LastIndexOf('|') + 1)..];
            string panelLevelKey = (string)task["panelLevelKey"];
            Level panelLevel = ProjectHostLevel(document, sourceKey, panelLevelKey[(panelLevelKey.LastIndexOf('|') + 1)..]);
            // Single throws unless the narrowed network holds exactly one panel with this key.
            JObject panel = ((JArray)network["panels"]).OfType<JObject>().Single(p => (string)p["key"] == panelKey);
            XYZ panelPoint = ProjectPoint(panel["position"]);
            string corridorSourceKey = ConduitRackRequiredText(controls, "corridorSourceKey");
            JObject corridorSnapshot = new ConduitRackCorridorReader(document).Read(corridorSourceKey, panelLevel.ProjectElevation, 2.0);
            // The snapshot must report ok, and a missing "truncated" flag counts as not truncated.
            ProjectRequire(corridorSnapshot["ok"]?.Value<bool>() == true && corridorSnapshot["truncated"]?.Value<bool>() != true, "The panel-level architecture cannot supply a verified riser candidate.");
            // spineVector is the corridor direction at the riser point and seeds the panel entry
            // search; each floor later reads its own direction.
            XYZ spinePoint = ProjectNearestCorridor(corridorSnapshot, panelPoint, out XYZ spineVector);
            double maximumApproachFeet = ConduitRackNumber(controls, "maxApproachDistanceFt", 1.0, 1000.0);
            // Only horizontal distance is checked because Z is zeroed; for a panel at (0,0,10) and
            // a spine at (3,4,0) the approach is 5 ft, which passes when the limit is at least 5.
            ProjectRequire(new XYZ(spinePoint.X - panelPoint.X, spinePoint.Y - panelPoint.Y, 0.0).GetLength() <= maximumApproachFeet, "The panel exceeds the reviewed approach distance to its riser candidate.");
            double nominalFeet = (double)task["sizeBinding"]["nominalDiameterFt"];
            double outerFeet = (double)task["sizeBinding"]["outerDiameterFt"];
            double clearanceFeet = ConduitRackNumber(controls, "clearanceFt", 0.0, 10.0);
            string boxBinding = ProjectBoxBinding(run.Review.Payload, nominalFeet);
            // An empty or whitespace binding means no box family matched the nominal diameter.
            ProjectRequire(!string.IsNullOrWhiteSpace(boxBinding), "Select a matching native box family for this multi-level conduit size.");
            JObject boxSnapshot = ProjectMeasuredBox(run, boxBinding, panelLevel.UniqueId, nominalFeet);
            JObject takeoffSnapshot = ProjectMeasuredTakeoff(run, (string)task["sizeBinding"]["conduitTypeUniqueId"], panelLevel.UniqueId, nominalFeet);
            ProjectRequire(boxSnapshot["complete"]?.Value<bool>() == true && takeoffSnapshot["complete"]?.Value<bool>() == true, "The native riser box ports or loaded fitting takeoffs could not be measured.");
            // Entry disks already claimed by earlier receipts for this panel are passed as
            // occupied, each with its outer diameter and the current clearance, so the entry
            // reader avoids reusing them.
            JArray occupied = new JArray(run.Receipts.OfType<JObject>().Where(r => (string)r["panelKey"] == panelKey && r["panelEntry"] is JObject).Select(r => new JObject
            {
                ["origin"] = r["panelEntry"]!["origin"]!.DeepClone(),
                ["outerDiameterFt"] = r["outerDiameterFt"]!.DeepClone(),
                ["clearanceFt"] = clearanceFeet
            }));
            JObject entry = new ConduitPanelEntryReader(document).Read(new JObject { ["allowAlternateHorizontalAxes"] = true, ["searchAvailableEntryFootprints"] = true, ["sourceKey"] = sourceKey, ["panelUniqueId"] = panelUniqueId, ["sourcePosition"] = ProjectPoint(panelPoint), ["initialMainDirection"] = ProjectPoint(spineVector), ["outerDiameterFt"] = outerFeet, ["clearanceFt"] = clearanceFeet, ["occupiedEntries"] = occupied });
            ProjectRequire(entry["complete"]?.Value<bool>() == true, "The actual panel has no available measured entry disk: " + entry["unresolved"]);
            JObject entryFrame = (JObject)entry["frame"]!;
            // The frame is stamped with the panel level so later steps know which level hosts the
            // entry.
            entryFrame["hostLevelUniqueId"] = panelLevel.UniqueId;
            JObject sourceNetwork = ((JArray)run.Review.Input["panels"]).OfType<JObject>().Single(w => (string)w["network"]!["selectedPanelKey"] == panelKey);
            // Values are built as "sourceKey|levelUniqueId", the same shape as the task's
            // levelKeys, so the two compare by ordinal string equality; ToDictionary throws on a
            // duplicate owner key.
            Dictionary<string, string> memberLevelBy = ((JArray)sourceNetwork["levelBindings"]).OfType<JObject>().ToDictionary(b => (string)b["ownerKey"]!, b => (string)b["sourceKey"]! + "|" + (string)b["levelUniqueId"]!, StringComparer.Ordinal);
            JArray floorResults = new JArray();
            List<JObject> prepared = [];
            JArray engineReceipts = [];
            foreach (string levelKey in ((JArray)task["levelKeys"]).Values<string>())
            {
                List<JObject> levelMembers = [.. ((JArray)network["members"]).OfType<JObject>().Where(m => memberLevelBy.TryGetValue((string)m["key"]!, out string? memberLevel) && memberLevel == levelKey)];
                // A level with no bound members is skipped without error, and a member with no
                // binding appears on no level.
                if (levelMembers.Count == 0) continue;
                HashSet<string> memberKeys = new(levelMembers.Select(m => (string)m["key"]!), StringComparer.Ordinal);
                // Each level works on a deep copy so that trimming circuits and members never
                // changes the shared network used later for receipts and endpoints.
                JObject levelNetwork = (JObject)((JToken)network).DeepClone();
                JArray levelCircuits = [];
                foreach (JObject circuit in ((JArray)network["circuits"]).OfType<JObject>())
                {
                    // A circuit keeps only its members on this level; for example, circuit C1 with
                    // members A on L1 and B on L2 becomes C1 with only A on L1 and is dropped on a
                    // level where it has none.
                    List<string> localMembers = [.. ((JArray)circuit["members"]).Values<string>().Where(memberKeys.Contains)];
                    if (localMembers.Count == 0) continue;
                    JObject localCircuit = (JObject)((JToken)circuit).DeepClone();
                    localCircuit["members"] = new JArray(localMembers);
                    levelCircuits.Add(localCircuit);
                }
                levelNetwork["circuits"] = levelCircuits;
                levelNetwork["members"] = new JArray(levelMembers.Select(m => ((JToken)m).DeepClone()));
                HashSet<string> localCircuitKeys = [.. levelCircuits.OfType<JObject>().Select(c => (string)c["key"]!)];
                foreach (JObject member in levelNetwork["members"]!.OfType<JObject>())
                {
                    // Member circuit lists are trimmed to the circuits kept on this level, so no
                    // member points at a circuit missing from the level network.
                    member["circuitKeys"] = new JArray(((JArray)member["circuitKeys"]!).Values<string>().Where(localCircuitKeys.Contains));
                }
                JObject localPanel = ((JArray)levelNetwork["panels"]!).OfType<JObject>().Single(p => (string)p["key"] == panelKey);
                localPanel["originalObservedPosition"] = localPanel["position"]!.DeepClone();
                // The floor root moves from the real panel to the riser XY at the panel's Z, and
                // the observed position is kept alongside, so each floor plan starts at the shared
                // riser.
                localPanel["position"] = ProjectPoint(new XYZ(spinePoint.X, spinePoint.Y, panelPoint.Z));
                localPanel["positionKind"] = "internal-unbuilt-riser-handoff-root";
                Level levelHost = ProjectHostLevel(document, sourceKey, levelKey[(levelKey.LastIndexOf('|') + 1)..]);
                JObject levelCorridorSnapshot = new ConduitRackCorridorReader(document).Read(corridorSourceKey, levelHost.ProjectElevation, 2.0);
                ProjectRequire(levelCorridorSnapshot["ok"]?.Value<bool>() == true && levelCorridorSnapshot["truncated"]?.Value<bool>() != true, "The target-level architecture cannot supply a verified corridor direction.");
                // Only the direction is used here; the returned point is discarded because every
                // floor reuses the panel-level spine XY.
                ProjectNearestCorridor(levelCorridorSnapshot, spinePoint, out XYZ levelSpineVector);
                // The corridor is a fixed 2 ft by 2 ft single-bank zone at the riser, with Z set
                // to zero and across taken as BasisZ crossed with the level direction, which gives
                // a horizontal perpendicular.
                JObject levelCorridor = new()
                {
                    ["origin"] = ProjectPoint(new XYZ(spinePoint.X, spinePoint.Y, 0.0)),
                    ["across"] = ProjectPoint(XYZ.BasisZ.CrossProduct(levelSpineVector)),
                    ["along"] = ProjectPoint(levelSpineVector),
                    ["usableWidthFt"] = 2,
                    ["usableDepthFt"] = 2,
                    ["maximumBankCount"] = 1,
                    ["clearSpacingFt"] = clearanceFeet,
                    ["capacityBasis"] = "unbuilt-internal-handoff-only-not-a-panel-enclosure-proof"
                };
                JObject levelTask = (JObject)((JToken)task).DeepClone();
                levelTask["kind"] = "level-bank";
                levelTask["levelKey"] = levelKey;
                // Circuit keys are sorted ordinally so the level task does not depend on the
                // iteration order of the hash set.
                levelTask["circuitKeys"] = new JArray(localCircuitKeys.OrderBy(k => k, StringComparer.Ordinal));
                JObject preparedFloor;
                try
                {
                    preparedFloor = ProjectNativeFloorRequest(run, levelTask, levelNetwork, levelCorridor);
                }
                catch (Exception error) when (!ConduitProjectFatal(error))
                {
                    // Non-fatal failures record which level failed, chaining the previous
                    // diagnostic, and are then rethrown, so one unpreparable floor aborts the
                    // whole bank; fatal errors pass through with no diagnostic.
                    run.LastDiagnostic = new JObject
                    {
                        ["stage"] = "multi-level-floor-preparation",
                        ["unresolved"] = new JArray(new JObject
                        {
                            ["levelKey"] = levelKey,
                            ["hostLevelUniqueId"] = levelHost.UniqueId,
                            ["reason"] = error.Message,
                            ["scope"] = "Nonzero floor lanes require an explicitly aligned riser; no internal spine XY was invented."
                        }),
                        ["priorDiagnostic"] = run.LastDiagnostic?.DeepClone()
                    };
                    throw;
                }
                JObject localPlan = (JObject)preparedFloor["bankPlan"]!;
                JObject root = ((JArray)localPlan["nodes"]!).OfType<JObject>().Single(n => (string)n["kind"] == "panel");
                // Single requires exactly one panel root and exactly one section leaving it.
                JObject firstSection = ((JArray)localPlan["sections"]!).OfType<JObject>().Single(s => (string)s["fromNodeKey"] == (string)root["key"]);
                // The root section is re-analysed with a 360 degree bend limit and Revit's short
                // curve tolerance, and the result replaces its points in place, so both the stored
                // floor plan and preparedFloor carry the analysed path.
                firstSection["points"] = ConduitNativePathBuilder.AnalyzePath(new JObject { ["points"] = firstSection["points"]!.DeepClone(), ["maxBendDegrees"] = 360 }, document.Application.ShortCurveTolerance)["points"]!.DeepClone();
                floorResults.Add(new JObject { ["levelKey"] = levelKey, ["hostLevelUniqueId"] = levelHost.UniqueId, ["bankPlan"] = ((JToken)localPlan).DeepClone() });
                prepared.Add(preparedFloor);
                foreach (JObject node in ((JArray)localPlan["nodes"]!).OfType<JObject>().Where(n => (string)n["kind"] == "device"))
                {
                    // Members are looked up in the full task network rather than the level copy,
                    // so their circuit lists are still untrimmed; the filter below keeps only
                    // circuits that belong to the task.
                    JObject member = ((JArray)network["members"]!).OfType<JObject>().Single(m => (string)m["key"] == (string)node["memberKey"]);
                    engineReceipts.Add(new JObject
                    {
                        ["memberKey"] = node["memberKey"]!.DeepClone(),
                        ["position"] = node["position"]!.DeepClone(),
                        ["circuitKeys"] = new JArray(((JArray)member["circuitKeys"]!).Values<string>().Where(k => ((JArray)task["circuitKeys"]!).Values<string>().Contains(k)))
                    });
                }
            }
            // Reached with nothing prepared when no level key matched any member binding.
            ProjectRequire(prepared.Count > 0, "No complete target floor could be prepared for this bank.");
            // The source join is chosen from the prepared floor plans using the panel's own level.
            JObject sourceJoin = ProjectPreparedPanelFloorJoin(floorResults, panelLevel.UniqueId);
            JObject multi = new()
            {
                ["floorPlans"] = floorResults,
                ["panelEntry"] = ((JToken)entryFrame).DeepClone(),
                ["spineXY"] = ProjectPoint(spinePoint),
                ["boxProfile"] = boxSnapshot["profile"]!.DeepClone(),
                ["takeoff"] = takeoffSnapshot["takeoff"]!.DeepClone(),
                ["expectedTargets"] = engineReceipts,
                ["maximumSourceJoinRiseFt"] = Math.Max(12.0, ConduitRackNumber(controls, "maximumOffsetFt", -100.0, 1000.0))
            };
            // A join height is forwarded only when the join selection supplied one.
            if (sourceJoin["sourceJoinZFt"] != null) multi["sourceJoinZFt"] = sourceJoin["sourceJoinZFt"]!.DeepClone();
            JObject MultiResult = ConduitMultiLevelBankPlanner.Plan(multi);
            ProjectRequire(MultiResult["ok"]?.Value<bool>() == true && MultiResult["complete"]?.Value<bool>() == true, "The entire multi-level bank cannot form a verified connected candidate: " + MultiResult["unresolved"]);
            // The first prepared floor is the template; fields not overwritten below keep that
            // floor's values, while coordination entry receipts are merged from every floor.
            JObject result = (JObject)((JToken)prepared[0]).DeepClone();
            result["bankPlan"] = MultiResult["bankPlan"]!.DeepClone();
            result["levelUniqueId"] = panelLevel.UniqueId;
            result["panelEntry"] = ((JToken)entryFrame).DeepClone();
            result["panelEntryProof"] = entry["proof"]?.DeepClone();
            result["endpointTargets"] = ConduitAssemblyEndpoints(document, network, new JObject { ["sourceKey"] = sourceKey, ["panelUniqueId"] = panelUniqueId }, (JObject)result["bankPlan"]!, "coordination-stubs");
            result["systemColors"] = ConduitSystemColorPolicy.Create((JArray)network["circuits"]!, (run.Review.Payload["colorCoding"]?["palette"] as JObject), (JArray)network["members"]!);
            result["coordinationEntryReceipts"] = new JArray(prepared.SelectMany(r => (JArray)r["coordinationEntryReceipts"]!).Select(r => r.DeepClone()));
            result["multiLevelCoverageProof"] = MultiResult["coverageProof"]?.DeepClone();
            result["sourceJoinSelection"] = ((JToken)sourceJoin).DeepClone();
            result["projectTask"]!["packageKey"] = task["key"]!.DeepClone();
            return result;
        }
        /// <summary>
        /// Throws when any of x, y or z is missing, because each value is cast to double.
        /// </summary>
        private static XYZ ProjectPoint(JToken? p) => new((double)p![(object)"x"]!, (double)p[(object)"y"]!, (double)p[(object)"z"]!);
        private static JObject ProjectPoint(XYZ p) => new() { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z };
        /// <summary>
        /// The reason becomes the exception message, which the floor loop copies into its
        /// diagnostic.
        /// </summary>
        private static void ProjectRequire(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
        private static JObject ProjectControl(ProjectReview review) => review.Payload["controls"] as JObject ?? throw new InvalidOperationException("Missing reviewed project controls.");
        private static JObject ProjectTaskNetwork(ProjectReview review, JObject task)
        {
            string panelKey = (string)task["panelKey"]!;
            // Narrows the stored panel snapshot to the task's circuits and the members those
            // circuits reference, leaving each member's own circuitKeys unchanged.
            if (!review.Networks.TryGetValue(panelKey, out JObject? full)) throw new InvalidOperationException("The exact source panel snapshot is missing.");
            HashSet<string> keys = new(((JArray)task["circuitKeys"]!).Values<string>(), StringComparer.Ordinal);
            JArray circuits = new(((JArray)full["circuits"]!).OfType<JObject>().Where(c => keys.Contains((string)c["key"]!)).Select(c => (JToken)c.DeepClone()));
            // Fails when a task circuit key is absent from the snapshot; duplicate circuit keys in
            // the snapshot also make the counts differ and fail.
            ProjectRequire(circuits.Count == keys.Count, "Every task circuit must still exist in the selected panel.");
            HashSet<string> memberKeys = new(circuits.OfType<JObject>().SelectMany(c => ((JArray)c["members"]!).Values<string>()), StringComparer.Ordinal);
            JObject network = (JObject)((JToken)full).DeepClone();
            network["circuits"] = circuits;
            network["members"] = new JArray(((JArray)full["members"]!).OfType<JObject>().Where(m => memberKeys.Contains((string)m["key"]!)).Select(m => (JToken)m.DeepClone()));
            return network;
        }
        private static JObject ProjectNativeRequest(ProjectRun run, JObject task)
        {
            // Single-floor tasks get no network or corridor override, so ProjectNativeFloorRequest
            // receives null for both.
            if ((string)task["kind"] != "multi-level-bank") return ProjectNativeFloorRequest(run, task, null, null);
            if ((string)task["installationMode"] == "underground")
            {
                // An underground multi-level bank is rewritten as one level bank on the panel's
                // level instead of one plan per floor.
                JObject productionTask = (JObject)((JToken)task).DeepClone();
                productionTask["kind"] = "level-bank";
                productionTask["levelKey"] = task["panelLevelKey"]!.DeepClone();
                JObject productionResult = ProjectNativeFloorRequest(run, productionTask, null, null);
                productionResult["multiLevelRoutingBasis"] = "One explicitly selected underground host datum with actual source/destination bottom entries and vertical native tails; no duplicated per-floor underground planes.";
                return productionResult;
            }
            return ProjectNativeMultiLevelRequest(run, task);
        }
    }
}
