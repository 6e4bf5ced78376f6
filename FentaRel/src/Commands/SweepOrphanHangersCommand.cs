/*
 * Deletes orphaned fabrication hangers in the active project in two steps.
 * OrphanHangerCleanup.Preview returns a JSON result with rows, counts, a message and a token.
 * After the user confirms, only that token is handed to Apply. Each step's ok flag is checked, and
 * its error text is thrown so the catch turns it into a failed result with that message.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services.Hangers;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands;

/// <summary>
/// User-initiated cleanup of parentless fabrication hangers. It previews the
/// candidates, shows which rule chose each one, asks for verification and only
/// then deletes them.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SweepOrphanHangersCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var doc = commandData.Application.ActiveUIDocument?.Document;
            JObject preview = OrphanHangerCleanup.Preview(doc);
            // The nullable cast treats a missing ok the same as false, so both fail with the
            // preview's error text.
            if ((bool?)preview["ok"] != true) throw new InvalidOperationException((string)preview["error"]);
            // candidateCount drives the buttons, while rows holds both DELETE and KEEP entries,
            // told apart by each row's candidate flag.
            int count = (int)preview["candidateCount"];
            var rows = ((JArray)preview["rows"]).OfType<JObject>();

            // The expanded section lists every row; a verification checkbox
            // keeps a misclick from becoming a deletion.
            var task = new TaskDialog("Clean Orphaned Hangers")
            {
                MainInstruction = count + " verified orphaned support(s) in " + doc.Title,
                MainContent = "Scope: whole active project. Retained records: " + preview["retainedCount"] + ".\n\n" +
                    preview["message"] + "\n\nExpand the details to review every element ID and reason.",
                ExpandedContent = string.Join("\n", rows.Select(row =>
                    (((bool)row["candidate"]) ? "DELETE " : "KEEP ") + row["elementId"] + ": " +
                    row["reason"] + " Source: " + row["sourceUniqueId"])),
                CommonButtons = count > 0 ? TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No : TaskDialogCommonButtons.Close,
                DefaultButton = count > 0 ? TaskDialogResult.No : TaskDialogResult.Close,
            };
            if (count > 0) task.VerificationText = "I reviewed the candidate IDs and want to delete these supports.";
            // With zero candidates the dialog has only Close and no verification box, so it is
            // informational and the command succeeds.
            if (count == 0) { task.Show(); return Result.Succeeded; }
            // Deletion needs both Yes and the ticked verification box; Yes without the tick, No,
            // or closing the dialog all cancel.
            if (task.Show() != TaskDialogResult.Yes || !task.WasVerificationChecked()) return Result.Cancelled;

            // Only the preview's token is passed to Apply, and the rows shown in the dialog are
            // not sent back.
            JObject applied = OrphanHangerCleanup.Apply(doc, (string)preview["token"]);
            if ((bool?)applied["ok"] != true) throw new InvalidOperationException((string)applied["error"]);
            // The closing dialog shows Apply's own message text.
            TaskDialog.Show("Clean Orphaned Hangers", (string)applied["message"]);
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }
}
