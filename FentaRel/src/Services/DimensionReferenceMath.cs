/*
 * Tolerance predicates decide whether dot products and distances between stored and observed
 * references count as parallel, perpendicular, coincident or equal in length, and a score ranks
 * candidate datums. Every member is a pure static function with no shared state.
 */
using System;

namespace FentaRel.Services;

/// <summary>Pure tolerance rules used when matching persisted and observed host-relative positions.</summary>
internal static class DimensionReferenceMath
{
    /// <summary>
    /// Equals 1/768, about 0.0013; each check compares the absolute value of a distance against it.
    /// </summary>
    internal const double PositionTolerance = 1d / (64d * 12d);
    internal const double AlignmentTolerance = 1e-5;

    internal static bool Parallel(double dot) => Math.Abs(dot) >= 1d - AlignmentTolerance;
    internal static bool Perpendicular(double dot) => Math.Abs(dot) <= AlignmentTolerance;
    internal static bool SamePosition(double distance) => Math.Abs(distance) <= PositionTolerance;

    internal static bool PointMatches(double distance) => SamePosition(distance);

    /// <summary>
    /// A null connectorDot skips the connector check instead of failing it.
    /// </summary>
    internal static bool PlaneMatches(double axisDot, double planeDistance, double? connectorDot)
        => Parallel(axisDot) && SamePosition(planeDistance) && (!connectorDot.HasValue || Parallel(connectorDot.Value));

    internal static bool AxisMatches(double axisDot, double distanceToAxis)
        => Perpendicular(axisDot) && SamePosition(distanceToAxis);

    /// <summary>Match a dimension measurement with either orientation sign on one project-length tolerance.</summary>
    internal static bool MeasurementMatches(double? actual, double expected)
        => actual is { } a && !double.IsNaN(a) && !double.IsInfinity(a)
           && expected > PositionTolerance && Math.Abs(Math.Abs(a) - Math.Abs(expected)) <= PositionTolerance;

    /// <summary>Preference rank; lower is better.</summary>
    internal static double RankDatum(double perpendicularDistance, double along, double length)
    {
        // This is how far along falls outside 0..length; for example, along 12 with length 10
        // gives 2, so a perpendicular distance of 0.1 ranks 1.1.
        double outside = Math.Max(0d, Math.Max(-along, along - length));
        return Math.Abs(perpendicularDistance) + outside * 0.5;
    }
}
