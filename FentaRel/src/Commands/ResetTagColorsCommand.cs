using System;
using FentaRel.Helpers;
using FentaRel.Services;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FentaRel.Commands;

/// <summary>
/// Clears the per-element graphic overrides of every tag in the active view, in one undoable
/// transaction.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ResetTagColorsCommand : IExternalCommand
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
            TaskDialog.Show("Reset Tag Colors", reason);
            return Result.Cancelled;
        }

        try
        {
            var tags = ElementHelper.GetTagsInView(doc, view);
            using (Transaction transaction = new(doc, "Reset Tag Colors"))
            {
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start resetting tag graphics.");
                foreach (IndependentTag tag in tags)
                    view.SetElementOverrides(tag.Id, new OverrideGraphicSettings());
                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Resetting tag graphics was rolled back by Revit.");
            }

            TaskDialog.Show("Reset Tag Colors", $"Cleared graphic overrides from {tags.Count} tag(s).");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
