/*
 * Button-level tests run tag and fabrication commands against small JSON models and read what
 * their dialogs print. They check which tags are deleted, selected or reset, which SHOP parameters
 * are counted, and what the rack inspector copies. Shown swaps the console to capture output, and
 * Halftone reads plan 30's overrides.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using Xunit;
using static FentaRel.Tests.CommandJobTests;

namespace FentaRel.Tests
{
    [Collection(nameof(CommandJobTests))]
    public class TagButtonCommandTests
    {
        // Plan 30 is active. Tag 50 shows pipe 40's mark, 51 pipe 41's blank mark, 53 nothing (its pipe is gone);
        // tag 52 is blank too but in plan 31. Tag 50 and pipe 40 carry graphic overrides in plan 30.
        static Document Tags() => ModelJobTests.Open(@"{ ""info"": {}, ""activeView"": 30, ""elements"": [
            { ""id"": 30, ""class"": ""ViewPlan"", ""name"": ""L1"", ""data"": { ""viewType"": ""FloorPlan"", ""overrides"": { ""50"": { ""halftone"": true }, ""40"": { ""halftone"": true } } } },
            { ""id"": 31, ""class"": ""ViewPlan"", ""name"": ""L2"", ""data"": { ""viewType"": ""FloorPlan"" } },
            { ""id"": 40, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""parameters"": { ""ALL_MODEL_MARK"": ""P-1"" } },
            { ""id"": 41, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""parameters"": { ""ALL_MODEL_MARK"": ""  "" } },
            { ""id"": 50, ""class"": ""IndependentTag"", ""category"": ""OST_PipeTags"", ""ownerView"": 30, ""data"": { ""tagged"": 40 } },
            { ""id"": 51, ""class"": ""IndependentTag"", ""category"": ""OST_PipeTags"", ""ownerView"": 30, ""data"": { ""tagged"": 41 } },
            { ""id"": 52, ""class"": ""IndependentTag"", ""category"": ""OST_PipeTags"", ""ownerView"": 31, ""data"": { ""tagged"": 41 } },
            { ""id"": 53, ""class"": ""IndependentTag"", ""category"": ""OST_PipeTags"", ""ownerView"": 30, ""data"": { ""tagged"": 99 } } ] }");

        // Runs the command as Revit's button press does and returns what its dialogs printed.
        static string Shown(IExternalCommand command, Document doc, string answers, out Result result)
        {
            // The console is restored in finally even if Run throws, so later tests print
            // normally.
            var output = System.Console.Out;
            var shown = new StringWriter();
            System.Console.SetOut(shown);
            try { result = Run(command, doc, answers, out _); }
            finally { System.Console.SetOut(output); }
            return shown.ToString();
        }

        /// <summary>
        /// Reads overrides only from plan 30.
        /// </summary>
        static bool Halftone(Document doc, long id) => ((View)Get(doc, 30)).GetElementOverrides(new ElementId(id)).Halftone;

        [Fact]
        public void DeleteEmptyTagsDeletesTheBlankTagsOfTheActiveViewAndStopsWithoutAView()
        {
            var doc = Tags();
            // Tags 51 (blank mark) and 53 (missing pipe) are deleted. Tag 52 is blank too but
            // lives in plan 31, so it stays.
            Assert.Contains("Deleted 2 empty tag(s).", Shown(new DeleteEmptyTagsCommand(), doc, "", out Result result));
            Assert.Equal(Result.Succeeded, result);
            Assert.Equal(new long[] { 50, 52 }, new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Select(t => t.Id.Value).OrderBy(i => i));
            // The plain Model() document cancels instead of succeeding.
            Assert.Equal(Result.Cancelled, Run(new DeleteEmptyTagsCommand(), ModelJobTests.Open(Model()), "", out _));
        }

        [Fact]
        public void SelectTagsSelectsTheTagsOfTheActiveView()
        {
            // The selection ends as plan 30's tags only: pipe 40 and tag 52 are absent.
            Assert.Equal(Result.Succeeded, Run(new SelectTagsCommand(), Tags(), "", out _, 40));
            Assert.Equal(new long[] { 50, 51, 53 }, UIApplication.Current.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value).OrderBy(i => i));
        }

        [Fact]
        public void ResetTagColorsClearsTheTagsOverridesOnly()
        {
            var doc = Tags();
            // Tag 50 loses its halftone while pipe 40 keeps its own.
            Assert.Equal(Result.Succeeded, Run(new ResetTagColorsCommand(), doc, "", out _));
            Assert.False(Halftone(doc, 50));
            Assert.True(Halftone(doc, 40));
        }

        [Fact]
        public void FabPartsParametersCountsBoundAndPopulatedShopParameters()
        {
            // Builds one fabrication part whose parameters object is the given fragment.
            string Part(long id, string parameters) => $@"{{ ""id"": {id}, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationPipework"", ""parameters"": {{ {parameters} }} }}";
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""activeView"": 30, ""elements"": [ { ""id"": 30, ""class"": ""ViewPlan"", ""data"": { ""viewType"": ""FloorPlan"" } }, "
                + Part(60, @"""SHOP_Service"": ""CW"", ""SHOP_ItemDesc"": "" """) + ", " + Part(61, @"""SHOP_Service"": """"") + ", " + Part(62, "") + " ] }");
            // Part 60 has both parameters with a blank ItemDesc, 61 has an empty Service, and 62
            // has none. Bound counts presence and populated counts non-blank values, so
            // SHOP_Service reads 2 of 3 bound and 1 populated.
            string shown = Shown(new FabPartsParametersCommand(), doc, "", out Result result);
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("SHOP_Service: bound on 2 of 3, populated on 1\nSHOP_ItemDesc: bound on 1 of 3, populated on 0\nSHOP_ItemID: NOT BOUND", shown);
            Assert.Contains("NOT BOUND: add it as a Project Parameter", shown);
        }

        [Fact]
        public void InspectRackListsThePickedInstanceAndTypeParametersAndCopiesThem()
        {
            var doc = ModelJobTests.Open(Model(@"{ ""id"": 4, ""class"": ""Family"", ""name"": ""Pipe Rack"" }",
                @"{ ""id"": 5, ""class"": ""FamilySymbol"", ""name"": ""12 Slot"", ""data"": { ""family"": 4 }, ""parameters"": { ""No. of Clamps_Max.12"": 12 } }",
                @"{ ""id"": 10, ""class"": ""FamilyInstance"", ""category"": ""OST_GenericModel"", ""type"": 5, ""parameters"": { ""Channel Length"": 4.5, ""Comments"": ""north"" } }"));
            string shown = Shown(new InspectRackFamilyCommand(), doc, "10\n", out Result result);
            Assert.Equal(Result.Succeeded, result);
            // The clipboard is read through OnRevitThread.
            string copied = OnRevitThread(() => System.Windows.Forms.Clipboard.GetText());
            Assert.Contains("Pipe Rack : 12 Slot (id 10)\n\nInstance parameters:\n  Channel Length [Double] = 4.5\n  Comments [String] = north\n\nType parameters:\n  No. of Clamps_Max.12 [Integer] = 12", copied);
            Assert.Contains(copied, shown);
            // Answering 5, a type rather than an instance, or giving an empty answer cancels.
            Assert.Equal(Result.Cancelled, Run(new InspectRackFamilyCommand(), doc, "5\n", out _));
            Assert.Equal(Result.Cancelled, Run(new InspectRackFamilyCommand(), doc, "\n", out _));
        }
    }
}
