/*
 * Keeps solid catalog hanger DirectShapes in step with the pipes, insulation, structure and levels
 * they follow. On each document change it scans the hangers, compares each one's stored follow
 * values with what was added, modified or deleted, and puts affected unique ids into a
 * per-document pending set. Idle time later takes a ready batch from that set and refreshes it in
 * one transaction. A refused batch parks its culprits with growing delays or drops to one shape
 * per pass. All state lives in static per-Document collections that the close, synchronize, reload
 * and detach handlers reset, and Busy keeps a refresh's own commit from queuing hangers again.
 */
using FentaRel.Models;
using FentaRel.Services;
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    public static class SolidHangerUpdater
    {
        /// <summary>
        /// Unique ids of hangers waiting for a refresh, per document. QueueChanged fills it; Idle
        /// and Refreshed drain it.
        /// </summary>
        static readonly Dictionary<Document, HashSet<string>> Pending = new Dictionary<Document, HashSet<string>>();
        /// <summary>
        /// Pending uids queued only because their host changed; their element ids become the moved
        /// set handed to the refresh. Any structure, level, deletion, pose or type reason removes a
        /// uid, and a uid is added only when it first enters Pending.
        /// </summary>
        static readonly Dictionary<Document, HashSet<string>> HostOnly = new Dictionary<Document, HashSet<string>>();
        /// <summary>
        /// Documents whose refresh transaction is running in Idle; QueueChanged ignores their
        /// changes and Idle does not start a second pass.
        /// </summary>
        static readonly HashSet<Document> Busy = new HashSet<Document>();
        /// <summary>
        /// Earliest time Idle may try again; set one second ahead after an unexpected exception in
        /// a pass.
        /// </summary>
        static readonly Dictionary<Document, DateTime> NextAttempt = new Dictionary<Document, DateTime>();
        /// <summary>
        /// Parked hangers that Idle skips until their Until time has passed.
        /// </summary>
        static readonly Dictionary<Document, Dictionary<string, Parked>> Waiting = new Dictionary<Document, Dictionary<string, Parked>>();
        /// <summary>
        /// Documents whose last refused batch named no culprit; Idle then takes one uid per pass
        /// until the queue empties.
        /// </summary>
        static readonly HashSet<Document> OneAtATime = new HashSet<Document>();
        /// <summary>
        /// Hanger count from the last full scan. Zero lets QueueChanged skip the scan until a
        /// touched element is a hanger; a missing entry forces a scan.
        /// </summary>
        static readonly Dictionary<Document, int> OwnedCount = new Dictionary<Document, int>();
        /// <summary>
        /// Follow values per element id, kept only while the cache mode is nonzero.
        /// </summary>
        static readonly Dictionary<Document, Dictionary<long, JObject>> States = new Dictionary<Document, Dictionary<long, JObject>>();
        /// <summary>
        /// Only these record keys feed the queuing decisions, so the cache and the streaming reader
        /// keep just them.
        /// </summary>
        static readonly string[] FollowKeys = {
            "hostUniqueId", "hostElementId", "structureUniqueId", "structureElementId",
            "linkUniqueId", "linkElementId", "levelElementId", "levelCandidateElementId",
            "insulationElementIds", "attachmentMode", "levelIssue", "levelUniqueId",
            "levelElevationFeet", "levelName", "pipeCenterFeet", "typeKey",
            "shapeBoundsFeet", "shapeCenterFeet" };
        static readonly HashSet<string> FollowKeySet = new HashSet<string>(FollowKeys, StringComparer.Ordinal);
        static readonly JsonLoadSettings NoLineInfo = new JsonLoadSettings { LineInfoHandling = LineInfoHandling.Ignore };
        /// <summary>
        /// A refusal adds a failure and waits 60 s doubled per earlier failure, capped at 16 times:
        /// failures 1, 2, 3, 4, 5 or more give 60, 120, 240, 480 and 960 s. A non-failure park
        /// waits 30 s and leaves the count unchanged.
        /// </summary>
        static void Park(Document doc, string uid, bool failed)
        {
            Dictionary<string, Parked> map;
            if (!Waiting.TryGetValue(doc, out map)) Waiting[doc] = map = new Dictionary<string, Parked>(StringComparer.Ordinal);
            Parked parked;
            if (!map.TryGetValue(uid, out parked)) map[uid] = parked = new Parked();
            if (failed) parked.Failures++;
            parked.Until = DateTime.UtcNow.AddSeconds(failed
                ? 60 * Math.Pow(2, Math.Min(parked.Failures - 1, 4)) : 30);
        }
        /// <summary>
        /// Returns NaN unless pipeCenterFeet is a three-item array with a numeric third item, so a
        /// malformed value reaches the level check as unknown; [1.0, 2.0, 10] gives 10.
        /// </summary>
        static double PipeZ(JObject state)
        {
            var point = state["pipeCenterFeet"] as JArray;
            return point == null || point.Count != 3
                || (point[2].Type != JTokenType.Float && point[2].Type != JTokenType.Integer)
                ? double.NaN : (double)point[2];
        }
        /// <summary>
        /// Any failure other than a regeneration failure is dropped so that queuing can never break
        /// the change being reported.
        /// </summary>
        static void Changed(object sender, DocumentChangedEventArgs e)
        {
            try { QueueChanged(e); }
            // A preview regeneration failure belongs to Revit's document-disable
            // path. Observation must never invalidate that commit.
            catch (RegenerationFailedException) { throw; }
            catch (Exception) { }
        }
        static void QueueChanged(DocumentChangedEventArgs e)
        {
            // Linked documents are skipped; only host documents are queued.
            var doc = e.GetDocument(); if (doc == null || doc.IsLinked) return;
            // While Revit is merging an external workshared update the document
            // is still pre-merge. Keep that in-memory state current, but do not
            // trust it as this session's unchanged baseline.
            var cacheMode = merging.Contains(doc) ? 0 : StateCacheMode();
            // With mode 0 the cache is dropped, so the scan below reads full records and stores
            // nothing.
            if (cacheMode == 0) States.Remove(doc);
            else if (States.TryGetValue(doc, out var cached))
            {
                // For a committed or undone transaction only the touched ids lose their entries;
                // any other operation clears the whole cache.
                if (e.Operation == UndoOperation.TransactionCommitted || e.Operation == UndoOperation.TransactionUndone)
                    foreach (var id in e.GetAddedElementIds().Concat(e.GetModifiedElementIds()).Concat(e.GetDeletedElementIds()))
                        cached.Remove(id.Value);
                else
                    cached.Clear();
            }
            // A document last seen with no hangers is checked against just its added and modified
            // elements; finding a hanger removes the count so the full scan below runs.
            if (OwnedCount.TryGetValue(doc, out var owned) && owned == 0)
            {
                // An add/modify may be a new or externally synchronized hanger.
                // Scan those elements alone instead of a full collector pass.
                var touchedIds = new HashSet<ElementId>(e.GetAddedElementIds());
                touchedIds.UnionWith(e.GetModifiedElementIds());
                bool externallyOwned;
                // If the id-limited collector throws, each element is fetched singly; if that
                // throws too, hangers are assumed present so the scan is not skipped.
                try { externallyOwned = touchedIds.Count > 0 && new FilteredElementCollector(doc, touchedIds)
                    .OfClass(typeof(DirectShape)).Cast<DirectShape>().Any(s => s.ApplicationId == "FentaRel.SolidCatalogHanger"); }
                catch
                {
                    try { externallyOwned = touchedIds.Select(doc.GetElement).OfType<DirectShape>().Any(s => s.ApplicationId == "FentaRel.SolidCatalogHanger"); }
                    catch { externallyOwned = true; }
                }
                if (externallyOwned) OwnedCount.Remove(doc);
            }
            // This comes after the cache and ownership updates so the refresh's own commit keeps
            // them current without queuing anything.
            if (Busy.Contains(doc)) return;
            HashSet<string> queued; Pending.TryGetValue(doc, out queued);
            // When the policy rejects the change, queued work, host-only marks and the retry time
            // are dropped for this document; parked entries stay.
            if (!SolidHangerPolicy.AcceptCommittedChange(e.Operation == UndoOperation.TransactionCommitted, queued))
            { Pending.Remove(doc); HostOnly.Remove(doc); NextAttempt.Remove(doc); return; }
            // No hangers at the last scan and nothing queued means there is nothing to follow.
            if (OwnedCount.TryGetValue(doc, out var oc) && oc == 0
                && (queued == null || queued.Count == 0)) return;
            // GetElement may return null here; such entries are kept until
            // ShouldInspectOwnedHangers, which treats a null as a reason to inspect.
            var changed = e.GetModifiedElementIds().Concat(e.GetAddedElementIds()).Select(doc.GetElement).ToList();
            var deleted = new HashSet<long>(e.GetDeletedElementIds().Select(x => x.Value));
            if (!ShouldInspectOwnedHangers(changed, deleted.Count > 0)) return;
            changed.RemoveAll(element => element == null);
            var changedIds = new HashSet<long>(changed.Select(x => x.Id.Value));
            // A changed insulation counts as a change to the pipe or part it sits on.
            var changedHosts = new HashSet<string>(changed.Where(x => x is MEPCurve || x is FabricationPart).Select(x => x.UniqueId));
            foreach (var insulation in changed.OfType<InsulationLiningBase>())
            {
                var host = doc.GetElement(insulation.HostElementId);
                if (host != null) changedHosts.Add(host.UniqueId);
            }
            bool changedStructure = changed.Any(IsStructuralChange);
            // Snapshots carry each changed level's new elevation and name for the level check.
            var levelChanges = changed.OfType<Level>().Select(l => new SolidHangerLevelChoice.LevelSnapshot {
                UniqueId = l.UniqueId, Elevation = l.ProjectElevation, Name = l.Name }).ToList();
            Waiting.TryGetValue(doc, out Dictionary<string, Parked> waiting);
            var samples = new JArray();
            int queuedCount = 0, avoided = 0;
            OwnershipScanCount++;
            Dictionary<long, JObject> cache = null;
            // A fresh cache is created on first use so cold reads below can fill it.
            if (cacheMode != 0 && !States.TryGetValue(doc, out cache)) States[doc] = cache = new Dictionary<long, JObject>();
            var scanStart = System.Diagnostics.Stopwatch.GetTimestamp();
            foreach (var shape in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                         .Where(s => s.ApplicationId == "FentaRel.SolidCatalogHanger"))
            {
                // Counts every hanger found, readable or not; the total becomes OwnedCount.
                avoided++;
                var state = StateOf(shape, cache, cacheMode == 2);
                // An unreadable record queues the hanger for a full refresh, never a host-only
                // one.
                if (state == null)
                {
                    HashSet<string> unread;
                    if (!Pending.TryGetValue(doc, out unread)) Pending[doc] = unread = new HashSet<string>();
                    unread.Add(shape.UniqueId);
                    if (HostOnly.TryGetValue(doc, out var hostSet)) hostSet.Remove(shape.UniqueId);
                    continue;
                }
                // A missing or null id key becomes -1 before the policy looks at the deleted ids.
                bool deletedDependency = SolidHangerPolicy.RelevantDeletion(deleted,
                        new[] { "hostElementId", "structureElementId", "linkElementId", "levelElementId", "levelCandidateElementId" }
                            .Select(k => (long?)state[k] ?? -1L));
                if (!deletedDependency && state["insulationElementIds"] is JArray insulationIds)
                    deletedDependency = SolidHangerPolicy.RelevantDeletion(deleted, insulationIds.Values<long>());
                // Only when something was deleted: the host or dependency is also missing if its
                // stored unique id no longer resolves, with the link id used instead of the
                // structure id when it is not blank.
                if (!deletedDependency && deleted.Count > 0)
                    deletedDependency = new[] { "hostUniqueId", string.IsNullOrWhiteSpace((string)state["linkUniqueId"]) ? "structureUniqueId" : "linkUniqueId" }
                        .Any(k => !string.IsNullOrWhiteSpace((string)state[k]) && doc.GetElement((string)state[k]) == null);
                // Pose and type checks run only for hangers that are themselves in this change.
                bool poseChanged = changedIds.Contains(shape.Id.Value) && SolidCatalogHangerService.PoseChanged(shape, state);
                // A missing attachment mode defaults to "structure-face-attached", a non-blank
                // levelIssue counts as an open issue, and a missing elevation becomes NaN.
                bool levelChanged = levelChanges.Count > 0 && SolidHangerLevelChoice.LevelChangeAffects(
                    (string)state["attachmentMode"] ?? "structure-face-attached",
                    !string.IsNullOrWhiteSpace((string)state["levelIssue"]),
                    (string)state["levelUniqueId"], (double?)state["levelElevationFeet"] ?? double.NaN,
                    (string)state["levelName"], PipeZ(state), levelChanges);
                string savedType = (string)state["typeKey"];
                bool retyped = changedIds.Contains(shape.Id.Value) && !string.IsNullOrEmpty(savedType)
                    && SolidHangerTypes.CurrentKey(shape) != savedType;
                if (!SolidHangerPolicy.ShouldQueue(true, (string)state["hostUniqueId"], changedHosts,
                        changedStructure || deletedDependency || levelChanged, poseChanged || retyped)) continue;
                HashSet<string> set;
                if (!Pending.TryGetValue(doc, out set)) Pending[doc] = set = new HashSet<string>();
                // Add returns false for a uid already pending, so queuedCount counts only newly
                // queued hangers.
                bool added = set.Add(shape.UniqueId);
                if (added) queuedCount++;
                // A hanger first queued because its pipe moved enters HostOnly; a later beam
                // change removes it so it gets a full refresh, and a later host-only change cannot
                // add it back while it stays pending.
                bool needsStructure = changedStructure || deletedDependency || levelChanged || poseChanged || retyped;
                if (!HostOnly.TryGetValue(doc, out var hostOnly)) HostOnly[doc] = hostOnly = new HashSet<string>();
                if (needsStructure) hostOnly.Remove(shape.UniqueId);
                else if (added) hostOnly.Add(shape.UniqueId);
                // Queuing again clears any park so the next idle pass can take the hanger.
                waiting?.Remove(shape.UniqueId);
                // At most 12 samples go into the trace record.
                if (samples.Count < 12) samples.Add(new JObject {
                    ["shapeUid"] = shape.UniqueId,
                    ["hostUid"] = (string)state["hostUniqueId"],
                    ["hostChanged"] = changedHosts.Contains((string)state["hostUniqueId"] ?? ""),
                    ["structureChanged"] = changedStructure,
                    ["levelChanged"] = levelChanged,
                    ["deletedDependency"] = deletedDependency,
                    ["poseChanged"] = poseChanged,
                    ["retyped"] = retyped
                });
            }
            // Stopwatch ticks are turned into milliseconds for the whole scan.
            LastScanMilliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - scanStart) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            OwnedCount[doc] = avoided;
            // Queued uids whose elements no longer exist are dropped.
            if (Pending.TryGetValue(doc, out HashSet<string> liveQueue))
                liveQueue.RemoveWhere(uid => doc.GetElement(uid) == null);
            if (queuedCount > 0)
                HangerQueueTrace.Record("solid-follow", e, new JObject
                {
                    ["newlyQueued"] = queuedCount,
                    ["changedHosts"] = changedHosts.Count,
                    ["deletedIds"] = deleted.Count,
                    ["samples"] = samples
                });
        }
        /// <summary>
        /// Refreshes one batch of pending hangers in the active document per idle event.
        /// </summary>
        static void Idle(object sender, IdlingEventArgs e)
        {
            var doc = (sender as UIApplication)?.ActiveUIDocument?.Document;
            // An open transaction makes the document modifiable, so the pass waits until none is
            // open.
            if (doc == null || doc.IsReadOnly || doc.IsModifiable || Busy.Contains(doc)) return;
            HashSet<string> q;
            if (!Pending.TryGetValue(doc, out q) || q.Count == 0) return;
            if (AppRuntimeService.IsBetaBuildExpired()) return;
            DateTime retryDue;
            var now = DateTime.UtcNow;
            if (NextAttempt.TryGetValue(doc, out retryDue) && retryDue > now) return;
            Waiting.TryGetValue(doc, out var waiting);
            // Parked uids whose time has not come are left out of the batch.
            var ready = q.Where(uid => waiting == null || !waiting.TryGetValue(uid, out var parked)
                || parked.Until <= now).ToList();
            if (ready.Count == 0) return;
            // The default batch is 200. FENTAREL_HANGER_REFRESH_BATCH overrides it with any
            // positive integer, and invalid or non-positive values are ignored.
            int batchSize = 200;
            if (int.TryParse(Environment.GetEnvironmentVariable("FENTAREL_HANGER_REFRESH_BATCH"), out var configured) && configured > 0)
                batchSize = configured;
            // After a refused batch without a known culprit, refresh one shape at a time.
            var uids = ready.Take(OneAtATime.Contains(doc) ? 1 : SolidHangerPolicy.BatchSize(ready.Count, batchSize)).ToList();
            // Busy is set before the transaction and cleared in finally on every exit, including
            // the early return.
            Busy.Add(doc);
            HostOnly.TryGetValue(doc, out var hostOnly);
            try
            {
                var shapes = new List<KeyValuePair<string, DirectShape>>();
                foreach (string uid in uids)
                {
                    var shape = doc.GetElement(uid) as DirectShape;
                    // A uid that no longer names a hanger is dropped from every collection.
                    if (shape == null || shape.ApplicationId != "FentaRel.SolidCatalogHanger") { q.Remove(uid); waiting?.Remove(uid); hostOnly?.Remove(uid); continue; }
                    // A hanger that is not editable here is parked for 30 s without counting a
                    // failure.
                    if (!SolidHangerWorksharing.Editable(doc, shape.Id)) { Park(doc, uid, false); continue; }
                    shapes.Add(new KeyValuePair<string, DirectShape>(uid, shape));
                }
                if (shapes.Count > 0)
                {
                    SolidHangerQuietRollback quiet;
                    // A user can redirect this recovery-only path to a settings file.
                    var settingsPath = Environment.GetEnvironmentVariable("FENTAREL_SOLID_HANGER_SETTINGS");
                    var settings = string.IsNullOrWhiteSpace(settingsPath)
                        ? HangerSettings.LoadForProject(doc).Item1 : HangerSettings.Load(settingsPath);
                    using (SolidHangerMeasurementPass.Begin(doc))
                    {
                        TransactionStatus status;
                        // Host-only hangers in this batch form the moved set passed to premeasure
                        // and refresh.
                        var moved = new HashSet<long>(shapes.Where(item => hostOnly != null && hostOnly.Contains(item.Key)).Select(item => item.Value.Id.Value));
                        using (var t = new Transaction(doc, "Refresh solid hanger rods and structure attachment"))
                        {
                            t.Start();
                            // The rollback helper is applied before any edit; its FailingIds and
                            // Messages are read only if the commit is refused.
                            quiet = SolidHangerQuietRollback.Apply(t);
                            // All shapes are premeasured together before any of them is refreshed.
                            SolidCatalogHangerService.PremeasureFollowing(doc, shapes.Select(item => item.Value).ToList(), settings, moved);
                            foreach (var item in shapes)
                            {
                                var shape = item.Value;
                                // A regeneration failure aborts the pass; any other per-shape
                                // exception marks that shape for review and the batch continues.
                                try { SolidCatalogHangerService.RefreshFollowing(doc, shape, settings,
                                    out _, moved.Contains(shape.Id.Value)); }
                                catch (RegenerationFailedException) { throw; }
                                catch (Exception ex) { SolidCatalogHangerService.MarkNeedsReview(shape, ex.Message); }
                            }
                            status = t.Commit();
                        }
                        // A refused commit leaves the whole batch queued and NextAttempt
                        // unchanged.
                        if (status != TransactionStatus.Committed)
                        {
                            var failed = shapes.Where(item => quiet.FailingIds.Contains(item.Value.Id.Value))
                                .Select(item => item.Key).ToList();
                            // A refused single shape is the culprit. A refused batch with no
                            // reported culprit is retried one shape at a time.
                            if (failed.Count == 0 && shapes.Count == 1) failed.Add(shapes[0].Key);
                            if (failed.Count > 0) { foreach (var uid in failed) Park(doc, uid, true); }
                            else OneAtATime.Add(doc);
                            try { HangerTrace.Log("Solid hanger refresh refused by Revit: " + string.Join(" ", quiet.Messages) + " Waiting: " + failed.Count + " of " + shapes.Count + "."); }
                            catch { }
                            // The return skips the cleanup below, so the batch is retried on later
                            // idle events.
                            return;
                        }
                        // Only after a committed transaction do the refreshed uids leave the
                        // queue, park list and host-only set.
                        foreach (var item in shapes) { q.Remove(item.Key); waiting?.Remove(item.Key); hostOnly?.Remove(item.Key); }
                    }
                }
                // An empty queue clears every per-document entry, including the one-at-a-time
                // mode.
                if (q.Count == 0) { Pending.Remove(doc); HostOnly.Remove(doc); Waiting.Remove(doc); OneAtATime.Remove(doc); }
                NextAttempt.Remove(doc);
            }
            catch (RegenerationFailedException)
            {
                // Re-throw so Revit's native preview-failure handling disables the
                // command with its own dialog instead of this failure being shown
                // as a FentaRel notification.
                throw;
            }
            catch (Exception) { NextAttempt[doc] = DateTime.UtcNow.AddSeconds(1); }
            finally { Busy.Remove(doc); }
        }
        /// <summary>
        /// Park deadline and the number of refusals counted so far for one hanger.
        /// </summary>
        private sealed class Parked { public DateTime Until; public int Failures; }

        /// <summary>
        /// Returns deep copies of just the follow keys present in a full record, or null for a null
        /// record, so the verify comparison matches what the streaming reader keeps.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject FollowValues(JObject record)
        {
            if (record == null) return null;
            var values = new JObject();
            foreach (string key in FollowKeys)
            {
                var value = record[key];
                if (value != null) values[key] = value.DeepClone();
            }
            return values;
        }
        /// <summary>
        /// Reads only the follow keys from the stored text. Null text gives null; malformed text
        /// throws JsonReaderException, which StateOf turns into an unreadable state.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject ReadFollowValues(Autodesk.Revit.DB.DirectShape shape)
        {
            var text = SolidCatalogHangerService.ReadStateText(shape);
            if (text == null) return null;
            var values = new JObject();
            using (var reader = new JsonTextReader(new StringReader(text)))
            {
                // Leading comments are skipped; the first other token must open an object.
                do { if (!reader.Read()) throw new JsonReaderException("The hanger record is empty."); }
                while (reader.TokenType == JsonToken.Comment);
                if (reader.TokenType != JsonToken.StartObject) throw new JsonReaderException("The hanger record is not an object.");
                while (true)
                {
                    if (!reader.Read()) throw new JsonReaderException("The hanger record ends early.");
                    if (reader.TokenType == JsonToken.Comment) continue;
                    if (reader.TokenType == JsonToken.EndObject) break;
                    if (reader.TokenType != JsonToken.PropertyName) throw new JsonReaderException("Unexpected text in the hanger record.");
                    var property = (string)reader.Value;
                    do { if (!reader.Read()) throw new JsonReaderException("The hanger record ends early."); }
                    while (reader.TokenType == JsonToken.Comment);
                    // Values of other keys, nested or not, are skipped; a repeated follow key
                    // keeps its last value.
                    if (FollowKeySet.Contains(property)) values[property] = JToken.ReadFrom(reader, NoLineInfo);
                    else reader.Skip();
                }
                while (reader.Read()) if (reader.TokenType != JsonToken.Comment) throw new JsonReaderException("Text after the hanger record.");
            }
            return values;
        }

        /// <summary>
        /// Documents being synchronized or reloaded; their changes run with the cache off.
        /// </summary>
        static readonly HashSet<Document> merging = new HashSet<Document>();
        internal static long OwnershipScanCount { get; private set; }
        internal static long StateCacheMismatches { get; private set; }
        internal static long StateReads { get; private set; }
        static int StateCacheMode()
        {
            // By default the follow values are cached in memory. "verify" rereads
            // every cached or cold baseline and replaces one that diverges; "0"
            // turns the cache off.
            var raw = Environment.GetEnvironmentVariable("FENTAREL_HANGER_STATE_CACHE");
            // Only the exact text "0" turns the cache off; any other value, including none, gives
            // mode 1 unless it is "verify".
            if (raw == "0") return 0;
            return string.Equals(raw, "verify", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        }
        /// <summary>
        /// Without a cache the full record is read each time. With one, a miss reads the follow
        /// values and stores them. In verify mode the full record is also read and trimmed, and on
        /// a difference it replaces the cached value and is returned.
        /// </summary>
        static JObject StateOf(DirectShape shape, Dictionary<long, JObject> records, bool verify)
        {
            if (records == null) { StateReads++; try { return SolidCatalogHangerService.ReadState(shape); } catch { return null; } }
            long id = shape.Id.Value; JObject cached;
            // A null read is not stored, so an unreadable hanger is read again on every scan.
            if (!records.TryGetValue(id, out cached)) { StateReads++; try { cached = ReadFollowValues(shape); } catch { cached = null; } if (cached != null) records[id] = cached; }
            if (verify)
            {
                JObject measured; try { measured = FollowValues(SolidCatalogHangerService.ReadState(shape)); } catch { measured = null; }
                // Two nulls count as equal; a null and a value never do.
                if (!(cached == null ? measured == null : measured != null && Newtonsoft.Json.Linq.JToken.DeepEquals(cached, measured)))
                { StateCacheMismatches++; try { HangerTrace.Log("SOLID_HANGER_STATE_CACHE_MISMATCH " + shape.UniqueId); } catch { } if (measured == null) records.Remove(id); else records[id] = measured; return measured; }
            }
            return cached;
        }

        internal static double LastScanMilliseconds { get; private set; }
        internal static bool IsQueued(Document document, string uniqueId)
        {
            HashSet<string> set;
            return document != null && Pending.TryGetValue(document, out set) && set.Contains(uniqueId);
        }
        /// <summary>
        /// Link instances and types, floors, roofs, structural framing and structural columns count
        /// as structure.
        /// </summary>
        static bool IsStructuralChange(Element element)
        {
            var id = element?.Category?.Id.Value;
            return element is RevitLinkInstance || element is RevitLinkType
                || id == (long)BuiltInCategory.OST_Floors
                || id == (long)BuiltInCategory.OST_Roofs
                || id == (long)BuiltInCategory.OST_StructuralFraming
                || id == (long)BuiltInCategory.OST_StructuralColumns;
        }
        /// <summary>
        /// Any deletion, or any changed element that is null or of a followed kind, calls for the
        /// hanger scan.
        /// </summary>
        internal static bool ShouldInspectOwnedHangers(IEnumerable<Element> changed, bool hasDeletions)
        {
            return hasDeletions || changed.Any(element => element == null || element is MEPCurve
                || element is FabricationPart || element is InsulationLiningBase || IsStructuralChange(element)
                || element is Level || (element is DirectShape shape && shape.ApplicationId == "FentaRel.SolidCatalogHanger"));
        }
        static bool attached;
        public static void Attach(UIControlledApplication app)
        {
            // The flag makes a repeated Attach a no-op and a Detach without Attach a no-op.
            if (attached) return;
            app.ControlledApplication.DocumentChanged += Changed;
            app.ControlledApplication.DocumentClosing += Closing;
            app.ControlledApplication.DocumentSynchronizedWithCentral += Synchronized;
            app.ControlledApplication.DocumentReloadedLatest += ReloadedLatest;
            app.ControlledApplication.DocumentSynchronizingWithCentral += Synchronizing;
            app.ControlledApplication.DocumentReloadingLatest += ReloadingLatest;
            app.Idling += Idle;
            attached = true;
        }
        public static void Detach(UIControlledApplication app)
        {
            if (!attached) return;
            app.ControlledApplication.DocumentChanged -= Changed;
            app.ControlledApplication.DocumentClosing -= Closing;
            app.ControlledApplication.DocumentSynchronizedWithCentral -= Synchronized;
            app.ControlledApplication.DocumentReloadedLatest -= ReloadedLatest;
            app.ControlledApplication.DocumentSynchronizingWithCentral -= Synchronizing;
            app.ControlledApplication.DocumentReloadingLatest -= ReloadingLatest;
            app.Idling -= Idle;
            // Detaching forgets every document's queue, parks, counts and cache.
            Pending.Clear(); HostOnly.Clear(); Busy.Clear(); NextAttempt.Clear(); Waiting.Clear();
            OneAtATime.Clear();
            OwnedCount.Clear();
            States.Clear();
            merging.Clear();
            attached = false;
        }
        /// <summary>
        /// Closing forgets all of that document's state.
        /// </summary>
        static void Closing(object sender, DocumentClosingEventArgs e)
        { Pending.Remove(e.Document); HostOnly.Remove(e.Document); Busy.Remove(e.Document); NextAttempt.Remove(e.Document); Waiting.Remove(e.Document); OneAtATime.Remove(e.Document); OwnedCount.Remove(e.Document); States.Remove(e.Document); merging.Remove(e.Document); }
        static void Synchronizing(object sender, DocumentSynchronizingWithCentralEventArgs e) { Hold(e.Document); }
        static void ReloadingLatest(object sender, DocumentReloadingLatestEventArgs e) { Hold(e.Document); }
        /// <summary>
        /// Before a synchronize or reload, the cache and host-only marks are dropped and the
        /// document is marked as merging; its pending queue is kept.
        /// </summary>
        static void Hold(Document doc)
        {
            if (doc == null) return;
            States.Remove(doc);
            HostOnly.Remove(doc);
            merging.Add(doc);
        }
        static void Synchronized(object sender, DocumentSynchronizedWithCentralEventArgs e)
        { Release(e.Document); }
        static void ReloadedLatest(object sender, DocumentReloadedLatestEventArgs e)
        { Release(e.Document); }
        /// <summary>
        /// After a synchronize or reload, parks, retry time, hanger count and cache are cleared so
        /// the next change rescans and rereads; pending uids stay.
        /// </summary>
        static void Release(Document doc)
        {
            if (doc == null) return;
            Waiting.Remove(doc); NextAttempt.Remove(doc); OwnedCount.Remove(doc); States.Remove(doc);
            HostOnly.Remove(doc); merging.Remove(doc);
        }
        /// <summary>Forget absent/deduplicated work after the caller's verified commit.</summary>
        internal static void Refreshed(Document doc, IEnumerable<string> uniqueIds)
        {
            // Unlike Idle, this also removes uids that were never queued or parked, without error.
            if (doc == null || uniqueIds == null) return;
            HashSet<string> q; Pending.TryGetValue(doc, out q);
            Dictionary<string, Parked> waiting; Waiting.TryGetValue(doc, out waiting);
            HashSet<string> hostOnly; HostOnly.TryGetValue(doc, out hostOnly);
            foreach (var uid in uniqueIds) { q?.Remove(uid); waiting?.Remove(uid); hostOnly?.Remove(uid); }
            // An emptied queue clears the document's host-only, park and one-at-a-time state as
            // Idle does.
            if (q != null && q.Count == 0) { Pending.Remove(doc); HostOnly.Remove(doc); Waiting.Remove(doc); OneAtATime.Remove(doc); }
        }
    }
}
