/*
 * Builds one prepared overhead shared rack support station in Revit and records a receipt for it,
 * then checks the final state of every stored station. It also reports shared-support status and
 * handles the read-only conduit rack route study requests. Execution checks the run state, the
 * server plan, the source conduit geometry and any stored receipt first. It then builds the rack,
 * checks clearance and writes the receipt inside one transaction. Source geometry and earlier
 * stations are checked again before the transaction group is merged. The route study helpers check
 * the session token, level, text and numeric fields, and return an error object instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        #region Shared project support reconstruction service boundary

        /// <summary>
        /// Returns the stored receipt unchanged when this station was already built, so a repeated
        /// call for the same station does not build a second rack. A new receipt is returned only
        /// after the whole transaction group has been merged.
        /// </summary>
        private static JObject ProjectExecuteSharedSupport(ProjectRun run, JObject station)
        {
            // Run state is checked before the document or plan is read, so a changed, failed or
            // cancelled job stops before any station lookup.
            ProjectRequire(!run.Fatal && !run.ExternalChange && !run.SharedSupportCancelled,
                "A changed, failed or cancelled job cannot create shared supports.");
            Document doc = run.Review.Document;
            JObject plan = run.SharedSupportPlan;
            ProjectRequire(plan != null && (bool?)plan["applicable"] == true,
                "Prepare actual overhead shared-station proposals first.");
            // SingleOrDefault matches on key and throws if two prepared stations share that key.
            // DeepEquals then requires the caller's station to equal the server copy in every
            // field, so an edited request or fingerprint cannot run.
            JObject prepared = ((JArray)plan["stations"]).OfType<JObject>().SingleOrDefault(s => (string)s["key"] == (string)station?["key"]);
            ProjectRequire(prepared != null && JToken.DeepEquals(prepared, station), "Only the exact server-prepared immutable shared station may execute.");
            // Hashes the current shapes of this station's source conduits and compares the result
            // with the fingerprint taken at planning time. Any conduit moved or resized since
            // planning stops the build.
            ProjectRequire(ProjectSharedHash(ProjectSharedSourceShapes(doc, ((JArray)station["sourceConduitUniqueIds"]).Values<string>())) ==
                (string)station["sourceGeometryFingerprint"],
                "The selected station source conduit shapes changed after shared-support planning.");

            // Only receipts stored under this review's input fingerprint are read. The same list
            // is used below for the neighbour-preservation pass.
            JArray receipts = ConduitProjectSupportReceiptStore.Read(doc, run.Review.InputFingerprint);
            JObject existing = receipts.OfType<JObject>().SingleOrDefault(r => (string)r["stationKey"] == (string)station["key"]);
            if (existing != null)
            {
                // A stored receipt whose station fingerprint differs means the same key was
                // prepared from different geometry, so it is refused rather than reused.
                ProjectRequire((string)existing["stationFingerprint"] == (string)station["stationFingerprint"],
                    "Stored station belongs to different prepared geometry.");
                ProjectVerifySharedSupport(doc, existing);
                // The receipt is added to the run's in-memory list only if that station key is not
                // already there, so retries do not add duplicates.
                if (!run.SharedSupportReceipts.OfType<JObject>().Any(r => (string)r["stationKey"] == (string)existing["stationKey"]))
                    run.SharedSupportReceipts.Add(existing.DeepClone());
                return existing;
            }

            // The attachment check is computed before any transaction starts, against the loaded
            // support sources. Its "complete" flag later decides the receipt status.
            string mode = (string)plan["attachmentMode"];
            JArray supportTargets = ConduitAssemblyLoadedSources(doc);
            JObject request = (JObject)station["request"].DeepClone();
            JObject attachment = ProjectSharedAttachment(doc, request, supportTargets, mode);
            // The clearance request reuses the loaded source keys and the review's clearance
            // distance. It is also stored in the receipt and read back as the baseline when later
            // stations are checked.
            JObject clearanceRequest = new JObject
            {
                ["sourceKeys"] = supportTargets.DeepClone(),
                ["clearanceFt"] = ProjectControl(run.Review)["clearanceFt"].DeepClone(),
                ["projectSharedSupportContacts"] = true
            };

            // The group holds the build transaction and the checks that follow it. Merging it at
            // the end gives one undo step. A failure before the merge rolls back the rack elements
            // together with the receipt written to the store.
            using (TransactionGroup group = new TransactionGroup(doc, "FentaRel shared electrical rack station"))
            {
                group.Start();
                try
                {
                    JObject built;
                    JObject clearance;
                    JObject finalReceipt;
                    JObject storeReceipt;
                    using (Transaction tx = new Transaction(doc, "FentaRel shared electrical support and independent receipt"))
                    {
                        tx.Start();
                        // The failure preprocessor is attached before any element is created.
                        // CommitOrThrow at the end of the block commits through it.
                        RoutingFailurePreprocessor rejected = RoutingFailurePreprocessor.Apply(tx);
                        using (var scope = RouteAutoHangerScope.Enter(doc))
                        {
                            built = new ConduitRackSupportBuilder(doc).Build(request);
                            // The clearance reader receives a receipt-shaped object whose
                            // "supports" array holds one copy of the built result, so the new rack
                            // is checked as a single support.
                            JObject checkReceipt = (JObject)built.DeepClone(); checkReceipt["supports"] = new JArray(built.DeepClone());
                            clearance = new ConduitAssemblyClearanceReader(doc).Check(clearanceRequest, checkReceipt);

                            // A collision, or any result other than ok, stops the build. No
                            // penetration fallback is offered for racks.
                            ProjectRequire((bool?)clearance["ok"] == true &&
                                ((JArray)clearance["collisions"]).Count == 0,
                                "Shared rack collision or operational clearance failure; racks cannot use penetration requests.");
                            ProjectSharedClearanceEvidence(clearance);
                            // Full verification needs both complete clearance coverage and
                            // complete attachment. Without both, only review generation mode may
                            // continue, and the receipt is then marked "coordination-review"
                            // instead of "native-verified".
                            bool sharedVerified = (bool?)clearance["complete"] == true && (bool?)attachment["complete"] == true;
                            ProjectRequire(sharedVerified || (string)ProjectControl(run.Review)["generationMode"] == "review",
                                "Shared support requires explicit review mode while coverage or attachment remains unverified.");
                            finalReceipt = new JObject
                            {
                                ["inputFingerprint"] = run.Review.InputFingerprint,
                                ["stationKey"] = station["key"].DeepClone(),
                                ["stationFingerprint"] = station["stationFingerprint"].DeepClone(),
                                ["projectInfoUniqueId"] = doc.ProjectInformation.UniqueId,
                                ["sourceGeometryFingerprint"] = station["sourceGeometryFingerprint"].DeepClone(),
                                ["projectSourceGeometryFingerprint"] = plan["sourceGeometryFingerprint"].DeepClone(),
                                ["sourceTaskKeys"] = station["sourceTaskKeys"].DeepClone(),
                                ["sourceConduitUniqueIds"] = station["sourceConduitUniqueIds"].DeepClone(),
                                ["sourceShapes"] = station["sourceShapes"].DeepClone(),
                                ["request"] = request.DeepClone(),
                                ["built"] = built.DeepClone(),
                                ["status"] = sharedVerified ? "native-verified" : "coordination-review",
                                ["attachmentMode"] = mode,
                                ["attachmentSourceKeys"] = supportTargets.DeepClone(),
                                ["attachmentVerification"] = attachment.DeepClone(),
                                ["clearanceRequest"] = clearanceRequest,
                                ["clearance"] = clearance,
                                ["scope"] = "Separate horizontal shared-rack receipt; no vertical-riser, anchor, clamp, load-capacity or whole-school engineering approval."
                            };
                            // The built elements are shown only when the run's view id still
                            // resolves to a View. A missing or other element is skipped quietly.
                            if (run.ViewUid != null &&
                                doc.GetElement(run.ViewUid) is View view) ProjectShowOwned(doc, view, built);
                            // The receipt is written in the same transaction as the rack, so both
                            // commit or neither does.
                            storeReceipt = ConduitProjectSupportReceiptStore.Write(doc, finalReceipt);
                            rejected.CommitOrThrow(tx, "shared electrical support station");
                        }
                    }

                    // Runs after the inner commit but before the group is merged. If building
                    // changed any source conduit, the group can still be rolled back.
                    ProjectRequire(ProjectSharedHash(ProjectSharedSourceShapes(doc, ((JArray)station["sourceConduitUniqueIds"]).Values<string>())) ==
                        (string)station["sourceGeometryFingerprint"],
                        "Shared support construction changed an original source conduit shape.");
                    ProjectVerifySharedSupport(doc, finalReceipt);
                    // The new rack's world-space bounds are compared with each earlier receipt's
                    // bounds. Only earlier stations that could interact are verified again; the
                    // others are left unchecked here.
                    JArray newBounds = ProjectSharedActualSupportBounds(doc, built);
                    double newClearance = (double)clearanceRequest["clearanceFt"];
                    foreach (JObject old in receipts.OfType<JObject>())
                    {
                        JArray oldBounds = ProjectSharedActualSupportBounds(doc, (JObject)old["built"]);
                        JToken oldValue = old["clearanceRequest"]?["clearanceFt"];
                        // The earlier clearance must be a JSON integer or float. A missing value
                        // or a numeric string stops the new station, because no baseline exists
                        // for the interaction test.
                        ProjectRequire(oldValue != null && (oldValue.Type == JTokenType.Integer || oldValue.Type == JTokenType.Float),
                            "Earlier station has no exact numeric clearance baseline.");
                        double oldClearance = (double)oldValue;
                        if (oldBounds.OfType<JObject>().Any(a =>
                            newBounds.OfType<JObject>().Any(b => ConduitSharedSupportNeighborPolicy.CouldInteract(a, b, oldClearance, newClearance))))
                        {
                            // A non-fatal verification failure is rethrown with the earlier
                            // station key and receipt id attached. Exceptions that
                            // ConduitProjectFatal reports as fatal pass through unwrapped.
                            try { ProjectVerifySharedSupport(doc, old); }
                            catch (System.Exception e) when (!ConduitProjectFatal(e))
                            {
                                throw new InvalidOperationException(
                                    "New shared station would change earlier station " + (string)old["stationKey"] +
                                    " / receipt " + (string)old["receiptId"] + ": " + e.Message, e);
                            }
                        }
                    }
                    // Assimilate merges the group into one undoable operation. Any status other
                    // than Committed stops here, before the receipt is returned or kept in the
                    // run.
                    ProjectRequire(group.Assimilate() == TransactionStatus.Committed,
                        "The shared rack station did not commit atomically.");
                    // The receipt id and store id come from the store write result. They are
                    // copied onto the returned receipt only after the merge has committed.
                    finalReceipt["receiptId"] = storeReceipt["receiptId"].DeepClone();
                    finalReceipt["storeUniqueId"] = storeReceipt["storeUniqueId"].DeepClone();
                    run.SharedSupportReceipts.Add(finalReceipt.DeepClone());
                    return finalReceipt;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    // After a regeneration failure, rollback is attempted and any error from it is
                    // swallowed, so the original regeneration exception is the one rethrown.
                    try { group.RollBack(); } catch { }
                    throw;
                }
                catch
                {
                    // Rollback only while the group is still Started. After a merge, or once the
                    // group has ended, the exception is simply rethrown.
                    if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Each entry must be a JSON object with an integer id, a string unique id and kind
        /// "rack-support". The list must hold 1 to 128 entries. An empty or oversized inventory
        /// stops the caller instead of returning empty bounds.
        /// </summary>
        private static JArray ProjectSharedActualSupportBounds(Document doc, JObject built)
        {
            JArray created = built?["createdElements"] as JArray;
            ProjectRequire(created != null && created.Count > 0 && created.Count <= 128,
                "Bounded exact support inventory required for preservation broadphase.");
            JArray bounds = new JArray();
            var seenIds = new HashSet<long>();
            var seenUids = new HashSet<string>(StringComparer.Ordinal);
            foreach (JToken token in created)
            {
                ProjectRequire(token is JObject && token["id"]?.Type == JTokenType.Integer &&
                    token["uniqueId"]?.Type == JTokenType.String &&
                    (string)token["kind"] == "rack-support",
                    "Exact support ID/UID/class required for preservation broadphase.");
                long id = (long)token["id"]; string uniqueId = (string)token["uniqueId"];
                Element element = doc.GetElement(new ElementId(id));
                // Only the builder's own bounded classes/kind are interrogated; no
                // unsupported native object may affect the read-only broadphase.
                ProjectRequire(id > 0 && !string.IsNullOrWhiteSpace(uniqueId) && seenIds.Add(id) &&
                    seenUids.Add(uniqueId) && element != null && element.IsValidObject && element.UniqueId == uniqueId &&
                    (element is DirectShape || element is FamilyInstance),
                    "Earlier support disappeared, duplicated, changed class or reused an ID.");
                // get_BoundingBox(null) gives model bounds whose Min and Max lie in the box's own
                // coordinate frame, so they cannot be used as world bounds directly.
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                ProjectRequire(box != null, "Unknown support bounds cannot exclude an earlier station; new station refused.");
                ProjectRequire(box.Min.X <= box.Max.X && box.Min.Y <= box.Max.Y && box.Min.Z <= box.Max.Z,
                    "Unordered native support bounds cannot exclude an earlier station.");
                double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
                double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
                // All eight corners are transformed and the axis-aligned envelope is kept.
                // Example: local Min (0,0,0), Max (1,2,3), rotated 90° about Z, gives world
                // minimum (-2,0,0) and maximum (0,1,3).
                for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
                {
                    XYZ p = box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X,
                        y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z));
                    // Any NaN or infinite corner stops the check, because such bounds could not
                    // rule out an interaction with an earlier station.
                    ProjectRequire(!double.IsNaN(p.X) && !double.IsInfinity(p.X) &&
                        !double.IsNaN(p.Y) && !double.IsInfinity(p.Y) &&
                        !double.IsNaN(p.Z) && !double.IsInfinity(p.Z),
                        "Nonfinite support bounds cannot exclude an earlier station.");
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
                }
                bounds.Add(new JObject
                {
                    ["id"] = id, ["uniqueId"] = uniqueId, ["kind"] = "rack-support",
                    ["minimum"] = new JObject { ["x"] = minX, ["y"] = minY, ["z"] = minZ },
                    ["maximum"] = new JObject { ["x"] = maxX, ["y"] = maxY, ["z"] = maxZ }
                });
            }
            return bounds;
        }

        /// <summary>
        /// Unlike single-station execution, this re-hashes every source conduit listed in the plan
        /// and verifies every stored receipt. Any mismatch stops it. An inapplicable plan returns
        /// ok with complete false and does not touch the document.
        /// </summary>
        private static JObject ProjectVerifyAllSharedSources(ProjectRun run)
        {
            ProjectRequire(!run.Fatal && !run.ExternalChange, "A changed or failed document cannot verify final shared-support conservation.");
            JObject plan = run.SharedSupportPlan; ProjectRequire(plan != null, "No prepared shared-support source baseline.");
            if ((bool?)plan["applicable"] != true)
                return new JObject
                {
                    ["ok"] = true, ["applicable"] = false, ["complete"] = false,
                    ["reason"] = "No overhead shared-support source baseline applies."
                };
            Document doc = run.Review.Document;
            JArray shapes = ProjectSharedSourceShapes(doc, ((JArray)plan["sourceShapes"]).OfType<JObject>().Select(s => (string)s["uniqueId"]));
            ProjectRequire(ProjectSharedHash(shapes) == (string)plan["sourceGeometryFingerprint"],
                "Shared-support phase changed a source conduit's exact native geometry.");
            JArray stored = ConduitProjectSupportReceiptStore.Read(doc, run.Review.InputFingerprint);
            var stationResults = new JArray();
            // Each stored receipt is verified in stored order. The first failure stops the loop,
            // so no partial station list is returned.
            foreach (JObject receipt in stored.OfType<JObject>())
            {
                ProjectVerifySharedSupport(doc, receipt);
                stationResults.Add(new JObject
                {
                    ["stationKey"] = receipt["stationKey"].DeepClone(),
                    ["receiptId"] = receipt["receiptId"].DeepClone(),
                    ["status"] = receipt["status"].DeepClone()
                });
            }
            // wholeProjectSupportCleared is always false. A successful result covers only the
            // retained stations and the unchanged sources.
            return new JObject
            {
                ["ok"] = true, ["sourceConduitCount"] = shapes.Count,
                ["sourceGeometryFingerprint"] = plan["sourceGeometryFingerprint"].DeepClone(),
                ["verifiedStationReceipts"] = stationResults,
                ["wholeProjectSupportCleared"] = false
            };
        }

        /// <summary>
        /// Every plan read is null-conditional, so a missing plan reports not applicable, zero
        /// planned stations and empty review arrays. canApply is always false.
        /// </summary>
        private static JObject ProjectSharedSupportStatus(ProjectRun run)
        {
            JObject plan = run.SharedSupportPlan;
            return new JObject {
                ["applicable"] = (bool?)plan?["applicable"] == true,
                ["plannedStationCount"] = (plan?["stations"] as JArray)?.Count ?? 0,
                ["nextStationIndex"] = run.SharedSupportIndex,
                ["retainedStationCount"] = run.SharedSupportReceipts.Count,
                ["cancelled"] = run.SharedSupportCancelled, ["error"] = run.SharedSupportError,
                ["horizontalProposalCoverageComplete"] = (bool?)plan?["coverageComplete"] == true,
                ["verticalSupportReview"] = plan?["verticalSupportReview"]?.DeepClone() ?? new JArray(),
                ["unresolved"] = plan?["unresolved"]?.DeepClone() ?? new JArray(),
                ["wholeProjectSupportCleared"] = false, ["canApply"] = false,
                ["scope"] = "Actual retained shared stations only. Vertical risers and engineering support capacity remain separate review."
            };
        }

        #endregion

        /// <summary>
        /// Read-only entry point. Any exception, including the missing-project and missing-identity
        /// cases, becomes a failure object instead of propagating.
        /// </summary>
        private static JObject ConduitRackContext(UIDocument uidoc)
        {
            try
            {
                Document doc = uidoc?.Document;
                if (doc == null || !doc.IsValidObject)
                    throw new InvalidOperationException("Open a project before studying conduit racks.");
                // The session token is returned to the client. Later requests must send it back so
                // ConduitRackRequireDocument can confirm they still target this document.
                string token = DocumentSessionIdentity.GetToken(doc);
                if (string.IsNullOrEmpty(token))
                    throw new InvalidOperationException("The active project identity is unavailable. Reopen the route study.");
                var network = new ConduitRackNetworkReader(doc).Read("host", null, 5000);
                // Levels are sorted by elevation, then by ordinal unique id, so levels at equal
                // heights always appear in the same order.
                var levels = new JArray(new FilteredElementCollector(doc).OfClass(typeof(Level)).
                    Cast<Level>().OrderBy(l => l.ProjectElevation).ThenBy(l => l.UniqueId, StringComparer.Ordinal).
                    Select(l => new JObject { ["uniqueId"] = l.UniqueId, ["name"] = l.Name, ["elevationFt"] = l.ProjectElevation }));
                return new JObject
                {
                    ["ok"] = true, ["sessionToken"] = token, ["documentTitle"] = doc.Title,
                    ["levels"] = levels,
                    ["activeLevelUniqueId"] = (uidoc.ActiveView as ViewPlan)?.GenLevel?.UniqueId,
                    ["network"] = network, ["corridorSources"] = network["sources"]?.DeepClone(),
                    ["sizeCatalog"] = new ConduitRackSizeCatalogReader(doc).Read(),
                    ["canApply"] = false, ["mode"] = "read-only-route-study"
                };
            }
            catch (Exception e) { return ConduitRackFailure(e.Message); }
        }

        private static Document ConduitRackRequireDocument(UIDocument uidoc, JObject payload)
        {
            Document doc = uidoc?.Document;
            string token = doc == null ? null : DocumentSessionIdentity.GetToken(doc);
            // A null document, an invalid document, a missing token or a token different from the
            // payload's all give the same reload message.
            if (doc == null || !doc.IsValidObject || string.IsNullOrEmpty(token) || payload == null ||
                (string)payload["sessionToken"] != token)
                throw new InvalidOperationException("The active project changed. Reload Conduit Racks before continuing.");
            return doc;
        }

        private static Level ConduitRackRequireLevel(Document doc, JObject payload)
        {
            string level = (string)payload?["levelUniqueId"];
            // The level must resolve by unique id to an actual Level. Any other element type, or a
            // blank id, is refused.
            if (!string.IsNullOrWhiteSpace(level) && doc.GetElement(level) is Level typed) return typed;
            throw new InvalidOperationException("Choose an available project level. A 3D view does not supply a plan level.");
        }

        private static string ConduitRackRequiredText(JObject payload, string field)
        {
            JToken value = payload?[field];
            // Only a non-blank JSON string is accepted. A number or boolean in that field counts
            // as missing.
            if (value == null || value.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)value))
                throw new InvalidOperationException("Missing " + field + ". Reload the route study.");
            return (string)value;
        }

        private static double ConduitRackNumber(JObject payload, string field, double min, double max)
        {
            JToken value = payload?[field];
            // Only JSON integer or float tokens are accepted. For example, the string "3" is
            // refused even though it looks numeric.
            if (value == null || (value.Type != JTokenType.Integer && value.Type != JTokenType.Float))
                throw new InvalidOperationException("Enter a numeric value for " + field + ".");
            double number = (double)value;
            // Both bounds are inclusive. With min 0 and max 10, the value 10 passes and 10.5 is
            // refused.
            if (double.IsNaN(number) || double.IsInfinity(number) || number < min || number > max)
                throw new InvalidOperationException("Value is outside the supported range for " + field + ".");
            return number;
        }

        /// <summary>
        /// Every failure also sets canApply to false, matching the read-only responses.
        /// </summary>
        private static JObject ConduitRackFailure(string message) =>
            new JObject { ["ok"] = false, ["error"] = message, ["canApply"] = false };

        /// <summary>
        /// Resolve explicit selected circuit keys against the assigned circuits.
        /// </summary>
        private static HashSet<string> ConduitRackScope(JObject payload, JArray circuits)
        {
            // Omission (not JSON null) remains the explicit panel-level action.
            // A supplied circuit key must resolve exactly; never widen it.
            if (payload["selectedCircuitKeys"] == null) return null;
            // An explicit JSON null is a JValue, so the cast gives null and the request is
            // refused. Only omitting the field selects the whole panel.
            JArray keys = payload["selectedCircuitKeys"] as JArray;
            if (keys == null || keys.Count < 1 || keys.Count > 256 ||
                keys.Any(k => k.Type != JTokenType.String))
                throw new InvalidOperationException(
                    "Select one to 256 actual assigned circuits for the route.");
            // Ordinal matching keeps keys case-sensitive. A duplicate shrinks the set, so
            // ["A","A"] gives 1 against 2 and is refused. Each key must match a circuit of type
            // "Circuit" with at least one member, which excludes spaces and spares.
            var selected = new HashSet<string>(keys.Values<string>(), StringComparer.Ordinal);
            if (selected.Count != keys.Count || selected.Any(k => !circuits.OfType<JObject>().Any(c =>
                (string)c["key"] == k && (string)c["circuitType"] == "Circuit" &&
                ((c["members"] as JArray)?.Count ?? 0) > 0)))
                throw new InvalidOperationException(
                    "Circuit selection changed or contains a space/spare. Refresh and select actual assigned circuits.");
            return selected;
        }

        private static JObject ConduitRackNetwork(UIDocument uidoc, JObject payload)
        {
            try
            {
                Document doc = ConduitRackRequireDocument(uidoc, payload);
                // panelUniqueId may be absent and is passed on as null. The source key itself must
                // be non-blank text.
                return new ConduitRackNetworkReader(doc).Read(
                ConduitRackRequiredText(payload, "sourceKey"), (string)payload["panelUniqueId"], 5000);
            }
            catch (Exception e) { return ConduitRackFailure(e.Message); }
        }

        private static JObject ConduitRackCorridors(UIDocument uidoc, JObject payload)
        {
            try
            {
                Document doc = ConduitRackRequireDocument(uidoc, payload);
                // The level is resolved before the source key is read, so a bad level is reported
                // even when the source key is also missing.
                Level level = ConduitRackRequireLevel(doc, payload);
                return new ConduitRackCorridorReader(doc).Read(
                    ConduitRackRequiredText(payload, "sourceKey"), level.ProjectElevation, 2d);
            }
            catch (Exception e) { return ConduitRackFailure(e.Message); }
        }
    }
}
