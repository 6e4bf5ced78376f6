/*
 * Writes each movement verdict as one compact JSON line to a per-document log file under the app's
 * user-data directory, and reads back recent lines for diagnostics. Append builds the path from
 * the document title, creates the folder, renames an oversized file aside, then converts verdicts
 * into Entry rows through ToEntry and writes them in a single append. Public methods catch their
 * own exceptions and yield nothing, an empty list or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace FentaRel.Pcag
{
    /// <summary>
    /// Append-only JSONL telemetry for every movement verdict. Stored in the app's own user-data
    /// dir ({UserDataDir}\Pcag\{doc}\) — no model change. One file per document, rotated at
    /// 8 MB (renamed aside, never overwritten).
    /// </summary>
    public static class PcagHierarchyLog
    {
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes. Size is checked once before each batch, so a file can
        /// pass this limit by one batch.
        /// </summary>
        private const long MaxLogBytes = 8L * 1024 * 1024;

        /// <summary>One telemetry row: who moved (or would have moved), who held, what rule named the direction.</summary>
        public sealed class Entry
        {
            /// <summary>
            /// The verdict's own timestamp, not the time of writing.
            /// </summary>
            public DateTime Utc { get; set; }
            public Guid RunId { get; set; }
            /// <summary>
            /// The caller's source when given, otherwise the verdict's.
            /// </summary>
            public string Source { get; set; }
            public string Mover { get; set; }
            public string MoverTier { get; set; }
            public string MoverName { get; set; }
            public string Holder { get; set; }
            public string HolderTier { get; set; }
            public string HolderName { get; set; }
            public string Rule { get; set; }
            public string Citation { get; set; }
            public bool Escalated { get; set; }
            public string EscalationReason { get; set; }
            /// <summary>
            /// The verdict's reroute constraint list, serialized as it is at the time of the
            /// append.
            /// </summary>
            public List<string> Constraints { get; set; }
        }

        public static void Append(Document doc, Guid runId, IEnumerable<PcagMovementVerdict> verdicts, string source)
        {
            try
            {
                string path = LogPath(doc);
                if (path == null || verdicts == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Rotation runs before writing, so once the old file has reached the limit the new
                // batch starts a fresh file.
                RotateIfHuge(path);
                var sb = new StringBuilder();
                foreach (PcagMovementVerdict v in verdicts)
                {
                    if (v == null) continue;
                    var e = ToEntry(v, runId, source);
                    sb.AppendLine(PcagJson.SerializeCompact(e));
                }
                // The directory may already have been created, but no line is written when every
                // verdict was null.
                if (sb.Length > 0) File.AppendAllText(path, sb.ToString());
            }
            catch { /* telemetry must never break a save */ }
        }

        /// <summary>Last N telemetry lines (UI diagnostics).</summary>
        public static List<string> ReadTail(Document doc, int count)
        {
            var outList = new List<string>();
            try
            {
                string path = LogPath(doc);
                if (path == null || !File.Exists(path)) return outList;
                string[] lines = File.ReadAllLines(path);
                // With 10 lines and count 3, this reads indices 7 to 9. A count of zero or less
                // still reads the last line. Blank lines are dropped after slicing, so fewer than
                // count may come back.
                for (int i = Math.Max(0, lines.Length - Math.Max(1, count)); i < lines.Length; i++)
                    if (!string.IsNullOrWhiteSpace(lines[i])) outList.Add(lines[i]);
            }
            catch { }
            return outList;
        }

        public static string LogPath(Document doc)
        {
            try
            {
                // A null document logs as "untitled", and documents with the same title share one
                // log file.
                string safe = Sanitize(doc?.Title ?? "untitled");
                return Path.Combine(App.UserDataDir, "Pcag", safe, "hierarchy-log.jsonl");
            }
            catch { return null; }
        }

        private static Entry ToEntry(PcagMovementVerdict v, Guid runId, string source)
        {
            // The mover key is matched against A's key, then B's. With no match, the row's tier
            // and name stay null.
            var moverCls = v.Mover != null && v.Mover.Equals(v.A?.Key) ? v.A : (v.Mover != null && v.Mover.Equals(v.B?.Key) ? v.B : null);
            var holderCls = v.Holder != null && v.Holder.Equals(v.A?.Key) ? v.A : (v.Holder != null && v.Holder.Equals(v.B?.Key) ? v.B : null);
            return new Entry
            {
                Utc = v.UtcAt,
                RunId = runId,
                Source = source ?? v.Source,
                Mover = v.Mover?.ToString(),
                MoverTier = moverCls?.Tier.ToString(),
                MoverName = moverCls?.ElementName,
                Holder = v.Holder?.ToString(),
                HolderTier = holderCls?.Tier.ToString(),
                HolderName = holderCls?.ElementName,
                Rule = v.RuleApplied,
                Citation = v.Citation,
                Escalated = v.EscalationRequired,
                EscalationReason = v.EscalationReason,
                Constraints = v.RerouteConstraints,
            };
        }

        private static void RotateIfHuge(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < MaxLogBytes) return;
                // hierarchy-log.jsonl becomes hierarchy-log.<UTC stamp>.jsonl. If the move fails,
                // the exception is swallowed and appending continues on the large file.
                string rotated = Path.ChangeExtension(path, $".{DateTime.UtcNow:yyyyMMddTHHmmssZ}.jsonl");
                File.Move(path, rotated);
            }
            catch { }
        }

        private static string Sanitize(string s)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(s.Length);
            // Each character that is invalid in a file name becomes '_', so the title always
            // yields a single path segment.
            foreach (char ch in s) sb.Append(Array.IndexOf(bad, ch) >= 0 ? '_' : ch);
            return sb.ToString();
        }
    }
}
