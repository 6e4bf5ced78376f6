using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Routing;

/// <summary>
/// The flex curve, the flex runout plan and the rigid runout layouts.
/// </summary>
internal static partial class TerminalDropRoutePolicy
{
    /// <summary>
    /// Point <paramref name="t"/> (0..1) of the flex curve: a cubic Bezier leaving the start along
    /// <paramref name="startDir"/> and arriving at the end against <paramref name="endDir"/> (the end
    /// connector's outward direction), with handles a third of the chord long.
    /// </summary>
    private static Vec3 Curve(Vec3 start, Vec3 startDir, Vec3 end, Vec3 endDir, double t)
    {
        double h = Vec3.Distance(start, end) / 3.0;
        Vec3 a = startDir.Length > 1e-12 ? startDir.Normalized() : Vec3.Zero;
        Vec3 b = endDir.Length > 1e-12 ? endDir.Normalized() : Vec3.Zero;
        Vec3 p1 = Add(start, a, h), p2 = Add(end, b, h);
        double u = 1.0 - t, w0 = u * u * u, w1 = 3 * u * u * t, w2 = 3 * u * t * t, w3 = t * t * t;
        return new Vec3(w0 * start.X + w1 * p1.X + w2 * p2.X + w3 * end.X,
                        w0 * start.Y + w1 * p1.Y + w2 * p2.Y + w3 * end.Y,
                        w0 * start.Z + w1 * p1.Z + w2 * p2.Z + w3 * end.Z);
    }

    /// <summary>
    /// Plans a flex runout: rigid round along the outlet (as little as lets the flex reach within
    /// <paramref name="flexFt"/>), a fitting ahead of the flex, the flex curve, and a fitting on the
    /// neck. An infeasible plan carries a reason and a code (input, behind, turn, room, reach, radius).
    /// </summary>
    internal static FlexPlan PlanFlexRunout(Vec3 outlet, Vec3 outletOut, Vec3 neck, Vec3 neckOut,
                                            double flexFt, double fittingFt, double flexDiameterFt,
                                            double fittingAtNeckFt, string fittingName)
    {
        var plan = new FlexPlan { FittingFt = fittingFt, FittingAtNeckFt = fittingAtNeckFt };
        if (!outlet.IsFinite || !outletOut.IsFinite || !neck.IsFinite || !neckOut.IsFinite || outletOut.Length < 1e-9
            || neckOut.Length < 1e-9 || !Finite(flexFt) || flexFt <= 0 || !Finite(fittingFt) || fittingFt < 0
            || !Finite(flexDiameterFt) || flexDiameterFt <= 0 || !Finite(fittingAtNeckFt) || fittingAtNeckFt < 0)
        {
            plan.Reason = "outlet, neck or flex sizes could not be read"; plan.Code = "input"; return plan;
        }
        Vec3 u = outletOut.Normalized(), n = neckOut.Normalized();
        Vec3 toNeck = Sub(neck, outlet);
        plan.AlongAxisFt = Vec3.Dot(toNeck, u);
        plan.OffAxisFt = Sub(toNeck, Scale(u, plan.AlongAxisFt)).Length;
        // The flex ends where the neck fitting ends, and arrives against the neck's outward direction.
        Vec3 end = Add(neck, n, fittingAtNeckFt);
        double along = Vec3.Dot(Sub(end, outlet), u);
        plan.BendDeg = Math.Acos(Clamp(-Vec3.Dot(u, n), -1, 1)) * 180.0 / Math.PI;
        if (along <= 0)
        {
            plan.Reason = "the diffuser neck lies behind the tap outlet"; plan.Code = "behind"; return plan;
        }
        if (plan.BendDeg > 90.0 + 1.0)
        {
            plan.Reason = $"the flex would have to turn {plan.BendDeg:0} degrees to reach a neck facing {SidewaysWord(n, Vec3.Zero, false)}"; plan.Code = "turn"; return plan;
        }
        double room = along - fittingFt;
        if (room < MinFlexRoomFt)
        {
            plan.Reason = $"there is no room for the flex between the tap outlet and the {fittingName} on the neck"; plan.Code = "room"; return plan;
        }
        // The least rigid run that brings the flex length within reach, by bisection on the run.
        double Length(double rigid) { Vec3 s = Add(outlet, u, rigid + fittingFt); return CurveLength(s, u, end, n); }
        double rigidFt = 0;
        double most = Math.Max(0, room - MinFlexRoomFt);
        if (Length(0) > flexFt)
        {
            if (Length(most) > flexFt)
            {
                plan.Reason = $"the flex would need about {Length(most):0.#} ft to reach the neck, more than its {flexFt:0.#} ft"; plan.Code = "reach"; return plan;
            }
            double lo = 0, hi = most;
            for (int i = 0; i < 50; i++) { double mid = (lo + hi) / 2; if (Length(mid) > flexFt) lo = mid; else hi = mid; }
            rigidFt = Math.Max(hi, MinRigidFt);
            if (rigidFt > most) rigidFt = hi;
        }
        Vec3 start = Add(outlet, u, rigidFt + fittingFt);
        plan.RigidFt = rigidFt;
        plan.ChordFt = Vec3.Distance(start, end);
        plan.EstimatedFlexFt = CurveLength(start, u, end, n);
        plan.RiseFt = Rise(start, u, end, n);
        // Tightest bend: the smallest circle through three neighbouring samples.
        var points = Enumerable.Range(0, CurveSamples + 1).Select(i => Curve(start, u, end, n, i / (double)CurveSamples)).ToList();
        double radius = double.PositiveInfinity, dip = 0;
        for (int i = 1; i < points.Count - 1; i++)
        {
            Vec3 a = Sub(points[i], points[i - 1]), b = Sub(points[i + 1], points[i]), c = Sub(points[i + 1], points[i - 1]);
            double area2 = Vec3.Cross(a, b).Length;
            if (area2 > 1e-12) radius = Math.Min(radius, a.Length * b.Length * c.Length / (2.0 * area2));
        }
        // How far the flex runs past the neck fitting end before turning back into it.
        foreach (var p in points) dip = Math.Max(dip, -Vec3.Dot(Sub(p, end), n));
        plan.MinBendRadiusFt = radius;
        plan.DipFt = dip;
        if (radius < flexDiameterFt / 2.0)
        {
            plan.Reason = $"the flex would kink at about a {radius * 12.0:0.#} in bend radius"; plan.Code = "radius"; return plan;
        }
        plan.TightBend = radius < flexDiameterFt;
        plan.Feasible = true;
        return plan;
    }

    /// <summary>
    /// The points of a flex runout: the outlet, the start of the flex after the rigid run and its
    /// fitting, <paramref name="samples"/> points along the flex, and the neck.
    /// </summary>
    internal static List<Vec3> FlexPath(Vec3 outlet, Vec3 outletOut, Vec3 neck, Vec3 neckOut, double rigidFt,
                                        int samples, double fittingFt, double fittingAtNeckFt)
    {
        Vec3 u = outletOut.Length > 1e-12 ? outletOut.Normalized() : Vec3.Zero;
        Vec3 n = neckOut.Length > 1e-12 ? neckOut.Normalized() : Vec3.Zero;
        Vec3 start = Add(outlet, u, Math.Max(0, rigidFt) + Math.Max(0, fittingFt)), end = Add(neck, n, Math.Max(0, fittingAtNeckFt));
        var path = new List<Vec3> { outlet };
        if (Vec3.Distance(outlet, start) > 1e-9) path.Add(start);
        int count = Math.Max(1, samples);
        for (int i = 1; i <= count; i++) path.Add(Curve(start, u, end, n, i / (double)count));
        if (Vec3.Distance(end, neck) > 1e-9) path.Add(neck);
        return path;
    }

    /// <summary>
    /// Lays out a rigid runout from the outlet to the neck out of straights and 45/90 elbows: a
    /// straight line, one elbow, a jog, two 45s in a plane, or a squared three-leg. Legs are solved
    /// so the run lands on the neck facing it; the first layout that lands wins.
    /// </summary>
    internal static RigidPlan PlanRigidRunout(Vec3 outlet, Vec3 outletOut, Vec3 neck, Vec3 neckOut,
                                              bool d1To45, ElbowShape shape45, ElbowShape shape90, Vec3 mainAxis)
    {
        var plan = new RigidPlan();
        if (!outlet.IsFinite || !outletOut.IsFinite || !neck.IsFinite || !neckOut.IsFinite || outletOut.Length < 1e-9 || neckOut.Length < 1e-9)
        {
            plan.Reason = "outlet or neck geometry could not be read"; return plan;
        }
        Vec3 d0 = outletOut.Normalized(), dF = (-neckOut).Normalized();
        Vec3 rest = Sub(neck, outlet);
        double c = Vec3.Dot(d0, dF);
        var tries = new List<(LayoutKind Kind, Vec3[] Dirs, int[] Elbows)>();
        Vec3 lateral = Sub(rest, Scale(d0, Vec3.Dot(rest, d0)));
        if (c >= InLineCos)
        {
            tries.Add((LayoutKind.Line, new[] { d0 }, new int[0]));
            if (lateral.Length > RigidTolFt)
            {
                Vec3 side = lateral.Normalized();
                foreach (int deg in d1To45 ? new[] { 45, 90 } : new[] { 90, 45 })
                    tries.Add((LayoutKind.Jog, new[] { d0, deg == 45 ? Add(d0, side, 1.0).Normalized() : side, d0 }, new[] { deg, deg }));
            }
        }
        else if (Math.Abs(c) <= 1.0 - InLineCos)
        {
            if (d1To45) tries.Add((LayoutKind.Planar45, new[] { d0, Add(d0, dF, 1.0).Normalized(), dF }, new[] { 45, 45 }));
            tries.Add((LayoutKind.Two, new[] { d0, dF }, new[] { 90 }));
            if (!d1To45) tries.Add((LayoutKind.Planar45, new[] { d0, Add(d0, dF, 1.0).Normalized(), dF }, new[] { 45, 45 }));
            Vec3 across = Vec3.Cross(d0, dF).Normalized();
            if (Vec3.Dot(rest, across) < 0) across = -across;
            tries.Add((LayoutKind.Square3, new[] { d0, across, dF }, new[] { 90, 90 }));
        }
        else if (Math.Abs(c - Math.Cos(Math.PI / 4)) <= 1.0 - InLineCos)
            tries.Add((LayoutKind.Two, new[] { d0, dF }, new[] { 45 }));
        if (tries.Count == 0)
        {
            plan.Reason = $"the diffuser neck faces {SidewaysWord(neckOut.Normalized(), mainAxis, false)}, which no 45 or 90 degree layout from this outlet reaches";
            return plan;
        }
        RigidPlan first = null;
        foreach (var attempt in tries)
        {
            var laid = Lay(attempt.Kind, attempt.Dirs, attempt.Elbows, rest, shape45, shape90);
            if (laid.Feasible) return laid;
            first ??= laid;
        }
        return first;
    }

    /// <summary>Solves the straights of one layout and checks it lands on the neck.</summary>
    private static RigidPlan Lay(LayoutKind kind, Vec3[] dirs, int[] elbows, Vec3 rest, ElbowShape shape45, ElbowShape shape90)
    {
        var plan = new RigidPlan
        {
            Shape = kind == LayoutKind.Line ? "straight" : kind == LayoutKind.Two ? "one elbow" : kind == LayoutKind.Square3 ? "square"
                  : kind == LayoutKind.Planar45 ? "45 offset" : "jog " + elbows[0],
            NoElbow = elbows.Length == 0, Dirs = dirs.ToList(), Elbows = elbows.ToList()
        };
        // Each elbow carries the run its own length along the incoming leg and its width toward the outgoing one.
        for (int i = 0; i < elbows.Length; i++)
        {
            var shape = elbows[i] == 45 ? shape45 : shape90;
            if (!shape.Valid) { plan.Reason = $"no {elbows[i]} degree elbow size is known for the {plan.Shape} layout"; return plan; }
            Vec3 a = dirs[i], b = dirs[i + 1];
            Vec3 turn = Sub(b, Scale(a, Vec3.Dot(a, b)));
            if (turn.Length > 1e-9) turn = turn.Normalized();
            rest = Sub(Sub(rest, Scale(a, shape.AlongFt)), Scale(turn, shape.AcrossFt));
        }
        double[] legs = new double[dirs.Length];
        if (dirs.Length == 1) legs[0] = Vec3.Dot(rest, dirs[0]);
        else if (dirs.Length == 2) Solve2(rest, dirs[0], dirs[1], out legs[0], out legs[1]);
        else if (Math.Abs(Vec3.Dot(dirs[0], Vec3.Cross(dirs[1], dirs[2]))) < 1e-9)
        {
            // Coplanar legs leave one straight free: the first stays empty, or else the last.
            Solve2(rest, dirs[1], dirs[2], out legs[1], out legs[2]);
            if (legs[1] < -RigidTolFt || legs[2] < -RigidTolFt)
            {
                Solve2(rest, dirs[0], dirs[1], out double x, out double y);
                if (x >= -RigidTolFt && y >= -RigidTolFt) { legs[0] = x; legs[1] = y; legs[2] = 0; }
            }
        }
        else Solve3(rest, dirs[0], dirs[1], dirs[2], out legs[0], out legs[1], out legs[2]);
        for (int i = 0; i < legs.Length; i++)
        {
            if (legs[i] < -RigidTolFt)
            {
                plan.Reason = ShortLegReason(plan.Shape, i, dirs, elbows, -legs[i]);
                plan.Legs = legs.ToList(); return plan;
            }
            if (legs[i] < MinLegFt) legs[i] = 0;
        }
        Vec3 reached = Vec3.Zero;
        for (int i = 0; i < legs.Length; i++) reached = Add(reached, dirs[i], legs[i]);
        plan.Legs = legs.ToList();
        plan.MissFt = Vec3.Distance(reached, rest);
        if (plan.MissFt > RigidTolFt)
        {
            plan.Reason = $"the {plan.Shape} layout misses the neck by {plan.MissFt * 12.0:0.#} in"; return plan;
        }
        plan.Feasible = true;
        return plan;
    }

    private static Vec3 Add(Vec3 p, Vec3 d, double s) => new Vec3(p.X + d.X * s, p.Y + d.Y * s, p.Z + d.Z * s);

    private static Vec3 Sub(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static Vec3 Scale(Vec3 d, double s) => new Vec3(d.X * s, d.Y * s, d.Z * s);
}
