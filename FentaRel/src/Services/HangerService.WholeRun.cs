using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services.Hangers;
using static FentaRel.Services.Hangers.HangerRunLayout;
using static FentaRel.Services.Hangers.HangerWholeRunLayout;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    public partial class HangerService
    {
        /// <summary>
        /// A count of -1 with an empty document key means no supports have been cached yet.
        /// </summary>
        private static int _supportsCacheServiceCount = -1;
        private static string _supportsCacheDocKey = "";
        private static readonly HashSet<string> _bundledLoadAttempted = new(StringComparer.OrdinalIgnoreCase);
        private static readonly RodClearance NoRodClearance = new();

        // Lays out hangers over whole runs: the selected pieces plus the straight pieces
        // of the same size they connect to. With coordinateWalls, wall, linked fabrication
        // and framing zones shape the layout; a coordinated layout (everyRun=false) with
        // nothing to avoid returns null.
        private HangerRunLayout.Plan BuildWholeRunPlan(
            IList<Element> elements,
            IDictionary<long, List<HangerRunLayout.Point>>? retainedOverride,
            bool coordinateWalls,
            IDictionary<long, List<HangerRunLayout.Point>>? besidePlaced = null,
            bool everyRun = false)
        {
            Dictionary<long, List<(double lo, double hi)>>? zones = null;
            // Zones are gathered only when coordination is on and some checker exists, or when
            // every run is laid out regardless.
            if (coordinateWalls && (((_wallCheck != null) || (_linkedFabCheck != null) || (_framingCheck != null)) || everyRun))
            {
                zones = elements
                    .Where(element => element.Location is LocationCurve { Curve: Line })
                    .ToDictionary(
                        element => element.Id.Value,
                        element => _wallCheck == null
                            ? new List<(double lo, double hi)>()
                            : _wallCheck.GetRunExclusionZones((Line)((LocationCurve)element.Location).Curve));
                if (!everyRun)
                {
                    // Framing zones are tested here as well as wall zones, so a run with only
                    // overhead framing still gets a coordinated layout.
                    var hasZones = zones.Values.Any(zones => zones.Count > 0)
                        || elements.Any(element => SolidRodZones(element) != null || BeamZones(element) != null);
                    // A coordinated pass with nothing to avoid returns null and leaves layout to
                    // the caller.
                    if (!hasZones) return null;
                }
            }
            _runEndWalks ??= new Dictionary<(long, int), RunEndWalk>();
            var pieces = new Dictionary<long, HangerRunLayout.Segment>();
            var elementsByPiece = new Dictionary<long, Element>();
            var queue = new Queue<Element>();
            foreach (var element in elements)
            {
                var piece = WholeRunPiece(element, false);
                if (piece == null || pieces.ContainsKey(piece.Id)) continue;
                pieces[piece.Id] = piece;
                elementsByPiece[piece.Id] = element;
                queue.Enqueue(element);
            }
            // This caps how many neighbouring pieces the walk may add to the run, so a very large
            // connected system stops growing after 4000 additions.
            var maximum = 4000;
            // Follows each piece through both ends, joining straight neighbours with the
            // same key and span into the run.
            var visited = new HashSet<long>();
            var deadEnds = new List<(HangerRunLayout.Segment piece, int side, RunEndWalk walk)>();
            while (queue.Count > 0)
            {
                var element = queue.Dequeue();
                if (!visited.Add(element.Id.Value)) continue;
                var piece = pieces[element.Id.Value];
                // Only pieces with exactly two end connectors are walked. Other pieces keep zero
                // neighbours and no elbow on both sides.
                if (ConnectorHelper.GetEndConnectors(element).Count != 2) continue;
                var line = (Line)((LocationCurve)element.Location).Curve;
                for (var side = 0; side < 2; side++)
                {
                    var walk = WalkRunEnd(element, side, line);
                    var neighbour = 0L;
                    if (walk.Straight != null)
                    {
                        var id = walk.Straight.Id.Value;
                        if (!pieces.ContainsKey(id) && maximum > 0)
                        {
                            HangerRunLayout.Segment other = null;
                            try { other = WholeRunPiece(walk.Straight, true); }
                            // A regeneration failure is the host document's own error
                            // and must keep Revit's recovery flow. Anything else
                            // proves only that this neighbour is unreadable, so the
                            // run keeps the straight pieces it already identified.
                            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                            catch { }
                            // A neighbour joins the run only if its key matches and its span
                            // matches this piece to within 1e-7.
                            if (other != null && other.Key == piece.Key
                                && Math.Abs(other.Span - piece.Span) <= 1e-7)
                            {
                                pieces[id] = other;
                                elementsByPiece[id] = walk.Straight;
                                queue.Enqueue(walk.Straight);
                                maximum--;
                            }
                        }
                        // A piece that was already in the run still becomes the neighbour, even
                        // though it is not queued again.
                        if (pieces.ContainsKey(id)) neighbour = id;
                    }
                    if (side == 0) piece.StartNeighbour = neighbour;
                    else piece.EndNeighbour = neighbour;
                    // A dead end on an elbow records the elbow and the path walked to it.
                    if (neighbour == 0 && walk.Elbow != 0)
                    {
                        if (side == 0) { piece.StartElbow = walk.Elbow; piece.StartElbowPath = walk.Path; }
                        else { piece.EndElbow = walk.Elbow; piece.EndElbowPath = walk.Path; }
                        // Dead ends on elbows are collected so that supports on the far arm can be
                        // credited after the walk.
                        deadEnds.Add((piece, side, walk));
                    }
                }
            }
            var options = WholeRunOptions();
            if (options.AlignTolerance > 0)
                options.AlignOutside = HangersBeside(pieces, besidePlaced, options.AlignReach);
            // An elbow whose other arm lies outside this run and already carries a support
            // near the elbow counts as held from outside, at that support's distance.
            if (options.Elbows == HangerWholeRunLayout.ElbowSupport.OneArm && _supportPoints != null)
            {
                // A support on the far arm counts only within the fitting distance plus 0.5 ft of
                // where that arm starts.
                var tolerance = options.FittingDistance + 0.5;
                foreach (var dead in deadEnds)
                {
                    var other = dead.walk.OtherArm;
                    if (other == null || pieces.ContainsKey(other.Id.Value)) continue;
                    if (dead.walk.OtherArmStart == null) continue;
                    if (!_supportPoints.TryGetValue(other.Id.Value, out var supports) || supports.Count == 0) continue;
                    if ((other.Location as LocationCurve)?.Curve is not Line shortLine) continue;
                    double? best = null;
                    foreach (var point in supports)
                    {
                        var along = (point - shortLine.GetEndPoint(0)).DotProduct(shortLine.Direction);
                        // Supports up to 0.01 ft past either end of the arm are accepted and
                        // clamped onto the line.
                        if (along < -0.01 || along > shortLine.Length + 0.01) continue;
                        var onLine = shortLine.GetEndPoint(0) + shortLine.Direction
                            * Math.Max(0, Math.Min(shortLine.Length, along));
                        var off = onLine.DistanceTo(dead.walk.OtherArmStart);
                        if (off <= tolerance + 1e-6 && (best == null || off < best.Value)) best = off;
                    }
                    if (best == null) continue;
                    // When several dead ends share one elbow, the nearest outside support wins.
                    if (!options.ElbowsHeldOutside.TryGetValue(dead.walk.Elbow, out var previous)
                        || best.Value < previous)
                        options.ElbowsHeldOutside[dead.walk.Elbow] = best.Value;
                }
            }
            if (_elbowHolders != null)
                foreach (var dead in deadEnds)
                {
                    if (!_elbowHolders.TryGetValue(dead.walk.Elbow, out var holder)) continue;
                    if (pieces.ContainsKey(holder.element)) continue;
                    // A NaN holder distance carries no usable offset and is skipped.
                    if (double.IsNaN(holder.off)) continue;
                    // An elbow credited from measured supports above keeps that distance, and the
                    // holder record only fills elbows still open.
                    if (options.ElbowsHeldOutside.ContainsKey(dead.walk.Elbow)) continue;
                    options.ElbowsHeldOutside[dead.walk.Elbow] = holder.off;
                }
            // Retained stations come from the caller's override when one is given, otherwise from
            // the catalog set.
            var retained = retainedOverride ?? _catalogRetainedStations;
            var overlaid = new Dictionary<long, List<HangerRunLayout.Point>>();
            foreach (var pair in pieces)
            {
                var stations = new List<HangerRunLayout.Point>();
                if (_supportPoints != null
                    && _supportPoints.TryGetValue(pair.Key, out var geometry))
                {
                    var geometryLine = (Line)((LocationCurve)elementsByPiece[pair.Key].Location).Curve;
                    foreach (var point in geometry)
                    {
                        var along = (point - geometryLine.GetEndPoint(0)).DotProduct(geometryLine.Direction);
                        // Existing support points are projected onto the piece's line. Points more
                        // than 0.01 ft past either end, or NaN projections, are dropped.
                        if (double.IsNaN(along) || along < -0.01 || along > geometryLine.Length + 0.01) continue;
                        stations.Add(P(geometryLine.GetEndPoint(0) + geometryLine.Direction
                            * Math.Max(0, Math.Min(geometryLine.Length, along))));
                    }
                }
                if (retained != null
                    && retained.TryGetValue(pair.Key, out var hangerStations)
                    && hangerStations != null)
                    stations.AddRange(hangerStations);
                // Only pieces that carry existing or retained stations appear in the overlay.
                if (stations.Count > 0) overlaid[pair.Key] = stations;
            }
            // Pieces are ordered by id so that every Build call below sees the same order.
            var orderedPieces = pieces.Values.OrderBy(piece => piece.Id).ToList();
            // Without zones the layout is built once, with no exclusions, rescue or fallback.
            if (zones == null) return Build(orderedPieces, overlaid, options);
            var builtExclusions = new Dictionary<long, List<(double lo, double hi)>>();
            var solidExclusions = new Dictionary<long, List<(double lo, double hi)>>();
            var strippableWallZones = false;
            foreach (var piece in orderedPieces)
            {
                // Context-only pieces and pieces without a straight line are not given exclusions.
                if (piece.ContextOnly || !zones.TryGetValue(piece.Id, out var pieceZones)) continue;
                var element = elementsByPiece[piece.Id];
                var line = (Line)((LocationCurve)element.Location).Curve;
                var rule = _cfg.GetRule(
                    GetMEPCategory(element),
                    GetSizeInches(element),
                    GetSystemName(element),
                    GetMEPShape(element),
                    GetSolidCatalogNominalSizeInches(element));
                // Only fabrication parts not using the solid catalog or an RFA hanger source may
                // drop fabrication zones in the rescue pass.
                var allowBlockedWallRescue = !SuppressBlockedRescue
                    && element is FabricationPart
                    && !rule.UsesSolidCatalog
                    && !string.Equals(rule.HangerSource, "RFA", StringComparison.OrdinalIgnoreCase);
                pieceZones.AddRange(GetEndFittingExclusions(element, line));
                // Branch connections: every non-run connector on this pipe is a zone around it.
                var branchZones = _cfg.AvoidBranchConnections ? BuildBranchExclusionZones(element, line) : null;
                var effectiveExclusion = branchZones;
                if (_linkedFabCheck != null)
                {
                    // With linked fabrication checking on, a piece without bounds stops the whole
                    // plan rather than being laid out blind.
                    var box = element.get_BoundingBox(null) ?? throw new InvalidOperationException(
                        "Enabled pipe and duct coordination requires readable host bounds.");
                    // Linked and host fabrication within rod reach of this piece become zones too.
                    var scoped = _linkedFabCheck.ScopeTo(box, _cfg.MaxRodLengthFeet + 3.0, BuildSelfExclusionIds(element));
                    var linkZones = scoped.GetRunExclusionZones(line, LinkedFabAvoidanceChecker.Src.LinkOnly, BeamPadFt, 0.25);
                    var hostZones = scoped.GetRunExclusionZones(line, LinkedFabAvoidanceChecker.Src.HostOnly, BeamPadFt, 0.25);
                    effectiveExclusion = MergeExclusionZones(MergeExclusionZones(branchZones, linkZones), hostZones);
                    // A rescue pass is only worth running if some rescuable piece actually picked
                    // up linked or host fabrication zones.
                    strippableWallZones |= allowBlockedWallRescue
                        && ((linkZones?.Count ?? 0) > 0 || (hostZones?.Count ?? 0) > 0);
                }
                piece.Exclusions = new List<(double lo, double hi)>(pieceZones);
                if (effectiveExclusion != null)
                    piece.Exclusions.AddRange(effectiveExclusion);
                var solid = SolidRodZones(element, line, rule, GetSolidCatalogNominalSizeInches(element).GetValueOrDefault(), null);
                var beams = BeamZones(element, line, rule);
                var framing = MergeExclusionZones(solid, beams);
                if (framing != null)
                {
                    // The zones without framing, for the fallback layout when
                    // framing leaves stations blocked.
                    solidExclusions[piece.Id] = new List<(double lo, double hi)>((piece.Exclusions ?? new List<(double lo, double hi)>()));
                    piece.Exclusions.AddRange(framing);
                }
                // Branch zones are added to the wall and fitting list only after it has been
                // copied into the piece's exclusions, so they are not counted twice.
                if (branchZones != null) pieceZones.AddRange(branchZones);
                // Rescuable pieces keep wall, fitting and branch zones without fabrication or
                // framing. Other pieces keep their full set.
                builtExclusions[piece.Id] = allowBlockedWallRescue
                    ? pieceZones
                    : piece.Exclusions;
            }
            var plan = Build(orderedPieces, overlaid, options);
            // With everyRun, the first layout is final and neither fallback is tried.
            if (everyRun) return plan;
            // When stations fail and fabrication zones could be dropped for rescuable
            // pieces, lay the run out again without them.
            if (plan.Failures.Count > 0 && strippableWallZones)
            {
                foreach (var piece in orderedPieces)
                    if (builtExclusions.TryGetValue(piece.Id, out var zoneList2)) piece.Exclusions = zoneList2;
                // The rescue layout replaces the plan even when it fails as often.
                plan = Build(orderedPieces, overlaid, options);
            }
            // The framing-free fallback is tried only when failures remain and some piece had
            // framing zones.
            if (plan.Failures.Count == 0 || solidExclusions.Count == 0) return plan;
            foreach (var piece in orderedPieces)
                if (solidExclusions.TryGetValue(piece.Id, out var zoneList)) piece.Exclusions = zoneList;
            var fallback = Build(orderedPieces, overlaid, options);
            // The fallback is used only when it fails on strictly fewer pieces. On a tie the
            // framing-aware plan stands.
            if (fallback.Failures.Count >= plan.Failures.Count) return plan;
            // Tracing must never stop a layout, so its failures are swallowed.
            try { HangerTrace.Log("   Rod clearance: no spacing clears what stands above this run; laid out without it, blocked stations are refused one by one."); } catch { }
            return fallback;
        }
        // Walks from one end of a run through in-line fittings of the same profile to the
        // next straight piece, or records the elbow the run turns at and the straight
        // piece past it. Results are cached per element and side.
        private RunEndWalk WalkRunEnd(Element origin, int side, Line line)
        {
            var key = (origin.Id.Value, side);
            if (_runEndWalks.TryGetValue(key, out var cached)) return cached;
            var walk = new RunEndWalk();
            // The walk is cached before it runs, so a later lookup for the same end, or a walk
            // that fails partway, gets this same object and does not walk again.
            _runEndWalks[key] = walk;
            try
            {
                var end = line.GetEndPoint(side);
                var axis = line.Direction;
                var exit = ConnectorHelper.GetEndConnectors(origin)
                    .OrderBy(c => c.Origin.DistanceTo(end)).FirstOrDefault();
                // The connector must sit within 1e-3 ft of the line end, or this end has nothing
                // to walk.
                if (exit == null || exit.Origin.DistanceTo(end) > 1e-3) return walk;
                var profile = ConnectorProfileKey(exit);
                var visited = new HashSet<long> { origin.Id.Value };
                // Length walked through in-line fittings so far.
                var beyond = 0.0;
                // At most 32 parts are followed from one end. A longer chain ends the walk with
                // whatever has been found so far.
                for (var steps = 0; steps < 32; steps++)
                {
                    var mate = SingleMate(exit);
                    if (mate == null) return walk;
                    var next = mate.Owner;
                    // Reaching an element already visited ends the walk, which stops loops through
                    // fittings.
                    if (!visited.Add(next.Id.Value)) return walk;
                    // Only a coincident connector of the same profile continues the run.
                    if (mate.Origin.DistanceTo(exit.Origin) > 1e-3 || ConnectorProfileKey(mate) != profile)
                        return walk;
                    // A fabrication run continues only into fabrication parts of the same service.
                    if (origin is FabricationPart original
                        && (!(next is FabricationPart part) || part.ServiceId != original.ServiceId))
                        return walk;
                    if (IsStraightSegment(next))
                    {
                        walk.Straight = next;
                        return walk;
                    }
                    var others = ConnectorHelper.GetEndConnectors(next).Where(c => c.Id != mate.Id).ToList();
                    var through = others.Where(c => ConnectorProfileKey(c) == profile && ContinuesLine(mate, c, axis)).ToList();
                    if (through.Count == 1)
                    {
                        beyond += through[0].Origin.DistanceTo(mate.Origin);
                        exit = through[0];
                        continue;
                    }
                    if (others.Count == 1 && ConnectorProfileKey(others[0]) == profile)
                    {
                        // A bend of at least 45 degrees between the two connector
                        // directions is an elbow the run ends at.
                        var inside = mate.CoordinateSystem.BasisZ.Normalize();
                        var turnedZ = others[0].CoordinateSystem.BasisZ.Normalize();
                        // Connector BasisZ points out of the fitting, so a straight-through part
                        // gives a dot of -1. Anything at or above -cos 45° (about -0.707, plus
                        // 1e-3 slack) is a bend of at least 45 degrees. A 90 degree elbow gives 0,
                        // which passes.
                        if (inside.DotProduct(turnedZ) >= -Math.Cos(Math.PI / 4) - 1e-3)
                        {
                            walk.Elbow = next.Id.Value;
                            // Path is the in-line length walked before the elbow plus the elbow's
                            // own legs. The length walked past the elbow to the next straight
                            // piece is added below.
                            walk.Path = beyond + ElbowLegs(mate.Origin, inside, others[0].Origin, turnedZ);
                            var continued = FirstStraightPast(others[0], turnedZ, visited, out var past, out var pastStart);
                            if (continued != null)
                            {
                                walk.OtherArm = continued;
                                walk.OtherArmStart = pastStart;
                                walk.Path += past;
                            }
                        }
                    }
                    return walk;
                }
            }
            // A regeneration failure is the host document's own error, and Revit
            // recovers from it; every other failure proves only that this connector
            // cannot be walked, and that is a walk result, not a pause.
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { /* any other failure simply ends the walk */ }
            return walk;
        }
        // The single end connector of another element joined to this one, or null
        // when there is none or more than one.
        private static Connector? SingleMate(Connector exit)
        {
            // Only end connectors of other elements that are actually connected count, so a branch
            // with several mates gives no single continuation.
            var mates = exit.AllRefs.Cast<Connector>()
                .Where(c => c.Owner != null && c.Owner.Id != exit.Owner.Id
                    && c.ConnectorType == ConnectorType.End && exit.IsConnectedTo(c)).ToList();
            return mates.Count == 1 ? mates[0] : null;
        }
        // The other connector continues the line when it lies along the axis from the
        // entered one and both connectors point along the axis.
        private static bool ContinuesLine(Connector entered, Connector other, XYZ axis)
        {
            // A sub-millimetre step means the two connectors coincide: no axis to read.
            var step = other.Origin - entered.Origin;
            // Connectors closer than 0.001 ft skip the direction test. Otherwise the step between
            // them must be parallel to the axis to within 1e-6.
            if (step.GetLength() > 0.001 && Math.Abs(step.Normalize().DotProduct(axis)) < (1 - 1e-6)) return false;
            return Math.Abs(other.CoordinateSystem.BasisZ.Normalize().DotProduct(axis)) >= 1 - 1e-6
                && Math.Abs(entered.CoordinateSystem.BasisZ.Normalize().DotProduct(axis)) >= 1 - 1e-6;
        }
        // Length along both legs of an elbow to where their centrelines come closest,
        // falling back to the straight distance between the ends when the legs are
        // parallel or the result is implausible.
        private static double ElbowLegs(XYZ first, XYZ firstOut, XYZ second, XYZ secondOut)
        {
            var centre = first.DistanceTo(second);
            var u = firstOut.Negate();
            var v = secondOut.Negate();
            var w = first - second;
            var a = u.DotProduct(v);
            var b = u.DotProduct(w);
            var c = v.DotProduct(w);
            var denominator = 1 - a * a;
            if (denominator < 1e-9) return centre;
            // These are the closest-point parameters of the two leg centrelines, and the lengths
            // from each end to those points are summed. The result must lie between the straight
            // end-to-end distance and twice that distance. For ends 1 ft apart, only a value from
            // 1 to 2 ft is kept.
            var legs = Math.Abs((a * c - b) / denominator) + Math.Abs((c - a * b) / denominator);
            // NaN fails every ordered comparison, so it is checked on its own
            return double.IsNaN(legs) || legs < centre - 1e-9 || legs > 2 * centre + 1e-9 ? centre : legs;
        }
        // Past an elbow, follows in-line fittings of the same profile to the first straight
        // piece, giving the length walked and where that piece starts. Anything else along
        // the way ends the search.
        private static Element? FirstStraightPast(Connector exit, XYZ axis, HashSet<long> visited, out double beyond, out XYZ start)
        {
            beyond = 0;
            start = null;
            var profile = ConnectorProfileKey(exit);
            // The search works on a copy, so pieces seen past the elbow do not enter the caller's
            // visited set.
            var seen = new HashSet<long>(visited);
            // At most 16 fittings are followed past an elbow before giving up.
            for (var steps = 0; steps < 16; steps++)
            {
                var mate = SingleMate(exit);
                if (mate == null) return null;
                var element = mate.Owner;
                if (!seen.Add(element.Id.Value) || ConnectorProfileKey(mate) != profile) return null;
                if (IsStraightSegment(element))
                {
                    start = mate.Origin;
                    return element;
                }
                var through = ConnectorHelper.GetEndConnectors(element)
                    .Where(c => c.Id != mate.Id && ConnectorProfileKey(c) == profile && ContinuesLine(mate, c, axis)).ToList();
                if (through.Count != 1) return null;
                beyond += through[0].Origin.DistanceTo(mate.Origin);
                exit = through[0];
            }
            return null;
        }
        // Copies the layout's notes into the placement report; a pipe the layout left
        // without stations is reported as already supported, or counted as covered by
        // the hangers on the connected pipe.
        private void ReportWholeRunPlan(HangerRunLayout.Plan plan, IList<Element> elements)
        {
            foreach (var note in plan.Notes)
                if (!LastPlacementReport.Notes.Contains(note)) LastPlacementReport.Notes.Add(note);
            var shared = 0;
            foreach (var element in elements)
            {
                var id = element.Id.Value;
                if (plan.Failures.ContainsKey(id)) continue;
                // Only pieces the layout kept, with zero stations of their own, are reported here.
                // Failed pieces are reported elsewhere.
                if (!plan.Offsets.TryGetValue(id, out var stations) || stations.Count > 0) continue;
                if (_supportPoints != null && _supportPoints.TryGetValue(id, out var supports) && supports.Count > 0)
                    LastPlacementReport.AlreadySupported(element.Id);
                else shared++;
            }
            if (shared > 0)
                LastPlacementReport.Notes.Add(shared == 1
                    ? "1 pipe needs no hanger of its own: hangers on the connected pipe keep its run within the spacing."
                    : shared + " pipes need no hanger of their own: hangers on the connected pipe keep their runs within the spacing.");
        }
        // Checks each whole run with nothing failed yet against the stations actually
        // placed on it, and fails the pieces its coverage check refuses.
        private void VerifyWholeRunSpacing(HangerRunLayout.Plan plan, IList<Element> attempted)
        {
            var runs = new HashSet<HangerWholeRunLayout.Run>();
            foreach (var element in attempted)
                if (plan.WholeRuns.TryGetValue(element.Id.Value, out var runLayout) && runs.Add(runLayout))
                {
                    // A run that already has a failed piece is not checked again.
                    if (runLayout.Placeable.Any(plan.Failures.ContainsKey)) continue;
                    // Alternate runs are not verified here.
                    if (_alternateRuns != null && _alternateRuns.Contains(runLayout)) continue;
                    // Pieces with no recorded placement add no stations, so their span counts as
                    // uncovered.
                    var stations = runLayout.Placeable.SelectMany(id =>
                        _placedRunStations.TryGetValue(id, out var owned) ? owned : new List<HangerRunLayout.Point>());
                    var error = CoverageError(runLayout, stations, out var refused);
                    if (error == null) continue;
                    foreach (var id in refused) LastPlacementReport.Fail(new ElementId(id), error);
                }
        }

        /// <summary>
        /// Rounds to millionths, for example 1.2345678 becomes 1234568. Values beyond the range of
        /// a long do not fit.
        /// </summary>
        internal static long ToMicroUnits(double x) => (long)Math.Round(x * 1e6);
        private List<(double lo, double hi)> WallZones(Element element) => _wallCheck == null ? new() : _wallCheck.GetRunExclusionZones((Line)((LocationCurve)element.Location).Curve);
        private bool HasFramingZones(Element element) => SolidRodZones(element) != null || BeamZones(element) != null;
    }
}
