/*
 * Issues single-use tokens that bind a confirmed element-number review to one package, source,
 * model, revision and source version. Callers Issue a token, Validate it against the current
 * values, then call Consumed once it is used. Entries live five minutes, and at most 32 are held,
 * with the oldest evicted first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Coordination
{
    internal sealed class CoordinationNumericReview
    {
        private sealed class Entry
        {
            internal string Package;
            internal string Source;
            internal string Model;
            internal string Revision;
            internal string SourceVersion;
            internal DateTime Created;
        }
        /// <summary>
        /// Clock used for creation times and expiry; it defaults to UTC now.
        /// </summary>
        private readonly Func<DateTime> _now;
        private readonly System.Collections.Generic.Dictionary<string, Entry> _entries = new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.Ordinal);
        internal CoordinationNumericReview(Func<DateTime> now = null) { _now = now ?? (() => DateTime.UtcNow); }

        internal string Issue(string package, string source, string model, string revision, string sourceVersion, int found)
        {
            // A review that found zero element numbers cannot be confirmed.
            if (string.IsNullOrEmpty(package) || string.IsNullOrEmpty(source) || string.IsNullOrEmpty(model) || string.IsNullOrEmpty(revision) || found <= 0) throw new InvalidOperationException("Review a model with at least one element number found before confirming it.");
            Prune();
            // At the 32-entry limit, the entry with the earliest creation time is dropped before
            // adding.
            if (_entries.Count >= 32) _entries.Remove(_entries.OrderBy(e => e.Value.Created).First().Key);
            var token = Guid.NewGuid().ToString("N");
            _entries[token] = new Entry { Package = package, Source = source, Model = model, Revision = revision, SourceVersion = sourceVersion ?? "", Created = _now() };
            return token;
        }
        internal void Validate(string token, string package, string source, string model, string revision, string sourceVersion)
        {
            Prune();
            Entry entry;
            // Validate leaves the entry in place; only Consumed or expiry removes it.
            if (string.IsNullOrEmpty(token) || !_entries.TryGetValue(token, out entry)) throw new InvalidOperationException("Review the element numbers again; that review expired or was already used.");
            // A null source version matches the empty string that Issue stores.
            if (entry.Package != package || entry.Source != source || entry.Model != model || entry.Revision != revision || entry.SourceVersion != (sourceVersion ?? "")) throw new InvalidOperationException("The reading or Revit model changed after the review. Review the element numbers again.");
        }
        internal void Consumed(string token) { if (token != null) _entries.Remove(token); }
        private void Prune()
        {
            var now = _now();
            // Drops entries five or more minutes old, so one created at 10:00 is gone at 10:05,
            // and also any entry stamped later than the current clock.
            foreach (var key in _entries.Where(e => e.Value.Created > now || now - e.Value.Created >= TimeSpan.FromMinutes(5)).Select(e => e.Key).ToList()) _entries.Remove(key);
        }
    }
}
