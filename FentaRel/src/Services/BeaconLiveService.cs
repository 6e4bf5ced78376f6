/*
 * Collects Revit document changes into pending added, modified and deleted id sets, and pushes
 * them from the Idling event as one delta to a remote endpoint. OnChanged filters ids down to
 * streamable instances and records them under _gate. OnIdle waits for a quiet window and the
 * minimum push interval, then snapshots and clears the sets. It exports the surviving elements to
 * GLB bytes on the Revit thread, then uploads and posts them on a thread-pool task. Every push
 * that OnIdle starts ends in Finish, which clears _busy so a later idle tick can start the next
 * one. Attach must run once before any events arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Commands;

namespace FentaRel.Services
{
    /// <summary>
    /// Keeps the project's element stream current by itself.
    ///
    /// While enabled, every Revit change marks those elements for re-export;
    /// once the model goes quiet (~2s) and a little time has passed since the
    /// last push, the changed elements are exported with the project's PINNED
    /// geometry origin and sent as one delta.
    ///
    /// Bursts larger than a live delta allows need an "Export to Beacon" run.
    /// A failed push is dropped and reported in the status, never replayed
    /// against a project the user may have left.
    /// </summary>
    public static class BeaconLiveService
    {
        /// <summary>
        /// _gate guards every mutable static below; the Revit thread (change and idle events) and
        /// the background push task both take it.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// Pending ids since the last snapshot; _deleted never shares an id with _added or
        /// _modified, because every path that inserts an id removes it from the other side.
        /// </summary>
        private static readonly HashSet<ElementId> _added = new HashSet<ElementId>();
        private static readonly HashSet<ElementId> _modified = new HashSet<ElementId>();
        private static readonly HashSet<ElementId> _deleted = new HashSet<ElementId>();
        /// <summary>
        /// Time of the last change event that left work pending; OnIdle waits DebounceSeconds past
        /// it.
        /// </summary>
        private static DateTime _lastChangeUtc = DateTime.MinValue;
        /// <summary>
        /// Moved by Finish after failures as well as by successful pushes, so it also spaces out
        /// retries; MinValue means nothing has finished yet.
        /// </summary>
        private static DateTime _lastPushUtc = DateTime.MinValue;
        /// <summary>
        /// The 90 s timeout bounds the blocking send on the background task.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        /// <summary>
        /// Document the pending ids belong to; a change in a different document discards them
        /// first.
        /// </summary>
        private static Document _doc;
        /// <summary>
        /// True from the snapshot in OnIdle until Finish; while set, OnIdle starts nothing and new
        /// changes only accumulate.
        /// </summary>
        private static bool _busy;
        private const string PushEndpoint = "https://live-delta.example";
        private const double DebounceSeconds = 2.0;
        private const double MinPushIntervalSeconds = 3.0;
        /// <summary>
        /// Cap on surviving added plus modified elements; a larger batch is dropped with a status
        /// asking for a full export.
        /// </summary>
        private const int MaxElementsPerDelta = 300;
        private static UIControlledApplication _app;
        /// <summary>
        /// Settings are re-read at most once every 5 seconds; see Settings().
        /// </summary>
        private static DateTime _settingsReadUtc = DateTime.MinValue;
        private static BeaconSettings _settingsCache;
        /// <summary>
        /// Project id to origin in feet, case-insensitive; only successful lookups are stored, so a
        /// missing origin is asked for again on each push.
        /// </summary>
        private static readonly Dictionary<string, XYZ> _originCache =
            new Dictionary<string, XYZ>(StringComparer.OrdinalIgnoreCase);
        private static string _status = "idle";
        private static string _projectId;
        /// <summary>
        /// Incremented only after the push endpoint answers with success.
        /// </summary>
        private static int _pushCount;

        // Fabrication and MEP categories worth streaming live.
        private static readonly HashSet<BuiltInCategory> LiveCats = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_FabricationContainment,
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_DuctInsulations
        };

        /// <summary>
        /// Copy of the status fields taken under _gate, so callers never see a half-updated set.
        /// </summary>
        public sealed class StatusSnapshot
        {
            public string Status;
            public string ProjectId;
            public DateTime? LastPushUtc;
            public int PushCount;
        }

        /// <summary>
        /// LastPushUtc follows _lastPushUtc, which Finish also moves after failures; PushCount
        /// counts successes only.
        /// </summary>
        public static StatusSnapshot Snapshot()
        {
            lock (_gate)
                return new StatusSnapshot
                {
                    Status = _status,
                    ProjectId = _projectId,
                    LastPushUtc = _lastPushUtc == DateTime.MinValue ? (DateTime?)null : _lastPushUtc,
                    PushCount = _pushCount
                };
        }

        /// <summary>The sync schedule changed in the manager — re-read it soon.</summary>
        public static void SettingsChanged()
        {
            lock (_gate)
            {
                // Drop cached settings and origins so the next event re-reads them.
                _settingsCache = null;
                // Origins are cleared too, so the next push fetches them again from the server.
                _originCache.Clear();
                _status = "idle";
            }
        }

        public static void Attach(UIControlledApplication app)
        {
            // Only the first non-null application is wired up; later calls return, so the handlers
            // are never subscribed twice.
            if (_app != null || app == null) return;
            _app = app;
            app.ControlledApplication.DocumentChanged += OnChanged;
            app.ControlledApplication.DocumentClosing += (s, e) =>
            {
                // Closing the tracked document drops its pending ids; closing any other document
                // leaves them in place.
                lock (_gate) { if (ReferenceEquals(_doc, e.Document)) ClearPending(); }
            };
            app.Idling += OnIdle;
        }

        private static bool IsLiveElement(Element e)
        {
            // Elements without a category, and any exception while reading one, count as not live.
            try
            {
                if (e == null || e.Category == null) return false;
                // Type elements are shared by every instance of a family; only
                // instances are streamed.
                if (e is ElementType) return false;
                return LiveCats.Contains(e.Category.BuiltInCategory);
            }
            catch { return false; }
        }

        private static BeaconSettings Settings()
        {
            lock (_gate)
            {
                // A cached value is reused for under 5 seconds; read at t=0, a call at t=4.9
                // reuses it and a call at t=5.0 reloads.
                if (_settingsCache != null && (DateTime.UtcNow - _settingsReadUtc).TotalSeconds < 5)
                    return _settingsCache;
                // A load failure caches default settings for the same 5 seconds instead of
                // throwing; the lock is re-entrant, so OnIdle can call this while already holding
                // _gate.
                try { _settingsCache = BeaconSettings.Load(); } catch { _settingsCache = new BeaconSettings(); }
                _settingsReadUtc = DateTime.UtcNow;
                return _settingsCache;
            }
        }

        /// <summary>
        /// Caller must hold _gate; also forgets the document, so the next change adopts its own.
        /// </summary>
        private static void ClearPending()
        {
            _added.Clear();
            _modified.Clear();
            _deleted.Clear();
            _doc = null;
        }

        /// <summary>
        /// Only records ids; export and upload are left to OnIdle.
        /// </summary>
        private static void OnChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                // Revit API callbacks must never escape into Revit, including in
                // the timed-build window before its deferred add-in shutdown.
                if (AppRuntimeService.IsBetaBuildExpired())
                {
                    lock (_gate) { ClearPending(); _status = "Beta build expired — live export stopped"; }
                    return;
                }
                // The toggle is re-read during the event.
                if (!Settings().LiveToMomentum) return;
                var doc = e.GetDocument();
                if (doc == null || doc.IsLinked || doc.IsFamilyDocument) return;
                var addedIds = e.GetAddedElementIds();
                var modifiedIds = e.GetModifiedElementIds();
                var deletedIds = e.GetDeletedElementIds();
                lock (_gate)
                {
                    // Don't carry deltas from one project into the next.
                    if (_doc != null && !ReferenceEquals(_doc, doc)) ClearPending();
                    _doc = doc;
                    // An added id cancels a pending delete of the same id.
                    foreach (var id in addedIds)
                    {
                        if (IsLiveElement(doc.GetElement(id)))
                        {
                            _added.Add(id);
                            _deleted.Remove(id);
                        }
                    }
                    foreach (var id in modifiedIds)
                    {
                        // Ids already pending as added stay in the added bucket, so each id
                        // appears in only one list of the delta.
                        if (_added.Contains(id)) continue;
                        if (IsLiveElement(doc.GetElement(id)))
                        {
                        _modified.Add(id);
                        _deleted.Remove(id);
                        }
                    }
                    // Deleted ids skip the IsLiveElement check, so deletions in any category are
                    // sent.
                    foreach (var id in deletedIds)
                    {
                        // An element created and removed between pushes must not
                        // be reported as deleted — the viewer would otherwise
                        // receive a delete for an id it has never seen.
                        if (_added.Remove(id)) continue;
                        // Trace: modified then deleted before a push leaves only a delete; added,
                        // modified and then deleted leaves nothing.
                        _modified.Remove(id);
                        _deleted.Add(id);
                    }
                    // Any event while work is pending restarts the quiet window, even one that
                    // added nothing.
                    if (_added.Count + _modified.Count + _deleted.Count > 0)
                        _lastChangeUtc = DateTime.UtcNow;
                }
            }
            catch (Exception ex) { Log("OnChanged: " + ex.Message); }
        }

        /// <summary>
        /// Runs on every Revit idle tick; most ticks return at one of the gates below.
        /// </summary>
        private static void OnIdle(object sender, IdlingEventArgs e)
        {
            List<ElementId> added, modified, deleted;
            Document doc;
            lock (_gate)
            {
                if (AppRuntimeService.IsBetaBuildExpired())
                {
                    ClearPending();
                    _status = "Beta build expired — live export stopped";
                    return;
                }
                if (_busy) return;
                if (_doc == null || _added.Count + _modified.Count + _deleted.Count == 0) return;
                // Example: last change at t=10.0 s and last push at t=8.0 s; the quiet window
                // holds the push until t=12.0, which also meets the interval gate of t≥11.0.
                if ((DateTime.UtcNow - _lastChangeUtc).TotalSeconds < DebounceSeconds) return;
                if ((DateTime.UtcNow - _lastPushUtc).TotalSeconds < MinPushIntervalSeconds) return;
                // If the toggle was turned off after the changes were recorded, the pending work
                // is dropped and never sent.
                if (!Settings().LiveToMomentum) { ClearPending(); return; }
                doc = _doc;
                // The sets are snapshotted and cleared under the lock so changes made during the
                // push collect into the next batch; from here on, every path must reach Finish to
                // clear _busy.
                added = _added.ToList();
                modified = _modified.ToList();
                deleted = _deleted.ToList();
                _added.Clear();
                _modified.Clear();
                _deleted.Clear();
                _busy = true;
            }
            try
            {
                // These early returns drop the snapshot; the cleared ids are not put back.
                if (!doc.IsValidObject) { Finish("document closed"); return; }
                var s = Settings();
                // The stored header may hold "Bearer x" or just "x".
                var apiKey = StripBearer(s.AuthHeader);
                if (string.IsNullOrEmpty(apiKey)) { Finish("no Momentum API key"); return; }
                // The project id is the slug of the project name; it keys the origin cache and
                // names the upload.
                var projectId = ExportToBeaconCommand.SlugifyDocTitle(ExportToBeaconCommand.GetRevitProjectName(doc));
                if (string.IsNullOrEmpty(projectId)) { Finish("no project id"); return; }
                lock (_gate) _projectId = projectId;

                // Pinned geometry origin — the SAME frame Export to Beacon uses,
                // so streamed geometry lands exactly where the base model is.
                var origin = ResolveOrigin(projectId, apiKey);
                if (origin == null)
                {
                    Finish("project not exported yet — run Export to Beacon once to start the live stream");
                    return;
                }

                // Everything collected comes from the ONE document captured at
                // change time — the active doc may have changed (or been closed)
                // since, and a closed document rejects element lookups outright.
                var existing = new List<Element>();
                // Ids whose element is no longer in doc are skipped here; modified ones still
                // reach the delta below.
                foreach (var id in added.Concat(modified))
                {
                    var el = doc.GetElement(id);
                    if (el != null && IsLiveElement(el)) existing.Add(el);
                }
                if (existing.Count > MaxElementsPerDelta)
                {
                    Finish($"{existing.Count} elements changed at once — too many for a live delta; run Export to Beacon");
                    return;
                }
                // Only a batch of vanished added ids ends here; vanished modified ids go on and
                // are sent as deletions.
                if (existing.Count == 0 && deleted.Count == 0 && modified.Count == 0)
                {
                    Finish("nothing to push");
                    return;
                }

                byte[] glbBytes = null;
                int tris = 0, bytes = 0;
                if (existing.Count > 0)
                {
                    // The export reads Element objects, so it stays on this thread; the task below
                    // captures only bytes, counts and strings.
                    try { glbBytes = GltfExporter.ExportElementsAsBytes(existing, out tris, out bytes, origin); }
                    catch (Exception ex) { Log("export: " + ex.Message); glbBytes = null; }
                }

                var addedIds = added.Select(i => i.ToString()).ToList();
                var modifiedIds = modified.Select(i => i.ToString()).ToList();
                var deletedIds = deleted.Select(i => i.ToString()).ToList();
                // glbBytes is null when no element survived or when the export threw.
                if (glbBytes == null)
                {
                    // Everything in this burst was un-streamable — its ids must go
                    // in the delta's delete buckets, or the viewer keeps the OLD
                    // geometry for those "modified" ids indefinitely.
                    deletedIds.AddRange(addedIds);
                    deletedIds.AddRange(modifiedIds);
                    addedIds.Clear();
                    modifiedIds.Clear();
                }
                var elemCount = existing.Count;

                lock (_gate) _status = $"pushing {elemCount} element(s)…";
                // The upload and post run on the thread pool, so the idle handler returns at once.
                Task.Run(() =>
                {
                    try
                    {
                        if (AppRuntimeService.IsBetaBuildExpired())
                        {
                            Finish("Beta build expired — live export stopped");
                            return;
                        }
                        string gp = null;
                        if (glbBytes != null)
                        {
                            // Geometry is uploaded first, under the project id plus "-live"; the
                            // returned path goes into the delta body.
                            var up = BeaconUploader.UploadModel(glbBytes, "project", projectId + "-live", apiKey);
                            if (!up.Ok) { Finish("upload failed: " + up.Error); return; }
                            gp = up.Path;
                        }
                        // glbPath is an empty string when the delta carries only deletions.
                        var body = new JObject
                        {
                            ["projectId"] = projectId,
                            ["glbPath"] = gp ?? "",
                            ["addedIds"] = new JArray(addedIds),
                            ["modifiedIds"] = new JArray(modifiedIds),
                            ["deletedIds"] = new JArray(deletedIds),
                            ["elementCount"] = elemCount,
                            ["bytes"] = bytes
                        };
                        // Expiry is checked again after the upload, just before the delta is
                        // posted.
                        if (AppRuntimeService.IsBetaBuildExpired())
                        {
                            Finish("Beta build expired — live export stopped");
                            return;
                        }
                        using (var req = new HttpRequestMessage(HttpMethod.Post, PushEndpoint))
                        {
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                            req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                            // Blocks this pool thread until the response arrives or the 90 s
                            // client timeout expires.
                            using (var resp = Http.SendAsync(req).GetAwaiter().GetResult())
                            {
                                var respText = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                if (!resp.IsSuccessStatusCode)
                                {
                                    // Reports at most 160 characters of the response text; the
                                    // batch is not retried.
                                    Finish($"push failed ({(int)resp.StatusCode}): {Trunc(respText, 160)}");
                                    return;
                                }
                                lock (_gate) { _pushCount++; _lastPushUtc = DateTime.UtcNow; }
                                // KB uses integer division, so 5000 bytes shows as 4.
                                Finish($"live · {elemCount} element(s), {deletedIds.Count} removed, {tris} tris, {bytes/1024} KB");
                            }
                        }
                    }
                    catch (Exception ex) { Finish("push error: " + ex.Message); }
                });
            }
            catch (Exception ex) { Finish("idle error: " + ex.Message); }
        }

        /// <summary>The project's geometry origin in internal feet, cached after
        /// the first successful lookup. Null until the project has been exported
        /// at least once (there is nothing to match remote geometry TO before
        /// that).</summary>
        private static XYZ ResolveOrigin(string projectId, string apiKey)
        {
            // The network lookup runs outside _gate, so other lock holders never wait on it.
            lock (_gate)
                if (_originCache.TryGetValue(projectId, out var cached)) return cached;
            XYZ fresh = null;
            // Any exception counts as no origin, which OnIdle reports as a project not yet
            // exported.
            try { fresh = BeaconUploader.TryGetProjectOriginFt(projectId, apiKey); }
            catch { }
            if (fresh != null) lock (_gate) _originCache[projectId] = fresh;
            return fresh;
        }

        private static void Finish(string status)
        {
            // The first finish sets _lastPushUtc to 2 s ago, so with the 3 s interval the next
            // push can start about 1 s later; after that it moves only once more than 3 s have
            // passed since its last value.
            lock (_gate)
            {
                _status = status;
                _busy = false;
                // Don't let an early failure count as a push — the debounce math
                // uses it.
                if (_lastPushUtc == DateTime.MinValue)
                    _lastPushUtc = DateTime.UtcNow.AddSeconds(-2);
                else if ((DateTime.UtcNow - _lastPushUtc).TotalSeconds > MinPushIntervalSeconds)
                    _lastPushUtc = DateTime.UtcNow;
            }
            // Logged outside the lock, because file I/O need not hold _gate.
            Log(status);
        }

        private static string StripBearer(string header)
        {
            if (string.IsNullOrWhiteSpace(header)) return "";
            var t = header.Trim();
            // Example: " bearer abc " gives "abc" and "abc" stays "abc"; Substring(7) drops the
            // seven characters of "Bearer ".
            return t.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? t.Substring(7).Trim() : t;
        }

        /// <summary>
        /// Null strings and strings of at most n characters come back unchanged; longer ones keep n
        /// characters plus an ellipsis.
        /// </summary>
        private static string Trunc(string s, int n) =>
            (!string.IsNullOrEmpty(s) && s.Length > n) ? s.Substring(0, n) + "…" : s;

        /// <summary>
        /// Appends one timestamped line to the log in the user data folder; any I/O error is
        /// swallowed, so logging never throws into the event handlers.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                var dir = Path.Combine(App.UserDataDir);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "beacon-live.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
