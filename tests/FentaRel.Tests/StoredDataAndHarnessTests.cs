using System;
using System.IO;
using Autodesk.Revit.DB;
using FentaRel.Commands;
using Xunit;

namespace FentaRel.Tests
{
    [Collection(nameof(CommandJobTests))]
    public class StoredDataAndHarnessTests
    {
        [Fact]
        public void ArrangeTagsOnAReopenedModelReadsThePlacementStampsSavedWithIt()
        {
            var doc = RibbonJobTests.TaggedModel();
            RibbonJobTests.InTransaction(doc, () => ElementTransformUtils.MoveElement(doc, new ElementId(10), new XYZ(0, 3, 0)));
            string path = Path.Combine(Path.GetTempPath(), "FentaRelTests_" + Guid.NewGuid().ToString("N") + ".json");
            doc.SaveAs(path);
            // Reopened in a later Revit session: a fresh domain, in which the add-in built no schema yet.
            var session = AppDomain.CreateDomain("later session", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                session.SetData("model", path);
                session.DoCallBack(ArrangeReopened);
                Assert.Contains("Moved 1 tag(s). Left in place: 0. Unresolved: 0.", (string)session.GetData("shown"));
            }
            finally { AppDomain.Unload(session); File.Delete(path); }
        }

        static void ArrangeReopened()
        {
            var doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile((string)AppDomain.CurrentDomain.GetData("model"));
            AppDomain.CurrentDomain.SetData("shown", RibbonJobTests.Run(new ArrangeTagsCommand(), doc, out _, out _));
        }
    }
}
