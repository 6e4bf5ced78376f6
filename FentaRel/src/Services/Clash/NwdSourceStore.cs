/*
 * Persists one JSON object on disk that maps each docKey to its geometry files (path, frame and
 * trades), and returns them as Entry lists. Every public read and edit reloads the whole file.
 * Load tolerates a missing or damaged store. Add, Remove, SetFrame and SetTrades go through
 * LoadForEdit, change the map and write it all back with Save. Replace instead edits the raw JSON
 * tokens after strict checks and writes through SaveReplacement's temp-file swap. Paths compare
 * case-insensitively through SamePath, so paths that differ only in letter case count as the same
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Clash
{
    // Per-project record of which NWD/NWF files were merged into a clash
    // report, so the next refresh can reload the same federated review
    // instead of only the active model.
    //
    // Entries are namespaced per active model (docKey), not one global
    // list, so one discipline's exports never leak into another's clash
    // checks on the same project.
    public sealed class NwdSourceStore
    {
        public const string FrameAuto = "auto";
        public const string FrameInternal = "internal";
        public const string FrameShared = "shared";
        public const string FrameSharedInverse = "shared-inverse";
        /// <summary>
        /// NormalizeFrame turns any frame string outside these four into FrameAuto.
        /// </summary>
        public static readonly string[] Frames =
            new[] { FrameAuto, FrameInternal, FrameShared, FrameSharedInverse };

        private readonly string _storePath;

        /// <summary>
        /// Trims and lower-cases before matching, so " Shared " becomes "shared"; a null, blank or
        /// unknown value such as "global" falls back to "auto".
        /// </summary>
        public static string NormalizeFrame(string f)
        {
            if (string.IsNullOrWhiteSpace(f)) return FrameAuto;
            f = f.Trim().ToLowerInvariant();
            return Frames.Contains(f) ? f : FrameAuto;
        }

        // One geometry file as the user assigned it. Frame is the position
        // frame the file's geometry needs (auto/internal/shared/shared-
        // inverse) and Trades the discipline folders it represents; Frame
        // defaults to auto and Trades is empty until set. Older stores held
        // bare path strings, which FromToken still reads.
        public sealed class Entry
        {
            public string Path = "";
            public string Frame = FrameAuto;
            public List<string> Trades = new List<string>();

            /// <summary>
            /// Writes the object shape that FromToken reads back; Trades is copied into a new
            /// JArray.
            /// </summary>
            public JObject ToJson()
            {
                return new JObject
                {
                    ["path"] = Path,
                    ["frame"] = Frame,
                    ["trades"] = new JArray(Trades)
                };
            }

            /// <summary>
            /// Returns null rather than throwing for a null token, a blank legacy string, an object
            /// with no usable "path", and any other token type such as a number; Load drops those
            /// nulls and Replace rejects them. Frame goes through NormalizeFrame and blank trade
            /// names are dropped, but trades are not de-duplicated here.
            /// </summary>
            public static Entry FromToken(JToken t)
            {
                if (t == null) return null;

                if (t.Type == JTokenType.String)
                {
                    string legacy = (string)t;
                    return string.IsNullOrWhiteSpace(legacy) ? null : new Entry { Path = legacy };
                }

                if (t is JObject o)
                {
                    string p = (string)o["path"];
                    if (string.IsNullOrWhiteSpace(p)) return null;
                    var e = new Entry { Path = p, Frame = NormalizeFrame((string)o["frame"]) };
                    if (o["trades"] is JArray ta)
                        e.Trades = ta.Select(x => (string)x)
                                     .Where(s => !string.IsNullOrWhiteSpace(s))
                                     .ToList();
                    return e;
                }

                return null;
            }
        }

        /// <summary>
        /// Only keeps the path; nothing is read or created until the first load or edit.
        /// </summary>
        public NwdSourceStore(string storePath)
        {
            _storePath = storePath;
        }

        public string StorePath => _storePath;

        // Like Load, but a store that exists and cannot be read or parsed throws, so an edit
        // never rewrites the file from an empty map.
        private Dictionary<string, List<Entry>> LoadForEdit()
        {
            // The parsed result is thrown away: the call exists only to throw on a damaged file
            // before Load, which swallows its own errors.
            if (File.Exists(_storePath)) JObject.Parse(File.ReadAllText(_storePath));
            return Load();
        }

        // Missing or unreadable store behaves as empty. Legacy entries
        // (bare path strings under a docKey) load as plain entries and are
        // rewritten in the new shape on the next save.
        public Dictionary<string, List<Entry>> Load()
        {
            // docKeys compare ordinally, so their letter case matters, even though paths inside a
            // list compare case-insensitively.
            var map = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(_storePath)) return map;
                var root = JObject.Parse(File.ReadAllText(_storePath));
                foreach (JProperty prop in root.Properties())
                {
                    // A docKey whose value is not an array is skipped, so that key loads as
                    // absent.
                    if (!(prop.Value is JArray arr)) continue;
                    var list = new List<Entry>();
                    foreach (JToken t in arr)
                    {
                        Entry e = null;
                        // A bad entry is skipped on its own; the rest of that docKey's list still
                        // loads.
                        try { e = Entry.FromToken(t); }
                        catch (Exception parseEx) { System.Diagnostics.Debug.WriteLine("[NWD] Entry parse failed: " + parseEx.Message); }
                        // The first occurrence wins when a path repeats ignoring case, e.g.
                        // "A.nwd" followed by "a.nwd" keeps only "A.nwd".
                        if (e != null && !list.Any(x => SamePath(x.Path, e.Path)))
                            list.Add(e);
                    }
                    map[prop.Name] = list;
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[NWD] Source store load failed: " + ex.Message); }
            return map;
        }

        public void Save(Dictionary<string, List<Entry>> map)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath));
            var root = new JObject();
            foreach (KeyValuePair<string, List<Entry>> kv in map)
            {
                // docKeys with empty lists are left out of the file rather than stored as [].
                if (kv.Value.Count > 0)
                    root[kv.Key] = new JArray(kv.Value.Select(e => e.ToJson()));
            }
            // Rewrites the whole file in place; any token that Load skipped as unreadable is not
            // written back.
            File.WriteAllText(_storePath, root.ToString());
        }

        public List<Entry> Entries(string docKey)
        {
            // Returns copies, so changing a returned Entry never changes the store; SetFrame and
            // SetTrades do that. An unknown docKey yields an empty list, while a null docKey makes
            // the dictionary lookup throw ArgumentNullException.
            return Load().TryGetValue(docKey, out List<Entry> list)
                ? list.Select(Clone).ToList()
                : new List<Entry>();
        }

        /// <summary>
        /// Reloads the file on every call; returns null when the path is not registered under
        /// docKey.
        /// </summary>
        public Entry Find(string docKey, string path)
        {
            return Entries(docKey).FirstOrDefault(e => SamePath(e.Path, path));
        }

        public void Add(string docKey, string path)
        {
            // A blank path returns without touching the file; a path already present (ignoring
            // case) is left as it is, but the file is still rewritten.
            if (string.IsNullOrWhiteSpace(path)) return;
            Dictionary<string, List<Entry>> map = LoadForEdit();
            if (!map.TryGetValue(docKey, out List<Entry> list))
                map[docKey] = list = new List<Entry>();
            if (!list.Any(e => SamePath(e.Path, path)))
                list.Add(new Entry { Path = path });
            Save(map);
        }

        public void Remove(string docKey, string path)
        {
            Dictionary<string, List<Entry>> map = LoadForEdit();
            if (!map.TryGetValue(docKey, out List<Entry> list)) return;
            // Removes every case-insensitive match; an unknown docKey returns without writing.
            list.RemoveAll(e => SamePath(e.Path, path));
            if (list.Count == 0) map.Remove(docKey);
            Save(map);
        }

        /// <summary>
        /// Swaps a set of registered paths for one new path under docKey, and writes nothing unless
        /// the stored list still matches what the caller expects.
        /// </summary>
        public void Replace(
            string docKey,
            string newPath,
            IEnumerable<string> oldPaths)
        {
            if (string.IsNullOrWhiteSpace(docKey)
                || string.IsNullOrWhiteSpace(newPath))
                throw new ArgumentException("The project and new geometry path are required.");

            // A null oldPaths counts as none, so the call just appends newPath with an Auto frame.
            string[] old = (oldPaths ?? Enumerable.Empty<string>()).ToArray();
            if (old.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("An earlier geometry path is missing.");
            var oldSet = new HashSet<string>(
                old, StringComparer.OrdinalIgnoreCase);

            // Works on the raw JSON rather than Load, because Load hides unreadable entries and
            // rewriting from its map would drop them.
            JObject root = File.Exists(_storePath)
                ? JObject.Parse(File.ReadAllText(_storePath))
                : new JObject();
            JToken current = root[docKey];
            if (current != null && !(current is JArray))
                throw new InvalidDataException(
                    "The saved geometry list needs review before it can be replaced.");

            JArray items = current as JArray ?? new JArray();
            var parsed = items.Select(token => new {
                Token = token,
                Entry = Entry.FromToken(token)
            }).ToList();
            if (parsed.Any(item => item.Entry == null))
                throw new InvalidDataException(
                    "An earlier geometry entry could not be read. The saved list was preserved.");
            // Every old path must still be registered; if another edit removed one after the
            // caller read the list, the call stops here.
            if (old.Any(path => !parsed.Any(item =>
                    SamePath(item.Entry.Path, path))))
                throw new InvalidDataException(
                    "The saved geometry list changed. Refresh it before replacing the earlier models.");
            // newPath may equal one of the old paths, but not an entry that would stay behind,
            // which would leave a duplicate.
            if (parsed.Any(item => SamePath(item.Entry.Path, newPath)
                    && !oldSet.Contains(item.Entry.Path)))
                throw new InvalidDataException(
                    "The new geometry is already registered. Refresh the saved geometry list.");

            // A model can hold discipline sets with different frames.
            // When the replacement does not set one, preserve the old
            // frame only when all earlier uses already agree; otherwise
            // Auto forces the user to confirm the new disk location.
            List<string> oldFrames = parsed
                .Where(item => oldSet.Contains(item.Entry.Path))
                .Select(item => NormalizeFrame(item.Entry.Frame))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Example: old entries framed "shared" and "shared" give "shared", while "shared" and
            // "internal" give "auto"; the replacement's Trades start empty.
            var replacement = new Entry {
                Path = newPath,
                Frame = oldFrames.Count == 1
                    ? oldFrames[0]
                    : FrameAuto
            };

            // Kept entries are written as clones of their original tokens, so any extra fields
            // they carry survive; the replacement goes at the end of the list.
            root[docKey] = new JArray(
                parsed.Where(item => !oldSet.Contains(item.Entry.Path))
                    .Select(item => (JToken)item.Token.DeepClone())
                    .Concat(new[] { replacement.ToJson() }));
            SaveReplacement(root);
        }

        // Atomic write so an interrupted write cannot leave a half JSON
        // file that silently loads as empty and drops entries.
        private void SaveReplacement(JObject root)
        {
            string finalPath = Path.GetFullPath(_storePath);
            string dir = Path.GetDirectoryName(finalPath);
            Directory.CreateDirectory(dir);
            // The temp file sits in the target folder, so the later Replace or Move stays on the
            // same volume.
            string temp = Path.Combine(
                dir,
                ".geometry-replace-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // CreateNew with a random name means the temp write never overwrites an existing
                // file.
                using (FileStream fs = new FileStream(
                    temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs)) {
                    sw.Write(root.ToString());
                    sw.Flush();
                    // Flush(true) asks the OS to push the bytes to disk before the swap.
                    fs.Flush(true);
                }
                // File.Replace needs an existing target, so a first-time store is moved into place
                // instead; the null argument means no backup file is kept.
                if (File.Exists(finalPath))
                    File.Replace(temp, finalPath, null);
                else File.Move(temp, finalPath);
            } finally {
                // After a successful swap the temp file is already gone, so this deletes it only
                // when the write or the swap failed.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception cleanupEx) {
                    System.Diagnostics.Debug.WriteLine(
                        "[NWD] Temporary cleanup failed: "
                        + cleanupEx.Message);
                }
            }
        }

        /// <summary>
        /// Returns false and writes nothing when the docKey or path is not registered; the frame is
        /// normalized first, so an unknown value is stored as "auto".
        /// </summary>
        public bool SetFrame(string docKey, string path, string frame)
        {
            Dictionary<string, List<Entry>> map = LoadForEdit();
            if (!map.TryGetValue(docKey, out List<Entry> list)) return false;
            Entry e = list.FirstOrDefault(x => SamePath(x.Path, path));
            if (e == null) return false;
            e.Frame = NormalizeFrame(frame);
            Save(map);
            return true;
        }

        public bool SetTrades(string docKey, string path, IEnumerable<string> trades)
        {
            Dictionary<string, List<Entry>> map = LoadForEdit();
            if (!map.TryGetValue(docKey, out List<Entry> list)) return false;
            Entry e = list.FirstOrDefault(x => SamePath(x.Path, path));
            if (e == null) return false;
            // A null trades argument clears the list; blanks are dropped and case-insensitive
            // duplicates collapse to the first spelling, e.g. ["Mech", "mech", ""] stores
            // ["Mech"].
            e.Trades = (trades ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            Save(map);
            return true;
        }

        public static bool SamePath(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static Entry Clone(Entry e)
        {
            // The Trades list is copied so the clone can be edited on its own.
            return new Entry { Path = e.Path, Frame = e.Frame, Trades = new List<string>(e.Trades) };
        }
    }
}
