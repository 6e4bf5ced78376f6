/*
 * Drives a whole-project conduit routing workflow inside Revit. ConduitProjectPlan builds and
 * checks a plan, then stores it as a review under a fresh id in the shared ConduitProjectReviews
 * table. ConduitProjectStart checks that review again against the live model and registers a run
 * with its own ledger in ConduitProjectRuns. The Idling handler then advances runs one step per
 * idle event: ledger route tasks first, then a shared-rack support pass once the route status
 * leaves its working states. DocumentChanged flags runs whose model was edited by something other
 * than their own step, and the next idle pass pauses those runs. ConduitProjectStatus reports on a
 * run or requests its cancellation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenMcdf;
using WinDrawing = System.Drawing;
using WinForms = System.Windows.Forms;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        private static JObject ConduitProjectPlan(UIDocument uidoc, JObject payload)
        {
            try
            {
                ProjectHealthy();
                var doc = ConduitRackRequireDocument(uidoc, payload);
                var owner = ConduitRackRequiredText(payload, "ownerToken");
                // Owner tokens longer than 200 characters are rejected before any planning work is
                // done.
                if (owner.Length > 200) throw new InvalidOperationException("Invalid whole-project owner.");
                // Only an active run on this same open document blocks a new review; runs on other
                // documents do not.
                if (ConduitProjectRuns.Values.Any(j => DocumentSessionIdentity.SameOpenDocument(j.Review.Document, doc) && ProjectRunActive(j)))
                    throw new InvalidOperationException("Stop the active project queue before reviewing new routing inputs.");
                var declared = ProjectPlanInput(doc, payload, out var networks);
                var plan = ConduitProjectBatchPlanner.Plan(declared);
                // A missing sourceKey reads as null, so it also fails this test and adds the
                // linked-source blocker.
                if ((string)payload["sourceKey"] != "host")
                {
                    ((JArray)plan["blockers"]).Add(new JObject
                    {
                        ["key"] = "linked-electrical-source",
                        ["reason"] = "Linked electrical assignments can be inventoried, but physical endpoint ownership for project generation currently requires the active host electrical model."
                    });
                    // The plan is still stored and returned after this, so the caller can see the
                    // blocker rather than get an error.
                    plan["ok"] = false; plan["complete"] = false; plan["executionComplete"] = false;
                }
                if (declared["deviceInventory"] is JObject declaredInventory)
                {
                    // Missing inventory arrays are treated as empty, so an inventory without
                    // unassigned or unresolved entries adds no blockers.
                    foreach (var unassigned in declaredInventory["unassigned"] as JArray ?? new JArray())
                        ((JArray)plan["blockers"]).Add(new JObject
                        {
                            ["key"] = unassigned["key"]?.DeepClone(), ["reason"] = "Electrical device has no native circuit/panel assignment; its assignment must be reviewed before it can be routed.", ["device"] = unassigned.DeepClone()
                        });
                    foreach (var unresolved in declaredInventory["unresolved"] as JArray ?? new JArray())
                        ((JArray)plan["blockers"]).Add(new JObject
                        {
                            ["key"] = "device-inventory", ["reason"] = "Device assignment inventory remains unresolved.", ["detail"] = unresolved.DeepClone()
                        });
                    if ((bool?)declaredInventory["truncated"] == true)
                        ((JArray)plan["blockers"]).Add(new JObject
                        {
                            ["key"] = "device-inventory-limit", ["reason"] = "The all-device inventory was truncated; whole-school coverage is incomplete."
                        });
                    // This counts every blocker on the plan, including the linked-source one added
                    // above, so any earlier blocker also marks the inventory incomplete.
                    if (((JArray)plan["blockers"]).Count > 0) { plan["ok"] = false; plan["completeInventory"] = false; plan["complete"] = false; plan["executionComplete"] = false; }
                }
                // The coverage result is attached to the plan whether or not it passes, and
                // ConduitProjectStart reads its ok flag later.
                var ownedCoverage = ProjectReceiptCoverageGuard(doc, plan);
                plan["ownedCoverage"] = ownedCoverage;
                if ((bool?)ownedCoverage["ok"] != true)
                {
                    // Conflicts and unresolved entries each become a separate blocker that shares
                    // the same key and carries its own detail.
                    foreach (var conflict in (ownedCoverage["conflicts"] as JArray ?? new JArray()).Concat(ownedCoverage["unresolved"] as JArray ?? new JArray()))
                        ((JArray)plan["blockers"]).Add(new JObject
                        {
                            ["key"] = "existing-owned-route-coverage", ["reason"] = "Existing owned routing requires migration or review before new construction.", ["detail"] = conflict.DeepClone()
                        });
                    plan["ok"] = false; plan["complete"] = false; plan["executionComplete"] = false;
                }
                var readiness = ProjectPrioritizeCoordinates(doc, declared, plan);
                // The readiness pass returns the tasks in its own order, but it must report ok and
                // keep exactly as many tasks as the plan. For example, 40 planned tasks must come
                // back as 40. The requirement message includes the readiness unresolved list.
                ProjectRequire((bool?)readiness["ok"] == true
                               && (readiness["tasks"] as JArray)?.Count == ((JArray)plan["tasks"]).Count,
                    "The coordinate readiness preflight did not preserve every work package: " + readiness["unresolved"]);
                // The reordered tasks replace the planner's list, and the summary drops its own
                // copy of the tasks so they are not stored twice.
                plan["tasks"] = readiness["tasks"].DeepClone();
                var readinessSummary = (JObject)readiness.DeepClone();
                readinessSummary.Remove("tasks");
                plan["coordinateReadiness"] = readinessSummary;
                // The payload is deep-cloned because ConduitProjectStart later recomputes the
                // input fingerprint from Review.Payload, and that copy must not change with the
                // caller's object.
                var review = new ProjectReview
                {
                    Document = doc,
                    Token = DocumentSessionIdentity.GetToken(doc),
                    Owner = owner,
                    Id = Guid.NewGuid().ToString("N"),
                    CatalogFingerprint = (string)payload["sourceFingerprint"],
                    InputFingerprint = (string)plan["inputFingerprint"],
                    Payload = (JObject)payload.DeepClone(),
                    Input = declared,
                    Plan = plan,
                    Networks = networks
                };
                // At 32 stored reviews, up to 16 that no run refers to are evicted first. For
                // example, with 32 reviews and 3 in use by runs, 16 of the other 29 go and the
                // count becomes 17 after this add. If every review is in use, nothing is removed.
                // Keys are copied to a list before removal so the table is not changed while it is
                // being enumerated.
                if (ConduitProjectReviews.Count >= 32)
                    foreach (var stale in ConduitProjectReviews.Where(p => !ConduitProjectRuns.Values.Any(j => ReferenceEquals(j.Review, p.Value))).Select(p => p.Key).Take(16).ToList())
                        ConduitProjectReviews.Remove(stale);
                ConduitProjectReviews.Add(review.Id, review);
                return ProjectPlanReply(review);
            }
            catch (Exception ex) when (!ConduitProjectFatal(ex))
            {
                return ProjectFailure(ex);
            }
        }
        /// <summary>
        /// Picks the box symbol bound to a conduit size, matching nominalDiameterFt within 1e-8
        /// feet. With bindings at 0.0625 and 0.0833, a nominal of 0.0625 returns the first
        /// binding's symbolUniqueId. Two matches throw an error, and no match falls back to the
        /// payload's default boxSymbolUniqueId.
        /// </summary>
        private static string ProjectBoxBinding(JObject payload, double nominal)
        {
            var exact = (payload["boxBindings"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(b => b["nominalDiameterFt"] is not null && Math.Abs((double)b["nominalDiameterFt"] - nominal) < 1e-8).ToList();
            if (exact.Count > 1) throw new InvalidOperationException("More than one box family is bound to the same nominal conduit size.");
            return exact.Count == 1 ? (string)exact[0]["symbolUniqueId"] : (string)payload["boxSymbolUniqueId"];
        }
        private static JObject ConduitProjectStart(UIApplication app, JObject payload)
        {
            try
            {
                ProjectHealthy();
                var doc = ConduitRackRequireDocument(app.ActiveUIDocument, payload);
                var reviewId = ConduitRackRequiredText(payload, "reviewToken");
                // Every mismatch produces the same error: a missing review id, another document, a
                // different session token or owner, or a different input fingerprint.
                if (!ConduitProjectReviews.TryGetValue(reviewId, out var review)
                    || !DocumentSessionIdentity.SameOpenDocument(review.Document, doc)
                    || review.Token != (string)payload["sessionToken"]
                    || review.Owner != (string)payload["ownerToken"]
                    || review.InputFingerprint != (string)payload["inputFingerprint"])
                    throw new InvalidOperationException("The exact whole-project review is unavailable. Review a fresh plan.");
                // Unlike planning, a start is refused while any run on any document is active.
                if (ConduitProjectRuns.Values.Any(ProjectRunActive)) throw new InvalidOperationException("Another project route job is active. Finish or stop it first.");
                if ((bool?)review.Plan["ownedCoverage"]?["ok"] != true)
                    throw new InvalidOperationException("Existing owned routes overlap a different or legacy input. Review migration before creating more conduits.");
                // canStart is taken from the same reply the plan review produced, so the readiness
                // rules live in one place.
                if ((bool?)ProjectPlanReply(review)["canStart"] != true)
                    throw new InvalidOperationException("The current project plan has no task with the required native box binding. Review and bind the missing content first.");
                // Per-panel assembly previews on this document that have not been accepted must be
                // discarded first.
                if (AssemblyReviews.Values.Any(r => r.Document.Equals(doc) && !r.Accepted))
                    throw new InvalidOperationException("Discard the current per-panel conduit preview before starting a project job.");
                // The fingerprint is recomputed from the stored payload against the current model,
                // so any edit since the review forces a new plan.
                var current = ConduitProjectBatchPlanner.Fingerprint(ProjectPlanInput(doc, review.Payload, out _));
                if (current != review.InputFingerprint)
                    throw new InvalidOperationException("Panel assignments, positions, levels or routing inputs changed. Review a fresh whole-project plan.");
                // Owned coverage is checked again against the live model, not only the result
                // recorded at planning time.
                if ((bool?)ProjectReceiptCoverageGuard(doc, review.Plan)["ok"] != true)
                    throw new InvalidOperationException("Existing owned routes overlap a different or legacy input. Review migration before creating more conduits.");
                var run = new ProjectRun { Id = Guid.NewGuid().ToString("N"), Review = review, Ledger = ConduitProjectRunLedger.Create(review.Plan) };
                // The reply is built and events are installed before the run is registered, so a
                // failed event install leaves no orphan run in the table.
                var result = ProjectRunReply(run);
                ProjectInstallEvents(app);
                ConduitProjectRuns.Add(run.Id, run);
                return result;
            }
            catch (Exception ex) when (!ConduitProjectFatal(ex))
            {
                return ProjectFailure(ex);
            }
        }
        /// <summary>
        /// Subscribes both handlers once per session; ConduitProjectIdleInstalled is set only after
        /// both succeed. On failure, whichever handler was already added is removed again before
        /// the exception is rethrown, so a later call can retry from a clean state.
        /// </summary>
        private static void ProjectInstallEvents(UIApplication app)
        {
            if (ConduitProjectIdleInstalled) return;
            var changed = false; var idle = false;
            try
            {
                app.Application.DocumentChanged += ConduitProjectDocumentChanged; changed = true;
                app.Idling += ConduitProjectIdle; idle = true;
                ConduitProjectIdleInstalled = true;
            }
            catch
            {
                if (idle) try { app.Idling -= ConduitProjectIdle; } catch { }
                if (changed) try { app.Application.DocumentChanged -= ConduitProjectDocumentChanged; } catch { }
                throw;
            }
        }
        /// <summary>
        /// A change is flagged only for runs that are not fatal and not inside their own step.
        /// OwnMutation hides the run's own transactions, and the document must still be valid to be
        /// compared.
        /// </summary>
        private static void ConduitProjectDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            foreach (var run in ConduitProjectRuns.Values.Where(r => !r.Fatal && !r.OwnMutation && r.Review.Document.IsValidObject
                                                                    && r.Review.Document.Equals(e.GetDocument())))
                run.ExternalChange = true;
        }
        private static JObject ProjectRunReply(ProjectRun run)
        {
            // The ledger status is combined with the shared-rack phase and the fatal flag by the
            // phase policy before the job fields are added.
            var status = ConduitProjectPhasePolicy.Apply(ConduitProjectRunLedger.Status(run.Ledger), ProjectSharedPhaseState(run), run.Fatal);
            status["ok"] = true; status["jobId"] = run.Id; status["documentToken"] = run.Review.Token; status["reviewToken"] = run.Review.Id;
            status["currentStage"] = run.CurrentStage; status["sourceChanged"] = run.ExternalChange; status["fatal"] = run.Fatal;
            status["sharedSupports"] = ProjectSharedSupportStatus(run);
            // Route elements are de-duplicated by uniqueId, so a conduit listed in two receipts
            // counts once. Shared-support elements are appended without de-duplication.
            var routeElements = run.Receipts.OfType<JObject>().SelectMany(r => r["built"]?["createdElements"] as JArray ?? new JArray())
                .OfType<JObject>().GroupBy(r => (string)r["uniqueId"], StringComparer.Ordinal).Select(g => g.First()).ToList();
            routeElements.AddRange(run.SharedSupportReceipts.OfType<JObject>().SelectMany(r => r["built"]?["createdElements"] as JArray ?? new JArray()).OfType<JObject>());
            // Only the four listed kinds are counted; elements of any other kind are left out of
            // the counts.
            status["counts"] = new JObject
            {
                ["conduits"] = routeElements.Count(r => (string)r["kind"] == "conduit"),
                ["fittings"] = routeElements.Count(r => (string)r["kind"] == "fitting"),
                ["boxes"] = routeElements.Count(r => (string)r["kind"] == "pull-box"),
                ["supports"] = routeElements.Count(r => (string)r["kind"] == "rack-support")
            };
            return status;
        }
        private static JObject ConduitProjectStatus(UIDocument uidoc, JObject payload, bool cancel)
        {
            try
            {
                // A run already marked fatal can still be reported when the owner and session
                // tokens match, without requiring an open document, so its terminal state stays
                // readable.
                if (ConduitProjectRuns.TryGetValue((string)payload?["jobId"], out var preserved) && preserved.Fatal
                    && preserved.Review.Owner == (string)payload?["ownerToken"]
                    && preserved.Review.Token == (string)payload?["sessionToken"])
                    return ProjectRunReply(preserved);
                var doc = ConduitRackRequireDocument(uidoc, payload);
                if (!ConduitProjectRuns.TryGetValue(ConduitRackRequiredText(payload, "jobId"), out var run)
                    || !DocumentSessionIdentity.SameOpenDocument(run.Review.Document, doc)
                    || run.Review.Owner != (string)payload["ownerToken"]) throw new InvalidOperationException("The exact owned project job is unavailable.");
                // Cancel only marks the ledger and the shared pass; the idle loop stops working on
                // them the next time it runs.
                if (cancel) { run.Ledger = ConduitProjectRunLedger.RequestCancel(run.Ledger); run.SharedSupportCancelled = true; }
                return ProjectRunReply(run);
            }
            catch (Exception ex) when (!ConduitProjectFatal(ex)) { return ProjectFailure(ex); }
        }
        /// <summary>
        /// Each idle event performs at most one step across all runs. After any step the handler
        /// returns or breaks, and it calls SetRaiseWithoutDelay after normal steps so the queue
        /// keeps moving without waiting for user input.
        /// </summary>
        private static void ConduitProjectIdle(object sender, IdlingEventArgs e)
        {
            if (!(sender is UIApplication app)) return;
            foreach (var run in ConduitProjectRuns.Values.ToList())
            {
                if (run.Fatal || run.InStep) continue;
                // Ledger operations assign new objects, so the status text is recomputed only when
                // the ledger reference changes instead of on every idle event.
                if (!ReferenceEquals(run.StatusLedger, run.Ledger)) { run.StatusText = (string)ConduitProjectRunLedger.Status(run.Ledger)["status"]; run.StatusLedger = run.Ledger; }
                var status = run.StatusText; var routeWorking = new[] { "queued", "running", "cancel-requested" }.Contains(status);
                // Once routes are no longer queued, running or cancel-requested, the run is
                // skipped if its shared pass is finished or cancelled, or if the ledger is
                // cancelled or paused.
                if (!routeWorking && (run.SharedSupportFinished || run.SharedSupportCancelled || new[] { "cancelled", "paused" }.Contains(status))) continue;
                if (!run.Review.Document.IsValidObject
                    || !DocumentSessionIdentity.SameOpenDocument(app.ActiveUIDocument?.Document, run.Review.Document)
                    || run.ExternalChange)
                {
                    // Document switching, deletion, or outside edits pause the ledger instead of
                    // letting steps write into a model that has changed.
                    run.Ledger = ConduitProjectRunLedger.Pause(run.Ledger, "The active model or its contents changed. Review a fresh plan before resuming.");
                    continue;
                }
                if (!routeWorking)
                {
                    // InStep stops re-entry on the same run, and OwnMutation stops this step's own
                    // edits from setting ExternalChange.
                    run.InStep = true; run.OwnMutation = true;
                    try
                    {
                        // The shared plan is prepared from the conduits actually built. The same
                        // call then continues straight to the first station.
                        if (run.SharedSupportPlan == null)
                        {
                            run.CurrentStage = "Plan shared racks from actual fitted conduits";
                            ProjectPrepareSharedSupports(run);
                        }
                        var stations = (JArray)run.SharedSupportPlan["stations"];
                        if (run.SharedSupportIndex < stations.Count)
                        {
                            var station = (JObject)stations[run.SharedSupportIndex];
                            run.CurrentStage = "Shared rack " + (run.SharedSupportIndex + 1) + " of " + stations.Count;
                            // A failing station is recorded as unresolved and the plan is marked
                            // incomplete, but the index still advances so the rest of the stations
                            // are attempted.
                            try { ProjectExecuteSharedSupport(run, station); }
                            catch (Exception supportError) when (!ConduitProjectFatal(supportError))
                            {
                                var unresolved = run.SharedSupportPlan["unresolved"] as JArray ?? new JArray();
                                unresolved.Add(new JObject { ["key"] = station["key"].DeepClone(), ["reason"] = supportError.Message });
                                run.SharedSupportPlan["unresolved"] = unresolved;
                                run.SharedSupportPlan["complete"] = false; run.SharedSupportPlan["coverageComplete"] = false;
                            }
                            run.SharedSupportIndex++;
                        }
                        else
                        {
                            // Sources are verified only after every station has been tried, then
                            // the shared pass is closed.
                            ProjectVerifyAllSharedSources(run);
                            run.SharedSupportFinished = true;
                            run.CurrentStage = "Project routes and shared-rack pass finished; review coverage and blockers";
                        }
                    }
                    catch (Exception supportError) when (!ConduitProjectFatal(supportError))
                    { run.SharedSupportError = supportError.Message; run.SharedSupportFinished = true; run.CurrentStage = "Shared-rack pass blocked; retained routes remain for review"; }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                    { run.Fatal = true; run.Ledger = ConduitProjectRunLedger.Pause(run.Ledger, "Fatal native shared-rack failure. Close without saving and reopen the saved copy."); }
                    finally { run.OwnMutation = false; run.InStep = false; }
                    // After a fatal failure no other run is processed in this idle event, and no
                    // immediate re-raise is requested.
                    if (run.Fatal) break;
                    e.SetRaiseWithoutDelay();
                    return;
                }
                // Next hands back the new ledger state and optionally a task. The state is stored
                // even when there is no task, and the loop then moves on to the next run.
                var next = ConduitProjectRunLedger.Next(run.Ledger);
                run.Ledger = (JObject)next["state"];
                if (next["task"] is JObject task)
                {
                    run.InStep = true;
                    try
                    {
                        // The session token is checked again just before mutating, together with
                        // the active-document and external-change checks.
                        if (!run.Review.Document.IsValidObject
                            || !DocumentSessionIdentity.SameOpenDocument(app.ActiveUIDocument?.Document, run.Review.Document)
                            || DocumentSessionIdentity.GetToken(run.Review.Document) != run.Review.Token || run.ExternalChange)
                            throw new InvalidOperationException("The model changed or is no longer active. Stop and review a fresh plan before resuming.");
                        run.OwnMutation = true;
                        var stepClock = Stopwatch.StartNew();
                        var result = ConduitProjectExecuteTask(app, run, task);
                        // Step timing is attached to the result before the ledger records it under
                        // the task key.
                        result["elapsedMilliseconds"] = stepClock.ElapsedMilliseconds;
                        run.Ledger = ConduitProjectRunLedger.Record(run.Ledger, (string)task["key"], result);
                    }
                    catch (Exception loopError) when (!ConduitProjectFatal(loopError))
                    {
                        // A failed task is recorded as blocked with its stage and a diagnostic cut
                        // to 8000 characters. The run keeps going with later tasks on the next
                        // idle event.
                        run.Ledger = ConduitProjectRunLedger.Record(run.Ledger, (string)task["key"], new JObject
                        {
                            ["status"] = "blocked", ["inputFingerprint"] = run.Review.InputFingerprint, ["message"] = loopError.Message,
                            ["stage"] = run.CurrentStage, ["diagnostic"] = loopError.ToString().Substring(0, Math.Min(8000, loopError.ToString().Length))
                        });
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                    {
                        // A regeneration failure marks the run fatal, and it is never stepped
                        // again because fatal runs are skipped at the top of the loop.
                        run.Fatal = true; run.Ledger = ConduitProjectRunLedger.Pause(run.Ledger, "Fatal native regeneration failure. No more model reads or writes are permitted for this job. Close the model without saving and reopen the saved copy.");
                    }
                    finally { run.OwnMutation = false; run.InStep = false; }
                    if (run.Fatal) break;
                    e.SetRaiseWithoutDelay();
                    return;
                }
            }
        }
    }
}
