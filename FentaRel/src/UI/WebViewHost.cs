/*
 * Hosts a web UI inside a WPF window through WebView2 and bridges JSON requests from the page to a
 * C# handler delegate. The constructor only builds the control, and initialization waits for the
 * window's Loaded event. That step gets the shared environment, maps the bundled and branding
 * folders to virtual hosts, subscribes to messages, applies settings and navigates with a
 * cache-busting query. Each page message is parsed into id, action and payload, passed to the
 * handler, and answered with a reply that echoes the id. WindowPlacementPolicy is separate
 * geometry for sizing and clamping a window inside a monitor work area.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI;

/// <summary>
/// Real WPF window whose content is a WebView2 loading the bundled HTML/JS UI.
/// JS &lt;-> C# messages travel over WebView2's native postMessage channel.
/// </summary>
public class WebViewHost : Window
{
    /// <summary>
    /// The returned object becomes the reply's data field, and an exception thrown here becomes the
    /// reply's error text with ok set to false.
    /// </summary>
    public delegate JObject MessageHandler(string action, JObject payload);

    private readonly WebView2 _webView;
    private readonly MessageHandler _handler;
    private readonly string _initialPath;

    public WebViewHost(string title, MessageHandler handler, string initialPath = "")
    {
        // OnWebMessage calls the handler without a null check, so a null handler is rejected here.
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        // A null path becomes empty, so navigation then ends in a bare "#".
        _initialPath = initialPath ?? "";
        Title = title;
        Width = 1180; Height = 760; MinWidth = 880; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = System.Windows.Media.Brushes.White;

        _webView = new WebView2();
        // Solid white behind the page so the native window never shows transparent
        // bleed while the React bundle loads / between route changes.
        _webView.DefaultBackgroundColor = System.Drawing.Color.White;
        Content = _webView;

        // Kick off asynchronous WebView2 initialization once the window is shown.
        Loaded += async (_, __) => await InitializeAsync();
    }

    /// <summary>
    /// The Loaded lambda is async void, so this catch is where initialization failures are logged
    /// and reported, after which the window closes.
    /// </summary>
    private async System.Threading.Tasks.Task InitializeAsync()
    {
        try { await InitializeCoreAsync(); }
        catch (Exception ex)
        {
            WebViewEnv.Log("WebViewHost init failed: " + ex);
            MessageBox.Show(
                "FentaRel couldn't start its browser view.\n\n" + ex.Message +
                "\n\nDetails: %APPDATA%\\FentaRel\\logs\\webview-host.log",
                "FentaRel", MessageBoxButton.OK, MessageBoxImage.Warning);
            try { Close(); } catch { }
        }
    }

    private async System.Threading.Tasks.Task InitializeCoreAsync()
    {
        var env = await WebViewEnv.GetAsync();
        // CoreWebView2 is null until this await completes, so every later use of it depends on
        // this order.
        await _webView.EnsureCoreWebView2Async(env);

        // Host a virtual origin -> bundled webui-dist folder so ES modules + CSS load over http(s).
        var asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                     ?? Environment.CurrentDirectory;
        var webuiDir = Path.Combine(asmDir, "webui-dist");
        // The mapping is skipped when the folder is absent, but NavigateAsync still receives the
        // folder path and a fallback page factory.
        if (Directory.Exists(webuiDir))
        {
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "fentarel.local", webuiDir, CoreWebView2HostResourceAccessKind.Allow);
        }

        // Branding folder served from a separate virtual host so the WebUI can show it
        // inside the window.
        try
        {
            var userBranding = Path.Combine(App.UserDataDir, "branding");
            // Creating the folder first lets the mapping target an existing path, and any failure
            // in this block leaves the window without branding.
            Directory.CreateDirectory(userBranding);
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "fentarel-user.local", userBranding, CoreWebView2HostResourceAccessKind.Allow);
        }
        catch { }

        // The subscription is made before navigation so that messages sent during the first page
        // load reach OnWebMessage.
        _webView.CoreWebView2.WebMessageReceived += OnWebMessage;
        WebUiLocator.Harden(_webView.CoreWebView2);
        _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
        _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        // Browsing data is cleared only when RemoteAvailableAsync returns false, and a failed
        // clear is ignored.
        if (!await WebUiLocator.RemoteAvailableAsync())
        {
            try { await _webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.FileSystems | CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.ServiceWorkers); }
            catch { }
        }

        // Cache-bust the initial load so a freshly rebuilt bundle always renders.
        var ver = DateTime.UtcNow.Ticks.ToString();
        // For example, an initialPath of "settings" navigates with "?v=<current ticks>#settings".
        await WebUiLocator.NavigateAsync(_webView.CoreWebView2, $"?v={ver}#{_initialPath}", webuiDir,
            () => MissingDistHtml(webuiDir));
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from an untrusted source are dropped. If the check itself throws, the message
        // is dropped too.
        try { if (!WebUiLocator.IsTrustedSource(e.Source)) return; } catch { return; }
        // TryGetWebMessageAsString throws when the page posted a non-string value, and the raw
        // JSON text is used in that case.
        string raw;
        try { raw = e.TryGetWebMessageAsString(); }
        catch { raw = e.WebMessageAsJson; }
        if (string.IsNullOrWhiteSpace(raw)) return;
        // These defaults are set before parsing so that a failed parse still replies with an id,
        // which is "?" when the id was never read.
        string id = "?", action = "?";
        try
        {
            var msg = JObject.Parse(raw);
            id = (string?)msg["id"] ?? "?";
            action = (string?)msg["action"] ?? "?";
            // A missing payload, or one that is not a JSON object, becomes an empty object.
            var payload = msg["payload"] as JObject ?? new JObject();

            JObject? data = null;
            string? error = null;
            // Handler exceptions are caught here, so they produce a normal reply with ok false
            // rather than reaching the bridge-parse branch.
            try { data = _handler(action, payload); }
            catch (Exception ex) { error = ex.Message; }

            // Example: a request with id "7" whose handler returns {"x":1} gives
            // {"id":"7","ok":true,"data":{"x":1},"error":null}.
            var response = new JObject
            {
                ["id"] = id,
                ["ok"] = error == null,
                ["data"] = data,
                ["error"] = error,
            };
            // If this post throws, the outer catch sends a "bridge parse" error reply with the
            // same id.
            _webView.CoreWebView2.PostWebMessageAsJson(response.ToString(Newtonsoft.Json.Formatting.None));
        }
        catch (Exception parseEx)
        {
            // Tiny JSON so the request id is present for the matching pending promise.
            var err = new JObject
            {
                ["id"] = id,
                ["ok"] = false,
                ["error"] = "bridge parse: " + parseEx.Message,
            };
            // A failure to send the error reply is ignored, and the page receives nothing for that
            // id.
            try { _webView.CoreWebView2.PostWebMessageAsJson(err.ToString(Newtonsoft.Json.Formatting.None)); }
            catch { }
        }
    }

    /// <summary>Owner the window as a child of the Revit main window and show it modally.</summary>
    public static void ShowDialog(IntPtr revitMainHwnd, string title, MessageHandler handler, string initialPath = "")
    {
        var win = new WebViewHost(title, handler, initialPath);
        try
        {
            // The helper attaches the native owner handle, so the dialog stays above that window
            // and is centered on it.
            var helper = new WindowInteropHelper(win);
            helper.Owner = revitMainHwnd;
        }
        catch { /* fall back to non-owned */ }
        // The call blocks until the window closes, and initialization runs after it is shown.
        win.ShowDialog();
    }

    /// <summary>
    /// The path is HTML-encoded before it is placed in the markup, and the doubled braces are
    /// literal CSS braces inside the interpolated string.
    /// </summary>
    private static string MissingDistHtml(string expectedDir) => $@"
<!doctype html><html><head><meta charset='utf-8'><title>FentaRel</title>
<style>
body{{margin:0;font:14px/1.5 'Segoe UI',sans-serif;background:#0b0f17;color:#e6ebf5;display:grid;place-items:center;height:100vh;padding:32px;box-sizing:border-box;}}
.box{{max-width:560px;text-align:left;background:#161c2a;border:1px solid #262f47;border-radius:14px;padding:24px;}}
h1{{margin:0 0 8px;font-size:18px;color:#5b8cff}}
code{{background:#0b0f17;padding:2px 6px;border-radius:4px;font-size:12px;color:#9aa3b8}}
</style></head><body><div class='box'>
<h1>WebUI assets not found</h1>
<p>FentaRel couldn't locate the React build. Expected at:</p>
<p><code>{WebUtility.HtmlEncode(expectedDir)}</code></p>
<p>Run <code>npm run build</code> in <code>webui/</code>, then re-run <code>Install-Machine.ps1</code>.</p>
</div></body></html>";
}
/// <summary>
/// Pure calculations that turn requested window sizes into pixel bounds inside a work area.
/// </summary>
internal static class WindowPlacementPolicy
{
    internal sealed class Bounds { public int Left, Top, Width, Height; }
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Returns false, with both outputs zero, when any input is non-finite or out of range.
    /// Example: 1000x700 at zoom 1.25 with chrome 16x39 gives 1266x914.
    /// </summary>
    internal static bool TryLegacyOuterSize(double widthCss, double heightCss, double zoom, double chromeWidthDip, double chromeHeightDip, out double widthDip, out double heightDip)
    {
        widthDip = heightDip = 0;
        if (!Finite(widthCss) || !Finite(heightCss) || widthCss < 480 || heightCss < 320 || widthCss > 20000 || heightCss > 20000 || !Finite(zoom) || zoom < .25 || zoom > 5 || !Finite(chromeWidthDip) || !Finite(chromeHeightDip) || chromeWidthDip < 0 || chromeHeightDip < 0 || chromeWidthDip > 160 || chromeHeightDip > 200) return false;
        widthDip = widthCss * zoom + chromeWidthDip;
        heightDip = heightCss * zoom + chromeHeightDip;
        return true;
    }
    /// <summary>
    /// The work area is in pixels, and sizes and offsets are in DIPs scaled by scale. Example: a
    /// work area of 0,0,1920x1040 at scale 1.5 with 1080x760 requested and an 880x560 minimum
    /// yields Left 150, Top 24, Width 1620, Height 992.
    /// </summary>
    internal static Bounds Fit(int workLeft, int workTop, int workWidth, int workHeight, double scale, double widthDip, double heightDip, double minWidthDip, double minHeightDip, double? offsetXDip = null, double? offsetYDip = null)
    {
        if (!Finite(scale) || scale<=0) scale=1;
        workWidth=Math.Max(1,workWidth); workHeight=Math.Max(1,workHeight);
        // The 16-DIP margin is capped below half the work size, so the usable width stays at least
        // one pixel.
        var margin=Math.Min((int)Math.Round(16*scale),Math.Max(0,(workWidth-1)/2));
        var vm=Math.Min((int)Math.Round(16*scale),Math.Max(0,(workHeight-1)/2));
        int actualW=Math.Max(1,workWidth-margin*2), actualH=Math.Max(1,workHeight-vm*2);
        double availableW=actualW/scale, availableH=actualH/scale;
        // Invalid or sub-pixel sizes fall back to 1080x760 DIP.
        if (!Finite(widthDip) || widthDip<1) widthDip=1080;
        if (!Finite(heightDip) || heightDip<1) heightDip=760;
        // The minimum applies only up to the available space, and the result never exceeds that
        // space.
        var preferredW=Math.Min(availableW,Math.Max(Math.Min(minWidthDip,availableW),widthDip));
        var preferredH=Math.Min(availableH,Math.Max(Math.Min(minHeightDip,availableH),heightDip));
        int width=Math.Min(actualW,Math.Max(1,(int)Math.Round(preferredW*scale)));
        int height=Math.Min(actualH,Math.Max(1,(int)Math.Round(preferredH*scale)));
        // The offset is measured in DIPs from the work-area origin and clamped to ±100000 before
        // scaling, and the window is centered when no offset is given.
        int left = offsetXDip.HasValue && Finite(offsetXDip.Value)
            ? workLeft + (int)Math.Round(Math.Max(-100000,Math.Min(100000,offsetXDip.Value))*scale)
            : workLeft + (workWidth-width)/2;
        int top = offsetYDip.HasValue && Finite(offsetYDip.Value)
            ? workTop + (int)Math.Round(Math.Max(-100000,Math.Min(100000,offsetYDip.Value))*scale)
            : workTop + (workHeight-height)/2;
        // Because width is at most actualW, the upper clamp bound is never below the lower one, so
        // the window always stays inside the margins.
        return new Bounds{Left=Math.Max(workLeft+margin, Math.Min(workLeft+workWidth-margin-width, left)),Top=Math.Max(workTop+vm, Math.Min(workTop+workHeight-vm-height, top)),Width=width,Height=height};
    }
}
