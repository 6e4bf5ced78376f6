/*
 * Tests the local MCP HTTP server and its route handler against mock Revit sessions. Some tests go
 * over real HTTP through Send, which runs the request on a worker thread while the test thread
 * pumps the session's Idle, so work the server queues for Revit's turn can run. Others call
 * McpRoutes.Handle directly through Route and parse its JSON string. The cases cover port binding
 * and restart, the origin and header gates, the assembly job queue, element and parameter reads,
 * PCAG run caching, fabrication connector and hanger inspection with paged cursors, rehanging, and
 * dropping a request whose client gave up.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.MCP;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class McpServerTests
    {
        // A level and three generic models, the first on the level.
        const string Model = @"{ ""info"": {}, ""elements"": [
            { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } },
            { ""id"": 10, ""class"": ""FamilyInstance"", ""name"": ""A"", ""category"": ""OST_GenericModel"",
              ""parameters"": { ""FAMILY_LEVEL_PARAM"": { ""id"": 2 }, ""Comments"": ""old"", ""Count"": 3 } },
            { ""id"": 11, ""class"": ""FamilyInstance"", ""name"": ""B"", ""category"": ""OST_GenericModel"" },
            { ""id"": 12, ""class"": ""FamilyInstance"", ""name"": ""C"", ""category"": ""OST_GenericModel"" } ] }";

        // The Revit session with the model as its active document, as the host opens it.
        static UIApplication Session(Document doc)
        {
            // Activate makes doc the active document, which the routes then read through
            // ActiveUIDocument.
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc);
            return ui;
        }

        // One request from an MCP client on 127.0.0.1; meanwhile the test thread plays Revit's idle
        // loop, so external events the server raises run on it.
        static (int status, JObject body) Send(McpHttpServer server, UIApplication ui, string method, string path,
            string body = null, params string[] headers)
        {
            // The proxy is cleared so the loopback call goes straight to the server, and KeepAlive
            // is off so each call uses its own connection.
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{server.Port}{path}");
            request.Method = method;
            request.Proxy = null;
            request.KeepAlive = false;
            // Headers come as name, value pairs: headers[0] names the first header and headers[1]
            // holds its value.
            for (int i = 0; i < headers.Length; i += 2) request.Headers[headers[i]] = headers[i + 1];
            var call = Task.Run(() =>
            {
                if (body != null)
                    using (var stream = request.GetRequestStream()) { var bytes = Encoding.UTF8.GetBytes(body); stream.Write(bytes, 0, bytes.Length); }
                HttpWebResponse response;
                // Error statuses such as 403 or 404 raise WebException; the response it carries is
                // read the same way, so the caller always gets a status and a JSON body.
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return ((int)response.StatusCode, JObject.Parse(reader.ReadToEnd()));
            });
            while (!call.Wait(10)) ui?.Idle();
            return call.Result;
        }

        // As App.OnStartup starts it, with the session's version; stopped whatever the test does.
        static void WithServer(System.Action<McpHttpServer> test)
        {
            var server = new McpHttpServer();
            try
            {
                // Start reports its outcome as a message; the assertion ends the test on a failed
                // start, and Stop in finally runs either way.
                Assert.StartsWith("MCP server started on port", server.Start("2025"));
                test(server);
            }
            finally { server.Stop(); }
        }

        static JObject Route(UIApplication ui, string method, string path, string body = null, params string[] query)
        {
            var q = new Dictionary<string, string>();
            // The query comes in as key, value pairs, like the headers in Send.
            for (int i = 0; i < query.Length; i += 2) q[query[i]] = query[i + 1];
            // A fresh McpRoutes answers each call, and its string answer is parsed as JSON.
            return JObject.Parse(new McpRoutes().Handle(method, path, q, body, ui));
        }

        [Fact]
        public void ServerAnswersStatusOnRevitsIdleTurnAndItsCapabilitiesWithoutIt()
        {
            var ui = Session(ModelJobTests.Open(Model));
            WithServer(server =>
            {
                // The bound port falls in the range from BasePort to BasePort + PortRange − 1.
                Assert.InRange(server.Port, McpHttpServer.BasePort, McpHttpServer.BasePort + McpHttpServer.PortRange - 1);
                // A second Start on a running server reports "Already running." instead of binding
                // again.
                Assert.Equal("Already running.", server.Start("2025"));
                var (status, answer) = Send(server, ui, "GET", "/status");
                Assert.Equal(200, status);
                Assert.Equal("running", (string)answer["status"]);
                Assert.Equal(ui.ActiveUIDocument.Document.Title, (string)answer["title"]);
                Assert.Equal("2025", (string)answer["revit_version"]);
                // Capabilities is sent with ui null, so nothing pumps Idle and the server must
                // answer without Revit's turn; the project-control header is required.
                var (_, capabilities) = Send(server, null, "GET", "/project-control/v1/capabilities", null, "X-FentaRel-Project-Control", "1");
                Assert.True((bool)capabilities["readOnly"]);
                Assert.Contains("elements", capabilities["routes"].ToObject<List<string>>());
            });
        }

        [Fact]
        public void StopFreesThePortAndAStoppedServerStartsAgain()
        {
            var server = new McpHttpServer();
            try
            {
                server.Start("2025");
                int port = server.Port;
                server.Stop();
                Assert.False(server.IsRunning);
                Assert.Equal("Stopped", server.Status);
                // After Stop the old port no longer answers; the 5 s timeout keeps a silent port
                // from hanging the test.
                var refused = Assert.Throws<WebException>(() => { var r = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}/status"); r.Proxy = null; r.Timeout = 5000; r.GetResponse(); });
                Assert.NotEqual(WebExceptionStatus.Success, refused.Status);
                // The same instance starts again after Stop and reports it is running.
                Assert.StartsWith("MCP server started", server.Start("2025"));
                Assert.True(server.IsRunning);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void ToolRoutesOverHttpStayBehindTheBetaGate()
        {
            var ui = Session(ModelJobTests.Open(Model));
            WithServer(server =>
            {
                // Even a well-formed parameter change is refused over HTTP with an expiry message,
                // and Comments stays "old".
                var (_, answer) = Send(server, ui, "POST", "/modify_parameter", @"{ ""element_id"": 10, ""parameter_name"": ""Comments"", ""value"": ""new"" }");
                Assert.True((bool)answer["accessDenied"]);
                Assert.Contains("expired", (string)answer["error"]);
                Assert.Equal("old", ui.ActiveUIDocument.Document.GetElement(new ElementId(10L)).LookupParameter("Comments").AsString());
            });
        }

        [Fact]
        public void HttpRefusesBrowsersUnheaderedControlCallsUnknownControlRoutesAndStaleTargets()
        {
            var ui = Session(ModelJobTests.Open(Model));
            WithServer(server =>
            {
                // A request carrying an Origin header is treated as coming from a browser and
                // answered with 403.
                var (status, answer) = Send(server, ui, "GET", "/status", null, "Origin", "http://example.com");
                Assert.Equal(403, status);
                Assert.Contains("Browser", (string)answer["error"]);
                // A control route without its header gets 403; with the header, the views route
                // called with no query answers 400.
                Assert.Equal(403, Send(server, ui, "GET", "/project-control/v1/capabilities").status);
                Assert.Equal(400, Send(server, ui, "GET", "/project-control/v1/views", null, "X-FentaRel-Project-Control", "1").status);
                // An unknown path under assembly control gets 404.
                Assert.Equal(404, Send(server, ui, "GET", "/assembly-control/nowhere", null, "X-FentaRel-Assembly-Control", "1").status);
                // A read aimed at another bridge goes through Revit's queue and comes back refused.
                (status, answer) = Send(server, ui, "GET", "/project-control/v1/context?expectedBridgeInstanceId=old&expectedRevitVersion=2025",
                    null, "X-FentaRel-Project-Control", "1");
                // The refusal arrives inside a 200 answer with ok false, not as an HTTP error.
                Assert.Equal(200, status);
                Assert.False((bool)answer["ok"]);
                Assert.Contains("bridge instance changed", (string)answer["error"]);
            });
        }

        [Fact]
        public void AssemblyJobsRunOnRevitsTurnOnlyAgainstTheExpectedProject()
        {
            var ui = Session(ModelJobTests.Open(Model));
            WithServer(server =>
            {
                // The bridge id comes from capabilities, so only the project title in the envelope
                // fails to match.
                var (_, capabilities) = Send(server, null, "GET", "/assembly-control/capabilities", null, "X-FentaRel-Assembly-Control", "1");
                var envelope = new JObject { ["requestId"] = System.Guid.NewGuid().ToString(), ["operation"] = "load",
                    ["expectedBridgeInstanceId"] = capabilities["bridgeInstanceId"], ["expectedRevitVersion"] = "2025",
                    ["expectedProjectTitle"] = "Another project", ["payload"] = new JObject() };
                var (_, submitted) = Send(server, ui, "POST", "/assembly-control/jobs", envelope.ToString(), "X-FentaRel-Assembly-Control", "1");
                // Submission returns a job id at once; the extra Idle gives the queued job Revit's
                // turn before its state is read.
                string id = (string)submitted["job"]["id"];
                ui.Idle();
                var (_, job) = Send(server, null, "GET", "/assembly-control/jobs/" + id, null, "X-FentaRel-Assembly-Control", "1");
                Assert.Equal("failed", (string)job["job"]["state"]);
                Assert.Contains("not the expected project", (string)job["job"]["error"]);
            });
        }

        [Fact]
        public void ElementsAndParametersRoutesReadTheActiveModel()
        {
            var ui = Session(ModelJobTests.Open(Model));
            // The category is given in plain words; limit 2 caps the items returned while
            // total_in_model still counts all three.
            var elements = Route(ui, "GET", "/elements", null, "category", "generic models", "limit", "2");
            Assert.Equal(3, (int)elements["total_in_model"]);
            Assert.Equal(2, (int)elements["returned"]);
            // Element 10 reports L1 through its FAMILY_LEVEL_PARAM, while element 11 has no level
            // and reports null.
            Assert.Equal("L1", (string)elements["elements"][0]["level"]);
            Assert.Null((string)elements["elements"][1]["level"]);
            var parameters = Route(ui, "GET", "/parameters", null, "element_id", "10");
            Assert.Contains(parameters["parameters"], p => (string)p["name"] == "Comments" && (string)p["value"] == "old");
            // Count comes back as an integer, not as text.
            Assert.Contains(parameters["parameters"], p => (string)p["name"] == "Count" && (int)p["value"] == 3);
        }

        [Theory]
        [InlineData("/nowhere", null, "Unknown endpoint: GET /nowhere")]
        [InlineData("/elements", "Bogus", "Unknown category: Bogus")]
        [InlineData("/parameters", "ten", "Provide element_id as an integer.")]
        [InlineData("/parameters", "99", "Element 99 not found.")]
        public void RoutesAnswerBadArgumentsAndUnknownPathsWithAnError(string path, string argument, string error)
        {
            var ui = Session(ModelJobTests.Open(Model));
            // One argument is passed as both category and element_id so a single row can feed
            // either route; for /nowhere it is null and the unknown path fails first.
            Assert.StartsWith(error, (string)Route(ui, "GET", path, null, "category", argument, "element_id", argument)["error"]);
        }

        [Fact]
        public void PcagRunsAreReadBackAndOnlyActOnTheDocumentTheyWereMadeFrom()
        {
            var ui = Session(ModelJobTests.Open(Model));
            // A run records its id and the title of the document it was made from, and can be read
            // back by that id.
            var run = Route(ui, "POST", "/pcag/run", "{}");
            string id = (string)run["runId"];
            Assert.NotNull(id);
            Assert.Equal(ui.ActiveUIDocument.Document.Title, (string)run["hostDocTitle"]);
            Assert.Equal(id, (string)Route(ui, "GET", "/pcag/run/" + id)["runId"]);
            // A second session opens the same JSON as a separate document, and a conflicts call
            // from it is refused even with a valid run id.
            var other = Session(ModelJobTests.Open(Model));
            Assert.Contains("was made against", (string)Route(other, "POST", "/pcag/run/" + id + "/conflicts")["error"]);
            // "x" is not a GUID and gives "bad run id", while a well-formed GUID that was never
            // cached gives "run not in cache".
            Assert.Equal("bad run id", (string)Route(ui, "GET", "/pcag/run/x")["error"]);
            Assert.Equal("run not in cache", (string)Route(ui, "POST", "/pcag/run/" + System.Guid.NewGuid() + "/convert", "{}")["error"]);
            Assert.StartsWith("unknown PCAG route", (string)Route(ui, "DELETE", "/pcag/run")["error"]);
            // An Application with no active document is refused before any PCAG work.
            Assert.Equal("no active document", (string)Route(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()), "GET", "/pcag/spaces")["error"]);
        }

        // Two fabrication pipes joined at one end (30's far end open; 31 is on a service not loaded), a hanger and a plain box.
        const string Fabrication = @"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""CHW"" } ] } }, ""elements"": [
            { ""id"": 30, ""class"": ""FabricationPart"", ""uniqueId"": ""fab-30"", ""name"": ""Pipe"", ""category"": ""OST_FabricationPipework"", ""data"": { ""service"": 1 }, ""connectors"": [
                { ""id"": 0, ""radius"": 0.25, ""connectedTo"": [[31, 0]] }, { ""id"": 1, ""origin"": [10, 0, 0], ""radius"": 0.25 } ] },
            { ""id"": 31, ""class"": ""FabricationPart"", ""uniqueId"": ""fab-31"", ""name"": ""Pipe"", ""category"": ""OST_FabricationPipework"", ""data"": { ""service"": 2 }, ""connectors"": [
                { ""id"": 0, ""radius"": 0.25, ""connectedTo"": [[30, 0]] } ] },
            { ""id"": 32, ""class"": ""FabricationPart"", ""uniqueId"": ""fab-32"", ""name"": ""Hanger"", ""category"": ""OST_FabricationHangers"", ""data"": { ""service"": 1, ""kind"": ""hanger"" } },
            { ""id"": 10, ""class"": ""FamilyInstance"", ""uniqueId"": ""box-10"", ""name"": ""Box"", ""category"": ""OST_GenericModel"" } ] }";

        // As the project-control fabrication-connectors route reads, with change monitoring attached as App.OnStartup attaches it.
        static JObject Connectors(UIApplication ui, params string[] query)
        {
            var q = new Dictionary<string, string>();
            for (int i = 0; i < query.Length; i += 2) q[query[i]] = query[i + 1];
            var result = new JObject();
            // Read fills result in place; the last argument is the cancellation check, which here
            // never cancels.
            FabricationConnectorInspection.Read(ui.ActiveUIDocument.Document, ui, q, result, () => false);
            return result;
        }

        [Fact]
        public void ConnectorInspectionReportsOpenAndConnectedEndsAndWhatItLeavesOut()
        {
            var ui = Session(ModelJobTests.Open(Fabrication));
            // Connector reads need monitoring attached, and Shutdown in finally undoes the attach
            // whatever the test does.
            FabricationConnectorMonitoring.Attach(new UIControlledApplication(ui));
            try
            {
                var result = Connectors(ui, "scope", "elements", "uniqueIds", "fab-31|fab-32|box-10|gone-1|fab-30");
                var rows = (JArray)result["items"];
                // Statuses follow the order of the requested ids: the pipes are present, the
                // hanger and the plain box are excluded, and gone-1 is missing.
                Assert.Equal(new[] { "present", "excluded", "excluded", "missing", "present" }, rows.Select(r => (string)r["status"]));
                Assert.Equal("CHW", (string)rows[4]["loadedServiceName"]);
                // Pipe 31 is on service 2, but the loaded list holds only CHW with id 1.
                Assert.False((bool)rows[0]["serviceLoaded"]);
                var summary = result["summary"];
                // Of the three pipe ends, 30's far end is open, and the two ends joined to each
                // other count as connected.
                Assert.Equal(1, (int)summary["physicalOpenEnds"]);
                Assert.Equal(2, (int)summary["physicalConnectedEnds"]);
                Assert.Equal(1, (int)summary["excludedHangers"]);
                Assert.Equal(1, (int)summary["missingOwners"]);
                // Every item fits on one page, so there is no next cursor.
                Assert.Null((string)result["page"]["nextCursor"]);
            }
            finally { FabricationConnectorMonitoring.Shutdown(); }
        }

        [Fact]
        public void ConnectorScanPagesByCursorUntilTheModelChanges()
        {
            var ui = Session(ModelJobTests.Open(Fabrication));
            var doc = ui.ActiveUIDocument.Document;
            // Project scope is refused while monitoring is not attached.
            Assert.Contains("monitoring is unavailable", Assert.Throws<System.InvalidOperationException>(() => Connectors(ui, "scope", "project")).Message);
            FabricationConnectorMonitoring.Attach(new UIControlledApplication(ui));
            try
            {
                var first = Connectors(ui, "scope", "project", "limit", "2");
                // The three fabrication parts are the candidates and the box is not; limit 2
                // leaves one part for a second page, which returns fab-32 and ends.
                Assert.Equal(3, (int)first["page"]["totalCandidates"]);
                string cursor = (string)first["page"]["nextCursor"];
                var second = Connectors(ui, "scope", "project", "limit", "2", "cursor", cursor);
                Assert.Equal("fab-32", (string)second["items"].Single()["uniqueId"]);
                Assert.Null((string)second["page"]["nextCursor"]);
                // A cursor with its last character changed is rejected.
                Assert.Throws<System.InvalidOperationException>(() => Connectors(ui, "scope", "project", "limit", "2", "cursor", cursor.Substring(0, cursor.Length - 1) + (cursor.EndsWith("0") ? "1" : "0")));
                using (var tx = new Transaction(doc, "Edit"))
                {
                    tx.Start();
                    // Deleting the box, which is not even a candidate, still changes the model,
                    // and the old cursor is then refused.
                    doc.Delete(new ElementId(10L));
                    tx.Commit();
                }
                Assert.Contains("Start a new scan", Assert.Throws<System.InvalidOperationException>(() => Connectors(ui, "scope", "project", "limit", "2", "cursor", cursor)).Message);
            }
            finally { FabricationConnectorMonitoring.Shutdown(); }
        }

        [Fact]
        public void HangerDiagnosticsTakeFabricationAndPipeHostsOnly()
        {
            var ui = Session(ModelJobTests.Open(Fabrication));
            var result = new JObject();
            // Only fab-30 qualifies as a host: the hanger and the box are excluded, and gone-1 is
            // missing.
            ProjectHangerInspection.Read(ui.ActiveUIDocument.Document, ui, new Dictionary<string, string> { ["scope"] = "elements", ["uniqueIds"] = "fab-30|fab-32|box-10|gone-1" }, result, () => false);
            var hosts = (JArray)result["hosts"];
            Assert.Equal(new[] { "present", "excluded", "excluded", "missing" }, hosts.Select(h => (string)h["status"]));
            Assert.Equal("fabrication-part", (string)hosts[0]["hostKind"]);
            // Selection scope needs monitoring, which this test never attaches.
            Assert.Contains("monitoring", Assert.Throws<System.InvalidOperationException>(() => ProjectHangerInspection.Read(ui.ActiveUIDocument.Document, ui, new Dictionary<string, string> { ["scope"] = "selection" }, new JObject(), () => false)).Message);
            // A cancellation check returning true makes Read throw OperationCanceledException.
            Assert.Throws<System.OperationCanceledException>(() => ProjectHangerInspection.Read(ui.ActiveUIDocument.Document, ui, new Dictionary<string, string> { ["scope"] = "elements", ["uniqueIds"] = "fab-30" }, new JObject(), () => true));
        }

        [Fact]
        public void RehangingAPipeHangsTheStrutBelowThePipeNotThroughIt()
        {
            // A 6" OD pipe at z = 10 (underside 9.75) and a library hanger hung every 5 ft.
            var ui = Session(ModelJobTests.Open(CommandJobTests.Model(@"{ ""id"": 70, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"",
                ""parameters"": { ""RBS_PIPE_OUTER_DIAMETER"": 0.5 }, ""location"": { ""curve"": [[0, 0, 10], [10, 0, 10]] } }")));
            // The library hanger has spacingFt 5 and a one-triangle mesh.
            var hanger = JObject.Parse(@"{ ""kind"": ""Hanger"", ""name"": ""Clevis"", ""hanger"": { ""spacingFt"": 5 }, ""subMeshes"": [ { ""vertices"": [0,0,0, 0.1,0,0, 0.1,0.05,0.025], ""indices"": [0,1,2] } ] }");
            // The first POST to reach HandlePost can't load the hub under Mono (see README); an unknown one takes that.
            Route(ui, "POST", "/nowhere");
            // The hanger must first be created as a direct shape against pipe 70 before rehang has
            // anything to work with.
            Assert.True((bool)Route(ui, "POST", "/create_directshape_from_json", new JObject { ["manifest"] = new JObject { ["objects"] = new JArray(hanger) }, ["target_element_id"] = 70 }.ToString())["success"]);
            // The 10 ft pipe at 5 ft spacing gets two hangers, and each DirectShape's top must
            // stay below the pipe's underside at 9.75.
            Assert.Equal(2, Route(ui, "POST", "/rehang", @"{ ""target_element_id"": 70 }")["element_ids"].Count());
            Assert.All(new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(DirectShape)), h => Assert.True(h.get_BoundingBox(null).Max.Z < 9.75, h.get_BoundingBox(null).Max.Z.ToString()));
        }

        [Fact]
        public void ModelRoutesNeedADocumentAndStatusSaysNoneIsOpen()
        {
            // With no document open, model routes give an error, while /status still answers with
            // a placeholder title.
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            Assert.Equal("No document open.", (string)Route(ui, "GET", "/elements")["error"]);
            Assert.Equal("(no document open)", (string)Route(ui, "GET", "/status")["title"]);
        }

        [Fact]
        public void ARequestWhoseClientTimedOutIsNotRun()
        {
            var doc = ModelJobTests.Open(Model);
            var queue = new ConcurrentQueue<McpRequest>();
            // Cancelled is set before the handler runs, standing for a client that timed out while
            // the request waited in the queue.
            var request = new McpRequest { Method = "POST", Path = "/modify_parameter", Body = @"{ ""element_id"": 10, ""parameter_name"": ""Comments"", ""value"": ""late"" }", Cancelled = true };
            queue.Enqueue(request);
            // Execute drains the queue on the session; the request's task completes with a
            // cancellation error, and the parameter is not changed.
            new McpEventHandler(queue, new McpRoutes()).Execute(Session(doc));
            Assert.StartsWith("Request cancelled", (string)JObject.Parse(request.Tcs.Task.Result)["error"]);
        }
    }
}
