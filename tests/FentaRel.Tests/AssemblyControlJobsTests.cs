/*
 * Checks AssemblyControlJobs, the queue through which assembly operations are submitted, started,
 * completed, cancelled and read back, together with its loopback access check. A job moves from
 * queued to running by TryStart, and to a final state by Complete, Cancel or the passing of time.
 * Results and preview flags are then read back through Get.
 */
using System;
using System.Net;
using FentaRel.MCP;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class AssemblyControlJobsTests
    {
        /// <summary>
        /// Mutable so a test can advance time; the lambda given to the constructor reads this field
        /// on each call.
        /// </summary>
        DateTime now = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        readonly AssemblyControlJobs jobs;

        public AssemblyControlJobsTests() => jobs = new AssemblyControlJobs("bridge-1", () => now);

        /// <summary>
        /// Every body names bridge-1, the id the constructor was given, and carries a fresh GUID
        /// unless the test needs a fixed one.
        /// </summary>
        static JObject Body(string operation, string requestId = null, JObject payload = null) => new JObject
        {
            ["requestId"] = requestId ?? Guid.NewGuid().ToString(), ["operation"] = operation,
            ["expectedBridgeInstanceId"] = "bridge-1", ["expectedRevitVersion"] = "2026", ["expectedProjectTitle"] = "Tower",
            ["payload"] = payload ?? new JObject { ["sessionId"] = "s1" }
        };

        string Submit(JObject body)
        {
            var answer = jobs.Submit(body, out string id);
            // A refused submission fails the test and shows the returned error text.
            Assert.True((bool)answer["ok"], (string)answer["error"]);
            return id;
        }

        string State(string id) => (string)jobs.Get(id)["job"]["state"];

        [Fact]
        public void QueuedJobStartsRunsAndKeepsItsResult()
        {
            string id = Submit(Body("load"));
            Assert.True(jobs.TryStart(id, out var request));
            Assert.Equal("2026", request.Version);
            // A job starts only once, and a running job can no longer be cancelled.
            Assert.False(jobs.TryStart(id, out _));
            Assert.Equal("running", State(id));
            Assert.False((bool)jobs.Cancel(id)["ok"]);
            jobs.Complete(id, new JObject { ["ok"] = true, ["sessionId"] = "s2" });
            var job = jobs.Get(id)["job"];
            Assert.Equal("succeeded", (string)job["state"]);
            Assert.Equal("s2", (string)job["result"]["sessionId"]);
            // A completion after the job has finished is ignored, so the first result stands.
            jobs.Complete(id, new JObject { ["ok"] = false, ["error"] = "late" });
            Assert.Equal("succeeded", State(id));
        }

        [Fact]
        public void OnlyABooleanTrueOkIsSuccess()
        {
            string id = Submit(Body("preview"));
            jobs.TryStart(id, out _);
            // The string "true" is not the boolean true, so the job fails with the generic error.
            jobs.Complete(id, new JObject { ["ok"] = "true" });
            Assert.Equal("failed", State(id));
            Assert.Equal("Assembly operation failed without a result.", (string)jobs.Get(id)["job"]["error"]);
        }

        [Fact]
        public void RequestIdIsIdempotentAcrossSpellingsButNotAcrossContents()
        {
            var guid = Guid.NewGuid();
            // The braced upper-case form and the bare digits of one GUID name the same job, but
            // reusing that id for another operation is refused.
            string id = Submit(Body("load", guid.ToString("B").ToUpperInvariant()));
            Assert.Equal(id, (string)jobs.Submit(Body("load", guid.ToString("N")), out _)["job"]["id"]);
            Assert.False((bool)jobs.Submit(Body("preview", guid.ToString()), out _)["ok"]);
        }

        [Fact]
        public void SubmitRefusesInvalidBodies()
        {
            // Refused in turn: an unknown operation, a request id that is not a GUID, and a body
            // meant for another bridge.
            Assert.False((bool)jobs.Submit(Body("delete"), out _)["ok"]);
            Assert.False((bool)jobs.Submit(Body("load", "not-a-guid"), out _)["ok"]);
            var otherBridge = Body("load");
            otherBridge["expectedBridgeInstanceId"] = "bridge-0";
            Assert.False((bool)jobs.Submit(otherBridge, out _)["ok"]);
            var create = Body("create", payload: new JObject { ["sessionId"] = "s1", ["previewId"] = "p1" });
            // The acceptReviewedPreview flag must be a JSON boolean, and it needs a previewId in
            // the payload, so create-batch without one is refused.
            create["acceptReviewedPreview"] = "true";
            Assert.Contains("acceptReviewedPreview", (string)jobs.Submit(create, out _)["error"]);
            create["acceptReviewedPreview"] = true;
            Assert.True((bool)jobs.Submit(create, out _)["ok"]);
            var noPreview = Body("create-batch");
            noPreview["acceptReviewedPreview"] = true;
            Assert.Contains("previewId", (string)jobs.Submit(noPreview, out _)["error"]);
        }

        [Fact]
        public void SixteenActiveJobsAtMostAndStopRefusesNewWork()
        {
            // Queued jobs count as active, so sixteen jobs that never started block a seventeenth.
            for (int i = 0; i < AssemblyControlJobs.MaxActive; i++) Submit(Body("load"));
            Assert.Contains("16 active", (string)jobs.Submit(Body("load"), out _)["error"]);
            jobs.Stop();
            Assert.Contains("stopping", (string)jobs.Submit(Body("load"), out _)["error"]);
        }

        [Fact]
        public void QueuedWorkExpiresAfterSixtySecondsAndCancelledWorkNeverStarts()
        {
            string late = Submit(Body("load"));
            string cancelled = Submit(Body("load"));
            Assert.Equal("cancelled", (string)jobs.Cancel(cancelled)["job"]["state"]);
            Assert.False(jobs.TryStart(cancelled, out _));
            // At 59 seconds the job still waits; at 60 it expires instead of starting.
            now = now.AddSeconds(59);
            Assert.Equal("queued", State(late));
            now = now.AddSeconds(1);
            Assert.False(jobs.TryStart(late, out _));
            Assert.Equal("expired", State(late));
        }

        [Fact]
        public void OnlyTheFourNewestResultsAreKept()
        {
            var ids = new string[5];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = Submit(Body("load"));
                jobs.TryStart(ids[i], out _);
                // Each completion comes a second after the last, so after five the oldest result
                // has been dropped while the second is still kept.
                now = now.AddSeconds(1);
                jobs.Complete(ids[i], new JObject { ["ok"] = true });
            }
            Assert.True((bool)jobs.Get(ids[0])["job"]["resultExpired"]);
            Assert.NotNull(jobs.Get(ids[1])["job"]["result"]);
            // Advancing by ResultMinutes ages out even the newest result.
            now = now.AddMinutes(AssemblyControlJobs.ResultMinutes);
            Assert.Null(jobs.Get(ids[4])["job"]["result"]);
        }

        [Fact]
        public void ALoadOrANewerPreviewInvalidatesEarlierPreviews()
        {
            string first = Submit(Body("preview"));
            jobs.TryStart(first, out _);
            jobs.Complete(first, new JObject { ["ok"] = true });
            string second = Submit(Body("preview"));
            jobs.TryStart(second, out _);
            jobs.Complete(second, new JObject { ["ok"] = true });
            Assert.True((bool)jobs.Get(first)["job"]["previewInvalidated"]);
            // Only earlier previews are marked; the newest carries no flag until the load
            // completes.
            Assert.Null(jobs.Get(second)["job"]["previewInvalidated"]);
            string load = Submit(Body("load", payload: new JObject()));
            jobs.TryStart(load, out _);
            jobs.Complete(load, new JObject { ["ok"] = true, ["sessionId"] = "s9" });
            Assert.True((bool)jobs.Get(second)["job"]["previewInvalidated"]);
        }

        [Fact]
        public void AccessNeedsLoopbackNoOriginAndTheHeader()
        {
            Assert.Null(AssemblyControlJobs.AccessError(IPAddress.Loopback, null, "1"));
            Assert.NotNull(AssemblyControlJobs.AccessError(IPAddress.Parse("10.0.0.2"), null, "1"));
            // Even an empty Origin header is refused, as are a non-loopback address and any header
            // value other than "1".
            Assert.NotNull(AssemblyControlJobs.AccessError(IPAddress.IPv6Loopback, "", "1"));
            Assert.NotNull(AssemblyControlJobs.AccessError(IPAddress.Loopback, null, "true"));
            // The path check ignores case but needs the exact segment, so a longer word fails.
            Assert.True(AssemblyControlJobs.IsControlPath("/Assembly-Control/jobs"));
            Assert.False(AssemblyControlJobs.IsControlPath("/assembly-controls"));
        }
    }
}
