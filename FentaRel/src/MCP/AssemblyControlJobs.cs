/*
 * Keeps an in-memory queue of assembly-control jobs submitted as JSON and run by a separate
 * caller. Submit validates a cloned body and fingerprints it with SHA-256 over a sorted-key form.
 * It stores a queued job under both its new job ID and its requestId, so a retry with the same
 * contents returns the existing job. A runner calls TryStart to claim a queued job and get a
 * Request, Report to update progress, and Complete to record the outcome. Clients poll Get or
 * Cancel. All job state is guarded by _sync, and most entry points call Sweep first to expire
 * stale queued work and trim retained results.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace FentaRel.MCP
{
    internal sealed class AssemblyControlJobs
    {
        /// <summary>
        /// MaxActive counts queued plus running jobs. MaxRequests is a lifetime cap, because
        /// nothing here ever removes entries from _requests. MaxBodyBytes applies to the compact
        /// envelope after requestId normalization.
        /// </summary>
        internal const int MaxActive = 16, MaxCompletedResults = 4, MaxRequests = 1024, QueueSeconds = 60, ResultMinutes = 30, MaxBodyBytes = 1048576;
        internal static readonly string[] Operations = { "load", "preview", "preview-batch", "create", "create-batch" };
        private readonly Func<DateTime> _clock;
        private readonly object _sync = new object();
        /// <summary>
        /// Keyed by job ID. Entries stay for the life of the instance, so old job IDs remain
        /// queryable.
        /// </summary>
        private readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the requestId in GUID "N" form. This makes resubmission idempotent.
        /// </summary>
        private readonly Dictionary<string, Job> _requests = new Dictionary<string, Job>(StringComparer.Ordinal);
        private bool _stopped;
        internal string BridgeInstanceId { get; }

        internal AssemblyControlJobs(string bridgeInstanceId, Func<DateTime> clock = null)
        {
            // The clock is injectable; it falls back to DateTime.UtcNow. Every timestamp and
            // expiry check reads this one source.
            BridgeInstanceId = bridgeInstanceId; _clock = clock ?? (() => DateTime.UtcNow);
        }

        internal static JObject Error(string message) => new JObject { ["ok"] = false, ["error"] = message };
        /// <summary>
        /// Matches the exact prefix or a sub-path, ignoring case. "/assembly-controls" does not
        /// match because the second test needs the trailing slash.
        /// </summary>
        internal static bool IsControlPath(string path) => path != null && (path.Equals("/assembly-control", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/assembly-control/", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Returns null when access is allowed, otherwise the first failing rule. The checks run in
        /// order: loopback address, then no Origin header, then the control header exactly "1".
        /// </summary>
        internal static string AccessError(IPAddress remote, string origin, string controlHeader)
        {
            if (remote == null || !IPAddress.IsLoopback(remote)) return "Assembly control accepts loopback clients only.";
            if (origin != null) return "Browser Origin requests are not allowed for assembly control.";
            if (!string.Equals(controlHeader, "1", StringComparison.Ordinal)) return "X-FentaRel-Assembly-Control: 1 is required.";
            return null;
        }

        internal JObject Submit(JObject body, out string newJobId)
        {
            newJobId = null;
            if (body == null) return Error("A JSON object is required.");
            // Cloning lets the requestId normalization below change this copy without altering the
            // caller's object.
            body = (JObject)body.DeepClone();
            string validation = Validate(body);
            if (validation != null) return Error(validation);
            // Rewriting the GUID in "N" form makes different spellings of one GUID, braced or
            // hyphenated, share a key and a fingerprint.
            string request = Guid.Parse((string)body["requestId"]).ToString("N"); body["requestId"] = request;
            string envelope = body.ToString(Formatting.None);
            if (Encoding.UTF8.GetByteCount(envelope) > MaxBodyBytes) return Error("Assembly request exceeds the 1 MiB limit.");
            string hash = Fingerprint(body);
            lock (_sync)
            {
                Sweep();
                // The duplicate check runs before the stopped and limit checks, so a retry of
                // already accepted work still gets its snapshot after Stop. It also works when
                // limits are full.
                if (_requests.TryGetValue(request, out Job existing)) return existing.Fingerprint == hash ? Snapshot(existing) : Error("requestId was already used with different contents. It cannot be reused.");
                if (_stopped) return Error("Assembly control is stopping; no new work was queued.");
                if (_requests.Count >= MaxRequests) return Error("This bridge reached its request retention limit. Restart Revit before submitting new work; existing job IDs remain queryable.");
                if (_jobs.Values.Count(x => x.State == "queued" || x.State == "running") >= MaxActive) return Error("Assembly control already has 16 active jobs. Wait for completion or cancel queued work.");
                // Sequence takes the request count before the add, giving 0, 1, 2…. Sweep uses it
                // to break ties between equal completion times. SessionId is null when the payload
                // has none.
                Job job = new Job
                {
                    Id = Guid.NewGuid().ToString("N"), RequestId = request, Fingerprint = hash, Envelope = envelope,
                    Operation = (string)body["operation"], Created = _clock(), Sequence = _requests.Count, SessionId = (string)body["payload"]?["sessionId"]
                };
                _jobs.Add(job.Id, job); _requests.Add(request, job); newJobId = job.Id; return Snapshot(job);
            }
        }

        private string Validate(JObject body)
        {
            // Returns the first failing rule as a message, or null when the body is acceptable.
            if (body["requestId"]?.Type != JTokenType.String || !Guid.TryParse((string)body["requestId"], out Guid ignored)) return "requestId must be a GUID generated once for this operation.";
            if (body["operation"]?.Type != JTokenType.String || !Operations.Contains((string)body["operation"], StringComparer.Ordinal)) return "Unsupported assembly operation.";
            foreach (string field in new[] { "expectedBridgeInstanceId", "expectedRevitVersion", "expectedProjectTitle" })
                if (body[field]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)body[field])) return field + " is required.";
            // Ordinal comparison: a body aimed at another bridge instance is rejected.
            if ((string)body["expectedBridgeInstanceId"] != BridgeInstanceId) return "The Revit bridge instance changed. Discover capabilities again before submitting work.";
            if (body["expectedProjectPath"] != null && body["expectedProjectPath"].Type != JTokenType.String) return "expectedProjectPath must be a string when provided.";
            if (!(body["payload"] is JObject payload)) return "payload must be a JSON object.";
            // Only "create" and "create-batch" need the review flag and the session and preview
            // IDs.
            bool create = ((string)body["operation"]).StartsWith("create", StringComparison.Ordinal);
            if (create && (body["acceptReviewedPreview"]?.Type != JTokenType.Boolean || !(bool)body["acceptReviewedPreview"])) return "Creating sheets requires acceptReviewedPreview:true after reviewing the matching native preview.";
            if (create && (payload["sessionId"]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)payload["sessionId"]) || payload["previewId"]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)payload["previewId"]))) return "Creating sheets requires the reviewed sessionId and previewId.";
            return null;
        }

        internal bool TryStart(string id, out Request request)
        {
            request = null;
            lock (_sync)
            {
                Sweep();
                // Sweep runs first, so a job past its 60-second queue window expires instead of
                // starting. A job that is not queued returns false, so the same job cannot be
                // claimed twice.
                if (!_jobs.TryGetValue(id, out Job job) || job.State != "queued") return false;
                // The stored envelope is reparsed, and the job is marked running while still under
                // the lock.
                JObject body = JObject.Parse(job.Envelope); job.State = "running"; job.Started = _clock(); job.Phase = "Checking target project"; job.Detail = "This operation is running in Revit. Poll this job; do not submit it again.";
                // Path stays null when expectedProjectPath was omitted.
                request = new Request { JobId = id, Operation = job.Operation, Version = (string)body["expectedRevitVersion"], Title = (string)body["expectedProjectTitle"], Path = (string)body["expectedProjectPath"], BridgeId = (string)body["expectedBridgeInstanceId"], SessionId = job.SessionId, Payload = (JObject)body["payload"].DeepClone() };
                return true;
            }
        }

        internal void Complete(string id, JObject result)
        {
            // Serialization happens outside the lock.
            string text = result?.ToString(Formatting.None);
            lock (_sync)
            {
                // Results for unknown or non-running jobs are ignored, which makes a repeated
                // Complete a no-op.
                if (!_jobs.TryGetValue(id, out Job job) || job.State != "running") return;
                // Success needs a JSON boolean true. For example, "ok":"true" as a string is
                // recorded as a failure.
                bool ok = result != null && result["ok"]?.Type == JTokenType.Boolean && (bool)result["ok"];
                job.Result = text; job.Error = ok ? null : (string)result?["error"] ?? "Assembly operation failed without a result.";
                job.State = ok ? "succeeded" : "failed"; job.Completed = _clock(); job.Phase = ok ? "Complete" : "Failed"; job.Detail = job.Error ?? "Native operation completed."; if (ok) job.Percent = 100;
                // A successful preview clears its own flag first. The session invalidation below
                // skips this job by passing its ID.
                if (ok && job.Operation.StartsWith("preview", StringComparison.Ordinal)) job.PreviewInvalidated = false;
                // A successful load takes its session ID from the result. Later preview or create
                // jobs carry their own sessionId from the payload.
                if (job.Operation == "load" && ok) job.SessionId = (string)result?["sessionId"];
                // A successful load flags every preview job, whatever its session.
                if (ok && job.Operation == "load") foreach (Job other in _jobs.Values.Where(x => x.Operation.StartsWith("preview", StringComparison.Ordinal))) other.PreviewInvalidated = true;
                if (ok && (job.Operation.StartsWith("preview", StringComparison.Ordinal) || job.Operation.StartsWith("create", StringComparison.Ordinal))) InvalidateSessionLocked(job.SessionId, id);
                // The envelope is no longer needed once finished. Sweep then drops results beyond
                // the retention limit straight away.
                job.Envelope = null; Sweep();
            }
        }

        internal void FailQueued(string id, string message)
        {
            // Running and finished jobs are left untouched.
            lock (_sync) { if (_jobs.TryGetValue(id, out Job job) && job.State == "queued") { FinishWithoutRun(job, "failed", message); Sweep(); } }
        }

        internal void Report(string id, int percent, string phase, string detail)
        {
            // Percent is clamped, so 150 becomes 100 and -5 becomes 0. Phase and detail are cut to
            // 240 and 1200 characters, with null becoming empty.
            lock (_sync) { if (_jobs.TryGetValue(id, out Job job) && job.State == "running") { job.Percent = Math.Max(0, Math.Min(100, percent)); job.Phase = Trim(phase, 240); job.Detail = Trim(detail, 1200); } }
        }

        internal JObject Get(string id)
        {
            // A null ID is looked up as "" so TryGetValue does not receive null.
            lock (_sync) { Sweep(); return _jobs.TryGetValue(id ?? "", out Job job) ? Snapshot(job) : Error("Unknown job ID for this Revit bridge instance."); }
        }

        internal JObject Cancel(string id)
        {
            lock (_sync)
            {
                Sweep(); if (!_jobs.TryGetValue(id ?? "", out Job job)) return Error("Unknown job ID for this Revit bridge instance.");
                if (job.State == "running") return Error("This job has started in Revit and cannot be interrupted. Keep polling its existing job ID.");
                // Finished jobs are returned unchanged. Only queued work can be cancelled.
                if (job.State == "queued") FinishWithoutRun(job, "cancelled", "Cancelled before Revit started; no model changes were made.");
                return Snapshot(job);
            }
        }

        internal void InvalidateSession(string sessionId) { lock (_sync) InvalidateSessionLocked(sessionId, null); }

        private void InvalidateSessionLocked(string sessionId, string except)
        {
            // A null or empty session matches nothing, so no job is flagged.
            if (string.IsNullOrEmpty(sessionId)) return;
            foreach (Job job in _jobs.Values)
                if (job.Id != except && job.SessionId == sessionId && job.Operation.StartsWith("preview", StringComparison.Ordinal)) job.PreviewInvalidated = true;
        }

        internal void Stop()
        {
            // Running jobs are not affected and can still report and complete afterwards.
            lock (_sync) { _stopped = true; foreach (Job job in _jobs.Values.Where(x => x.State == "queued")) FinishWithoutRun(job, "cancelled", "The bridge stopped before this job started; no model changes were made."); }
        }

        private void Sweep()
        {
            DateTime now = _clock();
            // Expiry uses ">=". A job created at 10:00:00 and swept at 10:01:00 expires.
            foreach (Job job in _jobs.Values.Where(x => x.State == "queued" && now - x.Created >= TimeSpan.FromSeconds(QueueSeconds)).ToList())
                FinishWithoutRun(job, "expired", "Queued work expired after 60 seconds without starting. No model changes were made.");
            // Only jobs still holding a result are ranked, newest first. Jobs finished through
            // FinishWithoutRun never have one.
            List<Job> completed = _jobs.Values.Where(x => x.Completed != default(DateTime) && x.Result != null).OrderByDescending(x => x.Completed).ThenByDescending(x => x.Sequence).ToList();
            // With five held results, the oldest loses its body and gains resultExpired. Any
            // result 30 minutes old is dropped as well. A dropped result leaves this ranking, so
            // the limit counts only retained bodies.
            for (int i = 0; i < completed.Count; i++) if (i >= MaxCompletedResults || now - completed[i].Completed >= TimeSpan.FromMinutes(ResultMinutes)) { completed[i].Result = null; completed[i].ResultExpired = true; }
        }

        private void FinishWithoutRun(Job job, string state, string message)
        {
            // Phase is set to the state name. Setting Completed makes Snapshot report
            // completedUtc, while Result stays null.
            job.State = state; job.Error = message; job.Phase = state; job.Detail = message; job.Completed = _clock(); job.Envelope = null;
        }

        /// <summary>
        /// Builds a fresh response each call. The stored result text is parsed back into JSON, and
        /// optional fields appear only when set.
        /// </summary>
        private JObject Snapshot(Job job)
        {
            JObject data = new JObject { ["id"] = job.Id, ["requestId"] = job.RequestId, ["operation"] = job.Operation, ["state"] = job.State, ["createdUtc"] = Stamp(job.Created),
                ["progress"] = new JObject { ["percent"] = job.Percent, ["phase"] = job.Phase, ["detail"] = job.Detail } };
            if (job.Started != default(DateTime)) data["startedUtc"] = Stamp(job.Started);
            if (job.Completed != default(DateTime)) data["completedUtc"] = Stamp(job.Completed);
            if (job.Result != null) data["result"] = JToken.Parse(job.Result);
            if (job.Error != null) data["error"] = job.Error;
            if (job.ResultExpired) data["resultExpired"] = true;
            if (job.PreviewInvalidated) data["previewInvalidated"] = true;
            return new JObject { ["ok"] = true, ["job"] = data };
        }

        /// <summary>
        /// Round-trip "O" format with invariant culture.
        /// </summary>
        private static string Stamp(DateTime value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        /// <summary>
        /// Null becomes "". Longer strings are cut to the first length characters.
        /// </summary>
        private static string Trim(string value, int length) => (value ?? "").Length > length ? value.Substring(0, length) : value ?? "";
        /// <summary>
        /// Produces 64 uppercase hex characters. Because keys are sorted first, property order in
        /// the body does not change the hash.
        /// </summary>
        private static string Fingerprint(JToken token)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Canonical(token).ToString(Formatting.None)))).Replace("-", "");
        }
        private static JToken Canonical(JToken token)
        {
            // Object properties are sorted by name, ordinally and recursively, while array order
            // is kept.
            if (token is JObject o) return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Canonical(p.Value))));
            if (token is JArray a) return new JArray(a.Select(Canonical));
            return token.DeepClone();
        }

        /// <summary>
        /// A detached description of a claimed job, handed to the runner by TryStart.
        /// </summary>
        internal sealed class Request
        {
            internal string JobId, Operation, Version, Title, Path, BridgeId, SessionId; internal JObject Payload;
        }
        /// <summary>
        /// Mutable job record, read and written only under _sync. State moves from queued to
        /// running, succeeded, failed, cancelled or expired. A default DateTime means that time has
        /// not happened yet.
        /// </summary>
        private sealed class Job
        {
            internal string Id, RequestId, Fingerprint, Envelope, Operation, Result, Error, SessionId;
            internal int Percent, Sequence;
            internal string State = "queued", Phase = "Waiting for Revit", Detail = "Queued work may be cancelled before it starts.";
            internal DateTime Created, Started, Completed;
            internal bool ResultExpired, PreviewInvalidated;
        }
    }
}
