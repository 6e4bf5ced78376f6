/*
 * Fills spacing gaps in runs of solid-catalog hangers, and prepares the state, options and segment
 * keys used for whole-run layout. FillSolidRunGaps asks BuildOrdinaryRunPlan for the offsets still
 * needed on each host, then hands each offset to TryPlaceSolidSupport. TryPlaceSolidSupport tries
 * nearby stations one at a time, each inside its own SubTransaction, and keeps the first one whose
 * placed shape passes the rod and hanger checks. The whole-run helpers reset and reload cached
 * support fields, turn inch settings into clamped feet, and build one Segment per straight host
 * with a key made of every value that affects its hanger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Fabrication;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Hangers;

namespace FentaRel.Services
{
    public partial class HangerService
    {
        private int FillSolidRunGaps(HangerRunLayout.Plan original, IList<Element> hosts)
        {
            // Gap filling is all-or-nothing for the selection: it returns 0 unless every host is a
            // known run member and every member of each host's run is also selected.
            var selected = new HashSet<long>(hosts.Select(h => h.Id.Value));
            if (hosts.Any(h => !original.RunMembers.TryGetValue(h.Id.Value, out var ids)
                || ids.Any(id => !selected.Contains(id)))) return 0;
            foreach (var host in hosts)
            {
                // If any host's rule does not use the solid catalog (or has no rule), the whole
                // call places nothing.
                var size = GetSolidCatalogNominalSizeInches(host);
                if (_cfg.GetRule(GetMEPCategory(host), GetSizeInches(host), GetSystemName(host),
                        GetMEPShape(host), size)?.UsesSolidCatalog != true) return 0;
            }

            int placed = 0;
            // This cap is checked against the running total for the whole call, not per host or
            // per pass, so it allows at most 8 placements across all hosts and all three passes.
            const int maxPerRun = 8;
            var view = GetDefault3DView();
            // A pass ends early, returning the count so far, when the plan reports failures or has
            // no outstanding offsets, so three passes is an upper bound.
            for (int pass = 0; pass < 3; pass++)
            {
                var repair = BuildOrdinaryRunPlan(
                    hosts, _placedRunStations,
                    hosts.Any(host => original.HasObstructionPlan(host.Id.Value)),
                    LinesUp ? _placedRunStations : null, false);
                // If the plan built with the obstruction flag comes back null, it is rebuilt once
                // without that flag.
                repair ??= BuildOrdinaryRunPlan(
                    hosts, _placedRunStations, false, LinesUp ? _placedRunStations : null, false);
                if (repair.Failures.Count > 0)
                {
                    foreach (var kvp in repair.Failures) LastPlacementReport.Fail(new ElementId(kvp.Key), kvp.Value);
                    return placed;
                }
                if (repair.Offsets.Values.All(offsets => offsets.Count == 0)) return placed;

                foreach (var host in hosts)
                {
                    if (!repair.Offsets.TryGetValue(host.Id.Value, out var offsets) || offsets.Count == 0) continue;
                    if (!(host.Location is LocationCurve loc) || !(loc.Curve is Line line))
                        throw new InvalidOperationException("The straight support host changed while completing its spacing.");
                    var size = GetSolidCatalogNominalSizeInches(host);
                    var rule = _cfg.GetRule(GetMEPCategory(host), GetSizeInches(host),
                        GetSystemName(host), GetMEPShape(host), size)!;
                    // The cache is seeded with fresh copies of the stations already placed on this
                    // host, so HasNearbyHanger can see them, and each new station is appended
                    // below.
                    _hangerLocationCache = _placedRunStations.TryGetValue(host.Id.Value, out var h)
                        ? h.Select(p => new XYZ(p.X, p.Y, p.Z)).ToList() : new List<XYZ>();
                    _scoped = null;
                    if (_linkedFabCheck != null)
                    {
                        // Coordination with linked fabrication is only scoped when that check
                        // exists, and it needs the host's bounds padded by the maximum rod length
                        // plus 3 ft.
                        var hostBounds = host.get_BoundingBox(null);
                        if (hostBounds == null)
                        {
                            LastPlacementReport.Fail(host.Id, "The host bounds are unavailable, so enabled pipe/duct coordination could not be checked.");
                            return placed;
                        }
                        _scoped = _linkedFabCheck.ScopeTo(hostBounds,
                            _cfg.MaxRodLengthFeet + 3.0, BuildSelfExclusionIds(host));
                    }
                    // Branch zones (if enabled), link-only and host-only fabrication zones, and
                    // beam zones are merged into one list; any source that is null contributes
                    // nothing.
                    var hostZones = MergeExclusionZones(
                        MergeExclusionZones(
                            MergeExclusionZones(
                                _cfg.AvoidBranchConnections ? BuildBranchExclusionZones(host, line) : null,
                                _scoped?.GetRunExclusionZones(line,
                                    LinkedFabAvoidanceChecker.Src.LinkOnly, BeamPadFt, 0.25)),
                            _scoped?.GetRunExclusionZones(line,
                                LinkedFabAvoidanceChecker.Src.HostOnly, BeamPadFt, 0.25)),
                        BeamZones(host, line, rule));
                    foreach (var offset in offsets)
                    {
                        ThrowIfCancelled();
                        if (placed >= maxPerRun)
                        {
                            LastPlacementReport.Fail(host.Id,
                                "Nearby attachment searches reached the run's retry limit. Review the remaining hanger spacing.");
                            return placed;
                        }
                        // The recovery predicate lets the repair plan reject shifted candidates,
                        // for example ones that break the end distance for this host and offset.
                        if (!TryPlaceSolidSupport(host, line, offset, rule, size ?? 0, view,
                                hostZones, out var actual, out var reason,
                                candidate => repair.AllowsRecovery(host.Id.Value, offset, candidate)))
                        {
                            LastPlacementReport.Fail(host.Id, reason);
                            return placed;
                        }
                        // The actual offset may differ from the requested one; for a line starting
                        // at (0,0,10) running along +X with actual 4.5, the station is (4.5,0,10).
                        var station = line.GetEndPoint(0) + line.Direction * actual;
                        RecordPlacedStation(host.Id, station);
                        _hangerLocationCache.Add(station);
                        placed++;
                    }
                }
            }
            return placed;
        }

        private bool TryPlaceSolidSupport(Element host, Line line, double offset,
            HangerRule rule, double nominal, View3D view,
            List<(double, double)> zones, out double keptOffset, out string failure,
            Func<double, bool> stationAllowed = null)
        {
            keptOffset = offset;
            failure = null;
            // The supplied line must match the host's own location line at both ends to within
            // 1e-6 ft, so that candidate offsets measured along it are true host stations.
            if (host == null || !host.Document.Equals(_doc) || line == null || rule == null
                || !(host.Location is LocationCurve loc) || !(loc.Curve is Line hostLine)
                || hostLine.GetEndPoint(0).DistanceTo(line.GetEndPoint(0)) > 1e-6
                || hostLine.GetEndPoint(1).DistanceTo(line.GetEndPoint(1)) > 1e-6)
            {
                failure = "Attachment recovery requires the selected straight host's own line.";
                return false;
            }

            var candidates = SolidHangerAttachmentSearch.Candidates(offset, line.Length);
            // Rod clearance is measured once per call and used twice: to filter candidate offsets
            // and, after placement, to test the real rod geometry.
            var rodClearance = SolidRodClearance(host, line, rule, nominal, view);
            var beamZones = BeamZones(host, line, rule);
            // lastReject keeps only the most recent cheap rejection reason; it is reported only if
            // no placement was ever attempted.
            string lastReject = null;
            string lastAttachmentFailure = null;
            bool loggedAttachmentFailure = false;
            int attachmentAttempts = 0;
            foreach (var candidate in candidates)
            {
                if (stationAllowed != null && !stationAllowed(candidate))
                {
                    lastReject = "Nearby stations fall outside the run's permitted clear hanger locations or end distance.";
                    continue;
                }
                var station = line.GetEndPoint(0) + line.Direction * candidate;
                if (!SolidHangerAttachmentSearch.OutsideExclusionZones(candidate, beamZones)) { lastReject = BeamBlockedReason; continue; }
                if (!SolidHangerAttachmentSearch.OutsideExclusionZones(candidate, zones))
                { lastReject = "Nearby stations overlap a branch, fitting or enabled MEP exclusion zone."; continue; }
                if (!SolidHangerAttachmentSearch.OutsideExclusionZones(candidate, rodClearance.Zones))
                { lastReject = RodBlockedReason; continue; }
                // A station counts as inside a wall using a tolerance of one inch (1/12 ft).
                if (_wallCheck != null && _wallCheck.IsInsideWall(station, 1.0 / 12.0))
                { lastReject = "Nearby stations are inside a wall."; continue; }
                if (HasNearbyHanger(station, 0.01)) { lastReject = "Nearby stations already have a support."; continue; }

                // Each attempt runs in its own SubTransaction, so a rejected shape can be rolled
                // back without affecting hangers already kept.
                using var tx = new SubTransaction(_doc);
                tx.Start();
                attachmentAttempts++;
                try
                {
                    var shape = SolidCatalogHangerService.Place(_doc, host, station, line.Direction,
                        rule.DirectShapeId, nominal, _cfg, view, rule.DirectShapeRodDiameterInches,
                        rule.DirectShapeAutoFit, rule.DirectShapeSpringLocation,
                        rule.DirectShapeAnchorType);
                    // Checks that need the real placed shape throw SolidHangerAttachmentException,
                    // which rolls back this attempt and moves on to the next candidate.
                    if (RodPassesThrough(shape, rodClearance))
                        throw new SolidHangerAttachmentException(RodBlockedReason);
                    if (CutsIntoAHanger(shape))
                        throw new SolidHangerAttachmentException(HangerInTheWayReason);
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rolled back the solid hanger attachment.");
                    // The body is remembered only after a successful commit, so a rolled-back
                    // shape never enters later CutsIntoAHanger checks.
                    RememberHangerBody(shape);
                    keptOffset = candidate;
                    // Notes are read after the commit; the catch keeps a bad note read from
                    // turning a kept hanger into a failure.
                    try { AddSolidSupportNotes(SolidSupportNotes(SolidCatalogHangerService.ReadState(shape))); }
                    catch { /* The shape is valid; a note-read failure must not undo it. */ }
                    // The shift is logged only when the kept station moved more than 1e-8 ft from
                    // the requested offset.
                    if (Math.Abs(candidate - offset) > 1e-8)
                    {
                        try { HangerTrace.Log($"   Solid attachment: shifted host={host.Id.Value} {offset:F3}ft -> {candidate:F3}ft; native structure attachment verified."); } catch { }
                    }
                    return true;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    // Regeneration failures abort the batch and are rethrown at once, with no
                    // explicit rollback here.
                    SolidCatalogHangerService.AbortBatchForRollback();
                    throw;
                }
                catch (SolidHangerBatchSafetyException)
                {
                    SolidCatalogHangerService.AbortBatchForRollback();
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    SolidHangerMeasurementPass.Invalidate(_doc);
                    throw;
                }
                catch (SolidHangerAttachmentException ex)
                {
                    // AbortBatchForRollback reports whether the active batch became invalid; if it
                    // did, this candidate's failure is escalated to a batch safety exception and
                    // the search stops.
                    bool batchInvalid = SolidCatalogHangerService.AbortBatchForRollback();
                    // Only the first failed attachment is diagnosed, to keep the trace small.
                    if (!loggedAttachmentFailure)
                    {
                        SolidHangerDiagnostics.FirstAttachmentFailure(host.Id.Value, candidate,
                            attachmentAttempts, ex.Message);
                        loggedAttachmentFailure = true;
                    }
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    SolidHangerMeasurementPass.Invalidate(_doc);
                    if (batchInvalid)
                        throw new SolidHangerBatchSafetyException(
                            "The preverified attachment/deck failed during the active run: " + ex.Message, ex);
                    lastAttachmentFailure = ex.Message;
                    continue;
                }
                catch (Exception ex)
                {
                    // Unlike attachment failures, any other exception ends the search at this
                    // candidate and returns false with its message, unless the batch is invalid,
                    // in which case it is escalated.
                    bool batchInvalid = SolidCatalogHangerService.AbortBatchForRollback();
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    SolidHangerMeasurementPass.Invalidate(_doc);
                    if (batchInvalid)
                        throw new SolidHangerBatchSafetyException(
                            "An active measured placement failed validation: " + ex.Message, ex);
                    failure = ex.Message;
                    return false;
                }
            }
            // Attachment failures take priority in the message and include how many placements
            // were attempted; otherwise the last filter rejection is reported, or a default if
            // there were no candidates at all.
            failure = lastAttachmentFailure == null
                ? lastReject ?? "No permitted station is available on this straight host with the required connection clearance."
                : $"No verified structural attachment was found at {attachmentAttempts} permitted nearby station(s) on this pipe. {lastAttachmentFailure}";
            return false;
        }

        /// <summary>
        /// Collects the non-blank level, schedule and type issue strings from a shape's state in
        /// that fixed order; a null state yields an empty list.
        /// </summary>
        private static List<string> SolidSupportNotes(Newtonsoft.Json.Linq.JObject state)
        {
            var notes = new List<string>();
            foreach (var key in new[] { "levelIssue", "scheduleIssue", "typeIssue" })
            {
                string value = (string)state?[key];
                if (!string.IsNullOrWhiteSpace(value)) notes.Add(value);
            }
            return notes;
        }

        /// <summary>
        /// Adds each note only once, using exact string matching against notes already in the
        /// report.
        /// </summary>
        private void AddSolidSupportNotes(IEnumerable<string> notes)
        {
            foreach (string note in notes)
                if (!LastPlacementReport.Notes.Contains(note)) LastPlacementReport.Notes.Add(note);
        }

        /// <summary>
        /// Clears every cached whole-run field, so the next pass has to reload support points
        /// before it uses them.
        /// </summary>
        private void ResetWholeRunPass()
        {
            _supportPoints = null;
            _supportUnplaced = null;
            _runEndWalks = null;
            _wholeRunKeptPartial = false;
            _elbowHolders = null;
        }

        /// <summary>
        /// Loads support points and damaged supports from the document, then returns the ids of
        /// unplaced supports, plus the catalog-reconcile ids when catalog retained stations are
        /// active.
        /// </summary>
        private HashSet<long> ReadWholeRunSupports(out HashSet<long> damagedSupports)
        {
            _supportPoints = HangerOwnershipIndex.ReadSupportPoints(_doc,
                out damagedSupports, out _supportUnplaced);
            var ownedIds = new HashSet<long>(_supportUnplaced);
            if (_catalogRetainedStations != null)
                ownedIds.UnionWith(HangerOwnershipIndex.ReadForCatalogReconcile(
                    _doc, out _));
            return ownedIds;
        }

        private HangerWholeRunLayout.Options WholeRunOptions()
        {
            // Config values are in inches and layout values are in feet, so each is divided by 12.
            double fitting = _cfg.FittingDistanceInches / 12.0;
            double overhang = _cfg.MaxEndOverhangInches / 12.0;
            double align = _cfg.AlignWithNeighbours ? _cfg.AlignToleranceInches : 0.0;
            return new HangerWholeRunLayout.Options
            {
                AlignTolerance = !FootingSleevePolicy.Finite(align) || align <= 0.0
                    ? 0.0 : Math.Max(1.0, Math.Min(60.0, align)) / 12.0,
                Elbows = string.Equals(_cfg.ElbowSupport, "bothArms", StringComparison.OrdinalIgnoreCase)
                    ? HangerWholeRunLayout.ElbowSupport.BothArms
                    : string.Equals(_cfg.ElbowSupport, "off", StringComparison.OrdinalIgnoreCase)
                        ? HangerWholeRunLayout.ElbowSupport.Off
                        : HangerWholeRunLayout.ElbowSupport.OneArm,
                Even = string.Equals(_cfg.HangerSpacingStyle, "even", StringComparison.OrdinalIgnoreCase),
                FittingDistance = !FootingSleevePolicy.Finite(fitting) || fitting < 0.5 ? 0.5 : fitting,
                MaxEndOverhang = !FootingSleevePolicy.Finite(overhang) || overhang <= 0.0 ? 0.0 : Math.Max(0.5, overhang),
                ElbowsHeldOutside = new Dictionary<long, double>(),
            };
        }

        private HangerRunLayout.Segment WholeRunPiece(Element element, bool contextOnly)
        {
            // Returns null for any host that cannot be a straight segment: underground items,
            // non-line locations, and non-straight fabrication parts.
            if (IsUnderground(element) || !(element.Location is LocationCurve lc)
                || !(lc.Curve is Line line)) return null;
            if (element is FabricationPart fab && !fab.IsAStraight()) return null;
            string category = GetMEPCategory(element);
            // When riser clamps are enabled, vertical pipes are left out here; this applies only
            // to the "Pipe" category.
            if (_cfg.AutoPlaceRiserClampsEnabled && category == "Pipe" && IsRiser(line,
                _cfg.RiserVerticalityThreshold)) return null;
            double size = GetSizeInches(element);
            double? solidNominalSize = GetSolidCatalogNominalSizeInches(element);
            var rule = _cfg.GetRule(category, size, GetSystemName(element),
                GetMEPShape(element), solidNominalSize);
            if (rule == null) return null;
            var choice = SelectHangerSupport(rule, GetSystemName(element));
            var connectors = FentaRel.Helpers.ConnectorHelper.GetEndConnectors(element);
            // The prefix keeps fabrication service ids and native system names apart, even when
            // the text after it is the same.
            string service = element is FabricationPart f
                ? "fab:" + f.ServiceId
                : "native:" + GetSystemName(element);
            // Connector profile keys are sorted with ordinal comparison, so the key does not
            // depend on which end is the start.
            string ends = string.Join(";", connectors
                .Select(ConnectorProfileKey).OrderBy(s => s, StringComparer.Ordinal));
            // Numbers use round-trip "R" formatting with the invariant culture, so the key is
            // exact and does not change with the locale's decimal separator; a solid-catalog rule
            // with no nominal size contributes 0.
            string key = string.Join("|",
                service, category, GetMEPShape(element),
                (rule.UsesSolidCatalog ? solidNominalSize.GetValueOrDefault() : size).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                ends, _cfg.Rules.IndexOf(rule), rule.HangerSource,
                rule.DirectShapeId,
                rule.DirectShapeRodDiameterInches.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                rule.DirectShapeAutoFit,
                rule.DirectShapeSpringLocation,
                rule.DirectShapeAnchorType,
                choice?.ServiceName, choice?.ButtonName);
            // Start and End follow the host line's own endpoint order, and the span is the matched
            // rule's maximum span in feet.
            return new HangerRunLayout.Segment
            {
                Id = element.Id.Value, Start = P(line.GetEndPoint(0)),
                End = P(line.GetEndPoint(1)), Key = key, ContextOnly = contextOnly,
                Span = rule.MaxSpanFeet
            };
        }
    }
}
