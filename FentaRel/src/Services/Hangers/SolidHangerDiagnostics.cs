/*
 * Writes structured JSON phase events for solid-hanger operations and tracks one active operation
 * per thread. Begin creates an Operation that is the thread's current scope until it is disposed,
 * which restores any enclosing scope. Event, Host and Run only log while a scope is active, and
 * each row is stamped with the operation's id, kind and host. Run times named spans, keeping at
 * most four samples per name per operation. An "attachment-measured" row is remembered so that a
 * later "build-failure" can pass it on to FirstAttachmentFailure, which logs even outside a scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    internal static class SolidHangerDiagnostics
    {
        /// <summary>
        /// ThreadStatic gives each thread its own scope, so an Operation has to be disposed on the
        /// thread that began it.
        /// </summary>
        [ThreadStatic] private static Operation current;

        internal static Operation Begin(string kind) => new Operation(kind);
        /// <summary>
        /// Outlives the operation that set it; it is cleared by the next Begin or by
        /// FirstAttachmentFailure.
        /// </summary>
        [ThreadStatic] private static JObject lastAttachmentFailure;

        internal static void Host(long id, string uid)
        {
            if (current != null)
            {
                current.HostId = id;
                current.HostUid = uid;
            }
        }

        internal static void Event(string name, JObject details = null)
        {
            if (current == null) return;
            try
            {
                // Details are cloned so the stamping below never changes the caller's object;
                // stamped fields overwrite keys of the same name in details.
                var row = details == null ? new JObject() : (JObject)details.DeepClone();
                row["schema"] = 1;
                row["utc"] = DateTime.UtcNow.ToString("o");
                row["event"] = name;
                row["operationId"] = current.Id;
                row["operation"] = current.Kind;
                row["hostElementId"] = current.HostId;
                row["hostUniqueId"] = current.HostUid;
                if (name == "attachment-measured") current.Attachment = (JObject)row.DeepClone();
                // Copies the last measured attachment, or null if none was measured in this
                // operation.
                if (name == "build-failure") lastAttachmentFailure = current.Attachment == null ? null : (JObject)current.Attachment.DeepClone();
                HangerTrace.Log("SOLID_HANGER_PHASE " + row.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }
        internal static void FirstAttachmentFailure(long hostId, double stationFeet, int attempt, string message)
        {
            try
            {
                var reason = lastAttachmentFailure ?? new JObject();
                reason["schema"] = 1; reason["utc"] = DateTime.UtcNow.ToString("o");
                reason["event"] = "first-attachment-retry-failure"; reason["hostElementId"] = hostId;
                reason["stationFeet"] = stationFeet; reason["attempt"] = attempt;
                // Messages longer than 1024 characters are cut to 1024.
                reason["message"] = message == null || message.Length <= 1024 ? message : message.Substring(0, 1024);
                HangerTrace.Log("SOLID_HANGER_PHASE " + reason.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { } finally { lastAttachmentFailure = null; }
        }

        internal static T Run<T>(string name, Func<T> action)
        {
            if (current == null) return action();
            int count; current.Samples.TryGetValue(name, out count); current.Samples[name] = count + 1;
            // Calls 1 to 4 for a name are timed. The fifth call (count 4) logs one cap event, and
            // later calls run without any events.
            if (count >= 4)
            {
                if (count == 4) Event("span-samples-capped", new JObject { ["span"] = name, ["limit"] = 4 });
                return action();
            }
            var watch = Stopwatch.StartNew(); bool completed = false;
            Event("span-begin", new JObject { ["span"] = name, ["sample"] = count + 1 });
            // completed stays false when the action throws; span-end is still logged and the
            // exception then propagates.
            try { var result = action(); completed = true; return result; }
            finally
            {
                try { Event("span-end", new JObject { ["span"] = name, ["sample"] = count + 1, ["completed"] = completed, ["elapsedMilliseconds"] = watch.Elapsed.TotalMilliseconds }); }
                catch { }
            }
        }

        internal static void Run(string name, Action action) => Run<bool>(name, () => { action(); return true; });

        internal sealed class Operation : IDisposable
        {
            /// <summary>
            /// This initializer runs before the constructor body, so it captures the enclosing
            /// scope before current is replaced.
            /// </summary>
            private readonly Operation previous = current;
            internal readonly string Id = Guid.NewGuid().ToString("N");
            internal readonly string Kind;
            internal readonly Dictionary<string, int> Samples = new Dictionary<string, int>(StringComparer.Ordinal);
            internal long? HostId; internal string HostUid; internal JObject Attachment;
            internal Operation(string kind) { Kind = kind; current = this; lastAttachmentFailure = null; }
            public void Dispose() { current = previous; }
        }
    }
}
