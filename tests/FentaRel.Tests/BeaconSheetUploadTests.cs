/*
 * Runs the Beacon exports against a document built from JSON element descriptions. The first test
 * serves a local HTTP endpoint that answers two upload batches, and it checks that only sheets a
 * receipt confirms count as sent. The second test checks that a structural export with no
 * signed-in key fails instead of cancelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class BeaconSheetUploadTests
    {
        [Fact]
        public void SheetsGoToBeaconAsPdfsInBatchesAndCountAsSentOnlyWhenTheReceiptConfirmsThem()
        {
            // The 101 sheets are numbered M-100 to M-200, so one batch of 100 is followed by a
            // batch of one.
            var doc = ModelJobTests.Open(CommandJobTests.Model(Enumerable.Range(100, 101).Select(i =>
                $@"{{ ""id"": {i}, ""class"": ""ViewSheet"", ""category"": ""OST_Sheets"", ""name"": ""Spool {i}"", ""data"": {{ ""viewType"": ""DrawingSheet"", ""sheetNumber"": ""M-{i}"" }} }}").ToArray()));
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc);
            // No access has been granted in this document, so the headless export reports
            // accessDenied.
            Assert.True((bool)ExportToBeaconCommand.RunHeadless(ui, "Tower B", true, false, false, null, "view", true, false, 1, null)["accessDenied"]);
            // Binding port 0 lets the system pick a free port, which is released and then taken by
            // the HttpListener prefix.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((System.Net.IPEndPoint)port.LocalEndpoint).Port + "/plans/";
            port.Stop();
            var seen = new List<string>();
            var warnings = new JArray();
            int sent, failed;
            using (var server = new System.Net.HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                System.Threading.Tasks.Task.Run(() =>
                {
                    // Serves exactly the two expected requests and records each one's
                    // Authorization header and plan count.
                    for (int i = 0; i < 2; i++)
                    {
                        var context = server.GetContext();
                        var plans = (JArray)JObject.Parse(new System.IO.StreamReader(context.Request.InputStream).ReadToEnd())["plans"];
                        seen.Add(context.Request.Headers["Authorization"] + " " + plans.Count);
                        // Beacon's receipt: one stored version per sheet; the second batch's receipt confirms none.
                        var receipt = new JObject { ["count"] = i == 0 ? plans.Count : 0, ["plans"] = new JArray(plans.Select(p =>
                        {
                            // Each receipt entry echoes the sheet and name and builds its id and
                            // path from the key that BeaconPlanUploadBatch derives from them;
                            // sizeBytes is the decoded length of the base64 payload after a
                            // fixed-length prefix.
                            string key = BeaconPlanUploadBatch.SheetKey((string)p["sheet"], (string)p["name"]);
                            return new JObject { ["sheet"] = p["sheet"], ["name"] = p["name"], ["id"] = "t1__tower-b__" + key, ["version"] = 1,
                                ["url"] = "/api/beacon/glb?path=" + Uri.EscapeDataString("tenants/t1/beacon/projects/tower-b/plans/" + key + "/v1.pdf"),
                                ["sizeBytes"] = Convert.FromBase64String(((string)p["dataUrl"]).Substring(28)).Length };
                        })) };
                        byte[] reply = System.Text.Encoding.UTF8.GetBytes(receipt.ToString());
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                });
                var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
                // The last argument points the upload at the local server.
                sent = ExportToBeaconCommand.UploadSheets(doc, sheets, "tower-b", "key-1", warnings, out failed, prefix);
            }
            // The key goes out as a bearer token; the 100 sheets of the confirmed batch count as
            // sent and the unconfirmed last sheet as failed, with a single warning naming it.
            Assert.Equal(new[] { "Bearer key-1 100", "Bearer key-1 1" }, seen);
            Assert.Equal(new[] { 100, 1 }, new[] { sent, failed });
            Assert.StartsWith("Sheets M-200: upload failed: Beacon did not confirm every requested sheet.", (string)warnings.Single());
        }

        [Fact]
        public void TheStructuralExportRefusesAMissingKeyAsAFailure()
        {
            // A floor plan is the active view and holds one floor.
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""activeView"": 9, ""elements"": [ { ""id"": 9, ""class"": ""ViewPlan"", ""name"": ""L1"", ""data"": { ""viewType"": ""FloorPlan"" } },
              { ""id"": 5, ""class"": ""Floor"", ""category"": ""OST_Floors"", ""bbox"": { ""min"": [0.0, 0.0, 0.0], ""max"": [5.0, 5.0, 1.0] } } ] }");
            var ui = new UIApplication(doc.Application);
            var uidoc = ui.Activate(doc);
            Assert.True((bool)BetaAccessGate.AccessError(doc, uidoc)["accessDenied"]);
            // Behind the check, as the hub's beacon/export-structural reaches it: no signed-in key is a refusal (ok: false), not a cancel.
            Assert.Equal(Result.Failed, ExportStructuralToBeaconCommand.Export(ui, out string error));
            Assert.Equal("Connect this computer to Momentum, then export again.", error);
        }
    }
}
