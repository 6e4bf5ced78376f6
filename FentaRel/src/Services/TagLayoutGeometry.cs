/*
 * Picks a position for an annotation tag in 2D plan coordinates by scoring candidate head points
 * against other tags, obstacles and leader routes. Candidates builds rings of points around the
 * nominal spot and optional slots. Choose moves the measured tag box to each point, sums its
 * padded overlap with tag boxes and obstacles, counts route conflicts, and keeps the best point by
 * a strict ordering. Leader routes are one-corner polylines from LeaderElbow or come from a
 * caller-supplied factory. Conflicts are judged with the private segment/box distance and crossing
 * helpers, and all members are static with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services
{
    internal static class TagLayoutGeometry
    {
        /// <summary>
        /// Returns true only when both values are finite and within 1e-8 of zero; NaN or infinity
        /// gives false.
        /// </summary>
        internal static bool CanVerifyLegacyStamp(double rightZ, double upZ)
        {
            return Finite(rightZ) && Finite(upZ) &&
                Math.Abs(rightZ) < 1e-8 && Math.Abs(upZ) < 1e-8;
        }

        // Everything here is plan geometry on the annotated view's right/up axes.
        internal sealed class Box
        {
            public double MinX, MinY, MaxX, MaxY;
            /// <summary>
            /// Requires finite coordinates and strictly positive width and height, so Choose and
            /// RouteConflictCount filter out a zero-area or inverted box.
            /// </summary>
            public bool Valid
            {
                get
                {
                    return Finite(MinX) && Finite(MinY) && Finite(MaxX) && Finite(MaxY) &&
                        MaxX > MinX && MaxY > MinY;
                }
            }
            /// <summary>
            /// Returns a new translated box and leaves this one unchanged, which lets Choose reuse
            /// the measured box for every candidate.
            /// </summary>
            public Box Move(Point delta)
            {
                return new Box {
                    MinX = MinX + delta.X, MinY = MinY + delta.Y,
                    MaxX = MaxX + delta.X, MaxY = MaxY + delta.Y
                };
            }
        }

        /// <summary>
        /// When both Start and End are set, ObstacleOverlap treats the obstacle as a segment
        /// widened by Radius; otherwise only Bounds is used. Choose drops any obstacle whose Bounds
        /// is null or invalid, even a segment one.
        /// </summary>
        internal sealed class Obstacle
        {
            public long HostId;
            public Box Bounds;
            public Point? Start;
            public Point? End;
            public double Radius;
        }

        internal sealed class Choice
        {
            public Point Head; public Box Bounds;
            public double Overlap; public int RouteConflicts;
        }

        internal sealed class Segment
        {
            public long OwnerId;
            public Point Start, End;
        }

        internal struct Point
        {
            public double X, Y;
            public Point(double x, double y) { X = x; Y = y; }
            public static Point operator +(Point a, Point b) { return new Point(a.X + b.X, a.Y + b.Y); }
            public static Point operator -(Point a, Point b) { return new Point(a.X - b.X, a.Y - b.Y); }
            public static Point operator *(Point a, double k) { return new Point(a.X * k, a.Y * k); }
            public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
        }

        // Criteria in order: clear of tags and obstacles, clear of routes, then minimal
        // departure from the nominal position.
        internal static Choice Choose(Point nominal, Point measuredHead, Box measuredBox,
            IEnumerable<Point> candidates, IEnumerable<Box> tags, IEnumerable<Obstacle> obstacles,
            double reach, double pad, Point? leaderHost = null,
            IEnumerable<Segment> leaderSegments = null,
            Point? preferredElbow = null,
            Func<Point, IEnumerable<Segment>> routeFactory = null)
        {
            if (measuredBox == null || !measuredBox.Valid || !Finite(reach) || reach < 0.0)
                throw new ArgumentException("A valid measured tag box and reach are required.");
            // Tags and obstacles are materialised once because every candidate scans them; a null
            // sequence makes Where throw ArgumentNullException.
            var others = tags.Where(b => b != null && b.Valid).ToList();
            var occupied = obstacles.Where(o => o != null && o.Bounds?.Valid == true).ToList();
            var existingRoutes = (leaderSegments ?? new Segment[0]).ToList();
            Choice best = null;
            // Nominal is scored first, so it wins any full tie. A later candidate replaces best
            // only if strictly better, so duplicates of nominal in candidates change nothing.
            foreach (var candidate in new[] { nominal }.Concat(candidates))
            {
                if (!Finite(candidate.X) || !Finite(candidate.Y)) continue;
                if ((candidate - nominal).Length > reach + 1e-8) continue;
                // The box keeps its offset from the head: measured head (0,0), box [1,2]x[0,1] and
                // candidate (3,4) give box [4,5]x[4,5].
                var box = measuredBox.Move(candidate - measuredHead);
                double overlap = others.Sum(other => OverlapArea(box, other, pad)) +
                                 occupied.Sum(other => ObstacleOverlap(box, other, pad));
                int routeConflicts = existingRoutes.Count(route =>
                    SegmentBoxDistance(route.Start, route.End, box) < Math.Max(pad, 1e-8));
                if (routeFactory != null || leaderHost.HasValue)
                {
                    // Without leaderHost the host is the candidate itself, so the default route
                    // collapses to zero-length segments that the filter below skips; only a
                    // routeFactory route then adds conflicts.
                    var host = leaderHost ?? candidate;
                    Point elbow = LeaderElbow(host, candidate, preferredElbow);
                    var ownRoute = routeFactory == null
                        ? new[] { new Segment { Start = host, End = elbow },
                                  new Segment { Start = elbow, End = candidate } }
                        : routeFactory(candidate);
                    foreach (var segment in ownRoute.Where(s => (s.End - s.Start).Length > 1e-8))
                    {
                        routeConflicts += others.Count(other =>
                            SegmentBoxDistance(segment.Start, segment.End, other) < Math.Max(pad, 1e-8));
                        routeConflicts += existingRoutes.Count(other =>
                            ProperCrossing(segment.Start, segment.End, other.Start, other.End));
                    }
                }
                // Ranking is lower overlap (1e-10 tolerance), then fewer route conflicts, then a
                // distance to nominal shorter by more than 1e-8. A candidate with overlap 0 and no
                // conflicts beats a closer one with overlap 0 and 2 conflicts.
                if (best != null && (overlap > best.Overlap + 1e-10 ||
                    (Math.Abs(overlap - best.Overlap) <= 1e-10 && (routeConflicts > best.RouteConflicts ||
                    (routeConflicts == best.RouteConflicts &&
                     (candidate - nominal).Length >= (best.Head - nominal).Length - 1e-8)))))
                    continue;
                best = new Choice { Head = candidate, Bounds = box, Overlap = overlap, RouteConflicts = routeConflicts };
            }
            // Reached only when no candidate passed the finiteness and reach filters.
            return best ?? throw new InvalidOperationException("No finite tag position was available.");
        }

        internal static List<Point> Candidates(Point nominal, Point along, Point across,
            Point? slotA, Point? slotB, double reach, double step)
        {
            // The exception names step even when reach is the bad value.
            if (!Finite(reach) || reach < 0.0 || !Finite(step) || step <= 0.0)
                throw new ArgumentOutOfRangeException("step");
            var result = new List<Point> { nominal };
            // Keeps only points within reach of nominal, not of the ring's own start, so rings
            // around slots are clipped to the nominal's reach. It also drops any point within 1e-8
            // of one already added.
            Action<Point> add = point => {
                if ((point - nominal).Length <= reach + 1e-8 &&
                    !result.Any(p => (p - point).Length < 1e-8)) result.Add(point);
            };
            var starts = new List<Point> { nominal };
            if (slotA.HasValue) { add(slotA.Value); starts.Add(slotA.Value); }
            if (slotB.HasValue) { add(slotB.Value); starts.Add(slotB.Value); }
            foreach (var start in starts)
            {
                // Rings lie at step, 2·step and so on up to reach, with 1e-8 tolerance for
                // accumulated rounding. Reach 1 and step 0.5 give rings at 0.5 and 1.0, eight
                // points each before deduplication.
                for (double d = step; d <= reach + 1e-8; d += step)
                {
                    add(start + (along * d)); add(start - (along * d));
                    add(start + (across * d)); add(start - (across * d));
                    // Diagonals are scaled by 1/√2 so that, with unit perpendicular axes, they sit
                    // at the same distance d as the axis points.
                    double r = d / Math.Sqrt(2.0);
                    add(start + ((along + across) * r)); add(start + ((along - across) * r));
                    add(start + ((across - along) * r)); add(start - ((along + across) * r));
                }
            }
            return result;
        }

        // Keeps the preferred elbow when it lies inside the host/tag rectangle, using an
        // axis-dominant one-corner route otherwise.
        internal static Point LeaderElbow(Point host, Point head, Point? preferred = null)
        {
            if (preferred.HasValue && Finite(preferred.Value.X) && Finite(preferred.Value.Y) &&
                preferred.Value.X >= Math.Min(host.X, head.X) &&
                preferred.Value.X <= Math.Max(host.X, head.X) &&
                preferred.Value.Y >= Math.Min(host.Y, head.Y) &&
                preferred.Value.Y <= Math.Max(host.Y, head.Y))
                return preferred.Value;
            // Otherwise the first leg runs at 45 degrees and the second is axis-parallel. Host
            // (0,0) and head (5,2) give elbow (2,2), then a horizontal leg to the head. Host (0,0)
            // and head (1,4) give elbow (1,1), then a vertical leg. When head equals host the
            // elbow is the head.
            Point d = head - host;
            return Math.Abs(d.X) >= Math.Abs(d.Y)
                ? new Point(host.X + Math.Sign(d.X) * Math.Abs(d.Y), head.Y)
                : new Point(head.X, host.Y + Math.Sign(d.Y) * Math.Abs(d.X));
        }

        internal static double OverlapArea(Box a, Box b, double pad)
        {
            // Both extents are widened by 2·pad, so boxes closer than 2·pad count as overlapping.
            // With a [0,1]x[0,1], b [1.5,2.5]x[0,1] and pad 0.5, width is 0.5, height 2 and area
            // 1. With pad 0.2 the width is -0.1 and the result is 0.
            double width = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX) + (2.0 * pad);
            double height = Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY) + (2.0 * pad);
            return width > 0.0 && height > 0.0 ? width * height : 0.0;
        }

        // Counts only distinct other tags/routes. The two candidate route segments
        // deliberately meet at their shared elbow, and touching is not a crossing.
        internal static int RouteConflictCount(Box head, IEnumerable<Box> otherText,
            IEnumerable<Segment> otherRoutes, IEnumerable<Segment> ownRoute, double pad)
        {
            // Applies the same counting as the route step inside Choose to a given head box and
            // own route. With pad at or below zero, the 1e-8 floor means only contact counts as
            // near.
            var text = otherText.Where(b => b != null && b.Valid).ToList();
            var routes = otherRoutes.ToList();
            int conflicts = routes.Count(route =>
                SegmentBoxDistance(route.Start, route.End, head) < Math.Max(pad, 1e-8));
            foreach (var segment in ownRoute.Where(s => (s.End - s.Start).Length > 1e-8))
            {
                conflicts += text.Count(box =>
                    SegmentBoxDistance(segment.Start, segment.End, box) < Math.Max(pad, 1e-8));
                conflicts += routes.Count(route =>
                    ProperCrossing(segment.Start, segment.End, route.Start, route.End));
            }
            return conflicts;
        }

        // A segment obstacle is measured by its distance to the box against its radius
        // band. Obstacles without a segment keep their rectangle bounds.
        internal static double ObstacleOverlap(Box box, Obstacle obstacle, double pad)
        {
            if (!obstacle.Start.HasValue || !obstacle.End.HasValue)
                return OverlapArea(box, obstacle.Bounds, pad);
            // Radius 1 and pad 0.25 give required 1.5. A distance of 0.5 on a 2 by 4 box then
            // scores (1.5 - 0.5)·2 = 2. A negative radius is treated as 0.
            double required = Math.Max(0.0, obstacle.Radius) + (2.0 * pad);
            double distance = SegmentBoxDistance(obstacle.Start.Value, obstacle.End.Value, box);
            if (distance >= required) return 0.0;
            // Scaled with the tag like text overlap.
            double scale = Math.Min(box.MaxX - box.MinX, box.MaxY - box.MinY);
            return (required - distance) * scale;
        }

        /// <summary>
        /// Gives the distance between segment ab and the filled box, which is 0 when they touch or
        /// ab lies inside. If ab crosses no edge, the closest approach runs from an endpoint of ab
        /// to the box or from a box corner to ab, so those minima suffice.
        /// </summary>
        private static double SegmentBoxDistance(Point a, Point b, Box box)
        {
            // Distance from a point to the box, 0 inside or on the boundary.
            Func<Point, double> pointBox = p =>
                Math.Sqrt(Square(Math.Max(0.0, Math.Max(box.MinX - p.X, p.X - box.MaxX))) +
                          Square(Math.Max(0.0, Math.Max(box.MinY - p.Y, p.Y - box.MaxY))));
            var corners = new[] {
                new Point(box.MinX, box.MinY), new Point(box.MaxX, box.MinY),
                new Point(box.MaxX, box.MaxY), new Point(box.MinX, box.MaxY)
            };
            double result = Math.Min(pointBox(a), pointBox(b));
            for (int i = 0; i < 4; i++)
            {
                Point c = corners[i], d = corners[(i + 1) % 4];
                // Parallel edges report no intersection here, but a segment lying along an edge
                // still gets 0 through its endpoint or corner distances.
                if (Intersects(a, b, c, d)) return 0.0;
                result = Math.Min(result, PointSegment(c, a, b));
            }
            return result;
        }

        private static double PointSegment(Point p, Point a, Point b)
        {
            Point ab = b - a;
            double lengthSquared = Square(ab.X) + Square(ab.Y);
            // The projection parameter, clamped to [0,1], picks the nearest point on the segment;
            // a near-zero-length segment uses a. For p (1,1), a (0,0) and b (2,0), t is 0.5, the
            // foot is (1,0) and the distance is 1.
            double t = lengthSquared < 1e-18 ? 0.0 :
                Math.Max(0.0, Math.Min(1.0, (((p.X - a.X) * ab.X) + ((p.Y - a.Y) * ab.Y)) / lengthSquared));
            return (p - (a + (ab * t))).Length;
        }

        private static bool Intersects(Point a, Point b, Point c, Point d)
        {
            Func<Point, Point, double> cross = (p, q) => (p.X * q.Y) - (p.Y * q.X);
            double denominator = cross(b - a, d - c);
            // Parallel or collinear pairs, including overlapping collinear ones, return false;
            // ProperCrossing handles the collinear case itself.
            if (Math.Abs(denominator) < 1e-12) return false;
            double t = cross(c - a, d - c) / denominator;
            double u = cross(c - a, b - a) / denominator;
            // t locates the hit on ab and u on cd. Inclusive bounds make touching at an endpoint
            // count.
            return t >= 0.0 && t <= 1.0 && u >= 0.0 && u <= 1.0;
        }

        // Merely sharing an endpoint is not a conflict, but sharing more than a point
        // with another route is.
        private static bool ProperCrossing(Point a, Point b, Point c, Point d)
        {
            Point ab = b - a;
            double length = ab.Length;
            if (length <= 1e-8 || (d - c).Length <= 1e-8) return false;
            Point unit = ab * (1.0 / length);
            Point ac = c - a, ad = d - a;
            // The pair is collinear when both c and d lie within 1e-8 of the infinite line through
            // ab.
            bool collinear = Math.Abs((unit.X * ac.Y) - (unit.Y * ac.X)) <= 1e-8 &&
                             Math.Abs((unit.X * ad.Y) - (unit.Y * ad.X)) <= 1e-8;
            if (collinear)
            {
                double s1 = (unit.X * ac.X) + (unit.Y * ac.Y);
                double s2 = (unit.X * ad.X) + (unit.Y * ad.Y);
                // Takes the overlap of the projected interval with [0, length]. With a (0,0), b
                // (4,0), c (3,0) and d (6,0) it is 4 - 3 = 1, a conflict; with c (4,0) it is 4 - 4
                // = 0, only contact.
                double overlap = Math.Min(length, Math.Max(s1, s2)) -
                                 Math.Max(0.0, Math.Min(s1, s2));
                return overlap > 1e-8;
            }
            // Shared endpoints are contact, not a crossing.
            if ((a - c).Length < 1e-8 || (a - d).Length < 1e-8 ||
                (b - c).Length < 1e-8 || (b - d).Length < 1e-8) return false;
            // An endpoint of one segment lying inside the other, as in a T junction, still counts
            // as a crossing.
            return Intersects(a, b, c, d);
        }

        private static double Square(double value) { return value * value; }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
