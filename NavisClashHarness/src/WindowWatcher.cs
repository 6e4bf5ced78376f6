/*
 * Records top-level windows owned by this process while the run is in progress. A background
 * thread samples every 200 ms through EnumWindows. Each distinct combination of handle, class,
 * title and visibility becomes one sighting, logged when first seen. The lock guards the sightings
 * dictionary between the sampling thread and readers of Sightings and VisibleCount. Dispose stops
 * the loop and takes one last sample on the caller's thread.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NavisClashHarness
{
    internal sealed class WindowWatcher : IDisposable
    {
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder text, int count);
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        private readonly Thread _thread;
        private volatile bool _stop;
        /// <summary>
        /// Windows are filtered by this process id, so windows of other processes never become
        /// sightings.
        /// </summary>
        private readonly uint _pid = (uint)Process.GetCurrentProcess().Id;
        private readonly object _lock = new object();
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly System.Collections.Generic.Dictionary<string, JObj> _seen = new System.Collections.Generic.Dictionary<string, JObj>();
        public int Samples;

        public WindowWatcher()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "WindowWatcher" };
            _thread.Start();
        }

        private void Loop()
        {
            while (!_stop)
            {
                // Exceptions from a sample are swallowed, so one failed enumeration does not stop
                // the thread.
                try { Sample(); } catch { }
                Thread.Sleep(200);
            }
        }

        public void Sample()
        {
            Samples = Samples + 1;
            EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
            {
                uint pid; GetWindowThreadProcessId(hWnd, out pid);
                if (pid != _pid) return true;
                var title = new StringBuilder(512); GetWindowText(hWnd, title, 512);
                var cls = new StringBuilder(256); GetClassName(hWnd, cls, 256);
                bool visible = IsWindowVisible(hWnd);
                // Title and visibility are part of the key, so a window that is retitled or shown
                // later is recorded again as a new sighting.
                string key = hWnd.ToString() + "|" + cls + "|" + title + "|" + visible;
                lock (_lock)
                {
                    if (!_seen.ContainsKey(key))
                    {
                        var item = new JObj()
                            .Set("hwnd", "0x" + hWnd.ToInt64().ToString("X"))
                            .Set("class", cls.ToString())
                            .Set("title", title.ToString())
                            .Set("visible", visible)
                            .Set("firstSeenSec", Math.Round(_sw.Elapsed.TotalSeconds, 3));
                        _seen[key] = item;
                        Log.Info("WINDOW sighting: hwnd=" + item.Get("hwnd") + " class='" + cls + "' title='" + title + "' visible=" + visible);
                    }
                }
                return true;
            }, IntPtr.Zero);
        }

        public System.Collections.Generic.List<JObj> Sightings
        {
            // Returns a copy taken under the lock, so callers can iterate while sampling
            // continues.
            get { lock (_lock) return new System.Collections.Generic.List<JObj>(_seen.Values); }
        }

        public int VisibleCount
        {
            // Counts sightings recorded as visible. One window seen visible under two different
            // titles counts twice.
            get { int n = 0; foreach (var s in Sightings) if ((bool)s.Get("visible")) n++; return n; }
        }

        public void Dispose()
        {
            // Setting the flag ends the loop after its current sleep; the thread is not joined.
            _stop = true;
            try { Sample(); } catch { }
        }
    }
}
