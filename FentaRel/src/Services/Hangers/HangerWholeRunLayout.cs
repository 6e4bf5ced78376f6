/*
 * Lays out hanger supports along straight pipe runs and records each support as an offset on the
 * piece that carries it. Segments linked as neighbours that lie on one line with the same key and
 * span are grouped by a breadth-first search into one run, which is measured as stations along a
 * shared axis. Allowed intervals are then cut to keep clear of joints and exclusions. Elbows turn
 * run ends into required or anchored end rules. Each run is laid out by chaining reachable layers
 * of stations between fixed supports. Optional lining up moves supports onto marks of parallel
 * runs, and Build compares that result with a layout made without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Places supports over every accepted straight run. Each piece keeps its own measured
    /// span. Connected accepted runs are supported as one across their pieces, while physical
    /// joints and obstructions keep supports clear. Context-only pieces may carry a nearby
    /// support; pipe that is not accepted never holds a hanger.
    /// </summary>
    internal static class HangerWholeRunLayout
    {
        /// <summary>
        /// Tolerance for interval ends and station comparisons; intervals whose High falls below
        /// Low by no more than this still count as non-empty.
        /// </summary>
        private const double Epsilon = 1e-7;
        /// <summary>
        /// Minimum distance a support keeps from either end of its piece, where the physical joints
        /// sit.
        /// </summary>
        internal const double JointClear = 0.5;
        /// <summary>
        /// A piece shorter than this cannot hold an interval clear of both joints; with JointClear
        /// 0.5 the limit is 1.001.
        /// </summary>
        private const double ShortPiece = JointClear * 2.0 + 1e-3;
        /// <summary>
        /// Minimum gap kept between a new support and the fixed support or earlier new support
        /// beside it.
        /// </summary>
        private const double Separation = 0.0101;
        private const double RequiredSlack = 0.5;

        /// <summary>
        /// Free ends use a window of distances from the run end; Required ends need a support at
        /// Station beside an elbow; Anchored ends count a support Beyond past the run end as the
        /// first one.
        /// </summary>
        internal enum EndKind { Free, Required, Anchored }

        internal enum ElbowSupport
        {
            /// <summary>
            /// Off adds no elbow arms, so every end stays Free.
            /// </summary>
            Off,
            /// <summary>One arm of each elbow carries the support beside it; the other arms follow from it.</summary>
            OneArm,
            /// <summary>Both arms carry a support beside the elbow, unless no clear position exists.</summary>
            BothArms
        }

        private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        private static bool Finite(HangerRunLayout.Point p) { return Finite(p.X) && Finite(p.Y) && Finite(p.Z); }

        /// <summary>
        /// Settings for one layout pass; Build copies them with changed alignment fields for its
        /// comparison passes.
        /// </summary>
        internal sealed class Options
        {
            /// <summary>
            /// Default elbow handling.
            /// </summary>
            internal ElbowSupport Elbows = ElbowSupport.OneArm;
            internal bool Even;
            /// <summary>
            /// Target distance of the support beside an elbow; AssignEndRules raises it to at least
            /// JointClear and uses 1.0 when it is not finite.
            /// </summary>
            internal double FittingDistance = 1.0;
            /// <summary>
            /// When positive, a free end allows supports up to the smaller of this and the span;
            /// otherwise up to half the span.
            /// </summary>
            internal double MaxEndOverhang;
            /// <summary>
            /// Elbow id mapped to the distance of a support held beyond the selection; it serves as
            /// the holder station when no arm has a retained support.
            /// </summary>
            internal IDictionary<long, double> ElbowsHeldOutside;
            /// <summary>
            /// The distance within which supports that would otherwise sit askew of one another line up
            /// in a straight line. Zero leaves every support where its spacing places it.
            /// </summary>
            internal double AlignTolerance;
            /// <summary>
            /// Largest sideways distance at which a mark on a parallel run counts; non-finite or
            /// non-positive values fall back to 10.
            /// </summary>
            internal double AlignReach = 10.0;
            /// <summary>
            /// Extra marks that lining up may match besides the runs being laid out.
            /// </summary>
            internal IList<Mark> AlignOutside;
            /// <summary>
            /// When false, LineUpElbowHangers is skipped and only chained supports are lined up.
            /// </summary>
            internal bool AlignElbowHangers = true;
        }

        /// <summary>
        /// A support position and the direction of the pipe through it, matched only against runs
        /// whose axis is parallel to it.
        /// </summary>
        internal struct Mark
        {
            internal HangerRunLayout.Point At;
            internal HangerRunLayout.Point Axis;
            internal Mark(HangerRunLayout.Point at, HangerRunLayout.Point axis) { At = at; Axis = axis; }
        }

        /// <summary>
        /// End condition of a run. Low, High, Target and Beyond are distances measured inward from
        /// that end, while Station is an absolute station on the run and stays NaN until a required
        /// position is chosen.
        /// </summary>
        internal sealed class EndRule
        {
            internal EndKind Kind;
            internal double Station = double.NaN;
            /// <summary>
            /// Id of the elbow at this end; zero means no elbow, and such an end gets no arm.
            /// </summary>
            internal long Elbow;
            internal double Low;
            internal double High;
            internal double Target;
            /// <summary>
            /// For an anchored end, the distance past the run end to the holding support.
            /// </summary>
            internal double Beyond;
        }

        /// <summary>
        /// One segment projected onto its run's axis.
        /// </summary>
        internal sealed class Piece
        {
            internal long Id;
            /// <summary>
            /// A and B are the stations of the segment's Start and End; B is below A when the
            /// segment points against the run axis.
            /// </summary>
            internal double A;
            internal double B;
            internal bool ContextOnly;
            /// <summary>
            /// Ranges measured from the segment's Start along the segment, where no support may
            /// sit.
            /// </summary>
            internal List<(double Low, double High)> Exclusions;
            internal double Low { get { return Math.Min(A, B); } }
            internal double High { get { return Math.Max(A, B); } }
        }

        /// <summary>
        /// One supported line of pieces. Stations run from 0 at Origin to Length along the unit
        /// Axis.
        /// </summary>
        internal sealed class Run
        {
            internal HangerRunLayout.Point Origin;
            internal HangerRunLayout.Point Axis;
            internal double Length;
            internal double Span;
            internal bool Even;
            internal List<Piece> Pieces = new List<Piece>();
            internal List<long> Placeable = new List<long>();
            /// <summary>
            /// Stations of retained supports, sorted, with near-duplicates dropped.
            /// </summary>
            internal List<double> Existing = new List<double>();
            internal EndRule Start;
            internal EndRule End;
            /// <summary>
            /// Sorted, non-overlapping station intervals where a new support may sit.
            /// </summary>
            internal List<Interval> Allowed;
            /// <summary>
            /// Stations on this run that face supports of parallel runs; lining up moves chained
            /// supports onto them.
            /// </summary>
            internal List<double> Beside;
            internal double AlignTolerance;
            /// <summary>
            /// Planned holds new stations on accepted pieces and Virtual holds new stations on
            /// context-only pieces; both are kept sorted by Assign.
            /// </summary>
            internal List<double> Planned = new List<double>();
            internal List<double> Virtual = new List<double>();
        }

        /// <summary>
        /// Closed station interval; after intersection High may sit up to Epsilon below Low.
        /// </summary>
        internal struct Interval
        {
            internal double Low;
            internal double High;
            internal Interval(double low, double high) { Low = low; High = high; }
        }

        internal static HangerRunLayout.Plan Build(IEnumerable<HangerRunLayout.Segment> source,
            IDictionary<long, List<HangerRunLayout.Point>> retained, Options options)
        {
            // Lining up is kept only when it costs no failures and no extra supports against a
            // layout without it; otherwise it is tried again without lining up the elbow hangers,
            // and the layout without lining up is the fallback.
            Options Copy(double tolerance, bool elbowHangers) => new Options
            {
                Elbows = options.Elbows, Even = options.Even, FittingDistance = options.FittingDistance,
                MaxEndOverhang = options.MaxEndOverhang, ElbowsHeldOutside = options.ElbowsHeldOutside,
                AlignTolerance = tolerance, AlignReach = options.AlignReach, AlignOutside = options.AlignOutside,
                AlignElbowHangers = elbowHangers
            };
            // Counts every new support, including positions on context-only pipe, so the passes
            // compare total supports.
            int Hangers(HangerRunLayout.Plan p) =>
                p.Offsets.Values.Sum(list => list.Count) + p.Virtual.Values.Sum(list => list.Count);

            if (options == null) options = new Options();
            // Materialised once, because up to three passes read the segments.
            IList<HangerRunLayout.Segment> items = source as IList<HangerRunLayout.Segment> ?? source.ToList();
            var plan = BuildOnce(items, retained, options);
            // Without a positive finite tolerance nothing was lined up, and the first pass is the
            // answer.
            if (!Finite(options.AlignTolerance) || options.AlignTolerance <= 0.0) return plan;

            // Baseline with no lining up at all, against which the aligned results are judged.
            var baseline = BuildOnce(items, retained, Copy(0.0, false));
            // The full lining up is kept when it adds neither failures nor supports compared with
            // the baseline.
            if (plan.Failures.Count <= baseline.Failures.Count && Hangers(plan) <= Hangers(baseline)) return plan;

            // Second try keeps chained supports lined up but leaves elbow supports at their own
            // positions.
            var aligned = BuildOnce(items, retained, Copy(options.AlignTolerance, false));
            if (aligned.Failures.Count > baseline.Failures.Count || Hangers(aligned) > Hangers(baseline))
                return baseline;
            return aligned;
        }

        private static HangerRunLayout.Plan BuildOnce(IList<HangerRunLayout.Segment> source,
            IDictionary<long, List<HangerRunLayout.Point>> retained, Options options)
        {
            // Each call starts from an empty plan, so the passes in Build do not affect one
            // another.
            var plan = new HangerRunLayout.Plan { WholeRun = true };
            // Sorting by id makes the search order, and with it run order and the notes,
            // repeatable; ToDictionary throws on a repeated id.
            var segments = source.OrderBy(s => s.Id).ToDictionary(s => s.Id);
            var runs = new List<Run>();
            var seen = new HashSet<long>();

            // Breadth-first search from each segment not yet reached collects one connected run.
            foreach (var segment in segments.Values)
            {
                if (!seen.Add(segment.Id)) continue;
                var component = new List<HangerRunLayout.Segment>();
                var queue = new Queue<HangerRunLayout.Segment>();
                queue.Enqueue(segment);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    component.Add(current);
                    // Neighbour ids that are not in the input, such as links to pipe outside it,
                    // fail the lookup and are skipped.
                    foreach (long id in new[] { current.StartNeighbour, current.EndNeighbour })
                    {
                        HangerRunLayout.Segment neighbour;
                        // Compatible also needs the neighbour to name the current segment as its
                        // own neighbour, so a one-sided link does not join two pieces.
                        if (segments.TryGetValue(id, out neighbour) && Compatible(current, neighbour) && seen.Add(neighbour.Id))
                            queue.Enqueue(neighbour);
                    }
                }
                // One list instance is shared by every accepted member's RunMembers entry.
                var placeable = component.Where(m => !m.ContextOnly).Select(m => m.Id).OrderBy(id => id).ToList();
                // Unaccepted pipe is context only: it is not part of the model and
                // never holds a hanger.
                foreach (var member in component)
                    if (member.ContextOnly)
                    {
                        plan.Virtual[member.Id] = new List<double>();
                    }
                    else
                    {
                        plan.Offsets[member.Id] = new List<double>();
                        plan.RunMembers[member.Id] = placeable;
                    }

                // A run made only of context pieces gets empty lists but no layout.
                if (placeable.Count == 0) continue;
                try
                {
                    var run = Measure(component, retained);
                    run.Placeable = placeable;
                    run.Even = options.Even;
                    // Needs the segment lookup only for its signature; the intervals come from the
                    // measured pieces.
                    run.Allowed = AllowedStations(run, segments);
                    runs.Add(run);
                    foreach (var id in placeable) plan.WholeRuns[id] = run;
                }
                catch (InvalidOperationException ex)
                {
                    foreach (var id in placeable) plan.Failures[id] = ex.Message;
                }
            }

            // End rules need every run first, since arms of one elbow can belong to different
            // runs.
            AssignEndRules(runs, segments, options, plan);
            bool align = Finite(options.AlignTolerance) && options.AlignTolerance > 0.0;
            // Runs laid out so far; in this first pass a run lines up only with supports already
            // planned on earlier runs and with retained supports of all runs.
            var settled = new List<Run>();
            foreach (var run in runs)
            {
                if (align)
                {
                    run.AlignTolerance = options.AlignTolerance;
                    run.Beside = BesideStations(run, runs, settled, null, options);
                }
                // Added before its own layout; BesideStations skips the run itself.
                settled.Add(run);
                // A run that cannot be laid out fails only its own pieces; other runs keep
                // their layouts.
                try { Layout(run, plan); }
                catch (InvalidOperationException ex)
                {
                    foreach (var id in run.Placeable)
                    {
                        plan.Offsets[id].Clear();
                        plan.Failures[id] = ex.Message;
                    }
                    // Context pieces of the failed run lose their positions too, so the note below
                    // does not count them.
                    foreach (var virtualPiece in run.Pieces.Where(p => p.ContextOnly))
                        plan.Virtual[virtualPiece.Id].Clear();
                    // Cleared so later runs do not line up with supports that were dropped.
                    run.Planned.Clear();
                    run.Virtual.Clear();
                }
            }

            // Second pass: every run has now been laid out once, so each run can see the planned
            // supports of all the others, including later ones.
            if (align && runs.Count > 1)
            {
                foreach (var run in runs)
                {
                    // Failed runs keep their failure and are not tried again.
                    if (run.Placeable.Any(plan.Failures.ContainsKey)) continue;
                    var beside = BesideStations(run, runs, runs, null, options);
                    // Nothing new to line up with, so the current layout stands.
                    if (SameStations(beside, run.Beside)) continue;
                    // Saved before clearing, so a failed relayout can restore the first result.
                    var kept = Keep(run, plan);
                    run.Beside = beside;
                    try { Empty(run, plan); Layout(run, plan); }
                    catch (InvalidOperationException) { PutBack(run, plan, kept); }
                }
            }

            // Positions on context-only pipe are reported in a note rather than placed.
            int notHeld = runs.Sum(run => run.Virtual.Count);
            if (notHeld > 0)
                plan.Notes.Add(notHeld == 1 ? "1 hanger position of this run falls on connected pipe outside the selection. Select that pipe as well to place it."
                    : notHeld + " hanger positions of these runs fall on connected pipe outside the selection. Select that pipe as well to place them.");
            return plan;
        }

        // The layout of a run kept before it is laid out again, so a failed attempt can be put back.
        private sealed class KeptLayout
        {
            internal readonly Dictionary<long, List<double>> Stations = new Dictionary<long, List<double>>();
            internal readonly Dictionary<long, HangerRunLayout.RecoveryLimits> Recovery = new Dictionary<long, HangerRunLayout.RecoveryLimits>();
            internal List<double> Planned;
            internal List<double> Virtual;
            internal List<double> Beside;
        }

        /// <summary>
        /// Copies the current stations of each piece and its recovery limits; Beside is kept as the
        /// same list reference, since it is replaced, not changed.
        /// </summary>
        private static KeptLayout Keep(Run run, HangerRunLayout.Plan plan)
        {
            var kept = new KeptLayout { Planned = new List<double>(run.Planned), Virtual = new List<double>(run.Virtual), Beside = run.Beside };
            foreach (var piece in run.Pieces)
            {
                kept.Stations[piece.Id] = new List<double>(piece.ContextOnly ? plan.Virtual[piece.Id] : plan.Offsets[piece.Id]);
                HangerRunLayout.RecoveryLimits limits;
                if (plan.RecoveryByHost.TryGetValue(piece.Id, out limits)) kept.Recovery[piece.Id] = limits;
            }
            return kept;
        }

        /// <summary>
        /// Clears the stations of the run in the plan and in the run; recovery limits stay until
        /// the next Assign overwrites them.
        /// </summary>
        private static void Empty(Run run, HangerRunLayout.Plan plan)
        {
            foreach (var piece in run.Pieces) (piece.ContextOnly ? plan.Virtual[piece.Id] : plan.Offsets[piece.Id]).Clear();
            run.Planned.Clear();
            run.Virtual.Clear();
        }

        /// <summary>
        /// Empties the run first so the restored stations are not added to a partial relayout.
        /// </summary>
        private static void PutBack(Run run, HangerRunLayout.Plan plan, KeptLayout kept)
        {
            Empty(run, plan);
            foreach (var piece in run.Pieces)
            {
                (piece.ContextOnly ? plan.Virtual[piece.Id] : plan.Offsets[piece.Id]).AddRange(kept.Stations[piece.Id]);
                HangerRunLayout.RecoveryLimits limits;
                if (kept.Recovery.TryGetValue(piece.Id, out limits)) plan.RecoveryByHost[piece.Id] = limits;
            }
            run.Planned.AddRange(kept.Planned);
            run.Virtual.AddRange(kept.Virtual);
            run.Beside = kept.Beside;
        }

        /// <summary>
        /// Compares two sorted station lists within 1e-6; a null list counts the same as an empty
        /// one.
        /// </summary>
        private static bool SameStations(List<double> a, List<double> b)
        {
            if (a == null || b == null) return (a == null || a.Count == 0) && (b == null || b.Count == 0);
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (Math.Abs(a[i] - b[i]) > 1e-6) return false;
            return true;
        }

        private static bool Compatible(HangerRunLayout.Segment a, HangerRunLayout.Segment b)
        {
            // Geometry only: neighbouring pieces with the same key and span that lie on the
            // same straight line are supported as one.
            if (a.Key != b.Key || Math.Abs(a.Span - b.Span) > Epsilon || (b.StartNeighbour != a.Id && b.EndNeighbour != a.Id)) return false;
            var da = a.End - a.Start; var db = b.End - b.Start;
            // A zero-length segment has no direction and is never joined.
            if (da.Length < Epsilon || db.Length < Epsilon) return false;
            da *= 1.0 / da.Length; db *= 1.0 / db.Length;
            // Directions may point either way, but their cosine must be within 1e-6 of one.
            if (Math.Abs(da.Dot(db)) < 0.999999) return false;
            var offset = b.Start - a.Start;
            // Part of the gap between the two starts that lies across a's direction; more than
            // 1e-4 means parallel but offset lines.
            var lateral = offset - da * offset.Dot(da);
            return lateral.Length <= 1e-4;
        }

        private static Run Measure(List<HangerRunLayout.Segment> members, IDictionary<long, List<HangerRunLayout.Point>> retained)
        {
            // The first member's span stands for the run; Compatible only joins pieces whose spans
            // agree within Epsilon.
            double span = members[0].Span;
            // A hanger span too small to measure is unreadable model data; failing here
            // stops only this run's pieces.
            if (!Finite(span) || span <= 0.01) throw new InvalidOperationException("The hanger span must be a finite positive distance.");
            if (members.Any(s => !Finite(s.Start) || !Finite(s.End))) throw new InvalidOperationException("The selected run has unreadable endpoints.");
            // For points on one line, ordering by X, then Y, then Z follows their order along the
            // line, so the first and last points are the two extreme ends.
            var points = members.SelectMany(s => new[] { s.Start, s.End }).OrderBy(p => p.X).ThenBy(p => p.Y).ThenBy(p => p.Z).ToList();
            var origin = points[0];
            var axis = points[points.Count - 1] - origin;
            double length = axis.Length;
            if (!Finite(length) || length < 1e-6) throw new InvalidOperationException("The selected run has no measurable length.");
            axis *= 1.0 / length;
            var result = new Run { Origin = origin, Axis = axis, Length = length, Span = span };
            // Pieces are ordered by their lower station, so Pieces[0] lies at the start of the
            // run.
            result.Pieces = members.Select(s => new Piece
            {
                Id = s.Id,
                A = (s.Start - origin).Dot(axis),
                B = (s.End - origin).Dot(axis),
                ContextOnly = s.ContextOnly,
                Exclusions = s.Exclusions
            }).OrderBy(p => p.Low).ThenBy(p => p.Id).ToList();
            // Pieces may touch or leave gaps, but a piece that starts more than 1e-4 before the
            // previous one ends is an overlap.
            double cursor = double.NegativeInfinity;
            foreach (var piece in result.Pieces)
            {
                if (!Finite(piece.A) || !Finite(piece.B) || piece.Low < cursor - 1e-4)
                    throw new InvalidOperationException("Connected straight pieces overlap; review the run before placing hangers.");
                cursor = piece.High;
            }

            if (retained != null)
                foreach (var member in members)
                {
                    List<HangerRunLayout.Point> marks;
                    if (!retained.TryGetValue(member.Id, out marks) || marks == null) continue;
                    foreach (var mark in marks)
                    {
                        // Retained supports are projected onto the axis; marks more than 0.001
                        // beyond either end are ignored and the rest are clamped into 0..Length.
                        double station = (mark - origin).Dot(axis);
                        if (!Finite(station) || station < -0.001 || station > length + 0.001) continue;
                        station = Math.Max(0.0, Math.Min(length, station));
                        // A mark within 0.01 of one already kept is taken as the same support.
                        if (!result.Existing.Any(e => Math.Abs(e - station) <= 0.01)) result.Existing.Add(station);
                    }
                }
            result.Existing.Sort();
            return result;
        }

        private static List<Interval> AllowedStations(Run run, Dictionary<long, HangerRunLayout.Segment> segments)
        {
            var allowed = new List<Interval>();
            // Only a run made of one piece may fall back to its midpoint.
            bool singlePiece = run.Pieces.Count == 1;
            foreach (var piece in run.Pieces)
            {
                if (piece.High - piece.Low < ShortPiece)
                {
                    // A piece too short to clear both of its joints is held at its middle,
                    // only when it is the whole run.
                    if (singlePiece) allowed.Add(new Interval((piece.Low + piece.High) * 0.5, (piece.Low + piece.High) * 0.5));
                    continue;
                }
                // A piece from station 2 to 6 allows 2.5 to 5.5, so each joint between pieces
                // leaves a 1.0 gap with no support.
                allowed.Add(new Interval(piece.Low + JointClear, piece.High - JointClear));
            }

            if (allowed.Count == 0) throw new InvalidOperationException("The run has no support location clear of its physical joints.");

            var blocked = new List<Interval>();
            foreach (var piece in run.Pieces)
            {
                if (piece.Exclusions == null) continue;
                // Exclusions are measured along the segment from A, so they are clipped to the
                // piece length and then mapped to stations in the segment's direction.
                double end = piece.High - piece.Low;
                double direction = piece.B >= piece.A ? 1.0 : -1.0;
                foreach (var exclusion in piece.Exclusions)
                {
                    if (!Finite(exclusion.Low) || !Finite(exclusion.High) || exclusion.Low > exclusion.High)
                        throw new InvalidOperationException("A hanger exclusion has unreadable limits. Review the selected run.");
                    double low = Math.Max(0.0, exclusion.Low);
                    double high = Math.Min(end, exclusion.High);
                    if (low > high) continue;
                    double a = piece.A + direction * low;
                    double b = piece.A + direction * high;
                    // Example: A 6, B 2 and exclusion 1 to 2 give stations 5 and 4, blocking
                    // 3.9999 to 5.0001.
                    blocked.Add(new Interval(Math.Min(a, b) - 1e-4, Math.Max(a, b) + 1e-4));
                }
            }
            if (blocked.Count > 0)
            {
                // Subtract needs the blocked ranges sorted and merged.
                allowed = Subtract(allowed, Merge(blocked));
                if (allowed.Count == 0) throw new InvalidOperationException("Walls or other obstructions occupy every joint-clear hanger location on the selected run.");
            }
            return allowed;
        }

        private static EndRule FreeEnd(Run run, Options options, long elbow)
        {
            // Span 3 with no overhang limit allows up to 1.5; an overhang limit of 5 is capped at
            // the span, 3.
            double limit = options.MaxEndOverhang > 0.0 ? Math.Min(options.MaxEndOverhang, run.Span) : run.Span * 0.5;
            // High is at least JointClear, so the window never lies inside the joint clearance.
            return new EndRule { Kind = EndKind.Free, Elbow = elbow, Low = JointClear, High = Math.Max(JointClear, limit) };
        }

        /// <summary>
        /// One run end that meets an elbow.
        /// </summary>
        private sealed class Arm
        {
            internal Run Run;
            internal bool AtStart;
            /// <summary>
            /// Path is the distance from this run end to the elbow, cleaned to zero when
            /// unreadable.
            /// </summary>
            internal double Path;
            internal EndRule Rule;
            /// <summary>
            /// Distance from this end to a retained support within the near limit, or NaN when
            /// there is none.
            /// </summary>
            internal double HeldAt = double.NaN;
            internal bool TerminalPlaceable;
            internal long TerminalId;
        }

        private static void AssignEndRules(List<Run> runs, Dictionary<long, HangerRunLayout.Segment> segments, Options options, HangerRunLayout.Plan plan)
        {
            // FittingDistance 0.3 becomes 0.5 and a non-finite value becomes 1.0.
            double distance = Math.Max(JointClear, Finite(options.FittingDistance) ? options.FittingDistance : 1.0);
            // A retained support within one joint clearance past the ordinary distance holds
            // that end of the run.
            double nearLimit = distance + JointClear;
            var arms = new Dictionary<long, List<Arm>>();
            foreach (var run in runs)
            {
                var end = run.Pieces[0];
                // The last piece is the one reaching the highest station; ties go to the lowest
                // id.
                var last = run.Pieces.OrderByDescending(p => p.High).ThenBy(p => p.Id).First();
                var startSegment = segments[end.Id]; var endSegment = segments[last.Id];
                // When the first piece runs along the axis, its segment Start lies at the run
                // start, so the start elbow is the segment's StartElbow; likewise the last piece's
                // End lies at the run end when it runs forward.
                bool atEnd = end.A <= end.B; bool referenceIsA = last.A <= last.B;
                long startElbow = atEnd ? startSegment.StartElbow : startSegment.EndElbow;
                double startPath = atEnd ? startSegment.StartElbowPath : startSegment.EndElbowPath;
                long endElbow = referenceIsA ? endSegment.EndElbow : endSegment.StartElbow;
                double endPath = referenceIsA ? endSegment.EndElbowPath : endSegment.StartElbowPath;
                // Every end starts Free; the elbow handling below may make it Required or
                // Anchored.
                run.Start = FreeEnd(run, options, startElbow);
                run.End = FreeEnd(run, options, endElbow);
                if (options.Elbows == ElbowSupport.Off) continue;
                // Existing is sorted, so this takes the retained support nearest the start that
                // lies within the near limit.
                if (startElbow != 0) Add(arms, startElbow, new Arm { Run = run, AtStart = true, Path = Clean(startPath), TerminalPlaceable = !end.ContextOnly, TerminalId = end.Id, Rule = run.Start, HeldAt = run.Existing.Where(e => e <= nearLimit + 1e-6).Select(e => (double?)e).FirstOrDefault() ?? double.NaN });
                // LastOrDefault takes the retained support nearest the end; with Length 10, a
                // station at 9.2 and near limit 1.5, HeldAt is 0.8.
                if (endElbow != 0) Add(arms, endElbow, new Arm { Run = run, AtStart = false, Path = Clean(endPath), TerminalPlaceable = !last.ContextOnly, TerminalId = last.Id, Rule = run.End, HeldAt = run.Existing.Where(e => run.Length - e <= nearLimit + 1e-6).Select(e => (double?)(run.Length - e)).LastOrDefault() ?? double.NaN });
            }

            // An arm already held by a retained support keeps it. Otherwise one arm is chosen to
            // carry the support beside the elbow, and the other arms follow from it.
            var beside = new List<(long Elbow, List<Arm> All, Arm Selected, double Held)>();
            // Elbows are handled in id order, so the choices and notes are repeatable.
            foreach (var group in arms.OrderBy(e => e.Key))
            {
                var elbowArms = group.Value;
                foreach (var arm in elbowArms)
                    if (!double.IsNaN(arm.HeldAt)) arm.Rule.High = Math.Max(arm.Rule.High, arm.HeldAt);
                if (options.Elbows == ElbowSupport.BothArms)
                {
                    // Every arm without a retained support tries for its own required support;
                    // BothArms records no holder and makes no follower.
                    foreach (var arm in elbowArms)
                        if (double.IsNaN(arm.HeldAt) && !Require(arm, distance) && arm.Run.Length >= ShortPiece)
                            plan.Notes.Add("No clear position was found for the hanger beside an elbow; that end follows the ordinary end distance.");
                    continue;
                }
                double held = double.NaN;
                double outside;
                // A negative or non-finite outside distance is ignored.
                if (options.ElbowsHeldOutside != null && options.ElbowsHeldOutside.TryGetValue(group.Key, out outside) && Finite(outside) && outside >= 0.0) held = outside;
                // A retained support closest to the elbow makes its arm the holder, with ties
                // going to the lower terminal id.
                var selected = elbowArms.Where(a => !double.IsNaN(a.HeldAt))
                    .OrderBy(a => a.HeldAt).ThenBy(a => a.TerminalId).FirstOrDefault();
                if (selected == null && double.IsNaN(held))
                {
                    // Arms on accepted pipe come first, then longer runs, then lower ids; Require
                    // runs on each in turn and changes only the first arm it succeeds for.
                    selected = elbowArms.OrderByDescending(a => a.TerminalPlaceable).ThenByDescending(a => a.Run.Length)
                        .ThenBy(a => a.TerminalId).FirstOrDefault(candidate => Require(candidate, distance));
                    if (selected == null)
                    {
                        if (elbowArms.Any(arm => arm.Run.Length >= ShortPiece))
                            plan.Notes.Add("No clear position was found for the hanger beside an elbow; both arms follow the ordinary end distance.");
                        continue;
                    }
                }
                // Selected stays null when only a support held outside the selection holds the
                // elbow.
                beside.Add((group.Key, elbowArms, selected, held));
            }

            foreach (var run in runs)
                if (run.Start.Kind == EndKind.Required && run.End.Kind == EndKind.Required)
                {
                    // A run with required supports at both ends tries one support inside both
                    // windows; the end window is converted to stations as Length minus its
                    // distances.
                    var common = Intersect(Intersect(run.Allowed, run.Start.Low, run.Start.High), run.Length - run.End.High, run.Length - run.End.Low);
                    // With Length 2 and both windows 0.5 to 1.5, the common range is 0.5 to 1.5
                    // and the shared station is 1.0.
                    if (common.Count > 0) run.Start.Station = run.End.Station = Closest(common, run.Length * 0.5);
                }
            // The elbow holders are lined up before the follower rules are settled.
            if (Finite(options.AlignTolerance) && options.AlignTolerance > 0.0 && options.AlignElbowHangers)
                LineUpElbowHangers(runs, options, distance);

            foreach (var (elbow, elbowArms, selected, held) in beside)
            {
                // The holder's distance from its own end: an outside hold as given, a required
                // station converted when the arm sits at the run end, or else the retained
                // support's distance.
                double station = selected == null ? held : selected.Rule.Kind == EndKind.Required ? (selected.AtStart ? selected.Rule.Station : selected.Run.Length - selected.Rule.Station) : selected.HeldAt;
                // Holder id is zero when the support is held outside the selection.
                plan.ElbowHolders[elbow] = (selected == null ? 0L : selected.TerminalId, station);
                foreach (var arm in elbowArms)
                {
                    if (ReferenceEquals(arm, selected)) continue;
                    // This arm's path to the elbow plus the holder's distance from its end; Path
                    // 0.3 and a holder at 1.0 give 1.3.
                    double reach = arm.Path + station;
                    // A follower whose reach to the holder exceeds its span less the joint
                    // clearance follows the ordinary end distance instead.
                    if (reach > arm.Run.Span - JointClear + 1e-6) continue;
                    // With span 3 the limit is 2.5, so a reach of 1.3 anchors this end and Layout
                    // counts a support 1.3 past it.
                    arm.Rule.Kind = EndKind.Anchored;
                    arm.Rule.Beyond = reach;
                }
            }
        }

        /// <summary>
        /// Collects stations on this run that face supports of parallel runs: retained supports of
        /// every other run, planned supports of runs in laidOut, the settled elbow stations and the
        /// outside marks.
        /// </summary>
        private static List<double> BesideStations(Run run, List<Run> runs, List<Run> laidOut, List<KeyValuePair<Run, double>> settled, Options options)
        {
            var found = new List<double>();
            double reach = Finite(options.AlignReach) && options.AlignReach > 0.0 ? options.AlignReach : 10.0;
            Action<HangerRunLayout.Point, HangerRunLayout.Point> take = (at, axis) =>
            {
                if (!Finite(at) || !Finite(axis)) return;
                double length = axis.Length;
                // The mark's axis must be parallel to the run within a cosine of 0.9999, in either
                // direction.
                if (length < Epsilon || Math.Abs(axis.Dot(run.Axis)) / length < 0.9999) return;
                var offset = at - run.Origin;
                double along = offset.Dot(run.Axis);
                // The foot of the mark must fall on the run, within 1e-6 of its ends.
                if (along < -1e-6 || along > run.Length + 1e-6) return;
                double between = (offset - run.Axis * along).Length;
                // Marks less than 0.001 aside lie on this run's own line and are skipped; marks
                // farther than the reach are too far to line up with.
                if (between < 0.001 || between > reach) return;
                found.Add(Math.Max(0.0, Math.Min(run.Length, along)));
            };
            foreach (var current in runs)
            {
                if (ReferenceEquals(current, run)) continue;
                foreach (double s in current.Existing) take(PointAt(current, s), current.Axis);
            }
            if (laidOut != null)
                foreach (var current in laidOut)
                {
                    if (ReferenceEquals(current, run)) continue;
                    foreach (double s in current.Planned) take(PointAt(current, s), current.Axis);
                }
            if (settled != null)
                foreach (var argument in settled)
                    if (!ReferenceEquals(argument.Key, run)) take(PointAt(argument.Key, argument.Value), argument.Key.Axis);
            if (options.AlignOutside != null)
                foreach (var mark in options.AlignOutside) take(mark.At, mark.Axis);

            found.Sort();
            // Two matching points at the same place are a single line to run it to.
            var distinct = new List<double>();
            foreach (double s in found)
                if (distinct.Count == 0 || s - distinct[distinct.Count - 1] > 1e-6) distinct.Add(s);
            return distinct;
        }

        /// <summary>
        /// Point at a given station on the given run's axis.
        /// </summary>
        internal static HangerRunLayout.Point PointAt(Run other, double station)
        {
            return new HangerRunLayout.Point(other.Origin.X + other.Axis.X * station, other.Origin.Y + other.Axis.Y * station, other.Origin.Z + other.Axis.Z * station);
        }

        // Moves each required support beside an elbow onto the nearest mark of a parallel run
        // within the tolerance, as long as that mark is a clear spot near the ordinary distance.
        private static void LineUpElbowHangers(List<Run> runs, Options options, double distance)
        {
            double tolerance = options.AlignTolerance;
            var settled = new List<KeyValuePair<Run, double>>();
            foreach (var run in runs)
            {
                // True when one shared station serves both required ends; that support is not
                // moved.
                bool bothEndsRequired = run.Start.Kind == EndKind.Required && run.End.Kind == EndKind.Required
                    && Finite(run.Start.Station) && Math.Abs(run.Start.Station - run.End.Station) <= Epsilon;
                foreach (var end in new[] { run.Start, run.End })
                {
                    if (end.Kind != EndKind.Required || !Finite(end.Station)) continue;
                    bool atStart = ReferenceEquals(end, run.Start);
                    // A single support shared by both ends stays where it is.
                    if (!bothEndsRequired)
                    {
                        // A mark is accepted only between distance less the tolerance and distance
                        // plus the larger of JointClear and the tolerance; distance 1 with
                        // tolerance 0.2 gives 0.8 to 1.5 from the end.
                        double low = Math.Max(JointClear, distance - tolerance);
                        double high = distance + Math.Max(JointClear, tolerance);
                        var common = atStart ? Intersect(run.Allowed, low, high)
                            : Intersect(run.Allowed, run.Length - high, run.Length - low);
                        // The moved support also stays at least Separation on its own side of the
                        // other end's required support.
                        var other = atStart ? run.End : run.Start;
                        if (other.Kind == EndKind.Required && Finite(other.Station))
                            common = atStart ? Intersect(common, double.NegativeInfinity, other.Station - Separation)
                                : Intersect(common, other.Station + Separation, double.PositiveInfinity);

                        double shared = double.NaN;
                        // No planned supports exist yet, so marks come from retained supports,
                        // outside marks and the elbow stations already settled in this loop.
                        foreach (double mark in BesideStations(run, runs, null, settled, options))
                        {
                            double differ = Math.Abs(mark - end.Station);
                            if (differ > tolerance + Epsilon || !common.Any(v => mark >= v.Low - Epsilon && mark <= v.High + Epsilon)) continue;
                            // Keeps the nearest mark; with sorted marks a tie keeps the lower one.
                            if (double.IsNaN(shared) || differ < Math.Abs(shared - end.Station) - Epsilon) shared = mark;
                        }
                        if (!double.IsNaN(shared) && Math.Abs(shared - end.Station) > Epsilon)
                        {
                            end.Station = shared;
                            // Low and High are distances from the end, so the new station is
                            // converted and the window widened to hold it.
                            double column = atStart ? shared : run.Length - shared;
                            end.Low = Math.Min(end.Low, column);
                            end.High = Math.Max(end.High, column);
                        }
                    }
                    // A shared station is recorded once, from the start end.
                    if (!bothEndsRequired || atStart) settled.Add(new KeyValuePair<Run, double>(run, end.Station));
                }
            }
        }

        // Moves each target onto the nearest unused mark within the tolerance, closest pairs
        // first, then pushes later targets apart so each stays clear of the previous one.
        private static void LineUp(double[] targets, List<double> beside, double tolerance)
        {
            // Targets must be in ascending order for the spacing pass below.
            if (beside == null || beside.Count == 0 || !Finite(tolerance) || tolerance <= 0.0) return;
            var pairs = new List<(double Differ, int Target, int Mark)>();
            for (int t = 0; t < targets.Length; t++)
                for (int m = 0; m < beside.Count; m++)
                {
                    double differ = Math.Abs(beside[m] - targets[t]);
                    // Every target and mark within the tolerance forms a candidate pair.
                    if (differ <= tolerance + Epsilon) pairs.Add((differ, t, m));
                }
            if (pairs.Count == 0) return;
            // Smallest difference first, then lower target index, then lower mark index, so ties
            // are settled the same way every time.
            pairs.Sort((a, b) => Math.Abs(a.Differ - b.Differ) > 1e-9 ? a.Differ.CompareTo(b.Differ)
                : a.Target != b.Target ? a.Target.CompareTo(b.Target) : a.Mark.CompareTo(b.Mark));
            // Original targets are kept for the spacing pass below.
            var spread = (double[])targets.Clone();
            var used = new bool[targets.Length];
            var taken = new bool[beside.Count];
            foreach (var pair in pairs)
            {
                // Each target and each mark is used once.
                if (used[pair.Target] || taken[pair.Mark]) continue;
                used[pair.Target] = taken[pair.Mark] = true;
                targets[pair.Target] = beside[pair.Mark];
            }
            // A moved target that crowds the one before falls back to its original place or sits
            // Separation past the previous target, whichever is larger. Targets 3.0 and 6.0 with
            // marks 5.9 and 3.05 become 3.05 and 5.9 and need no push.
            for (int t = 1; t < targets.Length; t++)
                if (targets[t] <= targets[t - 1] + Separation)
                    targets[t] = Math.Max(spread[t], targets[t - 1] + Separation);
        }

        private static double Clean(double path)
        {
            // An unreadable or non-positive path counts as zero, so the holder's distance alone
            // sets the reach.
            if (!Finite(path) || path <= 0.0) return 0.0;
            return path;
        }

        private static void Add(Dictionary<long, List<Arm>> arms, long elbow, Arm arm)
        {
            List<Arm> values;
            if (!arms.TryGetValue(elbow, out values)) arms[elbow] = values = new List<Arm>();
            values.Add(arm);
        }

        // Requires a supportable location beside the elbow; false if the arm's run cannot
        // provide one.
        private static bool Require(Arm arm, double distance)
        {
            var run = arm.Run;
            double low = JointClear;
            double high = distance + 0.5;
            // The window runs from JointClear to the fitting distance plus 0.5, measured from the
            // arm's end and converted to stations at the run end.
            var intervals = arm.AtStart ? Intersect(run.Allowed, low, high) : Intersect(run.Allowed, run.Length - high, run.Length - low);
            intervals = intervals.Where(v => v.High >= v.Low - Epsilon).ToList();
            if (intervals.Count == 0) return false;
            double ideal = arm.AtStart ? distance : run.Length - distance;
            // The rule is changed only once a position exists, so a failed candidate keeps its
            // Free rule.
            arm.Rule.Kind = EndKind.Required; arm.Rule.Low = low; arm.Rule.High = high; arm.Rule.Target = distance;
            // Station is absolute: the allowed position nearest to the fitting distance from the
            // arm's end.
            arm.Rule.Station = Closest(intervals, ideal);
            return true;
        }

        private static void Layout(Run run, HangerRunLayout.Plan plan)
        {
            double span = run.Span;
            double length = run.Length;
            var planned = new List<double>();
            // A run of one piece shorter than ShortPiece, whose only allowed position is its
            // midpoint.
            bool single = run.Pieces.Count == 1 && length < ShortPiece;
            // Stations that count as supports: retained ones, required end supports and anchor
            // positions beyond the ends.
            var stations = new List<double>(run.Existing);
            foreach (var end in new[] { run.Start, run.End })
                if (end.Kind == EndKind.Required && !stations.Any(s => Math.Abs(s - end.Station) <= 0.01)) { stations.Add(end.Station); planned.Add(end.Station); }
            bool startAnchored = run.Start.Kind == EndKind.Anchored;
            bool endAnchored = run.End.Kind == EndKind.Anchored;
            // Anchored ends add a support outside the run, below 0 or above Length, which covers
            // the first gap from the elbow side.
            if (startAnchored) stations.Add(-run.Start.Beyond);
            if (endAnchored) stations.Add(length + run.End.Beyond);
            stations.Sort();
            // A short single piece needs nothing new when a retained support holds it, when both
            // anchors lie within one span of each other (1.3 + 0.8 + 0.9 ≤ 3), or when one anchor
            // covers it up to the other end's free window.
            if (single && (run.Existing.Count > 0 || startAnchored && endAnchored && run.Start.Beyond + length + run.End.Beyond <= span + 1e-5
                || startAnchored && !endAnchored && run.Start.Beyond + length <= run.End.High + 1e-5
                || endAnchored && !startAnchored && run.End.Beyond + length <= run.Start.High + 1e-5))
            {
                Assign(run, planned, plan);
                return;
            }
            // Allowed is the midpoint alone here, so this places the middle support.
            if (single) planned.Add(Closest(run.Allowed, length * 0.5));
            else if (stations.Count == 0)
            {
                // With no fixed support anywhere, one chain runs from the start window to the end
                // window, both converted to stations.
                var added = Chain(run, false, 0.0, new Interval(run.Start.Low, run.Start.High), false, 0.0, new Interval(length - run.End.High, length - run.End.Low))
                    ?? throw new InvalidOperationException("No support layout satisfies the saved maximum hanger spacing while clearing the physical joints.");
                planned.AddRange(added);
            }
            else
            {
                // The start gap is chained only when the first support lies beyond the start
                // window.
                if (!startAnchored && stations[0] > run.Start.High + 1e-5)
                {
                    var first = Chain(run, false, 0.0, new Interval(run.Start.Low, run.Start.High), true, stations[0], default(Interval))
                        ?? throw new InvalidOperationException("No hanger can be placed within the allowed distance of the start of this run.");
                    planned.AddRange(first);
                }
                for (int i = 1; i < stations.Count; i++)
                {
                    double left = stations[i - 1];
                    double right = stations[i];
                    // Gaps no longer than the span need no new support.
                    if (right - left <= span + 1e-5) continue;
                    var added = Chain(run, true, left, default(Interval), true, right, default(Interval))
                        ?? throw new InvalidOperationException("No additional support can clear the physical joints and obstructions and retain the saved maximum hanger spacing.");
                    planned.AddRange(added);
                }
                double last = stations[stations.Count - 1];
                // Likewise, the end gap is chained only when the last support lies farther from
                // the end than its window.
                if (!endAnchored && length - last > run.End.High + 1e-5)
                {
                    var final = Chain(run, true, last, default(Interval), false, 0.0, new Interval(length - run.End.High, length - run.End.Low))
                        ?? throw new InvalidOperationException("No hanger can be placed within the allowed distance of the end of this run.");
                    planned.AddRange(final);
                }
            }
            // Caps the size of the plan; a tiny span on a long run would otherwise request
            // thousands of supports.
            if (planned.Count + run.Existing.Count > 2000) throw new InvalidOperationException("This run requests more than 2,000 supports; review its span setting.");
            Assign(run, planned, plan);
        }

        /// <summary>
        /// Finds the fewest new supports that join the left side to the right side with no gap over
        /// the span, then picks stations near the spacing targets. A fixed side is a support
        /// station; a free side is a window of stations. Returns null when no chain exists.
        /// </summary>
        private static List<double> Chain(Run run, bool leftFixed, double left, Interval leftWindow, bool rightFixed, double right, Interval rightWindow)
        {
            double span = run.Span;
            var allowed = run.Allowed;
            // New supports stay clear of the fixed supports on either side by at least the separation.
            if (rightFixed) allowed = Intersect(allowed, double.NegativeInfinity, right - Separation);
            if (leftFixed) allowed = Intersect(allowed, left + Separation, double.PositiveInfinity);

            // Layer i holds every station the (i+1)th new support can take while all gaps to its
            // left stay within the span.
            var layers = new List<List<Interval>>();
            // The first support lies within one span after a fixed left support, or inside the
            // left window.
            var firstAllowed = leftFixed ? Intersect(allowed, left + Separation, left + span) : Intersect(allowed, leftWindow.Low, leftWindow.High);
            List<Interval> finish = null;
            double previousMax = double.NegativeInfinity;
            while (true)
            {
                if (firstAllowed.Count == 0) return null;
                layers.Add(firstAllowed);
                // A layer finishes the chain when part of it lies within one span before the fixed
                // right support, or inside the right window.
                finish = rightFixed ? Intersect(firstAllowed, right - span, right - Separation) : Intersect(firstAllowed, rightWindow.Low, rightWindow.High);
                if (finish.Count > 0) break;
                double max = firstAllowed.Max(v => v.High);
                // A layer that reaches no farther than the one before will never reach the right
                // side, and 2000 layers is the limit.
                if (layers.Count >= 2000 || max <= previousMax + 1e-9) return null;
                previousMax = max;
                // The next layer spans from Separation to one span past each interval of this one.
                // Span 3, left 2 and right 9 give a first layer 2.0101 to 5 that misses 6 to
                // 8.9899, then a second layer up to 8, which finishes.
                firstAllowed = Intersect(allowed, Merge(firstAllowed.Select(v => new Interval(v.Low + Separation, v.High + span)).ToList()));
            }

            // The number of layers built is the smallest number of supports that can bridge the
            // gap.
            int count = layers.Count;
            double[] wanted = Targets(run, count, leftFixed, left, leftWindow, rightFixed, right, rightWindow);
            // Walks back from the finishing layer, choosing each support nearest its target within
            // one span and at least Separation before the next; the way each layer grew from the
            // last keeps every such range non-empty.
            Func<double[], double[]> snap = result =>
            {
                var stationsByLayer = new double[count];
                stationsByLayer[count - 1] = Closest(finish, result[count - 1]);
                for (int i = count - 2; i >= 0; i--)
                    stationsByLayer[i] = Closest(Intersect(layers[i], stationsByLayer[i + 1] - span, stationsByLayer[i + 1] - Separation), result[i]);
                return stationsByLayer;
            };
            var chosen = snap(wanted);
            if (run.Beside != null && run.Beside.Count > 0 && run.AlignTolerance > 0.0)
            {
                var lined = (double[])chosen.Clone();
                LineUp(lined, run.Beside, run.AlignTolerance);
                // Lined-up targets pass through the same backward walk, so they still keep the
                // spacing and clearance rules.
                chosen = snap(lined);
            }
            return chosen.ToList();
        }

        /// <summary>
        /// Desired stations for the count new supports, before they are fitted to the layers.
        /// </summary>
        private static double[] Targets(Run run, int count, bool leftFixed, double left, Interval leftWindow, bool rightFixed, double right, Interval rightWindow)
        {
            var result = new double[count];
            double length = run.Length;
            if (!run.Even)
            {
                // Not even: supports go exactly one span apart.
                double step = run.Span;
                if (leftFixed && rightFixed)
                {
                    // Between two fixed supports the group is centred: left 2, right 9, count 2
                    // and span 3 give an offset of 2 and targets 4 and 7.
                    double offset = (right - left - (count - 1) * step) * 0.5;
                    for (int i = 0; i < count; i++) result[i] = left + offset + step * i;
                }
                else if (leftFixed) for (int i = 0; i < count; i++) result[i] = left + step * (i + 1);
                else if (rightFixed) for (int i = 0; i < count; i++) result[i] = right - step * (count - i);
                else
                {
                    // With no fixed support the group is centred on the run.
                    double start = (length - (count - 1) * step) * 0.5;
                    for (int i = 0; i < count; i++) result[i] = start + step * i;
                }
                return result;
            }

            if (leftFixed && rightFixed)
            {
                // Even: the fixed gap is split into count + 1 equal parts, so left 2 and right 9
                // with two supports give about 4.33 and 6.67.
                for (int i = 0; i < count; i++) result[i] = left + (right - left) * (i + 1) / (count + 1);
            }
            else if (leftFixed)
            {
                // The end gap starts as half a step and is clamped to the end's allowed distances.
                // Length 10, left 2 and count 2 give 1.6, clamped to 1.5 for a window of 0.5 to
                // 1.5, so the targets are 5.25 and 8.5.
                double firstGap = Clamp((length - left) / (count + 0.5) * 0.5, length - rightWindow.High, length - rightWindow.Low);
                double step = (length - firstGap - left) / count;
                for (int i = 0; i < count; i++) result[i] = left + step * (i + 1);
            }
            else if (rightFixed)
            {
                // The first support sits about half a step from the run start, clamped into the
                // start window; the rest step evenly up to right.
                double first = Clamp(right / (count + 0.5) * 0.5, leftWindow.Low, leftWindow.High);
                double step = (right - first) / count;
                for (int i = 0; i < count; i++) result[i] = first + step * i;
            }
            else
            {
                if (count == 1) result[0] = length * 0.5;
                else
                {
                    // Both end gaps start at half a step, are clamped into their windows, and the
                    // remaining length is split evenly among the supports.
                    double ideal = length / count * 0.5;
                    double first = Clamp(ideal, leftWindow.Low, leftWindow.High);
                    double last = Clamp(ideal, length - rightWindow.High, length - rightWindow.Low);
                    double step = (length - first - last) / (count - 1);
                    for (int i = 0; i < count; i++) result[i] = first + step * i;
                }
            }
            return result;
        }

        private static double Clamp(double value, double low, double high)
        {
            // Reversed bounds give the lower bound.
            if (high < low) return low;
            return Math.Max(low, Math.Min(high, value));
        }

        /// <summary>
        /// Records each station as an offset on the piece that carries it, then stores the recovery
        /// limits for every accepted piece.
        /// </summary>
        private static void Assign(Run run, List<double> stations, HangerRunLayout.Plan plan)
        {
            bool single = run.Pieces.Count == 1 && run.Length < ShortPiece;
            foreach (double station in stations.OrderBy(s => s))
            {
                // A station goes to the first piece whose joint-clear range holds it; at a shared
                // joint the lower piece wins.
                var piece = run.Pieces.FirstOrDefault(p => station >= p.Low + JointClear - Epsilon && station <= p.High - JointClear + Epsilon);
                // The midpoint of a short single piece is inside no joint-clear range, so it
                // belongs to that piece.
                if (piece == null && single) piece = run.Pieces[0];
                if (piece == null) throw new InvalidOperationException("A support station could not be assigned to a joint-clear straight part.");
                // The offset is measured from the segment's Start, whichever way the segment
                // points.
                double offset = Math.Abs(station - piece.A);
                if (piece.ContextOnly) { plan.Virtual[piece.Id].Add(offset); run.Virtual.Add(station); }
                else { plan.Offsets[piece.Id].Add(offset); run.Planned.Add(station); }
            }
            foreach (var piece in run.Pieces) (piece.ContextOnly ? plan.Virtual[piece.Id] : plan.Offsets[piece.Id]).Sort();
            run.Planned.Sort(); run.Virtual.Sort();

            var whole = run.Existing.Concat(run.Planned).Concat(run.Virtual).OrderBy(s => s).ToList();
            var notableUnretainedEnds = new List<(double Station, double Low, double High)>();
            // True when the first support on the whole run is a new one, not a retained support or
            // a position on context pipe.
            bool startsOnRun = run.Planned.Count > 0 && Math.Abs(whole[0] - run.Planned[0]) <= 1e-9;
            bool endsOnRun = run.Planned.Count > 0 && Math.Abs(whole[whole.Count - 1] - run.Planned[run.Planned.Count - 1]) <= 1e-9;
            // Windows list, for each end whose support was placed here, the station range that
            // support must stay within, in absolute stations.
            if (run.Start.Kind == EndKind.Required) notableUnretainedEnds.Add((run.Start.Station, run.Start.Low, run.Start.High));
            else if (run.Start.Kind == EndKind.Free && startsOnRun) notableUnretainedEnds.Add((run.Planned[0], run.Start.Low, run.Start.High));
            else if (run.Start.Kind == EndKind.Anchored && startsOnRun) notableUnretainedEnds.Add((run.Planned[0], 0.0, run.Span - run.Start.Beyond));
            double lastPlanned = run.Planned.Count > 0 ? run.Planned[run.Planned.Count - 1] : double.NaN;
            if (run.End.Kind == EndKind.Required) notableUnretainedEnds.Add((run.End.Station, run.Length - run.End.High, run.Length - run.End.Low));
            else if (run.End.Kind == EndKind.Free && endsOnRun) notableUnretainedEnds.Add((lastPlanned, run.Length - run.End.High, run.Length - run.End.Low));
            else if (run.End.Kind == EndKind.Anchored && endsOnRun) notableUnretainedEnds.Add((lastPlanned, run.Length - (run.Span - run.End.Beyond), run.Length));

            // Every accepted piece of the run receives the same station list and windows.
            foreach (var piece in run.Pieces.Where(p => !p.ContextOnly))
                plan.RecoveryByHost[piece.Id] = new HangerRunLayout.RecoveryLimits
                {
                    Start = piece.A, Direction = piece.B >= piece.A ? 1 : -1, Length = run.Length, Terminal = Math.Max(JointClear, Math.Min(1.0, run.Span * 0.5)),
                    FixedMidpoint = single, Exclusions = piece.Exclusions,
                    PlannedStations = whole, Span = run.Span, Windows = notableUnretainedEnds
                };
        }

        // Measures the placed hangers against the run they were planned on and names the
        // pieces where a support is missing or a gap is too long.
        internal static string CoverageError(Run run, IEnumerable<HangerRunLayout.Point> placed, out List<long> hosts)
        {
            // Checks the required ends first, then the gap before the first support, the gap after
            // the last support, and each gap between supports; the first problem found that
            // touches an accepted piece is returned, or null when there is none.
            hosts = new List<long>();
            // A gap names the accepted pieces on those lengths, so the review says which
            // piece to look at rather than calling the whole run unsupported.
            Func<double, double, List<long>> touching = (o, r) => run.Pieces
                .Where(t => !t.ContextOnly && t.High > o + 1e-6 && t.Low < r - 1e-6)
                .Select(u => u.Id).ToList();
            double span = run.Span;
            double length = run.Length;
            // Retained supports and positions on context pipe count as supports alongside the
            // placed points.
            var stations = new List<double>(run.Existing);
            stations.AddRange(run.Virtual);
            if (placed != null)
                foreach (var point in placed)
                {
                    var offset = point - run.Origin;
                    double s = offset.Dot(run.Axis);
                    // A placed point more than 0.001 beyond either run end fails the whole run.
                    if (!Finite(s) || s < -0.001 || s > length + 0.001) { hosts = run.Placeable.ToList(); return "A placed support lies outside the selected run."; }
                    stations.Add(Math.Max(0.0, Math.Min(length, s)));
                }
            stations.Sort();

            foreach (var end in new[] { run.Start, run.End })
                if (end.Kind == EndKind.Required)
                {
                    bool atStart = ReferenceEquals(end, run.Start);
                    // The end's distances are converted to stations before testing for a support
                    // inside them.
                    double low = atStart ? end.Low : length - end.High;
                    double high = atStart ? end.High : length - end.Low;
                    if (!stations.Any(s => s >= low - 1e-5 && s <= high + 1e-5))
                    {
                        // A required end without a support in its range is a missing hanger
                        // beside the elbow.
                        hosts = touching(low - JointClear, high + JointClear);
                        // When no accepted piece lies near the missing support, checking moves on.
                        if (hosts.Count > 0) return "The hanger beside the elbow is missing; review that end of the run.";
                    }
                }
            bool startAnchored = run.Start.Kind == EndKind.Anchored;
            bool endAnchored = run.End.Kind == EndKind.Anchored;
            var whole = new List<double>();
            // Anchors count as supports beyond the run ends, as in Layout.
            if (startAnchored) whole.Add(-run.Start.Beyond);
            whole.AddRange(stations);
            if (endAnchored) whole.Add(length + run.End.Beyond);
            if (whole.Count == 0) { hosts = run.Placeable.ToList(); return "No supports were placed on this run."; }

            if (!startAnchored && whole[0] > run.Start.High + 1e-5)
            {
                hosts = touching(0, Math.Min(length, whole[0]));
                if (hosts.Count > 0) return "The first hanger is farther from the start of the run than the saved end distance; review the run.";
            }
            if (!endAnchored && length - whole[whole.Count - 1] > run.End.High + 1e-5)
            {
                hosts = touching(Math.Max(0, whole[whole.Count - 1]), length);
                if (hosts.Count > 0) return "The last hanger is farther from the end of the run than the saved end distance; review the run.";
            }
            for (int i = 1; i < whole.Count; i++)
                if (whole[i] - whole[i - 1] > span + 1e-5)
                {
                    hosts = touching(Math.Max(0, whole[i - 1]), Math.Min(length, whole[i]));
                    if (hosts.Count > 0) return "A support gap is greater than the saved maximum hanger spacing; review the run.";
                }
            // Cleared so no pieces from a skipped problem are reported.
            hosts = new List<long>();
            return null;
        }

        /// <summary>
        /// Clips each interval to low..high and keeps those still non-empty within Epsilon.
        /// </summary>
        private static List<Interval> Intersect(List<Interval> source, double low, double high)
        {
            return source.Select(v => new Interval(Math.Max(v.Low, low), Math.Min(v.High, high))).Where(v => v.High >= v.Low - Epsilon).ToList();
        }

        /// <summary>
        /// Walks two sorted, non-overlapping lists together, advancing whichever interval ends
        /// first; both inputs must already be in order.
        /// </summary>
        private static List<Interval> Intersect(List<Interval> a, List<Interval> b)
        {
            var result = new List<Interval>();
            int i = 0; int j = 0;
            while (i < a.Count && j < b.Count)
            {
                double left = Math.Max(a[i].Low, b[j].Low);
                double right = Math.Min(a[i].High, b[j].High);
                if (right >= left - Epsilon) result.Add(new Interval(left, right));
                if (a[i].High < b[j].High) i++; else j++;
            }
            return Merge(result);
        }

        /// <summary>
        /// Joins intervals that overlap or lie within Epsilon of each other.
        /// </summary>
        private static List<Interval> Merge(List<Interval> source)
        {
            var result = new List<Interval>();
            foreach (var value in source.OrderBy(v => v.Low))
            {
                if (result.Count == 0 || value.Low > result[result.Count - 1].High + Epsilon) result.Add(value);
                else { var last = result[result.Count - 1]; last.High = Math.Max(last.High, value.High); result[result.Count - 1] = last; }
            }
            return result;
        }

        /// <summary>
        /// Cuts the blocked ranges out of each allowed interval; blocked must be sorted and merged.
        /// Allowed 2.5 to 5.5 with 3 to 4 blocked gives 2.5 to 3 and 4 to 5.5.
        /// </summary>
        private static List<Interval> Subtract(List<Interval> allowed, List<Interval> blocked)
        {
            var result = new List<Interval>();
            foreach (var source in allowed.OrderBy(v => v.Low))
            {
                double cursor = source.Low;
                foreach (var hole in blocked)
                {
                    if (hole.High < cursor) continue;
                    if (hole.Low > source.High) break;
                    if (hole.Low > cursor) result.Add(new Interval(cursor, hole.Low));
                    cursor = Math.Max(cursor, hole.High);
                    if (cursor > source.High) break;
                }
                if (cursor <= source.High) result.Add(new Interval(cursor, source.High));
            }
            return result;
        }

        /// <summary>
        /// Clamps the target into each interval and returns the nearest result, the lower one on a
        /// tie; throws when there is no interval.
        /// </summary>
        private static double Closest(List<Interval> intervals, double target)
        {
            if (intervals.Count == 0) throw new InvalidOperationException("The support layout could not retain its maximum hanger spacing.");
            return intervals.Select(v => Math.Max(v.Low, Math.Min(target, v.High))).OrderBy(x => Math.Abs(x - target)).ThenBy(x => x).First();
        }
    }
}
