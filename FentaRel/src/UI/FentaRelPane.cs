using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Commands;

namespace FentaRel.UI
{
    /// <summary>
    /// Hosts the FentaRel WebView inside a RegisterDockablePane-backed Revit pane.
    /// </summary>
    public class FentaRelPane : Page, IDockablePaneProvider
    {
        /// <summary>
        /// Revit identifies the dockable pane by this GUID. It must stay constant for the pane to
        /// be found and its docking state restored.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("F0F0FAB0-1111-4F0F-A000-FAB000000001"));

        private static FentaRelPane _instance;
        /// <summary>
        /// The pane is a single shared instance, created on first access.
        /// </summary>
        public static FentaRelPane Instance => _instance ?? (_instance = new FentaRelPane());

        private readonly WebView2 _webView;
        private MessageHandler _handler;
        private UIApplication _uiapp;          // captured from Bind() — lets Properties re-push when Revit's selection changes
        private nint _revitOwnerHwnd;
        private string _boundDocumentKey;

        // Set once any request asks for properties/inspect.
        internal static volatile bool PropertiesConsumerSeen;

        private readonly ConcurrentQueue<PendingBridgeRequest> _bridgeQueue =
            new ConcurrentQueue<PendingBridgeRequest>();

        private bool _coreReady;
        private bool _coreInitializing;
        private string _pendingInitialPath = "/rack-settings";
        private ExternalEvent _externalEvent;
        private ApiContextEventHandler _apiHandler;

        private readonly ClashPreviewOwner _clashPreviewOwner;
        private readonly TrapezePreviewOwner _trapezePreviewOwner;
        private readonly RiserPreviewOwner _riserPreviewOwner;
        private readonly ConduitAssemblyPreviewOwner _conduitAssemblyPreviewOwner;

        // Popup tool windows currently open, keyed by section so "Open hanger
        // settings" twice doesn't spawn two windows. Single embedded React app,
        // per-tool top-level HostWindow instances (see PanelWindow.cs).
        private static readonly Dictionary<string, PanelWindow> _openPanels =
            new Dictionary<string, PanelWindow>(StringComparer.OrdinalIgnoreCase);

        // Handler-published progress reporter for the request being executed
        // now. ExternalEvent handlers run fully serialised on the Revit main
        // thread, so a per-thread-static is exactly per-request — set right
        // before handler dispatch, cleared after. Not async/nested-safe; fine
        // while handlers never re-enter.
        [ThreadStatic]
        private static Action<int, string, string> _currentProgress;

        /// <summary>
        /// 1 while a selection push is queued or in flight; cleared by its reply.
        /// </summary>
        private static int _selPushQueued;

        /// <summary>UTC ticks of the last selection push actually queued. While a
        /// push is in flight, further pushes inside the throttle window are
        /// dropped; past the window one goes through regardless.</summary>
        private static long _selPushQueuedTicks; // UTC ticks of the last push actually queued
        /// <summary>
        /// 5 s expressed in DateTime ticks (10,000,000 per second).
        /// </summary>
        private const long SelPushThrottleTicks = 50_000_000; // 5s

        private FentaRelPane()
        {
            // Cancel requests built here pass a null reply callback, so their outcome is never
            // reported to the page.
            _clashPreviewOwner = new ClashPreviewOwner(sessionId =>
                EnqueueRequest(Guid.NewGuid().ToString("N"), "clash/resolver/cancel",
                    new JObject { ["sessionId"] = sessionId }, null));
            _trapezePreviewOwner = new TrapezePreviewOwner(sessionId =>
                EnqueueRequest(Guid.NewGuid().ToString("N"), "rack/coordinate-cancel",
                    new JObject { ["sessionId"] = sessionId }, null));
            _conduitAssemblyPreviewOwner = new ConduitAssemblyPreviewOwner(payload =>
                EnqueueRequest(Guid.NewGuid().ToString("N"), "conduit-racks/assembly-cleanup-owner", payload, null));
            // Unloading ends only the conduit-assembly preview; the other previews end on hide or
            // navigation.
            Unloaded += (_, __) => _conduitAssemblyPreviewOwner.End();
            _riserPreviewOwner = new RiserPreviewOwner((scanId, documentKey) =>
                EnqueueRequest(Guid.NewGuid().ToString("N"), "clash/risers/cancel",
                    new JObject { ["scanId"] = scanId, ["documentKey"] = documentKey }, null));
            IsVisibleChanged += (_, __) =>
            {
                // Hiding the pane ends every preview session. Each owner's cancel callback queues
                // a cancel request for the Revit thread.
                if (!IsVisible)
                {
                    _clashPreviewOwner.End();
                    _trapezePreviewOwner.End();
                    _riserPreviewOwner.End();
                    _conduitAssemblyPreviewOwner.End();
                }
            };
            _webView = new WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.White
            };
            UiThemeService.RegisterWebView(_webView);

            Content = _webView;
            Background = UiThemeService.Brush("#FFFFFF", "#203345");

            Loaded += async (_, __) => await EnsureCoreAsync();
        }

        public void Bind(UIApplication uiapp, MessageHandler handler, string initialPath = null)
        {
            _uiapp = uiapp;
            // A null UIApplication keeps the previously captured owner window handle instead of
            // clearing it.
            try { _revitOwnerHwnd = uiapp?.MainWindowHandle ?? _revitOwnerHwnd; } catch { }
            // A null handler keeps the previous one. DispatchPendingRequests falls back to
            // DefaultHandler only while none was ever set.
            _handler = handler ?? _handler;
            ResetDocumentCachesIfNeeded(uiapp);
            // Before the core is ready, the path is stored and used by the first navigation. After
            // that, only the hash is changed, so the page is not reloaded.
            if (!string.IsNullOrEmpty(initialPath)) _pendingInitialPath = initialPath;
            if (_coreReady && !string.IsNullOrEmpty(initialPath))
            {
                try
                {
                    // Hub navigates to a specific tool — apply immediately on each open.
                    // Panel opens use initialPath=null, so the embedded backend view (or last tool) stays intact.
                    var js = "window.location.hash = " + JsonConvert.SerializeObject(initialPath) + ";";
                    _ = _webView.CoreWebView2.ExecuteScriptAsync(js);
                }
                catch { }
            }
        }

        private void ResetDocumentCachesIfNeeded(UIApplication uiapp)
        {
            try
            {
                Document doc = uiapp?.ActiveUIDocument?.Document;
                // Without an active document the key is the empty string. Switching documents, or
                // closing the last one, changes the key and clears the session caches once. A
                // repeat Bind on the same document leaves them untouched.
                string key = doc == null ? "" : $"{doc.GetHashCode()}|{doc.PathName}|{doc.Title}";
                if (string.Equals(_boundDocumentKey, key, StringComparison.Ordinal)) return;
                _boundDocumentKey = key;
                // Runs only when the key differs from the previous bind.
                FentaRelHubCommand.ResetSessionCaches();
            }
            catch { }
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // Revit takes this page as the pane's content. It starts floating and not visible
            // until shown.
            data.FrameworkElement = this;
            // Starts floating and hidden; Revit remembers where the user docks it.
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Floating
            };
            data.VisibleByDefault = false;
        }

        private async System.Threading.Tasks.Task EnsureCoreAsync()
        {
            // Loaded can fire again while initialisation is still awaiting. This flag keeps a
            // second pass from starting. The finally resets it, so a failed attempt can be retried
            // on the next Loaded.
            if (_coreInitializing) return;
            _coreInitializing = true;
            try { await EnsureCoreInnerAsync(); }
            catch (Exception ex)
            {
                FentaRel.UI.WebViewEnv.Log("FentaRelPane init failed: " + ex);
                System.Windows.MessageBox.Show(
                    "FentaRel couldn't start its browser view.\n\n" + ex.Message +
                    "\n\nDetails: %APPDATA%\\FentaRel\\logs\\webview-host.log",
                    "FentaRel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            finally { _coreInitializing = false; }
        }

        private async System.Threading.Tasks.Task EnsureCoreInnerAsync()
        {
            // Once navigation has completed, later calls return at once.
            if (_coreReady) return;

            var env = await FentaRel.UI.WebViewEnv.GetAsync();
            await _webView.EnsureCoreWebView2Async(env);

            // Map a virtual hostname to the shipped webui-dist folder.
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory;
            var webuiDir = Path.Combine(assemblyDir, "webui-dist");
            if (System.IO.Directory.Exists(webuiDir))
            {
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "fentarel.local", webuiDir,
                    CoreWebView2HostResourceAccessKind.Allow);
            }

            // Map user branding directory (%APPDATA%\FentaRel\branding) so uploaded
            // logo and branding JSON survive install refreshes (shipped files are overwritten on upgrade)
            try
            {
                var userBranding = System.IO.Path.Combine(FentaRel.App.UserDataDir, "branding");
                // CreateDirectory is a no-op when the folder exists. The mapping then always has a
                // real target even on first launch.
                System.IO.Directory.CreateDirectory(userBranding); // ensure exists on every launch
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "fentarel-user.local", userBranding,
                    CoreWebView2HostResourceAccessKind.Allow);
            }
            catch { /* non-fatal: falls back to shipped defaults */ }

            _webView.CoreWebView2.WebMessageReceived += OnWebMessage;
            // Any navigation, including a reload of the page, ends all live previews. Otherwise a
            // preview could outlive the page that started it.
            _webView.CoreWebView2.NavigationStarting += (_, __) =>
            {
                _clashPreviewOwner.End();
                _trapezePreviewOwner.End();
                _riserPreviewOwner.End();
                _conduitAssemblyPreviewOwner.End();
            };

            // Lock navigation down so only our own page is reachable.
            WebUiLocator.Harden(_webView.CoreWebView2);

            _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // Clear the HTTP disk cache only when serving the bundled copy.
            if (!await WebUiLocator.RemoteAvailableAsync())
            {
                try
                {
                    await _webView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                        CoreWebView2BrowsingDataKinds.DiskCache
                        | CoreWebView2BrowsingDataKinds.CacheStorage);
                }
                catch { /* non-fatal */ }
            }

            await UiThemeService.PrepareWebViewAsync(_webView);

            // A fresh query string on every start keeps the WebView from reusing a cached page.
            var cacheBuster = DateTime.UtcNow.Ticks.ToString();
            await WebUiLocator.NavigateAsync(
                _webView.CoreWebView2,
                $"?v={cacheBuster}#{_pendingInitialPath}",
                webuiDir,
                () => MissingDistHtml(webuiDir));

            // This is set only after navigation succeeds. A throw anywhere above leaves it false,
            // so the next EnsureCoreAsync runs the whole sequence again.
            _coreReady = true;
        }

        public void RegisterApiContext()
        {
            // Creates the ExternalEvent at most once. If creation throws, _externalEvent stays
            // null and every later Raise is skipped by the null-conditional call.
            if (_externalEvent != null) return;
            try
            {
                _apiHandler = new ApiContextEventHandler(this);
                _externalEvent = ExternalEvent.Create(_apiHandler);
            }
            catch (Exception)
            {
            }
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only messages from our own virtual host may drive Revit.
            try
            {
                if (!WebUiLocator.IsTrustedSource(e.Source)) return;
            }
            catch { return; }

            string json;
            try
            {
                json = e.TryGetWebMessageAsString();
            }
            catch
            {
                // Fallback for non-string messages (e.g. if you ever post objects)
                json = e.WebMessageAsJson;
            }

            if (string.IsNullOrWhiteSpace(json)) return;

            // Best-effort id for an immediate error reply; a body that does not
            // parse cannot name its own id.
            string id = "?", action = "?";
            try
            {
                var msg = JObject.Parse(json);
                id = (string)msg["id"] ?? "?";
                action = (string)msg["action"] ?? "?";
                if (string.Equals(action, "properties/inspect", StringComparison.Ordinal))
                    PropertiesConsumerSeen = true;
                // A missing or non-object payload becomes an empty object, so handlers never see
                // null.
                var payload = msg["payload"] as JObject ?? new JObject();
                // Both conduit-assembly calls run before the popup/local short-circuit, so they
                // see every action. The captured payload is handed back to ObserveReply once the
                // main thread answers.
                _conduitAssemblyPreviewOwner.PrepareRequest(action, payload);
                var conduitAssemblyPayload = ConduitAssemblyPreviewOwner.CaptureRequest(action, payload);

                // Popup and local-preparation actions are answered on the WPF dispatcher and never
                // enter the Revit queue.
                if (TryDispatchWindowRequest(action, payload, (data, error) => PostReply(id, data, error)))
                    return;

                // Capture the request id, action and preview generations before
                // the main-thread dispatcher runs the handler.
                var capturedId = id;
                var capturedAction = action;
                // Generations are read now, at enqueue time, not when the reply arrives. Each
                // preview owner can then tell whether this reply belongs to a preview that has
                // since been ended or replaced.
                var previewGeneration = _clashPreviewOwner.Generation;
                var trapezeGeneration = _trapezePreviewOwner.Generation;
                var riserGeneration = _riserPreviewOwner.Generation;
                var conduitAssemblyGeneration = _conduitAssemblyPreviewOwner.Generation;
                _bridgeQueue.Enqueue(new PendingBridgeRequest
                {
                    Id = capturedId,
                    Action = action,
                    Payload = payload,
                    ReplyTo = (data, error) =>
                    {
                        _clashPreviewOwner.ObserveReply(previewGeneration, capturedAction, data);
                        _trapezePreviewOwner.ObserveReply(trapezeGeneration, capturedAction, data);
                        _riserPreviewOwner.ObserveReply(riserGeneration, capturedAction, data);
                        _conduitAssemblyPreviewOwner.ObserveReply(conduitAssemblyGeneration, capturedAction, conduitAssemblyPayload, data);
                        ReplyViaSelf(capturedId, data, error);
                    },
                    // Long-running handlers call PublishProgress(...) to drive
                    // the WebView progress bar; this captures the request id so
                    // the WebView can match events to its inbox callbacks.
                    PostProgress = (pct, phase, detail) => PostProgressMessage(capturedId, pct, phase, detail)
                });

                // Wake the API-context handler. Must run on the Revit API thread.
                try
                {
                    _externalEvent?.Raise();
                }
                catch (Exception exRaise)
                {
                    // If Raise throws, the page gets an immediate error. The request itself stays
                    // in the queue and runs on the next successful Raise.
                    PostReply(id, null, "ExternalEvent.Raise: " + exRaise.Message);
                }
            }
            catch (Exception ex)
            {
                // Any parse or enqueue failure is reported against whatever id was read before the
                // failure.
                PostReply(id, null, "bridge parse: " + ex.Message);
            }
        }

        internal void DispatchPendingRequests(UIApplication app)
        {
            try { _revitOwnerHwnd = app?.MainWindowHandle ?? _revitOwnerHwnd; } catch { }
            // One Raise can find several requests queued, so the loop drains the whole queue.
            // Requests run in arrival order, one at a time, on the Revit API thread.
            while (_bridgeQueue.TryDequeue(out var req))
            {
                JObject result = null;
                string error = null;
                // The progress reporter is published only while this request's handler runs. The
                // finally clears it, so a later ReportProgress outside a request does nothing.
                _currentProgress = req.PostProgress;
                try
                {
                    var handler = _handler ?? DefaultHandler;
                    var uiapp = _uiapp ?? app ?? App.SharedUIApp;
                    // With no UIApplication from any source, every action except "ready" gets its
                    // empty shape instead of reaching the handler. The page then renders blank
                    // data for that action rather than an error.
                    if (uiapp == null && IsAppDependent(req.Action))
                        result = EmptyShapeFor(req.Action);
                    else
                        result = handler(uiapp, req.Action, req.Payload);
                }
                catch (Exception ex) { error = ex.Message; }
                finally { _currentProgress = null; }
                // The reply runs outside the handler's try, so a handler exception reaches the
                // page as an error string with null data. A throwing reply callback is swallowed
                // so it cannot stop the rest of the queue from draining.
                try { req.ReplyTo?.Invoke(result, error); } catch { }
            }
        }

        /// <summary>
        /// Handler-side API for long-running tools: publishes a progress frame
        /// to whichever pane's bridge the current request came from. Safe to
        /// call from any handler running on either pane's Main-thread — the
        /// dispatcher publishes the reporter per-request right before invoking
        /// the handler. No-op for handlers called outside a request
        /// (`_currentProgress` is null) so the same code path works in
        /// headless tests.
        /// </summary>
        public static void ReportProgress(int percent, string phase, string detail = "")
        {
            // Null phase and detail become empty strings. Any exception from the reporter is
            // swallowed so progress can never fail the work.
            try { _currentProgress?.Invoke(percent, phase ?? "", detail ?? ""); }
            catch { /* progress is advisory; never let UI errors break the work */ }
        }

        private void PostProgressMessage(string id, int percent, string phase, string detail)
        {
            try
            {
                var msg = new JObject
                {
                    ["type"] = "progress",
                    ["id"] = id,
                    ["percent"] = percent,
                    ["phase"] = phase ?? "",
                    ["detail"] = detail ?? ""
                };
                // Each progress message carries the request id, so the page can match it to the
                // pending call.
                _webView?.CoreWebView2?.PostWebMessageAsJson(msg.ToString(Formatting.None));
            }
            catch { /* never let progress reporting crash the work */ }
        }

        /// <summary>
        /// Direct queue-push used by FentaRelPropertiesPane (or anything else that
        /// already owns its own ExternalEvent) without going through the JS
        /// bridge. Replies go back via the callback — useful for fire-and-forget
        /// pushes like hub/pull-state-now where the caller doesn't need a roundtrip.
        /// </summary>
        public void EnqueueRequest(string id, string action, JObject payload, Action<JObject, string> replyTo,
                                   Action<int, string, string> postProgress = null)
        {
            if (string.Equals(action, "properties/inspect", StringComparison.Ordinal))
                PropertiesConsumerSeen = true;
            if (TryDispatchWindowRequest(action, payload, replyTo))
                return;
            _bridgeQueue.Enqueue(new PendingBridgeRequest
            {
                Id = id,
                Action = action,
                Payload = payload ?? new JObject(),
                ReplyTo = replyTo,
                PostProgress = postProgress
            });
            try { _externalEvent?.Raise(); }
            catch (Exception ex) { try { replyTo?.Invoke(null, "ExternalEvent.Raise: " + ex.Message); } catch { } }
        }

        private bool TryDispatchWindowRequest(
            string action,
            JObject payload,
            Action<JObject, string> replyTo)
        {
            // Local-preparation actions are answered on the WPF dispatcher without touching the
            // Revit API. Any exception inside becomes an error reply.
            if (LocalPreparationPolicy.Allows(action))
            {
                Action reply = () =>
                {
                    try
                    {
                        replyTo?.Invoke(
                            FentaRelHubCommand.LocalNavisPreparationState(action, payload),
                            null);
                    }
                    catch (Exception ex) { try { replyTo?.Invoke(null, ex.Message); } catch { } }
                };
                // The reply runs inline when already on the UI thread; otherwise it is posted to
                // the dispatcher.
                if (Dispatcher.CheckAccess()) reply();
                else Dispatcher.BeginInvoke(reply);
                return true;
            }

            if (!string.Equals(action, "hub/open-panel", StringComparison.Ordinal))
                return false;

            var navigationKind = PanelNavigationPolicy.Evaluate(
                action,
                (string)payload?["path"],
                (string)payload?["tool"],
                out var section,
                out var targetTool);

            // Returning false sends these actions down the normal queue so the Revit handler
            // answers them.
            if (navigationKind == PanelNavigationKind.NotNavigation ||
                navigationKind == PanelNavigationKind.ApiRequired)
                return false;

            Action open = () =>
            {
                try
                {
                    // Only a Popup result opens a window. Other results reply ok:false with a
                    // message chosen by kind.
                    var opened = navigationKind == PanelNavigationKind.Popup &&
                        OpenPanel(section, _revitOwnerHwnd, targetTool);
                    var error = opened
                        ? (string)null
                        : navigationKind == PanelNavigationKind.Invalid
                            ? "Choose a known FentaRel tool."
                            : "The tool window could not open. Please try again.";
                    // The outer error argument stays null, so the page receives ok:true at
                    // envelope level and reads the outcome from data.ok and data.error.
                    replyTo?.Invoke(
                        new JObject
                        {
                            ["ok"] = opened,
                            ["section"] = section,
                            ["error"] = error
                        },
                        null);
                }
                catch (Exception ex)
                {
                    try { replyTo?.Invoke(null, "The tool window could not open: " + ex.Message); }
                    catch { }
                }
            };

            if (Dispatcher.CheckAccess())
                open();
            else
                Dispatcher.BeginInvoke(open);
            return true;
        }

        /// <summary>
        /// Broadcasts a fire-and-forget event to BOTH the Hub's embedded WebView
        /// AND Properties' embedded WebView (via UIThreadBridge). Each consumer's
        /// React app filters by event name — ready / state-changed /
        /// selection-changed go to Hub, properties/selection-changed and
        /// commands/* go to Properties.
        /// </summary>
        public void EmitEvent(string action, JObject payload = null)
        {
            Action<JObject, string> respond = (data, error) =>
                BroadcastEvent(action, data, error);

            if (string.Equals(action, "properties/selection-changed", StringComparison.Ordinal))
            {
                var now = DateTime.UtcNow.Ticks;
                // While a selection push is in flight, arrivals inside the
                // throttle window are dropped. The in-flight flag is cleared by
                // the reply; past the window a push goes through regardless.
                var first = System.Threading.Interlocked.CompareExchange(ref _selPushQueued, 1, 0);
                // Drops the push only when one is already in flight and the last queued push is
                // under 5 s old. SelPushThrottleTicks is 50,000,000 ticks of 100 ns, which is 5 s.
                // A push 6 s after a stuck one still goes through and restarts the window.
                if (first != 0 &&
                    (now - System.Threading.Interlocked.Read(ref _selPushQueuedTicks)) < SelPushThrottleTicks)
                    return;
                // The timestamp is updated only for pushes that are actually queued. Dropped
                // arrivals do not extend the window.
                System.Threading.Interlocked.Exchange(ref _selPushQueuedTicks, now);

                respond = (data, error) =>
                {
                    // Clearing the flag in the reply reopens the gate as soon as the main thread
                    // has answered, not when the 5 s window expires.
                    System.Threading.Interlocked.Exchange(ref _selPushQueued, 0);
                    BroadcastEvent(action, data, error);
                };
            }

            // Id stays null so both consumers skip their reply path and just dispatch as inbound events.
            _bridgeQueue.Enqueue(new PendingBridgeRequest
            {
                Id = null,
                Action = action,
                Payload = payload ?? new JObject(),
                ReplyTo = respond
            });
            // Events are fire-and-forget. A failed Raise leaves the event queued with no reply to
            // the caller.
            try { _externalEvent?.Raise(); } catch { }
        }

        private void BroadcastEvent(string eventName, JObject data, string error)
        {
            // Serialise once so every WebView gets an independent copy
            // and there's no shared-JObject mutation race across the
            // WebView2 message pumps (PostWebMessageAsJson is async).
            var json = new JObject
            {
                ["type"] = "event",
                ["event"] = eventName,
                ["data"] = data,
                ["error"] = error
            }.ToString(Formatting.None);

            PostEventJson(json);

            // The Properties pane and every open tool popup get the same event.
            try
            {
                // Each consumer is wrapped in its own try, so a torn-down Properties pane or popup
                // does not stop delivery to the others.
                FentaRelPropertiesPane.InstanceOrNull?.PostEventJson(json);
            }
            catch { }
            try
            {
                PanelWindow.PostEventJsonToAll(json);
            }
            catch { }
        }

        // PostWebMessageAsJson is thread-safe on WebView2 (COM STA marshalling, async to the renderer).
        internal void PostEventJson(string json)
        {
            try { _webView?.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
        }

        /// <summary>
        /// Open a FentaRel tool in its own popup window. Section is the same
        /// string used by the embedded hub shell's hash route (#/rack-settings,
        /// #/hanger-settings) — React already knows how to render either
        /// standalone or inside the shell. Each tool gets its own top-level
        /// HostWindow; the hub shell and other tool popups stay separate.
        /// </summary>
        public bool OpenPanel(string section, nint revitMainHwnd, string initialTool = null)
        {
            if (string.IsNullOrEmpty(section)) return false;
            if (revitMainHwnd != IntPtr.Zero) _revitOwnerHwnd = revitMainHwnd;
            // "properties" shows the native dockable pane when Revit can supply it. Only a missing
            // pane or an exception falls through to a popup.
            if (string.Equals(section, "properties", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var pane = (_uiapp ?? App.SharedUIApp)?.GetDockablePane(FentaRelPropertiesPane.PaneId);
                    if (pane != null)
                    {
                        pane.Show();
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Native dockable Properties can fail; fall back to a popup.
                }
            }
            // If a popup for this section is already open AND ALIVE, just
            // re-activate it. Entries are keyed by section, so one whose window
            // was never removed (a show/loaded/activate failure) would wedge its
            // tool until restart; only a live entry short-circuits.
            if (_openPanels.TryGetValue(section, out var existing) && existing != null)
            {
                var alive = false;
                // An entry counts as live only if its window is both loaded and visible. Any
                // exception while reading those properties counts as dead.
                try { alive = existing.IsLoaded && existing.IsVisible; }
                catch { alive = false; }

                if (alive)
                {
                    try
                    {
                        // The existing window switches to the requested tool before it is brought
                        // to the front.
                        existing.SelectTool(initialTool);
                        existing.Activate();
                        existing.Focus();
                        FentaRel.UI.WebViewEnv.Log($"OpenPanel({section}): existing popup activated");
                        return true;
                    }
                    catch (Exception exFocus)
                    {
                        FentaRel.UI.WebViewEnv.Log($"OpenPanel({section}): activate failed ({exFocus.Message}); recreating");
                        // fall through — recreate replaces the dead entry
                    }
                }
                else
                {
                    FentaRel.UI.WebViewEnv.Log($"OpenPanel({section}): stale popup entry (not loaded/visible); recreating");
                }

                // Drop the dead/failed entry so the check above can never
                // short-circuit forever, then build a fresh popup.
                try { _openPanels.Remove(section); } catch { }
            }
            try
            {
                var panel = new PanelWindow(section, revitMainHwnd, initialTool);
                // Closing the window removes its entry, so the next open for this section creates
                // a new popup.
                panel.Closed += (_, __) => { try { _openPanels.Remove(section); } catch { } };
                // The entry is stored before Show, so a Show failure is handled by the removal in
                // the catch below.
                _openPanels[section] = panel;
                panel.Show();
                FentaRel.UI.WebViewEnv.Log($"OpenPanel({section}): popup created and shown (owner hwnd {(revitMainHwnd == IntPtr.Zero ? "none" : revitMainHwnd.ToString("X"))})");
                return true;
            }
            catch (Exception exOpen)
            {
                // A throw before Show() leaves no window behind; do not cache
                // the failed entry or every later hub request short-circuits to
                // an activation of a window that never appeared.
                FentaRel.UI.WebViewEnv.Log($"OpenPanel({section}): FAILED before the popup could show: {exOpen}");
                // If the constructor or Show throws, no entry is left behind for the alive check
                // to find.
                try { _openPanels.Remove(section); } catch { }
                return false;
            }
        }

        // ---------- thread-safe reply helpers ----------

        private void PostReply(string id, JObject data, string error)
        {
            try
            {
                var result = new JObject
                {
                    ["id"] = id,
                    ["ok"] = (error == null),
                    ["data"] = data,
                    ["error"] = error,
                };
                // The null-conditional calls make replies after teardown a silent no-op.
                _webView?.CoreWebView2?.PostWebMessageAsJson(result.ToString(Formatting.None));
            }
            catch { /* pane torn down */ }
        }

        // Reply from the Main thread — marshal via simple Post (WebView2 async)
        private void ReplyViaSelf(string id, JObject data, string error)
        {
            PostReply(id, data, error);
        }

        // ---------- default message handler ----------

        private static JObject DefaultHandler(UIApplication app, string action, JObject payload)
        {
            var doc = app?.ActiveUIDocument?.Document;
            var uiDoc = app?.ActiveUIDocument;
            return FentaRelHubCommand.Route(doc, uiDoc, action, payload);
        }

        public delegate JObject MessageHandler(UIApplication uiapp, string action, JObject payload);

        /// <summary>
        /// Actions that need a live Revit session. A null uiapp there must become
        /// the untouched shape the page renders against — {}, default tabs — so
        /// the failure stays on its own action and the relay serves the rest.
        /// </summary>
        private static bool IsAppDependent(string action)
        {
            // "ready" is the only action that never needs a live session; every other action is
            // treated as session-dependent.
            if (action == "ready") return false;
            return true; // documents, selection, element data, headless
        }

        /// <summary>
        /// Per-action shape for an unanswerable request. Defaults to {ok:true}.
        ///
        /// Spool and company-settings answer ok/available false: the page gates
        /// its controls on `available === true` and announces `ok === false`.
        /// </summary>
        private static JObject EmptyShapeFor(string action)
        {
            // The Sheet Manager is active-session work and has its own typed
            // unavailable state.
            if (action.StartsWith("sheets/", StringComparison.Ordinal) && action != "sheets/load")
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "Sheet Manager needs an active Revit session. Open a project and try again."
                };

            switch (action)
            {
                case "rack-settings/load":
                    return new JObject { ["rules"] = new JArray(),
                                         ["availableStruts"] = new JArray(),
                                         ["availableClamps"] = new JArray() };
                case "hanger-settings/load":
                    return new JObject { ["rules"] = new JArray(),
                                         ["loadedServices"] = new JArray(),
                                         ["availableFamilies"] = new JArray() };
                case "fab-tags/load":
                    return new JObject { ["selectionCount"] = 0,
                                         ["activeViewName"] = "—",
                                         ["activeViewScale"] = 0,
                                         ["services"] = new JArray(),
                                         ["families"] = new JArray(),
                                         ["presets"] = new JArray() };
                // These actions answer available:false, which the page uses to disable their
                // controls.
                case "spool/load":
                case "spool/run":
                case "beacon/company-settings":
                    return new JObject
                    {
                        ["ok"] = false,
                        ["available"] = false,
                        ["error"] = "The native operation is unavailable. Check the Revit connection and retry."
                    };
                case "spool-manager/load":
                    return new JObject { ["spools"] = new JArray() };
                case "clash/load":
                    return new JObject
                    {
                        ["runs"] = new JArray(),
                        ["clashes"] = new JArray()
                    };
                case "sheets/load":
                    return new JObject { ["sheets"] = new JArray(), ["templates"] = new JArray() };
                case "kits/load":
                    // kits/load reports ok:true with empty lists and an empty fabConfig string.
                    return new JObject { ["ok"] = true, ["fabConfig"] = "",
                                         ["kits"] = new JArray(), ["services"] = new JArray(), ["rfaFamilies"] = new JArray() };
                default:
                    // Unlisted actions get a bare {ok:true}.
                    return new JObject { ["ok"] = true };
            }
        }

        // ---------- web UI build missing → fallback page ----------

        private static string MissingDistHtml(string expectedDir)
        {
            // The expected path is HTML-encoded before it is inserted into the page markup.
            return @"
<!doctype html><html><head><meta charset='utf-8'><title>FentaRel</title>
<style>
body{margin:0;font:14px/1.5 'Segoe UI',sans-serif;background:#0b0f17;color:#e6ebf5;display:grid;place-items:center;height:100vh;padding:32px;box-sizing:border-box;}
.box{max-width:560px;text-align:left;background:#161c2a;border:1px solid #262f47;border-radius:14px;padding:24px;}
h1{margin:0 0 8px;font-size:18px;color:#5b8cff}
code{background:#0b0f17;padding:2px 6px;border-radius:4px;font-size:12px;color:#9aa3b8}
</style></head><body><div class='box'>
<h1>WebUI assets not found</h1>
<p>FentaRel couldn't locate the React build. Expected at:</p>
<p><code>" + System.Net.WebUtility.HtmlEncode(expectedDir) + @"</code></p>
<p>Run <code>npm run build</code> in <code>webui/</code>, then re-run <code>Install-Machine.ps1</code>.</p>
</div></body></html>";
        }

        // ---------- simple request envelope ----------

        private sealed class PendingBridgeRequest
        {
            public string Id;
            public string Action;
            public JObject Payload;
            public Action<JObject, string> ReplyTo;
            public Action<int, string, string> PostProgress;
        }

        /// <summary>
        /// Runs queued bridge requests on the Revit API thread when this pane's
        /// ExternalEvent is raised.
        /// </summary>
        private sealed class ApiContextEventHandler : IExternalEventHandler
        {
            private readonly FentaRelPane _pane;

            public ApiContextEventHandler(FentaRelPane pane)
            {
                _pane = pane;
            }

            /// <summary>
            /// Revit calls Execute on its API thread after Raise, which is the only place the queue
            /// is drained.
            /// </summary>
            public void Execute(UIApplication app) => _pane.DispatchPendingRequests(app);

            public string GetName() => "FentaRel WebView Bridge";
        }
    }
}
