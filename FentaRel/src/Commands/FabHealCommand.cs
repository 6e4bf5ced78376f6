/*
 * Runs the Consolidate Run command: it gets an editable project through
 * HudRepairCommands.TryGetProject, takes fabrication parts from the current selection or from an
 * interactive pick, asks for confirmation, and passes the parts to FabHealService.HealSelection,
 * whose counts are shown in a report. Execute and any other caller share RunInteractive.
 * RunInteractive turns a user cancel into Result.Cancelled and any caught exception into
 * Result.Failed with the message in error. The nested pick filter limits interactive picks to
 * FabricationPart elements.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;

namespace FentaRel.Commands
{
    /// <summary>
    /// Fab Heal (Consolidate) — collapses a user-picked run of collinear fabrication
    /// straights + couplings into ONE longest original, stretched to the run's span.
    /// Hangers on removed pieces are orphaned in place for manual re-hosting; runs with
    /// connected taps on removed pieces are skipped.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FabHealCommand : IExternalCommand
    {
        /// <summary>
        /// The null-conditional passes a null UIApplication on to TryGetProject instead of throwing
        /// here.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message,
            ElementSet elements) =>
            RunInteractive(commandData?.Application, out message);

        // ──────────────────── Shared launcher ────────────────────

        /// <summary>
        /// Single "Consolidate Run" launcher. Uses the existing selection when one is
        /// active (filtered to fabrication parts); prompts for a pick otherwise so a
        /// preselect is optional.
        /// </summary>
        public static Result RunInteractive(UIApplication uiapp, out string error)
        {
            error = null;
            // When no editable project is available, TryGetProject's error text is returned
            // unchanged with Failed.
            if (!HudRepairCommands.TryGetProject(uiapp, mutation: true,
                    out UIDocument uidoc, out error))
                return Result.Failed;

            var doc = uidoc.Document;

            try
            {
                // Preselected elements that are not fabrication parts are dropped, so a selection
                // of 3 parts and 2 walls yields 3 parts.
                var selected = uidoc.Selection.GetElementIds()
                                    .Select(id => doc.GetElement(id))
                                    .OfType<FabricationPart>()
                                    .ToList();

                // Only an empty filtered list prompts for a pick; a single preselected part skips
                // the prompt and is rejected by the count check below.
                if (selected.Count == 0)
                {
                    try
                    {
                        var filter = new FabPartSelectionFilter();
                        // The filter already rejects other elements at pick time; OfType converts
                        // the picked elements to FabricationPart for the service.
                        selected = uidoc.Selection
                            .PickObjects(ObjectType.Element, filter,
                                "Select fabrication straights + couplings to consolidate. " +
                                "Press ESC to cancel.")
                            .Select(r => doc.GetElement(r))
                            .OfType<FabricationPart>()
                            .ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // ESC makes PickObjects throw; catching it here keeps a cancel from
                        // reaching the outer catch and being reported as a failure.
                        return Result.Cancelled;
                    }
                }

                // One part cannot form a run; this ends as Cancelled, not Failed, and leaves the
                // model untouched.
                if (selected.Count < 2)
                {
                    TaskDialog.Show("Consolidate Run",
                        "Select at least two collinear fabrication straights " +
                        "(plus any couplings/unions between them) and run again.");
                    return Result.Cancelled;
                }

                var confirm = new TaskDialog("Consolidate Run")
                {
                    MainInstruction = $"Consolidate {selected.Count} selected fabrication part(s)?",
                    MainContent =
                        "Collinear runs of straights + couplings will be collapsed into the " +
                        "LONGEST original straight, stretched to span the run (its hangers keep " +
                        "their host). Hangers on removed pieces keep their position but must be " +
                        "re-hosted manually.\n\n" +
                        "The outer fittings are re-connected to the stretched straight. Runs " +
                        "that are not collinear, mix sizes, or carry connected taps on removed " +
                        "pieces are skipped untouched. Undoable with Ctrl+Z.",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.Yes,
                };
                // No, or closing the dialog, cancels before the service is created.
                if (confirm.Show() != TaskDialogResult.Yes) return Result.Cancelled;

                var service = new FabHealService(doc);
                // The command opens no transaction itself; all model edits are left to
                // HealSelection.
                var r = service.HealSelection(selected);

                TaskDialog.Show("Consolidate Run",
                    $"Runs consolidated:       {r.RunsHealed}\n" +
                    $"Parts collapsed:   {r.PartsCollapsed}\n" +
                    $"Hangers orphaned:  {r.HangersOrphaned}\n" +
                    $"Runs skipped:      {r.RunsSkipped}\n\n" +
                    r.Message);

                // Succeeded is returned even when no run was healed; skipped runs are reported
                // only through the counts and message.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception message reaches Revit through Execute's message parameter.
                error = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Pick filter: fabrication parts only; any other element is rejected
        /// at pick time.</summary>
        private class FabPartSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is FabricationPart;
            /// <summary>
            /// Every reference is accepted, so for element picks AllowElement is the only check.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => true;
        }
    }
}
