/*
 * Places up to 200 tag labels at once, keeping each head within reach of its origin and ranking
 * layouts in strict order by conflicts, overlap, cohort edge alignment, preserved-shape movement,
 * leader length and movement. Solve validates input, wraps each tag in a State holding its
 * position, its moved box and blockers prefiltered to where it could reach, and groups leader tags
 * into cohorts. Starting from the clamped preferred positions, it tries shared-rail proposals per
 * cohort, then greedy passes of single-tag moves and rail proposals. Each change is scored
 * incrementally against a running full score. Positions change only through Set, and rejected
 * trial moves are undone so the running score keeps matching the layout. Alongside, it classifies
 * how a stamp's head moved relative to its host and builds leader routes with optional elbows.
 */
namespace FentaRel.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using static TagLayoutGeometry;

/// <summary>Multi-tag solver with strict layout priority: hard constraints.</summary>
internal static class TagArrangeLayout
{
    /// <summary>
    /// Upper bound on full passes in Solve; larger sets get fewer passes, and a pass that accepts
    /// nothing ends the loop earlier.
    /// </summary>
    private const int MaxSweeps = 6;

    /// <summary>
    /// Classify a saved stamp as unchanged (its head put back where it
    /// was, within a paper tolerance so a finger's jitter is not called
    /// a move), a live target that stayed behind, one that moved with
    /// its host, or a deliberate move; a displaced target whose own
    /// motion cannot be read is never swept along. Null host motion
    /// means "no measured delta": a host still stamped down. delta =
    /// head(after) - head(before), paper = sheet paper size.
    /// </summary>
    internal enum StampMotion { Unchanged, LeftBehind, Carried, Moved }

    /// <summary>
    /// Thresholds scale with paper: with paper 100 the head counts as still up to 0.625, and the
    /// host counts as moved beyond 3.125. Head (5,0) with host (4,0) differs by 1, so it is
    /// Carried; head (5,0) with host (0,0) is Moved; head (0.3,0) with host (4,0) is LeftBehind. A
    /// non-finite delta or a non-positive paper yields Moved.
    /// </summary>
    internal static StampMotion ClassifyStampMotion(
        Point headDelta, Point? hostDelta, double paper)
    {
        if (!PointValid(headDelta) || !Finite(paper) || paper <= 0) return StampMotion.Moved;
        bool headStill = headDelta.Length <= 0.00625 * paper;
        if (!hostDelta.HasValue)
            return headStill ? StampMotion.Unchanged : StampMotion.Moved;
        if (!PointValid(hostDelta.Value)) return StampMotion.Moved;
        bool hostMoved = hostDelta.Value.Length > 0.03125 * paper;
        if (headStill) return hostMoved ? StampMotion.LeftBehind : StampMotion.Unchanged;
        return hostMoved && (headDelta - hostDelta.Value).Length <= 0.03125 * paper
            ? StampMotion.Carried : StampMotion.Moved;
    }

    /// <summary>
    /// The measured geometry clamps the attachment to the drawn host
    /// segment; an intentional right-angle leader starts here.
    /// </summary>
    internal static Point LeaderStart(Item item, Point head)
    {
        // Only the start is kept; the elbow and fallback flag are discarded, so callers needing
        // the elbow use LeaderGeometry or LeaderRoute.
        LeaderGeometry(item, head, out var start, out _, out _);
        return start;
    }

    /// <summary>
    /// Projects toward onto the segment AttachA to AttachB and clamps the parameter to [0,1], so
    /// the result lies on that segment. With either end missing the host point is used, and a
    /// segment shorter than about 1e-9 collapses to AttachA. Example: A (0,0), B (10,0), toward
    /// (15,3) gives fraction 150/100 = 1.5, clamped to 1, so (10,0).
    /// </summary>
    private static Point Attachment(Item item, Point toward)
    {
        if (!item.AttachA.HasValue || !item.AttachB.HasValue) return item.Host;
        var a = item.AttachA.Value;
        var segment = item.AttachB.Value - a;
        double squared = segment.X * segment.X + segment.Y * segment.Y;
        double fraction = squared < 1e-18 ? 0
            : Math.Max(0, Math.Min(1, ((toward.X - a.X) * segment.X + (toward.Y - a.Y) * segment.Y) / squared));
        return a + segment * fraction;
    }

    /// <summary>
    /// Produces the leader start, an optional elbow, and whether a preserved elbow had to be
    /// abandoned (fallback). The start is re-projected toward the point the first leg actually aims
    /// at, so once an elbow exists the start tracks the elbow rather than the head.
    /// </summary>
    internal static void LeaderGeometry(Item item, Point head,
        out Point start, out Point? elbow, out bool fallback)
    {
        fallback = false;
        start = Attachment(item, head);
        // Discovered shift with a non-elbow route: straight leader.
        if (item.PreserveLeaderShape && !item.ElbowOffset.HasValue)
        {
            elbow = null;
            return;
        }
        // A preserved shape keeps the elbow at the same offset from the head. It is accepted only
        // if both legs pass UsableElbow; otherwise fallback is set and a new elbow is built below.
        if (item.PreserveLeaderShape)
        {
            var original = head + item.ElbowOffset!.Value;
            start = Attachment(item, original);
            if (UsableElbow(start, original, head, item.MinLeaderLeg))
            {
                elbow = original;
                return;
            }
            fallback = true;
        }
        start = Attachment(item, head);
        // LeaderElbow comes from TagLayoutGeometry. For preserved-shape tags its result must also
        // pass UsableElbow; when it fails, the midpoint of start and head is used instead, giving
        // two legs in the same direction.
        var elbow2 = LeaderElbow(start, head);
        if (item.PreserveLeaderShape && !UsableElbow(start, elbow2, head, item.MinLeaderLeg))
            elbow2 = (start + head) * 0.5;
        // Re-projecting toward the chosen elbow keeps the attachment consistent with where the
        // first leg heads; without it the start would still be aimed at the head.
        start = Attachment(item, elbow2);
        elbow = elbow2;
    }

    /// <summary>
    /// Rejects an elbow that is non-finite, or whose legs are not longer than max(1e-8, minimum).
    /// It also rejects legs that fold straight back: a negative dot product is tolerated only when
    /// the legs actually turn, with a non-negligible cross product. Example: start (0,0), elbow
    /// (5,0), head (2,0) gives legs (5,0) and (-3,0), dot -15 and cross 0, so it is rejected.
    /// </summary>
    private static bool UsableElbow(Point start, Point elbow, Point head, double minimum)
    {
        if (!PointValid(elbow)) return false;
        var first = elbow - start;
        var second = head - elbow;
        if (first.Length <= Math.Max(1e-8, minimum)
            || second.Length <= Math.Max(1e-8, minimum)) return false;
        double cross = first.X * second.Y - first.Y * second.X;
        return first.X * second.X + first.Y * second.Y >= 0
               || Math.Abs(cross) > 1e-8 * (first.Length + second.Length);
    }

    /// <summary>
    /// Yields at most two segments, start to elbow and elbow to head, skipping any of length 1e-9
    /// or less. With no elbow the first segment runs straight to the head and the second is
    /// dropped. Tags without a leader yield nothing. The solver's route, leader-cost and envelope
    /// helpers all read leader geometry through this method.
    /// </summary>
    internal static IEnumerable<Segment> LeaderRoute(Item item, Point head)
    {
        if (!item.HasLeader) yield break;
        LeaderGeometry(item, head, out var start, out var e, out _);
        var elbow = e ?? head;
        if ((elbow - start).Length > 1e-9)
            yield return new Segment { OwnerId = item.Id, Start = start, End = elbow };
        if ((head - elbow).Length > 1e-9)
            yield return new Segment { OwnerId = item.Id, Start = elbow, End = head };
    }

    /// <summary>
    /// Returns one Choice per tag Id. Throws for a non-positive or non-finite paper, for more than
    /// 200 tags, for a duplicate Id and for any invalid tag field, whereas invalid fixed text,
    /// routes and obstacles are dropped silently.
    /// </summary>
    internal static Dictionary<long, Choice> Solve(IEnumerable<Item> items, IEnumerable<Box> fixedText,
        IEnumerable<Segment> fixedRoutes, IEnumerable<Obstacle> obstacles, double paper)
    {
        if (!Finite(paper) || paper <= 0) throw new ArgumentOutOfRangeException(nameof(paper));
        // Sorting by Id makes the order of every later pass independent of the caller's
        // enumeration order; duplicate Ids are rejected just below, so the order has no ties.
        var source = (items ?? Enumerable.Empty<Item>()).OrderBy(i => i?.Id ?? long.MinValue).ToList();
        if (source.Count > 200) throw new ArgumentException("Arrange at most 200 tags at a time.", nameof(items));
        if (source.Any(i => i == null || i.Bounds == null || !i.Bounds.Valid || !PointValid(i.Host) || !PointValid(i.Head)
                            || !PointValid(i.Preferred) || !Finite(i.Reach) || i.Reach < 0
                            || i.AttachA.HasValue && !PointValid(i.AttachA.Value)
                            || i.AttachB.HasValue && !PointValid(i.AttachB.Value)
                            || i.ReachOrigin.HasValue && !PointValid(i.ReachOrigin.Value)
                            || i.ElbowOffset.HasValue && !PointValid(i.ElbowOffset.Value)
                            || !Finite(i.MinLeaderLeg) || i.MinLeaderLeg < 0)
            || source.Select(i => i.Id).Distinct().Count() != source.Count)
            throw new ArgumentException("Every tag needs a unique ID, finite positions, measured bounds and a nonnegative reach.", nameof(items));

        var fixedText0 = (fixedText ?? Enumerable.Empty<Box>()).Where(b => b != null && b.Valid).ToList();
        var fixedRoutes0 = (fixedRoutes ?? Enumerable.Empty<Segment>()).Where(r => r != null && PointValid(r.Start) && PointValid(r.End)).ToList();
        var parts = (obstacles ?? Enumerable.Empty<Obstacle>()).Where(o => o != null && o.Bounds != null && o.Bounds.Valid).ToList();
        // pad is 3% of paper; most proximity checks use twice this, 0.06 * paper.
        double pad = 0.03 * paper;
        var states = source.Select<Item, State>(i =>
        {
            // Start from the current head when it is already within reach, otherwise from the
            // preferred point pulled onto the reach circle.
            var initial = Within(i.Head, i) ? i.Head : Clamp(i.Preferred, Origin(i), i.Reach);
            var reachable = ReachableEnvelope(i);
            // An obstacle on this tag's own host counts only when KeepHostClear is set, and one on
            // any other host counts unless that HostId is exempt. Blockers that cannot come near
            // the reachable envelope are dropped once here, so per-move costs scan shorter lists.
            return new State
            {
                Item = i,
                Position = initial,
                Bounds = i.Bounds.Move(initial - i.Head),
                Obstacles = parts.Where(o => (o.HostId == i.HostId ? i.KeepHostClear
                    : !(i.ExemptHostIds?.Contains(o.HostId) ?? false))
                    && PotentiallyNear(reachable, o.Bounds, pad * 2 + Math.Max(0, o.Radius))).ToList(),
                FixedText = fixedText0.Where(b => PotentiallyNear(reachable, b, pad * 2)).ToList(),
                FixedRoutes = fixedRoutes0.Where(r => PotentiallyNear(reachable, SegmentBounds(r), pad * 2)).ToList()
            };
        }).ToList();
        // Each member records its cohort so that a single-tag move can rescore just that group's
        // alignment.
        var cohorts = Cohorts(states, paper);
        foreach (var cohort in cohorts) foreach (var state in cohort) state.Cohort = cohort;

        // The layout at the starting positions and its score are kept so they can be restored at
        // the end.
        var initialPositions = states.ToDictionary(s => s, s => s.Position);
        var initialScore = Evaluate(states, cohorts, fixedText0, fixedRoutes0, pad, paper);
        // The search itself starts from every preferred point clamped into reach. current is the
        // full score of that layout, and later updates to it are incremental deltas, so it must
        // match the positions set here.
        var preferred = states.Select(s => Clamp(s.Item.Preferred, Origin(s.Item), s.Item.Reach)).ToList();
        for (int index = 0; index < states.Count; index++) Set(states[index], preferred[index]);
        var current = Evaluate(states, cohorts, fixedText0, fixedRoutes0, pad, paper);
        // Whole-cohort rail proposals are tried before any single-tag move, so a cohort can land
        // on a shared rail before members move one at a time.
        foreach (var cohort in cohorts)
            foreach (var proposal in RailProposals(cohort, paper))
                TryProposal(proposal, states, cohorts, fixedText0, fixedRoutes0, pad, paper, ref current);

        // Above 64 tags only two passes run, and above 128 only one.
        int sweeps = states.Count > 128 ? 1 : states.Count > 64 ? 2 : MaxSweeps;
        for (int sweep = 0; sweep < sweeps; sweep++)
        {
            bool movedAny = false;
            foreach (var state in states)
            {
                var candidates = LocalCandidates(state, states, fixedText0, paper);
                var best = state.Position;
                var bestScore = current;
                // These baseline values describe the tag at the start of its turn and are not
                // updated when a better candidate is found. Each candidate's score is therefore
                // the full score with this tag's old share swapped for its new share, and all
                // candidates are comparable with each other.
                var bestCost = LocalCost(state, states, fixedText0, fixedRoutes0, pad, paper);
                double bestLeader = LeaderCost(state, paper);
                double bestMovement = (state.Position - state.Item.Preferred).Length / paper;
                double bestPreserved = PreservedMovement(state, paper);
                // Alignment is rescored only over this tag's cohort, since no other cohort changes
                // when one tag moves; a tag outside every cohort contributes no alignment change.
                var cohort = state.Cohort == null ? new List<List<State>>() : new List<List<State>> { state.Cohort };
                double bestAlignment = Alignment(cohort, paper);
                foreach (var candidate in candidates)
                {
                    var previous = state.Position;
                    Set(state, candidate);
                    var candidateCost = LocalCost(state, states, fixedText0, fixedRoutes0, pad, paper);
                    // A single stamp is not allowed to disperse a rail by
                    // choosing the closest legal point.
                    var score = new Score
                    {
                        Conflicts = current.Conflicts - bestCost.Conflicts + candidateCost.Conflicts,
                        Overlap = current.Overlap - bestCost.Overlap + candidateCost.Overlap,
                        Alignment = current.Alignment - bestAlignment + Alignment(cohort, paper),
                        LeaderLength = current.LeaderLength - bestLeader + LeaderCost(state, paper),
                        Movement = current.Movement - bestMovement
                                   + (state.Position - state.Item.Preferred).Length / paper,
                        PreservedMovement = current.PreservedMovement - bestPreserved
                                            + PreservedMovement(state, paper)
                    };
                    // Each candidate is applied only to score it and then undone, so no tag moves
                    // until the winner is committed below.
                    if (Better(score, bestScore)) { bestScore = score; best = candidate; }
                    Set(state, previous);
                }
                // Only a real move, more than 1e-9, updates current and marks the pass as
                // productive; bestScore is then the full score of the new layout.
                if ((best - state.Position).Length > 1e-9)
                {
                    Set(state, best);
                    current = bestScore;
                    movedAny = true;
                }
            }
            // After the single-tag moves, each cohort's rail proposals are tried again against the
            // updated layout; an accepted proposal also counts as movement.
            foreach (var cohort in cohorts)
            foreach (var proposal in RailProposals(cohort, paper))
            movedAny |= TryProposal(proposal, states, cohorts, fixedText0, fixedRoutes0, pad, paper, ref current);
            // A pass in which nothing was accepted ends the search, because the next pass would
            // start from the same state with the same candidates.
            if (!movedAny) break;
        }

        // If the search ends strictly worse than the starting layout under the same order, the
        // starting positions are restored; on a tie the searched layout is kept.
        if (Better(initialScore, current))
            foreach (var pair in initialPositions) Set(pair.Key, pair.Value);
        var result = new Dictionary<long, Choice>();
        foreach (var state in states)
        {
            // Each tag's final Choice is made against fixed text plus the other tags' final boxes,
            // and fixed routes plus the other tags' leader routes. The callback lets Choose
            // rebuild this tag's own leader for any head position.
            var others = states.Where(s => !ReferenceEquals(s, state)).ToList();
            var stampedText = fixedText0.Concat(others.Select(s => s.Bounds)).ToList();
            var routes = fixedRoutes0.Concat(others.SelectMany(Route)).ToList();
            result[state.Item.Id] = Choose(state.Position, state.Position, state.Bounds,
                Array.Empty<Point>(), stampedText, state.Obstacles, 0, pad,
                state.Item.HasLeader ? LeaderStart(state.Item, state.Position) : null,
                routes, null,
                h => LeaderRoute(state.Item, h));
        }
        return result;
    }

    /// <summary>
    /// Greedy grouping in Id order. The first remaining leader tag seeds a group, and a later tag
    /// joins if its host lies within 1.25 * paper of the seed's host and its Along direction is
    /// parallel or antiparallel to the seed's within |cos| &gt;= 0.94, about 20 degrees. Distances
    /// are checked only against the seed. Groups stop at 12 members and single-member groups are
    /// discarded, so tags without a leader or without a partner keep a null Cohort.
    /// </summary>
    private static List<List<State>> Cohorts(List<State> states, double paper)
    {
        const int maxCohort = 12;
        var remaining = states.Where(s => s.Item.HasLeader).ToList();
        var result = new List<List<State>>();
        while (remaining.Count > 0)
        {
            var first = remaining[0];
            remaining.RemoveAt(0);
            var cohort = new List<State> { first };
            foreach (var candidate in remaining.ToList())
            {
                if (cohort.Count >= maxCohort) break;
                if ((candidate.Item.Host - first.Item.Host).Length > 1.25 * paper) continue;
                var a = Direction(first.Item.Along); var b = Direction(candidate.Item.Along);
                if (Math.Abs(a.X * b.X + a.Y * b.Y) < 0.94) continue;
                cohort.Add(candidate); remaining.Remove(candidate);
            }
            if (cohort.Count > 1) result.Add(cohort);
        }
        return result;
    }

    /// <summary>
    /// For a vertical rail the rail is the line x = c and members are stacked along y. Side -1 puts
    /// the rail on the low side of the hosts with each label's MaxX on it, and side +1 puts it on
    /// the high side with MinX on it. Horizontal rails swap the axes.
    /// </summary>
    private static IEnumerable<Dictionary<State, Point>> RailProposals(List<State> cohort, double paper,
        bool includeSplit = true)
    {
        // All members share one text rail: the median desired edge near the host
        // cloud, or one of a few fixed outward offsets. Every stamp stays within
        // reach, and ordering is preserved along the shared rail.
        foreach (bool vertical in new[] { true, false })
        for (int side = -1; side <= 1; side += 2)
        {
            // Members are sorted by host coordinate along the rail, with Id as tiebreak, and Pack
            // preserves this order, so the stacking order follows the host order.
            var sorted = cohort.OrderBy(s => vertical ? s.Item.Host.Y : s.Item.Host.X)
                .ThenBy(s => s.Item.Id).ToList();
            double start = side < 0
                ? cohort.Min(s => vertical ? s.Item.Host.X : s.Item.Host.Y)
                : cohort.Max(s => vertical ? s.Item.Host.X : s.Item.Host.Y);
            var coordinates = new List<double>();
            double median = Median(cohort.Select(s =>
            {
                var b = s.Item.Bounds.Move(s.Item.Preferred - s.Item.Head);
                return vertical ? (side < 0 ? b.MaxX : b.MinX) : (side < 0 ? b.MaxY : b.MinY);
            }));
            // The median edge at the preferred positions is offered only when it lies at least
            // 0.04 * paper outward of the outermost host; the four offsets from 0.08 to 0.32 *
            // paper outward are always offered.
            if ((median - start) * side >= 0.04 * paper) coordinates.Add(median);
            foreach (double extra in new[] { 0.08, 0.16, 0.24, 0.32 })
                coordinates.Add(start + side * extra * paper);
            foreach (double c in coordinates.Distinct())
            {
                var proposal = new Dictionary<State, Point>();
                double[] desired = new double[sorted.Count], low = new double[sorted.Count], high = new double[sorted.Count];
                double[] half = new double[sorted.Count], displacement = new double[sorted.Count];
                bool feasible = true;
                for (int i = 0; i < sorted.Count; i++)
                {
                    var state = sorted[i];
                    var b = state.Item.Bounds;
                    // Measured drawn edge, not the label's charge point: it touches the rail even
                    // when word wrapping has lengthened the top or bottom line.
                    double measured = vertical ? (side < 0 ? b.MaxX : b.MinX) - state.Item.Head.X
                        : (side < 0 ? b.MaxY : b.MinY) - state.Item.Head.Y;
                    // displacement is the head coordinate across the rail that puts the measured
                    // edge exactly on c.
                    displacement[i] = c - measured;
                    var fixedOrigin = Origin(state.Item);
                    double fixedCoordinate = vertical ? fixedOrigin.X : fixedOrigin.Y;
                    // requiredDelta is how far that coordinate lies from the reach origin; if it
                    // is beyond reach, this rail is skipped for the whole cohort. span is the
                    // half-chord of the reach circle at that offset, the distance the head may
                    // slide along the rail: reach 5 and requiredDelta 3 give span 4.
                    double requiredDelta = displacement[i] - fixedCoordinate;
                    if (Math.Abs(requiredDelta) > state.Item.Reach + 1e-9) { feasible = false; break; }
                    double span = Math.Sqrt(Math.Max(0, state.Item.Reach * state.Item.Reach
                                                        - requiredDelta * requiredDelta));
                    double centerOffset = vertical ? (b.MinY + b.MaxY) * 0.5 - state.Item.Head.Y
                                                   : (b.MinX + b.MaxX) * 0.5 - state.Item.Head.X;
                    double originCoordinate = vertical ? fixedOrigin.Y : fixedOrigin.X;
                    // desired, low and high refer to the label centre along the rail: desired
                    // centres the label on the origin, and low and high confine it to the chord.
                    // half is the label's half-length along the rail, used for spacing.
                    desired[i] = originCoordinate + centerOffset;
                    low[i] = originCoordinate - span + centerOffset;
                    high[i] = originCoordinate + span + centerOffset;
                    half[i] = vertical ? (b.MaxY - b.MinY) * 0.5 : (b.MaxX - b.MinX) * 0.5;
                }
                if (!feasible) continue;
                // Pack spaces adjacent labels at least 0.06 * paper apart in sorted order within
                // their bounds, pooling neighbours that would collide onto a shared average; null
                // means the bounds and spacing cannot all be met.
                var packed = Pack(desired, low, high, half, 0.06 * paper);
                if (packed == null) continue;
                for (int i = 0; i < sorted.Count; i++)
                {
                    var state = sorted[i];
                    var b = state.Item.Bounds;
                    double centerOffset = vertical ? (b.MinY + b.MaxY) * 0.5 - state.Item.Head.Y
                                                   : (b.MinX + b.MaxX) * 0.5 - state.Item.Head.X;
                    // The packed centre is converted back into a head position. A proposal is
                    // yielded only if every member's head stays within reach, and one failing
                    // member discards the whole rail.
                    var point = vertical
                        ? new Point(displacement[i], packed[i] - centerOffset)
                        : new Point(packed[i] - centerOffset, displacement[i]);
                    if (!Within(point, state.Item)) { feasible = false; break; }
                    proposal[state] = point;
                }
                if (feasible) yield return proposal;
            }
        }
        // Cohorts of four or more may also split into two parts sorted across the rail direction,
        // the first part on a low-side rail and the second on a high-side rail. OutwardRail
        // requires each part's edges to share one line beyond that part's hosts. Up to two choices
        // per part are combined, so each split point yields up to four proposals, and the
        // recursive calls disable splitting so splits never nest.
        if (!includeSplit || cohort.Count < 4) yield break;
        foreach (bool vertical in new[] { true, false })
        {
            var sorted = cohort.OrderBy(s => vertical ? s.Item.Host.X : s.Item.Host.Y)
                .ThenBy(s => s.Item.Id).ToList();
            foreach (int split in SplitPoints(cohort.Count))
            {
                var first = sorted.Take(split).ToList();
                var second = sorted.Skip(split).ToList();
                var firstChoices = RailProposals(first, paper, false)
                    .Where(p => OutwardRail(p, vertical, -1)).Take(2).ToList();
                var secondChoices = RailProposals(second, paper, false)
                    .Where(p => OutwardRail(p, vertical, 1)).Take(2).ToList();
                foreach (var firstChoice in firstChoices)
                foreach (var secondChoice in secondChoices)
                {
                    var combined = new Dictionary<State, Point>(firstChoice);
                    foreach (var pair in secondChoice) combined[pair.Key] = pair.Value;
                    yield return combined;
                }
            }
        }
    }

    /// <summary>
    /// Split sizes near the middle that leave at least two tags on each side: a count of 4 gives
    /// only 2, 5 gives 2 and 3, and 6 gives 3, 2 and 4.
    /// </summary>
    private static IEnumerable<int> SplitPoints(int count) =>
        new int[] { count / 2, count / 2 - 1, count / 2 + 1 }
            .Distinct().Where(i => i >= 2 && count - i >= 2);

    /// <summary>
    /// True when all the proposal's relevant edges coincide within 1e-8 and that shared edge lies
    /// strictly beyond the outermost host on the given side. For example, side -1 on a vertical
    /// rail needs every MaxX equal and less than the smallest host X.
    /// </summary>
    private static bool OutwardRail(Dictionary<State, Point> proposal, bool vertical, int side)
    {
        var values = proposal.Select(p =>
        {
            var b = p.Key.Item.Bounds.Move(p.Value - p.Key.Item.Head);
            return vertical ? (side < 0 ? b.MaxX : b.MinX) : (side < 0 ? b.MaxY : b.MinY);
        }).ToList();
        double host = side < 0
            ? proposal.Keys.Min(s => vertical ? s.Item.Host.X : s.Item.Host.Y)
            : proposal.Keys.Max(s => vertical ? s.Item.Host.X : s.Item.Host.Y);
        return values.Count > 0 && values.Max() - values.Min() < 1e-8 && (values[0] - host) * side > 1e-8;
    }

    /// <summary>
    /// Subtracting positions, the minimum cumulative offsets, turns the spacing rule centre[i+1] -
    /// centre[i] &gt;= half[i] + half[i+1] + gap into a plain non-decreasing rule on shifted
    /// values. That rule is met by pooling adjacent violators: each new block is clamped to its
    /// bounds, and while the previous block sits higher, the two merge into one block at their
    /// clamped average with intersected bounds.
    /// </summary>
    private static double[] Pack(double[] desired, double[] low, double[] high, double[] half, double gap)
    {
        var positions = new double[desired.Length];
        // Example: halves 1 and 1, gap 0.6, both desired 5. Positions are 0 and 2.6, so the
        // shifted desires 5 and 2.4 are out of order; they merge at 3.7, giving centres 3.7 and
        // 6.3, symmetric about 5.
        for (int i = 1; i < positions.Length; i++) positions[i] = positions[i - 1] + half[i - 1] + half[i] + gap;
        var blocks = new List<PackBlock>();
        for (int i = 0; i < desired.Length; i++)
        {
            var newBlock = new PackBlock
            {
                First = i,
                Last = i,
                Count = 1,
                Sum = desired[i] - positions[i],
                Low = low[i] - positions[i],
                High = high[i] - positions[i],
            };
            newBlock.Value = Bound(newBlock.Sum, newBlock.Low, newBlock.High);
            blocks.Add(newBlock);
            // Blocks within 1e-10 of each other are treated as already in order and are not
            // merged.
            while (blocks.Count > 1 && blocks[^2].Value > blocks[^1].Value + 1e-10)
            {
                var right = blocks[^1]; var left = blocks[^2];
                left.Last = right.Last; left.Count += right.Count; left.Sum += right.Sum;
                left.Low = Math.Max(left.Low, right.Low); left.High = Math.Min(left.High, right.High);
                // An empty intersection of bounds means the merged members cannot all be placed,
                // so the whole rail is rejected.
                if (left.Low > left.High + 1e-9) return null;
                left.Value = Bound(left.Sum / left.Count, left.Low, left.High);
                blocks.RemoveAt(blocks.Count - 1);
            }
        }
        var values = new double[desired.Length];
        foreach (var block in blocks) for (int i = block.First; i <= block.Last; i++) values[i] = block.Value + positions[i];
        return values;
    }

    /// <summary>
    /// Positions a tag may try in one pass: its current, preferred and host points, and the pattern
    /// Candidates builds around the reach origin along Along and its normal with step paper/8. For
    /// every fixed box or other tag within 2 * reach box distance of this tag's box, four more
    /// points slide the tag horizontally or vertically just clear of it. Add drops points out of
    /// reach and near-duplicates within 1e-8.
    /// </summary>
    private static List<Point> LocalCandidates(State state, List<State> states, List<Box> fixedText, double paper)
    {
        var item = state.Item;
        var direction = Direction(item.Along);
        var normal = new Point(-direction.Y, direction.X);
        var result = new List<Point>();
        void Add(Point p) { if (Within(p, item) && !result.Any(r => (r - p).Length < 1e-8)) result.Add(p); }
        Add(state.Position); Add(item.Preferred); Add(item.Host);
        foreach (var p in Candidates(Origin(item), direction, normal, null, null, item.Reach, paper / 8))
            Add(p);
        // local is the tag's box relative to its head, so b.MinX - local.MaxX is the head X at
        // which the tag's right edge meets b's left edge.
        var local = item.Bounds.Move(new Point(-item.Head.X, -item.Head.Y));
        foreach (var b in fixedText.Concat(states.Where(s => !ReferenceEquals(s, state)).Select(s => s.Bounds)))
        {
            if (BoxDistance(b, state.Bounds) > item.Reach * 2) continue;
            // 0.060001 * paper is just above 2 * pad, the distance within which FixedCost and
            // PairCost treat a box as near, so these points land just beyond that range rather
            // than on its boundary.
            double amount = 0.060001 * paper;
            Add(new Point(b.MinX - local.MaxX - amount, state.Position.Y));
            Add(new Point(b.MaxX - local.MinX + amount, state.Position.Y));
            Add(new Point(state.Position.X, b.MinY - local.MaxY - amount));
            Add(new Point(state.Position.X, b.MaxY - local.MinY + amount));
        }
        return result;
    }

    /// <summary>
    /// Applies a whole proposal and rescores only what it touches: the changed tags' fixed and pair
    /// costs, their leader and movement terms, and the alignment of their cohorts. The proposal is
    /// kept only if Better than best; otherwise every changed tag is restored. Returns whether it
    /// was kept, with best updated in place.
    /// </summary>
    private static bool TryProposal(Dictionary<State, Point> proposal, List<State> states,
        List<List<State>> cohorts, List<Box> text, List<Segment> routes, double pad, double paper, ref Score best)
    {
        var previous = proposal.Keys.ToDictionary(s => s, s => s.Position);
        var changed = new HashSet<State>(proposal.Keys);
        var before = AffectedCost(changed, states, text, routes, pad, paper);
        double beforeLeader = changed.Sum(s => LeaderCost(s, paper));
        double beforeMovement = changed.Sum(s => (s.Position - s.Item.Preferred).Length / paper);
        double beforePreserved = changed.Sum(s => PreservedMovement(s, paper));
        var relevant = changed.Select(s => s.Cohort).Where(c => c != null).Distinct().ToList();
        double beforeAlignment = Alignment(relevant!, paper);
        foreach (var pair in proposal) Set(pair.Key, pair.Value);
        var after = AffectedCost(changed, states, text, routes, pad, paper);
        var score = new Score
        {
            Conflicts = best.Conflicts - before.Conflicts + after.Conflicts,
            Overlap = best.Overlap - before.Overlap + after.Overlap,
            Alignment = best.Alignment - beforeAlignment + Alignment(relevant!, paper),
            LeaderLength = best.LeaderLength - beforeLeader + changed.Sum(s => LeaderCost(s, paper)),
            Movement = best.Movement - beforeMovement + changed.Sum(s => (s.Position - s.Item.Preferred).Length / paper),
            PreservedMovement = best.PreservedMovement - beforePreserved
                                + changed.Sum(s => PreservedMovement(s, paper))
        };
        if (Better(score, best)) { best = score; return true; }
        foreach (var pair in previous) Set(pair.Key, pair.Value);
        return false;
    }

    /// <summary>
    /// A pair of two changed tags is counted once, from the lower Id, and a pair with an unchanged
    /// tag is counted from the changed side. Subtracting the before value from the after value
    /// therefore gives the exact change in the full Conflicts and Overlap, since pairs without a
    /// changed tag cancel out; this relies on Ids being unique.
    /// </summary>
    private static Score AffectedCost(HashSet<State> changed, List<State> states, List<Box> text,
        List<Segment> routes, double pad, double paper)
    {
        var result = new Score();
        foreach (var state in changed)
        {
            AddCost(result, FixedCost(state, text, routes, pad, paper));
            foreach (var other in states)
                if (!ReferenceEquals(other, state)
                    && (!changed.Contains(other) || other.Item.Id > state.Item.Id))
                    AddCost(result, PairCost(state, other, pad, paper));
        }
        return result;
    }

    /// <summary>
    /// Full score: each tag's fixed cost and each unordered pair once, plus the per-tag leader,
    /// movement and preserved-movement terms, and the alignment of all cohorts. The incremental
    /// updates elsewhere rely on their partial sums adding up to exactly this.
    /// </summary>
    private static Score Evaluate(List<State> states, List<List<State>> cohorts, List<Box> text,
        List<Segment> fixedRoutes, double pad, double paper)
    {
        var result = new Score();
        for (int i = 0; i < states.Count; i++)
        {
            var state = states[i];
            AddCost(result, FixedCost(state, text, fixedRoutes, pad, paper));
            for (int j = i + 1; j < states.Count; j++) AddCost(result, PairCost(state, states[j], pad, paper));
            result.LeaderLength += LeaderCost(state, paper);
            result.Movement += (state.Position - state.Item.Preferred).Length / paper;
            result.PreservedMovement += PreservedMovement(state, paper);
        }
        result.Alignment = Alignment(cohorts, paper);
        return result;
    }

    /// <summary>
    /// One tag's fixed cost plus its pair cost with every other tag, which is its whole share of
    /// Conflicts and Overlap in Evaluate; that is why the sweep can swap this share out and back
    /// in.
    /// </summary>
    private static Score LocalCost(State state, List<State> states, List<Box> text, List<Segment> fixedRoutes, double pad, double paper)
    {
        var result = FixedCost(state, text, fixedRoutes, pad, paper);
        foreach (var other in states)
            if (!ReferenceEquals(other, state)) AddCost(result, PairCost(state, other, pad, paper));
        return result;
    }

    /// <summary>
    /// Each overlap with nearby fixed text or a relevant obstacle adds one conflict plus its area
    /// divided by paper squared; overlaps at or below 1e-10 * paper squared are ignored. The
    /// envelope, leader included, decides which text and routes count as near, while overlap is
    /// measured against the label box alone.
    /// </summary>
    private static Score FixedCost(State state, List<Box> text, List<Segment> fixedRoutes, double pad, double paper)
    {
        var result = new Score();
        var envelope = Envelope(state);
        var nearbyText = state.FixedText.Where(b => BoxDistance(b, envelope) <= pad * 2).ToList();
        foreach (var box in nearbyText)
        {
            double overlap = OverlapArea(state.Bounds, box, pad);
            if (overlap > 1e-10 * paper * paper) { result.Conflicts++; result.Overlap += overlap / (paper * paper); }
        }
        foreach (var obstacle in state.Obstacles)
        {
            if (BoxDistance(state.Bounds, obstacle.Bounds) > pad * 2 + Math.Max(0, obstacle.Radius))
                continue;
            double overlap = ObstacleOverlap(state.Bounds, obstacle, pad);
            if (overlap > 1e-10 * paper * paper) { result.Conflicts++; result.Overlap += overlap / (paper * paper); }
        }
        var nearbyRoutes = state.FixedRoutes.Where(r => BoxDistance(envelope, SegmentBounds(r)) <= pad * 2);
        result.Conflicts += RouteConflictCount(state.Bounds, nearbyText, nearbyRoutes, Route(state), pad);
        return result;
    }

    /// <summary>
    /// Two tags whose envelopes, leaders included, are more than 2 * pad apart cost nothing. A
    /// label overlap counts as two conflicts and twice the normalized area. Route conflicts are
    /// counted both ways: each label, with its own route, against the other tag's label and route.
    /// </summary>
    private static Score PairCost(State first, State second, double pad, double paper)
    {
        var result = new Score();
        if (BoxDistance(Envelope(first), Envelope(second)) > pad * 2)
            return result;
        double overlap = OverlapArea(first.Bounds, second.Bounds, pad);
        if (overlap > 1e-10 * paper * paper) { result.Conflicts += 2; result.Overlap += 2 * overlap / (paper * paper); }
        var routeA = Route(first).ToList(); var routeB = Route(second).ToList();
        result.Conflicts += RouteConflictCount(first.Bounds, new[] { second.Bounds }, routeB, routeA, pad)
                          + RouteConflictCount(second.Bounds, new[] { first.Bounds }, routeA, routeB, pad);
        return result;
    }

    /// <summary>
    /// Only Conflicts and Overlap are summed here; callers maintain the leader, movement and
    /// alignment terms separately.
    /// </summary>
    private static void AddCost(Score target, Score cost)
    { target.Conflicts += cost.Conflicts; target.Overlap += cost.Overlap; }

    /// <summary>
    /// For each cohort, takes the smallest spread of any one shared edge. Cohorts of four or more
    /// may instead be split into two groups across either axis at a penalty of 0.08 * paper,
    /// matching the split rails. Each cohort's value is divided by paper.
    /// </summary>
    private static double Alignment(List<List<State>> cohorts, double paper)
    {
        double total = 0;
        foreach (var cohort in cohorts)
        {
            double x = EdgeDeviation(cohort);
            if (cohort.Count >= 4)
            {
                foreach (bool vertical in new[] { true, false })
                {
                    var sorted = cohort.OrderBy(s => vertical ? s.Item.Host.X : s.Item.Host.Y)
                        .ThenBy(s => s.Item.Id).ToList();
                    foreach (int split in SplitPoints(cohort.Count))
                        x = Math.Min(x, EdgeDeviation(sorted.Take(split))
                                        + EdgeDeviation(sorted.Skip(split)) + 0.08 * paper);
                }
            }
            total += x / paper;
        }
        return total;
    }

    /// <summary>
    /// For each of the four box edges, sums the absolute distances from that edge's median and
    /// keeps the smallest sum. Example: MinX values 10, 10 and 13 have median 10 and deviation 3,
    /// while a perfect rail scores 0.
    /// </summary>
    private static double EdgeDeviation(IEnumerable<State> states)
    {
        var list = states.ToList();
        return new[] { Deviation(list.Select(s => s.Bounds.MinX)), Deviation(list.Select(s => s.Bounds.MaxX)),
                       Deviation(list.Select(s => s.Bounds.MinY)), Deviation(list.Select(s => s.Bounds.MaxY)) }.Min();
    }

    /// <summary>
    /// Strict lexicographic order: conflicts first, then overlap, alignment, preserved movement,
    /// leader length and finally movement, each compared with a small tolerance. Equal scores are
    /// not better, so a tie never replaces the current layout.
    /// </summary>
    private static bool Better(Score candidate, Score baseline)
    {
        if (candidate.Conflicts != baseline.Conflicts) return candidate.Conflicts < baseline.Conflicts;
        if (Math.Abs(candidate.Overlap - baseline.Overlap) > 1e-9) return candidate.Overlap < baseline.Overlap;
        if (Math.Abs(candidate.Alignment - baseline.Alignment) > 1e-8) return candidate.Alignment < baseline.Alignment;
        if (Math.Abs(candidate.PreservedMovement - baseline.PreservedMovement) > 1e-8)
            return candidate.PreservedMovement < baseline.PreservedMovement;
        if (Math.Abs(candidate.LeaderLength - baseline.LeaderLength) > 1e-8) return candidate.LeaderLength < baseline.LeaderLength;
        return candidate.Movement < baseline.Movement - 1e-8;
    }

    private static IEnumerable<Segment> Route(State state) => LeaderRoute(state.Item, state.Position);

    /// <summary>
    /// Route length divided by paper, plus a penalty of 12 per paper unit by which the leader start
    /// lies closer than 0.08 * paper to the label box. That gap is the point-to-box distance, 0
    /// when inside. Example: a start touching the box adds 12 * 0.08 = 0.96, and one at 0.05 *
    /// paper adds 0.36.
    /// </summary>
    private static double LeaderCost(State state, double paper)
    {
        if (!state.Item.HasLeader) return 0;
        var start = LeaderStart(state.Item, state.Position);
        var box = state.Bounds;
        double gap = Math.Sqrt(Math.Max(0, Math.Max(box.MinX - start.X, start.X - box.MaxX)) *
                               Math.Max(0, Math.Max(box.MinX - start.X, start.X - box.MaxX))
                             + Math.Max(0, Math.Max(box.MinY - start.Y, start.Y - box.MaxY)) *
                               Math.Max(0, Math.Max(box.MinY - start.Y, start.Y - box.MaxY))) / paper;
        return Route(state).Sum(r => (r.End - r.Start).Length) / paper + 12 * Math.Max(0, 0.08 - gap);
    }

    /// <summary>
    /// Counted only for preserved-shape tags. It ranks above leader length in Better, so such a tag
    /// leaves its preferred point only when conflicts, overlap or alignment gain.
    /// </summary>
    private static double PreservedMovement(State state, double paper)
    {
        if (!state.Item.PreserveLeaderShape) return 0;
        return (state.Position - state.Item.Preferred).Length / paper;
    }

    /// <summary>
    /// Every move after construction goes through here, which keeps Bounds equal to the measured
    /// box translated by the head's move, so every cost sees a matching box.
    /// </summary>
    private static void Set(State state, Point point)
    {
        state.Position = point;
        state.Bounds = state.Item.Bounds.Move(point - state.Item.Head);
    }

    /// <summary>
    /// The label box grown to cover the leader's route points and the head; without a leader it is
    /// just the box.
    /// </summary>
    private static Box Envelope(State state)
    {
        if (!state.Item.HasLeader) return state.Bounds;
        var points = new List<Point>();
        foreach (var route in Route(state)) { points.Add(route.Start); points.Add(route.End); }
        points.Add(state.Position);
        return new Box
        {
            MinX = Math.Min(state.Bounds.MinX, points.Min(p => p.X)),
            MinY = Math.Min(state.Bounds.MinY, points.Min(p => p.Y)),
            MaxX = Math.Max(state.Bounds.MaxX, points.Max(p => p.X)),
            MaxY = Math.Max(state.Bounds.MaxY, points.Max(p => p.Y)),
        };
    }

    private static Box SegmentBounds(Segment route) => new()
    {
        MinX = Math.Min(route.Start.X, route.End.X),
        MinY = Math.Min(route.Start.Y, route.End.Y),
        MaxX = Math.Max(route.Start.X, route.End.X),
        MaxY = Math.Max(route.Start.Y, route.End.Y)
    };

    /// <summary>
    /// The reach square around the origin, extended by the label's extent on each side of its head,
    /// covers the label wherever the head sits within reach. For leader tags it is also widened by
    /// the leader routes drawn to the square's corners, by the preserved elbow offset at each
    /// corner and by both attachment ends; non-finite points are skipped.
    /// </summary>
    private static Box ReachableEnvelope(Item item)
    {
        var origin = Origin(item);
        var result = new Box
        {
            MinX = origin.X - item.Reach + Math.Min(0, item.Bounds.MinX - item.Head.X),
            MinY = origin.Y - item.Reach + Math.Min(0, item.Bounds.MinY - item.Head.Y),
            MaxX = origin.X + item.Reach + Math.Max(0, item.Bounds.MaxX - item.Head.X),
            MaxY = origin.Y + item.Reach + Math.Max(0, item.Bounds.MaxY - item.Head.Y)
        };
        if (!item.HasLeader) return result;
        var corners = new[]
        {
            new Point(result.MinX, result.MinY), new Point(result.MaxX, result.MaxY),
            new Point(result.MinX, result.MaxY), new Point(result.MaxX, result.MinY)
        };
        var points = corners.SelectMany(c => LeaderRoute(item, c).SelectMany(r => new[] { r.Start, r.End }))
            .ToList();
        if (item.ElbowOffset.HasValue)
            points.AddRange(corners.Select(c => c + item.ElbowOffset.Value));
        if (item.AttachA.HasValue) points.Add(item.AttachA.Value);
        if (item.AttachB.HasValue) points.Add(item.AttachB.Value);
        foreach (var point in points)
        {
            if (!PointValid(point)) continue;
            result.MinX = Math.Min(result.MinX, point.X);
            result.MinY = Math.Min(result.MinY, point.Y);
            result.MaxX = Math.Max(result.MaxX, point.X);
            result.MaxY = Math.Max(result.MaxY, point.Y);
        }
        return result;
    }

    /// <summary>
    /// Axis-aligned overlap test with the gap allowed up to margin; used for the one-time
    /// prefilters in Solve.
    /// </summary>
    private static bool PotentiallyNear(Box a, Box b, double margin) =>
        a.MinX <= b.MaxX + margin && a.MaxX >= b.MinX - margin
        && a.MinY <= b.MaxY + margin && a.MaxY >= b.MinY - margin;

    /// <summary>
    /// Reach is measured from ReachOrigin when given, otherwise from Host, with a tolerance of
    /// 1e-8.
    /// </summary>
    private static bool Within(Point point, Item item) =>
        PointValid(point) && (point - Origin(item)).Length <= item.Reach + 1e-8;
    private static Point Origin(Item item) => item.ReachOrigin ?? item.Host;
    /// <summary>
    /// Pulls a point onto the reach circle along the line from the centre; a point within reach, or
    /// one at the centre, is returned unchanged.
    /// </summary>
    private static Point Clamp(Point value, Point center, double reach)
    { var d = value - center; return d.Length <= reach || d.Length < 1e-12 ? value : center + d * (reach / d.Length); }
    /// <summary>
    /// Returns a unit vector, falling back to (1,0) for a zero or non-finite input so grouping and
    /// candidate axes always have a direction.
    /// </summary>
    private static Point Direction(Point p) => PointValid(p) && p.Length > 1e-8 ? p * (1 / p.Length) : new Point(1, 0);
    private static double BoxDistance(Box a, Box b)
    { double x = Math.Max(0, Math.Max(a.MinX - b.MaxX, b.MinX - a.MaxX)), y = Math.Max(0, Math.Max(a.MinY - b.MaxY, b.MinY - a.MaxY)); return Math.Sqrt(x * x + y * y); }
    private static double Deviation(IEnumerable<double> values) { var list = values.ToList(); double m = Median(list); return list.Sum(v => Math.Abs(v - m)); }
    /// <summary>
    /// An even count averages the two middle values; an empty list gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> values) { var list = values.OrderBy(v => v).ToList(); return list.Count == 0 ? 0 : (list[(list.Count - 1) / 2] + list[list.Count / 2]) * 0.5; }
    private static double Bound(double value, double low, double high) => Math.Max(low, Math.Min(high, value));
    private static bool PointValid(Point p) => Finite(p.X) && Finite(p.Y);
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Per-tag input. Bounds is measured with the head at Head and is translated with it, Reach
    /// limits how far the head may go from ReachOrigin or Host, and Along gives the axis used for
    /// cohort grouping and local candidates.
    /// </summary>
    internal sealed class Item
    {
        public long Id, HostId;
        public Point Host, Head, Preferred, Along;
        public Box Bounds;
        public bool HasLeader;
        public double Reach;
        public Point? AttachA, AttachB, ReachOrigin;
        public bool KeepHostClear;
        public HashSet<long> ExemptHostIds = new();
        public bool PreserveLeaderShape;
        public Point? ElbowOffset;
        public double MinLeaderLeg;
    }
    /// <summary>
    /// Mutable per-tag solver state. Position and Bounds change together through Set, the three
    /// lists hold blockers prefiltered to the reachable envelope, and Cohort is null for tags
    /// outside every cohort.
    /// </summary>
    private sealed class State
    {
        public Item Item;
        public Point Position;
        public Box Bounds;
        public List<Obstacle> Obstacles;
        public List<Box> FixedText;
        public List<Segment> FixedRoutes;
        public List<State> Cohort;
    }
    /// <summary>
    /// Compared only through Better, in lexicographic order; Conflicts and Overlap come from the
    /// cost helpers, the other fields from per-tag terms.
    /// </summary>
    private sealed class Score
    {
        public int Conflicts;
        public double Overlap, Alignment, LeaderLength, Movement, PreservedMovement;
    }

    /// <summary>
    /// A run First..Last of consecutive members sharing one shifted value: Sum of their shifted
    /// desires, the intersected Low and High, and Value, the clamped mean.
    /// </summary>
    private sealed class PackBlock
    {
        public int First, Last, Count;
        public double Sum, Low, High, Value;
    }
}
