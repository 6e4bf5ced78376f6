/*
 * Exercises model-editing jobs end to end on documents built from small JSON model descriptions:
 * mark renumbering, sheet renaming by preview then apply, keynote routes, clash level bands,
 * fabrication connector checks, detail insertion, beacon text helpers and the CAD ingest builder.
 * Each test opens its own document through Open, so edits made by one test never reach another,
 * and ServiceJobTests reuses Open for its own models. Renumbering runs inside a Transaction the
 * test starts and commits, as the command does. Command tests swap Console input and output and
 * restore both in finally blocks.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Commands;
using FentaRel.MCP;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Sheets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    /// <summary>
    /// Joining the xUnit collection named by ConsoleCollection.Name keeps these Console-swapping
    /// tests from running in parallel with other classes in that same collection.
    /// </summary>
    [Collection(ConsoleCollection.Name)]
    public class ModelJobTests
    {
        // Four boxes: unmarked, already marked, read-only mark, and one keeping the spool in the legacy SHOP_Spool.
        const string Model = @"{ ""info"": {}, ""elements"": [
            { ""id"": 1, ""class"": ""ProjectInfo"", ""name"": ""Project Information"", ""parameters"": { ""PROJECT_NAME"": "" Tower B "" } },
            { ""id"": 10, ""class"": ""FamilyInstance"", ""name"": ""A"", ""category"": ""OST_GenericModel"" },
            { ""id"": 11, ""class"": ""FamilyInstance"", ""name"": ""B"", ""category"": ""OST_GenericModel"", ""parameters"": { ""ALL_MODEL_MARK"": ""kept"" } },
            { ""id"": 12, ""class"": ""FamilyInstance"", ""name"": ""C"", ""category"": ""OST_GenericModel"", ""parameters"": { ""ALL_MODEL_MARK"": { ""value"": """", ""readOnly"": true }, ""SHOP_Spool"": """" } },
            { ""id"": 13, ""class"": ""FamilyInstance"", ""name"": ""D"", ""category"": ""OST_GenericModel"" },
            { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } },
            { ""id"": 3, ""class"": ""Level"", ""name"": ""L2"", ""parameters"": { ""Elevation"": 12.0 } } ] }";

        /// <summary>
        /// Opens a JSON model as a document by first writing it to a GUID-named temp file. The
        /// finally block deletes that file as soon as OpenDocumentFile returns or throws, so every
        /// document a test works with has already lost its backing file. The default argument is
        /// the four-box Model above.
        /// </summary>
        internal static Document Open(string json = Model)
        {
            string path = Path.Combine(Path.GetTempPath(), "FentaRelTests_" + System.Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            try { return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path); }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Reads an element's built-in mark as a string; callers pass only ids present in the
        /// model, since GetElement yields null for any other id.
        /// </summary>
        static string Mark(Document doc, long id) => doc.GetElement(new ElementId(id)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();

        /// <summary>
        /// Returns the count the service reports as stamped. The ids become ElementIds in the order
        /// given, and the asserts below show numbers being handed out in that order.
        /// </summary>
        static int Renumber(Document doc, RenumberService.Settings settings, params long[] ids)
        {
            // As the Renumber Elements command runs it: one transaction around the service.
            using (var tx = new Transaction(doc, "Renumber Elements"))
            {
                tx.Start();
                int stamped = new RenumberService(doc).Apply(ids.Select(id => new ElementId(id)).ToList(), settings);
                tx.Commit();
                return stamped;
            }
        }

        [Fact]
        public void RenumberStampsPaddedNumbersAndSkippedElementsKeepTheirSlot()
        {
            var doc = Open();
            // Numbers run from 5 in steps of 5, padded to three digits behind the H- prefix:
            // H-005, H-010, H-015 in turn.
            var settings = new RenumberService.Settings { Prefix = "H-", Start = 5, Step = 5, PadWidth = 3, SkipIfValueSet = true };
            // Trace of 10, 11, 12, 99, 13: box 10 takes H-005; 11 already holds 'kept', so
            // SkipIfValueSet leaves it, yet it still uses up H-010; the read-only mark of 12 and
            // the absent id 99 take no number, so 13 gets H-015. Only 10 and 13 are written, hence
            // the count of 2.
            Assert.Equal(2, Renumber(doc, settings, 10, 11, 12, 99, 13));
            Assert.Equal("H-005", Mark(doc, 10));
            Assert.Equal("kept", Mark(doc, 11));
            Assert.Equal("H-015", Mark(doc, 13));
        }

        [Fact]
        public void RenumberFindsMarkAndLegacySharedNames()
        {
            var doc = Open();
            // ' MARK ' still finds the built-in mark, and with default settings the existing
            // 'kept' is overwritten by the first number, a plain '1' with no prefix or padding.
            Assert.Equal(1, Renumber(doc, new RenumberService.Settings { ParameterName = " MARK " }, 11));
            Assert.Equal("1", Mark(doc, 11));
            // Asked for FF_Spool, box 12 is written through its legacy SHOP_Spool parameter as
            // '1a'; box 10 carries neither name and is not counted, so the total is 1.
            Assert.Equal(1, Renumber(doc, new RenumberService.Settings { ParameterName = "FF_Spool", Suffix = "a" }, 12, 10));
            Assert.Equal("1a", doc.GetElement(new ElementId(12)).LookupParameter("SHOP_Spool").AsString());
        }

        /// <summary>
        /// Two sheets: the rename routes address them by unique id, the legacy calls by sheet
        /// number.
        /// </summary>
        const string Sheets = @"{ ""info"": {}, ""elements"": [
            { ""id"": 20, ""class"": ""ViewSheet"", ""uniqueId"": ""sheet-a1"", ""name"": ""Plan"", ""data"": { ""sheetNumber"": ""A1"" } },
            { ""id"": 21, ""class"": ""ViewSheet"", ""uniqueId"": ""sheet-a2"", ""name"": ""Roof"", ""data"": { ""sheetNumber"": ""A2"" } } ] }";

        static string Number(Document doc, long id) => ((ViewSheet)doc.GetElement(new ElementId(id))).SheetNumber;

        [Fact]
        public void SheetRenameRoutePreviewsThenAppliesTheReviewedShiftOnce()
        {
            var doc = Open(Sheets);
            // The ids are listed A2 first, yet sheet 20 (A1) ends as A2 and sheet 21 (A2) as A3,
            // so the sequence does not follow the order of the ids list. Both sheets change, hence
            // changed = 2.
            var preview = SheetRenameService.Preview(doc, JObject.Parse(@"{ ""ids"": [""sheet-a2"", ""sheet-a1""], ""field"": ""number"", ""mode"": ""sequence"", ""template"": ""A{N}"", ""start"": 2 }"));
            Assert.True((bool)preview["ok"], (string)preview["error"]);
            Assert.Equal(2, (int)preview["changed"]);
            // Applying by previewId alone commits the reviewed result; sheet 20 moves onto A2
            // while 21 still holds it, and the apply still reports ok with the end state A2, A3.
            var applied = SheetRenameService.Apply(doc, new JObject { ["previewId"] = preview["previewId"] });
            Assert.True((bool)applied["ok"], (string)applied["error"]);
            Assert.Equal(new[] { "A2", "A3" }, new[] { Number(doc, 20), Number(doc, 21) });
            // A preview is used up by its first apply: the same previewId is refused the second
            // time.
            Assert.False((bool)SheetRenameService.Apply(doc, new JObject { ["previewId"] = preview["previewId"] })["ok"]);
        }

        [Fact]
        public void SheetRenameRouteRefusesBadIdsAndLegacyCallsMapSheetNumbers()
        {
            var doc = Open(Sheets);
            // Numeric element ids are refused with a prompt to select sheets, and a null document
            // yields ok false rather than an exception.
            Assert.Equal("Select the sheets to rename.", (string)SheetRenameService.Preview(doc, JObject.Parse(@"{ ""ids"": [20] }"))["error"]);
            Assert.False((bool)SheetRenameService.Preview(null, new JObject())["ok"]);
            // The legacy call takes sheet numbers as ids; {NN} pads the first number to two
            // digits, giving M-01, and each pair reports the sheet's unique id, here sheet-a1.
            var legacy = SheetRenameService.LegacyPreview(doc, JObject.Parse(@"{ ""ids"": [""A1""], ""template"": ""M-{NN}"" }"));
            Assert.Equal("M-01", (string)legacy["pairs"][0]["newNumber"]);
            Assert.Equal("sheet-a1", (string)legacy["pairs"][0]["id"]);
        }

        [Fact]
        public void KeynoteRoutesLoadAFileListItAndWriteItBack()
        {
            var doc = Open();
            string folder = Path.Combine(Path.GetTempPath(), "FentaRelTests_" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string source = Path.Combine(folder, "keynotes.txt");
                // Four lines: a root key A, a line starting with #, child A10 whose third column
                // names parent A, and a line with an empty key.
                File.WriteAllText(source, "A\tArchitectural\n# note\nA10\tWall\tA\n\tno key\n");
                var applied = JObject.Parse(KeynoteMcpRoutes.Handle("POST", "/keynote/apply", null, new JObject { ["file"] = source, ["rebuild_legend"] = false }.ToString(), doc));
                Assert.True((bool)applied["ok"], (string)applied["message"]);
                // Two entries load, A and A10, and the other two lines produce a single warning
                // between them.
                Assert.Equal(2, (int)applied["count"]);
                Assert.Single(applied["warnings"]);
                var list = JObject.Parse(KeynoteMcpRoutes.Handle("GET", "/keynote/list", null, null, doc));
                // Entry 1 is A10, the only line with a parent column, and its parent is A.
                Assert.Equal("A", (string)list["entries"][1]["parent_key"]);
                // The out folder does not exist yet, so the extract route has to create it before
                // writing.
                string written = Path.Combine(folder, "out", "dump.txt");
                KeynoteMcpRoutes.Handle("POST", "/keynote/extract", null, new JObject { ["out_path"] = written }.ToString(), doc);
                // Extract writes CRLF-ended lines of key, text and parent, leaving the third
                // column empty for the root A.
                Assert.Equal("A\tArchitectural\t\r\nA10\tWall\tA\r\n", File.ReadAllText(written));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void KeynoteRoutesAnswerErrorsAsJson()
        {
            var doc = Open();
            // Each failure comes back as a JSON body rather than an exception: a null document, an
            // unknown method on a known path, a body that is not valid JSON, a body without the
            // required file, and a file that does not exist, which gives ok false.
            Assert.Equal("no active document", (string)JObject.Parse(KeynoteMcpRoutes.Handle("GET", "/keynote/list", null, null, null))["error"]);
            Assert.StartsWith("unknown keynote route", (string)JObject.Parse(KeynoteMcpRoutes.Handle("DELETE", "/keynote/list", null, null, doc))["error"]);
            Assert.StartsWith("bad JSON", (string)JObject.Parse(KeynoteMcpRoutes.Handle("POST", "/keynote/apply", null, "{", doc))["error"]);
            Assert.Contains("required", (string)JObject.Parse(KeynoteMcpRoutes.Handle("POST", "/keynote/apply", null, "{}", doc))["error"]);
            Assert.False((bool)JObject.Parse(KeynoteMcpRoutes.Handle("POST", "/keynote/apply", null, @"{ ""file"": ""/nowhere/k.txt"" }", doc))["ok"]);
        }

        [Fact]
        public void RenumberCommandStopsBeforeTheFormWhenNothingIsPicked()
        {
            var doc = Open();
            // The command finds its document through the UIApplication, so the model is activated
            // and the app handed over in ExternalCommandData.
            var ui = new Autodesk.Revit.UI.UIApplication(doc.Application);
            ui.Activate(doc);
            var data = new Autodesk.Revit.UI.ExternalCommandData { Application = ui };
            // The real Console input is saved here and put back in the finally block.
            var input = System.Console.In;
            // Picks come from standard input in the stand-in: an unpickable id, then Esc.
            System.Console.SetIn(new StringReader("99\n\n"));
            try
            {
                string message = null;
                // With the one offered id unpickable and the following empty line ending the pick,
                // the command returns Cancelled and leaves the message null, stopping before its
                // form.
                Assert.Equal(Autodesk.Revit.UI.Result.Cancelled, new RenumberElementsCommand().Execute(data, ref message, null));
                Assert.Null(message);
            }
            finally { System.Console.SetIn(input); }
        }

        /// <summary>
        /// A unit box in X and Y whose Z runs from low to high, for probing the band's vertical
        /// limits.
        /// </summary>
        static BoundingBoxXYZ Between(double low, double high) => new BoundingBoxXYZ { Min = new XYZ(0, 0, low), Max = new XYZ(1, 1, high) };

        [Fact]
        public void ClashLevelBandRunsFromTwoFeetBelowToTheHeadroomAbove()
        {
            // The ids mix L2 (3), a generic box (10) and L1 (2); the box is not a level and is
            // dropped, and LevelNames keep the order given.
            var band = ClashLevelFilter.FromLevels(Open(), new[] { new ElementId(3), new ElementId(10), new ElementId(2) });
            Assert.Equal(new[] { "L2", "L1" }, band.LevelNames);
            // The band runs from 2 ft below the lowest level, 0 − 2 = −2, up to 32, which is 20 ft
            // above L2's elevation of 12.
            Assert.Equal("L2, L1  [Z -2.0′ → 32.0′]", band.ToString());
            // A box whose top just touches −2 counts as in the band; one starting at 32.01 lies
            // above it, and a null box is never in it.
            Assert.True(band.BoxInBand(Between(-5, -2)));
            Assert.False(band.BoxInBand(Between(32.01, 40)));
            Assert.False(band.BoxInBand(null));
            var none = ClashLevelFilter.FromLevels(Open(), new[] { new ElementId(10) });
            // With no levels among the ids the filter is disabled and lets any box through, even
            // one at 500 ft.
            Assert.False(none.IsEnabled);
            Assert.True(none.BoxInBand(Between(500, 600)));
        }

        // Three fabrication pipes: 30 (6", service 1) meets 31 (3", service 2), which meets 32 (3", service 2); 30 has an open end.
        const string Fabrication = @"{ ""info"": {}, ""elements"": [
            { ""id"": 30, ""class"": ""FabricationPart"", ""name"": ""Pipe"", ""data"": { ""service"": 1 }, ""connectors"": [
                { ""id"": 0, ""radius"": 0.25, ""connectedTo"": [[31, 0]] }, { ""id"": 1, ""origin"": [10, 0, 0], ""radius"": 0.25 } ] },
            { ""id"": 31, ""class"": ""FabricationPart"", ""name"": ""Reducer"", ""data"": { ""service"": 2 }, ""connectors"": [
                { ""id"": 0, ""radius"": 0.125, ""connectedTo"": [[30, 0]] }, { ""id"": 1, ""radius"": 0.125, ""connectedTo"": [[32, 0]] } ] },
            { ""id"": 32, ""class"": ""FabricationPart"", ""name"": ""Pipe"", ""data"": { ""service"": 2 }, ""connectors"": [
                { ""id"": 0, ""radius"": 0.125, ""connectedTo"": [[31, 1]] }, { ""id"": 1, ""type"": ""Logical"" } ] } ] }";

        [Fact]
        public void ConnectorValidationFindsOpenEndsSizeAndServiceMismatches()
        {
            var doc = Open(Fabrication);
            // Every FabricationPart in the model is validated.
            var parts = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>().ToList();
            // Each issue is flattened to 'id issue', with ' (warning)' appended when it is not an
            // error.
            var issues = new ITMService(doc).ValidateConnectors(parts).Select(i => i.Part.Id.Value + " " + i.Issue + (i.IsError ? "" : " (warning)")).ToList();
            // Radius 0.25 ft is a 6 in pipe and 0.125 ft a 3 in one, so the 30–31 joint is
            // reported from both sides, with the differing services as warnings. Connector 1 of 30
            // sits at x = 10 ft, shown as 120 in, and joins nothing. The 31–32 joint matches in
            // size and service, and the Logical connector of 32 is not reported.
            Assert.Equal(new[]
            {
                "30 Size mismatch: 6.00\" ≠ 3.00\"", "30 Service mismatch: service 1 → service 2 (warning)", "30 Open connector at (120.0\", 0.0\", 0.0\")",
                "31 Size mismatch: 3.00\" ≠ 6.00\"", "31 Service mismatch: service 2 → service 1 (warning)"
            }, issues);
            // A null list yields a single issue rather than an exception.
            Assert.Single(new ITMService(doc).ValidateConnectors(null));
        }

        [Fact]
        public void ValidateConnectorsCommandReportsACleanModelWithoutAForm()
        {
            var doc = Open();
            var ui = new Autodesk.Revit.UI.UIApplication(doc.Application);
            ui.Activate(doc);
            var input = System.Console.In;
            var shown = new StringWriter();
            var output = System.Console.Out;
            // Empty input and a captured output let the command run without prompting, and its
            // report is read back from the StringWriter.
            System.Console.SetIn(new StringReader(""));
            System.Console.SetOut(shown);
            try
            {
                string message = null;
                // The default model has no fabrication parts, so the command succeeds with nothing
                // to list.
                Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, new ValidateConnectorsCommand().Execute(new Autodesk.Revit.UI.ExternalCommandData { Application = ui }, ref message, null));
            }
            finally { System.Console.SetIn(input); System.Console.SetOut(output); }
            // Checked after Console is restored; the report counts zero parts.
            Assert.Contains("No connector issues found in 0 fabrication part(s).", shown.ToString());
        }

        [Fact]
        public void InsertDetailsRemovesTheViewOfAFailedImportAndSkipsMissingFiles()
        {
            // The only element is a drafting ViewFamilyType, which Insert relies on to make a view
            // for each drawing, as the throw below shows.
            var doc = Open(@"{ ""info"": {}, ""elements"": [ { ""id"": 40, ""class"": ""ViewFamilyType"", ""name"": ""Drafting View"", ""data"": { ""viewFamily"": ""Drafting"" } } ] }");
            // The drawing's name begins with characters that are not allowed in view names; the
            // GUID fragment keeps runs apart.
            string dwg = Path.Combine(Path.GetTempPath(), "{A}:B " + System.Guid.NewGuid().ToString("N").Substring(0, 6) + ".dwg");
            File.WriteAllText(dwg, "not a drawing");
            try
            {
                // The stand-in imports nothing, so the drawing takes the failure path.
                var result = DetailInserter.Insert(doc, new[] { dwg, "/nowhere/x.dwg", " " }, ImportUnit.Default);
                // Of the three inputs only the existing drawing is tried: it fails, while the
                // missing path and the blank entry are skipped without counting as failures.
                Assert.Equal(0, result.Ok);
                Assert.Equal(1, result.Fail);
                Assert.EndsWith(" — import returned false", result.Failed.Single());
                // No drafting view survives, so the view made for the failed import was deleted
                // again.
                Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).ToElements());
            }
            finally { File.Delete(dwg); }
            // The default model has no drafting view type, and Insert throws
            // InvalidOperationException.
            Assert.Throws<System.InvalidOperationException>(() => DetailInserter.Insert(Open(), new[] { "a.dwg" }, ImportUnit.Default));
            // ' {A}:B ' comes back as A--B after trimming and replacing the characters views
            // cannot take; '[]', with nothing usable left, falls back to the name Detail.
            Assert.Equal("A--B", DetailInserter.SanitizeViewName(" {A}:B "));
            Assert.Equal("Detail", DetailInserter.SanitizeViewName("[]"));
        }

        [Fact]
        public void BeaconProjectNameSlugAndConnectionClass()
        {
            // The project name parameter ' Tower B ' is returned trimmed; a null document gives an
            // empty string.
            Assert.Equal("Tower B", ExportToBeaconCommand.GetRevitProjectName(Open()));
            // The slug is lower case, each run of spaces, dash and punctuation becomes one hyphen
            // and the trailing '!' is dropped; a blank title gives an empty slug.
            Assert.Equal("tower-b-level-3", ExportToBeaconCommand.SlugifyDocTitle("Tower B – Level 3!"));
            Assert.Equal("", ExportToBeaconCommand.SlugifyDocTitle("  "));
            Assert.Equal("", ExportToBeaconCommand.GetRevitProjectName(null));
            // Connection text is classed by content: a flange is flanged and NPT threaded, while
            // 'Input' and null both fall back to other.
            Assert.Equal("flanged", ExportToBeaconCommand.ClassifyConnection("Flange 150#"));
            Assert.Equal("threaded", ExportToBeaconCommand.ClassifyConnection("2in NPT male"));
            Assert.Equal("other", ExportToBeaconCommand.ClassifyConnection("Input"));
            Assert.Equal("other", ExportToBeaconCommand.ClassifyConnection(null));
        }

        [Fact]
        public void ACadIngestDryRunSkipsGridHeadsAsThePlacementDoes()
        {
            var doc = Open(@"{ ""info"": {}, ""elements"": [
                { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } },
                { ""id"": 3, ""class"": ""Family"", ""name"": ""W-Column"" },
                { ""id"": 4, ""class"": ""FamilySymbol"", ""name"": ""W10x33"", ""category"": ""OST_StructuralColumns"", ""data"": { ""family"": 3 } } ] }");
            // As the hub's CAD ingest generate runs the builder: one column and a grid head seen three times.
            StructuralModelBuilder.GenerateRequest Request() => new StructuralModelBuilder.GenerateRequest { Doc = doc, Elements =
            {
                new CadIngestService.DxfElementGuess { Category = CadIngestService.ElementGuess.SteelColumn, Family = "W-Column", Type = "W10x33", ElementId = "100", X = 120, Count = 1 },
                new CadIngestService.DxfElementGuess { Category = CadIngestService.ElementGuess.GridHead, Family = "Grid Head", ElementId = "200", Count = 3 }
            } };
            // Request() builds a fresh request for each run, so the dry run and the real run start
            // from equal input.
            var preview = new StructuralModelBuilder().GenerateDryRun(Request());
            var placed = new StructuralModelBuilder().GenerateReal(Request());
            // The column is placed once and all three sightings of the grid head are skipped; the
            // dry run must report the same 1 and 3.
            Assert.Equal((1, 3), (placed.Placed, placed.Skipped));
            Assert.Equal((placed.Placed, placed.Skipped), (preview.Placed, preview.Skipped));
        }
    }
}
