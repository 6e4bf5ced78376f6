using System;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Electrical;

/// <summary>
/// Pure geometry used by the router. It works on connector positions and
/// directions only, so routing decisions can be tested without launching
/// Revit.
/// </summary>
internal static class MultiSystemRouteGeometry
{
    internal const double PositionTolerance = 0.0001;
    /// <summary>
    /// Cosine threshold; 0.99999 corresponds to about 0.256 degrees between the two directions.
    /// </summary>
    internal const double DirectionDot = 0.99999;     // About 0.25 degrees.

    internal static double ElbowBendRadians(Vec3 inletOut, Vec3 outletOut)
    {
        // The connector directions both point out of the element. A
        // straight pass-through has opposite directions and gives zero.
        return Math.Acos(Math.Max(-1, Math.Min(1,
            -Vec3.Dot(Unit(inletOut), Unit(outletOut)))));
    }

    internal static bool HasElbowBend(
        Vec3 inletOut,
        Vec3 outletOut,
        double requestedRadians)
    {
        // Zero and 180 degrees are rejected, since neither is a bend.
        if (!Finite(requestedRadians) || requestedRadians <= 1e-6 || requestedRadians >= Math.PI - 1e-6)
            throw new InvalidOperationException("A route elbow needs a bend between zero and 180 degrees.");
        Vec3 a = Unit(inletOut), b = Unit(outletOut);
        // The check compares cosines within 0.0001, so the angle tolerance widens near 0 and 180
        // degrees; at 90° it is about 0.0057 degrees.
        return Math.Abs(-Vec3.Dot(a, b) - Math.Cos(requestedRadians))
            <= PositionTolerance;
    }

    internal static bool SameDirection(Vec3 a, Vec3 b)
    {
        // Zero-length or non-finite vectors return false here instead of throwing, unlike Unit.
        if (!a.IsFinite || !b.IsFinite || a.Length < 1e-9 || b.Length < 1e-9) return false;
        Vec3 ua = Unit(a), ub = Unit(b);
        return Vec3.Dot(ua, ub) >= DirectionDot;
    }

    /// <summary>
    /// True when two connectors coincide and face each other, so they may
    /// be docked.
    /// </summary>
    internal static bool CanDock(Vec3 firstPoint, Vec3 firstOut, Vec3 secondPoint, Vec3 secondOut)
    {
        return firstPoint.IsFinite && secondPoint.IsFinite
            && Vec3.Distance(firstPoint, secondPoint) <= PositionTolerance
            && SameDirection(firstOut, -secondOut);
    }

    internal static double CenterlineForBottom(double bottom, double halfHeight, double insulation)
    {
        if (!Finite(bottom) || !Finite(halfHeight) || !Finite(insulation)
            || halfHeight <= 0 || insulation < 0)
            throw new InvalidOperationException("The pipe envelope could not be measured for bottom alignment.");
        // The bottom is taken at the outside of the insulation, not at
        // the pipe itself.
        double centerline = bottom + halfHeight + insulation;
        // The sum of finite inputs can still overflow to infinity.
        if (!Finite(centerline)) throw new InvalidOperationException("The requested row elevation is not finite.");
        return centerline;
    }

    private static Vec3 PlanUnit(Vec3 direction)
    {
        Vec3 u = Unit(direction);
        // Any vertical component beyond 1e-6 after normalising is rejected, not flattened.
        if (Math.Abs(u.Z) > 1e-6)
            throw new InvalidOperationException("This router requires planar directions.");
        return u;
    }

    private static Vec3 Unit(Vec3 value)
    {
        if (!value.IsFinite || !Finite(value.Length) || value.Length <= 1e-9)
            throw new InvalidOperationException("The routing connector direction is unavailable.");
        return value.Normalized();
    }

    private static bool Finite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
