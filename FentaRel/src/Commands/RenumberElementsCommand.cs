using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace FentaRel.Commands
{
    /// <summary>
    /// Renumber Elements — picks a set of elements, collects the numbering settings from
    /// the Renumber form and stamps the resulting IDs onto a writable parameter in a
    /// single transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class RenumberElementsCommand : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled when nothing is picked, the form is dismissed or no parameter name is
        /// given. Any exception becomes Failed with its message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message,
            ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            try
            {
                // Scope: pick a set of elements, not a single one. ESC ends the picking
                // session; duplicates are ignored. Nothing is preloaded, so repeated runs
                // start clean instead of carrying a selection between invocations.
                var picked = new List<ElementId>();
                // PickObject signals ESC by throwing rather than returning, so the loop normally
                // ends in the catch below.
                try
                {
                    while (true)
                    {
                        var reference = uidoc.Selection.PickObject(
                            ObjectType.Element, $"Pick element #{picked.Count + 1} (ESC when done)");
                        if (reference == null) break;
                        // A linear Contains check keeps each element once and leaves the list in
                        // first-pick order.
                        if (!picked.Contains(reference.ElementId))
                            picked.Add(reference.ElementId);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* ESC — end of the set */ }

                if (picked.Count == 0) return Result.Cancelled;

                var settings = new FentaRel.Services.RenumberService.Settings();
                using (var form = new FentaRel.UI.RenumberForm(settings, picked.Count))
                {
                    var owner = new FentaRel.Helpers.RevitWindowHandle(
                        commandData.Application.MainWindowHandle);
                    // The owner handle parents the dialog to the Revit main window. Any result
                    // other than OK aborts before the model is touched.
                    if (form.ShowDialog(owner) != DialogResult.OK) return Result.Cancelled;
                    settings = form.Settings;
                }

                // This is checked after the dialog, so an empty name stops the command before any
                // transaction opens.
                if (string.IsNullOrWhiteSpace(settings.ParameterName))
                {
                    TaskDialog.Show("Renumber Elements", "No parameter name provided.");
                    return Result.Cancelled;
                }

                var service = new FentaRel.Services.RenumberService(doc);

                int stamped;
                // All stamps share one transaction, so one Ctrl+Z undoes the whole renumber. If
                // Apply throws, the transaction is disposed uncommitted and Revit rolls it back.
                using (var tx = new Transaction(doc, "Renumber Elements"))
                {
                    tx.Start();
                    stamped = service.Apply(picked, settings);
                    tx.Commit();
                }

                // The skip explanation is appended only when fewer elements were stamped than were
                // picked.
                TaskDialog.Show("Renumber Elements",
                    $"Stamped {stamped} of {picked.Count} element(s) with " +
                    $"\"{settings.ParameterName}\" values.\n\n" +
                    (stamped < picked.Count
                        ? "Some elements were skipped — their parameter was read-only, missing, " +
                          "or (if 'Skip if value set' was on) already had a value."
                        : ""));

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
