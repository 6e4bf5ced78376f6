/*
 * Places sleeves for MEP runs through a Revit command with two entry points: one gathers pipes,
 * ducts, fabrication parts and dampers by the requested kind, optionally confined to one story's
 * elevation band, and the other sleeves selected pipes through footings. Each reads its options
 * from a JSON payload and copies panel preferences onto a fresh SleeveService's settings. It then
 * runs placement, plus any dimensioning, tagging and layout points, inside a single Revit
 * transaction. Every outcome, including caught exceptions, comes back as a JObject with an "ok"
 * flag, and progress is pushed to FentaRelPane as percentages.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Sleeve bearing pipes, ducts and fabrication parts.
        /// </summary>
        private static JObject SleevesPlace(UIDocument uidoc, Document? doc, JObject? p)
        {
            // A missing document fails fast, before any option is read or any element is
            // collected.
            if (doc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }

            // Lowercasing lets "Pipe" or "DUCT" match the exact-string branches below; an absent
            // kind becomes "all".
            string kind = ((string?)p?["kind"] ?? "all").ToLowerInvariant();

            // Resolve the level band once — every kind (pipe/duct/selection/level/all) honors
            // levelId to restrict placement to one story.
            double? levelMinZ = null;
            double? levelMaxZ = null;
            string? levelScopeNote = null;
            // A missing, zero or negative levelId leaves levelMinZ and levelMaxZ null, which means
            // no story scoping for collection or placement.
            long levelIdValue = (long?)p?["levelId"] ?? 0;
            if (levelIdValue > 0)
            {
                // The band's floor comes back as min, and its ceiling as max, which may be
                // positive infinity; the labels are used only for the scope note.
                if (!TryResolveLevelBand(
                        doc,
                        new ElementId(levelIdValue),
                        out double min,
                        out double max,
                        out string sourceLabel,
                        out string ceilingLabel))
                {
                    return new JObject { ["ok"] = false, ["error"] = "Selected level was not found." };
                }

                // A manual top level replaces the resolved ceiling only if it is a Level more than
                // 1e-6 ft above the floor. For example, with a floor of 10.0 and a manual top at
                // 22.0, max becomes 22.0; a top at or below 10.0 is ignored.
                long topLevelId = (long?)p?["topLevelId"] ?? 0;
                if (topLevelId > 0
                    && doc.GetElement(new ElementId(topLevelId)) is Level manualTop
                    && manualTop.ProjectElevation > min + 1e-6)
                {
                    max = manualTop.ProjectElevation;
                    ceilingLabel = $"{manualTop.Name} (manual)";
                }

                levelMinZ = min;
                levelMaxZ = max;
                // With min 10 and max 22 the note reads "Source → Ceiling (12' story)"; an
                // infinite ceiling drops the story height.
                levelScopeNote = double.IsPositiveInfinity(max)
                    ? $"{sourceLabel} → {ceilingLabel}"
                    : $"{sourceLabel} → {ceilingLabel} ({max - min:0.#}' story)";
                // The 1% report shows the band before any collection starts, with an infinite
                // ceiling printed as "unbounded".
                FentaRelPane.ReportProgress(
                    1,
                    $"Scope: {levelScopeNote}",
                    $"{min:0.##}' → {(double.IsPositiveInfinity(max) ? "unbounded" : $"{max:0.##}'")}");
            }

            // Everything from collection through commit sits in this try, so a Revit exception
            // becomes an ok=false reply carrying its message.
            try
            {
                IList<Element>? targets = null;

                if (kind == "pipe")
                {
                    IEnumerable<Element> pipes = new FilteredElementCollector(doc)
                        .OfClass(typeof(Pipe))
                        .Cast<Element>();
                    IEnumerable<Element> flex = new FilteredElementCollector(doc)
                        .OfClass(typeof(FlexPipe))
                        .Cast<Element>();
                    // Fabrication parts are narrowed to the pipework category and to instances
                    // only, so type elements never become targets.
                    IEnumerable<Element> fabPipes = new FilteredElementCollector(doc)
                        .OfClass(typeof(FabricationPart))
                        .OfCategory(BuiltInCategory.OST_FabricationPipework)
                        .WhereElementIsNotElementType()
                        .Cast<Element>();
                    targets = pipes.Concat(flex).Concat(fabPipes).ToList();
                }
                else if (kind == "duct")
                {
                    IEnumerable<Element> ducts = new FilteredElementCollector(doc)
                        .OfClass(typeof(Duct))
                        .Cast<Element>();
                    IEnumerable<Element> flex = new FilteredElementCollector(doc)
                        .OfClass(typeof(FlexDuct))
                        .Cast<Element>();
                    IEnumerable<Element> fabDucts = new FilteredElementCollector(doc)
                        .OfClass(typeof(FabricationPart))
                        .OfCategory(BuiltInCategory.OST_FabricationDuctwork)
                        .WhereElementIsNotElementType()
                        .Cast<Element>();
                    // Duct runs also pick up design dampers collected by SleeveService, so a
                    // damper body can get its own sleeve.
                    IEnumerable<Element> fireDampers = SleeveService.CollectDesignDampers(doc);
                    targets = ducts.Concat(flex).Concat(fabDucts).Concat(fireDampers).ToList();
                }
                else if (kind == "selection")
                {
                    // Each link of the chain is null-checked, so a missing UI document or
                    // selection counts as an empty selection.
                    List<ElementId> ids = uidoc?.Selection?.GetElementIds()?.ToList()
                        ?? new List<ElementId>();
                    if (ids.Count == 0)
                    {
                        return new JObject
                        {
                            ["ok"] = false,
                            ["error"] = "Selection is empty — pick the parts you want sleeved first.",
                        };
                    }

                    // Ids that no longer resolve are dropped. Selected elements are not filtered
                    // by type here, and the level band applies only later, inside PlaceSleeves.
                    targets = ids
                        .Select(id => doc.GetElement(id))
                        .Where(e => e != null)
                        .ToList();
                }
                else if (kind == "level")
                {
                    // The level kind needs an explicit story; without levelId no band was resolved
                    // above.
                    if (levelIdValue <= 0)
                    {
                        return new JObject { ["ok"] = false, ["error"] = "Pick a level first." };
                    }

                    // Scope by the element's own level first; fall back to the Z band when that
                    // check does not place the element on the story.
                    ElementId targetLevel = new ElementId(levelIdValue);
                    // lvl stays null if the id is not a Level; it is still passed to
                    // IsElementOnLevel, and the empty-result message then shows "?".
                    Level? lvl = doc.GetElement(targetLevel) as Level;
                    IEnumerable<Element> pipes = new FilteredElementCollector(doc)
                        .OfClass(typeof(Pipe))
                        .Cast<Element>();
                    IEnumerable<Element> flex = new FilteredElementCollector(doc)
                        .OfClass(typeof(FlexPipe))
                        .Cast<Element>();
                    IEnumerable<Element> ducts = new FilteredElementCollector(doc)
                        .OfClass(typeof(Duct))
                        .Cast<Element>();
                    IEnumerable<Element> flexDucts = new FilteredElementCollector(doc)
                        .OfClass(typeof(FlexDuct))
                        .Cast<Element>();
                    // Fabrication parts of every category are collected, then IsSleevableFab keeps
                    // only pipework, ductwork and hangers.
                    IEnumerable<Element> fab = new FilteredElementCollector(doc)
                        .OfClass(typeof(FabricationPart))
                        .WhereElementIsNotElementType()
                        .Cast<Element>()
                        .Where(IsSleevableFab);
                    targets = pipes.Concat(flex).Concat(ducts).Concat(flexDucts).Concat(fab)
                        .Concat(SleeveService.CollectDesignDampers(doc))
                        .Where(e =>
                        {
                            // The band is normally set here because levelId > 0 was required;
                            // without it, every collected element is kept.
                            if (!levelMinZ.HasValue || !levelMaxZ.HasValue)
                            {
                                return true;
                            }

                            try
                            {
                                // An infinite ceiling is passed as double.MaxValue. A finite one
                                // is padded by 0.0001 ft so an element sitting exactly at the
                                // ceiling still counts.
                                if (IsElementOnLevel(
                                        e,
                                        lvl,
                                        targetLevel,
                                        levelMinZ.Value,
                                        double.IsPositiveInfinity(levelMaxZ.Value)
                                            ? double.MaxValue
                                            : levelMaxZ.Value + 0.0001))
                                {
                                    return true;
                                }
                            }
                            catch
                            {
                                // Fall through to the Z band.
                            }

                            // This fallback is an overlap test on the model bounding box. With a
                            // band of 10–22 and a box spanning Z 21.5–25, zHi 25 ≥ 9.9999 and zLo
                            // 21.5 ≤ 22.0001, so a riser crossing the story is kept; an infinite
                            // ceiling always passes the upper check.
                            try
                            {
                                BoundingBoxXYZ? bb = e?.get_BoundingBox(null);
                                if (bb == null)
                                {
                                    // An element without a bounding box cannot be placed against
                                    // the band, so it is excluded.
                                    return false;
                                }

                                // Min and Max are reordered defensively so the overlap test holds
                                // whichever corner is lower.
                                double zLo = Math.Min(bb.Min.Z, bb.Max.Z);
                                double zHi = Math.Max(bb.Min.Z, bb.Max.Z);
                                return zHi >= levelMinZ.Value - 0.0001
                                       && zLo <= levelMaxZ.Value + 0.0001;
                            }
                            catch
                            {
                                return false;
                            }
                        })
                        .ToList();

                    // An empty level scope fails here, naming the story, before any transaction is
                    // opened.
                    if (targets.Count == 0)
                    {
                        return new JObject
                        {
                            ["ok"] = false,
                            ["error"] = $"No MEP elements crossing level \"{lvl?.Name ?? "?"}\"."
                        };
                    }
                }

                // The pipe and duct kinds only now check for empty results; selection and level
                // already returned their own errors.
                if ((kind == "pipe" || kind == "duct") && (targets == null || targets.Count == 0))
                {
                    return new JObject
                    {
                        ["ok"] = false,
                        ["error"] = kind == "pipe"
                            ? "No pipe elements found (design or fabrication)."
                            : "No duct elements found (design or fabrication)."
                    };
                }

                // "none" turns dimensioning off; any other value is handed to
                // DimensionPlacedSleeves as the reference mode.
                string dimFrom = ((string?)p?["dimFrom"] ?? "none").ToLowerInvariant();
                bool tagOnPlaced = (bool?)p?["tagOnPlaced"] ?? false;
                bool replaceExisting = (bool?)p?["replaceExisting"] ?? false;
                bool placeLayoutPoints = (bool?)p?["placeLayoutPoints"] ?? false;

                int dimsCreated = 0;
                int tagsPlaced = 0;
                int pointsPlaced = 0;
                var svc = new SleeveService(doc);

                // Shaft & Ceiling panel settings ride along on the same command.
                double? clearancePref = (double?)p?["clearanceIn"];
                double? insulationPref = (double?)p?["insulationIn"];
                // The `is >= 0` pattern rejects null, negative and NaN values, leaving the
                // service's default in place.
                if (clearancePref is >= 0)
                {
                    svc.Settings.ClearanceInches = clearancePref.Value;
                }

                if (insulationPref is >= 0)
                {
                    svc.Settings.InsulationInches = insulationPref.Value;
                }

                // Geometry the user picked in the panel.
                string? sleeveStylePref = (string?)p?["sleeveStyle"];
                // An empty or missing style keeps the service's default style.
                if (!string.IsNullOrEmpty(sleeveStylePref))
                {
                    svc.Settings.SleeveStyle = sleeveStylePref;
                }

                // Assigned inside the using block and read after it, once the commit has
                // succeeded.
                IList<ElementId> placedIds;
                using (Transaction t = new Transaction(doc, "FentaRel — Place Sleeves"))
                {
                    // Placement, dimensions, tags and points all run between Start and Commit, so
                    // a failure rolls back the whole run.
                    t.Start();

                    // The band is passed again so the service can clip placement to the story; the
                    // callback forwards progress straight to the pane.
                    placedIds = svc.PlaceSleeves(
                        targets!,
                        replaceExisting,
                        (pct, phase, detail) => FentaRelPane.ReportProgress(pct, phase, detail),
                        levelMinZ,
                        levelMaxZ);

                    // Dimensions and tags are drawn in the active view, so they are skipped when
                    // nothing was placed or no view is open.
                    if (placedIds.Count > 0 && uidoc?.ActiveView != null)
                    {
                        if (dimFrom != "none")
                        {
                            FentaRelPane.ReportProgress(
                                96,
                                $"Dimensioning {placedIds.Count} sleeve{(placedIds.Count == 1 ? "" : "s")}…",
                                "");
                            dimsCreated = svc.DimensionPlacedSleeves(uidoc.ActiveView, placedIds, dimFrom);
                        }

                        if (tagOnPlaced)
                        {
                            FentaRelPane.ReportProgress(
                                97,
                                $"Tagging {placedIds.Count} sleeve{(placedIds.Count == 1 ? "" : "s")}…",
                                "");
                            tagsPlaced = svc.TagPlacedSleeves(uidoc.ActiveView, placedIds);
                        }
                    }

                    // Layout points go in THIS transaction so the whole run is one undoable step.
                    if (placeLayoutPoints && placedIds.Count > 0)
                    {
                        FentaRelPane.ReportProgress(
                            98,
                            $"Placing layout points for {placedIds.Count} sleeve{(placedIds.Count == 1 ? "" : "s")}…",
                            "");
                        var pointSvc = new PointLayoutService(doc);
                        // A null result from the point service counts as zero points placed.
                        pointsPlaced = pointSvc.PlaceLayoutPointsForSleeves(placedIds)?.PointsPlaced ?? 0;
                    }

                    // Step + commit can take seconds on big jobs (thousands of sleeve bodies).
                    // Announce the phase so the UI doesn't freeze silently while Revit regenerates.
                    FentaRelPane.ReportProgress(
                        99,
                        "Finalizing — Revit is committing the placement…",
                        $"{placedIds.Count} sleeve{(placedIds.Count == 1 ? "" : "s")} · view regen may take a few seconds");
                    // If the commit is not confirmed, the counts gathered above are discarded and
                    // the service's rollback note is returned instead.
                    if (t.Commit() != TransactionStatus.Committed)
                        return new JObject { ["ok"] = false, ["error"] = SleeveService.RolledBackNote };
                }

                // The notes come from the service's Last* properties after the run; scope stays
                // null when no level was chosen.
                return new JObject
                {
                    ["ok"] = true,
                    ["placed"] = placedIds.Count,
                    ["kind"] = kind,
                    ["dimsCreated"] = dimsCreated,
                    ["tagsPlaced"] = tagsPlaced,
                    ["tagWarning"] = svc.LastTagWarning,
                    ["replaceNote"] = svc.LastReplaceNote,
                    ["damperNote"] = svc.LastDamperNote,
                    ["pointsPlaced"] = pointsPlaced,
                    ["scope"] = levelScopeNote
                };
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown during commit, is reported as a message; the
                // using block disposes the transaction.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }

            // A static local with no captures. A missing category maps to -1, which matches none
            // of the three fabrication categories.
            static bool IsSleevableFab(Element? e)
            {
                ElementId? catElemId = e?.Category?.Id;
                long catId = catElemId != null ? ElementIdCompat.IntegerValueCompat(catElemId) : -1;
                return catId == (long)BuiltInCategory.OST_FabricationPipework ||
                       catId == (long)BuiltInCategory.OST_FabricationDuctwork ||
                       catId == (long)BuiltInCategory.OST_FabricationHangers;
            }
        }

        /// <summary>
        /// Design pipes and ducts always qualify. Fabrication parts qualify by category, and
        /// duct-accessory family instances only when SleeveService judges them an upright damper
        /// body.
        /// </summary>
        private static bool IsSleevableSlabMep(Element? e)
        {
            if (e == null)
            {
                return false;
            }

            if (e is Pipe || e is FlexPipe || e is Duct || e is FlexDuct)
            {
                return true;
            }

            if (e is FabricationPart fp)
            {
                ElementId? catElemId2 = fp.Category?.Id;
                long catId2 = catElemId2 != null ? ElementIdCompat.IntegerValueCompat(catElemId2) : -1;
                return catId2 == (long)BuiltInCategory.OST_FabricationPipework ||
                       catId2 == (long)BuiltInCategory.OST_FabricationDuctwork ||
                       catId2 == (long)BuiltInCategory.OST_FabricationHangers;
            }

            if (e is FamilyInstance fi
                && fi.Category?.Id is ElementId fiCatId
                && ElementIdCompat.IntegerValueCompat(fiCatId) == (long)BuiltInCategory.OST_DuctAccessory)
            {
                return SleeveService.UprightDamperBody(e);
            }

            return false;
        }

        /// <summary>
        /// Both bounds are inclusive: 0 and 48 pass, while 48.5, negative values, NaN and
        /// infinities fail.
        /// </summary>
        private static bool ValidFootingExtension(double value)
        {
            return !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value >= 0.0
                && value <= 48.0;
        }

        private static JObject SleevesPlaceFooting(UIDocument? uidoc, Document? doc, JObject? p)
        {
            // The UI document is required too, because targets come only from the current
            // selection.
            if (uidoc == null || doc == null)
            {
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            }

            try
            {
                // The kind is compared case-insensitively here instead of being lowercased first;
                // any kind other than selection is refused.
                string kind = (string?)p?["kind"] ?? "selection";
                if (!string.Equals(kind, "selection", StringComparison.OrdinalIgnoreCase))
                {
                    return new JObject
                    {
                        ["ok"] = false,
                        ["error"] = "Footing sleeves require selected pipes."
                    };
                }

                // SupportsFootingSleeve decides which selected elements qualify; anything it
                // rejects is silently left out.
                List<Element> targets = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id))
                    .Where(SleeveService.SupportsFootingSleeve)
                    .ToList();

                if (targets.Count == 0)
                {
                    return new JObject
                    {
                        ["ok"] = false,
                        ["error"] = "Select straight plumbing or piping parts in Revit first."
                    };
                }

                var svc = new SleeveService(doc);
                SleeveSettings s = svc.Settings;
                // Each setting is overwritten only when its key is present in the payload; absent
                // keys keep the service's defaults.
                s.IncludeLinkedFootings = (bool?)p?["includeLinkedFootings"] ?? s.IncludeLinkedFootings;
                s.LinkedFootingScope = (string?)p?["linkedFootingScope"] ?? s.LinkedFootingScope;
                s.FootingIncludeGradeBeams = (bool?)p?["footingIncludeGradeBeams"] ?? s.FootingIncludeGradeBeams;
                double? extensionPref = (double?)p?["footingExtensionInches"];
                s.FootingExtensionInches = extensionPref ?? s.FootingExtensionInches;
                // Validation runs on the merged value, after the payload has been applied, so a
                // bad default is rejected too, and no transaction has been opened yet.
                if (!ValidFootingExtension(s.FootingExtensionInches))
                {
                    return new JObject
                    {
                        ["ok"] = false,
                        ["error"] = "Footing extension must be between 0 and 48 inches at each end."
                    };
                }

                // These rule and clearance values are taken as given, without the non-negative
                // check the general command applies.
                s.ClearanceInches = (double?)p?["clearanceIn"] ?? s.ClearanceInches;
                s.InsulationInches = (double?)p?["insulationIn"] ?? s.InsulationInches;
                s.UninsulatedClearanceInches = (double?)p?["uninsulatedClearanceInches"] ?? s.UninsulatedClearanceInches;
                s.PlumbingPipeRules = (bool?)p?["plumbingPipeRules"] ?? s.PlumbingPipeRules;
                s.MechPipeRules = (bool?)p?["mechPipeRules"] ?? s.MechPipeRules;
                bool replaceExisting = (bool?)p?["replaceExisting"] ?? false;

                IList<ElementId> placedIds;
                using (Transaction t = new Transaction(doc, "FentaRel — Place Footing Sleeves"))
                {
                    t.Start();
                    placedIds = svc.PlaceFootingSleeves(
                        targets,
                        replaceExisting,
                        (pct, phase, detail) => FentaRelPane.ReportProgress(pct, phase, detail));
                    FentaRelPane.ReportProgress(99, "Finalizing footing sleeves…", "");
                    // A failed commit leaves nothing placed, so the reply points the user to any
                    // pending Revit message.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        return new JObject
                        {
                            ["ok"] = false,
                            ["error"] = "Revit did not confirm the footing sleeve commit. Review any open Revit message before trying again."
                        };
                    }
                }

                // Only ids that still resolve to an element after the commit are counted as
                // placed.
                return new JObject
                {
                    ["ok"] = true,
                    ["placed"] = placedIds?.Count(id => doc.GetElement(id) != null) ?? 0,
                    ["note"] = svc.LastFootingNote ?? "",
                    ["warning"] = svc.LastFootingHasWarnings
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
