using System;
using System.Collections.Generic;

namespace FentaRel.Services;

// Verifies that no pipe endpoint or connected fitting moved except to its expected position,
// and that no pipe connection changed.
internal static class PipeRackIntegrity
{
    internal struct Point
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point Add(Point other) { return new Point(X + other.X, Y + other.Y, Z + other.Z); }
        public double DistanceTo(Point other) { double x = X - other.X, y = Y - other.Y, z = Z - other.Z; return Math.Sqrt(x * x + y * y + z * z); }
        public bool IsFinite { get { return !double.IsNaN(X) && !double.IsInfinity(X) && !double.IsNaN(Y) && !double.IsInfinity(Y) && !double.IsNaN(Z) && !double.IsInfinity(Z); } }
    }

    internal sealed class State
    {
        public readonly Dictionary<string, Point> Points = new Dictionary<string, Point>(StringComparer.Ordinal);
        public readonly Dictionary<string, string[]> Connections = new Dictionary<string, string[]>(StringComparer.Ordinal);
    }

    /// <summary>
    /// A closed interval whose bounds are ordered so that Start is never greater than End.
    /// </summary>
    internal struct Interval
    {
        public readonly double Start;
        public readonly double End;
        /// <summary>
        /// Swapped bounds are reordered, so (5,2) becomes Start 2, End 5.
        /// </summary>
        public Interval(double start, double end) { Start = Math.Min(start, end); End = Math.Max(start, end); }
    }

    public static string Difference(State before, State after, double tolerance, IReadOnlyDictionary<string, Point> expectedPositions = null)
    {
        // A non-positive, NaN or infinite tolerance cannot bound a distance, so verification
        // reports failure instead of passing or failing every point.
        if (before == null || after == null || !(tolerance > 0d) || double.IsInfinity(tolerance)) return "Pipe integrity could not be verified.";
        // Equal counts plus the per-key lookups below mean both states hold the same keys, so
        // added or removed entries are caught too.
        if (before.Points.Count != after.Points.Count || before.Connections.Count != after.Connections.Count) return "A pipe, curve or connector changed during rack placement.";
        // A point without an expected position may not move at all; others must end up at their expected position.
        foreach (var pair in before.Points)
        {
            Point expected;
            if (expectedPositions == null || !expectedPositions.TryGetValue(pair.Key, out expected)) expected = pair.Value;
            Point now;
            // A missing key or a NaN or infinite coordinate fails the check; a NaN distance would
            // otherwise compare false and let the point pass.
            if (!after.Points.TryGetValue(pair.Key, out now) || !expected.IsFinite || !now.IsFinite || expected.DistanceTo(now) > tolerance) return "A pipe or connected fitting moved unexpectedly (" + pair.Key + ").";
        }
        foreach (var pair in before.Connections)
        {
            string[] now;
            if (after.Connections.TryGetValue(pair.Key, out now))
            {
                // Connections are compared as sets, so order and duplicates are ignored, and a
                // null list counts as no connections.
                var beforeSet = new HashSet<string>(pair.Value ?? new string[0], StringComparer.Ordinal);
                var afterSet = new HashSet<string>(now ?? new string[0], StringComparer.Ordinal);
                if (beforeSet.SetEquals(afterSet)) continue;
            }
            // Reached when the key is absent after placement or the connected sets differ.
            return "A pipe connection changed (" + pair.Key + ").";
        }
        // Null means no difference was found; any text is the first failure met.
        return null;
    }

    /// <summary>
    /// Computes the span common to all given intervals after shrinking each by the supplied end clearance
    /// at both ends. Fails when there are no intervals or the common span is empty.
    /// </summary>
    public static bool TryCommonSpan(IEnumerable<Interval> spans, double endClearance, out double start, out double end)
    {
        // Starting from the widest span lets the first interval set both bounds.
        start = double.NegativeInfinity; end = double.PositiveInfinity;
        if (spans == null || double.IsNaN(endClearance) || double.IsInfinity(endClearance) || endClearance < 0d) return false;
        int count = 0;
        foreach (var span in spans)
        {
            if (double.IsNaN(span.Start) || double.IsInfinity(span.Start) || double.IsNaN(span.End) || double.IsInfinity(span.End)) return false;
            // Spans [0,10] and [2,12] with clearance 1 give start 3 and end 9.
            start = Math.Max(start, span.Start + endClearance);
            end = Math.Min(end, span.End - endClearance);
            count++;
        }
        // A zero-length span still succeeds; with no intervals the bounds stay infinite and the
        // result is false.
        return count > 0 && end >= start;
    }
}

internal sealed class RackRollbackException : InvalidOperationException
{
    internal RackRollbackException(string message) : base(message) { }
}
