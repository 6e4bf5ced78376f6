using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using Xunit;

namespace FentaRel.Tests
{
    public class BeaconSheetUploadTests
    {
        [Fact]
        public void TheStructuralExportRefusesAMissingKeyAsAFailure()
        {
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""activeView"": 9, ""elements"": [ { ""id"": 9, ""class"": ""ViewPlan"", ""name"": ""L1"", ""data"": { ""viewType"": ""FloorPlan"" } },
              { ""id"": 5, ""class"": ""Floor"", ""category"": ""OST_Floors"", ""bbox"": { ""min"": [0.0, 0.0, 0.0], ""max"": [5.0, 5.0, 1.0] } } ] }");
            var ui = new UIApplication(doc.Application);
            var uidoc = ui.Activate(doc);
            Assert.True((bool)BetaAccessGate.AccessError(doc, uidoc)["accessDenied"]);
            // Behind the check, as the hub's beacon/export-structural reaches it: no signed-in key is a refusal (ok: false), not a cancel.
            Assert.Equal(Result.Failed, ExportStructuralToBeaconCommand.Export(ui, out string error));
            Assert.Equal("Connect this computer to Momentum, then export again.", error);
        }
    }
}
