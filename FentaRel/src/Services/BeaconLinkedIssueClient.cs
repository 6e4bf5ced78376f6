/*
 * Each load runs on a thread-pool task, and its outcome goes into a shared dictionary keyed by a
 * random request id. Start registers the entry before launching the load, so a State poll made
 * right away finds status loading. Load later fills issues, cursor and error, then flips status to
 * ready or failed under the same lock that State, Issue and Find hold. Every lookup also checks
 * the caller's project identity, and ShutdownDocument can drop all entries at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Loads the Beacon issues linked to a model in the background. Each load is a request the
    /// panel polls by id; requests are scoped to the project identity they were started for.
    /// </summary>
    internal sealed class BeaconLinkedIssueClient
    {
        private const string Endpoint = "https://beacon-issues.example";
        /// <summary>
        /// One client is shared by every instance and every load. A request slower than 60 seconds
        /// throws inside Load and ends as failed.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Guards _requests and every Request's fields, which the background load writes and the
        /// polling calls read.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Dictionary<string, Request> _requests = new Dictionary<string, Request>(StringComparer.Ordinal);

        private sealed class Request
        {
            internal string ProjectIdentity;
            internal string Status = "loading";
            internal JArray Issues;
            internal string NextCursor;
            internal string Error;
        }

        internal JObject Start(string projectIdentity, string projectSlug, string modelIdentity,
            string sourceIdentity, string cursor)
        {
            var request = new Request { ProjectIdentity = projectIdentity };
            string requestId = Guid.NewGuid().ToString("N");
            lock (_gate) _requests[requestId] = request;
            // The project slug goes out as projectId, while the identity is kept only for scoping.
            // A null cursor is sent as a JSON null.
            var body = new JObject
            {
                ["projectId"] = projectSlug,
                ["modelIdentity"] = modelIdentity,
                ["cursor"] = cursor
            };
            // The load is not awaited. Start returns at once, and the result is visible only
            // through State or Issue.
            Task.Run(() => Load(request, body, sourceIdentity));
            return new JObject { ["ok"] = true, ["requestId"] = requestId, ["status"] = "loading" };
        }

        internal JObject State(string projectIdentity, string requestId)
        {
            lock (_gate)
            {
                var request = Find(projectIdentity, requestId);
                var result = new JObject
                {
                    ["ok"] = request.Status != "failed",
                    ["requestId"] = requestId,
                    ["status"] = request.Status
                };
                // Issues and the cursor are returned only once ready. DeepClone keeps the caller
                // from changing the stored array.
                if (request.Status == "ready")
                {
                    result["issues"] = request.Issues.DeepClone();
                    result["nextCursor"] = request.NextCursor;
                }
                // Only a failed load sets Error, so the message is added exactly when ok is false.
                if (request.Error != null) result["error"] = request.Error;
                return result;
            }
        }

        /// <summary>The issue with this id from a finished load, or null when it is not there.</summary>
        internal JObject Issue(string projectIdentity, string requestId, string id)
        {
            lock (_gate)
            {
                var request = Find(projectIdentity, requestId);
                if (request.Status != "ready")
                    throw new InvalidOperationException("Beacon Issues are still loading. Try again when the list is shown.");
                // Entries that are not objects are skipped. The id comparison is ordinal, so case
                // must match.
                return request.Issues.OfType<JObject>()
                    .FirstOrDefault(i => string.Equals((string)i["id"], id, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// True while the document token names an open document. A missing token (the document
        /// closed or became invalid) drops every request, since their scope can no longer be
        /// reached, and gives false.
        /// </summary>
        internal bool ShutdownDocument(string documentToken)
        {
            if (documentToken != null) return true;
            lock (_gate) _requests.Clear();
            return false;
        }

        private Request Find(string projectIdentity, string requestId)
        {
            // A null id, an id this client never issued or has already cleared, and a request
            // started for another project identity all raise the same message.
            if (requestId == null || !_requests.TryGetValue(requestId, out var request)
                || !string.Equals(request.ProjectIdentity, projectIdentity, StringComparison.Ordinal))
                throw new InvalidOperationException("This issue list is no longer current. Refresh Beacon Issues.");
            return request;
        }

        private void Load(Request request, JObject body, string sourceIdentity)
        {
            JArray issues = null;
            string nextCursor = null, error = null;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, Endpoint))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sourceIdentity);
                    req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    // Load runs on the task started in Start, so these blocking waits do not hold
                    // up the caller.
                    using (var resp = Http.SendAsync(req).GetAwaiter().GetResult())
                    {
                        string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!resp.IsSuccessStatusCode)
                            error = "Beacon Issues could not be loaded (HTTP " + (int)resp.StatusCode + "). Refresh to retry.";
                        else
                        {
                            var json = JObject.Parse(text);
                            // A response without an issues array gives an empty list rather than
                            // null, so State can clone it.
                            issues = json["issues"] as JArray ?? new JArray();
                            nextCursor = (string)json["nextCursor"];
                        }
                    }
                }
            }
            catch
            {
                // Any exception ends here with one generic message, including a timeout, a network
                // error or malformed JSON.
                error = "Beacon Issues could not be loaded. Check the connection and refresh.";
            }
            // All four fields are published together under the lock, so a poll never sees ready
            // while the issues are still unset.
            lock (_gate)
            {
                request.Issues = issues;
                request.NextCursor = nextCursor;
                request.Error = error;
                request.Status = error == null ? "ready" : "failed";
            }
        }
    }
}
