/*
 * Runs the rack family command with its save dialog answered, reads the saved family back as JSON,
 * and checks its reference planes, parameters, clamp-spacing formula and note. Sharing the
 * CommandJobTests collection keeps it from running alongside those tests, whose dialog helpers it
 * uses through the static import.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using Newtonsoft.Json.Linq;
using Xunit;
using static FentaRel.Tests.CommandJobTests;

namespace FentaRel.Tests
{
    [Collection(nameof(CommandJobTests))]
    public class RackFamilyTemplateTests
    {
        [Fact]
        public void RackFamilyTemplateSavesTheMultitradeSkeletonWithItsPlanesParametersClampFormulaAndNote()
        {
            // A unique temporary file keeps runs apart; it is deleted once read, before the
            // assertions.
            string path = Path.Combine(Path.GetTempPath(), "FentaRelTests_" + System.Guid.NewGuid().ToString("N") + ".rfa");
            WhenShown("Save Rack Family", form =>
            {
                All<ComboBox>(form).Single(c => c.Text == "Multitrade Rack.rfa").Text = path;
                Click(form, "Save");
            });
            Assert.Equal(Result.Succeeded, Run(new GenerateRackFamilyCommand(), ModelJobTests.Open(Model()), "2\n\n", out string message));
            var family = JObject.Parse(File.ReadAllText(path));
            File.Delete(path);
            Assert.True((bool)family["info"]["isFamilyDocument"]);
            Assert.Equal(new[] { "Strut Left End", "Strut Right End", "Strut Centerline" }.Concat(Enumerable.Range(1, 8).Select(i => "Slot " + i)),
                family["elements"].Where(e => (string)e["class"] == "ReferencePlane").Select(e => (string)e["name"]));
            var parameters = family["info"]["familyParameters"].ToDictionary(p => (string)p["name"]);
            // There are 20 parameters: four general ones plus two sets of eight, sampled here by
            // Pipe 8 Diameter and Slot 8 Type.
            Assert.Equal(4 + 8 + 8, parameters.Count);
            Assert.All(new[] { "Channel Length", "No. of Clamps_Max.12", "Insulation Thickness", "Pipe 8 Diameter", "Slot 8 Type" }, n => Assert.Contains(n, parameters.Keys));
            // For a 10 ft channel with 6 clamps the formula gives 10 / 5 = 2 ft between clamps.
            Assert.Equal("Channel Length / (No. of Clamps_Max.12 - 1)", (string)parameters["Distance between Clamps"]["formula"]);
            Assert.Contains(family["elements"], e => (string)e["class"] == "TextNote" && ((string)e["data"]["text"]).Contains("Slot N Type"));
        }
    }
}
