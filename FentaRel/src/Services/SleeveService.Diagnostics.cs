/*
 * Sends sleeve diagnostic lines either to an injected writer or to a timestamped log file under
 * the user data folder, and swallows every failure so that logging can never interrupt sleeve
 * work.
 */
using System;
using System.IO;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        private static readonly object _diagGate = new object();

        /// <summary>
        /// Writes one sleeve diagnostic line: to DiagnosticWriterOverride when one is set, else
        /// appended to %AppData%\FentaRel\Logs\SleeveDiagnostics.log. Never throws.
        /// </summary>
        internal static void DiagLog(string message)
        {
            try
            {
                var writer = DiagnosticWriterOverride;
                if (writer != null)
                {
                    writer(message);
                    return;
                }
                // The lock keeps appends from concurrent callers from interleaving in the file;
                // the override path returns before reaching it, so the injected writer runs
                // unlocked.
                lock (_diagGate)
                {
                    string path = Path.Combine(App.UserDataDir, "Logs", "SleeveDiagnostics.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
