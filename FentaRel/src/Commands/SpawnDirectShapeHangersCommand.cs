/*
 * Places DirectShape hangers on MEP hosts, and a second command removes them. The spawn command
 * takes hosts from the current selection, or from an interactive pick when no selected element
 * qualifies. It filters them through one host predicate, then has DirectShapeHangerService
 * regenerate hangers inside a single transaction and reports the returned count. The cleanup
 * command collects every DirectShape tagged with the hanger ApplicationId, asks for confirmation,
 * and deletes them in one transaction. Both commands turn an uncaught exception into Failed with
 * its message.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Models;
using FentaRel.Services.Hangers;

namespace FentaRel.Commands
{
    /// <summary>
    /// One-click command to regenerate DirectShape hangers on MEP hosts.
    ///
    /// Selection contract: operates on whatever elements are currently selected,
    /// or on a fresh pick when nothing is selected. Accepts MEPCurve
    /// (pipes/ducts/cable tray/conduit) and Fabrication Parts that aren't
    /// already hangers. Existing hangers are deleted before new ones are
    /// placed, so re-running the command on the same selection regenerates them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SpawnDirectShapeHangersCommand : IExternalCommand
    {
        // Local selection filter — accepts the same host set the command does.
        // Implemented inline (not a separate file) because it's only used by
        // this one command.
        internal sealed class HangerTargetSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Delegates to the same predicate used for pre-selection, so picking and pre-selection
            /// accept an identical host set; AllowReference accepts everything because only
            /// whole-element picks are requested.
            /// </summary>
            public bool AllowElement(Element? elem) => IsHangerTarget(elem);
            public bool AllowReference(Reference? reference, XYZ? position) => true;
        }

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                // Pre-selection wins; fall back to a Pick when the user didn't
                // pre-select anything (matches DimensionFromWallsCommand UX).
                var hostIds = GetPreSelectedTargets(uidoc, doc);
                // A selection holding only non-targets also comes back empty, so selecting, say,
                // two walls falls through to the pick prompt rather than an error.
                if (hostIds.Count == 0)
                {
                    hostIds = PickHangerTargets(uidoc);
                    // An empty pick, whether Finish with nothing chosen or Esc caught in
                    // PickHangerTargets, cancels before any settings load or transaction.
                    if (hostIds.Count == 0) return Result.Cancelled;
                }

                // Resolves ids back to elements and re-applies the predicate, dropping any id
                // whose GetElement returns null.
                var hosts = hostIds
                    .Select(id => doc.GetElement(id))
                    .Where(e => e != null && IsHangerTarget(e))
                    .ToList();

                // Keeps an empty host list away from the service and explains the cancel to the
                // user.
                if (hosts.Count == 0)
                {
                    TaskDialog.Show("Spawn DirectShape Hangers",
                        "Selection contained no hangerable MEP elements.");
                    return Result.Cancelled;
                }

                // Settings are read from HangerSettings.DefaultPath on every run, so changes to
                // them apply to the next run.
                var settings = HangerSettings.Load(HangerSettings.DefaultPath);

                int totalCreated = 0;
                // The service is built outside the transaction; only RegenerateForHosts, whose
                // return value is the count shown in the report, runs inside it.
                var svc = new DirectShapeHangerService(doc, settings, App.AssemblyDir, doc.ActiveView, null);
                using (var tx = new Transaction(doc, "Spawn DirectShape Hangers"))
                {
                    tx.Start();
                    totalCreated = svc.RegenerateForHosts(hosts);
                    tx.Commit();
                }

                TaskDialog.Show(
                    "Spawn DirectShape Hangers",
                    $"Placed {totalCreated} DirectShape hanger element(s) on {hosts.Count} host(s).\n\n" +
                    "Re-running on the same selection regenerates the hangers " +
                    "(existing FF-tagged DirectShape hangers are deleted first).");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc during a pick is caught inside the pick helper, so this catches
                // cancellations raised elsewhere, treating them as a user cancel rather than a
                // failure.
                return Result.Cancelled;
            }
            catch (System.Exception ex)
            {
                // Setting message hands the text back to Revit, which displays it for a Failed
                // result.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns only selected ids that pass IsHangerTarget: three pipes and a wall yield three
        /// ids, and an empty selection returns early without resolving anything.
        /// </summary>
        private static List<ElementId> GetPreSelectedTargets(UIDocument uidoc, Document doc)
        {
            var ids = uidoc.Selection.GetElementIds();
            if (ids.Count == 0) return new List<ElementId>();
            return ids
                .Select(id => doc.GetElement(id))
                .Where(IsHangerTarget)
                .Select(e => e.Id)
                .ToList();
        }

        private static List<ElementId> PickHangerTargets(UIDocument uidoc)
        {
            try
            {
                // PickObjects blocks until Finish or Esc; Esc throws OperationCanceledException,
                // caught below so Execute sees an empty list and cancels.
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new HangerTargetSelectionFilter(),
                    "Select MEP elements to hanger — press Finish when done");
                return refs.Select(r => r.ElementId).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new List<ElementId>();
            }
        }

        /// <summary>
        /// Any MEPCurve qualifies; a FabricationPart qualifies only when it is not itself a hanger,
        /// so hangers never receive hangers, and a part whose IsAHanger call throws is rejected
        /// instead of aborting the run. Every other element type is rejected.
        /// </summary>
        private static bool IsHangerTarget(Element? e)
        {
            if (e == null) return false;
            if (e is MEPCurve) return true;
            if (e is FabricationPart fp)
            {
                try { return !fp.IsAHanger(); }
                catch { return false; }
            }
            return false;
        }
    }

    /// <summary>
    /// Removes every DirectShape with ApplicationId == FentaRel.DirectShapeHanger
    /// from the active project, e.g. to "uninstall" DirectShape hangers
    /// across the model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CleanupDirectShapeHangersCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            try
            {
                // Matches the ApplicationId exactly, so DirectShapes with other tags, including
                // the solid catalog hanger tag, are left in place.
                var ids = new FilteredElementCollector(doc)
                    .OfClass(typeof(DirectShape))
                    .Cast<DirectShape>()
                    .Where(ds => ds.ApplicationId == "FentaRel.DirectShapeHanger")
                    .Select(ds => ds.Id)
                    .ToList();

                // With nothing to delete, returns Succeeded without prompting or opening a
                // transaction.
                if (ids.Count == 0)
                {
                    TaskDialog.Show("Cleanup DirectShape Hangers",
                        "No FF-tagged DirectShape hangers found in the model.");
                    return Result.Succeeded;
                }

                // No is the default button, so pressing Enter deletes nothing; only an explicit
                // Yes continues.
                var confirm = new TaskDialog("Cleanup DirectShape Hangers")
                {
                    MainInstruction = $"Delete {ids.Count} DirectShape hanger element(s)?",
                    MainContent = "This removes every DirectShape whose ApplicationId is " +
                                  "\"FentaRel.DirectShapeHanger\". Other DirectShapes " +
                                  "(imported geometry, third-party content) are not touched.",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.No,
                }.Show();

                if (confirm != TaskDialogResult.Yes)
                    return Result.Cancelled;

                int deleted = 0;
                using (var tx = new Transaction(doc, "Cleanup DirectShape Hangers"))
                {
                    tx.Start();
                    // Delete returns the ids of everything removed, which can include dependent
                    // elements, so the reported count may exceed ids.Count; a null result counts
                    // as zero.
                    deleted = doc.Delete(ids)?.Count ?? 0;
                    tx.Commit();
                }

                TaskDialog.Show("Cleanup DirectShape Hangers",
                    $"Deleted {deleted} hanger element(s).");
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
