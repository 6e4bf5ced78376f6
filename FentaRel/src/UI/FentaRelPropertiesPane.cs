using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    /// <summary>
    /// Dockable pane showing the web UI's properties panel. Its requests go through the main
    /// pane's queue (EnqueueRequest), so they run on Revit's thread like every hub request; the
    /// main pane forwards its events here.
    /// </summary>
    public class FentaRelPropertiesPane : Page, IDockablePaneProvider
    {
        /// <summary>
        /// Revit identifies the dockable pane by this GUID. It must stay constant for the pane to
        /// be found and its docking state restored.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("F0F0FAB0-2222-4F0F-A000-FAB000000002"));

        private static FentaRelPropertiesPane _instance;
        /// <summary>
        /// The pane is a single shared instance, created on first access.
        /// </summary>
        public static FentaRelPropertiesPane Instance => _instance ?? (_instance = new FentaRelPropertiesPane());

        /// <summary>
        /// The instance if one was created; event forwarding never creates the pane.
        /// </summary>
        internal static FentaRelPropertiesPane InstanceOrNull => _instance;

        private readonly WebView2 _webView;
        private bool _coreReady;
        private bool _coreInitializing;

        private FentaRelPropertiesPane()
        {
            _webView = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
            UiThemeService.RegisterWebView(_webView);
            Content = _webView;
            Background = UiThemeService.Brush("#FFFFFF", "#203345");
            Loaded += async (_, __) => await EnsureCoreAsync();
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            // Starts floating and hidden; Revit remembers where the user docks it.
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Floating
            };
            data.VisibleByDefault = false;
        }

        internal void PostEventJson(string json)
        {
            // Before the page is ready there is nobody to receive the event.
            if (!_coreReady) return;
            try { _webView?.CoreWebView2?.PostWebMessageAsJson(json); }
            catch { }
        }

        private async Task EnsureCoreAsync()
        {
            // A second Loaded while initialisation is still awaiting must not start another pass.
            if (_coreReady || _coreInitializing) return;
            _coreInitializing = true;
            try
            {
                var env = await WebViewEnv.GetAsync();
                await _webView.EnsureCoreWebView2Async(env);
                var core = _webView.CoreWebView2;

                var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory;
                var webuiDir = Path.Combine(assemblyDir, "webui-dist");
                if (Directory.Exists(webuiDir))
                    core.SetVirtualHostNameToFolderMapping("fentarel.local", webuiDir, CoreWebView2HostResourceAccessKind.Allow);

                core.WebMessageReceived += OnWebMessage;
                WebUiLocator.Harden(core);
                core.Settings.IsStatusBarEnabled = false;
                await UiThemeService.PrepareWebViewAsync(_webView);

                // ?v=tick cache-busts on every open.
                await WebUiLocator.NavigateAsync(core,
                    "?panel=properties&v=" + DateTime.UtcNow.Ticks,
                    webuiDir,
                    () => "<!doctype html><html><body style='font:14px Segoe UI,sans-serif;padding:24px'>" +
                          "FentaRel couldn't locate the web UI build at " + WebUtility.HtmlEncode(webuiDir) + ".</body></html>");
                _coreReady = true;
            }
            catch (Exception ex)
            {
                WebViewEnv.Log("FentaRelPropertiesPane init failed: " + ex);
            }
            finally
            {
                _coreInitializing = false;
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

            string body;
            try { body = e.TryGetWebMessageAsString(); }
            catch { body = e.WebMessageAsJson; }
            if (string.IsNullOrWhiteSpace(body)) return;

            string id = "?";
            try
            {
                var msg = JObject.Parse(body);
                id = (string)msg["id"] ?? "?";
                var requestId = id;
                FentaRelPane.Instance.EnqueueRequest(requestId, (string)msg["action"] ?? "?",
                    msg["payload"] as JObject ?? new JObject(),
                    (data, error) => PostReply(requestId, data, error));
            }
            catch (Exception ex)
            {
                PostReply(id, null, "bridge parse: " + ex.Message);
            }
        }

        private void PostReply(string id, JObject data, string error)
        {
            try
            {
                var reply = new JObject { ["id"] = id, ["ok"] = error == null, ["data"] = data, ["error"] = error };
                _webView?.CoreWebView2?.PostWebMessageAsJson(reply.ToString(Formatting.None));
            }
            catch { }
        }
    }
}
