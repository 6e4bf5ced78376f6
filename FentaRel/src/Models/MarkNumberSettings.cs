/*
 * Stores mark-numbering options and gives a cheap, thread-safe check of whether numbering is
 * enabled for a file. EnabledFor caches its last answer, keyed on the path, whether the file
 * exists, its write time, its length and a version counter. Save bumps the version so the next
 * check reads the file again, even if the timestamp and size happen to match.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace FentaRel.Models {
    public class MarkNumberSettings {
        public bool Enabled { get; set; }
        public int StartAt { get; set; } = 1;
        public string Prefix { get; set; } = "";
        public bool CountDown { get; set; }

        public static string DefaultPath => App.ResolveConfigPath("MarkNumberSettings.json");

        /// <summary>
        /// Guards the cached probe fields below so they are always read and written as one
        /// consistent set.
        /// </summary>
        private static readonly object _probeGate = new object();
        private static int _pVersion = -1;
        private static string _pPath;
        private static bool _pExists;
        private static long _pTicks;
        private static long _pLen;
        /// <summary>
        /// Increased by each Save. A cached answer taken under an older version is ignored.
        /// </summary>
        private static int _version;
        private static bool _pValue;

        /// <summary>
        /// The file is stat'ed outside the lock, then the cache is compared field by field. On a
        /// miss the file is read, and an absent file counts as disabled.
        /// </summary>
        public static bool EnabledFor(string path) {
            try {
                int v = Volatile.Read(ref _version);
                var fi = new FileInfo(path);
                bool exists = fi.Exists;
                long ticksVal = exists ? fi.LastWriteTimeUtc.Ticks : 0L;
                long lenVal = exists ? fi.Length : 0L;

                lock (_probeGate) {
                    if (_pVersion == v && _pExists == exists && _pTicks == ticksVal && _pLen == lenVal &&
                        string.Equals(_pPath, path, StringComparison.Ordinal))
                        return _pValue;
                }

                MarkNumberSettings s = exists ? TryReadFile(path) : null;
                bool enabled = (s ?? new MarkNumberSettings()).Enabled;

                // An unreadable or unparseable file returns the default (false) without caching
                // it. The next call therefore tries the file again instead of keeping a stale
                // answer.
                if (exists && s == null)
                    return enabled;

                lock (_probeGate) {
                    _pPath = path;
                    _pExists = exists;
                    _pTicks = ticksVal;
                    _pLen = lenVal;
                    _pVersion = v;
                    _pValue = enabled;
                }
                return enabled;
            } catch {
                // Any unexpected error, for example a bad path passed to FileInfo, falls back to
                // an uncached Load.
                return Load(path).Enabled;
            }
        }

        public static MarkNumberSettings Load(string path) {
            MarkNumberSettings s = File.Exists(path) ? TryReadFile(path) : null;
            return s ?? new MarkNumberSettings();
        }

        private static MarkNumberSettings TryReadFile(string path) {
            try {
                return JsonConvert.DeserializeObject<MarkNumberSettings>(File.ReadAllText(path));
            } catch {
                return null;
            }
        }

        public void Save() {
            Save(DefaultPath);
        }

        /// <summary>
        /// Write failures are swallowed, but the version is still bumped, which only forces one
        /// extra reread.
        /// </summary>
        public void Save(string path) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
            } catch { }
            Interlocked.Increment(ref _version);
        }
    }
}
