using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Commands;
using FentaRel.Services;
using Xunit;

namespace FentaRel.Tests
{
    public class ModelJobTests
    {
        // Four boxes: unmarked, already marked, read-only mark, and one keeping the spool in the legacy SHOP_Spool.
        const string Model = @"{ ""info"": {}, ""elements"": [
            { ""id"": 1, ""class"": ""ProjectInfo"", ""name"": ""Project Information"", ""parameters"": { ""PROJECT_NAME"": "" Tower B "" } },
            { ""id"": 10, ""class"": ""FamilyInstance"", ""name"": ""A"", ""category"": ""OST_GenericModel"" },
            { ""id"": 11, ""class"": ""FamilyInstance"", ""name"": ""B"", ""category"": ""OST_GenericModel"", ""parameters"": { ""ALL_MODEL_MARK"": ""kept"" } },
            { ""id"": 12, ""class"": ""FamilyInstance"", ""name"": ""C"", ""category"": ""OST_GenericModel"", ""parameters"": { ""ALL_MODEL_MARK"": { ""value"": """", ""readOnly"": true }, ""SHOP_Spool"": """" } },
            { ""id"": 13, ""class"": ""FamilyInstance"", ""name"": ""D"", ""category"": ""OST_GenericModel"" } ] }";

        static Document Open(string json = Model)
        {
            string path = Path.Combine(Path.GetTempPath(), "FentaRelTests_" + System.Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            try { return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(path); }
            finally { File.Delete(path); }
        }

        static string Mark(Document doc, long id) => doc.GetElement(new ElementId(id)).get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString();

        static int Renumber(Document doc, RenumberService.Settings settings, params long[] ids)
        {
            // As the Renumber Elements command runs it: one transaction around the service.
            using (var tx = new Transaction(doc, "Renumber Elements"))
            {
                tx.Start();
                int stamped = new RenumberService(doc).Apply(ids.Select(id => new ElementId(id)).ToList(), settings);
                tx.Commit();
                return stamped;
            }
        }

        [Fact]
        public void RenumberStampsPaddedNumbersAndSkippedElementsKeepTheirSlot()
        {
            var doc = Open();
            var settings = new RenumberService.Settings { Prefix = "H-", Start = 5, Step = 5, PadWidth = 3, SkipIfValueSet = true };
            Assert.Equal(2, Renumber(doc, settings, 10, 11, 12, 99, 13));
            Assert.Equal("H-005", Mark(doc, 10));
            Assert.Equal("kept", Mark(doc, 11));
            Assert.Equal("H-015", Mark(doc, 13));
        }

        [Fact]
        public void RenumberFindsMarkAndLegacySharedNames()
        {
            var doc = Open();
            Assert.Equal(1, Renumber(doc, new RenumberService.Settings { ParameterName = " MARK " }, 11));
            Assert.Equal("1", Mark(doc, 11));
            Assert.Equal(1, Renumber(doc, new RenumberService.Settings { ParameterName = "FF_Spool", Suffix = "a" }, 12, 10));
            Assert.Equal("1a", doc.GetElement(new ElementId(12)).LookupParameter("SHOP_Spool").AsString());
        }

        [Fact]
        public void BeaconProjectNameSlugAndConnectionClass()
        {
            Assert.Equal("Tower B", ExportToBeaconCommand.GetRevitProjectName(Open()));
            Assert.Equal("tower-b-level-3", ExportToBeaconCommand.SlugifyDocTitle("Tower B – Level 3!"));
            Assert.Equal("", ExportToBeaconCommand.SlugifyDocTitle("  "));
            Assert.Equal("", ExportToBeaconCommand.GetRevitProjectName(null));
            Assert.Equal("flanged", ExportToBeaconCommand.ClassifyConnection("Flange 150#"));
            Assert.Equal("threaded", ExportToBeaconCommand.ClassifyConnection("2in NPT male"));
            Assert.Equal("other", ExportToBeaconCommand.ClassifyConnection("Input"));
            Assert.Equal("other", ExportToBeaconCommand.ClassifyConnection(null));
        }
    }
}
