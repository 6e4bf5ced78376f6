using System;

namespace FentaRel.Services.Clash.Core;

/// <summary>
/// The primitive queries behind the triangle tests: the triangle–triangle
/// intersection line, closest points, segment distances and ray crossings.
/// </summary>
public static partial class TriangleTests
{
    // ------------------------------------------------------------------
    // Triangle–triangle overlap with the intersection segment
    // ------------------------------------------------------------------

    /// <summary>
    /// Möller 1997 triangle–triangle test that also reports the segment where
    /// the triangles cross. Coplanar triangles are tested in 2D; for them the
    /// segment runs between the two triangle centroids.
    /// </summary>
    public static bool TriTriIntersectWithLine(in Vec3 v0, in Vec3 v1, in Vec3 v2,
                                               in Vec3 u0, in Vec3 u1, in Vec3 u2,
                                               out bool coplanar,
                                               out Vec3 isectpt1, out Vec3 isectpt2)
    {
        coplanar = false;
        isectpt1 = isectpt2 = Vec3.Zero;

        // Plane of triangle V; signed distances of U's vertices to it.
        Vec3 n1 = Vec3.Cross(Sub(v1, v0), Sub(v2, v0));
        double d1 = -Vec3.Dot(n1, v0);
        double du0 = Vec3.Dot(n1, u0) + d1;
        double du1 = Vec3.Dot(n1, u1) + d1;
        double du2 = Vec3.Dot(n1, u2) + d1;
        if (Math.Abs(du0) < PlaneEps) du0 = 0.0;
        if (Math.Abs(du1) < PlaneEps) du1 = 0.0;
        if (Math.Abs(du2) < PlaneEps) du2 = 0.0;
        double du0du1 = du0 * du1, du0du2 = du0 * du2;
        // All of U on one side of V's plane: no overlap.
        if (du0du1 > 0.0 && du0du2 > 0.0) return false;

        // Plane of triangle U; signed distances of V's vertices to it.
        Vec3 n2 = Vec3.Cross(Sub(u1, u0), Sub(u2, u0));
        double d2 = -Vec3.Dot(n2, u0);
        double dv0 = Vec3.Dot(n2, v0) + d2;
        double dv1 = Vec3.Dot(n2, v1) + d2;
        double dv2 = Vec3.Dot(n2, v2) + d2;
        if (Math.Abs(dv0) < PlaneEps) dv0 = 0.0;
        if (Math.Abs(dv1) < PlaneEps) dv1 = 0.0;
        if (Math.Abs(dv2) < PlaneEps) dv2 = 0.0;
        double dv0dv1 = dv0 * dv1, dv0dv2 = dv0 * dv2;
        if (dv0dv1 > 0.0 && dv0dv2 > 0.0) return false;

        // Direction of the intersection line; project onto its largest axis.
        Vec3 d = Vec3.Cross(n1, n2);
        int index = 0;
        double max = Math.Abs(d.X);
        if (Math.Abs(d.Y) > max) { max = Math.Abs(d.Y); index = 1; }
        if (Math.Abs(d.Z) > max) index = 2;

        double vp0 = v0[index], vp1 = v1[index], vp2 = v2[index];
        double up0 = u0[index], up1 = u1[index], up2 = u2[index];

        coplanar = ComputeIntervalsIsectLine(v0, v1, v2, vp0, vp1, vp2, dv0, dv1, dv2,
                                             dv0dv1, dv0dv2, out double a0, out double a1,
                                             out Vec3 pa0, out Vec3 pa1);
        if (coplanar)
        {
            if (!CoplanarTriTri(n1, v0, v1, v2, u0, u1, u2)) return false;
            isectpt1 = new Vec3((v0.X + v1.X + v2.X) / 3.0, (v0.Y + v1.Y + v2.Y) / 3.0, (v0.Z + v1.Z + v2.Z) / 3.0);
            isectpt2 = new Vec3((u0.X + u1.X + u2.X) / 3.0, (u0.Y + u1.Y + u2.Y) / 3.0, (u0.Z + u1.Z + u2.Z) / 3.0);
            return true;
        }

        ComputeIntervalsIsectLine(u0, u1, u2, up0, up1, up2, du0, du1, du2,
                                  du0du1, du0du2, out double b0, out double b1,
                                  out Vec3 pb0, out Vec3 pb1);

        // Order each interval; remember which end came first.
        int smallest1 = 0, smallest2 = 0;
        if (a0 > a1) { double t = a0; a0 = a1; a1 = t; smallest1 = 1; }
        if (b0 > b1) { double t = b0; b0 = b1; b1 = t; smallest2 = 1; }
        if (a1 < b0 || b1 < a0) return false;

        // The overlap of the two intervals is the intersection segment.
        if (b0 < a0)
        {
            isectpt1 = smallest1 == 0 ? pa0 : pa1;
            if (b1 < a1) isectpt2 = smallest2 == 0 ? pb1 : pb0;
            else isectpt2 = smallest1 == 0 ? pa1 : pa0;
        }
        else
        {
            isectpt1 = smallest2 == 0 ? pb0 : pb1;
            if (b1 > a1) isectpt2 = smallest1 == 0 ? pa1 : pa0;
            else isectpt2 = smallest2 == 0 ? pb1 : pb0;
        }
        return true;
    }

    /// <summary>
    /// Interval of a triangle on the intersection line, with <paramref name="vert0"/>
    /// the vertex alone on its side of the other plane.
    /// </summary>
    private static void Isect2(in Vec3 vert0, in Vec3 vert1, in Vec3 vert2,
                               double vv0, double vv1, double vv2,
                               double d0, double d1, double d2,
                               out double isect0, out double isect1,
                               out Vec3 isectpoint0, out Vec3 isectpoint1)
    {
        double tmp = d0 / (d0 - d1);
        isect0 = vv0 + (vv1 - vv0) * tmp;
        isectpoint0 = AddScaled(vert0, Sub(vert1, vert0), tmp);
        tmp = d0 / (d0 - d2);
        isect1 = vv0 + (vv2 - vv0) * tmp;
        isectpoint1 = AddScaled(vert0, Sub(vert2, vert0), tmp);
    }

    // ------------------------------------------------------------------
    // Closest points
    // ------------------------------------------------------------------

    /// <summary>True when the triangle has (next to) no area.</summary>
    private static bool IsDegenerate(in Vec3 a, in Vec3 b, in Vec3 c)
    {
        Vec3 n = Vec3.Cross(Sub(b, a), Sub(c, a));
        double longest = Math.Max(Vec3.DistanceSq(a, b), Math.Max(Vec3.DistanceSq(b, c), Vec3.DistanceSq(c, a)));
        // Twice the area squared against the longest edge to the fourth: scale free.
        return Vec3.Dot(n, n) <= SegEps * longest * longest;
    }

    /// <summary>Closest point of triangle abc to <paramref name="p"/> (Voronoi regions).</summary>
    public static Vec3 ClosestPtPointTriangle(in Vec3 p, in Vec3 a, in Vec3 b, in Vec3 c)
    {
        Vec3 ab = Sub(b, a), ac = Sub(c, a), ap = Sub(p, a);
        double d1 = Vec3.Dot(ab, ap), d2 = Vec3.Dot(ac, ap);
        if (d1 <= 0.0 && d2 <= 0.0) return a;

        Vec3 bp = Sub(p, b);
        double d3 = Vec3.Dot(ab, bp), d4 = Vec3.Dot(ac, bp);
        if (d3 >= 0.0 && d4 <= d3) return b;

        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0.0 && d1 >= 0.0 && d3 <= 0.0)
            return AddScaled(a, ab, d1 / (d1 - d3));

        Vec3 cp = Sub(p, c);
        double d5 = Vec3.Dot(ab, cp), d6 = Vec3.Dot(ac, cp);
        if (d6 >= 0.0 && d5 <= d6) return c;

        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0.0 && d2 >= 0.0 && d6 <= 0.0)
            return AddScaled(a, ac, d2 / (d2 - d6));

        double va = d3 * d6 - d5 * d4;
        if (va <= 0.0 && (d4 - d3) >= 0.0 && (d5 - d6) >= 0.0)
            return AddScaled(b, Sub(c, b), (d4 - d3) / ((d4 - d3) + (d5 - d6)));

        // Inside the face.
        double denom = 1.0 / (va + vb + vc);
        return AddScaled(AddScaled(a, ab, vb * denom), ac, vc * denom);
    }

    /// <summary>
    /// Closest points of segments p1q1 and p2q2. Returns the SQUARED distance
    /// between <paramref name="c1"/> and <paramref name="c2"/>.
    /// </summary>
    public static double ClosestPtSegmentSegment(in Vec3 p1, in Vec3 q1, in Vec3 p2, in Vec3 q2,
                                                 out Vec3 c1, out Vec3 c2)
    {
        Vec3 d1 = Sub(q1, p1), d2 = Sub(q2, p2), r = Sub(p1, p2);
        double a = Vec3.Dot(d1, d1), e = Vec3.Dot(d2, d2), f = Vec3.Dot(d2, r);
        double s, t;

        if (a <= SegEps && e <= SegEps)
        {
            // Both segments are points.
            c1 = p1; c2 = p2;
            return Vec3.DistanceSq(c1, c2);
        }
        if (a <= SegEps)
        {
            s = 0.0;
            t = Clamp01(f / e);
        }
        else
        {
            double c = Vec3.Dot(d1, r);
            if (e <= SegEps)
            {
                t = 0.0;
                s = Clamp01(-c / a);
            }
            else
            {
                double b = Vec3.Dot(d1, d2);
                double denom = a * e - b * b;
                // Parallel segments: any s will do, take 0.
                s = denom != 0.0 ? Clamp01((b * f - c * e) / denom) : 0.0;
                t = (b * s + f) / e;
                if (t < 0.0) { t = 0.0; s = Clamp01(-c / a); }
                else if (t > 1.0) { t = 1.0; s = Clamp01((b - c) / a); }
            }
        }
        c1 = AddScaled(p1, d1, s);
        c2 = AddScaled(p2, d2, t);
        return Vec3.DistanceSq(c1, c2);
    }

    /// <summary>
    /// Distance (not squared) between segment se and triangle t0t1t2, with the
    /// closest point on the segment in <paramref name="ps"/> and on the
    /// triangle in <paramref name="pt"/>. Zero when the segment pierces the
    /// triangle.
    /// </summary>
    internal static double SegmentTriangleDistance(in Vec3 s, in Vec3 e,
                                                  in Vec3 t0, in Vec3 t1, in Vec3 t2,
                                                  out Vec3 ps, out Vec3 pt)
    {
        Vec3 dir = Sub(e, s);
        if (RayTriangle(s, dir, t0, t1, t2, out double hit) && hit <= 1.0)
        {
            ps = AddScaled(s, dir, hit);
            pt = ps;
            return 0.0;
        }

        // Otherwise the closest pair is on a triangle edge or at a segment end.
        double bestSq = ClosestPtSegmentSegment(s, e, t0, t1, out ps, out pt);
        TrySegmentEdge(s, e, t1, t2, ref bestSq, ref ps, ref pt);
        TrySegmentEdge(s, e, t2, t0, ref bestSq, ref ps, ref pt);

        Vec3 q = ClosestPtPointTriangle(s, t0, t1, t2);
        double dsq = Vec3.DistanceSq(s, q);
        if (dsq < bestSq) { bestSq = dsq; ps = s; pt = q; }
        q = ClosestPtPointTriangle(e, t0, t1, t2);
        dsq = Vec3.DistanceSq(e, q);
        if (dsq < bestSq) { bestSq = dsq; ps = e; pt = q; }

        return Math.Sqrt(bestSq);
    }

    private static void TrySegmentEdge(in Vec3 s, in Vec3 e, in Vec3 a, in Vec3 b,
                                       ref double bestSq, ref Vec3 ps, ref Vec3 pt)
    {
        double d = ClosestPtSegmentSegment(s, e, a, b, out Vec3 c1, out Vec3 c2);
        if (d < bestSq) { bestSq = d; ps = c1; pt = c2; }
    }

    // ------------------------------------------------------------------
    // Ray–triangle crossing
    // ------------------------------------------------------------------

    /// <summary>
    /// Möller–Trumbore ray test. True when the ray from <paramref name="origin"/>
    /// along <paramref name="dir"/> crosses triangle abc ahead of the origin;
    /// <paramref name="t"/> is the crossing in units of <paramref name="dir"/>.
    /// </summary>
    public static bool RayTriangle(in Vec3 origin, in Vec3 dir,
                                   in Vec3 a, in Vec3 b, in Vec3 c, out double t)
    {
        t = 0.0;
        Vec3 e1 = Sub(b, a), e2 = Sub(c, a);
        Vec3 pvec = Vec3.Cross(dir, e2);
        double det = Vec3.Dot(e1, pvec);
        // Ray parallel to the triangle plane (or a degenerate triangle).
        if (Math.Abs(det) < RayEps) return false;
        double inv = 1.0 / det;

        Vec3 tvec = Sub(origin, a);
        double u = Vec3.Dot(tvec, pvec) * inv;
        if (u < 0.0 || u > 1.0) return false;

        Vec3 qvec = Vec3.Cross(tvec, e1);
        double v = Vec3.Dot(dir, qvec) * inv;
        if (v < 0.0 || u + v > 1.0) return false;

        t = Vec3.Dot(e2, qvec) * inv;
        return t > 0.0;
    }

    private static Vec3 Sub(in Vec3 a, in Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    /// <summary><paramref name="a"/> plus <paramref name="s"/> times <paramref name="d"/>.</summary>
    private static Vec3 AddScaled(in Vec3 a, in Vec3 d, double s)
        => new Vec3(a.X + d.X * s, a.Y + d.Y * s, a.Z + d.Z * s);
}
