using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using Xunit;

namespace FentaRel.Tests
{
    public class RibbonJobTests2
    {
        static string Model(params string[] elements) => @"{ ""info"": {}, ""elements"": [ " + string.Join(", ", elements) + " ] }";

        static Element Get(Document doc, long id) => doc.GetElement(new ElementId(id));

        // Runs a command as the stand-in host does: the selection set first, answers to dialogs on standard input.
        static Result Run(IExternalCommand command, Document doc, string answers, out string message, params long[] selected)
        {
            var ui = new UIApplication(doc.Application);
            ui.Activate(doc).Selection.SetElementIds(selected.Select(id => new ElementId(id)).ToList());
            var input = System.Console.In;
            System.Console.SetIn(new StringReader(answers));
            try
            {
                message = null;
                return command.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());
            }
            finally { System.Console.SetIn(input); }
        }

        // ---------------- Clean Orphaned Hangers ----------------

        const string SourceGone = "0d9f3c1e-2b4a-4c5d-8e6f-7a8b9c0d1e2f-00000063";

        // Fab hanger 40 points at a source that is gone and has no host; 41's source (pipe 42) is still there.
        static string Orphans() => Model(
            $@"{{ ""id"": 40, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""data"": {{ ""kind"": ""hanger"" }}, ""parameters"": {{ ""ALL_MODEL_INSTANCE_COMMENTS"": ""FentaRel|Hanger|{SourceGone}"" }} }}",
            @"{ ""id"": 41, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""data"": { ""kind"": ""hanger"" }, ""parameters"": { ""ALL_MODEL_INSTANCE_COMMENTS"": ""FentaRel|Hanger|1d9f3c1e-2b4a-4c5d-8e6f-7a8b9c0d1e2f-0000002a"" } }",
            @"{ ""id"": 42, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""uniqueId"": ""1d9f3c1e-2b4a-4c5d-8e6f-7a8b9c0d1e2f-0000002a"" }",
            @"{ ""id"": 1, ""class"": ""ProjectInfo"", ""name"": ""Project Information"" }");

        [Fact]
        public void CleanOrphanedHangersDeletesOnlyTheReviewedOrphanAfterYesAndTheTickedBox()
        {
            var doc = ModelJobTests.Open(Orphans());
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
            Assert.Equal(Result.Cancelled, Run(new SweepOrphanHangersCommand(), doc, answers, out _));
            Assert.NotNull(Get(doc, 40));
        }

        [Theory]
        [InlineData(@"""pinned"": true,", "FentaRel|Hanger|" + SourceGone, "Pinned, grouped, assembled, read-only, or not currently editable.")]
        [InlineData(@"""data"": { ""kind"": ""hanger"", ""host"": 42 },", "FentaRel|Hanger|" + SourceGone, "An existing source or native host still supports this element.")]
        [InlineData("", "FentaRel|Hanger|0d9f3c1e-00000063", "The source identity is missing or malformed.")]
        [InlineData("", "hung by hand", "No exact FentaRel support ownership record.")]
        public void CleanOrphanedHangersKeepsAHangerThatIsProtectedHostedOrNotProvablyOurs(string extra, string comments, string reason)
        {
            string hanger = $@"{{ ""id"": 40, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", {extra} ""parameters"": {{ ""ALL_MODEL_INSTANCE_COMMENTS"": ""{comments}"" }} }}";
            if (!extra.Contains("data")) hanger = hanger.Replace(@"""parameters""", @"""data"": { ""kind"": ""hanger"" }, ""parameters""");
            var doc = ModelJobTests.Open(Model(hanger, @"{ ""id"": 1, ""class"": ""ProjectInfo"", ""name"": ""Project Information"" }",
                @"{ ""id"": 42, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"" }"));
            var preview = FentaRel.Services.Hangers.OrphanHangerCleanup.Preview(doc);
            Assert.Equal(0, (int)preview["candidateCount"]);
            Assert.Equal(reason, (string)preview["rows"][0]["reason"]);
        }

        [Fact]
        public void CleanOrphanedHangersRefusesAReviewTheModelHasMovedPastOrAnotherToken()
        {
            var doc = ModelJobTests.Open(Orphans());
            var preview = FentaRel.Services.Hangers.OrphanHangerCleanup.Preview(doc);
            using (var tx = new Transaction(doc, "edit"))
            {
                tx.Start();
                Get(doc, 42).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("moved");
                tx.Commit();
            }
            var applied = FentaRel.Services.Hangers.OrphanHangerCleanup.Apply(doc, (string)preview["token"]);
            Assert.StartsWith("The review is stale", (string)applied["error"]);
            FentaRel.Services.Hangers.OrphanHangerCleanup.Preview(doc);
            Assert.StartsWith("The review is stale", (string)FentaRel.Services.Hangers.OrphanHangerCleanup.Apply(doc, "another")["error"]);
            Assert.Equal("Scan and review orphaned hangers before cleanup.", (string)FentaRel.Services.Hangers.OrphanHangerCleanup.Apply(doc, "another")["error"]);
            Assert.NotNull(Get(doc, 40));
        }
    }
}
