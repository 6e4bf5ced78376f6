/*
 * Runs ribbon commands end to end against documents opened from JSON built by Model, then checks
 * the printed text, the result and the changed elements. A test arms WhenShown before Run because
 * the command's modal WinForms dialog blocks until it is answered; the Application.Idle handler
 * finds that dialog and fills it in with All and Click. A failure inside an answer is kept per
 * thread and rethrown by Run. Handlers for dialogs never shown are removed when Run ends, so
 * answers cannot carry into a later test. The last tests call the services and actions behind the
 * hub panels directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.UI;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace FentaRel.Tests
{
    public class RibbonJobTests
    {
        /// <summary>
        /// Elements are joined with commas into the array. info is raw JSON placed inside the info
        /// object, so callers pass a fragment such as a single property.
        /// </summary>
        static string Model(string info, params string[] elements) => @"{ ""info"": {" + info + @"}, ""elements"": [ " + string.Join(", ", elements) + " ] }";

        static Element Get(Document doc, long id) => doc.GetElement(new ElementId(id));

        // Runs a command as Revit does on a button press: the active document, its selection, answers to
        // dialogs on standard input; returns what the command's TaskDialogs printed.
        internal static string Run(IExternalCommand command, Document doc, out Result result, out string message, params long[] selected)
        {
            // Activation makes the document active and replaces its selection with the given ids,
            // so an empty list runs with nothing selected.
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc).Selection.SetElementIds(selected.Select(id => new ElementId(id)).ToList());
            var input = Console.In;
            var output = Console.Out;
            var shown = new StringWriter();
            // With empty input, any prompt that reads standard input sees end of input instead of
            // waiting.
            Console.SetIn(new StringReader(""));
            Console.SetOut(shown);
            try
            {
                message = null;
                // The command data carries only the application, and the element set passed is
                // empty.
                result = command.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());
            }
            finally
            {
                // The console streams are restored in finally, so a throwing command does not
                // leave later tests writing into this buffer.
                Console.SetIn(input);
                Console.SetOut(output);
                // A dialog the command never showed is not answered in a later run.
                foreach (var idle in unanswered) Application.Idle -= idle;
                // Handlers that already answered were unsubscribed too; removing a handler that is
                // no longer subscribed does nothing.
                unanswered.Clear();
            }
            // The held failure is cleared before it is rethrown, so the next Run on this thread
            // starts clean. It is checked only after the console is restored and the handlers are
            // removed.
            if (answerFailed != null) { var failed = answerFailed; answerFailed = null; throw new InvalidOperationException("The dialog could not be answered.", failed); }
            return shown.ToString();
        }

        /// <summary>
        /// It is ThreadStatic because the Idle handler that records a failure runs on the thread
        /// pumping the dialog, which is the thread whose Run rethrows it.
        /// </summary>
        [ThreadStatic] static Exception answerFailed;
        /// <summary>
        /// The list is static and shared across tests; Run empties it at the end of each call.
        /// </summary>
        static readonly List<EventHandler> unanswered = new List<EventHandler>();

        // Answers the next dialog of type T once it shows, as a user would.
        static void WhenShown<T>(Action<T> answer, Func<T, bool> which = null) where T : Form
        {
            EventHandler idle = null;
            // The handler refers to itself through this variable, which is why the variable is
            // declared as null first.
            idle = (s, e) =>
            {
                // Idle fires repeatedly while the message loop waits, so the handler simply
                // returns until a visible form of type T that passes the optional filter is open.
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which == null || which(f)));
                if (form == null) return;
                // The handler unsubscribes before answering, so a dialog opened by the answer,
                // which pumps its own loop, cannot be answered twice by it.
                Application.Idle -= idle;
                // A failed answer closes the form so the blocked command can return, and Run then
                // rethrows the failure.
                try { answer(form); }
                catch (Exception ex) { answerFailed = ex; form.Close(); }
            };
            Application.Idle += idle;
            // Recorded so that Run can remove the handler if the dialog never appears.
            unanswered.Add(idle);
        }

        /// <summary>
        /// The walk is depth-first and pre-order, listing each control before its children, so
        /// Single and First see nested controls too.
        /// </summary>
        static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// First throws when no button has exactly this text; inside an answer, that exception
        /// becomes the failure Run rethrows.
        /// </summary>
        static void Click(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text).PerformClick();

        // ---------------- Embed Layout ----------------

        const string Hanger = @"{ ""id"": 20, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""uniqueId"": ""hanger-20"",
                ""location"": { ""point"": [5.0, 0.0, 9.0] }, ""data"": { ""kind"": ""hanger"", ""rods"": [ { ""end"": [5.0, 0.0, 12.0] } ] } }";
        /// <summary>
        /// A layout-point family and its Point type, which Embed Layout needs in order to place
        /// anything.
        /// </summary>
        const string PointFamily = @"{ ""id"": 30, ""class"": ""Family"", ""name"": ""FF_Point"" },
            { ""id"": 31, ""class"": ""FamilySymbol"", ""name"": ""Point"", ""category"": ""OST_GenericModel"", ""data"": { ""family"": 30 } }";

        [Fact]
        public void EmbedLayoutMarksEachRodAnchorOnceAnInchBelowIt()
        {
            var doc = ModelJobTests.Open(Model("", Hanger, PointFamily));
            string shown = Run(new GenerateEmbedLayoutCommand(), doc, out Result result, out string message);
            Assert.True(result == Result.Succeeded, message + shown);
            var point = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
            // The rod ends at z 12, so the point sits at 12 - 1/12 ft, about 11.917.
            Assert.True(((LocationPoint)point.Location).Point.IsAlmostEqualTo(new XYZ(5, 0, 12 - 1.0 / 12)));
            Assert.StartsWith("FentaRel|LpPoint|", point.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            // A second run places nothing and counts the point carrying the FentaRel stamp as
            // already present, leaving one instance.
            shown = Run(new GenerateEmbedLayoutCommand(), doc, out result, out _);
            Assert.Contains("Points placed: 0\nAlready present: 1", shown);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElements());
        }

        [Fact]
        public void EmbedLayoutNeedsAnEditableProjectAndAPointFamily()
        {
            var readOnly = ModelJobTests.Open(Model(@"""isReadOnly"": true", Hanger, PointFamily));
            Run(new GenerateEmbedLayoutCommand(), readOnly, out Result result, out string message);
            Assert.Equal((Result.Failed, "Open an editable Revit project to add hanger layout points."), (result, message));
            var noFamily = ModelJobTests.Open(Model("", Hanger));
            string shown = Run(new GenerateEmbedLayoutCommand(), noFamily, out result, out _);
            Assert.Equal(Result.Failed, result);
            // Without a point family, each rod is reported by hanger id and rod index, and nothing
            // is placed.
            Assert.Contains("Hanger 20, rod 1: Load a layout-point family before adding hanger points.", shown);
            Assert.Empty(new FilteredElementCollector(noFamily).OfClass(typeof(FamilyInstance)).ToElements());
        }

        // ---------------- Rod Re-extend ----------------

        static string Clevis(long id, double x, string rod) => $@"{{ ""id"": {id}, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeAccessory"", ""type"": 41,
                ""location"": {{ ""point"": [{x}, 0.0, 9.0] }}, ""parameters"": {{ {rod} }} }}";

        [Fact]
        public void RodReextendReachesTheSlabAboveLessTheClearanceWithinTheRodLimits()
        {
            // The hangers sit at z 9 under a slab from x -1 to 25 at z 12. The exceptions are 53
            // at x 40, over no floor, and 54 at x 32, under a slab at z 30.
            var doc = ModelJobTests.Open(Model("",
                @"{ ""id"": 2, ""class"": ""View3D"", ""name"": ""3D"", ""data"": { ""viewType"": ""ThreeD"" } }",
                @"{ ""id"": 3, ""class"": ""Floor"", ""category"": ""OST_Floors"", ""bbox"": { ""min"": [-1.0, -5.0, 12.0], ""max"": [25.0, 5.0, 13.0] } }",
                @"{ ""id"": 40, ""class"": ""Family"", ""name"": ""Clevis Hanger"" }",
                @"{ ""id"": 41, ""class"": ""FamilySymbol"", ""name"": ""Std"", ""category"": ""OST_PipeAccessory"", ""data"": { ""family"": 40 } }",
                @"{ ""id"": 4, ""class"": ""Floor"", ""category"": ""OST_Floors"", ""bbox"": { ""min"": [30.0, -5.0, 30.0], ""max"": [35.0, 5.0, 31.0] } }",
                Clevis(50, 0, @"""Rod Length"": 1.0"), Clevis(51, 5, @"""Height"": 2.75"), Clevis(52, 10, ""), Clevis(53, 40, @"""Length"": 1.0"), Clevis(54, 32, @"""Rod Length"": 1.0")));
            string shown = Run(new HangerRodExtendCommand(), doc, out Result result, out string message);
            Assert.True(result == Result.Succeeded, message);
            // 12 ft slab, 9 ft hanger, 3 in clearance: 2.75 ft.
            Assert.Equal(2.75, Get(doc, 50).LookupParameter("Rod Length").AsDouble(), 9);
            // A slab 21 ft above: the rod stops at the 8 ft maximum.
            Assert.Equal(8.0, Get(doc, 54).LookupParameter("Rod Length").AsDouble(), 9);
            // Of the five, 50 and 54 are updated, and 51's Height already reads 2.75, so it is
            // unchanged. 52 has no rod parameter, and 53 finds no slab above.
            Assert.Contains("5 hanger(s) checked.", shown);
            Assert.Contains("Updated: 2\nUnchanged: 1\nNo Rod Param: 1\nNo Structure: 1", shown);
            // 53's Length stays at 1.0 because nothing above it was found.
            Assert.Equal(1.0, Get(doc, 53).LookupParameter("Length").AsDouble());
        }

        [Fact]
        public void RodReextendNeedsAThreeDimensionalView()
        {
            var doc = ModelJobTests.Open(Model("", @"{ ""id"": 40, ""class"": ""Family"", ""name"": ""Clevis Hanger"" }",
                @"{ ""id"": 41, ""class"": ""FamilySymbol"", ""name"": ""Std"", ""data"": { ""family"": 40 } }", Clevis(50, 0, @"""Rod Length"": 1.0")));
            // Without a 3D view nothing is measured, and the rod keeps its length.
            Assert.Contains("No hangers were re-measured", Run(new HangerRodExtendCommand(), doc, out _, out _));
            Assert.Equal(1.0, Get(doc, 50).LookupParameter("Rod Length").AsDouble());
        }

        // ---------------- Fix Unsupported Lengths ----------------

        static string LongPipe(long id, double length) => $@"{{ ""id"": {id}, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""parameters"": {{ ""RBS_PIPE_DIAMETER_PARAM"": 0.0833 }},
                ""location"": {{ ""curve"": [[0.0, {id}.0, 9.0], [{length}, {id}.0, 9.0]] }},
                ""connectors"": [ {{ ""id"": 0, ""origin"": [0.0, {id}.0, 9.0], ""direction"": [-1, 0, 0], ""radius"": 0.0417 }}, {{ ""id"": 1, ""origin"": [{length}, {id}.0, 9.0], ""direction"": [1, 0, 0], ""radius"": 0.0417 }} ] }}";

        [Fact]
        public void FixUnsupportedLengthsBreaksAnOverSpanPipeHalfTheTypedSpanFromItsStart()
        {
            var doc = ModelJobTests.Open(Model("", LongPipe(60, 30)));
            WhenShown<FixLengthsForm>(form =>
            {
                // The dialog's only number box holds the span. At 10 ft the break falls at half of
                // it, 5 ft from the start, leaving pieces of 5 and 25.
                All(form).OfType<NumericUpDown>().Single().Value = 10;
                Click(form, "Split");
            });
            string shown = Run(new FixUnsupportedLengthsCommand(), doc, out Result result, out string message);
            Assert.True(result == Result.Succeeded, message + shown);
            Assert.Contains("1 of 1 segment(s) split.", shown);
            var lengths = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Plumbing.Pipe)).Cast<MEPCurve>()
                .Select(p => Math.Round(((LocationCurve)p.Location).Curve.Length, 6)).OrderBy(l => l);
            Assert.Equal(new[] { 5.0, 25 }, lengths);
        }

        [Fact]
        public void FixUnsupportedLengthsStopsOnAShortRunOrACancelledDialog()
        {
            var doc = ModelJobTests.Open(Model("", LongPipe(60, 3)));
            // No dialog is armed here, so the 3 ft pipe must be dismissed before the span dialog
            // appears, and the command still reports Succeeded.
            Assert.Contains("No over-span segments found.", Run(new FixUnsupportedLengthsCommand(), doc, out Result result, out _));
            Assert.Equal(Result.Succeeded, result);
            doc = ModelJobTests.Open(Model("", LongPipe(60, 30)));
            // Cancel on the span dialog returns Cancelled and leaves the single pipe unsplit.
            WhenShown<FixLengthsForm>(form => Click(form, "Cancel"));
            Run(new FixUnsupportedLengthsCommand(), doc, out result, out _);
            Assert.Equal(Result.Cancelled, result);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Plumbing.Pipe)).ToElements());
        }

        // ---------------- Equipment Builder ----------------

        [Fact]
        public void EquipmentBuilderOpensOnTheFirstTemplateAndClosesOnBuild()
        {
            var doc = ModelJobTests.Open(Model(""));
            EquipmentBuildForm shownForm = null;
            string nav = null;
            WhenShown<EquipmentBuildForm>(form =>
            {
                shownForm = form;
                // The label texts are joined so the template position, shown as (1 / N), can be
                // checked.
                nav = string.Join("|", All(form).OfType<Label>().Select(l => l.Text));
                Click(form, "Build Assembly");
            });
            Run(new EquipmentBuildCommand(), doc, out Result result, out string message);
            // No base point is picked (Esc), so nothing is built.
            Assert.True(result == Result.Cancelled, message);
            Assert.Contains("(1 / ", nav);
            Assert.NotNull(shownForm.Config.Template);
            // The form must be gone after Build Assembly, whatever happens with the pick that
            // follows.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is EquipmentBuildForm);
        }

        // ---------------- Arrange Tags / Fix Overlaps ----------------

        internal static void InTransaction(Document doc, Action run)
        {
            // An exception from run skips Commit, and disposing the started transaction then rolls
            // it back.
            using (var tx = new Transaction(doc, "test")) { tx.Start(); run(); tx.Commit(); }
        }

        // Two straight fabrication pipes (piping ends facing apart) on a floor plan, tagged by a FentaRel preset (which stamps each tag).
        internal static Document TaggedModel(long activeView = 30)
        {
            // Each straight part belongs to service 1, lies on level 2 at z 9, and runs from x0 to
            // x1 with a connector at each end.
            string Part(int id, double x0, double x1) => $@"{{ ""id"": {id}, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationPipework"", ""level"": 2,
                ""location"": {{ ""curve"": [[{x0}, 0, 9], [{x1}, 0, 9]] }}, ""data"": {{ ""kind"": ""straight"", ""service"": 1 }},
                ""connectors"": [ {{ ""id"": 0, ""origin"": [{x0}, 0, 9], ""direction"": [-1, 0, 0], ""radius"": 0.1667, ""domain"": ""DomainPiping"" }},
                    {{ ""id"": 1, ""origin"": [{x1}, 0, 9], ""direction"": [1, 0, 0], ""radius"": 0.1667, ""domain"": ""DomainPiping"" }} ] }}";
            // The active view is spliced in by rewriting the start of the info object, which puts
            // activeView beside info at the top level.
            var doc = ModelJobTests.Open(Model(@"""fabrication"": { ""name"": ""Cfg"", ""services"": [ { ""id"": 1, ""name"": ""Plumbing"" } ] }",
                @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }",
                @"{ ""id"": 30, ""class"": ""ViewPlan"", ""name"": ""L1 Plan"", ""level"": 2, ""data"": { ""viewType"": ""FloorPlan"", ""scale"": 48 } }",
                @"{ ""id"": 31, ""class"": ""View3D"", ""name"": ""3D"", ""data"": { ""viewType"": ""ThreeD"" } }",
                @"{ ""id"": 4, ""class"": ""Family"", ""name"": ""FF Pipe Tag"" }",
                @"{ ""id"": 5, ""class"": ""FamilySymbol"", ""name"": ""Size"", ""category"": ""OST_FabricationPipeworkTags"", ""data"": { ""family"": 4 } }",
                Part(10, 0, 10), Part(11, 20, 30)).Replace(@"""info"": {", $@"""activeView"": {activeView}, ""info"": {{"));
            // Tags are placed on plan view 30 inside a transaction, whichever view is active,
            // using the preset for service 1.
            InTransaction(doc, () => new FentaRel.Services.FabTagPlacementService(doc).ApplyPreset((View)Get(doc, 30), null,
                new FentaRel.Models.FabTagPreset { Family = "FF Pipe Tag", Type = "Size", Service = 1 }));
            return doc;
        }

        /// <summary>
        /// Single is applied to both the tags and the tagged ids, so a host with no tag, or with
        /// two, fails the test.
        /// </summary>
        static IndependentTag TagOf(Document doc, long host) =>
            new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().Single(t => t.GetTaggedLocalElementIds().Single().Value == host);

        [Fact]
        public void ArrangeTagsCarriesATagLeftBehindByItsHostAndKeepsOneMovedByHand()
        {
            var doc = TaggedModel();
            XYZ head10 = TagOf(doc, 10).TagHeadPosition, head11 = TagOf(doc, 11).TagHeadPosition;
            InTransaction(doc, () =>
            {
                // Moving host 10 by 3 ft in Y leaves its tag behind, while tag 11 is dragged 2 ft
                // by hand.
                ElementTransformUtils.MoveElement(doc, new ElementId(10), new XYZ(0, 3, 0));
                TagOf(doc, 11).TagHeadPosition = head11 + new XYZ(2, 0, 0);
            });
            string shown = Run(new ArrangeTagsCommand(), doc, out Result result, out string message);
            Assert.True(result == Result.Succeeded, message + shown);
            Assert.Contains("Moved 1 tag(s). Left in place: 1. Unresolved: 0.", shown);
            Assert.Contains("1 moved by hand since FentaRel placed it", shown);
            // Tag 10 follows its host the full 3 ft, and tag 11 keeps its hand-placed spot.
            Assert.Equal(head10.Y + 3, TagOf(doc, 10).TagHeadPosition.Y, 6);
            Assert.True(TagOf(doc, 11).TagHeadPosition.IsAlmostEqualTo(head11 + new XYZ(2, 0, 0)));
        }

        [Fact]
        public void ArrangeTagsAsksForTagsWhenTheSelectionHoldsNone()
        {
            var doc = TaggedModel();
            XYZ head10 = TagOf(doc, 10).TagHeadPosition;
            InTransaction(doc, () => ElementTransformUtils.MoveElement(doc, new ElementId(10), new XYZ(0, 3, 0)));
            // Only pipe 10 is selected, with no tag, so the command asks for tags and moves
            // nothing.
            string shown = Run(new ArrangeTagsCommand(), doc, out Result result, out _, 10);
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Select the tags to arrange, or clear the selection to arrange unchanged FentaRel tags.", shown);
            Assert.True(TagOf(doc, 10).TagHeadPosition.IsAlmostEqualTo(head10));
        }

        [Fact]
        public void FixOverlapsSeparatesTheSelectedTagsLyingOnEachOther()
        {
            var doc = TaggedModel();
            // Tag 11 is stacked on tag 10, and both tags make up the selection.
            InTransaction(doc, () => TagOf(doc, 11).TagHeadPosition = TagOf(doc, 10).TagHeadPosition);
            string shown = Run(new FixTagOverlapsCommand(), doc, out Result result, out string message, TagOf(doc, 10).Id.Value, TagOf(doc, 11).Id.Value);
            Assert.True(result == Result.Succeeded, message + shown);
            Assert.Contains("Repositioned 1 tag(s).", shown);
            Assert.False(TagOf(doc, 11).TagHeadPosition.IsAlmostEqualTo(TagOf(doc, 10).TagHeadPosition));
        }

        [Fact]
        public void FixOverlapsRefusesAnUnlockedThreeDimensionalViewBeforeAnyTransaction()
        {
            // Active view 31 is the unlocked 3D view, while the tags still sit on plan 30.
            var doc = TaggedModel(31);
            string shown = Run(new FixTagOverlapsCommand(), doc, out Result result, out _);
            Assert.Equal(Result.Cancelled, result);
            Assert.Contains("Lock the 3D view (Save Orientation and Lock View) before tagging in it.", shown);
        }

        // ---------------- Auto-Spool ----------------

        static string Spoolable(long id, double x0, string spool = @"""""", string link0 = "", string link1 = "") =>
            $@"{{ ""id"": {id}, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationPipework"", ""data"": {{ ""kind"": ""straight"", ""service"": 1 }},
                ""parameters"": {{ ""FF_Spool"": {spool}, ""FF_ScheduleNumber"": """" }}, ""location"": {{ ""curve"": [[{x0}, 0, 9], [{x0 + 5}, 0, 9]] }},
                ""connectors"": [ {{ ""id"": 0, ""origin"": [{x0}, 0, 9], ""radius"": 0.1667{link0} }}, {{ ""id"": 1, ""origin"": [{x0 + 5}, 0, 9], ""radius"": 0.1667{link1} }} ] }}";

        /// <summary>
        /// 100 and 101 join end to start into one run, and 102, at x 20, is a run on its own.
        /// </summary>
        static readonly string[] TwoRuns =
        {
            Spoolable(100, 0, link1: @", ""connectedTo"": [[101, 0]]"), Spoolable(101, 5, link0: @", ""connectedTo"": [[100, 1]]"), Spoolable(102, 20)
        };

        // Answers the spool settings as a user would: the grouping picked by name, no assemblies or colour map.
        static void AnswerSpoolSettings(string grouping) => WhenShown<SpoolSettingsForm>(form =>
        {
            // The combo box is found by the grouping name it lists, so the answer does not depend
            // on control order.
            var box = All(form).OfType<ComboBox>().Single(c => c.Items.Contains(grouping));
            box.SelectedItem = grouping;
            foreach (var check in All(form).OfType<CheckBox>().Where(c => c.Text.StartsWith("Create")))
                check.Checked = false;
            Click(form, "Generate");
        });

        static string Spool(Document doc, long id) => Get(doc, id).LookupParameter("FF_Spool").AsString();

        [Fact]
        public void AutoSpoolNumbersEachConnectedRunAndItsScheduleNumber()
        {
            var doc = ModelJobTests.Open(Model("", TwoRuns));
            AnswerSpoolSettings("By Run");
            string shown = Run(new AutoSpoolCommand(), doc, out Result result, out string message);
            Assert.True(result == Result.Succeeded, message + shown);
            // Runs are numbered in order from M-SPL-001, and 102's schedule number here is the
            // number part of its spool, 002.
            Assert.Contains("Created 2 spool group(s).\n\n  M-SPL-001 (2 part(s))\n  M-SPL-002 (1 part(s))", shown);
            Assert.Equal(new[] { "M-SPL-001", "M-SPL-001", "M-SPL-002" }, new[] { Spool(doc, 100), Spool(doc, 101), Spool(doc, 102) });
            Assert.Equal("002", Get(doc, 102).LookupParameter("FF_ScheduleNumber").AsString());
        }

        [Fact]
        public void AutoSpoolRollsEveryStampBackWhenOneCannotBeWritten()
        {
            // Only 102's FF_Spool is read-only, yet 100, which could be written, ends up empty
            // too.
            var doc = ModelJobTests.Open(Model("", TwoRuns[0], TwoRuns[1], Spoolable(102, 20, @"{ ""value"": """", ""readOnly"": true }")));
            AnswerSpoolSettings("By Service");
            Run(new AutoSpoolCommand(), doc, out Result result, out string message);
            Assert.Equal((Result.Failed, "A spool assignment could not be written. The operation was rolled back."), (result, message));
            Assert.Equal("", Spool(doc, 100));
        }

        [Fact]
        public void AutoSpoolBySelectionNeedsASelection()
        {
            var doc = ModelJobTests.Open(Model("", TwoRuns));
            AnswerSpoolSettings("By Selection");
            // By Selection with an empty selection cancels with a note instead of spooling
            // anything.
            Assert.Contains("No elements selected.", Run(new AutoSpoolCommand(), doc, out Result result, out _));
            Assert.Equal(Result.Cancelled, result);
            AnswerSpoolSettings("By Selection");
            // With only 102 selected, numbering starts at 001 for that part and 100 stays blank.
            Run(new AutoSpoolCommand(), doc, out result, out _, 102);
            Assert.Equal((Result.Succeeded, "", "M-SPL-001"), (result, Spool(doc, 100), Spool(doc, 102)));
        }

        // ---------------- ITM Editor ----------------

        static string Status(Document doc, long id) => Get(doc, id).LookupParameter("FF_Status").AsString();

        // Types a new FF_Status into the editor's parameter grid and stages it for every part (closing the note that says so).
        static void StageStatus(ITMEditorForm form, string value)
        {
            // The grid is found by its Parameter column, and the second cell of the FF_Status row
            // takes the new value.
            var grid = All(form).OfType<DataGridView>().Single(g => g.Columns.Cast<DataGridViewColumn>().Any(c => c.HeaderText == "Parameter"));
            grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "FF_Status").Cells[1].Value = value;
            // The note shares the editor's title, so the filter excludes the editor itself. The
            // note is armed first because it appears during the click.
            WhenShown<Form>(note => note.Close(), note => note.Text == "ITM Editor" && !(note is ITMEditorForm));
            Click(form, "Apply to All Parts");
        }

        [Fact]
        public void ItmEditorAppliesAnEditedValueToEveryPartAndReportsTheOnesItCannotChange()
        {
            // 100's FF_Status is writable, 101's is read-only, and 102 has none.
            var doc = ModelJobTests.Open(Model("", Spoolable(100, 0).Replace(@"""FF_Spool""", @"""FF_Status"": ""Design"", ""FF_Spool"""),
                Spoolable(101, 5).Replace(@"""FF_Spool""", @"""FF_Status"": { ""value"": ""Design"", ""readOnly"": true }, ""FF_Spool"""), Spoolable(102, 20)));
            WhenShown<ITMEditorForm>(form =>
            {
                StageStatus(form, "Shop");
                Click(form, "OK");
            });
            string shown = Run(new ITMEditorCommand(), doc, out Result result, out string message, 100, 101, 102);
            Assert.True(result == Result.Succeeded, message + shown);
            Assert.Equal(new[] { "Shop", "Design" }, new[] { Status(doc, 100), Status(doc, 101) });
            // The read-only part is reported by id and parameter, while the part lacking FF_Status
            // is only counted.
            Assert.Contains("Part 101, FF_Status: FF_Status is read-only.\n1 part(s) do not have FF_Status.", shown);
        }

        [Fact]
        public void ItmEditorNeedsSelectedFabricationPartsAndACancelChangesNothing()
        {
            var doc = ModelJobTests.Open(Model("", Spoolable(100, 0).Replace(@"""FF_Spool""", @"""FF_Status"": ""Design"", ""FF_Spool""")));
            Assert.Contains("Select one or more fabrication parts first.", Run(new ITMEditorCommand(), doc, out Result result, out _));
            Assert.Equal(Result.Cancelled, result);
            WhenShown<ITMEditorForm>(form =>
            {
                StageStatus(form, "Shop");
                Click(form, "Cancel");
            });
            Run(new ITMEditorCommand(), doc, out result, out _, 100);
            // Cancel after staging returns Cancelled and leaves Design in place.
            Assert.Equal((Result.Cancelled, "Design"), (result, Status(doc, 100)));
        }

        // ---------------- Connector Defaults ----------------

        static string Connectors(long id, double x0, string slot1) => Spoolable(id, x0).Replace(@"""FF_Spool""", $@"""eM_Connector 1"": {slot1}, ""eM_Connector 2"": ""Groove"", ""FF_Spool""");

        static string Slot(Document doc, long id) => Get(doc, id).LookupParameter("eM_Connector 1").AsString();

        [Fact]
        public void ConnectorDefaultsRewritesEachConnectorThatMissesTheServiceRuleOnceTheAuditIsApplied()
        {
            // Both parts belong to service 1, Plumbing. 100's first connector is writable and
            // 101's is read-only, and both second connectors already read Groove.
            var doc = ModelJobTests.Open(Model(@"""fabrication"": { ""name"": ""Cfg"", ""services"": [ { ""id"": 1, ""name"": ""Plumbing"" } ] }",
                Connectors(100, 0, @"""Plain End"""), Connectors(101, 20, @"{ ""value"": ""Plain End"", ""readOnly"": true }")));
            WhenShown<ConnectorDefaultForm>(form =>
            {
                Click(form, "+ Add Rule");
                var combos = All(form).OfType<ComboBox>().ToList();
                var service = combos.Single(c => c.Items.Cast<object>().Any(i => i.ToString().Contains("Plumbing")));
                service.SelectedItem = service.Items.Cast<object>().First(i => i.ToString().Contains("Plumbing"));
                // The connector name is typed into the new rule's only editable (DropDown) combo
                // box.
                combos.Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "Groove";
                Click(form, "Save");
                Click(form, "Run Scan  →");
                Click(form, "Apply Fixes  →");
            });
            string shown = Run(new ConnectorDefaultCommand(), doc, out Result result, out string message);
            Assert.True(result == Result.Succeeded, message + shown);
            // One change is applied, to 100's first connector; 101's connector is read-only and
            // keeps Plain End.
            Assert.Contains("1 connector fix(es) applied.", shown);
            Assert.Equal(new[] { "Groove", "Plain End" }, new[] { Slot(doc, 100), Slot(doc, 101) });
        }

        [Fact]
        public void ConnectorDefaultsOffersTheFixesAfterAScanInApplyModeToo()
        {
            var doc = ModelJobTests.Open(Model(@"""fabrication"": { ""name"": ""Cfg"", ""services"": [ { ""id"": 1, ""name"": ""Plumbing"" } ] }", Connectors(100, 0, @"""Plain End""")));
            WhenShown<ConnectorDefaultForm>(form =>
            {
                Click(form, "+ Add Rule");
                var combos = All(form).OfType<ComboBox>().ToList();
                var service = combos.Single(c => c.Items.Cast<object>().Any(i => i.ToString().Contains("Plumbing")));
                service.SelectedItem = service.Items.Cast<object>().First(i => i.ToString().Contains("Plumbing"));
                combos.Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "Groove";
                Click(form, "Save");
                // Apply mode is chosen before the scan. The form may close on its own after
                // applying, hence the visibility check.
                All(form).OfType<RadioButton>().Single(r => r.Text.StartsWith("Apply")).Checked = true;
                Click(form, "Run Scan  →");
                Click(form, "Apply Fixes  →");
                if (form.Visible) form.Close();
            });
            Run(new ConnectorDefaultCommand(), doc, out Result result, out _);
            Assert.Equal((Result.Succeeded, "Groove"), (result, Slot(doc, 100)));
        }

        [Fact]
        public void ConnectorDefaultsClosedWithoutApplyingChangesNothing()
        {
            var doc = ModelJobTests.Open(Model(@"""fabrication"": { ""name"": ""Cfg"", ""services"": [ { ""id"": 1, ""name"": ""Plumbing"" } ] }", Connectors(100, 0, @"""Plain End""")));
            // Closing the form at once returns Cancelled and leaves the connector as it was.
            WhenShown<ConnectorDefaultForm>(form => form.Close());
            Run(new ConnectorDefaultCommand(), doc, out Result result, out _);
            Assert.Equal((Result.Cancelled, "Plain End"), (result, Slot(doc, 100)));
        }

        // ---------------- Insert Details ----------------

        // Picks a folder in the folder browser as a user would: down from My Computer, one folder at a time.
        static void PickFolder(Form dialog, string path)
        {
            var tree = All(dialog).OfType<TreeView>().Single();
            // The path is split on forward slashes only, and each segment is matched against node
            // text in turn.
            var segments = path.Trim('/').Split('/');
            // My Computer is looked for under the tree's first root node.
            var computer = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "My Computer");
            computer.Expand();
            // Each child of My Computer is expanded before its children are searched, and the
            // first child holding the first segment becomes the start.
            var node = computer.Nodes.Cast<TreeNode>().First(n => { n.Expand(); return n.Nodes.Cast<TreeNode>().Any(c => c.Text == segments[0]); });
            foreach (string segment in segments)
            {
                node.Expand();
                // Single fails when a segment is missing or appears twice.
                node = node.Nodes.Cast<TreeNode>().Single(c => c.Text == segment);
            }
            tree.SelectedNode = node;
            Click(dialog, "OK");
        }

        [Fact]
        public void InsertDetailsTakesEachDrawingOnceFromTheFolderAndItsSubfoldersPreferringTheDwg()
        {
            var doc = ModelJobTests.Open(Model("", @"{ ""id"": 40, ""class"": ""ViewFamilyType"", ""name"": ""Drafting View"", ""data"": { ""viewFamily"": ""Drafting"" } }"));
            string folder = Path.Combine(Path.GetTempPath(), "FentaRelTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            try
            {
                // In sub, A.DXF and A.dwg share a name; b.dxf sits at the top, and c.txt is not a
                // drawing. So b.dxf and A.dwg are taken and A.DXF is not.
                foreach (string file in new[] { "sub/A.DXF", "sub/A.dwg", "b.dxf", "c.txt" })
                    File.WriteAllText(Path.Combine(folder, file), "0\nEOF\n");
                WhenShown<Form>(dialog => PickFolder(dialog, folder), dialog => dialog.Text == "Browse For Folder");
                string shown = Run(new InsertDetailsCommand(), doc, out Result result, out string message);
                Assert.True(result == Result.Succeeded, message + shown);
                // The stand-in imports no drawing, so each one picked is listed as failed.
                Assert.Contains("0 detail(s) inserted as Drafting Views.\n\n2 failed:\nb.dxf — import returned false\nA.dwg — import returned false", shown);
                // Emptying the folder while keeping the subfolder makes the same pick find nothing
                // and cancel.
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) File.Delete(file);
                WhenShown<Form>(dialog => PickFolder(dialog, folder), dialog => dialog.Text == "Browse For Folder");
                Assert.Contains("No DWG or DXF files in that folder.", Run(new InsertDetailsCommand(), doc, out result, out _));
                Assert.Equal(Result.Cancelled, result);
            }
            finally { Directory.Delete(folder, true); }
        }

        // ---------------- Detail Browser (the panel is WPF; its hub actions load) ----------------

        [Fact]
        public void DetailBrowserListsAndInsertsOnlyDrawingsInsideTheLibrary()
        {
            var tree = DetailBrowserActions.Tree();
            Assert.True((bool)tree["ok"], (string)tree["error"]);
            string name = "FentaRelTests_" + Guid.NewGuid().ToString("N");
            // The test folder is made inside the library root that Tree reports, and it is removed
            // in finally.
            string folder = Path.Combine((string)tree["root"], name);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            try
            {
                foreach (string file in new[] { "b.DXF", "a.dwg", "c.txt" })
                    File.WriteAllText(Path.Combine(folder, file), "0\nEOF\n");
                Assert.Contains(DetailBrowserActions.Tree()["tree"]["children"], c => (string)c["path"] == name && (string)c["children"][0]["path"] == name + "/sub");
                var list = DetailBrowserActions.List(new Newtonsoft.Json.Linq.JObject { ["folder"] = name });
                // List returns only drawings, upper-case extensions included, ordered by path with
                // a.dwg before b.DXF; neither the subfolder nor c.txt appears.
                Assert.Equal(new[] { name + "/a.dwg", name + "/b.DXF" }, list["files"].Select(f => (string)f["path"]));
                Assert.Equal("That folder is not in the detail library.", (string)DetailBrowserActions.List(new Newtonsoft.Json.Linq.JObject { ["folder"] = "../" })["error"]);
                var doc = ModelJobTests.Open(Model("", @"{ ""id"": 40, ""class"": ""ViewFamilyType"", ""name"": ""Drafting View"", ""data"": { ""viewFamily"": ""Drafting"" } }"));
                // A text file, a path starting above the library, and one climbing out through ..
                // are all refused, leaving nothing to insert.
                var refused = DetailBrowserActions.Insert(doc, Newtonsoft.Json.Linq.JObject.Parse($@"{{ ""files"": [ ""{name}/c.txt"", ""../{name}/a.dwg"", ""{name}/../../x.dwg"" ] }}"));
                Assert.Equal("Choose at least one drawing.", (string)refused["error"]);
                var inserted = DetailBrowserActions.Insert(doc, Newtonsoft.Json.Linq.JObject.Parse($@"{{ ""files"": [ ""{name}/a.dwg"" ] }}"));
                // The stand-in imports no drawing.
                Assert.Equal((false, 0, 1), ((bool)inserted["ok"], (int)inserted["inserted"], (int)inserted["failed"]));
            }
            finally { Directory.Delete(folder, true); }
        }

        // ---------------- Submittal importer (the panel is WPF; its service loads) ----------------

        [Fact]
        public void EquipmentImporterWritesEachSubmittalRowOntoTheUnitWithItsMark()
        {
            string Unit(long id, string mark, string make) => $@"{{ ""id"": {id}, ""class"": ""FamilyInstance"", ""category"": ""OST_MechanicalEquipment"",
                ""parameters"": {{ ""ALL_MODEL_MARK"": ""{mark}"", ""Manufacturer"": {make} }} }}";
            // Unit 10 has a writable Manufacturer and unit 11 a read-only one, while unit 12 gets
            // no submittal row.
            var doc = ModelJobTests.Open(Model("", Unit(10, "AHU-1", @"""""" ), Unit(11, "AHU-2", @"{ ""value"": """", ""readOnly"": true }"), Unit(12, "AHU-3", @"""""")));
            // ahu-1 matches AHU-1 despite the case difference, and RTU-9 matches no unit.
            var rows = Newtonsoft.Json.Linq.JArray.Parse(@"[ { ""Mark"": ""ahu-1"", ""Make"": ""Trane"", ""Volts"": 460 }, { ""Mark"": ""AHU-2"", ""Make"": ""Carrier"" }, { ""Mark"": ""RTU-9"", ""Make"": ""York"" } ]");
            // As the hub's equipment-importer/commit action calls it.
            var columns = new List<FentaRel.Services.EquipmentImportService.ColumnMap>
            {
                new FentaRel.Services.EquipmentImportService.ColumnMap { Header = "Make", ParamName = "Manufacturer", Scope = "Instance" },
                new FentaRel.Services.EquipmentImportService.ColumnMap { Header = "Volts", ParamName = "Voltage", Scope = "Instance" }
            };
            var preview = new FentaRel.Services.EquipmentImportService().PreviewMatch(doc, rows, columns, "Mark");
            Assert.Equal(new[] { "RTU-9" }, preview.UnmatchedRows.Select(r => r.Key));
            Assert.Equal(new[] { "AHU-3" }, preview.UnmatchedEquipment.Select(e => e.Mark));
            var report = new FentaRel.Services.EquipmentImportService().Commit(doc, rows, columns, "Mark");
            // Two rows match. One value is written, 10's Manufacturer, and two are skipped: 10 has
            // no Voltage, and 11's Manufacturer is read-only.
            Assert.Equal((2, 1, 2), (report.Matched, report.ParamsWritten, report.ParamsSkipped));
            Assert.Equal(new[] { "Trane", "" }, new[] { 10L, 11L }.Select(id => Get(doc, id).LookupParameter("Manufacturer").AsString()));
            Assert.Equal(new[] { "Voltage: param missing", "Manufacturer: read-only" }, report.Outcomes.SelectMany(o => o.SkipReasons));
            // Keying on a column the rows lack matches nothing and returns an error.
            Assert.Equal("No matched rows. Check the key column and that equipment is placed.", new FentaRel.Services.EquipmentImportService().Commit(doc, rows, columns, "Tag").Error);
        }

        [Fact]
        public void EquipmentImporterTakesMarksThatDifferInCaseAsOneAndKeepsEachRowOnItsUnit()
        {
            string Unit(long id, string mark) => $@"{{ ""id"": {id}, ""class"": ""FamilyInstance"", ""category"": ""OST_MechanicalEquipment"",
                ""parameters"": {{ ""ALL_MODEL_MARK"": ""{mark}"", ""Manufacturer"": """" }} }}";
            // Units 10 and 11 carry marks that differ only in case, and the null row is skipped.
            var doc = ModelJobTests.Open(Model("", Unit(10, "AHU-1"), Unit(11, "ahu-1"), Unit(12, "AHU-2")));
            var rows = Newtonsoft.Json.Linq.JArray.Parse(@"[ null, { ""Mark"": ""AHU-1"", ""Make"": ""Trane"" }, { ""Mark"": ""AHU-2"", ""Make"": ""Carrier"" } ]");
            var columns = new List<FentaRel.Services.EquipmentImportService.ColumnMap> { new FentaRel.Services.EquipmentImportService.ColumnMap { Header = "Make", ParamName = "Manufacturer", Scope = "Instance" } };
            var report = new FentaRel.Services.EquipmentImportService().Commit(doc, rows, columns, "Mark");
            // The AHU-1 row writes to unit 10 only, leaving 11 blank, and the AHU-2 row writes to
            // 12. So two rows match and two values are written.
            Assert.Equal((2, 2), (report.Matched, report.ParamsWritten));
            Assert.Equal(new[] { "Trane", "", "Carrier" }, new[] { 10L, 11L, 12L }.Select(id => Get(doc, id).LookupParameter("Manufacturer").AsString()));
        }

        // ---------------- CAD Ingest (the panel is WPF; its service loads) ----------------

        [Theory]
        [InlineData("M-401 Equipment.dwg", "M-401", "Schedule")]
        [InlineData("S-301.dxf", "S-301", "Detail")]
        [InlineData("../../plan M-101.dwg", "M-101", "Plan")]
        [InlineData("notes.txt", null, "Spec")]
        public void CadIngestStagesAnUploadInsideItsSessionAndClassifiesItBySheetNumber(string name, string sheet, string role)
        {
            // As the hub's cad-ingest/upload action calls it.
            var ingest = new FentaRel.Services.CadIngestService();
            // The GUID suffix gives each case its own session folder, which finally deletes.
            string session = ingest.CreateSession() + "-" + Guid.NewGuid().ToString("N");
            try
            {
                string path = ingest.StageFile(session, name, System.Text.Encoding.ASCII.GetBytes("0\nEOF\n"));
                // Even the name starting with ../.. is staged directly inside the session folder.
                Assert.Equal(Path.GetFullPath(ingest.SessionDir(session)), Path.GetDirectoryName(Path.GetFullPath(path)));
                var classified = ingest.Classify(path);
                // A name with no sheet number, such as notes.txt, gets null and the Spec role.
                Assert.Equal((sheet, role), (classified.SheetNumber, classified.Role.ToString()));
                // A session name that climbs out with ../ is refused.
                Assert.Throws<ArgumentException>(() => ingest.SessionDir("../" + session));
            }
            finally { ingest.DeleteSession(session); }
        }
    }
}
