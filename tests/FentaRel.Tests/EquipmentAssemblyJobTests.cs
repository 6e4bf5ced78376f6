/*
 * Runs two Revit commands end to end against a model built from JSON elements. A callback
 * registered with WhenShown clicks through the builder window, and Run executes the command with
 * scripted input that carries the pick point. The test then collects the placed elements from the
 * document. The first test checks that a built pipe starts at the picked base point. The second
 * builds a two-part chain, reorders it and checks where each family instance lands.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.Models;
using Xunit;
using static FentaRel.Tests.CommandJobTests;

namespace FentaRel.Tests
{
    /// <summary>
    /// Joining the CommandJobTests collection makes xUnit run these tests one after another with
    /// that class's tests, not in parallel with them.
    /// </summary>
    [Collection(nameof(CommandJobTests))]
    public class EquipmentAssemblyJobTests
    {
        /// <summary>
        /// Level element at elevation 0, included in both test models.
        /// </summary>
        const string Level = @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }";

        /// <summary>
        /// Only curve-based elements can be checked, because the cast throws for anything with a
        /// point location; the start point is compared within Revit's almost-equal tolerance.
        /// </summary>
        static bool StartsAt(Element e, XYZ point) => ((LocationCurve)e.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(point);

        [Fact]
        public void EquipmentBuilderPlacesTheBuiltAssemblyAtThePickedBasePoint()
        {
            var doc = ModelJobTests.Open(Model(Level, @"{ ""id"": 3, ""class"": ""PipeType"", ""name"": ""Standard"" }",
                @"{ ""id"": 4, ""class"": ""PipingSystemType"", ""name"": ""Chilled Water Supply"" }"));
            WhenShown("Equipment Builder", form => Click(form, "Build Assembly"));
            // The input text supplies the base point 10,0,0 that the assertion below looks for.
            Assert.Equal(Result.Succeeded, Run(new EquipmentBuildCommand(), doc, "10,0,0\n\n", out _));
            Assert.Contains(new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Element>(), p => StartsAt(p, new XYZ(10, 0, 0)));
        }

        // A family of one type: its two end connectors sit 0.75 ft either side of the insertion point along X.
        static string Family(long id, string family, string category, double radius) =>
            $@"{{ ""id"": {id}, ""class"": ""Family"", ""name"": ""{family}"" }}, {{ ""id"": {id + 1}, ""class"": ""FamilySymbol"", ""name"": ""Std"", ""category"": ""{category}"", ""data"": {{ ""family"": {id} }},
                ""connectors"": [ {{ ""id"": 0, ""origin"": [-0.75, 0, 0], ""direction"": [-1, 0, 0], ""radius"": {radius} }}, {{ ""id"": 1, ""origin"": [0.75, 0, 0], ""direction"": [1, 0, 0], ""radius"": {radius} }} ] }}";

        [Fact]
        public void AssemblyBuilderPlacesTheReorderedChainOnThePickLeavingAGapWhereNoReducerIsLoaded()
        {
            // Symbol ids follow Family's id + 1 rule, so the pump symbol is 11 and the valve
            // symbol 21; radii of 1/6 ft and 0.125 ft are 4 in and 3 in diameters, matching the
            // sizes chosen below.
            var doc = ModelJobTests.Open(Model(Level, Family(10, "Inline Pump", "OST_MechanicalEquipment", 1.0 / 6), Family(20, "Check Valve", "OST_PipeAccessory", 0.125)));
            WhenShown("Assembly Builder", form =>
            {
                var combos = All<System.Windows.Forms.ComboBox>(form);
                void Add(AssemblyCategory category, string size)
                {
                    combos[0].SelectedItem = category;
                    // The third and fourth combo boxes both take the same size string.
                    combos[2].SelectedItem = combos[3].SelectedItem = size;
                    Click(form, "+ Add to chain");
                }
                Add(AssemblyCategory.CheckValve, "3\"");
                Add(AssemblyCategory.Pump, "4\"");
                // Clicking ▲ after adding the pump moves it ahead of the check valve, which is why
                // the pump (symbol 11) ends up first along X.
                Click(form, "▲");
                Click(form, "Pick point && place");
            });
            Assert.Equal(Result.Succeeded, Run(new AssemblyBuilderCommand(), doc, "10,0,0\n\n", out _));
            var placed = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            Assert.Equal(2, placed.Count);
            // Worked check: the pump at 8.5 spans 7.75 to 9.25 and the valve at 11.5 spans 10.75
            // to 12.25. The chain therefore runs from 7.75 to 12.25, centred on the pick at 10,
            // with a 1.5 ft gap where the 4 in to 3 in change has no reducer.
            Assert.Contains(placed, p => p.Symbol.Id.Value == 11 && ((LocationPoint)p.Location).Point.IsAlmostEqualTo(new XYZ(8.5, 0, 0)));
            Assert.Contains(placed, p => p.Symbol.Id.Value == 21 && ((LocationPoint)p.Location).Point.IsAlmostEqualTo(new XYZ(11.5, 0, 0)));
        }
    }
}
