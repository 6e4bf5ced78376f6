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

    /// <summary>
    /// Offset corner of two legs shifted by lateralFt to their left (plan normal (-y, x)): the
    /// meeting point of the two shifted lines. Parallel legs keep the first leg's shifted corner.
    /// </summary>
    internal static Vec3 MiterCorner(Vec3 spineCorner, Vec3 d1, Vec3 d2, double lateralFt)
    {
        if (!spineCorner.IsFinite || !Finite(lateralFt))
            throw new InvalidOperationException("The route corner is not finite.");
        Vec3 u1 = PlanUnit(d1), u2 = PlanUnit(d2);
        double cross = u1.X * u2.Y - u1.Y * u2.X;
        // Shifted corners: O + n1·lat and O + n2·lat, with n = (-y, x).
        double ax = -u1.Y * lateralFt, ay = u1.X * lateralFt, bx = -u2.Y * lateralFt, by = u2.X * lateralFt;
        double t = Math.Abs(cross) < 1e-9 ? 0 : ((bx - ax) * u2.Y - (by - ay) * u2.X) / cross;
        return new Vec3(spineCorner.X + ax + u1.X * t, spineCorner.Y + ay + u1.Y * t, spineCorner.Z);
    }

    /// <summary>
    /// Length from start to end along the leg direction; throws when the end does not lie
    /// forward of the start.
    /// </summary>
    internal static double ForwardLength(Vec3 start, Vec3 end, Vec3 direction)
    {
        if (!start.IsFinite || !end.IsFinite)
            throw new InvalidOperationException("The route leg ends are not finite.");
        Vec3 u = Unit(direction);
        double length = Vec3.Dot(new Vec3(end.X - start.X, end.Y - start.Y, end.Z - start.Z), u);
        if (!Finite(length) || length <= PositionTolerance)
            throw new InvalidOperationException("The route leg is too short for its corner fittings.");
        return length;
    }

    /// <summary>
    /// Setback along the incoming leg: the measured outlet offset from the miter point is split
    /// into its incoming-leg and outgoing-leg parts, and the incoming part is returned.
    /// </summary>
    internal static double IncomingSetback(Vec3 miterPoint, Vec3 measuredOutlet, Vec3 incoming, Vec3 outgoing)
    {
        if (!miterPoint.IsFinite || !measuredOutlet.IsFinite)
            throw new InvalidOperationException("The corner fitting could not be measured.");
        Vec3 a = PlanUnit(incoming), b = PlanUnit(outgoing);
        double cross = a.X * b.Y - a.Y * b.X;
        if (Math.Abs(cross) < 1e-9)
            throw new InvalidOperationException("A corner needs two non-parallel legs.");
        double wx = measuredOutlet.X - miterPoint.X, wy = measuredOutlet.Y - miterPoint.Y;
        double setback = (wx * b.Y - wy * b.X) / cross;
        if (!Finite(setback) || setback < -PositionTolerance)
            throw new InvalidOperationException("The corner fitting setback is not measurable.");
        return Math.Max(0, setback);
    }

    /// <summary>
    /// Signed angle (right-hand about the inlet direction) that turns the outlet direction to
    /// face the new leg while the inlet axis stays fixed.
    /// </summary>
    internal static double DockAxisRotation(Vec3 inletOut, Vec3 outletOut, Vec3 newDirection)
    {
        Vec3 axis = Unit(inletOut), o = Unit(outletOut), n = Unit(newDirection);
        double oa = Vec3.Dot(o, axis), na = Vec3.Dot(n, axis);
        Vec3 op = new Vec3(o.X - axis.X * oa, o.Y - axis.Y * oa, o.Z - axis.Z * oa);
        Vec3 np = new Vec3(n.X - axis.X * na, n.Y - axis.Y * na, n.Z - axis.Z * na);
        if (op.Length < 1e-9 || np.Length < 1e-9 || Math.Abs(oa - na) > PositionTolerance)
            throw new InvalidOperationException("The elbow outlet cannot be turned about its inlet to face the route.");
        return Math.Atan2(Vec3.Dot(axis, Vec3.Cross(op, np)), Vec3.Dot(op, np));
    }

    /// <summary>
    /// The next pick snapped onto the plan axis (the view's right or up, flattened to plan) it
    /// lies within tolDeg of, as seen from the previous pick; Z is kept. A pick within tolerance
    /// of neither axis, or on top of the previous one, comes back unchanged.
    /// </summary>
    internal static Vec3 SnapToPlanAxes(Vec3 prev, Vec3 next, Vec3 right, Vec3 up, double tolDeg)
    {
        if (!prev.IsFinite || !next.IsFinite || !Finite(tolDeg) || tolDeg <= 0) return next;
        Vec3 r = new Vec3(right.X, right.Y, 0), u = new Vec3(up.X, up.Y, 0);
        // A view without a usable plan axis (an elevation's up, say) snaps to the project axes.
        if (!r.IsFinite || r.Length < 1e-9) r = new Vec3(1, 0, 0);
        r = r.Normalized();
        if (!u.IsFinite || u.Length < 1e-9 || Math.Abs(Vec3.Dot(r, u.Normalized())) > 0.99) u = new Vec3(-r.Y, r.X, 0);
        u = u.Normalized();
        double dx = next.X - prev.X, dy = next.Y - prev.Y;
        double along = dx * r.X + dy * r.Y, across = dx * u.X + dy * u.Y;
        if (Math.Sqrt(along * along + across * across) < 1e-9) return next;
        double angle = Math.Atan2(Math.Abs(across), Math.Abs(along));
        double tol = tolDeg * Math.PI / 180.0;
        // The nearer axis wins; at a tie, the right axis.
        if (angle <= tol && angle <= Math.PI / 2 - angle)
            return new Vec3(prev.X + r.X * along, prev.Y + r.Y * along, next.Z);
        if (Math.PI / 2 - angle <= tol)
            return new Vec3(prev.X + u.X * across, prev.Y + u.Y * across, next.Z);
        return next;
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
