/*
 * Repositions existing tags in the active view so they stop overlapping, inside one transaction. A
 * non-empty reason from FabTagPlacementService.ArrangeViewRejectReason cancels before any
 * transaction opens. Otherwise a TagPlacementService bound to the document and view runs
 * FixExistingOverlaps over the current selection ids, and its LastLayoutResult feeds the closing
 * dialog. A failed start or commit is turned into an exception, so it ends as Result.Failed with
 * its message handed back to Revit, like any other error.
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
public class FixTagOverlapsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;
        View view = uiDoc.ActiveView;

        string reason = FentaRel.Services.FabTagPlacementService.ArrangeViewRejectReason(view);
        if (!string.IsNullOrEmpty(reason))
        {
            TaskDialog.Show("Fix Overlaps", reason);
            return Result.Cancelled;
        }

        try
        {
            TagPlacementService service = new(doc, view);
            int repaired;

            using (Transaction transaction = new(doc, "Fix Tag Overlaps"))
            {
                TransactionStatus startStatus = transaction.Start();
                if (startStatus != TransactionStatus.Started)
                    throw new InvalidOperationException("Could not start tag repair.");

                repaired = service.FixExistingOverlaps(uiDoc.Selection.GetElementIds());

                // A commit that returns anything but Committed is raised as an error, so a repair
                // count is never reported for work Revit discarded.
                TransactionStatus status = transaction.Commit();
                if (status != TransactionStatus.Committed)
                    throw new InvalidOperationException("Tag repair was rolled back by Revit.");
            }

            TaskDialog.Show(
                "Fix Overlaps",
                $"Repositioned {repaired} tag(s).\n{TagLayoutSummary.Describe(service.LastLayoutResult)}");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
