/*
 * Captures a selection from a chosen client window in the background and hands it out by ticket.
 * Begin registers an entry and starts Capture. Capture asks the server to request the selection,
 * then polls "get-selection" under the broker id until a snapshot arrives or 330 seconds pass.
 * Read reports progress, and Confirm fetches the snapshot once more and validates it. Entry fields
 * change only under _gate. Entries expire six minutes after creation, and at most four may be live
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FentaRel.Services.Coordination
{
    internal sealed class NavisSelectionReader
    {
        /// <summary>
        /// A copy made under the lock, so Pending, Error and Selection always come from the same
        /// moment.
        /// </summary>
        internal sealed class State
        {
            public string Ticket;
            public string Error;
            public bool Pending;
            public NavisSelectionSnapshot Selection;
        }

        /// <summary>
        /// Pending starts true. Capture sets it false once, together with either Selection or
        /// Error.
        /// </summary>
        private sealed class Entry
        {
            public string Ticket;
            public string TargetClientId;
            public string BrokerId;
            public string Error;
            public DateTime CreatedUtc;
            public NavisSelectionSnapshot Selection;
            public bool Pending = true;
        }

        private readonly Func<WireRequest, WireResponse> _send;
        private readonly Func<DateTime> _now;
        private readonly Func<Task> _delay;
        private readonly object _gate = new object();
        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);

        internal NavisSelectionReader(Func<WireRequest, WireResponse> send,
            Func<DateTime> now = null, Func<Task> delay = null)
        {
            _send = send;
            _now = now ?? (() => DateTime.UtcNow);
            // The default poll interval is 1.5 seconds; a test can supply its own clock and delay.
            _delay = delay ?? (() => Task.Delay(1500));
        }

        internal string Begin(string targetClientId)
        {
            if (string.IsNullOrWhiteSpace(targetClientId))
                throw new InvalidOperationException("Choose the Navisworks window containing your selection.");
            Entry entry = new Entry
            {
                Ticket = Guid.NewGuid().ToString("N"),
                TargetClientId = targetClientId,
                CreatedUtc = _now()
            };
            lock (_gate)
            {
                // Expired entries are swept before the capacity check. A capture still running on
                // a swept entry continues, but its ticket can no longer be found.
                foreach (Entry old in _entries.Values.Where(e => _now() - e.CreatedUtc > TimeSpan.FromMinutes(6)).ToArray())
                    _entries.Remove(old.Ticket);
                // Finished but unexpired entries count toward the limit, so a fifth Begin within
                // six minutes fails even if every capture is done.
                if (_entries.Count >= 4)
                    throw new InvalidOperationException(
                        "Several selections are already being reviewed. Wait a few minutes before capturing another selection.");
                _entries.Add(entry.Ticket, entry);
            }
            // The task is not awaited. Capture records every failure in the entry instead of
            // throwing.
            Task.Run(() => Capture(entry));
            return entry.Ticket;
        }

        private async Task Capture(Entry entry)
        {
            try
            {
                WireResponse started = _send(new WireRequest
                {
                    Operation = "request-selection", TargetClientId = entry.TargetClientId
                });
                RequireSuccess(started);
                string brokerId = started.HostAction?.Id;
                if (string.IsNullOrWhiteSpace(brokerId))
                    throw new InvalidOperationException(
                        "Update Momentum Companion and its Navisworks connection to use the Selection Tree.");
                lock (_gate) entry.BrokerId = brokerId;
                // 330 seconds is short of the six-minute expiry, leaving about 30 seconds in which
                // Read can still report the timeout error.
                while (_now() - entry.CreatedUtc <= TimeSpan.FromSeconds(330))
                {
                    WireResponse result = _send(new WireRequest
                    {
                        Operation = "get-selection", RequestId = brokerId
                    });
                    RequireSuccess(result);
                    // A null selection means none is ready yet, so the loop waits and polls again.
                    if (result.Selection != null)
                    {
                        // A snapshot for another request or window fails the capture instead of
                        // being stored.
                        ValidateIdentity(entry.TargetClientId, brokerId, result.Selection);
                        lock (_gate)
                        {
                            entry.Selection = result.Selection;
                            entry.Pending = false;
                        }
                        return;
                    }
                    await _delay().ConfigureAwait(false);
                }
                throw new InvalidOperationException(
                    "Navisworks did not return a selection in time. Close any Navisworks dialog, select the desired branches, and try again.");
            }
            catch (Exception error)
            {
                // Send failures, the timeout and identity mismatches all end here, so Read reports
                // them as Error.
                lock (_gate) { entry.Error = error.Message; entry.Pending = false; }
            }
        }

        internal State Read(string ticket)
        {
            lock (_gate)
            {
                // Unknown or expired tickets throw the expiry message, as they do in Confirm.
                Entry entry = Find(ticket);
                return new State
                {
                    Ticket = entry.Ticket,
                    Error = entry.Error,
                    Pending = entry.Pending,
                    Selection = entry.Selection
                };
            }
        }

        /// <summary>
        /// Requires a finished, error-free capture. It then re-reads the selection from the broker
        /// rather than trusting the stored copy, and rechecks identity, saved-geometry support and
        /// a branch count of 1 to 256.
        /// </summary>
        internal NavisSelectionSnapshot Confirm(string ticket)
        {
            Entry entry;
            lock (_gate)
            {
                entry = Find(ticket);
                if (entry.Pending) throw new InvalidOperationException("Navisworks is still reading your selection.");
                if (!string.IsNullOrEmpty(entry.Error)) throw new InvalidOperationException(entry.Error);
                if (entry.Selection == null || string.IsNullOrEmpty(entry.BrokerId))
                    throw new InvalidOperationException("Choose the Selection Tree branches again.");
            }
            // The broker id was read under the lock, but the remote call runs outside it so other
            // readers are not blocked.
            WireResponse result = _send(new WireRequest
            {
                Operation = "get-selection", RequestId = entry.BrokerId
            });
            RequireSuccess(result);
            ValidateIdentity(entry.TargetClientId, entry.BrokerId, result.Selection);
            NavisSelectionSnapshot selection = result.Selection;
            if (!selection.CanReadSavedGeometry)
                throw new InvalidOperationException(selection.UnavailableReason ??
                    "The saved file cannot reproduce this selection. Reviewing received clashes is still available.");
            if (selection.Branches == null || selection.Branches.Count == 0 ||
                selection.Branches.Count > 256)
                throw new InvalidOperationException(
                    "Select between 1 and 256 branches in the Navisworks Selection Tree, then try again.");
            return selection;
        }

        /// <summary>
        /// Callers hold _gate. Expired entries are reported here but not removed; Begin's sweep
        /// removes them.
        /// </summary>
        private Entry Find(string ticket)
        {
            Entry entry;
            if (string.IsNullOrEmpty(ticket) || !_entries.TryGetValue(ticket, out entry) ||
                _now() - entry.CreatedUtc > TimeSpan.FromMinutes(6))
                throw new InvalidOperationException(
                    "This selection has expired. Capture the Navisworks selection again.");
            return entry;
        }

        private static void RequireSuccess(WireResponse response)
        {
            if (response == null || !response.Success)
                throw new InvalidOperationException(response?.Error ?? "Momentum Companion did not answer.");
        }

        private static void ValidateIdentity(string targetClientId, string brokerId,
            NavisSelectionSnapshot selection)
        {
            if (selection == null || selection.RequestId != brokerId ||
                selection.ClientId != targetClientId)
                throw new InvalidOperationException(
                    "The returned selection belongs to another request or Navisworks window. Capture your selection again.");
        }
    }
}
