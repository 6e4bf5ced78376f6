/*
 * Two integration tests. The first saves a tagged model after a move, reopens it in a new
 * AppDomain and runs ArrangeTagsCommand there, so the tag data must come from the file. The second
 * points the exporter at the built harness and a stub registry, lists and exports the sample
 * models, and clash-checks a project duct against the export.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Commands;
using FentaRel.Services.Clash;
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
            // Moving element 10 by 3 ft in Y before saving leaves exactly one tag for the reopened
            // run to move.
            RibbonJobTests.InTransaction(doc, () => ElementTransformUtils.MoveElement(doc, new ElementId(10), new XYZ(0, 3, 0)));
            string path = Path.Combine(Path.GetTempPath(), "FentaRelTests_" + Guid.NewGuid().ToString("N") + ".json");
            doc.SaveAs(path);
            // Reopened in a later Revit session: a fresh domain, in which the add-in built no schema yet.
            var session = AppDomain.CreateDomain("later session", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // AppDomain data carries the path in and the dialog text out, because the static
                // callback runs inside the other domain.
                session.SetData("model", path);
                session.DoCallBack(ArrangeReopened);
                Assert.Contains("Moved 1 tag(s). Left in place: 0. Unresolved: 0.", (string)session.GetData("shown"));
            }
            finally { AppDomain.Unload(session); File.Delete(path); }
        }

        /// <summary>
        /// Runs inside the new domain: it opens the saved file and stores the command's shown text
        /// for the outer test.
        /// </summary>
        static void ArrangeReopened()
        {
            var doc = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile((string)AppDomain.CurrentDomain.GetData("model"));
            AppDomain.CurrentDomain.SetData("shown", RibbonJobTests.Run(new ArrangeTagsCommand(), doc, out _, out _));
        }

        [Fact]
        public void TheHubListsAndExportsTheSampleModelsThroughTheRegisteredNavisworksAndTheScanClashesTheExport()
        {
            // The add-in finds the harness by its override; the harness finds Navisworks in HKLM, here the build's Mono registry.
            string root = NavisClashHarnessTests.Root, export = null;
            // Both variables are cleared in finally so later tests do not inherit the harness or
            // the registry.
            Environment.SetEnvironmentVariable(NwdExporter.EnvOverride, Path.Combine(root, "NavisClashHarness", "bin", "Debug", "net48", "NavisClashHarness.exe"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "stubs", "Navisworks", "bin", "registry"));
            try
            {
                var catalog = NwdExporter.ReadModels(NavisClashHarnessTests.Sample, null, TimeSpan.FromMinutes(5));
                Assert.Equal(new[] { "Mechanical.nwc", "Structural.nwc" }, catalog.Models.Select(m => m.Name));
                // The SourceSha256 from the listing is handed back to the export.
                export = NwdExporter.ExportSelected(NavisClashHarnessTests.Sample, null, catalog.SourceSha256, catalog.Models.Select(m => m.Id),
                    null, TimeSpan.FromMinutes(30)).FfClashPath;
                // The project's own duct (exported as Duct 1001) runs through the structural beam.
                var doc = ModelJobTests.Open(CommandJobTests.Model(@"{ ""id"": 1001, ""class"": ""Duct"", ""category"": ""OST_DuctCurves"", ""uniqueId"": ""duct-1001"",
                    ""location"": { ""curve"": [[0, 0.82, 9.02], [19.68, 0.82, 9.02]] }, ""bbox"": { ""min"": [0, 0, 8.2], ""max"": [19.68, 1.64, 9.84] } }"));
                // Expect one clash with Beam 2001 from Structural.nwc, and one skipped element,
                // the project's own duct exported back.
                var outcome = NwdClashRunner.Run(doc, new[] { CommandJobTests.Get(doc, 1001) }, new[] { export }, 0, null, null);
                var clash = outcome.Clashes.Single();
                Assert.Equal(new object[] { "Beam 2001", "NWD: Structural.nwc", 1 }, new object[] { clash.LinkedElementName, clash.LinkedDocTitle, outcome.SkippedHostOwn });
            }
            finally
            {
                Environment.SetEnvironmentVariable(NwdExporter.EnvOverride, null);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                if (export != null) File.Delete(export);
            }
        }
    }
}
