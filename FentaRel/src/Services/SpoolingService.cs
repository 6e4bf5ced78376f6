/*
 * Turns the model's fabrication parts into spool groups and then builds Revit documentation from
 * them. Groups come from a selection, from service names, or from a breadth-first walk over
 * connected connectors, which can also be trimmed by fitting count and split into size-limited
 * chunks. Later steps write back into each SpoolGroup: assembly creation stores AssemblyId, which
 * the assembly-view step needs, and sheet generation stores sheet, view and BOM ids. Sheet
 * generation runs each spool in its own sub-transaction, so the caller must already have a
 * transaction open, and failures are collected in SheetErrors instead of stopping the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Groups fabrication parts into spools.
    /// Creates AssemblyInstances for 1:1 spool documenting.
    /// </summary>
    public class SpoolingService
    {
        private readonly Document _doc;
        /// <summary>
        /// Holds one "spool number: message" entry for each spool that failed in the most recent
        /// GenerateSheets call. It is cleared at the start of each call.
        /// </summary>
        public List<string> SheetErrors { get; } = new List<string>();

        public SpoolingService(Document doc) { _doc = doc; }

        /// <summary>Create a spool from manually selected elements.</summary>
        public SpoolGroup CreateSpoolFromSelection(IList<ElementId> ids, SpoolSettings cfg, int number)
        {
            // The number is used exactly as given, not offset by StartNumber. The ids are copied
            // into a new list, so later changes to the caller's list do not reach the group.
            return new SpoolGroup
            {
                SpoolNumber = cfg.FormatSpoolNumber(number),
                SpoolName   = "Spool " + cfg.FormatSpoolNumber(number),
                ElementIds  = new List<ElementId>(ids)
            };
        }

        /// <summary>Auto-group all fabrication parts by service name.</summary>
        public IList<SpoolGroup> GroupByService(SpoolSettings cfg)
        {
            var parts = ElementHelper.GetAllFabricationParts(_doc);
            var dict  = new Dictionary<string, List<ElementId>>();
            foreach (var p in parts)
            {
                // When the fabrication configuration cannot be read, GetConfig returns null, so
                // the name falls back to "Service" plus the service id. Parts whose services share
                // a name are merged into one group.
                string serviceName = GetConfig()?.GetService(p.ServiceId)?.Name ?? $"Service{p.ServiceId}";
                if (!dict.ContainsKey(serviceName)) dict[serviceName] = new List<ElementId>();
                dict[serviceName].Add(p.Id);
            }
            // Numbers are assigned lazily inside Select, but ToList forces it. Each dictionary
            // entry therefore gets the next number in enumeration order, for example StartNumber 5
            // with three services gives 5, 6 and 7.
            int n = cfg.StartNumber;
            return dict.Select(kvp => new SpoolGroup
            {
                SpoolNumber = cfg.FormatSpoolNumber(n++),
                SpoolName   = kvp.Key,
                Service     = kvp.Key,
                ElementIds  = kvp.Value
            }).ToList();
        }

        /// <summary>Auto-group by connected run (each contiguous run = one spool).</summary>
        public IList<SpoolGroup> GroupByRun(SpoolSettings cfg)
        {
            var parts = ElementHelper.GetAllFabricationParts(_doc);
            // This set is shared across all start parts, so a part reached from an earlier start
            // is skipped. Each part lands in exactly one cluster.
            var visited = new HashSet<ElementId>();
            var groups = new List<SpoolGroup>();
            int n = cfg.StartNumber;

            foreach (var start in parts)
            {
                if (visited.Contains(start.Id)) continue;
                var cluster = new List<ElementId>();
                var queue = new Queue<FabricationPart>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var p = queue.Dequeue();
                    // A part can be queued more than once before it is dequeued, so the visited
                    // check happens here and not only at enqueue time.
                    if (!visited.Add(p.Id)) continue;
                    cluster.Add(p.Id);
                    var cm = p.ConnectorManager;
                    if (cm == null) continue;
                    foreach (Connector c in cm.Connectors)
                    {
                        bool connected;
                        // Connectors that throw when asked whether they are connected are skipped.
                        // One bad connector does not abort the whole walk.
                        try { connected = c.IsConnected; } catch { continue; }
                        if (!connected) continue;
                        try
                        {
                            foreach (Connector other in c.AllRefs)
                            {
                                // Only fabrication parts are followed, so a connection to any
                                // other kind of element ends the run at that point.
                                if (other.Owner is FabricationPart fp2 && !visited.Contains(fp2.Id))
                                    queue.Enqueue(fp2);
                            }
                        }
                        catch { }
                    }
                }
                // n has already been incremented by the time the name is built, so n - 1 is the
                // same number that was formatted. For example, StartNumber 1 gives spool number 1
                // named "Run-1".
                if (cluster.Any())
                    groups.Add(new SpoolGroup
                    {
                        SpoolNumber = cfg.FormatSpoolNumber(n++),
                        SpoolName   = $"Run-{n - 1}",
                        ElementIds  = cluster
                    });
            }
            return groups;
        }

        /// <summary>Group parts into physical spool-sized runs while preserving the run-grouping approach.</summary>
        public IList<SpoolGroup> GroupForSpool(SpoolSettings cfg)
        {
            var parts = ElementHelper.GetAllFabricationParts(_doc);
            var visited = new HashSet<ElementId>();
            // Collects the chunks that survive filtering. Numbers are only assigned after
            // filtering, so discarded runs and chunks never use up a spool number.
            var runs = new List<List<FabricationPart>>();

            foreach (var start in parts)
            {
                if (visited.Contains(start.Id)) continue;
                var run = new List<FabricationPart>();
                var queue = new Queue<FabricationPart>();
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    var p = queue.Dequeue();
                    if (!visited.Add(p.Id)) continue;
                    run.Add(p);
                    var cm = p.ConnectorManager;
                    if (cm == null) continue;
                    foreach (Connector c in cm.Connectors)
                    {
                        bool connected;
                        try { connected = c.IsConnected; } catch { continue; }
                        if (!connected) continue;
                        try
                        {
                            foreach (Connector other in c.AllRefs)
                                if (other.Owner is FabricationPart fp2 && !visited.Contains(fp2.Id))
                                    queue.Enqueue(fp2);
                        }
                        catch { }
                    }
                }

                // Skip trivial runs with too few elbows/fittings
                int fittingCount = run.Count(p => !IsStraight(p));
                // A part counts as a fitting whenever IsStraight is false, including when the
                // straight check throws. A run with 2 fittings is dropped when MinFittingsForSpool
                // is 3.
                if (fittingCount < cfg.MinFittingsForSpool) continue;

                // Split oversized runs into MaxPartsPerSpool chunks
                int chunkSize = cfg.MaxPartsPerSpool > 0 ? cfg.MaxPartsPerSpool : run.Count;
                // A zero or negative MaxPartsPerSpool means the whole run is one chunk. For
                // example, a 25-part run with a limit of 10 yields chunks of 10, 10 and 5 parts,
                // in the breadth-first order the parts were visited.
                for (int i = 0; i < run.Count; i += chunkSize)
                {
                    var chunk = run.Skip(i).Take(chunkSize).ToList();
                    if (chunk.All(IsStraight)) continue; // skip pure-straight chunks
                    runs.Add(chunk);
                }
            }

            int n = cfg.StartNumber;
            return runs.Select(r => new SpoolGroup
            {
                SpoolNumber = cfg.FormatSpoolNumber(n++),
                SpoolName   = $"Spool-{n-1}",
                ElementIds  = r.Select(p => p.Id).ToList()
            }).ToList();
        }

        /// <summary>
        /// Returns false for null and for parts whose straight check throws, so callers treat such
        /// parts as fittings.
        /// </summary>
        internal static bool IsStraight(FabricationPart fp)
        {
            try { return fp != null && fp.IsAStraight(); } catch { return false; }
        }

        /// <summary>Create an Assembly per spool group.</summary>
        public int CreateAssembliesForSpools(IList<SpoolGroup> groups)
        {
            int count = 0;
            foreach (var g in groups)
            {
                try
                {
                    // Invalid ids are dropped first. A group that is left with nothing is skipped
                    // without being counted.
                    var ids = g.ElementIds.Where(id => id != ElementId.InvalidElementId).ToList();
                    if (ids.Count == 0) continue;

                    // The assembly category is taken from the first element that has a category.
                    // When no element has one, the group gets no assembly and no AssemblyId.
                    ElementId assemblyCat = null;
                    foreach (var id in ids)
                    {
                        var el = _doc.GetElement(id);
                        if (el?.Category != null) { assemblyCat = el.Category.Id; break; }
                    }
                    if (assemblyCat == null) continue;

                    var assembly = AssemblyInstance.Create(_doc, ids, assemblyCat);
                    if (assembly == null) continue;

                    // Naming the assembly type after the spool number ties each assembly to its
                    // group. The AssemblyId stored just below is what CreateAssemblyViews checks
                    // before building views.
                    assembly.AssemblyTypeName = g.SpoolNumber;

                    g.AssemblyId = assembly.Id;
                    count++;
                }
                catch (Exception)
                {
                    // Assembly creation can fail for mixed category groups - continue with others.
                }
            }
            return count;
        }

        /// <summary>Create a 3D color-mapped view: each spool assigned a unique color.</summary>
        public ElementId CreateSpoolColorMapView(IList<SpoolGroup> groups, SpoolSettings cfg)
        {
            // Uses the first 3D view family type found. Without one, no view is created and an
            // invalid id is returned.
            var vft = GetViewFamilyTypeId(ViewFamily.ThreeDimensional);
            if (vft == ElementId.InvalidElementId) return ElementId.InvalidElementId;

            View3D view3d;
            try { view3d = View3D.CreateIsometric(_doc, vft); }
            catch { return ElementId.InvalidElementId; }

            // The timestamp down to the minute gives each run a distinct view name, unless two
            // maps are created within the same minute.
            view3d.Name = $"Spool Map — {DateTime.Now:yyyy-MM-dd HHmm}";
            view3d.Scale = 96; // 1/8" = 1'-0"

            var solidFillId = GetSolidFillPatternId();
            int colorIndex = 0;
            foreach (var group in groups)
            {
                // The palette has twelve colors and is indexed modulo its length. The thirteenth
                // group reuses the first color, the fourteenth the second, and so on.
                var col = ColorPalette[colorIndex % ColorPalette.Length];
                colorIndex++;

                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(col);
                ogs.SetProjectionLineWeight(5);
                ogs.SetSurfaceForegroundPatternColor(col);
                // When the document has no solid fill pattern, only the pattern color is set and
                // the surfaces keep whatever pattern they already show.
                if (solidFillId != ElementId.InvalidElementId)
                    ogs.SetSurfaceForegroundPatternId(solidFillId);
                ogs.SetSurfaceForegroundPatternVisible(true);

                foreach (var id in group.ElementIds)
                {
                    // A failing override for one element is ignored, so the rest of the spool is
                    // still colored.
                    try { view3d.SetElementOverrides(id, ogs); } catch { }
                }
            }
            return view3d.Id;
        }

        private ElementId GetSolidFillPatternId()
        {
            try
            {
                // Returns the first fill pattern that reports itself as solid fill, or an invalid
                // id when none exists or the lookup throws.
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .Where(p => p.GetFillPattern().IsSolidFill)
                    .Select(p => p.Id)
                    .FirstOrDefault() ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>Assembly Views API: create 3D + detail views for each assembly.
        /// Also auto-dimensions the Top (detail) view using the shared DimensionService.</summary>
        public int CreateAssemblyViews(IList<SpoolGroup> groups, SpoolSettings cfg)
        {
            int count = 0;
            foreach (var g in groups)
            {
                // Only groups that went through CreateAssembliesForSpools successfully have an
                // AssemblyId. All others are skipped.
                if (g.AssemblyId == null || g.AssemblyId == ElementId.InvalidElementId) continue;
                try
                {
                    var view3d = AssemblyViewUtils.Create3DOrthographic(_doc, g.AssemblyId);
                    // Each successfully created view adds one to the count. A spool can therefore
                    // contribute 0, 1 or 2 to the returned total.
                    if (view3d != null) { view3d.Name = SafeViewName(g.SpoolNumber + " — Iso"); g.IsoViewId = view3d.Id; count++; }

                    var detailView = AssemblyViewUtils.CreateDetailSection(_doc, g.AssemblyId, AssemblyDetailViewOrientation.ElevationTop);
                    if (detailView != null)
                    {
                        detailView.Name = SafeViewName(g.SpoolNumber + " — Top");
                        g.PlanViewId = detailView.Id;
                        count++;

                        if (cfg.AutoDimension)
                        {
                            try
                            {
                                var dimSvc = new DimensionService(_doc, detailView);
                                // Ids that no longer resolve to elements are dropped before
                                // dimensioning. Any dimensioning failure is swallowed, so the Top
                                // view is kept either way.
                                var spoolElements = g.ElementIds.Select(id => _doc.GetElement(id))
                                                                .Where(e => e != null).ToList();
                                dimSvc.DimensionFromWalls(spoolElements);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception)
                {
                    // Assembly views require valid assembly with at least 1 element - skip on failure gracefully.
                }
            }
            return count;
        }

        // Append " (2)", " (3)"... until the view name doesn't collide with an existing one.
        private string SafeViewName(string desired)
        {
            try
            {
                // The comparison ignores case, so "Spool 01 — Iso" and "spool 01 — iso" count as
                // the same name.
                var taken = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
                if (!taken.Contains(desired)) return desired;
                // Tries suffixes (2) through (998). For example, if the desired name and "(2)" are
                // both taken, the result is the name with " (3)".
                for (int n = 2; n < 999; n++)
                {
                    var candidate = desired + " (" + n + ")";
                    if (!taken.Contains(candidate)) return candidate;
                }
            }
            catch { }
            // Reached when every suffix is taken or the view lookup throws. The desired name is
            // then returned unchanged.
            return desired;
        }

        /// <summary>Create an ItemizedSchedule for all spools: Spool Number, Service, Description, Length, Qty.
        /// Used for an optional master spool schedule on a dedicated sheet.</summary>
        public ElementId CreateMasterSpoolSchedule()
        {
            // An existing non-template schedule with the master name is reused, so repeated calls
            // update one schedule instead of creating copies.
            var existing = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == "FentaRel — Spool Schedule");
            bool created = existing == null;
            var sched = existing ?? ViewSchedule.CreateSchedule(
                _doc, new ElementId(BuiltInCategory.OST_FabricationPipework));
            // A reused schedule must belong to the fabrication pipework category. Otherwise the
            // call throws instead of adding pipework fields to a schedule of another category.
            if (existing == null) sched.Name = "FentaRel — Spool Schedule";
            else if (sched.Definition.CategoryId !=
                new ElementId(BuiltInCategory.OST_FabricationPipework))
                throw new InvalidOperationException("A schedule for another category already uses the master spool schedule name.");
            var def   = sched.Definition;
            // Itemizing and the sort setup below are applied only to a newly created schedule, so
            // a reused schedule keeps its own settings.
            if (created) def.IsItemized = true;

            // Add fields - unavailable params are skipped
            TryAddScheduleFieldByName(sched, def, "FF_Spool", "Spool");
            TryAddScheduleFieldByName(sched, def, "FF_ScheduleNumber", "Sched #");
            TryAddScheduleFieldByName(sched, def, "FF_Status", "Status");
            TryAddScheduleFieldByName(sched, def, "Service Name",   "Service");
            TryAddScheduleFieldByName(sched, def, "Item Description", "Description");
            TryAddScheduleFieldByName(sched, def, "Overall Length", "Length");
            TryAddScheduleFieldByName(sched, def, "Quantity As In Service", "Qty");

            // Sort by Spool
            if (created) foreach (var fid in def.GetFieldOrder())
            {
                var sf = def.GetField(fid);
                if (sf.ColumnHeading == "Spool" || sf.ColumnHeading == "Sched #")
                    def.AddSortGroupField(new ScheduleSortGroupField(fid, ScheduleSortOrder.Ascending));
            }
            return sched.Id;
        }

        /// <summary>Generate one sheet per spool with title block, plan view, iso view, and BOM schedule.</summary>
        public int GenerateSheets(IList<SpoolGroup> groups, SpoolSettings cfg)
        {
            SheetErrors.Clear();
            // The title block is looked up once for the whole batch. When it is missing, the call
            // throws before any sheet or view is created.
            var tbId = GetTitleBlockId(cfg);
            if (tbId == ElementId.InvalidElementId)
                throw new InvalidOperationException(string.IsNullOrEmpty(cfg.TitleBlockFamily)
                    ? "No title block family found. Load a title block before generating spool sheets."
                    : "The company title block is not loaded: " + cfg.TitleBlockFamily + " / " + cfg.TitleBlockType + ". Load it before generating spool sheets.");
            int created = 0;

            foreach (var group in groups)
            {
                // Each spool gets its own sub-transaction, so a failing spool rolls back only the
                // views, schedules and sheet made for it. Revit requires an enclosing transaction
                // to be open for this.
                using (var subTx = new SubTransaction(_doc))
                {
                    subTx.Start();
                    try
                    {
                        GenerateSheet(group, cfg, tbId);
                        if (subTx.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit did not commit the sheet.");
                        created++;
                    }
                    catch (Exception ex)
                    {
                        if (subTx.GetStatus() == TransactionStatus.Started) subTx.RollBack();
                        // After a rollback, the ids written during the failed attempt point at
                        // elements that no longer exist, so all four are reset to invalid.
                        group.SheetId = group.BOMId = group.IsoViewId = group.PlanViewId = ElementId.InvalidElementId;
                        SheetErrors.Add(group.SpoolNumber + ": " + ex.Message);
                    }
                }
            }
            return created;
        }

        private void GenerateSheet(SpoolGroup group, SpoolSettings cfg, ElementId titleBlockId)
        {
            // 1. Compute bounding box of group's elements
            var bb = ComputeGroupBoundingBox(group.ElementIds);
            // Throwing here, and at each check below, makes GenerateSheets roll back everything
            // already made for this spool.
            if (bb == null) throw new InvalidOperationException("No model bounds are available for this spool.");

            // 2. Create cropped plan view (optional)
            ViewPlan planView = null;
            if (cfg.IncludePlanView)
            {
                planView = CreateCroppedPlanView(group, bb, cfg);
                if (planView == null) throw new InvalidOperationException("No floor plan type or level is available.");
                group.PlanViewId = planView?.Id ?? ElementId.InvalidElementId;
            }

            // 3. Create isometric 3D view (optional)
            View3D isoView = null;
            if (cfg.IncludeIsoView)
            {
                isoView = CreateIsometricView(group, bb, cfg);
                if (isoView == null) throw new InvalidOperationException("No 3D view type is available.");
                group.IsoViewId = isoView?.Id ?? ElementId.InvalidElementId;
            }

            // 4. Create spool-filtered BOM schedules, one per category. No unfiltered fallback.
            var bomScheds = new List<ViewSchedule>();
            if (cfg.IncludeBOM)
            {
                // One BOM schedule is built per distinct category among the spool's elements.
                // Elements that no longer exist or have no category are left out.
                var categoryIds = group.ElementIds.Select(id => _doc.GetElement(id)?.Category?.Id)
                    .Where(id => id != null).Distinct().ToList();
                foreach (var catId in categoryIds) bomScheds.Add(CreateBOMSchedule(group, catId));
                if (bomScheds.Count == 0)
                    throw new InvalidOperationException("No schedulable categories are available for the spool BOM.");
                // Only the first BOM schedule's id is stored on the group, even when several are
                // placed on the sheet.
                group.BOMId = bomScheds[0].Id;
            }

            // 5. Create sheet with the exact company title block and place views
            var sheet = ViewSheet.Create(_doc, titleBlockId);
            // The sheet number is built from the discipline code and the spool number, so two
            // spools with the same number lead to a duplicate sheet number.
            sheet.SheetNumber = BeaconCompanyPolicy.SheetNumber(
                cfg.DisciplineCode, group.SpoolNumber);
            sheet.Name        = group.SpoolName;
            group.SheetId     = sheet.Id;
            // Regenerating before reading sheet.Outline makes the outline reflect the newly placed
            // title block.
            _doc.Regenerate();

            // Layout within the title block sheet area
            var outline = sheet.Outline;
            double minU = outline.Min.U, minV = outline.Min.V;
            double width = outline.Max.U - minU, height = outline.Max.V - minV;
            if (width <= 0 || height <= 0) throw new InvalidOperationException("Title block has no usable paper size.");
            // Positions are fractions of the sheet outline. On a sheet 3 wide and 2 tall starting
            // at 0, the iso view is centered at (2.04, 1.32), the plan at (0.84, 1.32), and BOM
            // schedules at (0.24, 0.60), then (0.24, 0.44), each one 8% of the height lower.
            if (isoView != null)
                Viewport.Create(_doc, sheet.Id, isoView.Id, new XYZ(minU + width * 0.68, minV + height * 0.66, 0));
            if (planView != null)
                Viewport.Create(_doc, sheet.Id, planView.Id, new XYZ(minU + width * 0.28, minV + height * 0.66, 0));
            for (int i = 0; i < bomScheds.Count; i++)
                ScheduleSheetInstance.Create(_doc, sheet.Id, bomScheds[i].Id,
                    new XYZ(minU + width * 0.08, minV + height * (0.30 - i * 0.08), 0));

            // 6. Auto-tag and auto-dimension the plan view
            if (planView != null)
            {
                // Tagging and dimensioning happen after the plan view is placed on the sheet, and
                // only when the plan view was requested.
                if (cfg.AutoTag)
                {
                    var tagSvc = new TagPlacementService(_doc, planView);
                    tagSvc.TagElements(
                        group.ElementIds.Select(id => _doc.GetElement(id)).Where(e => e != null).ToList(),
                        TagFabSettings.Load(null));
                }
                if (cfg.AutoDimension)
                {
                    var dimSvc = new DimensionService(_doc, planView);
                    var spoolElements = group.ElementIds.Select(id => _doc.GetElement(id))
                                                        .Where(e => e != null).ToList();
                    dimSvc.DimensionFromWalls(spoolElements);
                }
            }
        }

        private ViewPlan CreateCroppedPlanView(SpoolGroup group, BoundingBoxXYZ bb, SpoolSettings cfg)
        {
            var vft = GetViewFamilyTypeId(ViewFamily.FloorPlan);
            if (vft == ElementId.InvalidElementId) return null;

            // Picks the level whose elevation is closest to the spool's mid-height. For example,
            // with bounds from Z 10 to 14 and levels at 0 and 15, the mid-height is 12 and the
            // level at 15 wins (3 versus 12).
            var level    = GetNearestLevel(bb.Min.Z + (bb.Max.Z - bb.Min.Z) * 0.5);
            if (level == null) return null;

            var viewPlan = ViewPlan.Create(_doc, vft, level.Id);
            viewPlan.Name  = group.SpoolNumber + "-PLAN";
            viewPlan.Scale = BeaconCompanyPolicy.ScaleDenominator(cfg.PlanViewScale);
            // The crop is padded by 1 in Revit internal units (feet) on every side, so parts on
            // the edge are not clipped. The crop box is active but hidden on the sheet.
            var sectionBox = new BoundingBoxXYZ
            {
                Min = new XYZ(bb.Min.X - 1, bb.Min.Y - 1, bb.Min.Z - 1),
                Max = new XYZ(bb.Max.X + 1, bb.Max.Y + 1, bb.Max.Z + 1)
            };
            viewPlan.CropBox          = sectionBox;
            viewPlan.CropBoxActive    = true;
            viewPlan.CropBoxVisible   = false;
            return viewPlan;
        }

        private View3D CreateIsometricView(SpoolGroup group, BoundingBoxXYZ bb, SpoolSettings cfg)
        {
            var vft = GetViewFamilyTypeId(ViewFamily.ThreeDimensional);
            if (vft == ElementId.InvalidElementId) return null;

            var isoView  = View3D.CreateIsometric(_doc, vft);
            isoView.Name  = group.SpoolNumber + "-ISO";
            isoView.Scale = BeaconCompanyPolicy.ScaleDenominator(cfg.IsoViewScale);
            // The section box is padded by 0.5 on every side, half the plan view's crop margin.
            var sectionBox = new BoundingBoxXYZ
            {
                Min = new XYZ(bb.Min.X - 0.5, bb.Min.Y - 0.5, bb.Min.Z - 0.5),
                Max = new XYZ(bb.Max.X + 0.5, bb.Max.Y + 0.5, bb.Max.Z + 0.5)
            };
            isoView.SetSectionBox(sectionBox);
            isoView.IsSectionBoxActive = true;
            return isoView;
        }

        // ---- BOM SCHEDULE ----

        private ViewSchedule CreateBOMSchedule(SpoolGroup group, ElementId categoryId)
        {
            // A precondition: every element of this category in the group must already have an
            // FF_Spool value equal to the spool number. Otherwise the method throws before any
            // schedule is created.
            foreach (var id in group.ElementIds)
            {
                var e = _doc.GetElement(id);
                if (e?.Category?.Id != categoryId) continue;
                var spool = FFParamCompat.GetFF(e, "FF_Spool");
                if (spool?.AsString() != group.SpoolNumber) throw new InvalidOperationException("Every BOM part must already carry this spool's FF_Spool assignment.");
            }
            var sched = ViewSchedule.CreateSchedule(_doc, categoryId);
            sched.Name = group.SpoolNumber + "-BOM-" + Category.GetCategory(_doc, categoryId)?.Name;
            var def = sched.Definition;
            def.IsItemized = true;
            // The Count field comes first and gives each itemized row a Qty column.
            def.AddField(ScheduleFieldType.Count).ColumnHeading = "Qty";
            TryAddScheduleFieldByName(sched, def, "Item Description", "Description");
            TryAddScheduleFieldByName(sched, def, "Service Name", "Service");
            TryAddScheduleFieldByName(sched, def, "Overall Length", "Length");
            // Company scope is enforced at the model source: only carried FF_Spool parts are eligible,
            // and Revit permits category-specific schedulable parameters to remain filtered to that category.
            var schedulable = def.GetSchedulableFields().FirstOrDefault(f => f.GetName(_doc) == "FF_Spool");
            if (schedulable == null) throw new InvalidOperationException("FF_Spool is not schedulable for this category; no unfiltered BOM was created.");
            // The FF_Spool field is hidden but filtered to equal this spool number. This limits
            // the schedule to the spool's parts without showing the column.
            var spoolField = def.AddField(schedulable);
            spoolField.IsHidden = true;
            def.AddFilter(new ScheduleFilter(spoolField.FieldId, ScheduleFilterType.Equal, group.SpoolNumber));
            return sched;
        }

        private static void TryAddScheduleFieldByName(ViewSchedule sched, ScheduleDefinition def, string paramName, string columnName)
        {
            try
            {
                var sf = def.GetSchedulableFields()
                    .FirstOrDefault(f => { try { return f.GetName(sched.Document) == paramName; } catch { return false; } });
                // A field with the same parameter and field type already in the schedule counts as
                // present, so calling this again does not create duplicate columns.
                if (sf == null || def.GetFieldOrder().Any(id => def.GetField(id).ParameterId == sf.ParameterId && def.GetField(id).FieldType == sf.FieldType)) return;
                var field = def.AddField(sf);
                field.ColumnHeading = columnName;
            }
            catch { }
        }

        // ---- Shared geometry helpers ----

        private BoundingBoxXYZ ComputeGroupBoundingBox(IList<ElementId> ids)
        {
            // Starting at the extreme double values lets the first real box replace both corners.
            // For example, boxes (0,0,0)-(2,1,1) and (1,-1,0)-(3,0,2) combine into
            // (0,-1,0)-(3,1,2).
            var min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
            bool any = false;
            foreach (var id in ids)
            {
                var el = _doc.GetElement(id);
                // Passing null asks for the element's model bounding box, not one tied to a view.
                // Elements without a box are skipped.
                var bb = el?.get_BoundingBox(null);
                if (bb == null) continue;
                any = true;
                min = new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), Math.Min(min.Z, bb.Min.Z));
                max = new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), Math.Max(max.Z, bb.Max.Z));
            }
            // Returns null when no element had a box, which GenerateSheet reports as "no model
            // bounds".
            if (!any) return null;
            return new BoundingBoxXYZ { Min = min, Max = max };
        }

        private Level GetNearestLevel(double elevation)
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => Math.Abs(l.Elevation - elevation)).FirstOrDefault();
        }

        private ElementId GetViewFamilyTypeId(ViewFamily family)
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(vft => vft.ViewFamily == family).Select(vft => vft.Id).FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        private ElementId GetTitleBlockId(SpoolSettings cfg)
        {
            return new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType()
                .OfType<FamilySymbol>()
                .Where(e => (string.IsNullOrEmpty(cfg.TitleBlockFamily) || e.FamilyName == cfg.TitleBlockFamily)
                         && (string.IsNullOrEmpty(cfg.TitleBlockType) || e.Name == cfg.TitleBlockType))
                .Select(e => e.Id).FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        private FabricationConfiguration GetConfig()
        {
            // Returns null instead of throwing, so callers can fall back when the fabrication
            // configuration is unavailable.
            try { return FabricationConfiguration.GetFabricationConfiguration(_doc); } catch { return null; }
        }

        /// <summary>
        /// Twelve fixed colors that CreateSpoolColorMapView cycles through, one per spool group.
        /// </summary>
        private static readonly Color[] ColorPalette = new Color[]
        {
            new Color(0xE4, 0x1A, 0x1C), new Color(0x37, 0x7E, 0xB8), new Color(0x4D, 0xAF, 0x4A),
            new Color(0x98, 0x4E, 0xA3), new Color(0xFF, 0x7F, 0x00), new Color(0xFF, 0xFF, 0x33),
            new Color(0xA6, 0x56, 0x28), new Color(0xF7, 0x81, 0xBF), new Color(0x66, 0x66, 0x66),
            new Color(0x1F, 0x78, 0xB4), new Color(0xB2, 0xDF, 0x8A), new Color(0xFB, 0x9A, 0x99)
        };
    }
}
