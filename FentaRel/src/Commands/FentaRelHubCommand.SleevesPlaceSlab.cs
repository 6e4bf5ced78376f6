using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using FentaRel.Services;
using FentaRel.UI;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// <c>ff.sleevesPlaceSlab</c> body. Collects pipes / ducts (and fabrication
        /// ITM parts) for the requested scope and places a sleeve at each point
        /// where the MEP run crosses a slab/floor.
        /// </summary>
        private static JObject SleevesPlaceSlab(UIDocument uidoc, Document doc, JObject p)
        {
            // A missing document ends the command at once with an ok=false reply, before any
            // payload value is read.
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // The kind picks the collection branch below and is lowercased, so "Pipe" and "pipe"
            // act the same. With no kind it falls back to "all", which no branch matches, so
            // mepElements stays null and is handed on to PlaceSlabPenetrations unchanged. "clash"
            // is handled later, inside the transaction.
            string kind = ((string)p?["kind"] ?? "all").ToLowerInvariant();

            // Resolve the level band for this run. A real level drives a
            // level→next-level scope; a valid top level above it overrides the
            // upper bound.
            double? levelMinZ = null, levelMaxZ = null;
            string scopeNote = null;
            // A missing, null or non-positive levelId reads as 0. Then no level band is set:
            // levelMinZ and levelMaxZ stay null and scopeNote stays null in the reply.
            long levelIdRaw = (long?)p?["levelId"] ?? 0L;
            if (levelIdRaw > 0)
            {
                // TryResolveLevelBand gives the picked level's elevation as lo and an upper bound
                // as hi, plus names for reporting. hi may be positive infinity, and the formatting
                // below handles that case.
                if (!TryResolveLevelBand(doc, new ElementId(levelIdRaw), out double lo, out double hi,
                        out string loName, out string hiName))
                    return new JObject { ["ok"] = false, ["error"] = "Selected level was not found." };

                long topLevelIdRaw = (long?)p?["topLevelId"] ?? 0L;
                // The manual top level is used only when it resolves to a Level strictly above the
                // base, with a 1e-6 ft tolerance. Example: with a base at 10', a top level at 10'
                // is ignored, while one at 23' turns the band into 10'–23'.
                if (topLevelIdRaw > 0 &&
                    doc.GetElement(new ElementId(topLevelIdRaw)) is Level topLvlEl &&
                    topLvlEl.ProjectElevation > lo + 1e-6)
                {
                    hi = topLvlEl.ProjectElevation;
                    hiName = topLvlEl.Name + " (manual)";
                }

                levelMinZ = lo;
                levelMaxZ = hi;
                // Example: lo 10, hi 23 gives "2nd Floor → 3rd Floor (13' story)", with the height
                // in "0.#" format. An infinite upper bound leaves the story height out.
                scopeNote = double.IsPositiveInfinity(hi)
                    ? $"{loName} → {hiName}"
                    : $"{loName} → {hiName} ({hi - lo:0.#}' story)";
                // Reports 1% progress with the scope. Elevations use two decimals, and an infinite
                // top shows as "unbounded". This call and the level lookup above sit outside the
                // try, so an exception here is not turned into an error reply.
                FentaRelPane.ReportProgress(1, $"Scope: {scopeNote}",
                                            $"{lo:0.##}' → {(double.IsPositiveInfinity(hi) ? "unbounded" : $"{hi:0.##}'")}");
            }
            IList<Element> mepElements = null;

            try
            {
                if (kind == "pipe")
                {
                    // Pipe scope is design pipes, flex pipes and fabrication parts in the pipework
                    // category. Only the fabrication collector excludes element types.
                    mepElements = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Element>()
                        .Concat(new FilteredElementCollector(doc).OfClass(typeof(FlexPipe)).Cast<Element>())
                        .Concat(new FilteredElementCollector(doc)
                            .OfClass(typeof(FabricationPart)).OfCategory(BuiltInCategory.OST_FabricationPipework)
                            .WhereElementIsNotElementType().Cast<Element>())
                        .ToList();
                }
                else if (kind == "duct")
                {
                    // Design ducts + flex ducts + fabrication ITM ducts, plus the
                    // design fire dampers.
                    mepElements = new FilteredElementCollector(doc).OfClass(typeof(Duct)).Cast<Element>()
                        .Concat(new FilteredElementCollector(doc).OfClass(typeof(FlexDuct)).Cast<Element>())
                        .Concat(new FilteredElementCollector(doc)
                            .OfClass(typeof(FabricationPart)).OfCategory(BuiltInCategory.OST_FabricationDuctwork)
                            .WhereElementIsNotElementType().Cast<Element>())
                        .Concat(SleeveService.CollectDesignDampers(doc))
                        .ToList();
                }
                else if (kind == "selection")
                {
                    // Selection mode reads the live Revit selection, not ids from the payload. A
                    // null uidoc or selection gives an empty list and the "Selection is empty"
                    // error.
                    List<ElementId> picked = uidoc?.Selection?.GetElementIds()?.ToList() ?? new List<ElementId>();
                    if (picked.Count == 0)
                        return new JObject { ["ok"] = false, ["error"] = "Selection is empty — pick the parts first." };

                    // Ids that no longer resolve are dropped. The count in the error below is the
                    // number of resolved items before the IsSleevableSlabMep filter.
                    var elems = picked.Select(doc.GetElement).Where(e => e != null).ToList();
                    mepElements = elems.Where(IsSleevableSlabMep).ToList();
                    if (mepElements.Count == 0)
                        return new JObject
                        {
                            ["ok"] = false,
                            ["error"] = $"Selection has {elems.Count} item(s), but no pipe, duct, or fabrication ITM parts that can receive slab sleeves.",
                        };
                }
                else if (kind == "level")
                {
                    // Level mode needs a levelId. When one is present, TryResolveLevelBand has
                    // already accepted it above, and lvl is the same element cast to Level.
                    if (levelIdRaw <= 0)
                        return new JObject { ["ok"] = false, ["error"] = "Pick a level first." };
                    var targetLevel = new ElementId(levelIdRaw);
                    // In this scan only fabrication parts go through IsSleevableSlabMep; design
                    // pipes, flex pipes, ducts and flex ducts are admitted by class alone.
                    var lvl         = doc.GetElement(targetLevel) as Level;
                    // Single elevation scan: pipes / flex / ducts / flex-ducts /
                    // fabrication parts, then filter by IsElementOnLevel with a
                    // bounding-box band fallback.
                    mepElements = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Element>()
                        .Concat(new FilteredElementCollector(doc).OfClass(typeof(FlexPipe)).Cast<Element>())
                        .Concat(new FilteredElementCollector(doc).OfClass(typeof(Duct)).Cast<Element>())
                        .Concat(new FilteredElementCollector(doc).OfClass(typeof(FlexDuct)).Cast<Element>())
                        .Concat(new FilteredElementCollector(doc)
                            .OfClass(typeof(FabricationPart)).WhereElementIsNotElementType().Cast<Element>()
                            .Where(IsSleevableSlabMep))
                        .Where(e =>
                        {
                            // The band is always set when levelIdRaw > 0, which this branch
                            // requires, so this pass-through only guards the nullable access.
                            if (levelMinZ == null || levelMaxZ == null) return true;
                            try
                            {
                                // An infinite upper bound becomes double.MaxValue; a finite one is
                                // widened by 1e-4 ft. If IsElementOnLevel throws or returns false,
                                // the bounding-box test below decides instead.
                                if (IsElementOnLevel(e, lvl, targetLevel, levelMinZ.Value,
                                        double.IsPositiveInfinity(levelMaxZ.Value) ? double.MaxValue : levelMaxZ.Value + 1e-4))
                                    return true;
                            }
                            catch { /* fall through to bounding-box band test */ }

                            try
                            {
                                var bb = e?.get_BoundingBox(null);
                                if (bb == null) return false;
                                // Min and Max are re-ordered so the overlap test holds whatever
                                // the box orientation. Example: with a band of 10–23, a box
                                // spanning 22.5–30 passes (30 ≥ 9.9999 and 22.5 ≤ 23.0001), while
                                // one at 24–30 fails. With an infinite top, the second test always
                                // passes.
                                double minZ = Math.Min(bb.Min.Z, bb.Max.Z);
                                double maxZ = Math.Max(bb.Min.Z, bb.Max.Z);
                                return maxZ >= levelMinZ.Value - 1e-4 && minZ <= levelMaxZ.Value + 1e-4;
                            }
                            catch { return false; }
                        })
                        .ToList();

                    // An empty level result becomes null. The damper step below is then skipped,
                    // and null goes to PlaceSlabPenetrations.
                    if (mepElements.Count == 0) mepElements = null;
                }

                // Only pipe and duct return "not found" here. Selection has already returned on
                // its own empty cases, while level and all carry on.
                if ((kind == "pipe" || kind == "duct") && (mepElements == null || mepElements.Count == 0))
                {
                    return new JObject
                    {
                        ["ok"] = false,
                        ["error"] = kind == "pipe"
                            ? "No pipe elements found (design or fabrication)."
                            : "No duct elements found (design or fabrication).",
                    };
                }

                // Each flag is true only when the payload holds a JSON true; a missing or null
                // value gives false.
                bool replaceExisting = (bool?)p?["replaceExisting"] == true;
                bool tagOnPlaced = (bool?)p?["tagOnPlaced"] == true;
                bool placeLayoutPoints = (bool?)p?["placeLayoutPoints"] == true;

                int tagsPlaced = 0;
                int deltaPointCount = 0;

                var svc = new SleeveService(doc);
                // Missing or negative clearance and insulation keep the service defaults, while 0
                // is accepted. Values are in inches.
                double? clearance = (double?)p?["clearanceIn"];
                double? insulation = (double?)p?["insulationIn"];
                if (clearance.HasValue && clearance.Value >= 0) svc.Settings.ClearanceInches = clearance.Value;
                if (insulation.HasValue && insulation.Value >= 0) svc.Settings.InsulationInches = insulation.Value;
                // The style string goes to the service as given; a null or empty one keeps the
                // default.
                string styleRaw = (string)p?["sleeveStyle"];
                if (!string.IsNullOrEmpty(styleRaw)) svc.Settings.SleeveStyle = styleRaw;

                // For a level run, also bring in the fire dampers of this level band.
                if (kind == "level" && mepElements != null && levelIdRaw > 0 && levelMinZ.HasValue)
                {
                    // The id set stops a damper already in the scan from being added twice.
                    // HashSet.Add returns false for a duplicate, so TakeAlong runs only for newly
                    // added dampers.
                    var inScan = new HashSet<ElementId>(mepElements.Select(e => e.Id));
                    foreach (var damper in svc.LevelFireDampers(
                                 levelMinZ.Value, new ElementId(levelIdRaw), levelMaxZ))
                    {
                        if (inScan.Add(damper.Id)) { mepElements.Add(damper); svc.TakeAlong(damper); }
                    }
                }

                // Swallows rotate-at-commit failures so the sibling sleeves survive;
                // the ids it deletes are reported back below.
                var spp = new SleeveService.SwallowRotateFailuresPreprocessor();

                // Maps every placed sleeve id to its UniqueId so a sleeve that fails
                // rotation at commit can be traced back to its FentaRel|LpPoint|
                // orphaned layout points below.
                var sleeveUidById = new Dictionary<ElementId, string>();

                // Both branches inside the transaction assign placed. After commit it may be
                // narrowed to drop sleeves the preprocessor deleted.
                IList<ElementId> placed;
                using (var tx = new Transaction(doc, "FentaRel — Place Slab Penetrations"))
                {
                    tx.Start();
                    // Failure options are set after Start and before any placement, so they govern
                    // this transaction's commit.
                    var fho = tx.GetFailureHandlingOptions();
                    // No modal failure dialog; clear after rollback and route
                    // failures at commit through the swallow-rotation preprocessor.
                    fho.SetForcedModalHandling(false);
                    fho.SetClearAfterRollback(true);
                    fho.SetFailuresPreprocessor(spp);
                    tx.SetFailureHandlingOptions(fho);

                    if (kind == "clash")
                    {
                        if (levelIdRaw <= 0)
                        {
                            // The transaction has already started, so it is rolled back before the
                            // early return.
                            tx.RollBack();
                            return new JObject { ["ok"] = false, ["error"] = "Pick a target level before running the slab clash scan." };
                        }

                        // Clash mode ignores mepElements and works from the picked level id alone.
                        placed = svc.PlaceSlabClashSleeves(
                            new ElementId(levelIdRaw), replaceExisting,
                            (pct, phase, detail) => FentaRelPane.ReportProgress(pct, phase, detail));
                    }
                    else
                    {
                        // scopeLevelId is InvalidElementId when no level was picked, and the band
                        // bounds may be null. selectionMode is true only for the selection kind.
                        placed = svc.PlaceSlabPenetrations(
                            mepElements,
                            replaceExisting,
                            (pct, phase, detail) => FentaRelPane.ReportProgress(pct, phase, detail),
                            levelMinZ, levelMaxZ,
                            scopeLevelId: levelIdRaw > 0 ? new ElementId(levelIdRaw) : ElementId.InvalidElementId,
                            allowHostFallback: true,
                            selectionMode: kind == "selection");
                    }

                    // Tagging needs an active view and the opt-in flag. Tags are created in this
                    // transaction, so they commit with the sleeves.
                    if (placed.Count > 0 && uidoc?.ActiveView != null && tagOnPlaced)
                    {
                        tagsPlaced = svc.TagPlacedSleeves(uidoc.ActiveView, placed);
                    }

                    // Place layout points inside the same transaction as the sleeves.
                    if (placeLayoutPoints && placed.Count > 0)
                    {
                        // Layout points are placed before commit, so they succeed or roll back
                        // together with the sleeves. A null report counts as zero points.
                        var points = new PointLayoutService(doc);
                        var report = points.PlaceLayoutPointsForSleeves(placed);
                        deltaPointCount = report?.PointsPlaced ?? 0;
                    }

                    // Limit the preprocessor's handling to the placed sleeve ids.
                    spp.LimitToElementIds = new HashSet<ElementId>(placed);

                    // UniqueIds are recorded before commit, because a sleeve deleted at commit can
                    // no longer be looked up afterwards. Each id is read in its own try, so one
                    // failing lookup does not stop the rest.
                    foreach (var pid in placed)
                    {
                        try
                        {
                            string uid = doc.GetElement(pid)?.UniqueId;
                            if (!string.IsNullOrEmpty(uid)) sleeveUidById[pid] = uid;
                        }
                        catch { }
                    }

                    // Progress is set to 99% before Commit, since the commit and regeneration can
                    // take a while. "sleeve" gets an "s" unless exactly one was placed.
                    FentaRelPane.ReportProgress(99,
                        "Finalizing — Revit is committing the placement…",
                        $"{placed.Count} sleeve{(placed.Count == 1 ? "" : "s")} · view regen may take a few seconds");

                    // If the commit does not report Committed, the run returns the service's
                    // rolled-back note instead of counts.
                    if (tx.Commit() != TransactionStatus.Committed)
                        return new JObject { ["ok"] = false, ["error"] = SleeveService.RolledBackNote };
                }

                // Sleeves whose rotation failed at commit were deleted; also remove
                // the FentaRel|LpPoint| layout points whose comments refer to them.
                int deletedSleeveCount = 0;
                if (spp.DeletedElementIds.Count > 0)
                {
                    // Only deleted ids that were recorded as placed sleeves count, so other
                    // elements removed by failure handling are not reported as sleeves.
                    var deletedSet = new HashSet<ElementId>(
                        spp.DeletedElementIds.Where(id => sleeveUidById.ContainsKey(id)));
                    deletedSleeveCount = deletedSet.Count;

                    if (deletedSleeveCount > 0)
                    {
                        // Example: 10 sleeves placed and 2 deleted at commit leaves placed at 8,
                        // with "deleted" reported as 2.
                        placed = placed.Where(id => !deletedSet.Contains(id)).ToList();

                        var orphanUids = deletedSet
                            .Select(id => sleeveUidById[id]).Where(u => !string.IsNullOrEmpty(u)).ToList();

                        if (orphanUids.Count > 0)
                        {
                            try
                            {
                                // Scans every family instance in the document. A point is matched
                                // by its instance Comments parameter, and a null comment reads as
                                // "".
                                var orphanIds = new FilteredElementCollector(doc)
                                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                                    .Where(fi =>
                                    {
                                        try
                                        {
                                            string mark = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                                            // The match is a prefix plus a substring test on the
                                            // comment, so every point whose comment has the
                                            // FentaRel|LpPoint| prefix and contains a deleted
                                            // sleeve's UniqueId is removed.
                                            return mark.StartsWith("FentaRel|LpPoint|", StringComparison.OrdinalIgnoreCase)
                                                && orphanUids.Any(u => mark.Contains(u));
                                        }
                                        catch { return false; }
                                    })
                                    .Select(fi => fi.Id).ToList();

                                if (orphanIds.Count > 0)
                                {
                                    // A separate transaction is needed because the placement
                                    // transaction has already committed. Any failure in the
                                    // cleanup is swallowed, and the reply is still returned.
                                    using (var cleanTx = new Transaction(doc, "FentaRel — Remove Orphan Layout Points"))
                                    {
                                        cleanTx.Start();
                                        doc.Delete(orphanIds);
                                        cleanTx.Commit();
                                    }
                                    // Point count is clamped at zero. Example: 5 points reported
                                    // and 7 matching points deleted gives 0, not -2.
                                    deltaPointCount = Math.Max(0, deltaPointCount - orphanIds.Count);
                                }
                            }
                            catch { }
                        }
                    }
                }

                // The tag, replace and damper notes come straight from the service and may be
                // null.
                var reply = new JObject
                {
                    ["ok"] = true,
                    ["placed"] = placed.Count,
                    ["kind"] = kind,
                    ["tagsPlaced"] = tagsPlaced,
                    ["tagWarning"] = svc.LastTagWarning,
                    ["replaceNote"] = svc.LastReplaceNote,
                    ["damperNote"] = svc.LastDamperNote,
                    ["pointsPlaced"] = deltaPointCount,
                    ["scope"] = scopeNote, // level band actually roughed, e.g. "2nd Floor → 3rd Floor (13' story)"
                };

                // "deleted" and "warning" appear in the reply only when at least one sleeve was
                // removed at commit.
                if (deletedSleeveCount > 0)
                {
                    reply["deleted"] = deletedSleeveCount;
                    reply["warning"] =
                        $"{deletedSleeveCount} sleeve{(deletedSleeveCount == 1 ? "" : "s")} failed rotation at "
                        + "commit and were removed (their layout "
                        + "points were cleaned up). Check the family's orientation constraints for the "
                        + "affected penetrations.";
                }
                return reply;
            }
            catch (Exception ex)
            {
                // Any exception inside the try becomes an ok=false reply carrying its message. The
                // using block disposes the transaction on the way out.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Gathers what a dimensioning panel needs: each linked model with whether it is loaded and
        /// has walls or grids, the selection count, and the active view's name, type and support
        /// status.
        /// </summary>
        private static JObject DimensionsLoad(UIDocument uidoc)
        {
            if (uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No UI document." };
            var doc = uidoc.Document;
            var links = new JArray();
            try
            {
                if (doc != null)
                {
                    foreach (var li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        Document ld = null;
                        // A link whose document cannot be read is treated as not loaded, and its
                        // wall and grid flags stay false.
                        try { ld = li.GetLinkDocument(); } catch { }
                        bool wall = false, grid = false;
                        if (ld != null)
                        {
                            // Any() stops at the first non-type element, so a link is checked for
                            // presence only, without counting.
                            try { wall = new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().Any(); } catch { }
                            try { grid = new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_Grids).WhereElementIsNotElementType().Any(); } catch { }
                        }
                        // The name falls back from the instance name to the link document title,
                        // then to "Link".
                        links.Add(new JObject
                        {
                            ["id"]             = li.Id.Value,
                            ["name"]           = li.Name ?? ld?.Title ?? "Link",
                            ["docTitle"]       = ld?.Title ?? "",
                            ["loaded"]         = ld != null,
                            ["containsWalls"]  = wall,
                            ["containsGrids"]  = grid,
                        });
                    }
                }
            }
            catch { }

            int selN = 0;
            try { selN = uidoc.Selection?.GetElementIds()?.Count ?? 0; } catch { }

            var view = uidoc.ActiveView;
            // Order matters: the first matching type wins, and any other view class is reported by
            // its CLR type name.
            string viewType = view == null ? "None"
                : view is View3D ? "3D"
                : view is ViewSchedule ? "Schedule"
                : view is ViewSheet ? "Sheet"
                : view is ViewPlan ? "Plan"
                : view is ViewSection ? "Section"
                : view.GetType().Name;

            return new JObject
            {
                ["links"]          = links,
                ["selectionCount"] = selN,
                ["activeViewName"] = view?.Name ?? "—",
                ["activeViewType"] = viewType,
                ["viewSupported"]  = !(view is View3D) && !(view is ViewSchedule) && !(view is ViewSheet),
                ["scaleFit"]       = DimensionScaleFitSetting.Load()
            };
        }
    }
}
