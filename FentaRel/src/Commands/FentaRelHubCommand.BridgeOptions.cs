using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Master bridge-option catalog. Given two sorted runs of (conduit, point,
        /// connector), produce a list of candidate routes. Each option holds one
        /// point chain per pair of runs.
        ///
        /// Options are grouped by how the two runs line up in plan: parallel runs get
        /// rolling, compound and side offsets; perpendicular runs get corner shapes;
        /// both get the plain over/under jumps. Options whose bends can't fit their
        /// stock-bend setbacks are filtered out before returning.
        /// </summary>
        private static List<BridgeOption> ComputeBridgeOptions(
            List<(Conduit,XYZ,Connector)> sortedA,
            List<(Conduit,XYZ,Connector)> sortedB,
            HashSet<double>? allowedAngles = null)
        {
            // Default = 45/90 only when caller doesn't pass an explicit allow-list.
            if (allowedAngles == null || allowedAngles.Count == 0)
                allowedAngles = new HashSet<double> { 45.0, 90.0 };
            var opts = new List<BridgeOption>();
            // Only matched pairs are bridged. Extra runs on the longer side are ignored, and an
            // empty side produces no options at all.
            int n = Math.Min(sortedA.Count, sortedB.Count);
            if (n == 0) return opts;

            // First-pair gauge for direction-orientation decisions (we use pair 1 as
            // representative since multi-pair sets are typically uniform).
            XYZ dirA1 = null, dirB1 = null;
            // Any failure while reading connector geometry leaves the direction null. That
            // disables the corner options and makes alignment default to parallel further down.
            try
            {
                dirA1 = sortedA[0].Item3?.CoordinateSystem?.BasisZ;
                dirB1 = sortedB[0].Item3?.CoordinateSystem?.BasisZ;
                // Directions are flattened to plan so that any slope on a connector does not
                // distort the parallel or perpendicular decision. A purely vertical connector
                // keeps its 3D direction because its plan projection has zero length.
                if (dirA1 != null) { var flat = new XYZ(dirA1.X, dirA1.Y, 0); dirA1 = flat.IsZeroLength() ? dirA1 : flat.Normalize(); }
                if (dirB1 != null) { var flat = new XYZ(dirB1.X, dirB1.Y, 0); dirB1 = flat.IsZeroLength() ? dirB1 : flat.Normalize(); }
            }
            catch { }

            // Alignment magnitude: |dotXY| ranges from 0 (perpendicular) to 1 (parallel).
            double alignmentMag = (dirA1 != null && dirB1 != null) ? Math.Abs(dirA1.DotProduct(dirB1)) : 1.0;
            // The thresholds leave a gap between 0.34 and 0.85, roughly 70° to 32° apart in plan.
            // Runs in that gap get neither the parallel nor the corner options, only the
            // over/under jumps.
            bool parallel = alignmentMag > 0.85;
            bool perpendicular = alignmentMag < 0.34;

            // ── parallel-only options (rolling offsets): racks running side-by-
            //    side at near-identical elevations, just shifted laterally ────────
            if (parallel)
            {
                // Near-A: rolling offset transitions at A, then long flat run to B.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "rolling-offset-a",
                    label: "Rolling offset near A · flat run",
                    desc: "Two 45° elbows at the A end transition to B's elevation, then run flat to B. Matches the standard SECTION: MAIN RUN with a tight OFFSET UP at one end.",
                    build: (a, b) => RollingOffsetPoints(a, b, leadInFt: 1.0)));

                // Near-B: flat run at A's elevation almost to B, then two 45° transitions
                // right before B. Mirror of the near-A option.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "rolling-offset-b",
                    label: "Rolling offset near B · flat run",
                    desc: "Run flat at A's elevation to within ~1 ft of B, then two 45° elbows transition down/up to B. Mirror of the A-end option.",
                    build: (a, b) => RollingOffsetPointsAtB(a, b, leadInFt: 1.0)));

                // Rolling-offset elbow-angle scaled variants. Same shape as the 45°
                // variants but with 22.5°, 30° or 60° elbows, each only when that angle
                // is in the allow-list.
                foreach (var ang in new[] { 22.5, 30.0, 60.0 })
                {
                    // The allow-list is checked only for these scaled variants. The 45° options
                    // below are always added, whatever the allow-list holds.
                    if (!allowedAngles.Contains(ang)) continue; // user-disabled this angle in Settings
                    // The loop value is copied into a local here so that each build lambda keeps
                    // its own angle, even if it runs after the loop has finished.
                    double angCapture = ang;
                    opts.Add(BuildBridgeOption(sortedA, sortedB,
                        id: $"rolling-offset-a-{ang.ToString("0.#").Replace(".", "p")}",
                        label: $"Rolling offset near A · {ang}° elbows",
                        desc: $"Two {ang}° elbows at the A end transition to B's elevation, then run flat to B. " +
                              (ang < 45 ? "Gentler than 45° — needs more horizontal run, easier wire pull." : "Steeper than 45° — fits in tighter horizontal runs."),
                        build: (a, b) => RollingOffsetPointsAtAngle(a, b, leadInFt: 1.0, angleDeg: angCapture, packAtA: true)));
                    opts.Add(BuildBridgeOption(sortedA, sortedB,
                        id: $"rolling-offset-b-{ang.ToString("0.#").Replace(".", "p")}",
                        label: $"Rolling offset near B · {ang}° elbows",
                        desc: $"Mirror — flat at A's elevation, then two {ang}° elbows transition to B at the B end.",
                        build: (a, b) => RollingOffsetPointsAtAngle(a, b, leadInFt: 1.0, angleDeg: angCapture, packAtA: false)));
                }

                // Compound offsets — TWO consecutive 45° offsets in series.

                // Compound UP — 9" above original plane
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "compound-up-9",
                    label: "Compound offset · 9″ over the top",
                    desc: "Two 45° rolling offsets in series. Ramps up 9″ over the original plane, run flat at the lifted Z, then 45° drop to B. Stays above the original run.",
                    build: (a, b) => CompoundOffsetPoints(a, b, intermediateLiftFt: 0.75, leadInFt: 1.0, flatBetweenFt: 1.0)));

                // Compound UP — smaller stages (6" total)
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "compound-up-6",
                    label: "Compound offset · 6″ over the top (tight)",
                    desc: "Tighter version with a 6″ lift — for narrow runs where a deeper compound won't fit. Same two-stage 45° shape.",
                    build: (a, b) => CompoundOffsetPoints(a, b, intermediateLiftFt: 0.5, leadInFt: 0.75, flatBetweenFt: 0.75)));

                // Compound UP — bigger stages (18" total)
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "compound-up-18",
                    label: "Compound offset · 18″ over the top",
                    desc: "Generous 18″ lift between the two 45° stages — most clearance for joists or beams across the bridge zone.",
                    build: (a, b) => CompoundOffsetPoints(a, b, intermediateLiftFt: 1.5, leadInFt: 1.0, flatBetweenFt: 1.5)));

                // Compound UP — stages packed near A, then long flat run to B.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "compound-up-near-a",
                    label: "Compound offset · stages packed near A",
                    desc: "Compound 45° lift packed in the first third of the run, then long flat to B at the new elevation.",
                    build: (a, b) => CompoundOffsetPackedAtAPoints(a, b, 0.5, 0.75, 0.75)));

                // Compound UP — straddle near B: long flat at A's elevation first, then
                // compound 45° stages right before reaching B. Mirror of the near-A option.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "compound-up-near-b",
                    label: "Compound offset · stages packed near B",
                    desc: "Mirror of the near-A variant — long flat at A's elevation, then compound 45° stages right before reaching B.",
                    build: (a, b) => CompoundOffsetPackedAtBPoints(a, b, 0.5, 0.75, 0.75)));

                // Compound DOWN — 9" below both racks
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "compound-down-9",
                    label: "Compound offset · 9″ under the bottom",
                    desc: "Two 45° rolling offsets in series. DROPS 9″ below both racks, runs flat at the lowered Z, then 45° rise to B. Use when ceiling/joists block the over-the-top route.",
                    build: (a, b) => CompoundOffsetDownPoints(a, b, 0.75, 1.0, 1.0)));

                // Compound DOWN — smaller stages (6" total)
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "compound-down-6",
                    label: "Compound offset · 6″ under (tight)",
                    desc: "Tighter 6″ drop. Use for narrow spaces with only modest below-rack clearance.",
                    build: (a, b) => CompoundOffsetDownPoints(a, b, 0.5, 0.75, 0.75)));

                // Side offset — bridge planned to avoid an obstacle laterally. 45° swing
                // LEFT or RIGHT, run forward parallel to A, then 45° back to original axis.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "side-offset-left-12",
                    label: "Side offset · 12″ to the LEFT",
                    desc: "Plan-view S-shape: 45° swing 12″ to the left of the spine, run forward at the offset lateral, 45° back to centerline. Stays at A's elevation — for obstacles in plan, not in section.",
                    build: (a, b) => SideOffsetPoints(a, b, 1.0, true, 1.0, 1.0)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "side-offset-right-12",
                    label: "Side offset · 12″ to the RIGHT",
                    desc: "Mirror — 45° swing 12″ to the right of the spine, run forward at the offset lateral, 45° back. Same use case as the left variant.",
                    build: (a, b) => SideOffsetPoints(a, b, 1.0, false, 1.0, 1.0)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "side-offset-left-24",
                    label: "Side offset · 24″ to the LEFT",
                    desc: "Wider 24″ swing left for bigger obstacles in plan.",
                    build: (a, b) => SideOffsetPoints(a, b, 2.0, true, 1.0, 1.5)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "side-offset-right-24",
                    label: "Side offset · 24″ to the RIGHT",
                    desc: "Wider 24″ swing right for bigger obstacles in plan.",
                    build: (a, b) => SideOffsetPoints(a, b, 2.0, false, 1.0, 1.5)));
            }

            // ── corner options: racks running perpendicular (one E-W, other N-S).
            if (perpendicular && dirA1 != null && dirB1 != null)
            {
                // Capture for closure.
                XYZ capturedDirA = dirA1;
                // These are the first-pair directions, and every pair's corner route uses them. A
                // pair whose runs point differently still gets pair 1's orientation.
                XYZ capturedDirB = dirB1;

                // Flat 90° with a single elbow at the natural plan corner.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-flat-step",
                    label: "Flat 90° · single elbow (natural corner)",
                    desc: "Simplest flat turn: out from A to the plan corner, then into B. One 90° elbow. Zero extra plan footprint beyond the corner setback.",
                    build: (a, b) => PerpendicularLNaturalStep(a, b, capturedDirA, capturedDirB)));

                // ── Angled flat 90° corners ──
                // Differences: where the 90° is split.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-flat-4545",
                    label: "Flat 90° · two 45° bends [45, 45]",
                    desc: "Two 45° bends with a diagonal segment between them — the standard conduit \"dogleg\" in the flat plane. Setback per side ≈ diagonal × cos 45°. Smoothest flow after the saddle variants.",
                    build: (a, b) => PerpendicularFlatBends(a, b, capturedDirA, capturedDirB, new[] { 45.0, 45.0 })));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-flat-6030",
                    label: "Flat 90° · [60, 30] — min far-side clearance",
                    desc: "60° first bend, 30° second. The steeper first bend pulls the conduit away from rack A quickly, leaving more room on the far (B) side. Use when B has obstacles close to the corner.",
                    build: (a, b) => PerpendicularFlatBends(a, b, capturedDirA, capturedDirB, new[] { 60.0, 30.0 })));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-flat-3060",
                    label: "Flat 90° · [30, 60] — min near-side clearance",
                    desc: "30° first bend keeps the conduit close to rack A's axis longer before the aggressive 60° final turn into B. Use when A has obstacles close to the corner.",
                    build: (a, b) => PerpendicularFlatBends(a, b, capturedDirA, capturedDirB, new[] { 30.0, 60.0 })));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-flat-224522",
                    label: "Flat 90° · [22.5, 45, 22.5] saddle — smoothest",
                    desc: "Three-bend saddle: gentle 22.5° ramp in, 45° sweep through the corner, gentle 22.5° ramp out. Lowest bending stress; smoothest cable-pull of all the flat options.",
                    build: (a, b) => PerpendicularFlatBends(a, b, capturedDirA, capturedDirB, new[] { 22.5, 45.0, 22.5 })));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-flat-303030",
                    label: "Flat 90° · [30, 30, 30] — equal three-bend",
                    desc: "Three equal 30° bends. Symmetric, easy to lay out on the bender. Mark spacing for each 30° bend = rise × 2.0; shrink per bend = rise × 0.25\".",
                    build: (a, b) => PerpendicularFlatBends(a, b, capturedDirA, capturedDirB, new[] { 30.0, 30.0, 30.0 })));

                // ── Rolled 90° corners ──
                // Diagonal climb from A's elevation to B's along rack A's leg, then a
                // plan corner into B.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-roll-45",
                    label: "Rolling 90° · 45° roll [45, 45] + corner",
                    desc: "Climbs from A's elevation to B's on a 45° diagonal along rack A's leg, then a 90° plan corner. Fills the gap when natural-step's middle vertical is too short for elbows. Mark spacing = ΔZ × 1.41 · shrink = ΔZ × 0.375.",
                    build: (a, b) => PerpendicularLRolling(a, b, capturedDirA, capturedDirB, leadInFt: 0.5)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-roll-30",
                    label: "Rolling 90° · 30° roll + corner — shallow angle",
                    desc: "Same rolling bridge but at 30° from horizontal. Needs more plan run (ΔZ × 1.73) for the climb, but a gentler angle is easier to pull wire through. Mark spacing = ΔZ × 2.0.",
                    build: (a, b) => PerpendicularRollingAngled(a, b, capturedDirA, capturedDirB, 30.0, 0.5)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-roll-60",
                    label: "Rolling 90° · 60° roll + corner — steep angle",
                    desc: "Rolling bridge at 60° from horizontal. Compact plan footprint (ΔZ × 0.577 plan run). Use when space along rack A is tight. Mark spacing = ΔZ × 1.2.",
                    build: (a, b) => PerpendicularRollingAngled(a, b, capturedDirA, capturedDirB, 60.0, 0.5)));

                // Over-the-top angled rise options. Descriptions include the bend marks
                // from BendInfo() so the user sees the chosen bend degrees.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-over-30-6",
                    label: "Over the top · 30° rise · 6\" lift",
                    desc: "Climbs at 30° from horizontal, flat over the corner at 6\" above, descends at 30°. Needs ΔZ/tan(30°)=1.73× the lift in plan per side — most plan room consumed but the gentlest angle for long wire pulls. Bend marks: " + BendInfo(30, 6) + ".",
                    build: (a, b) => PerpendicularAngledRise(a, b, capturedDirA, capturedDirB, 30.0, liftFt: 0.5)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-over-30-9",
                    label: "Over the top · 30° rise · 9\" lift",
                    desc: "30° rise with 9\" clearance above both racks. Bend marks: " + BendInfo(30, 9) + ".",
                    build: (a, b) => PerpendicularAngledRise(a, b, capturedDirA, capturedDirB, 30.0, liftFt: 0.75)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-over-45-6",
                    label: "Over the top · 45° kick · 6\" lift",
                    desc: "Rises at 45° (equal plan and height advance), flat over the corner at 6\", descends at 45°. Needs ~17\" plan clearance from corner vs ~27\" for the vertical shape. Bend marks: " + BendInfo(45, 6) + ".",
                    build: (a, b) => PerpendicularAngledRise(a, b, capturedDirA, capturedDirB, 45.0, liftFt: 0.5)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-over-45-9",
                    label: "Over the top · 45° kick · 9\" lift",
                    desc: "45° rise with 9\" of clearance. Bend marks: " + BendInfo(45, 9) + ".",
                    build: (a, b) => PerpendicularAngledRise(a, b, capturedDirA, capturedDirB, 45.0, liftFt: 0.75)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-over-60-6",
                    label: "Over the top · 60° rise · 6\" lift",
                    desc: "Steepest rise option: 60° from horizontal means only 6\"/tan(60°)=3.5\" of plan distance per side consumed by the diagonal. Maximum height with minimum plan footprint. Bend marks: " + BendInfo(60, 6) + ".",
                    build: (a, b) => PerpendicularAngledRise(a, b, capturedDirA, capturedDirB, 60.0, liftFt: 0.5)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-over-60-9",
                    label: "Over the top · 60° rise · 9\" lift",
                    desc: "60° rise with 9\" of clearance. Bend marks: " + BendInfo(60, 9) + ".",
                    build: (a, b) => PerpendicularAngledRise(a, b, capturedDirA, capturedDirB, 60.0, liftFt: 0.75)));

                // Vertical versions — straight vertical rise, flat over the corner, vertical
                // descent. Classic "fly over" routing.
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-L-over-6",
                    label: "Over the top · vertical rise · 6\" lift",
                    desc: "Straight vertical rise off rack A, flat run at 6\" above, vertical drop to B. Classic field shape — most elbows (4× 90°) but zero plan footprint on the diagonal.",
                    build: (a, b) => PerpendicularLOverTheTop(a, b, capturedDirA, capturedDirB, liftFt: 0.5, leadInFt: 0.75)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-L-over-9",
                    label: "Over the top · vertical rise · 9\" lift",
                    desc: "Vertical rise with 9\" of lift. More clearance for joists or shallow beams at the corner.",
                    build: (a, b) => PerpendicularLOverTheTop(a, b, capturedDirA, capturedDirB, liftFt: 0.75, leadInFt: 1.0)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-L-over-18",
                    label: "Over the top · vertical rise · 18\" lift",
                    desc: "Maximum 18\" lift — clears most joists and beams at the corner.",
                    build: (a, b) => PerpendicularLOverTheTop(a, b, capturedDirA, capturedDirB, liftFt: 1.5, leadInFt: 1.0)));

                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-L-under-9",
                    label: "Under the bottom · 9\" drop",
                    desc: "Drops 9\" below both racks, flat 90° plan corner at the lowered Z, rises into rack B. Use when structure is above and over-the-top is blocked.",
                    build: (a, b) => PerpendicularLUnderTheBottom(a, b, capturedDirA, capturedDirB, dropFt: 0.75, leadInFt: 1.0)));
                opts.Add(BuildBridgeOption(sortedA, sortedB,
                    id: "perp-L-under-18",
                    label: "Under the bottom · 18\" drop",
                    desc: "18\" drop for corners that need to clear a deep beam or slab above.",
                    build: (a, b) => PerpendicularLUnderTheBottom(a, b, capturedDirA, capturedDirB, dropFt: 1.5, leadInFt: 1.0)));
            }

            // ── bridge OVER / UNDER options, offered for every alignment ──
            opts.Add(BuildBridgeOption(sortedA, sortedB,
                id: "over-tight",
                label: "Bridge over · 6\" lift",
                desc: "Rise 6\" → run horizontal → drop. Minimal Z disruption when there's a small obstacle in the way.",
                build: (a, b) => BridgeJumpPoints(a, b, deltaZ: 0.5)));
            opts.Add(BuildBridgeOption(sortedA, sortedB,
                id: "over-default",
                label: "Bridge over · 18\" lift",
                desc: "Rise 1.5 ft → run horizontal → drop. Most clearance for joists or beams in the way.",
                build: (a, b) => BridgeJumpPoints(a, b, deltaZ: 1.5)));
            opts.Add(BuildBridgeOption(sortedA, sortedB,
                id: "under-default",
                label: "Bridge under · 18\" drop",
                desc: "Drop 1.5 ft → run horizontal → rise. Use when above is blocked (suspended ceiling, structure).",
                build: (a, b) => BridgeJumpPoints(a, b, deltaZ: -1.5)));

            // FEASIBILITY FILTER — strip options whose actual pair geometry can't
            // accommodate every elbow's required setback.
            var feasibleOpts = opts.Where(o => IsBridgeOptionFeasible(o, sortedA, sortedB)).ToList();
            // Options that no stock bend can realise never reach the caller, so the list may be
            // empty even when n > 0.
            return feasibleOpts;
        }

        /// <summary>
        /// Test a candidate BridgeOption against a specific sortedA/sortedB pair. Returns
        /// true if every segment of every route is long enough for the stock-bend
        /// setbacks at both of its ends.
        ///
        /// The first segment starts at rack A's connector and the last one ends at
        /// rack B's connector; those ends use the connector direction. All other ends
        /// use the turn between the adjacent route segments.
        /// </summary>
        private static bool IsBridgeOptionFeasible(
            BridgeOption opt,
            List<(Conduit,XYZ,Connector)> sortedA,
            List<(Conduit,XYZ,Connector)> sortedB)
        {
            if (opt?.RoutesByPair == null || opt.RoutesByPair.Count == 0) return false;
            int n = Math.Min(sortedA.Count, sortedB.Count);
            for (int pairIdx = 0; pairIdx < n; pairIdx++)
            {
                // RoutesByPair is indexed by pair, so it must hold at least n routes, one per pair
                // and in the same order as sortedA and sortedB.
                var route = opt.RoutesByPair[pairIdx];
                // A route needs at least two points to form one segment. A missing or degenerate
                // route for any pair rejects the entire option.
                if (route == null || route.Count < 2) return false;

                // The bend radius and OD come only from the A-side conduit of each pair, so a B
                // conduit of a different size is checked against A's bends.
                double bendRadiusA = GetBendRadiusFt(sortedA[pairIdx].Item1);
                double odAft = ReadConduitOdFt(sortedA[pairIdx].Item1);
                // 45°-bend setback (radius × tan 22.5°) and 90°-bend setback (radius),
                // each plus the conduit OD.
                double r90 = bendRadiusA + odAft;
                // 0.4142 ≈ tan 22.5°, which is the tangent setback of a 45° bend. For a 0.5 ft
                // radius and 0.1 ft OD, r90 = 0.6 and r45 ≈ 0.307.
                double r45 = bendRadiusA * 0.4142 + odAft;

                for (int k = 1; k < route.Count; k++)
                {
                    var prev = route[k-1];
                    var curr = route[k];
                    double segLen = prev.DistanceTo(curr);

                    // Setback at the START of this segment: rack A's connector for the
                    // first segment, otherwise the bend at route point k-1.
                    double setbackStart;
                    // The first segment starts at rack A's connector, so its start setback comes
                    // from the connector-to-segment angle rather than from a turn inside the
                    // route.
                    if (k == 1)
                    {
                        XYZ? rackOutA = sortedA[pairIdx].Item3?.CoordinateSystem?.BasisZ;
                        // Coincident route points would make this a zero-length normalize, so
                        // builders are expected to emit distinct consecutive points.
                        XYZ fwd = (curr - prev).Normalize();
                        setbackStart = SetbackForJunction(rackOutA, fwd, r45, r90);
                    }
                    else
                    {
                        // The incoming direction is taken from the previous segment, so it is
                        // available only from k = 2 onward. That is why k = 1 is handled
                        // separately above.
                        XYZ d1 = (route[k-1] - route[k-2]).Normalize();
                        XYZ d2 = (curr - prev).Normalize();
                        setbackStart = SetbackForBend(d1, d2, r45, r90);
                    }

                    // Setback at the END of this segment: rack B's connector for the
                    // last segment, otherwise the bend at route point k.
                    double setbackEnd;
                    // The last segment ends at rack B's connector. The direction is reversed to
                    // point back toward A so it is measured against B's outward connector
                    // direction.
                    if (k == route.Count - 1)
                    {
                        XYZ? rackOutB = sortedB[pairIdx].Item3?.CoordinateSystem?.BasisZ;
                        // Reversing the direction makes a straight entry into B read the same as a
                        // straight exit from A, which gives both ends a symmetric angle test.
                        XYZ back = (prev - curr).Normalize();
                        setbackEnd = SetbackForJunction(rackOutB, back, r45, r90);
                    }
                    else
                    {
                        XYZ d1 = (curr - prev).Normalize();
                        XYZ d2 = (route[k+1] - curr).Normalize();
                        setbackEnd = SetbackForBend(d1, d2, r45, r90);
                    }

                    // 0.083' ≈ 1 inch of required clearance on top of both setbacks.
                    if (segLen + 1e-6 < setbackStart + setbackEnd + 0.083)
                        return false;

                    // Bail also if either setback came back as -1 (no stock bend fits).
                    if (setbackStart < 0 || setbackEnd < 0)
                        return false;
                }
            }
            // Only pairs up to the shorter list are checked. Extra conduits on the longer side
            // never affect feasibility.
            return true;
        }

        /// <summary>
        /// Setback for a bend between two route directions. The bend radius and the
        /// OD term are recovered from the 45° and 90° setbacks, then the first stock
        /// angle matching the turn gives setback = radius × stockFactor + odTerm.
        /// Returns -1.0 if no stock bend matches.
        /// </summary>
        private static double SetbackForBend(XYZ d1, XYZ d2, double r45, double r90)
        {
            double tanHalf45 = Math.Tan(Math.PI / 8.0);
            // Recovers the bend radius from the two setbacks: r90 - r45 = radius × (1 - tan
            // 22.5°), because the OD term cancels out. With radius 0.5 and OD 0.1, r90 = 0.6 and
            // r45 ≈ 0.307, so (0.6 - 0.307) / 0.586 ≈ 0.5.
            double radius = (r90 - r45) / (1.0 - tanHalf45);
            // A near-zero or negative recovered radius means the inputs were inconsistent, so half
            // of r90 stands in to keep the setback positive instead of collapsing to the OD alone.
            if (radius < 0.01) radius = r90 / 2.0;
            // Whatever r90 holds beyond the radius is the conduit-OD allowance, and it is clamped
            // to zero below.
            double odTerm = r90 - radius;
            if (odTerm < 0) odTerm = 0;

            // Only the dot product of the two directions reaches the catalog lookup, so the turn
            // is identified by angle alone, regardless of its plane or handedness.
            double dot = d1.DotProduct(d2);
            // Walk the catalog; pick the first angle that matches.
            foreach (var ang in StockBendAngles)
            {
                // The catalog is walked in order and the first tolerance match wins, so
                // overlapping tolerances are resolved by the order of StockBendAngles.
                if (AngleNear(dot, ang.Item1))
                    return radius * ang.Item2 + odTerm;
            }
            // A -1 here means no stock bend produces this turn. The caller treats any negative
            // setback as infeasible, so the whole option is dropped.
            return -1.0;
        }

        /// <summary>
        /// Setback at a rack end — same math as SetbackForBend, with the angle taken
        /// between the rack's connector direction and the adjacent bridge segment.
        /// Returns 0 when there is no connector direction and -1 if no stock bend fits.
        /// </summary>
        private static double SetbackForJunction(XYZ? rackOut, XYZ bridgeFwd, double r45, double r90)
        {
            // With no connector direction the rack end gets no setback, which makes the
            // feasibility check more lenient at that end rather than rejecting it.
            if (rackOut == null) return 0; // no connector info — skip setback
            double tanHalf45 = Math.Tan(Math.PI / 8.0);
            // Uses the same radius and OD recovery as SetbackForBend, and it must stay in step
            // with it so rack-end and interior setbacks agree.
            double radius = (r90 - r45) / (1.0 - tanHalf45);
            if (radius < 0.01) radius = r90 / 2.0;
            double odTerm = r90 - radius;
            if (odTerm < 0) odTerm = 0;

            // The connector BasisZ is used here unflattened, unlike the plan-flattened directions
            // in ComputeBridgeOptions, so a sloped connector changes the measured angle.
            double dot = rackOut.DotProduct(bridgeFwd);
            foreach (var ang in StockBendAngles)
            {
                if (AngleNear(dot, ang.Item1))
                    return radius * ang.Item2 + odTerm;
            }
            return -1.0;
        }
    }
}
