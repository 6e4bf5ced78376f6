/*
 * Places support hangers on a fully selected straight pipe run as one measured batch, checks the
 * spacing of the finished runs, and builds the station plan used to lay out ordinary MEP runs.
 * TryPlaceMeasuredSolidRun takes a run plan with members, offsets and failures. It turns every
 * planned offset into a batch request, activates the measurement batch inside a sub-transaction
 * and places each station. Placed positions are written to _placedRunStations and
 * _hangerLocationCache. VerifyFinalRunSpacing later reads _placedRunStations back to check
 * coverage per run. BuildOrdinaryRunPlan groups parts into keyed segments, links connected
 * neighbours, and rebuilds the layout with looser exclusion sets when the first build reports
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using FentaRel.Models;
using FentaRel.Helpers;
using FentaRel.Services.Hangers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    public partial class HangerService
    {
        /// <summary>
        /// Batch-measures and places one catalogued solid run. If any eligibility,
        /// measurement or persistence condition fails before the batch is active,
        /// the previous state is restored and false is returned so the caller can
        /// use the per-host path.
        /// </summary>
        private bool TryPlaceMeasuredSolidRun(
            IList<Element> hosts, HangerRunLayout.Plan runPlan, View3D view,
            out SolidCatalogHangerService.MeasurementBatch batch, out int placed)
        {
            // The out values are cleared first, so every early false return leaves batch null and
            // placed at zero.
            batch = null;
            placed = 0;
            // The batch path is gated by the batch-measurement switch, the clash-aware rod path
            // setting and whether catalogue-retained stations exist.
            if (!SolidHangerBatchEligibility.Start(
                SolidCatalogHangerService.BatchMeasurementsEnabled,
                _cfg.ClashAwareRodPath, _catalogRetainedStations != null))
                return false;
            // When LinesUp is true the batch path is skipped.
            if (LinesUp) return false;
            // Every selected host must belong to a planned run, and every member of that run must
            // also be selected. A run that is only partly selected falls back to the per-host
            // path.
            var selected = new HashSet<long>(hosts.Select(h => h.Id.Value));
            if (hosts.Any(h =>
                !runPlan.RunMembers.TryGetValue(h.Id.Value, out List<long> m) ||
                m.Any(id => !selected.Contains(id))))
                return false;
            var requests = new List<SolidHangerBatchRequest>();
            var rules = new Dictionary<long, HangerRule>();
            var beamZonesByHost = new Dictionary<long, List<(double, double)>>();
            // Snapshots of the location cache and of each host's placed stations are taken before
            // anything changes. Each list is copied, or stored as null when the host had none. The
            // fallback catch uses them to restore state.
            var oldCache = _hangerLocationCache;
            var oldPlacedStations = hosts.ToDictionary(h => h.Id.Value,
                h => _placedRunStations.TryGetValue(h.Id.Value, out var pts)
                    ? new List<HangerRunLayout.Point>(pts) : null);
            SolidCatalogHangerService.MeasurementBatch measured = null;
            // Becomes true once the batch has been activated. From then on, a failure can no
            // longer be undone by a plain false return.
            var revisionMayBeActive = false;
            try
            {
                foreach (var element in hosts)
                {
                    // A host qualifies only if it is a straight fabrication pipework part on a
                    // line with |Direction.Z| <= 1e-5 (that is, horizontal), is not underground,
                    // has no plan failure and has at least one planned offset.
                    if (!(element is FabricationPart fp) ||
                        !(element.Location is LocationCurve locCheck) ||
                        !(locCheck.Curve is Line hostLine) ||
                        !SolidHangerBatchEligibility.Host(
                            fp.Category?.Id.Value == (long)BuiltInCategory.OST_FabricationPipework,
                            fp.IsAStraight(), Math.Abs(hostLine.Direction.Z) <= 1e-5,
                            IsUnderground(element)) ||
                        runPlan.Failures.ContainsKey(element.Id.Value) ||
                        !runPlan.Offsets.TryGetValue(element.Id.Value, out var offsets) ||
                        offsets.Count == 0)
                        return false;
                    var rule = CatalogRuleFor(element);
                    var nominal = GetSolidCatalogNominalSizeInches(element) ?? 0;
                    // A missing rule fails the check here, because rule?.UsesSolidCatalog is not
                    // true, so later uses of rule are not null.
                    if (!SolidHangerBatchEligibility.Rule(
                        rule?.UsesSolidCatalog == true, nominal)) return false;
                    rules.Add(element.Id.Value, rule);
                    List<(double, double)> linkedZones = null, hostOnlyZones = null;
                    if (_linkedFabCheck != null)
                    {
                        var bb = element.get_BoundingBox(null);
                        if (bb == null) return false;
                        // Linked and host-model parts are searched within the host's bounds
                        // widened by the maximum rod length plus 3 ft. For example, a 10 ft
                        // maximum rod gives 13 ft. Linked-only and host-only zones are kept apart
                        // until they are merged below.
                        var scoped = _linkedFabCheck.ScopeTo(bb, _cfg.MaxRodLengthFeet + 3.0,
                            BuildSelfExclusionIds(element));
                        linkedZones = scoped.GetRunExclusionZones(hostLine,
                            LinkedFabAvoidanceChecker.Src.LinkOnly, BeamPadFt, 0.25);
                        hostOnlyZones = scoped.GetRunExclusionZones(hostLine,
                            LinkedFabAvoidanceChecker.Src.HostOnly, BeamPadFt, 0.25);
                    }
                    var branchZones = _cfg.AvoidBranchConnections
                        ? BuildBranchExclusionZones(element, hostLine) : null;
                    // A host whose rod clearance produces a scoped result, or that has beam zones,
                    // is left to the per-host path.
                    if (SolidRodClearance(element, hostLine, rule, nominal, view).Scoped != null)
                        return false;
                    if (BeamZones(element, hostLine, rule) != null) return false;
                    // Branch, linked and host-MEP zones are merged into the single exclusion list
                    // that placement will check against.
                    var hostZones = MergeExclusionZones(
                        MergeExclusionZones(branchZones, linkedZones), hostOnlyZones);
                    beamZonesByHost.Add(element.Id.Value, hostZones);
                    foreach (var offset in offsets)
                    {
                        // The nominal offset must be the first attachment candidate (within 1e-8
                        // ft) and must lie outside every exclusion zone. Its centre must not be
                        // within 1/12 ft (one inch) of the inside of a wall. For example, offset
                        // 4.0 on a 10 ft line gives the centre start + direction × 4.0.
                        var candidates = SolidHangerAttachmentSearch.Candidates(offset, hostLine.Length);
                        var center = hostLine.GetEndPoint(0) + hostLine.Direction * offset;
                        if (!SolidHangerBatchEligibility.Station(
                            candidates.Count > 0 && Math.Abs(candidates[0] - offset) <= 1e-8,
                            SolidHangerAttachmentSearch.OutsideExclusionZones(offset, hostZones),
                            _wallCheck == null || !_wallCheck.IsInsideWall(center, 1.0 / 12.0))) return false;
                        requests.Add(new SolidHangerBatchRequest
                        {
                            HostId = element.Id.Value, HostUid = element.UniqueId,
                            Center = new[] { center.X, center.Y, center.Z },
                            Tangent = new[] { hostLine.Direction.X, hostLine.Direction.Y, hostLine.Direction.Z },
                            SelectedId = rule.DirectShapeId, Nominal = nominal,
                            RodDiameter = rule.DirectShapeRodDiameterInches,
                            AutoFit = rule.DirectShapeAutoFit,
                            SpringLocation = rule.DirectShapeSpringLocation,
                            AnchorType = rule.DirectShapeAnchorType,
                            Offset = offset
                        });
                        // The run is abandoned as soon as it passes 128 stations, so no oversized
                        // request list is built.
                        if (requests.Count > 128) return false;
                    }
                }
                // A batch needs between 3 and 128 stations inclusive. Anything else uses the
                // per-host path.
                if (requests.Count < 3 || requests.Count > 128)
                    return false;

                // Any exception before Activate reaches the generic outer catch while
                // revisionMayBeActive is false, so state is restored and false is returned.
                measured = SolidCatalogHangerService.PrepareMeasurementBatch(
                    _doc, requests, _cfg, view);
                using (var txn = new SubTransaction(_doc))
                {
                    txn.Start();
                    try
                    {
                        measured.Activate();
                        revisionMayBeActive = true;
                        // Requests were added host by host, so a change of HostId marks the start
                        // of a new host.
                        long currentHost = -1;
                        foreach (var request in requests)
                        {
                            ThrowIfCancelled();
                            var host = _doc.GetElement(request.HostUid);
                            var hostLine = (Line)((LocationCurve)host.Location).Curve;
                            // The guard is called before each attempt, while the batch is active.
                            measured.GuardHostBeforeAttempt(host, request);
                            if (currentHost != request.HostId)
                            {
                                // Each host starts with an empty location cache, so stations from
                                // the previous host do not affect this one.
                                _hangerLocationCache = new List<XYZ>();
                                currentHost = request.HostId;
                            }
                            var offset = request.Offset;
                            var rule = rules[request.HostId];
                            // The recovery callback asks the run plan whether a candidate may
                            // replace the planned offset. A failure, or a station that moved more
                            // than 1e-8 ft, aborts the whole batch with a safety exception instead
                            // of falling back.
                            if (!TryPlaceSolidSupport(host, hostLine, offset, rule,
                                request.Nominal, view, beamZonesByHost[request.HostId],
                                out var actual, out var failure,
                                candidate => runPlan.AllowsRecovery(host.Id.Value, offset, candidate)) ||
                                Math.Abs(actual - offset) > 1e-8)
                                throw new SolidHangerBatchSafetyException(
                                    failure ?? "An active nominal station was not kept exactly as measured.", null);
                            var location = hostLine.GetEndPoint(0) + hostLine.Direction * actual;
                            _hangerLocationCache.Add(location);
                            // The station is recorded as the placed offset, which
                            // VerifyFinalRunSpacing later reads back.
                            RecordPlacedStation(host.Id, location);
                            placed++;
                        }
                        // A commit that does not report Committed is treated like a failed
                        // station, and the batch is disposed through the catch below.
                        if (txn.Commit() != TransactionStatus.Committed)
                            throw new SolidHangerBatchSafetyException("Revit rejected the measured run.", null);
                        // The activated batch is handed to the caller only on success.
                        batch = measured;
                        return true;
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                    {
                        // A regeneration failure is rethrown without a rollback here. The outer
                        // catch rethrows it unchanged as well.
                        measured.Dispose();
                        throw;
                    }
                    catch
                    {
                        // Any other failure while active disposes the batch, rolls back the
                        // sub-transaction if it is still started, invalidates the measurement pass
                        // for the document and rethrows.
                        measured.Dispose();
                        if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                        SolidHangerMeasurementPass.Invalidate(_doc);
                        throw;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (SolidHangerBatchSafetyException) { measured?.Dispose(); throw; }
            catch (PlacementCancelled) { measured?.Dispose(); throw; }
            catch (Exception ex)
            {
                // Once the batch may have been active, an unexpected error is wrapped as a safety
                // exception rather than allowing a silent fallback.
                if (revisionMayBeActive)
                {
                    measured?.Dispose();
                    throw new SolidHangerBatchSafetyException(
                        $"The active measured run could not be verified: {ex.Message}", ex);
                }
                measured?.Dispose();
                // On the fallback path, the placed count, the location cache and each host's
                // station list are put back as they were. Hosts that had no stations before have
                // their entries removed.
                placed = 0;
                _hangerLocationCache = oldCache;
                foreach (var kvp in oldPlacedStations)
                    if (kvp.Value == null) _placedRunStations.Remove(kvp.Key);
                    else _placedRunStations[kvp.Key] = kvp.Value;
                try
                {
                    // Logging is wrapped in an empty catch so that a trace failure cannot stop the
                    // false return.
                    HangerTrace.Log($"SOLID_HANGER_BATCH {new JObject { ["utc"] = DateTime.UtcNow.ToString("o"), ["phase"] = "fallback-original",
                        ["hostIds"] = new JArray(hosts.Select(h => h.Id.Value)), ["reason"] = ex.Message }.ToString(Formatting.None)}");
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Appends a position to the host's station list, creating the list on first use. Both
        /// batch and per-host placement feed VerifyFinalRunSpacing through this.
        /// </summary>
        private void RecordPlacedStation(ElementId host, XYZ position)
        {
            if (!_placedRunStations.TryGetValue(host.Value, out var stations))
                _placedRunStations[host.Value] = stations = new List<HangerRunLayout.Point>();
            stations.Add(P(position));
        }

        private void VerifyFinalRunSpacing(HangerRunLayout.Plan plan,
                                           IList<Element> attempted)
        {
            // Whole-run plans are checked by their own routine.
            if (plan.WholeRun)
            {
                VerifyWholeRunSpacing(plan, attempted);
                return;
            }
            // The final layout is advisory. If an unavoidable drop pair lands
            // too close, annotate each placed part in that run instead of
            // deleting one of the two new hangers.
            var byId = attempted.ToDictionary(e => e.Id.Value);
            // Marking the start part and every member of its run means each run is checked once,
            // whichever member is met first.
            var seenRuns = new HashSet<long>();
            foreach (var start in attempted)
            {
                if (!seenRuns.Add(start.Id.Value) ||
                    !plan.RunMembers.TryGetValue(start.Id.Value, out var ids))
                    continue;
                seenRuns.UnionWith(ids);
                // Runs with a member that was not attempted are skipped, since their stations are
                // incomplete.
                if (ids.Any(id => !byId.ContainsKey(id))) continue;
                var run = ids.Select(id => byId[id]).ToList();
                var segments = new List<FentaRel.Services.Hangers.HangerRunLayout.Segment>();
                foreach (var element in run)
                {
                    var line = (Line)((LocationCurve)element.Location).Curve;
                    // Spans come from the same rule lookup as the plan, so coverage is judged
                    // against each part's maximum span.
                    var rule = _cfg.GetRule(GetMEPCategory(element), GetSizeInches(element),
                        GetSystemName(element), GetMEPShape(element),
                        GetSolidCatalogNominalSizeInches(element));
                    segments.Add(new FentaRel.Services.Hangers.HangerRunLayout.Segment
                    {
                        Id = element.Id.Value,
                        Start = P(line.GetEndPoint(0)),
                        End = P(line.GetEndPoint(1)),
                        Span = rule.MaxSpanFeet
                    });
                }
                // Parts with no recorded stations add nothing, so coverage is judged on the
                // stations actually placed.
                var placed = ids.SelectMany(id =>
                    _placedRunStations.TryGetValue(id, out var pts)
                        ? pts : new List<FentaRel.Services.Hangers.HangerRunLayout.Point>());
                var error = HangerRunLayout.CoverageError(segments, placed);
                if (error == null) continue;
                // A coverage error is reported on every part in the run. No hanger is deleted.
                foreach (var element in run)
                    LastPlacementReport.Fail(element.Id, error);
            }
        }

        // ----- Ordinary-MEP run plan -----------------------------------------
        private HangerRunLayout.Plan BuildOrdinaryRunPlan(
            IList<Element> elements,
            IDictionary<long, List<HangerRunLayout.Point>> retainedOverride = null,
            bool coordinateWalls = false,
            IDictionary<long, List<HangerRunLayout.Point>> besidePlaced = null,
            bool everyRun = false)
        {
            // Whole-run spacing is built elsewhere, with the same inputs passed through.
            if (_cfg.SpaceByWholeRun)
                return BuildWholeRunPlan(elements, retainedOverride, coordinateWalls,
                    besidePlaced, everyRun);
            Dictionary<long, List<(double, double)>> wallZones = null;
            // Wall coordination only applies when at least one wall, linked-part or framing
            // checker exists. Without a wall checker, each line gets an empty zone list.
            if (coordinateWalls && (_wallCheck != null || _linkedFabCheck != null ||
                                    _framingCheck != null))
            {
                wallZones = elements
                    .Where(element => element.Location is LocationCurve curve &&
                                      curve.Curve is Line)
                    .ToDictionary(element => element.Id.Value, element =>
                    _wallCheck == null ? new List<(double, double)>() :
                    _wallCheck.GetRunExclusionZones((Line)((LocationCurve)element.Location).Curve));
                // Returns null when wall coordination finds no wall zones and no part has
                // solid-rod or beam zones, meaning nothing needs coordinating.
                if (wallZones.Values.All(zones => zones.Count == 0) &&
                    !elements.Any(element => SolidRodZones(element) != null ||
                                             BeamZones(element) != null))
                    return null;
            }
            // A part becomes a segment only if it is above ground, lies on a straight line, is a
            // straight fabrication part (when it is a fabrication part at all) and has a rule.
            var segments = new List<FentaRel.Services.Hangers.HangerRunLayout.Segment>();
            var byId = new Dictionary<long, Element>();
            foreach (var element in elements)
            {
                if (IsUnderground(element))
                    continue;
                if (!(element.Location is LocationCurve loc)) continue;
                if (!(loc.Curve is Line hostLine)) continue;
                if (element is FabricationPart fab && !fab.IsAStraight())
                    continue;

                var category = GetMEPCategory(element);
                // With riser clamps enabled, vertical pipes are left to the
                // riser pass and get no ordinary hangers here.
                if (_cfg.AutoPlaceRiserClampsEnabled &&
                    category == "Pipe" &&
                    IsRiser(hostLine, _cfg.RiserVerticalityThreshold))
                    continue;

                var size = GetSizeInches(element);
                var system = GetSystemName(element);
                var shape = GetMEPShape(element);
                var nominalSolid = GetSolidCatalogNominalSizeInches(element);
                var rule = _cfg.GetRule(category, size, system, shape, nominalSolid);
                if (rule == null) continue;

                // The selected support's service and button names are part of the run key, so
                // parts that would get different supports never share a run.
                var sup = SelectHangerSupport(rule, system);
                var ends = FentaRel.Helpers.ConnectorHelper.GetEndConnectors(element);
                var family = element is FabricationPart fpFam
                    ? "fab:" + fpFam.ServiceId
                    : "native:" + GetSystemName(element);
                // Connector profile keys are sorted ordinally, so the key does not depend on
                // connector order.
                var profile = string.Join(";", ends
                    .Select(ConnectorProfileKey)
                    .OrderBy(s => s, StringComparer.Ordinal));
                // Parts only join into one run when every field of this key matches.
                string key = string.Join("|",
                    family, category, GetMEPShape(element),
                    (rule.UsesSolidCatalog
                        ? nominalSolid.GetValueOrDefault()
                        : size).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    profile,
                    _cfg.Rules.IndexOf(rule),
                    rule.HangerSource,
                    rule.DirectShapeId,
                    rule.DirectShapeRodDiameterInches.ToString(
                        "R", System.Globalization.CultureInfo.InvariantCulture),
                    rule.DirectShapeAutoFit,
                    rule.DirectShapeSpringLocation,
                    rule.DirectShapeAnchorType,
                    sup?.ServiceName, sup?.ButtonName);

                // Only lines become segments, so every segment has an entry in wallZones when that
                // dictionary exists.
                segments.Add(new FentaRel.Services.Hangers.HangerRunLayout.Segment
                {
                    Id       = element.Id.Value,
                    Start    = P(hostLine.GetEndPoint(0)),
                    End      = P(hostLine.GetEndPoint(1)),
                    Key      = key,
                    Span     = rule.MaxSpanFeet
                });
                byId[element.Id.Value] = element;
            }

            foreach (var current in segments)
            {
                var element = byId[current.Id];
                // Only parts with exactly two end connectors and no extra physical connections get
                // neighbours. A neighbour must be a connected part that is also among the selected
                // segments.
                var ends = FentaRel.Helpers.ConnectorHelper.GetEndConnectors(element);
                // Branched and looped lines do not join neighbours at all.
                if (ends.Count != 2 || HasAdditionalPhysicalConnections(element))
                    continue;
                var line = (Line)((LocationCurve)element.Location).Curve;
                current.StartNeighbour = ConnectedSelectedNeighbour(
                    element, line.GetEndPoint(0), line.Direction, byId);
                current.EndNeighbour = ConnectedSelectedNeighbour(
                    element, line.GetEndPoint(1), line.Direction, byId);
            }

            // An explicit retained-station set takes priority over the catalogue-retained
            // stations.
            var retained = retainedOverride ?? _catalogRetainedStations;
            if (wallZones == null || segments.Count == 0)
                return HangerRunLayout.Build(segments, retained);

            var exclusions = new Dictionary<long, List<(double, double)>>();
            var avoidable = new Dictionary<long, List<(double, double)>>();
            var sawLinkedOrBeam = false;
            foreach (var current in segments)
            {
                var element = byId[current.Id];
                var line = (Line)((LocationCurve)element.Location).Curve;
                var rule = _cfg.GetRule(GetMEPCategory(element), GetSizeInches(element),
                    GetSystemName(element), GetMEPShape(element),
                    GetSolidCatalogNominalSizeInches(element));
                // A segment is rescue-eligible when blocked rescue is not suppressed and it is a
                // fabrication part with a non-catalogue rule whose hanger source is not RFA
                // (compared case-insensitively).
                bool runs = !SuppressBlockedRescue && element is FabricationPart
                    && !rule.UsesSolidCatalog
                    && !string.Equals(rule.HangerSource, "RFA", StringComparison.OrdinalIgnoreCase);
                // spacing is the same list object stored in wallZones, so the additions below
                // change that entry as well.
                var spacing = wallZones[current.Id];
                spacing.AddRange(GetEndFittingExclusions(element, line));
                var branchExclusions = _cfg.AvoidBranchConnections
                    ? BuildBranchExclusionZones(element, line) : null;
                var physical = branchExclusions;
                if (_linkedFabCheck != null)
                {
                    var bb = element.get_BoundingBox(null);
                    if (bb == null)
                        throw new InvalidOperationException(
                            "Enabled pipe and duct coordination requires readable host bounds.");
                    var scoped = _linkedFabCheck.ScopeTo(bb, _cfg.MaxRodLengthFeet + 3.0,
                        BuildSelfExclusionIds(element));
                    var linked = scoped.GetRunExclusionZones(
                        line, LinkedFabAvoidanceChecker.Src.LinkOnly, BeamPadFt, 0.25);
                    var hostMep = scoped.GetRunExclusionZones(
                        line, LinkedFabAvoidanceChecker.Src.HostOnly, BeamPadFt, 0.25);
                    physical = MergeExclusionZones(MergeExclusionZones(branchExclusions, linked), hostMep);
                    // Set only when a rescue-eligible segment received linked or host-MEP zones.
                    // It enables the relaxed rebuild further down.
                    sawLinkedOrBeam |= runs &&
                        ((linked?.Count ?? 0) > 0 || (hostMep?.Count ?? 0) > 0);
                }
                // The full exclusion list is wall, end-fitting, branch, linked and host-MEP zones,
                // copied so that later changes to spacing do not reach it.
                current.Exclusions = new List<(double, double)>(spacing);
                if (physical != null) current.Exclusions.AddRange(physical);
                var beamExclusions = MergeExclusionZones(
                    SolidRodZones(element, line, rule,
                        GetSolidCatalogNominalSizeInches(element).GetValueOrDefault(), null),
                    BeamZones(element, line, rule));
                if (beamExclusions != null)
                {
                    // The list without beam and solid-rod zones is saved before they are appended,
                    // to allow the later beam-free retry.
                    avoidable[current.Id] = new List<(double, double)>(current.Exclusions);
                    current.Exclusions.AddRange(beamExclusions);
                }
                // Branch zones are added to spacing only after the copy, so spacing ends up as
                // walls, end fittings and branches, without linked or host-MEP zones.
                if (branchExclusions != null) spacing.AddRange(branchExclusions);
                // Rescue-eligible segments get this reduced set for the relaxed build. All other
                // segments keep their full list.
                exclusions[current.Id] = runs ? spacing : current.Exclusions;
            }
            var layout = HangerRunLayout.Build(segments, retained);
            // If the first build fails somewhere and a rescue-eligible segment met linked or
            // host-MEP zones, the layout is rebuilt with linked and host-MEP zones dropped for
            // rescue-eligible segments.
            if (layout.Failures.Count > 0 & sawLinkedOrBeam)
            {
                foreach (var current in segments)
                    current.Exclusions = exclusions[current.Id];
                layout = HangerRunLayout.Build(segments, retained);
            }
            if (layout.Failures.Count == 0 || avoidable.Count == 0) return layout;
            // As a last attempt, segments that had beam or solid-rod zones are given their list
            // without them, while the other segments keep their current exclusions.
            foreach (var current in segments)
                if (avoidable.TryGetValue(current.Id, out var withoutBeam))
                    current.Exclusions = withoutBeam;
            var retried = HangerRunLayout.Build(segments, retained);
            // The retry is kept only if it has strictly fewer failures. For example, 2 failures
            // against 2 keeps the earlier layout.
            return retried.Failures.Count < layout.Failures.Count ? retried : layout;
        }

        /// <summary>
        /// Converts a Revit point into the layout's own point type, coordinate for coordinate.
        /// </summary>
        private static FentaRel.Services.Hangers.HangerRunLayout.Point P(XYZ p) =>
            new FentaRel.Services.Hangers.HangerRunLayout.Point(p.X, p.Y, p.Z);
    }
}
