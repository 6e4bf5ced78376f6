using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace FentaRel.UI
{
    /// <summary>
    /// Creates and caches the WebView2 environments. One shared environment serves all panels, and
    /// an isolated per-process one is kept as a fallback.
    /// </summary>
    internal static class WebViewEnv
    {
        private static readonly object _gate = new object();
        private static Task<CoreWebView2Environment> _shared;
        private static Task<CoreWebView2Environment> _isolated;

        // The environment created most recently through GetAsync (i.e. the one panels share).
        // If it had to fall back to a per-process user-data folder, that's the same place the
        // isolated retry would look, so the isolated retry can log that accurately.
        private static string _sharedUserDataDir;

        internal static Task<CoreWebView2Environment> GetAsync()
        {
            lock (_gate)
            {
                // A faulted or cancelled task is replaced, so a later call retries creation rather
                // than getting the cached failure back.
                if (_shared == null || _shared.IsFaulted || _shared.IsCanceled)
                    _shared = CreateWithFallbackAsync();
                return _shared;
            }
        }

        // Returns a CoreWebView2Environment with its OWN user-data folder (a per-process
        // fallback path, same scheme CreateWithFallbackAsync uses internally). Cached once
        // created: repeat callers get the same environment back.
        internal static Task<CoreWebView2Environment> GetIsolatedAsync()
        {
            lock (_gate)
            {
                if (_isolated == null || _isolated.IsFaulted || _isolated.IsCanceled)
                    _isolated = CreateIsolatedAsync();
                return _isolated;
            }
        }

        // Try the shared user-data folder ("WebView2-<year>" under the local data folder) first.
        // If that folder can't be used, fall back to a per-process folder so the frame
        // never goes blank just because a previous session left it open.
        private static async Task<CoreWebView2Environment> CreateWithFallbackAsync()
        {
            string root = Path.Combine(App.LocalDataDir);
            CleanupStaleProcessFolders(root);

            string primary = Path.Combine(root, "WebView2-" + RevitYear());
            try
            {
                CoreWebView2Environment env = await CreateAsync(primary);
                _sharedUserDataDir = primary;
                return env;
            }
            catch (Exception e)
            {
                Log("primary user-data folder failed (" + primary + "): " + e.Message + " — retrying with per-process folder");
            }

            // The process id makes this folder unique to this session. It reuses the naming that
            // CleanupStaleProcessFolders matches, so the folder is removed once this process has
            // exited.
            string fallback = primary + "-p" + Process.GetCurrentProcess().Id;
            try
            {
                CoreWebView2Environment env = await CreateAsync(fallback);
                _sharedUserDataDir = fallback;
                return env;
            }
            catch (Exception e)
            {
                Log("fallback user-data folder failed (" + fallback + "): " + e);
                throw;
            }
        }

        // Same per-process scheme CreateWithFallbackAsync's fallback uses. No further fallback
        // below this: if the environment can't be created here, the exception goes to the caller.
        private static async Task<CoreWebView2Environment> CreateIsolatedAsync()
        {
            string root = Path.Combine(App.LocalDataDir);
            string isolated = Path.Combine(root, "WebView2-" + RevitYear() + "-p" + Process.GetCurrentProcess().Id);

            bool notDistinct = false;
            // If the shared environment already fell back to this folder, the isolated environment
            // isn't really separate. That case is only logged.
            try { notDistinct = string.Equals(_sharedUserDataDir, isolated, StringComparison.OrdinalIgnoreCase); } catch { }

            Log("using isolated per-process environment (" + isolated + ") because the shared one could not create a controller"
                + (notDistinct ? " (note: the shared environment already fell back to this same folder)" : ""));
            try
            {
                return await CreateAsync(isolated);
            }
            catch (Exception e)
            {
                Log("isolated per-process environment failed (" + isolated + "): " + e);
                throw;
            }
        }

        private static async Task<CoreWebView2Environment> CreateAsync(string userDataDir)
        {
            // Folder creation errors are ignored here. Environment creation reports the real
            // failure.
            try { Directory.CreateDirectory(userDataDir); } catch { }
            return await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
        }

        private static string RevitYear()
        {
            // Derive the year from our own install path (".../Addins/<year>/...") first,
            // then from the host's file major version.
            try
            {
                var loc = Assembly.GetExecutingAssembly().Location ?? "";
                // An install path such as ".../Addins/2024/..." gives "2024". Otherwise a file
                // major version of 24 gives 2000 + 24 = 2024. If neither works, the name becomes
                // "WebView2-shared".
                Match m = Regex.Match(loc, @"[\\/]Addins[\\/](20\d\d)[\\/]");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            try
            {
                int major = Process.GetCurrentProcess().MainModule.FileVersionInfo.FileMajorPart;
                if (major > 0) return (2000 + major).ToString();
            }
            catch { }
            return "shared";
        }

        // Drop per-process fallback folders left behind by sessions whose process has exited.
        private static void CleanupStaleProcessFolders(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return;
                foreach (var dir in Directory.GetDirectories(root, "WebView2-*-p*"))
                {
                    // Only folders ending in "-p<digits>" are considered. A folder is deleted only
                    // when no process with that id is running. A reused id keeps the folder.
                    Match m = Regex.Match(dir, @"-p(\d+)$");
                    int pid;
                    if (m.Success && int.TryParse(m.Groups[1].Value, out pid))
                    {
                        bool alive = false;
                        // GetProcessById throws when no process has that id, so reaching the next
                        // statement means the process is alive.
                        try { Process.GetProcessById(pid); alive = true; } catch { }
                        if (!alive) { try { Directory.Delete(dir, true); } catch { } }
                    }
                }
            }
            catch { }
        }

        internal static void Log(string message)
        {
            // Logging never throws, since it is called from catch blocks and event handlers.
            try
            {
                string logDir = Path.Combine(App.UserDataDir, "logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "webview-host.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + "\r\n");
            }
            catch { }
        }
    }
}
