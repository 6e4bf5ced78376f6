using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using Xunit;
using static FentaRel.Tests.CommandJobTests;

namespace FentaRel.Tests
{
    [Collection(nameof(CommandJobTests))]
    public class EquipmentAssemblyJobTests
    {
        const string Level = @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }";

        static bool StartsAt(Element e, XYZ point) => ((LocationCurve)e.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(point);

        [Fact]
        public void EquipmentBuilderPlacesTheBuiltAssemblyAtThePickedBasePoint()
        {
            var doc = ModelJobTests.Open(Model(Level, @"{ ""id"": 3, ""class"": ""PipeType"", ""name"": ""Standard"" }",
                @"{ ""id"": 4, ""class"": ""PipingSystemType"", ""name"": ""Chilled Water Supply"" }"));
            WhenShown("Equipment Builder", form => Click(form, "Build Assembly"));
            Assert.Equal(Result.Succeeded, Run(new EquipmentBuildCommand(), doc, "10,0,0\n\n", out _));
            Assert.Contains(new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Element>(), p => StartsAt(p, new XYZ(10, 0, 0)));
        }
    }
}
