/*
 * Runs the add-in's commands and services end to end on documents opened from JSON models through
 * ModelJobTests.Open, then checks the model afterwards. Straight, Fab, Hanger and similar helpers
 * write element JSON, and Model wraps it into a document. Run sets the selection, feeds scripted
 * answers through Console.In and calls Execute on one STA worker thread via OnRevitThread. A
 * dialog is filled in by calling WhenShown before Run. Run turns that pending action into a
 * WinForms timer on the worker thread, which waits for the titled form to become visible and then
 * acts on it. Both the pending dialog and the work queue are static, so these tests share them and
 * must run one at a time.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.Services;
using FentaRel.Services.Routing;
using Xunit;

namespace FentaRel.Tests
{
    // The commands open WinForms dialogs on the Xvfb display from one thread, as Revit does; they run alone so
    // that no other test makes forms meanwhile.
    [CollectionDefinition(nameof(CommandJobTests), DisableParallelization = true)]
    public class CommandJobsRunAlone { }

    /// <summary>
    /// Joining the collection defined above puts this class under its DisableParallelization
    /// setting, so xUnit runs it apart from other tests.
    /// </summary>
    [Collection(nameof(CommandJobTests))]
    public class CommandJobTests
    {
        // A straight along X from x0 to x1 at height z, side offset y: its two end connectors face outwards.
        static string Straight(long id, string cls, double x0, double x1, double radius = 0.25, double y = 0, double z = 0, string extra = "", string link0 = "", string link1 = "") =>
            $@"{{ ""id"": {id}, ""class"": ""{cls}"", ""category"": ""{(cls == "Duct" ? "OST_DuctCurves" : cls == "Pipe" ? "OST_PipeCurves" : "OST_FabricationPipework")}"", {extra}
                ""location"": {{ ""curve"": [[{x0}, {y}, {z}], [{x1}, {y}, {z}]] }},
                ""connectors"": [ {{ ""id"": 0, ""origin"": [{x0}, {y}, {z}], ""direction"": [-1, 0, 0], ""radius"": {radius}{link0} }},
                                  {{ ""id"": 1, ""origin"": [{x1}, {y}, {z}], ""direction"": [1, 0, 0], ""radius"": {radius}{link1} }} ] }}";

        /// <summary>
        /// Element fragments are joined verbatim, so each must be a complete JSON object. The info
        /// block stays empty; tests that need fabrication services, an active view or a read-only
        /// flag write the JSON by hand.
        /// </summary>
        internal static string Model(params string[] elements) => @"{ ""info"": {}, ""elements"": [ " + string.Join(", ", elements) + " ] }";

        /// <summary>
        /// Revit's GetElement returns null for an id that is no longer in the document, which the
        /// deletion checks rely on.
        /// </summary>
        internal static Element Get(Document doc, long id) => doc.GetElement(new ElementId(id));

        /// <summary>
        /// Single throws if the element has no connector with that id, or has more than one.
        /// </summary>
        static Connector End(Document doc, long id, int connector) => FentaRel.Helpers.ConnectorHelper.GetConnectors(Get(doc, id)).Single(c => c.Id == connector);

        // Runs a command as the stand-in host does: an ExternalCommandData over the opened document, the
        // selection set first, answers to picks and dialogs on standard input.
        internal static Result Run(IExternalCommand command, Document doc, string answers, out string message, params long[] selected)
        {
            // The selection is set before Execute so that commands reading the current selection
            // see these ids; an empty ids list means nothing is selected.
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc).Selection.SetElementIds(selected.Select(id => new ElementId(id)).ToList());
            var input = System.Console.In;
            // Each line of answers is consumed in order by the command's prompts. The original
            // reader is restored in the finally block even when the command throws.
            System.Console.SetIn(new StringReader(answers));
            try
            {
                // said stays null unless the command writes a message, which
                // PartsMapperOpensItsMatchingFormOnTheSelectionAndCloses relies on.
                string said = null;
                var result = OnRevitThread(() =>
                {
                    // The timer is created here, on the same thread that will show the form. It is
                    // then cleared, so each WhenShown arms exactly one following Run.
                    if (_pendingDialog != null) StartDialogTimer(_pendingDialog.Value.Title, _pendingDialog.Value.Act);
                    _pendingDialog = null;
                    // Only Application is filled in on ExternalCommandData, and the elements set
                    // is empty.
                    return command.Execute(new ExternalCommandData { Application = ui }, ref said, new ElementSet());
                });
                message = said;
                return result;
            }
            finally { System.Console.SetIn(input); }
        }

        // Revit runs commands and owns its windows on one UI thread; WinForms under Mono wants the same,
        // so commands (and the forms they open) run on one thread here too.
        internal static readonly System.Collections.Concurrent.BlockingCollection<System.Action> RevitThreadWork = StartRevitThread();

        /// <summary>
        /// Creates the work queue and the one thread that drains it forever. IsBackground lets the
        /// test process exit while that thread waits for work.
        /// </summary>
        static System.Collections.Concurrent.BlockingCollection<System.Action> StartRevitThread()
        {
            var work = new System.Collections.Concurrent.BlockingCollection<System.Action>();
            var thread = new System.Threading.Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            // The apartment state has to be set before Start; once the thread is running, setting
            // it throws.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Posts job to the worker thread and blocks until it finishes, then returns its result or
        /// rethrows its exception. It must not be called from inside a job, because the worker
        /// would then wait on itself.
        /// </summary>
        internal static T OnRevitThread<T>(System.Func<T> job)
        {
            T result = default(T);
            System.Exception error = null;
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                // done is set in finally, so the caller is released whether the job returns or
                // throws.
                RevitThreadWork.Add(() => { try { result = job(); } catch (System.Exception ex) { error = ex; } finally { done.Set(); } });
                // This wait has no timeout. A command whose modal dialog is never closed keeps the
                // calling test waiting.
                done.Wait();
            }
            // ExceptionDispatchInfo rethrows on the caller's thread while keeping the worker's
            // stack trace.
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        // ---------------- Heal Runs ----------------

        [Fact]
        public void HealRunsExtendsOnePipeAcrossATwoInchGapAndConnectsTheEnds()
        {
            // The two pipes are collinear and the same size, with a 2 in gap between x = 5 and x =
            // 5 + 2/12.
            var doc = ModelJobTests.Open(Model(Straight(50, "Pipe", 0, 5), Straight(51, "Pipe", 5 + 2.0 / 12, 9)));
            Assert.Equal(Result.Succeeded, Run(new HealRunsCommand(), doc, "yes\n\n", out string message));
            // The connection is accepted in either direction, and the command's message is shown
            // if the check fails.
            Assert.True(End(doc, 50, 1).IsConnectedTo(End(doc, 51, 0)) || End(doc, 51, 0).IsConnectedTo(End(doc, 50, 1)), message);
            // The ends now share one point, so a pipe was stretched across the gap rather than
            // only joined logically.
            Assert.True(End(doc, 50, 1).Origin.IsAlmostEqualTo(End(doc, 51, 0).Origin));
        }

        [Theory]
        [InlineData("Pipe", 5 + 3.1 / 12, 0.25, 0.0)]      // gap over 3 in
        [InlineData("Pipe", 5 + 1.0 / 12, 0.5, 0.0)]       // size mismatch
        [InlineData("Pipe", 5 + 1.0 / 12, 0.25, 0.01)]     // parallel, off the axis
        [InlineData("Pipe", 5 - 1.0 / 12, 0.25, 0.0)]      // overlapping runs
        [InlineData("Duct", 5 + 1.0 / 12, 0.25, 0.0)]      // a pipe never heals to a duct
        public void HealRunsLeavesGapsThatAreNotCollinearSameSizeAndWithinThreeInches(string cls, double x0, double radius, double y)
        {
            var doc = ModelJobTests.Open(Model(Straight(50, "Pipe", 0, 5), Straight(51, cls, x0, 9, radius, y)));
            Assert.Equal(Result.Succeeded, Run(new HealRunsCommand(), doc, "yes\n\n", out _));
            // Pipe 50's end stays open and still at x = 5, so it was neither joined nor extended.
            Assert.False(End(doc, 50, 1).IsConnected);
            Assert.True(End(doc, 50, 1).Origin.IsAlmostEqualTo(new XYZ(5, 0, 0)));
        }

        [Fact]
        public void HealRunsBridgesTheNearestEndFirstAndEachEndOnce()
        {
            // Pipes 51 and 52 both lie on 50's axis beyond its open end, 2 in and 1 in away.
            var doc = ModelJobTests.Open(Model(Straight(50, "Pipe", 0, 5), Straight(51, "Pipe", 5 + 2.0 / 12, 9), Straight(52, "Pipe", 5 + 1.0 / 12, 8)));
            // Pipe 52 starts 1 in from pipe 50's end and pipe 51 starts 2 in from it; the nearer
            // one is taken.
            Assert.Equal(Result.Succeeded, Run(new HealRunsCommand(), doc, "yes\n\n", out _));
            Assert.True(End(doc, 50, 1).IsConnectedTo(End(doc, 52, 0)) || End(doc, 52, 0).IsConnectedTo(End(doc, 50, 1)));
            // Pipe 50's end is used once, so pipe 51 is left open even though it lies within
            // range.
            Assert.False(End(doc, 51, 0).IsConnected);
        }

        [Fact]
        public void HealRunsDeclinedOrOnAReadOnlyModelChangesNothing()
        {
            // The 0.1 ft (1.2 in) gap is healable, so only the "no" answer keeps it open.
            var doc = ModelJobTests.Open(Model(Straight(50, "Pipe", 0, 5), Straight(51, "Pipe", 5.1, 9)));
            Assert.Equal(Result.Cancelled, Run(new HealRunsCommand(), doc, "no\n", out _));
            Assert.False(End(doc, 50, 1).IsConnected);
            var readOnly = ModelJobTests.Open(@"{ ""info"": { ""isReadOnly"": true }, ""elements"": [] }");
            // A read-only model fails before any prompt is answered, and the message names the
            // cause.
            Assert.Equal(Result.Failed, Run(new HealRunsCommand(), readOnly, "yes\n", out string message));
            Assert.StartsWith("The active project is read-only", message);
        }

        // ---------------- Consolidate Run (Fab Heal) ----------------

        static string Link(long id, int connector) => $@", ""connectedTo"": [[{id}, {connector}]]";

        /// <summary>
        /// The Length dimension equals the span x1 − x0, so CenterlineLength starts out at the
        /// drawn length.
        /// </summary>
        static string Fab(long id, string kind, double x0, double x1, double radius = 0.25, string link0 = "", string link1 = "", double y = 0) =>
            Straight(id, "FabricationPart", x0, x1, radius, y, 0, $@"""data"": {{ ""kind"": ""{kind}"", ""dimensions"": {{ ""Length"": {x1 - x0} }} }},", link0, link1);

        // Straight 60 (4 ft), coupling 61 (half an inch), straight 62 (2 ft), joined end to end along X;
        // a hanger on 62; the extra elements stand beside them.
        static Document FabRun(double radius62 = 0.25, double y62 = 0, string extra = null, bool branch = false) => ModelJobTests.Open(Model(new[]
        {
            Fab(60, "straight", 0, 4, link1: Link(61, 0)),
            Fab(61, "fitting", 4, 4 + 0.5 / 12, link0: Link(60, 1), link1: branch ? @", ""connectedTo"": [[62, 0], [64, 0]]" : Link(62, 0)),
            Fab(62, "straight", 4 + 0.5 / 12, 6, radius62, Link(61, 1), y: y62),
            @"{ ""id"": 63, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""data"": { ""kind"": ""hanger"", ""host"": 62 } }"
        }.Concat(extra == null ? new string[0] : new[] { extra }).ToArray()));

        /// <summary>
        /// The cast throws if an id is not a FabricationPart. A deleted id gives null, because
        /// GetElement returns null and casting null succeeds.
        /// </summary>
        static FabricationPart[] Parts(Document doc, params long[] ids) => ids.Select(id => (FabricationPart)Get(doc, id)).ToArray();

        [Fact]
        public void ConsolidateRunCollapsesStraightCouplingStraightIntoTheLongestStretchedToTheSpan()
        {
            var doc = FabRun();
            // Straight 60 is kept because it is the longest piece (4 ft against 2 ft).
            Assert.Equal(Result.Succeeded, Run(new FabHealCommand(), doc, "yes\n\n", out string message, 60, 61, 62));
            Assert.Null(Get(doc, 61));
            Assert.Null(Get(doc, 62));
            // 4 + 0.5/12 + (2 − 0.5/12) = 6, so straight 60 now spans the whole run from x = 0 to
            // x = 6.
            Assert.Equal(6, ((FabricationPart)Get(doc, 60)).CenterlineLength, 6);
            // The kept straight's start stays at the origin; only its far end moves.
            Assert.True(End(doc, 60, 0).Origin.IsAlmostEqualTo(XYZ.Zero));
            // The hanger on the removed straight stays where it was, without a host.
            Assert.Equal(ElementId.InvalidElementId, ((FabricationPart)Get(doc, 63)).GetHostedInfo().HostId ?? ElementId.InvalidElementId);
        }

        [Theory]
        [InlineData(0.5, 0.0, "")]                                 // the run mixes sizes
        [InlineData(0.25, 0.01, "")]                               // the run is not collinear
        [InlineData(0.25, 0.0, "tap")]                             // a removed piece carries a tap
        [InlineData(0.25, 0.0, "branch")]                          // a third straight on the coupling's end: not one chain
        public void ConsolidateRunSkipsARunItCannotCollapseAndLeavesItWhole(double radius62, double y62, string extra)
        {
            // 64 is a tap hosted on 62, a straight branching from the coupling's far end, or a
            // lone straight at x 20–21. The last argument adds 62 and 64 to the coupling's far
            // connections in the branch case.
            var doc = FabRun(radius62, y62,
                extra == "tap" ? @"{ ""id"": 64, ""class"": ""FabricationPart"", ""data"": { ""kind"": ""tap"", ""host"": 62 } }"
                : extra == "branch" ? Fab(64, "straight", 4 + 0.5 / 12, 7, link0: Link(61, 1)) : Fab(64, "straight", 20, 21), extra == "branch");
            // The service is called directly here and returns counts instead of a command result.
            var result = new FabHealService(doc).HealSelection(Parts(doc, 60, 61, 62, 64));
            Assert.Equal(0, result.RunsHealed);
            Assert.Equal(1, result.RunsSkipped);
            Assert.All(new long[] { 60, 61, 62 }, id => Assert.NotNull(Get(doc, id)));
            // Straight 60 keeps its 4 ft length, and hanger 63 stays hosted on 62, so a skipped
            // run is left exactly as it was.
            Assert.Equal(4, ((FabricationPart)Get(doc, 60)).CenterlineLength, 6);
            Assert.Equal(62, ((FabricationPart)Get(doc, 63)).GetHostedInfo().HostId.Value);
        }

        // ---------------- DS Hangers ----------------

        static string Hanger(long id, string comments, bool geometry = true) =>
            $@"{{ ""id"": {id}, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""uniqueId"": ""h-{id}"", ""data"": {{ ""kind"": ""hanger"" }}"
            + (comments == null ? "" : $@", ""parameters"": {{ ""ALL_MODEL_INSTANCE_COMMENTS"": ""{comments}"" }}")
            + (geometry ? @", ""bbox"": { ""min"": [0, 0, 8], ""max"": [0.5, 0.5, 9] }" : "") + " }";

        /// <summary>
        /// Collects every DirectShape in the document; the conversion tests expect exactly one
        /// mirror.
        /// </summary>
        static DirectShape[] Mirrors(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToArray();

        [Fact]
        public void DsHangersReplacesTheSelectedFabHangerByAGenericModelMirrorKeepingItsTag()
        {
            // The selection also holds straight 73, which the command has to pass over.
            var doc = ModelJobTests.Open(Model(Hanger(70, "FentaRel|Hanger|pipe-a"), Fab(73, "straight", 0, 4)));
            Assert.Equal(Result.Succeeded, Run(new ConvertHangersToDsCommand(), doc, "\n", out string message, 70, 73));
            Assert.Null(Get(doc, 70));
            var mirror = Assert.Single(Mirrors(doc));
            // The mirror's ApplicationDataId is the last segment of the "FentaRel|Hanger|"
            // comment.
            Assert.Equal("pipe-a", mirror.ApplicationDataId);
            Assert.Equal(BuiltInCategory.OST_GenericModel, (BuiltInCategory)mirror.Category.Id.Value);
            // The full comments text is copied onto the mirror.
            Assert.Equal("FentaRel|Hanger|pipe-a", mirror.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString());
            Assert.NotNull(Get(doc, 73));
        }

        [Fact]
        public void DsHangersKeysAnUntaggedHangerByItsOwnIdAndLeavesOneWithoutGeometry()
        {
            var doc = ModelJobTests.Open(Model(Hanger(71, null), Hanger(72, "FentaRel|Hanger|pipe-b", geometry: false), Fab(73, "straight", 0, 4)));
            // ConvertFabHangersToDs is called directly, so the test opens the transaction that the
            // command would otherwise open.
            using (var tx = new Transaction(doc, "Convert Hangers to DirectShape"))
            {
                tx.Start();
                // It returns 1 because hanger 72 has no bounding box and is not converted.
                Assert.Equal(1, HangerAutoUpdater.ConvertFabHangersToDs(doc, Parts(doc, 71, 72)));
                tx.Commit();
            }
            // With no tag in its comments, hanger 71 is keyed by its UniqueId.
            Assert.Equal("h-71", Assert.Single(Mirrors(doc)).ApplicationDataId);
            Assert.NotNull(Get(doc, 72));
            // A selection without fab hangers stops before any change.
            Assert.Equal(Result.Cancelled, Run(new ConvertHangersToDsCommand(), doc, "\n", out _, 73));
        }

        // ---------------- Align Bottom of Insulation ----------------

        // Fills the WinForms dialog with the given title once the next command shows it (on the Xvfb display).
        static (string Title, System.Action<System.Windows.Forms.Form> Act)? _pendingDialog;

        /// <summary>
        /// Overwrites any earlier pending action, so only one dialog per Run can be scripted this
        /// way.
        /// </summary>
        internal static void WhenShown(string title, System.Action<System.Windows.Forms.Form> act) => _pendingDialog = (title, act);

        /// <summary>
        /// Polls every 50 ms on the creating thread's message loop until a form with this exact
        /// title is open and visible.
        /// </summary>
        static void StartDialogTimer(string title, System.Action<System.Windows.Forms.Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = OpenForm(title);
                if (form == null || !form.Visible) return;
                // The timer stops before act runs. act may open message boxes or close the form,
                // and those pump messages that would otherwise fire later ticks and run act again.
                timer.Stop();
                act(form);
            };
            timer.Start();
        }

        /// <summary>
        /// Matches the title exactly and returns null when no open form carries it.
        /// </summary>
        internal static System.Windows.Forms.Form OpenForm(string title) =>
            System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Text == title);

        /// <summary>
        /// Depth-first over nested controls, each parent before its children, in collection order.
        /// The tests index TextBoxes by position in this order, so reordering the dialog's controls
        /// moves [0] and [1].
        /// </summary>
        internal static T[] All<T>(System.Windows.Forms.Control parent) where T : System.Windows.Forms.Control =>
            parent.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToArray();

        /// <summary>
        /// First throws if no button has that exact text. PerformClick runs the button's Click
        /// handlers as a user click would.
        /// </summary>
        internal static void Click(System.Windows.Forms.Form form, string button) => All<System.Windows.Forms.Button>(form).First(b => b.Text == button).PerformClick();

        /// <summary>
        /// Passing a null view gives the model bounding box. For the insulated straight this box
        /// leaves out the insulation, as the expected values below show.
        /// </summary>
        static double Bottom(Document doc, long id) => Get(doc, id).get_BoundingBox(null).Min.Z;

        // Pipe 80 at z 0 joined to pipe 82 beyond it; fab straight 81 at z 2 with 1 in of insulation (all 6 in).
        static Document AlignModel() => ModelJobTests.Open(Model(
            Straight(80, "Pipe", 0, 5, link1: Link(82, 0)),
            Straight(82, "Pipe", 5, 9, link0: Link(80, 1)),
            Straight(81, "FabricationPart", 0, 5, z: 2, extra: @"""data"": { ""kind"": ""straight"", ""insulation"": 0.0833333333 },")));

        [Fact]
        public void AlignBottomSnapsThePicksBottomOfInsulationToTheTypedElevationAndReleasesOutsideJoins()
        {
            var doc = AlignModel();
            // The first text box takes the elevation, and "1" comes out as 1 ft.
            WhenShown("Align Bottom of Insulation", form =>
            {
                All<System.Windows.Forms.TextBox>(form)[0].Text = "1";
                Click(form, "OK");
            });
            Assert.Equal(Result.Succeeded, Run(new AlignBottomInsulationCommand(), doc, "\n", out string message, 80, 81));
            // Pipe 80 has no insulation, so its own bottom lands at 1.
            Assert.Equal(1, Bottom(doc, 80), 6);
            // Straight 81's insulation bottom is at 1, so its pipe bottom sits one inch of
            // insulation higher, at 1 + 1/12.
            Assert.Equal(1 + 1.0 / 12, Bottom(doc, 81), 6);
            // Pipe 82 was not selected. It stays at centre 0 − radius 0.25, and its joint to pipe
            // 80 is released.
            Assert.Equal(-0.25, Bottom(doc, 82), 6);
            Assert.False(End(doc, 82, 0).IsConnected);
        }

        [Fact]
        public void AlignBottomStacksFromTheLowestBottomWithTheGapBetweenInsulations()
        {
            var doc = AlignModel();
            WhenShown("Align Bottom of Insulation", form =>
            {
                // The stack mode's second text box takes the gap in inches, as the 2/12 in the
                // expected value shows.
                All<System.Windows.Forms.RadioButton>(form).First(r => r.Text.StartsWith("Stack")).Checked = true;
                All<System.Windows.Forms.TextBox>(form)[1].Text = "2";
                Click(form, "OK");
            });
            // The picks come in the order 81, 80, but stacking starts from the lowest bottom,
            // which is pipe 80 at −0.25.
            Assert.Equal(Result.Succeeded, Run(new AlignBottomInsulationCommand(), doc, "\n", out _, 81, 80));
            Assert.Equal(-0.25, Bottom(doc, 80), 6);
            // Pipe 80 takes 6 in; fab 81's insulation starts 2 in above it.
            Assert.Equal(-0.25 + 0.5 + 2.0 / 12 + 1.0 / 12, Bottom(doc, 81), 6);
        }

        [Fact]
        public void AlignBottomKeepsItsDialogOpenOnAnUnreadableElevationAndCancelMovesNothing()
        {
            var doc = AlignModel();
            bool stayedOpen = false;
            WhenShown("Align Bottom of Insulation", form =>
            {
                // "1,5" is not read as a number, so OK must leave the dialog open.
                All<System.Windows.Forms.TextBox>(form)[0].Text = "1,5";
                Click(form, "OK");
                // stayedOpen is read right after OK and before Cancel, which is what shows that OK
                // did not close the form.
                stayedOpen = form.Visible;
                Click(form, "Cancel");
            });
            // Cancel returns Cancelled: pipe 80 has not moved and pipe 82 is still joined.
            Assert.Equal(Result.Cancelled, Run(new AlignBottomInsulationCommand(), doc, "\n", out _, 80, 81));
            Assert.True(stayedOpen);
            Assert.Equal(-0.25, Bottom(doc, 80), 6);
            Assert.True(End(doc, 82, 0).IsConnected);
        }

        // ---------------- Add Custom Parameter ----------------

        static Result AddParameter(Document doc, string name, bool uncheckAll, out string message)
        {
            WhenShown("Add Custom Parameter", form =>
            {
                // The name goes into the first text box, and every listed category is unchecked
                // when asked.
                All<System.Windows.Forms.TextBox>(form)[0].Text = name;
                var categories = All<System.Windows.Forms.CheckedListBox>(form).Single();
                if (uncheckAll) for (int i = 0; i < categories.Items.Count; i++) categories.SetItemChecked(i, false);
                Click(form, "Add");
            });
            return Run(new AddCustomParameterCommand(), doc, "\n", out message);
        }

        [Fact]
        public void AddCustomParameterBindsTheNamedSharedParameterToThePickedCategories()
        {
            var doc = ModelJobTests.Open(Model(Fab(73, "straight", 0, 4)));
            // The name is padded with spaces, yet the lookup below finds it trimmed.
            Assert.Equal(Result.Succeeded, AddParameter(doc, " FF_TestNote ", false, out string message));
            Assert.NotNull(Get(doc, 73).LookupParameter("FF_TestNote"));
        }

        [Fact]
        public void AddCustomParameterRefusesAnEmptyNameAndStopsWithoutACategory()
        {
            var doc = ModelJobTests.Open(Model(Fab(73, "straight", 0, 4)));
            // A whitespace-only name fails with the message shown. Unchecking every category
            // cancels, and nothing is bound.
            Assert.Equal(Result.Failed, AddParameter(doc, "  ", false, out string message));
            Assert.Equal("Parameter name cannot be empty.", message);
            Assert.Equal(Result.Cancelled, AddParameter(doc, "FF_TestNote", true, out _));
            Assert.Null(Get(doc, 73).LookupParameter("FF_TestNote"));
        }

        // ---------------- PCAG fab detour (FabRerouteService) ----------------

        // Service 1 has a 90° elbow (3 in take-off, 6 in bore); straight 90 runs 10 ft along X, fitting 91 sits on its far end.
        const string Elbow = @"{ ""name"": ""90 Elbow"", ""part"": { ""connectors"": [
            { ""id"": 0, ""origin"": [0, 0, 0], ""direction"": [-1, 0, 0], ""radius"": 0.25 }, { ""id"": 1, ""origin"": [0.25, 0, 0.25], ""direction"": [0, 0, 1], ""radius"": 0.25 } ] } }";

        /// <summary>
        /// Service 1 ("Water") offers the given button in its Fittings palette. Straight 90 and
        /// fitting 91 are joined at x = 10, and both are on service 1.
        /// </summary>
        static Document JogModel(string button = Elbow) => ModelJobTests.Open(
            @"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""Water"", ""palettes"": [ { ""name"": ""Fittings"", ""buttons"": [ " + button + @" ] } ] } ] } }, ""elements"": [ "
            + Straight(90, "FabricationPart", 0, 10, extra: @"""data"": { ""kind"": ""straight"", ""service"": 1, ""dimensions"": { ""Length"": 10.0 } },", link1: Link(91, 0)) + ", "
            + Straight(91, "FabricationPart", 10, 10 + 0.5 / 12, extra: @"""data"": { ""kind"": ""fitting"", ""service"": 1 },", link0: Link(90, 1)) + " ] }");

        /// <summary>
        /// The service argument is the id checked against the run's actual service, and offsetFt is
        /// the rise of the jog. With inTransaction false the transaction is never started, and
        /// disposing it unstarted is harmless.
        /// </summary>
        static FabRerouteService.FabRerouteResult Jog(Document doc, double offsetFt, double kick = 0.2, int? service = 1, bool inTransaction = true)
        {
            // As PCAG Coordinate's Apply calls it: inside its transaction, with the service id Inspect recorded.
            using (var tx = new Transaction(doc, "PCAG Coordinate"))
            {
                if (inTransaction) tx.Start();
                var result = new FabRerouteService(doc).JogOverUnder((FabricationPart)Get(doc, 90), true, offsetFt, kick, service);
                if (inTransaction) tx.Commit();
                return result;
            }
        }

        static FabricationPart[] FabParts(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>().ToArray();

        [Fact]
        public void FabDetourJogsTheStraightOverByFiveLegsAndFourElbowsAndRejoinsTheFarFitting()
        {
            var doc = JogModel();
            var result = Jog(doc, 2);
            Assert.True(result.Success, result.Reason);
            // 10 parts are the shortened straight 90, fitting 91, four new legs and four elbows.
            Assert.Equal(10, FabParts(doc).Length);
            Assert.Equal(4, FabParts(doc).Count(p => p.Name == "90 Elbow"));
            // The highest connector lies at z = 2, the requested offset.
            Assert.Equal(2, FabParts(doc).SelectMany(p => FentaRel.Helpers.ConnectorHelper.GetConnectors(p)).Max(c => c.Origin.Z), 6);
            // Fitting 91 is joined to exactly one connector, and it sits at x = 10, where straight
            // 90 used to end.
            var rejoined = Assert.Single(End(doc, 91, 0).AllRefs.Cast<Connector>());
            Assert.True(rejoined.Origin.IsAlmostEqualTo(new XYZ(10, 0, 0)));
            // 1.75 ft matches the kick point 0.2 × 10 ft = 2 ft less the elbow's 0.25 ft take-off.
            Assert.Equal(1.75, ((FabricationPart)Get(doc, 90)).CenterlineLength, 6);
        }

        [Theory]
        [InlineData(0.0, 0.2, 1, true, "Offset must be positive.")]
        [InlineData(2.0, 0.5, 1, true, "Kick fraction must be in (0, 0.5).")]
        [InlineData(2.0, 0.2, 2, true, "The run's fabrication service changed after preview. Run Inspect again.")]
        [InlineData(2.0, 0.2, 1, false, "The jog needs an open Revit transaction. Nothing was changed.")]
        [InlineData(0.3, 0.2, 1, true, "The offset or kick is too short for the service's elbows. The fabrication straight was left as it was.")]
        public void FabDetourRefusesBadOffsetsKicksAndServicesAndLeavesTheStraightAsItWas(double offset, double kick, int service, bool inTransaction, string reason)
        {
            var doc = JogModel();
            var result = Jog(doc, offset, kick, service, inTransaction);
            Assert.False(result.Success);
            Assert.Equal(reason, result.Reason);
            // After any refusal only the two original parts exist, straight 90 keeps its 10 ft,
            // and its joint to fitting 91 is intact.
            Assert.Equal(2, FabParts(doc).Length);
            Assert.Equal(10, ((FabricationPart)Get(doc, 90)).CenterlineLength, 6);
            Assert.True(End(doc, 90, 1).IsConnectedTo(End(doc, 91, 0)));
        }

        [Fact]
        public void FabDetourNeedsANinetyDegreeElbowInTheRunsOwnService()
        {
            // Renaming the only button to "45 Elbow" leaves the service with no 90° elbow.
            var result = Jog(JogModel(Elbow.Replace("90 Elbow", "45 Elbow")), 2);
            Assert.False(result.Success);
            Assert.StartsWith("The run's loaded fabrication service (ID 1) has no matching 90° elbow.", result.Reason);
        }

        // ---------------- Spool Manager ----------------

        static string Spooled(long id, double length, string spool, string area = "", string status = "") =>
            Straight(id, "FabricationPart", 0, length, extra: $@"""data"": {{ ""kind"": ""straight"" }}, ""parameters"": {{ ""FF_Spool"": ""{spool}"", ""FF_PackageArea"": ""{area}"", ""FF_Status"": ""{status}"" }},");

        [Fact]
        public void SpoolManagerOpensOnTheProjectsSpoolsGroupedByFfSpoolAndCloses()
        {
            // Spools "S-2" and " s-2 " group together, a blank spool is left out, and the lengths
            // are 4 and 2.5 for S-2 and 1 for S-1.
            var doc = ModelJobTests.Open(Model(Spooled(100, 4, "S-2", "A1"), Spooled(101, 2.5, " s-2 ", "", "Shop"), Spooled(102, 1, "S-1"), Spooled(103, 1, " ")));
            // The command returns while its form is still open, so the rows are read afterwards.
            Assert.Equal(Result.Succeeded, Run(new SpoolManagerCommand(), doc, "\n", out string message));
            // The grid is read on the worker thread, which owns the form and its controls.
            var rows = OnRevitThread(() =>
            {
                var form = OpenForm("Spool Manager");
                try
                {
                    return All<System.Windows.Forms.DataGridView>(form).Single().Rows.Cast<System.Windows.Forms.DataGridViewRow>()
                        .Select(r => string.Join("|", r.Cells.Cast<System.Windows.Forms.DataGridViewCell>().Select(c => c.Value))).ToArray();
                }
                finally { Click(form, "Close"); }
            });
            // Rows are sorted by spool. S-2 counts 2 parts and 4 + 2.5 = 6.5 ft, and takes area A1
            // from 100 and status Shop from 101.
            Assert.Equal(new[] { "S-1||1|1|", "S-2|A1|2|6.5|Shop" }, rows);
            // After Close no form titled "Spool Manager" is open.
            Assert.Null(OnRevitThread(() => OpenForm("Spool Manager")));
        }

        // ---------------- Export to Beacon ----------------

        [Fact]
        public void BeaconExportIsRefusedOnAnExpiredBetaBeforeAnyKeyOrModelIsRead()
        {
            var doc = ModelJobTests.Open(Model(Fab(73, "straight", 0, 4)));
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc);
            // With these arguments the call is refused as an expired beta. The result reports ok
            // false, accessDenied true and the installer message.
            var refused = ExportToBeaconCommand.RunHeadless(ui, "Tower B", null, false, false, null, "view", true, false, 1, null);
            Assert.False((bool)refused["ok"]);
            Assert.True((bool)refused["accessDenied"]);
            Assert.Equal("This beta build has expired. Download the latest FentaRel beta installer to continue.", (string)refused["error"]);
        }

        [Theory]
        [InlineData("FabricationPart", "OST_FabricationHangers", "hanger", "hanger")]
        [InlineData("FabricationPart", "OST_FabricationPipework", "straight", "pipe")]
        [InlineData("FabricationPart", "OST_FabricationPipework", "fitting", "pipe-fitting")]
        [InlineData("FabricationPart", "OST_FabricationDuctwork", "straight", "duct")]
        [InlineData("FabricationPart", "OST_FabricationDuctwork", "tap", "duct-fitting")]
        [InlineData("FamilyInstance", "OST_MechanicalEquipment", "", "equipment")]
        [InlineData("FlexPipe", "OST_FlexPipeCurves", "", "flex")]
        [InlineData("FlexDuct", "OST_FlexDuctCurves", "", "flex")]
        [InlineData("Pipe", "OST_PipeCurves", "", null)]
        public void BeaconGroupsPartsByTradeAndStraightness(string cls, string category, string kind, string expected)
        {
            var doc = ModelJobTests.Open(Model($@"{{ ""id"": 5, ""class"": ""{cls}"", ""category"": ""{category}"", ""data"": {{ ""kind"": ""{kind}"" }} }}"));
            // Fabrication parts are grouped by category and kind, flex pipe and flex duct share
            // "flex", and a plain Pipe gets null.
            Assert.Equal(expected, ExportToBeaconCommand.GuessPartType(Get(doc, 5)));
        }

        // ---------------- Swap Service ----------------

        [Fact]
        public void SwapServiceMovesTheSelectedPartsToTheServicePickedByName()
        {
            var doc = ModelJobTests.Open(@"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 3, ""name"": ""Water"" }, { ""id"": 7, ""name"": ""Gas"" } ] } }, ""elements"": [ "
                + Straight(110, "FabricationPart", 0, 4, extra: @"""data"": { ""kind"": ""straight"", ""service"": 3 },") + ", "
                + Straight(111, "FabricationPart", 4, 8, extra: @"""data"": { ""kind"": ""straight"", ""service"": 3 },") + " ] }");
            WhenShown("Swap Fabrication Service", form =>
            {
                var services = All<System.Windows.Forms.ComboBox>(form).Single();
                // Selects the combo item whose text contains "Gas", which is service 7.
                services.SelectedIndex = services.Items.Cast<object>().ToList().FindIndex(i => i.ToString().Contains("Gas"));
                Click(form, "Swap");
            });
            Assert.Equal(Result.Succeeded, Run(new SwapServiceCommand(), doc, "\n", out string message, 110, 111));
            // Both selected straights move from service 3 to 7.
            Assert.Equal(new[] { 7, 7 }, Parts(doc, 110, 111).Select(p => p.ServiceId));
        }

        // ---------------- Fab Reconnect ----------------

        static string OnService(long id, double x0, double x1, int service, string link0 = "", string link1 = "") =>
            Straight(id, "FabricationPart", x0, x1, extra: $@"""data"": {{ ""kind"": ""straight"", ""service"": {service} }},", link0: link0, link1: link1);

        [Fact]
        public void FabReconnectClosesAHalfInchGapBetweenFacingEndsOfOneServiceModelWide()
        {
            // Two service-1 straights with a half-inch gap; nothing is selected, so the whole
            // model is scanned.
            var doc = ModelJobTests.Open(Model(OnService(120, 0, 4, 1), OnService(121, 4 + 0.5 / 12, 8, 1)));
            Assert.Equal(Result.Succeeded, Run(new FabReconnectCommand(), doc, "yes\n\n", out _));
            Assert.True(End(doc, 120, 1).IsConnectedTo(End(doc, 121, 0)));
            Assert.True(End(doc, 120, 1).Origin.IsAlmostEqualTo(End(doc, 121, 0).Origin));
        }

        [Theory]
        [InlineData(4 + 1.1 / 12, 1, false)]   // farther than an inch
        [InlineData(4 + 0.5 / 12, 2, false)]   // another service
        [InlineData(4 + 0.5 / 12, 1, true)]    // both parts held by other runs: neither is dragged
        public void FabReconnectLeavesEndsBeyondAnInchOnAnotherServiceOrHeldAtBothSides(double x0, int service, bool held)
        {
            // In the held case straights 119 and 122 are joined to the outer ends of 120 and 121,
            // so neither part is free to be moved.
            var doc = ModelJobTests.Open(held
                ? Model(OnService(120, 0, 4, 1, link0: Link(119, 1)), OnService(121, x0, 8, service, link1: Link(122, 0)),
                        OnService(119, -4, 0, 1, link1: Link(120, 0)), OnService(122, 8, 12, 1, link0: Link(121, 1)))
                : Model(OnService(120, 0, 4, 1), OnService(121, x0, 8, service)));
            // ReconnectAll is called without a transaction and returns counts.
            var result = new FabReconnectService(doc).ReconnectAll();
            Assert.Equal(0, result.Connected);
            // Only the held case counts as skipped. A gap over an inch, or two different services,
            // yields no candidate at all.
            Assert.Equal(held ? 1 : 0, result.Skipped);
            Assert.False(End(doc, 120, 1).IsConnected);
            // Straight 121's start has not moved from x0.
            Assert.True(End(doc, 121, 0).Origin.IsAlmostEqualTo(new XYZ(x0, 0, 0)));
        }

        // ---------------- Smart Tag All MEP (Tag Optimizer) ----------------

        // Pipes 140 and 141 share a type and lie within 2 ft of each other; pipe 142 is far off. View 30 is a plan, 31 a template.
        static Document TagModel(bool tagType = true) => ModelJobTests.Open(@"{ ""info"": {}, ""activeView"": 30, ""elements"": [
            { ""id"": 30, ""class"": ""ViewPlan"", ""name"": ""L1"", ""data"": { ""viewType"": ""FloorPlan"", ""scale"": 48 } },
            { ""id"": 31, ""class"": ""ViewPlan"", ""name"": ""Template"", ""data"": { ""viewType"": ""FloorPlan"", ""isTemplate"": true } },
            { ""id"": 7, ""class"": ""PipeType"", ""name"": ""Standard"" },"
            + (tagType ? @"{ ""id"": 4, ""class"": ""Family"", ""name"": ""Pipe Tag"" }, { ""id"": 5, ""class"": ""FamilySymbol"", ""name"": ""Size"", ""category"": ""OST_PipeTags"", ""data"": { ""family"": 4 } }," : "")
            + Straight(140, "Pipe", 0, 4, extra: @"""type"": 7,") + ", " + Straight(141, "Pipe", 0.5, 4.5, y: 1, extra: @"""type"": 7,") + ", "
            + Straight(142, "Pipe", 20, 24, extra: @"""type"": 7,") + " ] }");

        /// <summary>
        /// Collects every element id tagged by any tag in the document, sorted, so a duplicate tag
        /// would show up as a repeated id.
        /// </summary>
        static long[] Tagged(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .SelectMany(t => t.GetTaggedLocalElementIds()).Select(id => id.Value).OrderBy(id => id).ToArray();

        [Fact]
        public void SmartTagTagsEachMepRunOfTheViewOnceAndOneOfAClusterOfTheSameType()
        {
            var doc = TagModel();
            Assert.Equal(Result.Succeeded, Run(new TagOptimizerCommand(), doc, "\n", out _));
            // Pipes 140 and 141 share type 7 and lie within 2 ft of each other, so only 140 is
            // tagged; 142 stands alone and is tagged too.
            Assert.Equal(new long[] { 140, 142 }, Tagged(doc));
            Assert.Equal(Result.Succeeded, Run(new TagOptimizerCommand(), doc, "\n", out _));
            // A second run adds no tags to elements that already have one.
            Assert.Equal(new long[] { 140, 142 }, Tagged(doc));
        }

        [Fact]
        public void SmartTagStopsInAViewTemplateAndPlacesNothingWithoutATagType()
        {
            var doc = TagModel();
            var ui = new UIApplication(doc.Application);
            // The active view is set to template 31 and Execute is called directly rather than
            // through Run.
            ui.Activate(doc).ActiveView = (View)Get(doc, 31);
            string message = null;
            // In a view template the command cancels and places no tags.
            Assert.Equal(Result.Cancelled, OnRevitThread(() => new TagOptimizerCommand().Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet())));
            Assert.Empty(Tagged(doc));
            var untyped = TagModel(tagType: false);
            // Without a pipe tag type the command still succeeds, but places nothing.
            Assert.Equal(Result.Succeeded, Run(new TagOptimizerCommand(), untyped, "\n", out _));
            Assert.Empty(Tagged(untyped));
        }

        // ---------------- Pipe rack settings (rack page's load and save) ----------------

        [Fact]
        public void RackSettingsSavedInAProjectReplaceTheDefaultRulesAndWinOverTheUserFile()
        {
            // The user settings file is saved here and restored or deleted in finally, so the test
            // leaves it as it found it.
            string userFile = FentaRel.Models.PipeRackSettings.UserWritePath;
            string kept = File.Exists(userFile) ? File.ReadAllText(userFile) : null;
            try
            {
                var project = ModelJobTests.Open();
                // The save into the project holds a clearance of 3.5 and one rule.
                var saved = PipeRackSettingsBetaCommand.SaveFromBridge(project, Newtonsoft.Json.Linq.JObject.Parse(
                    @"{ ""settings"": { ""RodToStructureClearanceInches"": 3.5, ""Rules"": [ { ""Name"": ""Wide"", ""MaxSizeInches"": 24.0 } ] } }"));
                Assert.True((bool)saved["ok"], (string)saved["error"]);
                // A second save, from another freshly opened document with 4.0, must not change
                // what the first project loads.
                PipeRackSettingsBetaCommand.SaveFromBridge(ModelJobTests.Open(), Newtonsoft.Json.Linq.JObject.Parse(@"{ ""settings"": { ""RodToStructureClearanceInches"": 4.0 } }"));
                var loaded = PipeRackSettingsBetaCommand.LoadForBridge(project);
                Assert.True((bool)loaded["savedInProject"]);
                Assert.Equal(3.5, (double)loaded["settings"]["RodToStructureClearanceInches"]);
                // The loaded rules are the single saved "Wide" rule, so saved rules replace the
                // defaults rather than adding to them.
                Assert.Equal("Wide", (string)((Newtonsoft.Json.Linq.JArray)loaded["settings"]["Rules"]).Single()["Name"]);
                // An object without settings, and a null document, each return an error instead of
                // throwing.
                Assert.Equal("No rack settings to save.", (string)PipeRackSettingsBetaCommand.SaveFromBridge(project, new Newtonsoft.Json.Linq.JObject())["error"]);
                Assert.Equal("No active document.", (string)PipeRackSettingsBetaCommand.LoadForBridge(null)["error"]);
            }
            finally
            {
                // With no earlier file, the one written during the test is deleted.
                if (kept != null) File.WriteAllText(userFile, kept);
                else File.Delete(userFile);
            }
        }

        // ---------------- Parts Mapper ----------------

        // A mitered duct elbow (150), a steel tee (151), an 11.25° pipe elbow (153) and a fab fitting (152); service 1 offers a rectangular elbow.
        static Document AdjacencyModel() => ModelJobTests.Open(@"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""Duct"",
                ""palettes"": [ { ""name"": ""Rectangular Fittings"", ""buttons"": [ { ""name"": ""Rect Elbow"" }, { ""name"": ""Radius Ell"" } ] } ] } ] } }, ""elements"": [
            { ""id"": 4, ""class"": ""Family"", ""name"": ""Rectangular Elbow"" }, { ""id"": 5, ""class"": ""FamilySymbol"", ""name"": ""Mitered"", ""category"": ""OST_DuctFitting"", ""data"": { ""family"": 4 } },
            { ""id"": 6, ""class"": ""Family"", ""name"": ""Tee - Steel"" }, { ""id"": 7, ""class"": ""FamilySymbol"", ""name"": ""Standard"", ""category"": ""OST_PipeFitting"", ""data"": { ""family"": 6 } },
            { ""id"": 8, ""class"": ""Family"", ""name"": ""Elbow - Generic"" }, { ""id"": 9, ""class"": ""FamilySymbol"", ""name"": ""Standard"", ""category"": ""OST_PipeFitting"", ""data"": { ""family"": 8 } },
            { ""id"": 150, ""class"": ""FamilyInstance"", ""category"": ""OST_DuctFitting"", ""type"": 5 },
            { ""id"": 151, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeFitting"", ""type"": 7 },
            { ""id"": 153, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeFitting"", ""type"": 9, ""parameters"": { ""Angle"": 0.19634954084936207 } },
            { ""id"": 152, ""class"": ""FabricationPart"", ""name"": ""Elbow"", ""category"": ""OST_FabricationDuctwork"", ""data"": { ""kind"": ""fitting"" } } ] }");

        [Fact]
        public void PartsMapperClassifiesTheModelsFittingsAndSuggestsTheCatalogButtonThatScoresHighest()
        {
            var doc = AdjacencyModel();
            // With nothing selected the command scans the whole model, as here.
            var candidates = new AdjacencyDetectorService(doc).Detect(new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds().ToList());
            // Tee 151 and fabrication fitting 152 give no candidate, and 153 comes before 150 even
            // though its id is larger. 153's Angle parameter is in radians.
            Assert.Equal(new[] { "153 Low-Angle Elbow", "150 Mitered Elbow" }, candidates.Select(c => c.OriginalElementId.Value + " " + c.PatternLabel));
            Assert.Equal("Rectangular Fittings / Rect Elbow", candidates[1].SuggestedRule.DisplayName);
            // Only "Rect Elbow" is offered, not "Radius Ell" from the same palette.
            Assert.Single(candidates[1].AvailableRules);
            // The chosen rule starts out as the very same object as the suggested one.
            Assert.Same(candidates[1].SuggestedRule, candidates[1].ChosenRule);
        }

        [Fact]
        public void PartsMapperOpensItsMatchingFormOnTheSelectionAndCloses()
        {
            var doc = AdjacencyModel();
            // The form is closed at once, and a successful run leaves the message null.
            WhenShown("Parts Matching", form => form.Close());
            Assert.Equal(Result.Succeeded, Run(new PartsMapperCommand(), doc, "\n", out string message, 150));
            Assert.Null(message);
        }

        [Fact]
        public void PartsMapperKeepsAnOriginalWhoseLocationItCannotReadWhenOriginalsAreRemoved()
        {
            var doc = AdjacencyModel();
            // Confirms the apply and closes the closing summary, both message boxes over the form.
            var boxes = new System.Windows.Forms.Timer { Interval = 50 };
            boxes.Tick += (s, e) =>
            {
                var box = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
                    .FirstOrDefault(f => f.Visible && !(f is FentaRel.UI.PartsMatchingForm) && (f.Text == "Confirm Apply" || f.Text == "Parts Matching"));
                if (box == null) return;
                // The timer stops on the summary, the last box, before OK is clicked.
                if (box.Text == "Parts Matching") boxes.Stop();
                Click(box, "OK");
            };
            WhenShown("Parts Matching", form =>
            {
                // With Keep Originals unchecked, the apply also tries to remove the originals.
                All<System.Windows.Forms.CheckBox>(form).Single(c => c.Text.Contains("Keep Originals")).Checked = false;
                // The user picks the service and part for the elbow's row and checks it.
                var row = All<System.Windows.Forms.DataGridView>(form).Single().Rows[0];
                // Row 0 is elbow 150, the selected element. Cells 6 and 7 take the service and the
                // button by name.
                row.DataGridView.CurrentCell = row.Cells[1];
                row.Cells[6].Value = "Duct";
                row.Cells[7].Value = "Rect Elbow";
                Click(form, "Check All");
                // The box timer starts just before Apply, the click that raises the boxes.
                boxes.Start();
                Click(form, "▶  Apply Selected");
            });
            Assert.Equal(Result.Succeeded, Run(new PartsMapperCommand(), doc, "\n", out string message, 150));
            // Elbow 150 has no location point, so the new part's placement can't be checked against it.
            Assert.NotNull(doc.GetElement(new ElementId(150)));
            // Exactly one fabrication part besides 152 exists, so the new part was placed while
            // original 150 was kept.
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)), p => p.Id.Value != 152);
        }

        // ---------------- Heal Pipe (connector repair) ----------------

        static string Healable(long id, double x0, double x1, int service = 1) =>
            Straight(id, "FabricationPart", x0, x1, extra: $@"""uniqueId"": ""p-{id}"", ""data"": {{ ""kind"": ""straight"", ""service"": {service}, ""dimensions"": {{ ""Length"": {x1 - x0} }} }},")
                .Replace(@"""radius"": 0.25", @"""radius"": 0.25, ""domain"": ""DomainPiping"", ""data"": { ""bodyConnector"": 1 }");

        [Fact]
        public void HealPipeJoinsTheSelectedPartsTouchingOpposedEndsOfOneLoadedService()
        {
            var doc = ModelJobTests.Open(@"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""Water"" } ] } }, ""elements"": [ "
                + Healable(160, 0, 4) + ", " + Healable(161, 4, 8) + " ] }");
            // As the Heal Pipe command hands its selection on once access is granted: review, then apply.
            var service = new FabricationHealConnectionsService(doc);
            // Inspect finds the one pair of touching, opposed ends, and Apply joins them.
            var review = service.Inspect(Parts(doc, 160, 161));
            Assert.Single(review.Pairs);
            var result = service.Apply(review);
            Assert.Equal(1, result.ConnectedPairs);
            Assert.True(End(doc, 160, 1).IsConnectedTo(End(doc, 161, 0)));
        }

        [Theory]
        [InlineData(4 + 0.5 / 12, 1, 1)]   // a half-inch gap: the free straight is extended to close it
        [InlineData(4, 2, 0)]              // the other part's service is not loaded: no pair
        [InlineData(4 + 0.5 / 12, 1, 0)]   // …unless a hanger hangs on each straight, which extending would move
        public void HealPipeExtendsAFreeStraightAcrossASmallGapAndPairsOnlyLoadedServices(double x0, int service, int pairs)
        {
            // Only the third case hangs hangers 62 and 63 on the two straights.
            bool hung = pairs == 0 && service == 1;
            var doc = ModelJobTests.Open(@"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""Water"" } ] } }, ""elements"": [ "
                + Healable(160, 0, 4) + ", " + Healable(161, x0, 8, service)
                + (hung ? @", { ""id"": 62, ""class"": ""FabricationPart"", ""data"": { ""kind"": ""hanger"", ""host"": 160 } }, { ""id"": 63, ""class"": ""FabricationPart"", ""data"": { ""kind"": ""hanger"", ""host"": 161 } }" : "") + " ] }");
            var heal = new FabricationHealConnectionsService(doc);
            var review = heal.Inspect(Parts(doc, 160, 161));
            // The hung case still yields a pair at inspection; it is Apply that joins nothing
            // there.
            Assert.Equal(service == 1 ? 1 : 0, review.Pairs.Count);
            if (review.Pairs.Count > 0) Assert.Equal(pairs, heal.Apply(review).ConnectedPairs);
            Assert.Equal(pairs == 1, End(doc, 160, 1).IsConnected);
            // Inspect throws InvalidOperationException when given a single part.
            Assert.Throws<System.InvalidOperationException>(() => heal.Inspect(Parts(doc, 160)));
        }
    }
}
