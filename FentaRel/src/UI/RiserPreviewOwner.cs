using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    /// <summary>
    /// Thread-safe ownership gate for the CLASH RISERS runner.
    ///
    /// Invariants:
    /// - The generation and the owned key only change under a lock.
    /// - A successful start or preview reply for the current generation takes
    ///   ownership of the (ScanId, DocumentKey) it returned.
    /// - A successful reply from a stale generation is cancelled unless it matches
    ///   the owned key.
    /// - End advances the generation and cancels the owned key, if any.
    /// - Failed or malformed replies cannot create or cancel ownership.
    /// </summary>
    internal sealed class RiserPreviewOwner
    {
        private readonly object _sync = new object();
        private readonly Action<string, string> _cancel;
        private int _generation;
        private string _scanId;
        private string _documentKey;

        internal RiserPreviewOwner(Action<string, string> cancel)
        {
            _cancel = cancel ?? throw new ArgumentNullException(nameof(cancel));
        }

        internal int Generation { get { lock (_sync) return _generation; } }

        /// <summary>
        /// Only successful start or preview replies with non-blank string scanId and documentKey
        /// count; anything else is ignored.
        /// </summary>
        internal void ObserveReply(int generation, string action, JObject data)
        {
            if (action != "clash/risers/start" && action != "clash/risers/preview")
                return;
            if (data == null
                || data["ok"]?.Type != JTokenType.Boolean
                || !(bool)data["ok"])
                return;
            if (data["scanId"]?.Type != JTokenType.String
                || data["documentKey"]?.Type != JTokenType.String)
                return;
            var scanId = (string)data["scanId"];
            var documentKey = (string)data["documentKey"];
            if (string.IsNullOrWhiteSpace(scanId) || string.IsNullOrWhiteSpace(documentKey))
                return;

            bool cancelLate = false;
            lock (_sync)
            {
                // A reply from the current generation replaces the owned key without cancelling
                // the scan it owned before.
                if (generation == _generation)
                {
                    _scanId = scanId;
                    _documentKey = documentKey;
                }
                else
                {
                    // A reply from a superseded generation is cancelled unless it names the same
                    // scan the gate already owns, so a live scan is not killed by an echo of
                    // itself.
                    cancelLate = !string.Equals(scanId, _scanId, StringComparison.Ordinal)
                        || !string.Equals(documentKey, _documentKey, StringComparison.Ordinal);
                }
            }
            // The cancel callback runs outside the lock, so it can call back into this gate
            // without deadlocking.
            if (cancelLate) _cancel(scanId, documentKey);
        }

        internal void End()
        {
            string scanId;
            string documentKey;
            lock (_sync)
            {
                // Raising the generation first makes every reply still in flight count as stale,
                // so those scans get cancelled when they arrive.
                _generation++;
                scanId = _scanId;
                documentKey = _documentKey;
                _scanId = null;
                _documentKey = null;
            }
            // Runs outside the lock; a second End with nothing owned does nothing.
            if (scanId != null && documentKey != null) _cancel(scanId, documentKey);
        }
    }
}
