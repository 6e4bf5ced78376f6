using System;
using System.Linq;
using FentaRel.Helpers;
using FentaRel.Services;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FentaRel.Commands;

/// <summary>
/// Deletes every tag in the active view whose displayed text is blank or whitespace, in one
/// undoable transaction.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class DeleteEmptyTagsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;
        View view = uiDoc.ActiveView;

        string reason = FabTagPlacementService.ViewRejectReason(view);
        if (!string.IsNullOrEmpty(reason))
        {
            TaskDialog.Show("Delete Empty Tags", reason);
            return Result.Cancelled;
        }

        try
        {
            var empty = ElementHelper.GetTagsInView(doc, view)
                .Where(t => string.IsNullOrWhiteSpace(t.TagText))
                .Select(t => t.Id)
                .ToList();

            using (Transaction transaction = new(doc, "Delete Empty Tags"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start deleting tags.");
                if (empty.Count > 0) doc.Delete(empty);
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Deleting tags was rolled back by Revit.");
            }

            TaskDialog.Show("Delete Empty Tags", $"Deleted {empty.Count} empty tag(s).");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
