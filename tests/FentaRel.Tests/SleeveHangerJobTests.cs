/*
 * These xUnit tests build small Revit models from JSON with ModelJobTests.Open and drive the
 * sleeve, hanger, fabrication-conversion, terminal-drop, tagging and assembly-sheet services
 * against them. Helper methods assemble the JSON by string substitution, run a call inside a
 * committed transaction, or swap Console.In and Console.Out so a command that prompts or prints
 * can be answered and read. Each test sets up its own document, calls one service or command, and
 * then checks the geometry, notes, parameters or element counts left behind. Several tests run the
 * same call a second time to show it adds no duplicates, or a second time with changed settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.AssemblySheets;
using FentaRel.Services.Hangers;
using FentaRel.Services.Routing;
using FentaRel.Services.SystemConversion;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    // Tests that answer picks and dialogs through the console, or read what a command shows there,
    // run one at a time: the console is shared by the whole test run.
    [CollectionDefinition(Name)]
    public class ConsoleCollection { public const string Name = "Console input and output"; }

    /// <summary>
    /// The class joins the console collection because RunCommand and Drop replace the process-wide
    /// Console.In and Console.Out. xUnit does not run tests in one collection in parallel, so one
    /// test's swapped reader cannot feed another test's prompts.
    /// </summary>
    [Collection(ConsoleCollection.Name)]
    public class SleeveHangerJobTests
    {
        // A 4" pipe (id 8) on level L1; the rest of each model is put around it.
        const string Pipe = @"{ ""id"": 7, ""class"": ""PipeType"", ""name"": ""Std"", ""data"": { ""diameter"": 0.3333 } },
            { ""id"": 8, ""class"": ""Pipe"", ""name"": ""P"", ""category"": ""OST_PipeCurves"", ""level"": 2, ""type"": 7, ""parameters"": { ""RBS_PIPE_DIAMETER_PARAM"": 0.3333 },
              ""location"": { ""curve"": [[A], [B]] }, ""connectors"": [ { ""id"": 0, ""origin"": [A], ""radius"": 0.1667 }, { ""id"": 1, ""origin"": [B], ""radius"": 0.1667 } ] }";
        /// <summary>
        /// Level L1 (id 2) is at elevation 0 and L2 (id 3) is at 10 ft. The slab, riser and footing
        /// tests use these heights as the level band and as the slab top.
        /// </summary>
        const string Levels = @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } },
            { ""id"": 3, ""class"": ""Level"", ""name"": ""L2"", ""parameters"": { ""Elevation"": 10.0 } }";

        /// <summary>
        /// Replaces the [A] and [B] placeholders in Pipe with the given coordinate triples, once in
        /// the location curve and once in each connector. The other elements are appended with a
        /// leading comma only when the string is non-empty, so Model("", ...) still gives a valid
        /// JSON array. The optional info object is spliced in as raw JSON, and parameter bindings
        /// and fabrication configurations travel through it.
        /// </summary>
        static Document Model(string others, string a, string b, string info = "{}") =>
            ModelJobTests.Open(@"{ ""info"": " + info + @", ""elements"": [ " + Levels + ", " + Pipe.Replace("[A]", "[" + a + "]").Replace("[B]", "[" + b + "]") + (others.Length > 0 ? ", " + others : "") + " ] }");

        // An 8" wall along Y at x = 5, 10 ft high; the pipe crosses it level at z = 4.
        const string Wall = @"{ ""id"": 5, ""class"": ""WallType"", ""name"": ""Basic 8"", ""category"": ""OST_Walls"", ""data"": { ""width"": 0.6667 } },
            { ""id"": 6, ""class"": ""Wall"", ""name"": ""W"", ""category"": ""OST_Walls"", ""level"": 2, ""type"": 5, ""location"": { ""curve"": [[5, -10, 0], [5, 10, 0]] } }";
        /// <summary>
        /// The pipe runs from x = 0 to x = 10 at z = 4, so it crosses the wall line x = 5 once,
        /// square to the wall.
        /// </summary>
        static Document WallModel(string info = "{}") => Model(Wall, "0, 0, 4", "10, 0, 4", info);

        // An 8" slab whose top is level L2; the pipe rises through it.
        const string Slab = @"{ ""id"": 4, ""class"": ""FloorType"", ""name"": ""Slab 8"" },
            { ""id"": 6, ""class"": ""Floor"", ""name"": ""F"", ""category"": ""OST_Floors"", ""level"": 3, ""type"": 4, ""bbox"": { ""min"": [-10, -10, 9.3333], ""max"": [10, 10, 10] } }";

        /// <summary>
        /// Returns whatever GetElement gives for the id. The tests treat a null result as proof
        /// that an element was deleted.
        /// </summary>
        static Element E(Document doc, long id) => doc.GetElement(new ElementId(id));
        /// <summary>
        /// Collects every DirectShape in the document. Sleeves and DirectShape hangers are both
        /// DirectShapes, so Hangers filters this list further by ApplicationId.
        /// </summary>
        static List<Element> Sleeves(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements().ToList();
        /// <summary>
        /// Reads the instance Comments parameter and returns "" when the parameter or its value is
        /// missing. Sleeve identity assertions rely on the prefix written there.
        /// </summary>
        static string Comments(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";

        /// <summary>
        /// Runs the delegate between Start and Commit and returns its value. If run throws, Commit
        /// is skipped and the using block disposes the transaction unfinished, so the exception
        /// reaches Assert.Throws with no commit made.
        /// </summary>
        static T InTransaction<T>(Document doc, Func<T> run)
        {
            using (var tx = new Transaction(doc, "test"))
            {
                tx.Start();
                T result = run();
                tx.Commit();
                return result;
            }
        }

        /// <summary>
        /// Runs an external command the way the ribbon would. It activates the document, sets the
        /// selection to the given ids and returns everything the command printed followed by its
        /// message text. The selection must be set before Execute, because commands read it from
        /// ActiveUIDocument.
        /// </summary>
        static string RunCommand(IExternalCommand command, Document doc, out Result result, params long[] selected)
        {
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc);
            ui.ActiveUIDocument.Selection.SetElementIds(selected.Select(id => new ElementId(id)).ToList());
            // The original reader and writer are kept so the finally block can restore them even
            // when Execute throws. Otherwise later tests in the run would keep reading from the
            // empty reader.
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            var shown = new StringWriter();
            // An empty reader means any prompt the command makes reads end of input at once,
            // instead of blocking the test run.
            Console.SetIn(new StringReader(""));
            Console.SetOut(shown);
            try
            {
                string message = null;
                result = command.Execute(new ExternalCommandData { Application = ui }, ref message, null);
                // StringWriter's ToString gives the captured console text, and the command's
                // message, if any, is appended so one Contains check covers both channels.
                return shown + (message ?? "");
            }
            finally { Console.SetIn(input); Console.SetOut(output); }
        }

        /// <summary>
        /// A wall sleeve is centred on the crossing point (x = 5, z = 4) and is at least as long as
        /// the 0.6667 ft wall width. The Comments prefix names the pipe's UniqueId and the kind
        /// "wall". The second run finds no new penetrations and leaves a single sleeve.
        /// </summary>
        [Fact]
        public void ModelSleevesPutsOneDirectShapeSleeveInTheWallAndRunsTwiceWithoutDoubling()
        {
            var doc = WallModel();
            Assert.Contains("Placed 1 sleeve(s) at wall penetration(s).", RunCommand(new SleeveModelerCommand(), doc, out Result result));
            Assert.Equal(Result.Succeeded, result);
            var sleeve = Sleeves(doc).Single();
            var box = sleeve.get_BoundingBox(null);
            Assert.Equal(5, (box.Min.X + box.Max.X) / 2, 3);
            Assert.True(box.Max.X - box.Min.X >= 0.6667, "the sleeve runs through the whole wall");
            Assert.Equal(4, (box.Min.Z + box.Max.Z) / 2, 3);
            Assert.StartsWith("FentaRel|Sleeve|" + E(doc, 8).UniqueId + "|Kind:wall", Comments(sleeve));
            Assert.Contains("No new penetrations found", RunCommand(new SleeveModelerCommand(), doc, out result));
            Assert.Single(Sleeves(doc));
        }

        [Fact]
        public void SlabPenetrationsForALevelSleeveTheRiserThroughTheSlabStandingProud()
        {
            // A vertical pipe from z = 5 to 15 passes through the slab, whose box spans z 9.3333
            // to 10.
            var doc = Model(Slab, "0, 0, 5", "0, 0, 15");
            // The service is reused below only to read its Settings, which supply the proud
            // distances used in the expected box.
            var svc = new SleeveService(doc);
            // As the hub's level scan calls it: the level band, the level as scope, the host fallback on.
            var placed = InTransaction(doc, () => svc.PlaceSlabPenetrations(new List<Element> { E(doc, 8) }, false, null, 0, 10,
                scopeLevelId: new ElementId(2), allowHostFallback: true, selectionMode: false));
            // Expected box: the bottom sits SlabProudInches below the slab underside, 9.3333 −
            // SlabProudInches/12 ft, and the top sits SlabProudUpInches above the slab top, 10 +
            // SlabProudUpInches/12 ft. With 2" the bottom would be 9.3333 − 0.1667 = 9.1667.
            var box = doc.GetElement(placed.Single()).get_BoundingBox(null);
            Assert.Equal(0, (box.Min.X + box.Max.X) / 2, 3);
            Assert.Equal(9.3333 - svc.Settings.SlabProudInches / 12, box.Min.Z, 3);
            Assert.Equal(10 + svc.Settings.SlabProudUpInches / 12, box.Max.Z, 3);
            // A fresh service with the same arguments places nothing, which shows the existing
            // riser sleeve is recognised from the model rather than from the first service's
            // state.
            Assert.Empty(InTransaction(doc, () => new SleeveService(doc).PlaceSlabPenetrations(new List<Element> { E(doc, 8) }, false, null, 0, 10,
                scopeLevelId: new ElementId(2), allowHostFallback: true, selectionMode: false)));
        }

        [Fact]
        public void DimFabOnWallSleevesLeavesTheFloorSleeveOut()
        {
            // The model adds plan view 9 so DimensionSleevesInView has a view to work in. Its only
            // sleeve is a floor sleeve.
            var doc = Model(Slab + @", { ""id"": 9, ""class"": ""ViewPlan"", ""name"": ""L2"", ""data"": { ""viewType"": ""FloorPlan"" } }", "0, 0, 5", "0, 0, 15");
            InTransaction(doc, () => new SleeveService(doc).PlaceSlabPenetrations(new List<Element> { E(doc, 8) }, false, null, 0, 10,
                scopeLevelId: new ElementId(2), allowHostFallback: true, selectionMode: false));
            var svc = new SleeveService(doc);
            var view = (View)E(doc, 9);
            // With wall sleeves included and floor sleeves excluded, no visible sleeve matches, so
            // the call leaves its reason in LastDimNote instead of throwing.
            svc.DimensionSleevesInView(view, "none", includeWallSleeves: true, includeFloorSleeves: false);
            Assert.Equal("no dims - no matching sleeves visible in this view", svc.LastDimNote);
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void SelectedRisersWithoutASlabAreSleevedAtTheLevelOnlyWithTheHostFallback(bool allowHostFallback, int placed)
        {
            // No slab is in the model, so only the host fallback can produce a sleeve. The band 10
            // to 20 ft with scope L2 (id 3) puts the level at z = 10 on the riser.
            var doc = Model("", "0, 0, 5", "0, 0, 15");
            var ids = InTransaction(doc, () => new SleeveService(doc).PlaceSlabPenetrations(new List<Element> { E(doc, 8) }, false, null, 10, 20,
                scopeLevelId: new ElementId(3), allowHostFallback: allowHostFallback, selectionMode: true));
            // With allowHostFallback true one level sleeve is placed, and with false none is
            // placed, following the InlineData pairs.
            Assert.Equal(placed, ids.Count);
            // The level scan (selectionMode false, fallback on) adds nothing in either case. In
            // the false case nothing was placed before, so the fallback sleeve comes from the
            // selected-riser mode.
            Assert.Empty(InTransaction(doc, () => new SleeveService(doc).PlaceSlabPenetrations(new List<Element> { E(doc, 8) }, false, null, 10, 20,
                scopeLevelId: new ElementId(3), allowHostFallback: true, selectionMode: false)));
        }

        [Fact]
        public void FamilySleevesNeedALoadedFamily()
        {
            var doc = WallModel();
            // Setting SleeveStyle to "Family" makes placement look for a loaded sleeve family. The
            // JSON model holds no families.
            var svc = new SleeveService(doc) { Settings = new SleeveSettings { SleeveStyle = "Family" } };
            var error = Assert.Throws<InvalidOperationException>(() => InTransaction(doc, () => svc.PlaceSleeves()));
            Assert.StartsWith("No sleeve family is loaded in the project.", error.Message);
            // The parameterless PlaceSlabPenetrations overload refuses in the same way. Neither
            // refusal leaves a DirectShape behind, which the last assert checks.
            Assert.Throws<InvalidOperationException>(() => InTransaction(doc, () => svc.PlaceSlabPenetrations()));
            Assert.Empty(Sleeves(doc));
        }

        [Fact]
        public void RefreshTagTextRewritesEachSleeveFromItsPipeSizeAndElevation()
        {
            // A project where FentaRel's tag parameters are already bound to Generic Models.
            var doc = WallModel(@"{ ""bindings"": [ { ""name"": ""FF_TagText"", ""spec"": ""spec:text"", ""group"": """", ""type"": false, ""categories"": [""OST_GenericModel""] },
                { ""name"": ""FF_CenterlineElev"", ""spec"": ""spec:length"", ""group"": """", ""type"": false, ""categories"": [""OST_GenericModel""] } ] }");
            // The info bindings attach FF_TagText and FF_CenterlineElev to Generic Models, so the
            // new sleeve carries both parameters and placement fills the tag text at once.
            var sleeve = doc.GetElement(InTransaction(doc, () => new SleeveService(doc).PlaceSleeves()).Single());
            var tag = sleeve.LookupParameter("FF_TagText");
            Assert.StartsWith("Ø", tag.AsString());
            // The tag is overwritten in its own committed transaction so the refresh has a stale
            // value to replace.
            InTransaction(doc, () => tag.Set("stale"));
            // As the hub's sleeves/refresh-tag-text route calls it, outside a transaction.
            Assert.Equal(1, new SleeveService(doc).RefreshAllSleeveTagText());
            // 4" pipe, no insulation: 0.5" clearance each side.
            Assert.StartsWith("Ø 5\"\nCL+ ", tag.AsString());
        }

        /// <summary>
        /// Runs once for a slab riser and once for a wall crossing, each host made concrete and
        /// rated 2 hr.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FirestopRefreshKeepsTheProductOfASleeveInARatedHost(bool floor)
        {
            // A 2 hr concrete slab or wall, a catalog listing one system for concrete, and the firestop parameters bound.
            string bind = string.Join(", ", new[] { "FF_HiltiProduct", "FF_HiltiAssembly", "FF_FirestopNotes", "FF_WallMaterial" }.Select(n =>
                @"{ ""name"": """ + n + @""", ""spec"": ""spec:text"", ""group"": """", ""type"": false, ""categories"": [""OST_GenericModel""] }"));
            // Binds the four firestop text parameters to Generic Models through the model's info
            // object.
            string info = @"{ ""bindings"": [ " + bind + " ] }";
            // Replace renames the host type and injects a FIRE_RATING parameter. "Slab 8" becomes
            // "Concrete Slab 8", and "Basic 8" becomes "Concrete 8" with the parameter inserted
            // before the category.
            var doc = floor
                ? Model(Slab.Replace(@"""Slab 8"" }", @"""Concrete Slab 8"", ""parameters"": { ""FIRE_RATING"": ""2 hr"" } }"), "0, 0, 5", "0, 0, 15", info)
                : Model(Wall.Replace(@"""Basic 8"",", @"""Concrete 8"", ""parameters"": { ""FIRE_RATING"": ""2 hr"" },"), "0, 0, 4", "10, 0, 4", info);
            // The catalog is a temporary JSON file listing one product whose barrier materials
            // include concrete. SleeveSettings points at it through ProjectFirestopCatalogPath.
            string catalog = Path.GetTempFileName();
            File.WriteAllText(catalog, @"{ ""products"": [ { ""ProductCode"": ""CP 680"", ""UlAssembly"": ""C-AJ-1234"", ""BarrierMaterials"": [""concrete""] } ] }");
            var settings = new SleeveSettings { ProjectFirestopCatalogPath = catalog };
            var svc = new SleeveService(doc) { Settings = settings };
            // Placement already writes the product code, read back on the next lines, before any
            // refresh runs.
            var placed = InTransaction(doc, () => floor
                ? svc.PlaceSlabPenetrations(new List<Element> { E(doc, 8) }, false, null, 0, 10, scopeLevelId: new ElementId(2), allowHostFallback: true, selectionMode: false)
                : svc.PlaceSleeves());
            var sleeve = doc.GetElement(placed.Single());
            Assert.Equal("CP 680", sleeve.LookupParameter("FF_HiltiProduct").AsString());
            // As the hub's sleeves/firestop/refresh-all route calls it, outside a transaction.
            Assert.Equal((1, 0), new SleeveService(doc) { Settings = settings }.RefreshAllSleeveFirestop());
            // The catalog file is deleted only after the refresh. The following reads show the
            // product, assembly and material values are stored on the sleeve's parameters, not
            // read back from the file.
            File.Delete(catalog);
            Assert.Equal("CP 680", sleeve.LookupParameter("FF_HiltiProduct").AsString());
            Assert.Equal("C-AJ-1234", sleeve.LookupParameter("FF_HiltiAssembly").AsString());
            // The material is written as "Concrete" for both the slab and the wall case.
            Assert.Equal("Concrete", sleeve.LookupParameter("FF_WallMaterial").AsString());
        }

        [Fact]
        public void DeferredRespawnSleevesTheQueuedRunsAndSkipsUnknownOnes()
        {
            var doc = WallModel();
            // AutoPlaceEnabled is switched on in the settings passed to the respawn queue.
            var settings = new SleeveSettings { AutoPlaceEnabled = true };
            // A UniqueId that matches no element makes Respawn return false. The pipe's UniqueId
            // makes it return true and place exactly one sleeve in the wall.
            Assert.False(SleeveAutoUpdater.SleeveRespawnQueue.Respawn(doc, new[] { "no-such-element" }, settings));
            Assert.True(SleeveAutoUpdater.SleeveRespawnQueue.Respawn(doc, new[] { E(doc, 8).UniqueId }, settings));
            Assert.Single(Sleeves(doc));
            // Looking up stale sleeves by element ids returns the sleeve for pipe 8, and the
            // unknown id 999 adds nothing. Passing the wall's id 6 returns none, so the lookup
            // keys on the pipe.
            Assert.Equal(new[] { Sleeves(doc)[0].Id }, SleeveService.CollectStaleSleeveInstances(doc, new long[] { 8, 999 }));
            Assert.Empty(SleeveService.CollectStaleSleeveInstances(doc, new long[] { 6 }));
        }

        [Fact]
        public void LayoutPointsOfRemovedSleevesGoWithThem()
        {
            // Three generic models: two carry a layout-point Comments tag naming sleeves
            // "sleeve-a" and "sleeve-b", and the third has the bare text "sleeve-a" with no tag.
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [
                { ""id"": 20, ""class"": ""FamilyInstance"", ""name"": ""LP"", ""category"": ""OST_GenericModel"", ""parameters"": { ""ALL_MODEL_INSTANCE_COMMENTS"": ""FentaRel|LpPoint|sleeve-a|1"" } },
                { ""id"": 21, ""class"": ""FamilyInstance"", ""name"": ""LP"", ""category"": ""OST_GenericModel"", ""parameters"": { ""ALL_MODEL_INSTANCE_COMMENTS"": ""FentaRel|LpPoint|sleeve-b|1"" } },
                { ""id"": 22, ""class"": ""FamilyInstance"", ""name"": ""LP"", ""category"": ""OST_GenericModel"", ""parameters"": { ""ALL_MODEL_INSTANCE_COMMENTS"": ""sleeve-a"" } } ] }");
            // Strict deletion for "sleeve-a" removes only element 20. Element 21 (another sleeve)
            // and element 22 (untagged comment) stay.
            InTransaction(doc, () => { SleeveService.DeleteLayoutPointsFor(doc, new List<string> { "sleeve-a" }, strict: true); return 0; });
            Assert.Null(E(doc, 20));
            Assert.NotNull(E(doc, 21));
            Assert.NotNull(E(doc, 22));
            // An empty key list, here outside any transaction, deletes nothing and does not throw.
            SleeveService.DeleteLayoutPointsFor(doc, new List<string>(), strict: true);
            Assert.NotNull(E(doc, 21));
        }

        [Fact]
        public void FootingSleevesRefuseAnEmptySelectionABadExtensionAndNoTransaction()
        {
            // A vertical pipe from z = −5 to 3. No footing exists in this model.
            var doc = Model("", "0, 0, -5", "0, 0, 3");
            var svc = new SleeveService(doc);
            // An empty selection returns an empty result and a warning note before any transaction
            // check, since this call runs outside a transaction without throwing.
            Assert.Empty(svc.PlaceFootingSleeves(new List<Element>()));
            Assert.True(svc.LastFootingHasWarnings);
            Assert.StartsWith("Select straight plumbing or piping segments first", svc.LastFootingNote);
            var pipes = new List<Element> { E(doc, 8) };
            // With a real pipe selected, calling outside a transaction throws, and the message
            // names the active transaction.
            Assert.Contains("active Revit transaction", Assert.Throws<InvalidOperationException>(() => svc.PlaceFootingSleeves(pipes)).Message);
            svc.Settings = new SleeveSettings { FootingExtensionInches = 49 };
            // FootingExtensionInches is range-checked between 0 and 48, so 49 is rejected even
            // inside a transaction.
            Assert.Contains("between 0 and 48 inches", Assert.Throws<InvalidOperationException>(() => InTransaction(doc, () => svc.PlaceFootingSleeves(pipes))).Message);
        }

        [Theory]
        [InlineData(@"{ ""id"": 9, ""class"": ""FabricationPart"", ""name"": ""Pipe"", ""category"": ""OST_FabricationPipework"" }", true)]
        [InlineData(@"{ ""id"": 9, ""class"": ""FabricationPart"", ""name"": ""Duct"", ""category"": ""OST_FabricationDuctwork"" }", false)]
        [InlineData(@"{ ""id"": 9, ""class"": ""FamilyInstance"", ""name"": ""Fitting"", ""category"": ""OST_PipeFitting"" }", false)]
        public void FootingSleevesTakeOnlyPipesAndFabricationPipework(string part, bool supported)
        {
            // Element 9 is the InlineData part. The design pipe 8 is always supported, and the
            // part decides the second answer.
            var doc = Model(part, "0, 0, -5", "0, 0, 3");
            Assert.True(SleeveService.SupportsFootingSleeve(E(doc, 8)));
            Assert.Equal(supported, SleeveService.SupportsFootingSleeve(E(doc, 9)));
        }

        // One generic model, which takes FentaRel's parameters once they are bound.
        static Document GenericModel(string info = "{}") => ModelJobTests.Open(@"{ ""info"": " + info + @", ""elements"": [
            { ""id"": 10, ""class"": ""FamilyInstance"", ""name"": ""Box"", ""category"": ""OST_GenericModel"" } ] }");

        // As App's DocumentOpened handler calls it, outside a transaction.
        static void BindOnOpen(Document doc) => new SpoolParameterService(doc.Application, doc).EnsureSpoolParametersOnOpen();

        [Fact]
        public void OpeningADocumentBindsTheCanonicalFfParametersOnce()
        {
            var doc = GenericModel();
            // Binding on open gives the generic model every canonical shared parameter under its
            // canonical GUID. FF_SleeveLength is a length, stored as a double.
            BindOnOpen(doc);
            Assert.All(SpoolParameterService.CanonicalGuidNamePairs, p => Assert.Equal(p.Key, E(doc, 10).LookupParameter(p.Value).GUID));
            Assert.Equal(StorageType.Double, E(doc, 10).LookupParameter("FF_SleeveLength").StorageType);
            BindOnOpen(doc);
            // After a second open-time bind, EnsureSpoolParametersBound returns an empty
            // collection: nothing is left to bind.
            Assert.Empty(new SpoolParameterService(doc.Application, doc).EnsureSpoolParametersBound());
            // The info flag isReadOnly makes the document read-only, and binding on open then adds
            // nothing, so FF_Spool is absent.
            var readOnly = GenericModel(@"{ ""isReadOnly"": true }");
            BindOnOpen(readOnly);
            Assert.Null(E(readOnly, 10).LookupParameter("FF_Spool"));
        }

        [Fact]
        public void OpeningADocumentRenamesAStaleSharedParameterFileRowHoldingACanonicalGuid()
        {
            // The first bind writes the shared parameter file at DefaultParamFilePath, which the
            // next lines read and edit.
            BindOnOpen(GenericModel());
            string path = SpoolParameterService.DefaultParamFilePath, stale = path + ".stale";
            // Shared parameter files are tab-separated, so matching "\tFF_Spool\t" renames only
            // that row's name field and keeps its GUID. File.Replace then swaps the edited copy
            // into place.
            File.WriteAllText(stale, File.ReadAllText(path).Replace("\tFF_Spool\t", "\tFF_SpoolOld\t"));
            File.Replace(stale, path, null);
            Assert.Contains("\tFF_SpoolOld\t", File.ReadAllText(path));
            var doc = GenericModel();
            // Binding on open finds the canonical GUID under a wrong name, binds FF_Spool by that
            // GUID, and rewrites the file so the FF_SpoolOld row is gone.
            BindOnOpen(doc);
            Assert.Equal(new Guid("9c2b1a01-4a8e-4c11-9a6c-fa2e0011aa01"), E(doc, 10).LookupParameter("FF_Spool").GUID);
            Assert.Null(E(doc, 10).LookupParameter("FF_SpoolOld"));
            Assert.DoesNotContain("FF_SpoolOld", File.ReadAllText(path));
        }

        // A 4' square, 2' deep footing (z -3 to -1) the pipe, 4.5" OD, runs down through from a to b.
        const string Footing = @"{ ""id"": 9, ""class"": ""FamilyInstance"", ""name"": ""Pad"", ""category"": ""OST_StructuralFoundation"", ""bbox"": { ""min"": [-2, -2, -3], ""max"": [2, 2, -1] } }";
        /// <summary>
        /// Builds a model holding the levels, one host (the footing unless another is given) and
        /// the pipe. Replace adds RBS_PIPE_OUTER_DIAMETER = 0.375 ft (4.5") to each object that
        /// ends in "0.3333 }".
        /// </summary>
        static Document FootingModel(string a = "0, 0, -5", string b = "0, 0, 3", string host = Footing) => ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [ " + Levels + ", " + host + ", "
            + Pipe.Replace("[A]", "[" + a + "]").Replace("[B]", "[" + b + "]").Replace("0.3333 }", @"0.3333, ""RBS_PIPE_OUTER_DIAMETER"": 0.375 }") + " ] }");

        [Fact]
        public void FootingSleevesSleeveAPipeThroughAFootingOnceWithItsExtension()
        {
            var doc = FootingModel();
            var svc = new SleeveService(doc);
            // 2" = 0.1667 ft of extension beyond each face of the footing.
            svc.Settings.FootingExtensionInches = 2;
            // As the hub's sleeves/place-footing route calls it: the selected pipes, no replace, in one transaction.
            var placed = InTransaction(doc, () => svc.PlaceFootingSleeves(new List<Element> { E(doc, 8) }, false, null));
            Assert.False(svc.LastFootingHasWarnings, svc.LastFootingNote);
            Assert.StartsWith("1 footing/grade-beam sleeves placed;", svc.LastFootingNote);
            var sleeve = E(doc, placed.Single().Value);
            var box = sleeve.get_BoundingBox(null);
            // The footing spans z −3 to −1, so the sleeve runs from −3 − 0.1667 = −3.1667 to −1 +
            // 0.1667 = −0.8333.
            Assert.Equal((-3.1667, -0.8333), (Math.Round(box.Min.Z, 4), Math.Round(box.Max.Z, 4)));
            // The Comments tag carries the pipe's UniqueId, the kind "footing" and the host
            // footing's UniqueId after FH:.
            Assert.StartsWith("FentaRel|Sleeve|" + E(doc, 8).UniqueId + "|Kind:footing|FH:" + E(doc, 9).UniqueId, Comments(sleeve));
            // The 4.5" outer diameter gives a 0.5 ft (6") sleeve. Its length is the 2 ft footing
            // depth plus two 0.1667 ft extensions, 2.333333.
            Assert.Equal((0.5, 2.333333), (sleeve.LookupParameter("FF_SleeveDiameter").AsDouble(), Math.Round(sleeve.LookupParameter("FF_SleeveLength").AsDouble(), 6)));
            var again = new SleeveService(doc) { Settings = svc.Settings };
            // A second service with the same settings finds the sleeve already present, places
            // none, and raises no warning.
            Assert.Empty(InTransaction(doc, () => again.PlaceFootingSleeves(new List<Element> { E(doc, 8) })));
            Assert.False(again.LastFootingHasWarnings, again.LastFootingNote);
            Assert.StartsWith("0 footing/grade-beam sleeves placed; 0 previous sleeves replaced; 1 already present;", again.LastFootingNote);
        }

        [Fact]
        public void FootingSleevesOfChangedSizeAreFlaggedAndOnlyReplaceSwapsThem()
        {
            var doc = FootingModel();
            var pipes = new List<Element> { E(doc, 8) };
            // The first sleeve uses default settings. Its id is kept to show later that replace
            // deletes it.
            var old = InTransaction(doc, () => new SleeveService(doc).PlaceFootingSleeves(pipes)).Single();
            var svc = new SleeveService(doc);
            svc.Settings.FootingExtensionInches = 6;
            // With 6" extension the existing sleeve no longer matches. Without replaceExisting
            // nothing is placed and the mismatch is reported as a warning.
            Assert.Empty(InTransaction(doc, () => svc.PlaceFootingSleeves(pipes)));
            Assert.True(svc.LastFootingHasWarnings);
            Assert.Contains("1 existing sleeves have different sizes or positions; use Replace", svc.LastFootingNote);
            // With replaceExisting the old sleeve is deleted and a new one placed. Its length is 2
            // ft plus two 0.5 ft extensions, 3.0 ft.
            var sleeve = E(doc, InTransaction(doc, () => svc.PlaceFootingSleeves(pipes, replaceExisting: true)).Single().Value);
            Assert.Contains("1 previous sleeves replaced;", svc.LastFootingNote);
            Assert.Null(doc.GetElement(old));
            Assert.Equal(3, sleeve.LookupParameter("FF_SleeveLength").AsDouble(), 6);
        }

        [Theory]
        [InlineData("0, 0, -5", "0, 0, -2")]
        [InlineData("0, 0, -2", "0, 0, 3")]
        public void APipeEndingInsideTheFootingIsNotAThroughCrossing(string a, string b)
        {
            // Each pipe has one end inside the footing's z range −3 to −1 (−2 in both cases), so
            // it enters or leaves through one face only.
            var doc = FootingModel(a, b);
            var svc = new SleeveService(doc);
            Assert.Empty(InTransaction(doc, () => svc.PlaceFootingSleeves(new List<Element> { E(doc, 8) })));
            Assert.Contains("; 1 selected pipes had no verified through-crossing;", svc.LastFootingNote);
        }

        // A grade beam where the footing stood: structural framing, sleeved only when asked for and made of concrete.
        [Theory]
        [InlineData(true, "Concrete", 1)]
        [InlineData(false, "Concrete", 0)]
        [InlineData(true, "Undefined", 0)]
        public void GradeBeamsAreSleevedOnlyWhenIncludedAndConcrete(bool includeGradeBeams, string assetClass, int placed)
        {
            // The grade beam (id 9) replaces the footing and spans x −10 to 10, z −3 to −1. Its
            // structural material points to Material 31, whose structural asset 30 carries the
            // InlineData asset class.
            var doc = FootingModel(host: @"{ ""id"": 30, ""class"": ""PropertySetElement"", ""name"": ""Asset"", ""data"": { ""assetClass"": """ + assetClass + @""" } },
                { ""id"": 31, ""class"": ""Material"", ""name"": ""Concrete"", ""data"": { ""structuralAsset"": 30 } },
                { ""id"": 9, ""class"": ""FamilyInstance"", ""name"": ""Grade Beam"", ""category"": ""OST_StructuralFraming"", ""parameters"": { ""STRUCTURAL_MATERIAL_PARAM"": { ""id"": 31 } },
                  ""data"": { ""structuralType"": ""Beam"", ""structuralMaterialType"": ""Concrete"" }, ""bbox"": { ""min"": [-10, -1, -3], ""max"": [10, 1, -1] } }");
            var svc = new SleeveService(doc);
            svc.Settings.FootingIncludeGradeBeams = includeGradeBeams;
            // A sleeve is placed only when FootingIncludeGradeBeams is true and the asset class is
            // Concrete. The other two rows give zero.
            Assert.Equal(placed, InTransaction(doc, () => svc.PlaceFootingSleeves(new List<Element> { E(doc, 8) })).Count);
        }

        [Fact]
        public void ReplaceRemovesTheSleeveOfAPipeMovedOffItsFootingButKeepsOneWhoseFootingIsGone()
        {
            var moved = FootingModel();
            var old = InTransaction(moved, () => new SleeveService(moved).PlaceFootingSleeves(new List<Element> { E(moved, 8) })).Single();
            // Moving the pipe 5 ft along X takes it off the 4 ft square footing (x −2 to 2), so
            // its sleeve no longer sits on a crossing.
            InTransaction(moved, () => E(moved, 8).Location.Move(new XYZ(5, 0, 0)));
            var svc = new SleeveService(moved);
            // Replace finds no crossing for the moved pipe, places nothing, and deletes the sleeve
            // whose footing is still present.
            Assert.Empty(InTransaction(moved, () => svc.PlaceFootingSleeves(new List<Element> { E(moved, 8) }, replaceExisting: true)));
            Assert.Contains("1 previous sleeves replaced;", svc.LastFootingNote);
            Assert.Null(moved.GetElement(old));

            var bare = FootingModel();
            old = InTransaction(bare, () => new SleeveService(bare).PlaceFootingSleeves(new List<Element> { E(bare, 8) })).Single();
            // Here the footing itself is deleted, so the sleeve's recorded host is missing.
            InTransaction(bare, () => bare.Delete(new ElementId(9)));
            svc = new SleeveService(bare);
            Assert.Empty(InTransaction(bare, () => svc.PlaceFootingSleeves(new List<Element> { E(bare, 8) }, replaceExisting: true)));
            Assert.True(svc.LastFootingHasWarnings);
            // With its host gone, the sleeve is kept and reported as retained instead of being
            // removed by replace.
            Assert.Contains("1 previous sleeves had out-of-scope or missing hosts and were retained.", svc.LastFootingNote);
            Assert.NotNull(bare.GetElement(old));
        }

        [Fact]
        public void ReplaceKeepsTheSleevesWhenARequestedStructuralLinkIsNotLoaded()
        {
            var doc = FootingModel();
            var old = InTransaction(doc, () => new SleeveService(doc).PlaceFootingSleeves(new List<Element> { E(doc, 8) })).Single();
            var svc = new SleeveService(doc);
            // As the hub passes includeLinkedFootings and linkedFootingScope: a link title this model doesn't hold.
            svc.Settings.IncludeLinkedFootings = true;
            // The requested link scope names a link this model does not contain.
            svc.Settings.LinkedFootingScope = "Structure";
            // Because a requested link is unloaded, replace places nothing, warns, and leaves the
            // earlier sleeve in place.
            Assert.Empty(InTransaction(doc, () => svc.PlaceFootingSleeves(new List<Element> { E(doc, 8) }, replaceExisting: true)));
            Assert.True(svc.LastFootingHasWarnings);
            Assert.Contains("A requested structural link is unloaded", svc.LastFootingNote);
            Assert.NotNull(doc.GetElement(old));
        }

        // A 20 ft 4" pipe level at z = 9 under level L2 (z = 10).
        static Document HorizontalPipe() => Model("", "0, 0, 9", "20, 0, 9");

        /// <summary>
        /// Keeps only DirectShapes tagged with the hanger ApplicationId, so wall or slab sleeves
        /// are never counted as hangers.
        /// </summary>
        static List<Element> Hangers(Document doc) => Sleeves(doc).Where(d => ((DirectShape)d).ApplicationId == "FentaRel.DirectShapeHanger").ToList();

        [Fact]
        public void SpawnDirectShapeHangersHangsRodAndClevisPairsAlongTheRunAndRegeneratesThem()
        {
            var doc = HorizontalPipe();
            // Pipe 8 is preselected, which is how the command receives its hosts.
            string shown = RunCommand(new SpawnDirectShapeHangersCommand(), doc, out Result result, 8);
            Assert.Equal(Result.Succeeded, result);
            var hangers = Hangers(doc);
            Assert.Contains("Placed " + hangers.Count + " DirectShape hanger element(s) on 1 host(s).", shown);
            // Rods are the hangers whose ApplicationDataId starts with HANGER_ROD, sorted by their
            // box's low X so the gaps between stations can be computed in order.
            var rods = hangers.Where(h => ((DirectShape)h).ApplicationDataId.StartsWith("HANGER_ROD")).Select(h => h.get_BoundingBox(null)).OrderBy(b => b.Min.X).ToList();
            // Rods are exactly half of all hangers, which makes each station a rod-plus-clevis
            // pair.
            Assert.Equal(hangers.Count / 2, rods.Count);
            Assert.All(hangers, h => Assert.Contains("|HOST=8|", ((DirectShape)h).ApplicationDataId));
            var stations = rods.Select(b => (b.Min.X + b.Max.X) / 2).ToList();
            // On the 20 ft run the first station is 0.5 ft in from x = 0 and the last is 0.5 ft
            // short of x = 20. Each gap between neighbours lies between 1 and 10 ft.
            Assert.Equal(0.5, stations.First(), 6);
            Assert.Equal(19.5, stations.Last(), 6);
            Assert.All(stations.Zip(stations.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 1, 10));
            // Each rod's box starts at or above the pipe centreline z = 9.
            Assert.All(rods, b => Assert.True(b.Min.Z >= 9 - 1e-6, "rods hang from above the pipe's centre"));
            // A second run on the same pipe gives the same count, and none of the first run's
            // hanger elements survive, so the run deletes and recreates them instead of adding to
            // them.
            RunCommand(new SpawnDirectShapeHangersCommand(), doc, out result, 8);
            Assert.Equal(hangers.Count, Hangers(doc).Count);
            Assert.Empty(hangers.Where(h => doc.GetElement(h.Id) != null));
        }

        [Fact]
        public void AutomaticHangerRefreshKeepsThePreviousSupportsWhenARunCannotBeHung()
        {
            var doc = HorizontalPipe();
            // DirectShape hangers are generated with default settings and an empty catalog, giving
            // a baseline count.
            InTransaction(doc, () => new DirectShapeHangerService(doc, new HangerSettings(), null, null, new HangerCatalog()).RegenerateForHosts(new[] { E(doc, 8) }));
            int before = Hangers(doc).Count;
            Assert.True(before > 0);
            // The default rules name a fabrication hanger button this project doesn't have.
            var error = Assert.Throws<InvalidOperationException>(() => InTransaction(doc,
                () => HangerAutoUpdater.RefreshOwnedHangers(doc, new List<Element> { E(doc, 8) }, new HangerSettings())));
            Assert.Contains("The saved hanger button is unavailable", error.Message);
            // The hanger count still equals the count before the failed refresh.
            Assert.Equal(before, Hangers(doc).Count);
        }

        [Fact]
        public void AutomaticHangerTargetsAreStraightRunsOnly()
        {
            var doc = Model(@"{ ""id"": 9, ""class"": ""Pipe"", ""name"": ""Bent"", ""category"": ""OST_PipeCurves"", ""location"": { ""arc"": [[0, 0, 0], [2, 0, 0], [1, 1, 0]] } },
                { ""id"": 10, ""class"": ""FabricationPart"", ""name"": ""Hanger"", ""category"": ""OST_FabricationHangers"", ""location"": { ""curve"": [[0, 0, 0], [0, 0, 1]] }, ""data"": { ""kind"": ""hanger"" } },
                { ""id"": 11, ""class"": ""FabricationPart"", ""name"": ""Pipe"", ""category"": ""OST_FabricationPipework"", ""location"": { ""curve"": [[0, 0, 0], [5, 0, 0]] }, ""data"": { ""kind"": ""straight"" } },
                { ""id"": 12, ""class"": ""FabricationPart"", ""name"": ""Elbow"", ""category"": ""OST_FabricationPipework"", ""location"": { ""curve"": [[0, 0, 0], [1, 0, 0]] }, ""data"": { ""kind"": ""fitting"" } }", "0, 0, 9", "20, 0, 9");
            // From ids 8, 9, 10, 11, 12 and 2 only the straight design pipe 8 and the straight
            // fabrication pipe 11 qualify. The arc pipe, the fabrication hanger, the fitting and
            // the level do not.
            Assert.Equal(new long[] { 8, 11 }, new long[] { 8, 9, 10, 11, 12, 2 }.Where(id => HangerAutoUpdater.IsAutomaticHangerTarget(E(doc, id))));
        }

        [Fact]
        public void TheAutoPlaceProbeReadsTheProjectSettingsAndNoticesWhenTheyChange()
        {
            var doc = HorizontalPipe();
            // A null document yields (true, true), and a document with no stored settings yields
            // (false, false).
            Assert.Equal((true, true), HangerAutoPlaceProbe.For(null));
            Assert.Equal((false, false), HangerAutoPlaceProbe.For(doc));
            var settings = new HangerSettings { AutoPlaceEnabled = true };
            settings.Rules.Add(new HangerRule { Category = "Pipe", HangerSource = "DirectShape", DirectShapeId = "clevis-4" });
            // Settings are stored as JSON through HangerSettingsStorage inside a transaction. The
            // probe reads them back from the document.
            InTransaction(doc, () => { HangerSettingsStorage.Write(doc, Newtonsoft.Json.JsonConvert.SerializeObject(settings)); return 0; });
            Assert.Equal((true, true), HangerAutoPlaceProbe.For(doc));
            // Removing the only added DirectShape rule flips the second value to false while
            // AutoPlaceEnabled keeps the first true.
            settings.Rules.RemoveAt(settings.Rules.Count - 1);
            InTransaction(doc, () => { HangerSettingsStorage.Write(doc, Newtonsoft.Json.JsonConvert.SerializeObject(settings)); return 0; });
            Assert.Equal((true, false), HangerAutoPlaceProbe.For(doc));
        }

        [Fact]
        public void TheHangerCatalogKeepsOneEntryPerShapeIdWhateverItsCase()
        {
            var catalog = new HangerCatalog();
            // Upsert matches ShapeId without regard to case, so the "clevis" entry replaces
            // "CLEVIS" and its Source becomes "user".
            catalog.Upsert(new HangerCatalogEntry { ShapeId = "CLEVIS", Category = "Pipe", Source = "fab" });
            catalog.Upsert(new HangerCatalogEntry { ShapeId = "clevis", Category = "Pipe", Source = "user" });
            // An entry with an empty ShapeId is not kept, which leaves two entries: the clevis and
            // the trapeze.
            catalog.Upsert(new HangerCatalogEntry { ShapeId = "", Category = "Pipe" });
            catalog.Upsert(new HangerCatalogEntry { ShapeId = "TRAPEZE", Category = "Duct", Source = "fab" });
            Assert.Equal("user", catalog.FindById("Clevis").Source);
            Assert.Equal(2, catalog.Entries.Count);
            Assert.Single(catalog.ByCategory("pipe"));
            // Category and source matches also ignore case. RemoveBySource("FAB") removes only the
            // trapeze, because the clevis now has source "user".
            Assert.Equal(1, catalog.RemoveBySource("FAB"));
            // The trapeze is already gone, so Remove returns false.
            Assert.False(catalog.Remove("TRAPEZE"));
            Assert.Null(catalog.FindById("nothing"));
        }

        // A design elbow (family Elbow, type Std) in piping system 20, and a fabrication service holding a 90° elbow button.
        const string FabConfig = @"{ ""fabrication"": { ""name"": ""Cfg"", ""services"": [ { ""id"": 1, ""name"": ""Plumbing"", ""palettes"": [ { ""name"": ""Fittings"", ""buttons"": [
            { ""name"": ""90 Elbow"", ""conditions"": [ { ""description"": ""All"", ""lower"": 0.0, ""upper"": 100.0 } ], ""part"": { ""category"": ""OST_FabricationPipework"",
              ""connectors"": [ { ""id"": 0, ""origin"": [0, 0, 0], ""direction"": [-1, 0, 0], ""radius"": 0.1667 }, { ""id"": 1, ""origin"": [0.5, 0.5, 0], ""direction"": [0, 1, 0], ""radius"": 0.1667 } ] } } ] } ] } ] } }";
        /// <summary>
        /// Element ids 3, 4 and 5 here are the elbow's family, its type and the instance. The elbow
        /// sits at (10, 0, 5) with 4" connectors 0.5 ft along −X and +Y.
        /// </summary>
        const string Elbow = @"{ ""id"": 20, ""class"": ""PipingSystem"", ""name"": ""DCW 1"" },
            { ""id"": 3, ""class"": ""Family"", ""name"": ""Elbow"" },
            { ""id"": 4, ""class"": ""FamilySymbol"", ""name"": ""Std"", ""category"": ""OST_PipeFitting"", ""data"": { ""family"": 3 } },
            { ""id"": 5, ""class"": ""FamilyInstance"", ""name"": ""E"", ""category"": ""OST_PipeFitting"", ""type"": 4, ""level"": 2, ""location"": { ""point"": [10, 0, 5] }, ""data"": { ""system"": 20 },
              ""connectors"": [ { ""id"": 0, ""origin"": [9.5, 0, 5], ""direction"": [-1, 0, 0], ""radius"": 0.1667 }, { ""id"": 1, ""origin"": [10, 0.5, 5], ""direction"": [0, 1, 0], ""radius"": 0.1667 } ] }";
        /// <summary>
        /// The pipe is 1 ft long at z = 9. With withConfig true the fabrication configuration goes
        /// into the model's info object, and false leaves the project without one.
        /// </summary>
        static Document ElbowModel(bool withConfig) => Model(Elbow, "0, 0, 9", "1, 0, 9", withConfig ? FabConfig : "{}");
        /// <summary>
        /// An expression-bodied property, so each read returns a new mapping. The test that sets
        /// ServiceId to 9 cannot affect the others.
        /// </summary>
        static PartMapping ElbowMapping => new PartMapping { FamilyName = "Elbow", TypeName = "Std", ServiceId = 1, ServiceName = "Plumbing" };
        static List<FabricationPart> FabParts(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>().ToList();

        [Fact]
        public void ConvertElementsRunsTheConversionPipelineAndReplacesTheDesignPart()
        {
            var doc = ElbowModel(true);
            // The Tee mapping matches no element and becomes a warning, while the Elbow mapping
            // converts.
            var mappings = new List<PartMapping> { ElbowMapping, new PartMapping { FamilyName = "Tee", TypeName = "Std", ServiceId = 1 } };
            var result = InTransaction(doc, () => new FabricationMapperService(doc).ConvertElements(mappings, new PipelineSettings()));
            Assert.Equal(1, result.TotalConverted);
            Assert.Equal(0, result.TotalFailed);
            Assert.Equal("No element of this family and type was found.", result.WarningsSnapshot.Single().Item2);
            // The new fabrication part takes the button's name and the design elbow's location
            // point (10, 0, 5). The design elbow is deleted.
            var part = FabParts(doc).Single();
            Assert.Equal("90 Elbow", part.Name);
            Assert.True(new XYZ(10, 0, 5).IsAlmostEqualTo(((LocationPoint)part.Location).Point));
            Assert.Null(E(doc, 5));
        }

        [Fact]
        public void GhostingWithoutAnActiveViewKeepsTheDesignPart()
        {
            var doc = ElbowModel(true);
            // GhostOriginalsInsteadOfDelete is set with no active view in the test. The elbow is
            // converted and the design part stays.
            var result = InTransaction(doc, () => new FabricationMapperService(doc).ConvertElements(new[] { ElbowMapping }, new PipelineSettings { GhostOriginalsInsteadOfDelete = true }));
            Assert.Equal(1, result.TotalConverted);
            Assert.Single(FabParts(doc));
            Assert.NotNull(E(doc, 5));
        }

        [Fact]
        public void WithoutAMatchingServiceThePipelineLeavesTheDesignPartAndCountsAFailure()
        {
            var doc = ElbowModel(true);
            var mapping = ElbowMapping;
            // Service id 9 matches no service in the configuration.
            mapping.ServiceId = 9;
            // Settings are passed as null here. The call still returns a result that counts the
            // failure against element 5.
            var result = InTransaction(doc, () => new FabricationMapperService(doc).ConvertElements(new[] { mapping }, null));
            Assert.Equal(0, result.TotalConverted);
            Assert.Equal(1, result.TotalFailed);
            Assert.StartsWith("Element 5: ", result.ErrorsSnapshot.Single().Item2);
            Assert.NotNull(E(doc, 5));
            Assert.Empty(FabParts(doc));
        }

        [Fact]
        public void SystemPreflightPassesTheMappedElbowAndFullConvertTurnsItIntoFabrication()
        {
            var doc = ElbowModel(true);
            // As the hub's system-converter routes call them: resolve the system, preflight it, convert the report.
            var scope = new SystemScopeResolver(doc).Resolve(new ElementId(20));
            Assert.Equal("Pipe", scope.Domain);
            // With the mapping and the configuration present, preflight blocks nothing and lists
            // elbow 5 as clean.
            var report = new ConversionPreflightService(doc, new FabricationMapperService(doc)).Run(scope, new List<PartMapping> { ElbowMapping });
            Assert.Equal(0, report.BlockCount);
            Assert.Equal(new long[] { 5 }, report.CleanIds);
            // The full convert takes the preflight report and replaces the design elbow with one
            // fabrication part, with no blocking finding.
            var converted = new FullSystemConverterService(doc).Convert(report, new FullSystemConvertOptions());
            Assert.Equal(1, converted.Converted);
            Assert.Null(E(doc, 5));
            Assert.Single(FabParts(doc));
            Assert.DoesNotContain(converted.Findings, f => f.Severity == FindingSeverity.Block);
        }

        [Fact]
        public void PreflightAndConvertRefuseAProjectWithoutAFabricationConfiguration()
        {
            var doc = ElbowModel(false);
            var scope = new SystemScopeResolver(doc).Resolve(new ElementId(20));
            // Without a configuration, preflight records a blocking NoFabConfig finding.
            var report = new ConversionPreflightService(doc, new FabricationMapperService(doc)).Run(scope, new List<PartMapping> { ElbowMapping });
            Assert.Contains(report.Findings, f => f.Code == FindingCode.NoFabConfig && f.Severity == FindingSeverity.Block);
            // Null options are passed. The convert refuses, converts nothing and leaves elbow 5 in
            // place.
            var converted = new FullSystemConverterService(doc).Convert(report, null);
            Assert.Equal(0, converted.Converted);
            Assert.Contains(converted.Findings, f => f.Code == FindingCode.NoFabConfig && f.Message.EndsWith("conversion refused."));
            Assert.NotNull(E(doc, 5));
        }

        [Fact]
        public void FullConvertRefusesAReportTakenWithoutConfigurationOnceOneIsLoadedAndConvertsNothingWhenAllIsExcluded()
        {
            var doc = ElbowModel(true);
            var scope = new SystemScopeResolver(doc).Resolve(new ElementId(20));
            var clean = new ConversionPreflightService(doc, new FabricationMapperService(doc)).Run(scope, new List<PartMapping> { ElbowMapping });
            // Excluding the only clean id leaves nothing to convert, and the last finding says so.
            var none = new FullSystemConverterService(doc).Convert(clean, new FullSystemConvertOptions { ExcludeIds = new HashSet<long> { 5 } });
            Assert.Equal("Nothing to convert: every convertible element is blocked or excluded.", none.Findings.Last().Message);
            // The stale report comes from a second document without a configuration but uses the
            // first document's scope. Only its NoFabConfig finding is kept.
            var stale = new ConversionPreflightService(ElbowModel(false), new FabricationMapperService(doc)).Run(scope, new List<PartMapping> { ElbowMapping });
            stale.Findings.RemoveAll(f => f.Code != FindingCode.NoFabConfig);
            // Converting that report on the document that does have a configuration yields
            // ConfigChangedSincePreflight, and elbow 5 stays.
            Assert.Contains(new FullSystemConverterService(doc).Convert(stale, null).Findings, f => f.Code == FindingCode.ConfigChangedSincePreflight);
            Assert.NotNull(E(doc, 5));
        }

        // A 24" x 12" fabrication duct main at z = 11 along X and a diffuser 2.5 ft below it; the supply service's round buttons.
        static Document DropModel(string straightButton)
        {
            // Builds one round duct button. A button whose extra JSON mentions "tap" gets an inlet
            // facing +Z, and any other faces −X. The outlet origin and direction are spliced in
            // from the third argument.
            string Round(string name, string extra, string outlet) => @"{ ""name"": """ + name + @""", ""part"": { ""category"": ""OST_FabricationDuctwork"", " + extra + @"""connectors"": [
                { ""id"": 0, ""origin"": [0, 0, 0], ""direction"": [" + (extra.Contains("tap") ? "0, 0, 1" : "-1, 0, 0") + @"], ""radius"": 0.3333, ""domain"": ""DomainHvac"" },
                { ""id"": 1, ""origin"": [" + outlet + @"], ""radius"": 0.3333, ""domain"": ""DomainHvac"" } ] } }";
            // Three buttons: a conical tap whose outlet is 0.5 ft below pointing down, a straight
            // of the given name with a 1 ft Length whose outlet is on +X, and a 90° elbow.
            string buttons = string.Join(", ", Round("Conical Tap", @"""tap"": true, ", @"0, 0, -0.5], ""direction"": [0, 0, -1"),
                Round(straightButton, @"""straight"": true, ""dimensions"": { ""Length"": 1.0 }, ", @"1, 0, 0], ""direction"": [1, 0, 0"),
                Round("90 Elbow", "", @"0.5, 0.5, 0], ""direction"": [0, 1, 0"));
            // The main's connectors are 2 ft wide and 1 ft high, so a main centred at z = 11 has
            // its underside at z = 10.5.
            const string Main = @"""shape"": ""Rectangular"", ""width"": 2.0, ""height"": 1.0, ""domain"": ""DomainHvac""";
            return ModelJobTests.Open(@"{ ""info"": { ""fabrication"": { ""name"": ""Cfg"", ""services"": [ { ""id"": 1, ""name"": ""Supply"", ""palettes"": [ { ""name"": ""Round"", ""buttons"": [ " + buttons + @" ] } ] } ] } },
              ""elements"": [ " + Levels + @",
                { ""id"": 5, ""class"": ""FamilyInstance"", ""name"": ""Diffuser"", ""category"": ""OST_DuctTerminal"", ""level"": 2, ""location"": { ""point"": [5, 0, 8] },
                  ""connectors"": [ { ""id"": 0, ""origin"": [5, 0, 8.5], ""direction"": [0, 0, 1], ""radius"": 0.3333, ""domain"": ""DomainHvac"" } ] },
                { ""id"": 6, ""class"": ""FabricationPart"", ""name"": ""Main"", ""category"": ""OST_FabricationDuctwork"", ""level"": 2, ""location"": { ""curve"": [[0, 0, 11], [20, 0, 11]] }, ""data"": { ""kind"": ""straight"", ""service"": 1 },
                  ""connectors"": [ { ""id"": 0, ""origin"": [0, 0, 11], ""direction"": [-1, 0, 0], " + Main + @" }, { ""id"": 1, ""origin"": [20, 0, 11], ""direction"": [1, 0, 0], " + Main + @" } ] } ] }");
        }

        /// <summary>
        /// Answers the interactive picks through Console.In and restores the original reader even
        /// when RunInteractive throws.
        /// </summary>
        static TerminalDropRouteService.RouteResult Drop(Document doc)
        {
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc);
            TextReader input = Console.In;
            // The picks as a user makes them: the diffuser, the tap point on the main's underside, then Esc.
            Console.SetIn(new StringReader("5\n6 5,0,10.5\n\n"));
            try { return new TerminalDropRouteService(doc).RunInteractive(ui.ActiveUIDocument, new TerminalDropRouteService.Options()); }
            finally { Console.SetIn(input); }
        }

        [Fact]
        public void TerminalDropTapsTheMainAndRunsRigidDuctDownToTheDiffuser()
        {
            var doc = DropModel("Spiral Duct");
            // One terminal is processed and one route created with no failures. The parts are the
            // tap first and then the straight.
            var result = Drop(doc);
            Assert.Equal((1, 1, 0), (result.TerminalsProcessed, result.RoutesCreated, result.Failed));
            Assert.Equal(new[] { "Conical Tap", "Spiral Duct" }, result.CreatedPartIds.Select(id => doc.GetElement(id).Name));
            var straight = (FabricationPart)doc.GetElement(result.CreatedPartIds[1]);
            // The straight's connector origins are sorted by Z, so ends[0] is the lower end.
            var ends = straight.ConnectorManager.Connectors.Cast<Connector>().Select(c => c.Origin).OrderBy(p => p.Z).ToList();
            // The lower end meets the diffuser connector at (5, 0, 8.5). The upper end stays at x
            // = 5 between the diffuser and the main's underside at 10.5.
            Assert.True(new XYZ(5, 0, 8.5).IsAlmostEqualTo(ends[0]), "the runout ends at the diffuser's connector: " + ends[0]);
            Assert.Equal(5, ends[1].X, 6);
            Assert.True(ends[1].Z < 10.5 + 1e-6 && ends[1].Z > 8.5);
        }

        [Fact]
        public void TerminalDropRollsBackATerminalItCannotFinishAndSaysWhichButtonIsMissing()
        {
            // The only straight button is named "Rectangular Straight", so the service's round
            // buttons offer no straight.
            var doc = DropModel("Rectangular Straight");
            var result = Drop(doc);
            // The terminal counts as failed with no parts reported. FabParts shows only the main,
            // so the tap made before the failure is not kept either.
            Assert.Equal((1, 0, 1), (result.TerminalsProcessed, result.RoutesCreated, result.Failed));
            Assert.Empty(result.CreatedPartIds);
            Assert.StartsWith("Terminal 5: FAIL: no round straight button in service 'Supply'.", result.Warnings[0]);
            Assert.Single(FabParts(doc));
        }

        // Two straight fabrication pipes (piping ends facing apart) on a floor plan, and a pipework tag family.
        static Document TagModel()
        {
            // Builds a straight fabrication pipe along X at z = 9 with 4" piping connectors facing
            // away from each other at both ends.
            string Part(int id, double x0, double x1) => @"{ ""id"": " + id + @", ""class"": ""FabricationPart"", ""name"": ""Pipe"", ""category"": ""OST_FabricationPipework"", ""level"": 2,
                ""location"": { ""curve"": [[" + x0 + @", 0, 9], [" + x1 + @", 0, 9]] }, ""data"": { ""kind"": ""straight"", ""service"": 1 },
                ""connectors"": [ { ""id"": 0, ""origin"": [" + x0 + @", 0, 9], ""direction"": [-1, 0, 0], ""radius"": 0.1667, ""domain"": ""DomainPiping"" },
                    { ""id"": 1, ""origin"": [" + x1 + @", 0, 9], ""direction"": [1, 0, 0], ""radius"": 0.1667, ""domain"": ""DomainPiping"" } ] }";
            // Part 10 spans x 0 to 10 and part 11 spans x 20 to 30. View 30 is a plan on L1 at
            // scale 48, and view 31 is a 3D view.
            return ModelJobTests.Open(@"{ ""info"": { ""fabrication"": { ""name"": ""Cfg"", ""services"": [ { ""id"": 1, ""name"": ""Plumbing"" } ] } }, ""elements"": [ " + Levels + @",
                { ""id"": 30, ""class"": ""ViewPlan"", ""name"": ""L1 Plan"", ""level"": 2, ""data"": { ""viewType"": ""FloorPlan"", ""scale"": 48 } },
                { ""id"": 31, ""class"": ""View3D"", ""name"": ""3D"", ""data"": { ""viewType"": ""ThreeD"" } },
                { ""id"": 4, ""class"": ""Family"", ""name"": ""FF Pipe Tag"" },
                { ""id"": 5, ""class"": ""FamilySymbol"", ""name"": ""Size"", ""category"": ""OST_FabricationPipeworkTags"", ""data"": { ""family"": 4 } },
                " + Part(10, 0, 10) + ", " + Part(11, 20, 30) + " ] }");
        }

        /// <summary>
        /// Applies a preset naming the tag family (default "FF Pipe Tag"), type "Size" and service
        /// 1 to parts 10 and 11 in the given view, inside a committed transaction.
        /// </summary>
        static FabTagPlacementService.Result ApplyPreset(Document doc, long viewId, string family = "FF Pipe Tag") =>
            InTransaction(doc, () => new FabTagPlacementService(doc).ApplyPreset((View)E(doc, viewId), new List<ElementId> { new ElementId(10), new ElementId(11) },
                new FabTagPreset { Family = family, Type = "Size", Service = 1 }));

        [Fact]
        public void ATagPresetTagsEachSelectedPartAboveItOnceOnly()
        {
            var doc = TagModel();
            var result = ApplyPreset(doc, 30);
            Assert.Equal((2, "Size"), (result.Tagged, result.ChosenType));
            var tags = new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().OrderBy(t => t.TagHeadPosition.X).ToList();
            // Sorted by head X, the tags point at parts 10 and 11 in that order, with heads at the
            // midpoints x = 5 and x = 25.
            Assert.Equal(new long[] { 10, 11 }, tags.Select(t => t.GetTaggedLocalElementIds().Single().Value));
            Assert.Equal(new double[] { 5, 25 }, tags.Select(t => Math.Round(t.TagHeadPosition.X, 6)));
            // Each head Y exceeds 0.1667 ft, the pipes' connector radius, so the head clears the
            // pipe.
            Assert.All(tags, t => Assert.True(t.TagHeadPosition.Y > 0.1667, "the head sits above the pipe"));
            // Reapplying the preset tags nothing and counts both parts as duplicates.
            var again = ApplyPreset(doc, 30);
            Assert.Equal((0, 2), (again.Tagged, again.SkippedDuplicates));
        }

        [Fact]
        public void ATagPresetNeedsATaggableViewAndItsTagFamily()
        {
            var doc = TagModel();
            // The unlocked 3D view and the missing family each produce a Warning instead of an
            // exception.
            Assert.Equal("Lock the 3D view (Save Orientation and Lock View) before tagging in it.", ApplyPreset(doc, 31).Warning);
            Assert.Equal("Tag family 'Missing Tag' is not loaded in this model.", ApplyPreset(doc, 30, "Missing Tag").Warning);
            // A null selection with an empty preset throws, outside any transaction. No tags exist
            // after all three attempts.
            Assert.Throws<InvalidOperationException>(() => new FabTagPlacementService(doc).ApplyPreset((View)E(doc, 30), null, new FabTagPreset()));
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).ToElements());
        }

        [Fact]
        public void AssemblySheetDesignerLoadsAssembliesAndMeasuresTitleBlocksWithoutChangingTheModel()
        {
            // Two instances of one spool type, only the first holding members; one 36" x 24" title block.
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [ " + Levels + @",
                { ""id"": 3, ""class"": ""Family"", ""name"": ""TB"" },
                { ""id"": 4, ""class"": ""FamilySymbol"", ""name"": ""24x36"", ""category"": ""OST_TitleBlocks"", ""data"": { ""family"": 3, ""width"": 3.0, ""height"": 2.0 } },
                { ""id"": 20, ""class"": ""AssemblyInstance"", ""name"": ""SP-1"" },
                { ""id"": 21, ""class"": ""AssemblyInstance"", ""name"": ""SP-1"" },
                { ""id"": 10, ""class"": ""FabricationPart"", ""name"": ""Pipe"", ""category"": ""OST_FabricationPipework"", ""assembly"": 20, ""location"": { ""curve"": [[0, 0, 9], [10, 0, 9]] } } ] }");
            // The fabrication pipe 10 is selected, and it is a member of assembly 20 only.
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc);
            ui.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(10) });
            // Element count before Load, compared afterward to show loading changes nothing in the
            // model.
            int before = new FilteredElementCollector(doc).ToElements().Count;
            var loaded = AssemblySheetService.Load(ui.ActiveUIDocument);
            Assert.True((bool)loaded["ok"], (string)loaded["error"]);
            // Each assembly reads as name with id, member count, selected, canCreateViews.
            // Instance 20 has one member and is selected. Instance 21 of the same type has none,
            // cannot create views, and its reason names the other instance.
            Assert.Equal(new[] { "SP-1 (20)|1|True|True", "SP-1 (21)|0|False|False" },
                loaded["assemblies"].Select(a => (string)a["name"] + "|" + a["memberCount"] + "|" + a["selected"] + "|" + a["canCreateViews"]));
            Assert.StartsWith("Another instance of this assembly type owns", (string)loaded["assemblies"][1]["reason"]);
            var block = loaded["titleBlocks"].Single();
            // The title block type reports its width and height in feet, 3.0 by 2.0, under the
            // name "Family : Type".
            Assert.Equal(("TB : 24x36", 3.0, 2.0), ((string)block["name"], (double)block["widthFt"], (double)block["heightFt"]));
            Assert.Equal(before, new FilteredElementCollector(doc).ToElements().Count);
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElements());
            // A create needs the current session and an accepted preview.
            Assert.Equal("The project or designer session changed. Reload the assembly sheet designer.",
                (string)AssemblySheetService.Create(ui.ActiveUIDocument, new JObject { ["sessionId"] = "old" })["error"]);
            Assert.StartsWith("This preview is no longer current.",
                (string)AssemblySheetService.Create(ui.ActiveUIDocument, new JObject { ["sessionId"] = loaded["sessionId"], ["previewId"] = "none" })["error"]);
        }

        [Fact]
        public void SlabClashScanSleevesVerticalFabricationRisersNearThePickedLevel()
        {
            // A fabrication riser at (3, 3) runs from z 5 to 15 beside the design pipe at (0, 0).
            // Both pass through the slab.
            var doc = Model(Slab + @", { ""id"": 9, ""class"": ""FabricationPart"", ""name"": ""Riser"", ""category"": ""OST_FabricationPipework"", ""level"": 2,
                ""location"": { ""curve"": [[3, 3, 5], [3, 3, 15]] }, ""data"": { ""kind"": ""straight"" },
                ""connectors"": [ { ""id"": 0, ""origin"": [3, 3, 5], ""radius"": 0.1667 }, { ""id"": 1, ""origin"": [3, 3, 15], ""radius"": 0.1667 } ] }", "0, 0, 5", "0, 0, 15");
            var svc = new SleeveService(doc);
            // An invalid level id is rejected with a message asking for a level.
            Assert.Contains("Pick a level", Assert.Throws<InvalidOperationException>(() => InTransaction(doc, () => svc.PlaceSlabClashSleeves(ElementId.InvalidElementId, false))).Message);
            // Only the fabrication riser is scanned; the design pipe beside it is left alone.
            var box = doc.GetElement(InTransaction(doc, () => svc.PlaceSlabClashSleeves(new ElementId(3), false)).Single()).get_BoundingBox(null);
            // Scanning at L2 (id 3) gives one sleeve, centred on the fabrication riser at (3, 3).
            Assert.Equal((3.0, 3.0), (Math.Round((box.Min.X + box.Max.X) / 2, 3), Math.Round((box.Min.Y + box.Max.Y) / 2, 3)));
        }

        [Fact]
        public void StrutWidthIsReadFromTheSideItIsWrittenTo()
        {
            // A strut hanger whose main connector is 1 ft wide and 1.5 ft tall.
            var doc = ModelJobTests.Open(CommandJobTests.Model(@"{ ""id"": 7, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""location"": { ""point"": [0, 0, 9] },
                ""data"": { ""kind"": ""hanger"", ""rods"": [ { ""end"": [-0.5, 0, 12], ""bearerExtension"": 0.25 }, { ""end"": [0.5, 0, 12], ""bearerExtension"": 0.25 } ] },
                ""connectors"": [ { ""id"": 0, ""origin"": [0, 0, 9], ""shape"": ""Rectangular"", ""width"": 1.0, ""height"": 1.5 } ] }"));
            var hanger = (FabricationPart)doc.GetElement(new ElementId(7));
            // SetStrutWidth(hanger, 1.5, 1.0) returns true on the connector that starts at 1 ft
            // wide and 1.5 ft high. Afterwards width and height both read 1.5.
            Assert.True(InTransaction(doc, () => StrutHangerAdjuster.SetStrutWidth(hanger, 1.5, 1.0)));
            var main = hanger.ConnectorManager.Connectors.Cast<Connector>().Single();
            Assert.Equal((1.5, 1.5), (main.Width, main.Height));
        }

        [Fact]
        public void RodExtensionMeasuresToTheFloorAboveNotTheHangersOwnBody()
        {
            // A generic-model clevis hanger at z = 9 whose body reaches 9.3, and a slab whose underside is at 12.
            var doc = ModelJobTests.Open(CommandJobTests.Model(
                @"{ ""id"": 2, ""class"": ""View3D"", ""name"": ""3D"", ""data"": { ""viewType"": ""ThreeD"" } }",
                @"{ ""id"": 3, ""class"": ""Floor"", ""category"": ""OST_Floors"", ""bbox"": { ""min"": [-5.0, -5.0, 12.0], ""max"": [5.0, 5.0, 13.0] } }",
                @"{ ""id"": 4, ""class"": ""Family"", ""name"": ""Clevis Hanger"" }, { ""id"": 5, ""class"": ""FamilySymbol"", ""name"": ""Std"", ""category"": ""OST_GenericModel"", ""data"": { ""family"": 4 } }",
                @"{ ""id"": 6, ""class"": ""FamilyInstance"", ""category"": ""OST_GenericModel"", ""type"": 5, ""location"": { ""point"": [0.0, 0.0, 9.0] },
                    ""bbox"": { ""min"": [-0.25, -0.25, 8.8], ""max"": [0.25, 0.25, 9.3] }, ""parameters"": { ""Rod Length"": 1.0 } }"));
            // The hanger is at z = 9 and the slab underside at 12, so the new rod length is 12 − 9
            // = 3.0. The hanger's own box top at 9.3 would give 2.7.
            var update = InTransaction(doc, () => new RodExtensionService(doc).RecalculateAll(0.5, 10.0, 0.0)).Single();
            Assert.Equal("Updated", update.Status);
            Assert.Equal(3.0, update.NewLength, 6);
        }

        [Fact]
        public void TheShapeResolverTakesDuctRulesForAFabricationDuctOfAnyService()
        {
            var doc = ModelJobTests.Open(@"{ ""info"": { ""fabrication"": { ""name"": ""Cfg"", ""services"": [ { ""id"": 1, ""name"": ""Supply Air"" } ] } }, ""elements"": [
                { ""id"": 6, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationDuctwork"", ""location"": { ""curve"": [[0, 0, 11], [10, 0, 11]] }, ""data"": { ""kind"": ""straight"", ""service"": 1 } } ] }");
            var settings = new HangerSettings();
            // The default rules are cleared so only one pipe rule and one duct rule, both spanning
            // 0 to 100 inches, can match.
            settings.Rules.Clear();
            settings.Rules.Add(new HangerRule { Category = "Pipe", MinSizeInches = 0, MaxSizeInches = 100, FabSupportButtonName = "Pipe Clevis" });
            settings.Rules.Add(new HangerRule { Category = "Duct", MinSizeInches = 0, MaxSizeInches = 100, FabSupportButtonName = "Duct Strap" });
            var catalog = new HangerCatalog();
            catalog.Entries.Add(new HangerCatalogEntry { ShapeId = "FAB_PIPE", FabButtonName = "Pipe Clevis" });
            catalog.Entries.Add(new HangerCatalogEntry { ShapeId = "FAB_DUCT", FabButtonName = "Duct Strap" });
            // The duct is in a service named "Supply Air", and the Duct rule still applies. Its
            // button "Duct Strap" maps through the catalog to shape FAB_DUCT.
            Assert.Equal("FAB_DUCT", HangerShapeResolver.Resolve(10, doc.GetElement(new ElementId(6)), catalog, settings).AttachmentShapeId);
        }
    }
}
