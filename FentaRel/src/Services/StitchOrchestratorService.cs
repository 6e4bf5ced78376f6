/*
 * Turns every DXF file in one folder into Revit content in a single pass. First, CadIngestService
 * parses each file and SheetClassifierService classifies it. Level heights are then gathered from
 * section sheets, and typed families are grouped so FamilyResolverService resolves each one once.
 * Inside one Transaction, the code optionally creates missing levels. For each plan sheet it then
 * finds or creates a plan view at the matched base level, imports the DXF into that view, and
 * hands the parsed elements to StructuralModelBuilder.GenerateReal. The outcome is one
 * StitchReport holding one StitchSheetResult per parsed file plus free-text notes, and Run keeps
 * all working state in locals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Top-level orchestrator: takes a folder of DXFs and produces a multi-sheet
    /// linked Revit model.
    ///
    /// Pipeline:
    ///   1. Parse + classify every DXF in the folder.
    ///   2. Resolve target Revit levels (existing levels in doc; optionally create
    ///      missing ones from section elevations).
    ///   3. For each plan-type DXF, create a ViewPlan at the matched level and
    ///      import/link the DXF into it.
    ///   4. For each level, run the structural-parametrize for elements parsed
    ///      from the matching DXF (the existing GenerateReal path).
    ///   5. Build a StitchReport: per-sheet status, what was matched to which
    ///      level, what was skipped + why.
    /// </summary>
    public class StitchOrchestratorService
    {
        /// <summary>
        /// Options for Run. Doc and FolderPath must be set, or Run returns an empty report. By
        /// default linking and element placement are on and level creation is off.
        /// </summary>
        public class StitchRequest
        {
            /// <summary>
            /// Only the top directory is searched, and only for files matching *.dxf.
            /// </summary>
            public string FolderPath;
            public Document Doc;
            /// <summary>If true, create any Revit levels that match section-head
            /// elevations but don't exist yet.</summary>
            public bool CreateMissingLevels;
            /// <summary>If true, link each DXF to its assigned level's plan view.</summary>
            public bool LinkDxfs = true;
            /// <summary>If true, also place the OOTB location lines + columns parsed
            /// from each DXF.</summary>
            public bool PlaceElements = true;
            /// <summary>Y-tolerance for level dedupe. Levels within this distance are
            /// treated as the same level. Default 6 in (1/2 ft).</summary>
            public double LevelDedupeToleranceInches = 6.0;
        }

        /// <summary>
        /// One entry per file that parsed. Files that fail parsing appear only in the report's
        /// Notes. Fields for steps a sheet never reached keep their defaults; for example, a
        /// non-plan sheet has no assigned levels and Linked stays false.
        /// </summary>
        public class StitchSheetResult
        {
            public string SheetNumber;
            public string ViewName;
            public string Classification;
            public double Confidence;
            public string ClassificationRationale;
            public string AssignedBaseLevel;
            public string AssignedTopLevel;
            public bool Linked;
            /// <summary>
            /// The numeric Value of the imported element's id, set only when the import succeeded.
            /// </summary>
            public long? LinkedImportId;
            public int ElementsPlaced;
            /// <summary>
            /// Can gather several messages joined with " | ". When the plan view already existed,
            /// Note starts out null, so an import message then begins with the separator.
            /// </summary>
            public string Note;
        }

        /// <summary>
        /// Totals across all sheets. The counters are incremented as each step succeeds inside the
        /// transaction and are not reset if the transaction is later rolled back; in that case
        /// Notes records the rollback.
        /// </summary>
        public class StitchReport
        {
            public int LevelsCreated;
            public int DxfsLinked;
            public int ElementsPlaced;
            public List<StitchSheetResult> Sheets = new List<StitchSheetResult>();
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// A null request, null Doc or empty folder path returns an empty report with no note. A
        /// folder that does not exist returns a report with one note.
        /// </summary>
        public StitchReport Run(StitchRequest req)
        {
            var report = new StitchReport();
            if (req?.Doc == null || string.IsNullOrEmpty(req.FolderPath)) return report;
            if (!Directory.Exists(req.FolderPath))
            {
                report.Notes.Add($"Folder not found: {req.FolderPath}");
                return report;
            }

            var ingest = new CadIngestService();
            var classifier = new SheetClassifierService();
            var resolver = new FamilyResolverService();
            var builder = new StructuralModelBuilder();

            // ── Step 1: parse + classify ──────────────────────────────────
            var classifiedList = new List<(string path, CadIngestService.DxfSummary summary,
                SheetClassifierService.SheetClassification cls)>();
            // Paths are sorted with the default string ordering, so sheets are processed and
            // reported in a stable alphabetical order.
            foreach (var path in Directory.GetFiles(req.FolderPath, "*.dxf").OrderBy(p => p))
            {
                CadIngestService.DxfSummary summary;
                // A parse failure skips only that file: it gets a note but no sheet result, and
                // the remaining files still run.
                try { summary = ingest.ParseDxf(path); }
                catch (Exception ex) { report.Notes.Add($"Parse failed for {Path.GetFileName(path)}: {ex.Message}"); continue; }

                var fileName = Path.GetFileNameWithoutExtension(path);
                var cls = classifier.Classify(summary, fileName);
                classifiedList.Add((path, summary, cls));
            }

            // ── Step 2: collect distinct section-head Y values across all sheets ──
            // These become the master level stack.
            var sectionYs = new List<double>();
            foreach (var (_, summary, cls) in classifiedList)
            {
                if (cls.Type != SheetClassifierService.SheetType.Section) continue;
                if (summary.LevelHeads == null) continue;
                foreach (var lh in summary.LevelHeads)
                {
                    // A head is merged into any kept value less than 1 inch away, and the first
                    // one seen wins. For example, 120.0 is kept, 120.6 is dropped, and 121.2 is
                    // kept because it is 1.2 inches from 120.0. This fixed 1-inch check is
                    // separate from LevelDedupeToleranceInches.
                    if (!sectionYs.Any(v => Math.Abs(v - lh.YInches) < 1.0))
                        sectionYs.Add(lh.YInches);
                }
            }
            // Sorted ascending. The same list drives level creation below and is passed to the
            // builder as LevelElevationsInches.
            sectionYs.Sort();

            // ── Step 3: pre-resolve typed-symbol families across all sheets ──
            var familyReqMap = new Dictionary<string, FamilyResolverService.ResolveRequest>(StringComparer.OrdinalIgnoreCase);
            foreach (var (_, summary, _) in classifiedList)
            {
                if (summary.Elements == null) continue;
                foreach (var e in summary.Elements)
                {
                    if (string.IsNullOrEmpty(e.Family)) continue;
                    // Keys have the form Family|Type and are compared case-insensitively, so
                    // differently cased names share one request, and the first element's category
                    // is the one used. Elements with an empty Family get no request and therefore
                    // no resolution.
                    var key = e.Family + "|" + e.Type;
                    if (!familyReqMap.ContainsKey(key))
                        familyReqMap[key] = new FamilyResolverService.ResolveRequest
                        {
                            Family = e.Family,
                            Type = e.Type,
                            Category = e.Category.ToString()
                        };
                }
            }

            // ── Single transaction wraps everything ───────────────────────
            using (var t = new Transaction(req.Doc, "CAD Ingest — Stitch"))
            {
                // Levels, views, imports and placed elements are all made inside this one
                // transaction. Any exception that escapes the block below rolls all of them back.
                t.Start();
                try
                {
                    // 3a. Resolve level set + optionally create missing ones.
                    var levelList = new FilteredElementCollector(req.Doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                    if (req.CreateMissingLevels)
                    {
                        // Section heights are in inches, while Level elevations are compared in
                        // feet, and a negative tolerance is clamped to zero. Worked example: a 6
                        // in tolerance becomes 0.5 ft, so a head at 126 in (10.5 ft) is skipped
                        // when a level already sits at 10.2 ft.
                        double tolFt = Math.Max(req.LevelDedupeToleranceInches, 0.0) / 12.0;
                        foreach (var y in sectionYs)
                        {
                            double feet = y / 12.0;
                            bool exists = levelList.Any(l => Math.Abs(l.Elevation - feet) <= tolFt);
                            if (!exists)
                            {
                                try
                                {
                                    var newLevel = Level.Create(req.Doc, feet);
                                    if (newLevel != null)
                                    {
                                        // Adding the new level to levelList lets later heights in
                                        // this loop, and MatchPlanLevels in step 4, see it.
                                        levelList.Add(newLevel);
                                        report.LevelsCreated++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The exception is caught here, so a single failed level only
                                    // adds a note and does not roll back the transaction.
                                    report.Notes.Add($"Level create at {feet:F2}' failed: {ex.Message}");
                                }
                            }
                        }
                    }

                    // 3b. Resolve typed families once.
                    var resolutions = new Dictionary<string, FamilyResolverService.ResolveResult>(StringComparer.OrdinalIgnoreCase);
                    // Results are keyed in the same Family|Type form as the requests so the
                    // builder can look them up. If two results share a key, the last one wins.
                    foreach (var rr in resolver.Resolve(familyReqMap.Values, req.Doc))
                        resolutions[rr.Family + "|" + rr.Type] = rr;

                    // 3c. Find existing floor plan view family type for link targets.
                    var planViewFamType = new FilteredElementCollector(req.Doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan)?.Id ?? ElementId.InvalidElementId;

                    // 3d. Pre-fetch existing ViewPlans for matching by level.
                    var planViewsByLevel = new Dictionary<long, ViewPlan>();
                    // Keeps the first non-template floor or engineering plan per level id, in
                    // collector order. Views created in step 4 are added to this map too, so a
                    // second sheet on the same level reuses that view instead of creating another.
                    foreach (ViewPlan vp in new FilteredElementCollector(req.Doc).OfClass(typeof(ViewPlan)))
                    {
                        if (vp.IsTemplate) continue;
                        if (vp.GenLevel == null) continue;
                        if (vp.ViewType != ViewType.EngineeringPlan && vp.ViewType != ViewType.FloorPlan) continue;
                        var lvlId = vp.GenLevel.Id.Value;
                        if (!planViewsByLevel.ContainsKey(lvlId))
                            planViewsByLevel[lvlId] = vp;
                    }

                    // ── Step 4: per-sheet processing ──────────────────────
                    foreach (var (path, summary, cls) in classifiedList)
                    {
                        var sheetRes = new StitchSheetResult
                        {
                            SheetNumber = Path.GetFileNameWithoutExtension(path),
                            ViewName = summary.ViewName ?? "",
                            Classification = cls.Type.ToString(),
                            Confidence = cls.Confidence,
                            ClassificationRationale = cls.Rationale
                        };

                        // Only these five types get a view, an import and element placement. Every
                        // other type is recorded with a note and skipped.
                        bool isPlanSheet =
                            cls.Type == SheetClassifierService.SheetType.FoundationPlan ||
                            cls.Type == SheetClassifierService.SheetType.FloorPlan ||
                            cls.Type == SheetClassifierService.SheetType.FloorFramingPlan ||
                            cls.Type == SheetClassifierService.SheetType.RoofFramingPlan ||
                            cls.Type == SheetClassifierService.SheetType.MechanicalPlan;

                        if (!isPlanSheet)
                        {
                            // Schedule / notes / cover / detail sheets aren't linked
                            // as plan views; they are logged and skipped.
                            sheetRes.Note = "Not a plan sheet — skipped";
                            report.Sheets.Add(sheetRes);
                            continue;
                        }

                        // The classifier picks base and top levels from levelList, which already
                        // includes any levels created above. The top level is only reported;
                        // placement and import use the base level.
                        var (baseLevel, topLevel) = classifier.MatchPlanLevels(cls, levelList);
                        if (baseLevel == null)
                        {
                            sheetRes.Note = $"No matching Revit level for view '{summary.ViewName}'";
                            report.Sheets.Add(sheetRes);
                            continue;
                        }

                        sheetRes.AssignedBaseLevel = baseLevel.Name;
                        sheetRes.AssignedTopLevel = topLevel?.Name;

                        // 4a. Find or create the plan view at the base level.
                        if (req.LinkDxfs)
                        {
                            var baseLevelId = baseLevel.Id.Value;
                            ViewPlan planView;
                            // TryGetValue leaves planView null on a miss. So if no floor plan view
                            // type exists, or creation throws, the import below is skipped.
                            if (!planViewsByLevel.TryGetValue(baseLevelId, out planView))
                            {
                                if (planViewFamType != ElementId.InvalidElementId)
                                {
                                    try
                                    {
                                        planView = ViewPlan.Create(req.Doc, planViewFamType, baseLevel.Id);
                                        if (planView != null)
                                        {
                                            // The name combines the base level name and the sheet
                                            // number. Any exception from creating or naming the
                                            // view is caught below and becomes the sheet's note.
                                            planView.Name = $"FentaRel CAD Ingest — {baseLevel.Name} — {sheetRes.SheetNumber}";
                                            planViewsByLevel[baseLevelId] = planView;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        sheetRes.Note = $"Plan view create failed: {ex.Message}";
                                    }
                                }
                            }

                            if (planView != null)
                            {
                                try
                                {
                                    // Coordinates are read as inches and placed at the project
                                    // origin without orienting to the view. Near-orthogonal lines
                                    // are left uncorrected, layers are not filtered by visibility,
                                    // and colours are imported in black and white.
                                    var imp = new DWGImportOptions
                                    {
                                        Placement = ImportPlacement.Origin,
                                        OrientToView = false,
                                        AutoCorrectAlmostVHLines = false,
                                        Unit = ImportUnit.Inch,
                                        ColorMode = ImportColorMode.BlackAndWhite,
                                        VisibleLayersOnly = false
                                    };
                                    // Imports the DXF into planView only. It counts as success
                                    // only when Import returns true and also yields a valid
                                    // element id.
                                    var ok = req.Doc.Import(path, imp, planView, out var importedId);
                                    if (ok && importedId != ElementId.InvalidElementId)
                                    {
                                        sheetRes.Linked = true;
                                        sheetRes.LinkedImportId = importedId.Value;
                                        report.DxfsLinked++;
                                    }
                                    else
                                    {
                                        sheetRes.Note += " | Import returned false";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    sheetRes.Note += $" | Import: {ex.Message}";
                                }
                            }
                        }

                        // 4b. Place structural elements parsed from this sheet
                        //     into the base level.
                        if (req.PlaceElements && summary.Elements != null && summary.Elements.Count > 0)
                        {
                            // Each sheet's elements are sent with the shared resolution map and
                            // the full section height stack. Level creation is off because it was
                            // handled in step 3a. GenerateReal runs inside the open transaction,
                            // so an exception it throws rolls back the whole stitch.
                            var genReq = new StructuralModelBuilder.GenerateRequest
                            {
                                Elements = summary.Elements,
                                Doc = req.Doc,
                                DryRun = false,
                                LevelElevationsInches = sectionYs,
                                CreateMissingLevels = false, // already done above
                                Transform = null,
                                Resolutions = resolutions
                            };
                            // The builder's Placed count is recorded on the sheet and also added
                            // to the report total.
                            var genReport = builder.GenerateReal(genReq);
                            sheetRes.ElementsPlaced = genReport.Placed;
                            report.ElementsPlaced += genReport.Placed;
                        }

                        report.Sheets.Add(sheetRes);
                    }

                    // Commits only after every classified sheet has been processed.
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Undoes every document change from this run. Sheets still keeps the results
                    // recorded before the failing sheet.
                    t.RollBack();
                    report.Notes.Add($"Transaction rolled back: {ex.Message}");
                }
            }

            return report;
        }
    }
}
