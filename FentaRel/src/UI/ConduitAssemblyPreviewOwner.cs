using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    /// <summary>
    /// Tracks the conduit assembly previews opened from one host window and asks for their
    /// cleanup when the window ends. Requests from this window carry its own window owner token.
    /// </summary>
    internal sealed class ConduitAssemblyPreviewOwner
    {
        private const string ActionPrefix = "conduit-racks/assembly-";
        private readonly Action<JObject> _cleanup;
        private readonly object _sync = new();
        private readonly string _windowToken = Guid.NewGuid().ToString("N");
        private readonly Dictionary<string, JObject> _owned = new(StringComparer.Ordinal);
        private int _generation;

        public ConduitAssemblyPreviewOwner(Action<JObject> cleanup)
        {
            _cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
        }

        public int Generation
        {
            get { lock (_sync) return _generation; }
        }

        /// <summary>
        /// Stamps this window's owner token on every conduit assembly request.
        /// </summary>
        public void PrepareRequest(string action, JObject payload)
        {
            if (payload == null || action == null || !action.StartsWith(ActionPrefix, StringComparison.Ordinal)) return;
            payload["windowOwnerToken"] = _windowToken;
        }

        /// <summary>
        /// Keeps the tokens of a conduit assembly request, to be matched with its reply. Null for
        /// any other action.
        /// </summary>
        public static JObject CaptureRequest(string action, JObject payload)
        {
            if (payload == null || action == null || !action.StartsWith(ActionPrefix, StringComparison.Ordinal)) return null;
            return new JObject
            {
                ["sessionId"] = payload["sessionId"]?.DeepClone(),
                ["sessionToken"] = payload["sessionToken"]?.DeepClone(),
                ["ownerToken"] = payload["ownerToken"]?.DeepClone(),
                ["windowOwnerToken"] = payload["windowOwnerToken"]?.DeepClone()
            };
        }

        /// <summary>
        /// Only successful replies, with a boolean ok equal to true, are considered. A preview
        /// that answers after its generation ended is cleaned up at once.
        /// </summary>
        public void ObserveReply(int generation, string action, JObject request, JObject data)
        {
            if (request == null || data == null || data["ok"]?.Type != JTokenType.Boolean || !(bool)data["ok"]!) return;
            JObject cleanupNow = null;
            lock (_sync)
            {
                if (action == "conduit-racks/assembly-preview")
                {
                    if (data["sessionId"] is not JValue v || v.Type != JTokenType.String) return;
                    string id = (string)v;
                    if (string.IsNullOrWhiteSpace(id)) return;
                    var cleanup = new JObject
                    {
                        ["sessionId"] = id,
                        ["sessionToken"] = request["sessionToken"]?.DeepClone(),
                        ["ownerToken"] = request["ownerToken"]?.DeepClone(),
                        ["windowOwnerToken"] = request["windowOwnerToken"]?.DeepClone()
                    };
                    if (generation == _generation) _owned[id] = cleanup;
                    else cleanupNow = cleanup;
                }
                else if (action == "conduit-racks/assembly-discard" || action == "conduit-racks/assembly-cleanup-owner")
                {
                    // The session is gone on the server, so nothing remains to clean up.
                    string id = (string)request["sessionId"];
                    if (id != null) _owned.Remove(id);
                }
            }

            // Called outside the lock so the callback can re-enter this object without
            // deadlocking.
            if (cleanupNow != null) _cleanup(cleanupNow);
        }

        public void End()
        {
            List<JObject> owned;
            lock (_sync)
            {
                // Bumping the generation makes any reply still in flight count as stale.
                _generation++;
                owned = _owned.Values.ToList();
                _owned.Clear();
            }

            foreach (var cleanup in owned) _cleanup(cleanup);
        }
    }
}
