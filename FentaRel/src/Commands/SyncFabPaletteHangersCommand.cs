using System;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services.Hangers;

namespace FentaRel.Commands;

/// <summary>
/// One-shot command: reads every fabrication-part button defined in the
/// active document's Fab profile, identifies the ones that look like hangers
/// (by name + by temp-part placement test), extracts each one's connector
/// geometry into a catalog entry, and adds them to the
/// DirectShape hanger catalog.
///
/// * No model changes — temp parts are placed in a transaction that is
///   rolled back at the end. Catalog file on disk is the only persistent
///   artifact.
/// * Re-running over the same profile replaces the existing
///   fab-palette entries rather than duplicating them.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SyncFabPaletteHangersCommand : IExternalCommand
{
    /// <summary>
    /// Every outcome maps to a Revit Result: No on the prompt gives Cancelled, a thrown exception
    /// gives Failed with its text in message, and a finished sync gives Succeeded even when nothing
    /// was imported.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;

        try
        {
            var td = new TaskDialog("Sync Hanger Palette")
            {
                MainInstruction = "Import every fab-palette hanger into the DirectShape catalog?",
                MainContent = "Walks every loaded fabrication service and identifies hanger buttons (clevis, strut, riser clamp, band, etc.). Each one becomes a catalog entry that the DirectShape pipeline can use as a hanger source.\n\n" +
                              "• No model changes — temp parts are created in a transaction that's always rolled back.\n" +
                              "• Catalog lives at:\n" +
                              "  " + HangerCatalog.CatalogPath + "\n" +
                              "• Existing fab-palette entries are replaced; SAT and procedural entries are preserved.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.Yes,
            };
            // Nothing has been read or written before this point, so declining leaves both the
            // model and the catalog file untouched.
            if (td.Show() != TaskDialogResult.Yes) return Result.Cancelled;

            // The second argument is passed as null; the report returned here is the only thing
            // the dialog below reads.
            var report = FabPaletteHangerSync.Sync(doc, null);

            // Compose the post-run report.
            var sb = new StringBuilder();
            sb.AppendLine($"Profile fingerprint:        {report.FabProfileName}");
            sb.AppendLine($"Services scanned:           {report.ServicesScanned}");
            sb.AppendLine($"Buttons scanned:            {report.ButtonsScanned}");
            sb.AppendLine($"Hangers imported (total):   {report.TotalImported}");
            sb.AppendLine($"  • by name keyword:        {report.HangersByName}");
            sb.AppendLine($"  • by placement test:      {report.HangersByPlacementTest}");
            sb.AppendLine($"Non-hangers skipped:        {report.NonHangersSkipped}");
            // Placement failures and notes are listed only when there are any, so a clean run
            // keeps the summary short.
            if (report.PlacementFailed > 0)
                sb.AppendLine($"Placement-failed buttons:   {report.PlacementFailed}  (header rows / broken ITM auto-fittings)");
            if (report.Notes.Count > 0)
            {
                sb.AppendLine();
                foreach (var n in report.Notes) sb.AppendLine("• " + n);
            }
            sb.AppendLine();
            sb.AppendLine("Catalog: " + HangerCatalog.CatalogPath);

            TaskDialog.Show("Sync Hanger Palette", sb.ToString());
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Revit shows message to the user when Failed is returned, so the exception text is
            // the only failure detail that gets through.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
