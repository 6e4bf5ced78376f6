/*
 * Loads and saves a JSON list of sheet naming standards kept in one file per directory, returning
 * each outcome as a JObject with an ok flag instead of throwing. A load reports a revision, the
 * SHA-256 hex of the file bytes or "empty" when the file is absent, and a save must send that
 * revision back. A save re-reads the file under a named mutex, refuses when the revision no longer
 * matches, and writes through a temporary file. Both paths rebuild entries through Validate, so
 * saved files hold only known fields with defaults filled in.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Sheets
{
    internal static class SheetNamingStandardsStore
    {
        private const string FileName = "SheetNamingStandards.json";
        public static JObject Load(string directory)
        {
            try
            {
                string path = Path.Combine(directory, FileName);
                byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
                // A missing file loads as an empty list with revision "empty"; a file without a
                // standards array fails validation and yields an error object.
                JArray standards = bytes == null ? new JArray() : Validate(JObject.Parse(Encoding.UTF8.GetString(bytes))["standards"] as JArray);
                return new JObject { ["ok"] = true, ["standards"] = standards, ["revision"] = Revision(bytes) };
            }
            catch (Exception error) { return Error("Could not load naming standards. " + error.Message); }
        }

        public static JObject Save(string directory, JObject payload)
        {
            string temporary = null;
            try
            {
                // Validation runs before locking, so a bad payload fails without touching the
                // file.
                JArray standards = Validate(payload?["standards"] as JArray); string expected = (string)payload?["revision"];
                if (string.IsNullOrEmpty(expected)) return Error("Reload naming standards before saving.");
                string path = Path.GetFullPath(Path.Combine(directory, FileName));
                // The mutex name comes from a hash of the upper-cased full path, so saves to the
                // same file share one lock while other directories get their own, and the path's
                // backslashes never reach the mutex name.
                string mutexKey = Revision(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
                using (var mutex = new System.Threading.Mutex(false, "Local\\FentaRelSheetStandards_" + mutexKey))
                {
                    // An abandoned mutex still grants ownership to this thread, so it counts as
                    // locked.
                    bool locked = false; try { locked = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (System.Threading.AbandonedMutexException) { locked = true; }
                    if (!locked) return Error("Another window is saving naming standards. Try again.");
                    try
                    {
                        byte[] current = File.Exists(path) ? File.ReadAllBytes(path) : null;
                        // For example, a window that loaded while no file existed holds "empty"
                        // and can save only if nobody has created the file since.
                        if (!string.Equals(expected, Revision(current), StringComparison.Ordinal)) return Error("Naming standards changed in another window. Reload standards before saving.");
                        var document = new JObject { ["schemaVersion"] = 1, ["standards"] = standards };
                        byte[] bytes = new UTF8Encoding(false).GetBytes(document.ToString(Formatting.Indented));
                        Directory.CreateDirectory(directory);
                        // The full content goes to a uniquely named temporary file first, so a
                        // failed write leaves the existing standards file untouched.
                        temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllBytes(temporary, bytes);
                        // temporary is cleared only after the replace or move succeeds, so the
                        // outer finally deletes the leftover file on any failure.
                        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); temporary = null;
                        // The new revision is hashed from the bytes just written, matching what
                        // the next Load computes.
                        return new JObject { ["ok"] = true, ["revision"] = Revision(bytes) };
                    }
                    finally { if (locked) mutex.ReleaseMutex(); }
                }
            }
            catch (Exception error) { return Error("Could not save naming standards. " + error.Message); }
            finally { if (temporary != null) { try { File.Delete(temporary); } catch {} } }
        }

        /// <summary>
        /// Each entry is rebuilt from scratch, so unknown properties are dropped and absent ones
        /// get defaults; the first invalid entry rejects the whole list.
        /// </summary>
        private static JArray Validate(JArray items)
        {
            if (items == null) throw new ArgumentException("A standards list is required.");
            if (items.Count > 100) throw new ArgumentException("Keep no more than 100 naming standards.");
            var ids = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new JArray();
            foreach (JToken token in items)
            {
                var item = token as JObject; if (item == null) throw new ArgumentException("Invalid naming standard.");
                string id = Text(item, "id", "", 80), name = Text(item, "name", "", 80).Trim();
                // Ids compare ignoring case, so 'A1' and 'a1' clash; the pattern requires a
                // leading letter or digit and at most 80 characters.
                if (!Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9_-]{0,79}$") || !ids.Add(id)) throw new ArgumentException("Naming standards must have unique valid identifiers.");
                if (name.Length == 0 || !names.Add(name)) throw new ArgumentException("Give each naming standard a unique name.");
                string field = Text(item, "field", "number", 16), mode = Text(item, "mode", "prefix", 16);
                if (field != "number" && field != "name") throw new ArgumentException("Choose sheet numbers or sheet titles.");
                if (mode != "prefix" && mode != "replace" && mode != "sequence") throw new ArgumentException("Unknown naming method.");
                if (mode == "sequence" && field != "number") throw new ArgumentException("Number sequences apply only to sheet numbers.");
                // Find, replace and template are kept for every mode, with the template defaulting
                // to MP1.{NN}.
                string find = Text(item, "find", "", 256), replace = Text(item, "replace", "", 256), template = Text(item, "template", "MP1.{NN}", 256);
                if (mode != "sequence" && find.Length == 0) throw new ArgumentException("Enter the text to find before saving.");
                if (mode == "sequence")
                {
                    // The template needs at least one {N...} run of 1 to 99 N's, and no run may be
                    // longer; for example 'MP1.{NN}' passes and 'MP1.{X}' fails.
                    if (!Regex.IsMatch(template, "\\{N{1,99}\\}") || System.Linq.Enumerable.Cast<Match>(Regex.Matches(template, "\\{(N+)\\}")).Any(m => m.Groups[1].Length > 99)) throw new ArgumentException("A numbering standard needs a {N}, {NN} or similar sequence placeholder.");
                }
                int start = Integer(item, "start", 1), step = Integer(item, "step", 1); if (start < 0 || step <= 0) throw new ArgumentException("Start must be zero or greater and increment must be positive.");
                // An absent matchCase means false; any non-boolean JSON value, including null, is
                // rejected.
                bool matchCase = item["matchCase"] != null ? item["matchCase"].Type == JTokenType.Boolean ? (bool)item["matchCase"] : throw new ArgumentException("Match case must be on or off.") : false;
                result.Add(new JObject { ["id"] = id, ["name"] = name, ["field"] = field, ["mode"] = mode, ["find"] = find, ["replace"] = replace, ["matchCase"] = matchCase, ["template"] = template, ["start"] = start, ["step"] = step });
            }
            return result;
        }
        /// <summary>
        /// Absent keys take the fallback; a present non-string value, including JSON null, an
        /// over-long string or any control character is rejected.
        /// </summary>
        private static string Text(JObject item, string key, string fallback, int max)
        {
            JToken token = item[key]; if (token != null && token.Type != JTokenType.String) throw new ArgumentException("Invalid " + key + ".");
            string value = (string)token ?? fallback; if (value.Length > max || System.Linq.Enumerable.Any(value, char.IsControl)) throw new ArgumentException(key + " is too long or contains a control character.");
            return value;
        }
        /// <summary>
        /// Only JSON integer tokens pass, so 1.0 or "1" throw rather than being converted.
        /// </summary>
        private static int Integer(JObject item, string key, int fallback)
        {
            if (item[key] == null) return fallback; if (item[key].Type != JTokenType.Integer) throw new ArgumentException(key + " must be a whole number."); return (int)item[key];
        }
        /// <summary>
        /// A missing file maps to the literal "empty", which can never equal a hex digest, so
        /// absent and present files never share a revision.
        /// </summary>
        private static string Revision(byte[] bytes) { if (bytes == null) return "empty"; using (SHA256 hash = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        private static JObject Error(string message) { return new JObject { ["ok"] = false, ["error"] = message }; }
    }
}
