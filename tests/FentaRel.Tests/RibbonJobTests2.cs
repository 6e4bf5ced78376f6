/*
 * Runs ribbon commands and the services behind them against models opened from JSON text, then
 * checks results, printed text, model state and saved files. Each command run sets the selection,
 * feeds the dialog answers through Console.In and, through WhenShown and WithDialog, hands one
 * registered action the WinForms dialog with a matching title. Every run happens on the thread
 * queue shared through CommandJobTests.RevitThreadWork. WhenShown must be called before the run
 * whose dialog it targets, because WithDialog takes the registration and clears it. Helpers that
 * touch user files snapshot their bytes first, then restore the file or delete it if it did not
 * exist.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using Xunit;

namespace FentaRel.Tests
{
    // The commands open WinForms dialogs on the Xvfb display and keep user files (settings, the hanger catalog)
    // as they were; they run alone, so no other test makes forms or reads those files meanwhile.
    [CollectionDefinition(nameof(RibbonJobTests2), DisableParallelization = true)]
    public class RibbonJobs2RunAlone { }

    /// <summary>
    /// Joins the non-parallel collection defined above, so tests that set the static dialog
    /// registration or rewrite shared files never overlap.
    /// </summary>
    [Collection(nameof(RibbonJobTests2))]
    public class RibbonJobTests2
    {
        /// <summary>
        /// Wraps the given element JSON fragments in a model with an empty info object. With no
        /// arguments it yields a model with an empty elements array.
        /// </summary>
        static string Model(params string[] elements) => @"{ ""info"": {}, ""elements"": [ " + string.Join(", ", elements) + " ] }";

        /// <summary>
        /// Looks an element up by its numeric id. The tests rely on it returning null for a deleted
        /// element, as the orphan cleanup checks do.
        /// </summary>
        static Element Get(Document doc, long id) => doc.GetElement(new ElementId(id));

        // Runs a command as the stand-in host does: the selection set first, answers to dialogs on standard input.
        static Result Run(IExternalCommand command, Document doc, string answers, out string message, params long[] selected)
        {
            // The UIApplication is built on the document's own application so that Activate
            // returns a UI document for this model.
            var ui = new UIApplication(doc.Application);
            // The selection must be set before the command runs, because commands such as Spawn
            // Hanger read their hosts from it.
            ui.Activate(doc).Selection.SetElementIds(selected.Select(id => new ElementId(id)).ToList());
            // Console.In is saved so the finally block can restore it even when the command
            // throws. A later test would otherwise read leftover answers.
            var input = System.Console.In;
            // Each line of answers serves one prompt in turn. For example, "Yes\ny\n\n" gives
            // three answers followed by an empty line.
            System.Console.SetIn(new StringReader(answers));
            try
            {
                // The command reports its message through a ref parameter. The local is copied to
                // the out parameter only after the command returns.
                string said = null;
                // The command is wrapped in WithDialog so it runs on the shared UI thread and any
                // registered dialog action can fire while it blocks.
                var result = WithDialog(() => command.Execute(new ExternalCommandData { Application = ui }, ref said, new ElementSet()));
                message = said;
                return result;
            }
            finally { System.Console.SetIn(input); }
        }

        // Revit runs commands and owns their windows on one UI thread; WinForms under Mono wants the same, so the
        // commands (and the dialogs they open) run on one thread here.
        static readonly System.Collections.Concurrent.BlockingCollection<System.Action> RevitThread = CommandJobTests.RevitThreadWork;

        /// <summary>
        /// Holds the pending dialog registration from WhenShown. A null title means no dialog
        /// action is waiting.
        /// </summary>
        static string _dialogTitle;
        /// <summary>
        /// The action for the pending dialog. WithDialog only starts its polling timer when this is
        /// non-null.
        /// </summary>
        static System.Action<System.Windows.Forms.Form> _dialogAct;

        // Acts on the WinForms dialog with the given title once the next command shows it (on the Xvfb display).
        static void WhenShown(string title, System.Action<System.Windows.Forms.Form> act)
        {
            // Overwrites any earlier registration that was never consumed, so only the latest
            // WhenShown call applies to the next run.
            _dialogTitle = title;
            _dialogAct = act;
        }

        // Runs the job on the Revit thread, watching for the awaited dialog until the job ends.
        static T WithDialog<T>(System.Func<T> job)
        {
            // The registration is copied into locals and the statics are cleared before queuing. A
            // later run cannot then act on this dialog, and this job keeps its own title even if
            // another WhenShown follows.
            string title = _dialogTitle;
            var act = _dialogAct;
            _dialogTitle = null;
            _dialogAct = null;
            T result = default(T);
            System.Exception error = null;
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                // The work goes onto the shared queue, which runs one item at a time on the UI
                // thread. The calling test thread blocks on the event until it finishes.
                RevitThread.Add(() =>
                {
                    try
                    {
                        // A WinForms timer fires on the thread that pumps messages, so its Tick
                        // runs inside the modal loop of whatever dialog the job opens. Every 50 ms
                        // it checks for the awaited form.
                        using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
                        {
                            // Each tick scans the open forms for a visible one whose Text equals
                            // the registered title exactly. A form with a different title, or one
                            // not yet shown, is ignored.
                            timer.Tick += (s, e) =>
                            {
                                // Requiring Visible keeps the action from running against a form
                                // that exists but has not appeared yet.
                                var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Text == title && f.Visible);
                                if (form == null) return;
                                // The timer is stopped before acting, so the action runs at most
                                // once even if the form stays open.
                                timer.Stop();
                                // The action usually clicks a button that closes the dialog, which
                                // lets the command continue and job() return.
                                act(form);
                            };
                            // With no registered action no timer runs, so a dialog the job opens
                            // would wait for input that never comes.
                            if (act != null) timer.Start();
                            result = job();
                        }
                    }
                    catch (System.Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                // Blocks the test thread until the queued work has run, whether it ended normally
                // or threw.
                done.Wait();
            }
            // An exception from the UI thread is rethrown here with its original stack trace, so
            // the test fails with the command's own error rather than a wrapper.
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>
        /// Collects controls of type T in depth-first pre-order: each child, then its descendants,
        /// then the next child. The tests index into this array (for example boxes[0], [1], [2]),
        /// so the order of controls on a dialog matters to them.
        /// </summary>
        static T[] All<T>(System.Windows.Forms.Control parent) where T : System.Windows.Forms.Control =>
            parent.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToArray();

        /// <summary>
        /// Clicks the first button, in the order All returns, whose text matches exactly. First
        /// throws if no such button exists, which fails the test inside the dialog action.
        /// </summary>
        static void Click(System.Windows.Forms.Form form, string button) => All<System.Windows.Forms.Button>(form).First(b => b.Text == button).PerformClick();

        // Runs a command as Run does and gives what its dialogs printed.
        static string Shown(IExternalCommand command, Document doc, out Result result, params long[] selected)
        {
            // Console.Out is swapped so the text the command's dialogs write ends up in the
            // StringWriter. The finally block restores the original writer.
            var output = System.Console.Out;
            var printed = new StringWriter();
            System.Console.SetOut(printed);
            // Two empty answers are supplied, enough for the prompts these commands read after
            // printing. The command's message is dropped; only the printed text and the result are
            // returned.
            try { result = Run(command, doc, "\n\n", out string message, selected); }
            finally { System.Console.SetOut(output); }
            // Returns everything printed during the run, including any "\r" characters, which some
            // callers strip before matching.
            return printed.ToString();
        }

        /// <summary>
        /// Builds a straight element along the x axis at height z. It has two connectors of radius
        /// 0.1 ft (2.4 in across) pointing outward at each end. extra is spliced in before
        /// "location", so it must end with a comma. link0 and link1 are appended inside the
        /// connector objects and must start with a comma. For example, Straight(10, ..., 0, 10, 9)
        /// yields a curve from (0, 0, 9) to (10, 0, 9).
        /// </summary>
        static string Straight(long id, string cls, string category, double x0, double x1, double z, string extra = "", string link0 = "", string link1 = "") =>
            $@"{{ ""id"": {id}, ""class"": ""{cls}"", ""category"": ""{category}"", {extra}
                ""location"": {{ ""curve"": [[{x0}, 0, {z}], [{x1}, 0, {z}]] }},
                ""connectors"": [ {{ ""id"": 0, ""origin"": [{x0}, 0, {z}], ""direction"": [-1, 0, 0], ""radius"": 0.1{link0} }},
                                  {{ ""id"": 1, ""origin"": [{x1}, 0, {z}], ""direction"": [1, 0, 0], ""radius"": 0.1{link1} }} ] }}";

        // ---------------- Tag Fab Parts ----------------

        // A floor plan (or the given active view) with a pipework tag type; fab pipes 10 (10 ft, level), 11 (vertical) and 12 (6 in long).
        static Document TagModel(string view = @"""class"": ""ViewPlan"", ""data"": { ""viewType"": ""FloorPlan"" }") => ModelJobTests.Open(
            @"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""Plumbing"" } ] } }, ""activeView"": 30, ""elements"": [
                { ""id"": 30, ""name"": ""View"", " + view + @" },
                { ""id"": 4, ""class"": ""Family"", ""name"": ""FF Pipe Tag"" },
                { ""id"": 5, ""class"": ""FamilySymbol"", ""name"": ""Size"", ""category"": ""OST_FabricationPipeworkTags"", ""data"": { ""family"": 4 } },
                " + Straight(10, "FabricationPart", "OST_FabricationPipework", 0, 10, 9, @"""data"": { ""kind"": ""straight"", ""service"": 1, ""itemCustomId"": 7 }, ""parameters"": { ""SHOP_Service"": """" },") + @",
                { ""id"": 11, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationPipework"", ""data"": { ""kind"": ""straight"", ""service"": 1 }, ""location"": { ""curve"": [[20, 0, 0], [20, 0, 10]] } },
                " + Straight(12, "FabricationPart", "OST_FabricationPipework", 30, 30.5, 9, @"""data"": { ""kind"": ""straight"", ""service"": 1 },") + " ] }");

        /// <summary>
        /// Lists the ids of every element tagged by any IndependentTag, sorted, so the tests can
        /// compare against a fixed array.
        /// </summary>
        static long[] Tagged(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .SelectMany(t => t.GetTaggedLocalElementIds()).Select(id => id.Value).OrderBy(id => id).ToArray();

        // Runs Tag Fab Parts with its settings file kept as it was.
        static string TagFabParts(Document doc, System.Action<System.Windows.Forms.Form> settings, out Result result)
        {
            // The settings file is snapshotted because the command may save the dialog's values
            // over the user's own settings.
            string path = FentaRel.Models.TagFabSettings.DefaultPath;
            byte[] kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                // The settings dialog is registered before the run, because WithDialog reads the
                // registration as soon as the command is queued.
                WhenShown("Tag Fab Parts — Settings", settings);
                return Shown(new TagFabPartsCommand(), doc, out result);
            }
            finally
            {
                // An existing file is written back byte for byte. If no file existed before,
                // whatever the command created is deleted.
                if (kept != null) File.WriteAllBytes(path, kept); else File.Delete(path);
            }
        }

        /// <summary>
        /// Pipes 10 and 12 have the same 2.4 in size, so size cannot tell them apart. The
        /// expectation that only 10 is tagged relies on the third text box's value of 1 to drop the
        /// 6 in pipe 12. The vertical pipe 11 is dropped by the skip box.
        /// </summary>
        [Fact]
        public void TagFabPartsTagsThePartsPassingTheFiltersAndStampsTheirService()
        {
            var doc = TagModel();
            string shown = TagFabParts(doc, form =>
            {
                // Index 2 counts on the order All returns, so reordering the dialog's text boxes
                // would change which filter this sets.
                All<System.Windows.Forms.TextBox>(form)[2].Text = "1";
                All<System.Windows.Forms.CheckBox>(form).Single(c => c.Text.StartsWith("Skip vertical")).Checked = true;
                All<System.Windows.Forms.CheckBox>(form).Single(c => c.Text.StartsWith("Write SHOP")).Checked = true;
                Click(form, "OK");
            }, out Result result);
            Assert.True(result == Result.Succeeded, shown);
            Assert.Equal(new long[] { 10 }, Tagged(doc));
            // With the SHOP box ticked, the service name "Plumbing" (service 1 in the model info)
            // must be written into pipe 10's SHOP_Service parameter.
            Assert.Equal("Plumbing", Get(doc, 10).LookupParameter("SHOP_Service").AsString());
        }

        /// <summary>
        /// In the first two rows pipe 10's 2.4 in falls outside the range, so nothing is tagged. In
        /// the last row 2 ≤ 2.4 ≤ 3.
        /// </summary>
        [Theory]
        [InlineData("3", "0", false)]     // pipe 10 is 2.4 in across: under a 3 in minimum
        [InlineData("0", "2", false)]     // over a 2 in maximum
        [InlineData("2", "3", true)]
        public void TagFabPartsTagsOnlyPartsWithinTheSizeRange(string min, string max, bool tagged)
        {
            var doc = TagModel();
            string shown = TagFabParts(doc, form =>
            {
                var boxes = All<System.Windows.Forms.TextBox>(form);
                boxes[0].Text = min;
                boxes[1].Text = max;
                boxes[2].Text = "1";
                All<System.Windows.Forms.CheckBox>(form).Single(c => c.Text.StartsWith("Skip vertical")).Checked = true;
                Click(form, "OK");
            }, out Result result);
            // When nothing passes the filters the command returns Cancelled rather than Succeeded
            // with zero tags.
            Assert.Equal(tagged ? Result.Succeeded : Result.Cancelled, result);
            Assert.Equal(tagged ? new long[] { 10 } : new long[0], Tagged(doc));
            // The count 3 covers fabrication parts 10, 11 and 12, which are all found before the
            // filters reject them.
            if (!tagged) Assert.Contains("3 fabrication part(s) found, but none match", shown);
        }

        [Fact]
        public void TagFabPartsKeepsAFractionalSizeFilterAcceptedUnchangedUnderACommaDecimalCulture()
        {
            var doc = TagModel();
            string path = FentaRel.Models.TagFabSettings.DefaultPath;
            byte[] kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // The culture is read and set through OnRevitThread because the dialog runs on that
            // thread. Changing the test thread's culture would not reach it.
            var culture = CommandJobTests.OnRevitThread(() => System.Threading.Thread.CurrentThread.CurrentCulture);
            // Under de-DE the decimal separator is a comma, so the dialog shows and reads back the
            // saved 2.5 in that culture.
            CommandJobTests.OnRevitThread(() => System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE"));
            try
            {
                // Pipe 10 is 2.4 in across: under the saved 2.5 in minimum.
                new FentaRel.Models.TagFabSettings { TagPipework = true, MinSizeInches = 2.5, MinLengthFeet = 1, SkipVerticalInPlan = true }.Save(path);
                // The dialog is accepted unchanged. Pipe 10 stays untagged only if the saved 2.5
                // in minimum survives the culture's round trip as a value above 2.4.
                TagFabParts(doc, form => Click(form, "OK"), out Result result);
                Assert.Equal(Result.Cancelled, result);
                Assert.Empty(Tagged(doc));
            }
            finally
            {
                // The original culture is restored on the same thread, so later tests that run
                // there are not left in de-DE.
                CommandJobTests.OnRevitThread(() => System.Threading.Thread.CurrentThread.CurrentCulture = culture);
                if (kept != null) File.WriteAllBytes(path, kept); else File.Delete(path);
            }
        }

        /// <summary>
        /// Each row gives an active view that cannot hold tags, plus the text the command must
        /// print. A sheet, an unlocked 3D view and a view template are each refused.
        /// </summary>
        [Theory]
        [InlineData(@"""class"": ""ViewSheet"", ""data"": { ""sheetNumber"": ""A1"" }", "Tags need a model view")]
        [InlineData(@"""class"": ""View3D"", ""data"": { ""viewType"": ""ThreeD"" }", "Lock the 3D view")]
        [InlineData(@"""class"": ""ViewPlan"", ""data"": { ""viewType"": ""FloorPlan"", ""isTemplate"": true }", "A view template cannot hold tags")]
        public void TagFabPartsRefusesAViewThatCannotHoldTagsBeforeItsSettings(string view, string reason)
        {
            var doc = TagModel(view);
            // The registered OK click never fires if the command stops before opening its
            // settings. The run must still end Cancelled with the reason printed.
            string shown = TagFabParts(doc, form => Click(form, "OK"), out Result result);
            Assert.Equal(Result.Cancelled, result);
            Assert.Contains(reason, shown);
            Assert.Empty(Tagged(doc));
        }

        // ---------------- Spawn Hanger ----------------

        // A library hanger: one 4 x 2 x 1 in box mesh (in metres), hung every 5 ft; no transform yet (placing gives it one).
        const string Manifest = @"{ ""project"": { ""name"": ""Tests"" }, ""objects"": [ { ""kind"": ""Hanger"", ""name"": ""Clevis"", ""hanger"": { ""spacingFt"": 5 },
            ""subMeshes"": [ { ""id"": ""clevis"", ""vertices"": [0,0,0, 0.1,0,0, 0.1,0.05,0, 0,0.05,0, 0,0,0.025, 0.1,0,0.025, 0.1,0.05,0.025, 0,0.05,0.025],
                ""indices"": [0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4, 1,2,6, 1,6,5, 2,3,7, 2,7,6, 3,0,4, 3,4,7] } ] } ] }";

        /// <summary>
        /// The manifest is written to a uniquely named file in the hanger library folder so it
        /// cannot collide with real entries. It is deleted in the finally block.
        /// </summary>
        static Result SpawnHanger(Document doc, string manifest, out string message, params long[] selected)
        {
            Directory.CreateDirectory(FentaRel.MCP.McpRoutes.HangerLibraryDir);
            string path = Path.Combine(FentaRel.MCP.McpRoutes.HangerLibraryDir, "tests_" + System.Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, manifest);
            try
            {
                // Spawn when the dialog allows it, else Cancel.
                WhenShown("Spawn Hanger", form =>
                {
                    // Single expects exactly one Spawn button and one Cancel button. A disabled
                    // Spawn, as with no usable library hanger or host, leads to Cancel instead.
                    var spawn = All<System.Windows.Forms.Button>(form).Single(b => b.Text == "Spawn");
                    (spawn.Enabled ? spawn : All<System.Windows.Forms.Button>(form).Single(b => b.Text == "Cancel")).PerformClick();
                });
                // One empty answer covers any prompt the command reads after the dialog.
                return Run(new SpawnHangerCommand(), doc, "\n", out message, selected);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void SpawnHangerPlacesTheLibraryHangerAlongTheSelectedPipe()
        {
            // Pipe 70 runs 20 ft along x at height 10 with a 0.5 ft diameter parameter.
            var doc = ModelJobTests.Open(Model(Straight(70, "Pipe", "OST_PipeCurves", 0, 20, 10, @"""parameters"": { ""RBS_PIPE_DIAMETER_PARAM"": 0.5 },")));
            Assert.True(Result.Succeeded == SpawnHanger(doc, Manifest, out string message, 70), message);
            // 20 ft at 5 ft spacing, centred on the pipe, half an inch wider than it each side, as equipment
            // naming their pipe; spawning again replaces them.
            var hangers = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToList();
            // The 20 ft pipe at 5 ft spacing splits into four spans. Each hanger's bounding-box
            // centre must sit mid-span, at 2.5, 7.5, 12.5 and 17.5. Rounding to 6 places absorbs
            // floating-point noise.
            Assert.Equal(new[] { 2.5, 7.5, 12.5, 17.5 }, hangers.Select(h => System.Math.Round((h.get_BoundingBox(null).Min.X + h.get_BoundingBox(null).Max.X) / 2, 6)).OrderBy(x => x));
            // The expected width across y is the 0.5 ft diameter plus 1/12 ft, which is half an
            // inch on each side.
            Assert.All(hangers, h => Assert.Equal(0.5 + 1.0 / 12, h.get_BoundingBox(null).Max.Y - h.get_BoundingBox(null).Min.Y, 6));
            Assert.All(hangers, h => Assert.Equal(BuiltInCategory.OST_MechanicalEquipment, (BuiltInCategory)h.Category.Id.Value));
            // Each hanger records the host pipe's UniqueId in FentaRel_ParentId. The second spawn
            // relies on this link to replace the hangers rather than add to them.
            Assert.All(hangers, h => Assert.Equal(Get(doc, 70).UniqueId, h.LookupParameter("FentaRel_ParentId")?.AsString()));
            Assert.Equal(Result.Succeeded, SpawnHanger(doc, Manifest, out _, 70));
            // Still four DirectShapes after the second spawn, and the originals are no longer
            // valid objects. The old set was deleted and a new set placed.
            Assert.Equal(4, new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Count());
            Assert.All(hangers, h => Assert.False(h.IsValidObject));
        }

        [Theory]
        [InlineData(new long[0])]
        [InlineData(new long[] { 71 })]     // a fab hanger is never a host
        [InlineData(new long[] { 72 })]     // nor a pipe without a centre line
        public void SpawnHangerPlacesNothingWithoutAHangableSelection(long[] selected)
        {
            // Fab hanger 71 has a curve but is not a host. Pipe 72 has no location at all, so it
            // gives no centre line to space hangers along.
            var doc = ModelJobTests.Open(Model(
                @"{ ""id"": 71, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""data"": { ""kind"": ""hanger"" }, ""location"": { ""curve"": [[0, 0, 0], [1, 0, 0]] } }",
                @"{ ""id"": 72, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"" }"));
            // An empty selection, or one with no hangable host, ends Cancelled with no DirectShape
            // placed.
            Assert.Equal(Result.Cancelled, SpawnHanger(doc, Manifest, out _, selected));
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)));
        }

        [Fact]
        public void SpawnHangerFailsWhenTheLibraryEntryHoldsNoHanger()
        {
            var doc = ModelJobTests.Open(Model(Straight(70, "Pipe", "OST_PipeCurves", 0, 20, 10)));
            // Changing the object's kind to Strut leaves the library entry without a hanger, so
            // the command fails with a fixed message.
            Assert.Equal(Result.Failed, SpawnHanger(doc, Manifest.Replace(@"""kind"": ""Hanger""", @"""kind"": ""Strut"""), out string message, 70));
            Assert.Equal("No hangers created.", message);
        }

        // ---------------- Sync Hanger Palette ----------------

        // One service: a hanger palette (a keyword name, a part-number name), a fittings palette (an
        // elbow, a button that only placing shows to be a hanger, a straight).
        const string Palette = @"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""Pipe Supports"", ""palettes"": [
                { ""name"": ""Hangers"", ""buttons"": [ { ""name"": ""Clevis 4\"""" }, { ""name"": ""X-220"" } ] },
                { ""name"": ""Fittings"", ""buttons"": [ { ""name"": ""Elbow 90"" }, { ""name"": ""PS-17"", ""hanger"": true }, { ""name"": ""Pipe"", ""straight"": true } ] } ] } ] } },
            ""elements"": [ { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } } ] }";

        // Runs the action with the hanger catalog file kept as it was.
        static T KeepingCatalog<T>(System.Func<T> act)
        {
            // The catalog file is snapshotted because the palette sync writes its imported entries
            // there.
            string path = FentaRel.Services.Hangers.HangerCatalog.CatalogPath;
            byte[] kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try { return act(); }
            finally { if (kept != null) File.WriteAllBytes(path, kept); else File.Delete(path); }
        }

        /// <summary>
        /// Keeps only entries imported from the fabrication palette, formatted "name:category" and
        /// sorted, so order in the catalog does not affect the comparison.
        /// </summary>
        static string[] FabEntries() => FentaRel.Services.Hangers.HangerCatalog.Load().Entries
            .Where(e => e.Source == "fab-palette").Select(e => e.DisplayName + ":" + e.Category).OrderBy(e => e).ToArray();

        [Fact]
        public void SyncHangerPaletteImportsTheHangerButtonsIntoTheCatalogOnceAndLeavesTheModel()
        {
            var doc = ModelJobTests.Open(Palette);
            var entries = KeepingCatalog(() =>
            {
                // "Yes" confirms the import. The second identical run checks that the import does
                // not add duplicates.
                Assert.Equal(Result.Succeeded, Run(new SyncFabPaletteHangersCommand(), doc, "Yes\n\n", out _));
                Assert.Equal(Result.Succeeded, Run(new SyncFabPaletteHangersCommand(), doc, "Yes\n\n", out _));
                return FabEntries();
            });
            // The elbow and the straight pipe are left out. PS-17 is recognised from its hanger
            // flag, and Clevis 4" gets a Clevis category from its name.
            Assert.Equal(new[] { "Clevis 4\":Clevis", "PS-17:Hanger", "X-220:Hanger" }, entries);
            // The sync must leave no fabrication part in the model, even though it has to place a
            // button to learn whether it is a hanger.
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)));
        }

        [Fact]
        public void SyncHangerPaletteDeclinedLeavesTheCatalogAlone()
        {
            var doc = ModelJobTests.Open(Palette);
            var entries = KeepingCatalog(() =>
            {
                // The catalog is deleted first so an empty result shows the declined run wrote
                // nothing, rather than reflecting an old file.
                File.Delete(FentaRel.Services.Hangers.HangerCatalog.CatalogPath);
                Assert.Equal(Result.Cancelled, Run(new SyncFabPaletteHangersCommand(), doc, "No\n", out _));
                return FabEntries();
            });
            Assert.Empty(entries);
        }

        [Theory]
        [InlineData("Riser Clamp 2\"", "Riser Clamp")]
        [InlineData("Trapeze 24", "Strut")]
        [InlineData("3/8 threaded rod", "Rod")]
        [InlineData("Tee and Clamp", null)]
        [InlineData("Flange Support", null)]
        [InlineData("Product", null)]
        public void SyncHangerPaletteFilesAButtonByTheWordsOfItsName(string button, string category)
        {
            // The hanger palette is renamed to Misc, so only the button's words can mark it as a
            // hanger. The button text replaces X-220, with any quote escaped for the JSON string.
            var doc = ModelJobTests.Open(Palette.Replace(@"""name"": ""Hangers""", @"""name"": ""Misc""").Replace("X-220", button.Replace("\"", "\\\"")));
            var catalog = new FentaRel.Services.Hangers.HangerCatalog();
            // Sync is called directly on a fresh catalog and run within KeepingCatalog, so the
            // catalog file on disk ends as it was.
            KeepingCatalog(() => FentaRel.Services.Hangers.FabPaletteHangerSync.Sync(doc, catalog));
            // A null category means the button was not imported as a hanger at all, as for the
            // tee, the flange support and the generic name.
            Assert.Equal(category, catalog.Entries.SingleOrDefault(e => e.DisplayName == button)?.Category);
        }

        // ---------------- Sync from Beacon ----------------

        [Fact]
        public void SyncFromBeaconStopsWithoutASignedInKeyAndChangesNoPart()
        {
            // No Momentum key is kept on this machine (the sign-in stays in force).
            Assert.Null(FentaRel.Services.BeaconUploader.TryReadMomentumApiKey());
            // The test only holds on a machine with no stored API key, which the assertion above
            // checks first.
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""activeView"": 30, ""elements"": [ { ""id"": 30, ""class"": ""ViewPlan"", ""name"": ""L1"", ""data"": { ""viewType"": ""FloorPlan"" } },
                { ""id"": 10, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationPipework"", ""parameters"": { ""FF_Status"": ""Designed"", ""FF_Spool"": ""S-1"" } } ] }");
            string shown = Shown(new SyncFromBeaconCommand(), doc, out Result result);
            Assert.Equal(Result.Cancelled, result);
            Assert.Contains("No Momentum API key found", shown);
            // The part's status must be unchanged and it must not be pinned, so nothing in the
            // model was written before the key check stopped the command.
            Assert.Equal("Designed", Get(doc, 10).LookupParameter("FF_Status").AsString());
            Assert.False(Get(doc, 10).Pinned);
        }

        // ---------------- My Buttons (Manage Custom Buttons, New Blueprint) ----------------

        // Runs the action with the saved custom buttons kept as they were, starting from the given ones.
        static T KeepingButtons<T>(string saved, System.Func<T> act)
        {
            // The buttons file is seeded with the given JSON for the test, then restored or
            // deleted afterwards.
            string path = Path.Combine(FentaRel.Models.CustomButtonDef.DefaultStoragePath, "buttons.json");
            byte[] kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                File.WriteAllText(path, saved);
                return act();
            }
            finally { if (kept != null) File.WriteAllBytes(path, kept); else File.Delete(path); }
        }

        [Fact]
        public void NewBlueprintSavesTheChainBuiltInTheEditorBesideTheSavedButtons()
        {
            // An empty model is enough, since the blueprint editor saves to the buttons file and
            // not to the model.
            var doc = ModelJobTests.Open(Model());
            string chosen = null;
            var saved = KeepingButtons(@"[ { ""Id"": ""a1"", ""Mode"": 1, ""Name"": ""Kept"" } ]", () =>
            {
                WhenShown("Blueprint Editor — Custom Button", form =>
                {
                    // Tab page index 2 is taken as the chain tab. Its first list box holds the
                    // available commands, and its first button adds the selected one to the chain.
                    var chain = All<System.Windows.Forms.TabControl>(form).Single().TabPages[2];
                    All<System.Windows.Forms.TabControl>(form).Single().SelectedTab = chain;
                    var available = All<System.Windows.Forms.ListBox>(chain)[0];
                    available.SelectedIndex = 0;
                    // The chosen command's class name is recorded so the saved chain can be
                    // compared with exactly what was picked.
                    chosen = ((FentaRel.Models.AvailableCommand)available.SelectedItem).FullClassName;
                    All<System.Windows.Forms.Button>(chain)[0].PerformClick();
                    // The button is matched by its full text, including the leading emoji, because
                    // Click compares text exactly.
                    Click(form, "💾 Save & Add to Ribbon");
                });
                Assert.True(Result.Succeeded == Run(new NewBlueprintCommand(), doc, "\n", out string message), message);
                return new FentaRel.Services.DynamicButtonService().LoadAll();
            });
            // The seeded button must still come first, with the new Chain button appended after
            // it.
            Assert.Equal(2, saved.Count);
            Assert.Equal("Kept", saved[0].Name);
            Assert.Equal(FentaRel.Models.CustomButtonMode.Chain, saved[1].Mode);
            Assert.Equal(new[] { chosen }, saved[1].CommandChain);
        }

        [Fact]
        public void NewBlueprintCancelledSavesNothing()
        {
            var doc = ModelJobTests.Open(Model());
            var saved = KeepingButtons("[]", () =>
            {
                // Cancel must close the editor with nothing written, so the seeded empty list
                // stays empty.
                WhenShown("Blueprint Editor — Custom Button", form => Click(form, "Cancel"));
                Assert.Equal(Result.Cancelled, Run(new NewBlueprintCommand(), doc, "\n", out _));
                return new FentaRel.Services.DynamicButtonService().LoadAll();
            });
            Assert.Empty(saved);
        }

        [Fact]
        public void AScriptCompileErrorNamesTheLineOfTheUsersScript()
        {
            // A fresh GUID makes the id unique on each run. The script's second line (after CRLF)
            // is a syntax error.
            var button = new FentaRel.Models.CustomButtonDef { Id = "linecheck" + System.Guid.NewGuid().ToString("N"), ScriptCode = "int a = 1;\r\nint b = ;" };
            string error = new FentaRel.Services.DynamicButtonService().CompileScript(button);
            Assert.Contains("Line 2:", error);
        }

        // ---------------- PCAG Awareness ----------------

        [Fact]
        public void PcagAwarenessReportsTheScansCounts()
        {
            // Fab straights 60 and 61 joined end to end and a loose pipe 70.
            var doc = ModelJobTests.Open(Model(
                @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }",
                Straight(60, "FabricationPart", "OST_FabricationPipework", 0, 4, 5, @"""data"": { ""kind"": ""straight"", ""service"": 1 },", link1: @", ""connectedTo"": [[61, 0]]"),
                Straight(61, "FabricationPart", "OST_FabricationPipework", 4, 8, 5, @"""data"": { ""kind"": ""straight"", ""service"": 1 },", link0: @", ""connectedTo"": [[60, 1]]"),
                Straight(70, "Pipe", "OST_PipeCurves", 0, 40, 0.3)));
            // Carriage returns are removed so the multi-line expected text matches on either line
            // ending.
            string shown = Shown(new PcagAwarenessCommand(), doc, out Result result).Replace("\r", "");
            Assert.Equal(Result.Succeeded, result);
            // Three MEP elements, the one joint between 60 and 61 counted once, no spaces in the model.
            Assert.Contains("Spaces: 0\nElements: 3\nConnections: 1\n", shown);
            // None of the three elements gives a blocking or warning verdict. Each gives one info
            // verdict.
            Assert.Contains("Blocking: 0\nWarnings: 0\nInfo: 3", shown);
        }

        [Fact]
        public void PcagBlocksATallNarrowDuct()
        {
            // Duct 80 is 10 in wide and 90 in high: 9:1, past the 8:1 limit.
            var doc = ModelJobTests.Open(Model(@"{ ""id"": 80, ""class"": ""Duct"", ""category"": ""OST_DuctCurves"", ""location"": { ""curve"": [[0, 0, 9], [10, 0, 9]] },
                ""connectors"": [ { ""id"": 0, ""origin"": [0, 0, 9], ""direction"": [-1, 0, 0], ""shape"": ""Rectangular"", ""width"": 0.8333333, ""height"": 7.5 } ] }"));
            // The engine is run directly with a default filter, and its verdicts are searched for
            // the hard aspect-ratio rule id.
            var run = new FentaRel.Pcag.PcagEngine(doc).Run(new FentaRel.Pcag.PcagFilter());
            Assert.Contains(run.Verdicts, v => v.RuleId == "SMACNA.1.6.ASPECT_RATIO_HARD");
        }

        [Fact]
        public void PcagJoinsConnectorsWithinToleranceAcrossAGridCellBorder()
        {
            // Pipe 70 ends at x = 4.0006 and pipe 71 starts at 4.0007, on either side of a 1/32 in cell border.
            var doc = ModelJobTests.Open(Model(Straight(70, "Pipe", "OST_PipeCurves", 0, 4.0006, 0.3), Straight(71, "Pipe", "OST_PipeCurves", 4.0007, 8, 0.3)));
            // The ends are 0.0001 ft apart. Exactly one Connector edge is expected, so the join
            // happens even though the ends fall in different grid cells.
            var run = new FentaRel.Pcag.PcagEngine(doc).Run(new FentaRel.Pcag.PcagFilter());
            Assert.Single(run.Edges, e => e.Kind == FentaRel.Pcag.PcagEdgeKind.Connector);
        }

        [Fact]
        public void PcagHarvestsFabricationContainmentAsElectrical()
        {
            var doc = ModelJobTests.Open(Model(Straight(90, "FabricationPart", "OST_FabricationContainment", 0, 4, 5, @"""data"": { ""kind"": ""straight"" },")));
            // The filter asks only for the Electrical discipline, so the containment part must be
            // harvested under it to appear at all.
            var filter = new FentaRel.Pcag.PcagFilter { Disciplines = { FentaRel.Pcag.PcagDiscipline.Electrical } };
            var run = new FentaRel.Pcag.PcagEngine(doc).Run(filter);
            Assert.Equal(FentaRel.Pcag.PcagDiscipline.Electrical, Assert.Single(run.Elements).Discipline);
        }

        [Fact]
        public void PcagSpaceOutlineEnclosesALinkedSpaceRotatedFortyFiveDegrees()
        {
            // Space 5 is 10 x 2 ft; the link turns it 45 degrees, so its far corner (10, 0) lands at (7.07, 7.07).
            string linked = Path.Combine(Path.GetTempPath(), "FentaRelTests_" + System.Guid.NewGuid().ToString("N") + ".json");
            // The linked model is written to a temp file with a unique name and deleted in the
            // finally block.
            File.WriteAllText(linked, Model(@"{ ""id"": 5, ""class"": ""Space"", ""category"": ""OST_MEPSpaces"", ""bbox"": { ""min"": [0.0, 0.0, 0.0], ""max"": [10.0, 2.0, 10.0] } }"));
            try
            {
                // The link sits at the origin and is rotated by π/4 radians. Backslashes in the
                // temp path are doubled so the JSON string stays valid on Windows.
                var doc = ModelJobTests.Open(Model(@"{ ""id"": 80, ""class"": ""RevitLinkInstance"", ""name"": ""Mech"", ""location"": { ""point"": [0, 0, 0], ""rotation"": 0.7853981633974483 }, ""data"": { ""path"": """ + linked.Replace("\\", "\\\\") + @""" } }"));
                // BboxInflateFeet = 0 keeps the outline unpadded, so its maximum X is the rotated
                // corner alone: 10 × cos 45° ≈ 7.0711.
                var spaces = new FentaRel.Pcag.SpaceIndexer(doc, new FentaRel.Pcag.PcagFilter { BboxInflateFeet = 0 });
                spaces.Run();
                Assert.Equal(7.0711, Assert.Single(spaces.Records).Outline.MaximumPoint.X, 3);
            }
            finally { File.Delete(linked); }
        }

        // ---------------- Quality Control ----------------

        [Fact]
        public void QualityControlReportsEachCheckFindingsBySeverity()
        {
            // Fab straights 60 and 61 joined across two services; pipe 70 runs 40 ft, 3.6 in above level 1.
            var doc = ModelJobTests.Open(Model(
                @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }",
                Straight(60, "FabricationPart", "OST_FabricationPipework", 0, 4, 5, @"""data"": { ""kind"": ""straight"", ""service"": 1 },", link1: @", ""connectedTo"": [[61, 0]]"),
                Straight(61, "FabricationPart", "OST_FabricationPipework", 4, 8, 5, @"""data"": { ""kind"": ""straight"", ""service"": 2 },", link0: @", ""connectedTo"": [[60, 1]]"),
                Straight(70, "Pipe", "OST_PipeCurves", 0, 40, 0.3)));
            string shown = Shown(new QualityControlCommand(), doc, out Result result);
            Assert.Equal(Result.Succeeded, result);
            // The eight issues break down as follows. Four broken connectors: 60's free start,
            // 61's free end and both ends of 70. One unsupported length: the 40 ft pipe. Two
            // mismatched services: 60 and 61, one each. One wrong elevation: 70 sits 0.3 ft (3.6
            // in) above L1.
            Assert.Contains("8 issue(s) found:\n\nError  BrokenConnector: 4\nError  UnsupportedLength: 1\nWarning  MismatchedService: 2\nWarning  WrongElevation: 1\n", shown.Replace("\r", ""));
        }

        [Fact]
        public void QualityControlCallsAnOpenEndBrokenButNotAnOpenBranchConnector()
        {
            // Pipe 70's two ends are open; tee 80 has one joined end and an open curve connector (a tap).
            var doc = ModelJobTests.Open(Model(Straight(70, "Pipe", "OST_PipeCurves", 0, 4, 0),
                @"{ ""id"": 80, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeFitting"", ""connectors"": [
                    { ""id"": 0, ""origin"": [4, 0, 0], ""type"": ""End"", ""radius"": 0.1, ""connectedTo"": [[70, 1]] },
                    { ""id"": 1, ""origin"": [5, 0, 0], ""type"": ""Curve"", ""radius"": 0.1 } ] }"));
            var report = new FentaRel.Models.QCReport();
            // Only the broken-connector check runs here, into a fresh report, so other checks
            // cannot add issues.
            new FentaRel.Services.QualityControlService(doc, new FentaRel.Models.HangerSettings()).CheckBrokenConnectors(report);
            // Pipe 70 is reported once for each of its two connectors. The tee's unjoined Curve
            // connector is not reported.
            Assert.Equal(new long[] { 70, 70 }, report.Issues.Select(i => i.ElementId.Value));
        }

        /// <summary>
        /// With levels at 0 and 10 ft the offset is measured from L2. 0.25 ft is 3 in and 0.5 ft is
        /// 6 in, neither flagged. 0.3 ft (3.6 in) and −0.45 ft (5.4 in below) fall inside the
        /// window and are flagged.
        /// </summary>
        [Theory]
        [InlineData(0.25, 0)]
        [InlineData(0.3, 1)]
        [InlineData(-0.45, 1)]
        [InlineData(0.5, 0)]
        public void QualityControlFlagsAnElevationBetweenThreeAndSixInchesOffTheNearestLevel(double offset, int flagged)
        {
            var doc = ModelJobTests.Open(Model(
                @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }",
                @"{ ""id"": 3, ""class"": ""Level"", ""name"": ""L2"", ""parameters"": { ""Elevation"": 10.0 } }",
                Straight(70, "Pipe", "OST_PipeCurves", 0, 4, 10 + offset)));
            var report = new FentaRel.Models.QCReport();
            new FentaRel.Services.QualityControlService(doc, new FentaRel.Models.HangerSettings()).CheckWrongElevations(report);
            Assert.Equal(flagged, report.Issues.Count);
        }

        // ---------------- Parametrize Family Type ----------------

        // Clevis Hanger has two types with an empty FF_Type; Strut A is already tagged.
        const string Families = @"{ ""info"": {}, ""elements"": [
            { ""id"": 30, ""class"": ""Family"", ""name"": ""Clevis Hanger"" },
            { ""id"": 31, ""class"": ""FamilySymbol"", ""name"": ""2in"", ""category"": ""OST_GenericModel"", ""data"": { ""family"": 30 }, ""parameters"": { ""FF_Type"": """" } },
            { ""id"": 32, ""class"": ""FamilySymbol"", ""name"": ""4in"", ""category"": ""OST_GenericModel"", ""data"": { ""family"": 30 }, ""parameters"": { ""FF_Type"": """" } },
            { ""id"": 33, ""class"": ""Family"", ""name"": ""Strut A"" },
            { ""id"": 34, ""class"": ""FamilySymbol"", ""name"": ""A"", ""category"": ""OST_GenericModel"", ""data"": { ""family"": 33 }, ""parameters"": { ""FF_Type"": ""Strut"" } } ] }";

        /// <summary>
        /// Reads the FF_Type parameter of the element with the given id as a string.
        /// </summary>
        static string FfType(Document doc, long id) => Get(doc, id).LookupParameter("FF_Type").AsString();

        static Result Parametrize(Document doc, string family, string tag)
        {
            WhenShown("Parametrize Family Type", form =>
            {
                // Every row whose Family cell equals the name gets the new tag in its Tag cell.
                // Rows for other families keep what they show.
                var grid = All<System.Windows.Forms.DataGridView>(form).Single();
                foreach (System.Windows.Forms.DataGridViewRow row in grid.Rows)
                    if ((string)row.Cells["Family"].Value == family) row.Cells["Tag"].Value = tag;
                Click(form, "Parametrize");
            });
            return Run(new ParametrizeFamilyTypeCommand(), doc, "\n", out _);
        }

        [Fact]
        public void ParametrizeFamilyTypeStampsThePickedTagOnEveryTypeOfTheFamily()
        {
            var doc = ModelJobTests.Open(Families);
            // Both types of Clevis Hanger get the tag, and Strut A's type keeps its own.
            Assert.Equal(Result.Succeeded, Parametrize(doc, "Clevis Hanger", "PipeHanger"));
            Assert.Equal("PipeHanger", FfType(doc, 31));
            Assert.Equal("PipeHanger", FfType(doc, 32));
            Assert.Equal("Strut", FfType(doc, 34));
        }

        [Fact]
        public void ParametrizeFamilyTypeWritesNothingWhenNoRowDiffersFromItsTag()
        {
            // Strut A shows its own tag; choosing it again is no change.
            var doc = ModelJobTests.Open(Families);
            // "strut" differs from the stored "Strut" only in case, and the expected Cancelled
            // shows the command treats that as no change.
            Assert.Equal(Result.Cancelled, Parametrize(doc, "Strut A", "strut"));
            Assert.Equal("", FfType(doc, 31));
            Assert.Equal("Strut", FfType(doc, 34));
        }

        // ---------------- Migrate Services ----------------

        static string Service(int id, string name, bool loaded, string button = "Pipe") =>
            $@"{{ ""id"": {id}, ""name"": ""{name}"", ""loaded"": {(loaded ? "true" : "false")}, ""palettes"": [ {{ ""name"": ""P"", ""buttons"": [ {{ ""name"": ""{button}"" }} ] }} ] }}";

        /// <summary>
        /// Builds a straight fabrication part on the given service that uses palette 0, button 0 of
        /// that service.
        /// </summary>
        static string OnService(long id, int service) =>
            $@"{{ ""id"": {id}, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationPipework"", ""data"": {{ ""kind"": ""straight"", ""service"": {service}, ""palette"": 0, ""button"": 0 }} }}";

        /// <summary>
        /// Wraps the service JSON fragments and part fragments into a model with a fabrication
        /// configuration.
        /// </summary>
        static string Migration(string services, params string[] parts) =>
            @"{ ""info"": { ""fabrication"": { ""services"": [ " + services + @" ] } }, ""elements"": [ " + string.Join(", ", parts) + " ] }";

        /// <summary>
        /// Reads the part's current service id after migration.
        /// </summary>
        static int ServiceOf(Document doc, long id) => ((FabricationPart)Get(doc, id)).ServiceId;

        static Result Migrate(Document doc, out string message)
        {
            // The suggested targets are taken as they stand.
            WhenShown("Migrate Fabrication Services", form => Click(form, "Migrate"));
            // The migration dialog's suggested targets are accepted as shown, with one empty
            // answer for any later prompt.
            return Run(new MigrateServicesCommand(), doc, "\n", out message);
        }

        [Fact]
        public void MigrateServicesMovesTheOldServicesPartsToTheLoadedServiceItsNameSuggests()
        {
            // Parts 50 and 51 sit on an unloaded service; 52 on an id the database doesn't know.
            var doc = ModelJobTests.Open(Migration(Service(1, "IP7_CS_PIPING", false) + ", " + Service(2, "CHW_PIPING", true) + ", " + Service(3, "IP7_RF_PIPING", true),
                OnService(50, 1), OnService(51, 1), OnService(52, 9)));
            // CHW_PIPING shares only PIPING with the old name, while IP7_RF_PIPING shares IP7 and
            // PIPING, so parts 50 and 51 move to service 3. Part 52's service 9 is not in the
            // database, so it stays.
            Assert.True(Result.Succeeded == Migrate(doc, out string message), message);
            Assert.Equal(3, ServiceOf(doc, 50));
            Assert.Equal(3, ServiceOf(doc, 51));
            Assert.Equal(9, ServiceOf(doc, 52));
        }

        [Theory]
        [InlineData("IP7_CS_PIPING", "ip7-rf-piping", 2)]   // two shared words, case and separators aside
        [InlineData("IP7_CS_PIPING", "RF_PIPING", 1)]       // one shared word is no suggestion
        [InlineData("A_B_PIPING", "A_B_DUCT", 1)]           // one-letter pieces don't count
        public void MigrateServicesSuggestsATargetOnlyForTwoSharedWords(string oldName, string target, int serviceAfter)
        {
            // With no suggestion the part stays on service 1 while the command still succeeds.
            var doc = ModelJobTests.Open(Migration(Service(1, oldName, false) + ", " + Service(2, target, true), OnService(50, 1)));
            Assert.Equal(Result.Succeeded, Migrate(doc, out _));
            Assert.Equal(serviceAfter, ServiceOf(doc, 50));
        }

        [Fact]
        public void MigrateServicesCountsAPartTheTargetHasNoButtonForAsNotMovedAndReconnectsNothing()
        {
            // The target's only button is Elbow, while the part uses the old service's Pipe
            // button. The part has no matching button to move to.
            var doc = ModelJobTests.Open(Migration(Service(1, "IP7_CS_PIPING", false) + ", " + Service(2, "IP7_RF_PIPING", true, "Elbow"), OnService(50, 1)));
            var ui = new UIApplication(doc.Application);
            WhenShown("Migrate Fabrication Services", form => Click(form, "Migrate"));
            // MigrateServicesCommand.Run is called directly inside WithDialog so the test can read
            // its outcome counts instead of only a Result.
            var outcome = WithDialog(() => MigrateServicesCommand.Run(ui.Activate(doc), ui.MainWindowHandle));
            Assert.Null(outcome.Error);
            Assert.Equal(0, outcome.Migrated);
            Assert.Equal(1, outcome.TotalParts);
            // −1 is expected together with zero parts migrated, matching the test name: no
            // reconnect pass is counted.
            Assert.Equal(-1, outcome.ReconnectCandidates);
        }

        [Theory]
        [InlineData(@"{ ""info"": {}, ""elements"": [] }")]
        [InlineData(@"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""A"", ""loaded"": false } ] } }, ""elements"": [ { ""id"": 50, ""class"": ""FabricationPart"", ""data"": { ""service"": 1 } } ] }")]
        [InlineData(@"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""A"" } ] } }, ""elements"": [] }")]
        public void MigrateServicesStopsWithoutAConfigurationALoadedServiceOrAPart(string model)
        {
            // The three models give no fabrication configuration, only an unloaded service, and a
            // service with no parts. Each must end Cancelled.
            Assert.Equal(Result.Cancelled, Run(new MigrateServicesCommand(), ModelJobTests.Open(model), "\n", out _));
        }

        // ---------------- Clean Orphaned Hangers ----------------

        const string SourceGone = "0d9f3c1e-2b4a-4c5d-8e6f-7a8b9c0d1e2f-00000063";

        // Fab hanger 40 points at a source that is gone and has no host; 41's source (pipe 42) is still there.
        static string Orphans() => Model(
            $@"{{ ""id"": 40, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""data"": {{ ""kind"": ""hanger"" }}, ""parameters"": {{ ""ALL_MODEL_INSTANCE_COMMENTS"": ""FentaRel|Hanger|{SourceGone}"" }} }}",
            @"{ ""id"": 41, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""data"": { ""kind"": ""hanger"" }, ""parameters"": { ""ALL_MODEL_INSTANCE_COMMENTS"": ""FentaRel|Hanger|1d9f3c1e-2b4a-4c5d-8e6f-7a8b9c0d1e2f-0000002a"" } }",
            @"{ ""id"": 42, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""uniqueId"": ""1d9f3c1e-2b4a-4c5d-8e6f-7a8b9c0d1e2f-0000002a"" }",
            @"{ ""id"": 1, ""class"": ""ProjectInfo"", ""name"": ""Project Information"" }");

        /// <summary>
        /// Only hanger 40 is an orphan. Hanger 41's ownership record names pipe 42's UniqueId, and
        /// 42 still exists.
        /// </summary>
        [Fact]
        public void CleanOrphanedHangersDeletesOnlyTheReviewedOrphanAfterYesAndTheTickedBox()
        {
            var doc = ModelJobTests.Open(Orphans());
            // "Yes" confirms the review and "y" ticks the box. Both are needed before 40 is
            // deleted and 41 kept.
            Assert.True(Result.Succeeded == Run(new SweepOrphanHangersCommand(), doc, "Yes\ny\n\n", out string message), message);
            Assert.Null(Get(doc, 40));
            Assert.NotNull(Get(doc, 41));
        }

        [Theory]
        [InlineData("No\ny\n")]
        [InlineData("Yes\nn\n")]
        public void CleanOrphanedHangersDeletesNothingWithoutBothYesAndTheTickedBox(string answers)
        {
            var doc = ModelJobTests.Open(Orphans());
            // Declining, or confirming without ticking the box, leaves hanger 40 in place and ends
            // Cancelled.
            Assert.Equal(Result.Cancelled, Run(new SweepOrphanHangersCommand(), doc, answers, out _));
            Assert.NotNull(Get(doc, 40));
        }

        [Theory]
        [InlineData(@"""pinned"": true,", "FentaRel|Hanger|" + SourceGone, "Pinned, grouped, assembled, read-only, or not currently editable.")]
        [InlineData(@"""data"": { ""kind"": ""hanger"", ""host"": 42 },", "FentaRel|Hanger|" + SourceGone, "An existing source or native host still supports this element.")]
        [InlineData("", "FentaRel|Hanger|0d9f3c1e-00000063", "The source identity is missing or malformed.")]
        [InlineData("", "hung by hand", "No exact FentaRel support ownership record.")]
        [InlineData("", "FentaRel|Hanger|" + SourceGone, "Linked models are present and this legacy source location cannot be verified.", true)]
        public void CleanOrphanedHangersKeepsAHangerThatIsProtectedHostedUnderALinkOrNotProvablyOurs(string extra, string comments, string reason, bool linked = false)
        {
            // Builds hanger 40 with the row's extra JSON and comment text. extra ends with a comma
            // so it joins onto the parameters that follow.
            string hanger = $@"{{ ""id"": 40, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", {extra} ""parameters"": {{ ""ALL_MODEL_INSTANCE_COMMENTS"": ""{comments}"" }} }}";
            // Rows whose extra brings no data block get the plain hanger kind added, so each row
            // differs from an orphan only in the way it names.
            if (!extra.Contains("data")) hanger = hanger.Replace(@"""parameters""", @"""data"": { ""kind"": ""hanger"" }, ""parameters""");
            // In the linked row, element 42 is a link type rather than a pipe, so the model
            // contains a linked model.
            var doc = ModelJobTests.Open(Model(hanger, @"{ ""id"": 1, ""class"": ""ProjectInfo"", ""name"": ""Project Information"" }",
                linked ? @"{ ""id"": 42, ""class"": ""RevitLinkType"", ""name"": ""Arch.rvt"" }" : @"{ ""id"": 42, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"" }"));
            // Preview only reports candidates and reasons without deleting anything. Each row
            // expects no candidates and the stated reason on the first row.
            var preview = FentaRel.Services.Hangers.OrphanHangerCleanup.Preview(doc);
            Assert.Equal(0, (int)preview["candidateCount"]);
            Assert.Equal(reason, (string)preview["rows"][0]["reason"]);
        }

        [Fact]
        public void CleanOrphanedHangersRefusesAReviewTheModelHasMovedPastOrAnotherToken()
        {
            var doc = ModelJobTests.Open(Orphans());
            // The preview's token records the reviewed state of the model for the Apply call
            // below.
            var preview = FentaRel.Services.Hangers.OrphanHangerCleanup.Preview(doc);
            using (var tx = new Transaction(doc, "edit"))
            {
                tx.Start();
                // Changing the comments on pipe 42 after the review is enough for the earlier
                // token to count as stale.
                Get(doc, 42).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("moved");
                tx.Commit();
            }
            var applied = FentaRel.Services.Hangers.OrphanHangerCleanup.Apply(doc, (string)preview["token"]);
            Assert.StartsWith("The review is stale", (string)applied["error"]);
            // A fresh preview is taken, then Apply is called with a token it never issued, which
            // is also refused as stale.
            FentaRel.Services.Hangers.OrphanHangerCleanup.Preview(doc);
            Assert.StartsWith("The review is stale", (string)FentaRel.Services.Hangers.OrphanHangerCleanup.Apply(doc, "another")["error"]);
            // After the refused call, a repeat with the same token gets the scan-first message.
            // This shows the failed Apply left no review in place.
            Assert.Equal("Scan and review orphaned hangers before cleanup.", (string)FentaRel.Services.Hangers.OrphanHangerCleanup.Apply(doc, "another")["error"]);
            // None of the refused calls deleted hanger 40.
            Assert.NotNull(Get(doc, 40));
        }
    }
}
