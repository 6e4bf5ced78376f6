/*
 * Defines the request passed from the listener side to Revit's API thread, and the external event
 * handler that drains the queue there. Each Execute call dequeues until the queue is empty.
 * Assembly control jobs are handed to their own executor, and cancelled requests are answered
 * without running. Project and assembly inspections are read directly. Other requests pass a beta
 * access check unless they target /status, then go to McpRoutes. Results return through each
 * request's TaskCompletionSource, and most exceptions become error JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace FentaRel.MCP
{
    public class McpRequest
    {
        public string Method;
        public string Path;
        /// <summary>
        /// Query parameter names are matched case-insensitively.
        /// </summary>
        public Dictionary<string, string> QueryParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";
        /// <summary>
        /// TrySetResult is used throughout, so a request completes at most once and a later attempt
        /// is ignored.
        /// </summary>
        public readonly TaskCompletionSource<string> Tcs = new TaskCompletionSource<string>();
        /// <summary>
        /// volatile because Cancelled is set from another thread while Execute reads it on Revit's
        /// thread.
        /// </summary>
        public volatile bool Cancelled;
        // Non-null when this request is an assembly-control job (routed to
        // AssemblyControlExecution.Execute instead of McpRoutes.Handle). Fields
        // above stay unused for control jobs.
        internal string AssemblyJobId;
        internal bool AssemblyInspection;
        internal bool ProjectInspection;
        /// <summary>
        /// Called as soon as the request leaves the queue, before any job, cancellation or
        /// inspection check.
        /// </summary>
        internal Action ProjectDequeued;
    }

    public class McpEventHandler : IExternalEventHandler
    {
        private readonly ConcurrentQueue<McpRequest> _queue;
        private readonly McpRoutes _routes;
        private readonly AssemblyControlJobs _assemblyJobs;

        /// <summary>
        /// The public constructor leaves the assembly job registry unset; only the internal
        /// overload supplies it.
        /// </summary>
        public McpEventHandler(ConcurrentQueue<McpRequest> queue, McpRoutes routes)
            : this(queue, routes, null) { }

        internal McpEventHandler(ConcurrentQueue<McpRequest> queue, McpRoutes routes, AssemblyControlJobs assemblyJobs)
        {
            _queue = queue;
            _routes = routes;
            _assemblyJobs = assemblyJobs;
        }

        public void Execute(UIApplication app)
        {
            // Requests enqueued while this loop runs are also handled in the same Execute call.
            while (_queue.TryDequeue(out var req))
            {
                req.ProjectDequeued?.Invoke();
                if (req.AssemblyJobId != null)
                {
                    // Control job -- the job's own status tracks its
                    // terminal state; the request just has to be drained
                    // off the queue so the next Execute pulse proceeds.
                    AssemblyControlExecution.Execute(_assemblyJobs, req.AssemblyJobId, app);
                    continue;
                }
                // Cancellation is checked after the job branch, so control jobs still run; the
                // check happens only at dequeue, not mid-route.
                if (req.Cancelled)
                {
                    // VOL-1571-T-014: don't execute for a caller that's
                    // already gone -- the write below would be applied to
                    // a Revit model the caller believes is UNCHANGED.
                    req.Tcs.TrySetResult(McpRoutes.JsonError("Request cancelled (client timed out)."));
                    continue;
                }

                try
                {
                    if (req.ProjectInspection)
                    {
                        req.Tcs.TrySetResult(ProjectControlInspection.Read(
                            req.Path, req.QueryParams, app, _assemblyJobs.BridgeInstanceId,
                            () => req.Cancelled).ToString(Formatting.None));
                        continue;
                    }
                    if (req.AssemblyInspection)
                    {
                        req.Tcs.TrySetResult(AssemblyControlInspection.Read(
                            req.Path, req.QueryParams, app,
                            _assemblyJobs.BridgeInstanceId).ToString(Formatting.None));
                        continue;
                    }
                    // /status skips the beta gate, and the inspection branches above also return
                    // before reaching it.
                    if (!string.Equals(req.Path, "/status", StringComparison.OrdinalIgnoreCase) &&
                        BetaAccessGate.AccessError(app?.ActiveUIDocument?.Document, app?.ActiveUIDocument)
                            is JObject accessBlocked)
                    {
                        req.Tcs.TrySetResult(accessBlocked.ToString(Formatting.None));
                        continue;
                    }
                    var result = _routes.Handle(req.Method, req.Path, req.QueryParams, req.Body, app);
                    req.Tcs.TrySetResult(result);
                }
                catch (Exception ex) when (!req.ProjectInspection || !ProjectControlPolicy.IsFatal(ex))
                {
                    req.Tcs.TrySetResult(req.ProjectInspection
                        ? ProjectControlPolicy.Error("Inspection error: " + ex.Message).ToString(Formatting.None)
                        : McpRoutes.JsonError("Execute error: " + ex.Message));
                }
            }
        }

        public string GetName() => "FentaRel_MCP";
    }
}
