/*
 * Runs the HUD's requested action on Revit's main thread. Execute reads the requested action and
 * quick-tool key once, checks beta access and that a document is open, and then takes one of two
 * paths. It either binds and opens a Hub panel or shows the dimension link picker, or it sends the
 * HUD a level snapshot and runs hangers, racks, sleeves, tags or dimensions on the current
 * selection inside a transaction. Results, errors and cancellations all come back as HUD messages,
 * and the finally block clears the HUD's busy state on every exit path.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Globalization;
using System.Linq;
using FentaRel.Commands;
using FentaRel.Models;
using FentaRel.Services;
using Newtonsoft.Json;

namespace FentaRel.UI
{
    /// <summary>
    /// External-event handler for the HUD. The HUD runs from a modeless window that
    /// never owns the Revit API thread, so each action raises this handler —
    /// Revit then executes it on the main thread, where it's safe to read the current
    /// selection and open a transaction.
    ///
    /// Reads <see cref="Requested"/>, acts on the SELECTION, and reports
    /// the outcome to the HUD via <see cref="FloatingHud.PostMessage"/>.
    /// </summary>
    internal sealed class HudActionHandler : IExternalEventHandler
    {
        /// <summary>Which primitive this raise was meant to run (from the Hub card clicked).</summary>
        public HudAction Requested;
        /// <summary>
        /// Key looked up in HudQuickTools only when Requested is QuickTool; the other actions
        /// ignore it.
        /// </summary>
        public string? QuickToolKey;

        /// <summary>
        /// Name Revit shows for this external event, for example in its own error reporting.
        /// </summary>
        public string GetName() => "FentaRel HUD Action";

        /// <summary>
        /// Revit may pass a null app here, so the shared UIApplication held by App is used instead.
        /// </summary>
        public void Execute(UIApplication? app)
        {
            var a = Requested;          // capture before the HUD's next raise can overwrite
            // Read together with Requested so both values belong to the same raise.
            var quickToolKey = QuickToolKey;
            try
            {
                var rvt = app ?? App.SharedUIApp;
                var uidoc = rvt?.ActiveUIDocument;
                var doc = uidoc?.Document;
                // The access gate runs before the document check, so a blocked user sees the
                // access message even with no document open. A non-null result means access is
                // denied, and its "error" entry is the text to show, with a fallback when that
                // entry is missing.
                var access = FentaRel.Commands.BetaAccessGate.AccessError(doc, uidoc);
                if (access is not null)
                {
                    FloatingHud.PostMessage((string?)access["error"] ?? "Open Account to review Beta access.");
                    return;
                }
                // Every later branch needs both the UI document and the document, so a missing one
                // ends the action here.
                if (uidoc == null || doc == null) { FloatingHud.PostMessage("No active document"); return; }

                if (a == HudAction.QuickTool)
                {
                    // An unknown or null key fails TryGet. Tools flagged UsesOriginalAction are
                    // also refused here, so only tools with their own dispatch run.
                    if (!HudQuickTools.TryGet(quickToolKey, out var tool) || tool.UsesOriginalAction)
                    {
                        FloatingHud.PostMessage("Choose a known HUD quick tool.");
                        return;
                    }
                    // Only tools with a PanelPath rebind the pane. The route lambda resolves the
                    // document from the UIApplication it receives at call time rather than from
                    // the captured doc, so later panel messages follow whichever document is
                    // active then.
                    if (tool.PanelPath != null)
                    {
                        FentaRelPane.Instance.Bind(
                            rvt,
                            (current, name, payload) =>
                                FentaRel.Commands.FentaRelHubCommand.Route(
                                    current?.ActiveUIDocument?.Document,
                                    current?.ActiveUIDocument,
                                    name,
                                    payload),
                            "/" + tool.PanelPath);
                    }
                    // Dispatch routes through the doc and uidoc captured for this run.
                    // DescribeResult turns the routed result into the HUD text.
                    var routed = HudQuickTools.Dispatch(
                        quickToolKey,
                        (name, payload) => FentaRelHubCommand.Route(doc, uidoc, name, payload));
                    FloatingHud.PostMessage(HudQuickTools.DescribeResult(quickToolKey, routed));
                    return;
                }

                // The pane is bound to the "/rack-settings" route first and then opened, with
                // Revit's main window as owner. OpenPanel's boolean result picks the success or
                // failure message.
                if (a == HudAction.SetRacks)
                {
                    var pane = FentaRelPane.Instance;
                    pane.Bind(rvt,
                        (current, name, payload) =>
                            FentaRel.Commands.FentaRelHubCommand.Route(
                                current?.ActiveUIDocument?.Document,
                                current?.ActiveUIDocument,
                                name,
                                payload),
                        "/rack-settings");
                    // The third OpenPanel argument is null here, while item numbering passes
                    // "numbers" for its spool-items panel.
                    FloatingHud.PostMessage(pane.OpenPanel("rack-settings", rvt.MainWindowHandle, null)
                        ? "Rack Settings ready — save the bottom alignment mode and preview before accepting"
                        : "Rack Settings could not open");
                    return;
                }

                if (a == HudAction.ItemNumbering)
                {
                    var pane = FentaRelPane.Instance;
                    pane.Bind(rvt,
                        (current, name, payload) =>
                            FentaRel.Commands.FentaRelHubCommand.Route(
                                current?.ActiveUIDocument?.Document,
                                current?.ActiveUIDocument,
                                name,
                                payload),
                        "/spool-items");
                    // Same bind-then-open sequence as Rack Settings, but on the "/spool-items"
                    // route with the "numbers" argument.
                    FloatingHud.PostMessage(pane.OpenPanel("spool-items", rvt.MainWindowHandle, "numbers")
                        ? "Item numbering ready — review before applying"
                        : "Item numbering could not open");
                    return;
                }

                if (a == HudAction.ConfigureDimension)
                {
                    // Only links whose document is loaded are offered, sorted by name. Each
                    // carries its integer id so RunDimension can rebuild the ElementId later.
                    var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                        .Cast<RevitLinkInstance>().Where(link => link.GetLinkDocument() != null)
                        .Select(link => new FloatingHud.DimensionLinkInfo {
                            Id = ElementIdCompat.IntegerValueCompat(link.Id), Name = link.Name })
                        .OrderBy(link => link.Name).ToList();
                    // The document key is the document's hash code written in invariant culture.
                    // RunDimension compares the same string to notice that the project changed
                    // after a link was picked.
                    FloatingHud.ShowDimensionPicker(doc.GetHashCode().ToString(
                        System.Globalization.CultureInfo.InvariantCulture), links);
                    return;
                }
                // Hand the HUD the project's levels so the Racks panel can offer a
                // "set the depth by elevation" picker. READ-ONLY (no grid/dimension
                // access) — safe to capture here on Revit's main thread.
                try
                {
                    // Every non-type Level becomes a LevelInfo with its id, name (or "(level)"
                    // when null) and elevation.
                    var levels = new List<FloatingHud.LevelInfo>();
                    foreach (var e in new FilteredElementCollector(doc).OfClass(typeof(Level)).WhereElementIsNotElementType())
                    {
                        if (e is Level lv)
                            levels.Add(new FloatingHud.LevelInfo {
                                Id = ElementIdCompat.IntegerValueCompat(lv.Id), Name = lv.Name ?? "(level)", ElevationFt = lv.Elevation });
                    }
                    // Sorted by ascending elevation, so the lowest level comes first in the
                    // picker.
                    levels.Sort((x, y) => x.ElevationFt.CompareTo(y.ElevationFt));
                    FloatingHud.SetLevelSnapshot(levels);
                }
                catch { /* levels are optional — the Racks panel works without them */ }
                // Ids that no longer resolve to an element are dropped from the element list. The
                // raw id list is kept for Annotate and Dimension, which pass ids to their
                // services.
                var selectedIds = uidoc.Selection.GetElementIds();
                var selected = selectedIds
                    .Select(id => doc.GetElement(id)).Where(e => e != null).ToList()!;

                // HudAction values without a case, including QuickTool and ItemNumbering which
                // already returned above, fall to "Nothing to do".
                switch (a)
                {
                    case HudAction.SetHangers: RunHangers(doc, selected); break;
                    case HudAction.SetRacks: RunRacks(doc, selected); break;
                    case HudAction.WallSleeve: RunSleeves(doc, selected); break;
                    case HudAction.Annotate:
                        RunAnnotate(uidoc, doc, selectedIds.ToList());
                        break;
                    case HudAction.Dimension:
                        RunDimension(uidoc, doc, selectedIds.ToList());
                        break;
                    default: FloatingHud.PostMessage("Nothing to do"); break;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit's cancellation exception is reported as a cancellation rather than as an
                // error.
                FloatingHud.PostMessage("HUD action cancelled.");
            }
            catch (Exception ex)
            {
                // Any other exception becomes an "Error:" message. A transaction disposed by its
                // using block without a commit is rolled back by Revit.
                FloatingHud.PostMessage("Error: " + ex.Message);
            }
            finally
            {
                // Runs after every early return as well, so the HUD never stays busy after a
                // raise.
                FloatingHud.ClearBusy();
            }
        }

        /// <summary>Hangers along the selected parts, at the project's hanger settings,
        /// via the shared <see cref="HangerService"/>.</summary>
        private static void RunHangers(Document doc, IList<Element> selected)
        {
            // Eligibility comes from the hanger command's own selection filter, so the HUD and
            // that command accept the same parts.
            var pipes = selected.Where(HangerTargetFilter).ToList();
            if (pipes.Count == 0) { FloatingHud.PostMessage("Select parts first"); return; }
            // The second value of the loaded tuple is discarded; only the settings are used.
            var (settings, _) = HangerSettings.LoadForProject(doc);
            var svc = new HangerService(doc, settings);
            using (var tx = new Transaction(doc, "FentaRel — Set Hangers (HUD)"))
            {
                tx.Start();
                svc.PlaceHangers(pipes);
                // The report summary is posted only when Revit actually commits. A rolled-back
                // transaction reports that no hangers were kept.
                var status = tx.Commit();
                if (status != TransactionStatus.Committed)
                {
                    FloatingHud.PostMessage("Revit rolled back hanger placement; no new hangers were kept.");
                    return;
                }
            }
            // LastPlacementReport is read after the transaction has closed, from the same service
            // instance that placed the hangers.
            FloatingHud.PostMessage(svc.LastPlacementReport.Summary);
        }

        private static bool HangerTargetFilter(Element? e)
        {
            if (e == null) return false;
            try
            {
                // A filter that throws counts as "not a hanger target" instead of aborting the
                // whole action.
                return new SpawnDirectShapeHangersCommand.HangerTargetSelectionFilter().AllowElement(e);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Pipe rack over the selected pipes at the HUD's settings.</summary>
        private static void RunRacks(Document doc, IList<Element> selected)
        {
            // A rack needs at least two pipe-like elements. With one, nothing is created and the
            // user is asked for more.
            var pipes = selected.Where(PipeRackFilters.IsPipeLike).ToList();
            if (pipes.Count < 2) { FloatingHud.PostMessage("Select 2+ pipes first"); return; }
            var cfg = PipeRackSettingsBetaCommand.LoadConfig(doc);
            var svc = new PipeRackService(doc, cfg);
            // When the HUD's fixed elevation is on, its Z value overrides the strut height that
            // the service would otherwise use.
            if (FloatingHud.RackFixedElevEnabled)
                svc.FixedStrutZ = FloatingHud.RackFixedElevZ;
            int made;
            using (var tx = new Transaction(doc, "FentaRel — Set Racks (HUD)"))
            {
                tx.Start();
                made = svc.Run(pipes);
                tx.Commit();
            }
            // For example, made = 3 and skipped = 1 posts "3 racks · 1 skipped (pipes below the
            // set elevation)"; with no skips the plain completion count is shown.
            if (made > 0)
            {
                // pipes BELOW the set elevation are skipped (a rack can't clear them);
                // say so rather than dropping them silently.
                int skippedLow = svc.SkippedAboveFixedElevation;
                if (skippedLow > 0)
                    FloatingHud.PostMessage($"{made} rack{(made == 1 ? "" : "s")} · {skippedLow} skipped "
                        + "(pipes below the set elevation)");
                else
                    FloatingHud.PostComplete(made, made == 1 ? "rack" : "racks");
                return;
            }
            // When no rack was made, the service's last diagnostic explains why, with a generic
            // fallback when it is blank.
            var why = svc.LastDiagnostic;
            FloatingHud.PostMessage(string.IsNullOrWhiteSpace(why) ? "No rack placed" : why!);
        }

        private static void RunDimension(
            UIDocument uidoc, Document doc, IList<ElementId> selIds)
        {
            var view = uidoc?.ActiveView;
            if (view == null) { FloatingHud.PostMessage("No active view"); return; }
            // Dimensions are placed only in plan, section and elevation views, so 3D views,
            // schedules and sheets are refused.
            if (view is View3D || view is ViewSchedule || view is ViewSheet)
            {
                FloatingHud.PostMessage("Run from a plan, section or elevation view");
                return;
            }
            var options = FloatingHud.DimOptions;
            // In linked mode the saved key must match this document's hash string. Otherwise the
            // chosen link id may belong to a different project.
            if (options.UseLinkedModel
                && options.DocumentKey != doc.GetHashCode().ToString(CultureInfo.InvariantCulture))
            {
                FloatingHud.PostMessage("The active project changed. Open Dimension again to choose its linked model.");
                return;
            }
            // The HUD's dimension options are copied field by field into the runner's settings. An
            // empty or null selection switches to whole-view mode.
            var settings = new DimensionSettings
            {
                RefType = options.RefType, AnchorMode = options.AnchorMode,
                Grouping = options.Grouping, RunLayout = options.RunLayout,
                Direction = options.Direction,
                WallReference = options.WallReference,
                UseLinkedModel = options.UseLinkedModel,
                IncludeHostWithLink = options.IncludeHostWithLink,
                IncludeFabParts = options.FabParts, IncludePipes = options.Pipes,
                IncludeDucts = options.Ducts, IncludeFittings = options.Fittings,
                IncludeAccessories = options.Accessories, IncludeEquipment = options.Equipment,
                IncludeHorizontal = options.Horizontal, IncludeSloped = options.Sloped,
                IncludeVertical = options.Vertical,
                EntireView = selIds == null || selIds.Count == 0,
            };
            // SelectedIds is set only when specific elements are selected; whole-view mode leaves
            // it unset.
            if (!settings.EntireView) settings.SelectedIds = selIds!.ToList();
            if (options.UseLinkedModel)
            {
                // The integer link id saved by the picker is turned back into an ElementId.
                settings.LinkInstanceId = new ElementId(options.LinkId);
                // A link that is missing or unloaded since the picker was shown ends the run
                // before any dimensioning starts.
                if ((doc.GetElement(settings.LinkInstanceId) as RevitLinkInstance)?.GetLinkDocument() == null)
                {
                    FloatingHud.PostMessage(
                        "The selected linked model is unloaded. Open Dimension and choose a loaded link.");
                    return;
                }
            }
            // The sleeve flags go straight to the runner, which can dimension sleeves in walls and
            // floors in the same run.
            var result = AutoDimensionRunner.Run(
                doc, view, settings, options.Sleeves,
                options.SleeveWalls, options.SleeveFloors);
            // Nothing new because the view is already dimensioned: say so, unless
            // an enabled sleeve pass has its own note to report.
            if (result.Total == 0 && string.IsNullOrWhiteSpace(result.Error)
                && result.Diagnostics?.FailureStage == DimFailStage.AlreadyDimensioned
                && (!options.Sleeves
                    || string.IsNullOrWhiteSpace(result.SleeveNote)))
            {
                FloatingHud.PostMessage(
                    result.Diagnostics.AlreadyDimensionedMessage());
                return;
            }
            // All notes are gathered into one list: the runner error, refit and dropped-reference
            // counts, far-target skips, diagnostic warnings and the sleeve note when sleeves were
            // on.
            var warnings = new List<string>();
            if (!string.IsNullOrWhiteSpace(result.Error)) warnings.Add(result.Error!);
            if (result.Diagnostics?.Refitted > 0) warnings.Add(result.Diagnostics.RefittedNote());
            if (result.Diagnostics?.RefsDropped > 0) warnings.Add(
                $"{result.Diagnostics.RefsDropped} references could not be dimensioned. Review connector/centerline targets.");
            if (result.Diagnostics?.SkippedFar > 0) warnings.Add(
                $"{result.Diagnostics.SkippedFar} targets exceeded the maximum pull distance; review the nearest wall/grid or distance setting.");
            if (result.Diagnostics?.Warnings != null)
                warnings.AddRange(result.Diagnostics.Warnings.Where(note => !string.IsNullOrWhiteSpace(note)));
            if (options.Sleeves && !string.IsNullOrWhiteSpace(result.SleeveNote))
                warnings.Add(result.SleeveNote!);
            // With any notes the review dialog wins. Otherwise the message is, in order of
            // priority, the completion count, the sleeve note, the error, or the failure stage
            // with target and datum counts.
            if (warnings.Count > 0)
            {
                // Duplicates are removed and at most 12 notes are shown. For example, 15 distinct
                // notes show 12 followed by "3 additional notes."
                var distinct = warnings.Distinct().ToList();
                FloatingHud.PostDimensionReview(
                    $"{result.Total} dimension(s) created.\n\n"
                    + string.Join("\n\n", distinct.Take(12))
                    + (distinct.Count > 12
                        ? $"\n\n{distinct.Count - 12} additional notes. "
                          + "Review the dimension diagnostics log."
                        : ""));
            }
            else if (result.Total > 0)
            {
                FloatingHud.PostComplete(result.Total,
                    result.Total == 1 ? "dimension" : "dimensions");
            }
            else if (!string.IsNullOrWhiteSpace(result.SleeveNote))
            {
                FloatingHud.PostMessage(result.SleeveNote!);
            }
            else if (!string.IsNullOrWhiteSpace(result.Error))
            {
                FloatingHud.PostMessage(result.Error!);
            }
            else
            {
                // The fallback names the failure stage together with the target and datum counts.
                FloatingHud.PostMessage(result.Diagnostics == null
                    ? "No dimensions created"
                    : $"No dims: {result.Diagnostics.FailureStage} (targets {result.Diagnostics.TargetCount}, datums {result.Diagnostics.DatumCount})");
            }
        }

        /// <summary>Tag with the preset saved in the Hub. Sleeve, equipment and fixture
        /// presets tag the active view; other presets tag the selected parts.
        /// Empty selection → "Select parts first".</summary>
        private static void RunAnnotate(UIDocument uidoc, Document doc, IList<ElementId> selIds)
        {
            FabTagPreset? preset = null;
            try
            {
                var presetId = FloatingHud.AnnotatePresetId;
                var presetName = FloatingHud.AnnotatePresetName;
                var presets = FabTagPresetCollection.Load(FabTagPresetCollection.DefaultPath).Presets;
                // A preset matching both id and name is preferred. An id-only match is the
                // fallback, so a renamed preset is still found.
                preset = presets.FirstOrDefault(p => p != null && p.Id == presetId && p.Name == presetName)
                    ?? presets.FirstOrDefault(p => p != null && p.Id == presetId);
            }
            catch { /* an unreadable preset store reads as "not found" */ }
            // This covers both a preset that is absent and a preset store that could not be read.
            if (preset == null) { FloatingHud.PostMessage("Preset not found — re-save it in the Hub"); return; }
            var view = uidoc.ActiveView;
            if (view == null) { FloatingHud.PostMessage("No active view"); return; }

            // Sleeves get their own tags via TagPlacementService, after activating
            // the preset's preferred tag type, with the preset's own leader flag.
            if (string.Equals(preset.Target, "Sleeves", StringComparison.OrdinalIgnoreCase))
            {
                int made;
                string? warn;
                using (var tx = new Transaction(doc, "FentaRel — Annotate Sleeves (HUD)"))
                {
                    tx.Start();
                    // The preferred tag type is activated inside the same transaction, before the
                    // service is built, so the new tags use it.
                    FentaRelHubCommand.ActivatePreferredTagSymbol(doc, preset);
                    var tsvc = new TagPlacementService(doc, view);
                    made = tsvc.TagSleeves(new TagFabSettings { AddLeaders = preset.HasLeader });
                    warn = tsvc.LastLayoutResult?.Warning;
                    tx.Commit();
                }
                // With no tags placed, the layout warning is preferred over the generic "no
                // sleeves" text.
                if (made == 0)
                {
                    FloatingHud.PostMessage(string.IsNullOrEmpty(warn)
                        ? "No sleeves in the active view" : warn!);
                    return;
                }
                FloatingHud.PostComplete(made, made == 1 ? "sleeve tag" : "sleeve tags");
                return;
            }
            // Equipment and plumbing fixtures get the same treatment, routed through
            // TagEquipment / TagPlumbingFixtures.
            bool isEquipTarget = string.Equals(preset.Target, "Equipment", StringComparison.OrdinalIgnoreCase);
            bool isFixtureTarget = string.Equals(preset.Target, "PlumbingFixtures", StringComparison.OrdinalIgnoreCase);
            // Equipment and fixtures share one transaction block; the target flag picks the
            // transaction name, the service method and the nouns.
            if (isEquipTarget || isFixtureTarget)
            {
                int made;
                string? warn;
                using (var tx = new Transaction(doc,
                    isEquipTarget ? "FentaRel — Annotate Equipment (HUD)" : "FentaRel — Annotate Fixtures (HUD)"))
                {
                    tx.Start();
                    FentaRelHubCommand.ActivatePreferredTagSymbol(doc, preset);
                    var tsvc = new TagPlacementService(doc, view);
                    var settings = new TagFabSettings { AddLeaders = preset.HasLeader };
                    made = isEquipTarget ? tsvc.TagEquipment(settings) : tsvc.TagPlumbingFixtures(settings);
                    warn = tsvc.LastLayoutResult?.Warning;
                    tx.Commit();
                }
                // A layout warning is reported only when nothing was tagged. When tags were made,
                // the count is shown instead.
                if (made == 0 && !string.IsNullOrEmpty(warn))
                {
                    FloatingHud.PostMessage(warn!);
                    return;
                }
                if (made == 0)
                {
                    FloatingHud.PostMessage(isEquipTarget
                        ? "No equipment in the active view"
                        : "No plumbing fixtures in the active view");
                    return;
                }
                FloatingHud.PostComplete(made, isEquipTarget
                    ? (made == 1 ? "equipment tag" : "equipment tags")
                    : (made == 1 ? "fixture tag" : "fixture tags"));
                return;
            }

            // Only presets that tag selected parts need a selection; the view-wide targets above
            // return before this point.
            if (selIds == null || selIds.Count == 0)
            { FloatingHud.PostMessage("Select parts first"); return; }
            var service = new FabTagPlacementService(doc);
            var result = service.ApplyPreset(view, selIds, preset);
            // A warning replaces the count only when nothing was tagged. With zero tags and no
            // warning, a zero completion count is posted.
            if (result.Tagged == 0 && !string.IsNullOrWhiteSpace(result.Warning))
            {
                FloatingHud.PostMessage(result.Warning!);
                return;
            }
            FloatingHud.PostComplete(result.Tagged, result.Tagged == 1 ? "tag" : "tags");
        }

        /// <summary>Sleeves for the selection via the shared <see cref="SleeveService"/>
        /// + the HUD's own <see cref="FloatingHud.SleeveKindRequested"/>.</summary>
        private static void RunSleeves(Document doc, IList<Element> selected)
        {
            // Every sleeve kind, footings included, needs a non-empty selection.
            if (selected.Count == 0) { FloatingHud.PostMessage("Select parts first"); return; }
            var sleeveService = new SleeveService(doc);
            // Footing sleeves take only straight pipes and fabrication pipework.
            if (FloatingHud.SleeveKindRequested == SleeveKind.Footings)
            {
                // Allowed parts are plain pipes and fabrication parts whose category id equals the
                // fabrication pipework built-in category.
                var footingParts = selected.Where(e => e is Pipe || (e is FabricationPart
                    && e.Category?.Id is ElementId categoryId
                    && ElementIdCompat.IntegerValueCompat(categoryId) == (long)BuiltInCategory.OST_FabricationPipework)).ToList();
                if (footingParts.Count == 0)
                {
                    FloatingHud.PostMessage("Select straight plumbing or piping parts first");
                    return;
                }
                int footingCount;
                using (var tx = new Transaction(doc, "FentaRel — Footing Sleeves (HUD)"))
                {
                    tx.Start();
                    var ids = sleeveService.PlaceFootingSleeves(
                        footingParts,
                        progress: (pct, phase, detail) =>
                            FloatingHud.PostProgress(pct, "Footings: " + phase));
                    // Count what ACTUALLY landed, not the requested run length:
                    // an engineer must never be told a sleeve was placed when
                    // the host cut or symbol load was rejected.
                    var status = tx.Commit();
                    // A rollback throws here, and Execute's catch shows the exception text as an
                    // error.
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit could not commit the footing sleeves.");
                    // Only ids that still resolve to elements after the commit are counted; a null
                    // id list counts as zero.
                    footingCount = ids?.Count(id => doc.GetElement(id) != null) ?? 0;
                }
                // A footing note takes precedence over the count and is prefixed with "Review: "
                // when the service flagged warnings.
                if (!string.IsNullOrWhiteSpace(sleeveService.LastFootingNote))
                {
                    FloatingHud.PostMessage(
                        (sleeveService.LastFootingHasWarnings ? "Review: " : "")
                        + sleeveService.LastFootingNote!);
                    return;
                }
                FloatingHud.PostComplete(footingCount, footingCount == 1 ? "footing sleeve" : "footing sleeves");
                return;
            }
            // Walls, Floors and Both select the passes. Any other kind runs neither pass and ends
            // with a zero count.
            var kind = FloatingHud.SleeveKindRequested;
            // SleeveKind.Both runs walls then floors in one transaction.
            bool doWalls = kind == SleeveKind.Walls || kind == SleeveKind.Both;
            bool doFloors = kind == SleeveKind.Floors || kind == SleeveKind.Both;
            int w = 0, f = 0;
            using (var tx = new Transaction(doc, "FentaRel — Sleeves (HUD)"))
            {
                tx.Start();
                // When both passes run, walls report 0–50% and floors 50–100%. For example, floor
                // progress of 40 shows as 70.
                if (doWalls)
                    w = sleeveService.PlaceSleeves(selected,
                        // Give the pass its own 0–100% range so the HUD bar
                        // doesn't fill, reset, and fill again running two passes.
                        progress: (pct, phase, detail) =>
                            FloatingHud.PostProgress(doFloors ? pct / 2 : pct,
                                "Walls: " + phase))?.Count ?? 0;
                // The floor pass receives the same selection with selectionMode false; a null
                // result counts as zero.
                if (doFloors)
                    f = sleeveService.PlaceSlabPenetrations(selected, selectionMode: false,
                        progress: (pct, phase, detail) =>
                            FloatingHud.PostProgress(doWalls ? 50 + pct / 2 : pct,
                                "Floors: " + phase))?.Count ?? 0;
                // Commit can come back rolled back without throwing. In that case the service
                // counts would describe sleeves that were not kept, so they are not posted.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    FloatingHud.PostMessage(SleeveService.RolledBackNote);
                    return;
                }
            }
            // For example, w = 2 and f = 3 gives "sleeves (2 wall, 3 floor)". Both kinds with only
            // wall sleeves placed falls through to the generic "sleeve"/"sleeves" noun.
            int total = w + f;
            string noun = (w > 0 && f > 0) ? $"sleeves ({w} wall, {f} floor)"
                : kind == SleeveKind.Walls ? (total == 1 ? "wall sleeve" : "wall sleeves")
                : kind == SleeveKind.Floors ? (total == 1 ? "floor sleeve" : "floor sleeves")
                : (total == 1 ? "sleeve" : "sleeves");
            FloatingHud.PostComplete(total, noun);
        }
    }
}
