/*
 * Repairs open connector pairs between selected fabrication parts in two stages, with the user's
 * approval in between. The command first finds the project and checks access, then takes
 * non-hanger fabrication parts from the current selection or asks the user to pick them. The
 * service inspects those parts and finds pairs without changing the model. A confirmation dialog
 * shows what was found, and only a Yes answer lets Apply run, after a check that the project is
 * still the active one. A final dialog shows the counts and the combined warnings.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class FabHealConnectionsCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => RunInteractive(commandData?.Application, out message);

        /// <summary>
        /// This method is static so other code can run it without a command instance; a missing
        /// project or a failed access check returns Failed with the error filled in.
        /// </summary>
        public static Result RunInteractive(UIApplication app, out string error)
        {
            error = null;
            if (!HudRepairCommands.TryGetProject(app, true, out var uidoc, out error)) return Result.Failed;
            var doc = uidoc.Document;
            var accessError = BetaAccessGate.AccessError(doc, uidoc);
            // The access error is a JSON object, and its "error" field is used when present, with
            // a default message otherwise.
            if (accessError != null) { error = (string)accessError["error"] ?? "FentaRel access is required."; return Result.Failed; }
            try
            {
                var selected = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<FabricationPart>().Where(p => !p.IsAHanger()).ToList();
                // The user is asked to pick only when the preselection holds no usable parts;
                // pressing Esc throws OperationCanceledException, which is returned as Cancelled.
                if (selected.Count == 0)
                    selected = uidoc.Selection.PickObjects(ObjectType.Element, new PartsFilter(), "Select fabrication parts containing the ends to heal. Finish selection to review; Esc cancels.")
                        .Select(r => doc.GetElement(r.ElementId)).OfType<FabricationPart>().ToList();
                var service = new FabricationHealConnectionsService(doc);
                var review = service.Inspect(selected);
                if (review.Pairs.Count == 0)
                {
                    TaskDialog.Show("Heal Pipe", "No unique compatible pairs were found in the selected parts.\n\n" + Details(review.Warnings));
                    return Result.Cancelled;
                }
                var dialog = new TaskDialog("Heal Pipe — connector repair")
                {
                    MainInstruction = $"Repair {review.Pairs.Count} selected connector pair(s)?",
                    MainContent = $"Reviewed {review.SelectedParts} selected parts and {review.OpenEnds} open ends.\n\n" +
                    "Revit will connect matching opposed ends using the loaded fabrication service and add its required coupling when available. A gap up to 1 inch can extend an adjustable straight end when its other connections remain fixed. Runs are not consolidated. Parts requiring a bend, reducer, offset or unsupported joint are skipped with a reason.\n\n" +
                    "Only the selected parts participate. Review intentional open ends before continuing. Undo with Ctrl+Z.",
                    ExpandedContent = Details(review.Warnings),
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.No
                };
                // No is the default button, so pressing Enter without reading the dialog does not
                // change the model.
                if (dialog.Show() != TaskDialogResult.Yes) return Result.Cancelled;
                // Apply is refused if the active document is no longer the one that was inspected;
                // the exception is caught below and returned as Failed with its message.
                if (!DocumentSessionIdentity.SameOpenDocument(doc, app.ActiveUIDocument?.Document)) throw new System.InvalidOperationException("The active project changed. Reopen Heal Pipe.");
                var result = service.Apply(review);
                // The report lists the inspection warnings followed by the pairs Apply skipped.
                TaskDialog.Show("Heal Pipe", $"Connector pairs repaired: {result.ConnectedPairs}\nRequired fittings added: {result.AddedFittings}\nPairs skipped during repair: {result.Skipped.Count}\n\n" + Details(review.Warnings.Concat(result.Skipped)));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { error = ex.Message; return Result.Failed; }
        }

        /// <summary>
        /// Shows at most 30 warnings; with 45 warnings, 30 lines are listed and then a note that 15
        /// more were not shown.
        /// </summary>
        private static string Details(IEnumerable<string> details)
        {
            var items = details.ToArray();
            return items.Length == 0 ? "No additional review warnings." :
                string.Join("\n", items.Take(30)) + (items.Length > 30 ? $"\n… {items.Length - 30} additional open-end/repair warnings. Select a smaller area to review them." : "");
        }
        /// <summary>
        /// Only fabrication parts that are not hangers can be picked, and AllowReference returns
        /// false so no sub-element references are accepted.
        /// </summary>
        private sealed class PartsFilter : ISelectionFilter { public bool AllowElement(Element element) => element is FabricationPart p && !p.IsAHanger(); public bool AllowReference(Reference reference, XYZ position) => false; }
    }
}
