using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.Commands;
using FentaRel.Models;
using FentaRel.Services.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Maintains solid structural Catalog hangers for newly created fabrication
    /// hosts. Detection remains on Revit's document event; transactions remain
    /// on the serial API executor's Idling boundary.
    /// </summary>
    public static class CatalogHangerAutoPlacement
    {
        /// <summary>
        /// Keyed by Document instance. Entries are removed on DocumentClosing so a closed document
        /// is not kept alive or matched again.
        /// </summary>
        private static readonly Dictionary<Document, Work> Pending = new Dictionary<Document, Work>();
        private static readonly HashSet<Document> Busy = new HashSet<Document>();
        // Completion history is intentionally one-way. A later Revit cache or
        // extension failure can then be reported as unknown, never as proof
        // that an earlier hanger transaction completed.
        private static readonly Dictionary<Document, Queue<JObject>> History =
            new Dictionary<Document, Queue<JObject>>();

        private sealed class Work
        {
            internal DateTime ReadyUtc;
            /// <summary>
            /// A set of UniqueIds, not ElementIds, so a host must still resolve to the same element
            /// when the batch runs.
            /// </summary>
            internal readonly HashSet<string> Hosts = new HashSet<string>(StringComparer.Ordinal);
        }
        private static bool attached;
        internal static long WakeRequestCount { get; private set; }

        internal static bool IsProcessing(Document doc)
        {
            return doc != null && Busy.Contains(doc);
        }

        public static void Attach(UIControlledApplication app)
        {
            // Guarded so a repeated Attach never subscribes the handlers twice.
            if (attached) return;
            app.ControlledApplication.DocumentChanged += Changed;
            app.ControlledApplication.DocumentClosing += Closing;
            app.Idling += Idle;
            attached = true;
        }

        public static void Detach(UIControlledApplication app)
        {
            if (!attached) return;
            app.ControlledApplication.DocumentChanged -= Changed;
            app.ControlledApplication.DocumentClosing -= Closing;
            app.Idling -= Idle;
            // State is cleared only here and on document close, so a re-Attach starts with empty
            // queues and a zero wake count.
            Pending.Clear();
            Busy.Clear();
            History.Clear();
            WakeRequestCount = 0;
            attached = false;
        }

        private static void Closing(object sender, DocumentClosingEventArgs e)
        {
            Pending.Remove(e.Document);
            Busy.Remove(e.Document);
            History.Remove(e.Document);
        }

        internal static JObject Describe(Document doc)
        {
            return new JObject
            {
                ["pendingHostCount"] = doc != null && Pending.TryGetValue(doc, out Work work) ? work.Hosts.Count : 0,
                ["processing"] = IsProcessing(doc),
                ["recentRuns"] = doc != null && History.TryGetValue(doc, out Queue<JObject> runs)
                    ? new JArray(runs.Select(x => x.DeepClone()))
                    : new JArray()
            };
        }

        internal static JObject ReadDiagnostics(Document doc, IEnumerable<string> hostUids)
        {
            // At most 10 non-blank UniqueIds are honoured, and duplicates collapse. Null or empty
            // input yields no pending hosts and no runs.
            HashSet<string> requested = new HashSet<string>((hostUids ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Take(10), StringComparer.Ordinal);
            List<string> pending = doc != null && Pending.TryGetValue(doc, out Work work)
                ? work.Hosts.Where(requested.Contains).OrderBy(x => x, StringComparer.Ordinal).ToList()
                : new List<string>();
            // History is oldest-first, so Reverse followed by Take returns the 10 most recent
            // matching runs, newest first.
            List<JObject> runs = doc != null && History.TryGetValue(doc, out Queue<JObject> history)
                ? history.Where(x =>
                    {
                        JArray scoped = x["hostUniqueIds"] as JArray;
                        return scoped != null && scoped.Values<string>().Any(requested.Contains);
                    })
                    .Reverse()
                    .Take(10)
                    .Select(x => (JObject)x.DeepClone())
                    .ToList()
                : new List<JObject>();
            foreach (JObject run in runs)
            {
                List<string> batch = (run["hostUniqueIds"] as JArray)?.Values<string>().ToList() ?? new List<string>();
                List<JObject> hostsForBatch = (run["hosts"] as JArray)?.OfType<JObject>().Where(h => requested.Contains((string)h["uniqueId"])).ToList() ?? new List<JObject>();
                // An issue row without hostElementId maps to -1 and is always dropped, because a
                // real host's element id is never matched against it.
                HashSet<long> ids = new HashSet<long>(hostsForBatch.Select(h => (long)h["elementId"]));
                // Counts, timings, metrics, and rule configuration describe the
                // whole queued transaction. Only issue rows are narrowed.
                run["batchHostCount"] = batch.Count;
                run["metricsScope"] = "whole-batch";
                run["hosts"] = new JArray(hostsForBatch);
                run["hostUniqueIds"] = new JArray(batch.Where(requested.Contains));
                run["hostElementIds"] = new JArray(((run["hostElementIds"] as JArray) ?? new JArray()).Values<long>().Where(ids.Contains));
                run["alreadySupportedHostIds"] = new JArray(((run["alreadySupportedHostIds"] as JArray) ?? new JArray()).Values<long>().Where(ids.Contains));
                run["issues"] = new JArray(((run["issues"] as JArray) ?? new JArray()).OfType<JObject>()
                    .Where(i => ids.Contains(i["hostElementId"]?.Value<long?>() ?? -1)));
                HangerTransactionDiagnostics.RedactForRequestedHosts(run, ids, batch.Any(uid => !requested.Contains(uid)));
                // The reason is rewritten only when the batch held hosts outside the request, so
                // requested callers never see text about other hosts.
                if (batch.Any(uid => !requested.Contains(uid)) && run["reason"] != null)
                    run["reason"] = "The automatic batch did not complete. Only the requested hosts' captured issues are shown; timings and counts describe the full batch.";
            }
            return new JObject
            {
                ["pendingHostUniqueIds"] = new JArray(pending),
                ["processing"] = IsProcessing(doc),
                ["processingScope"] = "document",
                ["wakeRequestCount"] = WakeRequestCount,
                ["wakeRequestCountScope"] = "bridge-session",
                ["recentRuns"] = new JArray(runs),
                ["coverage"] = "Current bridge session only; no prior-session or uncaptured failures are inferred."
            };
        }

        /// <summary>
        /// History is capped at 20 runs per document, with the oldest evicted first. It lives only
        /// for the session and is dropped on close or Detach.
        /// </summary>
        private static void Record(Document doc, JObject report)
        {
            report["capturedUtc"] = DateTime.UtcNow.ToString("O");
            report["documentTitle"] = doc.Title;
            report["documentPath"] = doc.PathName;
            if (!History.TryGetValue(doc, out Queue<JObject> runs)) History[doc] = runs = new Queue<JObject>();
            runs.Enqueue(report);
            while (runs.Count > 20) runs.Dequeue();
            HangerTrace.Log("AUTO_CATALOG " + report.ToString(Formatting.None));
        }

        private static void Changed(object sender, DocumentChangedEventArgs e)
        {
            // The document is not necessarily the UI session's active
            // document, and the queue is page-independent. Rule matching and
            // the hanger-service action remain authoritative.
            Document doc = e.GetDocument();
            // Busy stops the hanger transaction's own DocumentChanged from re-enqueueing the hosts
            // it just edited, which would otherwise loop forever.
            if (doc == null || doc.IsLinked || Busy.Contains(doc)) return;
            // Revit also raises DocumentChanged for Undo/Redo. Restoring
            // old hanger geometry is not a new edit and must never enqueue one.
            if (e.Operation != UndoOperation.TransactionCommitted)
            {
                // Undo or Redo discards the whole queue for this document, including hosts queued
                // by earlier committed edits.
                Pending.Remove(doc);
                return;
            }
            // Routes placed while an automatic-hanger route scope is active are
            // handled by that scope. See RouteAutoHangerScope.
            if (RouteAutoHangerScope.IsActive(doc)) return;
            List<string> added = new List<string>();
            try
            {
                if (AppRuntimeService.IsBetaBuildExpired()) return;
                (bool enabled, bool catalog) probe = HangerAutoPlaceProbe.For(doc);
                // With auto-place off, changes are still examined while a queue exists, so later
                // changes can reach the settings check below and clear it.
                if (!probe.enabled && !Pending.ContainsKey(doc)) return;
                if (probe.enabled && !probe.catalog) return;

                // Added or modified elements that are automatic hanger targets.
                List<Element> candidates = e.GetAddedElementIds()
                    .Concat(e.GetModifiedElementIds())
                    .Distinct()
                    .Select(doc.GetElement)
                    .Where(HangerAutoUpdater.IsAutomaticHangerTarget)
                    .ToList();
                if (candidates.Count == 0) return;
                // Capped at 32 because these ids only label a failure record, while the full
                // candidate list still drives queueing.
                added = candidates.Select(h => h.UniqueId).Take(32).ToList();
                HangerSettings s = HangerSettings.LoadForProject(doc).Item1;
                if (!s.AutoPlaceEnabled) { Pending.Remove(doc); return; }
                // No solid-catalog rule leaves any existing queue untouched. Only an explicit
                // auto-place-off setting clears it.
                if (!s.Rules.Any(r => r?.UsesSolidCatalog == true)) return;

                // Detection only; the effective rule is re-checked at Idle.
                HangerService service = new HangerService(doc, s);
                List<string> newHosts = candidates.Where(service.UsesCatalogRule)
                    .Select(h => h.UniqueId).ToList();
                if (newHosts.Count == 0) return;

                // Defer one idle so the creating transaction (e.g. fabrication
                // "Place In Context") has fully closed before our own
                // transactions open. The batch is bounded by the 150 ms drain
                // window and Idle's inner Take(32), so no caller-side cap is
                // needed here.
                if (!Pending.TryGetValue(doc, out Work work))
                    Pending[doc] = work = new Work();
                // The set is ordinal, so a host changed repeatedly before Idle is queued once.
                work.Hosts.UnionWith(newHosts);
                work.ReadyUtc = DateTime.UtcNow.AddMilliseconds(150);
                HangerQueueTrace.Record("catalog-reconcile", e, new JObject {
                    ["selectedHosts"] = newHosts.Count,
                    ["pendingHosts"] = work.Hosts.Count,
                    ["sampleHostUids"] = new JArray(newHosts.Take(12))
                });
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception queueFailure)
            {
                Record(doc, new JObject {
                    ["phase"] = "queue",
                    ["ok"] = false,
                    ["hostUniqueIds"] = new JArray(added),
                    ["reason"] = queueFailure.Message
                });
            }
        }

        private static bool RequestWakeIfPending(
            UIApplication app, Document doc, IdlingEventArgs e)
        {
            // A Revit transaction can close entirely inside one DocumentChanged
            // event, but Revit does not raise Idling again immediately.  Its
            // documented remedy is SetRaiseWithoutDelay.  That is only a request
            // to run one more event, not a second placement pass: the normal
            // queue drain, document checks, serial execution context, and inner
            // batch cap below still decide whether any work remains.
            if (doc == null || !doc.IsValidObject ||
                !doc.Equals(app?.ActiveUIDocument?.Document) ||
                doc.IsReadOnly || doc.IsModifiable || Busy.Contains(doc) ||
                !Pending.TryGetValue(doc, out Work work) ||
                work.Hosts.Count == 0)
                return false;

            // Skipping this when the drain window is still open leaves Pending work with no Idling
            // event guaranteed to arrive. It would wait for unrelated user activity.
            e.SetRaiseWithoutDelay();
            WakeRequestCount++;
            return true;
        }

        private static void Idle(object sender, IdlingEventArgs e)
        {
            UIApplication app = sender as UIApplication;
            Document doc = app?.ActiveUIDocument?.Document;
            // Only the active UI document's queue drains. Work queued for a background document
            // waits until that document becomes active.
            if (doc == null || !doc.IsValidObject) return;

            // Retry after the current document finishes a command or after its
            // first-save restrictions clear. The drain timestamp coalesces a
            // creation batch without Task.Delay or a caller's private timer.
            if (doc.IsReadOnly || doc.IsModifiable || Busy.Contains(doc) ||
                !Pending.TryGetValue(doc, out Work pending) ||
                pending.Hosts.Count == 0)
                return;

            // An expired build drops the queued work.
            if (AppRuntimeService.IsBetaBuildExpired())
            {
                Pending.Remove(doc);
                return;
            }

            // Each new Changed event moves ReadyUtc another 150 ms ahead. A steady stream of edits
            // therefore postpones the pass until 150 ms after the last one.
            if (DateTime.UtcNow < pending.ReadyUtc)
            {
                // Revit may not have another lower-priority Idling event
                // pending after this intentionally coalesced drain window.  The
                // window itself remains above, so user edits after the request
                // can still postpone execution.
                RequestWakeIfPending(app, doc, e);
                return;
            }

            // Ordinal ordering makes the 32-host batch deterministic. With 40 queued hosts, the 32
            // lowest UniqueIds run now and 8 stay for the next pass.
            List<string> uids = pending.Hosts.OrderBy(x => x, StringComparer.Ordinal).Take(32).ToList();
            JObject diagnostic = new JObject
            {
                ["phase"] = "settings",
                ["ok"] = false,
                ["hostUniqueIds"] = new JArray(uids),
                // Wall-clock window (with started time) so the report can say
                // exactly what the runtime log was recording at the time.
                ["startedUtc"] = DateTime.UtcNow.ToString("O")
            };
            Stopwatch timer = Stopwatch.StartNew();
            bool regeneration = false;
            HangerTransactionDiagnostics diagnostics = null;
            // Set before any model access, so events raised by our own transaction are ignored by
            // Changed and the wake path.
            Busy.Add(doc);
            try
            {
                HangerSettings s = HangerSettings.LoadForProject(doc).Item1;
                diagnostic["settings"] = new JObject {
                    ["autoPlaceEnabled"] = s.AutoPlaceEnabled,
                    ["useDirectShapeAutoPlace"] = s.UseDirectShapeAutoPlace,
                    ["includeLinkedStructure"] = s.IncludeLinkedStructure,
                    ["useFloors"] = s.UseFloors,
                    ["useRoofs"] = s.UseRoofs,
                    ["useStructuralFraming"] = s.UseStructuralFraming,
                    ["useStructuralColumns"] = s.UseStructuralColumns,
                    ["avoidWalls"] = s.AvoidWalls,
                    ["avoidHostMep"] = s.AvoidHostMep,
                    ["avoidLinkedFab"] = s.AvoidLinkedFab
                };
                if (!s.AutoPlaceEnabled)
                {
                    Pending.Remove(doc);
                    diagnostic["phase"] = "disabled";
                    diagnostic["reason"] = "Automatic placement was switched off before the queued edit ran.";
                    return;
                }

                // This pass is itself the automatic structural pass: no opaque
                // recovery dialog from an earlier placement barrier may fire.
                HangerService service = new HangerService(doc, s) { SuppressBlockedRescue = true };
                List<Element> current = new List<Element>();
                JArray exactTargets = new JArray();
                // Every queued element must still have the same document and
                // UniqueId at execution time.  Stale ElementIds are not
                // accepted as substitute authority merely because another
                // element has since reused the numeric slot.
                foreach (string uid in uids)
                {
                    Element host = doc.GetElement(uid);
                    if (host == null) continue;
                    // Any mismatch aborts the whole batch through the catch below, not just this
                    // host. A null lookup, such as a deleted element, only skips it.
                    if (host.UniqueId != uid || !host.Document.Equals(doc))
                        throw new InvalidOperationException(
                            "A queued host no longer identifies the same document element.");
                    // A group/design option can lose Solid structural routing
                    // while its element still has a rule-name instance parameter.
                    // Re-check the effective placement context, not just the
                    // parameter surviving from a prior catalog pass.
                    if (!HangerAutoUpdater.IsAutomaticHangerTarget(host)) continue;
                    HangerRule rule = service.CatalogRuleFor(host);
                    if (rule?.UsesSolidCatalog != true) continue;
                    current.Add(host);
                    exactTargets.Add(new JObject {
                        ["uniqueId"] = host.UniqueId,
                        ["elementId"] = host.Id.Value,
                        ["rule"] = new JObject {
                            ["name"] = rule.Name,
                            ["category"] = rule.Category,
                            ["source"] = rule.HangerSource,
                            ["minSizeInches"] = rule.MinSizeInches,
                            ["maxSizeInches"] = rule.MaxSizeInches,
                            ["maxSpanFeet"] = rule.MaxSpanFeet,
                            ["catalogId"] = rule.DirectShapeId,
                            ["rodDiameterInches"] = rule.DirectShapeRodDiameterInches,
                            ["autoFit"] = rule.DirectShapeAutoFit,
                            ["springLocation"] = rule.DirectShapeSpringLocation,
                            ["anchorType"] = rule.DirectShapeAnchorType
                        }
                    });
                }
                diagnostic["hosts"] = exactTargets;
                diagnostic["hostElementIds"] = new JArray(current.Select(h => h.Id.Value));
                // This measures the time from the batch snapshot through loading settings and
                // checking targets. Reconcile time is derived from it below.
                diagnostic["settingsMilliseconds"] = timer.Elapsed.TotalMilliseconds;
                if (current.Count == 0)
                {
                    diagnostic["phase"] = "no-current-targets";
                    // A batch whose hosts were all deleted or no longer eligible counts as
                    // success, and its ids are still removed from the queue.
                    diagnostic["ok"] = true;
                    return;
                }
                diagnostic["phase"] = "reconcile";

                // A single editable pass reconciles ALL current hosts.
                using (IDisposable measurementScope = SolidHangerMeasurementPass.Begin(doc))
                using (Transaction t = new Transaction(doc, "Auto-place solid catalog hangers"))
                {
                    t.Start();
                    // Own the configured transaction option explicitly.
                    // HangerService is deliberately option-free: it participates
                    // in its owner's transactions rather than overriding their
                    // failure semantics.
                    diagnostics = HangerTransactionDiagnostics.Apply(t);
                    HangerPlacementReport report = service.ReconcileCatalogHangers(current);
                    diagnostic["reconcileMilliseconds"] = timer.Elapsed.TotalMilliseconds - (double)diagnostic["settingsMilliseconds"];
                    diagnostic["issues"] = new JArray(report.Failures.Select(f => new JObject {
                        ["hostElementId"] = f.HostId.Value,
                        ["reason"] = f.Reason
                    }));
                    diagnostic["alreadySupportedHostIds"] = new JArray(report.AlreadySupportedIds.Select(id => id.Value));
                    // Everything placed for every host in the batch is undone, including hosts
                    // that reconciled fine. Placed is reported as 0.
                    if (!report.IsComplete)
                    {
                        // Keep the structural pass as a whole. An incomplete
                        // report means one or more hosts cannot be supported,
                        // and discarding the model transaction is safer than
                        // silently persisting a partial success.
                        t.RollBack();
                        diagnostic["phase"] = "rolled-back";
                        diagnostic["placed"] = 0;
                        diagnostic["reason"] = report.Summary;
                        return;
                    }
                    diagnostic["phase"] = "commit";
                    // This can throw. The catch then records the failure with placed set to 0,
                    // while phase stays "commit".
                    diagnostics.CommitOrThrow(t, "automatic catalog hanger reconciliation");
                    diagnostic["ok"] = true;
                    diagnostic["phase"] = "complete";
                    diagnostic["placed"] = report.PlacedCount;
                }
                return;
            }
            catch (RegenerationFailedException) { regeneration = true; throw; }
            catch (Exception failure)
            {
                diagnostic["reason"] = failure.Message;
                diagnostic["placed"] = 0;
                return;
            }
            finally
            {
                if (diagnostics != null)
                    foreach (KeyValuePair<string, JToken> fact in diagnostics.Snapshot())
                        diagnostic[fact.Key] = fact.Value.DeepClone();
                diagnostic["elapsedMilliseconds"] = timer.Elapsed.TotalMilliseconds;
                // UniqueIds queued since the snapshot remain captured in this
                // work item and are processed on the next serial pass.
                foreach (string uid in uids) pending.Hosts.Remove(uid);
                if (pending.Hosts.Count == 0) Pending.Remove(doc);
                Busy.Remove(doc);
                // A RegenerationFailedException is rethrown to Revit unrecorded and without a wake
                // request. Busy and the host snapshot are still cleared above.
                if (!regeneration)
                {
                    // Work left pending raises no document event of its own,
                    // so request a wake; the wake path itself is bounded.
                    Record(doc, diagnostic);
                    RequestWakeIfPending(app, doc, e);
                }
            }
        }
    }
}
