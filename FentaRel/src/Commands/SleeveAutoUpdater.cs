/*
 * Keeps wall and floor sleeves in step with MEP edits in a Revit document, in two phases. When a
 * registered trigger fires, Execute runs inside the edit's own transaction. It filters the added,
 * modified and deleted ids down to curve-located parts and upright damper bodies, and finds
 * sleeves that no longer match them. It widens that set through connected and nearby dampers,
 * deletes the stale sleeves and their layout points in a SubTransaction, and hands the UniqueIds
 * of everything to re-sleeve to SleeveRespawnQueue. On a later Idling with no open transaction,
 * the queue places new sleeves, slab penetrations and optional layout points in a transaction of
 * its own; Register must run for a document before any of this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services;

namespace FentaRel.Commands
{
    public class SleeveAutoUpdater : IUpdater
    {
        private static readonly Guid _appGuid = Channel.AddInGuid;
        /// <summary>
        /// Paired with the add-in GUID, this forms the UpdaterId shared by GetUpdaterId, Register
        /// and Unregister, so IsUpdaterRegistered can find an earlier registration only while it
        /// stays unchanged.
        /// </summary>
        private static readonly Guid _updaterGuid = new("D4E5F6A7-B8C9-0123-DEF0-123456789012");
        private static readonly UpdaterId _id = new(new AddInId(_appGuid), _updaterGuid);

        /// <summary>
        /// Every read and write of _runningDocs happens under this lock.
        /// </summary>
        private static readonly object _execGate = new();
        /// <summary>
        /// Holds the gate key of each document whose Execute is in progress (file path, or title
        /// for unsaved files); case-insensitive, so paths differing only in letter case map to one
        /// entry.
        /// </summary>
        private static readonly HashSet<string> _runningDocs = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Defers sleeve placement out of the updater: UniqueIds collected during Execute wait here
        /// until Revit is idle, because placement needs a Transaction of its own, which cannot be
        /// started while the triggering edit's transaction is still running.
        /// </summary>
        internal static class SleeveRespawnQueue
        {
            private static readonly object _gate = new();
            /// <summary>
            /// A case-insensitive set, so a UniqueId queued by several Execute calls before the
            /// next Idling is placed once.
            /// </summary>
            private static readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Tracks whether OnIdling is attached, so the handler is added once however many times
            /// Enqueue runs.
            /// </summary>
            private static bool _subscribed;

            public static void Enqueue(IEnumerable<string> hostUids)
            {
                // With no shared UIApplication the ids are dropped, since there is no Idling event
                // to drain them.
                var uiApp = App.SharedUIApp;
                if (uiApp == null)
                    return;
                lock (_gate)
                {
                    foreach (var uid in hostUids)
                        _pending.Add(uid);
                    if (_subscribed)
                        return;
                    // If attaching throws, _subscribed stays false and the ids stay pending, so
                    // the next Enqueue tries to subscribe again.
                    try
                    {
                        uiApp.Idling += OnIdling;
                        _subscribed = true;
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Under the lock it snapshots the pending ids and clears the set, so ids enqueued
            /// while this batch is placed land in the next batch; placement runs outside the lock.
            /// The handler detaches only on an Idling that finds nothing pending, so one extra
            /// Idling follows each batch.
            /// </summary>
            private static void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
            {
                HashSet<string> batch;
                lock (_gate)
                {
                    // Once IsBetaBuildExpired reports true, all pending ids are discarded and the
                    // handler detaches.
                    if (AppRuntimeService.IsBetaBuildExpired())
                    {
                        _pending.Clear();
                        try
                        {
                            if (sender is Autodesk.Revit.UI.UIApplication appEarly)
                                appEarly.Idling -= OnIdling;
                        }
                        catch
                        {
                        }
                        _subscribed = false;
                        return;
                    }
                    if (_pending.Count == 0)
                    {
                        try
                        {
                            if (sender is Autodesk.Revit.UI.UIApplication app)
                                app.Idling -= OnIdling;
                        }
                        catch
                        {
                        }
                        _subscribed = false;
                        return;
                    }
                    batch = new HashSet<string>(_pending, StringComparer.OrdinalIgnoreCase);
                    _pending.Clear();
                }

                try
                {
                    // The batch is resolved against whichever document is active at this Idling;
                    // ids not in it come back null from GetElement and are skipped in Respawn.
                    var doc = (sender as Autodesk.Revit.UI.UIApplication)?.ActiveUIDocument?.Document;
                    if (doc == null || doc.IsReadOnly)
                        return;
                    // A modifiable document means a transaction is already open, and Respawn
                    // cannot start its own; the batch was already removed from _pending, so these
                    // ids are not placed.
                    if (doc.IsModifiable)
                        return;
                    // Settings are reloaded for each batch, so turning auto-place off after ids
                    // were queued drops them here.
                    var cfg = SleeveSettings.Load(SleeveSettings.DefaultPath);
                    if (!cfg.AutoPlaceEnabled)
                        return;
                    Respawn(doc, batch, cfg);
                }
                catch (Exception ex)
                {
                    // Logging is guarded too, so nothing escapes the Idling handler.
                    try
                    {
                        LogUpdaterIssue(
                            (sender as Autodesk.Revit.UI.UIApplication)?.ActiveUIDocument?.Document,
                            "Deferred re-spawn: " + ex.Message);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Places sleeves for the given UniqueIds in one transaction and returns true only when
            /// it commits. Each step (wall sleeves, slab penetrations, layout points) logs an
            /// ordinary failure and continues to the next. A RegenerationFailedException is
            /// rethrown to the outer catch; leaving the using block then disposes the uncommitted
            /// transaction, which rolls back all of it.
            /// </summary>
            internal static bool Respawn(
                Document doc,
                ICollection<string> uids,
                SleeveSettings cfg)
            {
                try
                {
                    var targets = new List<Element>();
                    foreach (var uid in uids)
                    {
                        try
                        {
                            var e = doc.GetElement(uid);
                            if (e == null)
                                continue;
                            // Same rule as the target filter in Execute: a part needs a
                            // LocationCurve or a damper type that DetectDamperType recognises.
                            if (e.Location is not LocationCurve && string.IsNullOrEmpty(SleeveService.DetectDamperType(e)))
                                continue;
                            targets.Add(e);
                        }
                        catch
                        {
                        }
                    }
                    // Nothing to place: returns false without opening a transaction.
                    if (targets.Count == 0)
                        return false;

                    // The whole transaction, including Commit, runs inside the
                    // SleeveTypeUpdater.Quiet() scope.
                    using (SleeveTypeUpdater.Quiet())
                    using (var t = new Transaction(doc, "FentaRel — Auto-Place Sleeves"))
                    {
                        t.Start();
                        var fho3 = t.GetFailureHandlingOptions();
                        // Non-modal handling with the preprocessor attached lets failures raised
                        // at commit go to the preprocessor instead of forcing a dialog.
                        fho3.SetForcedModalHandling(false);
                        var pre3 = new SleeveService.SwallowRotateFailuresPreprocessor();
                        fho3.SetFailuresPreprocessor(pre3);
                        t.SetFailureHandlingOptions(fho3);
                        var svc = new SleeveService(doc)
                        {
                            UpgradeExistingSleeveTypes = false,
                            OwnMustFit = true
                        };
                        var outIds = new List<ElementId>();
                        try
                        {
                            var ids = svc.PlaceSleeves(
                                targets, false, null, null, null);
                            if (ids != null)
                                outIds.AddRange(ids);
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            LogUpdaterIssue(doc, "PlaceSleeves(wall): " + ex.Message);
                        }
                        try
                        {
                            // Slab penetrations run on the same targets after the wall pass, and
                            // their ids join the same output list.
                            var slabIds = svc.PlaceSlabPenetrations(
                                targets, false, null, null, null, null, true, false);
                            if (slabIds != null)
                                outIds.AddRange(slabIds);
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            LogUpdaterIssue(doc, "PlaceSlabPenetrations: " + ex.Message);
                        }
                        // Layout points are placed only for sleeves created in this transaction,
                        // and only when there are some.
                        if (cfg.PlaceLayoutPointsOnSleeves && outIds.Count > 0)
                        {
                            try
                            {
                                var ple = new PointLayoutService(doc);
                                ple.PlaceLayoutPointsForSleeves(outIds);
                            }
                            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                LogUpdaterIssue(doc, "PlaceLayoutPointsForSleeves: " + ex.Message);
                            }
                        }
                        // The created ids reach the preprocessor only now, after both placement
                        // passes have filled outIds and before Commit, where the transaction's
                        // failures are processed.
                        pre3.LimitToElementIds = new HashSet<ElementId>(outIds);
                        return t.Commit() == TransactionStatus.Committed;
                    }
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException rfe)
                {
                    // No document is passed here, so this log line carries no title.
                    LogUpdaterIssue(null,
                        "Deferred re-spawn aborted after regeneration failed: " + rfe.Message);
                }
                catch (Exception ex)
                {
                    try
                    {
                        LogUpdaterIssue(doc, "Deferred re-spawn: " + ex.Message);
                    }
                    catch
                    {
                    }
                }
                return false;
            }
        }

        public UpdaterId GetUpdaterId() => _id;

        public string GetUpdaterName() => "Sleeve Auto-Placer";

        public string GetAdditionalInformation() =>
            "Automatically places + maintains wall-penetration sleeves when MEP elements are " +
            "drawn or moved.";

        public ChangePriority GetChangePriority() => ChangePriority.MEPAccessoriesFittingsSegmentsWires;

        /// <summary>
        /// Called by Revit inside the transaction whose changes matched a trigger. Steps run in
        /// this order: settings and document checks, the per-document gate, finding stale sleeves,
        /// choosing targets, sweeping nearby dampers, then deleting and queuing in one
        /// SubTransaction. Any exception is logged rather than thrown to Revit, after a failed
        /// SubTransaction is rolled back.
        /// </summary>
        public void Execute(UpdaterData data)
        {
            Document doc = null;
            string gateKey = null;
            try
            {
                if (AppRuntimeService.IsBetaBuildExpired())
                    return;
                if (!SleeveSettings.AutoPlaceEnabledFor(SleeveSettings.DefaultPath))
                    return;

                // Both the quick AutoPlaceEnabledFor check and the fully loaded settings must
                // allow auto-place.
                var cfg = SleeveSettings.Load(SleeveSettings.DefaultPath);
                if (!cfg.AutoPlaceEnabled) return;

                doc = data.GetDocument();
                // Linked documents are skipped, and a document that is not modifiable cannot take
                // the deletions below.
                if (doc == null || doc.IsLinked || !doc.IsModifiable)
                    return;

                // A null key, from an exception reading the path or title, stops the run.
                gateKey = GetDocGateKey(doc);
                if (string.IsNullOrEmpty(gateKey))
                    return;

                // Add returns false when the key is already present, meaning an Execute for the
                // same document is in progress, and this call returns.
                lock (_execGate)
                {
                    if (!_runningDocs.Add(gateKey))
                        return;
                }

                // A null list from UpdaterData is treated as empty.
                var modified = data.GetModifiedElementIds() ?? new List<ElementId>();
                var deleted = data.GetDeletedElementIds() ?? new List<ElementId>();
                var added = data.GetAddedElementIds() ?? new List<ElementId>();
                // Duct accessories that are not upright damper bodies are dropped from added and
                // modified; deleted ids are kept, since a deleted element cannot be read to
                // classify it.
                modified = modified.Where(id => !IsOtherDuctAccessory(doc, id)).ToList();
                added = added.Where(id => !IsOtherDuctAccessory(doc, id)).ToList();

                // A changed insulation or lining counts as a change to the part
                // that hosts it.
                var dampersRemoved = new List<ElementId>();
                foreach (var id in added.Concat(modified))
                {
                    try
                    {
                        if (!(doc.GetElement(id) is InsulationLiningBase part))
                            continue;
                        // Insulation or lining without a host contributes nothing.
                        if (part.HostElementId == ElementId.InvalidElementId)
                            continue;
                        dampersRemoved.Add(part.HostElementId);
                    }
                    catch
                    {
                    }
                }

                // Ids are compared by numeric Value because CollectStaleSleeveInstances takes long
                // values; deleted parts are included so their sleeves are found even though the
                // parts are gone.
                var modifiedOrGone = new HashSet<long>();
                foreach (var id in modified)
                    modifiedOrGone.Add(id.Value);
                foreach (var id in deleted)
                    modifiedOrGone.Add(id.Value);
                foreach (var id in dampersRemoved)
                    modifiedOrGone.Add(id.Value);
                IList<ElementId> staleSleeves = null;
                if (modifiedOrGone.Count > 0)
                {
                    // Footing sleeves are filtered out here, so this pass never deletes them even
                    // when their part changed.
                    staleSleeves = SleeveService
                        .CollectStaleSleeveInstances(doc, modifiedOrGone)
                        .Where(id => !SleeveService.IsFootingSleeve(doc.GetElement(id)))
                        .ToList();
                }

                // Gang mates named in the comments of stale sleeves are
                // re-queued as well.
                var gangMemberUids = new List<string>();
                if (staleSleeves != null && staleSleeves.Count > 0)
                {
                    foreach (var id in staleSleeves)
                    {
                        try
                        {
                            // The comments are read here, before deletion below, because they
                            // cannot be read once the sleeves are gone.
                            var pv = doc.GetElement(id)?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                            if (!string.IsNullOrEmpty(pv))
                                gangMemberUids.AddRange(SleeveService.ParseSleeveGangMemberUids(pv));
                        }
                        catch
                        {
                        }
                    }
                }

                // Builds the parts to re-sleeve from added, modified and insulation hosts, once
                // each. Upright damper bodies are accepted before any name test, so a damper whose
                // family name contains a word such as support is still kept.
                var targets = added
                    .Concat(modified)
                    .Concat(dampersRemoved)
                    .Distinct()
                    .Select(id => doc.GetElement(id))
                    .Where(e =>
                    {
                        if (e == null)
                            return false;
                        if (e is FamilyInstance fiTgt)
                        {
                            if (SleeveService.UprightDamperBody(fiTgt))
                                return true;
                            // Family names are lowercased before matching: a family named Round
                            // Duct Sleeve becomes round duct sleeve, contains sleeve, and is
                            // rejected, which keeps sleeve instances themselves out of the
                            // targets.
                            string fam = ((fiTgt.Symbol?.Family?.Name) ?? "").ToLowerInvariant();
                            if (fam.Contains("sleeve"))
                                return false;
                            if (fam.Contains("hanger") || fam.Contains("support")
                                || fam.Contains("trapeze")
                                || fam.Contains("clevis") || fam.Contains("clamp")
                                || fam.Contains("riser"))
                                return false;
                        }

                        // Fabrication hangers are dropped through IsAHanger whatever their family
                        // name.
                        if (e is FabricationPart fpHg && fpHg.IsAHanger())
                            return false;

                        // Whatever remains needs a LocationCurve or a recognised damper type;
                        // point-based parts with neither are skipped.
                        if (!(e.Location is LocationCurve)
                            && string.IsNullOrEmpty(SleeveService.DetectDamperType(e)))
                            return false;

                        return true;
                    })
                    .ToList();

                // SweepDampers replaces staleSleeves through the ref. StillToGo can hold back
                // sleeves collected above, and sleeves of dampers joined to or beside the targets
                // are appended. Its return value is the list of dampers to re-queue.
                var sweptDampers = SweepDampers(
                    doc, targets, ref staleSleeves, gangMemberUids);
                bool hasStale = staleSleeves != null && staleSleeves.Count > 0;

                // Nothing to delete or queue: returns without a SubTransaction, and the finally
                // still clears the gate key.
                if (targets.Count == 0 && !hasStale && sweptDampers.Count == 0)
                    return;

                // The updater runs inside the triggering transaction, so its changes are grouped
                // in a SubTransaction that can be rolled back on its own.
                using var sub = new SubTransaction(doc);
                try
                {
                    sub.Start();

                    if (hasStale)
                    {
                        // Called before deletion, while the sleeves still exist to be read.
                        SleeveService.RememberUserSizedSleeves(doc, staleSleeves);

                        // UniqueIds are gathered now because they cannot be read from deleted
                        // elements; they identify the layout points to remove afterwards.
                        var layoutUids = new List<string>();
                        foreach (var sid in staleSleeves)
                        {
                            try
                            {
                                var ge = doc.GetElement(sid);
                                var u = ge?.UniqueId;
                                if (!string.IsNullOrEmpty(u))
                                    layoutUids.Add(u);
                            }
                            catch
                            {
                            }
                        }

                        bool sleevesDeleted = false;
                        try
                        {
                            // All stale sleeves go in one Delete call; if it throws, the failure
                            // is logged and the layout points are left in place.
                            doc.Delete(staleSleeves);
                            sleevesDeleted = true;
                        }
                        catch (Exception exDel)
                        {
                            LogUpdaterIssue(doc, "Delete stale sleeves failed: " + exDel.Message);
                        }

                        if (sleevesDeleted)
                            SleeveService.DeleteLayoutPointsFor(
                                doc, layoutUids, logLayoutHealth: false);
                    }

                    // Targets, gang mates and swept dampers are queued by UID;
                    // their sleeves are placed on a later Idling.
                    if (targets.Count > 0 || gangMemberUids.Count > 0 || sweptDampers.Count > 0)
                    {
                        // Targets, gang mates and swept dampers may overlap; the queue's set
                        // removes the duplicates.
                        var queueUids = new List<string>();
                        foreach (var t in targets)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(t?.UniqueId))
                                    queueUids.Add(t.UniqueId);
                            }
                            catch
                            {
                            }
                        }
                        foreach (var mu in gangMemberUids)
                        {
                            if (!string.IsNullOrEmpty(mu))
                                queueUids.Add(mu);
                        }
                        foreach (var d in sweptDampers)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(d?.UniqueId))
                                    queueUids.Add(d.UniqueId);
                            }
                            catch
                            {
                            }
                        }
                        if (queueUids.Count > 0)
                            SleeveRespawnQueue.Enqueue(queueUids);
                    }

                    sub.Commit();
                }
                catch
                {
                    try
                    {
                        // Rolls back only a SubTransaction that started and has not ended, then
                        // rethrows so the outer catch logs the exception.
                        if (sub.HasStarted() && !sub.HasEnded())
                            sub.RollBack();
                    }
                    catch
                    {
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, goes to the updater log; nothing
                // is rethrown to Revit.
                LogUpdaterIssue(doc, ex.ToString());
            }
            finally
            {
                // Removes the document key from the gate whenever one was computed.
                if (!string.IsNullOrEmpty(gateKey))
                {
                    lock (_execGate)
                        _runningDocs.Remove(gateKey);
                }
            }
        }

        /// <summary>
        /// True for a duct accessory family instance that is not an upright damper body, and also
        /// when UprightDamperBody throws. False for anything else, including ids whose element
        /// cannot be read. Execute uses it to drop such accessories from the change lists.
        /// </summary>
        private static bool IsOtherDuctAccessory(Document doc, ElementId id)
        {
            try
            {
                if (!(doc.GetElement(id) is FamilyInstance fi))
                    return false;
                // The category is compared by numeric id against OST_DuctAccessory.
                if (fi.Category == null || fi.Category.Id.Value != (long)BuiltInCategory.OST_DuctAccessory)
                    return false;
                try
                {
                    return !SleeveService.UprightDamperBody(fi);
                }
                catch
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Widens the stale sleeve list with sleeves of upright dampers
        /// joined to or standing beside the targets, and returns those dampers
        /// so they are re-queued.</summary>
        private static List<Element> SweepDampers(
            Document doc,
            List<Element> targets,
            ref IList<ElementId> stale,
            List<string> gangMemberUids)
        {
            // requeue collects the dampers returned to Execute; targetUids lets Take skip dampers
            // already queued as targets.
            var requeue = new List<Element>();
            var targetUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in targets)
            {
                try
                {
                    if (!string.IsNullOrEmpty(t?.UniqueId))
                        targetUids.Add(t.UniqueId);
                }
                catch
                {
                }
            }
            // A body is re-queued at most once.
            var requeueUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Accepts a body only if it has a UniqueId, is not a target, was not taken before and
            // is an upright damper body; any exception counts as rejection. An accepted body joins
            // requeue and a diagnostic line is logged.
            bool Take(Element body, string why)
            {
                try
                {
                    string uid = body?.UniqueId;
                    if (string.IsNullOrEmpty(uid)
                        || targetUids.Contains(uid)
                        || requeueUids.Contains(uid))
                        return false;
                    if (!SleeveService.UprightDamperBody(body))
                        return false;
                    requeueUids.Add(uid);
                    requeue.Add(body);
                    SleeveService.DiagLog("AUTO PLACE REQUEUE: damper " +
                        body.Id.Value + ": " + why);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            // swept starts as a copy of the incoming stale list; sweptSet stops
            // OwnFloorSleevesThatNoLongerFit from adding a sleeve twice.
            var swept = new List<ElementId>(stale ?? new List<ElementId>());
            var sweptSet = new HashSet<ElementId>(swept);

            // (1) Upright dampers joined to a target.
            foreach (var t in targets)
                foreach (var n in JoinedOneHop(t))
                    Take(n, "joined to part " + t.Id.Value);

            // (2) Sleeves of the re-queued dampers that no longer fit them.
            foreach (var body in requeue.ToList())
            {
                // At this point requeue holds only dampers taken in step 1.
                swept.AddRange(OwnFloorSleevesThatNoLongerFit(
                    doc, body, sweptSet, gangMemberUids));
            }
            // StillToGo filters the whole list, so sleeves from Execute's own stale search can be
            // held back here as well as the ones just added.
            swept = StillToGo(
                doc, swept, targetUids, requeueUids);

            // (3) Upright dampers beside a swept sleeve.
            var besideSwept = new List<ElementId>();
            // Iterates a copy of the filtered list; a sleeve whose element cannot be read stays
            // null, and BodiesBeside returns nothing for it.
            foreach (var id in swept.ToList())
            {
                Element sleeve = null;
                try { sleeve = doc.GetElement(id); }
                catch { }
                foreach (var body in BodiesBeside(doc, sleeve))
                {
                    if (!Take(body, "beside swept sleeve " + id.Value))
                        continue;
                    besideSwept.AddRange(OwnFloorSleevesThatNoLongerFit(
                        doc, body, sweptSet, gangMemberUids));
                }
            }
            // Sleeves found in step 3 are filtered on their own and appended, so the step 2 list
            // is not filtered twice.
            swept.AddRange(StillToGo(doc, besideSwept, targetUids, requeueUids));

            // stale now holds every sleeve to delete; Execute reads it back through the ref.
            stale = swept;
            return requeue;
        }

        /// <summary>Upright dampers whose bounds come within a foot of the
        /// sleeve's bounds.</summary>
        private static List<Element> BodiesBeside(Document doc, Element sleeve)
        {
            var found = new List<Element>();
            try
            {
                var box = sleeve?.get_BoundingBox(null);
                if (box == null)
                    return found;
                // Revit's internal length unit is the foot, so 1.0 grows the sleeve's box by a
                // foot on every side: Min (10,10,0) and Max (12,12,1) give an outline from
                // (9,9,-1) to (13,13,2).
                var probe = new XYZ(1.0, 1.0, 1.0);
                // Candidates are narrowed by category and by the expanded box before the upright
                // damper test; get_BoundingBox(null) takes the model box, not a view's.
                var cands = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(
                        new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_DuctAccessory,
                            BuiltInCategory.OST_FabricationDuctwork,
                            BuiltInCategory.OST_DuctCurves,
                        }))
                    .WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(
                        new Outline(box.Min - probe, box.Max + probe)));
                foreach (var fe in cands)
                {
                    try
                    {
                        // Skips the sleeve itself in case it falls in one of these categories.
                        if (fe.Id == sleeve.Id)
                            continue;
                        if (!SleeveService.UprightDamperBody(fe))
                            continue;
                        found.Add(fe);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return found;
        }

        /// <summary>Elements connected directly to the connectors of an MEP
        /// curve, fabrication part or family instance.</summary>
        private static List<Element> JoinedOneHop(Element e)
        {
            var found = new List<Element>();
            try
            {
                // Takes the first connector manager found, trying MEPCurve, then FabricationPart,
                // then a family instance's MEPModel; an element with none yields an empty list.
                var cm = (e as MEPCurve)?.ConnectorManager
                         ?? (e as FabricationPart)?.ConnectorManager
                         ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (cm == null)
                    return found;
                foreach (Connector c in cm.Connectors)
                {
                    try
                    {
                        if (!c.IsConnected)
                            continue;
                        // Each connected connector lists its partners in AllRefs; their owners are
                        // collected, minus the element itself. An owner reached through two
                        // connectors appears twice, and Take drops the repeat.
                        foreach (Connector r in c.AllRefs)
                        {
                            var owner = r?.Owner;
                            if (owner != null && owner.Id != e.Id)
                                found.Add(owner);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return found;
        }

        /// <summary>Floor sleeves parented to this damper that no longer fit
        /// it; their gang mates are added to <paramref name="gangMemberUids"/>.</summary>
        private static List<ElementId> OwnFloorSleevesThatNoLongerFit(
            Document doc,
            Element body,
            HashSet<ElementId> have,
            List<string> gangMemberUids)
        {
            // Each candidate must pass, in order: not yet collected, its comment names this damper
            // as parent, it carries the floor kind marker, it is not a footing sleeve, and it
            // fails the fit test.
            var found = new List<ElementId>();
            try
            {
                string bodyUid = body.UniqueId;
                // Candidates come from CollectStaleSleeveInstances with only this damper's id.
                foreach (var id in SleeveService.CollectStaleSleeveInstances(
                    doc, new[] { body.Id.Value }))
                {
                    try
                    {
                        if (have.Contains(id))
                            continue;
                        var e = doc.GetElement(id);
                        string v = e?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                        // The parent UniqueId parsed from the comment must match this damper,
                        // compared case-insensitively, so sleeves parented elsewhere are left
                        // alone.
                        if (!string.Equals(SleeveService.ParseSleeveParentUid(v), bodyUid,
                                StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (v.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        if (SleeveService.IsFootingSleeve(e))
                            continue;
                        if (SleeveService.DamperStillFits(doc, body, e))
                            continue;
                        // Records the sleeve in the shared set and pulls its gang mates into the
                        // caller's list.
                        have.Add(id);
                        found.Add(id);
                        gangMemberUids.AddRange(
                            SleeveService.ParseSleeveGangMemberUids(v));
                        SleeveService.DiagLog(
                            "AUTO PLACE STALE: sleeve " + id.Value +
                            " of damper " + body.Id.Value +
                            " no longer fits it");
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return found;
        }

        /// <summary>Keeps back the stale sleeves of an upright damper that
        /// another part being re-placed still passes through; returns the
        /// sleeves still to delete.</summary>
        private static List<ElementId> StillToGo(
            Document doc,
            List<ElementId> stale,
            ISet<string> targetUids,
            ISet<string> requeueUids)
        {
            // keep holds the sleeves still to delete; a sleeve leaves it only when marked exempt
            // below, and an exception while checking leaves it in.
            var keep = new List<ElementId>();
            // The SleeveService for the other-slab check is created at most once, on first need.
            SleeveService checker = null;
            foreach (var id in stale)
            {
                bool exempt = false;
                try
                {
                    var se = doc.GetElement(id);
                    string cmt = se?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                    string par = SleeveService.ParseSleeveParentUid(cmt);
                    var parent = string.IsNullOrEmpty(par) ? null : doc.GetElement(par);
                    string tag = se != null
                        ? FFParamCompat.GetFF(se, "FF_TagText")?.AsString() ?? "" : "";
                    // Only sleeves whose parent is an upright damper and whose tag text lacks
                    // VERIFY WALL can be held back; every other sleeve stays in the delete list.
                    if (parent != null
                        && SleeveService.UprightDamperBody(parent)
                        && tag.IndexOf("VERIFY WALL", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // allow lists the parts that do not count as another part passing through:
                        // every target, every re-queued damper, and the parent.
                        var allow = new HashSet<string>(targetUids,
                            StringComparer.OrdinalIgnoreCase);
                        allow.UnionWith(requeueUids);
                        allow.Add(parent.UniqueId);

                        // A floor sleeve without a gang stamp belongs to its
                        // own parent slab only.
                        bool ownFloorV3 =
                            cmt.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) >= 0
                            && cmt.IndexOf("|GM:", StringComparison.OrdinalIgnoreCase) < 0;
                        // The other-slab check runs only for floor sleeves without a gang stamp.
                        bool siblingDoor = ownFloorV3
                            && (checker ??= new SleeveService(doc)).DamperSleeveInOtherSlab(
                                parent, se);

                        // Unless the sleeve sits in another slab, parts joined to the parent are
                        // allowed too, so the parent's own connected run does not hold the sleeve
                        // back.
                        if (!siblingDoor)
                        {
                            foreach (var nb in JoinedOneHop(parent))
                            {
                                try
                                {
                                    allow.Add(nb.UniqueId);
                                }
                                catch
                                {
                                }
                            }
                        }

                        // If a part outside allow still passes through the sleeve, the sleeve is
                        // kept in the model and the reason is logged.
                        if (SleeveService.OtherPartPassesThroughSleeve(doc, se, allow, out string why))
                        {
                            exempt = true;
                            SleeveService.DiagLog("AUTO PLACE KEPT: sleeve " + id.Value +
                                " of damper " + parent.Id.Value + ": " + why);
                        }
                    }
                }
                catch
                {
                }
                if (exempt)
                    continue;
                keep.Add(id);
            }
            return keep;
        }

        /// <summary>
        /// Key for _runningDocs: the file path when saved, otherwise UNTITLED: plus the title, so
        /// two unsaved documents with the same title share one key.
        /// </summary>
        private static string GetDocGateKey(Document doc)
        {
            try
            {
                string path = doc.PathName ?? "";
                if (!string.IsNullOrWhiteSpace(path))
                    return path;
                return "UNTITLED:" + doc.Title;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends one timestamped line with the document title to sleeve-updater.log in a logs
        /// folder under the user data folder, creating the folder if needed; every error, including
        /// one reading the title, is swallowed so logging never throws.
        /// </summary>
        private static void LogUpdaterIssue(Document doc, string message)
        {
            try
            {
                string dir = Path.Combine(App.UserDataDir, "logs");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "sleeve-updater.log");
                string title = "";
                try
                {
                    title = doc?.Title ?? "";
                }
                catch
                {
                }
                File.AppendAllText(path,
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] doc='" + title + "' "
                    + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Registers the updater for one document and attaches its triggers. Returns early for a
        /// null or linked document, or when this UpdaterId is already registered, in which case no
        /// triggers are added again. The true argument marks the registration optional, and any
        /// exception ends the method silently.
        /// </summary>
        public static void Register(Document doc)
        {
            try
            {
                if (doc == null || doc.IsLinked)
                    return;
                if (UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    return;
                UpdaterRegistry.RegisterUpdater(new SleeveAutoUpdater(), doc, true);

                var fabFilter = new ElementClassFilter(typeof(FabricationPart));
                var curveFilter = new ElementClassFilter(typeof(MEPCurve));
                // Fabrication parts and MEP curves trigger on addition, geometry change and
                // deletion.
                UpdaterRegistry.AddTrigger(_id, doc, fabFilter, Element.GetChangeTypeElementAddition());
                UpdaterRegistry.AddTrigger(_id, doc, curveFilter, Element.GetChangeTypeElementAddition());
                UpdaterRegistry.AddTrigger(_id, doc, fabFilter, Element.GetChangeTypeGeometry());
                UpdaterRegistry.AddTrigger(_id, doc, curveFilter, Element.GetChangeTypeGeometry());
                UpdaterRegistry.AddTrigger(_id, doc, fabFilter, Element.GetChangeTypeElementDeletion());
                UpdaterRegistry.AddTrigger(_id, doc, curveFilter, Element.GetChangeTypeElementDeletion());

                var accessoryFilter = new LogicalAndFilter(
                    new ElementClassFilter(typeof(FamilyInstance)),
                    new ElementCategoryFilter(BuiltInCategory.OST_DuctAccessory));
                // Duct accessory instances trigger on addition and geometry change, not on
                // deletion.
                UpdaterRegistry.AddTrigger(_id, doc, accessoryFilter, Element.GetChangeTypeElementAddition());
                UpdaterRegistry.AddTrigger(_id, doc, accessoryFilter, Element.GetChangeTypeGeometry());

                var insulationFilter = new ElementMulticategoryFilter(
                    new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_DuctInsulations,
                        BuiltInCategory.OST_PipeInsulations,
                        BuiltInCategory.OST_DuctLinings,
                    });
                // Insulation and lining changes trigger so Execute can map them to their hosts.
                UpdaterRegistry.AddTrigger(_id, doc, insulationFilter, Element.GetChangeTypeElementAddition());
                UpdaterRegistry.AddTrigger(_id, doc, insulationFilter, Element.GetChangeTypeGeometry());

                // MEP curves also trigger on changes to these two built-in parameters.
                UpdaterRegistry.AddTrigger(_id, doc, curveFilter,
                    Element.GetChangeTypeParameter(new ElementId(-1150431L)));
                UpdaterRegistry.AddTrigger(_id, doc, curveFilter,
                    Element.GetChangeTypeParameter(new ElementId(-1150430L)));

                try
                {
                    // The Insulation Thickness parameter is looked up on the first fabrication
                    // part found, so a document with no fabrication parts at registration gets no
                    // trigger for it.
                    var firstFab = new FilteredElementCollector(doc)
                        .OfClass(typeof(FabricationPart))
                        .FirstElement();
                    var insulation = firstFab == null
                        ? null
                        : FFParamCompat.GetFF(firstFab, "Insulation Thickness");
                    if (insulation != null)
                        UpdaterRegistry.AddTrigger(_id, doc, fabFilter,
                            Element.GetChangeTypeParameter(insulation.Id));
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the updater from the document if it is registered; errors are swallowed.
        /// </summary>
        public static void Unregister(Document doc)
        {
            try
            {
                if (doc != null && UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    UpdaterRegistry.UnregisterUpdater(_id, doc);
            }
            catch
            {
            }
        }
    }
}
