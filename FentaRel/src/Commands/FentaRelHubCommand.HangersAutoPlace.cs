/*
 * Runs the hub's pipe-rack, hanger, level-list and assembly-selection actions against the active
 * Revit document and reports each outcome as a JSON object with an "ok" flag. The placement
 * handlers share one pattern. They gather target elements from the current selection, an
 * interactive pick or a document-wide collector, and filter them for eligibility. They then run a
 * service inside a single named transaction and build the reply from the service's counts and
 * diagnostics. Most exceptions inside a handler are caught and returned as an "ok": false object
 * with an error text rather than propagating to Revit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Always prompts a fresh pick and ignores the current selection, then asks the rack
        /// service to build exactly one rack from the picked pipes. The reply carries how many were
        /// placed and how many pipe-like elements were picked.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject RackBuildFromPick(Autodesk.Revit.UI.UIDocument uidoc)
        {
            if (uidoc == null) return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No active document." };
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            try
            {
                // Rack settings are read before the pick prompt, so a settings failure ends the
                // action before the user is asked to pick anything.
                var config = PipeRackSettingsBetaCommand.LoadConfig(doc);
                IList<Autodesk.Revit.DB.Reference> picked;
                try
                {
                    // Pressing Escape makes PickObjects throw OperationCanceledException. The
                    // inner catch turns that into a specific "Pick cancelled." reply instead of
                    // letting the outer catch-all report the exception text.
                    picked = uidoc.Selection.PickObjects(
                        Autodesk.Revit.UI.Selection.ObjectType.Element,
                        new PipeOnlyFilter(),
                        "Pick the pipes for ONE rack — press Finish when done");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Pick cancelled." };
                }

                // The count below is of elements passing IsPipeLike, checked separately from the
                // PipeOnlyFilter used during picking.
                var selected = picked.Select(r => doc.GetElement(r.ElementId))
                                     .Where(PipeRackFilters.IsPipeLike)
                                     .ToList();
                // A rack needs at least two pipes; with fewer, nothing is opened in the document.
                if (selected.Count < 2)
                    return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Pick at least two pipes to form a rack." };

                int placed;
                var service = new PipeRackService(doc, config);
                using (var trans = new Transaction(doc, "Build Pipe Rack"))
                {
                    // A failed Start throws, and the outer catch returns its message as the error.
                    if (trans.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start rack placement.");
                    placed = service.BuildOne(selected);
                    // When BuildOne reports zero or fewer placements, the transaction is rolled
                    // back so nothing is kept in the document. A commit Revit refuses is raised as
                    // an error, and the count is not reported as a success.
                    if (placed <= 0) trans.RollBack();
                    else if (trans.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rejected the rack placement; no rack was accepted.");
                }
                // "error" is null on success. Otherwise it is the service's last diagnostic, or a
                // fixed fallback when the service left none.
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = placed > 0, ["placed"] = placed, ["picked"] = selected.Count,
                    ["error"] = placed > 0 ? null : (service.LastDiagnostic ?? "No rack was placed.")
                };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Scans a set of pipes and places as many racks as the service's Run finds, rather than
        /// one. It prefers the current Revit selection and prompts only when that selection holds
        /// fewer than two pipe-like elements. For example, a selection of one pipe and one wall
        /// counts as 1, so the pick prompt appears.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject RackScanAndPlace(Autodesk.Revit.UI.UIDocument uidoc)
        {
            if (uidoc == null)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No active document." };
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            try
            {
                var config = PipeRackSettingsBetaCommand.LoadConfig(doc);

                var selected = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id))
                    .Where(PipeRackFilters.IsPipeLike)
                    .ToList();
                if (selected.Count < 2)
                {
                    try
                    {
                        var picked = uidoc.Selection.PickObjects(
                            Autodesk.Revit.UI.Selection.ObjectType.Element,
                            new PipeOnlyFilter(),
                            "Select pipes to rack — press Finish when done");
                        // The picked elements replace the earlier selection list entirely; the two
                        // are not merged.
                        selected = picked.Select(r => doc.GetElement(r.ElementId))
                                         .Where(PipeRackFilters.IsPipeLike)
                                         .ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Pick cancelled." };
                    }
                }

                // Checked again because the pick itself may still yield fewer than two pipe-like
                // elements.
                if (selected.Count < 2)
                    return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Pick at least two parallel pipes." };

                var service = new PipeRackService(doc, config);
                int placed;
                using (var trans = new Transaction(doc, "Scan & Place Pipe Racks"))
                {
                    if (trans.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Cannot start rack placement.");
                    placed = service.Run(selected);
                    // Same rollback-on-zero and commit-or-throw rule as the single-rack build, so
                    // an empty run leaves the document unchanged.
                    if (placed <= 0) trans.RollBack();
                    else if (trans.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rejected the rack placement; no racks were accepted.");
                }

                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"]     = placed > 0,
                    ["placed"] = placed,
                    ["picked"] = selected.Count,
                    ["error"]  = placed > 0 ? null : (service.LastDiagnostic ?? "No racks were placed.")
                };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Lists every level ordered by ProjectElevation, lowest first, with its numeric id, name
        /// and elevation. "ok" is always true. A missing document gives an empty list. An exception
        /// part-way is swallowed, and the levels gathered up to that point are returned.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject HangersLoadLevels(Autodesk.Revit.UI.UIDocument uidoc)
        {
            var levels = new Newtonsoft.Json.Linq.JArray();
            try
            {
                Autodesk.Revit.DB.Document doc = uidoc?.Document;
                if (doc != null)
                {
                    foreach (Autodesk.Revit.DB.Level lv in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                                 .OfClass(typeof(Autodesk.Revit.DB.Level))
                                 .Cast<Autodesk.Revit.DB.Level>()
                                 .OrderBy(l => l.ProjectElevation))
                    {
                        levels.Add(new Newtonsoft.Json.Linq.JObject
                        {
                            ["id"] = lv.Id.Value,
                            ["name"] = lv.Name ?? "",
                            ["elevation"] = lv.ProjectElevation
                        });
                    }
                }
            }
            catch { }
            return new Newtonsoft.Json.Linq.JObject { ["ok"] = true, ["levels"] = levels };
        }

        /// <summary>
        /// Auto-place hangers on all hanger-eligible MEP elements whose host is
        /// associated with the given level (within tolerance).
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject HangersAutoPlaceOnLevel(Autodesk.Revit.UI.UIDocument uidoc, Newtonsoft.Json.Linq.JObject payload)
        {
            if (uidoc == null)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No active document." };
            Autodesk.Revit.DB.Document doc = uidoc.Document;

            // A missing payload, a missing "levelId" or a zero value all fall to 0 and produce the
            // "Pick a level." reply.
            long lid = (long?)payload?["levelId"] ?? 0;
            if (lid == 0)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Pick a level." };

            var levelId = new Autodesk.Revit.DB.ElementId(lid);
            var level = doc.GetElement(levelId) as Autodesk.Revit.DB.Level;
            if (level == null)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Level not found." };

            try
            {
                // Only the first item of the loaded settings tuple is used.
                var settings = HangerSettings.LoadForProject(doc).Item1;
                double levelElev = level.ProjectElevation;

                // Find next level above to bracket the band.
                var allLevels = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .OrderBy(l => l.ProjectElevation)
                    .ToList();
                // The band's upper edge is the next level up. When the chosen level is the
                // topmost, this stays at double.MaxValue, so the band is open above. For example,
                // with levels at 0, 12 and 24 feet, choosing the 12-foot level bounds the band by
                // 24.
                double nextLevelElev = double.MaxValue;
                for (int i = 0; i < allLevels.Count; i++)
                {
                    // Levels are compared by id in the elevation-sorted list, and the loop stops
                    // at the first match.
                    if (allLevels[i].Id == levelId && i + 1 < allLevels.Count)
                    {
                        nextLevelElev = allLevels[i + 1].ProjectElevation;
                        break;
                    }
                }

                // Each non-type element must pass the hanger-eligibility test first. Only those
                // then go through the more expensive level test.
                var elemsOnLevel = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => HangerCommand_IsHangerTarget(e))
                    .Where(e => IsElementOnLevel(e, level, levelId, levelElev, nextLevelElev))
                    .ToList();

                // Returned before any transaction is opened, so an empty level leaves the document
                // untouched.
                if (elemsOnLevel.Count == 0)
                    return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No hanger-eligible MEP elements on level \"" + level.Name + "\"." };

                var service = new HangerService(doc, settings);
                using (var trans = new Autodesk.Revit.DB.Transaction(doc, "Auto-Place Hangers on " + level.Name))
                {
                    trans.Start();
                    // The object returned by Apply is the one whose CommitOrThrow ends the
                    // transaction. If placement or the commit throws, control reaches the catch
                    // below and the using block disposes the transaction.
                    var diagnostics = FentaRel.Services.Hangers.HangerTransactionDiagnostics.Apply(trans);
                    service.PlaceHangers(elemsOnLevel);
                    diagnostics.CommitOrThrow(trans, "hanger placement");
                }

                // The reply is built after the transaction has closed, from the service's last
                // placement report, and then tagged with the level name.
                var result = HangerPlacementResult(service, elemsOnLevel.Count);
                result["level"] = level.Name;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from this handler, including a failed commit, are shaped into a reply
                // by the diagnostics helper rather than as plain ex.Message.
                return FentaRel.Services.Hangers.HangerTransactionDiagnostics.ErrorResult(ex);
            }
        }

        /// <summary>Auto-place hangers on every hanger-eligible MEP element in the project.</summary>
        private static Newtonsoft.Json.Linq.JObject HangersAutoPlaceAll(Autodesk.Revit.UI.UIDocument uidoc)
        {
            if (uidoc == null)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No active document." };
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            try
            {
                var settings = HangerSettings.LoadForProject(doc).Item1;
                // Scans every non-type element in the project and builds a new selection filter
                // for each one through HangerCommand_IsHangerTarget. On large models this pass
                // covers far more elements than the per-level or per-pick variants.
                var all = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => HangerCommand_IsHangerTarget(e))
                    .ToList();
                if (all.Count == 0)
                    return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No hanger-eligible MEP elements in the project." };
                var service = new HangerService(doc, settings);
                using (var trans = new Autodesk.Revit.DB.Transaction(doc, "Auto-Place Hangers (all MEP)"))
                {
                    trans.Start();
                    var diagnostics = FentaRel.Services.Hangers.HangerTransactionDiagnostics.Apply(trans);
                    service.PlaceHangers(all);
                    diagnostics.CommitOrThrow(trans, "hanger placement");
                }
                return HangerPlacementResult(service, all.Count);
            }
            catch (Exception ex)
            {
                return FentaRel.Services.Hangers.HangerTransactionDiagnostics.ErrorResult(ex);
            }
        }

        private static Newtonsoft.Json.Linq.JObject HangersAutoPlaceFromPick(Autodesk.Revit.UI.UIDocument uidoc)
        {
            if (uidoc == null)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No active document." };
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            try
            {
                var settings = HangerSettings.LoadForProject(doc).Item1;
                // Ineligible items in the current selection are dropped here. The prompt appears
                // only when none of the selected elements are eligible.
                var selection = uidoc.Selection.GetElementIds()
                    .Where(id => HangerCommand_IsHangerTarget(doc.GetElement(id)))
                    .ToList();
                if (selection.Count == 0)
                {
                    try
                    {
                        var picked = uidoc.Selection.PickObjects(
                            Autodesk.Revit.UI.Selection.ObjectType.Element,
                            new SpawnDirectShapeHangersCommand.HangerTargetSelectionFilter(),
                            "Pick MEP elements to hanger — press Finish when done");
                        // Picked ids are taken as returned, because the prompt already used the
                        // same HangerTargetSelectionFilter class that HangerCommand_IsHangerTarget
                        // wraps.
                        selection = picked.Select(r => r.ElementId).ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Pick cancelled." };
                    }
                }
                if (selection.Count == 0)
                    return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Nothing selected." };
                // Ids that no longer resolve to an element are dropped, and the "picked" count
                // reported below is this filtered count.
                var elems = selection.Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
                var service = new HangerService(doc, settings);
                using (var trans = new Autodesk.Revit.DB.Transaction(doc, "Auto-Place Hangers"))
                {
                    trans.Start();
                    var diagnostics = FentaRel.Services.Hangers.HangerTransactionDiagnostics.Apply(trans);
                    service.PlaceHangers(elems);
                    diagnostics.CommitOrThrow(trans, "hanger placement");
                }
                return HangerPlacementResult(service, elems.Count);
            }
            catch (Exception ex)
            {
                return FentaRel.Services.Hangers.HangerTransactionDiagnostics.ErrorResult(ex);
            }
        }

        /// <summary>
        /// Maps the service's last placement report into the reply. "ok" is always true here, and
        /// whether every target was handled is carried separately in "complete". "alreadySupported"
        /// is a count of ids, not the ids themselves. "layoutPoints" is null when the report has no
        /// layout-point result. Each entry in "issues" pairs a failing host element id with its
        /// reason.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject HangerPlacementResult(HangerService service, int picked)
        {
            var report = service.LastPlacementReport;
            return new Newtonsoft.Json.Linq.JObject
            {
                ["ok"] = true,
                ["complete"] = report.IsComplete,
                ["placed"] = report.PlacedCount,
                ["picked"] = picked,
                ["alreadySupported"] = report.AlreadySupportedIds.Count,
                ["layoutPoints"] = report.LayoutPoints == null ? null : Newtonsoft.Json.Linq.JObject.FromObject(new
                {
                    ok = report.LayoutPoints.Ok,
                    placed = report.LayoutPoints.PointsPlaced,
                    updated = report.LayoutPoints.PointsUpdated,
                    skipped = report.LayoutPoints.PointsSkipped,
                    existing = report.LayoutPoints.PointsExisting,
                    covered = report.LayoutPoints.PointsCovered,
                    unsupportedHangers = report.LayoutPoints.UnsupportedHangers,
                    hangersScanned = report.LayoutPoints.HangersScanned,
                    errors = report.LayoutPoints.Errors,
                    warnings = report.LayoutPoints.Warnings,
                    error = report.LayoutPoints.Error
                }),
                ["summary"] = report.Summary,
                ["issues"] = new Newtonsoft.Json.Linq.JArray(report.Failures.Select(f => new Newtonsoft.Json.Linq.JObject
                {
                    ["elementId"] = f.HostId.Value,
                    ["reason"] = f.Reason
                }))
            };
        }

        /// <summary>
        /// True when <paramref name="e"/> is eligible for hanger placement.
        /// Mirrors AutoPlaceHangersCommand.HangerTargetSelectionFilter so the filter and
        /// post-pick validation can never disagree.
        /// </summary>
        private static bool HangerCommand_IsHangerTarget(Autodesk.Revit.DB.Element e)
        {
            if (e == null) return false;
            try
            {
                // A new filter instance is built for every call. Any exception from AllowElement
                // counts as not eligible instead of stopping the caller's scan.
                return new SpawnDirectShapeHangersCommand.HangerTargetSelectionFilter().AllowElement(e);
            }
            catch { return false; }
        }

        /// <summary>
        /// True when element level assignment falls on the chosen level (within tolerance).
        /// </summary>
        private static bool IsElementOnLevel(Autodesk.Revit.DB.Element e, Autodesk.Revit.DB.Level level, Autodesk.Revit.DB.ElementId levelId, double levelElev, double nextLevelElev)
        {
            // Tries cheaper, explicit level links first: the element's own LevelId, then the
            // fabrication, start-level and schedule-only level parameters. Only after those does
            // it fall back to a geometric test. Each parameter read sits in its own try, so a
            // failure on one parameter does not skip the later checks.
            if (e == null || levelId == Autodesk.Revit.DB.ElementId.InvalidElementId) return false;
            if (e.LevelId == levelId) return true;
            try
            {
                var p = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FABRICATION_LEVEL_PARAM);
                if (p != null && p.AsElementId() == levelId) return true;
            }
            catch { }
            try
            {
                var p = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_START_LEVEL_PARAM);
                if (p != null && p.AsElementId() == levelId) return true;
            }
            catch { }
            try
            {
                var p = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
                if (p != null && p.AsElementId() == levelId) return true;
            }
            catch { }
            try
            {
                // With no view given, get_BoundingBox returns the model-space box, or null for
                // elements without geometry, which then fall through to false.
                var bbox = e.get_BoundingBox(null);
                if (bbox != null)
                {
                    // Taking Min and Max keeps the test correct even if the box's corners are not
                    // ordered in Z.
                    double zMin = Math.Min(bbox.Min.Z, bbox.Max.Z);
                    double zMax = Math.Max(bbox.Min.Z, bbox.Max.Z);
                    // An element passes if its Z extent overlaps the band from one unit below the
                    // chosen level to one unit above the next level. Revit's internal length unit
                    // is the foot. For example, with the level at 10 and the next at 20, a pipe
                    // spanning Z 9.5 to 9.8 has 9.8 ≥ 9 and 9.5 ≤ 21, so it counts. When
                    // nextLevelElev is double.MaxValue, adding 1.0 leaves it unchanged, so there
                    // is no upper limit.
                    if (zMax >= levelElev - 1.0 && zMin <= nextLevelElev + 1.0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        // ─── Assembly Plans: pull Revit's current selection into an Assemblies list ──

        /// <summary>
        /// Returns Revit's current selection as a list of native FabricationPart element ids
        /// (the same selection the viewport shows, so it stays in step). We only keep
        /// FabricationPart elements; views, sheets and other non-assembly elements are skipped.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject AssemblyUseRevitSelection(Autodesk.Revit.UI.UIDocument uidoc)
        {
            if (uidoc == null)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No UI document.", ["ids"] = new Newtonsoft.Json.Linq.JArray() };
            // "total" counts every selected id, while "fabParts" and "ids" count only the
            // FabricationPart subset. Ids are sent as strings, the same form AssemblyZoom parses.
            var ids = new Newtonsoft.Json.Linq.JArray();
            int total = 0, fab = 0;
            try
            {
                var sel = uidoc.Selection?.GetElementIds();
                if (sel != null)
                {
                    foreach (var id in sel)
                    {
                        total++;
                        if (uidoc.Document?.GetElement(id) is FabricationPart)
                        {
                            fab++;
                            ids.Add(id.Value.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This error reply, unlike the early no-document reply, carries no "ids" array.
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
            return new Newtonsoft.Json.Linq.JObject
            {
                ["ok"] = true,
                ["ids"] = ids,
                ["total"] = total,
                ["fabParts"] = fab
            };
        }

        /// <summary>
        /// Frames given element ids in the active view. We zoom by making the ids the current
        /// Revit selection, then show it. Never raises.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject AssemblyZoom(Autodesk.Revit.UI.UIDocument uidoc, Newtonsoft.Json.Linq.JObject payload)
        {
            if (uidoc == null)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No UI document." };
            // Ids must arrive as a JSON array. Each token is read as a string and parsed as a
            // long, and tokens that fail to parse are skipped silently. For example, ["12", "x",
            // "40"] yields two ids.
            var arr = payload?["ids"] as Newtonsoft.Json.Linq.JArray;
            if (arr == null || arr.Count == 0)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No ids." };
            var ids = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
            foreach (var tok in arr)
            {
                if (long.TryParse((string)tok, out long l))
                    ids.Add(new Autodesk.Revit.DB.ElementId(l));
            }
            if (ids.Count == 0)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No valid ids." };
            try
            {
                // The selection is set before ShowElements frames the same ids in the active view.
                // This replaces whatever the user had selected.
                uidoc.Selection.SetElementIds(ids);
                uidoc.ShowElements(ids);
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
            return new Newtonsoft.Json.Linq.JObject { ["ok"] = true, ["selected"] = ids.Count };
        }

        /// <summary>
        /// Returns the bounding box of the first title block found among the elements the sheet
        /// view owns or shows, measured in that sheet's coordinates. It returns null when the sheet
        /// has no title block or when the lookup throws.
        /// </summary>
        private static Autodesk.Revit.DB.BoundingBoxXYZ GetTitleBlockBbox(Autodesk.Revit.DB.ViewSheet sheet)
        {
            try
            {
                // Passing the sheet's id scopes the collector to that view, so title blocks on
                // other sheets are not considered.
                var titleBlocks = new Autodesk.Revit.DB.FilteredElementCollector(
                        sheet.Document, sheet.Id)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
                    .Cast<Autodesk.Revit.DB.FamilyInstance>();
                var tb = titleBlocks.FirstOrDefault();
                return tb?.get_BoundingBox(sheet);
            }
            catch { return null; }
        }
    }
}
