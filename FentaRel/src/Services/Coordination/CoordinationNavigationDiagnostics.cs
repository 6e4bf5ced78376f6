/*
 * Appends one JSON line per navigation failure to a per-user log under the application data
 * folder, rotating the log near a size cap. Write builds the record from the request and error,
 * trims long fields, hashes the model key, then writes inside a lock; any failure while logging is
 * swallowed, so callers never see it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Coordination
{
    internal static class CoordinationNavigationDiagnostics
    {
        /// <summary>
        /// The cap is 262,144 bytes; a line that would push the log past it starts a fresh file
        /// instead.
        /// </summary>
        private const long MaximumBytes = 256 * 1024;
        internal static void Write(string operation, JObject request, string modelKey, Exception error)
        {
            try
            {
                // Calls without an error record nothing.
                if (error == null) return;
                var item = new JObject();
                item["utc"] = DateTime.UtcNow.ToString("o");
                item["addinVersion"] = typeof(CoordinationNavigationDiagnostics).Assembly.GetName().Version.ToString();
                item["operation"] = Limit(operation, 80);
                item["readingId"] = Limit(request?["packageId"]?.ToString(), 80);
                item["clashId"] = Limit(request?["issueId"]?.ToString(), 160);
                item["sourceModelId"] = Limit(request?["sourceModelId"]?.ToString(), 100);
                // Only a lowercase SHA-256 hex digest of the model key is stored, taken from the
                // argument or, when that is null, from the request's modelKey.
                item["modelKeyHash"] = ModelHash(modelKey ?? request?["modelKey"]?.ToString());
                item["errorType"] = error.GetType().Name;
                // Null unless the error is a CoordinationResolutionException carrying a status.
                item["status"] = (error as CoordinationResolutionException)?.Status;
                item["reason"] = Limit(error.Message, 1600);
                var line = item.ToString(Newtonsoft.Json.Formatting.None) + Environment.NewLine;
                var root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FentaRel", "logs"));
                var active = Path.GetFullPath(Path.Combine(root, "companion-navigation-diagnostics.log"));
                var previous = Path.GetFullPath(Path.Combine(root, "companion-navigation-diagnostics.previous.log"));
                // Both paths must sit directly in the logs folder, or nothing is written.
                if (Path.GetDirectoryName(active) != root || Path.GetDirectoryName(previous) != root) return;
                lock (Gate)
                {
                    Directory.CreateDirectory(root);
                    // Example: a 262,000-byte log plus a 200-byte line gives 262,200, over the
                    // cap, so the log rotates.
                    if (File.Exists(active) && new FileInfo(active).Length + Encoding.UTF8.GetByteCount(line) > MaximumBytes)
                    {
                        // The old log is kept as the previous file only when it is at most 4,096
                        // bytes over the cap; otherwise it is dropped.
                        if (new FileInfo(active).Length <= MaximumBytes + 4096) File.Copy(active, previous, true);
                        File.WriteAllText(active, line, new UTF8Encoding(false));
                    }
                    else File.AppendAllText(active, line, new UTF8Encoding(false));
                }
            }
            catch { }
        }
        private static string Limit(string text, int length) { if (string.IsNullOrEmpty(text)) return ""; return text.Length <= length ? text : text.Substring(0, length); }
        private static string ModelHash(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        private static readonly object Gate = new object();
    }
}
