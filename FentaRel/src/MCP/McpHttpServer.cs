/*
 * Runs a local HTTP listener inside Revit that passes requests to Revit's API thread through a
 * shared queue and an ExternalEvent, then writes the JSON result back. Start builds the job
 * tracker, capability documents, handler and event, binds the first free port from 5050 upward,
 * and starts a background accept loop. Stop unwinds these. Each connection is handled on a
 * thread-pool thread and routed by path. Project-control and assembly-control paths apply their
 * own access checks, limits and response writers. Every other path is a tool call that is
 * enqueued, signalled and awaited with a timeout.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Services.AssemblySheets;

namespace FentaRel.MCP
{
    /// <summary>
    /// One instance owns the listener, its thread and the queue. Start and Stop can be paired
    /// repeatedly, and each Start creates a fresh job tracker, handler and event.
    /// </summary>
    public class McpHttpServer : IDisposable
    {
        /// <summary>
        /// Ports are tried in order from BasePort through BasePort + PortRange - 1, which is 5050
        /// to 5059.
        /// </summary>
        public const int BasePort  = 5050;
        public const int PortRange = 10;

        private HttpListener  _listener;
        private Thread        _listenThread;
        /// <summary>
        /// Volatile because Start and Stop write it on one thread while ListenLoop reads it on the
        /// listener thread on every iteration.
        /// </summary>
        private volatile bool _running;

        private ExternalEvent     _externalEvent;
        private McpEventHandler   _handler;
        /// <summary>
        /// Hand-off between the HTTP worker threads and McpEventHandler, which receives this same
        /// queue at Start. Every enqueue in this class is followed by raising _externalEvent.
        /// </summary>
        private readonly ConcurrentQueue<McpRequest> _queue = new ConcurrentQueue<McpRequest>();

        private AssemblyControlJobs _assemblyJobs;
        private JObject _assemblyCapabilities;
        private JObject _projectCapabilities;
        /// <summary>
        /// Replaced with a fresh instance on every Start. Leases for project reads are acquired
        /// against it.
        /// </summary>
        private ProjectQueue _projectQueue = new ProjectQueue();

        public int    Port     { get; private set; }
        /// <summary>
        /// True only while the flag is set and the accept thread is alive. A loop that exited on a
        /// listener error therefore reports Stopped even if Stop was never called.
        /// </summary>
        public bool   IsRunning => _running && (_listenThread?.IsAlive == true);
        public string Status   => IsRunning ? $"Running on port {Port}" : "Stopped";

        // ── Start ──
        public string Start(string revitVersion = null)
        {
            // Re-entry guard: a second Start while running returns without rebuilding any state.
            if (_running) return "Already running.";

            try
            {
                var routes = new McpRoutes();
                // Must be assigned before the two capability builders, because both read its
                // BridgeInstanceId.
                _assemblyJobs = new AssemblyControlJobs(Guid.NewGuid().ToString("N"));
                _assemblyCapabilities = BuildAssemblyCapabilities(revitVersion);
                _projectCapabilities = BuildProjectCapabilities(revitVersion);
                _projectQueue = new ProjectQueue();
                _handler = new McpEventHandler(_queue, routes, _assemblyJobs);
                _externalEvent = ExternalEvent.Create(_handler);

                // Try ports 5050-5059.
                string lastError = null;
                _listener = null;
                for (int offset = 0; offset < McpHttpServer.PortRange; offset++)
                {
                    var tryPort = McpHttpServer.BasePort + offset;
                    foreach (var prefix in new[] { "127.0.0.1", "localhost" })
                    {
                        try
                        {
                            var l = new HttpListener();
                            l.Prefixes.Add($"http://{prefix}:{tryPort}/");
                            l.Start();
                            _listener = l; Port = tryPort;
                            // Leaves only the prefix loop. The check after that loop then breaks
                            // the port loop.
                            break;
                        }
                        catch (HttpListenerException hex)
                        {
                            // Each failure overwrites lastError, so the returned message reports
                            // only the final attempt (port 5059 via localhost when all fail).
                            lastError = $"port {tryPort} ({prefix}): HttpListenerException {hex.ErrorCode} — {hex.Message}";
                        }
                        catch (Exception inner)
                        {
                            lastError = $"port {tryPort} ({prefix}): {inner.GetType().Name} — {inner.Message}";
                        }
                    }
                    if (_listener != null) break;
                }

                if (_listener == null)
                {
                    _running = false;
                    return $"Failed to start — no free port in range " +
                           $"{McpHttpServer.BasePort}-{McpHttpServer.BasePort + McpHttpServer.PortRange - 1} ({lastError}).";
                }

                _running = true;
                // These subscriptions are removed in Stop. Without that, a restart would leave the
                // previous jobs instance attached to the static events.
                AssemblySheetService.Invalidated += _assemblyJobs.InvalidateSession;
                AssemblySheetService.PreviewTokensInvalidated += _assemblyJobs.InvalidateSession;
                // A background thread, so it does not keep the process alive on shutdown.
                _listenThread = new Thread(ListenLoop) { IsBackground = true, Name = "RevitMCP-Listener" };
                _listenThread.Start();
                return $"MCP server started on port {Port}.";
            }
            catch (Exception ex)
            {
                // Any exception while building state leaves the server marked as stopped and
                // reports the message instead of throwing.
                _running = false;
                return "Failed to start: " + ex.Message;
            }
        }

        // ── Stop ──
        public void Stop()
        {
            FabricationConnectorMonitoring.InvalidateAll();
            // The flag is cleared before the listener stops, so the accept loop exits rather than
            // retrying when GetContext fails.
            _running = false;
            if (_assemblyJobs != null)
            {
                AssemblySheetService.Invalidated -= _assemblyJobs.InvalidateSession;
                AssemblySheetService.PreviewTokensInvalidated -= _assemblyJobs.InvalidateSession;
                _assemblyJobs.Stop();
            }
            // Stopping the listener makes the blocked GetContext call throw HttpListenerException,
            // which ends ListenLoop. Errors are swallowed so the rest of the teardown still runs.
            try { _listener?.Stop(); }  catch { }
            try { _externalEvent?.Dispose(); } catch { }
            // With the event nulled, later Raise calls through ?. yield null, and the assembly and
            // project paths treat that as a refused event.
            _externalEvent = null;
        }

        // ── Listen loop ──
        private void ListenLoop()
        {
            while (_running)
            {
                try
                {
                    // Blocks until a connection arrives. Each context goes to the thread pool, so
                    // a long wait in HandleContext (up to 600 s) does not stall accepting.
                    // Exceptions other than HttpListenerException are swallowed and the loop
                    // continues.
                    var ctx = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HandleContext(ctx));
                }
                catch (HttpListenerException)
                {
                    break; // Listener was stopped
                }
                catch { }
            }
        }

        private void HandleContext(HttpListenerContext ctx)
        {
            try
            {
                // The method is upper-cased so later comparisons such as "POST" ignore case. A
                // missing method or URL defaults to GET and "/".
                var req = new McpRequest
                {
                    Method = ctx.Request.HttpMethod?.ToUpperInvariant() ?? "GET",
                    Path   = ctx.Request.Url?.AbsolutePath ?? "/"
                };
                var nameValueCollection = ctx.Request.QueryString;
                // Null keys (query parts with no name) are skipped. NameValueCollection returns a
                // repeated key as one comma-joined value.
                foreach (var key in nameValueCollection.AllKeys)
                    if (key != null) req.QueryParams[key] = nameValueCollection[key] ?? "";

                // Project and assembly paths are dispatched before the Origin check and the body
                // read, because they apply their own access rules and body handling.
                if (ProjectControlPolicy.IsControlPath(req.Path))
                {
                    HandleProjectContext(ctx, req);
                    return;
                }

                if (AssemblyControlJobs.IsControlPath(req.Path))
                {
                    HandleAssemblyContext(ctx, req);
                    return;
                }

                // Tool routes serve local tools, not web pages; browsers
                // always label cross-site requests with an Origin header.
                if (ctx.Request.Headers.AllKeys.Any(key => string.Equals(
                        key, "Origin", StringComparison.OrdinalIgnoreCase)))
                {
                    // Rejected with 403 before the body is read or anything is queued, so Revit
                    // never sees the request.
                    var denied = Encoding.UTF8.GetBytes(McpRoutes.JsonError(
                        "Browser-originated requests are not accepted on this route."));
                    ctx.Response.StatusCode      = 403;
                    ctx.Response.ContentType     = "application/json";
                    ctx.Response.ContentLength64 = denied.Length;
                    ctx.Response.OutputStream.Write(denied, 0, denied.Length);
                    ctx.Response.Close();
                    return;
                }

                // Read body for POST/PUT
                if (req.Method == "POST" || req.Method == "PUT")
                {
                    // Only POST and PUT bodies are read; requests with other methods reach the
                    // queue with Body unset.
                    if (ctx.Request.HasEntityBody)
                        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                            req.Body = reader.ReadToEnd();
                }

                // The request object is also the reply channel. After enqueuing, this thread
                // blocks on req.Tcs until it completes or the wait expires.
                _queue.Enqueue(req);
                _externalEvent?.Raise();

                // Long-running ingest and placement routes get a longer wait
                // than interactive tool calls.
                int maxWaitSeconds = (req.Path != null &&
                    (req.Path.StartsWith("/cad_ingest", StringComparison.OrdinalIgnoreCase)
                  || req.Path.StartsWith("/place_all",  StringComparison.OrdinalIgnoreCase)))
                    ? 600   // 10 min
                    : 15;   // all other routes

                // Example: "/place_all_hangers" also passes the prefix test and gets 600 s, while
                // "/get_levels" gets 15 s.
                var returned = req.Tcs.Task.Wait(TimeSpan.FromSeconds(maxWaitSeconds));
                if (!returned)
                {
                    // Mark the request as cancelled so the handler can drop the
                    // job if it's still queued.
                    req.Cancelled = true;
                }
                // On timeout the reply is an error JSON that names the wait that elapsed, instead
                // of a Revit result.
                string result = returned
                    ? req.Tcs.Task.Result
                    : McpRoutes.JsonError($"Revit did not process the request in time " +
                                        $"({maxWaitSeconds} s). Is a document open?");

                var bytes = Encoding.UTF8.GetBytes(result);

                // ContentLength64 is set before writing, so the listener sends a fixed-length
                // response.
                ctx.Response.ContentType     = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                // Best-effort error reply. If the response is already closed or the client is
                // gone, this second failure is swallowed.
                try
                {
                    var err = McpRoutes.JsonError("Request handling error: " + ex.Message);
                    var bytes = Encoding.UTF8.GetBytes(err);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Built once at Start and cached. It reads _assemblyJobs.BridgeInstanceId, so it must run
        /// after _assemblyJobs is assigned.
        /// </summary>
        private JObject BuildAssemblyCapabilities(string revitVersion)
        {
            string file = typeof(McpHttpServer).Assembly.Location;
            // The Process handle is disposed at the end of the method by the using declaration.
            using var process = Process.GetCurrentProcess();
            // Of the advertised limits, only maxRequestBytes (1 MiB) is checked in this class, by
            // ReadAssemblyBody.
            var result = new JObject
            {
                ["ok"] = true,
                ["protocolVersion"] = 1,
                ["processId"] = process.Id,
                ["processStartedUtc"] =
                    process.StartTime.ToUniversalTime().ToString("O"),
                ["bridgeInstanceId"] = _assemblyJobs.BridgeInstanceId,
                ["fileVersion"] = FileVersionInfo.GetVersionInfo(file).FileVersion,
                ["assemblyVersion"] = typeof(McpHttpServer).Assembly
                    .GetName().Version.ToString(),
                ["revitVersion"] = revitVersion,
                ["operations"] = new JArray(AssemblyControlJobs.Operations),
                ["routes"] = new JObject
                {
                    ["capabilities"] = "/assembly-control/capabilities",
                    ["assemblies"] = "/assembly-control/assemblies",
                    ["sheetInspect"] = "/assembly-control/sheet-inspect",
                    ["jobs"] = "/assembly-control/jobs",
                    ["job"] = "/assembly-control/jobs/{id}",
                    ["cancel"] = "/assembly-control/jobs/{id}/cancel"
                },
                ["limits"] = new JObject
                {
                    ["maxActiveJobs"] = 16,
                    ["completedResultsRetained"] = 4,
                    ["resultRetentionMinutes"] = 30,
                    ["queueExpirationSeconds"] = 60,
                    ["maxRequestsPerBridge"] = 1024,
                    ["maxRequestBytes"] = 1024 * 1024
                },
                ["notes"] = new JArray(
                    "Job results and request IDs last for this bridge process only.",
                    "Expired result payloads never cause an operation to execute again. Poll the original job ID after a network error.",
                    "Only queued work can be cancelled. Running jobs complete under native transaction guards.",
                    "Loading the designer starts a new shared session and replaces any previous preview session.")
            };
            return result;
        }

        private void HandleAssemblyContext(HttpListenerContext ctx, McpRequest req)
        {
            // The remote address, the Origin header and the X-FentaRel-Assembly-Control header are
            // checked before any route is matched. A non-null message means 403.
            string accessError = AssemblyControlJobs.AccessError(
                ctx.Request.RemoteEndPoint?.Address,
                ctx.Request.Headers["Origin"],
                ctx.Request.Headers["X-FentaRel-Assembly-Control"]);
            if (accessError != null)
            {
                WriteAssemblyResponse(ctx, AssemblyControlJobs.Error(accessError), 403);
                return;
            }

            try
            {
                if (req.Path == "/assembly-control/capabilities" && req.Method == "GET")
                {
                    // Returns a copy, so the cached document built at Start is never altered.
                    WriteAssemblyResponse(ctx, (JObject)_assemblyCapabilities.DeepClone());
                    return;
                }
                if (req.Path == "/assembly-control/jobs" && req.Method == "POST")
                {
                    // Duplicate property names make parsing throw, and an oversized body throws in
                    // ReadAssemblyBody. Both end in the catch below as a 400.
                    var envelope = JObject.Parse(ReadAssemblyBody(ctx.Request),
                        new JsonLoadSettings
                        {
                            DuplicatePropertyNameHandling =
                                DuplicatePropertyNameHandling.Error
                        });
                    // When Submit gives back no internal id, its result is written as-is and
                    // nothing is queued.
                    var result = _assemblyJobs.Submit(envelope, out string internalId);
                    if (internalId != null)
                    {
                        // A bare request carrying only the job id is queued. No one waits on it
                        // here, so this thread does not block on Revit.
                        _queue.Enqueue(new McpRequest
                        {
                            Method = "POST",
                            Path = req.Path,
                            AssemblyJobId = internalId
                        });
                        try
                        {
                            // Raise returns an ExternalEventRequest value. Anything other than
                            // Accepted or Pending, or null when the event is gone, fails the
                            // queued job at once.
                            string outcome = _externalEvent?.Raise().ToString();
                            if (outcome != "Accepted" && outcome != "Pending")
                                _assemblyJobs.FailQueued(internalId,
                                    "Revit did not accept the queued external event: " +
                                    (outcome ?? "bridge stopped"));
                        }
                        catch (Exception ex)
                        {
                            _assemblyJobs.FailQueued(internalId,
                                "Could not queue the Revit external event: " + ex.Message);
                        }
                        // Re-read after raising, so the response shows the job's current state,
                        // including any failure recorded just above.
                        result = _assemblyJobs.Get(internalId);
                    }
                    WriteAssemblyResponse(ctx, result);
                    return;
                }
                if (req.Path.StartsWith("/assembly-control/jobs/", StringComparison.Ordinal))
                {
                    // Example: "/assembly-control/jobs/ab12/cancel" splits into ["ab12","cancel"]
                    // and cancels ab12 for POST. "/assembly-control/jobs/ab12" with GET returns
                    // that job. Any other shape falls through to the 404 below.
                    string[] parts = req.Path.Substring(
                        "/assembly-control/jobs/".Length).Split('/');
                    if (parts.Length == 1 && req.Method == "GET")
                    { WriteAssemblyResponse(ctx, _assemblyJobs.Get(parts[0])); return; }
                    if (parts.Length == 2 && parts[1] == "cancel" && req.Method == "POST")
                    { WriteAssemblyResponse(ctx, _assemblyJobs.Cancel(parts[0])); return; }
                }
                if ((req.Path == "/assembly-control/assemblies" ||
                     req.Path == "/assembly-control/sheet-inspect") &&
                    req.Method == "GET")
                {
                    // Read-only routes use the same queue as tool calls, carrying a flag that
                    // tells them apart. They wait a fixed 15 s.
                    req.AssemblyInspection = true;
                    _queue.Enqueue(req);
                    _externalEvent?.Raise();
                    if (!req.Tcs.Task.Wait(TimeSpan.FromSeconds(15)))
                    {
                        req.Cancelled = true;
                        WriteAssemblyResponse(ctx, AssemblyControlJobs.Error(
                            "Read-only inspection did not finish within 15 seconds while Revit was busy. No model changes were requested."));
                    }
                    else
                        WriteAssemblyResponse(ctx, JObject.Parse(req.Tcs.Task.Result));
                    return;
                }
                WriteAssemblyResponse(ctx, AssemblyControlJobs.Error(
                    "Unknown assembly-control route or HTTP method."), 404);
            }
            catch (Exception ex)
            {
                // Every exception from the routes above, including size and JSON errors, becomes a
                // 400 carrying its message.
                WriteAssemblyResponse(ctx, AssemblyControlJobs.Error(
                    "Assembly-control request failed: " + ex.Message), 400);
            }
        }

        private static string ReadAssemblyBody(HttpListenerRequest request)
        {
            // ContentLength64 is -1 when no length is declared, so this first test passes and the
            // loop check enforces the limit.
            if (request.ContentLength64 > 1024 * 1024)
                throw new InvalidOperationException(
                    "Assembly request exceeds the 1 MiB limit.");
            using var memory = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = request.InputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Checked before writing, so the stream never holds more than 1048576 bytes.
                // Example: with 1040000 bytes stored, a 16384-byte read gives 1056384, which
                // throws.
                if (memory.Length + read > 1024 * 1024)
                    throw new InvalidOperationException(
                        "Assembly request exceeds the 1 MiB limit.");
                memory.Write(buffer, 0, read);
            }
            // Decoded as UTF-8 only after the whole body is in memory, so a multi-byte character
            // split across reads is not broken.
            return Encoding.UTF8.GetString(memory.ToArray());
        }

        private static void WriteAssemblyResponse(
            HttpListenerContext ctx, JObject result, int status = 200)
        {
            var bytes = Encoding.UTF8.GetBytes(result.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            // no-store keeps clients and proxies from caching job state that changes between
            // polls.
            ctx.Response.AddHeader("Cache-Control", "no-store");
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// capturedUtc records the time of Start, not of the request, because this object is built
        /// once and cloned for each response.
        /// </summary>
        private JObject BuildProjectCapabilities(string revitVersion) =>
            new JObject
            {
                ["ok"] = true,
                ["protocolVersion"] = 1,
                ["capturedUtc"] = DateTime.UtcNow.ToString("O"),
                ["bridgeInstanceId"] = _assemblyJobs.BridgeInstanceId,
                ["revitVersion"] = revitVersion,
                ["readOnly"] = true,
                ["maxResponseBytes"] = 2 * 1024 * 1024,
                ["collections"] = new JArray(ProjectControlPolicy.Collections),
                ["routes"] = new JArray("context", "catalog", "elements",
                    "fabrication-connectors", "hanger-diagnostics"),
                ["pagingSupported"] = false,
                ["hangerDiagnostics"] = new JObject
                {
                    ["maxHosts"] = PortRange,
                    ["scopes"] = new JArray("selection", "elements"),
                    ["currentBridgeSessionOnly"] = true,
                    ["projectScanSupported"] = false
                },
                ["connectorInspection"] = new JObject
                {
                    ["protocolVersion"] = 1,
                    ["pagingSupported"] = true,
                    ["maxOwnersPerPage"] = 100,
                    ["maxConnectorsPerOwner"] = 64,
                    ["maxMatesPerConnector"] = 32,
                    ["maxScans"] = 4,
                    ["scanLifetimeSeconds"] = 300,
                    ["maxCapturedOwners"] = 50000
                }
            };

        private void HandleProjectContext(HttpListenerContext ctx, McpRequest req)
        {
            // Origin is passed as a presence flag found by a case-insensitive key match. The
            // assembly path passes the header value instead.
            string error = ProjectControlPolicy.AccessError(
                ctx.Request.RemoteEndPoint?.Address,
                ctx.Request.Headers.AllKeys.Any(key => string.Equals(
                    key, "Origin", StringComparison.OrdinalIgnoreCase)),
                ctx.Request.Headers["X-FentaRel-Project-Control"],
                req.Method,
                ctx.Request.HasEntityBody);
            if (error != null)
            {
                WriteProjectResponse(ctx, ProjectControlPolicy.Error(error), 403);
                return;
            }
            // Rejects queries such as "?id=1&id=2" and unnamed fields, which would otherwise reach
            // Validate as one comma-joined value or be dropped.
            if (ctx.Request.QueryString.AllKeys.Any(key =>
                key == null || ctx.Request.QueryString.GetValues(key)?.Length != 1))
            {
                WriteProjectResponse(ctx,
                    ProjectControlPolicy.Error("Duplicate or unnamed query fields are not permitted."), 400);
                return;
            }

            // Validation runs on the path and the parsed parameters before capabilities are served
            // or anything is queued.
            error = ProjectControlPolicy.Validate(req.Path, req.QueryParams);
            if (error != null)
            {
                WriteProjectResponse(ctx, ProjectControlPolicy.Error(error), 400);
                return;
            }
            if (req.Path == "/project-control/v1/capabilities")
            {
                WriteProjectResponse(ctx, (JObject)_projectCapabilities.DeepClone());
                return;
            }

            // A null lease means the project queue has no room. The caller gets 429 and nothing is
            // enqueued.
            ProjectReadLease lease = ProjectReadLease.Acquire(_projectQueue);
            if (lease == null)
            {
                WriteProjectResponse(ctx,
                    ProjectControlPolicy.Error("Project inspection queue is full. Retry after Revit is idle."), 429);
                return;
            }
            // TimeoutException maps to 503 and other non-fatal errors to 400. Exceptions that
            // IsFatal accepts propagate to HandleContext's catch. lease.Finish runs on every path.
            try
            {
                WriteProjectResponse(ctx, QueueProjectRead(req, lease), 200);
            }
            catch (TimeoutException ex)
            {
                req.Cancelled = true;
                WriteProjectResponse(ctx, ProjectControlPolicy.Error(ex.Message), 503);
            }
            catch (Exception ex) when (!ProjectControlPolicy.IsFatal(ex))
            {
                req.Cancelled = true;
                WriteProjectResponse(ctx,
                    ProjectControlPolicy.Error("Project inspection failed: " + ex.Message), 400);
            }
            finally { lease.Finish(); }
        }

        private JObject QueueProjectRead(McpRequest req, ProjectReadLease lease)
        {
            const int seconds = 15;
            req.ProjectInspection = true;
            // ProjectDequeued is set from the lease before the request becomes visible on the
            // queue.
            req.ProjectDequeued = lease.Enqueued();
            _queue.Enqueue(req);
            // Null when _externalEvent is gone, which fails the check below in the same way as a
            // refused event.
            string result = _externalEvent?.Raise().ToString();
            if (result != "Accepted" && result != "Pending")
            {
                req.Cancelled = true;
                // Cancelled is set before throwing, so the request already in the queue carries
                // the flag.
                throw new TimeoutException("Revit did not accept the inspection event.");
            }
            if (!req.Tcs.Task.Wait(TimeSpan.FromSeconds(seconds)))
            {
                req.Cancelled = true;
                throw new TimeoutException(
                    "Read-only inspection timed out while Revit was busy. No model change was requested.");
            }
            // The result is parsed as a JSON object. A parse failure is a non-fatal exception and
            // is reported as 400 by the caller.
            return JObject.Parse(req.Tcs.Task.Result);
        }

        private static void WriteProjectResponse(HttpListenerContext ctx, JObject result, int status = 200)
        {
            var bytes = Encoding.UTF8.GetBytes(result.ToString(Formatting.None));
            // Measured after UTF-8 encoding. A payload over 2097152 bytes is replaced by a small
            // 413 error rather than truncated.
            if (bytes.Length > 2 * 1024 * 1024)
            {
                status = 413;
                bytes = Encoding.UTF8.GetBytes(ProjectControlPolicy.Error(
                    "Inspection exceeds the 2 MiB response limit; use a smaller scope.").ToString(Formatting.None));
            }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.AddHeader("Cache-Control", "no-store");
            ctx.Response.ContentLength64 = bytes.Length;
            // HEAD gets the same status and Content-Length as GET, but no body.
            if (ctx.Request.HttpMethod != "HEAD")
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Only delegates to Stop, which checks each field for null before using it.
        /// </summary>
        public void Dispose() => Stop();
    }
}
