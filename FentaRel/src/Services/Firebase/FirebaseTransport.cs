/*
 * Sends JSON requests to a gateway for health, dashboard, part and spool calls, each a thin
 * wrapper over one shared send routine. Every call runs synchronously, adds the stored Momentum
 * key as a bearer token when one exists, and returns the parsed reply cast to the shape the caller
 * expects.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Firebase
{
    /// <summary>HTTP client for the FentaRel Firebase gateway at the given base address.</summary>
    public sealed class FirebaseTransport : IFabFirebaseGateway
    {
        /// <summary>
        /// One client is shared by all instances, so the 30-second timeout applies to every
        /// request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly Uri _baseUri;

        public FirebaseTransport(Uri baseUri)
        {
            _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
        }

        public JObject GetHealth() => (JObject)Send(HttpMethod.Get, "health", null);
        public JObject GetDashboard() => (JObject)Send(HttpMethod.Get, "dashboard", null);
        /// <summary>
        /// A null filter is sent as an empty one, escaped into the query string.
        /// </summary>
        public JArray ListParts(string filter) => (JArray)Send(HttpMethod.Get, "parts?filter=" + Uri.EscapeDataString(filter ?? ""), null);
        public JObject UpsertPart(JObject part) => (JObject)Send(HttpMethod.Post, "parts", part);
        public JArray ListSpools() => (JArray)Send(HttpMethod.Get, "spools", null);

        /// <summary>
        /// The spool id is escaped as one path segment, and the new status goes in a JSON body as
        /// "status".
        /// </summary>
        public JObject UpdateSpoolStatus(string spoolId, string status) =>
            (JObject)Send(HttpMethod.Post, "spools/" + Uri.EscapeDataString(spoolId ?? "") + "/status", new JObject { ["status"] = status });

        /// <summary>
        /// Sends with the machine's Momentum key when one is stored; a failed status throws with
        /// the gateway's reply.
        /// </summary>
        private JToken Send(HttpMethod method, string path, JObject body)
        {
            // Paths resolve relative to the base address, so a base that does not end in "/" loses
            // its last segment.
            using (var req = new HttpRequestMessage(method, new Uri(_baseUri, path)))
            {
                // The key is read again for every request, so a newly stored key takes effect on
                // the next call.
                string key = MomentumBeaconCredential.Read();
                if (!string.IsNullOrEmpty(key)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                if (body != null) req.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                using (var resp = Http.SendAsync(req).GetAwaiter().GetResult())
                {
                    string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A failed status throws with the code and the reply text, e.g. "Firebase
                    // gateway HTTP 404: ...".
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException("Firebase gateway HTTP " + (int)resp.StatusCode + ": " + text);
                    // If the reply is not the object or array a caller expects, that caller's cast
                    // throws.
                    return JToken.Parse(text);
                }
            }
        }
    }
}
