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
    /// Fab Reconnect — re-joins abutting End connectors on fabrication parts that
    /// Revit's Cut Fabrication tool left disconnected.
    ///
    /// Selecting straights + couplings FIRST and then running restricts the search
    /// to just that selection ("consolidate this run then reconnect it"); running
    /// with nothing preselected scans the whole model. The heavy lifting lives in
    /// <see cref="FabReconnectService"/>.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FabReconnectCommand : IExternalCommand
    {
        /// <summary>
        /// A null commandData is not checked here; its null Application is passed on as is.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message,
            ElementSet elements) =>
            RunInteractive(commandData?.Application, out message);

        // ──────────────────── Shared launcher ────────────────────

        /// <summary>
        /// Single "Reconnect Abutting Ends" launcher.
        ///
        /// Scope: any non-hanger FabricationParts already preselected count as the scope;
        /// with none preselected the whole model is scanned. A confirm dialog always comes
        /// first, so the click never silently rewires the model. Shows the
        /// confirm-then-report dialogs; returns Succeeded/Failed/Cancelled, with
        /// <paramref name="error"/> carrying any exception message.
        /// </summary>
        public static Result RunInteractive(UIApplication uiapp, out string error)
        {
            // The out value is cleared first so every return path leaves it assigned.
            error = null;
            if (!HudRepairCommands.TryGetProject(uiapp, mutation: true,
                    out UIDocument uidoc, out error))
                return Result.Failed;

            var doc = uidoc.Document;

            try
            {
                // Resolve the scope: the current Revit selection, filtered to fabrication
                // parts. Empty selection = whole-model scan.
                var selectedIds = uidoc.Selection.GetElementIds();
                // Hangers and non-fabrication elements are dropped. A selection holding only those
                // therefore gives an empty scope and a whole-model scan.
                var fabParts = selectedIds.Select(id => doc.GetElement(id))
                                          .OfType<FabricationPart>()
                                          .Where(fp => !fp.IsAHanger())
                                          .Cast<Element>()
                                          .ToList();
                bool hasScope = fabParts.Any();

                var confirm = new TaskDialog("Fab Reconnect")
                {
                    MainInstruction = hasScope
                        ? $"Reconnect within {fabParts.Count} selected fabrication part(s)?"
                        : "Reconnect every disconnected fabrication end in the model?",
                    MainContent =
                        "Disconnected End connectors within 1 inch of another End connector " +
                        "on the SAME Service will be joined.\n\n" +
                        "Touching ends are connected in place. Small gaps are closed by " +
                        "stretching an adjoining straight (or moving a free part) — connected " +
                        "runs are never dragged. Pairs that can't be joined safely are " +
                        "skipped. Undoable with Ctrl+Z.",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.Yes,
                };
                // Any answer but Yes cancels before the service runs, so the model is never
                // changed without confirmation.
                if (confirm.Show() != TaskDialogResult.Yes) return Result.Cancelled;

                var service = new FabReconnectService(doc);
                // Both paths return the same result shape, so the report below does not depend on
                // the scope.
                var r = hasScope ? service.ReconnectFromElements(fabParts) : service.ReconnectAll();

                TaskDialog.Show("Fab Reconnect",
                    $"Candidates scanned: {r.Candidates}\n" +
                    $"Pairs reconnected:  {r.Connected}\n\n" +
                    r.Message);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return Result.Failed;
            }
        }
    }
}
