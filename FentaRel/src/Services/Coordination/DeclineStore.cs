/*
 * Remembers declined keys on two layers: an in-memory session set of exact keys, and a capped list
 * of lasting keys that, when a path is given, is shared through a JSON file under a named mutex.
 * Writes to the lasting list go through Change, which re-reads the file under the mutex before
 * editing and only writes back when the edit reports a change. Lookups re-read the file only when
 * its write-time/length stamp differs from the one last seen. Every file or mutex fault is
 * swallowed, leaving the in-memory state as it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace FentaRel.Services.Coordination
{
    /// <summary>Persistent, bounded, fail-open Revit-session decline memory.</summary>
    public sealed class DeclineStore
    {
        /// <summary>
        /// Upper bound on lasting keys; when exceeded, the earliest-listed keys are dropped first,
        /// e.g. adding to a full 500-key list removes index 0.
        /// </summary>
        public const int Cap = 500;

        private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(2);

        private readonly object _gate = new object();
        private readonly string _path;
        private readonly string _lockName;
        private readonly HashSet<string> _session
            = new HashSet<string>(StringComparer.Ordinal);
        private List<string> _lasting = new List<string>();
        /// <summary>
        /// Stamp of the file as of the last Read or Write; RefreshIfChanged compares against it to
        /// skip needless reads.
        /// </summary>
        private string _seen;

        public DeclineStore(string path)
        {
            // A null or blank path makes the store memory-only, and _lockName then stays null.
            _path = string.IsNullOrWhiteSpace(path) ? null : path;
            if (_path == null) return;
            string full;
            // Lowercasing the full path lets differently cased spellings of one file share a
            // single mutex; if GetFullPath throws, the raw path is used.
            try { full = Path.GetFullPath(_path); } catch { full = _path; }
            // Mutex names cannot contain '\\' below "Local\\"; never hash a
            // synthetic empty path, which would serialize every absent-path
            // store in every Revit AppDomain with no shared backing file.
            _lockName = "Local\\FentaRel.CoordinatorDeclines."
                      + CoordinationPolicy.Hash(full.ToLowerInvariant())
                            .Substring(0, 32);
        }

        /// <summary>
        /// Record a decline on both layers. The returned snapshot lets a
        /// failed request exactly undo only these two membership facts.
        /// </summary>
        public Snapshot Add(string exactKey, string lastingKey)
        {
            lock (_gate)
            {
                // HadExact is captured before insertion so Restore knows whether this call
                // introduced the key.
                var before = new Snapshot
                {
                    Exact = exactKey,
                    Lasting = lastingKey,
                    HadExact = exactKey != null && _session.Contains(exactKey)
                };
                if (!string.IsNullOrEmpty(exactKey)) _session.Add(exactKey);
                if (!string.IsNullOrEmpty(lastingKey))
                    Change(list =>
                    {
                        // Runs after Change has re-read the file, so HadLasting reflects what
                        // other processes had written, not just local memory.
                        before.HadLasting = list.Contains(lastingKey);
                        // Returning false skips the write when the key is already present.
                        if (before.HadLasting) return false;
                        list.Add(lastingKey);
                        while (list.Count > Cap) list.RemoveAt(0);
                        return true;
                    });
                return before;
            }
        }

        public void Restore(Snapshot before)
        {
            if (before == null) return;
            lock (_gate)
            {
                // Removes only keys that this Add introduced; keys present beforehand survive the
                // undo.
                if (!before.HadExact && before.Exact != null)
                    _session.Remove(before.Exact);
                // HadLasting stays false when Lasting was empty, so this check also skips the case
                // where Add never touched the lasting layer.
                if (!before.HadLasting && !string.IsNullOrEmpty(before.Lasting))
                    Change(list => list.Remove(before.Lasting));
            }
        }

        /// <summary>Forget a decline on both layers.</summary>
        public void Remove(string exactKey, string lastingKey)
        {
            lock (_gate)
            {
                if (exactKey != null) _session.Remove(exactKey);
                if (!string.IsNullOrEmpty(lastingKey))
                    Change(list => list.Remove(lastingKey));
            }
        }

        public bool ContainsExact(string exactKey)
        {
            if (string.IsNullOrEmpty(exactKey)) return false;
            lock (_gate) return _session.Contains(exactKey);
        }

        /// <summary>
        /// Enforcement: exact session OR lasting, consulting lasting disk only
        /// on a tier-1 miss after checking the current validators.
        /// </summary>
        public bool Contains(string exactKey, string lastingKey)
        {
            lock (_gate)
            {
                // A session hit answers without touching the file.
                if (!string.IsNullOrEmpty(exactKey) && _session.Contains(exactKey))
                    return true;
                if (string.IsNullOrEmpty(lastingKey)) return false;
                RefreshIfChanged();
                if (!_lasting.Contains(lastingKey)) return false;
                // A lasting hit is copied into the session set, so later checks for the same exact
                // key skip the disk.
                if (!string.IsNullOrEmpty(exactKey)) _session.Add(exactKey);
                return true;
            }
        }

        public int LastingCount
        {
            get
            {
                lock (_gate)
                {
                    // Refreshes first, so the count includes keys written by other processes.
                    RefreshIfChanged();
                    return _lasting.Count;
                }
            }
        }

        private void Change(Func<List<string>, bool> change)
        {
            if (_path == null)
            {
                // Memory-only store: the edit applies directly and nothing is read or written.
                change(_lasting);
                return;
            }
            using (new HeldLock(_lockName))
            {
                // Reading under the lock before editing keeps concurrent writers from overwriting
                // each other's additions with a stale list.
                Read();
                if (change(_lasting)) Write();
            }
        }

        private void RefreshIfChanged()
        {
            if (_path == null) return;
            if (FileStamp() == _seen) return;
            // Reads under the mutex so a half-finished write from another process is not observed.
            using (new HeldLock(_lockName)) Read();
        }

        private string FileStamp()
        {
            try
            {
                var info = new FileInfo(_path);
                // Yields "none" for a missing file, "ticks:length" otherwise, and "unknown" on a
                // fault; two consecutive "unknown" stamps compare equal, so no re-read follows.
                return !info.Exists
                    ? "none"
                    : info.LastWriteTimeUtc.Ticks.ToString(
                          CultureInfo.InvariantCulture) + ":" +
                      info.Length.ToString(CultureInfo.InvariantCulture);
            }
            catch { return "unknown"; }
        }

        private void Read()
        {
            // The stamp is taken before reading, so a write that lands during the read leaves a
            // newer stamp on disk and triggers another read later.
            var stamp = FileStamp();
            try
            {
                var next = new List<string>();
                if (File.Exists(_path))
                {
                    var doc = Newtonsoft.Json.JsonConvert
                        .DeserializeObject<DeclineFile>(File.ReadAllText(_path));
                    // Empty keys and duplicates are dropped; the Version field is not checked.
                    if (doc?.Keys != null)
                        next.AddRange(doc.Keys.Where(
                            k => !string.IsNullOrEmpty(k)).Distinct());
                }
                while (next.Count > Cap) next.RemoveAt(0);
                _lasting = next;
            }
            catch
            {
                // Preserve the last known store; never grant on a read fault.
            }
            // Recorded even after a failed parse, so the same file is not parsed again until its
            // stamp changes.
            _seen = stamp;
        }

        private void Write()
        {
            try
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                // The temp name carries the process id, so processes do not collide on the temp
                // file; the content is then swapped in with Replace or Move.
                var tmp = _path + "." + Process.GetCurrentProcess().Id.ToString(
                              CultureInfo.InvariantCulture) + ".tmp";
                File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(
                    new DeclineFile { Version = 1, Keys = _lasting.ToList() }));
                if (File.Exists(_path)) File.Replace(tmp, _path, null);
                else File.Move(tmp, _path);
                // Recording our own write's stamp keeps the next lookup from re-reading what we
                // just wrote.
                _seen = FileStamp();
            }
            catch
            {
                // Advisory persistence fault: retain session-only state.
            }
        }

        /// <summary>
        /// Holds the named mutex for the span of a using block; when the wait returns false after
        /// LockWait, _owned is false and the caller's block still runs.
        /// </summary>
        private sealed class HeldLock : IDisposable
        {
            private readonly Mutex _mutex;
            private readonly bool _owned;

            public HeldLock(string name)
            {
                // No name means no mutex and no ownership; Dispose then does nothing.
                if (string.IsNullOrEmpty(name)) return;
                try
                {
                    _mutex = new Mutex(false, name);
                    // An abandoned mutex still grants ownership; it means a
                    // previous writer died, which must not wedge admission.
                    try { _owned = _mutex.WaitOne(LockWait); }
                    catch (AbandonedMutexException) { _owned = true; }
                }
                catch
                {
                    // Timeout/creation fault degrades to current-session state.
                    try { _mutex?.Dispose(); } catch { }
                    _mutex = null;
                    _owned = false;
                }
            }

            public void Dispose()
            {
                // Releases only when ownership was gained, since releasing an unowned mutex
                // throws.
                try { if (_owned) _mutex.ReleaseMutex(); } catch { }
                try { _mutex?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Records an Add's keys and whether each was already present, which is everything Restore
        /// needs.
        /// </summary>
        public sealed class Snapshot
        {
            public string Exact;
            public string Lasting;
            public bool HadExact;
            public bool HadLasting;
        }

        /// <summary>
        /// On-disk JSON shape; Write always sets Version to 1.
        /// </summary>
        public sealed class DeclineFile
        {
            public int Version { get; set; }
            public List<string> Keys { get; set; }
        }
    }
}
