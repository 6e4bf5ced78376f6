using System;
using System.Collections.Generic;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Routing;

/// <summary>
/// Measures for the drop from a duct tap down to a diffuser: the length and rise of the flex curve,
/// the length of a rigid transition, the face size of a neck, the small solves the layouts use, and
/// the wording of the reasons a layout is refused.
/// </summary>
internal static partial class TerminalDropRoutePolicy
{
    /// <summary>The shortest rigid straight, one inch.</summary>
    internal const double MinRigidFt      = 1.0 / 12.0;

    /// <summary>Flex under 1 inch is terrible to install.</summary>
    internal const double MinFlexRoomFt  = 1.0 / 12.0;

    private const int CurveSamples = 64;

    /// <summary>The shortest transition, 5.5 inches.</summary>
    internal const double TransitionMinFt = 5.5 / 12.0;

    /// <summary>The shortest leg, an eighth of an inch, in feet.</summary>
    internal const double MinLegFt     = 1.0 / 96.0;
    /// <summary>Tolerance on rigid lengths, an eighth of an inch.</summary>
    internal const double RigidTolFt   = 1.0 / 96.0;
    /// <summary>A solve this close lays the piece on the duct.</summary>
    internal const double SquareTol    = 0.02;
    /// <summary>1 degree off straight is sight and hand, not kit.</summary>
    internal const double InLineCos    = 0.9998;

    /// <summary>
    /// Arc length of the curve from <paramref name="start"/> to <paramref name="end"/>, measured as the
    /// sum of the chords between <see cref="CurveSamples"/> points along it.
    /// </summary>
    internal static double CurveLength(Vec3 start, Vec3 startDir, Vec3 end, Vec3 endDir)
    {
        double n = 0;
        Vec3 p0  = start;
        // Sampling starts at i = 1 because p0 already holds the start. With 64 chords the sum
        // comes out slightly short of the true arc on curved paths.
        for (int i = 1; i <= CurveSamples; i++)
        {
            Vec3 p = Curve(start, startDir, end, endDir, i / (double)CurveSamples);
            n += Vec3.Distance(p0, p);
            p0 = p;
        }
        return n;
    }

    /// <summary>
    /// Length of the transition from a neck to a round flex collar, tapering at 22.5 degrees from the
    /// larger of the neck's two sizes, never shorter than <see cref="TransitionMinFt"/>. Any size that
    /// is not finite gives <see cref="TransitionMinFt"/>.
    /// </summary>
    internal static double RevitTransitionFt(double neckWidthFt, double neckHeightFt, double flexDiameterFt)
    {
        if (!Finite(neckWidthFt) || !Finite(neckHeightFt) || !Finite(flexDiameterFt))
            return TransitionMinFt;
        double angle = 22.5 * Math.PI / 180.0;
        // Rigid taper length for a 22.5 degree half-angle: half the size difference over
        // tan(22.5°). A 1 ft neck to a 0.5 ft collar gives 0.25 / 0.4142 ≈ 0.60 ft. A collar as
        // large as the neck or larger makes this zero or negative, so the floor below applies.
        double rule  = (Math.Max(neckWidthFt, neckHeightFt) - flexDiameterFt) / 2.0 / Math.Tan(angle);
        return Math.Max(TransitionMinFt, rule);
    }

    /// <summary>
    /// How high the curve climbs above its start at its highest sampled point; zero when it never does.
    /// </summary>
    internal static double Rise(Vec3 start, Vec3 startDir, Vec3 end, Vec3 endDir)
    {
        double top = 0;
        for (int i = 1; i <= CurveSamples; i++)
            top = Math.Max(top, Curve(start, startDir, end, endDir, i / (double)CurveSamples).Z - start.Z);
        return top;
    }

    /// <summary>
    /// The size of the face the Normal points out of: a round neck's face is its diameter; a rectangular
    /// one's is its width or its height, whichever the Normal lies along.
    /// </summary>
    internal static double FaceExtentFt(string shape, double widthFt, double heightFt, double radiusFt,
                                        bool normalAlongWidth)
    {
        if (shape == "Round")
            return Finite(radiusFt) && radiusFt > 0 ? radiusFt * 2.0 : double.NaN;
        if (!Finite(widthFt) || !Finite(heightFt) || widthFt <= 0 || heightFt <= 0)
            return double.NaN;
        // The Normal lying along the width means the face is measured by the other side, the
        // height.
        return normalAlongWidth ? heightFt : widthFt;
    }

    /// <summary>
    /// A word for the way a side points: up or down, or along, across or sideways of the main.
    /// </summary>
    private static string SidewaysWord(Vec3 side, Vec3 mainAxis, bool sideOutletOverCeiling)
    {
        // About 25 degrees or less off vertical counts as up or down, before the main is ever
        // consulted.
        if (Math.Abs(side.Z) > 0.9)
            return side.Z < 0 ? "down" : "up";
        // A main axis shorter than 0.5 is treated as unknown. The side-outlet flag then picks the
        // word instead.
        if (mainAxis.Length > 0.5)
        {
            Vec3 m = mainAxis.Normalized();
            double a = Math.Abs(Vec3.Dot(in side, in m));
            // About 25 degrees or less from the main reads "along". Within about 6 degrees of
            // square reads "across", and everything between reads "sideways".
            return a > 0.9 ? "along the main" : a < 0.1 ? "across the main" : "sideways";
        }
        return sideOutletOverCeiling ? "along the main" : "sideways";
    }

    /// <summary>
    /// The answer to x·a + y·b ≈ rest (a least-squares solve, riding the first foot when the two
    /// feet are parallel).
    /// </summary>
    private static void Solve2(Vec3 rest, Vec3 a, Vec3 b, out double x, out double y)
    {
        double aa = Vec3.Dot(in a, in a), ab = Vec3.Dot(in a, in b), bb = Vec3.Dot(in b, in b),
               ra = Vec3.Dot(in rest, in a), rb = Vec3.Dot(in rest, in b), det = aa * bb - ab * ab;
        // Parallel or zero-length feet leave the 2x2 normal equations singular. The whole rest is
        // then projected onto the first foot and the second foot gets zero, and both get zero when
        // the first foot has no length.
        if (Math.Abs(det) < 1e-12)
        {
            x = aa > 1e-12 ? ra / aa : 0;
            y = 0;
            return;
        }
        // Normal-equation solve. When the rest lies outside the plane of a and b, only its
        // in-plane part is matched.
        x = (ra * bb - rb * ab) / det;
        y = (rb * aa - ra * ab) / det;
    }

    /// <summary>
    /// The exact answer to x·a + y·b + z·c ≈ rest by Cramer's rule.
    /// </summary>
    private static void Solve3(Vec3 rest, Vec3 a, Vec3 b, Vec3 c, out double x, out double y, out double z)
    {
        Vec3 cr     = Vec3.Cross(in b, in c);
        double det  = Vec3.Dot(in a, in cr);
        // Near-coplanar feet leave no unique answer. The plain dot products stand in, and they
        // match the true lengths only when the feet are unit length and mutually perpendicular.
        if (Math.Abs(det) < 1e-9)
        {   // Degenerate; fall back to the projections on each foot.
            x = Vec3.Dot(in rest, in a); y = Vec3.Dot(in rest, in b); z = Vec3.Dot(in rest, in c); return;
        }
        // Cramer's rule: each unknown is the triple product with its own column replaced by rest,
        // divided by det = a·(b×c).
        x = Vec3.Dot(in rest, Vec3.Cross(in b, in c)) / det;
        y = Vec3.Dot(in a, Vec3.Cross(in rest, in c)) / det;
        z = Vec3.Dot(in a, Vec3.Cross(in b, in rest)) / det;
    }

    /// <summary>What a short leg asks for, worded for the shape so the message is not a decoy for the wrong answer.</summary>
    private static string ShortLegReason(string shape, int leg, Vec3[] dirs, int[] elbows, double shortFt)
    {
        // The shortfall is shown in inches to one decimal, so 0.05 ft reads "0.6 in".
        string amt   = $"{shortFt * 12.0:0.#} in";
        bool vertical = Math.Abs(dirs[leg].Z) > 0.9;
        // A jog is a bend plus the run back to the side, so its two short legs say two things: the first
        // is how far the drop runs before it can turn, the second is a sideways offset too small to bend.
        if (shape.StartsWith("jog") && leg == 2)
            return vertical
                ? $"the diffuser is too close {(dirs[leg].Z < 0 ? "below" : "above")} the tap for a {elbows[0]} degree jog ({amt} short)"
                : $"the diffuser neck is too close to the tap for a {elbows[0]} degree jog ({amt} short)";
        // A near-vertical leg is reported as missing drop or rise whatever its index, ahead of the
        // neck and tap checks below.
        if (vertical) return $"there is not enough {(dirs[leg].Z < 0 ? "drop" : "rise")} for the {shape} layout ({amt} short)";
        // The last leg turns into the side inlet neck, so a short last leg means the neck sits too
        // close to make that turn.
        if (leg == dirs.Length - 1) return $"the side inlet neck is too close to turn into it for the {shape} layout ({amt} short)";
        if (leg == 0) return $"the diffuser is too close to the tap outlet for the {shape} layout ({amt} short)";
        return $"the offset is too small for the {shape} layout ({amt} short)";
    }

    /// <summary>Arc length per unit of chord for a circular arc turning through <paramref name="theta"/> radians.</summary>
    internal static double ArcPerChord(double theta)
    {
        double half = Math.Abs(theta) / 2.0;
        // Near zero the arc is its own chord. Returning 1 avoids the 0/0 from sin(0).
        if (half < 1e-6)
            return 1.0;
        // θ/2 over sin(θ/2). A quarter turn gives 0.785 / 0.707 ≈ 1.11, and a half turn gives π/2
        // ≈ 1.57.
        return half / Math.Sin(half);
    }

    /// <summary>The angle rounded to the nearest quarter turn, in radians.</summary>
    internal static double SnapToQuarterTurn(double angle)
        => Math.Round(angle / (Math.PI / 2.0)) * (Math.PI / 2.0);

    private static double Clamp(double v, double lo, double hi)
        => v < lo ? lo : v > hi ? hi : v;

    private static bool Finite(double v)
        => !double.IsNaN(v) && !double.IsInfinity(v);

    private enum LayoutKind
    {
        Line, Two, Square3, Planar45, Jog
    }

    /// <summary>
    /// The shape of one elbow: how far it runs along the attach axis, how wide it stands across it, and
    /// how far it turns.
    /// </summary>
    internal struct ElbowShape
    {
        /// <summary>Along the attach axis, in feet.</summary>
        internal double AlongFt;
        /// <summary>Across it, the width of the bend, in feet.</summary>
        internal double AcrossFt;
        /// <summary>How many degrees one elbow turns.</summary>
        internal double AngleDeg;

        /// <summary>
        /// A bend of 1 degree or less, or a zero size, marks the shape as not given.
        /// </summary>
        internal bool Valid => AlongFt > 1e-6 && AcrossFt > 1e-6 && AngleDeg > 1.0;

        internal static ElbowShape Of(double alongFt, double acrossFt, double angleDeg)
            => new ElbowShape { AlongFt = alongFt, AcrossFt = acrossFt, AngleDeg = angleDeg };
    }

    internal sealed class FlexPlan
    {
        internal bool    Feasible;
        internal string  Reason = "";
        /// <summary>The shortest bend radius declared for the flexes, or positive infinity where none is known.</summary>
        internal double  MinBendRadiusFt = double.PositiveInfinity;
        /// <summary>The catalog entry the flexes are tied to; empty where there is none.</summary>
        internal string  Code = "";
        internal double  RigidFt;
        internal double  FittingFt;
        internal double  FittingAtNeckFt;
        internal double  RiseFt;
        /// <summary>Straight run between the consecutive tie points, flex to flex.</summary>
        internal double  ChordFt;
        /// <summary>Turn of one flex, in degrees.</summary>
        internal double  BendDeg;
        /// <summary>Centreline length of one flex.</summary>
        internal double  EstimatedFlexFt;
        internal bool    TightBend;
        internal double  DipFt;
        internal double  OffAxisFt, AlongAxisFt;
    }

    internal sealed class RigidPlan
    {
        internal bool            Feasible;
        internal double          MissFt;
        internal bool            NoElbow;
        internal string          Reason = "";
        internal string          Shape = "";
        internal List<Vec3>      Dirs  = new List<Vec3>();
        internal List<double>    Legs  = new List<double>();
        internal List<int>       Elbows = new List<int>();
    }
}
