/*
 * Places floor sleeves where MEP runs pass through slabs. PlaceSlabClashSleeves turns a picked
 * level into a Z band up to the next level, gathers near-vertical fabrication parts plus that
 * level's fire and smoke dampers, and hands them to PlaceSlabPenetrations. PlaceSlabPenetrations
 * resolves sleeve family symbols and collects the floors in the band. It then either projects
 * selected MEP onto the level plane, or tests each MEP against each floor by bounding box, solid
 * intersection, a crossing check and a graze threshold. It skips near-duplicate points before it
 * places, records and gangs sleeves. A SlabDamperRun is driven through ReadSlabs, TakePoints,
 * PrePass, the per-element checks, DeferredPass and Finish, and its notes end up in
 * _lastDamperNote.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        public IList<ElementId> PlaceSlabClashSleeves(
            ElementId levelId, bool replaceExisting,
            Action<int, string, string>? progress = null)
        {
            // Local helper that forwards percent, message and detail to the optional callback; it
            // does nothing when no callback is given.
            void Step(int pct, string message, string detail) => progress?.Invoke(pct, message, detail);

            Step(0, "Starting slab clash scan…", "");
            // A null or invalid id is rejected before any document lookup.
            if (levelId == null || levelId == ElementId.InvalidElementId)
                throw new InvalidOperationException("Pick a level before running slab clash scan.");

            // An id that resolves to something other than a Level also ends in the throw, because
            // the `as` cast yields null.
            Level level = _doc.GetElement(levelId) as Level
                ?? throw new InvalidOperationException("Level not found in this document.");

            double levelZ = level.ProjectElevation;
            Step(5, "Scanning fabrication parts…",
                $"Level {level.Name} at {levelZ:N2}'");

            // Top of the band: the next level up, or 12 ft above when there is none.
            double nextLevelZ = levelZ + 12d;

            // Any failure while searching levels is swallowed, leaving the 12 ft default as the
            // top of the band.
            try
            {
                // Takes the lowest level more than 1 ft above the picked one, so a near-duplicate
                // level does not shrink the band. Example: with levels at 0, 0.5 and 14, picking 0
                // gives a next level of 14.
                Level? nextLevel = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .Where(l => l.ProjectElevation > levelZ + 1d)
                    .OrderBy(l => l.ProjectElevation)
                    .FirstOrDefault();
                if (nextLevel != null)
                    nextLevelZ = nextLevel.ProjectElevation;
            }
            catch { }

            // Coarse prefilter window padded 6 ft on each side. For a level at 0 and a next level
            // at 14, parts whose box touches -6..20 survive; the exact band 0..14 is applied later
            // through minZFt and maxZFt.
            double cullLo = levelZ - 6d;
            double cullHi = nextLevelZ + 6d;

            List<Element> all = new FilteredElementCollector(_doc)
                .OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>()
                .Where(IsVerticalRiserFabPart)
                .Where(fp => BBoxIntersectsZ(fp, cullLo, cullHi))
                .Cast<Element>()
                .ToList();

            int fromFab = all.Count;

            // Plus the fire & smoke dampers of the picked level.
            HashSet<ElementId> existing = new HashSet<ElementId>(all.Select(e => e.Id));
            foreach (Element d in LevelFireDampers(levelZ, levelId, nextLevelZ))
            {
                // HashSet.Add returns false for an id already present, so only new dampers are
                // appended and passed to TakeAlong.
                if (existing.Add(d.Id))
                {
                    all.Add(d);
                    TakeAlong(d);
                }
            }

            int fromDampers = all.Count - fromFab;
            // Detail text pluralises by count, e.g. "1 fab ITM and 2 dampers near L2"; the damper
            // clause appears only when dampers were added.
            Step(15, "Vertical risers found", fromDampers > 0
                ? $"{fromFab} fab ITM{(fromFab == 1 ? "" : "s")} and {fromDampers} damper{(fromDampers == 1 ? "" : "s")} near {level.Name}"
                : $"{all.Count} fab ITM{(all.Count == 1 ? "" : "s")} near {level.Name}");

            // With nothing to sleeve, reports completion and returns an empty list without
            // touching any sleeve family.
            if (all.Count == 0)
            {
                Step(100, "Done", "No vertical fab risers found near the picked level.");
                return new List<ElementId>();
            }

            // The exact band [levelZ, nextLevelZ] is passed as minZFt/maxZFt, linked floors are
            // included, and selectionMode false sends the parts through the full per-floor clash
            // path.
            return PlaceSlabPenetrations(all, replaceExisting, progress, minZFt: levelZ, maxZFt: nextLevelZ,
                scopeLevelId: levelId, includeLinkedFloors: true, selectionMode: false);
        }

        /// <summary>
        /// A two-connector fabrication part whose connector axis is within 10° of vertical.
        /// </summary>
        private static bool IsVerticalRiserFabPart(FabricationPart fp)
        {
            try
            {
                // A null part or a missing connector collection counts as not a riser.
                if (fp?.ConnectorManager?.Connectors == null)
                    return false;

                List<Connector> connectors = fp.ConnectorManager.Connectors.Cast<Connector>().ToList();
                // Exactly two connectors are required, so tees, taps and single-ended parts are
                // excluded.
                if (connectors.Count != 2)
                    return false;

                // Direction from connector 0 to connector 1; its sign does not matter because the
                // test below uses the absolute value.
                XYZ axis = connectors[1].Origin - connectors[0].Origin;
                double length = axis.GetLength();
                // Connectors closer than 0.1 ft give no usable direction and are rejected.
                if (length < 0.1)
                    return false;

                // axis.Z / length is the cosine of the angle to vertical, and 0.98481 is cos 10°.
                // Example: axis (0.1, 0, 1) gives 1 / 1.005 = 0.995, so it is accepted; (0.3, 0,
                // 1) gives 1 / 1.044 = 0.958, so it is rejected.
                return Math.Abs(axis.Z / length) >= 0.98481;
            }
            catch
            {
                // Any exception while reading connectors counts as not a riser.
                return false;
            }
        }

        public IList<ElementId> PlaceSlabPenetrations(
            IList<Element>? mepElements = null, bool replaceExisting = false,
            Action<int, string, string>? progress = null,
            double? minZFt = null, double? maxZFt = null, ElementId? scopeLevelId = null,
            bool includeLinkedFloors = true, bool selectionMode = false, bool allowHostFallback = true)
        {
            void Step(int pct, string message, string detail) => progress?.Invoke(pct, message, detail);

            // Copies the ids taken along by a caller before the field is cleared, so this run
            // starts empty while DeleteExistingSleevesScoped still receives the caller's set.
            HashSet<ElementId> preserveTakenAlong = new HashSet<ElementId>(_takenAlong);
            _takenAlong.Clear();
            Step(0, "Starting slab-penetration placement…", "");

            // The unified family is readied first; a failed floor-family auto-load is ignored.
            EnsureUnifiedSleeveFamilyReady();
            try { TryAutoLoadFloorSleeveFamilies(); } catch { }

            // In direct-shape mode no family symbols are resolved, and the later `!direct && sym
            // == null` checks let a null symbol through.
            bool direct = UseDirectShapeSleeves;
            FamilySymbol? rdSym = null, rxSym = null, legacy = null;
            if (!direct)
            {
                // Fallback order for round: floor round symbol, first floor-round family by name,
                // unified round, then the wall round family.
                rdSym = ResolveFloorRoundSymbol()
                    ?? ResolveFirstSleeveSymbolByName("FentaRel_FloorSleeve_Round")
                    ?? ResolveUnifiedRoundSymbol()
                    ?? ResolveSleeveSymbolByName("FentaRel_WallSleeve_Round");

                rxSym = ResolveFloorSquareSymbol()
                    ?? ResolveFirstSleeveSymbolByName("FentaRel_FloorSleeve_Rect")
                    ?? ResolveUnifiedSquareSymbol()
                    ?? ResolveSleeveSymbolByName("FentaRel_WallSleeve_Rect");

                // The legacy symbol is looked up only when neither a round nor a rectangular
                // symbol was found.
                legacy = (rdSym == null && rxSym == null) ? GetSleeveSymbol() : null;
                // When nothing resolved, the legacy symbol is auto-loaded and both chains are
                // retried once.
                if (rdSym == null && rxSym == null && legacy == null)
                {
                    legacy = TryAutoLoadSleeveSymbol();
                    rdSym = rdSym
                        ?? ResolveFloorRoundSymbol()
                        ?? ResolveFirstSleeveSymbolByName("FentaRel_FloorSleeve_Round")
                        ?? ResolveUnifiedRoundSymbol()
                        ?? ResolveSleeveSymbolByName("FentaRel_WallSleeve_Round");

                    rxSym = rxSym
                        ?? ResolveFloorSquareSymbol()
                        ?? ResolveFirstSleeveSymbolByName("FentaRel_FloorSleeve_Rect")
                        ?? ResolveUnifiedSquareSymbol()
                        ?? ResolveSleeveSymbolByName("FentaRel_WallSleeve_Rect");
                }
                if (rdSym == null && rxSym == null && legacy == null)
                    throw new InvalidOperationException(
                        "No sleeve family loaded. Click \"Generate Round Sleeve\" + \"Generate Square Sleeve\" " +
                        "in the Hub Sleeves panel to load FentaRel_Sleeve_RD.rfa and FentaRel_Sleeve_SQ.rfa from the bundle.");

                // Inactive symbols are activated before use; activation failures are ignored.
                if (rdSym != null && !rdSym.IsActive) { try { rdSym.Activate(); } catch { } }
                if (rxSym != null && !rxSym.IsActive) { try { rxSym.Activate(); } catch { } }
                if (legacy != null && !legacy.IsActive) { try { legacy.Activate(); } catch { } }
            }

            FamilySymbol? hiltiFsSymbol = null;
            // The Hilti fire sleeve is used only with family symbols and the setting on; if it
            // does not resolve, round pipes fall back to the generic round symbol.
            if (!direct && _settings is { UseHiltiFireSleeveForRoundPipes: true })
            {
                try { TryAutoLoadHiltiFireSleeveFamily(null); } catch { }
                hiltiFsSymbol = ResolveFirstSleeveSymbolByName(EffectiveHiltiFireSleeveFamily);
                if (hiltiFsSymbol != null && !hiltiFsSymbol.IsActive)
                {
                    try { hiltiFsSymbol.Activate(); } catch { }
                }
            }
            try
            {
                // Binding spool parameters is best effort and cannot stop placement.
                new SpoolParameterService(_doc.Application, _doc).EnsureSpoolParametersBound();
            }
            catch { }

            // Floors are limited to the Z band when one is given.
            List<FloorEntry> floors = CollectAllFloors(includeLinkedFloors, minZFt, maxZFt);
            // Without an explicit list, every MEP curve in the document is used, combined by
            // WithDesignDampers with the document's design dampers.
            mepElements = mepElements ?? WithDesignDampers(_doc, ElementHelper.GetAllMEPCurves(_doc));
            DiagLog($"PlaceSlabPenetrations: floors={floors.Count} meps={mepElements.Count} " +
                    $"dsMode={UseDirectShapeSleeves} band={(minZFt.HasValue ? "Y" : "N")} planeFallback={selectionMode}");

            // The note is reset before the run so an early out cannot report a previous run's
            // damper text.
            _lastDamperNote = "";
            SlabDamperRun cleaner = new SlabDamperRun(this, mepElements, floors, minZFt, maxZFt, selectionMode);

            // Stops when there is no MEP, or no floor outside selection mode; selection mode can
            // still host on a synthetic level floor.
            if (mepElements.Count == 0 || (floors.Count == 0 && !selectionMode))
            {
                DiagLog("PlaceSlabPenetrations: EARLY-OUT (0 floors or 0 meps in scope) → placed 0");
                _lastDamperNote = cleaner.EarlyOut();
                Step(100, "Done", "No eligible floors or MEP candidates in scope."
                    + (_lastDamperNote.Length > 0 ? " " + _lastDamperNote : ""));
                return new List<ElementId>();
            }

            // Paired with FinishSleeveTypes on both successful returns below; the early out above
            // returns before this call.
            PrepareSleeveTypes();

            // Slabs are read before any deletion so that ReplaceRead can be handed to the scoped
            // delete.
            cleaner.ReadSlabs();

            List<SleevePt> existingSleeveTriples;
            // With replace on, scoped sleeves are deleted first and the points are collected
            // afterwards, so the duplicate check only sees sleeves that remain.
            if (replaceExisting)
            {
                DeleteExistingSleevesScoped(mepElements, minZFt, maxZFt, true,
                    cleaner.ReplaceRead, preserveTakenAlong);
                existingSleeveTriples = CollectExistingSleevePoints();
            }
            else
            {
                existingSleeveTriples = CollectExistingSleevePoints();
            }
            // The damper run receives the points before along-slab sleeves are removed from the
            // list.
            cleaner.TakePoints(existingSleeveTriples);

            // RemoveAll returns how many were dropped; these sleeves stay in the model and are
            // only left out of the duplicate check.
            int alongSlabSleeves = existingSleeveTriples.RemoveAll(IsSleeveOfRunsAlongSlab);
            if (alongSlabSleeves > 0)
                DiagLog($"PlaceSlab: {alongSlabSleeves} upright sleeve(s) on runs along the slab left out of the duplicate check");

            bool useRoundForRound = _settings.UseRoundSleeveForRoundDuct;

            // Non-round elements prefer rectangular. Round pipes (Pipe or a fabrication pipe) get
            // the Hilti sleeve when it is available, otherwise round. Round ducts get round only
            // when UseRoundForRound is on; otherwise they get rectangular.
            FamilySymbol? SymbolFor(Element mep, bool round)
            {
                if (!round)
                    return rxSym ?? rdSym ?? legacy;
                bool pipe = mep is Pipe || (mep is FabricationPart fab && fab.IsAPipe());
                if (pipe && hiltiFsSymbol != null)
                    return hiltiFsSymbol;
                if (pipe || useRoundForRound)
                    return rdSym ?? rxSym ?? legacy;
                return rxSym ?? rdSym ?? legacy;
            }

            // Split floor families are recognised by family name, ignoring case; their sleeve
            // point is moved onto a plane Z below.
            bool IsSplitFloorSymbol(FamilySymbol? s)
                => string.Equals(s?.FamilyName, SplitSleeveFamilyRoundFloor, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s?.FamilyName, SplitSleeveFamilySquareFloor, StringComparison.OrdinalIgnoreCase);

            // placed is the result list; placementKeys stops one MEP from being sleeved twice at
            // the same grid cell within this run.
            List<ElementId> placed = new List<ElementId>();
            var gangPens = new List<GangPen>();
            var placementKeys = new HashSet<string>(StringComparer.Ordinal);
            var alongSlab = new HashSet<ElementId>();

            // PrePass works on the same lists, so sleeves and points it adds are seen by the loops
            // that follow.
            cleaner.PrePass(SymbolFor, direct, existingSleeveTriples, placed, gangPens, alongSlab);

            // Selection mode needs a level Z; without minZFt it falls through to the full floor
            // scan.
            if (selectionMode && minZFt.HasValue && mepElements != null)
            {
                Step(5, "Placing selected slab sleeves…", "Projecting selected MEP to the level plane");
                int done = 0;
                // Max(1, ...) prevents division by zero, and progress runs from 5 to 95. Example:
                // 3 of 4 done gives 5 + 270 / 4 = 72.
                int selTotal = Math.Max(1, mepElements.Count);
                foreach (Element mep in mepElements)
                {
                    done++;
                    int selPct = 5 + (int)(done * 90L / selTotal);
                    Step(selPct, "Placing selected slab sleeves…", $"{done} / {selTotal} selected MEP · {placed.Count} placed");

                    // Upright elements are skipped here; the damper run handles them.
                    if (cleaner.IsUpright(mep)) continue;

                    // Null when the MEP's box lies more than 3 ft from the level plane.
                    XYZ? center = ComputeLevelPlaneSleeveCenter(mep, minZFt.Value);
                    if (center == null) continue;

                    // Runs lying along the slab are counted and logged but get no sleeve.
                    if (RunsAlongSlab(mep, out double alongAngle))
                    {
                        alongSlab.Add(mep.Id);
                        LogAlongSlab(mep, alongAngle, null);
                        continue;
                    }

                    bool round = IsRoundMEP(mep);
                    FamilySymbol? sym = SymbolFor(mep, round);
                    if (!direct && sym == null) continue;

                    // Prefers a floor at the level plane whose box contains the point in XY within
                    // 1 ft, then any floor at that plane, then a synthetic level floor if fallback
                    // is allowed.
                    FloorEntry host = FindFloorEntryNearLevelPoint(floors, center, minZFt.Value)
                        ?? (allowHostFallback ? CreateSyntheticLevelFloorEntry(minZFt.Value) : null);
                    if (host == null) continue;
                    double diameter = GetDiameter(mep);
                    XYZ sleevePoint = center;
                    if (IsSplitFloorSymbol(sym))
                        sleevePoint = new XYZ(center.X, center.Y, minZFt.Value);

                    // Skips a point within tolerance of an existing sleeve, or one whose host the
                    // damper run already serves.
                    if (IsNearAnyPoint(sleevePoint, existingSleeveTriples, mep.UniqueId, 0.5, 0.1, SlabDedupeZToleranceFt(), mep)
                        || cleaner.ServedBy(host, sleevePoint, mep))
                        continue;

                    string key = SlabSleevePlacementKey(sleevePoint, mep.UniqueId);
                    if (!placementKeys.Add(key)) continue;

                    // Selection mode always passes the level Z as the base, unlike the full scan,
                    // which passes it only for hosts without a real floor.
                    Element? sleeve = PlaceFloorSleeve(sym, host, mep, center, diameter, minZFt);
                    // When the Hilti sleeve fails to place, a generic symbol is tried once, but
                    // only if it is a different symbol.
                    if (sleeve == null && sym == hiltiFsSymbol && hiltiFsSymbol != null)
                    {
                        FamilySymbol? fallback = rdSym ?? rxSym ?? legacy;
                        if (fallback != null && fallback != hiltiFsSymbol)
                            sleeve = PlaceFloorSleeve(fallback, host, mep, center, diameter, minZFt);
                    }

                    if (sleeve != null)
                    {
                        placed.Add(sleeve.Id);
                        // The new point is appended so later MEP in the same run dedupe against
                        // it.
                        existingSleeveTriples.Add(new SleevePt { Pt = sleevePoint, ParentUid = mep.UniqueId, Id = sleeve.Id });
                        cleaner.CountOverlap(mep, sleeve, host, center);
                    }
                    else
                    {
                        // The key is released on failure so a later attempt at the same cell is
                        // not counted as a duplicate.
                        placementKeys.Remove(key);
                    }
                }

                // Deferred damper work runs only after every selected element has been handled.
                cleaner.DeferredPass();
                _lastSlabParallelCount = alongSlab.Count;
                DiagLog($"PlaceSlab selection DONE: alongSlab={alongSlab.Count} → PLACED={placed.Count}");

                string selNote = alongSlab.Count > 0
                    ? $" ({alongSlab.Count} {RunsWord(alongSlab.Count)} along the slab: no opening cut)"
                    : "";
                List<string> selNotes = cleaner.Finish();
                foreach (string n in selNotes)
                    selNote = selNote + ". " + n;
                _lastDamperNote = JoinNotes(selNotes);

                Step(100, "Done", $"{placed.Count} selected slab sleeve{(placed.Count == 1 ? "" : "s")} placed{selNote}");
                SettlePlacedShapes(placed);
                FinishSleeveTypes();
                return placed;
            }

            // The union of all floor boxes is a cheap first gate before testing each floor.
            BoundingBoxXYZ? floorsBox = UnionBBoxes(floors.Select(f => f.WorldBBox));

            int total = mepElements.Count;
            int processed = 0;
            int lastPct = -1;
            int unionGatePass = 0, floorBBoxPairs = 0, placeable = 0, grazed = 0, clear = 0, deduped = 0;
            var grazedParts = new HashSet<ElementId>();
            var clearParts = new HashSet<ElementId>();

            foreach (Element mep in mepElements)
            {
                processed++;
                // Progress spans 0 to 95 and is reported only when the whole percent changes; the
                // 95L multiply is done in long arithmetic.
                int pct = total > 0 ? (int)(processed * 95L / total) : 0;
                if (pct != lastPct)
                {
                    Step(pct, "Placing slab penetrations…",
                         $"{processed} / {total} MEP · {placed.Count} placed");
                    lastPct = pct;
                }

                if (cleaner.IsUpright(mep)) continue;

                bool round = IsRoundMEP(mep);
                FamilySymbol? sym = SymbolFor(mep, round);
                if (!direct && sym == null) continue;

                BoundingBoxXYZ? mepBox = null;
                try { mepBox = mep.get_BoundingBox(null); } catch { }
                // MEP whose box is not within 1 ft of the floors' union box is skipped without
                // further checks.
                if (!BoxesOverlap(mepBox, floorsBox, 1d)) continue;
                unionGatePass++;

                // A run along the slab is counted only if its box touches some floor; otherwise it
                // is just skipped.
                if (RunsAlongSlab(mep, out double alongAngle))
                {
                    if (floors.Any(fe => BoxesOverlap(mepBox, fe.WorldBBox, 1d)))
                    {
                        alongSlab.Add(mep.Id);
                        LogAlongSlab(mep, alongAngle, null);
                    }
                    continue;
                }

                // The MEP solid is read lazily, once, on the first floor that has a solid; if it
                // is null the floor loop stops, because no solid test can pass.
                Solid? mepSolid = null;
                bool solidRead = false;
                foreach (FloorEntry floorEntry in floors)
                {
                    if (!BoxesOverlap(mepBox, floorEntry.WorldBBox, 1d)) continue;
                    floorBBoxPairs++;

                    Solid? floorSolid = floorEntry.WorldSolid;
                    if (floorSolid == null) continue;

                    if (!solidRead)
                    {
                        solidRead = true;
                        try { mepSolid = GeometryHelper.GetSolid(mep); } catch { }
                    }
                    if (mepSolid == null) break;

                    bool intersects = false;
                    try { intersects = GeometryHelper.SolidsIntersect(mepSolid, floorSolid); }
                    catch { intersects = false; }

                    // When no center can be computed, the fallback center is tried only if the
                    // solids actually intersect.
                    XYZ? center = ComputeSlabPenetrationCenter(mep, floorEntry);
                    if (center == null)
                    {
                        if (!intersects) continue;
                        center = ComputeSlabPenetrationFallbackCenter(mep, floorEntry);
                    }
                    if (center == null) continue;

                    FloorEntry host = floorEntry;
                    // For non-flat floors LocalSlab may move the center (passed by ref) and pick a
                    // local host, or find that the run lies along the slab there.
                    if (!floorEntry.IsFlat)
                    {
                        FloorEntry? local = LocalSlab(mep, floorEntry, ref center, out bool runsAlong, out double localAngle);
                        if (runsAlong)
                        {
                            alongSlab.Add(mep.Id);
                            LogAlongSlab(mep, localAngle, floorEntry);
                            // This moves on to the next floor; alongSlab is a set, so the MEP is
                            // counted once.
                            continue;
                        }
                        if (local != null)
                            host = local;
                    }

                    // Without a solid intersection, crossing must be proven another way. Dampers
                    // only need their center inside the floor box in XY within 1 ft; other MEP use
                    // CrossesSlabAt.
                    if (!intersects)
                    {
                        string reason;
                        bool crosses;
                        if (IsFireSmokeDamper(mep))
                        {
                            crosses = PointInsideBBoxXY(center, floorEntry.WorldBBox, 1d);
                            reason = "a damper outside the slab's bounds";
                        }
                        else
                        {
                            crosses = CrossesSlabAt(mep, floorEntry, center, out reason, out double spanBottom, out double spanTop);
                            // For an unrefined sloped host, the host is narrowed to the crossed
                            // span and the center is set midway. Example: a span of 10.0..10.5
                            // puts the center at Z 10.25.
                            if (crosses && ReferenceEquals(host, floorEntry) && !floorEntry.IsFlat && spanTop > spanBottom)
                            {
                                host = floorEntry.WithSpan(spanBottom, spanTop);
                                center = new XYZ(center.X, center.Y, (spanBottom + spanTop) / 2d);
                            }
                        }
                        if (!crosses)
                        {
                            clear++;
                            clearParts.Add(mep.Id);
                            DiagLog($"PlaceSlab CLEAR skip: mep={mep.Id} floor={FloorRef(floorEntry)}: {reason}");
                            continue;
                        }
                    }

                    // Graze filter: the Z overlap depth is compared with a fraction of the span.
                    // The span is the MEP's own height when it is shorter than the slab and
                    // CrossesWithEveryEnd holds, otherwise the slab thickness. Example: slab 0.5
                    // ft, fraction 0.5, depth 0.2 ft is below 0.25, so it is skipped as grazing.
                    if (intersects && _settings != null && _settings.SlabMinPenetrationFraction > 0d)
                    {
                        // A thickness near zero is replaced by the distance between top and
                        // bottom.
                        double slabThickness = host.Thickness > 0.001 ? host.Thickness : Math.Abs(host.TopZ - host.BottomZ);
                        double depth = SolidOverlapDepthZ(mepSolid, floorSolid);
                        double extent = SolidExtentZ(mepSolid);
                        double span = extent > 0.001 && extent < slabThickness && CrossesWithEveryEnd(mep) ? extent : slabThickness;
                        // The skip applies only when depth is not negative.
                        if (depth >= 0d && span > 0.001 && depth < span * _settings.SlabMinPenetrationFraction)
                        {
                            grazed++;
                            grazedParts.Add(mep.Id);
                            DiagLog($"PlaceSlab GRAZE skip: mep={mep.Id} floor={FloorRef(floorEntry)} " +
                                    $"depth={depth * 12d:F2}\" span={span * 12d:F2}\" " +
                                    $"slab={slabThickness * 12d:F2}\" ({depth / span:P0})");
                            continue;
                        }
                    }

                    placeable++;
                    double diameter = GetDiameter(mep);
                    XYZ sleevePoint = center;
                    // Split floor families sit at the host top rather than at the penetration
                    // center.
                    if (IsSplitFloorSymbol(sym))
                        sleevePoint = new XYZ(center.X, center.Y, host.TopZ);

                    if (IsNearAnyPoint(sleevePoint, existingSleeveTriples, mep.UniqueId, 0.5, 0.1, SlabDedupeZToleranceFt(), mep))
                    {
                        deduped++;
                        continue;
                    }
                    if (cleaner.ServedBy(host, sleevePoint, mep))
                    {
                        deduped++;
                        continue;
                    }

                    string key = SlabSleevePlacementKey(sleevePoint, mep.UniqueId);
                    if (!placementKeys.Add(key))
                    {
                        deduped++;
                        continue;
                    }

                    // A base Z is passed only when the host has no real floor element, i.e. a
                    // synthetic level entry.
                    double? baseZ = host.Floor != null ? null : minZFt;
                    Element? sleeve = PlaceFloorSleeve(sym, host, mep, center, diameter, baseZ);
                    if (sleeve == null && sym == hiltiFsSymbol && hiltiFsSymbol != null)
                    {
                        FamilySymbol? fallback = rdSym ?? rxSym ?? legacy;
                        if (fallback != null && fallback != hiltiFsSymbol)
                            sleeve = PlaceFloorSleeve(fallback, host, mep, center, diameter, baseZ);
                    }

                    if (sleeve != null)
                    {
                        placed.Add(sleeve.Id);
                        existingSleeveTriples.Add(new SleevePt { Pt = sleevePoint, ParentUid = mep.UniqueId, Floor = true, Id = sleeve.Id });
                        // Recorded with a vertical axis so GangPipeSleevesIntoBoxes can later
                        // merge neighbouring pipe sleeves.
                        RecordGangPen(gangPens, sleeve, mep, XYZ.BasisZ, null, null);
                        cleaner.CountOverlap(mep, sleeve, host, center);
                    }
                    else
                    {
                        placementKeys.Remove(key);
                    }
                }
            }

            cleaner.DeferredPass();
            DiagLog($"PlaceSlab loop DONE: unionGatePass={unionGatePass} alongSlab={alongSlab.Count} floorBBoxPairs={floorBBoxPairs} " +
                    $"clear={clear} (parts {clearParts.Count}) placeablePairs={placeable} " +
                    $"grazed={grazed} (parts {grazedParts.Count}) deduped={deduped} → PLACED={placed.Count}");
            // Counts are kept in fields for readers after the run.
            _lastSlabGrazeCount = grazed;
            _lastSlabParallelCount = alongSlab.Count;

            // Ganging runs after all single sleeves exist and may alter the placed list.
            GangPipeSleevesIntoBoxes(gangPens, placed);

            string note = "";
            // The note counts distinct parts, not MEP-floor pairs, for grazing and clear.
            if (alongSlab.Count > 0 || grazedParts.Count > 0 || clearParts.Count > 0)
                note = $" ({alongSlab.Count} {RunsWord(alongSlab.Count)} along the slab, {grazedParts.Count} grazing, {clearParts.Count} clear of the slab: no opening cut)";
            List<string> damperNotes = cleaner.Finish();
            foreach (string n in damperNotes)
                note = note + ". " + n;
            _lastDamperNote = JoinNotes(damperNotes);

            Step(100, "Done", $"{placed.Count} slab penetration{(placed.Count == 1 ? "" : "s")} placed{note}");
            SettlePlacedShapes(placed);
            FinishSleeveTypes();
            return placed;
        }

        /// <summary>
        /// Regenerates once when a placed direct-shape sleeve has no bounding box yet.
        /// </summary>
        private void SettlePlacedShapes(List<ElementId> placed)
        {
            // A null or empty list needs no settling.
            if (placed == null || placed.Count == 0)
                return;

            bool needsRegen = false;
            foreach (ElementId id in placed)
            {
                try
                {
                    // The first direct shape without a bounding box is enough to trigger one
                    // regeneration.
                    if (_doc.GetElement(id) is DirectShape ds && ds.get_BoundingBox(null) == null)
                    {
                        needsRegen = true;
                        break;
                    }
                }
                catch { }
            }
            if (!needsRegen)
                return;

            try
            {
                _doc.Regenerate();
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // A regeneration failure is rethrown to the caller; any other exception is only
                // logged.
                throw;
            }
            catch (Exception ex)
            {
                DiagLog("Placed sleeves: regenerate failed: " + ex.Message);
            }
        }

        private static string SlabSleevePlacementKey(XYZ p, string parentUid)
        {
            // A null point yields an empty key, so all null points share one key.
            if (p == null)
                return "";
            // Coordinates are snapped to a 0.25 ft (3 in) grid with Math.Round, which rounds
            // halves to even. Example: X 10.37 gives 41.48, so 41; X 10.38 gives 41.52, so 42.
            // Points only match when they fall in the same cell.
            long x = (long)Math.Round(p.X / 0.25);
            long y = (long)Math.Round(p.Y / 0.25);
            long z = (long)Math.Round(p.Z / 0.25);
            return parentUid + "|" + x.ToString() + ":" + y.ToString() + ":" + z.ToString();
        }

        private static XYZ? ComputeLevelPlaneSleeveCenter(Element mep, double levelZ)
        {
            if (mep == null)
                return null;

            try
            {
                BoundingBoxXYZ? bb = mep.get_BoundingBox(null);
                // Elements whose box lies more than 3 ft above or below the level give no center;
                // a failed box read is ignored.
                if (bb != null && (bb.Max.Z < levelZ - 3d || bb.Min.Z > levelZ + 3d))
                    return null;
            }
            catch { }

            try
            {
                // For a curve, the point at levelZ is interpolated, with t clamped so a level
                // beyond the curve's ends uses the nearer endpoint. Example: Z 8 to 12 at level 10
                // gives t 0.5; level 14 gives t 1.5, clamped to 1.
                if (mep.Location is LocationCurve lc && lc.Curve != null)
                {
                    Curve curve = lc.Curve;
                    XYZ start = curve.GetEndPoint(0);
                    XYZ end = curve.GetEndPoint(1);
                    double dz = end.Z - start.Z;
                    if (Math.Abs(dz) > 1e-06)
                    {
                        double t = (levelZ - start.Z) / dz;
                        t = Math.Max(0d, Math.Min(1d, t));
                        return new XYZ(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t, levelZ);
                    }
                    // A level curve (dz within 1e-06) uses its XY midpoint.
                    return new XYZ((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5, levelZ);
                }
            }
            catch { }

            try
            {
                // Elements without a location curve use their bounding box center in XY.
                BoundingBoxXYZ? bb = mep.get_BoundingBox(null);
                if (bb != null)
                {
                    XYZ mid = (bb.Min + bb.Max) * 0.5;
                    return new XYZ(mid.X, mid.Y, levelZ);
                }
            }
            catch { }

            return null;
        }

        private static FloorEntry? FindFloorEntryNearLevelPoint(IEnumerable<FloorEntry> floors, XYZ center, double levelZ)
        {
            if (floors == null || center == null)
                return null;

            FloorEntry? first = null;
            foreach (FloorEntry entry in floors)
            {
                // Only floors at the selected level plane qualify. The first one containing the
                // point in XY within 1 ft wins; otherwise the first qualifying floor is returned,
                // or null if none qualify.
                if (!IsFloorAtSelectedLevelPlane(entry, levelZ))
                    continue;
                if (first == null)
                    first = entry;
                if (PointInsideBBoxXY(center, entry.WorldBBox, 1d))
                    return entry;
            }
            return first;
        }
    }
}
