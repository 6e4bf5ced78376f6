/*
 * Tracks which resolver session the current clash preview owns, and cancels sessions left behind
 * when a preview ends. Callers tag each request with Generation and hand the matching successful
 * reply to ObserveReply. End bumps the generation and cancels any owned session. A start reply
 * tagged with an older generation is cancelled on arrival unless it carries the owned id. The
 * cancel callback always runs outside the lock.
 */
using System;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    internal sealed class ClashPreviewOwner
    {
        private readonly Action<string> _cancel;
        private readonly object _sync = new();
        private int _generation;
        private string? _ownedSessionId;

        public ClashPreviewOwner(Action<string> cancel)
        {
            _cancel = cancel ?? throw new ArgumentNullException(nameof(cancel));
        }

        public int Generation
        {
            get { lock (_sync) return _generation; }
        }

        public void ObserveReply(int generation, string action, JObject data)
        {
            // Only replies whose "ok" is a JSON boolean true are counted; a missing, non-boolean
            // or false value leaves the state unchanged.
            if (data == null || data["ok"]?.Type != JTokenType.Boolean || !(bool)data["ok"]!) return;
            string? cancelNow = null;
            lock (_sync)
            {
                if (action == "clash/resolver/start")
                {
                    if ((data["session"] as JObject)?["sessionId"] is not JValue v || v.Type != JTokenType.String)
                        return;
                    string id = (string)v;
                    if (string.IsNullOrWhiteSpace(id)) return;
                    if (generation == _generation)
                    {
                        _ownedSessionId = id;
                    }
                    else if (!string.Equals(id, _ownedSessionId, StringComparison.Ordinal))
                    {
                        // Example: a start is sent at generation 3, End raises the generation to
                        // 4, and the reply arrives carrying 3 and id "s1". That session has no
                        // owner, so it is cancelled.
                        cancelNow = id;
                    }
                }
                else if (generation == _generation &&
                         data["session"]?.Type == JTokenType.Null &&
                         (action == "clash/resolver/accept" ||
                          action == "clash/resolver/cancel" ||
                          action == "clash/resolver/state"))
                {
                    // A null session in a current-generation reply means the server has no session
                    // left, so ownership is cleared without sending a cancel.
                    _ownedSessionId = null;
                }
            }

            if (cancelNow != null) _cancel(cancelNow);
        }

        public void End()
        {
            string? owned;
            lock (_sync)
            {
                _generation++;
                owned = _ownedSessionId;
                _ownedSessionId = null;
            }

            // The id is read and cleared under the lock, so two End calls can cancel a given
            // session only once.
            if (owned != null) _cancel(owned);
        }
    }
}
