using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.UI;

namespace FentaRel.Commands
{
    /// <summary>
    /// Manual transactions let this command open its own Transaction objects, one for layout points
    /// and one for dimensions, and only after the dialog loop has finished.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DimensionFromWallsCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // ActiveUIDocument is read once here, so the view checked below is the same view
            // passed to DimensionService later, even after pick detours.
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document   doc   = uidoc.Document;
            View       view  = uidoc.ActiveView;

            try
            {
                // Dimension strings only exist in 2D plan / elevation views.
                if (view is View3D || view is ViewSchedule || view is ViewSheet)
                {
                    TaskDialog.Show(
                        "Dimension Setup",
                        "Please run this command from a plan, section, or elevation view.");
                    return Result.Cancelled;
                }

                // Auto-capture pre-selection, which lets the user "pick first, then
                // run the command" instead of having to re-pick in this dialog.
                List<ElementId> preSelected = GetPreSelectedFabIds(uidoc, doc);

                // The setup form persists across a Pick detour so the user's
                // settings are NOT lost just because they wanted to re-pick.
                DimensionSettings? previousSettings = null;
                // Walls from the Pick Walls detour are kept outside the loop, so they survive
                // every rebuild of the form and are reapplied each time it reopens.
                List<ElementId> pickedWalls = new List<ElementId>();

                DimensionSettings settings;
                // Each pass builds a fresh form, because a disposed dialog cannot be shown again.
                // The loop only leaves through Cancel, a return, or settings that pass the
                // layout-point check.
                while (true)
                {
                    // The form is disposed at the end of each pass. Its state crosses passes only
                    // through preSelected, pickedWalls and previousSettings.
                    using var form = new DimensionSetupForm(doc, preSelected);
                    // This ApplySelection call runs before ApplyPreviousSettings, so a snapshot
                    // taken before a pick is layered over the newly applied selection.
                    if (preSelected.Count > 0)
                        form.ApplySelection(preSelected);

                    if (pickedWalls.Count > 0)
                        form.ApplyPickedWalls(pickedWalls);

                    // This is null on the first pass only. After a Retry, an Abort or a rejected
                    // layout setup it holds the last snapshot or the settings, so the user's
                    // choices come back.
                    if (previousSettings != null)
                        form.ApplyPreviousSettings(previousSettings);

                    var result = form.ShowDialog();

                    if (result == System.Windows.Forms.DialogResult.Cancel)
                        return Result.Cancelled;

                    // The form's Retry result is used to mean Pick on Model, not a true retry.
                    if (result == System.Windows.Forms.DialogResult.Retry)
                    {
                        // "Pick on Model" detour. Snapshot the current form state,
                        // close, let the user pick fab parts, then re-open with
                        // everything restored.
                        previousSettings = form.SnapshotSettings();
                        var picked = PickFabricationParts(uidoc);
                        // An empty or cancelled pick keeps the earlier selection instead of wiping
                        // it.
                        if (picked.Count > 0)
                            preSelected = picked;
                        continue;
                    }

                    // The Abort result is used to mean Pick Walls. It stays separate from Cancel,
                    // which ends the command.
                    if (result == System.Windows.Forms.DialogResult.Abort)
                    {
                        // "Pick Walls…" detour — same architecture as Pick on Model,
                        // restricted to walls only.
                        previousSettings = form.SnapshotSettings();
                        var picked = PickWalls(uidoc);
                        // As with parts, a cancelled or empty wall pick leaves the earlier walls
                        // in place.
                        if (picked.Count > 0)
                            pickedWalls = picked;
                        continue;
                    }

                    // Any other result means "run now with current settings".
                    settings = form.Settings;

                    // Block incompatible layout-point settings, surface the reason,
                    // and re-open the form with these settings restored.
                    string? layoutError = settings.LayoutPointCompatibilityError();
                    // A null result means the settings are compatible. Any message keeps the loop
                    // running and reopens the form with those settings.
                    if (layoutError == null)
                        break;

                    TaskDialog.Show("Dimension Settings", layoutError);
                    // The rejected settings are restored as they are, so the user fixes only the
                    // flagged option.
                    previousSettings = settings;
                }

                // Layout-points-only mode: no dimension strings, just layout point markers.
                if (settings.LayoutPointsOnly)
                {
                    // This mode returns before the dimension transaction, so it never creates
                    // dimension strings.
                    int pointCount = 0;
                    using (var tx = new Transaction(doc, "FentaRel – Drop Layout Points"))
                    {
                        tx.Start();
                        var svc = new DimensionService(doc, view);
                        pointCount = svc.PlaceLayoutPointsOnly(settings);
                        tx.Commit();
                    }

                    // Zero points placed still counts as Succeeded. The dialog is only a hint, and
                    // the transaction has already committed.
                    if (pointCount == 0)
                    {
                        TaskDialog.Show(
                            "Layout Points",
                            "No layout points were placed.\n\n" +
                            "• Confirm the FF_Point.rfa family exists at the expected path\n" +
                            "• Confirm MEP elements are visible in this view");
                    }
                    else
                    {
                        string pointWord = pointCount == 1 ? "" : "s";
                        TaskDialog.Show(
                            "Layout Points",
                            $"Placed {pointCount} layout point{pointWord} (FF_Point).");
                    }
                    return Result.Succeeded;
                }

                int created = 0;
                DimensionDiagnostics? diag = null;
                // Only this transaction has its commit status checked. A rollback throws, and the
                // outer catch turns that into Result.Failed with the message shown.
                using (var tx = new Transaction(doc, "FentaRel – Create Dimensions"))
                {
                    tx.Start();
                    var svc = new DimensionService(doc, view);
                    created = svc.CreateFabricationDimensions(settings);
                    // The diagnostics are captured inside the transaction because svc goes out of
                    // scope once this block ends.
                    diag    = svc.LastDiagnostics;
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "Revit did not commit the dimension run. " +
                            "No completed dimensions were confirmed.");
                }

                string modeLabel = settings.Mode == DimMode.Baseline ? "baseline" : "continuous";

                // Creating nothing is reported as Succeeded with an explanation, not as Failed.
                if (created == 0)
                {
                    // Build a diagnostic message that calls out the specific failing stage.
                    string why = BuildFailureMessage(settings, diag);
                    TaskDialog.Show("Dimension Settings", why);
                }
                else
                {
                    string msg = $"Created {created} {modeLabel} dimension{(created == 1 ? "" : "s")}.";

                    if (settings.Direction == DimDirection.Both)
                    {
                        // Show the orientation-by-orientation breakdown so the user can tell
                        // whether (for example) only horizontal dims came through this run.
                        msg += $"\n  Horizontal (X): {diag!.XCreated}  |  Vertical (Y): {diag.YCreated}";
                    }

                    // The warning shows when strings failed or when references were dropped, even
                    // if every string was created.
                    if (diag != null && (diag.StringsFailed > 0 || diag.RefsDropped > 0))
                    {
                        msg += $"\n\n⚠ {diag.StringsFailed} dimension string(s) failed";
                        if (diag.RefsDropped > 0)
                            msg += $"; {diag.RefsDropped} part reference(s) were dropped";
                        msg += ".";
                        if (!string.IsNullOrEmpty(diag.LastException))
                            msg += $"\nFirst error: {diag.LastException}";
                    }

                    // Surface any refitted strings with the service's explanatory note.
                    if (diag != null && diag.Refitted > 0)
                        msg += "\n\n" + diag.RefittedNote();

                    TaskDialog.Show("Dimension Settings", msg);
                }
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Revit shows the message set here when Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns the ElementIds of any selected elements that qualify as an MEP
        /// dimension target — FabricationPart, fabrication ductwork / pipework /
        /// containment / hanger, pipe, duct, flex pipe / duct, fitting, accessory,
        /// conduit, cable tray, mechanical equipment, or a solid catalog hanger
        /// DirectShape. The name is historical; the filter is broader than
        /// fabrication parts. The shared predicate lives in
        /// <see cref="FabPartSelectionFilter"/>.
        /// </summary>
        private static List<ElementId> GetPreSelectedFabIds(UIDocument uidoc, Document doc)
        {
            // An empty pre-selection returns an empty list, so the form opens with nothing
            // applied.
            var selIds = uidoc.Selection.GetElementIds();
            if (selIds.Count == 0)
                return new List<ElementId>();

            return selIds
                .Select(id => doc.GetElement(id))
                .Where(IsFabPart)
                .Select(e => e.Id)
                .ToList();
        }

        /// <summary>
        /// Lets the user visually pick MEP elements anywhere in the active view.
        /// Used by the "Pick on Model" detour.
        /// </summary>
        private static List<ElementId> PickFabricationParts(UIDocument uidoc)
        {
            try
            {
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new FabPartSelectionFilter(),
                    "Select MEP elements to dimension (fab parts, pipes, ducts, fittings) — press Finish when done");

                return refs.Select(r => r.ElementId).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancelled pick gives an empty list, and the caller treats that as "keep the
                // previous selection".
                return new List<ElementId>();
            }
        }

        /// <summary>
        /// Lets the user pick specific walls from anywhere in the view. Used by
        /// the "Pick Walls…" detour to dimension off a handpicked set.
        /// </summary>
        private static List<ElementId> PickWalls(UIDocument uidoc)
        {
            try
            {
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    "Select reference walls to dimension from — press Finish when done");

                return refs.Select(r => r.ElementId).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new List<ElementId>();
            }
        }

        private static bool IsFabPart(Element e) => FabPartSelectionFilter.IsDimensionTarget(e);

        /// <summary>
        /// Builds the message shown when no dimensions were created, with the
        /// counts found and hints for the specific failing stage.
        /// </summary>
        private static string BuildFailureMessage(DimensionSettings settings, DimensionDiagnostics? diag)
        {
            if (diag == null)
                return "No dimensions were created.\n(No diagnostic information available.)";

            // The label order matches the RefType checks. Any RefType not named here falls back to
            // "walls".
            string partHuman = settings.RefType == DimRefType.Grids
                ? "grids"
                : settings.RefType == DimRefType.StudWalls
                    ? "stud walls"
                    : settings.RefType == DimRefType.PickedWalls
                        ? "picked walls"
                        : "walls";

            // Picked walls come from the user's selection, so host versus linked does not apply to
            // them.
            string sourceLabel = settings.RefType == DimRefType.PickedWalls
                ? "selection"
                : (settings.UseLinkedModel ? "linked model" : "host model");

            string dirLabel = settings.Direction == DimDirection.X
                ? "X (view-horizontal)"
                : settings.Direction == DimDirection.Y
                    ? "Y (view-vertical)"
                    : "Both";

            string header = "No dimensions were created.\n\n";
            header += "Parts found: " + diag.TargetCount + "\n";
            // Capitalize the first letter of the part label.
            char firstLetterUpper = char.ToUpper(partHuman[0]);
            header += firstLetterUpper + partHuman.Substring(1) + " found in " + sourceLabel + ": " + diag.DatumCount + "\n";
            header += "  usable for X dims: " + diag.XDatumCount +
                      "  |  usable for Y dims: " + diag.YDatumCount + "\n";
            header += "Direction: " + dirLabel + "\n\n";

            switch (diag.FailureStage)
            {
                case DimFailStage.AlreadyDimensioned:
                    // AlreadyDimensioned replaces the whole message, without the counts header.
                    return diag.AlreadyDimensionedMessage();

                case DimFailStage.NoTargets:
                    return header + "No MEP Fabrication parts were found.\n" +
                           "• If scope is 'Entire View', confirm FAB parts are visible in this view\n" +
                           "• If scope is 'Manual Selection', pick parts with '▶ Select Parts…'";

                case DimFailStage.NoDatums:
                    return header +
                           "No " + partHuman + " exist in the " + sourceLabel + ".\n" +
                           (settings.UseLinkedModel
                               ? "• Confirm the selected link actually contains " + partHuman + "\n• Try the other source (Host / a different link)"
                               : "• Host model has no " + partHuman + " visible in this view\n• Try pointing to a linked architectural/structural model");

                case DimFailStage.NoDatumsForDirection:
                    return header +
                           diag.DatumCount + " " + partHuman + " were found, but none run " +
                           "perpendicular to the " + dirLabel + " axis.\n" +
                           "• X (view-horizontal) dims need " + partHuman + " running up the view\n" +
                           "• Y (view-vertical) dims need " + partHuman + " running across the view\n" +
                           "• Strongly skewed (>~6°) " + partHuman + " are excluded — Revit can't\n" +
                           "  build a parallel dimension string against them\n" +
                           "• Try switching Direction to 'Both'";

                case DimFailStage.NoPartReferences:
                    return header +
                           "Found " + diag.DatumCount + " " + partHuman + ", but couldn't resolve a " +
                           "dimensionable reference on any of the FAB parts.\n" +
                           "• Vertical risers cut by the view range may only show connector\n" +
                           "  symbols — try adjusting the view range so the pipe body is visible\n" +
                           "• Try switching to a different view (section or 3D)\n" +
                           "• Confirm the parts are real FabricationParts, not generic families";

                case DimFailStage.RevitRejectedAll:
                    string extraDetail =
                        "Revit rejected every dimension attempt.\n" +
                        "(Got references for " + diag.PartsWithReferences + " / " + diag.TargetCount + " parts)\n" +
                        (string.IsNullOrEmpty(diag.HelperRefType) ? "" : "Helper ref type: " + diag.HelperRefType + "\n") +
                        (string.IsNullOrEmpty(diag.LastException) ? "" : "\nFirst error: " + diag.LastException + "\n") +
                        (string.IsNullOrEmpty(diag.RefDump) ? "" : "\nRef dump:\n" + diag.RefDump + "\n");

                    return header + extraDetail +
                           "• The part references may be incompatible with this view plane\n" +
                           "• Try running the command from a different view";

                // This covers a zero-dimension run where the service recorded no FailureStage.
                default:
                    return header +
                           "No dimensions were created, and no specific failure stage was recorded.\n" +
                           "Please report this along with the view + part types you were dimensioning.";
            }
        }
    }

    /// <summary>
    /// Filter for the model-level Pick Fabrication Parts selection.
    /// Allows fabrication parts, the fabrication and Revit MEP categories
    /// (pipes/ducts/flex/conduit/cable tray + fittings + accessories,
    /// mechanical equipment), and solid catalog hanger DirectShapes.
    /// </summary>
    internal sealed class FabPartSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// A HashSet of categories, checked one by one against the category id value as a long.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> _mepCats = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationContainment,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
        };

        /// <summary>
        /// Shared dimension-target predicate. Pre-selection capture and the
        /// model-pick selection filter both resolve elements through this method.
        /// </summary>
        internal static bool IsDimensionTarget(Element? e)
        {
            // A null element is rejected first, because GetElement can return null for a stale id.
            if (e == null) return false;
            if (e is FabricationPart) return true;
            // Hanger DirectShapes are recognised only by this exact ApplicationId. Other
            // DirectShapes fall through to the category check.
            if (e is DirectShape ds && ds.ApplicationId == "FentaRel.SolidCatalogHanger") return true;
            // An element with no category gets id 0, which matches no built-in category.
            long cat = e.Category?.Id?.Value ?? 0L;
            foreach (BuiltInCategory bic in _mepCats)
                if (cat == (long)bic) return true;
            return false;
        }

        public bool AllowElement(Element? elem) => IsDimensionTarget(elem);
        /// <summary>
        /// Any reference on an allowed element is accepted, so element-level filtering decides
        /// everything.
        /// </summary>
        public bool AllowReference(Reference? reference, XYZ? position) => true;
    }

    /// <summary>
    /// Filter for the Pick Walls… detour. Allows walls only.
    /// </summary>
    internal sealed class WallSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Only Wall instances pass, so grids and other datums cannot be picked in this detour.
        /// </summary>
        public bool AllowElement(Element? elem) => elem is Wall;
        public bool AllowReference(Reference? reference, XYZ? position) => true;
    }
}
