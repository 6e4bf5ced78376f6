using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// The Export to Beacon job: the chosen fab parts, widened to complete packages when asked,
    /// go to the Momentum project as one model per package plus the project overview model and
    /// manifest, all in the project's pinned origin.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public partial class ExportToBeaconCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => RunInteractive(commandData.Application, out message);

        /// <summary>
        /// The selection, or every fab part visible in the active view, with its complete
        /// packages, to the project named after the model.
        /// </summary>
        internal static Result RunInteractive(UIApplication uiapp, out string error)
        {
            error = null;
            if (!BetaAccessGate.EnsureToolbarAccess(uiapp))
            {
                error = "FentaRel access is required to export to Beacon.";
                return Result.Cancelled;
            }
            JObject result;
            try
            {
                var uidoc = uiapp.ActiveUIDocument;
                string scope = uidoc != null && uidoc.Selection.GetElementIds().Count > 0 ? "selection" : "view";
                result = Export(uiapp, null, null, false, false, null, scope, true, false, 1, null);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return Result.Failed;
            }
            if ((bool?)result["ok"] != true)
            {
                error = (string)result["error"];
                return (bool?)result["cancelled"] == true ? Result.Cancelled : Result.Failed;
            }
            TaskDialog.Show("Export to Beacon",
                $"Project: {result["projectId"]}\n\n" +
                $"Parts: {result["partCount"]} · packages sent: {result["packagesSent"]} · held: {result["packagesHeld"]}\n" +
                $"Manifest elements: {result["manifestElementCount"]}" +
                (((JArray)result["warnings"]).Count > 0 ? "\n\n" + string.Join("\n", ((JArray)result["warnings"]).Values<string>()) : ""));
            return Result.Succeeded;
        }

        /// <summary>The Beacon page's export, with its own project name and options.</summary>
        internal static JObject RunHeadless(UIApplication uiapp, string projectName, bool? exportSheets, bool respool,
            bool replacePrevious, bool? modelScope, string exportScope, bool includeCompletePackages,
            bool ductUseArea, int ductAreaNumber, string previewToken)
        {
            var uidoc = uiapp?.ActiveUIDocument;
            var denied = BetaAccessGate.AccessError(uidoc?.Document, uidoc);
            if (denied != null) return denied;
            return Export(uiapp, projectName, exportSheets, respool, replacePrevious, modelScope, exportScope,
                includeCompletePackages, ductUseArea, ductAreaNumber, previewToken);
        }

        /// <summary>
        /// What an export with these options would send, and the token that ties the export to
        /// this preview.
        /// </summary>
        internal static JObject PreviewExport(UIApplication uiapp, string exportScope, bool includeCompletePackages,
            bool ductUseArea, int ductAreaNumber, string projectName)
        {
            var uidoc = uiapp?.ActiveUIDocument;
            var denied = BetaAccessGate.AccessError(uidoc?.Document, uidoc);
            if (denied != null) return denied;
            if (uidoc?.Document == null) return Fail("Open a project before exporting to Beacon.");
            try
            {
                var doc = uidoc.Document;
                projectName = string.IsNullOrWhiteSpace(projectName) ? GetRevitProjectName(doc) : projectName.Trim();
                string projectId = ProjectId(projectName);
                var all = Parts(doc, null);
                var plan = Plan(uidoc, all, exportScope, includeCompletePackages);
                var included = all.Where(e => plan.Included.Contains(e.Id.Value)).ToList();
                return new JObject
                {
                    ["ok"] = true,
                    ["projectName"] = projectName,
                    ["projectId"] = projectId,
                    ["exportScope"] = exportScope,
                    ["requestedCount"] = plan.Requested.Count,
                    ["partCount"] = included.Count,
                    ["addedCount"] = plan.AddedCount,
                    ["missingCount"] = plan.RemainingMissingCount,
                    ["incompletePackages"] = new JArray(plan.MissingGroups.Keys),
                    ["complete"] = plan.Complete,
                    ["packageCount"] = included.Select(SpoolOf).Where(s => s != "").Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    ["unnumberedCount"] = included.Count(e => SpoolOf(e) == ""),
                    ["previewToken"] = Token(projectId, plan, ductUseArea, ductAreaNumber)
                };
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        private static JObject Export(UIApplication uiapp, string projectName, bool? exportSheets, bool respool,
            bool replacePrevious, bool? modelScope, string exportScope, bool includeCompletePackages,
            bool ductUseArea, int ductAreaNumber, string previewToken)
        {
            var uidoc = uiapp?.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null) return Fail("Open a project before exporting to Beacon.");
            string apiKey = BeaconUploader.TryReadMomentumApiKey();
            if (string.IsNullOrEmpty(apiKey)) return Fail("Connect this computer to Momentum, then export to Beacon again.");
            projectName = string.IsNullOrWhiteSpace(projectName) ? GetRevitProjectName(doc) : projectName.Trim();
            string projectId = ProjectId(projectName);
            if (string.IsNullOrEmpty(projectId)) return Fail("Name the project before exporting to Beacon.");
            var policy = BeaconCompanyPolicyClient.Load(apiKey);

            var all = Parts(doc, null);
            var plan = Plan(uidoc, all, exportScope, includeCompletePackages);
            if (!string.IsNullOrEmpty(previewToken) && previewToken != Token(projectId, plan, ductUseArea, ductAreaNumber))
                return Fail("The model or the export scope changed since the preview. Preview the export again.");
            var included = all.Where(e => plan.Included.Contains(e.Id.Value)).ToList();
            if (included.Count == 0)
                return new JObject { ["ok"] = false, ["cancelled"] = true, ["error"] = "No fabrication parts to export in this scope." };

            var warnings = new JArray();
            int numbered = respool ? Respool(doc, included, projectId, apiKey, ductUseArea ? ductAreaNumber : (int?)null, warnings) : 0;
            // An existing project keeps its pinned origin; a new one is pinned at the centre of
            // this export.
            XYZ origin = BeaconUploader.TryGetProjectOriginFt(projectId, apiKey) ?? Center(included);

            // Every package is meshed and judged before anything is sent, so a systemic failure
            // sends nothing.
            var packages = new List<KeyValuePair<string, byte[]>>();
            int held = 0, noBody = 0;
            var groups = included.GroupBy(SpoolOf, StringComparer.OrdinalIgnoreCase).Where(g => g.Key != "").ToList();
            foreach (var g in groups)
            {
                var missing = new List<string>();
                var omissions = new List<GltfExporter.GeometryOmission>();
                byte[] glb = GltfExporter.ExportElementsAsBytes(g, out _, out _, origin, missing, null, omissions);
                int count = g.Count();
                var decision = BeaconGeometryPolicy.Decide(count, count - missing.Count,
                    omissions.Select(o => new KeyValuePair<string, bool>(o.ElementId, o.NoBody)));
                noBody += decision.NoBodyIds.Count;
                if (!decision.Send) { held++; warnings.Add(g.Key + ": " + decision.HoldReason); continue; }
                if (decision.Status != null) warnings.Add(g.Key + ": " + decision.Status);
                packages.Add(new KeyValuePair<string, byte[]>(g.Key, decision.HasModel ? glb : null));
            }
            if (BeaconGeometryPolicy.LooksSystemic(included.Count, noBody)) return Fail(BeaconGeometryPolicy.SystemicRefusal);
            int unnumbered = included.Count(e => SpoolOf(e) == "");
            if (unnumbered > 0) warnings.Add(unnumbered + " parts have no package number and are sent in the project model only.");

            int uploaded = 0, failed = 0;
            foreach (var package in packages)
            {
                if (package.Value == null) { uploaded++; continue; }
                var up = BeaconUploader.UploadModel(package.Value, "spool", package.Key, apiKey, "glb");
                if (up.Ok) uploaded++;
                else { failed++; warnings.Add(package.Key + ": upload failed: " + up.Error); }
            }

            byte[] overview = GltfExporter.ExportElementsAsBytes(included, out _, out _, origin);
            BeaconUploader.UploadResult model = overview == null ? null : BeaconUploader.UploadModel(overview, "project", projectId, apiKey, "glb");
            if (model != null && !model.Ok) { warnings.Add("Project model: " + model.Error); model = null; }

            bool viewManifest = modelScope ?? (policy == null || policy.ManifestScope == "view");
            var manifestElements = viewManifest && doc.ActiveView != null ? Parts(doc, doc.ActiveView.Id) : all;
            byte[] manifestBytes = GltfExporter.ExportElementsManifestAsBytes(manifestElements, doc, projectId, projectName,
                out int manifestCount, policy, true);
            var manifest = manifestBytes == null ? null : BeaconUploader.UploadModel(manifestBytes, "project", projectId, apiKey, "manifest");
            if (manifest != null && !manifest.Ok) { warnings.Add("Manifest: " + manifest.Error); manifest = null; }
            if (model == null && manifest == null)
                return Fail("Beacon received no project model or manifest; the previous export was kept.");

            bool fullReplace = BeaconCompanyPolicy.CanReplace(replacePrevious, groups.Count, packages.Count, uploaded, failed, null, manifest != null);
            if (replacePrevious && !fullReplace) warnings.Add("The previous export was kept because not every package and the manifest were sent.");
            var set = BeaconUploader.SetProjectModel(projectId, projectName, model?.Url, model?.Path, apiKey, "glb",
                manifest?.Url, manifest?.Path, manifestCount, false, null,
                new JObject { ["x"] = origin.X, ["y"] = origin.Y, ["z"] = origin.Z },
                Guid.NewGuid().ToString("N"), fullReplace);
            if (!set.Ok) return Fail("Beacon did not accept the project update: " + set.Error);
            int sheetsSent = 0, sheetsFailed = 0;
            if (exportSheets ?? policy?.IncludeSheets ?? false)
            {
                // The sent packages' spool sheets, numbered from the spool number as SpoolingService numbers them.
                string discipline = BeaconCompanyPolicyClient.CreateSpoolSettings(policy, false).DisciplineCode;
                var numbers = new HashSet<string>(packages.Select(p => BeaconCompanyPolicy.SheetNumber(discipline, p.Key)), StringComparer.OrdinalIgnoreCase);
                var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => numbers.Contains(s.SheetNumber)).ToList();
                if (sheets.Count == 0) warnings.Add("No package has a spool sheet to send.");
                sheetsSent = UploadSheets(doc, sheets, projectId, apiKey, warnings, out sheetsFailed);
            }

            return new JObject
            {
                ["ok"] = true,
                ["projectId"] = projectId,
                ["projectName"] = projectName,
                ["partCount"] = included.Count,
                ["numbered"] = numbered,
                ["packagesSent"] = uploaded,
                ["packagesHeld"] = held,
                ["packagesFailed"] = failed,
                ["sheetsSent"] = sheetsSent,
                ["sheetsFailed"] = sheetsFailed,
                ["manifestElementCount"] = manifestCount,
                ["modelUrl"] = model?.Url ?? "",
                ["replaced"] = fullReplace,
                ["warnings"] = warnings
            };
        }

        /// <summary>
        /// Each sheet as a PDF, sent in batches under Beacon's request ceiling; a batch counts as
        /// sent only when its receipt confirms every sheet in it. Returns the sheets sent.
        /// </summary>
        internal static int UploadSheets(Document doc, List<ViewSheet> sheets, string projectId, string apiKey, JArray warnings,
            out int failed, string endpoint = null)
        {
            failed = 0;
            int sent = 0;
            string folder = Path.Combine(Path.GetTempPath(), "FentaRel-Beacon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var batches = new List<BeaconPlanUploadBatch> { new BeaconPlanUploadBatch() };
                foreach (var sheet in sheets)
                {
                    try
                    {
                        var options = new PDFExportOptions { FileName = "sheet-" + sheet.Id.Value, Combine = true };
                        if (!doc.Export(folder, new List<ElementId> { sheet.Id }, options)) throw new InvalidOperationException("Revit exported no PDF.");
                        var plan = BeaconPlanUploadBatch.CreatePlan(sheet.Name, sheet.SheetNumber, File.ReadAllBytes(Path.Combine(folder, options.FileName + ".pdf")));
                        if (!batches[0].FitsAlone(plan)) throw new InvalidOperationException("The sheet is too large for one Beacon request.");
                        if (!batches[batches.Count - 1].TryAdd(plan)) { batches.Add(new BeaconPlanUploadBatch()); batches[batches.Count - 1].TryAdd(plan); }
                    }
                    catch (Exception ex) { failed++; warnings.Add(sheet.SheetNumber + ": " + ex.Message); }
                }
                foreach (var batch in batches.Where(b => b.Count > 0))
                {
                    try
                    {
                        BeaconPlanUploadBatch.VerifyReceipt(BeaconUploader.UploadPlans(batch.Serialize(), apiKey, endpoint), batch.Plans, projectId);
                        sent += batch.Count;
                    }
                    catch (Exception ex)
                    {
                        failed += batch.Count;
                        warnings.Add("Sheets " + string.Join(", ", batch.Plans.Select(p => (string)p["sheet"])) + ": upload failed: " + ex.Message);
                    }
                }
            }
            finally { try { Directory.Delete(folder, true); } catch { } }
            return sent;
        }

        /// <summary>An explicit project id in the Beacon settings, else the project name's slug.</summary>
        internal static string ProjectId(string projectName)
        {
            try
            {
                var settings = BeaconSettings.Load();
                if (!string.IsNullOrWhiteSpace(settings?.ProjectId)) return settings.ProjectId.Trim();
            }
            catch { }
            return SlugifyDocTitle(projectName);
        }

        /// <summary>The project's fab parts, or those visible in the given view.</summary>
        private static List<Element> Parts(Document doc, ElementId viewId)
        {
            var collector = viewId == null ? new FilteredElementCollector(doc) : new FilteredElementCollector(doc, viewId);
            return collector.WherePasses(new ElementMulticategoryFilter(FabCategory.Discovery.ProductionCategories.ToList()))
                .WhereElementIsNotElementType().ToElements().ToList();
        }

        /// <summary>"selection", "project" or (otherwise) "view"; packages are the spool numbers.</summary>
        private static BeaconScopePlan Plan(UIDocument uidoc, List<Element> all, string exportScope, bool includeCompletePackages)
        {
            IEnumerable<long> requested;
            if (exportScope == "selection")
                requested = uidoc.Selection.GetElementIds().Select(id => id.Value);
            else if (exportScope == "project")
                requested = all.Select(e => e.Id.Value);
            else
                requested = uidoc.ActiveView == null ? Enumerable.Empty<long>()
                    : Parts(uidoc.Document, uidoc.ActiveView.Id).Select(e => e.Id.Value);
            var members = all.Select(e => new BeaconScopeMember { Id = e.Id.Value, Group = SpoolOf(e) });
            return BeaconExportScope.Plan(members, requested, includeCompletePackages);
        }

        private static string Token(string projectId, BeaconScopePlan plan, bool ductUseArea, int ductAreaNumber)
        {
            return BeaconSourceModelIdentity.Hash(projectId + "|" + (ductUseArea ? ductAreaNumber : 0) + "|"
                + string.Join(",", plan.Included.OrderBy(id => id)));
        }

        private static string SpoolOf(Element e)
        {
            foreach (var name in new[] { FabParams.Spool, "FentaRel_Spool" })
            {
                try
                {
                    var value = e.GetFF(name)?.AsString();
                    if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                }
                catch { }
            }
            return "";
        }

        /// <summary>Numbers the unnumbered pipework and ductwork, clear of Beacon's reserved numbers.</summary>
        private static int Respool(Document doc, List<Element> parts, string projectId, string apiKey, int? areaNumber, JArray warnings)
        {
            var untagged = parts.Where(e => SpoolOf(e) == "").ToList();
            if (untagged.Count == 0) return 0;
            var reserved = BeaconUploader.ReadReservedSpoolIds(projectId, apiKey, out _);
            var review = new List<string>();
            int numbered;
            using (var t = new Transaction(doc, "FentaRel: Number packages for Beacon"))
            {
                t.Start();
                try { new SpoolParameterService(doc.Application, doc).EnsureSpoolParametersBound(); } catch { }
                numbered = PipePackageService.PackageAndNumber(doc, untagged.Where(e => e.Category?.Id == PipeworkCatId).ToList(),
                    reviewMessages: review, options: new PackageNumberingOptions(reservedIds: reserved));
                numbered += DuctPackageService.PackageAndNumber(doc, untagged.Where(e => e.Category?.Id == DuctworkCatId).ToList(),
                    options: new PackageNumberingOptions(areaNumber, reserved));
                t.Commit();
            }
            foreach (var message in review) warnings.Add(message);
            return numbered;
        }

        private static XYZ Center(List<Element> elements)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var e in elements)
            {
                var b = e.get_BoundingBox(null);
                if (b == null) continue;
                minX = Math.Min(minX, b.Min.X); minY = Math.Min(minY, b.Min.Y); minZ = Math.Min(minZ, b.Min.Z);
                maxX = Math.Max(maxX, b.Max.X); maxY = Math.Max(maxY, b.Max.Y); maxZ = Math.Max(maxZ, b.Max.Z);
            }
            return minX > maxX ? XYZ.Zero : new XYZ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        }

        private static JObject Fail(string message) => new JObject { ["ok"] = false, ["error"] = message };
    }
}
