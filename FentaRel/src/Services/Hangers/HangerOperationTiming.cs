/*
 * Writes a pair of JSON trace lines for one hanger operation: one "begin" line when the object is
 * built and one "end" line when it is disposed, so it belongs in a using block. Both lines share a
 * random id and start time, which lets them be matched, and both carry the requested count and the
 * milliseconds elapsed since construction.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers
{
    internal sealed class HangerOperationTiming : IDisposable
    {
        private readonly int requested;
        /// <summary>
        /// The stopwatch starts during field initialization, before the constructor body runs, so
        /// the begin line reports an elapsed time close to zero.
        /// </summary>
        private readonly Stopwatch watch = Stopwatch.StartNew();
        private readonly string id = Guid.NewGuid().ToString("N");
        private readonly string start = DateTime.UtcNow.ToString("o");

        internal HangerOperationTiming(int count)
        {
            requested = count;
            Write("begin");
        }

        private void Write(string stage)
        {
            // Any failure while building or logging the record is swallowed, so timing can never
            // interrupt the operation it measures.
            try
            {
                // outerCommitIncluded is always written as false.
                var record = new JObject
                {
                    ["id"] = id,
                    ["stage"] = stage,
                    ["startedUtc"] = start,
                    ["utc"] = DateTime.UtcNow.ToString("o"),
                    ["requested"] = requested,
                    ["elapsedMilliseconds"] = watch.Elapsed.TotalMilliseconds,
                    ["outerCommitIncluded"] = false
                };
                HangerTrace.Log("HANGER_OPERATION_TIMING " + record.ToString(Formatting.None));
            }
            catch { }
        }

        public void Dispose() => Write("end");
    }
}
