/*
 * Runs an interactive model check on chosen Revit elements. It loads saved settings, lets the user
 * edit them in a dialog owned by the Revit window, then takes elements from the current selection
 * or from a rectangle the user draws. MagicOrchestrator analyses them without a transaction, and a
 * results dialog shows the report. Fixes are applied inside one transaction, and only after the
 * user presses OK and confirms a prompt. Settings are read from DefaultPath but saved to
 * UserWritePath, and a failed save does not stop the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.UI;

namespace FentaRel.Commands
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for the command, so analysis stays read-only
    /// and the fix step has to start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class MagicCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc    = uiApp.ActiveUIDocument;
            Document doc        = uiDoc.Document;

            try
            {
                // ── Step 1: Load settings ─────────────────────────────────
                MagicSettings settings = MagicSettings.Load(MagicSettings.DefaultPath);
                string writePath       = MagicSettings.UserWritePath;

                // ── Step 2: Settings dialog ───────────────────────────────
                using (MagicSettingsForm settingsForm = new MagicSettingsForm(settings))
                {
                    // The Revit main window handle is passed as the owner so the settings dialog
                    // stays modal over Revit.
                    var revitWindow = new RevitWindowHandle(uiApp.MainWindowHandle);
                    var dialogResult = settingsForm.ShowDialog(revitWindow);

                    if (dialogResult != System.Windows.Forms.DialogResult.OK)
                        return Result.Cancelled;

                    // Read back after OK, so the dialog's edits replace the loaded settings for
                    // the rest of the run and are what gets saved.
                    settings = settingsForm.Settings;

                    // Remember these settings for next time.
                    bool useWindowScope = settingsForm.UseWindowSelection;
                    // ──────────────────────────────────────────────────────
                    // (write failure is non-fatal)
                    try { settings.Save(writePath); } catch { }

                    // ── Step 3: Resolve the element set ──────────────────────────────
                    IList<ElementId> selIds;
                    // Window scope ignores any pre-selection; otherwise the elements already
                    // selected are used as they are.
                    if (useWindowScope)
                    {
                        // Let the user draw a selection window on the canvas.
                        try
                        {
                            var picked = uiDoc.Selection.PickElementsByRectangle(
                                "The Magic! - Draw selection window");
                            // A null pick result becomes an empty list, so the empty-selection
                            // check below handles it instead of a null dereference.
                            selIds = picked?.Select(e => e.Id).ToList() ?? new List<ElementId>();
                        }
                        catch (OperationCanceledException)
                        {
                            // Both the System and the Revit cancellation exceptions are caught
                            // here, so escaping the rectangle pick ends the command quietly.
                            return Result.Cancelled;
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            return Result.Cancelled;
                        }
                    }
                    else
                    {
                        selIds = uiDoc.Selection.GetElementIds().ToList();
                    }

                    // An empty set shows a hint and returns Cancelled rather than Failed, so Revit
                    // shows no error message.
                    if (selIds == null || selIds.Count == 0)
                    {
                        TaskDialog.Show("The Magic!",
                            "No elements selected.\n\n" +
                            "Pre-select elements in the model, or use the " +
                            "'Select Window' option to draw a selection box.");
                        return Result.Cancelled;
                    }

                    // Step 4: Run analysis (read-only, no transaction)
                    var orchestrator = new MagicOrchestrator(doc, settings);
                    // The same orchestrator is reused below for ApplyFixes, so fixes act on this
                    // report's issues.
                    MagicReport report = orchestrator.Run(selIds);

                    // ── Step 5: Results dialog ────────────────────────────────
                    using (var resultsForm = new MagicResultsForm(report, doc, settings))
                    {
                        var resultsOwner = new RevitWindowHandle(uiApp.MainWindowHandle);
                        var result       = resultsForm.ShowDialog(resultsOwner);

                        // Fixes are offered only when three conditions hold: the user pressed OK,
                        // the mode is not AuditOnly, and the report has fixable issues.
                        if (result == System.Windows.Forms.DialogResult.OK &&
                            settings.Mode != MagicMode.AuditOnly &&
                            report.HasFixable)
                        {
                            // Counts auto-fixable issues not yet attempted; for example, 5 fixable
                            // issues with 2 already attempted gives 3 in the prompt.
                            int fixable = report.Issues.Count(i =>
                                i.CanAutoFix && i.FixStatus == MagicFixStatus.NotAttempted);

                            var confirmDlg = new TaskDialog("The Magic! - Apply Fixes")
                            {
                                MainInstruction = $"Apply {fixable} automatic fix(es)?",
                                MainContent =
                                    "The Magic! will attempt to correct all auto-fixable issues.\n\n" +
                                    "This operation is fully undoable with Ctrl+Z.",
                                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                                DefaultButton = TaskDialogResult.Yes,
                            };

                            if (confirmDlg.Show() == TaskDialogResult.Yes)
                            {
                                int totalFixed;
                                // All fixes share one transaction, so a single Ctrl+Z undoes them
                                // together, as the prompt promises.
                                using (var tx = new Transaction(doc, "The Magic! - Apply Fixes"))
                                {
                                    tx.Start();
                                    totalFixed = orchestrator.ApplyFixes(report);
                                    tx.Commit();
                                }

                                // FailedCount is read from the report after ApplyFixes has run, so
                                // it reflects this attempt.
                                TaskDialog.Show("The Magic! - Complete",
                                    $"Applied {totalFixed} fix(es) successfully.\n\n" +
                                    (report.FailedCount > 0
                                        ? $"{report.FailedCount} fix(es) could not be applied automatically " +
                                          "and require manual attention."
                                        : "All auto-fixable issues resolved!"));
                            }
                        }
                    }

                    return Result.Succeeded;
                } // end using settingsForm
            }
            catch (OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // On Failed, Revit shows this message to the user.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
