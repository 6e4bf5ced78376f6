using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services.AssemblySheets;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP;

/// <summary>
/// Runs a queued assembly-control job on Revit's thread, only against the bridge, Revit version and
/// project the job names, and reports its progress and result to the job store.
/// </summary>
internal static class AssemblyControlExecution
{
    /// <summary>
    /// Null when the active project is the one the caller expects; otherwise the reason it is not.
    /// An expected path is compared only when one is given.
    /// </summary>
    internal static string TargetError(UIApplication app, string bridgeId,
        string expectedBridgeInstanceId, string expectedRevitVersion,
        string expectedProjectTitle, string expectedProjectPath)
    {
        if (string.IsNullOrEmpty(expectedBridgeInstanceId) || expectedBridgeInstanceId != bridgeId)
            return "The Revit bridge instance changed. Discover capabilities again before submitting work.";
        if (app?.Application?.VersionNumber != expectedRevitVersion)
            return "The Revit version changed. Discover capabilities again.";
        Document doc = app.ActiveUIDocument?.Document;
        if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
            return "A valid active Revit project is required.";
        if (doc.Title != expectedProjectTitle)
            return "The active project is not the expected project. Bring it to the front or discover again.";
        if (expectedProjectPath != null
            && !string.Equals(doc.PathName ?? "", expectedProjectPath, StringComparison.OrdinalIgnoreCase))
            return "The active project path is not the expected project path.";
        return null;
    }

    /// <summary>
    /// Starts the job if it is still queued; a job that is not (cancelled, expired, already run)
    /// is left as it is. Every started job is completed, with an error result when it throws.
    /// </summary>
    internal static void Execute(AssemblyControlJobs jobs, string jobId, UIApplication app)
    {
        if (jobs == null || !jobs.TryStart(jobId, out AssemblyControlJobs.Request request)) return;
        Action<int, string, string> progress = (percent, phase, detail) => jobs.Report(jobId, percent, phase, detail);
        AssemblySheetService.Progress += progress;
        try
        {
            jobs.Complete(jobId, Run(request, jobs.BridgeInstanceId, app));
        }
        catch (Exception ex)
        {
            jobs.Complete(jobId, AssemblyControlJobs.Error(ex.Message));
        }
        finally
        {
            AssemblySheetService.Progress -= progress;
        }
    }

    private static JObject Run(AssemblyControlJobs.Request request, string bridgeId, UIApplication app)
    {
        var targetError = TargetError(app, bridgeId, request.BridgeId, request.Version,
            request.Title, request.Path);
        if (targetError is not null) return AssemblyControlJobs.Error(targetError);
        var uidoc = app.ActiveUIDocument;
        var accessError = Commands.BetaAccessGate.AccessError(uidoc.Document, uidoc);
        if (accessError is not null) return accessError;
        switch (request.Operation)
        {
            case "load": return AssemblySheetService.Load(uidoc);
            case "preview": return AssemblySheetService.Preview(uidoc, request.Payload);
            case "preview-batch": return AssemblySheetService.PreviewBatch(uidoc, request.Payload);
            case "create": return AssemblySheetService.Create(uidoc, request.Payload);
            case "create-batch": return AssemblySheetService.CreateBatch(uidoc, request.Payload);
            default: return AssemblyControlJobs.Error("Unsupported assembly operation.");
        }
    }
}
