/*
 * Decides whether a WebView2 loads the remote hub page or the bundled local index page, and limits
 * which pages and popups the view may open. RemoteAvailableAsync caches a HEAD probe result for
 * five minutes under Gate. NavigateAsync uses that result, and if the remote navigation then fails
 * it marks the remote offline and loads the local page or caller-supplied HTML instead.
 * LocalUiForced skips the remote path entirely, based on an environment variable or a marker file.
 * Harden installs the navigation and popup filters on a view's core.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FentaRel.UI
{
    internal static class WebUiLocator
    {
        private const string LocalHost = "https://fentarel.local";

        /// <summary>
        /// With redirects off, a 3xx answer counts as offline in the probe; the 4-second timeout
        /// caps how long a probe can delay navigation.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(4)
        };

        private const string RemoteDoc = "/hub";
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until the first probe; together with _checkedAt it forms the cached result.
        /// </summary>
        private static bool? _online;
        private static DateTime _checkedAt;
        private static readonly TimeSpan ProbeTtl = TimeSpan.FromMinutes(5);

        public static string LocalUrl(string query)
        {
            return LocalHost + "/index.html" + Tag(query);
        }

        public static string RemoteUrl(string query)
        {
            return RemoteDoc + Tag(query);
        }

        private static string Tag(string query)
        {
            return query;
        }

        /// <summary>
        /// A cached result younger than ProbeTtl is reused. Otherwise a HEAD request decides: only
        /// a 2xx status counts as online, and any exception counts as offline. Two callers that
        /// both miss the cache each probe, and the last one to finish sets the cache.
        /// </summary>
        public static async Task<bool> RemoteAvailableAsync()
        {
            if (!Channel.RemoteUiEnabled) return false;
            if (LocalUiForced()) return false;
            lock (Gate)
            {
                if (_online.HasValue && (DateTime.UtcNow - _checkedAt) < ProbeTtl) return _online.Value;
            }
            bool online = false;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Head, RemoteDoc))
                using (var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    online = (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
            }
            catch { online = false; }
            lock (Gate) { _online = online; _checkedAt = DateTime.UtcNow; }
            if (!online) WebViewEnv.Log("remote UI unreachable — using bundled webui-dist");
            return online;
        }

        private static bool? _localForced;

        /// <summary>
        /// Computed on the first call and kept for the process lifetime. The variable must be
        /// exactly "1" after trimming; otherwise the marker file is checked. Later changes to
        /// either take effect only after a restart.
        /// </summary>
        public static bool LocalUiForced()
        {
            if (_localForced.HasValue) return _localForced.Value;
            bool forced = false;
            string why = "";
            try
            {
                string env = Environment.GetEnvironmentVariable("FENTAREL_LOCAL_UI");
                if (!string.IsNullOrEmpty(env) && env.Trim() == "1") { forced = true; why = "FENTAREL_LOCAL_UI=1"; }
            }
            catch { }
            if (!forced)
            {
                try
                {
                    string marker = Path.Combine(App.UserDataDir, "local-ui");
                    if (File.Exists(marker)) { forced = true; why = marker; }
                }
                catch { }
            }
            _localForced = forced;
            if (forced) WebViewEnv.Log("local UI forced (" + why + ") — using bundled webui-dist, remote UI probe skipped");
            return forced;
        }

        /// <summary>
        /// Uses a one-shot NavigationCompleted handler. Success with a status under 400 keeps the
        /// remote page. Any other result marks the remote offline for the next five minutes and
        /// loads the local page, or missingHtml when no local folder exists.
        /// </summary>
        public static async Task NavigateAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string query, string webuiDir, Func<string> missingHtml)
        {
            bool haveLocal = !string.IsNullOrEmpty(webuiDir) && Directory.Exists(webuiDir);
            if (await RemoteAvailableAsync())
            {
                System.EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> onDone = null;
                onDone = (s, e) =>
                {
                    // Unsubscribing first stops the fallback navigation's own completion from
                    // re-entering this handler.
                    try { core.NavigationCompleted -= onDone; } catch { }
                    if (e.IsSuccess && e.HttpStatusCode < 400) return; // remote page loaded fine
                    lock (Gate) { _online = false; _checkedAt = DateTime.UtcNow; }
                    WebViewEnv.Log($"remote UI navigation failed (status {e.HttpStatusCode}, {e.WebErrorStatus}) — falling back to bundled webui-dist");
                    try
                    {
                        if (haveLocal) core.Navigate(LocalUrl(query));
                        else core.NavigateToString(missingHtml());
                    }
                    catch { }
                };
                core.NavigationCompleted += onDone;
                core.Navigate(RemoteUrl(query));
            }
            else
            {
                if (haveLocal) core.Navigate(LocalUrl(query));
                else core.NavigateToString(missingHtml());
            }
        }

        public static bool IsTrustedSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return false;
            if (source.StartsWith(LocalHost + "/", StringComparison.OrdinalIgnoreCase)) return true;
            if (source.StartsWith("https://fentarel-user.local/", StringComparison.OrdinalIgnoreCase)) return true;
            if (source.StartsWith("https://detail-lib.local/", StringComparison.OrdinalIgnoreCase)) return true;
            if (source.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return true;
            if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return true;
            if (Channel.RemoteUiEnabled && source.StartsWith("https://remote-ui.example/", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static void Harden(Microsoft.Web.WebView2.Core.CoreWebView2 core)
        {
            // The navigation filter is always installed; the remote origin is trusted only
            // when the remote interface is enabled.
            try
            {
                core.NavigationStarting += (s, e) =>
                {
                    // Any URI that IsTrustedSource rejects, including null, cancels the
                    // navigation.
                    if (!IsTrustedSource(e.Uri)) e.Cancel = true;
                };
                core.NewWindowRequested += (s, e) =>
                {
                    // Every new-window request is kept out of the view. Only absolute http, https
                    // or mailto targets are handed to the shell, and all others are dropped.
                    e.Handled = true;
                    try
                    {
                        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri target)
                            && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeMailto))
                            Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                    }
                    catch { }
                };
            }
            catch { }
        }
    }
}
