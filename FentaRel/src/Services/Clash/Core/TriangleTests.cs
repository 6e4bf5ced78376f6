using System;

namespace FentaRel.Services.Clash.Core;

/// <summary>
/// Triangle overlap, coplanar and distance tests used by the clash queries.
/// </summary>
public static partial class TriangleTests
{
    /// <summary>Plane-proximity gate.</summary>
    private const double PlaneEps = 1e-10;
    private const double SegEps = 1e-14;
    private const double RayEps = 1e-14;

    // ------------------------------------------------------------------
    // Triangle–triangle overlap (Möller 1997, intervals method)
    // ------------------------------------------------------------------

    /// <summary>Standard yes/no: is there any intersection between the two
    /// triangles? (touching or co-planar counts as intersection).</summary>
    public static bool TriTriIntersect(in Vec3 v0, in Vec3 v1, in Vec3 v2,
                                       in Vec3 u0, in Vec3 u1, in Vec3 u2)
        => TriTriIntersectWithLine(v0, v1, v2, u0, u1, u2,
                                   out _, out _, out _);

    /// <summary>
    /// Interval computation of the Möller 1997 intervals method: picks the
    /// vertex alone on its side of the other triangle's plane and computes the
    /// triangle's interval on the intersection line. Returns <c>true</c> when
    /// all three signed distances are zero, i.e. the triangles are coplanar.
    /// </summary>
    private static bool ComputeIntervalsIsectLine(
        in Vec3 vert0, in Vec3 vert1, in Vec3 vert2,
        double vv0, double vv1, double vv2,
        double d0, double d1, double d2,
        double d0d1, double d0d2,
        out double isect0, out double isect1,
        out Vec3 isectpoint0, out Vec3 isectpoint1)
    {
        // When d0·d1 > 0, v0 and v1 share a side, so v2 is the lone vertex and is passed first to
        // Isect2.
        if (d0d1 > 0.0)   // d0d2 <= 0.0 → one edge goes through the other side
        {
            Isect2(vert2, vert0, vert1, vv2, vv0, vv1, d2, d0, d1,
                   out isect0, out isect1, out isectpoint0, out isectpoint1);
            return false;
        }
        // When v0 and v2 share a side, v1 is alone.
        if (d0d2 > 0.0)
        {
            Isect2(vert1, vert0, vert2, vv1, vv0, vv2, d1, d0, d2,
                   out isect0, out isect1, out isectpoint0, out isectpoint1);
            return false;
        }
        // Here v0 is alone, or v1 and v2 lie on one side with v0 off the plane.
        if (d1 * d2 > 0.0 || d0 != 0.0)
        {
            Isect2(vert0, vert1, vert2, vv0, vv1, vv2, d0, d1, d2,
                   out isect0, out isect1, out isectpoint0, out isectpoint1);
            return false;
        }
        // The remaining cases have vertices on the plane. The first nonzero distance picks the
        // lone vertex.
        if (d1 != 0.0)
        {
            Isect2(vert1, vert0, vert2, vv1, vv0, vv2, d1, d0, d2,
                   out isect0, out isect1, out isectpoint0, out isectpoint1);
            return false;
        }
        if (d2 != 0.0)
        {
            Isect2(vert2, vert0, vert1, vv2, vv0, vv1, d2, d0, d1,
                   out isect0, out isect1, out isectpoint0, out isectpoint1);
            return false;
        }
        // Triangles are coplanar.
        isect0 = isect1 = 0.0;
        isectpoint0 = isectpoint1 = Vec3.Zero;
        return true;
    }

    // ------------------------------------------------------------------
    // Co-planar triangle–triangle test
    // ------------------------------------------------------------------

    /// <summary>
    /// Co-planar triangle-triangle intersection test: projects both triangles
    /// onto the axis plane best aligned with <paramref name="n"/>, then tests
    /// every edge pair and each vertex against the other triangle.
    /// </summary>
    private static bool CoplanarTriTri(in Vec3 n,
        in Vec3 v0, in Vec3 v1, in Vec3 v2,
        in Vec3 u0, in Vec3 u1, in Vec3 u2)
    {
        // Axis-aligned projection of the common plane, then the classic
        // edge-vs-edge + point-in-triangle test (Möller 2D).
        double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
        int i0, i1;
        // The axis where the normal is largest is dropped, and the other two are kept. If |n.X| is
        // largest, y and z remain. That keeps the projected area largest and avoids a collapse to
        // a line.
        if (ax > ay) { if (ax > az) { i0 = 1; i1 = 2; } else { i0 = 0; i1 = 1; } }
        else if (az > ay) { i0 = 0; i1 = 1; }
        else { i0 = 0; i1 = 2; }
        // (i0,i1) are the two kept axis indexes (0=x,1=y,2=z).

        if (EdgeAgainstTriEdges(v0, v1, u0, u1, u2, i0, i1)) return true;
        if (EdgeAgainstTriEdges(v1, v2, u0, u1, u2, i0, i1)) return true;
        if (EdgeAgainstTriEdges(v2, v0, u0, u1, u2, i0, i1)) return true;
        if (PointInTri2D(v0, u0, u1, u2, i0, i1)) return true;
        if (PointInTri2D(v1, u0, u1, u2, i0, i1)) return true;
        if (PointInTri2D(v2, u0, u1, u2, i0, i1)) return true;
        if (PointInTri2D(u0, v0, v1, v2, i0, i1)) return true;
        if (PointInTri2D(u1, v0, v1, v2, i0, i1)) return true;
        if (PointInTri2D(u2, v0, v1, v2, i0, i1)) return true;
        return false;
    }

    private static bool EdgeAgainstTriEdges(in Vec3 v0, in Vec3 v1,
                                            in Vec3 u0, in Vec3 u1, in Vec3 u2,
                                            int i0, int i1)
    {
        double ax = v1[i0] - v0[i0], ay = v1[i1] - v0[i1];
        if (EdgeEdgeTest(v0, u0, u1, ax, ay, i0, i1)) return true;
        if (EdgeEdgeTest(v0, u1, u2, ax, ay, i0, i1)) return true;
        if (EdgeEdgeTest(v0, u2, u0, ax, ay, i0, i1)) return true;
        return false;
    }

    private static bool EdgeEdgeTest(in Vec3 v0, in Vec3 u0, in Vec3 u1,
                                     double ax, double ay, int i0, int i1)
    {
        double bx = u0[i0] - u1[i0], by = u0[i1] - u1[i1];
        double cx = v0[i0] - u0[i0], cy = v0[i1] - u0[i1];
        double f = ay * bx - ax * by;
        double d = by * cx - bx * cy;
        // d/f and e/f are the parameters along each edge. Both must lie in [0, 1] for the edges to
        // cross, and the sign of f decides which bounds apply.
        if ((f > 0.0 && d >= 0.0 && d <= f) || (f < 0.0 && d <= 0.0 && d >= f))
        {
            double e = ax * cy - ay * cx;
            if (f > 0.0) { if (e >= 0.0 && e <= f) return true; }
            else if (e <= 0.0 && e >= f) return true;
        }
        return false;
    }

    private static bool PointInTri2D(in Vec3 p, in Vec3 u0, in Vec3 u1, in Vec3 u2,
                                     int i0, int i1)
    {
        double a = u1[i1] - u0[i1], b = -(u1[i0] - u0[i0]);
        double c = -a * u0[i0] - b * u0[i1];
        double d0 = a * p[i0] + b * p[i1] + c;

        a = u2[i1] - u1[i1]; b = -(u2[i0] - u1[i0]);
        c = -a * u1[i0] - b * u1[i1];
        double e1 = a * p[i0] + b * p[i1] + c;

        a = u0[i1] - u2[i1]; b = -(u0[i0] - u2[i0]);
        c = -a * u2[i0] - b * u2[i1];
        double e2 = a * p[i0] + b * p[i1] + c;

        // All three edge functions must share a sign. Either winding is accepted, and zero counts
        // as inside, so a point on an edge counts as touching.
        return (d0 >= 0.0 && e1 >= 0.0 && e2 >= 0.0)
            || (d0 <= 0.0 && e1 <= 0.0 && e2 <= 0.0);
    }

    // ------------------------------------------------------------------
    // Closest-point triangle pair distance
    // ------------------------------------------------------------------

    /// <summary>
    /// Closest points + distance between two triangles. When they intersect the
    /// distance is <c>0</c> and both returned points are the midpoint of the
    /// intersection segment. When clear, the distance is the minimum over every
    /// vertex-to-triangle and edge-to-edge pair. When either triangle is
    /// degenerate its longest edge is used as a segment instead.
    /// </summary>
    public static double TriTriDistance(in Vec3 a0, in Vec3 a1, in Vec3 a2,
                                        in Vec3 b0, in Vec3 b1, in Vec3 b2,
                                        out Vec3 pa, out Vec3 pb)
    {
        // ── Degenerate-triangle case ──
        if (IsDegenerate(a0, a1, a2) || IsDegenerate(b0, b1, b2))
            return DegenerateDistance(a0, a1, a2, b0, b1, b2, out pa, out pb);

        // ── Whole-triangle intersection test ──
        if (TriTriIntersectWithLine(a0, a1, a2, b0, b1, b2, out _, out Vec3 p1, out Vec3 p2))
        {
            pa = Vec3.Mid(p1, p2);
            pb = pa;
            return 0.0;
        }

        // With intersection ruled out, the minimum over six vertex-to-face pairs and nine edge
        // pairs is the triangle distance.
        double bestSq = double.PositiveInfinity;
        pa = a0; pb = b0;

        // Vertex of T1 → face of T2 (and vice versa).
        TryPoint(a0, b0, b1, b2, ref bestSq, ref pa, ref pb, pointIsB: false);
        TryPoint(a1, b0, b1, b2, ref bestSq, ref pa, ref pb, pointIsB: false);
        TryPoint(a2, b0, b1, b2, ref bestSq, ref pa, ref pb, pointIsB: false);
        TryPoint(b0, a0, a1, a2, ref bestSq, ref pa, ref pb, pointIsB: true);
        TryPoint(b1, a0, a1, a2, ref bestSq, ref pa, ref pb, pointIsB: true);
        TryPoint(b2, a0, a1, a2, ref bestSq, ref pa, ref pb, pointIsB: true);

        // Edge × edge, all 9 cross pairs.
        TryEdge(a0, a1, b0, b1, ref bestSq, ref pa, ref pb);
        TryEdge(a0, a1, b1, b2, ref bestSq, ref pa, ref pb);
        TryEdge(a0, a1, b2, b0, ref bestSq, ref pa, ref pb);
        TryEdge(a1, a2, b0, b1, ref bestSq, ref pa, ref pb);
        TryEdge(a1, a2, b1, b2, ref bestSq, ref pa, ref pb);
        TryEdge(a1, a2, b2, b0, ref bestSq, ref pa, ref pb);
        TryEdge(a2, a0, b0, b1, ref bestSq, ref pa, ref pb);
        TryEdge(a2, a0, b1, b2, ref bestSq, ref pa, ref pb);
        TryEdge(a2, a0, b2, b0, ref bestSq, ref pa, ref pb);

        return Math.Sqrt(bestSq);
    }

    /// <summary>
    /// Longest edge of a degenerate triangle, returned as a
    /// <c>start→end</c> segment pair.
    /// </summary>
    private static void LongestEdge(in Vec3 a, in Vec3 b, in Vec3 c,
                                    out Vec3 start, out Vec3 end)
    {
        double e01 = Vec3.DistanceSq(a, b);
        double e12 = Vec3.DistanceSq(a, c);
        double e20 = Vec3.DistanceSq(b, c);
        start = a; end = b;
        // On ties the earlier edge is kept, with a→b preferred.
        if (e12 > e01 && e12 >= e20) { end = c; }
        else if (e20 > e01) { start = b; end = c; }
    }

    /// <summary>
    /// Distance when at least one triangle is degenerate:
    /// <list type="bullet">
    /// <item>both degenerate → closest points of the two longest edges;</item>
    /// <item>exactly one degenerate → that triangle's longest edge vs the other
    /// full triangle.</item>
    /// </list>
    /// </summary>
    private static double DegenerateDistance(in Vec3 a0, in Vec3 a1, in Vec3 a2,
                                             in Vec3 b0, in Vec3 b1, in Vec3 b2,
                                             out Vec3 pa, out Vec3 pb)
    {
        bool aDeg = IsDegenerate(a0, a1, a2), bDeg = IsDegenerate(b0, b1, b2);
        if (aDeg && bDeg)
        {
            LongestEdge(a0, a1, a2, out Vec3 s1, out Vec3 e1);
            LongestEdge(b0, b1, b2, out Vec3 s2, out Vec3 e2);
            // The segment result is squared, hence the square root.
            return Math.Sqrt(ClosestPtSegmentSegment(s1, e1, s2, e2, out pa, out pb));
        }
        if (aDeg)
        {
            LongestEdge(a0, a1, a2, out Vec3 s, out Vec3 e);
            return SegmentTriangleDistance(s, e, b0, b1, b2, out pa, out pb);
        }
        LongestEdge(b0, b1, b2, out Vec3 bs, out Vec3 be);
        // The out arguments are swapped so pa always lies on the first triangle and pb on the
        // second.
        double d = SegmentTriangleDistance(bs, be, a0, a1, a2, out pb, out pa);
        return d;
    }

    private static void TryPoint(in Vec3 p, in Vec3 t0, in Vec3 t1, in Vec3 t2,
                                 ref double bestSq, ref Vec3 pa, ref Vec3 pb, bool pointIsB)
    {
        Vec3 q = ClosestPtPointTriangle(p, t0, t1, t2);
        double dsq = Vec3.DistanceSq(p, q);
        if (dsq < bestSq)
        {
            bestSq = dsq;
            // The points are reordered so pa stays on triangle A whichever triangle supplied the
            // vertex.
            if (pointIsB) { pa = q; pb = p; } else { pa = p; pb = q; }
        }
    }

    private static void TryEdge(in Vec3 p1, in Vec3 q1, in Vec3 p2, in Vec3 q2,
                                ref double bestSq, ref Vec3 pa, ref Vec3 pb)
    {
        double d = ClosestPtSegmentSegment(p1, q1, p2, q2, out Vec3 c1, out Vec3 c2);
        if (d < bestSq) { bestSq = d; pa = c1; pb = c2; }
    }

    private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);
}
