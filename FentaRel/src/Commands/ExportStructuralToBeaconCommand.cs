using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// Sends the structure visible in the active view to the Momentum project as its own model,
    /// in the project's pinned origin so it lines up with the exported fab parts.
    /// </summary>
    internal static class ExportStructuralToBeaconCommand
    {
        private static readonly BuiltInCategory[] StructuralCategories =
        {
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Floors,
        };

        internal static Result RunInteractive(UIApplication uiapp, out string error)
        {
            error = null;
            if (!BetaAccessGate.EnsureToolbarAccess(uiapp))
            {
                error = "FentaRel access is required to export to Beacon.";
                return Result.Cancelled;
            }
            return Export(uiapp, out error);
        }

        /// <summary>The export behind the access check; a missing key, origin or structure is refused.</summary>
        internal static Result Export(UIApplication uiapp, out string error)
        {
            error = null;
            var doc = uiapp.ActiveUIDocument?.Document;
            var view = doc?.ActiveView;
            if (view == null) { error = "Open a project view before exporting the structure."; return Result.Failed; }
            string apiKey = BeaconUploader.TryReadMomentumApiKey();
            if (string.IsNullOrEmpty(apiKey)) { error = "Connect this computer to Momentum, then export again."; return Result.Failed; }
            string projectName = ExportToBeaconCommand.GetRevitProjectName(doc);
            string projectId = ExportToBeaconCommand.ProjectId(projectName);
            if (string.IsNullOrEmpty(projectId)) { error = "Name the project before exporting to Beacon."; return Result.Failed; }
            try
            {
                // Without a pinned origin there is nothing to line the structure up with.
                var origin = BeaconUploader.TryGetProjectOriginFt(projectId, apiKey);
                if (origin == null) { error = "Run Export to Beacon once for this project, then export the structure."; return Result.Failed; }
                var elements = new FilteredElementCollector(doc, view.Id)
                    .WherePasses(new ElementMulticategoryFilter(StructuralCategories.ToList()))
                    .WhereElementIsNotElementType()
                    .ToElements();
                if (elements.Count == 0) { error = "No structural elements are visible in the active view."; return Result.Failed; }
                byte[] glb = GltfExporter.ExportElementsAsBytes(elements, out int triangles, out int bytes, origin);
                if (glb == null) { error = "Revit returned no 3D geometry for the visible structure."; return Result.Failed; }
                var up = BeaconUploader.UploadModel(glb, "project", projectId, apiKey, "glb");
                if (!up.Ok) { error = "Upload failed: " + up.Error; return Result.Failed; }
                var set = BeaconUploader.SetProjectModel(projectId, projectName, up.Url, up.Path, apiKey, "glb",
                    modelOriginFt: new JObject { ["x"] = origin.X, ["y"] = origin.Y, ["z"] = origin.Z });
                if (!set.Ok) { error = "Beacon did not accept the project update: " + set.Error; return Result.Failed; }
                TaskDialog.Show("Export Structure to Beacon",
                    $"Project: {projectId}\n\nElements: {elements.Count} · {triangles} triangles · {bytes / 1024} KB");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return Result.Failed;
            }
        }
    }
}
