/*
 * Tags all MEP elements in the active view through TagPlacementService.TagAllMEP inside one
 * transaction, after ValidateView rejects unsuitable views. ValidateView, a failed start and a
 * failed commit all throw InvalidOperationException. That exception is caught separately and shown
 * to the user in a dialog with Result.Cancelled. Any other exception returns Result.Failed and
 * passes its message back to Revit.
 */
using System;
using FentaRel.Services;
using LiveFab.Common.Tagging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FentaRel.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class TagOptimizerCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;
        View view = uiDoc.ActiveView;

        try
        {
            ValidateView(view);

            TagPlacementService service = new(doc, view);

            int placed;
            using (Transaction transaction = new(doc, "Smart Tag All MEP"))
            {
                TransactionStatus startStatus = transaction.Start();
                if (startStatus != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start tagging.");

                placed = service.TagAllMEP();

                TransactionStatus status = transaction.Commit();
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException("Tagging was rolled back by Revit.");
            }

            TaskDialog.Show(
                "Smart Tag",
                $"Placed {placed} tag(s).\n{TagLayoutSummary.Describe(service.LastLayoutResult)}");

            return Result.Succeeded;
        }
        catch (InvalidOperationException ex)
        {
            // Any InvalidOperationException raised inside TagAllMEP also lands here and is
            // reported as a cancel, not a failure.
            TaskDialog.Show("Smart Tag – Error", ex.Message);
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    private static void ValidateView(View view)
    {
        // A null or empty reason means the view is accepted.
        string reason = FentaRel.Services.FabTagPlacementService.ViewRejectReason(view);
        if (!string.IsNullOrEmpty(reason)) throw new InvalidOperationException(reason);
    }
}
