using System;
using System.IO;

namespace FentaRel.Services
{
    /// <summary>
    /// The hanger placement trace: one timestamped line per event, appended to
    /// %AppData%\FentaRel\Logs\HangerTrace.log. Tracing never throws into the caller.
    /// </summary>
    public static class HangerTrace
    {
        private static readonly object _gate = new object();

        public static string LogPath => Path.Combine(App.UserDataDir, "Logs", "HangerTrace.log");

        public static void Log(string message)
        {
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>Marks the start of a placement run in the trace; disposing marks its end.</summary>
        public static IDisposable StartSession(int elementCount)
        {
            return new Session(elementCount);
        }

        private sealed class Session : IDisposable
        {
            private readonly DateTime _started = DateTime.Now;
            private bool _ended;

            internal Session(int elementCount)
            {
                Log("=== Hanger placement: " + elementCount + " element(s) ===");
            }

            public void Dispose()
            {
                if (_ended) return;
                _ended = true;
                Log("=== Hanger placement done in " + (DateTime.Now - _started).TotalSeconds.ToString("0.0") + " s ===");
            }
        }
    }
}
