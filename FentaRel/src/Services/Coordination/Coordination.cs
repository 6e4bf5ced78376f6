/*
 * Keeps small pieces of coordination state between calls. RefusalBook remembers keyed refusals for
 * a fixed pause. CoordinationDocumentLifetime issues revision strings per tracked document.
 * CoordinationRememberedConnections drives a throttled exchange with the server through a
 * caller-supplied send function: it fetches candidates, filters them through Eligible, and sends
 * at most two reconnects per Run. CoordinationResolution turns identification failures into a
 * status and reason, and derives a numeric element id from a source reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Coordination
{
    /// <summary>
    /// Every read and write, including the Changes getter, locks on the entry dictionary, so the
    /// book can be shared across threads.
    /// </summary>
    public sealed class RefusalBook
    {
        /// <summary>
        /// Active compares strictly before RetryUtc. A refusal recorded at 10:00:00 shows until
        /// just before 10:01:00 and reads as null from 10:01:00 on.
        /// </summary>
        public static readonly TimeSpan Pause = TimeSpan.FromSeconds(60);
        private sealed class Entry
        {
            public string Message;
            public DateTime RetryUtc;
        }

        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Counts every refusal, every successful removal and every non-empty Clear. Comparing two
        /// readings tells a caller whether the book changed in between.
        /// </summary>
        private int _changes;

        public int Changes { get { lock (_entries) return _changes; } }

        public void Refused(string key, string message, DateTime utcNow)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (_entries)
            {
                // Once more than 200 keys are held, all of them are dropped before the new one is
                // added. The book therefore never exceeds 201 entries, and the dropped pauses end
                // early.
                if (_entries.Count > 200) _entries.Clear();
                // Refusing a key again overwrites its message and restarts its pause from utcNow.
                _entries[key] = new Entry
                {
                    Message = string.IsNullOrEmpty(message)
                        ? "Momentum Companion did not accept the match."
                        : message,
                    RetryUtc = utcNow + Pause
                };
                _changes++;
            }
        }

        public void Accepted(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // The counter moves only when the key was actually present.
            lock (_entries) if (_entries.Remove(key)) _changes++;
        }

        /// <summary>
        /// Expired entries are not removed here; they stay until Accepted, Clear or the overflow
        /// reset drops them.
        /// </summary>
        public string Active(string key, DateTime utcNow)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (_entries)
                return _entries.TryGetValue(key, out Entry entry) && utcNow < entry.RetryUtc
                    ? entry.Message : null;
        }

        public void Clear()
        {
            lock (_entries)
            {
                // Clearing an empty book does not count as a change.
                if (_entries.Count > 0) _changes++;
                _entries.Clear();
            }
        }
    }

    /// <summary>
    /// Tracks documents by the caller's identity test and gives each a revision "token:changes".
    /// The token is fresh per tracked entry, so a document that drops out and is tracked again
    /// never repeats an earlier revision. Example: a new entry gives "&lt;32 hex digits&gt;:0", and
    /// two Changed calls later it gives "&lt;same digits&gt;:2". The class takes no locks.
    /// </summary>
    public sealed class CoordinationDocumentLifetime<T> where T : class
    {
        private sealed class Entry
        {
            internal T Value;
            /// <summary>
            /// "N" format gives 32 hex digits without hyphens, so the token itself contains no ':'.
            /// </summary>
            internal readonly string Token = Guid.NewGuid().ToString("N");
            internal long Changes;
        }

        /// <summary>
        /// Both predicates come from the caller. Valid and Same turn any exception they throw into
        /// false.
        /// </summary>
        private readonly Func<T, bool> _valid;
        private readonly Func<T, T, bool> _same;
        private readonly List<Entry> _entries = new List<Entry>();

        public CoordinationDocumentLifetime(Func<T, bool> valid, Func<T, T, bool> same)
        {
            _valid = valid; _same = same;
        }

        private bool Valid(T value)
        {
            try { return value != null && _valid(value); } catch { return false; }
        }

        private bool Same(T a, T b)
        {
            try { return Valid(a) && Valid(b) && _same(a, b); } catch { return false; }
        }

        /// <summary>
        /// Throws for an invalid value. Otherwise it prunes entries whose documents became invalid,
        /// matches by Same, creates an entry with Changes 0 when none matches, and stores the
        /// latest object so later comparisons use it.
        /// </summary>
        private Entry State(T value)
        {
            if (!Valid(value))
                throw new InvalidOperationException("The Revit document is no longer valid.");
            // Pruning comes before the lookup, so an entry whose document went invalid loses its
            // token. A later match starts a new token rather than reviving the old count.
            _entries.RemoveAll(entry => !Valid(entry.Value));
            Entry found = _entries.FirstOrDefault(entry => Same(entry.Value, value));
            if (found == null)
            {
                found = new Entry { Value = value };
                _entries.Add(found);
            }
            found.Value = value;
            return found;
        }

        public string Revision(T value)
        {
            Entry s = State(value);
            return s.Token + ":" + s.Changes
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Read-only identity lookup; it never adds, removes or changes tracked entries.
        internal string TryRevision(T value)
        {
            // This path calls the raw predicates directly, so an exception thrown by _valid or
            // _same reaches the caller instead of becoming false.
            if (value == null || !_valid(value)) return null;
            foreach (Entry entry in _entries)
                if (entry.Value != null && _valid(entry.Value) && _same(entry.Value, value))
                    return entry.Token + ":" +
                        entry.Changes.ToString(
                            System.Globalization.CultureInfo.InvariantCulture);
            return null;
        }

        public void Changed(T value)
        {
            // An invalid document is silently ignored. A valid but untracked document is
            // registered here and ends with Changes 1.
            try { State(value).Changes++; } catch { }
        }

        public void Closed(T value)
        {
            // Same needs both sides valid, so an already-invalid value matches nothing; its entry
            // leaves only through the invalidity sweep.
            _entries.RemoveAll(entry => Same(entry.Value, value) || !Valid(entry.Value));
        }
    }

    // Reconnects remembered model connections that Companion offers for the local model,
    // checking each candidate against the package, the target model and its revision.
    internal sealed class CoordinationRememberedConnections
    {
        /// <summary>
        /// Shown when the server version is below 0.1.10, or when it answered that the candidate
        /// operation is unknown.
        /// </summary>
        internal const string UpgradeMessage =
            "Update Momentum Companion to remember verified model connections automatically.";
        private readonly Func<DateTime> _now;
        /// <summary>
        /// _key identifies the current server version, package, model and bound sources. The
        /// remaining fields belong to that key and are reset together when it changes.
        /// </summary>
        private string _key;
        private DateTime _nextQuery;
        private bool _pending;
        /// <summary>
        /// A server version that rejected "connection-candidates". Run treats it as unsupported
        /// until a different version reports.
        /// </summary>
        private string _unsupportedVersion;
        private List<ConnectionCandidate> _candidates = new List<ConnectionCandidate>();
        private readonly Dictionary<string, DateTime> _attempts =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        internal CoordinationRememberedConnections(Func<DateTime> now = null)
        {
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Only the part before the first '-' is parsed. "0.1.10-beta" becomes 0.1.10 and passes;
        /// "0.1.9" fails; null becomes "" and fails.
        /// </summary>
        internal static bool Supports(string version)
        {
            Version parsed;
            return Version.TryParse((version ?? "").Split('-')[0], out parsed) &&
                parsed >= new Version(0, 1, 10);
        }

        /// <summary>
        /// True when a binding ties this package and client to the model's key. The revision must
        /// also match only when the binding allows numeric ids.
        /// </summary>
        internal static bool HasCurrentBinding(WireResponse hello, string packageId,
            string clientId, ModelReference own)
        {
            return (hello?.Bindings ?? new List<ModelBinding>()).Any(b =>
                b.PackageId == packageId && b.TargetClientId == clientId &&
                b.TargetModelKey == own?.Key &&
                (!b.AllowNumericIds || b.TargetRevision == own.Revision));
        }

        internal Outcome Run(HostContext context, WireResponse hello,
            CoordinationPackage package, string clientId, Func<bool> stillCurrent,
            Func<string, bool> declined, Func<WireRequest, WireResponse> send)
        {
            // Supported needs a new enough version that has not already rejected the candidate
            // operation.
            Outcome result = new Outcome { Supported = Supports(hello?.ServerVersion) &&
                _unsupportedVersion != hello?.ServerVersion };
            ModelReference own = context?.Models?.FirstOrDefault(m =>
                !m.IsLinked && m.Key == context.DocumentKey);
            // Without a non-linked model matching the document key, with both key and revision,
            // and a complete package with an id, nothing is attempted and no message is set.
            if (own == null || string.IsNullOrEmpty(own.Key) || string.IsNullOrEmpty(own.Revision) ||
                package == null || !package.Complete || string.IsNullOrEmpty(package.Id))
                return result;
            if (!result.Supported)
            {
                // On an unsupported server, the upgrade hint appears only if some binding targets
                // this model but none of them is current for this package, client and revision.
                if ((hello?.Bindings ?? new List<ModelBinding>())
                    .Any(b => b.TargetModelKey == own.Key) &&
                    !HasCurrentBinding(hello, package.Id, clientId, own))
                    result.Message = UpgradeMessage;
                return result;
            }
            // A null stillCurrent callback stops here before any request. Later steps call it
            // without a null check.
            if (stillCurrent == null || !stillCurrent()) return result;
            HostContext host = (hello.Hosts ?? new List<HostContext>())
                .FirstOrDefault(h => h.ClientId == clientId);
            // Proceeds only when the server's host entry for this client reports the same revision
            // for the model; otherwise it returns quietly.
            if (host?.Models?.FirstOrDefault(m => !m.IsLinked && m.Key == own.Key)?.Revision !=
                own.Revision)
                return result;
            // Sorted, distinct "package:source:flag" texts for bindings to this model, such as
            // "P1:S2:True|P1:S3:False". A change in the bound set changes the key.
            string countedTargets = string.Join("|",
                (hello.Bindings ?? new List<ModelBinding>()).Where(b => b.TargetModelKey == own.Key)
                .Select(b => b.PackageId + ":" + b.SourceModelId + ":" + b.AllowNumericIds)
                .Distinct().OrderBy(s => s, StringComparer.Ordinal));
            string key = hello.ServerVersion + "|" + package.Id + "|" + own.Key + "|" +
                countedTargets;
            // A new key clears the throttle, pending flag, candidates and attempt deadlines, so
            // the next block queries immediately.
            if (_key != key)
            {
                _key = key;
                _nextQuery = DateTime.MinValue;
                _pending = false;
                _candidates.Clear();
                _attempts.Clear();
            }
            if (_now() >= _nextQuery)
            {
                // The deadline is set before sending, so a send that throws is also not retried
                // for 30 seconds.
                _nextQuery = _now().AddSeconds(30);
                WireResponse candidates;
                try
                {
                    candidates = send(new WireRequest
                    {
                        Operation = "connection-candidates",
                        ClientId = clientId,
                        PackageId = package.Id
                    });
                }
                catch
                {
                    result.Message = "The saved connection check will retry when Companion is ready.";
                    return result;
                }
                // Checked again because the blocking send may have let the document context move
                // on.
                if (!stillCurrent()) return result;
                if (candidates == null || !candidates.Success)
                {
                    _pending = false;
                    // Only this error text marks the version unsupported. Any other failure is
                    // passed through as the message and retried after the 30-second deadline.
                    if ((candidates?.Error ?? "").IndexOf(
                            "Unknown local operation", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _unsupportedVersion = hello.ServerVersion;
                        result.Supported = false;
                        result.Message = UpgradeMessage;
                    }
                    else result.Message = candidates?.Error;
                    return result;
                }
                _pending = candidates.ConnectionPending;
                // A pending server is polled again in 3 seconds with no candidates; otherwise
                // candidates are refreshed every 60 seconds.
                _nextQuery = _now().AddSeconds(_pending ? 3 : 60);
                _candidates = _pending ? new List<ConnectionCandidate>()
                    : candidates.ConnectionCandidates ?? new List<ConnectionCandidate>();
            }
            if (_pending)
            {
                result.Pending = true;
                result.Message = "Checking saved model connections…";
                return result;
            }
            // At most two reconnects are sent per Run. When a third eligible candidate appears,
            // Pending is set and the rest wait for the next call.
            int budget = 0;
            foreach (ConnectionCandidate candidate in _candidates)
            {
                if (!stillCurrent()) break;
                if (!Eligible(candidate, package, own, clientId, hello, declined)) continue;
                // The key includes the model revision, so a new revision lets the same candidate
                // be tried at once instead of waiting out its 30-second cool-down.
                string attemptKey = candidate.SourceModelId + "|" + candidate.Fingerprint + "|" +
                    own.Revision;
                // Candidates still cooling down are skipped before the budget check, so they do
                // not use up the two sends.
                if (_attempts.TryGetValue(attemptKey, out DateTime retryUtc) &&
                    _now() < retryUtc) continue;
                if (budget >= 2) { result.Pending = true; break; }
                // Past 256 remembered attempts, every deadline is dropped at once.
                if (_attempts.Count >= 256) _attempts.Clear();
                _attempts[attemptKey] = _now().AddSeconds(30);
                budget++;
                WireResponse response;
                try
                {
                    response = send(new WireRequest
                    {
                        Operation = "reconnect",
                        ClientId = clientId,
                        ConnectionFingerprint = candidate.Fingerprint,
                        Binding = new ModelBinding
                        {
                            PackageId = package.Id,
                            SourceModelId = candidate.SourceModelId,
                            TargetClientId = clientId,
                            TargetModelKey = own.Key,
                            TargetRevision = own.Revision,
                            AllowNumericIds = candidate.AllowNumericIds,
                            Replace = false
                        }
                    });
                }
                catch
                {
                    // The attempt keeps its 30-second cool-down, and the loop moves on to the next
                    // candidate.
                    result.Message = "The saved connection will retry when Companion is ready.";
                    continue;
                }
                // When the server accepts but is still working, Run switches to 3-second pending
                // polls and drops the cached candidates. It also clears this attempt's cool-down
                // so the candidate can be retried.
                if (response?.Success == true && response.ConnectionPending)
                {
                    _pending = true;
                    _nextQuery = _now().AddSeconds(3);
                    _candidates = new List<ConnectionCandidate>();
                    _attempts.Remove(attemptKey);
                    result.Pending = true;
                    result.Message = "Checking saved model connections…";
                    break;
                }
                if (response?.Success == true)
                {
                    result.Changed = true;
                    // A successful reconnect refetches candidates on the next Run instead of
                    // waiting out the throttle.
                    _nextQuery = DateTime.MinValue;
                }
                else result.Message = response?.Error;
            }
            return result;
        }

        internal static bool Eligible(ConnectionCandidate candidate, CoordinationPackage package,
            ModelReference own, string clientId, WireResponse hello, Func<string, bool> declined)
        {
            // Rejects candidates with missing fields, a different package or model, no previous
            // package, a source model absent from the package, or a source the caller declined. A
            // linked or missing own model is also rejected.
            if (candidate == null || package == null || own == null || own.IsLinked ||
                string.IsNullOrEmpty(clientId) || candidate.PackageId != package.Id ||
                candidate.TargetModelKey != own.Key || string.IsNullOrEmpty(candidate.SourceModelId) ||
                string.IsNullOrEmpty(candidate.Fingerprint) ||
                string.IsNullOrEmpty(candidate.PreviousPackageId) ||
                (package.Models ?? new List<SourceModel>()).All(m => m.Id != candidate.SourceModelId) ||
                (declined != null && declined(candidate.SourceModelId))) return false;
            if (CoordinationPolicy.HeldElsewhere(hello.Bindings, hello.Hosts, package.Id,
                    candidate.SourceModelId, clientId)) return false;
            // A candidate last bound to another client is skipped while that client still appears
            // among the hosts. Once that client is gone, the connection may move here.
            if (!string.IsNullOrEmpty(candidate.PreviousTargetClientId) &&
                candidate.PreviousTargetClientId != clientId &&
                (hello.Hosts ?? new List<HostContext>()).Any(h =>
                    h.ClientId == candidate.PreviousTargetClientId)) return false;
            // An identical existing binding makes the candidate redundant. A candidate allowing
            // numeric ids still qualifies when the existing binding does not allow them.
            return !(hello.Bindings ?? new List<ModelBinding>()).Any(b =>
                b.PackageId == package.Id && b.SourceModelId == candidate.SourceModelId &&
                b.TargetClientId == clientId && b.TargetModelKey == own.Key &&
                b.TargetRevision == own.Revision &&
                (!candidate.AllowNumericIds || b.AllowNumericIds));
        }
        /// <summary>
        /// Pending means work remains for a later call, and Changed means at least one reconnect
        /// succeeded. Message holds the last note or error.
        /// </summary>
        internal sealed class Outcome
        {
            internal bool Supported, Pending, Changed;
            internal string Message;
        }
    }

    internal sealed class CoordinationResolutionException : InvalidOperationException
    {
        internal string Status { get; }
        internal CoordinationResolutionException(string status, string message) : base(message)
        { Status = status; }
    }

    internal sealed class CoordinationResolution
    {
        internal string Status, ElementId, UniqueId, Reason;
        internal static CoordinationResolution Failed(string status, string reason)
        { return new CoordinationResolution { Status = status, Reason = reason }; }

        /// <summary>
        /// Any other InvalidOperationException is reported with status "unreadable" and its own
        /// message.
        /// </summary>
        internal static CoordinationResolution FromException(InvalidOperationException error)
        {
            return Failed((error as CoordinationResolutionException)?.Status ?? "unreadable",
                error.Message);
        }

        internal static CoordinationResolution Describe(
            Func<string> identify,
            Func<string, CoordinationResolution> resolve)
        {
            // Exceptions from either callback become a failed result, but only when they derive
            // from InvalidOperationException; other exception types propagate.
            try { return resolve(identify()); }
            catch (InvalidOperationException error) { return FromException(error); }
        }

        // A legacy numeric id must agree with the trailing hex value of the unique id;
        // any malformed or inconsistent identifier yields no element id.
        internal static string SourceElementId(ElementReference source)
        {
            // The identity status is compared without regard to case.
            if (source == null ||
                string.Equals(source.IdentityStatus, "Ambiguous", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(source.IdentityStatus, "Unavailable", StringComparison.OrdinalIgnoreCase))
                return null;
            long parsedId = 0;
            bool hasLegacy = !string.IsNullOrEmpty(source.RevitElementId);
            // NumberStyles.None accepts plain digits only, with no sign or whitespace. Zero and
            // negative ids are rejected.
            if (hasLegacy && (!long.TryParse(source.RevitElementId, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out parsedId) || parsedId <= 0))
                return null;
            if (!string.IsNullOrEmpty(source.RevitUniqueId))
            {
                if (!CoordinationPolicy.IsUniqueId(source.RevitUniqueId)) return null;
                long uid;
                // Parses the hex after the last hyphen. A unique id ending "-0000a1b2" yields
                // 41394, which matches a legacy id of "41394" and fails against any other legacy
                // id.
                if (!long.TryParse(source.RevitUniqueId.Substring(source.RevitUniqueId.LastIndexOf('-') + 1),
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out uid) || uid <= 0 ||
                    (hasLegacy && parsedId != uid))
                    return null;
                parsedId = uid;
            }
            // With only a legacy id, its parsed value is returned; with neither id present, the
            // result is null.
            return parsedId <= 0 ? null : parsedId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
