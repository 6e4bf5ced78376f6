using System;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    /// <summary>
    /// Owns the one-session-per-panel preview/cancel protocol. A coordinate-preview
    /// that completes after End() (or after a replacement preview began) must not
    /// install its session; such an orphan session is cancelled instead.
    /// </summary>
    internal sealed class TrapezePreviewOwner
    {
        private readonly Action<string> _cancel;
        /// <summary>
        /// Generation counts End calls. A reply whose captured value differs was posted before the
        /// latest End.
        /// </summary>
        private int _generation;
        private string _session;
        private readonly object _sync = new();

        public TrapezePreviewOwner(Action<string> cancel)
        {
            _cancel = cancel ?? throw new ArgumentNullException(nameof(cancel));
        }

        /// <summary>Snapshot taken before posting a preview; pass it to ObserveReply.</summary>
        public int Generation
        {
            // Callers read this before posting a request and pass the value back with the reply.
            get { lock (_sync) return _generation; }
        }

        /// <param name="generation">Value captured before the preview request was posted.</param>
        /// <param name="action">Original request action.</param>
        /// <param name="data">Parsed reply data, or null when not JSON.</param>
        public void ObserveReply(int generation, string action, JObject data)
        {
            if (action != "rack/coordinate-preview") return;
            // Only a reply whose "ok" is a real JSON boolean true counts. A string "true" or a
            // missing field is ignored.
            if (data == null || data["ok"]?.Type != JTokenType.Boolean || !(bool)data["ok"]) return;
            if (data["sessionId"]?.Type != JTokenType.String) return;

            var sessionId = (string)data["sessionId"];
            if (string.IsNullOrWhiteSpace(sessionId)) return;

            bool stale = false;
            lock (_sync)
            {
                // A current-generation reply replaces the tracked session without cancelling the
                // earlier one.
                if (generation == _generation)
                    _session = sessionId;
                else if (sessionId != _session)
                    stale = true;
            }
            // The cancel callback runs outside the lock, so it can call back into this object
            // without deadlocking.
            if (stale) _cancel(sessionId);
        }

        public void End()
        {
            string sessionId;
            lock (_sync)
            {
                // Bumping the generation first makes any reply still in flight stale, so it is
                // cancelled rather than installed.
                _generation++;
                sessionId = _session;
                _session = null;
            }
            if (sessionId != null) _cancel(sessionId);
        }
    }
}
