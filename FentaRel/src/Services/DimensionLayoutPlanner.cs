/*
 * Chooses where each dimension line sits across its run so that its line, bay texts and witness
 * lines keep off one another and off pipes, walls and fittings. Plan turns the obstacle segments
 * into oriented boxes and places fixed items as given. It then spreads string bay texts over
 * levels, places kept items one at a time near where they were read, and groups the rest into
 * stacks that are placed together. Each placement builds candidate footprints on rows stepped from
 * start positions, drops those that collide hard with what is already placed, and prices the rest
 * with Cost. Each accepted footprint joins the shared placed list that every later placement must
 * avoid, so the order of placement matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services {
    internal static class DimensionLayoutPlanner {
        /// <summary>
        /// Distances are in sheet inches. Each cost weight is added once per overlapping pair of
        /// boxes or per inch, and the candidate with the lowest sum wins.
        /// </summary>
        internal sealed class Options {
            /// <summary>
            /// RowStep spaces candidate rows. LineGap is the least distance between the centres of
            /// parallel lines in Collides. EndInset keeps lines off reach ends and trims the inside
            /// samples. OutsideMargin offsets an outside start on the side away from its text.
            /// </summary>
            public double RowStep = 0.375, LineGap = 0.11, EndInset = 0.125, OutsideMargin = 0.1875;
            public double TextPad = 0.02, TextLevelGap = 0.08;
            /// <summary>
            /// MaxRows caps one member's sweep, RowsToCompare is how many free rows a member weighs
            /// before taking the cheapest, and MaxInsideSamples caps the inside starts.
            /// </summary>
            public int MaxTextLevels = 12, MaxRows = 60, MaxInsideSamples = 48, RowsToCompare = 4;
            /// <summary>
            /// For example, two texts lying on one pipe add 2 × CostTextOnPipe = 6.
            /// </summary>
            public double CostPerInchBeyondPipe = 0.6, CostPerInchBeyondDatum = 0.25;
            public double CostCrossPipe = 0.35, CostWitnessCrossPipe = 1.0;
            public double CostOnPipe = 6.0, CostTextOnPipe = 3.0;
            public double CostCrossWall = 0.5, CostTextOnWall = 2.0;
            public double CostWitnessThroughText = 2.0, CostCrossDimension = 0.15;
            public double CostStringThroughRun = 0.5, CostAtPipeEnd = 1.0;
            public double CostThroughFitting = 0.35;
            /// <summary>
            /// Thickens the line on each side for the lying-on-pipe and lying-on-wall tests only.
            /// </summary>
            public double LineClear = 0.05;
            /// <summary>
            /// The price of each row a stack member skips past the first free one
            /// when the planner places a stack.
            /// </summary>
            public double CostSkippedRow = 0.05;
            /// <summary>
            /// The same price per row for a dimension that is kept where it was read,
            /// so that a layout that compares equal otherwise keeps the original row.
            /// </summary>
            public double CostKeptRow = 1.5;
            /// <summary>
            /// Per inch a kept dimension is moved away from its original position to
            /// find a clear spot.
            /// </summary>
            public double CostPerInchMoved = 1.0;
        }

        // One dimension as read out of Revit.
        internal sealed class Item {
            /// <summary>
            /// A sheet point is Base + Axis·tick + SlideDirection·slide; Usable rejects an axis
            /// that is not of unit length.
            /// </summary>
            public double AxisX, AxisY, BaseX, BaseY;  // unit along the run; sheet point of slide 0
            /// <summary>
            /// The axis turned a quarter turn counterclockwise: axis (1,0) gives slide (0,1).
            /// </summary>
            internal double SlideX => -AxisY;           // the sheet direction across the run
            internal double SlideY => AxisX;
            public double[] Ticks;                      // along the run, inches, increasing
            public double[] ReachLow, ReachHigh;        // per tick, the nearest / farthest feature along the slide;
                                                        // infinity means the tick does not ask for room
            public double[] TextWidth;                  // per bay, inches, the text that goes between two ticks
            public string StackKey;                     // dimensions sharing it are stacked together
            public bool IsString;                       // a string dimension with several bays
            public bool Fixed;                          // its position is final and is not moved
            public bool Keep;                           // its position is tried first and only moved if needed
            public double Slide;                        // along the sheet slide, inches from base
            /// <summary>
            /// +1 for an axis pointing right or straight up, −1 otherwise: axis (−1,0) gives −1,
            /// and (0,1) gives +1.
            /// </summary>
            internal int TextSide => (AxisX > 1e-6 || (Math.Abs(AxisX) <= 1e-6 && AxisY > 0)) ? 1 : -1;
            internal double Span => Ticks[Ticks.Length - 1] - Ticks[0];
            /// <summary>
            /// The datum tick is left out of the union and common reach and is charged at its own
            /// capped rate in Cost.
            /// </summary>
            public int DatumTick = -1;                  // -1 when it has no end datum
            public double TextHeight = 3.0 / 32, TextGap = 1.0 / 16;
            /// <summary>
            /// Written by Plan: false when the chosen footprint hits a placed one or another member
            /// of its stack.
            /// </summary>
            public bool Clear = true;
            /// <summary>
            /// Per bay text level, filled by SpreadStringText for strings; a missing or short array
            /// means level 0.
            /// </summary>
            public int[] TextLevel;
            public object Tag;
        }
        /// <summary>
        /// An obstacle from (X0,Y0) to (X1,Y1); PipeBox floors HalfWidth at 0.01.
        /// </summary>
        internal struct Segment { public double X0, Y0, X1, Y1, HalfWidth;
            public Segment(double x0, double y0, double x1, double y1, double halfWidth = 0.02) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; HalfWidth = halfWidth; } }

        /// <summary>
        /// Every box a dimension covers at one slide: one text per bay, and witnesses only for
        /// ticks whose reach the line lies outside.
        /// </summary>
        internal sealed class Footprint {
            public Item Item;
            public double Slide;
            public Box Line;
            public Box[] Texts;
            public Box[] Witnesses;
        }

        /// <summary>
        /// Members are placed together along the shared sheet direction Dir, and the reach
        /// intervals are measured along that same direction.
        /// </summary>
        sealed class Stack { public double DirX, DirY; public double UnionLow, UnionHigh, CommonLow, CommonHigh, DatumLow, DatumHigh; public List<Item> Members = new List<Item>(); }

        #region Geometry

        /// <summary>
        /// Centre, unit axis U, HalfLength along U and HalfThickness across it.
        /// </summary>
        internal struct Box { public double Cx, Cy, Ux, Uy, HalfLength, HalfThickness; }

        /// <summary>
        /// Separating axis test for two oriented boxes.
        /// </summary>
        internal static bool Overlap(Box p, Box q, double slack = 1e-7) {
            // Tests the four edge normals of the two boxes. A separating axis on any of them means
            // no overlap, so boxes that only touch, or overlap by less than slack, count as apart.
            double dx = q.Cx - p.Cx, dy = q.Cy - p.Cy;
            return !Separated(p.Ux, p.Uy, dx, dy, p, q, slack) && !Separated(-p.Uy, p.Ux, dx, dy, p, q, slack)
                && !Separated(q.Ux, q.Uy, dx, dy, p, q, slack) && !Separated(-q.Uy, q.Ux, dx, dy, p, q, slack);
        }
        static bool Separated(double nx, double ny, double dx, double dy, Box p, Box q, double slack) {
            // The radius of p projected on the normal; the next line does the same for q.
            double a = p.HalfLength * Math.Abs(p.Ux * nx + p.Uy * ny) + p.HalfThickness * Math.Abs(-p.Uy * nx + p.Ux * ny);
            double b = q.HalfLength * Math.Abs(q.Ux * nx + q.Uy * ny) + q.HalfThickness * Math.Abs(-q.Uy * nx + q.Ux * ny);
            return Math.Abs(dx * nx + dy * ny) >= a + b - slack;
        }
        /// <summary>
        /// Parallel or opposite within about 2.6°, since |cos| &gt; 0.999.
        /// </summary>
        static bool SameDirection(Box p, Box q) { return Math.Abs(p.Ux * q.Ux + p.Uy * q.Uy) > 0.999; }

        /// <summary>The rectangles a dimension occupies when its line is at this sheet position.</summary>
        internal static Footprint Build(Item item, double slide, Options options) {
            // a is the run direction and s the slide direction; the line spans from the first tick
            // to the last.
            double ax = item.AxisX, ay = item.AxisY, sx = item.SlideX, sy = item.SlideY;
            double x0 = item.Ticks[0], x1 = item.Ticks[item.Ticks.Length - 1];
            var print = new Footprint { Item = item, Slide = slide };
            double mid = (x0 + x1) / 2;
            print.Line = new Box { Cx = item.BaseX + ax * mid + sx * slide, Cy = item.BaseY + ay * mid + sy * slide,
                Ux = ax, Uy = ay, HalfLength = (x1 - x0) / 2, HalfThickness = 0.012 };
            int n = item.Ticks.Length - 1;
            print.Texts = new Box[n];
            for (int i = 0; i < n; i++) {
                double m = (item.Ticks[i] + item.Ticks[i + 1]) / 2;
                int level = item.TextLevel != null && i < item.TextLevel.Length ? item.TextLevel[i] : 0;
                // With the default text size, a level 0 text centre sits 0.0625 + 0.046875 =
                // 0.109375 from the line, and each further level adds 0.09375 + 0.08 = 0.17375.
                double across = slide + item.TextSide * (item.TextGap + item.TextHeight / 2 + level * (item.TextHeight + options.TextLevelGap));
                // A missing width falls back to 0.5".
                double width = item.TextWidth != null && i < item.TextWidth.Length ? item.TextWidth[i] : 0.5;
                print.Texts[i] = new Box { Cx = item.BaseX + ax * m + sx * across, Cy = item.BaseY + ay * m + sy * across,
                    Ux = ax, Uy = ay, HalfLength = width / 2 + options.TextPad, HalfThickness = item.TextHeight / 2 + options.TextPad };
            }
            var witnesses = new List<Box>();
            for (int i = 0; i < item.Ticks.Length; i++) {
                double low = item.ReachLow != null ? item.ReachLow[i] : double.NegativeInfinity;
                double high = item.ReachHigh != null ? item.ReachHigh[i] : double.PositiveInfinity;
                // A witness reaches to the finite reach bound the line lies outside of; a line
                // inside the reach, or beyond an infinite bound, gets none.
                double nearest = (slide < low && !double.IsInfinity(low)) ? low : (slide > high && !double.IsInfinity(high) ? high : double.NaN);
                if (double.IsNaN(nearest)) continue;
                // Example: low 1 and slide 0.5 give centre 0.75 and half 0.25, a box lying along
                // the slide direction.
                double center = (nearest + slide) / 2, half = Math.Abs(slide - nearest) / 2;
                // Skips near-zero witnesses, so a line sitting on the bound draws none.
                if (half < 0.0001) continue;
                witnesses.Add(new Box { Cx = item.BaseX + ax * item.Ticks[i] + sx * center, Cy = item.BaseY + ay * item.Ticks[i] + sy * center,
                    Ux = sx, Uy = sy, HalfLength = half, HalfThickness = 0.008 });
            }
            print.Witnesses = witnesses.ToArray();
            return print;
        }

        /// <summary>
        /// Hard rules only: texts may not touch the other line or texts, and parallel lines must
        /// stay LineGap apart. Witnesses and crossing lines are only priced in Cost.
        /// </summary>
        internal static bool Collides(Footprint a, Footprint b, Options options) {
            foreach (var t in a.Texts) {
                if (Overlap(t, b.Line)) return true;
                foreach (var u in b.Texts) if (Overlap(t, u)) return true;
            }
            foreach (var u in b.Texts) if (Overlap(u, a.Line)) return true;
            // Parallel lines must keep LineGap apart.
            if (SameDirection(a.Line, b.Line)) {
                var p = a.Line; var q = b.Line;
                // Giving each line LineGap/2 makes lines with centres closer than LineGap overlap;
                // with 0.11, slides 0 and 0.1 collide.
                p.HalfThickness = q.HalfThickness = options.LineGap / 2;
                // Shortening by 0.02 keeps collinear lines that meet end to end from counting as a
                // collision.
                p.HalfLength = Math.Max(0, p.HalfLength - 0.02);
                q.HalfLength = Math.Max(0, q.HalfLength - 0.02);
                if (Overlap(p, q)) return true;
            }
            return false;
        }

        #endregion

        #region Pipes

        /// <summary>
        /// Converts a segment into an oriented box whose half thickness is its half width.
        /// </summary>
        static Box PipeBox(Segment pipe) {
            double width = Math.Max(0.01, pipe.HalfWidth);
            double dx = pipe.X1 - pipe.X0, dy = pipe.Y1 - pipe.Y0;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment becomes a square of side 2 × width on the x axis.
            if (length < 1e-9) return new Box { Cx = pipe.X0, Cy = pipe.Y0, Ux = 1, Uy = 0, HalfLength = width, HalfThickness = width };
            return new Box { Cx = (pipe.X0 + pipe.X1) / 2, Cy = (pipe.Y0 + pipe.Y1) / 2, Ux = dx / length, Uy = dy / length,
                HalfLength = length / 2, HalfThickness = width };
        }

        #endregion

        #region Scoring

        /// <summary>
        /// Sums soft penalties for one footprint: distance past each tick's reach, overlaps with
        /// obstacles, and clashes with the placed and alsoPlaced footprints.
        /// </summary>
        static double Cost(Footprint print, List<Footprint> placed, List<Footprint> alsoPlaced, Box[] pipes, Box[] walls, Box[] blocks, Options options) {
            var item = print.Item;
            double cost = 0;
            for (int i = 0; i < item.Ticks.Length; i++) {
                double low = item.ReachLow != null ? item.ReachLow[i] : double.NegativeInfinity;
                double high = item.ReachHigh != null ? item.ReachHigh[i] : double.PositiveInfinity;
                // The distance outside [low, high], or 0 inside it. An infinite or NaN result,
                // which comes from an infinite reach on the far side, is zeroed.
                double beyond = Math.Max(0, Math.Max(low - print.Slide, print.Slide - high));
                if (double.IsInfinity(beyond) || double.IsNaN(beyond)) beyond = 0;
                // Example: 6" beyond the datum costs 0.25 × 4 = 1.0, not 1.5.
                if (i == item.DatumTick) {
                    // An end datum's distance is charged at its own rate, capped at 4".
                    cost += options.CostPerInchBeyondDatum * Math.Min(beyond, 4);
                } else {
                    // 2" beyond an ordinary tick's reach costs 0.6 × 2 = 1.2.
                    cost += options.CostPerInchBeyondPipe * beyond;
                    // A string line running between a tick's low and high reach.
                    if (item.IsString && print.Slide > low + 1e-6 && print.Slide < high - 1e-6)
                        cost += options.CostStringThroughRun;
                    // A line within EndInset of either bound of a nonzero reach, on either side of
                    // it, is charged once; an infinite bound is never near.
                    if (high - low > 1e-6 && Math.Min(Math.Abs(print.Slide - low), Math.Abs(print.Slide - high)) < options.EndInset - 1e-6)
                        cost += options.CostAtPipeEnd;
                }
            }
            // Only half of TextPad counts against obstacles, so texts may come closer to pipes
            // than to other dimensions.
            var texts = print.Texts.Select(text => { text.HalfLength = Math.Max(0, text.HalfLength - options.TextPad / 2);
                text.HalfThickness = Math.Max(0, text.HalfThickness - options.TextPad / 2); return text; }).ToArray();
            // The thickened copy is used only for the parallel tests; crossings use the bare line.
            var line = print.Line; line.HalfThickness += options.LineClear;
            foreach (var pipe in pipes) {
                // A line lying along a pipe costs CostOnPipe. A crossing pipe costs less, and
                // costs nothing when it passes at a tick, where the dimension measures it.
                if (SameDirection(print.Line, pipe)) { if (Overlap(line, pipe)) cost += options.CostOnPipe; }
                else if (Overlap(print.Line, pipe) && !AtTick(item, pipe)) cost += options.CostCrossPipe;
                foreach (var text in texts) if (Overlap(text, pipe)) cost += options.CostTextOnPipe;
                // Only witnesses crossing a pipe are charged, not witnesses running along it.
                foreach (var witness in print.Witnesses) if (!SameDirection(witness, pipe) && Overlap(witness, pipe)) cost += options.CostWitnessCrossPipe;
            }
            foreach (var wall in walls) {
                // Only walls parallel to the line are scored, so texts and witnesses near other
                // walls add nothing.
                if (!SameDirection(print.Line, wall)) continue;
                if (Overlap(line, wall)) cost += options.CostOnPipe;
                foreach (var text in texts) if (Overlap(text, wall)) cost += options.CostTextOnWall;
                // Witnesses run across the line, so this charges each one that crosses a parallel
                // wall.
                foreach (var witness in print.Witnesses) if (Overlap(witness, wall)) cost += options.CostCrossWall;
            }
            foreach (var fitting in blocks) {
                // Fittings are charged for the line and the texts, but not for witnesses.
                if (Overlap(print.Line, fitting)) cost += options.CostThroughFitting;
                foreach (var text in texts) if (Overlap(text, fitting)) cost += options.CostTextOnPipe;
            }
            // Pass 0 scores against placed and pass 1 against alsoPlaced, either of which may be
            // null.
            for (int pass = 0; pass < 2; pass++) {
                var others = pass == 0 ? placed : alsoPlaced;
                if (others == null) continue;
                foreach (var other in others)
                {
                    foreach (var witness in print.Witnesses) foreach (var text in other.Texts) if (Overlap(witness, text)) cost += options.CostWitnessThroughText;
                    foreach (var witness in other.Witnesses) foreach (var text in print.Texts) if (Overlap(witness, text)) cost += options.CostWitnessThroughText;
                    // Only non-parallel lines that cross are charged; parallel ones are kept apart
                    // by Collides.
                    if (!SameDirection(print.Line, other.Line) && Overlap(print.Line, other.Line)) cost += options.CostCrossDimension;
                }
            }
            return cost;
        }

        /// <summary>
        /// True when the pipe runs across the dimension's axis at one of its ticks.
        /// </summary>
        static bool AtTick(Item item, Box pipe) {
            // The pipe must run across the axis, with |cos| at most 0.02.
            if (Math.Abs(pipe.Ux * item.AxisX + pipe.Uy * item.AxisY) > 0.02) return false;
            // The position of the pipe's centre along the run, measured from the base point.
            double along = (pipe.Cx - item.BaseX) * item.AxisX + (pipe.Cy - item.BaseY) * item.AxisY;
            foreach (double tick in item.Ticks)
                if (Math.Abs(tick - along) < pipe.HalfThickness + 0.03) return true;
            return false;
        }

        #endregion

        #region Stacking

        /// <summary>
        /// +1 when the item's slide direction agrees with the shared direction, −1 when it is
        /// opposite.
        /// </summary>
        static double Sense(Item item, double dirX, double dirY) { return item.SlideX * dirX + item.SlideY * dirY >= 0 ? 1 : -1; }
        /// <summary>
        /// The base point's position along the item's own slide direction.
        /// </summary>
        static double Origin(Item item) { return item.BaseX * item.SlideX + item.BaseY * item.SlideY; }
        /// <summary>Converts a position in the shared sheet direction to the item's own slide.</summary>
        static double ToSlide(Item item, double dirX, double dirY, double position) { return Sense(item, dirX, dirY) * position - Origin(item); }
        static void ToSheet(Item item, double dirX, double dirY, double low, double high, out double from, out double to) {
            double origin = Origin(item);
            // For an opposite sense the ends flip so that from ≤ to. Example: origin 2 and slide
            // range [1,3] become [−5,−3].
            if (Sense(item, dirX, dirY) > 0) { from = origin + low; to = origin + high; }
            else { from = -(origin + high); to = -(origin + low); }
        }

        /// <summary>One dimension's reach, in the shared sheet: the union and intersection over its non-datum ticks, and the end datum's own.</summary>
        static void Reach(Item item, double dirX, double dirY, out double unionLow, out double unionHigh, out double commonLow, out double commonHigh, out double datumLow, out double datumHigh) {
            // The union starts empty and the common and datum ranges start unbounded, so an end
            // with no ticks keeps these values.
            unionLow = double.PositiveInfinity; unionHigh = double.NegativeInfinity;
            commonLow = double.NegativeInfinity; commonHigh = double.PositiveInfinity;
            datumLow = double.NegativeInfinity; datumHigh = double.PositiveInfinity;
            for (int i = 0; i < item.Ticks.Length; i++) {
                double low = item.ReachLow != null ? item.ReachLow[i] : double.NegativeInfinity;
                double high = item.ReachHigh != null ? item.ReachHigh[i] : double.PositiveInfinity;
                ToSheet(item, dirX, dirY, low, high, out double from, out double to);
                // A datum tick only sets the datum range.
                if (i == item.DatumTick) { datumLow = from; datumHigh = to; }
                else { unionLow = Math.Min(unionLow, from); unionHigh = Math.Max(unionHigh, to);
                    commonLow = Math.Max(commonLow, from); commonHigh = Math.Min(commonHigh, to); }
            }
            // An infinite union, from an unbounded tick or from no non-datum ticks, collapses the
            // union and common ranges to the item's current position.
            if (double.IsInfinity(unionLow) || double.IsInfinity(unionHigh)) { ToSheet(item, dirX, dirY, item.Slide, item.Slide, out double f, out double t); commonHigh = commonLow = unionHigh = unionLow = f = t; }
        }

        /// <summary>
        /// items is read and updated in place: Slide, Clear and TextLevel. A null obstacle list
        /// counts as empty, and an item that fails Usable is left untouched.
        /// </summary>
        internal static void Plan(IList<Item> items, IList<Segment> pipes, IList<Segment> walls = null, Options options = null, IList<Segment> blocks = null) {
            options = options ?? new Options();
            var pipeBoxes = (pipes ?? new List<Segment>()).Select(PipeBox).ToArray();
            var wallBoxes = (walls ?? new List<Segment>()).Select(PipeBox).ToArray();
            var blockBoxes = (blocks ?? new List<Segment>()).Select(PipeBox).ToArray();
            var placed = new List<Footprint>();
            // Fixed dimensions are placed as given and never moved.
            foreach (var kept in items.Where(i => i.Fixed && Usable(i))) placed.Add(Build(kept, kept.Slide, options));
            // String dimensions get their bay text spread over levels first.
            foreach (var a in items.Where(i => !i.Fixed && Usable(i) && i.IsString)) SpreadStringText(a, options);
            // Kept dimensions are placed one at a time, starting from where they
            // were read and moving away from there only as far as needed.
            foreach (var a in items.Where(i => !i.Fixed && Usable(i) && i.Keep).ToList()
                                   .OrderBy(i => Beyond(i)).ThenByDescending(i => i.IsString ? 1 : 0).ThenBy(i => i.Span)) {
                // A one-item stack in its own direction, where sheet position equals Origin +
                // Slide.
                var alone = Single(a, a.SlideX, a.SlideY);
                double position = Origin(a) + a.Slide;
                // Tells whether the read position lies above the union reach, below it or within
                // it.
                int outside = position > alone.UnionHigh + 1e-6 ? 1 : (position < alone.UnionLow - 1e-6 ? -1 : 0);
                var starts = new List<Start>();
                // Outside the reach, the only start is the read position, stepping away from the
                // reach.
                if (outside != 0) starts.Add(new Start { At = position, Direction = outside });
                else {
                    starts.Add(new Start { At = position, Direction = 1, Inside = true });
                    starts.Add(new Start { At = position, Direction = -1, Inside = true });
                    // Inside samples must keep EndInset from both ends of the common reach; if
                    // that range is empty, none are added.
                    double le = alone.CommonLow + options.EndInset, re = alone.CommonHigh - options.EndInset;
                    for (int step = 1; step <= options.MaxInsideSamples; step++)
                        for (int sign = 1; sign >= -1; sign -= 2) {
                            // Steps of 1/8" in both directions. At step 3 the start moves 0.375"
                            // and costs 0.375 more at the default rate.
                            double at = position + sign * step * 0.125;
                            if (at >= le && at <= re) starts.Add(new Start { At = at, Direction = sign, Inside = true, Extra = options.CostPerInchMoved * step * 0.125 });
                        }
                }
                // CostKeptRow makes each row skipped past the read position costly, so a kept
                // dimension moves only when that pays.
                var part = Place(alone, placed, null, pipeBoxes, wallBoxes, blockBoxes, options, out _, starts, options.CostKeptRow);
                // Clear is tested before the print joins placed, so it is not checked against
                // itself.
                if (part != null) { a.Slide = part[0].Slide; a.Clear = !Hits(part[0], placed, options); placed.Add(part[0]); }
            }
            foreach (var stack in Stacks(items.Where(i => !i.Fixed && Usable(i) && !i.Keep))) {
                // With no starts passed in, Place tries the positions from Starts.
                var prints = Place(stack, placed, null, pipeBoxes, wallBoxes, blockBoxes, options, out _);
                // A stack with no full placement keeps its old slides and adds nothing to placed.
                if (prints == null) continue;
                // Try moving each member alone against the rest of the stack; take
                // the new place when it saves more than 0.3.
                for (int i = 0; prints.Count > 1 && i < prints.Count; i++) {
                    // The rest of the stack, including any members already moved in this loop.
                    var others = prints.Where((_, k) => k != i).ToList();
                    double was = Cost(prints[i], placed, others, pipeBoxes, wallBoxes, blockBoxes, options);
                    // The solo placement avoids the rest of the stack through also, and gained
                    // holds its best cost, row and start costs included.
                    var solo = Place(Single(prints[i].Item, stack.DirX, stack.DirY), placed, others, pipeBoxes, wallBoxes, blockBoxes, options, out double gained);
                    // A member moves only when the new cost is more than 0.3 below its current
                    // cost.
                    if (solo != null && gained + 0.3 < was) prints[i] = solo[0];
                }
                foreach (var print in prints) {
                    print.Item.Slide = print.Slide;
                    // A member is marked not clear when it hits a placed print or another member
                    // of its own stack.
                    print.Item.Clear = !Hits(print, placed, options) && !prints.Any(p => p != print && Collides(print, p, options));
                    placed.Add(print);
                }
            }
        }

        /// <summary>
        /// True when any print in others collides hard with this one.
        /// </summary>
        static bool Hits(Footprint print, List<Footprint> others, Options options) { return others != null && others.Any(p => Collides(print, p, options)); }

        /// <summary>How far the dimension's current position lies outside the reach of its ticks.</summary>
        static double Beyond(Item item) {
            Reach(item, item.SlideX, item.SlideY, out double low, out double high, out _, out _, out _, out _);
            double position = Origin(item) + item.Slide;
            // Example: union [2,5] and position 6 give 1; a position inside the union gives 0.
            return Math.Max(0, Math.Max(low - position, position - high));
        }

        /// <summary>
        /// One position a placement is tried from, the direction rows are stepped
        /// in, and what starting there adds to its cost.
        /// </summary>
        struct Start { public double At; public int Direction; public bool Inside; public double Extra; }

        /// <summary>
        /// Tries every start and returns the cheapest placement of the whole stack, or null.
        /// bestCost is its total, including start extras and row costs.
        /// </summary>
        static List<Footprint> Place(Stack stack, List<Footprint> placed, List<Footprint> also, Box[] pipes, Box[] walls, Box[] blocks, Options options, out double bestCost, IEnumerable<Start> from = null, double rowCost = double.NaN) {
            // The inside start nearest to home wins ties.
            double home = Home(stack);
            if (double.IsNaN(rowCost)) rowCost = options.CostSkippedRow;
            List<Footprint> best = null; bestCost = double.PositiveInfinity;
            foreach (var start in (from ?? Starts(stack, options)).ToList()) {
                // Inside starts pay 0.002 per inch from home, so 1" away adds 0.002.
                double total = start.Extra + (start.Inside ? 0.002 * Math.Abs(start.At - home) : 0);
                // A start that already costs as much as the best is skipped.
                if (total >= bestCost) continue;
                var prints = new List<Footprint>();
                var avoid = new List<Footprint>(); if (also != null) avoid.AddRange(also);
                int tried = 0;
                foreach (var item in stack.Members) {
                    // Each member's sweep stops once RowsToCompare free rows were
                    // found; rows skipped beyond the first cost rowCost each.
                    Footprint pick = null; double pickCost = double.PositiveInfinity; int next = tried; int found = 0;
                    // Members share one row sequence: each member sweeps from the row after the
                    // previous pick, so members sorted by span stack outward from the start.
                    for (int row = tried; row < options.MaxRows && found < options.RowsToCompare; row++) {
                        // Row r lies at start.At + Direction·r·RowStep: with a start of 4.0
                        // stepping −1, rows 0, 1 and 2 are at 4.0, 3.625 and 3.25.
                        var candidate = Build(item, ToSlide(item, stack.DirX, stack.DirY, start.At + start.Direction * row * options.RowStep), options);
                        if (Hits(candidate, placed, options) || Hits(candidate, avoid, options)) continue;
                        // Example: sweeping from row 3 and picking row 5 adds 2 × 0.05 = 0.1 at
                        // the default rate.
                        found++; double c = Cost(candidate, placed, avoid, pipes, walls, blocks, options) + (row - tried) * rowCost;
                        if (c < pickCost) { pick = candidate; pickCost = c; next = row; }
                    }
                    // With no free row, the member takes row tried with a 1000 penalty, and the
                    // next member starts one row later.
                    if (pick == null) { pick = Build(item, ToSlide(item, stack.DirX, stack.DirY, start.At + start.Direction * tried * options.RowStep), options); pickCost = 1000 + Cost(pick, placed, avoid, pipes, walls, blocks, options); }
                    total += pickCost; prints.Add(pick); avoid.Add(pick); tried = next + 1;
                    // Abandons this start once it cannot beat the best; the partial list is then
                    // rejected.
                    if (total >= bestCost) break;
                }
                // Reports each start's rows and total to the optional Trace hook.
                Trace?.Invoke($"start {start.At:0.###} {(start.Direction > 0 ? "+" : "-")}{(start.Inside ? " inside" : "")}: {prints.Count}/{stack.Members.Count} placed at [{string.Join(", ", prints.Select(p => p.Slide.ToString("0.###")))}] cost {total:0.###}");
                if (prints.Count == stack.Members.Count && total < bestCost) { bestCost = total; best = prints; }
            }
            return best;
        }

        /// <summary>
        /// Optional sink for placement diagnostics; null means nothing is reported.
        /// </summary>
        internal static Action<string> Trace;

        static bool Usable(Item item) {
            // Needs at least two ticks and an axis with squared length within 1e-3 of 1.
            return item != null && item.Ticks != null && item.Ticks.Length >= 2 && Math.Abs(item.AxisX * item.AxisX + item.AxisY * item.AxisY - 1) < 1e-3;
        }

        static double Home(Stack stack) {
            double low = stack.CommonLow, high = stack.CommonHigh;
            // If the common reach is empty, the union is used instead.
            if (high < low) { low = stack.UnionLow; high = stack.UnionHigh; }
            // Narrow to the part that also lies within the end datum's reach, when
            // the two overlap.
            double datumLo = Math.Max(low, stack.DatumLow), datumHi = Math.Min(high, stack.DatumHigh);
            // Example: common [2,6] and datum [5,9] give [5,6] and home 5.5; an unbounded datum
            // leaves [2,6] and home 4.
            if (datumHi >= datumLo) { low = datumLo; high = datumHi; }
            return (low + high) / 2;
        }

        #endregion

        #region Stacking

        /// <summary>
        /// Builds stacks and sorts them into the order Plan places them.
        /// </summary>
        static List<Stack> Stacks(IEnumerable<Item> items) {
            var stacks = new List<Stack>();
            // Non-string dimensions with the same StackKey are clustered by how much
            // their reaches overlap; everything else stands alone.
            foreach (var group in items.GroupBy(i => (!i.IsString && i.StackKey != null) ? i.StackKey : null)) {
                // Strings and items without a key are stacked alone in their own slide direction,
                // so every stack holding a string has just that one member.
                if (group.Key == null) { foreach (var i in group) stacks.Add(Single(i, i.SlideX, i.SlideY)); continue; }
                // The first member's slide direction is the shared direction for the whole group.
                var first = group.First(); double dx = first.SlideX, dy = first.SlideY;
                var clusters = new List<Stack>();
                // Items are visited in order of union low, so each meets the clusters that start
                // before it.
                foreach (var item in group.OrderBy(i => { Reach(i, dx, dy, out double low, out _, out _, out _, out _, out _); return low; })) {
                    Reach(item, dx, dy, out double min, out double max, out double common, out double top, out double datumLo, out double datumHi);
                    Stack hit = null;
                    foreach (var cluster in clusters) {
                        double overlap = Math.Min(cluster.CommonHigh, max) - Math.Max(cluster.CommonLow, min);
                        double span = Math.Max(cluster.UnionHigh - cluster.UnionLow, max - min);
                        // Joins the first cluster whose common reach covers at least 60% of the
                        // larger span. Example: common [0,4] and item [1,5] give an overlap of 3 ≥
                        // 0.6 × 4, so the item joins; item [3,8] gives 1 < 3, so it starts a new
                        // cluster.
                        if (overlap >= 0.6 * span - 1e-9 && overlap >= -1e-9) { hit = cluster; break; }
                    }
                    // Union ranges grow and common and datum ranges shrink as members join.
                    if (hit == null) { hit = Single(item, dx, dy); clusters.Add(hit); stacks.Add(hit); }
                    else { hit.Members.Add(item); hit.UnionLow = Math.Min(hit.UnionLow, min); hit.UnionHigh = Math.Max(hit.UnionHigh, max);
                        hit.CommonLow = Math.Max(hit.CommonLow, common); hit.CommonHigh = Math.Min(hit.CommonHigh, top);
                        hit.DatumLow = Math.Max(hit.DatumLow, datumLo); hit.DatumHigh = Math.Min(hit.DatumHigh, datumHi); }
                }
            }
            // Shortest first, so the shortest member takes the row nearest the start.
            foreach (var stack in stacks) stack.Members = stack.Members.OrderBy(m => m.Span).ToList();
            // Stacks with strings go first, most bays first, then the widest; the
            // others follow, most members first, then the narrowest.
            return stacks.OrderByDescending(s => s.Members.Any(m => m.IsString) ? 1 : 0)
                         .ThenByDescending(s => s.Members.Any(m => m.IsString) ? s.Members.Max(m => m.Ticks.Length) : s.Members.Count)
                         .ThenBy(s => s.Members.Any(m => m.IsString) ? -s.Members[0].Span : s.Members[0].Span).ToList();
        }
        /// <summary>
        /// Builds a one-member stack whose ranges are the item's own reach along the given
        /// direction.
        /// </summary>
        static Stack Single(Item item, double dirX, double dirY) {
            Reach(item, dirX, dirY, out double low, out double high, out double common, out double top, out double datumLo, out double datumHi);
            return new Stack { DirX = dirX, DirY = dirY, UnionLow = low, UnionHigh = high, CommonLow = common, CommonHigh = top, DatumLow = datumLo, DatumHigh = datumHi, Members = { item } };
        }

        /// <summary>
        /// The positions a stack is tried from: just outside its reach on either
        /// side, leaving room for the text on the side it reads from, then samples
        /// across the common reach stepping both ways.
        /// </summary>
        static IEnumerable<Start> Starts(Stack stack, Options options) {
            var item = stack.Members[0];
            // The side the first member's text sits on, measured in the shared direction.
            double textSide = item.TextSide * Sense(item, stack.DirX, stack.DirY);
            // 1/16 + 3/32 + 1/16 = 0.21875" with the default text size.
            double textRoom = item.TextGap + item.TextHeight + 1.0 / 16;
            // Above the reach, text on the low side sits between line and reach, so it needs
            // textRoom; otherwise OutsideMargin is enough.
            yield return new Start { At = stack.UnionHigh + (textSide < 0 ? textRoom : options.OutsideMargin), Direction = 1 };
            yield return new Start { At = stack.UnionLow - (textSide > 0 ? textRoom : options.OutsideMargin), Direction = -1 };
            double low = stack.CommonLow, high = stack.CommonHigh;
            // An empty common reach gives only the two outside starts.
            if (high < low) yield break;
            if (high - low <= 2 * options.EndInset + 1e-9) {
                // Too narrow to keep EndInset from both ends: try the middle only.
                double mid = (low + high) / 2;
                yield return new Start { At = mid, Direction = 1, Inside = true };
                yield return new Start { At = mid, Direction = -1, Inside = true };
                yield break;
            }
            // Example: common [1,3] shrinks to [1.125, 2.875], and 1.75 / 0.125 + 1 gives 15
            // samples 1/8" apart.
            low += options.EndInset; high -= options.EndInset;
            int count = Math.Max(2, Math.Min(options.MaxInsideSamples, (int)Math.Ceiling((high - low) / (1.0 / 8)) + 1));
            for (int i = 0; i < count; i++) {
                // Samples are spread evenly and include both ends.
                double position = low + (high - low) * i / (count - 1);
                yield return new Start { At = position, Direction = 1, Inside = true };
                yield return new Start { At = position, Direction = -1, Inside = true };
            }
        }

        /// <summary>
        /// Puts each bay's text of a string dimension on the lowest level where it
        /// does not run into the text before it, up to MaxTextLevels levels.
        /// </summary>
        static void SpreadStringText(Item item, Options options) {
            int bays = item.Ticks.Length - 1;
            // Every bay starts on level 0, which is what is left when no widths are given.
            item.TextLevel = new int[bays];
            if (item.TextWidth == null) return;
            // rowEdge[k] is the right edge of the last text placed on level k.
            var rowEdge = new List<double>();
            for (int i = 0; i < bays; i++) {
                double middle = (item.Ticks[i] + item.Ticks[i + 1]) / 2;
                double half = (i < item.TextWidth.Length ? item.TextWidth[i] : 0.5) / 2 + options.TextPad;
                int level = 0;
                while (level < rowEdge.Count && middle - half < rowEdge[level]) level++;
                // Past MaxTextLevels, levels cycle by bay index and may overlap.
                if (level >= options.MaxTextLevels) level = i % options.MaxTextLevels;
                while (rowEdge.Count <= level) rowEdge.Add(double.NegativeInfinity);
                rowEdge[level] = middle + half;
                item.TextLevel[i] = level;
            }
        }

        #endregion
    }
}
