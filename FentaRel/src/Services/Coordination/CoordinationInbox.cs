/*
 * Bridges a Revit session and an out-of-process companion, keeping Revit API calls on the main
 * thread and network calls off it. A threading timer decides whether to raise an ExternalEvent
 * whose handler runs Tick. Tick settles staged navigation, runs one queued focus, measures the
 * active document and its links, answers a pending match question, then hands a restamped copy to
 * Exchange on a pool task. Exchange sends the heartbeat, delivers receipts, polls for focus and
 * reads the snapshot, then reconnects, refreshes the watched package page and binds sources.
 * Queues, volatile fields, the Gate lock and the _worker flag carry state between threads, and
 * RegisterApiContext must run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;

namespace FentaRel.Services.Coordination
{
    // FentaRel's side of the conversation with Momentum Companion. It keeps a
    // bounded heartbeat, can ask Companion what this computer is watching, and
    // receives new-clash work through Revit's thread-safe ExternalEvent queue.
    // Companion remains replaceable: if this bridge disappears, FentaRel
    // continues working exactly as it did before.
    internal static class CoordinationInbox
    {
        // Published only after this Revit session's bridge has been successfully
        // created. CompanionClient reads it from the same AppDomain to avoid
        // restarting a bridge whose safe environment initialisation failed.
        internal const string LiveMarker = "ZenvoFen.Companion.RevitBridge";

        /// <summary>
        /// Generated once per type initialisation, so each load of this class is a new client.
        /// Every request carries it, and Companion's host list is searched by it in
        /// MatchInBackground, Status and InspectProjectCompanion.
        /// </summary>
        internal static readonly string ClientId =
            "fentarel-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Minimum gap between two Exchange runs. MarkChanged, Receipt and Nudge reset
        /// _nextHeartbeat to MinValue, so the next timer tick or Tick sends one immediately instead
        /// of waiting out this interval.
        /// </summary>
        private static readonly TimeSpan HeartbeatEvery =
            TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Current recaptures a clean, unchanged context once it is older than this.
        /// InspectProjectCompanion also treats an older context as not fresh.
        /// </summary>
        private static readonly TimeSpan SafetyRecapture =
            TimeSpan.FromSeconds(60);
        /// <summary>
        /// If a raised event has gone unserved this long, the main thread is taken to be busy.
        /// OnTimer then sends the heartbeat itself, using the last cached context.
        /// </summary>
        private static readonly TimeSpan BusyCheckIn =
            TimeSpan.FromSeconds(5);
        /// <summary>
        /// Ticks of the first Raise still waiting for Tick; 0 means none is outstanding. OnTimer
        /// sets it only when it is 0, and Tick clears it.
        /// </summary>
        private static long _raisedSinceTicks;
        /// <summary>
        /// Pushed 10 seconds ahead after a failed capture, so a still-dirty flag does not make
        /// OnTimer raise on every 2-second tick.
        /// </summary>
        private static DateTime _recaptureNotBeforeUtc = DateTime.MinValue;
        private static DateTime _nextHeartbeat = DateTime.MinValue;
        /// <summary>
        /// Focus requests received from the "poll" operation. Tick takes at most one per run, and
        /// only while nothing is staged.
        /// </summary>
        private static readonly ConcurrentQueue<FocusRequest> Pending =
            new ConcurrentQueue<FocusRequest>();
        /// <summary>
        /// "complete" messages waiting for a successful heartbeat. Exchange removes each one only
        /// after a send has been attempted.
        /// </summary>
        private static readonly ConcurrentQueue<WireRequest> Receipts =
            new ConcurrentQueue<WireRequest>();
        /// <summary>
        /// Tracks per-document revisions for captures and freshness checks. It considers a document
        /// usable while IsValidObject holds and compares documents with Equals.
        /// </summary>
        private static readonly CoordinationDocumentLifetime<Document> Lifetime =
            new CoordinationDocumentLifetime<Document>(
                document => document.IsValidObject,
                (a, b) => a.Equals(b));
        /// <summary>
        /// Guards the snapshot, package, page, failure, connection and diagnostic fields, which the
        /// UI and the pool task both read and write.
        /// </summary>
        private static readonly object Gate = new object();
        private static ExternalEvent _event;
        private static System.Threading.Timer _timer;
        private static volatile bool _stopped;
        private static bool _registered;
        /// <summary>
        /// 0 or 1 set through Interlocked.CompareExchange, so at most one Exchange runs at a time
        /// whether the timer or Tick started it. Exchange's finally block resets it.
        /// </summary>
        private static int _worker;

        // Held while FentaRel itself edits the model, so the resulting
        // document change does not trigger a wasteful recapture.
        private static bool _ownEdit;

        // Client-side duplicate guard; this merely suppresses rapid repeats.
        private static string _lastFocusId;

        // A navigation that finishes after a compatible document activates.
        private static volatile FocusRequest _staged;

        // Diagnostics only. Command/query/wake are not gated by this.
        private static bool _heartbeatOk;
        private static DateTime _heartbeatUtc = DateTime.MinValue;
        private static string _error = "";
        private static string _message = "";

        // Companion's last snapshot and its stamp.
        private static WireResponse _snapshot;
        private static DateTime _snapshotUtc = DateTime.MinValue;
        private static DateTime _publishedUtc = DateTime.MinValue;
        private static string _stamp = "";
        /// <summary>
        /// Starts true so the first Tick measures the host instead of returning a null cache.
        /// </summary>
        private static volatile bool _dirty = true;

        // The host's measured identity and links, refreshed when the
        // document changes or a safety interval passes.
        private static volatile HostContext _cached;
        /// <summary>
        /// The document the cached context was measured from. Current compares it with the active
        /// document, so a switch forces a recapture even when no event arrived.
        /// </summary>
        private static Document _cachedDocument;
        private static DateTime _cachedUtc = DateTime.MinValue;

        // The last fetched page of a package together with the identity
        // evidence collected for that package.
        private static readonly PageFetchOrder PageFetches =
            new PageFetchOrder();
        /// <summary>
        /// _package is the package from the last published page, _page the full response and
        /// _pageKey the PageKey of its request. _packageSignature decides whether _packageUtc
        /// advances, and _packageStamp is the snapshot stamp it was fetched under.
        /// </summary>
        private static CoordinationPackage _package;
        private static WireResponse _page;
        private static string _pageKey;
        private static DateTime _packageUtc = DateTime.MinValue;
        private static DateTime _packageCheckedUtc = DateTime.MinValue;
        private static string _packageSignature = "";
        private static string _packageStamp = "";

        // One navigation pane deliberately watches one package. The foreground
        // names it; this slow worker may cache that package, but must not make
        // the visible page wait for Companion's whole package.
        private static WireRequest _wantedPage;
        /// <summary>
        /// Volatile because Want and KeepWantedFile read it outside Gate. KeepWantedFile stops
        /// refreshing once _wantedUtc is more than two minutes old, and _wantedRetryUtc is the
        /// earliest time after a failure that it may fetch again.
        /// </summary>
        private static volatile string _wantedId;
        private static DateTime _wantedUtc = DateTime.MinValue;
        private static DateTime _wantedRetryUtc = DateTime.MinValue;
        /// <summary>
        /// Identity evidence is read once per package id and reused for every page of that package
        /// until a different package is fetched.
        /// </summary>
        private static string _evidenceId;
        private static List<ModelIdentityEvidence> _identityEvidence;

        // The last failed fetch. A permanent failure is not repeated
        // automatically while Companion's snapshot is unchanged.
        private static string _failedId;
        /// <summary>
        /// A non-null _failedKey marks a permanent failure recorded against the snapshot's view of
        /// that package. _failedCount drives the retry delay and lets FetchProblem report a failure
        /// only once it repeats.
        /// </summary>
        private static string _failedStamp;
        private static string _failedMessage;
        private static int _failedCount;
        private static string _failedKey;

        // [model|package] -> backed-off attempt.
        private static readonly Dictionary<string, Attempt>
            Attempts = new Dictionary<string, Attempt>(StringComparer.Ordinal);
        /// <summary>
        /// Bind outcomes keyed by the exact package/source/model key. Accepted or refused entries
        /// come from Bind, and Refusal reads the active one.
        /// </summary>
        internal static readonly RefusalBook Refusals = new RefusalBook();
        private static DeclineStore _declines;
        private static readonly object DeclinesGate = new object();
        /// <summary>
        /// Created lazily under its own lock on first use. If building the file path throws, the
        /// store is created with a null path rather than blocking the matching that consults it.
        /// </summary>
        internal static DeclineStore Declines
        {
            get
            {
                lock (DeclinesGate)
                {
                    if (_declines == null)
                    {
                        string path = null;
                        try
                        {
                            path = Path.Combine(
                                App.UserDataDir,
                                "coordinator-models-turned-down.json");
                        }
                        catch
                        {
                            // A missing explicit file only loses this
                            // guard's memory; it must never block picking
                            // up the rest of the team's work.
                        }
                        _declines = new DeclineStore(path);
                    }
                    return _declines;
                }
            }
        }

        /// <summary>
        /// Null until the first capture; otherwise the latest measurement, which may be stale
        /// between recaptures.
        /// </summary>
        internal static HostContext LastContext
        {
            get { return _cached; }
        }

        /// <summary>
        /// Handed from MatchInBackground on the pool thread to Tick on the main thread through the
        /// volatile _question field. Only one is outstanding, and a newer question replaces an
        /// unanswered one.
        /// </summary>
        private sealed class MatchQuestion
        {
            public CoordinationPackage Package;
            public string DocumentKey;
            public string Decision;
        }

        // A matching question waiting for Revit's main thread.
        private static volatile MatchQuestion _question;

        // External events can queue more than one request before Revit gets to
        // them. Keep them all; once-only behaviour is protected by the decline
        // and Attempt memory below.
        private sealed class MatchRequest
        {
            public string PackageId;
            public List<string> SourceModelIds;
            public string DocumentKey;
            public string Decision;
        }

        /// <summary>
        /// MatchInBackground stops asking the main thread about a decision once its Attempt count
        /// reaches this value.
        /// </summary>
        private const int MaximumAttempts = 5;

        // Requested model matches. A request applies only to the same model
        // that produced it.
        private static readonly ConcurrentQueue<MatchRequest> Matches =
            new ConcurrentQueue<MatchRequest>();

        /// <summary>
        /// Backoff entry per decision key, guarded by lock(Attempts). Settled stops further
        /// questions; NextUtc is the earliest time the question may be asked again.
        /// </summary>
        private sealed class Attempt
        {
            public int Count;
            public DateTime NextUtc;
            public bool Settled;
        }

        /// <summary>
        /// Revit calls Execute on its main thread when the raised event is dispatched, which is the
        /// only route into Tick here.
        /// </summary>
        private sealed class Handler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                Tick(app);
            }

            public string GetName()
            {
                return "FentaRel Momentum Companion bridge";
            }
        }

        // When a goto is deferred to a foreign document, navigation continues
        // here as soon as that document becomes active.
        internal static Func<UIApplication, FocusRequest, NavigationOutcome>
            Navigate;
        internal static Func<UIApplication, NavigationOutcome> FinishStaged;
        internal static Func<bool> HasStagedNavigation;
        /// <summary>
        /// Given the package, returns the source model ids the active document holds. Null or empty
        /// means none, which leaves the decision open for a retry.
        /// </summary>
        internal static Func<UIApplication, CoordinationPackage, List<string>>
            DecideOwnSources;

        private static readonly CoordinationRememberedConnections
            RememberedConnections = new CoordinationRememberedConnections(null);
        /// <summary>
        /// Written by ReconnectInBackground and read by Status and RememberedConnectionPending. The
        /// package/model/revision triple identifies which reconnection the pending flag and message
        /// describe.
        /// </summary>
        private static string _connectionPackage;
        private static string _connectionModel;
        private static string _connectionRevision;
        private static bool _connectionPending;
        private static string _connectionMessage;

        // ExternalEvent contractually suppresses idling while it is raised, so
        // this timer must never raise one unconditionally. It watches only when
        // FentaRel has work or Companion is running.
        private static void OnTimer()
        {
            if (_stopped) return; // Revit is tearing the UI application down.
            try
            {
                // Staged work counts whether it is held here or reported by the
                // HasStagedNavigation delegate. A throwing delegate is treated as no staged work.
                bool staged = false;
                try
                {
                    staged = HasStagedNavigation != null
                        && HasStagedNavigation();
                }
                catch { }
                bool work = _staged != null || !Pending.IsEmpty || staged;
                bool running = CompanionClient.IsRunning;
                // With neither work nor a running companion the timer does nothing, so Revit's
                // idling is not suppressed by needless raises.
                if (!work && !running) return;

                var last = _cached;
                // A dirty cache wakes the main thread only once any capture backoff set by a
                // failed Tick has passed.
                bool changed = _dirty
                    && DateTime.UtcNow >= _recaptureNotBeforeUtc;
                if (work || changed || last == null || _question != null)
                {
                    long now = DateTime.UtcNow.Ticks;
                    // Records the first outstanding raise only; later ticks keep the original
                    // time, so elapsed time measures how long the main thread has ignored the
                    // request.
                    Interlocked.CompareExchange(
                        ref _raisedSinceTicks, now, 0);
                    Raise();
                    long raised = Interlocked.Read(ref _raisedSinceTicks);
                    // Falls through only when a context exists, the companion runs and the raise
                    // has waited at least BusyCheckIn. For example, raised at 4s and still
                    // unserved at 10s is 6s waiting, so the heartbeat goes out from this thread.
                    // Because a null context always returns here, Restamp below always gets one.
                    if (last == null || !running || raised == 0 ||
                        new TimeSpan(now - raised) < BusyCheckIn)
                        return;
                }

                if (DateTime.UtcNow < _nextHeartbeat) return;
                // Timer callbacks can overlap; the flag stops a second Exchange while one is still
                // in flight.
                if (Interlocked.CompareExchange(ref _worker, 1, 0) != 0)
                    return;
                _nextHeartbeat = DateTime.UtcNow + HeartbeatEvery;
                // Runs synchronously on the timer thread with the previously measured context,
                // since Revit's API cannot be touched here.
                Exchange(Restamp(last));
            }
            catch { }
        }

        // ---- Triggers: each independently and safely schedules one Tick ------
        //
        // Events do not capture the heavy Revit document. They only mark the
        // identity cache stale. The closed/opened/saved-as events catch the
        // boundaries DocumentChanged itself does not announce.

        // ExternalEvent registration is idempotent and runs on Revit's main
        // thread. The heartbeat is the authoritative "is Companion actually
        // talking to this API context?" signal.
        public static void RegisterApiContext(UIControlledApplication app)
        {
            // The flag is set before ExternalEvent.Create, so a failed creation is not retried in
            // this session; the stored error asks for a restart.
            if (_registered || app == null) return;
            _registered = true;
            try
            {
                _event = ExternalEvent.Create(new Handler());
            }
            catch (Exception ex)
            {
                // Preserve the exact reason until the next initialisation
                // attempt. Companion can then distinguish "this Revit needs a
                // restart" from an ordinary absent host or schema upgrade.
                lock (Gate)
                    _error =
                        "FentaRel could not start its Momentum Companion connection "
                        + "in this Revit session (" + ex.Message
                        + "). Restart Revit to try again.";
                // Without an event, no handlers, timer or LiveMarker are installed, so the add-in
                // keeps running with only the error recorded.
                return;
            }
            try
            {
                var control = app.ControlledApplication;
                // These subscriptions share one try, so a failure in one skips the rest of this
                // group. The events below have separate guards so each can fail on its own.
                control.DocumentChanged += OnChanged;
                control.DocumentClosing += (s, e) => MarkChanged();
                control.DocumentClosed += (s, e) => MarkChanged();
                control.DocumentOpened += (s, e) => MarkChanged();
                control.DocumentSavedAs += (s, e) => MarkChanged();
            }
            catch { }

            try { app.ControlledApplication.DocumentSaved +=
                new EventHandler<DocumentSavedEventArgs>(
                    (s, e) => MarkChanged()); }
            catch { }
            try { app.ControlledApplication.DocumentSynchronizedWithCentral +=
                new EventHandler<DocumentSynchronizedWithCentralEventArgs>(
                    (s, e) => MarkChanged()); }
            catch { }
            try { app.ControlledApplication.DocumentReloadedLatest +=
                new EventHandler<DocumentReloadedLatestEventArgs>(
                    (s, e) => MarkChanged()); }
            catch { }
            try { app.ControlledApplication.LinkedResourceOpened +=
                new EventHandler<LinkedResourceOpenedEventArgs>(
                    (s, e) => MarkChanged()); }
            catch { }

            try { app.ViewActivated += OnViewActivated; } catch { }

            // First callback after 4 seconds, then every 2 seconds. The period is shorter than
            // BusyCheckIn, so a stuck raise is noticed within one extra tick.
            _timer = new System.Threading.Timer(
                state => OnTimer(), null, 4000, 2000);
            // Published last, only after the event and timer exist, so its presence means this
            // bridge actually started.
            try { AppDomain.CurrentDomain.SetData(LiveMarker, ClientId); }
            catch { }
        }

        public static void Stop()
        {
            // Set first so any timer callback or Raise already in progress returns early. The
            // document event handlers stay subscribed and only mark the cache dirty.
            _stopped = true;
            try { _timer?.Dispose(); } catch { }
            try { AppDomain.CurrentDomain.SetData(LiveMarker, null); }
            catch { }
        }

        // Revit's documented Raise: schedule the next main-thread Execution
        // once. This cannot start or wake Companion.
        private static void Raise()
        {
            try { if (!_stopped) _event?.Raise(); } catch { }
        }

        /// <summary>
        /// Changes only flags, so it is cheap enough for every document event and never touches the
        /// heavy document itself.
        /// </summary>
        private static void MarkChanged()
        {
            _dirty = true;
            _nextHeartbeat = DateTime.MinValue;
        }

        private static void OnChanged(
            object sender, DocumentChangedEventArgs e)
        {
            // Edits made inside OwnEdit do not dirty the cache or bump the revision tracker.
            if (_ownEdit) return;

            try
            {
                Document changedDocument = e.GetDocument();
                // Only host documents advance their revision here; linked documents are read fresh
                // during the next capture.
                if (changedDocument != null && !changedDocument.IsLinked)
                    Lifetime.Changed(changedDocument);
            }
            catch { }

            MarkChanged();
        }

        private static void OnViewActivated(
            object sender, ViewActivatedEventArgs e)
        {
            try
            {
                Document current = e.Document;
                Document previous = e.PreviousActiveView?.Document;
                // Switching views within the same document changes nothing; a different document,
                // a missing previous view or a failed comparison forces a recapture.
                if (current == null || previous == null ||
                    !current.Equals(previous))
                    MarkChanged();
            }
            catch
            {
                MarkChanged();
            }

            try
            {
                // A staged navigation may be waiting for exactly this document, so the main thread
                // is woken to let FinishStaged run.
                if (_staged != null ||
                    (HasStagedNavigation != null && HasStagedNavigation()))
                    Raise();
            }
            catch { }
        }

        // In-process edit guard only.
        internal static T OwnEdit<T>(Func<T> work)
        {
            // Restores the previous flag rather than clearing it, so a nested OwnEdit does not end
            // the outer one's suppression.
            bool was = _ownEdit;
            _ownEdit = true;
            try { return work(); }
            finally { _ownEdit = was; }
        }

        internal static void Tick(UIApplication app)
        {
            if (_stopped || app == null) return;
            // Revit may have suppressed an idle request while serving this
            // one. Let the next timer observation decide whether another is
            // genuinely needed.
            Interlocked.Exchange(ref _raisedSinceTicks, 0);
            try
            {
                // Active or closing documents are the only ones that can
                // settle a staged navigation. Nothing inspects the model or
                // network merely because Revit's timer is awake.
                if (FinishStaged != null)
                {
                    // A null outcome means the staged navigation is still waiting. A thrown
                    // exception becomes a failed receipt, and clearing _staged there means the
                    // block below does not report it twice.
                    NavigationOutcome done = null;
                    try { done = FinishStaged(app); }
                    catch (Exception ex)
                    {
                        done = NavigationOutcome.Done(ex.Message);
                        if (_staged != null)
                        {
                            Receipt(_staged, false, ex.Message);
                            _staged = null;
                        }
                    }
                    if (done != null && _staged != null)
                    {
                        Receipt(_staged, done.Completed, done.Message);
                        _staged = null;
                    }
                }

                // Leave later requests queued until staged work completes,
                // rather than overwriting the only staged focus.
                if (_staged == null && Pending.TryDequeue(out var focus))
                    Execute(app, focus);

                HostContext doc;
                try { doc = Current(app); }
                catch
                {
                    // A failed model scan must not freeze the heavy page or
                    // discard already-fetched evidence. The pane keeps what it
                    // has while this slow path retries independently.
                    _dirty = true;
                    _recaptureNotBeforeUtc = DateTime.UtcNow.AddSeconds(10);
                    _nextHeartbeat = DateTime.UtcNow.AddSeconds(10);
                    return;
                }

                // A matching question is asked once; its outcome is settled
                // in the Attempt memory.
                var question = _question;
                if (question != null)
                {
                    _question = null;
                    bool retry = false;
                    try
                    {
                        // The question is answered only if the active document is still the host
                        // model it was asked for. Otherwise retry stays false and the decision is
                        // settled.
                        if (DecideOwnSources != null && doc.DocumentKey != null &&
                            doc.Models.Any(m => !m.IsLinked &&
                                                m.Key == question.DocumentKey))
                        {
                            var sources = DecideOwnSources(
                                app, question.Package);
                            // Set before checking the result: no sources means retry. For example,
                            // two source ids enqueue one MatchRequest, clear retry and request an
                            // immediate heartbeat; an empty list leaves retry true, so Settle
                            // allows another ask after 5 seconds.
                            retry = true;
                            if (sources != null && sources.Count > 0)
                            {
                                Matches.Enqueue(new MatchRequest
                                {
                                    PackageId = question.Package.Id,
                                    SourceModelIds = sources,
                                    DocumentKey = question.DocumentKey,
                                    Decision = question.Decision
                                });
                                retry = false;
                                _nextHeartbeat = DateTime.MinValue;
                            }
                        }
                    }
                    catch { }
                    Settle(question.Decision, !retry, 5);
                }

                if (DateTime.UtcNow < _nextHeartbeat) return;
                if (Interlocked.CompareExchange(ref _worker, 1, 0) != 0)
                    return;
                _nextHeartbeat = DateTime.UtcNow + HeartbeatEvery;
                // The heartbeat owns this immutable capture and neither reads
                // nor changes it afterwards. Do not clone the unrelated links.
                var detached = Restamp(doc);
                // The measurement is copied on the main thread and the network work runs on a pool
                // thread, so Revit is never blocked on the companion.
                Task.Run(() => Exchange(detached));
            }
            catch
            {
                // Any unexpected failure pushes the next heartbeat 10 seconds out rather than
                // letting the next Tick retry at once.
                _nextHeartbeat = DateTime.UtcNow.AddSeconds(10);
            }
        }

        // ---- navigation -------------------------------------------------

        private static void Execute(UIApplication app, FocusRequest focus)
        {
            // Repeats of the last id are dropped. The id is recorded before navigating, so even a
            // failed navigation is not rerun when the same id arrives again.
            if (focus == null || string.IsNullOrEmpty(focus.Id) ||
                focus.Id == _lastFocusId)
                return;
            _lastFocusId = focus.Id;
            try
            {
                if (Navigate == null)
                    throw new InvalidOperationException(
                        "FentaRel cannot go to clashes in this Revit session. Restart Revit.");
                // An incomplete outcome is staged, and Tick's FinishStaged check later settles it
                // and sends the receipt.
                var outcome = Navigate(app, focus);
                if (outcome.Completed)
                    Receipt(focus, true, outcome.Message);
                else
                    _staged = focus;
            }
            catch (Exception ex)
            {
                Receipt(focus, false, ex.Message);
            }
        }

        private static void Receipt(
            FocusRequest focus, bool succeeded, string message)
        {
            // Receipts wait in the queue until Exchange has a successful heartbeat; the heartbeat
            // is scheduled at once so the result is delivered promptly.
            Receipts.Enqueue(new WireRequest
            {
                Operation = "complete",
                ClientId = ClientId,
                Focus = focus,
                Status = succeeded ? "Succeeded" : "Failed",
                ResultMessage = message ?? ""
            });
            _nextHeartbeat = DateTime.MinValue;
        }

        // ---- heartbeat --------------------------------------------------

        private static HostContext Restamp(HostContext source)
        {
            // Returns a fresh object with new ModelReference copies and a new capture time, so the
            // pool thread owns its copy. A null model list becomes an empty one.
            return new HostContext
            {
                ClientId = source.ClientId,
                Host = source.Host,
                HostYear = source.HostYear,
                ProcessId = source.ProcessId,
                DocumentTitle = source.DocumentTitle,
                DocumentPath = source.DocumentPath,
                HasOpenDocument = source.HasOpenDocument,
                DocumentKind = source.DocumentKind,
                DocumentKey = source.DocumentKey,
                Revision = source.Revision,
                AdapterVersion = source.AdapterVersion,
                CapturedUtc = DateTime.UtcNow.ToString("o"),
                Models = (source.Models ?? new List<ModelReference>()).Select(
                    m => new ModelReference
                    {
                        Key = m.Key,
                        Name = m.Name,
                        Path = m.Path,
                        Revision = m.Revision,
                        IsLinked = m.IsLinked,
                        LinkInstanceUniqueId = m.LinkInstanceUniqueId,
                        OwnerDocumentKey = m.OwnerDocumentKey,
                        ProjectNumber = m.ProjectNumber
                    }).ToList()
            };
        }

        // Event-invalidated identity. A dirty flag triggers exactly one new
        // measurement; the 60-second ceiling catches host states that expose
        // no event. Active-document switching still compares the reference
        // because the active heartbeat must not rely on an event arriving.
        internal static HostContext Current(
            UIApplication app, bool force = false)
        {
            // Returns the cache when not forced, not dirty, under 60 seconds old and still on the
            // same active document. For example, a clean 30-second-old context on the same
            // document is reused, while activating another document recaptures at once.
            var last = _cached;
            Document active = null;
            try { active = app?.ActiveUIDocument?.Document; } catch { }
            bool sameActive = last != null &&
                ((active == null && _cachedDocument == null) ||
                 (active != null && _cachedDocument != null &&
                  _cachedDocument.IsValidObject &&
                  active.Equals(_cachedDocument)));
            bool expired = DateTime.UtcNow - _cachedUtc > SafetyRecapture;
            if (!force && !_dirty && !expired && sameActive) return last;
            return Capture(app);
        }

        internal static HostContext Capture(UIApplication app)
        {
            // Cleared at the start, so a document event raised during the scan marks the new
            // capture stale again.
            _dirty = false;
            Document doc = null;
            try { doc = app?.ActiveUIDocument?.Document; } catch { }
            int year = 0;
            try
            {
                // VersionNumber is parsed as an integer year; on failure HostYear stays 0.
                year = int.Parse(app.Application.VersionNumber,
                    CultureInfo.InvariantCulture);
            }
            catch { }
            var context = new HostContext
            {
                ClientId = ClientId,
                Host = "Revit",
                HostYear = year,
                ProcessId = Process.GetCurrentProcess().Id,
                CapturedUtc = DateTime.UtcNow.ToString("o"),
                AdapterVersion = "FentaRel " + BuildVersion()
            };
            // With no active or valid document the context has no models and the cached document
            // is null, which Current treats as an unchanged state.
            if (doc == null || !doc.IsValidObject)
                return Remember(context, null);

            context.HasOpenDocument = true;
            try
            {
                // Checked in order: family, detached, unsaved (empty path), then project. If a
                // property throws, the kind falls back to "Project".
                context.DocumentKind = doc.IsFamilyDocument ? "Family"
                    : (doc.IsDetached ? "Detached"
                    : (string.IsNullOrEmpty(doc.PathName) ? "Unsaved"
                    : "Project"));
            }
            catch { context.DocumentKind = "Project"; }
            try
            {
                context.DocumentTitle = doc.Title;
                context.DocumentPath = doc.PathName;
            }
            catch { }

            // A null key means the model has no usable identity. The context then carries no
            // models, and Status reports the document as not matchable.
            string key = CoordinationPolicy.ModelKey(
                BeaconRevitModelIdentity.Read(doc));
            context.DocumentKey = key;
            try { context.Revision = Lifetime.Revision(doc); } catch { }
            if (key == null) return Remember(context, doc);

            // The host model is added first and is the only non-linked entry, which
            // MatchInBackground relies on when taking the first non-linked model.
            context.Models.Add(new ModelReference {
                Key = key,
                Name = context.DocumentTitle,
                Path = context.DocumentPath,
                Revision = context.Revision,
                OwnerDocumentKey = key,
                ProjectNumber = ProjectNumber(doc)
            });

            try
            {
                var watch = Stopwatch.StartNew();
                int seen = 0;
                // The link scan is bounded to 100 links or 250 ms, whichever comes first. Unloaded
                // links, links without an exact identity and links with an unusable transform are
                // skipped one by one.
                using (var collector = new FilteredElementCollector(doc))
                {
                    foreach (var link in collector.OfClass(
                        typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        if (++seen > 100 || watch.ElapsedMilliseconds > 250)
                            break;
                        try
                        {
                            var linked = link.GetLinkDocument();
                            string id = ExactIdentity(linked);
                            if (id == null) continue;
                            var transform = link.GetTotalTransform();
                            if (!ValidTransform(transform)) continue;
                            context.Models.Add(new ModelReference
                            {
                                Key = CoordinationPolicy.LinkedKey(
                                    key, link.UniqueId, id),
                                Name = linked.Title + " (" + link.Name + ")",
                                Path = SafePath(linked),
                                IsLinked = true,
                                LinkInstanceUniqueId = link.UniqueId,
                                OwnerDocumentKey = key,
                                ProjectNumber = ProjectNumber(linked),
                                // A changed parent or movement invalidates a
                                // remembered match. Include the exported
                                // transform so this is a new revision, not
                                // automatic approval.
                                Revision = context.Revision + ":" +
                                    Lifetime.Revision(linked) + ":" +
                                    TransformHash(transform)
                            });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return Remember(context, doc);
        }

        /// <summary>
        /// Sets the cached document, context and time together, so Current's comparisons always
        /// describe one capture.
        /// </summary>
        private static HostContext Remember(
            HostContext context, Document doc)
        {
            _cachedDocument = doc;
            _cached = context;
            _cachedUtc = DateTime.UtcNow;
            return context;
        }

        /// <summary>
        /// Gives Major.Minor.Build, for example "2.4.17", and an empty string if the assembly
        /// version cannot be read.
        /// </summary>
        private static string BuildVersion()
        {
            try
            {
                var version = typeof(CoordinationInbox).Assembly.GetName().Version;
                return version.Major + "." + version.Minor + "." +
                       version.Build;
            }
            catch { return ""; }
        }

        // Prefer Revit's authored central/cloud identity. The path is only a
        // fallback for an older unsaved model; a detached model has neither.
        internal static string ExactIdentity(Document doc)
        {
            // Detached, family, invalid or unreadable documents yield null, which excludes them
            // from matching.
            try
            {
                if (doc == null || !doc.IsValidObject ||
                    doc.IsDetached || doc.IsFamilyDocument)
                    return null;
                // Cloud models are identified only by their cloud project and model GUIDs.
                if (doc.IsModelInCloud)
                {
                    var cloud = doc.GetCloudModelPath();
                    return BeaconSourceModelIdentity.Create(
                        Guid.Empty, true,
                        cloud.GetProjectGUID(), cloud.GetModelGUID(),
                        false, Guid.Empty, null, null, false,
                        false, false);
                }
                Guid central = Guid.Empty;
                string visiblePath = null;
                if (doc.IsWorkshared)
                {
                    try { central = doc.WorksharingCentralGUID; } catch { }
                    // The user-visible central path is used only when a workshared model reports
                    // no central GUID; other local models rely on CreationGUID plus their own
                    // path.
                    if (central == Guid.Empty)
                    {
                        visiblePath = ModelPathUtils
                            .ConvertModelPathToUserVisiblePath(
                                doc.GetWorksharingCentralModelPath());
                    }
                }
                return BeaconSourceModelIdentity.Create(
                    doc.CreationGUID, false,
                    Guid.Empty, Guid.Empty,
                    doc.IsWorkshared, central,
                    visiblePath, doc.PathName,
                    false, false, false);
            }
            catch { return null; }
        }

        private static string SafePath(Document doc)
        {
            try { return doc.PathName; } catch { return null; }
        }

        private static string ProjectNumber(Document doc)
        {
            try { return doc.ProjectInformation?.Number; } catch { }
            return null;
        }

        internal static bool ValidTransform(Transform t)
        {
            // Requires all twelve components to be finite and within 1e8 and a non-singular basis.
            // For example, a scale-zero basis has determinant 0 and is rejected.
            return t != null && Finite(t.Origin.X) && Finite(t.Origin.Y) &&
                   Finite(t.Origin.Z) && Finite(t.BasisX.X) &&
                   Finite(t.BasisX.Y) && Finite(t.BasisX.Z) &&
                   Finite(t.BasisY.X) && Finite(t.BasisY.Y) &&
                   Finite(t.BasisY.Z) && Finite(t.BasisZ.X) &&
                   Finite(t.BasisZ.Y) && Finite(t.BasisZ.Z) &&
                   Math.Abs(t.Determinant) > 1e-10;
        }

        internal static bool Finite(double v)
        {
            // Rejects NaN, infinities and magnitudes above 1e8, the same bound ValidTransform
            // applies to each component.
            return !double.IsNaN(v) && !double.IsInfinity(v) &&
                   Math.Abs(v) <= 1e8;
        }

        private static string TransformHash(Transform t)
        {
            // Each of the twelve values is formatted with "R" in invariant culture, so any change
            // in a component changes the joined text and therefore the hash, whatever the
            // machine's locale.
            var values = new[] { t.Origin, t.BasisX, t.BasisY, t.BasisZ }
                .SelectMany(p => new[] { p.X, p.Y, p.Z })
                .Select(n => n.ToString(
                    "R", CultureInfo.InvariantCulture));
            return CoordinationPolicy.Hash(
                string.Join("|", values.ToArray()));
        }

        private static void Exchange(HostContext context)
        {
            try
            {
                // Every step after this depends on the heartbeat; a refusal records the error and
                // ends the exchange.
                var heartbeat = CompanionClient.Send(new WireRequest
                {
                    Operation = "heartbeat",
                    ClientId = ClientId,
                    Context = context
                }, 3000);
                lock (Gate)
                {
                    _heartbeatOk = heartbeat.Success;
                    _heartbeatUtc = DateTime.UtcNow;
                    _error = heartbeat.Success
                        ? ""
                        : heartbeat.Error ??
                          "Momentum Companion did not accept the connection.";
                    if (heartbeat.Success && !string.IsNullOrEmpty(heartbeat.Message))
                        _message = heartbeat.Message;
                }
                if (!heartbeat.Success) return;

                // Deliver queued navigation results.
                while (Receipts.TryPeek(out var receipt))
                {
                    var response = CompanionClient.Send(receipt, 3000);
                    Receipts.TryDequeue(out receipt);
                    if (!response.Success)
                    {
                        // Expose why the result did not reach Companion.
                        lock (Gate)
                            _error = "Momentum Companion did not accept a result: " +
                                     (response.Error ?? "unknown");
                    }
                }

                // Ask for new focus work only while nothing is queued or staged.
                if (Pending.IsEmpty && _staged == null)
                {
                    var poll = CompanionClient.Send(new WireRequest
                    { Operation = "poll", ClientId = ClientId }, 3000);
                    if (poll.Success && poll.Focus != null)
                    {
                        Pending.Enqueue(poll.Focus);
                        Raise();
                    }
                }

                // Read Companion's current snapshot so the status stays
                // current. Sent directly, not via Call(): Call would overwrite
                // the heartbeat result the header bar relies on.
                WireResponse listing = null;
                try
                {
                    var fetchedUtc = DateTime.UtcNow;
                    listing = CompanionClient.Send(
                        new WireRequest { Operation = "hello",
                                            ClientId = ClientId }, 2000);
                    if (listing.Success)
                    {
                        string stamp = CoordinationPolicy.Stamp(
                            listing.Packages, listing.Bindings,
                            listing.Hosts, listing.Issues);
                        lock (Gate)
                        {
                            // A listing whose request started before the last Publish is dropped,
                            // so a slow heartbeat read cannot overwrite a newer snapshot published
                            // from the UI.
                            if (fetchedUtc >= _publishedUtc)
                            {
                                _snapshot = listing;
                                _snapshotUtc = DateTime.UtcNow;
                                _stamp = stamp;
                            }
                            if (!string.IsNullOrEmpty(listing.Message))
                                _message = listing.Message;
                        }
                    }
                }
                catch { }
                if (listing == null || !listing.Success) return;

                // After any process/host restart, re-present a remembered
                // binding in the background.
                try { listing = ReconnectInBackground(context, listing); }
                catch { }
                try { KeepWantedFile(); } catch { }

                // Never replay a previously declined or unavailable source on
                // the heartbeat.
                try { MatchInBackground(context, listing); }
                catch { }
            }
            catch (Exception ex)
            {
                lock (Gate)
                {
                    _heartbeatOk = false;
                    _heartbeatUtc = DateTime.UtcNow;
                    // A timeout message is shown as it is; other failures get a connection prefix.
                    // Either way the heartbeat is marked failed.
                    _error = ex is TimeoutException
                        ? ex.Message
                        : "Momentum Companion connection: " + ex.Message;
                }
            }
            finally { Interlocked.Exchange(ref _worker, 0); }
        }

        // ---- navigation-pane acquisition -------------------------------

        private static void KeepWantedFile()
        {
            string wanted = _wantedId;
            var now = DateTime.UtcNow;
            // Nothing to keep if no package is watched, or if the pane has not asked for it in the
            // last two minutes.
            if (string.IsNullOrEmpty(wanted) ||
                now - _wantedUtc > TimeSpan.FromMinutes(2))
                return;
            string stamp;
            bool satisfied, retryPast;
            lock (Gate)
            {
                // A permanent failure whose fetch key still matches the snapshot is never retried
                // automatically.
                if (RefusedForGood(wanted))
                    return;
                stamp = _stamp;
                bool changed = _snapshot != null &&
                    CoordinationPolicy.NeedsRecheck(_snapshot.Total,
                        _snapshot.Issues?.Count ?? 0,
                        now - _packageCheckedUtc);
                // Already current when the cached package is the wanted one, fetched under this
                // snapshot stamp, not due for a recheck, and on the same page the pane last asked
                // for.
                satisfied = _package != null && _package.Id == wanted &&
                    _packageStamp == stamp && !changed &&
                    _pageKey == PageKey(_wantedPage ??
                        new WireRequest { PackageId = wanted });
                // Fetching is allowed once the retry time has passed, or early when the snapshot
                // stamp moved since the failure or the recorded permanent key no longer matches.
                retryPast = now >= _wantedRetryUtc ||
                    (_failedId == wanted &&
                     (_failedStamp != stamp || _failedKey != null));
            }
            if (satisfied || !retryPast)
                return;
            try
            {
                Fetch(wanted, stamp);
                _wantedRetryUtc = DateTime.MinValue;
            }
            catch
            {
                // The service has already recorded the outcome and UI page.
                // A dead link or permanent package answer must not become a
                // tight background loop; it becomes a deliberate slow retry.
                lock (Gate)
                    if (_wantedId == wanted && _failedId == wanted)
                        _wantedRetryUtc = DateTime.UtcNow +
                            CoordinationPolicy.FetchRetryDelay(_failedCount);
            }
        }

        private static CoordinationPackage Fetch(
            string packageId, string stamp, WireRequest requestedPage = null)
        {
            WireRequest request;
            object sequence;
            string key;
            lock (Gate)
            {
                // An explicit page is copied. Otherwise the watched page is reused when it belongs
                // to this package, else the first page of 200 rows is requested.
                request = requestedPage == null
                    ? (_wantedPage != null &&
                       _wantedPage.PackageId == packageId
                        ? CopyPageRequest(_wantedPage)
                        : new WireRequest { Operation = "package-page",
                            PackageId = packageId,
                            PageSize = 200 })
                    : CopyPageRequest(requestedPage);
                key = PageKey(request);
                // The returned token lets later steps tell whether Page, Want or ForgetPackage
                // invalidated this fetch while its network call ran.
                sequence = PageFetches.Begin(
                    key, _wantedPage == null ? null : PageKey(_wantedPage));
            }
            var response = Call(request, 8000);
            // A revision-bound request that fails is retried once at revision 0, offset 0, with a
            // message saying the review changed.
            if (!response.Success && request.ReviewRevision > 0)
            {
                // A background revision change is ordinary. Restart cleanly at
                // the first current page, while an explicit deep-page error
                // still propagates to its visible failure proof.
                request.ReviewRevision = 0;
                request.Offset = 0;
                response = Call(request, 8000);
                if (response.Success)
                    response.Message =
                        "The review changed. Showing its first page with the latest notes and status.";
            }
            if (!response.Success || response.Package == null)
            {
                string error = response.Error ?? "";
                string message = CoordinationPolicy.FetchMessage(error);
                bool permanent = CoordinationPolicy.IsPermanentFetchError(
                    error);
                lock (Gate)
                {
                    // Only the current fetch records a failure. For example, two failures of
                    // package A give a count of 2, and a failure of B then restarts the count at
                    // 1.
                    if (PageFetches.IsCurrent(sequence))
                    {
                        // A failure for another package starts a new count.
                        if (_failedId != packageId)
                        {
                            _failedId = packageId;
                            _failedCount = 0;
                        }
                        _failedCount++;
                        _failedMessage = message;
                        _failedStamp = _stamp;
                        // A permanent error stores the snapshot-derived fetch key, so
                        // RefusedForGood and KeepWantedFile can wait until that key changes.
                        _failedKey = permanent
                            ? CurrentFetchKey(packageId) : null;
                    }
                }
                throw new InvalidOperationException(message);
            }
            response.Package.Issues = response.Issues ??
                new List<CoordinationIssue>();
            response.Package.IsPage = true;
            // Model identity evidence belongs to the whole package, not to
            // whichever page the user happened to open; collect it once.
            List<ModelIdentityEvidence> evidence;
            // Evidence is reused when it was read for this package. Otherwise it is read outside
            // Gate because it makes many network calls.
            lock (Gate)
                evidence = _evidenceId == packageId
                    ? _identityEvidence : null;
            if (evidence == null)
            {
                evidence = ReadIdentityEvidence(response.Package);
                lock (Gate)
                {
                    _evidenceId = packageId;
                    _identityEvidence = evidence;
                }
            }
            response.Package.IdentityEvidence = evidence;
            // Combines the review revision, page key and content signature, so identical content
            // on the same page leaves _packageUtc unchanged.
            string fingerprint = response.ReviewRevision + "|" +
                PageKey(request) + "|" +
                CoordinationPolicy.ContentSignature(response.Package);
            lock (Gate)
            {
                // A superseded fetch still returns its package to its caller but does not publish
                // it; Page then returns null for it.
                if (!PageFetches.IsCurrent(sequence))
                    return response.Package;
                bool unchanged = _package != null &&
                    _package.Id == response.Package.Id &&
                    _packageSignature == fingerprint;
                _package = response.Package;
                _packageSignature = fingerprint;
                _page = response;
                _pageKey = key;
                if (!unchanged) _packageUtc = DateTime.UtcNow;
                _packageCheckedUtc = DateTime.UtcNow;
                // A UI-driven fetch passes a null stamp and records the snapshot stamp current at
                // publish time.
                _packageStamp = stamp ?? _stamp;
                if (_failedId == packageId) ClearFailure();
            }
            return response.Package;
        }

        private static List<ModelIdentityEvidence> ReadIdentityEvidence(
            CoordinationPackage header)
        {
            // Every named source model starts as incomplete evidence, so models the companion
            // never answers for stay marked incomplete.
            var byModel = new Dictionary<string, ModelIdentityEvidence>(
                StringComparer.Ordinal);
            foreach (var source in header.Models ??
                new List<SourceModel>())
            {
                if (source != null && !string.IsNullOrEmpty(source.Id))
                    byModel[source.Id] = new ModelIdentityEvidence {
                        SourceModelId = source.Id, Complete = false };
            }
            int offset = 0, seen = 0;
            var watch = Stopwatch.StartNew();
            // Stops after 100 pages of 10, 4000 kept ids or 10 seconds, whichever comes first. A
            // failed call also stops the loop, keeping what was gathered.
            for (int pages = 0; pages < 100 &&
                    seen < 4000 &&
                    watch.Elapsed < TimeSpan.FromSeconds(10); pages++)
            {
                var response = Call(new WireRequest {
                    Operation = "package-evidence",
                    PackageId = header.Id,
                    Offset = offset,
                    PageSize = 10
                }, 2000);
                if (!response.Success) break;
                foreach (var piece in response.Evidence ??
                    new List<ModelIdentityEvidence>())
                {
                    if (piece == null ||
                        !byModel.ContainsKey(piece.SourceModelId ?? ""))
                        continue;
                    // Keeps valid, distinct ids, at most 400 per piece and no more than the 4000
                    // total allows. For example, 500 reported ids are cut to 400, so Complete
                    // becomes false because 400 differs from 500.
                    var ids = (piece.UniqueIds ?? new List<string>())
                        .Where(CoordinationPolicy.IsUniqueId)
                        .Distinct(StringComparer.Ordinal)
                        .Take(Math.Min(400, 4000 - seen)).ToList();
                    byModel[piece.SourceModelId] =
                        new ModelIdentityEvidence {
                            SourceModelId = piece.SourceModelId,
                            UniqueIds = ids,
                            NumericCount = piece.NumericCount,
                            UniqueIdCount = piece.UniqueIdCount,
                            Complete = piece.Complete &&
                                       ids.Count == piece.UniqueIdCount
                        };
                    seen += ids.Count;
                }
                // Also stops if the next offset does not advance, so a repeating answer cannot
                // loop.
                if (!response.HasMore || response.NextOffset <= offset)
                    break;
                offset = response.NextOffset;
            }
            return byModel.Values.ToList();
        }

        private static WireRequest CopyPageRequest(WireRequest r)
        {
            // Normalises any request into a "package-page" of 200 rows with a non-negative offset
            // and its own copy of the source list. The client id is left for Call to set.
            return new WireRequest {
                Operation = "package-page",
                PackageId = r.PackageId,
                Offset = Math.Max(0, r.Offset),
                PageSize = 200,
                Query = r.Query,
                ReviewStatus = r.ReviewStatus,
                ReviewRevision = r.ReviewRevision,
                SourceModelIds = r.SourceModelIds == null ? null
                    : new List<string>(r.SourceModelIds),
                LocateIssueId = r.LocateIssueId
            };
        }
        private static string PageKey(WireRequest r)
        {
            // Hashes only the fields that select a page, with source ids sorted, so the same
            // selection in any order gives the same key. A null request gives an empty key.
            return r == null ? "" : CoordinationPolicy.Hash(
                JsonConvert.SerializeObject(new {
                    package = r.PackageId,
                    offset = Math.Max(0, r.Offset),
                    query = r.Query,
                    status = r.ReviewStatus,
                    revision = r.ReviewRevision,
                    locate = r.LocateIssueId,
                    models = r.SourceModelIds == null ? null
                        : r.SourceModelIds.OrderBy(
                            s => s, StringComparer.Ordinal).ToArray()
                }));
        }

        internal static WireResponse Page(
            WireRequest request, bool background, bool refresh)
        {
            string key = PageKey(request);
            bool changed;
            lock (Gate)
            {
                // A change of package or page invalidates in-flight fetches and clears the retry
                // time and failure record before the new page is cached.
                changed = _wantedId != request.PackageId ||
                    PageKey(_wantedPage) != key;
                _wantedPage = CopyPageRequest(request);
                _wantedId = request.PackageId;
                _wantedUtc = DateTime.UtcNow;
                if (changed)
                {
                    PageFetches.Invalidate();
                    _wantedRetryUtc = DateTime.MinValue;
                    ClearFailure();
                }
                // Serves the cached page when the key matches and either the call is a background
                // one or the page was checked within 60 seconds; refresh always bypasses this.
                if (!refresh && _page != null && _pageKey == key &&
                    (background ||
                     DateTime.UtcNow - _packageCheckedUtc <
                         TimeSpan.FromSeconds(60)))
                    return _page;
            }
            // Prepare a newly selected exact page, but never let its slow
            // Companion read hold the click/Idling thread. Confirmation and
            // goto deliberately use the synchronous exact fetch below.
            if (changed)
                Nudge();
            // Background callers never block: they get the cached page or null and wait for the
            // worker's fetch.
            if (background) return null;
            // Blocking exact fetch; a failure throws its user-facing message to the caller.
            var package = Fetch(request.PackageId, null, request);
            lock (Gate)
                return _page != null && ReferenceEquals(_page.Package, package)
                    ? _page : null;
        }

        // Only repeat automatically while the exact package and Companion
        // snapshot are unchanged. A cast is a new request; automatic monitoring
        // must not hammer a missing/deleted/protocol-incompatible package.
        private static void ClearFailure()
        {
            // Callers hold Gate. Clearing also resets the count, so FetchProblem stays silent
            // until failures repeat.
            _failedId = null;
            _failedCount = 0;
            _failedMessage = null;
            _failedStamp = null;
            _failedKey = null;
        }

        // Current process-local meaning of the cached Companion snapshot.
        private static string CurrentFetchKey(string packageId)
        {
            // The key depends on the snapshot's entry for the package and the server version, so
            // either changing gives a new key.
            var package = _snapshot?.Packages?
                .FirstOrDefault(p => p != null && p.Id == packageId);
            return CoordinationPolicy.FetchKey(
                package, packageId, _snapshot?.ServerVersion);
        }

        private static bool RefusedForGood(string packageId)
        {
            // True only for a permanent failure of this package recorded under the key the current
            // snapshot still yields. Callers hold Gate.
            return _failedKey != null && _failedId == packageId &&
                _failedKey == CurrentFetchKey(packageId);
        }

        internal static string FetchProblem(string packageId)
        {
            if (string.IsNullOrEmpty(packageId)) return null;
            // A single transient failure is hidden; the message appears once the failure is
            // permanent or has happened twice in a row.
            lock (Gate)
                return _failedId == packageId &&
                       (_failedKey != null || _failedCount >= 2)
                    ? _failedMessage : null;
        }

        internal static bool FetchPermanent(string packageId)
        {
            if (string.IsNullOrEmpty(packageId)) return false;
            lock (Gate) return _failedId == packageId && _failedKey != null;
        }

        // Works through requested matches, re-binds bindings whose host is
        // gone, and otherwise asks the main thread once which sources this
        // model holds.
        private static void MatchInBackground(
            HostContext context, WireResponse hello)
        {
            // Capture places the host model first, so this is the active document's own model.
            // Without a key nothing is matched.
            var own = context?.Models?.FirstOrDefault(m => !m.IsLinked);
            if (own == null || string.IsNullOrEmpty(context.DocumentKey))
                return;
            var host = hello.Hosts?.FirstOrDefault(
                h => h.ClientId == ClientId);
            // Acts only once the companion lists this client with the same host model key, so
            // binding follows a successful registration of this measurement.
            var current = host?.Models?.FirstOrDefault(
                m => !m.IsLinked && m.Key == own.Key);
            if (current == null) return;
            while (Matches.TryDequeue(out var request))
            {
                bool settled = true;
                // A request made for a different model is left unsettled with a 5-second retry,
                // because matches apply only to the model that asked.
                if (request.DocumentKey != own.Key)
                    Settle(request.Decision, false, 5);
                else
                {
                    foreach (var source in
                        request.SourceModelIds ?? new List<string>())
                    {
                        // Declined sources and sources held by another host are skipped; skipped
                        // sources do not unsettle the request.
                        if (Declines.ContainsExact(
                                CoordinationPolicy.ExactKey(
                                    request.PackageId, source, own.Key)) ||
                            !CanTake(hello, request.PackageId, source))
                            continue;
                        bool already = hello.Bindings.Any(
                            b => b.PackageId == request.PackageId &&
                                 b.SourceModelId == source &&
                                 b.TargetClientId == ClientId &&
                                 b.TargetModelKey == own.Key);
                        if (!already &&
                            !Bind(request.PackageId, source, own.Key,
                                  current.Revision))
                            settled = false;
                    }
                    // Any failed bind leaves the decision unsettled and retryable after 10
                    // seconds; otherwise it is settled.
                    Settle(request.Decision, settled, 10);
                }
            }
            string packageId = CoordinationPolicy.OpenInNavisworks(
                hello.Packages, hello.Hosts, out string surface);
            // Continues only when OpenInNavisworks reports an open package on the
            // "navisworks-hash" surface.
            if (packageId == null || surface != "navisworks-hash")
                return;
            var bindings = hello.Bindings.Where(
                b => b.PackageId == packageId &&
                     b.TargetModelKey == own.Key).ToList();
            // Only for servers without remembered connections: bindings to this model whose target
            // client is no longer listed are bound again to this client, unless declined.
            foreach (var binding in bindings.Where(b =>
                !CoordinationRememberedConnections.Supports(hello.ServerVersion) &&
                b.TargetClientId != ClientId &&
                hello.Hosts.All(h => h.ClientId != b.TargetClientId)).ToList())
            {
                if (Declines.ContainsExact(CoordinationPolicy.ExactKey(packageId, binding.SourceModelId, own.Key)))
                    continue;
                Bind(packageId, binding.SourceModelId, own.Key, current.Revision);
            }
            // An existing binding or a pending reconnection means the main thread is not asked
            // which sources it holds.
            if (bindings.Count > 0) return;
            if (RememberedConnectionPending(packageId, own.Key, own.Revision))
                return;

            string decision = own.Key + "|" + packageId;
            lock (Attempts)
            {
                // Skipped when settled, after five attempts or before the backoff ends. Each
                // counted attempt waits 15 seconds times its count: 15, 30, 45, then 60.
                if (Attempts.TryGetValue(decision, out var prior))
                {
                    if (prior.Settled || prior.Count >= MaximumAttempts ||
                        DateTime.UtcNow < prior.NextUtc) return;
                }
                // The table is emptied once it passes 200 entries, which also resets every
                // backoff.
                if (Attempts.Count > 200) Attempts.Clear();
                if (prior == null) Attempts[decision] = prior = new Attempt();
                prior.Count++;
                prior.NextUtc = DateTime.UtcNow.AddSeconds(
                    15 * prior.Count);
            }
            // Exceptions from the exact package read reach Exchange's guard, so no question is
            // raised for an unreadable package.
            var package = Package(packageId, false);
            if (package == null) return;
            // The main thread answers this question on its next Tick.
            _question = new MatchQuestion {
                Package = package, DocumentKey = own.Key,
                Decision = decision };
            Raise();
        }

        private static WireResponse ReconnectInBackground(
            HostContext context, WireResponse hello)
        {
            // The host model of the measured context, matched by the document key.
            var own = context?.Models?.FirstOrDefault(
                m => !m.IsLinked && m.Key == context.DocumentKey);
            string packageId = CoordinationPolicy.OpenInNavisworks(
                hello.Packages, hello.Hosts, out string surface);
            var package = surface == "navisworks-hash"
                ? hello.Packages.FirstOrDefault(p => p.Id == packageId) : null;
            if (own == null || package == null)
                return hello;
            // True only while the live cache still measures the same model at the same revision.
            // It is checked before starting and passed into Run.
            Func<bool> current = () => !_dirty &&
                _cached?.DocumentKey == own.Key &&
                _cached.Revision == own.Revision;
            if (!current()) return hello;

            // Publish the pending state before the network read, so the
            // header does not look finished before reconnection returns.
            lock (Gate)
            {
                _connectionPackage = package.Id;
                _connectionModel = own.Key;
                _connectionRevision = own.Revision;
                _connectionPending = true;
            }
            CoordinationRememberedConnections.Outcome reconciled;
            try
            {
                // The decline check looks up both the exact package/source/model key and the
                // model-level decline key for the matching source.
                reconciled = RememberedConnections.Run(
                    context, hello, package, ClientId, current,
                    source => Declines.Contains(
                        CoordinationPolicy.ExactKey(package.Id, source,
                            own.Key),
                        CoordinationPolicy.DeclineKey(own.Key,
                            package.Models?.FirstOrDefault(
                                m => m.Id == source))),
                    request => CompanionClient.Send(request, 8000));
            }
            catch
            {
                // The check is retried on a later heartbeat.
                lock (Gate)
                {
                    _connectionPending = false;
                    _connectionMessage =
                        "The saved connection check will retry when Companion is ready.";
                }
                return hello;
            }
            lock (Gate)
            {
                _connectionPending = reconciled.Pending;
                _connectionMessage = reconciled.Message;
            }
            // When reconnection changed something and the model is unchanged, a fresh listing is
            // fetched and published so later steps see the new bindings.
            if (!reconciled.Changed || !current()) return hello;

            var fresh = CompanionClient.Send(new WireRequest
            { Operation = "hello", ClientId = ClientId }, 2000);
            if (fresh.Success)
            { Publish(fresh); return fresh; }
            return hello;
        }

        internal static bool RememberedConnectionPending(
            string packageId, string modelKey, string revision)
        {
            lock (Gate)
            {
                // Older servers have no remembered connections, so nothing is ever pending for
                // them.
                if (!CoordinationRememberedConnections.Supports(
                        _snapshot?.ServerVersion)) return false;
                // A tracked reconnection for the same package, model and revision reports its own
                // pending flag.
                if (_connectionPackage == packageId &&
                    _connectionModel == modelKey &&
                    _connectionRevision == revision)
                    return _connectionPending;
                // Otherwise it counts as pending when the snapshot has a binding for this model
                // but none from this client for this package. The client's binding must also be
                // UniqueId-based or match the revision. For example, model K bound only through
                // another client is pending.
                bool remembered = (_snapshot?.Bindings ??
                    new List<ModelBinding>()).Any(
                    b => b.TargetModelKey == modelKey);
                return remembered && !(_snapshot?.Bindings ??
                    new List<ModelBinding>()).Any(
                    b => b.PackageId == packageId &&
                         b.TargetModelKey == modelKey &&
                         b.TargetClientId == ClientId &&
                         (!b.AllowNumericIds ||
                          b.TargetRevision == revision));
            }
        }

        internal static string RememberedConnectionMessage(
            string packageId, string modelKey)
        {
            // The message applies only to the package and model it was produced for.
            lock (Gate)
                return _connectionPackage == packageId &&
                    _connectionModel == modelKey ? _connectionMessage : null;
        }

        private static void Settle(
            string decision, bool settled, int retrySeconds)
        {
            if (string.IsNullOrEmpty(decision)) return;
            lock (Attempts)
            {
                // An unseen decision starts with one attempt, so a settled answer from
                // RequestMatch also counts against MaximumAttempts.
                if (!Attempts.TryGetValue(decision, out var prior))
                    Attempts[decision] = prior = new Attempt { Count = 1 };
                prior.Settled = settled;
                if (!settled)
                    prior.NextUtc = DateTime.UtcNow.AddSeconds(retrySeconds);
            }
        }

        // Refuses only when the source is held elsewhere according to
        // Companion's bindings and hosts.
        internal static bool CanTake(
            WireResponse hello, string packageId, string sourceModelId)
        {
            // Without a successful listing the answer is no, so nothing is bound on stale or
            // missing data.
            if (hello == null || !hello.Success) return false;
            return !CoordinationPolicy.HeldElsewhere(
                hello.Bindings, hello.Hosts, packageId,
                sourceModelId, ClientId);
        }

        private static bool Bind(string packageId, string sourceModelId,
            string modelKey, string revision)
        {
            // Requests a binding for this client that forbids numeric ids and does not replace an
            // existing binding. The outcome is recorded in Refusals under the exact key.
            var r = Call(new WireRequest { Operation = "bind", Binding = new ModelBinding {
                PackageId = packageId, SourceModelId = sourceModelId,
                TargetClientId = ClientId, TargetModelKey = modelKey,
                TargetRevision = revision, AllowNumericIds = false,
                Replace = false } }, 3000);
            string exact = CoordinationPolicy.ExactKey(
                packageId, sourceModelId, modelKey);
            if (r.Success) Refusals.Accepted(exact);
            else Refusals.Refused(exact, r.Error, DateTime.UtcNow);
            return r.Success;
        }

        internal static string Refusal(
            string packageId, string sourceModelId, string modelKey)
        {
            return Refusals.Active(CoordinationPolicy.ExactKey(
                packageId, sourceModelId, modelKey), DateTime.UtcNow);
        }

        internal static void RequestMatch(string packageId,
            IEnumerable<string> sourceModelIds, string documentKey)
        {
            // Empty and duplicate source ids are dropped; with no package, document or sources
            // nothing is queued.
            var ids = (sourceModelIds ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (string.IsNullOrEmpty(packageId) ||
                string.IsNullOrEmpty(documentKey) || ids.Count == 0)
                return;
            // Once the queue holds more than 20 requests, new ones are ignored until
            // MatchInBackground drains it.
            if (Matches.Count > 20) return;
            // Uses the same "model|package" key as MatchInBackground, so both share one Attempt
            // entry.
            Matches.Enqueue(new MatchRequest {
                PackageId = packageId, SourceModelIds = ids,
                DocumentKey = documentKey,
                Decision = documentKey + "|" + packageId });
            Nudge();
        }

        // The navigation pane names the package it watches; the background
        // worker keeps its first page current.
        internal static void Want(string packageId)
        {
            if (string.IsNullOrEmpty(packageId)) return;
            // A new package resets the watched page to its first page, invalidates in-flight
            // fetches and clears failures belonging to another package.
            if (_wantedId != packageId)
            {
                lock (Gate)
                {
                    PageFetches.Invalidate();
                    _wantedPage = new WireRequest { Operation = "package-page",
                        PackageId = packageId, PageSize = 200 };
                }
                _wantedRetryUtc = DateTime.MinValue;
                lock (Gate)
                {
                    if (_failedId != packageId) ClearFailure();
                }
                Nudge();
            }
            // Set on every call, which keeps KeepWantedFile refreshing for the next two minutes.
            _wantedId = packageId;
            _wantedUtc = DateTime.UtcNow;
        }

        // A direct, blocking exact-package read for confirmation gates. It
        // prefers a fresh cache and respects a permanent failure unless a
        // refresh is requested.
        internal static CoordinationPackage Package(
            string packageId, bool refresh)
        {
            if (string.IsNullOrEmpty(packageId)) return null;
            lock (Gate)
            {
                // A cached package checked within 60 seconds is returned without a network call
                // unless refresh is asked.
                if (!refresh && _package != null && _package.Id == packageId &&
                    DateTime.UtcNow - _packageCheckedUtc <
                        TimeSpan.FromSeconds(60))
                    return _package;
                // Without refresh, a permanent failure that still matches throws its stored
                // message instead of asking again.
                if (!refresh && RefusedForGood(packageId))
                    throw new InvalidOperationException(_failedMessage);
            }
            if (refresh) _wantedRetryUtc = DateTime.MinValue;
            return Fetch(packageId, null);
        }

        // The previously vetted exact package regardless of age. Callers use
        // it only after an exact version, stamp and review-basis gate.
        internal static CoordinationPackage Remembered(string packageId)
        {
            lock (Gate)
                return _package != null && _package.Id == packageId
                    ? _package : null;
        }

        internal static CoordinationPackage CachedPackage
        {
            get { lock (Gate) return _package; }
        }

        internal static void ForgetPackage()
        {
            lock (Gate)
            {
                // Keeps the package but clears its stamp, check time and signature. KeepWantedFile
                // then no longer treats it as current and refetches on the next heartbeat.
                PageFetches.Invalidate();
                _packageStamp = "";
                _packageCheckedUtc = DateTime.MinValue;
                _packageSignature = "";
            }
            _wantedRetryUtc = DateTime.MinValue; Nudge();
        }

        internal static void Publish(WireResponse listing)
        {
            if (listing == null || !listing.Success) return;
            string stamp = CoordinationPolicy.Stamp(
                listing.Packages, listing.Bindings, listing.Hosts,
                listing.Issues);
            lock (Gate)
            {
                _snapshot = listing;
                _snapshotUtc = DateTime.UtcNow;
                // Recording the publish time lets Exchange discard any listing it requested before
                // this one.
                _publishedUtc = _snapshotUtc;
                _stamp = stamp;
            }
        }

        internal static void ForgetDecisions()
        {
            // Clears backoffs and bind refusals; declines are stored separately and are kept.
            lock (Attempts) Attempts.Clear();
            Refusals.Clear();
        }

        internal static WireResponse Call(
            WireRequest request, int timeoutMs = 3000)
        {
            // Mutates the caller's request. Exceptions become a failed response, so callers
            // inspect Success instead of catching.
            request.ClientId = ClientId;
            try { return CompanionClient.Send(request, timeoutMs); }
            catch (Exception ex)
            { return new WireResponse { Success = false, Error = ex.Message }; }
        }

        internal static WireResponse Snapshot(out DateTime capturedUtc)
        {
            lock (Gate)
            {
                // Read under Gate so the snapshot and its capture time always belong together.
                capturedUtc = _snapshotUtc;
                return _snapshot;
            }
        }

        internal static void Nudge() { _nextHeartbeat = DateTime.MinValue; }

        internal static Newtonsoft.Json.Linq.JObject Status()
        {
            bool running = CompanionClient.IsRunning;
            bool installed = running || CompanionLauncher.IsInstalled;
            var document = _cached;
            int refusalVersion = Refusals.Changes;
            bool knows;
            string failure, reconnect;
            Newtonsoft.Json.Linq.JObject result;
            lock (Gate)
            {
                // Whether the companion's host list already shows this client with the current
                // document key.
                knows = running && CoordinationPolicy.KnowsDocument(
                    _snapshot?.Hosts, ClientId, document?.DocumentKey);
                failure = CoordinationPolicy.FailureStamp(_failedId,
                    _failedCount, _failedKey != null);
                reconnect = _connectionPackage + "|" + _connectionModel +
                    "|" + _connectionRevision + "|" +
                    _connectionPending + "|" + _connectionMessage;
                result = new Newtonsoft.Json.Linq.JObject {
                    ["companionRunning"] = running,
                    ["companionInstalled"] = installed,
                    ["clientId"] = ClientId,
                    ["heartbeatOk"] = running && _heartbeatOk &&
                        DateTime.UtcNow - _heartbeatUtc <
                            TimeSpan.FromSeconds(12),
                    ["lastHeartbeatUtc"] =
                        _heartbeatUtc == DateTime.MinValue ? null
                        : _heartbeatUtc.ToString("o"),
                    ["error"] = running ? _error
                        : (installed
                            ? "Momentum Companion is not running."
                            : "Momentum Companion is not installed on this computer."),
                    ["message"] = _message,
                    ["stamp"] = running
                        ? _stamp + "|" + _packageUtc.Ticks.ToString(
                              CultureInfo.InvariantCulture) +
                            "|" + (knows ? "1" : "0") +
                            "|" + refusalVersion.ToString(
                                CultureInfo.InvariantCulture) +
                            "|" + failure + "|" + reconnect
                        : "",
                    ["serverVersion"] = running
                        ? _snapshot?.ServerVersion ?? ""
                        : "",
                    ["modelKey"] = document?.DocumentKey,
                    ["modelRevision"] = document?.Revision,
                    ["reconnecting"] = _connectionPending &&
                        _connectionModel == document?.DocumentKey,
                    ["connectionMessage"] =
                        _connectionModel == document?.DocumentKey
                            ? _connectionMessage : null,
                    ["documentKind"] = document?.DocumentKind,
                    ["revit"] = new Newtonsoft.Json.Linq.JObject {
                        ["title"] = document?.DocumentTitle ?? "",
                        ["kind"] = document?.DocumentKind,
                        ["matchable"] = document?.DocumentKey != null
                    },
                    ["navigationPending"] = _staged != null
                };
            }
            return result;
        }

        internal static ProjectCompanionSnapshot InspectProjectCompanion(
            Document doc, DateTime now)
        {
            lock (Gate)
            {
                HostContext context = _cached;
                double? snapshotAge = _snapshotUtc == DateTime.MinValue
                    ? (double?)null : (now - _snapshotUtc).TotalSeconds;
                double? contextAge = _cachedUtc == DateTime.MinValue
                    ? (double?)null : (now - _cachedUtc).TotalSeconds;
                // A null age compares false, so an empty snapshot is never fresh; otherwise fresh
                // means at most 15 seconds old.
                bool snapshotFresh = snapshotAge >= 0 &&
                    snapshotAge <= 15;
                // The context is fresh only when clean, within 60 seconds, from this client and
                // for the same valid document at the revision the tracker now reports.
                bool contextFresh = !_dirty && contextAge >= 0 &&
                    contextAge <= SafetyRecapture.TotalSeconds &&
                    context != null && context.HasOpenDocument &&
                    context.ClientId == ClientId && doc != null &&
                    doc.IsValidObject &&
                    _cachedDocument != null && _cachedDocument.IsValidObject &&
                    doc.Equals(_cachedDocument) &&
                    Lifetime.TryRevision(doc) == context.Revision;

                // This fixed graph is deliberately smaller than Companion's
                // normal limits: Forge must stay useful if its sidecar is old.
                var hosts = (context?.Models ?? new List<ModelReference>())
                    .Take(257).ToList();
                var owned = hosts.Where(m => m != null && !m.IsLinked &&
                    m.Key == context?.DocumentKey &&
                    m.Revision == context?.Revision).ToList();
                // Also requires at most 256 models and exactly one host entry with a non-empty key
                // and revision at the context revision. This guarantees the Single call below
                // finds exactly one.
                contextFresh &= hosts.Count <= 256 && owned.Count == 1 &&
                    !string.IsNullOrEmpty(owned[0].Key) &&
                    !string.IsNullOrEmpty(owned[0].Revision);

                var snapshotHosts = (_snapshot?.Hosts ??
                    new List<HostContext>()).Take(257).ToList();
                // The companion must list this client exactly once with the same open document and
                // revision.
                bool appearsLoaded = snapshotHosts.Count <= 256 &&
                    snapshotHosts.Count(h => h != null &&
                        h.ClientId == ClientId && h.Host == "Revit" &&
                        h.HasOpenDocument && h.DocumentKey ==
                            context?.DocumentKey &&
                        h.Revision == context?.Revision) == 1;
                var navisworks = snapshotHosts
                    .Where(h => h != null && h.Host == "Navisworks")
                    .Take(26)
                    .ToList();
                // 26 are kept so that more than 25 can be flagged as truncated while only 25 are
                // returned.
                var readings = (_snapshot?.Packages ??
                    new List<CoordinationPackage>()).Take(26).ToList();

                // Remembered model links need a server version of at least 0.1.10; an unparseable
                // version counts as not supported.
                bool remembersModelLinks = System.Version.TryParse(
                    _snapshot?.ServerVersion, out var serverVersion) &&
                    serverVersion >= new Version(0, 1, 10);
                var summary = new Newtonsoft.Json.Linq.JObject {
                    ["clientId"] = ClientId,
                    ["serverVersion"] = _snapshot?.ServerVersion,
                    ["snapshotCapturedUtc"] = _snapshotUtc ==
                        DateTime.MinValue ? null : _snapshotUtc.ToString("O"),
                    ["snapshotAgeSeconds"] = snapshotAge,
                    ["snapshotFresh"] = snapshotFresh,
                    ["modelContextAgeSeconds"] = contextAge,
                    ["modelContextFresh"] = contextFresh,
                    ["modelKey"] = contextFresh ? context.DocumentKey : null,
                    ["modelRevision"] =
                        contextFresh ? context.Revision : null,
                    ["status"] = _snapshot == null || !remembersModelLinks
                        ? "unavailable"
                        : (snapshotFresh && contextFresh && appearsLoaded
                            ? "ready"
                            : "stale"),
                    ["readings"] = new Newtonsoft.Json.Linq.JArray(readings
                        .Take(25).Where(p => p != null)
                        .Select(p => new Newtonsoft.Json.Linq.JObject {
                            ["readingId"] = p.Id,
                            ["sourceName"] = p.FileName,
                            ["sourceKind"] = p.SourceKind,
                            ["complete"] = p.Complete })),
                    ["readingsTruncated"] = readings.Count > 25,
                    ["navisworks"] = new Newtonsoft.Json.Linq.JArray(
                        navisworks.Take(25).Select(h => new Newtonsoft.Json.Linq.JObject {
                            ["clientId"] = h.ClientId,
                            ["documentTitle"] = h.DocumentTitle,
                            ["readingId"] = string.IsNullOrEmpty(h.DocumentKey)
                                ? null : h.DocumentKey,
                            ["activeIssueId"] = string.IsNullOrEmpty(
                                h.ActiveIssueId) ? null : h.ActiveIssueId,
                            ["capturedUtc"] = string.IsNullOrEmpty(h.CapturedUtc)
                                ? null : h.CapturedUtc,
                            ["hasOpenDocument"] = h.HasOpenDocument
                        })),
                    ["navisworksTruncated"] = snapshotHosts.Count > 256 ||
                        navisworks.Count > 25
                };
                // Only key, revision, link flag and owner are copied, so the result carries no
                // names or paths.
                var references = hosts.Where(m => m != null)
                    .Select(m => new ModelReference {
                        Key = m.Key, Revision = m.Revision,
                        IsLinked = m.IsLinked,
                        OwnerDocumentKey = m.OwnerDocumentKey
                    }).ToList();
                return new ProjectCompanionSnapshot {
                    Summary = summary, Models = references,
                    Own = contextFresh
                        ? references.Single(m => !m.IsLinked &&
                            m.Key == context.DocumentKey &&
                            m.Revision == context.Revision)
                        : null
                };
            }
        }
    }
}
