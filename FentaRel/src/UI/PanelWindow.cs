/*
 * Hosts one section of the bundled web UI in its own top-level window. When the window loads it
 * brings up a WebView2 core, trying up to three times, then sets up the host mappings, the message
 * bridge and the navigation. Each page message from a trusted source is parsed and enqueued on
 * FentaRelPane.Instance, and replies and progress updates go back as JSON keyed by the request id.
 * Four preview owners see every reply, together with the generation read when the request arrived;
 * ending an owner enqueues a cancel or cleanup request. A static registry, keyed by section and
 * ignoring case, lets static helpers resize a live window, import a size into it or broadcast to
 * all windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    // Standalone panel host window for one section of the web UI.
    //
    // Window characteristics:
    //   • ShowInTaskbar = true.
    //   • Owner = Revit's main window handle, so it stays above Revit in z-order.
    //   • Placement is handled by NativeWindowPlacement; each section has its
    //     own preferred size used as the default.
    //
    // Behavior:
    //   • Opens with WebView2 already initialised.
    //   • Content navigates to the virtual-host mapping of the webui-dist folder.
    //   • WebMessage bridge: page posts { id, action, payload } → request is
    //     enqueued on FentaRelPane → reply { id, ok, data, error }.

    public class PanelWindow : Window
    {
        /// <summary>
        /// ReplaceWebViewControl swaps this field on each retry, so code that must keep working on
        /// one control reads it once into a local, as ConfigureCoreAsync does.
        /// </summary>
        private WebView2 _webView;
        private readonly string _section;
        /// <summary>
        /// Holds only a tool that IsSupportedTool accepts for this section; ConfigureCoreAsync
        /// reads it when it builds the first URL.
        /// </summary>
        private string _initialTool;
        /// <summary>
        /// Set only at the end of ConfigureCoreAsync, after navigation has been awaited; until then
        /// SelectTool just records the tool so that it goes into the URL.
        /// </summary>
        private bool _coreReady;
        /// <summary>
        /// Stops a second Loaded event from starting a parallel initialisation while one is still
        /// awaiting.
        /// </summary>
        private bool _coreInitializing;
        /// <summary>
        /// Set by the Closed handler and checked after awaits, so startup can stop quietly instead
        /// of configuring or warning about a dead window.
        /// </summary>
        private bool _closed;
        private readonly ClashPreviewOwner _clashPreviewOwner;
        private readonly TrapezePreviewOwner _trapezePreviewOwner;
        private readonly RiserPreviewOwner _riserPreviewOwner;
        private readonly ConduitAssemblyPreviewOwner _conduitAssemblyPreviewOwner;
        private readonly NativeWindowPlacement _placement;

        // Default preferred sizes per section. Uniform 1080×760 for now.
        private static readonly Dictionary<string, (int W, int H)> PreferredSizes =
            new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase)
        {
            // A section missing from this table gets the same 1080×760 fallback in the
            // constructor.
            ["sheets"] = (1080, 760),
            ["spool-items"] = (1080, 760),
            ["clash"] = (1080, 760),
        };

        public PanelWindow(string section, IntPtr revitMainHwnd, string initialTool = null)
        {
            // A null section becomes the empty string, which is then the registry key and gives
            // the title "Hub".
            _section = section ?? "";
            // Pairs that don't match are dropped: ("sheets", "assembly") is kept, while ("sheets",
            // "numbers") gives null.
            _initialTool = IsSupportedTool(_section, initialTool) ? initialTool : null;
            // Each cancel request gets a fresh id and passes null for both the reply and progress
            // callbacks, so nothing is posted back to the page.
            _clashPreviewOwner = new ClashPreviewOwner(sessionId =>
            {
                FentaRelPane.Instance.EnqueueRequest(
                    Guid.NewGuid().ToString("N"),
                    "clash/resolver/cancel",
                    new JObject { ["sessionId"] = sessionId },
                    null,
                    null);
            });
            _trapezePreviewOwner = new TrapezePreviewOwner(sessionId =>
            {
                FentaRelPane.Instance.EnqueueRequest(
                    Guid.NewGuid().ToString("N"),
                    "rack/coordinate-cancel",
                    new JObject { ["sessionId"] = sessionId },
                    null,
                    null);
            });
            _conduitAssemblyPreviewOwner = new ConduitAssemblyPreviewOwner(payload =>
            {
                FentaRelPane.Instance.EnqueueRequest(
                    Guid.NewGuid().ToString("N"),
                    "conduit-racks/assembly-cleanup-owner",
                    payload,
                    null,
                    null);
            });
            // Only the conduit assembly preview also ends on Unloaded; the other three end on
            // navigation and on Closed.
            Unloaded += (_, __) => _conduitAssemblyPreviewOwner.End();
            _riserPreviewOwner = new RiserPreviewOwner((scanId, documentKey) =>
            {
                FentaRelPane.Instance.EnqueueRequest(
                    Guid.NewGuid().ToString("N"),
                    "clash/risers/cancel",
                    new JObject { ["scanId"] = scanId, ["documentKey"] = documentKey },
                    null,
                    null);
            });

            Title = "FentaRel — " + Humanize(_section);

            // The lookup ignores case, so "Clash" matches "clash".
            var size = PreferredSizes.TryGetValue(_section, out var s) ? s : (W: 1080, H: 760);
            Width = size.W;
            Height = size.H;
            MinWidth = 640;
            MinHeight = 420;
            ShowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Background = UiThemeService.Brush("#FFFFFF", "#203345");
            // The preferred size is passed as the default along with the minimums;
            // WindowStartupLocation.Manual leaves positioning to this placement object.
            _placement = new NativeWindowPlacement(
                this, _section, revitMainHwnd, size.W, size.H, MinWidth, MinHeight);

            // The indexer replaces any window already registered for this section, so lookups
            // reach the newest one.
            _live[_section] = this;
            Closed += (_, __) =>
            {
                _closed = true;
                _clashPreviewOwner.End();
                _trapezePreviewOwner.End();
                _riserPreviewOwner.End();
                _conduitAssemblyPreviewOwner.End();
                // The removal's exception is swallowed so that closing always finishes.
                try { _live.Remove(_section); } catch { }
            };

            _webView = new WebView2
            {
                DefaultBackgroundColor = Color.White,
            };
            // The control is registered with the theme service before it becomes the content, and
            // retries do the same for each replacement control.
            UiThemeService.RegisterWebView(_webView);
            Content = _webView;

            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                // The owner is set through the interop helper because revitMainHwnd is a raw
                // handle, not a WPF Window.
                helper.Owner = revitMainHwnd;
            }
            catch { /* not fatal — panel just won't be Revit's owned child */ }

            // Startup is tied to Loaded; the retry loop later uses IsLoaded to notice that the
            // window has gone away.
            Loaded += async (_, __) => await EnsureCoreAsync();
        }

        // Resize a live PanelWindow by section.
        public static bool ResizeSection(string section, int width, int height)
        {
            // Zero or negative sizes are refused before the lookup.
            if (width <= 0 || height <= 0) return false;
            if (!_live.TryGetValue(section ?? "", out var win) || win == null) return false;
            try
            {
                // Invoke runs the resize on the window's UI thread and blocks the caller until it
                // is done; any exception, including one from the resize, returns false.
                win.Dispatcher.Invoke(() => win._placement.Resize(width, height));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Passes the web view's zoom factor and the size of the window chrome (window size minus
        /// web view size, floored at 0) to the placement. For example, a window 1080 wide with a
        /// 1064-wide view gives 16.
        /// </summary>
        internal static bool ImportLegacySize(string section, double width, double height)
        {
            if (!_live.TryGetValue(section ?? "", out var win) || win == null)
                return false;
            try
            {
                return win.Dispatcher.Invoke(() =>
                {
                    // Refuses when the window is closed, not loaded or not yet measured, because
                    // the chrome sizes above would be meaningless.
                    if (win._closed || win._webView == null || !win.IsLoaded ||
                        win._webView.ActualWidth <= 0)
                        return false;
                    return win._placement.ImportLegacySize(
                        width,
                        height,
                        win._webView.ZoomFactor,
                        Math.Max(0, win.ActualWidth - win._webView.ActualWidth),
                        Math.Max(0, win.ActualHeight - win._webView.ActualHeight));
                });
            }
            catch { return false; }
        }

        /// <summary>
        /// Tools the section doesn't support are ignored. Before the core is ready the tool is only
        /// stored; afterwards an open event is posted to the running page.
        /// </summary>
        internal void SelectTool(string tool)
        {
            if (!IsSupportedTool(_section, tool)) return;
            _initialTool = tool;
            if (!_coreReady) return;
            try
            {
                // IsSupportedTool has already limited the section to "sheets" or "spool-items", so
                // the ternary covers both cases.
                _webView?.CoreWebView2?.PostWebMessageAsJson(new JObject
                {
                    ["type"] = "event",
                    ["event"] = _section == "sheets"
                        ? "assembly-sheets/open"
                        : "spool-items/open",
                    ["data"] = new JObject { ["tool"] = tool },
                }.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        private static bool IsSupportedTool(string section, string tool)
        {
            return (section == "sheets" && tool == "assembly") ||
                   (section == "spool-items" && tool == "numbers");
        }

        /// <summary>
        /// Copies the registry first so the loop runs over a fixed list. A failed copy drops the
        /// broadcast, and a failure on one window doesn't stop the rest; windows whose core isn't
        /// up are skipped by the null chain.
        /// </summary>
        internal static void PostEventJsonToAll(string json)
        {
            List<PanelWindow> snapshot;
            try { snapshot = new List<PanelWindow>(_live.Values); }
            catch { return; }
            foreach (var win in snapshot)
            {
                try { win?._webView?.CoreWebView2?.PostWebMessageAsJson(json); }
                catch { }
            }
        }

        // Registry of live windows by section, used for ResizeSection lookups.
        // Cleared on Closed.
        private static readonly Dictionary<string, PanelWindow> _live =
            new Dictionary<string, PanelWindow>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Wraps the retry loop. A failure from a window that is already closed is only logged; any
        /// other failure is logged, shown to the user, and then the window is closed.
        /// </summary>
        private async Task EnsureCoreAsync()
        {
            if (_coreInitializing) return;
            _coreInitializing = true;
            try
            {
                await EnsureCoreInnerAsync();
            }
            catch (Exception ex)
            {
                if (_closed)
                {
                    WebViewEnv.Log("PanelWindow(" + _section + ") init stopped: window closed during startup: " + ex.Message);
                    return;
                }
                WebViewEnv.Log("PanelWindow(" + _section + ") init failed: all three controller attempts failed: " + ex);
                MessageBox.Show(
                    "FentaRel couldn't start its browser view. All three attempts failed (shared profile twice, then an isolated per-process profile).\n\n" +
                    ex.Message + "\n\nDetails: %APPDATA%\\FentaRel\\logs\\webview-host.log",
                    "FentaRel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Closing triggers the Closed handler, which ends the previews and unregisters the
                // window.
                try { Close(); } catch { }
            }
            finally
            {
                // Cleared in finally so a later Loaded can try again after a quiet return or a
                // failure.
                _coreInitializing = false;
            }
        }

        /// <summary>
        /// Attempts 1 and 2 use the shared environment and attempt 3 the isolated one. The
        /// exception filter catches only attempts 1 and 2, so an exception from attempt 3
        /// propagates to EnsureCoreAsync.
        /// </summary>
        private async Task EnsureCoreInnerAsync()
        {
            if (_coreReady) return;

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // A control whose initialisation failed is not reused; each retry starts on a
                    // fresh control.
                    if (attempt > 1) ReplaceWebViewControl();
                    CoreWebView2Environment env;
                    if (attempt < 3)
                        env = await WebViewEnv.GetAsync();
                    else
                        env = await WebViewEnv.GetIsolatedAsync();
                    await _webView.EnsureCoreWebView2Async(env);
                    if (attempt > 1)
                        WebViewEnv.Log("PanelWindow(" + _section + ") controller attempt " + attempt +
                            " succeeded" + (attempt == 3
                                ? " on the isolated per-process environment (degraded: no shared cookies/localStorage)"
                                : " on the shared environment"));
                    // Leaving the loop on success is what lets ConfigureCoreAsync run; a quiet
                    // return from the catch skips it.
                    break;
                }
                catch (Exception ex) when (attempt < 3)
                {
                    WebViewEnv.Log("PanelWindow(" + _section + ") controller attempt " + attempt + " failed: " + ex.Message +
                        (attempt == 1 ? " (retrying)" : " (retrying on isolated environment)"));
                    // Waits 250 ms between attempts, then gives up without an error if the window
                    // closed or unloaded in the meantime.
                    await Task.Delay(250);
                    if (_closed || !IsLoaded)
                    {
                        WebViewEnv.Log("PanelWindow(" + _section + ") closed during controller retry, giving up quietly");
                        return;
                    }
                }
            }

            // Closing can happen during the final await, so the window is checked again before
            // configuring.
            if (_closed) return;

            await ConfigureCoreAsync();
        }

        private void ReplaceWebViewControl()
        {
            // The new control is themed, made the content and laid out before the failed one is
            // disposed, so the window always shows a control. UpdateLayout puts the new control in
            // the layout before the next EnsureCoreWebView2Async.
            var failed = _webView;
            var next = new WebView2 { DefaultBackgroundColor = Color.White };
            UiThemeService.RegisterWebView(next);
            _webView = next;
            try { Content = next; } catch { }
            try { UpdateLayout(); } catch { }
            try { failed?.Dispose(); } catch (Exception ex) {
                WebViewEnv.Log("PanelWindow(" + _section + ") dispose of failed WebView2 control threw: " + ex.Message);
            }
        }

        private async Task ConfigureCoreAsync()
        {
            // Reads the field once so that setup and PrepareWebViewAsync below act on the same
            // control.
            var control = _webView;
            CoreWebView2 core = null;
            try { core = control?.CoreWebView2; } catch { }
            if (core == null)
            {
                WebViewEnv.Log("PanelWindow(" + _section + ") core unavailable after controller init, skipping setup");
                return;
            }

            // Uses the directory of the executing assembly, or the current directory when that is
            // null.
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                              ?? Environment.CurrentDirectory;
            var webuiDir = Path.Combine(assemblyDir, "webui-dist");

            // fentarel.local — the bundled web UI build.
            try
            {
                // Maps the folder only when it exists; otherwise NavigateAsync still gets webuiDir
                // and the fallback HTML delegate.
                if (Directory.Exists(webuiDir))
                    core.SetVirtualHostNameToFolderMapping(
                        "fentarel.local",
                        webuiDir,
                        CoreWebView2HostResourceAccessKind.Allow);
            }
            catch (Exception ex)
            {
                WebViewEnv.Log("PanelWindow(" + _section + ") fentarel.local mapping failed: " + ex.Message);
            }

            // Only map an EXISTING folder: SetVirtualHostNameToFolderMapping
            // throws on a missing path, and the shared network root for the
            // Detail Library can be offline.
            try
            {
                if (Directory.Exists("O:\\Database\\Detail Library"))
                    core.SetVirtualHostNameToFolderMapping(
                        "detail-lib.local",
                        "O:\\Database\\Detail Library",
                        CoreWebView2HostResourceAccessKind.Allow);
            }
            catch { /* root unavailable — Detail Library preview simply won't resolve */ }
            // fentarel-user.local — user-supplied branding folder.
            try {
                var brandingUp = Path.Combine(App.UserDataDir, "branding");
                // CreateDirectory does nothing when the folder already exists, and it guarantees
                // the mapping below gets an existing path.
                Directory.CreateDirectory(brandingUp);
                core.SetVirtualHostNameToFolderMapping(
                    "fentarel-user.local",
                    brandingUp,
                    CoreWebView2HostResourceAccessKind.Allow);
            } catch { }

            // The bridge handler is attached before navigation, so the first page can post
            // requests as soon as it loads.
            core.WebMessageReceived += OnWebMessage;
            // Any navigation, including a reload, ends all four previews, because the page that
            // owned them is being replaced.
            core.NavigationStarting += (_, __) =>
            {
                _clashPreviewOwner.End();
                _trapezePreviewOwner.End();
                _riserPreviewOwner.End();
                _conduitAssemblyPreviewOwner.End();
            };

            // Harden the browsing surface via WebUiLocator.Harden. DevTools
            // stays enabled.
            try
            {
                WebUiLocator.Harden(core);
            }
            catch (Exception ex) { WebViewEnv.Log("PanelWindow(" + _section + ") Harden failed: " + ex.Message); }
            try
            {
                // Set after Harden, so these three values replace whatever Harden set for them.
                core.Settings.AreDevToolsEnabled = true;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
            }
            catch { }

            // Theme and layout preparation are awaited before navigation so the first page load
            // can rely on them.
            await UiThemeService.PrepareWebViewAsync(control);
            await PanelLayoutFile.PrepareAsync(core);

            // ?v=tick cache-busts on every panel open.
            var cacheBuster = System.DateTime.UtcNow.Ticks.ToString();
            // For section "spool-items" with tool "numbers" the query is
            // "?panel=spool-items&v=<ticks>&tool=numbers"; with no tool the tool parameter is left
            // out.
            await WebUiLocator.NavigateAsync(
                core,
                "?panel=" + Uri.EscapeDataString(_section) +
                    "&v=" + cacheBuster +
                    (_initialTool == null ? "" : "&tool=" + Uri.EscapeDataString(_initialTool)),
                webuiDir,
                () => MissingDistHtml(webuiDir));

            // Reached only after navigation has been awaited; from here SelectTool posts events
            // instead of only storing the tool.
            _coreReady = true;
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Declared outside the try so that each message's reply callback captures that
            // message's own values.
            int previewGeneration;
            string capturedAction;
            int trapezeGeneration;
            int riserGeneration;
            int conduitAssemblyGeneration;
            JObject conduitAssemblyPayload;
            // The bridge dispatches document mutations; only trusted sources
            // may address it.
            try
            {
                // Messages from any other source are dropped without a reply; an exception from
                // the check drops the message too.
                if (!WebUiLocator.IsTrustedSource(e.Source))
                {
                    return;
                }
            }
            catch { return; }
            string body;
            // TryGetWebMessageAsString throws when the page posted a non-string value, so the
            // message's JSON text is used instead.
            try { body = e.TryGetWebMessageAsString(); }
            catch { body = e.WebMessageAsJson; }
            if (string.IsNullOrWhiteSpace(body)) return;

            // The "?" placeholders let a parse failure still produce a reply, using the id when it
            // was read before the failure.
            string requestId = "?";
            string action = "?";
            try
            {
                var msg = JObject.Parse(body);
                requestId = (string)msg["id"] ?? "?";
                action = (string)msg["action"] ?? "?";
                // A missing payload, or one that isn't an object, becomes an empty object.
                var payload = msg["payload"] as JObject ?? new JObject();

                // PrepareRequest sees the payload before CaptureRequest keeps its copy and before
                // the request is enqueued.
                _conduitAssemblyPreviewOwner.PrepareRequest(action, payload);
                conduitAssemblyPayload = ConduitAssemblyPreviewOwner.CaptureRequest(
                    action, payload);
                var capturedId = requestId;
                capturedAction = action;
                // Each owner's generation is read when the request arrives and handed back with
                // the reply, so the owner can compare it with its generation at reply time.
                previewGeneration = _clashPreviewOwner.Generation;
                trapezeGeneration = _trapezePreviewOwner.Generation;
                riserGeneration = _riserPreviewOwner.Generation;
                conduitAssemblyGeneration = _conduitAssemblyPreviewOwner.Generation;

                // The reply callback passes the result to all four preview owners before posting
                // the reply to the page; progress is forwarded under the same id.
                FentaRelPane.Instance.EnqueueRequest(capturedId, action, payload,
                    (data, error) =>
                    {
                        _clashPreviewOwner.ObserveReply(
                            previewGeneration,
                            capturedAction,
                            data);
                        _trapezePreviewOwner.ObserveReply(
                            trapezeGeneration,
                            capturedAction,
                            data);
                        _riserPreviewOwner.ObserveReply(
                            riserGeneration,
                            capturedAction,
                            data);
                        _conduitAssemblyPreviewOwner.ObserveReply(
                            conduitAssemblyGeneration,
                            capturedAction,
                            conduitAssemblyPayload,
                            data);
                        PostReply(capturedId, data, error);
                    },
                    (pct, phase, detail) => PostProgressMessage(capturedId, pct, phase, detail));
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, from the owners' request hooks or from enqueueing all
                // become an error reply.
                PostReply(requestId, null, "bridge parse: " + ex.Message);
            }
        }

        private void PostReply(string id, JObject data, string error)
        {
            try
            {
                // ok is true only when error is null; data null with error "x" gives ok false.
                var reply = new JObject { ["id"] = id, ["ok"] = error == null, ["data"] = data, ["error"] = error };
                _webView?.CoreWebView2?.PostWebMessageAsJson(reply.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        private void PostProgressMessage(string id, int percent, string phase, string detail)
        {
            try
            {
                // A null phase or detail is sent as an empty string, so the page always gets
                // string fields.
                var progress = new JObject
                {
                    ["type"] = "progress",
                    ["id"] = id,
                    ["percent"] = percent,
                    ["phase"] = phase ?? "",
                    ["detail"] = detail ?? "",
                };
                _webView?.CoreWebView2?.PostWebMessageAsJson(progress.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        /// <summary>
        /// Empty parts are kept, so "a--b" becomes "A  B" with two spaces.
        /// </summary>
        private static string Humanize(string section)
        {
            if (string.IsNullOrEmpty(section)) return "Hub";
            // "spool-items" → "Spool Items"
            var parts = section.Split('-');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0)
                    parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The expected path is HTML-encoded before it goes into the page, so the fallback markup
        /// keeps its structure whatever characters the path has.
        /// </summary>
        private static string MissingDistHtml(string expectedDir)
        {
            return @"
<!doctype html><html><head><meta charset='utf-8'><title>FentaRel</title>
<style>
body{margin:0;font:14px/1.5 'Segoe UI',sans-serif;background:#0b0f17;color:#e6ebf5;display:grid;place-items:center;height:100vh;padding:32px;box-sizing:border-box;}
.box{max-width:560px;text-align:left;background:#161c2a;border:1px solid #262f47;border-radius:14px;padding:24px;}
h1{margin:0 0 8px;font:18px;color:#5b8cff}
code{background:#0b0f17;padding:2px 6px;border-radius:4px;font-size:12px;color:#9aa3b8}
</style></head><body><div class='box'>
<h1>WebUI assets not found</h1>
<p>FentaRel couldn't locate the React build. Expected at:</p>
<p><code>" + WebUtility.HtmlEncode(expectedDir) + @"</code></p>
<p>Run <code>npm run build</code> in <code>webui/</code>, then re-run <code>Install-Machine.ps1</code>.</p>
</div></body></html>";
        }
    }
}
