/*
 * Groups selected straight pipes into parallel clusters and places one support per station across
 * each cluster. The support is a family strut, a fabrication hanger found by button name, or a
 * DirectShape solid, chosen by the cluster rule's Source. Run clusters a free selection, BuildOne
 * treats every pick as one cluster, and BuildFixedLayoutAtStations wraps BuildOne for a reviewed
 * routed layout, then proves the placed geometry and retries with a wider edge buffer on clearance
 * failures. Work is nested in SubTransactions: per cluster, per station and per pipe move. Each
 * failing scope rolls back only its own work and trims _lastPlacedElementIds back to its starting
 * count. Callers must hold an open transaction, and the shared state (_cfg, ReviewedLayout, the
 * fixed-layout fields and the diagnostics) is set and restored around each entry point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using FentaRel.Models;
using FentaRel.Helpers;
using FentaRel.Services.Clash.Core;
using FentaRel.Services.Hangers;

namespace FentaRel.Services
{
    /// <summary>
    /// Finds parallel-pipe clusters in a pipe selection and places a strut
    /// across each cluster.
    ///
    /// Sources per rule (see PipeRackRule.Source):
    ///   • Family      — drops an RFA strut (FamilyInstance) carrying the
    ///                   Channel Length / Pipe 1 Diameter / No. of Clamps
    ///                   type parameters.
    ///   • ITM/Palette — places a fabrication hanger by button name on the
    ///                   largest pipe and widens it to the cluster span.
    ///   • DirectShape — builds solid rack geometry for reviewed layouts.
    /// </summary>
    public class PipeRackService
    {
        /// <summary>
        /// Every read, element creation, regeneration and SubTransaction in this class targets this
        /// document.
        /// </summary>
        readonly Document _doc;
        /// <summary>
        /// Shared settings object. BuildFixedLayoutAtStations overwrites StrutEdgeBufferInches
        /// while it retries and puts the original value back in its finally block, so other code
        /// that reads these settings during a build sees the temporary buffer.
        /// </summary>
        readonly PipeRackSettings _cfg;

        // Pipes within this dot-product tolerance of the target direction
        // count as parallel (~3° ≈ cos(3° = 0.9986)).
        const double DirectionDotTolerance = 0.9986;
        /// <summary>
        /// BuildHealPlans compares this against the length of the cross product of two unit
        /// vectors. In that check it is the sine of the largest allowed angle between the re-fitted
        /// absorb straight and its original axis.
        /// </summary>
        const double SamePointTolerance = 0.01; // ft — ~3 mm
        /// <summary>
        /// Non-null only while BuildFixedLayoutAtStationsCore runs. While set, PlaceRacksAlongCore
        /// uses these world points, projected onto the longest pipe, in place of computed hanger
        /// offsets, and rejects any station outside the common span.
        /// </summary>
        IList<XYZ> _fixedLayoutStations;
        /// <summary>
        /// Rod clearance for the fixed layout, read by the ITM and DirectShape placement paths. It
        /// is reset to 0.0 when the fixed layout ends.
        /// </summary>
        double _fixedLayoutRodClearance;

        /// <summary>
        /// Rebuilt at the start of each Run or BuildOne. When AvoidWalls is off it stays null, and
        /// no station is skipped for walls.
        /// </summary>
        WallAvoidanceChecker _wallCheck;
        /// <summary>
        /// Set by Run and read only by EmitClustersFromBucket, where a non-null value replaces the
        /// rule's MinPipeCount or MaxPipeCount.
        /// </summary>
        int? _minPipeCountOverride;
        int? _maxPipeCountOverride;
        /// <summary>
        /// Every created support, clamp or solid is appended here. Each rollback path records the
        /// count before its scope and removes everything added after it, so the list matches the
        /// elements that survive.
        /// </summary>
        readonly List<ElementId> _lastPlacedElementIds = new List<ElementId>();

        /// <summary>
        /// When true, PlaceItmRack makes sure the spool output parameters are bound before it
        /// places hangers. The fixed-layout build turns this off while it retries and restores it
        /// afterwards.
        /// </summary>
        public bool BindOutputParameters { get; set; } = true;

        /// <summary>
        /// Maps a length/diameter/clamp-count key from ResolveOrDuplicateSymbol to a family type.
        /// The cache lives as long as this service instance and re-checks IsValidObject before it
        /// reuses an entry.
        /// </summary>
        readonly Dictionary<string, FamilySymbol> _symbolCache =
            new Dictionary<string, FamilySymbol>(StringComparer.Ordinal);

        /// <summary>
        /// The service keeps references to the document and the settings. It copies neither, so
        /// changes to cfg made elsewhere are visible here.
        /// </summary>
        public PipeRackService(Document doc, PipeRackSettings cfg)
        {
            _doc = doc;
            _cfg = cfg;
        }

        /// <summary>
        /// Reset to null by Run, BuildOne and the fixed-layout core, then extended by
        /// AddDiagnostic. In the fixed-layout path any non-blank text means failure.
        /// </summary>
        public string LastDiagnostic { get; private set; }
        /// <summary>
        /// Text is appended with +=. Appending to null yields the new text on its own, with its
        /// leading space.
        /// </summary>
        public string CoverageNote { get; private set; }
        /// <summary>
        /// A read-only wrapper over the live list, so a caller holding it sees later additions and
        /// removals.
        /// </summary>
        public IReadOnlyList<ElementId> LastPlacedElementIds => _lastPlacedElementIds.AsReadOnly();
        /// <summary>
        /// Switches many branches: the pipe classifier, the rule choice, pipe movement, ITM hanger
        /// creation and orientation, and whether clearance failures propagate or are skipped.
        /// </summary>
        internal bool ReviewedLayout { get; set; }
        /// <summary>
        /// Assigned only by the reviewed branch of AdjustClusterPipes. It holds the target centre Z
        /// and across position for each pipe id.
        /// </summary>
        internal RackBearingPlan BearingPlan { get; private set; }
        /// <summary>
        /// Rod clearance that DirectShape placement uses when no fixed stations are active.
        /// </summary>
        internal double ReviewedRodClearanceFeet { get; set; }

        /// <summary>
        /// Retries the core build with the edge buffer increased by 2 inches per attempt, for 25
        /// attempts. For example, a saved buffer of 1.0 in is tried as 1, 3, 5 and so on up to 49
        /// in. Only TrapezeClearanceException triggers another attempt. Any other exception leaves
        /// the loop at once, and the finally block restores the buffer and the binding flag on
        /// every exit.
        /// </summary>
        internal int BuildFixedLayoutAtStations(IList<Element> selectedPipes,
            IList<XYZ> stations, double requiredRodClearanceFeet,
            double maximumWidthFeet = 30.0)
        {
            // The originals are captured before the loop so each attempt is computed from the
            // saved buffer, not from the previous attempt's value.
            var originalEdgeBuffer = _cfg.StrutEdgeBufferInches;
            var originalBindOutputParameters = BindOutputParameters;
            // A NaN, infinite or negative saved buffer would make every attempt invalid, so it is
            // rejected before anything is changed.
            if (!TrapezeNwcGeometry.Finite(originalEdgeBuffer) || originalEdgeBuffer < 0.0)
                throw new InvalidOperationException("The saved rack edge buffer is invalid.");

            try
            {
                BindOutputParameters = false; // outputs are bound once after every support is proven
                TrapezeClearanceException lastBoundedFailure = null;
                // Native family and DirectShape angle-rod endpoints are parameter-driven. Increase the
                // saved clearance in two-inch steps until the actual insulated envelope is contained.
                for (var attempt = 0; attempt < 25; attempt++)
                {
                    // attempt 0 uses the saved buffer unchanged, so a layout that already clears
                    // needs no widening.
                    _cfg.StrutEdgeBufferInches = originalEdgeBuffer + attempt * 2.0;
                    try
                    {
                        // A successful attempt returns immediately. Its SubTransaction is already
                        // committed, and the finally block still restores the settings.
                        return BuildFixedLayoutAtStationsCore(selectedPipes, stations,
                            requiredRodClearanceFeet, maximumWidthFeet);
                    }
                    catch (TrapezeClearanceException ex)
                    {
                        // A larger buffer also widens/grows the rod-tip chord. Temporarily moving one
                        // structural tip farther does not solve a clash; keep searching measured sizes.
                        lastBoundedFailure = ex;
                    }
                }
                // Reached only after all 25 attempts failed with clearance conflicts. The last
                // attempt's message is appended so the caller sees the final measured conflict.
                throw new InvalidOperationException("No shared native rack clears the complete "
                    + "routed group within its bounded width. "
                    + (lastBoundedFailure == null ? "" : lastBoundedFailure.Message));
            }
            finally
            {
                // Restored even when an exception escapes, so the widened buffer never outlives
                // this call.
                _cfg.StrutEdgeBufferInches = originalEdgeBuffer;
                BindOutputParameters = originalBindOutputParameters;
            }
        }

        /// <summary>
        /// Validates the inputs, snapshots obstacles and pipe integrity, then runs BuildOne under a
        /// SubTransaction with the fixed stations active. It proves coverage, rod clearance, width
        /// and obstacle envelopes for every placed part, checks that no pipe moved, writes
        /// membership and commits. Any failure rolls the scope back and empties the placed-id list.
        /// </summary>
        int BuildFixedLayoutAtStationsCore(IList<Element> selectedPipes,
            IList<XYZ> stations, double requiredRodClearanceFeet,
            double maximumWidthFeet)
        {
            LastDiagnostic = null;
            _lastPlacedElementIds.Clear();
            // A SubTransaction can only start inside the caller's open Transaction, which is what
            // IsModifiable reflects here.
            if (!_doc.IsModifiable)
                throw new InvalidOperationException(
                    "Shared routing supports require the caller's active transaction.");
            // Both adjustments move pipes. A routed layout must support the pipes where they are,
            // so a settings copy with movement enabled is refused.
            if (_cfg.AlignPipeElevations || _cfg.EnforcePipeSpacing)
                throw new InvalidOperationException(
                    "Routing support placement requires a settings copy with pipe "
                    + "alignment and spacing movement disabled.");
            // Exactly one loaded native standard may carry this trapeze. Reject an ambiguous rule
            // before the command can purge, repair, or adopt an unrelated saved level.
            if (_cfg.Rules == null || _cfg.Rules.Count != 1 || IsFamilyRack(_cfg.Rules[0]))
                throw new InvalidOperationException(
                    "Choose exactly one loaded native ITM support standard for the routed shared rack.");

            // Every pick must pass the stricter RackSelectedPipeClassifier. A single non-pipe
            // rejects the whole group rather than being filtered out.
            if (selectedPipes == null || selectedPipes.Count < 2
                || selectedPipes.Any(pipe => !RackSelectedPipeClassifier.IsPipe(pipe)))
                throw new InvalidOperationException(
                    "Shared routing racks currently require at least two selected "
                    + "straight pipes. Duct and mixed duct/pipe groups need a compatible "
                    + "support detail; no per-pipe struts were substituted.");
            // Each station needs all three coordinates finite. A null point or a NaN coordinate
            // rejects the whole request.
            if (stations == null || stations.Count == 0
                || stations.Any(point => point == null || !TrapezeNwcGeometry.Finite(point.X)
                    || !TrapezeNwcGeometry.Finite(point.Y) || !TrapezeNwcGeometry.Finite(point.Z)))
                throw new InvalidOperationException(
                    "Provide measurable routing rack stations.");
            // The width must lie in (0, 30] ft, matching the default, and the clearance must be
            // finite and nonnegative.
            if (!TrapezeNwcGeometry.Finite(requiredRodClearanceFeet)
                || requiredRodClearanceFeet < 0.0
                || !TrapezeNwcGeometry.Finite(maximumWidthFeet)
                || maximumWidthFeet <= 0.0 || maximumWidthFeet > 30.0)
                throw new InvalidOperationException(
                    "The routing rack clearance or bounded maximum width is invalid.");

            // Duplicate picks of the same element collapse to the first occurrence.
            var pipes = selectedPipes
                .GroupBy(pipe => pipe.Id.Value)
                .Select(group => group.First())
                .ToList();
            var sourceIds = TrapezeCoordinator.SupportedIds(_doc, pipes);
            // The obstacle snapshot is taken before anything is placed, so the later envelope
            // checks compare the new supports against the model as it was.
            var sourceSnapshot = TrapezeNwcObstacles.Capture(_doc, sourceIds);
            if (!sourceSnapshot.IsValid)
                throw new InvalidOperationException(string.Join(" ", sourceSnapshot.Errors));
            // Includes the end-connected neighbours of each pipe, so a fitting dragged or
            // disconnected by placement is detected at VerifyPipeIntegrity.
            var integrity = CapturePipeIntegrity(pipes, includeNeighbours: true);
            // Restored in the inner finally block so a caller's own reviewed state survives this
            // build.
            var previousReviewedLayout = ReviewedLayout;

            using (var scope = new SubTransaction(_doc))
            {
                scope.Start();
                try
                {
                    // These three fields are read deep inside BuildOne → PlaceRacksAlongCore →
                    // PlaceItmRack or PlaceDirectShapeRacks, so they must be set before the call.
                    ReviewedLayout = true;
                    _fixedLayoutStations = stations;
                    _fixedLayoutRodClearance = requiredRodClearanceFeet;
                    var placed = BuildOne(pipes);
                    // BuildOne clears LastDiagnostic on entry, so any text here comes from this
                    // build, for example a station that rolled back. A partial placement is
                    // treated as a failure.
                    if (placed <= 0 || !string.IsNullOrWhiteSpace(LastDiagnostic))
                        throw new InvalidOperationException(LastDiagnostic
                            ?? "The routed shared rack did not fit every selected pipe.");

                    using (FabricationPipeInsulationProof.ReadOnly(_doc))
                    {
                        // Collects geometry from every placed element for the envelope and contact
                        // checks below.
                        var pipeSolids = _lastPlacedElementIds
                            .Select(_doc.GetElement)
                            .SelectMany(part => TrapezeSupportGeometry.Extract(
                                part, null, null, true))
                            .ToList();
                        // If any extracted item is a surface instead of a closed solid, the note
                        // records that only surfaces and rod envelopes were checked.
                        if (pipeSolids.Any(NativeRackSurfaces.IsSurface))
                            CoverageNote += " Native ITM surfaces and measured analytic rod envelopes "
                                + "are checked; full solid containment is unavailable. Ambiguous overlaps "
                                + "require review.";
                        var anchors = new List<TrapezeSupportGeometry.Anchor>();
                        // Only fabrication parts that StrutHangerAdjuster recognises as strut
                        // hangers get the member, rod-clearance and rod-anchor proofs. Clamps and
                        // other parts are skipped here.
                        foreach (var part in _lastPlacedElementIds.Select(_doc.GetElement)
                            .OfType<FabricationPart>().Where(StrutHangerAdjuster.IsStrutHanger))
                        {
                            TrapezeSupportGeometry.VerifyMemberCoverage(part, pipes, _cfg);
                            TrapezeSupportGeometry.VerifyRodPipeClearance(part,
                                pipes, requiredRodClearanceFeet);
                            anchors.AddRange(TrapezeSupportGeometry.VerifyRods(_doc, part, _cfg));
                            using (var rodInfo = part.GetRodInfo())
                            {
                                // The bar span is the horizontal distance between the rod ends
                                // plus both bearer extensions. For example, rods 2.0 ft apart with
                                // 0.25 ft extensions give 2.5 ft, which must not exceed
                                // maximumWidthFeet by more than 1e-5.
                                var rodAxis = rodInfo.GetRodEndPosition(1) - rodInfo.GetRodEndPosition(0);
                                var barSpan = new XYZ(rodAxis.X, rodAxis.Y, 0.0).GetLength()
                                    + rodInfo.GetBearerExtension(0) + rodInfo.GetBearerExtension(1);
                                if (barSpan > maximumWidthFeet + 1E-05)
                                    throw new InvalidOperationException(
                                        "The routed rack exceeds the requested maximum physical width.");
                            }
                        }
                        // DirectShape racks have their own proof, and its anchors join the same
                        // list used in the envelope check.
                        foreach (var part in _lastPlacedElementIds.Select(_doc.GetElement)
                                                 .Where(DirectShapeRackStorage.IsOwned))
                        {
                            var proof = DirectShapeRackGeometry.Verify(part, pipes, _cfg,
                                requiredRodClearanceFeet, maximumWidthFeet);
                            anchors.AddRange(proof.Anchors);
                        }

                        TrapezeSupportGeometry.VerifySupportedPipeContact(pipeSolids, pipes);
                        // The first placed part with a conflict stops the loop, and only the first
                        // three conflict texts are reported.
                        foreach (var pipeSolid in pipeSolids)
                        {
                            var verdict = sourceSnapshot.CheckEnvelope(
                                pipeSolid, requiredRodClearanceFeet, anchors);
                            if (verdict.IsClear) continue;
                            var detail = string.Join(" ", verdict.Conflicts.Take(3));
                            // Conflicts whose texts all match the three clearance phrases are
                            // retryable with a wider buffer. Anything else, or an unverified
                            // anchor contact, throws a plain exception that ends the outer retry
                            // loop.
                            if (verdict.HasUnverifiedAnchorContact || verdict.Conflicts.Any(
                                reason => !reason.Contains("intersects the proposed support")
                                    && !reason.Contains("falls within the required clearance")
                                    && !reason.Contains("contains or is contained")))
                                throw new InvalidOperationException(detail);
                            // The outer BuildFixedLayoutAtStations loop catches this type and
                            // retries with a wider edge buffer.
                            throw new TrapezeClearanceException(detail);
                        }
                        TrapezeSupportGeometry.CheckNative(_doc, pipeSolids, sourceIds,
                            _lastPlacedElementIds, anchors, requiredRodClearanceFeet);
                    }

                    // No expected positions are passed, so every pipe and neighbour connector must
                    // sit exactly where it was before placement, within 1e-5 ft.
                    VerifyPipeIntegrity(integrity);
                    // Membership is written only after every proof has passed, inside the same
                    // scope, so a later commit failure also discards it.
                    TrapezeMembership.Write(_doc, _lastPlacedElementIds,
                        pipes.Select(pipe => pipe.UniqueId),
                        _cfg.Rules[0].UseSeparateClamps);
                    var status = scope.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "Revit rejected the routed shared rack.");
                    return placed;
                }
                catch
                {
                    // RollBackRackScope throws RackRollbackException if the rollback cannot be
                    // confirmed. That exception replaces the original and reaches the caller.
                    RollBackRackScope(scope);
                    _lastPlacedElementIds.Clear();
                    throw;
                }
                finally
                {
                    // Runs after both commit and rollback, so the fixed-layout fields never leak
                    // into a later Run or BuildOne.
                    ReviewedLayout = previousReviewedLayout;
                    _fixedLayoutStations = null;
                    _fixedLayoutRodClearance = 0.0;
                }
            }
        }

        /// <summary>
        /// A one-station form of the fixed layout. The station array is built here and goes through
        /// the same retry loop.
        /// </summary>
        internal int BuildFixedLayoutAtStation(IList<Element> selectedPipes,
            XYZ worldStation, double requiredRodClearanceFeet, double maximumWidthFeet = 30.0)
            => BuildFixedLayoutAtStations(selectedPipes, new[] { worldStation },
                requiredRodClearanceFeet, maximumWidthFeet);

        /// <summary>
        /// When set, family struts are placed with their base at exactly this Z. PlaceItmRack
        /// refuses to run while it has a value.
        /// </summary>
        public double? FixedStrutZ { get; set; }
        /// <summary>
        /// Counts family stations skipped because FixedStrutZ was above the lowest pipe bottom. It
        /// is reset by Run and BuildOne.
        /// </summary>
        public int   SkippedAboveFixedElevation { get; private set; }

        /// <summary>Run the auto-picker. Returns the number of struts placed;
        /// LastDiagnostic explains why if 0.</summary>
        public int Run(IList<Element> elements, int? minPipeCountOverride = null, int? maxPipeCountOverride = null)
        {
            // Every output is cleared first so diagnostics and ids describe only this run.
            LastDiagnostic = null;
            CoverageNote = null;
            _lastPlacedElementIds.Clear();
            SkippedAboveFixedElevation = 0;
            // A null or empty selection returns 0 with a message instead of throwing.
            if (elements == null || elements.Count == 0)
            { LastDiagnostic = "Selection was empty."; return 0; }

            // Lazy-load wall index once per Run.
            _wallCheck = _cfg.AvoidWalls ? WallAvoidanceChecker.Build(_doc) : null;

            // The overrides are stored on the instance because EmitClustersFromBucket reads them
            // while it enumerates lazily.
            _minPipeCountOverride = minPipeCountOverride;
            _maxPipeCountOverride = maxPipeCountOverride;

            // Dedupe + filter to pipes only.
            var pipes = elements.Where(IsPipeLike).GroupBy(p => p.Id.Value)
                                .Select(g => g.First()).ToList();
            // With requireWholeSelection false, already-supported pipes are dropped and the rest
            // continue. A false return means the support index could not be read or nothing is
            // eligible.
            if (!TryFilterSupportedPipes(ref pipes, false, out var supportDiagnostic))
            {
                LastDiagnostic = supportDiagnostic;
                return 0;
            }
            // One pipe cannot form a rack, so at least two must remain after filtering. The
            // support diagnostic is appended so the user sees why pipes were dropped.
            if (pipes.Count < 2)
            {
                LastDiagnostic = "Need at least 2 unsupported straight pipes (RFA pipes or fab pipework). "
                               + "Fittings, ducts, and conduit are filtered out.";
                if (!string.IsNullOrWhiteSpace(supportDiagnostic)) AddDiagnostic(supportDiagnostic);
                return 0;
            }

            // Detect clusters.
            var clusters = DetectClusters(pipes);
            // No clusters usually means the picks differ in direction or elevation, or no rule
            // matches their size and system, because EmitClustersFromBucket drops pipes without a
            // rule.
            if (clusters.Count == 0)
            {
                LastDiagnostic =
                    "No parallel-pipe clusters were detected. "
                  + "Verify the picks share a direction (within ~3°) and elevation band, "
                  + "and that a matching rule exists for their size in Pipe Rack Settings.";
                if (!string.IsNullOrWhiteSpace(supportDiagnostic))
                    AddDiagnostic(supportDiagnostic);
                return 0;
            }

            // Each cluster runs in its own SubTransaction through PlaceRacksAlong, so one failing
            // cluster does not undo the others.
            int placed = 0;
            foreach (var c in clusters) placed += PlaceRacksAlong(c);
            // Only a silent zero gets this generic message. A more specific diagnostic from
            // placement is kept.
            if (placed == 0 && string.IsNullOrEmpty(LastDiagnostic))
                LastDiagnostic = "Clusters were detected but no rack could be placed. "
                               + "Most often the strut family is missing — check Pipe Rack Settings.";
            if (!string.IsNullOrWhiteSpace(supportDiagnostic)) AddDiagnostic(supportDiagnostic);
            return placed;
        }

        /// <summary>
        /// Treats all remaining picks as a single cluster built along the longest pipe's direction,
        /// without direction or elevation clustering.
        /// </summary>
        public int BuildOne(IList<Element> pickedPipes)
        {
            // Resetting here also clears any diagnostic that BuildFixedLayoutAtStationsCore set
            // before calling in.
            LastDiagnostic = null;
            CoverageNote = null;
            _lastPlacedElementIds.Clear();
            SkippedAboveFixedElevation = 0;
            // The count is checked before filtering. A second check after filtering handles
            // fittings and duplicates.
            if (pickedPipes == null || pickedPipes.Count < 2)
            { LastDiagnostic = "Need at least 2 picked elements."; return 0; }

            // Lazy-load wall index once per BuildOne call.
            _wallCheck = _cfg.AvoidWalls ? WallAvoidanceChecker.Build(_doc) : null;

            // Reviewed layouts use the same classifier that BuildFixedLayoutAtStationsCore
            // validated with. Otherwise IsPipeLike accepts only straight native pipes and straight
            // fabrication pipework.
            var pipes = pickedPipes
                .Where(p => ReviewedLayout
                    ? RackSelectedPipeClassifier.IsPipe(p)
                    : IsPipeLike(p))
                .GroupBy(p => p.Id.Value)
                .Select(g => g.First())
                .ToList();

            // Duplicates are removed by GroupBy, so picking the same pipe twice also lands here.
            if (pipes.Count < 2)
            { LastDiagnostic = "After filtering, fewer than 2 pipe-like picks remained. "
                             + "Pick straight RFA pipes or fab pipework — fittings are skipped.";
              return 0; }

            // Filter out already-supported pipes, then choose the rule for the
            // largest remaining pipe and cluster the whole direction group with it.
            if (!TryFilterSupportedPipes(ref pipes, true, out var excludedMessage))
            {
                // With requireWholeSelection true, one already-supported pipe can block the whole
                // pick, and the reason comes from RackSupportSelection.
                LastDiagnostic = excludedMessage;
                return 0;
            }
            // The largest size selects the rule, so a mixed pick is sized for its biggest pipe.
            var maxSize = pipes.Max(PipeSizeInches);
            // The first non-empty system name is used, so a pick spanning several systems is
            // matched against only one of them.
            var pipeSys = pipes.Select(PipeSystemName).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
            PipeRackRule rule;
            // The fixed-layout core has already checked that there is exactly one rule, so
            // FirstOrDefault returns that rule.
            if (ReviewedLayout)
            {
                // The paired selected-support placement is pinned by Trapeze
                // membership, not by a live global trade-size rule search.
                rule = _cfg.Rules.FirstOrDefault();
            }
            else
            {
                // If no rule matches the size and system, the first configured rule is used. The
                // rule can only be null when the rule list is empty.
                rule = _cfg.GetRule(maxSize, pipeSys) ?? _cfg.Rules.FirstOrDefault();
            }
            if (rule == null)
            { LastDiagnostic = $"No rule available. Largest pipe = {maxSize:F2}\", "
                             + $"system = '{pipeSys}'. Open Pipe Rack Settings and add a rule.";
              return 0; }

            // Edge-case multi-direction picks: use the longest pipe's
            // axis as the build direction. (Groups perpendicular to it
            // would land at weird angles.)
            var longest = pipes.OrderByDescending(PipeLength).First();
            // Pipes that are not parallel to this direction are rejected later, in
            // PlaceRacksAlongCore, by the DirectionDotTolerance check.
            var dir = PipeDirection(longest);
            if (dir == null)
            { LastDiagnostic = "Could not derive a direction from the longest pick. "
                             + "Verify the picked element has two end connectors / a valid centerline.";
              return 0; }
            // The perpendicular is horizontal, so racks run level across the cluster even for
            // sloped pipes.
            var perpAxis = ComputePerpendicularAxis(dir);

            var cluster = new PipeCluster { Rule = rule, Pipes = pipes,
                                            Direction = dir, PerpAxis = perpAxis };
            // The same per-cluster SubTransaction path that Run uses.
            return PlaceRacksAlong(cluster);
        }

        /// <summary>
        /// Reads the existing hanger ownership, asks RackSupportSelection which pipes are eligible,
        /// and narrows the list in place through ref. Any failure other than regeneration becomes a
        /// false return with a message, and no exception is raised.
        /// </summary>
        bool TryFilterSupportedPipes(ref List<Element> pipes,
            bool requireWholeSelection, out string diagnostic)
        {
            try
            {
                // hiddenIds comes back alongside the owners and is passed on to Evaluate together
                // with them.
                var owners = HangerOwnershipIndex.Read(_doc, out var hiddenIds);
                var decision = RackSupportSelection.Evaluate(pipes.Select(p => p.Id.Value),
                    owners, hiddenIds, requireWholeSelection);
                diagnostic = decision.Diagnostic;
                // A refusal with no reason still gets a message, so callers never report a blank
                // cause.
                if (!decision.CanPlace)
                {
                    if (string.IsNullOrWhiteSpace(diagnostic))
                        diagnostic = "No unsupported straight pipes remain for rack placement.";
                    return false;
                }
                // A new list replaces the caller's list. The original order is kept and only
                // eligible ids remain.
                pipes = pipes.Where(p => decision.EligibleIds.Contains(p.Id.Value)).ToList();
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                // Inspection failures block placement rather than risk racking a pipe that is
                // already supported.
                diagnostic = "Existing pipe support relationships could not be "
                           + "inspected; no rack was placed. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Moves cluster pipes to the target spacing and elevations before the rack is sized.
        /// Outside a reviewed layout it uses the legacy family routine or refuses. Inside one it
        /// builds a RackBearingPlan, moves each unconnected pipe by its delta and verifies the
        /// final positions.
        /// </summary>
        void AdjustClusterPipes(PipeCluster cluster)
        {
            if (!_cfg.EnforcePipeSpacing && !_cfg.AlignPipeElevations) return;
            // Legacy free placement of family racks keeps the older best-effort mover. Every other
            // unreviewed source is refused.
            if (!ReviewedLayout && IsFamilyRack(cluster.Rule))
            {
                AdjustLegacyFamilyClusterPipes(cluster);
                return;
            }
            if (!ReviewedLayout)
                throw new InvalidOperationException(
                    "Pipe layout changes require review. Open Rack Settings, save the "
                    + "standard, and preview the shared trapeze before accepting.");

            // Each member records its current centre Z, across position, outside diameter and
            // insulation. RackBearingPlan computes target positions from these.
            var pipeForces = cluster.Pipes.Select(pipe => new RackBearingPlan.Member
            {
                Id = pipe.Id.Value,
                CenterZ = MidlineZ(pipe),
                Across = ProjectPipeOriginOntoAxis(pipe, cluster.PerpAxis),
                OutsideDiameter = RackPipeEnvelope.OutsideDiameter(pipe),
                Insulation = GetPipeInsulationFeet(pipe)
            });
            // Spacing is converted from inches to feet, or null when spacing is not enforced, so
            // the plan only aligns elevations.
            BearingPlan = RackBearingPlan.Create(pipeForces, _cfg.AlignPipeElevations,
                _cfg.EnforcePipeSpacing ? _cfg.PipeSpacingInches / 12.0 : (double?)null);

            // Pipes are processed in id order so the sequence of moves is repeatable.
            foreach (var pipe in cluster.Pipes.OrderBy(p => p.Id.Value))
            {
                // The delta combines the across shift along the horizontal PerpAxis with the
                // vertical shift. For example, a target 0.25 ft further across and 0.1 ft lower
                // gives PerpAxis*0.25 − Z*0.1.
                double dz = BearingPlan.CenterZ[pipe.Id.Value] - MidlineZ(pipe);
                double currentAcross = ProjectPipeOriginOntoAxis(pipe, cluster.PerpAxis);
                double dAcross = BearingPlan.Across[pipe.Id.Value] - currentAcross;
                XYZ delta = cluster.PerpAxis * dAcross + XYZ.BasisZ * dz;
                // Pipes already within 1e-6 ft of their target are not moved.
                if (delta.GetLength() < 1e-6) continue;

                // Reviewed layouts never drag a connected run. The exception rolls back the
                // enclosing cluster scope, including earlier moves.
                if (HasConnectedEndConnector(pipe))
                    throw new InvalidOperationException("Pipe " + pipe.Id.Value
                        + " needs to move but is connected. This rack cannot safely move "
                        + "the complete connected run; no pipes or supports were retained.");
                if (!TryMoveUnconnectedPipe(pipe, delta))
                    throw new InvalidOperationException("Pipe " + pipe.Id.Value
                        + " could not reach its reviewed position; the complete rack "
                        + "layout was rolled back.");
            }
            // Regeneration updates the pipe geometry so the final check reads the positions after
            // the moves.
            _doc.Regenerate();
            foreach (var pipe in cluster.Pipes)
            {
                // Each pipe must land within 1e-5 ft of its planned centre Z and across position,
                // or the whole cluster is rolled back.
                if (Math.Abs(MidlineZ(pipe) - BearingPlan.CenterZ[pipe.Id.Value]) > 1e-5
                    || Math.Abs(ProjectPipeOriginOntoAxis(pipe, cluster.PerpAxis)
                        - BearingPlan.Across[pipe.Id.Value]) > 1e-5)
                    throw new InvalidOperationException(
                        "A pipe did not reach its reviewed spacing and bottom-elevation layout.");
            }
        }

        /// <summary>
        /// Anything other than ITM, Palette or DirectShape counts as a family rack, compared
        /// case-insensitively. This includes a null rule, a null Source and any other label.
        /// </summary>
        static bool IsFamilyRack(PipeRackRule rule) =>
            !string.Equals(rule?.Source, "ITM", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(rule?.Source, "Palette", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(rule?.Source, "DirectShape", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Best-effort legacy alignment. The largest pipe stays fixed and the others are moved to
        /// evenly spaced slots beside it and to its bottom-of-pipe elevation. Connected pipes are
        /// moved together with their fittings when healing succeeds. Any exception is swallowed,
        /// and a summary is appended to LastDiagnostic.
        /// </summary>
        void AdjustLegacyFamilyClusterPipes(PipeCluster cluster)
        {
            if (!_cfg.EnforcePipeSpacing && !_cfg.AlignPipeElevations) return;
            try
            {
                // Sorting by across position gives each pipe a slot index relative to the anchor
                // pipe.
                var sorted = cluster.Pipes.OrderBy(p =>
                    ProjectPipeOriginOntoAxis(p, cluster.PerpAxis)).ToList();
                // With fewer than two pipes there is nothing to align against.
                if (sorted.Count < 2) return;

                // Anchor on the LARGEST pipe — it stays put; all others move relative
                // to it.
                var target = sorted.OrderByDescending(PipeSizeInches).First();
                // The anchor's index decides slot offsets. For example, with the anchor at index 1
                // and 6 in spacing, index 0 targets anchorProj − 0.5 ft and index 3 targets
                // anchorProj + 1.0 ft.
                int targetIdx = sorted.IndexOf(target);

                // Spacing is at least half an inch (1/24 ft), so a zero or negative setting cannot
                // stack pipes on one line.
                double spacingFt = Math.Max(1.0 / 24.0, _cfg.PipeSpacingInches / 12.0);
                double targetProj = ProjectPipeOriginOntoAxis(target, cluster.PerpAxis);
                // Bottom of pipe is the centre Z minus half the size in feet minus the insulation
                // thickness. For example, a 4 in pipe at Z 10.0 with 1 in insulation has its
                // bottom at 10.0 − 0.1667 − 0.0833 = 9.75.
                double targetBopZ = MidlineZ(target) - PipeSizeInches(target) / 2.0 / 12.0
                                                     - GetPipeInsulationFeet(target);
                int moved = 0, failed = 0, healed = 0, left = 0;
                for (int i = 0; i < sorted.Count; i++)
                {
                    var pipe = sorted[i];
                    if (ReferenceEquals(pipe, target)) continue;
                    // With spacing off, both values are 0, so only the elevation can change.
                    double tProj = _cfg.EnforcePipeSpacing
                        ? targetProj + ((i - targetIdx) * spacingFt) : 0.0;
                    double dProj = _cfg.EnforcePipeSpacing
                        ? tProj - ProjectPipeOriginOntoAxis(pipe, cluster.PerpAxis) : 0.0;
                    double dZ = 0.0;
                    if (_cfg.AlignPipeElevations)
                    {
                        // Each pipe is compared bottom to bottom, so pipes of different sizes and
                        // insulation end up sitting on one plane.
                        double currentZ = MidlineZ(pipe) - PipeSizeInches(pipe) / 2.0 / 12.0
                                                        - GetPipeInsulationFeet(pipe);
                        dZ = targetBopZ - currentZ;
                    }
                    // Pipes already in place are skipped and counted in none of the tallies.
                    if (Math.Abs(dProj) < 1e-6 && Math.Abs(dZ) < 1e-6) continue;
                    var delta = new XYZ(cluster.PerpAxis.X * dProj,
                        cluster.PerpAxis.Y * dProj, dZ);

                    // A connected pipe moves only through the heal routine. If healing fails it
                    // stays where it is and counts as left, and the rack is built around it.
                    if (HasConnectedEndConnector(pipe))
                    {
                        if (TryMoveConnectedPipeAndHeal(pipe, delta))
                        { moved++; healed++; }
                        else left++; // every move rolled back — rack builds around it
                        continue;
                    }
                    // An unconnected pipe that could not be moved and verified counts as failed.
                    // Its own SubTransaction has already rolled back.
                    if (TryMoveUnconnectedPipe(pipe, delta))
                        moved++;
                    else
                        failed++;
                }
                // Regeneration failure is ignored here, and the message reports only the counts.
                if (moved > 0 || failed > 0 || left > 0)
                {
                    try { _doc.Regenerate(); } catch { }
                    var msg = $"Adjusted {moved} pipe(s)"
                            + (_cfg.EnforcePipeSpacing
                                ? $" to {_cfg.PipeSpacingInches:0.##}\" center-to-center"
                                : "")
                            + (_cfg.AlignPipeElevations ? ", BOP elevations aligned" : "")
                            + (healed > 0 ? $" ({healed} connected — fittings re-healed)" : "")
                            + (left > 0
                                ? $"; {left} left in place (connections couldn't be safely healed — rack built around them)"
                                : "")
                            + (failed > 0 ? $"; {failed} could not be moved" : "")
                            + ".";
                    // The message is appended so an earlier diagnostic is kept.
                    LastDiagnostic = string.IsNullOrEmpty(LastDiagnostic)
                        ? msg : LastDiagnostic + " " + msg;
                }
            }
            catch { /* swallow — best effort */ }
        }

        // ══════════════════════════════════════════════════════════════
        //  CONNECTED-PIPE MOVE — pipe + end-connected fitting
        //  + (optional) settled absorb straight. The pipe and fittings
        //  move as one rigid unit, the absorb straights are re-fitted,
        //  then the joints are reconnected and the positions verified
        //  against the integrity capture. Everything runs in the caller's
        //  transaction under a SubTransaction: on any verification failure
        //  it rolls back and returns false so the caller builds around
        //  the pipe instead of throwing.
        // ══════════════════════════════════════════════════════════════
        bool TryMoveConnectedPipeAndHeal(Element pipe, XYZ delta)
        {
            // The plans are built before any change. Any refusal or exception while walking the
            // topology returns false with nothing modified.
            List<EndHealPlan> plans = new List<EndHealPlan>();
            try
            {
                if (!BuildHealPlans(pipe, delta, plans)) return false;
            }
            catch { return false; }

            // The snapshot and expected positions are computed before scope.Start, so they
            // describe the model before the move.
            using (var scope = new SubTransaction(_doc))
            {
                try
                {
                    // Owners captured: the pipe, every moving fitting, and every
                    // absorb straight. The pipe and fittings move rigidly; the
                    // absorb straights are re-fitted to their settled connectors.
                    var movingOwners = new[] { pipe }
                        .Concat(plans.Select(p => p.Fitting)).ToList();
                    // Absorb straights are captured but not in the moving set, because they
                    // stretch rather than translate.
                    var owners = movingOwners.Concat(plans
                        .Where(p => p.Absorb != null).Select(p => p.Absorb));
                    // includeNeighbours defaults to true, so each absorb straight's far partner is
                    // captured too and must stay exactly where it is.
                    var ownerSnapshot = CapturePipeIntegrity(owners);
                    // A rigid move shifts every captured point of the pipe and its fittings by
                    // delta. Absorb points are overwritten below.
                    var expected = ExpectedRigidMove(ownerSnapshot, movingOwners, delta);

                    // Every absorb point follows the move at its own parametric
                    // distance from the fixed far end.
                    foreach (var plan in plans.Where(plan => plan.Absorb != null))
                    {
                        // Snapshot keys start with the owner's UniqueId and "|", so this prefix
                        // selects every connector and curve point of this absorb straight.
                        var prefix = plan.Absorb.UniqueId + "|";
                        // These origins are read before the move, so fraction measures each
                        // point's position between the far end, which is fixed, and the near end.
                        var absorbNear = RefreshConn(plan.Absorb, plan.AbsorbNearConnId).Origin;
                        var absorbFar = RefreshConn(plan.Absorb, plan.AbsorbFarConnId).Origin;
                        foreach (var point in ownerSnapshot.State.Points
                            .Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal)))
                        {
                            var source = new XYZ(point.Value.X, point.Value.Y, point.Value.Z);
                            // Fraction is 1 at the near end and 0 at the far end. For example, a
                            // curve midpoint gets half the delta: a 0.4 ft move shifts it by 0.2
                            // ft.
                            double fraction = source.DistanceTo(absorbFar)
                                / absorbNear.DistanceTo(absorbFar);
                            expected[point.Key] = point.Value.Add(new PipeRackIntegrity.Point(
                                delta.X * fraction, delta.Y * fraction, delta.Z * fraction));
                        }
                    }

                    // From here on, any exception reaches the catch, which rolls back every
                    // disconnect, move and stretch together.
                    scope.Start();

                    // ── Phase 1: disconnect every healing pair first; exact
                    //    identities were proven against the original model. ──
                    foreach (var plan in plans)
                    {
                        // DisconnectExact throws if the pair recorded in the plan is no longer
                        // connected, so a model that changed since planning aborts the move.
                        DisconnectExact(RefreshConn(pipe, plan.PipeConnId),
                            RefreshConn(plan.Fitting, plan.FitNearConnId));
                        if (plan.Absorb != null)
                        {
                            DisconnectExact(RefreshConn(plan.Fitting, plan.FitFarConnId),
                                RefreshConn(plan.Absorb, plan.AbsorbNearConnId));
                            if (plan.FarPartner != null)
                                DisconnectExact(RefreshConn(plan.Absorb, plan.AbsorbFarConnId),
                                    RefreshConn(plan.FarPartner, plan.FarPartnerConnId));
                        }
                    }

                    // ── Phase 2: rigid move of pipe + fittings. ──
                    ElementTransformUtils.MoveElement(_doc, pipe.Id, delta);
                    // Each fitting moves by the same delta as the pipe, so the pipe-to-fitting
                    // joints still meet and ConnectExact can rejoin them.
                    foreach (var plan in plans)
                        ElementTransformUtils.MoveElement(_doc, plan.Fitting.Id, delta);

                    // Regenerate, then rejoin and bring each absorb straight home.
                    _doc.Regenerate();
                    // These joints coincide again after the rigid move, within ConnectExact's
                    // 1/384 ft tolerance.
                    foreach (var plan in plans)
                        ConnectExact(RefreshConn(pipe, plan.PipeConnId),
                            RefreshConn(plan.Fitting, plan.FitNearConnId));
                    // Each absorb straight is stretched so its near end meets the moved fitting
                    // and its far end stays put, then both joints are reconnected.
                    foreach (var plan in plans.Where(p => p.Absorb != null))
                        HealAbsorbStraight(plan);

                    // ── Phase 3: verify the move landed and all end
                    //    relations survived; anything else rolls back. ──
                    VerifyPipeIntegrity(ownerSnapshot, expected);

                    // A commit that is not confirmed throws, and the catch turns that into a false
                    // return.
                    if (scope.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit pipe alignment.");
                    return true;
                }
                catch
                {
                    // Only a started scope is rolled back. The method reports failure by returning
                    // false, never by throwing, so the legacy caller can leave the pipe in place.
                    if (scope.GetStatus() == TransactionStatus.Started) scope.RollBack();
                    return false;
                }
            }
        }

        /// <summary>
        /// Releases one joint and checks both before and after. It requires the two connectors to
        /// be connected to each other first, and throws if Revit still reports them connected
        /// afterwards.
        /// </summary>
        static void DisconnectExact(Connector first, Connector second)
        {
            if (first == null || second == null || !first.IsConnectedTo(second))
                throw new InvalidOperationException("The original pipe joint could not be verified.");
            first.DisconnectFrom(second);
            if (first.IsConnectedTo(second))
                throw new InvalidOperationException("Revit did not release the pipe joint.");
        }

        /// <summary>
        /// Rejoins two connectors only if their origins are within 1/384 ft (1/32 inch). It
        /// connects only when they are not already connected, then confirms the connection.
        /// </summary>
        static void ConnectExact(Connector first, Connector second)
        {
            if (first == null || second == null || first.Origin.DistanceTo(second.Origin) > 1.0 / 384.0)
                throw new InvalidOperationException("The original pipe joint no longer meets.");
            if (!first.IsConnectedTo(second)) first.ConnectTo(second);
            if (!first.IsConnectedTo(second))
                throw new InvalidOperationException("The original pipe joint could not be restored.");
        }

        /// <summary>Builds one heal plan per CONNECTED pipe end: the walked
        /// fab fitting, and — only when that fitting's far end meets exactly
        /// one uniform pipe that runs collinear with the move — that pipe as
        /// the settled absorb straight. Attempts only; nothing is modified.
        /// Every snag (shared fitting, two neighbours at one end, topologically
        /// unwalkable chain, non-collinear heal) returns false.</summary>
        bool BuildHealPlans(Element pipe, XYZ delta, List<EndHealPlan> plans)
        {
            // A zero-length move has no direction, so no plan is made.
            if (delta.GetLength() < 1e-9) return false;
            var dirUnit = delta.Normalize();

            // ReadEndConnectorsStrict throws when the pipe has no connector manager. The caller's
            // catch turns that into false.
            foreach (Connector cp in ReadEndConnectorsStrict(pipe))
            {
                if (!cp.IsConnected) continue;
                var partners = ReadPhysicalPartners(cp);
                // Exactly one physical partner is required. Zero means an inconsistent connection,
                // and two or more means a branch that cannot be moved as one unit.
                if (partners.Count != 1) return false;
                var pc = partners[0];
                if (pc?.Owner == null) return false;
                var fitting = pc.Owner;
                if (!(fitting is FabricationPart || fitting is FamilyInstance)) return false;
                // A fitting already planned from the pipe's other end is shared by both ends and
                // cannot be healed independently.
                if (plans.Any(p => p.Fitting.Id == fitting.Id)) return false; // shared
                // A pipe joined straight to another pipe has no fitting to carry, so the chain is
                // ambiguous and no plan is made.
                if (IsPipeLike(fitting)) return false; // pipe-to-pipe: ambiguous chain

                var plan = new EndHealPlan
                {
                    PipeConnId = cp.Id,
                    Fitting = fitting,
                    FitNearConnId = pc.Id
                };
                // Counts the fitting's other connected ends. Zero means the fitting simply moves
                // with the pipe. One means there is a straight beyond it to stretch. More than one
                // is refused.
                var fittingOtherConnected = new List<Connector>();
                foreach (Connector fc in ReadEndConnectorsStrict(fitting))
                {
                    if (fc.Id == pc.Id || !fc.IsConnected) continue;
                    fittingOtherConnected.Add(fc);
                }
                if (fittingOtherConnected.Count > 1) return false;

                if (fittingOtherConnected.Count == 1)
                {
                    var farConn = fittingOtherConnected[0];
                    var farPartners = ReadPhysicalPartners(farConn);
                    // The straight beyond the fitting must be a single pipe-like element that is
                    // neither the moving pipe nor already used by another plan.
                    if (farPartners.Count != 1) return false;
                    var absorbConn = farPartners[0];
                    if (absorbConn?.Owner == null) return false;
                    var absorb = absorbConn.Owner;
                    if (absorb.Id == pipe.Id || !IsPipeLike(absorb)) return false;
                    if (plans.Any(p => p.Absorb?.Id == absorb.Id
                        || p.Fitting.Id == absorb.Id)) return false;

                    var absorbLine = GetCenterLine(absorb);
                    if (absorbLine == null) return false;
                    var absorbDir = absorbLine.Direction;
                    // The absorb straight must run collinear with the move so it
                    // can be re-fit between the fitting and its own other end.
                    if (Math.Abs(dirUnit.DotProduct(absorbDir)) < 0.9995) return false;

                    // The far end is the first end connector other than the one joined to the
                    // fitting.
                    Connector absorbFar = null;
                    foreach (Connector ac in ReadEndConnectorsStrict(absorb))
                    {
                        if (ac.Id != absorbConn.Id)
                        {
                            absorbFar = ac;
                            break;
                        }
                    }
                    if (absorbFar == null) return false;

                    var absorbPartners = ReadPhysicalPartners(absorbFar);
                    // The far end may be free or have one partner. Two or more partners are
                    // refused.
                    if (absorbPartners.Count > 1) return false;
                    var farPartner = absorbPartners.FirstOrDefault();
                    // A far partner that is the moving pipe or its fitting would form a loop back
                    // into the moving set.
                    if (farPartner != null &&
                        (farPartner.Owner.Id == pipe.Id || farPartner.Owner.Id == fitting.Id))
                        return false;
                    plan.FarPartner = farPartner?.Owner;
                    // -1 marks "no far partner", and HealAbsorbStraight then skips reconnecting
                    // that end.
                    plan.FarPartnerConnId = farPartner?.Id ?? -1;

                    var farHome = absorbFar.Origin;
                    var nearTarget = absorbConn.Origin + delta;
                    // The stretched straight must stay at least 0.1 ft long. For example, a 0.3 ft
                    // straight shortened by a 0.25 ft move would be refused.
                    double newLen = (nearTarget - farHome).GetLength();
                    if (newLen < 0.1) return false;
                    // The new near target must still lie on the straight's axis, judged by the
                    // cross product against SamePointTolerance.
                    if ((nearTarget - farHome).Normalize().CrossProduct(absorbDir).GetLength()
                        > SamePointTolerance) return false;

                    plan.FitFarConnId = farConn.Id;
                    plan.Absorb = absorb;
                    plan.AbsorbNearConnId = absorbConn.Id;
                    plan.AbsorbFarConnId = absorbFar.Id;
                    plan.AbsorbFarHome = farHome;
                    plan.AbsorbNearTarget = nearTarget;
                }

                // Every connected end gets a plan. Ends that are not connected were skipped above.
                plans.Add(plan);
            }

            // No absorb straight or far partner may also be in the moving set, or it would be both
            // moved and stretched.
            var movingIds = new HashSet<ElementId>(plans.Select(p => p.Fitting.Id)) { pipe.Id };
            if (plans.Any(p => (p.Absorb != null && movingIds.Contains(p.Absorb.Id))
                || (p.FarPartner != null && movingIds.Contains(p.FarPartner.Id))))
                return false;
            // True only when at least one connected end was planned. A pipe with no connected ends
            // gets false, not an empty success.
            return plans.Count > 0;
        }

        /// <summary>
        /// Stretches the absorb straight so its near end reaches AbsorbNearTarget and its far end
        /// stays on AbsorbFarHome, then reconnects the fitting joint and, if present, the far
        /// partner joint. Every mismatch throws, and the caller's catch rolls back the whole move.
        /// </summary>
        void HealAbsorbStraight(EndHealPlan plan)
        {
            double tol = 1.0 / 384.0;
            var fabAbsorb = plan.Absorb as FabricationPart;
            // Fabrication straights change length through their length dimension. Native pipes get
            // a new curve.
            if (fabAbsorb != null)
            {
                // Shrink/grow along its own now-collinear axis: the length
                // changes by exactly the move component so the far end stays,
                // then the far end is positioned on its fixed anchor.
                var lenDim = ConnectorHelper.FindLengthDimension(fabAbsorb);
                if (lenDim == null) throw new InvalidOperationException("no length dim on absorb straight");
                double curLen = fabAbsorb.GetDimensionValue(lenDim);
                var nc = RefreshConn(plan.Absorb, plan.AbsorbNearConnId);
                if (nc == null) throw new InvalidOperationException("absorb near conn lost");
                // The shift is the change in near-to-far distance. For example, if the target is
                // 5.0 ft from the far home and the near end is currently 4.5 ft from it, the
                // length grows by 0.5 ft.
                double shift = plan.AbsorbNearTarget.DistanceTo(plan.AbsorbFarHome)
                             - nc.Origin.DistanceTo(plan.AbsorbFarHome);
                double newLen2 = curLen + shift;
                // A result under 0.05 ft would collapse the straight, so it is refused.
                if (newLen2 < 0.05) throw new InvalidOperationException("absorb straight would collapse");
                fabAbsorb.SetDimensionValue(lenDim, newLen2);
                _doc.Regenerate();
                var fc = RefreshConn(plan.Absorb, plan.AbsorbFarConnId);
                if (fc == null) throw new InvalidOperationException("absorb far conn lost");
                // A length change can move either end, so the far end is pinned back on its home
                // point after regeneration.
                fabAbsorb.SetPositionByEnd(fc, plan.AbsorbFarHome);
                _doc.Regenerate();
                fc = RefreshConn(plan.Absorb, plan.AbsorbFarConnId);
                // The far end must still be within 1/384 ft of its original anchor.
                if (fc == null || fc.Origin.DistanceTo(plan.AbsorbFarHome) > tol)
                    throw new InvalidOperationException("absorb far end left its anchor");
            }
            else
            {
                // Native pipe absorb straight: redraw its curve from the fixed
                // far end to the moved near target, keeping its orientation.
                var lc = plan.Absorb.Location as LocationCurve;
                if (lc == null) throw new InvalidOperationException("absorb straight has no location curve");
                var c0 = lc.Curve.GetEndPoint(0);
                // Whichever curve end lies closer to the far home is treated as the far end, so
                // the redrawn line keeps its original start and end order.
                bool nearIsS = c0.DistanceTo(plan.AbsorbFarHome)
                             < lc.Curve.GetEndPoint(1).DistanceTo(plan.AbsorbFarHome);
                lc.Curve = nearIsS
                    ? (Curve)Line.CreateBound(plan.AbsorbFarHome, plan.AbsorbNearTarget)
                    : Line.CreateBound(plan.AbsorbNearTarget, plan.AbsorbFarHome);
                _doc.Regenerate();
            }

            // Connectors are re-read after regeneration, and both ends of the new joint must meet
            // within 1/384 ft before they are connected.
            var fNow = RefreshConn(plan.Fitting, plan.FitFarConnId);
            var aNow = RefreshConn(plan.Absorb, plan.AbsorbNearConnId);
            if (fNow == null || aNow == null)
                throw new InvalidOperationException("heal joint lost");
            if (fNow.Origin.DistanceTo(aNow.Origin) > tol)
                throw new InvalidOperationException("absorb end missed the fitting");
            ConnectExact(aNow, fNow);
            // A far partner is reconnected only when one existed, signalled by a non-null
            // FarPartner.
            if (plan.FarPartner != null)
                ConnectExact(RefreshConn(plan.Absorb, plan.AbsorbFarConnId),
                    RefreshConn(plan.FarPartner, plan.FarPartnerConnId));
        }

        /// <summary>
        /// Returns the first end-type reference owned by another element, or null when there is
        /// none or reading fails.
        /// </summary>
        static Connector GetConnectedPartner(Connector c)
        {
            try
            {
                foreach (Connector r in c.AllRefs)
                {
                    if (r?.Owner == null) continue;
                    if (r.Owner.Id == c.Owner.Id) continue;
                    if (r.ConnectorType != ConnectorType.End) continue;
                    return r;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Looks a connector up by id on its owner, returning null when the owner is gone or no end
        /// connector has that id. Plans store ids, and connectors are re-read from them after each
        /// move and regeneration.
        /// </summary>
        static Connector RefreshConn(Element owner, int id)
        {
            try
            {
                if (owner == null || !owner.IsValidObject) return null;
                foreach (var cc in GetEndConnectors(owner))
                    if (cc.Id == id) return cc;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Collects end-type connectors from a fabrication part, MEP curve or MEP family instance.
        /// Other element types, and any read failure, give an empty list.
        /// </summary>
        static List<Connector> GetEndConnectors(Element e)
        {
            var outList = new List<Connector>();
            try
            {
                ConnectorManager cmMgr = null;
                if (e is FabricationPart fp0) cmMgr = fp0.ConnectorManager;
                else if (e is MEPCurve mev) cmMgr = mev.ConnectorManager;
                else if (e is FamilyInstance fi) cmMgr = fi.MEPModel?.ConnectorManager;
                if (cmMgr == null) return outList;
                foreach (Connector cb in cmMgr.Connectors)
                    if (cb.ConnectorType == ConnectorType.End) outList.Add(cb);
            }
            catch { }
            return outList;
        }
        /// <summary>
        /// True when any end connector reports a connection. Exceptions count as not connected,
        /// both for a single connector and for the whole element.
        /// </summary>
        static bool HasConnectedEndConnector(Element e)
        {
            try
            {
                ConnectorManager cm = null;
                if (e is FabricationPart fp) cm = fp.ConnectorManager;
                else if (e is MEPCurve mc) cm = mc.ConnectorManager;
                else if (e is FamilyInstance fi) cm = fi.MEPModel?.ConnectorManager;
                if (cm == null) return false;
                foreach (Connector cb in cm.Connectors)
                {
                    try
                    {
                        if (cb.ConnectorType == ConnectorType.End && cb.IsConnected) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Key format "UniqueId|connector|Id". The "UniqueId|" prefix is shared with the curve
        /// point keys, which ExpectedRigidMove and the absorb loop match on.
        /// </summary>
        static string ConnectorKey(Connector connector)
            => connector.Owner.UniqueId + "|connector|" + connector.Id;


        /// <summary>End connectors of a pipe or fitting; throws when the owner
        /// exposes no connector manager.</summary>
        static List<Connector> ReadEndConnectorsStrict(Element owner)
        {
            // Unlike GetEndConnectors, this throws when no manager exists, so integrity checks
            // cannot silently pass on an element without connectors.
            ConnectorManager manager = (owner as FabricationPart)?.ConnectorManager
                ?? (owner as MEPCurve)?.ConnectorManager
                ?? (owner as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (manager == null) throw new InvalidOperationException("Pipe connector information is unavailable.");
            return manager.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End).ToList();
        }

        static List<Connector> ReadPhysicalPartners(Connector connector)
        {
            // A partner counts only if it belongs to another element, is an end connector and is
            // confirmed connected through IsConnectedTo.
            var partners = connector.AllRefs.Cast<Connector>()
                .Where(c => c.Owner != null && c.Owner.Id != connector.Owner.Id
                    && c.ConnectorType == ConnectorType.End && connector.IsConnectedTo(c)).ToList();
            // A connector that reports connected but has no confirmable partner is treated as
            // unverifiable, not as free.
            if (connector.IsConnected && partners.Count == 0)
                throw new InvalidOperationException("A connected pipe's partner could not be verified.");
            return partners;
        }

        /// <summary>
        /// Records, for each owner and optionally each directly connected neighbour, the origin of
        /// every end connector, the keys of its partners and three points along its location curve.
        /// VerifyPipeIntegrity later compares a fresh capture against this one.
        /// </summary>
        PipeIntegritySnapshot CapturePipeIntegrity(IEnumerable<Element> owners,
            bool includeNeighbours = true)
        {
            // Owners are deduplicated by UniqueId, and nulls are dropped. An input with nothing
            // left throws.
            var located = owners.Where(e => e != null)
                .GroupBy(e => e.UniqueId).ToDictionary(g => g.Key, g => g.First(),
                    StringComparer.Ordinal);
            if (located.Count == 0)
                throw new InvalidOperationException("No pipe geometry to verify.");
            // Neighbours are added one level deep: partners of the original owners only, not
            // partners of those partners.
            if (includeNeighbours)
                foreach (var owner in located.Values.ToList())
                    foreach (var c in ReadEndConnectorsStrict(owner))
                        foreach (var n in ReadPhysicalPartners(c))
                            located[n.Owner.UniqueId] = n.Owner;
            var snap = new PipeIntegritySnapshot();
            foreach (var owner in located.Values)
            {
                if (!owner.IsValidObject)
                    throw new InvalidOperationException("A pipe or fitting disappeared.");
                // OwnerIds lets VerifyPipeIntegrity look up exactly the same elements again,
                // neighbours included.
                snap.OwnerIds.Add(owner.UniqueId);
                var conns = ReadEndConnectorsStrict(owner);
                // An owner without end connectors cannot be checked, so capture refuses instead of
                // recording nothing.
                if (conns.Count == 0)
                    throw new InvalidOperationException("Pipe ends could not be verified.");
                foreach (var c in conns)
                {
                    var key = ConnectorKey(c);
                    var p = c.Origin;
                    snap.State.Points.Add(key, new PipeRackIntegrity.Point(
                        p.X, p.Y, p.Z));
                    snap.State.Connections.Add(key, ReadPhysicalPartners(c)
                        .Select(ConnectorKey).ToArray());
                }
                if (owner.Location is LocationCurve locationCurve
                    && locationCurve.Curve != null)
                {
                    // Points at normalized parameters 0, 0.5 and 1 catch a curve that moved or was
                    // reshaped even when its connectors did not.
                    for (int i = 0; i < 3; i++)
                    {
                        var point = locationCurve.Curve.Evaluate(i * 0.5, true);
                        snap.State.Points.Add(owner.UniqueId + "|curve|" + i,
                            new PipeRackIntegrity.Point(point.X, point.Y, point.Z));
                    }
                }
            }
            return snap;
        }

        /// <summary>
        /// One plan per connected pipe end. Connector ids are stored instead of Connector objects
        /// so they can be re-read after moves. FitFarConnId and FarPartnerConnId use -1 when the
        /// fitting or straight has no such end.
        /// </summary>
        sealed class EndHealPlan
        {
            public int PipeConnId;
            public Element Fitting;
            public int FitNearConnId;
            public Element Absorb;
            public int AbsorbNearConnId;
            public int AbsorbFarConnId;
            public XYZ AbsorbFarHome;
            public XYZ AbsorbNearTarget;
            public Element FarPartner;
            public int FarPartnerConnId;
            public int FitFarConnId = -1;
        }

        /// <summary>
        /// Pairs the captured owner UniqueIds with the point and connection state that
        /// PipeRackIntegrity compares.
        /// </summary>
        sealed class PipeIntegritySnapshot
        {
            public readonly List<string> OwnerIds = new List<string>();
            public readonly PipeRackIntegrity.State State =
                new PipeRackIntegrity.State();
        }

        /// <summary>
        /// Regenerates, re-reads the captured owners by UniqueId, captures them again without
        /// adding neighbours and throws on any difference. Points listed in expectedPositions must
        /// match those values instead of their original ones.
        /// </summary>
        void VerifyPipeIntegrity(PipeIntegritySnapshot before,
            IReadOnlyDictionary<string, PipeRackIntegrity.Point> expectedPositions = null)
        {
            _doc.Regenerate();
            // A deleted owner returns null from GetElement and is reported before capture would
            // fail on it.
            var owners = before.OwnerIds.Select(uid => _doc.GetElement(uid)).ToList();
            if (owners.Any(e => e == null))
                throw new InvalidOperationException("A pipe or fitting disappeared during rack placement.");
            // Neighbours are off because OwnerIds already lists the neighbours from the first
            // capture. Adding new ones would create entries with nothing to compare against.
            var after = CapturePipeIntegrity(owners, includeNeighbours: false);
            // The tolerance is 1e-5 ft. A null result means every point and connection matches.
            var difference = PipeRackIntegrity.Difference(
                before.State, after.State, 1e-5, expectedPositions);
            if (difference != null)
                throw new InvalidOperationException(difference);
        }

        /// <summary>
        /// Joins messages with a single space and keeps earlier text.
        /// </summary>
        void AddDiagnostic(string message) =>
            LastDiagnostic = string.IsNullOrEmpty(LastDiagnostic)
                ? message
                : LastDiagnostic + " " + message;

        /// <summary>
        /// Rolls back a started scope and requires the final status to be RolledBack or
        /// Uninitialized, the latter meaning Start was never called. Any other status raises
        /// RackRollbackException, which the placement catch blocks rethrow.
        /// </summary>
        static void RollBackRackScope(SubTransaction scope)
        {
            var status = scope.GetStatus();
            if (status == TransactionStatus.Started) status = scope.RollBack();
            if (status != TransactionStatus.RolledBack
                && status != TransactionStatus.Uninitialized)
                throw new RackRollbackException(
                    "Revit could not verify rollback of the rack layout. Stop and review the model before another attempt.");
        }

        /// <summary>
        /// Runs one placement callback in its own SubTransaction and requires every cluster pipe to
        /// be unchanged afterwards. A false return, a failed check or a recoverable exception rolls
        /// back only this station's elements, so earlier stations and pipe moves are kept.
        /// </summary>
        bool TryPlaceRackWithoutMovingPipes(PipeCluster cluster, Func<bool> place)
        {
            // Remove the produced support but retain accepted pipe layout work.
            int generatedCount = _lastPlacedElementIds.Count;
            using (var scope = new SubTransaction(_doc))
            {
                try
                {
                    // The capture happens before Start. Any pipe displaced by placing the rack
                    // then fails VerifyPipeIntegrity below.
                    var integrity = CapturePipeIntegrity(cluster.Pipes);
                    scope.Start();
                    if (!place())
                    {
                        // A callback that declines, for example a skipped fixed-elevation station,
                        // removes its ids and returns false without a diagnostic.
                        RollBackRackScope(scope);
                        _lastPlacedElementIds.RemoveRange(generatedCount,
                            _lastPlacedElementIds.Count - generatedCount);
                        return false;
                    }
                    // No expected positions are passed, so supports must not have moved any pipe
                    // or neighbour.
                    VerifyPipeIntegrity(integrity);
                    var status = scope.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the rack.");
                    return true;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    // corrupted doc — let the caller's outer transaction abort
                    RollBackRackScope(scope);
                    throw;
                }
                catch (RackRollbackException) { throw; }
                catch (TrapezeClearanceException) when (!ReviewedLayout)
                {
                    // Legacy behavior keeps searching neighboring support
                    // alternatives. Reviewed fixed stations forbid substitution.
                    RollBackRackScope(scope);
                    _lastPlacedElementIds.RemoveRange(generatedCount,
                        _lastPlacedElementIds.Count - generatedCount);
                    return false;
                }
                catch (TrapezeClearanceException)
                {
                    // In a reviewed layout, clearance failures are rethrown after rollback so the
                    // fixed-layout loop can retry with a wider buffer.
                    RollBackRackScope(scope);
                    _lastPlacedElementIds.RemoveRange(generatedCount,
                        _lastPlacedElementIds.Count - generatedCount);
                    throw;
                }
                catch (Exception ex)
                {
                    // The status is checked first because the exception may have come from the
                    // capture before Start.
                    if (scope.GetStatus() == TransactionStatus.Started)
                        RollBackRackScope(scope);
                    _lastPlacedElementIds.RemoveRange(
                        generatedCount, _lastPlacedElementIds.Count - generatedCount);
                    // The station's failure is recorded as a diagnostic and the loop moves on to
                    // the next station.
                    AddDiagnostic("Rack rolled back: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Translates one unconnected pipe by delta in its own SubTransaction and requires every
        /// captured point of the pipe to move by exactly delta, while neighbours stay put. It
        /// returns false after rolling back on any ordinary failure.
        /// </summary>
        bool TryMoveUnconnectedPipe(Element pipe, XYZ delta)
        {
            using (var scope = new SubTransaction(_doc))
            {
                try
                {
                    // Neighbours are included by default, so a pipe that was connected after all
                    // would show its neighbour changing and fail.
                    var integrity = CapturePipeIntegrity(new[] { pipe });
                    var expected = ExpectedRigidMove(integrity,
                        new[] { pipe }, delta);
                    scope.Start();
                    ElementTransformUtils.MoveElement(_doc, pipe.Id, delta);
                    VerifyPipeIntegrity(integrity, expected);
                    // Returns the commit result directly. A status other than Committed gives
                    // false without rollback.
                    return scope.Commit() == TransactionStatus.Committed;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    RollBackRackScope(scope);
                    throw;
                }
                catch (RackRollbackException) { throw; }
                catch
                {
                    if (scope.GetStatus() == TransactionStatus.Started)
                        RollBackRackScope(scope);
                    return false;
                }
            }
        }

        /// <summary>
        /// Shifts every snapshot point whose key starts with one of the owners' "UniqueId|"
        /// prefixes by delta. For example, an origin at (1,2,3) moved by (0,0.5,0) is expected at
        /// (1,2.5,3). Points of other owners are left out and must stay unchanged.
        /// </summary>
        static Dictionary<string, PipeRackIntegrity.Point> ExpectedRigidMove(
            PipeIntegritySnapshot before, IEnumerable<Element> owners, XYZ delta)
        {
            var prefixes = owners.Select(e => e.UniqueId + "|").ToArray();
            var shift = new PipeRackIntegrity.Point(delta.X, delta.Y, delta.Z);
            return before.State.Points
                .Where(p => prefixes.Any(prefix => p.Key.StartsWith(prefix, StringComparison.Ordinal)))
                .ToDictionary(p => p.Key, p => p.Value.Add(shift),
                    StringComparer.Ordinal);
        }

        // ══════════════════════════════════════════════════════════════
        //  CLUSTER DETECTION
        // ══════════════════════════════════════════════════════════════

        List<PipeCluster> DetectClusters(List<Element> pipes)
        {
            // Clusters are built per direction group, then by scanning across the group for
            // spacing and elevation gaps.
            var clusters = new List<PipeCluster>();

            // Step 1 — group by direction (angle within tolerance).
            var byDir = GroupByDirection(pipes);

            foreach (var dirGroup in byDir)
            {
                var dir = dirGroup.Direction;
                // Every pipe in a direction group is projected onto the same horizontal
                // perpendicular so their across positions can be compared.
                var perpAxis = ComputePerpendicularAxis(dir);

                // Step 2 — sort the group by projected position on perp axis.
                var sorted = dirGroup.Pipes
                    .Select(p => new PipeEntry
                    {
                        Pipe = p,
                        Proj = ProjectPipeOriginOntoAxis(p, perpAxis),
                        Z    = MidlineZ(p),
                        Size = PipeSizeInches(p),
                        Sys  = PipeSystemName(p)
                    })
                    .OrderBy(x => x.Proj)
                    .ToList();

                // Step 3 — walk the sorted list looking for gaps. Break
                // the run when:
                //  a) the Δ(projection) from the last pipe in the
                //     current bucket exceeds the max pipe spacing of the
                //     rule that matches the pipe, OR
                //  b) the Δ(elevation) exceeds the elev tolerance.
                List<PipeEntry> bucket = null;
                // The last entry's projection and Z serve as the comparison point, so a run chains
                // from pipe to pipe instead of measuring from the first pipe.
                double bucketLastProj = 0.0;
                double bucketLastZ    = 0.0;

                foreach (var e in sorted)
                {
                    bool startNewRun = bucket == null;
                    if (!startNewRun)
                    {
                        // Gap limits come from the rule for the incoming pipe, defaulting to 4 ft
                        // across and 4 in of elevation when no rule matches. For example, pipes at
                        // across 0, 1.5 and 6 ft split after the second pipe.
                        var rule = _cfg.GetRule(e.Size, e.Sys);
                        double maxSpan = rule?.MaxPipeSpacingFeet ?? 4.0;
                        double maxElev = (rule?.ElevationToleranceInches ?? 4) / 12.0;
                        if (Math.Abs(e.Proj - bucketLastProj) > maxSpan) startNewRun = true;
                        else if (Math.Abs(e.Z - bucketLastZ) > maxElev)   startNewRun = true;
                    }

                    if (startNewRun)
                    {
                        // Emit the finished bucket and start a new one.
                        if (bucket != null)
                            clusters.AddRange(EmitClustersFromBucket(bucket, dir, perpAxis));
                        // A new bucket starts with the current pipe, which is added just below.
                        bucket = new List<PipeEntry>();
                    }
                    bucket.Add(e);
                    bucketLastProj = e.Proj;
                    bucketLastZ    = e.Z;
                }

                // Emit trailing bucket.
                if (bucket != null && bucket.Count > 0)
                    clusters.AddRange(EmitClustersFromBucket(bucket, dir, perpAxis));
            }
            // The result may hold several clusters per direction and none for pipes without a
            // matching rule.
            return clusters;
        }

        /// <summary>
        /// Keeps bucket pipes that have a rule, sizes everything by the rule of the largest one,
        /// optionally groups them by size, and splits each group into chunks of at most max pipes.
        /// A chunk smaller than min is dropped.
        /// </summary>
        IEnumerable<PipeCluster> EmitClustersFromBucket(List<PipeEntry> bucket,
                                                        XYZ dir, XYZ perpAxis)
        {
            if (bucket == null || bucket.Count == 0) yield break;

            // Only pipes with a matching rule take part. The rule of the
            // largest pipe sizes the strut for the whole bucket.
            var byRule = new List<(PipeEntry E, PipeRackRule R)>();
            // Pipes with no rule for their size and system are excluded entirely from the
            // clusters.
            foreach (var e in bucket)
            {
                var r = _cfg.GetRule(e.Size, e.Sys);
                if (r != null) byRule.Add((e, r));
            }
            if (byRule.Count == 0) yield break;

            // Ties on size keep the first entry in projection order, because OrderByDescending is
            // stable.
            var dominantRule = byRule.OrderByDescending(x => x.E.Size).First().R;
            var entries      = byRule.Select(x => x.E).ToList();
            var rule         = dominantRule;
            // Overrides from Run take priority. Both bounds are then kept at least 1 and max is
            // raised to min. For example, min 3 and max 2 become 3 and 3.
            int min = _minPipeCountOverride ?? rule.MinPipeCount;
            int max = _maxPipeCountOverride ?? rule.MaxPipeCount;
            if (max < 1) max = 1;
            if (min < 1) min = 1;
            if (max < min) max = min;

            // When UseSeparateClamps is on, the trapeze is decoupled — sizes
            // don't have to match, only project position and elevation do.
            // So all PipeEntries in the bucket roll into ONE cluster, sorted
            // by projection. The strut is sized for the dominant rule.
            // When it's off, keep the by-size grouping (designed for
            // size-matched alignment).
            var sizeGroups = rule.UseSeparateClamps
                ? entries.GroupBy(p => 0.0)
                : entries.GroupBy(p => Math.Round(p.Size * 8) / 8);

            // Without separate clamps, sizes are rounded to the nearest 1/8 inch before grouping,
            // so 2.06 and 2.0 in share a group while 2.0 and 2.5 in do not.
            foreach (var group in sizeGroups)
            {
                var sizeList = group.OrderBy(p => p.Proj).ToList();
                // A group with fewer than min pipes yields nothing.
                if (sizeList.Count < min) continue;

                // Chunk by max pipes per strut.
                int start = 0;
                while (start < sizeList.Count)
                {
                    // Chunks follow projection order. For example, 7 pipes with max 3 and min 2
                    // give chunks of 3, 3 and 1, and the final single pipe is dropped.
                    var chunk = sizeList.Skip(start).Take(max).ToList();
                    if (chunk.Count >= min)
                    {
                        yield return new PipeCluster
                        {
                            Rule       = rule,
                            Pipes      = chunk.Select(x => x.Pipe).ToList(),
                            Direction  = dir,
                            PerpAxis   = perpAxis,
                        };
                    }
                    start += max;
                }
            }
        }

        /// <summary>
        /// Greedy grouping: each pipe joins the first group whose direction is within
        /// DirectionDotTolerance, and the group's direction stays that of its first pipe. Pipes
        /// without a direction are skipped.
        /// </summary>
        static List<DirGroup> GroupByDirection(List<Element> pipes)
        {
            var buckets = new List<DirGroup>();
            foreach (var p in pipes)
            {
                var dir = PipeDirection(p);
                if (dir == null) continue;
                bool placed = false;
                for (int i = 0; i < buckets.Count; i++)
                {
                    var b = buckets[i];
                    // Abs handles opposite-direction pipes that travel
                    // the same line.
                    if (Math.Abs(b.Direction.DotProduct(dir)) >= DirectionDotTolerance)
                    {
                        b.Pipes.Add(p);
                        // DirGroup is a struct, so the copy is written back. The Pipes list is a
                        // shared reference and has already received the pipe.
                        buckets[i] = b;
                        placed = true;
                        break;
                    }
                }
                if (!placed)
                    buckets.Add(new DirGroup { Direction = dir, Pipes = new List<Element> { p } });
            }
            return buckets;
        }

        /// <summary>
        /// Direction plus the pipes assigned to it during grouping.
        /// </summary>
        struct DirGroup { public XYZ Direction; public List<Element> Pipes; }
        /// <summary>
        /// Per-pipe values computed once for the gap scan: across projection, centre Z, size in
        /// inches and system name.
        /// </summary>
        struct PipeEntry { public Element Pipe; public double Proj; public double Z; public double Size; public string Sys; }

        /// <summary>
        /// The unit handed to PlaceRacksAlong: one rule, its pipes, the run direction and the
        /// horizontal perpendicular.
        /// </summary>
        class PipeCluster
        {
            public PipeRackRule Rule;
            public List<Element> Pipes;
            public XYZ Direction;
            public XYZ PerpAxis;
        }

        // ══════════════════════════════════════════════════════════════
        //  PIPE GEOMETRY HELPERS
        // ══════════════════════════════════════════════════════════════

        static bool IsPipeLike(Element e)
        {
            // Native pipes qualify only with a straight Line location. Fabrication parts must be
            // in the pipework category and report IsAStraight. Every other element returns false.
            if (e is Pipe pl) return pl.Location is LocationCurve lc
                                  && lc.Curve is Autodesk.Revit.DB.Line;
            // FabricationPart Pipework category + IsAStraight.
            if (e is FabricationPart fp)
            {
                if (fp.Category == null) return false;
                if (fp.Category.Id.Value != (long)BuiltInCategory.OST_FabricationPipework) return false;
                bool isStraight;
                try { isStraight = fp.IsAStraight(); }
                catch { isStraight = false; }
                return isStraight;
            }
            return false;
        }

        /// <summary>
        /// Returns the two end connectors with the lowest ids, or null when fewer than two exist or
        /// reading fails. PipeDirection, MidlineMidpoint, PipeSizeInches, PipeLength and
        /// GetCenterLine all depend on this order.
        /// </summary>
        static Connector[] GetTwoEndConnectors(FabricationPart fp)
        {
            try
            {
                var list = fp.ConnectorManager?.Connectors?
                    .Cast<Connector>()
                    .Where(c => c.ConnectorType == ConnectorType.End)
                    .OrderBy(c => c.Id)
                    .ToList();
                if (list != null && list.Count >= 2)
                    return new[] { list[0], list[1] };
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Native pipes use their line direction. Fabrication straights use the vector from the
        /// lower-id end connector to the other one. Null means no direction could be derived.
        /// </summary>
        static XYZ PipeDirection(Element e)
        {
            try
            {
                if (e is Pipe pl)
                {
                    if (pl.Location is LocationCurve lc && lc.Curve is Autodesk.Revit.DB.Line ln)
                        return ln.Direction.Normalize();
                }
                if (e is FabricationPart fp)
                {
                    var ends = GetTwoEndConnectors(fp);
                    if (ends != null)
                    {
                        var dir = ends[1].Origin - ends[0].Origin;
                        if (dir.GetLength() > 1e-9) return dir.Normalize();
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>Horizontal axis perpendicular to a pipe direction.</summary>
        static XYZ ComputePerpendicularAxis(XYZ dir)
        {
            // Project dir onto XY plane, then rotate 90° to get a horizontal perpendicular.
            var d2 = new XYZ(dir.X, dir.Y, 0);
            if (d2.GetLength() < 1e-9)
                return XYZ.BasisX; // dir is pure Z — degenerate; fall back to X
            // The projected direction is rotated 90° counter-clockwise in plan. For example,
            // (1,0,z) gives (0,1,0) and (0,1,z) gives (−1,0,0).
            d2 = d2.Normalize();
            return new XYZ(-d2.Y, d2.X, 0);
        }

        /// <summary>
        /// Midpoint of the pipe's centreline, from the native line ends or the two fabrication end
        /// connectors. Failure yields XYZ.Zero, so such an element projects to 0 on every axis.
        /// </summary>
        static XYZ MidlineMidpoint(Element e)
        {
            try
            {
                if (e is Pipe pl && pl.Location is LocationCurve lc && lc.Curve is Autodesk.Revit.DB.Line ln)
                    return (ln.GetEndPoint(0) + ln.GetEndPoint(1)) * 0.5;

                if (e is FabricationPart fp)
                {
                    var ends = GetTwoEndConnectors(fp);
                    if (ends != null)
                        return (ends[0].Origin + ends[1].Origin) * 0.5;
                }
            }
            catch { }
            return XYZ.Zero;
        }

        // Projection of the pipe's midline midpoint onto an axis.
        static double ProjectPipeOriginOntoAxis(Element e, XYZ axis)
        {
            // All three components are included, but PerpAxis has Z = 0, so cluster projections
            // depend only on plan position.
            var o = MidlineMidpoint(e);
            return o.X * axis.X + o.Y * axis.Y + o.Z * axis.Z;
        }

        static double MidlineZ(Element e) => MidlineMidpoint(e).Z;

        /// <summary>
        /// Fabrication parts take their thickness from TrapezeInsulation. Native elements use the
        /// thickest linked insulation element, then an "Insulation Thickness" parameter, then 0.
        /// </summary>
        double GetPipeInsulationFeet(Element e)
        {
            if (e == null) return 0.0;
            if (e is FabricationPart) return TrapezeInsulation.Thickness(e);
            try
            {
                var native = TrapezeInsulation.NativeIds(e);
                if (native != null && native.Count > 0)
                {
                    double max = 0.0;
                    // The maximum across all linked insulation elements is used, and unreadable
                    // thicknesses are skipped.
                    foreach (var id in native)
                        if (_doc.GetElement(id) is InsulationLiningBase ins)
                            try { max = Math.Max(max, ins.Thickness); } catch { }
                    // Only a positive maximum is returned here. Zero falls through to the
                    // parameter lookup.
                    if (max > 0.0) return max;
                }
            }
            catch { }
            // Backward-compatible default only when the selected carrier has no
            // native insulation object.
            try
            {
                var p = FFParamCompat.GetFF(e, "Insulation Thickness");
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Native pipes prefer the outer diameter parameter and fall back to the nominal diameter
        /// parameter, converting feet to inches. Fabrication straights use the first end
        /// connector's radius. Any failure gives 0.
        /// </summary>
        static double PipeSizeInches(Element e)
        {
            try
            {
                if (e is Pipe pl)
                {
                    var p = pl.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER)
                         ?? pl.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    if (p != null && p.StorageType == StorageType.Double)
                        return p.AsDouble() * 12.0;
                }
                if (e is FabricationPart fp)
                {
                    var ends = GetTwoEndConnectors(fp);
                    if (ends != null)
                    {
                        // A radius in feet becomes a diameter in inches. For example, a 0.0833 ft
                        // radius gives 2.0 in.
                        try { return ends[0].Radius * 2.0 * 12.0; } catch { }
                    }
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// The native system name or the fabrication service name, with "" when there is none or
        /// reading fails, so rule matching never receives null.
        /// </summary>
        static string PipeSystemName(Element e)
        {
            try
            {
                if (e is Pipe pl)
                {
                    var ms = pl.MEPSystem;
                    return ms?.Name ?? "";
                }
                if (e is FabricationPart fp)
                    return fp.ServiceName ?? "";
            }
            catch { }
            return "";
        }

        // ══════════════════════════════════════════════════════════════
        //  RACK PLACEMENT — one strut per cluster
        // ══════════════════════════════════════════════════════════════

        int PlaceRacksAlong(PipeCluster cluster)
        {
            // Every mutating call for this cluster (pipe-position rectification,
            // strut placement) runs under ONE sub-transaction; a failure rolls
            // back every half-mutation and the cluster yields 0.
            int placedBefore = _lastPlacedElementIds.Count;
            // The pipe adjustments and all stations share this scope, so a cluster that places
            // nothing also has its pipe moves undone.
            using (var scope = new SubTransaction(_doc))
            {
                try
                {
                    scope.Start();
                    // Station-level scopes inside PlaceRacksAlongCore may already have committed
                    // or rolled back their own work before this returns.
                    int placed = PlaceRacksAlongCore(cluster);
                    if (placed == 0)
                    {
                        RollBackRackScope(scope);
                        _lastPlacedElementIds.RemoveRange(placedBefore,
                            _lastPlacedElementIds.Count - placedBefore);
                        return 0; // discard rectification too (spacing needs strut + clamps)
                    }
                    // A commit that does not confirm is raised as an exception and handled by the
                    // general catch below.
                    var status = scope.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the rack operation.");
                    return placed;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    // corrupted doc — let the caller's outer transaction abort
                    RollBackRackScope(scope);
                    throw;
                }
                catch (RackRollbackException) { throw; }
                catch (TrapezeClearanceException)
                {
                    // Clearance conflicts reach here from reviewed station scopes. The whole
                    // cluster is discarded and, in a reviewed layout, the exception is passed up
                    // to the fixed-layout retry loop.
                    RollBackRackScope(scope);
                    _lastPlacedElementIds.RemoveRange(placedBefore,
                        _lastPlacedElementIds.Count - placedBefore);
                    if (ReviewedLayout) throw;
                    return 0;
                }
                catch (Exception ex)
                {
                    // The status check covers exceptions raised after a rollback or commit
                    // attempt.
                    if (scope.GetStatus() == TransactionStatus.Started) RollBackRackScope(scope);
                    _lastPlacedElementIds.RemoveRange(placedBefore,
                        _lastPlacedElementIds.Count - placedBefore);
                    // In free placement, Run continues with the next cluster after recording why
                    // this one failed.
                    AddDiagnostic("Rack operation rolled back: " + ex.Message);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Builds one DirectShape solid per offset, spanning every pipe's insulated envelope plus
        /// the edge buffer and a small anchor inset, and beneath the lowest pipe bottom. Each solid
        /// is recorded and verified immediately.
        /// </summary>
        int PlaceDirectShapeRacks(PipeCluster cluster, IList<double> offsets, Line line)
        {
            if (!ReviewedLayout)
                throw new InvalidOperationException(
                    "DirectShape shared racks require the reviewed preview or fixed routing layout before placement.");
            // Require is called on the rule's recipe id before any geometry is built.
            DirectShapeRackRecipe.Require(cluster.Rule.DirectShapeRecipeId);
            double buffer = _cfg.StrutEdgeBufferInches / 12.0;
            if (!TrapezeNwcGeometry.Finite(buffer) || buffer < 0.0)
                throw new InvalidOperationException(
                    "The rack edge buffer must be a finite nonnegative length.");
            // 0.5/32 ft is 3/16 inch, added beyond the buffer at each side.
            double anchorInset = 0.5 / 32.0;
            // Example: pipes across at 0 and 1.5 ft with 0.25 ft envelope radii and a 2 in buffer
            // give left = −0.25 − 0.1667 − 0.0156 and right = 1.75 + 0.1667 + 0.0156.
            double leftFt = cluster.Pipes.Min(pipe =>
                ProjectPipeOriginOntoAxis(pipe, cluster.PerpAxis)
                - RackPipeEnvelope.Radius(pipe)) - buffer - anchorInset;
            double rightFt = cluster.Pipes.Max(pipe =>
                ProjectPipeOriginOntoAxis(pipe, cluster.PerpAxis)
                + RackPipeEnvelope.Radius(pipe)) + buffer + anchorInset;
            double lowestBottomZ = cluster.Pipes.Min(pipe =>
                MidlineZ(pipe) - RackPipeEnvelope.Radius(pipe));
            foreach (var offset in offsets)
            {
                // The station point on the longest pipe is reduced to a scalar position along the
                // cluster direction.
                double along = (line.GetEndPoint(0) + line.Direction * offset)
                    .DotProduct(cluster.Direction);
                var ds = DirectShapeRackGeometry.Build(_doc, cluster.Rule, _cfg,
                    cluster.Pipes, cluster.Direction, cluster.PerpAxis, along,
                    leftFt, rightFt, lowestBottomZ,
                    _fixedLayoutStations != null ? _fixedLayoutRodClearance
                        : ReviewedRodClearanceFeet, null);
                _lastPlacedElementIds.Add(ds.Id);
                // Each solid is verified with the fixed-layout rod clearance field and a 30 ft
                // width cap before the next one is built.
                DirectShapeRackGeometry.Verify(ds, cluster.Pipes, _cfg,
                    _fixedLayoutRodClearance, 30.0);
            }
            CoverageNote += " Closed stock solids; shop-drilled rod holes. Pipe clamps and "
                          + "structural anchors are not modeled or approved.";
            // The count equals the number of offsets, because every offset either builds a
            // verified solid or throws.
            return offsets.Count;
        }

        /// <summary>
        /// Adjusts the pipes, then computes support stations from the longest pipe and the span
        /// that all pipes share, and dispatches to DirectShape, ITM/Palette or family placement.
        /// Family and ITM placements must pass the retained-coverage check or the cluster throws.
        /// </summary>
        int PlaceRacksAlongCore(PipeCluster cluster)
        {
            if (cluster.Pipes == null || cluster.Pipes.Count == 0)
            { LastDiagnostic = "Cluster had no pipes."; return 0; }

            // Rectify pipe positions FIRST so the rack is computed against the
            // already-normalized spacing + elevation. This way a single Build
            // call does both correction and installation, in one undoable
            // pass. If spacing/elev checkboxes are off, this no-ops.
            AdjustClusterPipes(cluster);

            // The longest pipe's centreline is the reference line for all offsets and stations of
            // this cluster.
            var longest = cluster.Pipes.OrderByDescending(p => PipeLength(p)).First();
            // Derive spanFt from the geometry the rack will actually span
            // (longest pipe centerline).
            var line = GetCenterLine(longest);
            if (line == null)
            { LastDiagnostic = "Longest pipe in the cluster has no resolvable centerline."; return 0; }
            double spanFt = line.Length;

            // Spacing between supports is at least 0.5 ft, and supports stay 0.5 ft away from pipe
            // ends.
            double maxSpan = Math.Max(0.5, cluster.Rule.MaxSpanFeet);
            double endOffset = 0.5;
            var lineStart = line.GetEndPoint(0);
            var lineDir = line.Direction;
            // Each member's end points are projected onto the reference line, so the intervals
            // share one coordinate. For example, a pipe starting 2 ft along and ending 12 ft along
            // gives the interval [2,12].
            var commonSpans = new List<PipeRackIntegrity.Interval>();
            foreach (var pipe in cluster.Pipes)
            {
                var memberLine = GetCenterLine(pipe);
                if (memberLine == null || Math.Abs(memberLine.Direction.DotProduct(lineDir))
                    < DirectionDotTolerance)
                {
                    // Every member must be parallel to the reference line within
                    // DirectionDotTolerance, or the cluster places nothing.
                    LastDiagnostic = "A shared rack needs parallel, straight pipes.";
                    return 0;
                }
                commonSpans.Add(new PipeRackIntegrity.Interval(
                    (memberLine.GetEndPoint(0) - lineStart).DotProduct(lineDir),
                    (memberLine.GetEndPoint(1) - lineStart).DotProduct(lineDir)));
            }
            // TryCommonSpan is given the intervals and the end offset and reports the common range
            // to place supports in.
            if (!PipeRackIntegrity.TryCommonSpan(commonSpans, endOffset,
                out double commonStart, out double commonEnd))
            {
                LastDiagnostic = "The selected pipes have no shared support location clear of their ends.";
                return 0;
            }
            // When a pipe extends beyond the common span, the note records that only the overlap
            // is verified.
            if (ReviewedLayout && cluster.Pipes.Any(pipe => commonSpans.Any(span =>
                span.Start < commonStart - endOffset - 1e-5
                || span.End > commonEnd + endOffset + 1e-5)))
                CoverageNote = "Support coverage is verified only within the selected pipes' "
                    + "common overlap. Outboard pipe portions remain unverified and need "
                    + "their separate support layout.";

            // Offsets come from ComputeHangerOffsets over the full reference span and are filtered
            // to the common range.
            var offsets = HangerService.ComputeHangerOffsets(
                    spanFt, maxSpan, endOffset)
                .Where(offset => offset >= commonStart - 1e-8
                    && offset <= commonEnd + 1e-8)
                .ToList();
            // If no computed offset lands in the common range, one support goes at its midpoint.
            // For example, a common range of [1,9] gives 5.
            if (offsets.Count == 0) offsets.Add((commonStart + commonEnd) * 0.5);
            if (_fixedLayoutStations != null)
            {
                // Fixed stations replace the computed offsets. They are projected onto the
                // reference line, sorted, and values within 1e-5 ft of the previous one are
                // dropped. For example, 3.0, 3.000001 and 7 become [3, 7].
                offsets = _fixedLayoutStations
                    .Select(point => (point - lineStart).DotProduct(lineDir))
                    .OrderBy(value => value)
                    .Aggregate(new List<double>(), (retained, value) =>
                    {
                        if (retained.Count == 0
                            || Math.Abs(retained[retained.Count - 1] - value) > 1e-5)
                            retained.Add(value);
                        return retained;
                    });
                // A station outside the common range throws instead of being moved or dropped.
                if (offsets.Any(value => value < commonStart - 1e-5
                    || value > commonEnd + 1e-5))
                    throw new InvalidOperationException(
                        "A routed shared rack station is outside the selected pipes' "
                        + "common supported interval.");
            }

            // ── DirectShape source — per-cluster solid geometry, no host piece ──
            if (string.Equals(cluster.Rule.Source, "DirectShape", StringComparison.OrdinalIgnoreCase))
                return PlaceDirectShapeRacks(cluster, offsets, line);

            // Family and ITM sources both need a name: a family name or a button name.
            if (string.IsNullOrWhiteSpace(cluster.Rule.StrutName))
            { LastDiagnostic = "Rule '" + cluster.Rule.Name + "' has no Strut family / "
                             + "button name set. Open Rack Settings and fill in the Strut column.";
              return 0; }

            // ── Palette source — native Fabricated hanger button ──
            // Both the legacy "Palette" tag and the "ITM" label mean
            // "place a fab hanger by button name."
            var src = (cluster.Rule.Source ?? "").Trim();
            // Palette and ITM are treated the same way, ignoring case and surrounding whitespace.
            if (string.Equals(src, "Palette", StringComparison.OrdinalIgnoreCase)
                || string.Equals(src, "ITM",     StringComparison.OrdinalIgnoreCase))
                return PlaceItmRack(cluster, offsets, longest, line);

            // The family type is resolved by family name only, and the first matching type is
            // taken as the seed.
            FamilySymbol strutSym = ResolveFamilySymbol(cluster.Rule.StrutName);
            if (strutSym == null)
            { LastDiagnostic = "Strut family '" + cluster.Rule.StrutName + "' is not loaded into "
                             + "this project. Load the family (Insert ▸ Load Family) or fix the "
                             + "name in Pipe Rack Settings.";
              return 0; }
            // An inactive family type must be activated before instances can be created from it.
            if (!strutSym.IsActive) strutSym.Activate();

            int placed = 0;
            // Collect each placed rack's along-cluster offset — the
            // coverage proof below needs them.
            var placedRackOffsets = new List<double>();
            // Each offset runs in its own scope, so a station that fails leaves the other stations
            // in place.
            foreach (var offset in offsets)
            {
                // Station point on the longest pipe's centerline.
                XYZ runPt = line.GetEndPoint(0) + line.Direction * offset;

                // Avoid wall placement when requested.
                if (_wallCheck != null && _wallCheck.IsInsideWall(runPt, 1.0 / 12.0))
                    continue;

                // PlaceOneRack runs inside TryPlaceRackWithoutMovingPipes, which verifies that no
                // pipe moved.
                bool ok = TryPlaceRackWithoutMovingPipes(cluster,
                    () => PlaceOneRack(cluster, strutSym, runPt));
                if (ok)
                {
                    placed++;
                    placedRackOffsets.Add(offset);
                }
            }
            // Unsupported-reach proof: retained racks must supply a complete
            // link path from every common overlap end to the farthest selected
            // pipe end. Partial success may continue for manual review;
            // complete failure is rolled back.
            if (placed > 0)
            {
                // Compares the planned offsets with those that succeeded against the rule's
                // maximum span. A gap left by failed stations throws and rolls back the cluster.
                var error = TrapezeCoverage.RetainedPlanError(
                    offsets, placedRackOffsets, cluster.Rule.MaxSpanFeet);
                if (error != null) throw new InvalidOperationException(error);
            }
            return placed; // caller's wrapper owns the diagnostic string if 0
        }

        /// <summary>
        /// Places one family strut under the cluster at runPt. Returns false
        /// when the rack was skipped or could not be placed.
        /// </summary>
        bool PlaceOneRack(PipeCluster cluster, FamilySymbol strutSym, XYZ runPt)
        {
            try
            {
                // Pipes are ordered by across position, so clamp placement follows the same
                // left-to-right order.
                var moved = cluster.Pipes
                    .OrderBy(p => ProjectPipeOriginOntoAxis(p, cluster.PerpAxis))
                    .ToList();
                int countAll = moved.Count;
                // The lowest bottom of pipe includes insulation. The strut top is then lowered by
                // the strut clearance.
                double minBOP = moved.Min(p => MidlineZ(p)
                                               - PipeSizeInches(p) / 2.0 / 12.0
                                               - GetPipeInsulationFeet(p));
                double strutZ = minBOP - _cfg.StrutClearanceInches / 12.0;
                if (FixedStrutZ.HasValue)
                {
                    // Strut is placed at exactly FixedStrutZ. Skip this rack when
                    // the fixed strut Z is above the lowest bottom-of-pipe — the
                    // strut can't pass through a pipe.
                    if (FixedStrutZ.Value > minBOP + 1e-6)
                    {
                        SkippedAboveFixedElevation++;
                        return false;
                    }
                    strutZ = FixedStrutZ.Value;
                }

                // Use the actual min/max projections for the align mode.
                double firstProj = moved.Min(p => ProjectPipeOriginOntoAxis(p, cluster.PerpAxis));
                // The midpoint of the first and last centre projections becomes the across
                // position of the strut.
                double lastProj  = moved.Max(p => ProjectPipeOriginOntoAxis(p, cluster.PerpAxis));
                double midProj   = (firstProj + lastProj) * 0.5;

                // Place the strut's host point AT the cluster's alignment
                // midline (horizontal projection), at the run position.
                double runProj = runPt.X * cluster.PerpAxis.X + runPt.Y * cluster.PerpAxis.Y;
                // The run point lies on the longest pipe, so it is shifted across by the
                // difference between the cluster midline and the run point's own projection.
                double shiftAcross = midProj - runProj;
                XYZ basePt = new XYZ(
                    runPt.X + cluster.PerpAxis.X * shiftAcross,
                    runPt.Y + cluster.PerpAxis.Y * shiftAcross,
                    strutZ);

                // The channel covers the centre span plus the largest insulated diameter plus the
                // larger of twice the edge buffer and 2 in. For example, a 2.0 ft span, a 4 in
                // pipe with 1 in insulation and a 2 in buffer give 2.0 + 0.5 + 0.333 = 2.833 ft.
                double spanAuto     = lastProj - firstProj;
                double clearanceFt  = _cfg.StrutEdgeBufferInches / 12.0;
                double maxPipeOd = moved.Max(PipeSizeInches);
                double maxPipeIns = moved.Max(GetPipeInsulationFeet);
                double pipeDiaFt    = maxPipeOd / 12.0 + 2.0 * maxPipeIns;
                double channelLengthFt = Math.Max(spanAuto + pipeDiaFt + 2.0 * clearanceFt,
                                                  spanAuto + pipeDiaFt + 2.0 / 12.0);
                // Clamp spacing is the average gap between centres. For example, 3 pipes over 2.0
                // ft give 1.0 ft. A single pipe gives 0.
                double spacingFt = countAll > 1 ? spanAuto / (countAll - 1) : 0.0;
                // Separate clamps need both the rule flag and a clamp name. The strut type then
                // carries 0 integrated clamps.
                bool separateClamps = cluster.Rule.UseSeparateClamps
                    && !string.IsNullOrWhiteSpace(cluster.Rule.ClampName);
                int countForTypeName = separateClamps ? 0 : countAll;
                // Reuses or creates a family type whose length, diameter and clamp count match, so
                // identical racks share one type.
                FamilySymbol rackTypeSym = ResolveOrDuplicateSymbol(
                    strutSym, channelLengthFt, pipeDiaFt, countForTypeName, spacingFt);
                if (rackTypeSym == null) return false; // upstream distinguishes from real exceptions
                if (!rackTypeSym.IsActive) rackTypeSym.Activate();

                // The instance is inserted at the shifted base point as non-structural.
                var strutInst = _doc.Create.NewFamilyInstance(basePt, rackTypeSym, StructuralType.NonStructural);
                if (strutInst == null) return false;
                _lastPlacedElementIds.Add(strutInst.Id);

                // Regeneration is needed so the bounding box below reflects the new instance.
                _doc.Regenerate();

                // Re-center the placed strut's bounding box on the pipes'
                // alignment midline along the perpendicular axis.
                try
                {
                    // The family's insertion point may not be its centre, so the bounding-box
                    // centre is moved onto the cluster midline across the run. Failures here are
                    // ignored.
                    var bb = strutInst.get_BoundingBox(null);
                    if (bb != null)
                    {
                        XYZ bbCenter = (bb.Min + bb.Max) * 0.5;
                        double bbCenterProj = bbCenter.X * cluster.PerpAxis.X
                                            + bbCenter.Y * cluster.PerpAxis.Y;
                        double drift        = midProj - bbCenterProj;
                        if (Math.Abs(drift) > 1e-6)
                        {
                            var move = new XYZ(cluster.PerpAxis.X * drift,
                                               cluster.PerpAxis.Y * drift, 0.0);
                            ElementTransformUtils.MoveElement(_doc, strutInst.Id, move);
                        }
                    }
                }
                catch (Exception) { /* centering is best-effort */ }

                // ── Clamp placement (separate mode) ──────────────────
                // When UseSeparateClamps is on and a clamp is named, place a
                // clamp on each pipe at its own size so mixed sizes within
                // the bucket each get a fitting clamp.
                if (separateClamps)
                    PlaceSeparateClamps(cluster, moved, strutInst, runPt);

                // Rod extensions are written only for family instances, and only when the setting
                // is enabled.
                if (_cfg.AttachRodsToStructure)
                    AttachRodsToStructureAbove(strutInst, cluster, runPt);

                var longest2 = moved.OrderByDescending(PipeLength).First();
                // The Comments tag links the strut to the longest pipe's UniqueId.
                TryWriteCommentsTag(strutInst, "FentaRel|PipeRack|" + longest2.UniqueId);

                return true;
            }
            catch (Exception ex)
            {
                // A failed family rack is recorded and reported as false, which rolls back its
                // station scope.
                AddDiagnostic("Rack could not be placed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// ITM source — place a fabrication hanger whose host button is
        /// matched by name from the loaded fabrication services.
        /// FabricationPart.CreateHanger requires a host pipe and an
        /// end‑connector anchor, so we pick the largest-radius pipe in the
        /// cluster as the host and its end connector nearest the centerline start.
        /// </summary>
        int PlaceItmRack(PipeCluster cluster, IList<double> offsets, Element longest, Line longestLine)
        {
            // A fixed strut elevation applies only to family racks, so ITM placement refuses to
            // run while it is set.
            if (FixedStrutZ.HasValue)
                throw new InvalidOperationException(
                    "The fixed bearer-bottom offset applies to family racks. For ITM racks use "
                    + "the reviewed largest-pipe bottom bearing plane.");
            // Anchor the hanger on the largest-radius pipe (lowest id on ties).
            var hostPipe = cluster.Pipes.OrderByDescending(RackPipeEnvelope.Radius)
                .ThenBy(p => p.Id.Value).First();
            // Binding failures are ignored so a rack build does not fail on reporting parameters.
            try
            {
                // Make sure the spool parameters are bound so the placed
                // hangers can be tagged and scheduled.
                if (BindOutputParameters)
                    new SpoolParameterService(_doc.Application, _doc)
                        .EnsureSpoolParametersBound();
            }
            catch (Exception) { /* binding is best-effort — don't fail the rack build */ }

            // A null button means the name did not resolve among the loaded services, reported
            // with guidance.
            var btn = TryGetRackHangerButton(cluster.Rule.StrutName, hostPipe);
            if (btn == null)
            {
                LastDiagnostic =
                    $"Rule '{cluster.Rule.Name}': fab hanger button '{cluster.Rule.StrutName}' " +
                    "is not in any currently-loaded fabrication service. Open Rack Settings, " +
                    "edit this rule, and either pick a button from the dropdown (only loaded " +
                    "services are listed), delete this rule, or switch its Source to Family " +
                    "for an RFA rack.";
                return 0;
            }
            // Only buttons flagged as hangers can be created with CreateHanger.
            if (!btn.IsAHanger)
                throw new InvalidOperationException("The selected strut is not a fabrication hanger. Select a loaded, pipe-hosted strut hanger or use a physical RFA rack family.");

            // Distance anchor: the host's end connector nearest its centerline start.
            var hostLine = GetCenterLine(hostPipe);
            // The host's end connector nearest its centreline start is the anchor that hanger
            // offsets are measured from.
            var startConn = GetEndConnectorNearest(hostPipe, hostLine?.GetEndPoint(0));
            if (startConn == null)
            {
                LastDiagnostic = "Couldn't find an end connector on the longest pipe in the cluster — " +
                                 "FabricationPart.CreateHanger needs one as the distance anchor.";
                return 0;
            }
            // The edge buffer is validated here because it feeds directly into the span that
            // selects the hanger condition.
            double clearanceFt = _cfg.StrutEdgeBufferInches / 12.0;
            if (double.IsNaN(clearanceFt) || double.IsInfinity(clearanceFt) || clearanceFt < 0.0)
                throw new InvalidOperationException("The strut edge buffer must be a finite nonnegative length.");
            // The span uses insulated envelope radii. For example, centres at 0 and 1.5 ft with
            // 0.25 ft radii and a 2 in buffer give 2.0 + 0.333 = 2.333 ft.
            double leftEdgeFt = cluster.Pipes.Min(p =>
                ProjectPipeOriginOntoAxis(p, cluster.PerpAxis) - RackPipeEnvelope.Radius(p));
            double rightEdgeFt = cluster.Pipes.Max(p =>
                ProjectPipeOriginOntoAxis(p, cluster.PerpAxis) + RackPipeEnvelope.Radius(p));
            double clusterSpanFt = rightEdgeFt - leftEdgeFt + 2.0 * clearanceFt;

            // Hybrid check: when the rule wants clamps per pipe AND names a
            // ClampName, place separate clamps after each hanger.
            bool hybrid = cluster.Rule.UseSeparateClamps && !string.IsNullOrWhiteSpace(cluster.Rule.ClampName);

            // Pipes are ordered by across position for the hybrid clamp pass.
            var orderedPipes = cluster.Pipes.OrderBy(p =>
                ProjectPipeOriginOntoAxis(p, cluster.PerpAxis)).ToList();

            int placed = 0;
            var placedItmOffsets = new List<double>();
            foreach (var offset in offsets)
            {
                // Stations whose point lies within 1 in of a wall are skipped when wall avoidance
                // is on.
                if (_wallCheck != null && _wallCheck.IsInsideWall(
                    longestLine.GetEndPoint(0) + longestLine.Direction * offset, 1.0 / 12.0))
                    continue;
                if (TryPlaceRackWithoutMovingPipes(cluster, () =>
            {
                // The station is measured along the host's centerline from the
                // chosen start connector, independent of curve parametrization.
                XYZ stationPt = longestLine.GetEndPoint(0) + longestLine.Direction * offset;
                // The offset is measured along the host's own line from the start connector, so it
                // stays correct when the host is not the longest pipe.
                double offsetAlong = (stationPt - startConn.Origin).DotProduct(hostLine.Direction);
                // Keep the rod termination inside the selected pipe support
                // span.
                if (offsetAlong < 0.49 || offsetAlong > hostLine.Length - 0.49)
                    throw new InvalidOperationException(
                        "The requested rack station is outside the anchor pipe's "
                        + "common support interval.");

                // PickRackCondition throws when no condition covers the span. Free placement
                // records that as a diagnostic.
                int conditionIdx = PickRackCondition(btn, clusterSpanFt);
                // Reviewed layouts create an unhosted hanger on the host's level and position it
                // afterwards. Free placement hosts the hanger on the pipe at the offset, using the
                // condition form only when the button has conditions.
                var hanger = ReviewedLayout
                    ? FabricationPart.CreateHanger(_doc, btn, conditionIdx,
                        hostPipe.LevelId)
                    : (btn.ConditionCount == 0
                        ? FabricationPart.CreateHanger(_doc, btn,
                            hostPipe.Id, startConn, offsetAlong,
                            _cfg.AttachRodsToStructure)
                        : FabricationPart.CreateHanger(_doc, btn, conditionIdx,
                            hostPipe.Id, startConn, offsetAlong,
                            _cfg.AttachRodsToStructure));
                if (hanger == null) return false;

                _lastPlacedElementIds.Add(hanger.Id);
                TryWriteCommentsTag(hanger, "FentaRel|PipeRack|" + hostPipe.UniqueId);

                // The expected run point on the host, used for width tuning and, when no rod
                // centre replaces it, for clamp placement.
                Autodesk.Revit.DB.XYZ placedRunPt = startConn.Origin + hostLine.Direction * offsetAlong;

                // Width + rod tuning.
                AdjustFabRackPostPlace(hanger, cluster, placedRunPt,
                    clusterSpanFt);
                _doc.Regenerate();
                if (ReviewedLayout)
                {
                    // Reviewed hangers are rotated so their rod axis lies along the cluster's
                    // across axis, then moved to the station and the envelope centre.
                    OrientSelectedRack(hanger, cluster.PerpAxis, longestLine.Direction,
                        stationPt, (leftEdgeFt + rightEdgeFt) * 0.5);
                }
                // Exactly two rods are required. If their midpoint is off the envelope centre by
                // more than 1e-5 ft, both rod ends are shifted across by the same amount,
                // unlocking them from the host first.
                using (var info = hanger.GetRodInfo())
                {
                    if (info == null || info.RodCount != 2)
                        throw new InvalidOperationException(
                            "The selected native support has no measurable two-rod span.");
                    var e0 = info.GetRodEndPosition(0);
                    var e1 = info.GetRodEndPosition(1);
                    var center = (e0 + e1) * 0.5;
                    double correction = (leftEdgeFt + rightEdgeFt) * 0.5
                        - center.DotProduct(cluster.PerpAxis);
                    if (Math.Abs(correction) > 1e-5)
                    {
                        var shift = cluster.PerpAxis * correction;
                        // Both positions are read before either is changed, so the second shift
                        // does not use a moved value.
                        var moved0 = info.GetRodEndPosition(0);
                        var moved1 = info.GetRodEndPosition(1);
                        for (int endIndex = 0; endIndex < 2; endIndex++)
                        {
                            if (info.IsRodLockedWithHost(endIndex))
                                info.SetRodLockedWithHost(endIndex, false);
                            info.SetRodEndPosition(endIndex,
                                (endIndex == 0 ? moved0 : moved1) + shift);
                        }
                    }
                }
                _doc.Regenerate();
                if (ReviewedLayout)
                {
                    // Reviewed hangers are seated against the pipes, then checked for member
                    // coverage and, for fixed stations, rod-to-pipe clearance.
                    TrapezeSupportGeometry.SeatBearer(hanger, cluster.Pipes);
                    TrapezeSupportGeometry.VerifyMemberCoverage(hanger, cluster.Pipes, _cfg);
                    if (_fixedLayoutStations != null)
                        TrapezeSupportGeometry.VerifyRodPipeClearance(hanger, cluster.Pipes,
                            _fixedLayoutRodClearance);
                }
                using (var info = hanger.GetRodInfo())
                {
                    // Clamps are placed at the rods' midpoint. In a reviewed layout their Z is the
                    // lowest insulated pipe bottom.
                    var rodCenter = (info.GetRodEndPosition(0) + info.GetRodEndPosition(1)) * 0.5;
                    placedRunPt = new XYZ(rodCenter.X, rodCenter.Y, ReviewedLayout
                        ? cluster.Pipes.Min(pipe => MidlineZ(pipe)
                            - RackPipeEnvelope.Radius(pipe))
                        : placedRunPt.Z);
                }

                // Resolve hybrid: separate clamps on each pipe at respective Z
                if (hybrid)
                    PlaceSeparateClamps(cluster, orderedPipes, hanger, placedRunPt);
                // Returning true lets the wrapper verify the pipes and commit the station.
                return true;
            })) { placed++; placedItmOffsets.Add(offset); }
            }

            // Unsupported-reach proof (ITM path): retained racks must supply a
            // complete link chain from every common overlap end to the farthest
            // selected pipe end. Partial success may continue; complete failure
            // rolls back.
            if (placed > 0)
            {
                // The same retained-coverage check as the family path. It throws when the stations
                // that succeeded leave a span larger than the rule's maximum.
                var error = TrapezeCoverage.RetainedPlanError(
                    offsets, placedItmOffsets, cluster.Rule.MaxSpanFeet);
                if (error != null) throw new InvalidOperationException(error);
            }

            // When nothing was placed and no station left a message, the condition picker's last
            // decision is added to explain it.
            if (placed == 0 && string.IsNullOrEmpty(LastDiagnostic))
            {
                // Diagnostic only.
                var decisionSuffix = HangerConditionPicker.LastDecision != null
                    ? " " + HangerConditionPicker.LastDecision.ToShortString() : "";
                LastDiagnostic = "ITM hanger button matched, but no rack was placed. Often the " +
                    "chosen button can't host on this pipe size — verify the button's " +
                    "condition table covers the cluster span." + decisionSuffix;
            }
            return placed;
        }

        /// <summary>After CreateHanger, regenerate to populate rod geometry,
        /// then set the hanger width to the cluster span (half-inch steps),
        /// verify both rods clear the envelope, and stamp the measured span.</summary>
        void AdjustFabRackPostPlace(Autodesk.Revit.DB.FabricationPart hanger, PipeCluster cluster, Autodesk.Revit.DB.XYZ rackRunPt,
                                     double clusterSpanFt)
        {
            // Regeneration fills in rod geometry before the width is changed.
            _doc.Regenerate();
            // Reviewed layouts compute an exact Width so the rod tips clear the span. Free
            // placement uses StrutHangerAdjuster with half-inch steps.
            if (ReviewedLayout)
                SetReviewedNativeRodSpan(hanger, clusterSpanFt, 0.5);
            else
                StrutHangerAdjuster.SetStrutWidth(hanger, clusterSpanFt, 0.5);
            _doc.Regenerate();

            using (var rodInfo = hanger.GetRodInfo())
            {
                if (rodInfo == null || rodInfo.RodCount != 2)
                    throw new InvalidOperationException(
                        "The native rack does not have two measurable rods.");
                // Only the horizontal rod distance is compared. It must be at least the cluster
                // span, within 1e-5 ft, or the station throws.
                var rod = rodInfo.GetRodEndPosition(1) - rodInfo.GetRodEndPosition(0);
                double measuredTipSpan = new XYZ(rod.X, rod.Y, 0.0).GetLength();
                // Reject a quantized type that is legal but too narrow; never
                // accept a shorter native rod setting.
                if (measuredTipSpan + 1E-5 < clusterSpanFt)
                    throw new InvalidOperationException(
                        "The selected native rack condition cannot place both rods outside the "
                        + "actual insulated pipe envelope and edge buffer. Choose a wider compatible "
                        + "loaded support.");
            }
            // Stamp the measured span so takeoffs see the actual outside
            // trapeze width, not the catalog default.
            double actualSpan = clusterSpanFt;
            try
            {
                // The recorded span uses the full 3D rod distance plus both bearer extensions. If
                // reading fails, the cluster span is recorded instead.
                var rod = hanger.GetRodInfo();
                if (rod != null && rod.RodCount >= 2)
                {
                    var p0 = rod.GetRodEndPosition(0);
                    var p1 = rod.GetRodEndPosition(1);
                    double rodDist = p0.DistanceTo(p1);
                    double ext0 = 0.0, ext1 = 0.0;
                    try { ext0 = rod.GetBearerExtension(0); } catch { /* no extension (= 0) is normal */ }
                    try { ext1 = rod.GetBearerExtension(1); } catch { /* no extension (= 0) is normal */ }
                    actualSpan = rodDist + ext0 + ext1;
                }
            }
            catch (Exception) { }

            // Round the recorded span to the nearest 1/16 inch so totals
            // aren't impossibly precise.
            double actualSpanSnapped = Math.Round(actualSpan / (1.0 / 192.0)) * (1.0 / 192.0);
            // Written only when the hanger carries an editable "FF_StrutLength" parameter.
            TrySetInstanceDouble(hanger, "FF_StrutLength", actualSpanSnapped);
        }

        /// <summary>Picks the condition with the smallest parsed maximum size
        /// that still covers the required span (lowest index on ties); throws
        /// when no condition covers it.</summary>
        static int PickRackCondition(FabricationServiceButton button, double requiredSpan) {
            // With zero or one condition there is nothing to choose, so index 0 is returned.
            int conditionCount = button.ConditionCount;
            if (conditionCount <= 1) return 0;

            var candidates = new List<(int Index, double MaxSize)>();
            for (int i = 0; i < conditionCount; i++) {
                var description = button.GetConditionDescription(i);
                double maxSize = HangerConditionPicker.ParseMaxSizePublic(description);
                // Conditions whose parsed maximum is infinite or NaN are never candidates, and
                // neither are maxima below the span by more than 1e-5.
                if (!double.IsInfinity(maxSize)
                    && !double.IsNaN(maxSize)
                    && maxSize + 1e-5 >= requiredSpan)
                    candidates.Add((i, maxSize));
            }
            if (candidates.Count == 0)
                throw new InvalidOperationException(
                    "No identifiable native rack condition covers the required actual insulated "
                    + "span. Select a compatible loaded support; no largest-condition fallback "
                    + "was used.");

            // The smallest sufficient maximum wins, with the lower index on ties. For example,
            // maxima 2, 3 and 3 ft for a 2.5 ft span choose the first 3 ft condition.
            return candidates.OrderBy(c => c.MaxSize)
                             .ThenBy(c => c.Index)
                             .First().Index;
        }

        /// <summary>
        /// Sets the single modifiable Width dimension so the horizontal rod-tip distance reaches at
        /// least requiredSpan, rounded up to the increment. The current offset between measured tip
        /// span and Width is assumed to stay constant.
        /// </summary>
        void SetReviewedNativeRodSpan(FabricationPart hanger, double requiredSpan,
            double incrementInches)
        {
            var widthDefinitions = hanger.GetDimensions()
                .Where(d => d.Name == "Width").ToList();
            // Exactly one modifiable "Width" dimension is required. Zero or several throws instead
            // of guessing.
            if (widthDefinitions.Count != 1 || !widthDefinitions[0].IsModifiable)
                throw new InvalidOperationException(
                    "The selected native rack has no uniquely modifiable Width dimension. Choose a "
                    + "compatible loaded standard; its rod span was not approximated.");
            var width = widthDefinitions[0];
            double widthValue = hanger.GetDimensionValue(width);
            using (var before = hanger.GetRodInfo())
            {
                if (before == null || before.RodCount != 2)
                    throw new InvalidOperationException(
                        "The selected native standard has no measurable pair of rods.");
                var delta = before.GetRodEndPosition(1) - before.GetRodEndPosition(0);
                double widthAtZero = new XYZ(delta.X, delta.Y, 0.0).GetLength();
                double increment = incrementInches / 12.0;
                // Example: Width 1.5 ft measuring 1.75 ft between tips gives an offset of 0.25. A
                // required 3.1 ft then needs 2.85 ft, rounded up in 1/24 ft steps to 2.875.
                double desiredWidth = Math.Ceiling((requiredSpan - (widthAtZero - widthValue))
                    / increment) * increment;
                if (!TrapezeNwcGeometry.Finite(desiredWidth) || desiredWidth <= 0.0)
                    throw new InvalidOperationException(
                        "The requested native rack width is outside its measurable authoring range.");
                hanger.SetDimensionValue(width, desiredWidth);
            }
            _doc.Regenerate();
        }

        /// <summary>
        /// Rotates the hanger about a vertical line through its rod midpoint until the rod axis
        /// matches across, then translates it so the midpoint sits at acrossCentre across and at
        /// the station along the run.
        /// </summary>
        void OrientSelectedRack(FabricationPart hanger, XYZ across, XYZ along,
            XYZ station, double acrossCentre)
        {
            using (var orientation = hanger.GetRodInfo())
            {
                if (orientation == null || orientation.RodCount != 2)
                    throw new InvalidOperationException(
                        "The native rack has no measurable orientation axis.");
                var from = orientation.GetRodEndPosition(0);
                var to = orientation.GetRodEndPosition(1);
                var center = (from + to) * 0.5;
                var axis = new XYZ(to.X - from.X, to.Y - from.Y, 0.0).Normalize();
                // Atan2 of the plan cross product and the dot product gives the signed angle from
                // the rod axis to across, covering the full ±180° range.
                double angle = Math.Atan2(axis.X * across.Y - axis.Y * across.X,
                    axis.DotProduct(across));
                if (Math.Abs(angle) > 1e-8)
                    ElementTransformUtils.RotateElement(_doc, hanger.Id,
                        Line.CreateBound(center, center + XYZ.BasisZ), angle);
            }
            _doc.Regenerate();
            using (var positioned = hanger.GetRodInfo())
            {
                var center = (positioned.GetRodEndPosition(0)
                    + positioned.GetRodEndPosition(1)) * 0.5;
                // Only the across and along components are corrected, so the hanger's elevation is
                // left as it is.
                var correction = across * (acrossCentre - center.DotProduct(across))
                    + along * (station - center).DotProduct(along);
                if (correction.GetLength() > 1e-6)
                    ElementTransformUtils.MoveElement(_doc, hanger.Id, correction);
            }
            _doc.Regenerate();
        }

        /// <summary>Returns null when the named button isn't currently in
        /// any loaded fabrication service.</summary>
        FabricationServiceButton TryGetRackHangerButton(string buttonName, Element host)
        {
            if (string.IsNullOrWhiteSpace(buttonName)) return null;
            var cfg = Autodesk.Revit.DB.FabricationConfiguration.GetFabricationConfiguration(_doc);
            if (cfg == null) return null;
            IList<FabricationService> allSvcs = LoadedFabricationServices.Get(cfg);
            // Single throws unless exactly one rule is configured, which the reviewed build has
            // already enforced.
            var saved = ReviewedLayout ? _cfg.Rules.Single() : null;
            // When the name matches the saved rule's strut, the exact saved service, palette and
            // button indices are used.
            if (saved != null && string.Equals(buttonName, saved.StrutName,
                    StringComparison.OrdinalIgnoreCase))
                return RackSupportCatalog.ResolveSelected(allSvcs, buttonName,
                    saved.StrutServiceId, saved.StrutPaletteIndex, saved.StrutButtonIndex);
            // Free placement resolves by name, preferring the host's fabrication service when the
            // host is a fabrication part.
            if (!ReviewedLayout) return RackSupportCatalog.Resolve(allSvcs, buttonName,
                host is FabricationPart fab ? (int?)fab.ServiceId : null);
            return RackSupportCatalog.ResolveSelected(allSvcs, buttonName);
        }

        /// <summary>
        /// Returns the end connector closest to anchor on a fabrication part or MEP curve. Family
        /// instances return null.
        /// </summary>
        static Connector GetEndConnectorNearest(Element host, XYZ anchor)
        {
            ConnectorManager cm = null;
            if (host is FabricationPart fp) cm = fp.ConnectorManager;
            else if (host is MEPCurve mc) cm = mc.ConnectorManager;
            if (cm == null) return null;

            Connector best = null;
            double bestDist = double.MaxValue;
            foreach (Connector c in cm.Connectors)
            {
                if (c.ConnectorType != ConnectorType.End) continue;
                if (c.Origin == null) continue;
                double d = c.Origin.DistanceTo(anchor);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        void PlaceSeparateClamps(PipeCluster cluster, List<Element> orderedPipes,
                                 Element strutInst, XYZ strutRunPt)
        {
            // A loaded family named ClampName takes precedence. Otherwise a fabrication clamp
            // button is resolved and validated for every pipe before any clamp is placed.
            var clampSym = ResolveFamilySymbol(cluster.Rule.ClampName);
            var fabricationClampButtons = new Dictionary<long, FabricationServiceButton>();
            if (clampSym == null)
            {
                foreach (var pipe in orderedPipes)
                {
                    var button = TryGetRackHangerButton(cluster.Rule.ClampName, pipe);
                    RackSupportCatalog.RequireHostableClamp(button);
                    // Dictionary.Add throws on a repeated id. Cluster pipes were deduplicated when
                    // the selection was read.
                    fabricationClampButtons.Add(pipe.Id.Value, button);
                }
            }
            if (clampSym != null && !clampSym.IsActive) clampSym.Activate();

            // Family clamps sit on the strut's bounding-box top; otherwise
            // they use the run point's Z.
            BoundingBoxXYZ strutBb = null;
            try { strutBb = strutInst?.get_BoundingBox(null); } catch { }
            // Family clamps sit on the strut's bounding-box top. Hanger clamps use the run point's
            // Z.
            double strutTopZ = (strutBb != null && strutInst is FamilyInstance)
                ? strutBb.Max.Z
                : strutRunPt.Z;

            // Project the strut's run-axis position (along cluster.Direction).
            double strutProjRun = ProjectOnAxis(strutRunPt, cluster.Direction);

            foreach (var pipe in orderedPipes)
            {
                try
                {
                    if (clampSym == null)
                        PlaceFabClampOnPipe(fabricationClampButtons[pipe.Id.Value], pipe,
                            strutRunPt, cluster.Direction);
                    else
                        PlaceRfaClampOnPipe(clampSym, pipe, cluster, strutProjRun, strutTopZ);
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; } // hard-fail, propagate to outer catch
                catch (Exception ex)
                {
                    // Any clamp failure is wrapped and rethrown, so the station's scope rolls back
                    // the strut together with the clamps already placed.
                    throw new InvalidOperationException(
                        "A pipe clamp could not be placed: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Places a family clamp under one pipe at the strut's along position and the strut top
        /// elevation, then writes the insulated diameter to the first writable diameter parameter
        /// it finds.
        /// </summary>
        void PlaceRfaClampOnPipe(FamilySymbol clampSym, Element pipe,
                                 PipeCluster cluster, double strutProjRun, double strutTopZ)
        {
            // Across position from the pipe's midline midpoint, along position
            // from the strut's run point, so each clamp lands under its pipe.
            var pipeMidMid = MidlineMidpoint(pipe);
            double pipePerpProj = ProjectOnAxis(pipeMidMid, cluster.PerpAxis);

            // The plan point is rebuilt from two scalar projections on the perpendicular
            // horizontal axes. For example, an across value of 2 and an along value of 10 on axes
            // Y and X give (10, 2).
            var clampPt = new XYZ(
                cluster.PerpAxis.X * pipePerpProj + cluster.Direction.X * strutProjRun,
                cluster.PerpAxis.Y * pipePerpProj + cluster.Direction.Y * strutProjRun,
                strutTopZ
            );

            var clampInst = _doc.Create.NewFamilyInstance(clampPt, clampSym, StructuralType.NonStructural);
            if (clampInst == null) throw new InvalidOperationException("Revit did not create the pipe clamp.");
            _lastPlacedElementIds.Add(clampInst.Id);

            // The insulated diameter in feet, for example 4 in with 1 in insulation gives 0.5 ft.
            double pipeDiaFt = PipeSizeInches(pipe) / 12.0
                             + 2.0 * GetPipeInsulationFeet(pipe);
            // Try a brief list of common diameter param names — first hit wins.
            string[] dParams = { "Pipe Diameter", "Pipe Outer Diameter", "Diameter", "Nominal Diameter", "Pipe Size" };
            foreach (var nm in dParams)
            {
                var p = FFParamCompat.GetFF(clampInst, nm);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                // The loop stops after the first successful Set. Failed Sets move on to the next
                // name.
                try { p.Set(pipeDiaFt); break; } catch { }
            }
            TryWriteCommentsTag(clampInst, "FentaRel|PipeRackClamp|" + pipe.UniqueId);
        }

        /// <summary>
        /// Hosts one fabrication clamp on a pipe at the strut station. The offset along the pipe
        /// comes from the station point projected onto the run direction.
        /// </summary>
        void PlaceFabClampOnPipe(FabricationServiceButton clampBtn,
                                 Element pipe, XYZ strutRunPt, XYZ runDir)
        {
            RackSupportCatalog.RequireHostableClamp(clampBtn);
            var pipeLine = GetCenterLine(pipe);
            if (pipeLine == null) throw new InvalidOperationException(
                "The supported pipe has no straight centerline.");
            var start = pipeLine.GetEndPoint(0);
            double parallelism = pipeLine.Direction.DotProduct(runDir);
            if (Math.Abs(parallelism) < DirectionDotTolerance)
                throw new InvalidOperationException("The pipe is not parallel to the rack run.");
            // Dividing by the dot product corrects for a pipe whose direction is reversed or
            // slightly off. For example, 5 ft along a reversed pipe (dot −1) gives −5, which is
            // rejected as off the pipe.
            double offsetAlong = (strutRunPt - start).DotProduct(runDir) / parallelism;
            if (offsetAlong < -1E-06 || offsetAlong > pipeLine.Length + 1E-06)
                throw new InvalidOperationException(
                    "The pipe does not cross this rack station.");

            var clampStart = GetEndConnectorNearest(pipe, start);
            if (clampStart == null)
                throw new InvalidOperationException("The pipe start connector is unavailable.");
            // The insulated diameter converted to feet, for example (2 + 0.0417·24)/12 ≈ 0.25 ft
            // for a 2 in pipe with 1/2 in insulation.
            double clampRequired = (PipeSizeInches(pipe)
                + GetPipeInsulationFeet(pipe) * 12.0 * 2.0) / 12.0;
            // The clamp condition is picked by HangerConditionPicker against the insulated
            // diameter when the button has conditions.
            var clamp = clampBtn.ConditionCount == 0
                ? FabricationPart.CreateHanger(_doc, clampBtn, pipe.Id, clampStart,
                    offsetAlong, false)
                : FabricationPart.CreateHanger(_doc, clampBtn,
                    HangerConditionPicker.PickConditionIndex(clampBtn, clampRequired),
                    pipe.Id, clampStart, offsetAlong, false);
            if (clamp == null) throw new InvalidOperationException(
                "Revit did not create the fabrication pipe clamp.");
            _lastPlacedElementIds.Add(clamp.Id);
            TryWriteCommentsTag(clamp, "FentaRel|PipeRackClamp|" + pipe.UniqueId);
        }

        /// <summary>
        /// Casts rays straight up from both across ends of the family strut to the nearest enabled
        /// structural face, and writes each distance minus the rod clearance into the upper rod
        /// extension parameters. Missing views, categories or hits leave the parameters unchanged.
        /// </summary>
        void AttachRodsToStructureAbove(FamilyInstance fi, PipeCluster cluster, XYZ runPt)
        {
            var view3d = Get3dView();
            if (view3d == null) return;

            var catIds = GetEnabledStructuralCategoryIds();
            if (catIds.Count == 0) return;

            BoundingBoxXYZ fiBb;
            try { fiBb = fi.get_BoundingBox(null); }
            catch { return; }
            if (fiBb == null) return;

            // The bounding-box corners projected onto the across axis give the strut's two ends,
            // where the rods are assumed to rise.
            double minProj = ProjectOnAxis(fiBb.Min, cluster.PerpAxis);
            double maxProj = ProjectOnAxis(fiBb.Max, cluster.PerpAxis);

            // Rays start 0.1 ft above the run point so the strut's own geometry is below the
            // origin.
            double runZ = runPt.Z + 0.1;
            var rod1Origin = new XYZ(
                runPt.X + cluster.PerpAxis.X * (minProj - ProjectOnAxis(runPt, cluster.PerpAxis)),
                runPt.Y + cluster.PerpAxis.Y * (minProj - ProjectOnAxis(runPt, cluster.PerpAxis)),
                runZ);
            var rod2Origin = new XYZ(
                runPt.X + cluster.PerpAxis.X * (maxProj - ProjectOnAxis(runPt, cluster.PerpAxis)),
                runPt.Y + cluster.PerpAxis.Y * (maxProj - ProjectOnAxis(runPt, cluster.PerpAxis)),
                runZ);

            ReferenceIntersector rayIntersector;
            try
            {
                var filter = new ElementMulticategoryFilter(catIds);
                rayIntersector = new ReferenceIntersector(filter, FindReferenceTarget.Face, view3d);
                // Linked structure is searched only when the setting asks for it.
                rayIntersector.FindReferencesInRevitLinks = _cfg.IncludeLinkedStructure;
            }
            catch
            {
                return;
            }

            double clearanceFt = _cfg.RodToStructureClearanceInches / 12.0;
            double? dist1 = TryRayDistance(rayIntersector, rod1Origin);
            double? dist2 = TryRayDistance(rayIntersector, rod2Origin);
            // If only one ray hits, its distance is used for both rods. If neither hits, nothing
            // is written.
            if (dist1 == null && dist2 != null) dist1 = dist2;
            if (dist2 == null && dist1 != null) dist2 = dist1;
            if (dist1 == null && dist2 == null) return;

            // Extensions are never negative. For example, a 3.0 ft hit with 2 in clearance gives
            // 2.833 ft, and a 0.1 ft hit gives 0.
            double t1 = Math.Max(0, dist1.Value - clearanceFt);
            double t2 = Math.Max(0, dist2.Value - clearanceFt);
            TrySetInstanceDouble(fi, "Upper Rod Extension_1", t1);
            TrySetInstanceDouble(fi, "Upper Rod Extension_2", t2);
        }

        static double ProjectOnAxis(XYZ p, XYZ axis)
        {
            return p.X * axis.X + p.Y * axis.Y + p.Z * axis.Z;
        }

        static double? TryRayDistance(ReferenceIntersector ri, XYZ origin)
        {
            // Casts upward (+Z) and returns the proximity of the nearest hit, or null when there
            // is none or the cast fails.
            try { return ri.FindNearest(origin, XYZ.BasisZ)?.Proximity; }
            catch { return null; }
        }

        View3D Get3dView()
        {
            try
            {
                // The first non-template 3D view found is used as the ray-casting context.
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate);
            }
            catch { return null; }
        }

        List<ElementId> GetEnabledStructuralCategoryIds()
        {
            var ids = new List<ElementId>();
            // Each enabled setting adds one category. An empty list disables rod attachment.
            if (_cfg.UseStructuralFraming)
                ids.Add(new ElementId(BuiltInCategory.OST_StructuralFraming));
            if (_cfg.UseStructuralColumns)
                ids.Add(new ElementId(BuiltInCategory.OST_StructuralColumns));
            if (_cfg.UseFloors)
                ids.Add(new ElementId(BuiltInCategory.OST_Floors));
            if (_cfg.UseRoofs)
                ids.Add(new ElementId(BuiltInCategory.OST_Roofs));
            return ids;
        }

        static void TrySetInstanceDouble(FamilyInstance fi, string name, double value)
            => TrySetInstanceDouble((Element)fi, name, value);

        /// <summary>
        /// Writes a double parameter only when it exists, is writable and stores a double. Every
        /// failure is ignored.
        /// </summary>
        static void TrySetInstanceDouble(Element e, string name, double value)
        {
            if (e == null) return;
            try
            {
                var p = FFParamCompat.GetFF(e, name);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;
                p.Set(value);
            }
            catch { }
        }

        // ══════════════════════════════════════════════════════════════
        //  PER-PROJECT RFA SYMBOL CACHE
        //  First (cl, dia, n) wins; subsequent racks with the same signature
        //  reuse the matching type (duplicate-on-demand by name lookup).
        // ══════════════════════════════════════════════════════════════

        FamilySymbol ResolveOrDuplicateSymbol(
            FamilySymbol seed, double channelLengthFt, double pipeDiaFt,
            int clampCount, double clampSpacingFt)
        {
            // The key rounds the length to 3 and the diameter to 4 decimal places in feet. Clamp
            // spacing is not part of the key, so two racks that differ only in spacing share the
            // first type cached.
            string key = $"L{channelLengthFt:F3}_D{pipeDiaFt:F4}_N{clampCount}";
            if (_symbolCache.TryGetValue(key, out var cached)
                && cached != null && cached.IsValidObject)
                return cached;

            // Look for an existing type in this family that already matches.
            var fam = seed?.Family;
            // Without a seed family there is nothing to search or duplicate, and null tells
            // PlaceOneRack to decline the station.
            if (fam == null) return null;
            foreach (var sid in fam.GetFamilySymbolIds())
            {
                var s = _doc.GetElement(sid) as FamilySymbol;
                if (s == null) continue;
                // An existing type whose length, diameter and clamp count match within 1/384 ft is
                // reused and cached.
                if (TypeParamsMatch(s, channelLengthFt, pipeDiaFt, clampCount))
                {
                    _symbolCache[key] = s;
                    return s;
                }
            }

            // None matched — duplicate seed and write the type's parameters.
            try
            {
                string wantName = ProposeTypeName(fam, channelLengthFt, pipeDiaFt, clampCount);
                var newSym = seed.Duplicate(wantName) as FamilySymbol;
                // If duplication yields no FamilySymbol, the seed type is returned unchanged.
                if (newSym == null) return seed; // fall back if duplicate fails
                // Both the channel and strut length names are written, and names the family does
                // not have are skipped silently.
                SetTypeDouble (newSym, "Channel Length",         channelLengthFt);
                SetTypeDouble (newSym, "Strut Length",           channelLengthFt);
                SetTypeInteger(newSym, "No. of Clamps_Max.12",   clampCount);
                SetTypeDouble (newSym, "Pipe 1 Diameter",        pipeDiaFt);
                if (clampSpacingFt > 0.0)
                    SetTypeDouble(newSym, "Distance between Clamps", clampSpacingFt);
                _symbolCache[key] = newSym;
                return newSym;
            }
            catch (Exception)
            {
                // Any failure returns the seed type, so the rack is placed with the seed's
                // parameters.
                return seed; // best-effort — leave the caller to fall back to seed
            }
        }

        /// <summary>
        /// Parameters that are missing read as 0, so a type lacking them matches only zero targets.
        /// </summary>
        static bool TypeParamsMatch(FamilySymbol s, double chLen, double dia, int n)
        {
            try
            {
                if (!ApproxEq(GetTypeDouble(s, "Channel Length"),       chLen, 1.0 / 384.0)) return false;
                if (!ApproxEq(GetTypeDouble(s, "Pipe 1 Diameter"),      dia,   1.0 / 384.0)) return false;
                if (GetTypeInteger(s, "No. of Clamps_Max.12") != n)  return false;
                return true;
            }
            catch { return false; }
        }

        static bool ApproxEq(double a, double b, double tol) => Math.Abs(a - b) < tol;

        /// <summary>
        /// Builds a readable name in inches. For example, 2.5 ft, 0.5 ft and 3 clamps give
        /// "L30.0in_D6.0in_N3". Collisions add _2 up to _998, then a random six-character suffix.
        /// </summary>
        string ProposeTypeName(Family fam, double cl, double dia, int n)
        {
            string baseName = $"L{cl*12:F1}in_D{dia*12:F1}in_N{n}";
            var existing = new HashSet<string>(
                fam.GetFamilySymbolIds()
                   .Select(id => _doc.GetElement(id) as FamilySymbol)
                   .Select(s => s?.Name)
                   .Where(name => !string.IsNullOrEmpty(name)),
                StringComparer.Ordinal);

            if (!existing.Contains(baseName)) return baseName;
            for (int i = 2; i < 999; i++)
            {
                var cand = baseName + "_" + i;
                if (!existing.Contains(cand)) return cand;
            }
            return baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Returns 0 for a missing parameter or one that does not store a double.
        /// </summary>
        static double GetTypeDouble(FamilySymbol s, string name)
        {
            try { var p = FFParamCompat.GetFF(s, name); if (p != null && p.StorageType == StorageType.Double) return p.AsDouble(); }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Returns 0 for a missing parameter or one that does not store an integer.
        /// </summary>
        static int GetTypeInteger(FamilySymbol s, string name)
        {
            try { var p = FFParamCompat.GetFF(s, name); if (p != null && p.StorageType == StorageType.Integer) return p.AsInteger(); }
            catch { }
            return 0;
        }

        /// <summary>
        /// Writes only when the parameter exists, is writable and stores a double. Every failure is
        /// ignored.
        /// </summary>
        static void SetTypeDouble(FamilySymbol s, string name, double v)
        {
            try
            {
                var p = FFParamCompat.GetFF(s, name);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(v);
            }
            catch { }
        }

        /// <summary>
        /// Writes only when the parameter exists, is writable and stores an integer. Every failure
        /// is ignored.
        /// </summary>
        static void SetTypeInteger(FamilySymbol s, string name, int v)
        {
            try
            {
                var p = FFParamCompat.GetFF(s, name);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer) p.Set(v);
            }
            catch { }
        }

        /// <summary>
        /// Returns the first type in any family with the given name, compared case-insensitively.
        /// Which type that is depends on the collector's order.
        /// </summary>
        FamilySymbol ResolveFamilySymbol(string familyName)
        {
            if (string.IsNullOrEmpty(familyName)) return null;
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault(fs => string.Equals(fs.Family.Name, familyName, StringComparison.OrdinalIgnoreCase));
        }

        // ══════════════════════════════════════════════════════════════
        //  GEOMETRY UTILITIES
        // ══════════════════════════════════════════════════════════════

        static double PipeLength(Element e)
        {
            try
            {
                // Native straight pipes use their line length. Fabrication straights use the
                // distance between the two end connectors. Any failure gives 0.
                if (e is Pipe pl && pl.Location is LocationCurve lc && lc.Curve is Autodesk.Revit.DB.Line ln)
                    return ln.Length;
                if (e is FabricationPart fp)
                {
                    var ends = GetTwoEndConnectors(fp);
                    if (ends != null) return ends[0].Origin.DistanceTo(ends[1].Origin);
                }
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Native pipes return their location line directly. Fabrication straights get a new bound
        /// line from the lower-id end connector to the other one, unless the two are within 1e-6
        /// ft.
        /// </summary>
        static Line GetCenterLine(Element e)
        {
            try
            {
                if (e is Pipe pl && pl.Location is LocationCurve lc && lc.Curve is Autodesk.Revit.DB.Line ln)
                    return ln;
                if (e is FabricationPart fp)
                {
                    var ends = GetTwoEndConnectors(fp);
                    if (ends != null && ends[0].Origin.DistanceTo(ends[1].Origin) > 1e-6)
                        return Line.CreateBound(ends[0].Origin, ends[1].Origin);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes a writable double parameter found by name, and ignores every failure.
        /// </summary>
        static void TrySetDouble(FamilyInstance fi, string name, double valueFt)
        {
            try
            {
                var p = FFParamCompat.GetFF(fi, name);
                if (p == null || p.IsReadOnly) return;
                if (p.StorageType != StorageType.Double) return;
                p.Set(valueFt);
            }
            catch { }
        }

        static void TryWriteCommentsTag(FamilyInstance fi, string tag)
            => TryWriteCommentsTag((Element)fi, tag);

        /// <summary>
        /// Writes the tag into the built-in Comments parameter when it is writable. Any failure
        /// leaves the element untagged.
        /// </summary>
        static void TryWriteCommentsTag(Element e, string tag)
        {
            if (e == null) return;
            try
            {
                // Use the BIP for "Comments" so it survives localization.
                var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null && !p.IsReadOnly) p.Set(tag);
            }
            catch { }
        }

    }
}
