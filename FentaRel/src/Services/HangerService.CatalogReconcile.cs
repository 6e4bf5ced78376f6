using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json.Linq;
using FentaRel.Services.Hangers;
using FentaRel.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Services;

public partial class HangerService
{
    internal HangerPlacementReport ReconcileCatalogHangers(
        IList<Element> targets)
    {
        // Precondition: the caller must already hold an open transaction, because refreshes are
        // written without committing their own.
        if (!_doc.IsModifiable)
            throw new InvalidOperationException(
                "Catalog reconciliation requires an ordinary project transaction.");
        // Each call starts a new report, so earlier notes and failures never leak into this
        // result.
        LastPlacementReport = new HangerPlacementReport();
        // Only live targets from this document that use a catalog rule are kept. Duplicates by
        // UniqueId collapse to the first, compared ordinally.
        Dictionary<string, Element> exact = targets
            .Where(e => e != null && e.Document.Equals(_doc)
                && UsesCatalogRule(e))
            .GroupBy(e => e.UniqueId)
            .Select(g => g.First())
            .ToDictionary(e => e.UniqueId, StringComparer.Ordinal);
        HashSet<long> damaged;
        // Hosts in either set are left untouched: their supports are neither refreshed nor
        // recorded as retained.
        HashSet<long> protectedHosts =
            Hangers.HangerOwnershipIndex.ReadForCatalogReconcile(_doc,
                out damaged);
        Dictionary<long, List<HangerRunLayout.Point>> retained =
            new Dictionary<long, List<HangerRunLayout.Point>>();
        List<string> supportNotes = new List<string>();
        // Measures, before anything is written, the same supports the loop below will refresh:
        // catalog solid supports whose recorded host is among the exact targets and is neither
        // protected nor damaged.
        SolidCatalogHangerService.PremeasureRefresh(_doc, new FilteredElementCollector(_doc)
            .OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(s => s.ApplicationId == "FentaRel.SolidCatalogHanger"
                && SolidCatalogHangerService.ReadHostIdentity(s,
                    out string id, out _)
                && exact.TryGetValue(id, out Element h)
                && !protectedHosts.Contains(h.Id.Value)
                && !damaged.Contains(h.Id.Value)).ToList(), _cfg);
        foreach (DirectShape support in new FilteredElementCollector(_doc)
            .OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(s => s.ApplicationId == "FentaRel.SolidCatalogHanger"))
        {
            // Same filter as the premeasure above, so the set that was measured and the set that
            // is refreshed agree.
            if (!SolidCatalogHangerService.ReadHostIdentity(support,
                    out string identity, out string _)
                || !exact.TryGetValue(identity, out Element host)
                || protectedHosts.Contains(host.Id.Value)
                || damaged.Contains(host.Id.Value)) continue;
            // Refreshed with commit off, so the write belongs to the caller's open transaction.
            if (!SolidCatalogHangerService.RefreshOwned(_doc, support, _cfg,
                    out string failure))
            {
                LastPlacementReport.Fail(host.Id, "Existing catalog support "
                    + "could not be refreshed: " + failure);
                // The first support that cannot be refreshed ends the whole reconciliation, so no
                // new hanger is placed around a run whose existing supports are in an unknown
                // state.
                return LastPlacementReport;
            }
            JObject state = SolidCatalogHangerService.ReadState(support);
            supportNotes.AddRange(SolidSupportNotes(state));
            // The refreshed state must carry a three-value pipe centre, because that point becomes
            // the retained station and is checked against the host.
            if (!(state?["pipeCenterFeet"] is JArray station) || station.Count != 3)
                throw new InvalidOperationException(
                    "An existing catalog support has no verified pipe station. "
                    + "Existing supports were preserved.");
            XYZ center = new XYZ((double)station[0], (double)station[1],
                (double)station[2]);
            Line run = ((LocationCurve)host.Location).Curve as Line;
            // A host whose curve is not a straight line gets NaN here, which the check below turns
            // into an error.
            double along = run == null ? double.NaN
                : (center - run.GetEndPoint(0)).DotProduct(run.Direction);
            // A station counts as on its host only when its projection lies within the segment,
            // allowing 1e-5 ft past either end, and the point sits no more than 1e-4 ft off the
            // centreline. For example, a centre 0.0002 ft to the side of a 10 ft line is rejected.
            if (run == null || double.IsNaN(along) || double.IsInfinity(along)
                || along < -1.0e-5 || along > run.Length + 1.0e-5
                || center.DistanceTo(run.GetEndPoint(0)
                    + run.Direction * along) > 1.0e-4)
                throw new InvalidOperationException(
                    "An existing catalog support does not identify a station "
                    + "on its exact current host.");
            // Stations are grouped by host id, so a host with several supports keeps all of them.
            if (!retained.TryGetValue(host.Id.Value, out List<HangerRunLayout.Point> values))
                retained[host.Id.Value] = values = new List<HangerRunLayout.Point>();
            values.Add(P(center));
        }
        try
        {
            // Retained stations are visible to placement only for this call. The finally block
            // clears them even when placement throws, so a later ordinary placement never sees
            // them.
            _catalogRetainedStations = retained;
            PlaceHangers(exact.Values.ToList());
            AddSolidSupportNotes(supportNotes);
            return LastPlacementReport;
        }
        finally
        {
            _catalogRetainedStations = null;
        }
    }

    private HashSet<ElementId> SnapshotLayoutHangers()
    {
        // Null means "take no snapshot", either because layout points are switched off or because
        // reading failed. AddNewHangerLayoutPoints then does nothing.
        if (!_cfg.CreateLayoutPoints) return null;
        try
        {
            return new HashSet<ElementId>(PointLayoutService.CollectLayoutHangers(_doc));
        }
        // Regeneration trouble belongs to the surrounding cancellation or
        // failure mode, so it is passed on unchanged.
        catch (RegenerationFailedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LastPlacementReport.Notes.Add(
                "Layout points were not added: cannot inspect existing hangers: "
                + ex.Message);
            return null;
        }
    }

    private void AddNewHangerLayoutPoints(HashSet<ElementId> before)
    {
        // With no snapshot there is nothing to tell new hangers from old ones, so no points are
        // added.
        if (before == null) return;
        try
        {
            List<ElementId> added = PointLayoutService.CollectLayoutHangers(_doc)
                .Where(id => !before.Contains(id)).ToList();
            // No new hangers means no layout-point summary is written to the report.
            if (added.Count == 0) return;
            PointLayoutService.RodLayoutPlaceResult result =
                new PointLayoutService(_doc).PlaceMissingHangerPoints(added, 1.0 / 12.0);
            LastPlacementReport.LayoutPoints =
                new HangerPlacementReport.LayoutPointSummary
                {
                    Ok = result.Ok,
                    PointsPlaced = result.PointsPlaced,
                    PointsUpdated = result.PointsUpdated,
                    PointsSkipped = result.PointsSkipped,
                    PointsExisting = result.PointsExisting,
                    PointsCovered = result.PointsCovered,
                    UnsupportedHangers = result.UnsupportedHangers,
                    HangersScanned = result.HangersScanned,
                    Error = result.Error,
                    Errors = result.Errors,
                    Warnings = result.Warnings
                };
            LastPlacementReport.Notes.Add(
                $"Layout points: {result.PointsPlaced} added, "
                + $"{result.PointsExisting} existing, "
                + $"{result.PointsCovered} covered by another point, "
                + $"{result.PointsSkipped} skipped.");
            LastPlacementReport.Notes.AddRange(result.Errors.Select(e => "Layout point: " + e));
            LastPlacementReport.Notes.AddRange(result.Warnings.Select(w => "Layout point: " + w));
        }
        // Regeneration trouble belongs to the enclosing transaction failure
        // path; routing it through the optional-layout note would mask it.
        catch (RegenerationFailedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LastPlacementReport.Notes.Add(
                "Hangers were kept; layout points could not be added: " + ex.Message);
        }
    }

    /// <summary>True when the user has asked runs to "line up": spacing by
    /// the whole run and aligning with neighbours are both on.</summary>
    private bool LinesUp => _cfg.SpaceByWholeRun && _cfg.AlignWithNeighbours;

    /// <summary>
    /// Forgets the geometry the line-up works from, so the next placement
    /// reads the model afresh instead of what it knew at the last calibration.
    ///
    /// The refresh path rebuilds hangers *in the same session*, and this class
    /// is created fresh per command, so left alone the caches would describe
    /// the run before the rebuild — stale bounds recorded against members that
    /// no longer exist, and an axis read before anything pointed at one.
    /// </summary>
    private void ResetLineUp()
    {
        _hostAxes   = null;
        _hangerBodies = null;
    }

    /// <summary>The bounds a hanger owns, from its surfaced record where that
    /// exists (exact, and the same record every read trusts) and from its own
    /// geometry where it does not.
    ///
    /// The fallback matters more here than anywhere else: the point of a
    /// hanger that records nothing is precisely that it fell outside this
    /// extension, so those are the hangers most likely to be sitting in a run
    /// that is about to be laid out.</summary>
    private static double[]? BodyOf(DirectShape shape, JObject? state)
    {
        // State first: one read, and the exact answer for every hanger this
        // extension wrote.
        if (state?["shapeBoundsFeet"] is JArray surfaced && surfaced.Count == 6)
            return surfaced.Select(v => (double)v).ToArray();
        // Otherwise the element's own box: its eight corners carried through
        // the box transform into model coordinates.
        var box = shape?.get_BoundingBox(null);
        if (box == null) return null;
        double[] acc = { double.PositiveInfinity, double.PositiveInfinity,
                         double.PositiveInfinity, double.NegativeInfinity,
                         double.NegativeInfinity, double.NegativeInfinity };
        // Each bit of i chooses min or max on one axis. For example, i = 5 (bits 1 and 4) gives
        // (Max.X, Min.Y, Max.Z). All eight corners are taken because a rotated box transform can
        // move any corner to an extreme.
        for (int i = 0; i < 8; i++)
        {
            var w = box.Transform.OfPoint(new XYZ(
                (i & 1) == 0 ? box.Min.X : box.Max.X,
                (i & 2) == 0 ? box.Min.Y : box.Max.Y,
                (i & 4) == 0 ? box.Min.Z : box.Max.Z));
            acc[0] = Math.Min(acc[0], w.X); acc[1] = Math.Min(acc[1], w.Y);
            acc[2] = Math.Min(acc[2], w.Z); acc[3] = Math.Max(acc[3], w.X);
            acc[4] = Math.Max(acc[4], w.Y); acc[5] = Math.Max(acc[5], w.Z);
        }
        return acc;
    }

    /// <summary>Whether a hanger already in the model overlaps the
    /// piece being placed. False unless the user is lining runs up, and
    /// false whenever either box cannot be read: we would rather leave a piece
    /// where it is than invent an obstacle out of a failed measurement.</summary>
    private bool CutsIntoAHanger(DirectShape? placed)
    {
        if (!LinesUp || placed == null) return false;
        double[]? mine = BodyOf(placed,
            Hangers.SolidCatalogHangerService.ReadState(placed));
        // A box with any non-finite bound is treated as no overlap.
        if (mine == null ||
            mine.Any(v => double.IsNaN(v) || double.IsInfinity(v))) return false;
        // The cache is built once, on first use, from every catalog support in the model. Cached
        // entries use geometry bounds only, because the state is passed as null.
        if (_hangerBodies == null)
        {
            _hangerBodies = new List<KeyValuePair<ElementId, double[]>>();
            foreach (DirectShape ds in new FilteredElementCollector(_doc)
                .OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .Where(s => s.ApplicationId == "FentaRel.SolidCatalogHanger"))
            {
                if (ds.Id == placed.Id) continue;
                double[]? b = BodyOf(ds, null);
                if (b != null) _hangerBodies.Add(new KeyValuePair<ElementId, double[]>(ds.Id, b));
            }
        }
        // Boxes INSET by a hair. Hangers that "line up" rest on the same
        // surface, so their boxes share a boundary plane exactly — and an
        // exact-intersection test reads that shared plane as an overlap and
        // declines a station where nothing is actually touching. The inset is
        // about a sixteenth of an inch: it forgives coincident faces, and
        // could not change an honest measurement.
        double touch = BodyShrinkFeet;
        // The loop runs backwards so RemoveAt does not skip the next entry.
        for (int i = _hangerBodies.Count - 1; i >= 0; i--)
        {
            var other = _hangerBodies[i];
            if (other.Key == placed.Id) continue;
            double[] b = other.Value;
            // Separating-axis test on boxes shrunk by touch on every side. For example, with touch
            // = 0.005, a box whose max X is 2.0 and another whose min X is 2.0 become 1.995 and
            // 2.005 after the shrink, so they count as apart.
            if (mine[0] + touch >= b[3] - touch || b[0] + touch >= mine[3] - touch
                || mine[1] + touch >= b[4] - touch || b[1] + touch >= mine[4] - touch
                || mine[2] + touch >= b[5] - touch || b[2] + touch >= mine[5] - touch)
                continue;
            // Liveness is checked only when boxes overlap, so stale entries are pruned only as
            // they are met.
            if (_doc.GetElement(other.Key) is not Element live || !live.IsValidObject)
            {
                _hangerBodies.RemoveAt(i);   // a hanger deleted since it was cached
                continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>Adds a hanger this session has just committed to the overlap
    /// cache, so the next station measures against what is really there rather
    /// than what the model held before.</summary>
    private void RememberHangerBody(DirectShape? kept)
    {
        // When the cache has not been built yet, nothing is added: its first build will read this
        // hanger from the model.
        if (!LinesUp || kept == null || _hangerBodies == null) return;
        double[]? b = BodyOf(kept, Hangers.SolidCatalogHangerService.ReadState(kept));
        if (b != null) _hangerBodies.Add(new KeyValuePair<ElementId, double[]>(kept.Id, b));
    }

    /// <summary>
    /// The direction of a host's centreline, or <c>null</c> when the element
    /// carries no straight line of its own.
    ///
    /// Cached, because it is asked of every other host near a run on every
    /// station.
    /// </summary>
    private HangerRunLayout.Point? AxisOf(long hostId)
    {
        // Misses are cached as null as well, so a host without a straight line is read only once.
        _hostAxes ??= new Dictionary<long, HangerRunLayout.Point?>();
        if (_hostAxes.TryGetValue(hostId, out HangerRunLayout.Point? cached))
            return cached;
        HangerRunLayout.Point? found = null;
        try
        {
            Element? host = _doc.GetElement(new ElementId(hostId));
            if (host?.Location is LocationCurve lc && lc.Curve is Line l)
                found = P(l.Direction);
        }
        catch (RegenerationFailedException) { throw; } catch (Exception) { }
        _hostAxes[hostId] = found;
        return found;
    }

    /// <summary>
    /// The hangers of other hosts within reach of the pieces being hung, each
    /// marked with its own host's centreline direction.
    ///
    /// <para>Both the support points already known and the stations this
    /// session has placed are offered; those on the pieces themselves are
    /// left out.</para>
    /// </summary>
    private List<HangerWholeRunLayout.Mark> HangersBeside(
        Dictionary<long, HangerRunLayout.Segment>? pieces,
        IDictionary<long, List<HangerRunLayout.Point>>? placed,
        double reach)
    {
        var marks = new List<HangerWholeRunLayout.Mark>();
        if (pieces == null || pieces.Count == 0) return marks;
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity,
               minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity,
               maxZ = double.NegativeInfinity;
        void Take(long hostId, double x, double y, double z)
        {
            // Take reads minX through maxZ at call time. It is called only after the box below has
            // been grown by reach.
            if (x < minX || x > maxX || y < minY || y > maxY
                || z < minZ || z > maxZ) return;   // too far away to touch
            HangerRunLayout.Point? axis = AxisOf(hostId);
            if (axis != null) marks.Add(new HangerWholeRunLayout.Mark(
                new HangerRunLayout.Point(x, y, z), axis.Value));
        }
        foreach (HangerRunLayout.Segment p in pieces.Values)
        {
            foreach (HangerRunLayout.Point q in new[] { p.Start, p.End })
            {
                minX = Math.Min(minX, q.X); minY = Math.Min(minY, q.Y);
                minZ = Math.Min(minZ, q.Z);
                maxX = Math.Max(maxX, q.X); maxY = Math.Max(maxY, q.Y);
                maxZ = Math.Max(maxZ, q.Z);
            }
        }
        // Example: pieces spanning x 0 to 10 with a reach of 2 accept points with x from -2 to 12,
        // and the same on y and z.
        minX -= reach; minY -= reach; minZ -= reach;
        maxX += reach; maxY += reach; maxZ += reach;
        if (_supportPoints != null)
            foreach (var kv in _supportPoints)
            {
                // Points on the pieces' own hosts are skipped, so a run is never marked against
                // itself.
                if (pieces.ContainsKey(kv.Key) || kv.Value == null) continue;
                foreach (XYZ q in kv.Value) if (q != null) Take(kv.Key, q.X, q.Y, q.Z);
            }
        if (placed != null)
            foreach (var kv in placed)
            {
                if (pieces.ContainsKey(kv.Key) || kv.Value == null) continue;
                foreach (HangerRunLayout.Point q in kv.Value) Take(kv.Key, q.X, q.Y, q.Z);
            }
        return marks;
    }

    /// <summary>
    /// Work out every solid catalog hanger's station before the transaction
    /// writes the first shape.
    ///
    /// The placement loop's order was accidental: a run it reached later
    /// could see the supports earlier pipes had just regenerated into the
    /// model, and place elsewhere than an undisturbed model would have been.
    /// Placing an identical layout must not depend on which pipe the pass
    /// reached first, so this pass asks no question about any support's
    /// presence — only its size against its pipe, which is the one thing the
    /// placement loop also consults when it plans.
    ///
    /// It measures for every run, line-up or not.
    /// </summary>
    private void PremeasureSolidRuns(
        IList<IList<Element>>? runs,
        HangerRunLayout.Plan runPlan,
        View3D view)
    {
        if (runs == null || runPlan == null
            || !Hangers.SolidCatalogHangerService.MeasuresFirst(_doc, _cfg)) return;
        Stopwatch watch = Stopwatch.StartNew();
        int pieces = 0, measurements = 0;
        try
        {
        foreach (IList<Element> members in runs)
        {
            HangerRunLayout.Plan preview = runPlan;
            // A lined-up run whose members all belong to it alone gets its
            // own ordinary-run plan; otherwise the shared plan is used.
            HashSet<long> runIds = new HashSet<long>(
                members.Select(host => host.Id.Value));
            // A private plan is built only when lining up, when no member failed in the shared
            // plan, when at least one avoidance checker exists, and when every member's run group
            // lies inside this run.
            if (LinesUp && !members.Any(host => runPlan.Failures.ContainsKey(host.Id.Value))
                && (_wallCheck != null || _linkedFabCheck != null || _framingCheck != null)
                && members.All(host => runPlan.RunMembers.TryGetValue(host.Id.Value, out List<long> ids)
                    && ids.All(runIds.Contains)))
            {
                // If a private plan cannot be built, the shared plan is used instead.
                preview = BuildOrdinaryRunPlan(members, null, true,
                    LinesUp ? _placedRunStations : null, false) ?? runPlan;
            }
            foreach (Element host in members)
            {
                if (CancelRequested) return;
                try
                {
                    if (IsUnderground(host) || host.Location is not LocationCurve lc
                        || lc.Curve is not Line line)
                        continue;
                    // A curved diffuser/boot is a profile, not a straight run.
                    if (host is FabricationPart fab && !fab.IsAStraight()) continue;
                    // A run the planner could not connect has no stations, so
                    // measuring one for it would place a support on a model
                    // the report is about to say could not be read.
                    if (preview.Failures.ContainsKey(host.Id.Value)) continue;
                    string cat = GetMEPCategory(host);
                    double? nominalInches = GetSolidCatalogNominalSizeInches(host);
                    HangerRule? rule = _cfg.GetRule(
                        cat, GetSizeInches(host), GetSystemName(host),
                        GetMEPShape(host), nominalInches);
                    // Only catalog pipe rules on level lines are measured; a direction whose Z
                    // part exceeds 1e-5 is skipped.
                    if (rule?.UsesSolidCatalog != true || cat != "Pipe"
                        || Math.Abs(line.Direction.Z) > 1.0e-5) continue;
                    if (_cfg.AutoPlaceRiserClampsEnabled
                        && IsRiser(line, _cfg.RiserVerticalityThreshold)) continue;
                    List<double> offsets = preview.Offsets.TryGetValue(
                            host.Id.Value, out List<double> planned)
                        ? planned
                        : ComputeHangerOffsets(line.Length, rule.MaxSpanFeet, 0.5);
                    if (offsets.Count == 0) continue;
                    List<(double AlongFeet, double VerticalFeet)>? fabricationExclusions = null;
                    List<(double AlongFeet, double VerticalFeet)>? linkedFabricationExclusions = null;
                    if (_linkedFabCheck != null)
                    {
                        BoundingBoxXYZ box = host.get_BoundingBox(null);
                        if (box == null) continue;
                        LinkedFabAvoidanceChecker.Scoped check =
                            _linkedFabCheck.ScopeTo(box, _cfg.MaxRodLengthFeet + 2.0 + 1.0,
                                BuildSelfExclusionIds(host));
                        fabricationExclusions = check.GetRunExclusionZones(line,
                            LinkedFabAvoidanceChecker.Src.LinkOnly,
                            BeamPadFt, 0.25);
                        // Same fabrication in the active model must repel its own supports too.
                        linkedFabricationExclusions = check.GetRunExclusionZones(line,
                            LinkedFabAvoidanceChecker.Src.HostOnly,
                            BeamPadFt, 0.25);
                    }
                    // Branch, linked, host fabrication, rod and beam zones are folded into one
                    // list that every candidate must clear.
                    List<(double AlongFeet, double VerticalFeet)>? solid =
                        MergeExclusionZones(MergeExclusionZones(
                            MergeExclusionZones(MergeExclusionZones(
                                _cfg.AvoidBranchConnections
                                    ? BuildBranchExclusionZones(host, line)
                                    : null,
                                fabricationExclusions),
                                linkedFabricationExclusions),
                            SolidRodZones(host, line, rule,
                                nominalInches ?? 0.0, view)),
                        BeamZones(host, line, rule));
                    // An anchor type that is blank or "none", compared case-insensitively, leaves
                    // the rule unconstrained.
                    bool anchorConstrained = !string.IsNullOrWhiteSpace(
                        rule.DirectShapeAnchorType)
                        && !string.Equals(rule.DirectShapeAnchorType, "none",
                            StringComparison.OrdinalIgnoreCase);
                    foreach (double desired in offsets)
                    {
                        pieces++;
                        // Candidates are tried in the order the search yields them. The first one
                        // accepted by the break below ends the search for this offset.
                        foreach (double along in FentaRel.Services.Hangers
                                     .SolidHangerAttachmentSearch.Candidates(
                                         desired, line.Length))
                        {
                            if (!preview.AllowsRecovery(host.Id.Value, desired, along))
                                continue;
                            if (!FentaRel.Services.Hangers.SolidHangerAttachmentSearch
                                .OutsideExclusionZones(along, solid)) continue;
                            XYZ at = line.GetEndPoint(0) + line.Direction * along;
                            if (_wallCheck != null && _wallCheck.IsInsideWall(at, 1.0 / 12.0))
                                continue;
                            SolidCatalogHangerService.Premeasured outcome =
                                SolidCatalogHangerService.PremeasureStation(
                                    _doc, host, at, line.Direction,
                                    rule.DirectShapeId,
                                    nominalInches ?? 0.0,
                                    _cfg, view,
                                    rule.DirectShapeRodDiameterInches,
                                    rule.DirectShapeAutoFit);
                            // A None outcome stops the whole pass, not just this host, and the
                            // finally block still records the trace.
                            if (outcome == SolidCatalogHangerService.Premeasured.Off) return;
                            measurements++;
                            // An anchor-constrained rule (e.g. anchorStrut) is
                            // measured identically on a deck/shell as on a beam,
                            // so taking the FIRST structure along would commit a
                            // station on an element whose type does not exist and
                            // the later placement would skip it (null type id).
                            // Keep trying further stations until one is accepted.
                            if (outcome == SolidCatalogHangerService.Premeasured.Deck
                                || (outcome == SolidCatalogHangerService.Premeasured.OtherStructure
                                    && !anchorConstrained))
                                break;
                        }
                    }
                }
                // Regeneration failure belongs to the enclosing transaction;
                // do not let a preview firewall turn it into an ordinary skip.
                catch (RegenerationFailedException) { throw; }
                catch (Exception)
                {
                    // Preview only: an element that cannot be measured here
                    // is still measured by the placement loop below, which
                    // owns the error reporting and fallback policy.
                }
            }
        }
        }
        catch (RegenerationFailedException) { throw; }
        catch (Exception)
        {
            // Any other failure ends the preview quietly; the placement loop measures again and
            // reports.
            return;
        }
        finally
        {
            // Runs on every exit path, so cancelled and aborted passes are traced with their
            // partial counts.
            SolidCatalogHangerService.TracePremeasure("placement", pieces,
                measurements, watch.Elapsed.TotalMilliseconds, 0);
        }
    }
}
