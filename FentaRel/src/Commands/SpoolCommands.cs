using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace FentaRel.Commands;

/// <summary>
/// Group duct/pipe runs into numbered shop-fabrication spools.
/// Each run can later be rendered into its own sheet for shop printing.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class AutoSpoolCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc.Document;

        try
        {
            // The settings form must be OK'd before any grouping, and Cancel leaves the model
            // untouched.
            using var form = new SpoolSettingsForm(doc, false);
            var uiParent = new RevitWindowHandle(commandData.Application.MainWindowHandle);
            if (form.ShowDialog(uiParent) != DialogResult.OK) return Result.Cancelled;

            var cfg = form.Settings;
            var service = new SpoolingService(doc);

            IList<SpoolGroup> allGroups;
            switch (form.GroupingMode)
            {
                case SpoolGroupingMode.BySelection:
                    var selectedIds = uidoc.Selection.GetElementIds().ToList();
                    if (!selectedIds.Any())
                    {
                        TaskDialog.Show("Auto-Spool", "No elements selected. Select elements first when using 'By Selection' mode.");
                        return Result.Cancelled;
                    }
                    // By Selection always yields exactly one group, numbered with cfg.StartNumber.
                    allGroups = new List<SpoolGroup> { service.CreateSpoolFromSelection(selectedIds, cfg, cfg.StartNumber) };
                    break;
                case SpoolGroupingMode.ByService:
                    allGroups = service.GroupByService(cfg);
                    break;
                case SpoolGroupingMode.BySpool:
                    // Project-wide spool pass.
                    allGroups = service.GroupForSpool(cfg);
                    break;
                default:
                    allGroups = service.GroupByRun(cfg);
                    break;
            }

            // An empty grouping returns Cancelled with no transaction, so the model is not
            // changed.
            if (!allGroups.Any())
            {
                TaskDialog.Show("Auto-Spool",
                    "No spool groups were created.\n\n" +
                    "Likely causes:\n" +
                    $"  • Every connected run has fewer than the required {cfg.MinFittingsForSpool} " +
                    "fitting(s) — pure-straight runs are " +
                    "skipped (a 21' stick doesn't need a spool).\n" +
                    "  • No fabrication parts in the model.");
                return Result.Cancelled;
            }

            // Stamp parameters and post-process in a single transaction.
            int asmCount = 0;
            // These stay InvalidElementId when the matching option is off, which hides the
            // matching note in the summary.
            ElementId colorMapViewId = ElementId.InvalidElementId;
            ElementId spoolScheduleId = ElementId.InvalidElementId;
            var bindResults = new List<string>();
            using (var tx = new Transaction(doc, "Auto-Spool – Bind, Stamp, Assemble"))
            {
                tx.Start();
                // Bind the FentaRel shared params (FF_Spool /
                // FF_ScheduleNumber) as project parameters, idempotently.
                try
                {
                    // Binding comes first so FF_Spool exists before stamping; a binding error is
                    // swallowed, but a missing parameter still makes StampSpoolNumbers throw.
                    var bindSvc = new SpoolParameterService(commandData.Application.Application, doc);
                    bindResults = bindSvc.EnsureSpoolParametersBound();
                }
                catch (System.Exception) { /* never block spooling */ }

                // Write the spool number onto every element; a failed write
                // throws, so the transaction is rolled back.
                StampSpoolNumbers(doc, allGroups);
                // Additionally write the formatted schedule number.
                StampScheduleNumbers(doc, allGroups, cfg);

                // Assemblies — one per spool, with their views.
                if (cfg.CreateAssembly)
                {
                    // Views are built from the assemblies just created, so this order matters.
                    asmCount = service.CreateAssembliesForSpools(allGroups);
                    service.CreateAssemblyViews(allGroups, cfg);
                }

                // Color-coded whole-model 3D map.
                if (cfg.CreateColorMapView)
                    colorMapViewId = service.CreateSpoolColorMapView(allGroups, cfg);

                // Master spool schedule.
                if (cfg.CreateSummarySchedule)
                    spoolScheduleId = service.CreateMasterSpoolSchedule();

                tx.Commit();
            }

            string colorMapNote = (colorMapViewId != ElementId.InvalidElementId)
                ? $"\n\nColor-coded 3D map: 'Spool Map — …' under 3D Views." : "";
            string asmNote = asmCount > 0
                ? $"\n\n{asmCount} assembly(ies) created (Project Browser ▸ Assemblies)." : "";
            string scheduleNote = (spoolScheduleId != ElementId.InvalidElementId)
                ? $"\n\nMaster schedule: 'FentaRel — Spool Schedule' under Schedules/Quantities." : "";
            string bindNote = bindResults.Count > 0
                ? "\n\nBound shared parameter(s): " + string.Join(", ", bindResults) + "."
                : "";
            // Only the first ten groups are listed; with 14 groups the summary names 10 and adds
            // "… and 4 more."
            TaskDialog.Show("Auto-Spool",
                $"Created {allGroups.Count} spool group(s).\n\n" +
                string.Join("\n", allGroups.Take(10).Select(g => $"  {g}")) +
                (allGroups.Count > 10 ? $"\n  … and {allGroups.Count - 10} more." : "") +
                asmNote + colorMapNote + scheduleNote + bindNote +
                $"\n\nUse 'Generate Spool Sheets' to produce the shop drawing sheets.");

            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Writes the spool number into FF_Spool on every element of each group.
    /// Throws if a write can't land, so the caller's transaction rolls the whole
    /// spool operation back instead of leaving it half-assigned.
    /// </summary>
    private static void StampSpoolNumbers(Document doc, IList<SpoolGroup> groups)
    {
        foreach (var group in groups)
        {
            foreach (var id in group.ElementIds)
            {
                var el = doc.GetElement(id);
                var param = el == null ? null : FFParamCompat.GetFF(el, "FF_Spool");
                // A missing element, a missing or read-only parameter, a non-string type or a
                // rejected Set all abort the whole run.
                if (param == null || param.IsReadOnly || param.StorageType != StorageType.String ||
                    !param.Set(group.SpoolNumber))
                {
                    throw new System.InvalidOperationException(
                        "A spool assignment could not be written. The operation was rolled back.");
                }
            }
        }
    }

    /// <summary>
    /// Writes the formatted schedule number into FF_ScheduleNumber on each
    /// spool group's elements — in addition to, not instead of, FF_Spool.
    /// </summary>
    private static void StampScheduleNumbers(Document doc, IList<SpoolGroup> groups, SpoolSettings cfg)
    {
        // Numbers follow group order starting at cfg.StartNumber; with StartNumber 5, the third
        // group gets FormatScheduleNumber(7).
        int idx = cfg.StartNumber;
        foreach (var group in groups)
        {
            string scheduleNo = cfg.FormatScheduleNumber(idx++);
            foreach (var id in group.ElementIds)
            {
                var el = doc.GetElement(id);
                var param = el == null ? null : FFParamCompat.GetFF(el, "FF_ScheduleNumber");
                if (param != null && !param.IsReadOnly && param.StorageType == StorageType.String)
                    param.Set(scheduleNo);
            }
        }
    }
}

/// <summary>
/// Generate spool sheets through the Assembly Sheet Designer.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class GenerateSpoolSheetsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // This just hands off to the sheet designer command, which gets the same arguments and
        // sets the result.
        return new AssemblySheetDesignerCommand().Execute(
            commandData, ref message, elements);
    }
}
