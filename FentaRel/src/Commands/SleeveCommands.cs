/*
 * Two Revit commands, each of which wraps one service call in a single manual transaction and
 * reports the result in a dialog. The first places sleeves at wall penetrations through
 * SleeveService. The second tags sleeves in the active view through TagPlacementService. Each
 * count is taken inside the transaction but shown only after the transaction closes.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;

namespace FentaRel.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SleeveModelerCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        try
        {
            var service = new SleeveService(doc);
            int placed;
            using (var tx = new Transaction(doc, "Model Sleeves"))
            {
                tx.Start();
                // The count is taken before commit, so a commit that does not land discards it and
                // reports nothing as placed.
                placed = service.PlaceSleeves().Count;
                // Any commit status other than Committed turns into a failed result carrying the
                // service's rollback note, and the success dialog is not shown.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    message = SleeveService.RolledBackNote;
                    return Result.Failed;
                }
            }
            TaskDialog.Show("Model Sleeves",
                placed == 0
                    ? "No new penetrations found. All wall penetrations already have sleeves."
                    : $"Placed {placed} sleeve(s) at wall penetration(s).");
            return Result.Succeeded;
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException gets its own error dialog and leaves message untouched,
            // while any other exception is passed back to Revit through message.
            TaskDialog.Show("Model Sleeves – Error", ex.Message);
            return Result.Failed;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class TagSleevesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc.Document;
        var view = uidoc.ActiveView;
        try
        {
            // The active view captured above decides where the tags are placed.
            var service = new TagPlacementService(doc, view);
            int tagged;
            using (var tx = new Transaction(doc, "Tag Sleeves"))
            {
                tx.Start();
                tagged = service.TagSleeves();
                // The commit status is not checked here, so the count shown is whatever the
                // service returned.
                tx.Commit();
            }
            TaskDialog.Show("Tag Sleeves", $"Tagged {tagged} sleeve(s).");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
