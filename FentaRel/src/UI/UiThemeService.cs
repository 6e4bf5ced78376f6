/*
 * Keeps an appearance mode ("system", "light" or "dark") in a per-user JSON file and combines it
 * with the host's UI theme to decide whether dark colours apply. The mode, the last host theme and
 * weak lists of registered web views and theme colours are shared static state guarded by Gate.
 * Initialize reads the host theme and subscribes to its changes, while Request changes the mode
 * from a web payload. Both paths end in Publish, which recolours brushes, updates each registered
 * WebView2 and its startup script, then runs the Changed handlers. Web views are registered with
 * RegisterWebView and, once CoreWebView2 exists, set up with PrepareWebViewAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    internal static class UiThemeService
    {
        /// <summary>
        /// Set by Initialize; while it is non-null a second Initialize is ignored, and Shutdown
        /// clears it so Initialize can run again.
        /// </summary>
        private static UIControlledApplication _application;

        /// <summary>
        /// Raised by Publish after brushes and web views are refreshed; StyleWindow adds one
        /// handler per window and removes it when the window closes.
        /// </summary>
        internal static event Action Changed;

        internal static string Mode { get { lock (Gate) return _mode; } }
        /// <summary>
        /// "system" resolves to the last host theme seen; since _hostTheme starts as "light", mode
        /// "system" reads as light until RefreshHostTheme succeeds.
        /// </summary>
        internal static bool IsDark
        {
            get
            {
                lock (Gate)
                    return (_mode == "system" ? _hostTheme : _mode) == "dark";
            }
        }

        /// <summary>
        /// Used as each WebView2's DefaultBackgroundColor at registration and again on every
        /// Publish.
        /// </summary>
        internal static System.Drawing.Color BackgroundColor
        {
            get { return IsDark ? System.Drawing.Color.FromArgb(32, 51, 69) : System.Drawing.Color.White; }
        }

        internal static void StyleWindow(Window window)
        {
            // Overriding the system brush keys makes controls that use default system colours
            // follow the theme; the first argument is the light colour and the second the dark
            // one.
            window.Resources[SystemColors.WindowBrushKey] = Brush("#FFFFFF", "#294257");
            window.Resources[SystemColors.ControlBrushKey] = Brush("#F2FAFF", "#294257");
            window.Resources[SystemColors.WindowTextBrushKey] = Brush("#304B61", "#EAF5FD");
            window.Resources[SystemColors.ControlTextBrushKey] = Brush("#304B61", "#EAF5FD");
            window.Resources[SystemColors.HighlightBrushKey] = Brush("#2377C9", "#79BDF2");
            window.Resources[SystemColors.HighlightTextBrushKey] = Brush("#FFFFFF", "#203345");

            // Sets the native frame attribute to 1 when dark and 0 when light, on the window's own
            // dispatcher; it returns early if the window has no handle yet and ignores any
            // failure.
            Action chrome = () => OnDispatcher(window.Dispatcher, () =>
            {
                try
                {
                    IntPtr handle = new WindowInteropHelper(window).Handle;
                    if (handle == IntPtr.Zero) return;
                    int enabled = IsDark ? 1 : 0;
                    DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int));
                }
                catch { }
            });
            // Applies once the handle exists and then on every theme change; removing the handler
            // on Closed stops the static event from keeping the closed window reachable.
            window.SourceInitialized += delegate { chrome(); };
            Changed += chrome;
            window.Closed += delegate { Changed -= chrome; };
        }

        internal static void Initialize(UIControlledApplication application)
        {
            // Repeat calls are ignored until Shutdown; the host theme is read right away so IsDark
            // is correct before the first change event.
            if (_application != null) return;
            _application = application;
            RefreshHostTheme();
            if (_application != null)
                _application.ThemeChanged += OnHostThemeChanged;
        }

        internal static void Shutdown()
        {
            if (_application != null)
                _application.ThemeChanged -= OnHostThemeChanged;
            _application = null;
        }

        private static void OnHostThemeChanged(object sender, ThemeChangedEventArgs args)
        {
            RefreshHostTheme();
        }

        /// <summary>
        /// If querying the host theme throws, the previous value is kept. Publish runs only on a
        /// real change: light to dark publishes, light to light does nothing.
        /// </summary>
        private static void RefreshHostTheme()
        {
            string theme;
            try { theme = UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light"; }
            catch { return; }
            lock (Gate)
            {
                if (_hostTheme == theme) return;
                _hostTheme = theme;
            }
            // Called after leaving the lock so the refresh work and Changed handlers run without
            // holding Gate.
            Publish();
        }

        /// <summary>
        /// With no "mode" key this only returns the current snapshot. A non-string mode such as 1
        /// or true counts as invalid and gives ok=false. A valid mode is saved, published and
        /// returned in the snapshot.
        /// </summary>
        internal static JObject Request(JObject payload)
        {
            if (payload?["mode"] != null)
            {
                string mode = payload["mode"].Type == JTokenType.String ? (string)payload["mode"] : null;
                if (mode != "system" && mode != "light" && mode != "dark")
                    return new JObject { ["ok"] = false, ["error"] = "Choose System, Light, or Dark appearance." };
                try
                {
                    lock (Gate)
                    {
                        // The file is written before _mode changes, so a failed write leaves the
                        // in-memory mode unchanged and skips Publish; an unchanged mode still
                        // publishes.
                        if (_mode != mode)
                        {
                            WriteMode(mode);
                            _mode = mode;
                        }
                    }
                }
                catch (Exception error)
                {
                    WebViewEnv.Log("Appearance preference could not be saved: " + error.Message);
                    return new JObject { ["ok"] = false, ["error"] = "FentaRel could not save the appearance preference. Check access to your local settings folder." };
                }
                Publish();
            }
            return Snapshot();
        }

        /// <summary>
        /// Both fields are copied under one lock so mode and hostTheme form a consistent pair. Mode
        /// "system" with host "dark" resolves to "dark"; mode "light" resolves to "light" whatever
        /// the host is.
        /// </summary>
        internal static JObject Snapshot()
        {
            string mode, host;
            lock (Gate)
            {
                mode = _mode;
                host = _hostTheme;
            }
            return new JObject
            {
                ["ok"] = true,
                ["mode"] = mode,
                ["hostTheme"] = host,
                ["resolved"] = mode == "system" ? host : mode
            };
        }

        /// <summary>
        /// Views are held weakly and dead entries are pruned here and in Publish; registering the
        /// same view twice keeps two entries, so it is refreshed twice.
        /// </summary>
        internal static void RegisterWebView(WebView2 view)
        {
            if (view == null) return;
            view.DefaultBackgroundColor = BackgroundColor;
            lock (Gate)
            {
                Views.RemoveAll(reference => !reference.TryGetTarget(out _));
                Views.Add(new WeakReference<WebView2>(view));
            }
        }

        /// <summary>
        /// Does nothing until CoreWebView2 is initialized. The startup script themes documents as
        /// they are created, and each completed navigation also gets the snapshot as a message;
        /// calling this twice adds a second handler.
        /// </summary>
        internal static async Task PrepareWebViewAsync(WebView2 view)
        {
            if (view?.CoreWebView2 == null) return;
            CoreWebView2 core = view.CoreWebView2;
            await RefreshBootstrapAsync(view);
            core.NavigationCompleted += delegate { PostSnapshot(view); };
        }

        /// <summary>
        /// Desired is always updated, but only one loop runs per view at a time. A call that
        /// arrives while the loop is awaiting just replaces Desired, and the running loop picks it
        /// up on its next pass.
        /// </summary>
        private static async Task RefreshBootstrapAsync(WebView2 view)
        {
            if (view?.CoreWebView2 == null) return;
            CoreWebView2 core = view.CoreWebView2;
            BootstrapState state = Bootstraps.GetValue(view, _ => new BootstrapState());
            state.Desired = Snapshot().ToString(Newtonsoft.Json.Formatting.None);
            if (state.Updating) return;

            state.Updating = true;
            try
            {
                // Repeats until the installed script carries the newest snapshot, so a change made
                // during the await is not lost.
                while (state.Applied != state.Desired)
                {
                    string snapshot = state.Desired;
                    string script = await core.AddScriptToExecuteOnDocumentCreatedAsync(
                        "window.__fentarelTheme=" + snapshot + ";" +
                        "(()=>{const apply=()=>{const t=window.__fentarelTheme;" +
                        "document.documentElement.dataset.ffTheme=t.resolved;" +
                        "document.documentElement.dataset.ffThemeMode=t.mode;" +
                        "document.documentElement.style.colorScheme=t.resolved;};" +
                        "if(document.documentElement)apply();else document.addEventListener('DOMContentLoaded',apply,{once:true});})();");
                    // The new script is added before the old one is removed, so a document created
                    // in between still has at least one theme script.
                    if (state.ScriptId != null) core.RemoveScriptToExecuteOnDocumentCreated(state.ScriptId);
                    state.ScriptId = script;
                    state.Applied = snapshot;
                }
            }
            catch (Exception error)
            {
                WebViewEnv.Log("Appearance bootstrap unavailable: " + error.Message);
            }
            finally { state.Updating = false; }
        }

        /// <summary>
        /// Live targets are copied under Gate and the work is done outside it. Colour and view
        /// updates run on their own dispatchers; Changed handlers run on the calling thread, each
        /// in its own try so one failing handler does not stop the rest.
        /// </summary>
        private static void Publish()
        {
            var views = new List<WebView2>();
            var colors = new List<ThemeColor>();
            Action changed;
            lock (Gate)
            {
                Views.RemoveAll(reference => !reference.TryGetTarget(out _));
                Colors.RemoveAll(reference => !reference.TryGetTarget(out _));
                foreach (var reference in Views)
                    if (reference.TryGetTarget(out WebView2 view)) views.Add(view);
                foreach (var reference in Colors)
                    if (reference.TryGetTarget(out ThemeColor color)) colors.Add(color);
            }

            foreach (ThemeColor color in colors) color.Refresh();
            foreach (WebView2 view in views)
                OnDispatcher(view.Dispatcher, () =>
                {
                    view.DefaultBackgroundColor = BackgroundColor;
                    PostSnapshot(view);
                    // Not awaited; RefreshBootstrapAsync logs its own errors.
                    _ = RefreshBootstrapAsync(view);
                });

            changed = Changed;
            if (changed != null)
                foreach (Action handler in changed.GetInvocationList())
                {
                    try { handler(); }
                    catch { }
                }
        }

        /// <summary>
        /// Sends {type:"event", event:"ui/theme-changed", data:snapshot} to the page and ignores
        /// any failure.
        /// </summary>
        private static void PostSnapshot(WebView2 view)
        {
            try
            {
                view.CoreWebView2?.PostWebMessageAsJson(new JObject
                {
                    ["type"] = "event",
                    ["event"] = "ui/theme-changed",
                    ["data"] = Snapshot()
                }.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        /// <summary>
        /// Runs the action inline on the dispatcher's own thread and queues it asynchronously
        /// otherwise; once shutdown has started it does nothing.
        /// </summary>
        private static void OnDispatcher(System.Windows.Threading.Dispatcher dispatcher, Action action)
        {
            try
            {
                if (dispatcher.HasShutdownStarted) return;
                if (dispatcher.CheckAccess()) action();
                else dispatcher.BeginInvoke(action);
            }
            catch { }
        }

        /// <summary>
        /// The brush is bound one-way to the ThemeColor's Color, so it recolours whenever Publish
        /// refreshes that ThemeColor; Colors keeps only a weak reference.
        /// </summary>
        internal static SolidColorBrush Brush(string light, string dark)
        {
            var resource = new ThemeColor(light, dark);
            lock (Gate) Colors.Add(new WeakReference<ThemeColor>(resource));
            var brush = new SolidColorBrush();
            BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, new Binding("Color") { Source = resource, Mode = BindingMode.OneWay });
            return brush;
        }

        /// <summary>
        /// Input is upper-cased, so "#17212b" matches the "#17212B" case. Colours not listed get a
        /// brush that is the same in both themes.
        /// </summary>
        internal static SolidColorBrush LegacyBrush(string hex)
        {
            switch ((hex ?? "").ToUpperInvariant())
            {
                case "#11151C": case "#17212B": case "#0B0F17":
                    return Brush("#FFFFFF", "#203345");
                case "#22313F": case "#171C25": case "#2D4052": case "#1A2230": case "#1A1D23":
                    return Brush("#F2FAFF", "#294257");
                case "#1D2430":
                    return Brush("#E2F3FF", "#34536D");
                case "#384C5D": case "#28303D": case "#394958": case "#333842":
                    return Brush("#D9EAF4", "#4C667D");
                case "#4B6173":
                    return Brush("#7290A5", "#7294AD");
                case "#F1F5F9": case "#FFFFFF": case "#E7EAF0":
                    return Brush("#304B61", "#EAF5FD");
                case "#9AA2B0": case "#646D7D": case "#7A8494": case "#6F7888":
                case "#9AA3B2": case "#9BAEBD":
                    return Brush("#567086", "#BAD1E2");
                case "#9BC5E3": case "#3B82F6": case "#8ED9FF":
                    return Brush("#2377C9", "#79BDF2");
                case "#F9CC83":
                    return Brush("#92521F", "#FFD195");
                case "#237B45":
                    return Brush("#E1F7EC", "#224B3D");
                case "#46B86C":
                    return Brush("#17664A", "#8BD5B0");
                case "#EF4444":
                    return Brush("#B42318", "#FFB4AB");
                default:
                    return Brush(hex, hex);
            }
        }

        /// <summary>
        /// Sits in the per-user data folder, the same root the web view log uses.
        /// </summary>
        private static string PreferencePath
        {
            get { return Path.Combine(App.UserDataDir, "ui-appearance.json"); }
        }

        /// <summary>
        /// Returns "system" for a missing file, a file over 16 KB, unparsable JSON, or any mode
        /// other than "light" or "dark".
        /// </summary>
        private static string ReadMode()
        {
            try
            {
                var info = new FileInfo(PreferencePath);
                if (!info.Exists || info.Length > 16 * 1024) return "system";
                string mode = (string)JObject.Parse(File.ReadAllText(info.FullName))["mode"];
                return mode == "light" || mode == "dark" ? mode : "system";
            }
            catch { return "system"; }
        }

        /// <summary>
        /// Writes a uniquely named temp file and then swaps it in, so the preference file is
        /// replaced whole, never written in place. Exceptions reach Request, which reports them;
        /// the finally removes a temp file left behind.
        /// </summary>
        private static void WriteMode(string mode)
        {
            string path = PreferencePath;
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, new JObject { ["schema"] = 1, ["mode"] = mode }.ToString(Newtonsoft.Json.Formatting.None));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        private static readonly object Gate = new object();
        private static readonly List<WeakReference<WebView2>> Views = new List<WeakReference<WebView2>>();
        private static readonly List<WeakReference<ThemeColor>> Colors = new List<WeakReference<ThemeColor>>();
        private static readonly ConditionalWeakTable<WebView2, BootstrapState> Bootstraps = new ConditionalWeakTable<WebView2, BootstrapState>();
        /// <summary>
        /// Read from disk when the class is first used, before Initialize runs.
        /// </summary>
        private static string _mode = ReadMode();
        private static string _hostTheme = "light";

        /// <summary>
        /// Per-view bookkeeping: ScriptId is the installed script, Applied the snapshot it carries,
        /// Desired the newest snapshot, and Updating marks a running loop. A ConditionalWeakTable
        /// ties each entry's lifetime to its view.
        /// </summary>
        private sealed class BootstrapState
        {
            internal string ScriptId;
            internal string Applied;
            internal string Desired;
            internal bool Updating;
        }

        /// <summary>
        /// Holds one light/dark pair and exposes the resolved Color for bindings. It records the
        /// dispatcher of the thread that created it, and Refresh recomputes on that dispatcher.
        /// </summary>
        private sealed class ThemeColor : INotifyPropertyChanged
        {
            private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            private readonly string _light;
            private readonly string _dark;

            internal ThemeColor(string light, string dark)
            {
                _light = light;
                _dark = dark;
                Update();
            }

            public Color Color { get; private set; }
            public event PropertyChangedEventHandler PropertyChanged;

            internal void Refresh()
            {
                OnDispatcher(_dispatcher, Update);
            }

            private void Update()
            {
                // A string ColorConverter cannot parse throws here; in the constructor that
                // reaches the caller of Brush.
                Color = (Color)ColorConverter.ConvertFromString(IsDark ? _dark : _light);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Color)));
            }
        }
    }
}
