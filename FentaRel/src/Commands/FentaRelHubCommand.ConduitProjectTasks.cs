/*
 * Builds, verifies and records native Revit conduit bank packages for a whole-project run, or
 * reuses a receipt already stored for the same input fingerprint and task key.
 * ConduitProjectExecuteTask either re-verifies a stored receipt or gets a 3D review view and calls
 * ProjectBuildNativePackage. That method creates the geometry and the receipt in one inner
 * transaction, re-verifies after that commit, and only then assimilates the enclosing group. A
 * failed level-bank build whose group was rolled back and which hit walls may get one planned
 * source-lead retry. The ProjectRun fields ViewUid, LastDiagnostic, CurrentStage and Receipts are
 * the state these methods share.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using FentaRel.UI;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Returns the task outcome. A stored receipt for this task key is reused only after its
        /// geometry, clearance, review view and review register all pass re-verification. Otherwise
        /// the package is built, with at most two attempts.
        /// </summary>
        private static JObject ConduitProjectExecuteTask(UIApplication app, ProjectRun run, JObject task)
        {
            Document doc = run.Review.Document;
            // Any task kind other than the two bank kinds is rejected here, before any receipt
            // lookup or model change.
            ProjectRequire(new[] { "level-bank", "multi-level-bank" }.Contains((string)task["kind"]), "An explicit native bank package is required.");
            run.CurrentStage = "Verify owned existing route";
            // SingleOrDefault throws when two stored receipts share this task key. No match sends
            // the task down the build path.
            var existing = ConduitProjectReceiptStore.Read(doc, run.Review.InputFingerprint).OfType<JObject>().SingleOrDefault(r => (string)r["taskKey"] == (string)task["key"]);
            if (existing != null)
            {
                var built = new ConduitAssemblyBuilder(doc).VerifyExisting((JObject)existing["request"], (JObject)existing["built"]);
                ProjectRequire(built["internalClearance"]?["complete"]?.ToObject<bool>() == true, "The existing owned package no longer has verified internal geometry.");
                // Internal clearance is required of every reused receipt, but current external
                // clearance (canAccept) only of native-verified ones, so coordination-review
                // receipts stay reusable while clearance is unresolved.
                if ((string)existing["status"] == "native-verified") ProjectRequire(built["canAccept"]?.ToObject<bool>() == true, "The stored native route no longer has verified current clearance.");
                // Prefers the receipt's own reviewViewUniqueId and falls back to the view id
                // recorded in the built readback's system graphics.
                View existingView = doc.GetElement((string)(existing["reviewViewUniqueId"] ?? existing["built"]?["systemGraphics"]?["viewUniqueId"])) as View;
                ProjectRequire(existingView != null, "The stored package review view disappeared.");
                var freshness = ConduitProjectReviewFreshness.Verify((JObject)existing["sourceBoundaries"]["review"], built);
                ProjectRequire(freshness["ok"]?.ToObject<bool>() == true, "The existing review register no longer matches current clearance/attachments: " + freshness["diagnostics"]);
                ConduitProjectVerifyReview(doc, existing, existingView);
                run.ViewUid = existingView.UniqueId;
                run.Receipts.Add(existing.DeepClone());
                // Framing applies only to 3D views. A non-fatal display error is stored on the
                // receipt object as displayDiagnostic instead of failing the reuse.
                try { if (existingView is View3D existingView3D) ProjectFrameOwned(run, existingView3D, built); }
                catch (Exception ex) when (!ConduitProjectFatal(ex)) { existing["displayDiagnostic"] = ex.Message; }
                var reused = ProjectTaskOutcome(run, task, existing, (string)existing["status"]);
                reused["reusedExisting"] = true;
                return reused;
            }
            JObject request = ProjectNativeRequest(run, task);
            // The first task of a run gets or creates the shared review view, and later tasks look
            // it up by run.ViewUid. If the stored id no longer resolves to a View3D, the cast
            // gives null and the next check fails.
            View3D view = run.ViewUid == null ? ProjectWholeReviewView(app.ActiveUIDocument) : doc.GetElement(run.ViewUid) as View3D;
            ProjectRequire(view != null, "The exact native review view is unavailable.");
            run.ViewUid = view.UniqueId;
            Exception transientGroupFailure = null;
            // The second pass happens only after the catch below has replaced the request with a
            // retry candidate and used continue. A failure on the second pass is rethrown, because
            // the retry condition requires attempt 0.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try { return ProjectBuildNativePackage(app, run, task, request, view); }
                catch (Exception ex) when (!ConduitProjectFatal(ex))
                {
                    // Retries only on the first attempt, only for single-level banks, and only
                    // when ProjectBuildNativePackage reported that its whole transaction group was
                    // rolled back, so the candidate starts from an unchanged model.
                    if (attempt == 0 && (string)task["kind"] == "level-bank" && run.LastDiagnostic?["originalGroupRolledBack"]?.ToObject<bool>() == true)
                    {
                        var rolledBackReadback = run.LastDiagnostic?["nativeBuildReadback"] as JObject;
                        // Without the failed build's readback there are no collisions to plan
                        // from, so the original exception propagates.
                        if (rolledBackReadback == null) throw;
                        // The snapshot keeps the failed build's diagnostic. The finally below
                        // restores it with the retry verdict attached, whether the retry is
                        // accepted, refused or the planner throws.
                        var retrySnapshot = (JObject)run.LastDiagnostic.DeepClone();
                        var leadRetry = new JObject { ["status"] = "checking-bounded-source-lead-retry" };
                        try
                        {
                            var confirmedWalls = new JArray();
                            // Keeps each collision once per sourceKey and obstacleUID pair, and
                            // only if that obstacle resolves to a wall element in its source.
                            // Unresolved elements give a null category and are skipped.
                            foreach (JObject hit in (((rolledBackReadback["clearance"] as JObject)?["collisions"] as JArray) ?? new JArray()).OfType<JObject>())
                            {
                                if (ProjectSource(doc, (string)hit["sourceKey"]).GetElement((string)hit["obstacleUID"])?.Category?.Id.Value != -2000011  // OST_Walls
                                    || confirmedWalls.OfType<JObject>().Any(w => (string)w["sourceKey"] == (string)hit["sourceKey"] && (string)w["obstacleUID"] == (string)hit["obstacleUID"])) continue;
                                confirmedWalls.Add(new JObject { ["sourceKey"] = hit["sourceKey"].DeepClone(), ["obstacleUID"] = hit["obstacleUID"].DeepClone(), ["categoryId"] = -2000011L });
                            }
                            // A bare throw here rethrows the original build exception after the
                            // finally runs, so non-wall collisions are never retried.
                            if (confirmedWalls.Count == 0) throw;
                            string levelUid = (string)request["levelUniqueId"];
                            string symbolUid = (string)request["options"]["boxSymbolUniqueId"];
                            // Only the first bank section supplies the diameter and conduit type
                            // used to measure the box profile and takeoff. An empty sections array
                            // makes First throw.
                            var section = ((JArray)request["bankPlan"]["sections"]).OfType<JObject>().First();
                            double diameter = (double)section["nominalDiameterFt"];
                            var box = ProjectMeasuredBox(run, symbolUid, levelUid, diameter);
                            var take = ProjectMeasuredTakeoff(run, (string)section["conduitTypeUniqueId"], levelUid, diameter);
                            // priorRetryCount is always 0 here, because this branch runs only on
                            // attempt 0.
                            var retry = ConduitSourceLeadRetryPlanner.Plan(new JObject { ["request"] = request, ["built"] = rolledBackReadback, ["boxProfile"] = box["profile"], ["takeoff"] = take["takeoff"], ["priorRetryCount"] = attempt, ["confirmedWallOwners"] = confirmedWalls });
                            leadRetry["status"] = retry["eligible"]?.ToObject<bool>() == true ? "candidate-proposed" : "retry-refused";
                            string reason = (string)retry["reason"];
                            // Stores at most 1000 characters of the reason. A 1500-character
                            // reason keeps its first 1000.
                            if (reason != null) leadRetry["reason"] = reason.Substring(0, Math.Min(1000, reason.Length));
                            // The candidate is used only when the planner reports ok, eligible and
                            // requiresOriginalGroupRollback all true. Otherwise the original
                            // failure propagates.
                            if (!(retry["ok"]?.ToObject<bool>() == true && retry["eligible"]?.ToObject<bool>() == true && retry["requiresOriginalGroupRollback"]?.ToObject<bool>() == true)) throw;
                            transientGroupFailure = ex;
                            // Cloned so the recovery note added next does not alter the planner's
                            // own result.
                            request = (JObject)retry["candidateRequest"].DeepClone();
                            request["sourceApproachRecovery"] = new JObject(){["status"]="candidate-after-confirmed-whole-group-rollback",["attempt"]=1,["originalFailure"]=ex.Message,["originalSourcePath"]=retry["originalSourcePath"].DeepClone(),["candidateSourcePath"]=retry["candidateSourcePath"].DeepClone(),["sourceWallEvidence"]=retry["sourceWallEvidence"].DeepClone(),["verification"]="All new native construction and review proofs required; no intersection is waived."};
                            run.CurrentStage = "Retry measured source approach after wall collision";
                        }
                        finally { retrySnapshot["sourceLeadRetryDiagnostic"] = leadRetry; run.LastDiagnostic = retrySnapshot; }
                        continue;
                    }
                    throw;
                }
            }
            throw new InvalidOperationException("The bounded native source approach retry did not finish.", transientGroupFailure);
        }

        /// <summary>
        /// Runs the build inside a TransactionGroup. The inner transaction creates conduits, review
        /// markers, graphics and the receipt, then commits, and the committed state is verified
        /// again before Assimilate. Any failure after that inner commit still rolls back the whole
        /// group, receipt included. The catch records whether that rollback happened, for the
        /// caller's retry decision.
        /// </summary>
        private static JObject ProjectBuildNativePackage(UIApplication app, ProjectRun run, JObject task, JObject request, View3D view)
        {
            Document doc = run.Review.Document;
            using (var group = new TransactionGroup(doc, "FentaRel whole-project conduit package"))
            {
                group.Start();
                try
                {
                    JObject built; JObject record; JObject saved; JObject verified; JObject freshness;
                    using (var tx = new Transaction(doc, "FentaRel native conduit package and review register"))
                    {
                        tx.Start();
                        var sweep = RoutingFailurePreprocessor.Apply(tx);
                        using (RouteAutoHangerScope.Enter(doc))
                        {
                        run.CurrentStage = "Create native conduits, fittings and boxes";
                        // The diagnostic is reset with the request before Build, and the readback
                        // is added straight after it, before any requirement is checked. A failed
                        // check therefore still leaves the readback the retry planner needs.
                        run.LastDiagnostic = new JObject { ["stage"] = "native-build-request", ["request"] = request.DeepClone() };
                        built = new ConduitAssemblyBuilder(doc).Build(request);
                        run.LastDiagnostic["nativeBuildReadback"] = built.DeepClone();
                        ProjectRequire(built["internalClearance"]?["complete"]?.ToObject<bool>() == true, "Native fittings, boxes or supports collide within this package.");
                        // A missing or JSON-null attachmentVerification passes. A present one must
                        // be an object whose complete flag is true.
                        ProjectRequire(built["attachmentVerification"] == null || built["attachmentVerification"].Type == JTokenType.Null || built["attachmentVerification"] is JObject vj && vj["complete"]?.ToObject<bool>() == true, "Structural attachments could not be measured completely.");
                        // Example: canAccept true with projectSharedSupportsDeferred true gives
                        // accepted false, so the receipt is stored as coordination-review.
                        // canAccept false is allowed to continue only when generationMode is
                        // review.
                        bool accepted = (bool?)built["canAccept"] == true && (bool?)request["options"]?["projectSharedSupportsDeferred"] != true;
                        ProjectRequire((bool?)built["canAccept"] == true || (string)ProjectControl(run.Review)["generationMode"] == "review", "External clearance remains unresolved. Use coordination-review mode to retain explicitly marked review work.");
                        JObject review = ConduitProjectCreateReview(doc, request, built, view, task);
                        ProjectShowOwned(doc, view, built);
                        ConduitSystemGraphicsService.Apply(doc, view, request, built);
                        record = new JObject
                        {
                            ["inputFingerprint"] = run.Review.InputFingerprint,
                            ["taskKey"] = task["key"].DeepClone(), ["panelKey"] = task["panelKey"].DeepClone(),
                            ["projectInfoUniqueId"] = doc.ProjectInformation.UniqueId,
                            ["reviewViewUniqueId"] = view.UniqueId,
                            ["sourceNetworkFingerprint"] = run.Review.Networks[(string)task["panelKey"]]["fingerprint"].DeepClone(),
                            ["request"] = request.DeepClone(), ["built"] = built.DeepClone(),
                            ["circuitKeys"] = task["circuitKeys"].DeepClone(), ["memberOccurrenceKeys"] = task["memberOccurrenceKeys"].DeepClone(),
                            ["status"] = accepted ? "native-verified" : "coordination-review",
                            ["panelEntry"] = request["panelEntry"].DeepClone(),
                            ["outerDiameterFt"] = task["sizeBinding"]["outerDiameterFt"].DeepClone(),
                            ["sourceBoundaries"] = new JObject { ["clearance"] = built["clearance"].DeepClone(), ["review"] = review, ["supports"] = (bool?)request["options"]?["projectSharedSupportsDeferred"] == true ? "Deferred to separate shared-rack pass; this route receipt does not certify support coverage." : "Underground route; no overhead rack support required." }
                        };
                        // The receipt is written inside the same transaction as the geometry, so a
                        // group rollback removes both together.
                        saved = ConduitProjectReceiptStore.Write(doc, record);
                        sweep.CommitOrThrow(tx, "whole-project conduit package");
                        }
                    }
                    run.CurrentStage = "Verify committed native connectivity and review markers";
                    // Re-reads the committed model against the same request and readback, since
                    // the commit itself may change the elements.
                    verified = new ConduitAssemblyBuilder(doc).VerifyExisting(request, built);
                    ProjectRequire(verified["internalClearance"]?["complete"]?.ToObject<bool>() == true, "Native commit changed the package's verified internal geometry.");
                    if ((string)record["status"] == "native-verified") ProjectRequire(verified["canAccept"]?.ToObject<bool>() == true, "Current clearance no longer permits the verified package.");
                    freshness = ConduitProjectReviewFreshness.Verify((JObject)record["sourceBoundaries"]["review"], verified);
                    ProjectRequire(freshness["ok"]?.ToObject<bool>() == true, "The committed package changed its review boundaries: " + freshness["diagnostics"]);
                    ConduitProjectVerifyReview(doc, record, view);
                    // receiptId is copied onto the record, and the record added to run.Receipts,
                    // only after the group has assimilated.
                    ProjectRequire(group.Assimilate() == TransactionStatus.Committed, "The native package did not commit.");
                    record["receiptId"] = saved["receiptId"].DeepClone(); run.Receipts.Add(record.DeepClone());
                    // Framing and switching the active view are display steps. Their non-fatal
                    // errors go into displayDiagnostic and do not undo the committed package.
                    try { ProjectFrameOwned(run, view, built); if (app.ActiveUIDocument.ActiveView.Id != view.Id) app.ActiveUIDocument.RequestViewChange(view); }
                    catch (Exception ex) when (!ConduitProjectFatal(ex)) { record["displayDiagnostic"] = ex.Message; }
                    run.CurrentStage = "Package retained and verified";
                    return ProjectTaskOutcome(run, task, record, (string)record["status"]);
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { try { group.RollBack(); } catch { } throw; }
                catch
                {
                    // A group already rolled back counts as rolled back. A started group is rolled
                    // back here. The flag is recorded only when a diagnostic object exists.
                    bool rolledBack = group.GetStatus() == TransactionStatus.RolledBack;
                    if (group.GetStatus() == TransactionStatus.Started) rolledBack = group.RollBack() == TransactionStatus.RolledBack;
                    if (run.LastDiagnostic != null) run.LastDiagnostic["originalGroupRolledBack"] = rolledBack;
                    throw;
                }
            }
        }

        /// <summary>
        /// Places the receipt id in verificationReceiptId for native-verified status or in
        /// reviewReceiptId for coordination-review. The other field is null, and both are null for
        /// any other status.
        /// </summary>
        private static JObject ProjectTaskOutcome(ProjectRun run, JObject task, JObject record, string status)
        {
            return new JObject { ["status"] = status, ["inputFingerprint"] = run.Review.InputFingerprint, ["taskKey"] = task["key"].DeepClone(), ["circuitKeys"] = task["circuitKeys"].DeepClone(), ["memberOccurrenceKeys"] = task["memberOccurrenceKeys"].DeepClone(), ["verificationReceiptId"] = status == "native-verified" ? record["receiptId"]?.DeepClone() : null, ["reviewReceiptId"] = status == "coordination-review" ? record["receiptId"]?.DeepClone() : null, ["counts"] = record["built"]?["counts"]?.DeepClone(), ["reviewViewUniqueId"] = run.ViewUid };
        }

        /// <summary>
        /// Works on a copy of the controls with maxPreflightTasks forced to 200. It groups overhead
        /// level-bank tasks by levelKey in ordinal order and reads the corridor at each level's
        /// elevation. Then it scores all plan tasks against those per-level corridor reads.
        /// </summary>
        private static JObject ProjectPrioritizeCoordinates(Document doc, JObject input, JObject plan)
        {
            JObject controls = (JObject)input["controls"].DeepClone();
            controls["maxPreflightTasks"] = 200;
            string corridor = ConduitRackRequiredText(controls, "corridorSourceKey");
            var sources = new JArray();
            var levelGroups = ((JArray)plan["tasks"]).OfType<JObject>().Where(t => (string)t["kind"] == "level-bank" && (string)t["installationMode"] == "overhead").GroupBy(t => (string)t["levelKey"], StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            int preflightIndex = 0;
            foreach (var group in levelGroups)
            {
                // Progress is the group index times 100 over the group count. Example: index 3 of
                // 8 groups reports 37.
                FentaRelPane.ReportProgress(preflightIndex++ * 100 / Math.Max(1, levelGroups.Count), "Read project corridor topology", group.Key);
                JObject first = group.First();
                var source = new JObject { ["levelKey"] = group.Key };
                try
                {
                    // At most 64 levels are read. From the 65th group on, this check fails, and
                    // each remaining level gets a failed corridor entry carrying this message
                    // instead.
                    ProjectRequire(sources.Count < 64, "The bounded corridor-level preflight limit was reached; remaining tasks need native planning.");
                    // The level unique id is the text after the last '|' in the key. A key without
                    // '|' gives LastIndexOf -1, so the whole key is used.
                    string levelUid = group.Key.Substring(group.Key.LastIndexOf('|') + 1);
                    Level level = ProjectHostLevel(doc, (string)first["sourceKey"], levelUid);
                    source["hostLevelUniqueId"] = level.UniqueId;
                    source["levelElevationFt"] = level.ProjectElevation;
                    source["corridorRead"] = new ConduitRackCorridorReader(doc).Read(corridor, level.ProjectElevation, 2d);
                }
                catch (Exception ex) when (!ConduitProjectFatal(ex))
                {
                    // A failed read still adds an entry with ok false and the error as unresolved,
                    // so scoring sees every level group.
                    source["corridorRead"] = new JObject { ["ok"] = false, ["truncated"] = false, ["corridors"] = new JArray(), ["unresolved"] = new JArray(ex.Message) };
                }
                sources.Add(source);
            }
            FentaRelPane.ReportProgress(0, "Prioritize reachable coordinate packages", "All circuits remain in the coverage ledger; physical fit still needs native verification.");
            // Writes a copy of the sources into the caller's input object, a side effect visible
            // after this method returns.
            input["coordinatePreflightSources"] = sources.DeepClone();
            return ConduitProjectReadinessPriority.Score((JArray)plan["tasks"], (JArray)input["panels"], sources, controls);
        }

        /// <summary>
        /// Gets or creates the named 3D review view and resets its visibility state in one
        /// transaction, so all owned elements can be shown in it. An existing view's section box is
        /// kept. A newly created view has it turned off.
        /// </summary>
        private static View3D ProjectWholeReviewView(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            using var tx = new Transaction(doc, "FentaRel electrical project review view");
            tx.Start();
            var sweep = RoutingFailurePreprocessor.Apply(tx);
            View3D view = ClashNavigatorViews.GetOrCreate(doc, "FentaRel — Electrical Project Review", out bool created);
            // Clearing the template first lets the detail level, display style and category
            // settings below apply to the view itself.
            view.ViewTemplateId = ElementId.InvalidElementId;
            // The filters are copied with ToList before any are removed, so the loop does not
            // iterate the view's live collection while changing it.
            foreach (ElementId filter in view.GetFilters().ToList()) view.RemoveFilter(filter);
            if (view.IsTemporaryHideIsolateActive()) view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            view.AreModelCategoriesHidden = false;
            view.DetailLevel = ViewDetailLevel.Fine;
            view.DisplayStyle = DisplayStyle.Shading;
            if (created) view.IsSectionBoxActive = false;
            sweep.CommitOrThrow(tx, "electrical project review view");
            return view;
        }
    }
}
