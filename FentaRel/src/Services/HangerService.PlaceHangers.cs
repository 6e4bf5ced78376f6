/*
 * Places supports on the selected MEP hosts in one pass, keeping or discarding the work of each
 * connected run as a whole. Candidates are filtered first: insulation wrappers, fabrication
 * fittings, already supported hosts and hosts with damaged shared supports are dropped. The rest
 * are grouped by the run plan into connected runs. Each run is placed inside its own
 * sub-transaction by one of two paths: a premeasured solid catalog path, or a per-host loop that
 * resolves a rule, computes stations, moves them past exclusion zones and places a fabrication
 * hanger, solid support or family instance. Gap filling, alternate spacing and a final spacing
 * check then decide whether the run commits or rolls back. Per-call tallies, caches and
 * `LastPlacementReport` are class fields reset at the start; on cancel or rollback they are
 * restored to the run's starting values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using FentaRel.Models;
using FentaRel.Services.Hangers;

namespace FentaRel.Services
{
    /// <summary>
    /// Hanger placement service:
    ///   - For each selected MEP element, look up the matching HangerRule from config.
    ///   - Compute hanger positions along the element at the rule's MaxSpanFeet spacing.
    ///   - Place a fabrication hanger, a solid catalog support or a hanger family at each position.
    /// </summary>
    public partial class HangerService
    {
        /// <summary>
        /// Returns the number of supports kept across committed runs. It returns 0 early when
        /// existing supports cannot be inspected, when no placeable host remains, or when refreshed
        /// catalog supports already cover the run.
        /// </summary>
        public int PlaceHangers(IList<Element> elements)
        {
            // The trace session, operation timing and solid measurement pass are opened for the
            // whole call, so each early return and any exception leaving the method closes all
            // three.
            using (var trace = HangerTrace.StartSession(elements?.Count ?? 0))
            using (var operationTiming = new HangerOperationTiming(elements?.Count ?? 0))
            using (var solidMeasurement = SolidHangerMeasurementPass.Begin(_doc))
            {
            // A fresh report per call: failures, notes and counts from a previous call never carry
            // over.
            LastPlacementReport = new HangerPlacementReport();
            // Taken before anything is changed, so `AddNewHangerLayoutPoints` at the end can tell
            // the new layout hangers from those already there.
            var layoutBeforePlacement = SnapshotLayoutHangers();
            // These fields are tallies for this call only. The run loop below increments several
            // of them, and a run that is not kept restores some of them to their values at the
            // start of that run.
            _linkedFabNudgedHangers = 0;
            _linkedFabSkippedHangers = 0;
            _wallSkippedHangers = 0;
            _clashSkippedHangers = 0;
            _branchSkippedHangers = 0;
            _hostMepSkippedHangers = 0;
            _rescueKeptUnverified = 0;
            _linkedFabRescuedHangers = 0;
            _linkedFabStretchedHangers = 0;
            _buttonCache.Clear();          // fresh service/button lookup for this run
            _fabConfigCache = null;        // fresh Fabrication Config lookup for this run
            // The out count reports insulation and lining wrappers that `GetPlacementHosts` set
            // aside, so the note below can tell the user to select the underlying pipe or duct.
            int skippedInsulated = 0;
            var candidates = GetPlacementHosts(elements, out skippedInsulated);
            if (skippedInsulated > 0)
                LastPlacementReport.Notes.Add(
                    $"Skipped {skippedInsulated} insulation/lining wrapper(s); select the underlying pipe or duct to place its supports.");
            // `RemoveAll` returns how many fittings it dropped. They leave the candidate list
            // before existing supports are read, so fittings are never reported as already
            // supported or damaged.
            int skippedFittings = candidates.RemoveAll(IsKnownFabricationFitting);
            if (skippedFittings > 0)
                LastPlacementReport.Notes.Add(
                    $"Skipped {skippedFittings} fabrication fitting(s); ordinary hangers are placed on straight pipe or duct, not couplings or other fittings.");

            // The flag decides both how existing supports are read and whether the ordinary run
            // plan can be built before that read.
            bool wholeRunPass = _cfg.SpaceByWholeRun;
            ResetWholeRunPass();
            // Without whole-run spacing or a catalog reconcile, the ordinary run plan is built
            // before the existing supports are read.
            FentaRel.Services.Hangers.HangerRunLayout.Plan runPlan =
                !wholeRunPass && _catalogRetainedStations == null
                    ? BuildOrdinaryRunPlan(candidates, null, false, null, false)
                    : null;
            // Both sets hold host element id values (`Id.Value`). Together they split the
            // candidates into already supported, damaged and placeable hosts.
            HashSet<long> supported, damagedSupports;
            try
            {
                // Three readers: the whole-run reader when whole-run spacing is on, the plain
                // ownership index otherwise, and its catalog-reconcile variant when retained
                // catalog stations exist.
                supported = wholeRunPass
                    ? ReadWholeRunSupports(out damagedSupports)
                    : _catalogRetainedStations == null
                        ? HangerOwnershipIndex.Read(_doc, out damagedSupports)
                        : HangerOwnershipIndex.ReadForCatalogReconcile(
                            _doc, out damagedSupports);
            }
            catch (RegenerationFailedException)
            {
                // A regeneration failure is passed on unchanged, so it reaches the caller instead
                // of becoming an ordinary report failure.
                throw;
            }
            catch (Exception supportInspectionEx)
            {
                // Any other inspection error fails the whole call with no host attached
                // (`InvalidElementId`). Nothing has been placed at this point, so the count
                // returned is 0.
                LastPlacementReport.Fail(ElementId.InvalidElementId,
                    "Existing support relationships could not be inspected: " +
                    supportInspectionEx.Message);
                var failureCount = 0;
                return failureCount;
            }
            // Supported hosts are recorded in the report and are not placed again. Their existing
            // spacing is not checked, as the note below says.
            foreach (var host in candidates.Where(e => supported.Contains(e.Id.Value)))
                LastPlacementReport.AlreadySupported(host.Id);
            if (LastPlacementReport.AlreadySupportedIds.Count > 0)
                LastPlacementReport.Notes.Add("Existing supports were preserved; their spacing and condition were not revalidated.");
            // A host whose shared support has damaged membership is failed and excluded, so no
            // second support is stacked on it.
            foreach (var host in candidates.Where(e => damagedSupports.Contains(e.Id.Value)))
                LastPlacementReport.Fail(host.Id, "An existing shared support has damaged or incomplete membership. Review it before placing another support.");
            // Only hosts without an existing or damaged support are placed.
            elements = candidates
                .Where(e => !supported.Contains(e.Id.Value) && !damagedSupports.Contains(e.Id.Value))
                .ToList();
            // When every candidate was filtered out, nothing is placed. The report still carries
            // the notes and failures gathered so far.
            if (elements.Count == 0) return 0;
            // Built here only when it was deferred, which happens for whole-run spacing or catalog
            // reconcile. It is then built from the filtered hosts alone.
            runPlan ??= BuildOrdinaryRunPlan(elements, null, false, null, false);
            // A whole-run plan is reported now unless Line Up is on. In that case a preview plan
            // is built further down and reported there. Elbow holders are taken from whichever
            // plan ends up in use.
            if (runPlan.WholeRun)
            {
                if (!LinesUp) ReportWholeRunPlan(runPlan, elements);
                _elbowHolders = runPlan.ElbowHolders;
            }
            // Catalog reconcile shortcut: every planned host has an empty station list and the
            // plan reports no failures, so the retained supports already cover the run. For
            // example, two hosts each mapped to zero new stations end the call with 0 and this
            // note.
            if (_catalogRetainedStations is { Count: > 0 }
                && runPlan.Offsets.Count > 0 && runPlan.Failures.Count == 0
                && runPlan.Offsets.Values.All(stations => stations.Count == 0))
            {
                LastPlacementReport.Notes.Add(
                    "Existing catalog supports were refreshed and cover the current run; no additions were needed.");
                var unchangedCount = 0;
                return unchangedCount;
            }
            // Station lists are copied into new lists, so stations recorded during this call never
            // change `_catalogRetainedStations`. Entries are keyed by host id value. Hosts of a
            // run that is not kept have their entries removed.
            _placedRunStations = _catalogRetainedStations is null
                ? new Dictionary<long, List<FentaRel.Services.Hangers.HangerRunLayout.Point>>()
                : _catalogRetainedStations.ToDictionary(
                    p => p.Key, p => new List<FentaRel.Services.Hangers.HangerRunLayout.Point>(p.Value));

            // One 3D view serves both rod length measurement and solid support placement for the
            // whole call.
            View3D  default3d = GetDefault3DView();
            int placedCount = 0;
            // Shared by every host in the call, so each rule's family symbol is resolved once.
            // Keys compare without regard to case.
            var decisionCache = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            _hangerLocationCache = new List<XYZ>();   // locations already occupied by FentaRel hangers

            // Wall avoidance: cache the walls once (host + links).
            _wallCheck = _cfg.AvoidWalls ? WallAvoidanceChecker.Build(_doc) : null;
            if (_wallCheck != null)
                HangerTrace.Log($"AvoidWalls: cached {_wallCheck.WallCount} wall(s) (host + links)");

            // Times the rod, beam, alternate spacing and line-up resets together with the MEP
            // checker build; the elapsed time appears in the log line below.
            var cacheSw = Stopwatch.StartNew();
            ResetRodClearance();
            StartBeamClearance();
            ResetAlternateSpacing();
            ResetLineUp();
            // One cache of host and linked MEP spans the whole pass. Built once — not per element.
            _linkedFabCheck = _cfg.AvoidLinkedFab || _cfg.AvoidHostMep
                ? LinkedFabAvoidanceChecker.Build(_doc, _cfg.AvoidHostMep, _cfg.AvoidLinkedFab)
                : null;
            cacheSw.Stop();
            if (_linkedFabCheck != null)
                HangerTrace.Log($"Avoid MEP: cached {_linkedFabCheck.HostCount} host + {_linkedFabCheck.LinkCount} linked element(s) in {cacheSw.ElapsedMilliseconds} ms " +
                                $"(host={_cfg.AvoidHostMep}, links={_cfg.AvoidLinkedFab})");

            // Line Up Hangers: plan the whole-run alignment before the runs are placed.
            if (LinesUp && runPlan.WholeRun)
            {
                // The preview plan replaces the current plan only when it is still a whole-run
                // plan. Otherwise the earlier plan is kept, and it is reported either way.
                var previewPlan = BuildOrdinaryRunPlan(
                    elements, null, true, null, true);
                if (previewPlan?.WholeRun == true) runPlan = previewPlan;
                ReportWholeRunPlan(runPlan, elements);
                _elbowHolders = runPlan.ElbowHolders;
            }

            // Group the hosts by the first member of their connected run.
            var groups = elements
                .GroupBy(e => runPlan.RunMembers.TryGetValue(e.Id.Value, out var members) ? members[0] : e.Id.Value)
                .OrderBy(g => g.Key);

            // Cancellable: a batch of runs stops between runs, and what the current run had
            // placed is rolled back with it; the summary says so.
            int runsTotal = groups.Count();
            // Progress may be null, and every use below goes through `?.`.
            var progress = BeginProgress(runsTotal);
            int runsDone = 0;
            bool cancelled = false;
            try
            {
            // Every run is premeasured before any run is placed, so measurement sees the model as
            // it stood before this pass.
            var runsToPremeasure = groups.Select(group => (IList<Element>)group.ToList()).ToList();
            PremeasureSolidRuns(runsToPremeasure, runPlan, default3d);
            foreach (var group in groups)
            {
                // Progress is reported at the start of each run, before the cancel check. The
                // counts shown are therefore those of finished runs.
                progress?.Report(runsDone, placedCount);
                if (CancelRequested) { cancelled = true; break; }   // between runs; no half-placed supports

                // Snapshots of the running count, the failure count and the rescue/nudge/stretch
                // tallies. The cancel and rollback blocks after the try restore these values.
                var runHosts = group.ToList();
                var placementPlan = runPlan;
                int runPlacedStart = placedCount;
                int runFailureStart = LastPlacementReport.Failures.Count;
                int runNudgeStart = _linkedFabNudgedHangers;
                int runSolidStretchStart = _linkedFabStretchedHangers;
                int runRescueStart = _linkedFabRescuedHangers;
                int runKeptUnverifiedStart = _rescueKeptUnverified;
                bool runCommitted = false;

                // Cleanup, placement and verification of a connected run are one atomic step:
                // if any step fails, the sub-transaction rolls back everything the run changed.
                using var runTransaction = new SubTransaction(_doc);
                runTransaction.Start();
                // Set only by the measured solid run path. It is disposed on every way out of the
                // try.
                SolidCatalogHangerService.MeasurementBatch runMeasurement = null;
                try
                {
                    // The ids of this group's hosts, used to check that a host's whole planned run
                    // is selected before replanning around obstructions.
                    var eligibleRunIds = new HashSet<long>(
                        runHosts.Select(host => host.Id.Value));
                    // Obstruction-aware replanning runs when Line Up is off, or when a host of
                    // this run failed in the plan. It needs an active wall, MEP or framing
                    // checker. Every host's planned run members must also lie inside this group.
                    // If the replan returns null, the shared plan is kept.
                    if (!LinesUp || runHosts.Any(host => runPlan.Failures.ContainsKey(host.Id.Value)))
                    {
                        bool needsObstructionPlan = _wallCheck != null || _linkedFabCheck != null || _framingCheck != null;
                        if (needsObstructionPlan &&
                            runHosts.All(host => runPlan.RunMembers.TryGetValue(host.Id.Value, out var ids)
                                && ids.All(eligibleRunIds.Contains)))
                        {
                            placementPlan = BuildOrdinaryRunPlan(
                                runHosts, null, true, LinesUp ? _placedRunStations : null, false)
                                ?? runPlan;
                        }
                    }
                    int runSubTransactionCount;
                    // When the measured solid path handles the run, its out count is added to
                    // `placedCount` and the per-host loop below does not run.
                    if (TryPlaceMeasuredSolidRun(runHosts, placementPlan, default3d, out runMeasurement, out runSubTransactionCount))
                    {
                        placedCount += runSubTransactionCount;
                    }
                    else foreach (var elem in runHosts)   // occupied locations for this specific run
                {
                    // Reset for each host: it is seeded with the retained catalog stations of this
                    // host or starts empty. Nearby-hanger checks therefore see only this host's
                    // positions.
                    _hangerLocationCache = _catalogRetainedStations != null
                        && _catalogRetainedStations.TryGetValue(elem.Id.Value, out var retainedStations)
                        ? retainedStations.Select(
                            p => new XYZ(p.X, p.Y, p.Z)).ToList()
                        : new List<XYZ>();
                    // Cleared per host, so the completeness failure at the end of the loop reports
                    // only a reason raised for this host.
                    _lastPlacementFailure = null;

                    // Convert element to LocationCurve
                    if (IsUnderground(elem)) continue;
                    if (elem.Location is not LocationCurve lc)
                    {
                        LastPlacementReport.Fail(elem.Id, "The selected element has no linear location curve.");
                        continue;
                    }
                    // Only a straight `Line` location passes. Arcs and other curves fail this
                    // host.
                    if (lc.Curve is not Line hangerLine)
                    {
                        LastPlacementReport.Fail(elem.Id, "Only straight parts can receive an ordinary hanger layout.");
                        continue;
                    }
                    // A fabrication part must also report itself as straight. Other fabrication
                    // parts fail as run boundaries.
                    if (elem is FabricationPart fabricationPart && !fabricationPart.IsAStraight())
                    {
                        LastPlacementReport.Fail(elem.Id, "Select straight fabrication parts; fittings are run boundaries, not ordinary hanger hosts.");
                        continue;
                    }
                    // Failures the plan recorded for this host are copied to the report, and the
                    // host is not placed.
                    if (placementPlan.Failures.TryGetValue(elem.Id.Value, out var runFailure))
                    {
                        LastPlacementReport.Fail(elem.Id, runFailure);
                        continue;
                    }

                    // MEP avoidance: scope the cached boxes to this element's bounds plus a
                    // vertical look-ahead, once per element.
                    if (_linkedFabCheck != null)
                    {
                        // The element's own geometry is excluded so it never clashes with itself.
                        var selfIds = BuildSelfExclusionIds(elem);
                        BoundingBoxXYZ elemBounds = null;
                        // Any exception from the bounding box read is swallowed and leaves the
                        // bounds null. With avoidance enabled, such a host fails instead of being
                        // placed without a coordination check.
                        try { elemBounds = elem.get_BoundingBox(null); } catch { }
                        if (elemBounds == null)
                        {
                            LastPlacementReport.Fail(elem.Id,
                                "The host bounds are unavailable, so enabled pipe/duct coordination could not be checked. Existing supports were preserved.");
                            continue;
                        }
                        // The look-ahead is the maximum rod length plus 3 ft. For example,
                        // `MaxRodLengthFeet` = 4 scopes boxes up to 7 ft beyond the host bounds.
                        double lookAhead = _cfg.MaxRodLengthFeet + 2.0 + 1.0;
                        // `_scoped` holds the boxes that the zone queries below read for this
                        // host.
                        _scoped = elemBounds != null
                            ? _linkedFabCheck.ScopeTo(elemBounds, lookAhead, selfIds) : null;
                        HangerTrace.Log($"  scope {elem.Id}: {_scoped?.Count ?? 0} box(es) " +
                                        $"({_scoped?.HostCount ?? 0} host), excluded {selfIds.Length} id(s)");
                    }
                    else _scoped = null;

                    // ── Resolve rule via IHangerConfigService ──────────────────────────
                    string category = GetMEPCategory(elem);
                    // These five values are the lookup key for the rule. The solid catalog size is
                    // nullable, and 0 is treated below as a failed fabrication read.
                    double sizeInches = GetSizeInches(elem);
                    double? solidNominalSizeInches = GetSolidCatalogNominalSizeInches(elem);
                    string system   = GetSystemName(elem);
                    string shape    = GetMEPShape(elem);

                    // Looked up before the riser branch. A catalog rule on a host whose direction
                    // has |Z| above 0.00001 fails here and never reaches riser clamp placement.
                    var earlyRule = _cfg.GetRule(category, sizeInches, system, shape, solidNominalSizeInches);
                    bool earlyCatalog = earlyRule?.UsesSolidCatalog == true;
                    // The solid catalog supports horizontal pipe only.
                    if (earlyCatalog && Math.Abs(((Line)lc.Curve).Direction.Z) > 0.00001)
                    {
                        LastPlacementReport.Fail(elem.Id,
                            "The solid clevis catalog currently supports horizontal pipe; select a dedicated sloped/riser support.");
                        continue;
                    }

                    // Riser branch: a vertical pipe run gets riser clamps instead of hangers.
                    var riserLocCurve  = lc.Curve as Line;
                    // A pipe riser receives riser clamps, which are added to the count. It never
                    // receives ordinary hangers, and zero clamps counts as a failure.
                    if (_cfg.AutoPlaceRiserClampsEnabled
                        && category == "Pipe"
                        && IsRiser(riserLocCurve, _cfg.RiserVerticalityThreshold))
                    {
                        int riserCount = PlaceRiserClamps(elem, riserLocCurve, sizeInches);
                        placedCount += riserCount;
                        if (riserCount == 0)
                            LastPlacementReport.Fail(elem.Id,
                                "No compatible riser clamp could be placed at a level crossing.");
                        continue;
                    }

                    // The lookup uses the same arguments as the early lookup. This result drives
                    // the rest of the host's placement.
                    var rule       = _cfg.GetRule(category, sizeInches, system, shape, solidNominalSizeInches);
                    var support    = rule?.ResolveSupport();
                    bool useSolidCatalog = rule?.UsesSolidCatalog == true;

                    // Diagnostic: log each element's category, size, system, shape and the
                    // rule that matched (if any).
                    {
                        // One log line per host holds the lookup key and either the matched rule
                        // with its resolved service and button, or NO RULE.
                        string entry =
                            $"elem={elem.Id.Value} cat={category} size={sizeInches:F1}\" shape={shape} sys=\"{system}\" ";
                        string decision = rule != null
                            ? $"→ rule cat=\"{rule.Category}\" min={rule.MinSizeInches} " +
                              $"max={rule.MaxSizeInches} src={rule.HangerSource} " +
                              $"svc=\"{support?.ServiceName}\" btn=\"{support?.ButtonName}\""
                            : "→ NO RULE matched";
                        HangerTrace.Log(entry + decision);

                        if (rule == null)
                        {
                            // Report the fabrication part's own read failure where there is one.
                            string reason = "No hanger rule matches this service, size and shape.";
                            // For a fabrication part whose catalog size came back as 0, the part
                            // is read again. Any error message replaces the generic reason, while
                            // a regeneration failure still propagates.
                            if (elem is FabricationPart invalidPart && solidNominalSizeInches == 0)
                            {
                                try { SolidHangerHost.ReadFabrication(invalidPart); }
                                catch (RegenerationFailedException) { throw; }
                                catch (Exception ex) { reason = ex.Message; }
                            }
                            LastPlacementReport.Fail(elem.Id, reason);
                        }
                    }

                    if (rule == null)
                    {
                        continue;
                    }

                    // Catalog rules on anything outside the `Pipe` category fail here.
                    if (rule.UsesSolidCatalog && category != "Pipe")
                    {
                        LastPlacementReport.Fail(elem.Id, "Solid clevis catalog rules currently support horizontal pipe only.");
                        continue;
                    }
                    // The source is compared to "RFA" ignoring case. Any other source is treated
                    // as fabrication unless the rule uses the solid catalog.
                    bool isRfa = string.Equals(rule.HangerSource, "RFA", StringComparison.OrdinalIgnoreCase);

                    // Fabrication rules resolve their saved hanger button; no fallback.
                    var fabButton = isRfa || useSolidCatalog ? null : TryGetHangerButton(rule, system);
                    bool useFabrication = fabButton != null;
                    // A fabrication rule whose button did not resolve fails; nothing falls back to
                    // a family.
                    if (!isRfa && !useFabrication && !useSolidCatalog)
                    {
                        HangerTrace.Log("   SKIPPED — fab hanger button unresolved (service/button missing in the current database?); RFA fallback disabled");
                        LastPlacementReport.Fail(elem.Id,
                            "The saved hanger button is unavailable or ambiguous in its loaded service.");
                        continue;
                    }
                    // RFA rules are refused on duct and pipe hosts.
                    if (isRfa && IsDuctOrPipeHost(elem))
                    {
                        HangerTrace.Log("   SKIPPED — RFA hanger rules are disabled for ductwork/pipework hosts");
                        LastPlacementReport.Fail(elem.Id,
                            "RFA hanger rules are disabled for ductwork and pipework; select a compatible loaded fabrication support.");
                        continue;
                    }
                    // A fabrication button can only be hosted on a `FabricationPart`. Native pipes
                    // and ducts fail.
                    if (useFabrication && elem is not FabricationPart)
                    {
                        LastPlacementReport.Fail(elem.Id,
                            "Native Revit pipes/ducts cannot host this fabrication hanger. Convert the host or use a supported native support workflow.");
                        continue;
                    }

                    // A family symbol is resolved only on the RFA path, through the shared
                    // decision cache.
                    var hangerSymbol = useFabrication || useSolidCatalog ? null : GetSymbolForRule(rule, decisionCache);
                    HangerTrace.Log($"   isRfa={isRfa} fabBtn={(fabButton == null ? "null" : "FOUND")} " +
                                    $"symbol={(hangerSymbol == null ? "null" : hangerSymbol.Family?.Name)} " +
                                    $"useFab={useFabrication}");
                    if (hangerSymbol == null && !useFabrication && !useSolidCatalog)
                    {
                        HangerTrace.Log($"   SKIPPED — no fab button and no family symbol");
                        LastPlacementReport.Fail(elem.Id,
                            "The selected hanger family or fabrication support is unavailable.");
                        continue;
                    }
                    // Revit requires a family symbol to be active before instances of it are
                    // created.
                    if (hangerSymbol != null && !hangerSymbol.IsActive) hangerSymbol.Activate();

                    // ── Compute hanger positions along the line ────────────────────────
                    double maxSpanFeet = rule.MaxSpanFeet;
                    double lineLen     = hangerLine.Length;

                    // Use the run plan's stations when it has them; otherwise space this host on its own.
                    var offsets = placementPlan.Offsets.TryGetValue(elem.Id.Value, out var plannedOffsets)
                        ? plannedOffsets
                        : ComputeHangerOffsets(lineLen, maxSpanFeet, 0.5);

                    // A host with no stations is left alone, before the completeness check, so it
                    // adds no failure.
                    if (offsets.Count == 0) continue;

                    // Alternate-joint skipping: decide whether this pipe is one of the
                    // even-numbered interior sticks in its chain.
                    ChainPosition chainPos = !placementPlan.Offsets.ContainsKey(elem.Id.Value) && _cfg.SkipAlternateJoints && offsets.Count > 1
                        ? ComputeChainPosition(elem, hangerLine)
                        : null;
                    if (chainPos != null)
                        HangerTrace.Log($"   SkipAlternateJoints: chain idx {chainPos.Index + 1}/{chainPos.ChainLength}, " +
                                        $"startJoint=#{chainPos.StartJointNumber} endJoint=#{chainPos.EndJointNumber} " +
                                        $"(even-numbered interior joints skip their hangers)");

                    // "Avoid Branch Pipes at Hangers": one host-relative map of mid-run branch
                    // connections over the whole host.
                    int placedForElement = 0;
                    // Zones are (start, end) distance pairs in feet along the host, as the log
                    // format shows.
                    var branchZones = _cfg.AvoidBranchConnections
                        ? BuildBranchExclusionZones(elem, hangerLine) : null;
                    if (branchZones != null && branchZones.Count > 0)
                        HangerTrace.Log($"   AvoidBranches: {branchZones.Count} mid-run connection zone(s): " +
                                        string.Join(", ", branchZones.Select(z => $"[{z.Item1:F2}..{z.Item2:F2}]ft")));
                    // The scoped exclusions are source-labeled, so a skip can name whether the
                    // obstacle was linked MEP or MEP in this model.
                    var linkedFabZones = _scoped?.GetRunExclusionZones(
                        hangerLine, LinkedFabAvoidanceChecker.Src.LinkOnly, BeamPadFt, 0.25);
                    var hostMepZones = _scoped?.GetRunExclusionZones(
                        hangerLine, LinkedFabAvoidanceChecker.Src.HostOnly, BeamPadFt, 0.25);
                    if (hostMepZones != null && hostMepZones.Count > 0)
                        HangerTrace.Log($"   AvoidHostMep: {hostMepZones.Count} host-MEP crossing zone(s): " +
                                        string.Join(", ", hostMepZones.Select(z => $"[{z.Item1:F2}..{z.Item2:F2}]ft")));
                    if (linkedFabZones != null && linkedFabZones.Count > 0)
                        HangerTrace.Log($"   AvoidLinkedFab: {linkedFabZones.Count} linked-MEP crossing zone(s): " +
                                        string.Join(", ", linkedFabZones.Select(z => $"[{z.Item1:F2}..{z.Item2:F2}]ft")));
                    // Merge the three families so a candidate is judged against crossings of any of them.
                    var exclusionZones = MergeExclusionZones(
                        MergeExclusionZones(branchZones, linkedFabZones), hostMepZones);
                    // Beams/trusses come from the session's beam clearance.
                    var beamZones = BeamZones(elem, hangerLine, rule);
                    exclusionZones = MergeExclusionZones(exclusionZones, beamZones);
                    // Framing presence = structure the hanger can verify against.
                    bool framingPresent = _cfg.UseStructuralFraming || _cfg.UseStructuralColumns
                        || _cfg.UseFloors || _cfg.UseRoofs;

                    // Fabrication hanger spacing is measured from the host's start connector.
                    var fabStartConnector = useFabrication ? GetStartConnector(elem, hangerLine) : null;

                    // Half the host's depth: the pipe diameter, else the fabrication part's
                    // "Main Primary Depth" (0 for round pipe, non-zero for rectangular ducts).
                    double halfExtent_ft = 0.0;
                    // The `??` chain takes the first parameter present: outer diameter, then
                    // diameter, then the fabrication depth.
                    var parDepth_ft = elem.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)
                                   ?? elem.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)
                                   ?? FFParamCompat.GetFF(elem, "Main Primary Depth");
                    if (parDepth_ft != null)
                    {
                        // A failed read leaves the half extent at 0, which measures the hanger
                        // drop from the host centerline.
                        try { halfExtent_ft = parDepth_ft.AsDouble() / 2.0; } catch { }
                    }

                    // Vertical gap between the bottom of the pipe/duct and the top of the
                    // hanger body.
                    double clearance_ft = _cfg.ClearanceInches / 12.0;

                    foreach (double rawOffset in offsets)
                    {
                        // When this throws `PlacementCancelled`, the handler below rolls back the
                        // whole run, so a cancel inside a run keeps none of that run.
                        ThrowIfCancelled();

                        // Avoidance zones: move the position to a clear spot, rescue it beside
                        // the obstruction, or skip it.
                        bool olfSlideRescue = false;
                        if (chainPos != null)
                        {
                            // Only a station within 0.51 ft of either end belongs to a joint.
                            // Interior stations keep `jointNum` at 0 and are never skipped. For
                            // example, on a 20 ft host, offset 0.5 takes the start joint number;
                            // if that is 4, the station is skipped.
                            int jointNum = 0;
                            if (rawOffset <= 0.5 + 0.01) jointNum = chainPos.StartJointNumber;
                            else if (rawOffset >= lineLen - 0.5 - 0.01) jointNum = chainPos.EndJointNumber;
                            if (jointNum > 0 && jointNum % 2 == 0)
                            {
                                HangerTrace.Log($"   SkipAlternateJoints: joint #{jointNum} @ offset={rawOffset:F2}ft — hanger skipped");
                                continue;
                            }
                        }
                        // Solid catalog placement bypasses this adjustment because it handles
                        // zones in its own search. The plan's nudge predicate applies only when
                        // the plan holds an obstruction plan for this host.
                        double offset = rawOffset;
                        if (!useSolidCatalog && exclusionZones != null && exclusionZones.Count != 0)
                        {
                            offset = AdjustOffsetPastZones(rawOffset, exclusionZones, lineLen, 0.5,
                                out bool inZone,
                                placementPlan.HasObstructionPlan(elem.Id.Value)
                                    ? (double candidate) => placementPlan.AllowsMepNudge(elem.Id.Value, rawOffset, candidate)
                                    : null);
                            // Membership tests use the original offset with 0.25 ft of tolerance.
                            // For example, a zone [3.0, 4.0] claims offsets from 2.75 to 4.25.
                            bool inLinked = linkedFabZones != null &&
                                            linkedFabZones.Any(z => rawOffset >= z.Item1 - 0.25 && rawOffset <= z.Item2 + 0.25);
                            bool inBranch = branchZones != null &&
                                            branchZones.Any(z => rawOffset >= z.Item1 - 0.25 && rawOffset <= z.Item2 + 0.25);
                            bool inHostMep = hostMepZones != null &&
                                             hostMepZones.Any(z => rawOffset >= z.Item1 - 0.25 && rawOffset <= z.Item2 + 0.25);
                            bool inBeam = beamZones != null &&
                                          beamZones.Any(z => rawOffset >= z.Item1 - 0.25 && rawOffset <= z.Item2 + 0.25);
                            // The label lists combined cases first, then linked MEP, host MEP,
                            // beam and finally branch.
                            string zoneWhat = inBranch && inLinked ? "a branch connection + linked MEP"
                                            : inHostMep && inBranch ? "a branch connection + MEP in this model"
                                            : inLinked ? "linked MEP"
                                            : inHostMep ? "MEP in this model"
                                            : inBeam ? "a beam or truss"
                                            : "a branch connection";
                            // `inZone` means the adjustment found no clear spot, so the station is
                            // either rescued or skipped.
                            if (inZone)
                            {
                                // Boxed in: a fabrication hanger blocked only by linked or host MEP
                                // may still be placed just beside the obstruction; branch
                                // connections and beams/trusses are never rescued.
                                var orc = RescueOutcome.NotRescued;
                                // A rescue is tried only when MEP alone blocks the station, never
                                // a branch or beam, and only for a fabrication hanger with a start
                                // connector. The wall and duplicate checks use the original point
                                // on the centerline.
                                if (!inBranch && !inBeam && (inLinked || inHostMep)
                                    && useFabrication && fabStartConnector is not null)
                                {
                                    var tOrc = hangerLine.ComputeDerivatives(rawOffset / lineLen, true);
                                    var orcPos = tOrc.Origin;
                                    if ((_wallCheck == null || !_wallCheck.IsInsideWall(orcPos, 1.0 / 12.0))
                                        && !HasNearbyHanger(orcPos, 0.01))
                                        orc = TryRescueBlockedPosition(fabButton, elem, sizeInches,
                                            fabStartConnector, rawOffset, framingPresent);
                                    // A rescue kept without verification still left an element in
                                    // the model, so it is counted and recorded as placed.
                                    if (orc != RescueOutcome.NotRescued)
                                    {
                                        placedCount++; placedForElement++;
                                        _hangerLocationCache?.Add(orcPos);
                                        RecordPlacedStation(elem.Id, orcPos);
                                    }
                                    if (orc == RescueOutcome.Rescued)
                                    {
                                        _linkedFabRescuedHangers++;
                                        HangerTrace.Log($"   AvoidZones: offset={rawOffset:F2}ft sits on {zoneWhat} — " +
                                                        "trapeze placed and stretched instead of skipping; as-built rods and bearer verified clear");
                                    }
                                    else if (orc == RescueOutcome.KeptUnverified)
                                        HangerTrace.Log($"   AvoidZones: offset={rawOffset:F2}ft — rescue hanger " +
                                                        "FAILED verification and could not be deleted; REVIEW IT");
                                }
                                if (orc != RescueOutcome.NotRescued)
                                    continue;   // rescue consumed this zone
                                // Each skipped station increments one counter, checked in the
                                // order linked, host MEP, beam, then branch.
                                if (inLinked) _linkedFabSkippedHangers++;
                                else if (inHostMep) _hostMepSkippedHangers++;
                                else if (inBeam) _beamSkippedHangers++; else _branchSkippedHangers++;
                                HangerTrace.Log($"   AvoidZones: offset={rawOffset:F2}ft sits on {zoneWhat} " +
                                                "with no clear spot beside it — hanger skipped");
                                continue;
                            }
                            // A shift larger than 1e-6 ft is a nudge. It counts toward
                            // `_linkedFabNudgedHangers` only if the original station lay in a
                            // linked zone and the hanger is placed.
                            if (Math.Abs(offset - rawOffset) > 1e-6)
                            {
                                olfSlideRescue = inLinked;
                                HangerTrace.Log($"   AvoidZones: shifted {rawOffset:F2}ft → {offset:F2}ft " +
                                                $"to clear {zoneWhat}");
                            }
                        }
                        // The line's parameter is normalized to 0..1. For example, offset 5 on a
                        // 20 ft line gives 0.25.
                        double t   = offset / lineLen;

                        var deriv  = hangerLine.ComputeDerivatives(t, true);
                        var loc    = deriv.Origin;

                        // Horizontal direction (for Fabrication connector end B).
                        var hDir = deriv.BasisX;
                        if (hDir == null || hDir.IsZeroLength())
                            hDir = hangerLine.Direction;
                        else
                            hDir = hDir.Normalize();

                        // The hanger body sits below the host: half its depth plus the clearance gap.
                        double z = loc.Z - halfExtent_ft - clearance_ft;
                        Autodesk.Revit.DB.XYZ placementPoint = new Autodesk.Revit.DB.XYZ(loc.X, loc.Y, z);

                        // The wall test uses the centerline point with a 1 in (1/12 ft) tolerance.
                        // Solid catalog supports skip it.
                        if (!useSolidCatalog && _wallCheck is not null
                            && _wallCheck.IsInsideWall(loc, 1.0 / 12.0))
                        {
                            _wallSkippedHangers++;
                            HangerTrace.Log($"   AvoidWalls: position inside a wall @ offset={offset:F2}ft — hanger skipped");
                            continue;
                        }
                        // A hanger already within 0.01 ft of this point, on this host's cache,
                        // makes the station a silent duplicate skip.
                        if (!useSolidCatalog && HasNearbyHanger(loc, 0.01))
                            continue;   // already have a hanger here

                        bool placed = false;
                        if (useSolidCatalog)
                        {
                            // The solid search may move the station within the plan's recovery
                            // predicate. Its failure reason becomes this host's last failure, so
                            // the completeness message can reuse it.
                            if (!TryPlaceSolidSupport(elem, hangerLine, offset, rule,
                                solidNominalSizeInches.GetValueOrDefault(),
                                default3d, exclusionZones, out double coveredOffset,
                                out string solidReason,
                                (double candidate) => placementPlan.AllowsRecovery(elem.Id.Value, offset, candidate)))
                            {
                                _lastPlacementFailure = solidReason;
                                LastPlacementReport.Fail(elem.Id, solidReason);
                                HangerTrace.Log($"   Solid catalog host={elem.Id.Value} offset={offset:F3}ft FAILED after bounded search: {solidReason}");
                                continue;
                            }
                            offset = coveredOffset;
                            // The recorded location is rebuilt on the centerline at the covered
                            // offset, not taken from the lowered placement point.
                            loc = hangerLine.GetEndPoint(0) + hangerLine.Direction * offset;
                            placed = true;
                        }
                        else if (useFabrication && fabStartConnector is not null)
                        {
                            placed = TryPlaceFabHanger(fabButton, elem, sizeInches, fabStartConnector, offset, framingPresent);
                            HangerTrace.Log($"   TryPlaceFabHanger @ offset={offset:F2}ft → " +
                                            (placed ? "PLACED" : "FAILED (caught exception in CreateHanger)"));
                        }
                        else if (useFabrication)
                        {
                            // A fabrication button without a start connector: surface the silent failure.
                            HangerTrace.Log($"   useFab=true but startConnector is null — fab placement SKIPPED");
                        }
                        // `hangerSymbol` is set only for RFA rules, so this branch is the family
                        // path. A rod length outside the min/max range leaves the station unplaced
                        // without touching any counter.
                        if (!placed && hangerSymbol != null)
                        {
                            // Static clash detection ("Avoid clashes"): a rod from the hanger up to
                            // the structure; -1 means its path is blocked. Only a rod length within
                            // the configured range gets a hanger.
                            double rodLen = GetRodLength(placementPoint, default3d, elem?.Id ?? ElementId.InvalidElementId);
                            if (rodLen == -1.0)
                            {
                                _clashSkippedHangers++;
                                HangerTrace.Log($"   Rod path blocked @ offset={offset:F2}ft — hanger skipped");
                            }
                            else if (rodLen >= _cfg.MinRodLengthFeet && rodLen <= _cfg.MaxRodLengthFeet)
                            {
                                PlaceHanger(hangerSymbol, placementPoint, rodLen, elem, hDir);
                                placed = true;
                            }
                        }

                        // The centerline point is recorded, matching what `HasNearbyHanger`
                        // compares against.
                        if (placed)
                        {
                            placedCount++;
                            placedForElement++;
                            if (olfSlideRescue) _linkedFabNudgedHangers++;
                            _hangerLocationCache?.Add(loc);   // remember so the mid-guarantee below won't double-place
                            RecordPlacedStation(elem.Id, loc);
                        }
                    }

                    // Mid-span guarantee: a host the spacing left without a hanger gets one at
                    // its midpoint, or beside it when the midpoint is blocked.
                    if (!placementPlan.Offsets.ContainsKey(elem.Id.Value)
                        && _cfg.GuaranteeMidHanger && placedForElement == 0)
                    {
                        double firstStickMid = lineLen * 0.5;
                        double midOffset = firstStickMid;
                        bool midDeflected = false;   // did the zone push move it
                        // No plan predicate is passed here, so the midpoint can move to any clear
                        // spot the adjustment finds.
                        if (exclusionZones != null && exclusionZones.Count > 0)
                            midOffset = AdjustOffsetPastZones(firstStickMid, exclusionZones, lineLen, 0.5,
                                out midDeflected, null);
                        // The out flag is the same one the main loop treats as "no clear spot", so
                        // a true value means the midpoint is boxed in.
                        if (midDeflected)
                        {
                            // Blocked midpoint: a fabrication hanger blocked only by MEP may be
                            // rescued beside it (placed only when it verifies).
                            bool midInLinked = linkedFabZones != null &&
                                linkedFabZones.Any(z => firstStickMid >= z.Item1 - 0.25 && firstStickMid <= z.Item2 + 0.25);
                            bool midInHostMep = hostMepZones != null &&
                                hostMepZones.Any(z => firstStickMid >= z.Item1 - 0.25 && firstStickMid <= z.Item2 + 0.25);
                            bool midInBranch = branchZones != null &&
                                branchZones.Any(z => firstStickMid >= z.Item1 - 0.25 && firstStickMid <= z.Item2 + 0.25);
                            bool midInBeam = beamZones != null &&
                                beamZones.Any(z => firstStickMid >= z.Item1 - 0.25 && firstStickMid <= z.Item2 + 0.25);
                            var midRescue = RescueOutcome.NotRescued;
                            if (!midInBranch && !midInBeam && (midInLinked || midInHostMep) && useFabrication && fabStartConnector is not null)
                            {
                                var tMid = hangerLine.ComputeDerivatives(firstStickMid / lineLen, true);
                                var midPos = tMid.Origin;
                                var midBasis = tMid.BasisX == null || tMid.BasisX.IsZeroLength() ? hangerLine.Direction
                                    : tMid.BasisX.Normalize();
                                // Besides the wall and duplicate tests, the rescue is refused when
                                // a hanger already lies within half the rule span along the host.
                                if ((_wallCheck == null || !_wallCheck.IsInsideWall(midPos, 1.0 / 12.0))
                                    && !HasNearbyHanger(midPos, 0.01)
                                    && !HasHangerWithinSpan(midPos, midBasis, rule.MaxSpanFeet * 0.5))
                                    midRescue = TryRescueBlockedPosition(fabButton, elem, sizeInches,
                                        fabStartConnector, firstStickMid, framingPresent);
                                if (midRescue != RescueOutcome.NotRescued)
                                {
                                    placedCount++; placedForElement++;
                                    _hangerLocationCache?.Add(midPos);
                                    RecordPlacedStation(elem.Id, midPos);
                                }
                                if (midRescue == RescueOutcome.Rescued)
                                {
                                    _linkedFabRescuedHangers++;
                                    HangerTrace.Log("   MidGuarantee: midpoint blocked — trapeze placed and stretched instead of skipping; as-built rods and bearer verified clear");
                                }
                                else if (midRescue == RescueOutcome.KeptUnverified)
                                    HangerTrace.Log("   MidGuarantee: rescue hanger FAILED verification and could not be deleted; REVIEW IT");
                            }
                            // A midpoint that is not rescued counts once, in the order linked,
                            // host MEP, beam, then branch.
                            if (midRescue == RescueOutcome.NotRescued)
                            {
                                if (midInLinked) _linkedFabSkippedHangers++;
                                else if (midInHostMep) _hostMepSkippedHangers++;
                                else if (midInBeam) _beamSkippedHangers++;
                                else _branchSkippedHangers++;
                                HangerTrace.Log("   MidGuarantee: midpoint sits on " +
                                                (midInLinked ? "a linked-MEP crossing"
                                                 : midInHostMep ? "a crossing with MEP in this model"
                                                 : midInBeam ? "a stretch under a beam or truss"
                                                 : "a branch connection") + " with no clear spot — skipped");
                            }
                        }
                        else
                        {
                            // The midpoint is clear, either as it stands or after a shift, so it
                            // is placed at the adjusted offset.
                            var tMid = hangerLine.ComputeDerivatives(midOffset / lineLen, true);
                            var midLoc = tMid.Origin;
                            var midDir = tMid.BasisX;
                            if (midDir == null || midDir.IsZeroLength())
                                midDir = hangerLine.Direction;
                            else
                                midDir = midDir.Normalize();

                            if (_wallCheck is not null && _wallCheck.IsInsideWall(midLoc, 1.0 / 12.0))
                            {
                                HangerTrace.Log("   MidGuarantee: midpoint inside a wall — skipped");
                            }
                            else if (HasHangerWithinSpan(midLoc, midDir, maxSpanFeet * 0.5))
                            {
                                // An existing hanger already covers this segment within the rule span.
                                HangerTrace.Log("   MidGuarantee: an existing hanger already covers this segment within the rule span — not needed");
                            }
                            else
                            {
                                bool placedMid = false;
                                if (useFabrication && fabStartConnector is not null)
                                {
                                    placedMid = TryPlaceFabHanger(fabButton, elem, sizeInches,
                                        fabStartConnector, midOffset, framingPresent);
                                    HangerTrace.Log($"   MidGuarantee: TryPlaceFabHanger @ mid={midOffset:F2}ft → " +
                                                    (placedMid ? "PLACED" : "FAILED (caught exception in CreateHanger)"));
                                }

                                // The family path is reached only for RFA rules, because the
                                // symbol is null otherwise.
                                if (!placedMid && hangerSymbol != null)
                                {
                                    Autodesk.Revit.DB.XYZ midPlacementPoint =
                                        new Autodesk.Revit.DB.XYZ(midLoc.X, midLoc.Y, midLoc.Z - halfExtent_ft - clearance_ft);
                                    double midRodLen = GetRodLength(midPlacementPoint, default3d,
                                        elem?.Id ?? ElementId.InvalidElementId);
                                    // Same guard as the main loop: only place the midpoint hanger
                                    // when its rod length is within the configured range.
                                    if (midRodLen != -1.0 && midRodLen >= _cfg.MinRodLengthFeet
                                        && midRodLen <= _cfg.MaxRodLengthFeet)
                                    {
                                        PlaceHanger(hangerSymbol, midPlacementPoint, midRodLen, elem, midDir);
                                        placedMid = true;
                                        HangerTrace.Log($"   MidGuarantee: RFA hanger placed @ mid={midOffset:F2}ft");
                                    }
                                }

                                if (placedMid)
                                {
                                    placedCount++;
                                    placedForElement++;
                                    _hangerLocationCache?.Add(midLoc);
                                    RecordPlacedStation(elem.Id, midLoc);
                                }
                            }
                        }
                    }

                    // Per-element completeness: a host that ended below its planned layout is
                    // listed with the reason.
                    if (placedForElement < offsets.Count)
                        LastPlacementReport.Fail(elem.Id, _lastPlacementFailure
                            ?? $"Placed {placedForElement} of {offsets.Count} planned supports; a joint, wall, obstruction or placement restriction prevented the complete run layout.");
                }
                    // Gaps are filled only while this run has added no failure. This runs after
                    // either placement path.
                    if (LastPlacementReport.Failures.Count == runFailureStart)
                        placedCount += FillSolidRunGaps(placementPlan, runHosts);

                    int alternateFailures = 0;
                    // Alternate spacing runs only when the measured solid path did not handle the
                    // run. Its out count lets failures from alternate spacing be told apart from
                    // the rest.
                    if (runMeasurement == null)
                        placedCount += PlaceAlternateSpacing(
                            placementPlan, runHosts, default3d, runFailureStart, out alternateFailures);
                    // This runs before failures are counted, so anything it reports counts against
                    // the run.
                    VerifyFinalRunSpacing(placementPlan, runHosts);

                    // A run with failures is rolled back, unless its only failures came from the
                    // alternate spacing or it is a whole run that placed something.
                    bool spanPassed = LastPlacementReport.Failures.Count == runFailureStart;
                    bool alternateOnly = alternateFailures > 0
                        && LastPlacementReport.Failures.Count == runFailureStart + alternateFailures;
                    if (!spanPassed && placementPlan.WholeRun
                        && placedCount > runPlacedStart && !alternateOnly)
                        _wholeRunKeptPartial = true;
                    if (spanPassed || alternateOnly
                        || (placementPlan.WholeRun && placedCount > runPlacedStart))
                    {
                        // The measurement batch is verified and released before the commit. A
                        // commit that does not report Committed is raised as an error and handled
                        // by the general catch below.
                        runMeasurement?.VerifyFinal();
                        runMeasurement?.Dispose();
                        var runStatus = runTransaction.Commit();
                        if (runStatus != TransactionStatus.Committed)
                            throw new System.InvalidOperationException(
                                "Revit rolled back the connected run's hanger placement.");
                        runCommitted = true;
                    }
                    else
                    {
                        runMeasurement?.Dispose();
                        // Everything the run changed is discarded. The block after the try
                        // restores the tallies and reports the hosts.
                        runTransaction.RollBack();
                    }
                }
                catch (RegenerationFailedException)
                {
                    // The batch is released and the regeneration failure propagates, ending the
                    // whole call.
                    runMeasurement?.Dispose();
                    throw;
                }
                catch (PlacementCancelled)
                {
                    runMeasurement?.Dispose();
                    // The rollback runs only while the sub-transaction is still started. The
                    // cancel flag makes the block below undo the run's bookkeeping and stop the
                    // loop.
                    if (runTransaction.GetStatus() == TransactionStatus.Started)
                        runTransaction.RollBack();
                    cancelled = true;
                }
                catch (Exception ex)
                {
                    runMeasurement?.Dispose();
                    if (runTransaction.GetStatus() == TransactionStatus.Started)
                        runTransaction.RollBack();
                    // Any other error fails every host of this run and the loop moves on to the
                    // next run. Because the run is not committed, the block below also reports
                    // each host.
                    foreach (var host in runHosts)
                        LastPlacementReport.Fail(host.Id,
                            "The connected run could not be completed: " + ex.Message);
                }
                finally
                {
                    runMeasurement?.Dispose();
                }

                // On cancel, the tallies, stations and report failures return to this run's
                // starting values. The loop stops without counting the run as done.
                if (cancelled)
                {
                    SolidHangerMeasurementPass.Invalidate(_doc);
                    placedCount = runPlacedStart;
                    _linkedFabNudgedHangers = runNudgeStart;
                    _linkedFabStretchedHangers = runSolidStretchStart;
                    _linkedFabRescuedHangers = runRescueStart;
                    _rescueKeptUnverified = runKeptUnverifiedStart;
                    foreach (var host in runHosts)
                        _placedRunStations.Remove(host.Id.Value);
                    // Failures added during the cancelled run are dropped from the report, since
                    // its changes were rolled back.
                    LastPlacementReport.TrimFailures(runFailureStart);
                    break;
                }

                // A run that did not commit also returns its count, tallies and stations to their
                // starting values. Unlike the cancel path, its failures are kept, and each host
                // gets an extra note that existing supports were preserved.
                if (!runCommitted)
                {
                    SolidHangerMeasurementPass.Invalidate(_doc);
                    placedCount = runPlacedStart;
                    _linkedFabNudgedHangers = runNudgeStart;
                    _linkedFabStretchedHangers = runSolidStretchStart;
                    _linkedFabRescuedHangers = runRescueStart;
                    _rescueKeptUnverified = runKeptUnverifiedStart;
                    foreach (var host in runHosts)
                    {
                        _placedRunStations.Remove(host.Id.Value);
                        LastPlacementReport.Fail(host.Id,
                            "No new supports were kept on this connected run because its complete layout could not be verified. Existing supports were preserved.");
                    }
                }
                // Counted whether or not the run was kept. The cancel note uses this as the number
                // of runs finished.
                runsDone++;
            }
            }
            finally { progress?.Dispose(); }
            if (cancelled)
            {
                // Nothing from an incomplete run is kept: a connected run commits
                // atomically, so this is the work since the last run boundary.
                LastPlacementReport.Cancelled = true;
                // When cancelled before the first run finished, the note says nothing changed.
                // Otherwise it names how many runs were kept out of the total.
                LastPlacementReport.Notes.Add(runsDone == 0
                    ? "Nothing was changed."
                    : $"What was finished before that was kept ({runsDone} of {groups.Count()} runs). " +
                      "Run it again to go on: pipes that have their hangers are skipped.");
                HangerTrace.Log($"Cancelled by the user after {runsDone} run(s); {placedCount} hanger(s) kept.");
            }
            // Set by any whole run that was kept despite failures.
            if (_wholeRunKeptPartial)
                LastPlacementReport.Notes.Add(
                    "The hangers that could be placed were kept. Fix what is reported and run Place Hangers again to fill the gaps.");
            NoteAlternateSpacing();
            // Beam skips are reported as a count with a pointer to the coordination setting.
            if (_beamSkippedHangers > 0)
                LastPlacementReport.Notes.Add(
                    $"{_beamSkippedHangers} hanger position(s) under a beam or truss had no clear spot beside it and were skipped. " +
                    "Hanging from beams and trusses is off (Hanger Settings, Coordination).");
            LastPlacementReport.PlacedCount = placedCount;
            // The snapshot taken at the start is compared with the layout now, after every run has
            // been committed or rolled back.
            AddNewHangerLayoutPoints(layoutBeforePlacement);
            return placedCount;
            }
        }
    }
}
