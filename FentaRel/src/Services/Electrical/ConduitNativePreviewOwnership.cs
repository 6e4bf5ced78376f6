/*
 * Keeps a lock-guarded registry of preview sessions, each owning a fixed set of ghost elements,
 * and checks every state change against the caller's document, owner, view and exact current ghost
 * set. Register validates the inputs and rejects ghosts that existed before creation or that
 * belong to another live preview in the same document. The Require methods check a Previewing
 * record, and the Mark methods repeat those checks before finishing it as Accepted or Discarded.
 * RestoreAfterVerifiedUndo returns an accepted record to Previewing, and
 * AbortRolledBackRegistration is the only path that removes a record, so any other completed
 * session ID stays taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Electrical
{
    internal sealed class ConduitNativePreviewOwnership
    {
        /// <summary>
        /// Pairs an element ID with its UniqueId; the constructor accepts any values, and validity
        /// is enforced only where Entries checks a whole set.
        /// </summary>
        internal sealed class Entry
        {
            internal long ElementId { get; }
            internal string UniqueId { get; }
            internal Entry(long elementId, string uniqueId)
            {
                ElementId = elementId;
                UniqueId = uniqueId;
            }
        }

        /// <summary>
        /// Only Previewing passes RequireIdentity; Accepted can return to Previewing through
        /// RestoreAfterVerifiedUndo, and nothing shown leaves Discarded.
        /// </summary>
        internal enum PreviewState { Previewing, Accepted, Discarded }

        internal sealed class Record
        {
            private readonly Entry[] ghosts;
            /// <summary>
            /// Stays empty until MarkAccepted binds a receipt; an empty receipt makes
            /// RestoreAfterVerifiedUndo refuse the record.
            /// </summary>
            private Entry[] acceptedNative = Array.Empty<Entry>();
            internal string SessionId { get; }
            internal string DocumentToken { get; }
            internal string OwnerToken { get; }
            internal long ViewId { get; }
            internal string ViewUniqueId { get; }
            internal string SourceFingerprint { get; }
            internal string RequestFingerprint { get; }
            internal DateTime CreatedUtc { get; }
            internal bool CanAcceptNativeVerified { get; }
            internal PreviewState State { get; private set; }
            /// <summary>
            /// AsReadOnly wraps the array, so callers can read the entries but cannot replace or
            /// reorder them.
            /// </summary>
            internal IReadOnlyList<Entry> AcceptedNativeEntries => Array.AsReadOnly(acceptedNative);
            internal IReadOnlyList<Entry> GhostEntries => Array.AsReadOnly(ghosts);
            internal Record(string session, string document, string owner, long viewId,
                string viewUid, string source, string request,
                Entry[] entries, DateTime created, bool verified)
            {
                SessionId = session; DocumentToken = document; OwnerToken = owner;
                ViewId = viewId; ViewUniqueId = viewUid;
                SourceFingerprint = source; RequestFingerprint = request;
                ghosts = entries; CreatedUtc = created; CanAcceptNativeVerified = verified;
                State = PreviewState.Previewing;
            }
            /// <summary>
            /// Neither mutator validates anything; the owning class performs all checks under its
            /// gate before calling them.
            /// </summary>
            internal void Finish(PreviewState state) { State = state; }
            internal void BindAcceptedNative(Entry[] entries) { acceptedNative = entries; }
        }

        /// <summary>
        /// Measured from CreatedUtc, which never changes, so a restored preview keeps the original
        /// deadline.
        /// </summary>
        internal static readonly TimeSpan AcceptanceLifetime = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Ordinal keys, so session IDs differing only by case are separate sessions.
        /// </summary>
        private readonly Dictionary<string, Record> records = new Dictionary<string, Record>(StringComparer.Ordinal);
        /// <summary>
        /// Every read and write of the dictionary and of record state happens while holding this
        /// lock.
        /// </summary>
        private readonly object gate = new object();

        /// <summary>
        /// Rejects null, empty and whitespace-only strings alike.
        /// </summary>
        private static void Text(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException("Preview identity and fingerprints must be explicit.");
        }

        /// <summary>
        /// Materializes the sequence once, then requires 1 to 100000 non-null entries with positive
        /// IDs, non-blank UniqueIds, and no repeated ID or UniqueId; for example {5,"a"} and
        /// {5,"b"} give one distinct ID for two entries and throw.
        /// </summary>
        private static Entry[] Entries(IEnumerable<Entry> values)
        {
            Entry[] result = values == null ? null : values.ToArray();
            if (result == null || result.Length == 0 || result.Length > 100000 ||
                result.Any(e => e == null || e.ElementId <= 0L || string.IsNullOrWhiteSpace(e.UniqueId)) ||
                result.Select(e => e.ElementId).Distinct().Count() != result.Length ||
                result.Select(e => e.UniqueId).Distinct(StringComparer.Ordinal).Count() != result.Length)
                throw new InvalidOperationException(
                    "A nonempty exact preview entry set with unique element IDs and UniqueIds is required.");
            return result;
        }

        /// <summary>
        /// Checks that depend only on the arguments run before the lock; only the checks against
        /// other records run inside it.
        /// </summary>
        internal Record Register(string sessionId, string documentToken, string ownerToken,
            long viewId, string viewUniqueId, string sourceFingerprint, string requestFingerprint,
            IEnumerable<Entry> ghostEntries, IEnumerable<long> preexistingElementIds,
            DateTime createdUtc, bool canAcceptNativeVerified)
        {
            Text(sessionId); Text(documentToken); Text(ownerToken);
            Text(viewUniqueId); Text(sourceFingerprint); Text(requestFingerprint);
            // A Local or Unspecified DateTime is rejected even if it names the same instant, since
            // later expiry arithmetic assumes UTC.
            if (viewId <= 0L || createdUtc.Kind != DateTimeKind.Utc)
                throw new InvalidOperationException("An exact preview view and UTC creation time are required.");
            Entry[] ghosts = Entries(ghostEntries);
            if (preexistingElementIds == null)
                throw new InvalidOperationException("The pre-creation element inventory is required.");
            // Any ghost whose ID was already present before the preview was built cannot be
            // claimed as owned.
            HashSet<long> prior = new HashSet<long>(preexistingElementIds);
            if (ghosts.Any(e => prior.Contains(e.ElementId)))
                throw new InvalidOperationException("Existing elements cannot be registered as owned preview ghosts.");
            lock (gate)
            {
                // Completed records stay in the dictionary, so this also refuses IDs of accepted
                // or discarded sessions.
                if (records.ContainsKey(sessionId))
                    throw new InvalidOperationException("A preview session ID cannot be reused.");
                HashSet<long> incomingIds = new HashSet<long>(ghosts.Select(e => e.ElementId));
                HashSet<string> incomingUids = new HashSet<string>(ghosts.Select(e => e.UniqueId), StringComparer.Ordinal);
                // Only live previews in the same document conflict, and a shared ID or a shared
                // UniqueId is enough; accepted or discarded records do not block.
                if (records.Values.Any(r => r.State == PreviewState.Previewing &&
                        r.DocumentToken == documentToken &&
                        r.GhostEntries.Any(e => incomingIds.Contains(e.ElementId) ||
                                                incomingUids.Contains(e.UniqueId))))
                    throw new InvalidOperationException("A ghost already belongs to another live preview.");
                Record result = new Record(sessionId, documentToken, ownerToken, viewId, viewUniqueId,
                    sourceFingerprint, requestFingerprint, ghosts, createdUtc, canAcceptNativeVerified);
                records.Add(sessionId, result);
                return result;
            }
        }

        /// <summary>
        /// Takes no lock itself, so every caller must already hold gate.
        /// </summary>
        private Record RequireIdentity(string sessionId, string documentToken, string ownerToken,
            long viewId, string viewUniqueId, IEnumerable<Entry> currentEntries)
        {
            Record record;
            if (string.IsNullOrWhiteSpace(sessionId) || !records.TryGetValue(sessionId, out record) ||
                record.State != PreviewState.Previewing)
                throw new InvalidOperationException("The preview is missing or already completed.");
            if (record.DocumentToken != documentToken || record.OwnerToken != ownerToken ||
                record.ViewId != viewId || record.ViewUniqueId != viewUniqueId)
                throw new InvalidOperationException("The preview belongs to a different document, window owner or view.");
            Entry[] current = Entries(currentEntries);
            Dictionary<long, string> expected = record.GhostEntries.ToDictionary(e => e.ElementId, e => e.UniqueId);
            // Because Entries guarantees unique IDs, equal counts plus every current entry
            // matching means the sets are identical; for example stored {1:"a",2:"b"} against
            // current {1:"a",2:"c"} throws on the UniqueId mismatch.
            if (current.Length != expected.Count || current.Any(e => !expected.TryGetValue(e.ElementId, out string uniqueId) || uniqueId != e.UniqueId))
                throw new InvalidOperationException("The complete original ghost ID and UniqueId set is required; an element was missing, added or substituted.");
            return record;
        }

        internal Record RequireAccept(string sessionId, string documentToken, string ownerToken,
            long viewId, string viewUniqueId, string sourceFingerprint, string requestFingerprint,
            IEnumerable<Entry> currentEntries, DateTime nowUtc)
        {
            lock (gate)
            {
                Record record = RequireIdentity(sessionId, documentToken, ownerToken, viewId, viewUniqueId, currentEntries);
                if (!record.CanAcceptNativeVerified)
                    throw new InvalidOperationException("Native dry-run verification is required before acceptance.");
                if (record.SourceFingerprint != sourceFingerprint || record.RequestFingerprint != requestFingerprint)
                    throw new InvalidOperationException("The source or route request changed. Rebuild the preview.");
                // With creation at 10:00Z, a time of 10:30:00Z is exactly 30 minutes and passes,
                // 10:30:01Z is over and throws, and 09:59Z throws because it precedes creation.
                if (nowUtc.Kind != DateTimeKind.Utc || nowUtc < record.CreatedUtc || nowUtc - record.CreatedUtc > AcceptanceLifetime)
                    throw new InvalidOperationException("Preview acceptance expired or the UTC clock moved backwards. Discard and rebuild.");
                return record;
            }
        }

        /// <summary>
        /// Checks only identity and the exact ghost set, with no fingerprint, verification or
        /// expiry test, so an expired preview can still be discarded.
        /// </summary>
        internal Record RequireDiscard(string sessionId, string documentToken, string ownerToken,
            long viewId, string viewUniqueId, IEnumerable<Entry> currentEntries)
        {
            lock (gate)
            {
                Record record = RequireIdentity(sessionId, documentToken, ownerToken, viewId, viewUniqueId, currentEntries);
                return record;
            }
        }

        /// <summary>
        /// The nested lock inside RequireAccept is taken by the thread already holding gate, which
        /// C# locks allow, so checks and state change happen atomically.
        /// </summary>
        internal void MarkAccepted(string sessionId, string documentToken, string ownerToken,
            long viewId, string viewUniqueId, string sourceFingerprint, string requestFingerprint,
            IEnumerable<Entry> currentEntries, DateTime nowUtc,
            IEnumerable<Entry> acceptedNativeEntries = null)
        {
            lock (gate)
            {
                Record record = RequireAccept(sessionId, documentToken, ownerToken, viewId, viewUniqueId,
                    sourceFingerprint, requestFingerprint, currentEntries, nowUtc);
                // A null receipt becomes empty, which blocks later undo recovery; a non-null but
                // empty sequence fails Entries instead.
                Entry[] accepted = acceptedNativeEntries == null
                    ? Array.Empty<Entry>() : Entries(acceptedNativeEntries);
                // A native element may not share an ID or UniqueId with any ghost.
                if (accepted.Any(n => record.GhostEntries.Any(g => g.ElementId == n.ElementId || g.UniqueId == n.UniqueId)))
                    throw new InvalidOperationException("Accepted native receipt must be disjoint from the preview ghosts.");
                // The receipt is bound before the state flips so an Accepted record never lacks
                // its receipt.
                record.BindAcceptedNative(accepted);
                record.Finish(PreviewState.Accepted);
            }
        }

        internal void RestoreAfterVerifiedUndo(Record record, string documentToken,
            string ownerToken, long viewId, string viewUniqueId,
            IEnumerable<Entry> currentGhostEntries, IEnumerable<Entry> currentNativeEntries)
        {
            lock (gate)
            {
                Record current;
                // Reference equality requires the exact Record instance still registered under its
                // session ID, not just a record with the same ID.
                if (record == null ||
                    !records.TryGetValue(record.SessionId, out current) ||
                    !object.ReferenceEquals(record, current) ||
                    record.State != PreviewState.Accepted ||
                    record.AcceptedNativeEntries.Count == 0)
                    throw new InvalidOperationException(
                        "Undo recovery requires an exact accepted session with a bound native receipt.");
                if (record.DocumentToken != documentToken || record.OwnerToken != ownerToken ||
                    record.ViewId != viewId || record.ViewUniqueId != viewUniqueId)
                    throw new InvalidOperationException(
                        "Undo recovery belongs to another document, owner or view.");
                Entry[] ghosts = Entries(currentGhostEntries);
                Dictionary<long, string> expected = record.GhostEntries
                    .ToDictionary(e => e.ElementId, e => e.UniqueId);
                // Ghosts must match the original set exactly, and the native sequence must be
                // non-null and empty, meaning every accepted native element is gone.
                if (ghosts.Length != expected.Count ||
                    ghosts.Any(e => !expected.TryGetValue(e.ElementId, out string uniqueId) ||
                                    uniqueId != e.UniqueId) ||
                    currentNativeEntries == null || currentNativeEntries.Any())
                    throw new InvalidOperationException(
                        "Undo recovery requires all exact original ghosts restored and every accepted native element absent.");
                // The bound native receipt is left in place and CreatedUtc is unchanged, so
                // acceptance again faces the original 30-minute window.
                record.Finish(PreviewState.Previewing);
            }
        }

        internal void MarkDiscarded(string sessionId, string documentToken, string ownerToken,
            long viewId, string viewUniqueId, IEnumerable<Entry> currentEntries)
        {
            // Identity and exact ghost set are checked, then the record is finished as Discarded
            // while still holding gate.
            lock (gate)
                RequireIdentity(sessionId, documentToken, ownerToken, viewId, viewUniqueId, currentEntries)
                    .Finish(PreviewState.Discarded);
        }

        /// <summary>
        /// Removing the record frees its session ID for Register; it requires the live Previewing
        /// instance and a non-null, empty remaining-ghost sequence.
        /// </summary>
        internal void AbortRolledBackRegistration(Record record, IEnumerable<Entry> remainingGhosts)
        {
            lock (gate)
            {
                Record current;
                if (record == null || !records.TryGetValue(record.SessionId, out current) ||
                    !object.ReferenceEquals(record, current) ||
                    record.State != PreviewState.Previewing || remainingGhosts == null || remainingGhosts.Any())
                    throw new InvalidOperationException(
                        "Only an exact uncompleted registration with no remaining ghosts may be aborted.");
                records.Remove(record.SessionId);
            }
        }

        /// <summary>
        /// Static and lock-free; requires both sets to be duplicate-free and positive and equal as
        /// sets, so owned {3,4} with deleted {4,3} passes, while deleted {3} or {3,4,5} throws, as
        /// does an empty owned set.
        /// </summary>
        internal static void RequireExactDeletion(IEnumerable<long> ownedIds, IEnumerable<long> deletedIds)
        {
            long[] owned = ownedIds == null ? null : ownedIds.ToArray();
            long[] deleted = deletedIds == null ? null : deletedIds.ToArray();
            if (owned == null || deleted == null || owned.Length == 0 ||
                owned.Any(id => id <= 0L) || deleted.Any(id => id <= 0L) ||
                owned.Distinct().Count() != owned.Length || deleted.Distinct().Count() != deleted.Length ||
                !new HashSet<long>(owned).SetEquals(deleted))
                throw new InvalidOperationException("Deletion did not match the exact owned ghost set. Roll back the transaction.");
        }
    }
}
