/*
 * Plans hanger stations along chains of collinear pipe segments using only plain geometry types.
 * Build walks neighbour links between compatible segments to form runs. It then lays out a fresh
 * set of stations (Layout, which hands off to LayoutAroundObstructions when exclusions cut the
 * joint-clear intervals) or adds stations to supports the run already has (Supplement). All
 * placement works on one scalar station axis: each run is projected onto the line from its
 * lexicographically smallest endpoint to its largest, and free positions are kept as sorted
 * Interval lists. Results go into a Plan as per-segment offsets. An InvalidOperationException
 * clears that run's offsets and records its message, while a successful run also gets per-host
 * retry limits from SetRecoveryLimits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers;

/// <summary>Revit-free layout of hanger stations along connected straight runs.</summary>
internal static class HangerRunLayout
{
    /// <summary>
    /// General tolerance for station comparisons, touching intervals, degenerate directions and
    /// retry offsets.
    /// </summary>
    private const double Epsilon = 1e-7;
    /// <summary>
    /// Smallest gap between neighbouring stations in obstruction mode and in retry spacing checks;
    /// the plain layout uses 0.01 instead.
    /// </summary>
    private const double CoordinatedSeparation = 0.0101;

    /// <summary>
    /// Mutable value type whose operators support projection onto a run axis.
    /// </summary>
    internal struct Point
    {
        internal Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal double X;
        internal double Y;
        internal double Z;
        public static Point operator -(Point a, Point b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point operator *(Point a, double b) => new(a.X * b, a.Y * b, a.Z * b);
        internal double Dot(Point b) => X * b.X + Y * b.Y + Z * b.Z;
        internal double Length => Math.Sqrt(Dot(this));
    }

    internal sealed class Segment
    {
        internal long Id;
        internal Point Start;
        internal Point End;
        internal string Key;
        /// <summary>
        /// Maximum hanger spacing; Compatible joins segments only when spans agree within Epsilon,
        /// and a run uses its first member's value.
        /// </summary>
        internal double Span;
        /// <summary>
        /// Ids of connected segments; Build follows both, and Compatible also requires the
        /// neighbour to list this segment back.
        /// </summary>
        internal long StartNeighbour;
        internal long EndNeighbour;
        /// <summary>
        /// Ranges of distance from Start along this segment; WithoutObstructions clamps them to the
        /// segment and null means none.
        /// </summary>
        internal List<(double Start, double End)> Exclusions;
        internal bool ContextOnly;
        internal long StartElbow;
        internal long EndElbow;
        internal double StartElbowPath;
        internal double EndElbowPath;
    }

    /// <summary>
    /// Result of Build; every dictionary is keyed by segment id.
    /// </summary>
    internal sealed class Plan
    {
        internal bool WholeRun;

        /// <summary>
        /// A host with no recorded limits accepts any move.
        /// </summary>
        internal bool AllowsRecovery(long hostId, double requestedOffset, double candidateOffset) =>
            !RecoveryByHost.TryGetValue(hostId, out var limits) ||
            limits.Allows(requestedOffset, candidateOffset);

        internal bool HasObstructionPlan(long hostId) =>
            RecoveryByHost.TryGetValue(hostId, out var limits) && limits.Exclusions != null;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a host without limits passes and otherwise both the
        /// band check and the neighbour-spacing check must hold.
        /// </summary>
        internal bool AllowsMepNudge(long hostId, double requestedOffset, double candidateOffset) =>
            !RecoveryByHost.TryGetValue(hostId, out var limits) ||
            limits.Allows(requestedOffset, candidateOffset) &&
            limits.KeepsAdjacentSpacing(requestedOffset, candidateOffset);

        /// <summary>
        /// Distances from each segment's Start to its planned hangers; cleared for every member of
        /// a failed run.
        /// </summary>
        internal readonly Dictionary<long, List<double>> Offsets = new();
        internal readonly Dictionary<long, string> Failures = new();
        /// <summary>
        /// Every member of a run maps to the same sorted id list instance.
        /// </summary>
        internal readonly Dictionary<long, List<long>> RunMembers = new();
        internal readonly Dictionary<long, RecoveryLimits> RecoveryByHost = new();
        // Straight hangers above an elbow in the same straight pipe. Their run offset is virtual;
        // holder details are installed only after every coordinate is known.
        internal readonly Dictionary<long, List<double>> Virtual = new();
        internal readonly Dictionary<long, HangerWholeRunLayout.Run> WholeRuns = new();
        internal readonly List<string> Notes = new();
        // Every elbow source keyed by the successful replacement hanger that must hold it.
        internal readonly Dictionary<long, (long Source, double Offset)> ElbowHolders = new();
    }

    /// <summary>Limits retry movement to the per-hanger band tested before placement, including
    /// skipped terminal hangers, whole obstructed segments, approved wall windows, and internal
    /// connector-joint exclusions.</summary>
    internal sealed class RecoveryLimits
    {
        /// <summary>
        /// Station of the segment's Start on the run axis, so Start + Direction * offset turns a
        /// segment offset into a run station.
        /// </summary>
        internal double Start;
        /// <summary>
        /// Cosine between segment and run axis, +1 or -1 for a collinear segment.
        /// </summary>
        internal double Direction;
        internal double Length;
        /// <summary>
        /// End-distance limit: half the span clamped to 0.5..1.0.
        /// </summary>
        internal double Terminal;
        /// <summary>
        /// Set for a lone piece shorter than 1.001, whose only station is its midpoint.
        /// </summary>
        internal bool FixedMidpoint;
        internal List<(double Start, double End)> Exclusions;
        /// <summary>
        /// Sorted run stations of retained and newly planned hangers, shared by all hosts of the
        /// run; null unless some segment of the run has exclusions.
        /// </summary>
        internal List<double> PlannedStations;
        internal double Span;
        // Present only for a generally obstructed proposal. A hanger uses the one enclosing window
        // recorded for its planning basis; no other wall can permit movement onto a protected body.
        internal List<(double Basis, double Start, double End)> Windows;

        internal bool Allows(double requestedOffset, double candidateOffset)
        {
            if (!Finite(requestedOffset) || !Finite(candidateOffset)) return false;
            // Exclusions are tested inclusively here and without the 1e-4 widening used during
            // planning.
            if (Exclusions != null && Exclusions.Any(zone => candidateOffset >= zone.Start && candidateOffset <= zone.End))
                return false;
            // A fixed midpoint tolerates only rounding-sized movement.
            if (FixedMidpoint)
                return Math.Abs(requestedOffset - candidateOffset) <= Epsilon;
            if (Windows != null)
            {
                var requested = Start + Direction * requestedOffset;
                var candidate = Start + Direction * candidateOffset;
                // The window whose Basis matches the requested station within 1e-6 bounds the
                // candidate; when none matches, the move is accepted and the terminal checks below
                // are skipped.
                foreach (var window in Windows)
                    if (Math.Abs(window.Basis - requested) <= 1e-6)
                        return candidate >= window.Start - Epsilon && candidate <= window.End + Epsilon;
                return true;
            }
            var plannedStation = Start + Direction * requestedOffset;
            var station = Start + Direction * candidateOffset;
            // A hanger planned within Terminal of the run start must stay between 0.5 and
            // Terminal; with span 1.5, Terminal is 0.75, so a request at 0.6 may move to 0.55 but
            // not to 0.8.
            if (plannedStation <= Terminal + Epsilon && (station < 0.5 - Epsilon || station > Terminal + Epsilon)) return false;
            // Same band measured back from the far end.
            if (Length - plannedStation <= Terminal + Epsilon && (Length - station < 0.5 - Epsilon || Length - station > Terminal + Epsilon)) return false;
            return true;
        }

        /// <summary>Keeps a retried hanger from widening either gap to its planned neighbours beyond
        /// the span or closing it below the coordinated separation.</summary>
        internal bool KeepsAdjacentSpacing(double requestedOffset, double candidateOffset)
        {
            // Without planned stations there is no neighbour to protect.
            if (PlannedStations == null) return true;
            var original = Start + Direction * requestedOffset;
            var candidate = Start + Direction * candidateOffset;
            // An exact match is rare for doubles, so a neighbour within Epsilon on either side of
            // the insertion point is accepted; a request that matches no planned station is
            // refused.
            var index = PlannedStations.BinarySearch(original);
            if (index < 0)
            {
                index = ~index;
                if (index > 0 && Math.Abs(PlannedStations[index - 1] - original) <= Epsilon) index--;
                else if (index >= PlannedStations.Count || Math.Abs(PlannedStations[index] - original) > Epsilon) return false;
            }
            var delta = candidate - PlannedStations[index];
            // Moving forward by delta widens the gap behind and narrows the gap ahead, so the sign
            // flips for the next neighbour.
            if (index > 0 && !CanShareGap(PlannedStations[index] - PlannedStations[index - 1], delta)) return false;
            if (index < PlannedStations.Count - 1 && !CanShareGap(PlannedStations[index + 1] - PlannedStations[index], -delta)) return false;
            return true;

            // Each gap may change by at most half its slack: with span 1.5 and a gap of 1.2, it
            // may grow by 0.15 and shrink by about 0.595 before reaching the 0.0101 separation.
            bool CanShareGap(double gap, double increase) =>
                increase <= (Span - gap) / 2.0 + Epsilon &&
                increase >= (CoordinatedSeparation - gap) / 2.0 - Epsilon;
        }
    }

    /// <summary>
    /// Closed range of run stations; Intersect keeps ranges whose High is below Low by no more than
    /// Epsilon.
    /// </summary>
    private struct Interval
    {
        internal Interval(double low, double high) { Low = low; High = high; }
        internal double Low;
        internal double High;
    }

    private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);

    /// <summary>Preserved support stations must be physically covered without spacing above the
    /// selected hanger maximum and terminals cannot move beyond their saved contact distances.</summary>
    internal static string CoverageError(IEnumerable<Segment> run, IEnumerable<Point> actual)
    {
        var segments = run.ToList();
        if (segments.Count == 0) return null;
        // For a collinear run, the first and last points of this X, Y, Z ordering are its two
        // extremes, so their difference spans the whole run.
        var points = segments.SelectMany(s => new[] { s.Start, s.End }).OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z).ToList();
        var origin = points[0];
        var axis = points[points.Count - 1] - origin;
        var length = axis.Length;
        if (!Finite(length) || length < 1e-6) return "The placed support run has no measurable length.";
        axis *= 1.0 / length;
        // Only the projection along the axis is checked; distance off the line is not examined
        // here.
        var stations = actual.Select(p => (p - origin).Dot(axis)).OrderBy(s => s).ToList();
        if (stations.Count == 0) return "No supports were placed on this run.";
        var span = segments[0].Span;
        if (stations.Any(s => !Finite(s) || s < -0.001 || s > length + 0.001))
            return "A placed support lies outside the selected run.";
        // For example, span 3 gives 1.0, span 1.2 gives 0.6 and span 0.8 gives 0.5.
        var terminal = Math.Max(0.5, Math.Min(1.0, span * 0.5));
        if (stations[0] > terminal + 1e-5 || length - stations[stations.Count - 1] > terminal + 1e-5)
            return "Avoidance moved a terminal hanger beyond the allowed end distance; review the run.";
        for (var i = 1; i < stations.Count; i++)
            if (stations[i] - stations[i - 1] > span + 1e-5)
                return "Avoidance left a support gap greater than the saved maximum hanger spacing; review the run.";
        // Null means the run is covered.
        return null;
    }

    internal static Plan Build(IEnumerable<Segment> source, IDictionary<long, List<Point>> retained = null)
    {
        var plan = new Plan();
        // Ordering by Id makes traversal and run membership deterministic; ToDictionary throws on
        // duplicate ids, and that exception is not caught below.
        var byId = source.OrderBy(s => s.Id).ToDictionary(s => s.Id);
        var done = new HashSet<long>();
        foreach (var first in byId.Values)
        {
            // A segment already absorbed into an earlier run is skipped.
            if (!done.Add(first.Id)) continue;
            var run = new List<Segment>();
            var pending = new Queue<Segment>();
            pending.Enqueue(first);
            while (pending.Count > 0)
            {
                var segment = pending.Dequeue();
                run.Add(segment);
                // Breadth-first walk; neighbour ids missing from the source are ignored, and
                // done.Add keeps a segment from being queued twice.
                foreach (var neighbour in new[] { segment.StartNeighbour, segment.EndNeighbour })
                    if (byId.TryGetValue(neighbour, out var other) && Compatible(segment, other) && done.Add(other.Id))
                        pending.Enqueue(other);
            }
            var members = run.Select(r => r.Id).OrderBy(id => id).ToList();
            foreach (var segment in run)
            {
                // Offsets are created before the try so the failure path can clear them.
                plan.Offsets[segment.Id] = new List<double>();
                plan.RunMembers[segment.Id] = members;
            }
            try
            {
                // Retained points of all members are pooled; only a run with none at all gets a
                // fresh layout.
                var existing = run.SelectMany(s => retained != null && retained.TryGetValue(s.Id, out var points) ? points : new List<Point>()).ToList();
                if (existing.Count == 0) Layout(run, plan);
                else Supplement(run, existing, plan);
                // Reached only after planning succeeds, so failed runs get no recovery limits.
                SetRecoveryLimits(run, plan, existing);
            }
            catch (InvalidOperationException ex)
            {
                foreach (var segment in run)
                {
                    plan.Offsets[segment.Id].Clear();
                    plan.Failures[segment.Id] = ex.Message;
                }
            }
        }
        return plan;
    }

    private static void SetRecoveryLimits(List<Segment> run, Plan plan, List<Point> retained)
    {
        var points = run.SelectMany(s => new[] { s.Start, s.End }).OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z).ToList();
        var origin = points[0];
        var axis = points[points.Count - 1] - origin;
        var length = axis.Length;
        axis *= 1.0 / length;
        // Planned stations are built only when some member has exclusions; they combine projected
        // retained supports with the new offsets converted to run stations.
        var any = run.Any(segment => segment.Exclusions != null);
        List<double> planned = null;
        if (any)
        {
            planned = retained.Select(point => (point - origin).Dot(axis)).ToList();
            foreach (var segment in run)
            {
                var start = (segment.Start - origin).Dot(axis);
                var vector = segment.End - segment.Start;
                var direction = vector.Dot(axis) / vector.Length;
                planned.AddRange(plan.Offsets[segment.Id].Select(offset => start + direction * offset));
            }
            planned.Sort();
        }
        // One RecoveryLimits per segment, all sharing the run's length and planned list;
        // FixedMidpoint matches the single-point branch in Layout.
        foreach (var segment in run)
            plan.RecoveryByHost[segment.Id] = new RecoveryLimits
        {
            Start = (segment.Start - origin).Dot(axis),
            Direction = (segment.End - segment.Start).Dot(axis) / (segment.End - segment.Start).Length,
            Length = length,
            Terminal = Math.Max(0.5, Math.Min(1.0, segment.Span * 0.5)),
            FixedMidpoint = run.Count == 1 && length < 1.001,
            Exclusions = segment.Exclusions,
            PlannedStations = planned,
            Span = segment.Span
        };
    }

    /// <summary>Removes every recorded exclusion, widened by a small tolerance, from the allowed
    /// intervals.</summary>
    private static List<Interval> WithoutObstructions(List<Interval> allowed, List<Segment> run, Point origin, Point axis)
    {
        var exclusions = new List<Interval>();
        foreach (var segment in run) if (segment.Exclusions != null)
        {
            var vector = segment.End - segment.Start;
            var segmentStart = (segment.Start - origin).Dot(axis);
            var direction = vector.Dot(axis) / vector.Length;
            foreach (var zone in segment.Exclusions)
            {
                // Non-finite or inverted limits abort the whole run.
                if (!Finite(zone.Start) || !Finite(zone.End) || zone.Start > zone.End)
                    throw new InvalidOperationException("A hanger exclusion has unreadable limits. Review the selected run.");
                // Parts of a zone beyond the segment are dropped; a zone entirely outside it is
                // skipped.
                var a = Math.Max(0, zone.Start);
                var b = Math.Min(vector.Length, zone.End);
                if (a > b) continue;
                var one = segmentStart + direction * a;
                var two = segmentStart + direction * b;
                // Min and Max handle a segment drawn against the axis: Start at station 4 with
                // direction -1 and zone 1..2 maps to about [1.9999, 3.0001].
                exclusions.Add(new Interval(Math.Min(one, two) - 1e-4, Math.Max(one, two) + 1e-4));
            }
        }
        // Returning the same instance is how callers detect that nothing was excluded; any
        // in-range exclusion yields a new list and puts them into obstruction mode, even if it
        // misses every allowed interval.
        if (exclusions.Count == 0) return allowed;
        var result = new List<Interval>();
        var blocked = Merge(exclusions);
        var blockedIndex = 0;
        foreach (var interval in allowed)
        {
            var position = interval.Low;
            while (blockedIndex < blocked.Count && blocked[blockedIndex].High < position) blockedIndex++;
            for (var blockedPointer = blockedIndex; blockedPointer < blocked.Count && blocked[blockedPointer].Low <= interval.High; blockedPointer++)
            {
                var zone = blocked[blockedPointer];
                // The free part before the blocked zone is kept; the free part resumes at the
                // zone's upper edge.
                if (zone.Low > position) result.Add(new Interval(position, zone.Low));
                position = Math.Max(position, zone.High);
                if (position > interval.High) break;
            }
            // Remainder after the last overlapping zone.
            if (position <= interval.High) result.Add(new Interval(position, interval.High));
        }
        return result;
    }

    /// <summary>Adds only the stations needed to restore end distances and spacing on a run that
    /// keeps its existing supports.</summary>
    private static void Supplement(List<Segment> run, List<Point> retained, Plan plan)
    {
        var span = run[0].Span;
        if (!Finite(span) || span <= 0.01) throw new InvalidOperationException("The hanger span must be a finite positive distance.");
        var points = run.SelectMany(s => new[] { s.Start, s.End }).OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z).ToList();
        var origin = points[0];
        var vector = points[points.Count - 1] - origin;
        var length = vector.Length;
        if (!Finite(length) || length < 1e-6) throw new InvalidOperationException("The retained support run has no measurable length.");
        Point axis = vector * (1.0 / length);
        var pieces = run.Select(s =>
        {
            var a = (s.Start - origin).Dot(axis);
            var b = (s.End - origin).Dot(axis);
            return new { Segment = s, A = a, B = b };
        }).OrderBy(p => Math.Min(p.A, p.B)).ToList();
        var allowed = new List<Interval>();
        var runEnd = double.NegativeInfinity;
        foreach (var piece in pieces)
        {
            var a = Math.Min(piece.A, piece.B);
            var b = Math.Max(piece.A, piece.B);
            if (!Finite(a) || !Finite(b) || a < runEnd - 1e-4)
                throw new InvalidOperationException("Connected straight pieces overlap or have unreadable endpoints; existing supports were preserved.");
            runEnd = b;
            // Same joint clearance as Layout, but an empty allowed list is not rejected here;
            // later windows fail through Closest or the gap check.
            if (b - a >= 1.001) allowed.Add(new Interval(a + 0.5, b - 0.5));
            else if (run.Count == 1) allowed.Add(new Interval((a + b) * 0.5, (a + b) * 0.5));
        }
        var unobstructed = allowed;
        allowed = WithoutObstructions(unobstructed, run, origin, axis);
        var wallObstructed = !ReferenceEquals(allowed, unobstructed);
        var stations = new List<double>();
        foreach (var existing in retained)
        {
            var relative = existing - origin;
            var station = relative.Dot(axis);
            // Each retained support must lie within 1e-4 of the run line and inside the run before
            // it is clamped onto it.
            if (!Finite(station) || (relative - axis * station).Length > 1e-4 || station < -1e-5 || station > length + 1e-5)
                throw new InvalidOperationException("An existing catalog support is not on the current pipe run; previous supports were preserved.");
            stations.Add(Math.Max(0, Math.Min(length, station)));
        }
        // Never empty, because Build calls this method only when the run has retained points.
        stations.Sort();
        var additions = new List<double>();
        var terminal = Math.Max(0.5, Math.Min(1.0, span * 0.5));
        if (stations[0] > terminal + 1e-5)
        {
            var window = Intersect(allowed, 0.5, terminal);
            // Obstructed runs take the point nearest the end-distance limit; plain runs take the
            // point nearest 0.5.
            AddStation(wallObstructed ? Closest(window, terminal) : Closest(window, 0.5));
        }
        if (length - stations[stations.Count - 1] > terminal + 1e-5)
        {
            var window = Intersect(allowed, length - terminal, length - 0.5);
            AddStation(wallObstructed ? Closest(window, length - terminal) : Closest(window, length - 0.5));
        }
        var sequence = stations.Concat(additions).OrderBy(s => s).ToList();
        for (var i = 1; i < sequence.Count; i++)
        {
            var previous = sequence[i - 1];
            // Fills an oversize gap by repeatedly taking the farthest allowed point within span of
            // the previous station and clear of the next; span 2 with stations 0.6 and 5.0 adds
            // 2.6 and 4.6, leaving a 0.4 gap.
            while (sequence[i] - previous > span + 1e-5)
            {
                var blockedGap = wallObstructed ? CoordinatedSeparation : 0.01;
                var window = Intersect(allowed, previous + blockedGap, Math.Min(previous + span, sequence[i] - blockedGap));
                if (window.Count == 0)
                    throw new InvalidOperationException(wallObstructed
                        ? "No additional support can clear the obstructions and retain the saved maximum hanger spacing."
                        : "No additional support can clear the physical joints and retain the saved maximum hanger spacing.");
                previous = window.Max(v => v.High);
                AddStation(previous);
            }
        }
        foreach (var station in additions.OrderBy(s => s))
        {
            // Each addition is assigned to the first piece whose joint-clear range contains it.
            var pair = pieces.FirstOrDefault(p => station >= Math.Min(p.A, p.B) + 0.5 - Epsilon && station <= Math.Max(p.A, p.B) - 0.5 + Epsilon);
            if (pair == null && run.Count == 1 && length < 1.001) pair = pieces[0];
            if (pair == null) throw new InvalidOperationException("An additional support could not be assigned to a joint-clear straight part.");
            // The plain branch measures from the piece's Start projection, and HostOffset divides
            // by the direction.
            plan.Offsets[pair.Segment.Id].Add(wallObstructed ? HostOffset(pair.Segment, origin, axis, station) : Math.Abs(station - pair.A));
        }
        // Additions are turned back into points on the axis so the combined set is checked like
        // placed supports.
        var error = CoverageError(run, retained.Concat(additions.Select(s => new Point(origin.X + axis.X * s, origin.Y + axis.Y * s, origin.Z + axis.Z * s))));
        if (error != null) throw new InvalidOperationException(error);

        void AddStation(double station)
        {
            // The cap counts retained and added stations together.
            if (additions.Count + stations.Count >= 2000)
                throw new InvalidOperationException("This run requests more than 2,000 supports; review its span setting.");
            additions.Add(station);
        }
    }

    private static bool Compatible(Segment a, Segment b)
    {
        // Same key, equal span within Epsilon, and b must list a as a neighbour.
        if (a.Key != b.Key || Math.Abs(a.Span - b.Span) > Epsilon || b.StartNeighbour != a.Id && b.EndNeighbour != a.Id)
            return false;
        var one = a.End - a.Start;
        var two = b.End - b.Start;
        if (one.Length < Epsilon || two.Length < Epsilon) return false;
        one *= 1.0 / one.Length;
        two *= 1.0 / two.Length;
        // Parallel in either direction within a cosine of 0.999999.
        if (Math.Abs(one.Dot(two)) < 0.999999) return false;
        var offset = b.Start - a.Start;
        // Collinear when b's Start is within 0.0001 of a's line.
        return (offset - one * offset.Dot(one)).Length <= 0.0001;
    }

    private static void Layout(List<Segment> run, Plan plan)
    {
        var span = run[0].Span;
        if (!Finite(span) || span <= 0.01)
            throw new InvalidOperationException("The hanger span must be a finite positive distance.");
        if (run.Any(s => !Finite(s.Start.X) || !Finite(s.Start.Y) || !Finite(s.Start.Z) ||
                         !Finite(s.End.X) || !Finite(s.End.Y) || !Finite(s.End.Z)))
            throw new InvalidOperationException("The selected run has unreadable endpoints.");
        var points = run.SelectMany(s => new[] { s.Start, s.End }).OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z).ToList();
        var origin = points[0];
        var axis = points[points.Count - 1] - origin;
        if (axis.Length < 1e-6)
            throw new InvalidOperationException("The selected run has no measurable length.");
        axis *= 1.0 / axis.Length;
        var pieces = run.Select(s =>
        {
            var a = (s.Start - origin).Dot(axis);
            var b = (s.End - origin).Dot(axis);
            return new { Segment = s, A = a, B = b };
        }).OrderBy(p => Math.Min(p.A, p.B)).ThenBy(p => p.Segment.Id).ToList();
        // The largest projection is the run length, since origin projects to zero.
        var length = pieces.Max(p => Math.Max(p.A, p.B));
        var allowed = new List<Interval>();
        var previousEnd = double.NegativeInfinity;
        foreach (var piece in pieces)
        {
            var a = Math.Min(piece.A, piece.B);
            var b = Math.Max(piece.A, piece.B);
            if (a < previousEnd - 1e-4)
                throw new InvalidOperationException("Connected straight pieces overlap; review the run before placing hangers.");
            previousEnd = b;
            // Keep a half-foot clear at real joints. A piece that cannot contain a terminal by
            // itself is skipped; an isolated one-point run still receives one hanger.
            if (b - a < 1.001)
            {
                if (run.Count == 1)
                    allowed.Add(new Interval((a + b) * 0.5, (a + b) * 0.5));
                continue;
            }
            allowed.Add(new Interval(a + 0.5, b - 0.5));
        }
        if (allowed.Count == 0)
            throw new InvalidOperationException("The run has no support location clear of its physical joints.");
        var unobstructed = allowed;
        allowed = WithoutObstructions(unobstructed, run, origin, axis);
        var wallObstructed = !ReferenceEquals(allowed, unobstructed);
        if (allowed.Count == 0)
            throw new InvalidOperationException("Walls or other obstructions occupy every joint-clear hanger location on the selected run.");

        // A lone short piece gets one hanger at its midpoint, measured from its Start.
        if (run.Count == 1 && length < 1.001)
        {
            plan.Offsets[run[0].Id].Add(length * 0.5);
            return;
        }

        // The end window is [0.5, half the span capped at 1.0], widened to 0.5 when the span is
        // under 1.
        const double low = 0.5;
        var high = Math.Min(1.0, span * 0.5);
        if (high < low) high = low;
        var first = Intersect(allowed, low, high);
        var last = Intersect(allowed, length - high, length - low);
        if (first.Count == 0 || last.Count == 0)
            throw new InvalidOperationException(wallObstructed
                ? "Walls or other obstructions leave no joint-clear hanger within the allowed end distance."
                : "A terminal support cannot clear the physical joint; review the selected run.");

        if (wallObstructed)
        {
            LayoutAroundObstructions(run, plan, allowed, first, last, origin, axis, length, span);
            return;
        }

        // For length 10 and span 3 this gives ceil(9 / 3) + 1 = 4 hangers, with targets 0.5, 3.5,
        // 6.5 and 9.5.
        var minimum = Math.Max(2, (int)Math.Ceiling(Math.Max(0, length - 2 * low) / span) + 1);
        if (minimum > 2000)
            throw new InvalidOperationException("This run requests more than 2,000 supports; review its span setting.");
        // Up to run.Count + 2 extra hangers are tried, since joint gaps can force more than the
        // spacing minimum.
        for (var count = minimum; count <= Math.Min(2000, minimum + run.Count + 2); count++)
        {
            var windows = new List<List<Interval>> { first };
            for (var i = 1; i < count; i++)
            {
                // Forward pass: each window holds the stations reachable from the previous window
                // by 0.01 to span and still joint-clear; the last window must also fall in the end
                // window.
                var next = Merge(windows[i - 1].Select(w => new Interval(w.Low + 0.01, w.High + span)).ToList());
                var window = Intersect(allowed, next);
                if (i == count - 1) window = Intersect(window, last);
                windows.Add(window);
                if (window.Count == 0) break;
            }
            if (windows.Count != count || windows[count - 1].Count == 0) continue;
            var values = new double[count];
            // Backward pass: each earlier station stays within span and at least 0.01 behind the
            // one after it, choosing the point nearest its evenly spaced target.
            values[count - 1] = Closest(windows[count - 1], length - low);
            for (var i = count - 2; i >= 0; i--)
            {
                var window = Intersect(windows[i], values[i + 1] - span, values[i + 1] - 0.01);
                values[i] = Closest(window, low + (length - 2 * low) * i / (count - 1));
            }
            foreach (var station in values)
            {
                var pair = pieces.FirstOrDefault(p => station >= Math.Min(p.A, p.B) + 0.5 - Epsilon &&
                                                      station <= Math.Max(p.A, p.B) - 0.5 + Epsilon);
                if (pair == null) throw new InvalidOperationException("A support station could not be assigned to a straight part.");
                plan.Offsets[pair.Segment.Id].Add(Math.Abs(station - pair.A));
            }
            // Backward selection and piece order leave offsets unsorted until here.
            foreach (var segment in run) plan.Offsets[segment.Id].Sort();
            return;
        }
        throw new InvalidOperationException("No support layout satisfies the saved maximum hanger spacing while clearing the physical joints.");
    }

    /// <summary>Obstruction mode deliberately trades absolute regular spacing for safe placements.
    /// Every accepted allocation is inside a continuous joint-clear window and the gap between its
    /// adjacent holders is capped at the saved maximum.</summary>
    private static void LayoutAroundObstructions(List<Segment> run, Plan plan, List<Interval> allowed,
        List<Interval> first, List<Interval> last, Point origin, Point axis, double length, double span)
    {
        // Only the stretch between the lowest start-terminal point and the highest end-terminal
        // point can hold hangers.
        var safeZone = Intersect(allowed, first[0].Low, last[last.Count - 1].High);
        for (var i = 1; i < safeZone.Count; i++)
        {
            var gap = safeZone[i].Low - safeZone[i - 1].High;
            // A blocked gap wider than the span can never be bridged, so the run fails before the
            // layer search.
            if (gap > span + Epsilon)
                throw new InvalidOperationException("A blocked length between clear hanger locations exceeds the saved maximum spacing.");
        }
        var layers = new List<List<Interval>> { first };
        // Each layer holds the stations reachable from the previous one; the loop stops at the
        // first layer that meets the end window, giving the fewest hangers that can reach it.
        while (layers.Count < 2000)
        {
            var next = Intersect(safeZone, Merge(layers[layers.Count - 1].Select(
                window => new Interval(window.Low + CoordinatedSeparation, window.High + span)).ToList()));
            if (next.Count == 0) break;
            layers.Add(next);
            var terminalWindow = Intersect(next, last);
            if (terminalWindow.Count == 0) continue;
            var stations = new double[layers.Count];
            var index = stations.Length - 1;
            stations[index] = Closest(terminalWindow, length - 0.5);
            for (var layer = index - 1; layer >= 0; layer--)
            {
                var window = Intersect(layers[layer], stations[layer + 1] - span, stations[layer + 1] - CoordinatedSeparation);
                // Targets are spread evenly from 0.5 to length - 0.5, as in the plain layout.
                stations[layer] = Closest(window, 0.5 + (length - 1.0) * layer / index);
            }
            foreach (var station in stations)
            {
                // The first segment in run order whose joint-clear range contains the station
                // hosts it.
                var host = run.FirstOrDefault(candidate =>
                {
                    var a = (candidate.Start - origin).Dot(axis);
                    var b = (candidate.End - origin).Dot(axis);
                    return station >= Math.Min(a, b) + 0.5 - Epsilon && station <= Math.Max(a, b) - 0.5 + Epsilon;
                });
                if (host == null) throw new InvalidOperationException("A coordinated hanger could not be assigned to a joint-clear straight part.");
                plan.Offsets[host.Id].Add(HostOffset(host, origin, axis, station));
            }
            foreach (var segment in run) plan.Offsets[segment.Id].Sort();
            return;
        }
        throw new InvalidOperationException("No hanger layout clears the obstructions within the saved spacing and end distances.");
    }

    /// <summary>
    /// Converts a run station to a distance from the segment's Start; for Start at station 4
    /// running backward, station 3 gives offset 1.
    /// </summary>
    private static double HostOffset(Segment segment, Point origin, Point axis, double station)
    {
        var vector = segment.End - segment.Start;
        var segmentStart = (segment.Start - origin).Dot(axis);
        return (station - segmentStart) / (vector.Dot(axis) / vector.Length);
    }

    /// <summary>
    /// Clips each interval to [low, high] and keeps the input order.
    /// </summary>
    private static List<Interval> Intersect(List<Interval> source, double low, double high) =>
        source.Select(v => new Interval(Math.Max(v.Low, low), Math.Min(v.High, high)))
            .Where(v => v.High >= v.Low - Epsilon).ToList();

    /// <summary>
    /// Two-pointer sweep over two ascending lists, advancing whichever interval ends first.
    /// </summary>
    private static List<Interval> Intersect(List<Interval> a, List<Interval> b)
    {
        var result = new List<Interval>();
        int i = 0, j = 0;
        while (i < a.Count && j < b.Count)
        {
            var low = Math.Max(a[i].Low, b[j].Low);
            var high = Math.Min(a[i].High, b[j].High);
            if (high >= low - Epsilon) result.Add(new Interval(low, high));
            if (a[i].High < b[j].High) i++; else j++;
        }
        return Merge(result);
    }

    private static List<Interval> Merge(List<Interval> source)
    {
        var result = new List<Interval>();
        foreach (var interval in source.OrderBy(v => v.Low))
        {
            if (result.Count == 0 || interval.Low > result[result.Count - 1].High + Epsilon)
                result.Add(interval);
            else
            {
                // Interval is a struct, so the list element is copied, widened and stored back.
                var last = result[result.Count - 1];
                last.High = Math.Max(last.High, interval.High);
                result[result.Count - 1] = last;
            }
        }
        return result;
    }

    /// <summary>
    /// Clamps the target into each interval and takes the nearest result; ties go to the lower
    /// value, so [1,2] and [4,5] with target 3 give 2.
    /// </summary>
    private static double Closest(List<Interval> intervals, double target)
    {
        // An empty window means the spacing or end-distance rules left no valid position.
        if (intervals.Count == 0) throw new InvalidOperationException("The support layout could not retain its maximum hanger spacing.");
        return intervals.Select(v => Math.Max(v.Low, Math.Min(target, v.High)))
            .OrderBy(x => Math.Abs(x - target)).ThenBy(x => x).First();
    }
}
