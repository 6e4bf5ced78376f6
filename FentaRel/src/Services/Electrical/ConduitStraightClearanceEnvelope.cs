/*
 * Certifies that a straight conduit's own fine-detail geometry consists only of capped cylinders
 * coaxial with its location line, then returns an extruded cylinder enlarged by the clearance. The
 * checks run in order: inputs and the line, then the native geometry objects, then per solid its
 * faces, its edges and its cap loops. Any failed check returns through Refuse with a tag and an
 * accumulated trace of the values seen so far. The axis, length and largest accepted radius carry
 * through every check and finally size the envelope.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FentaRel.Services.Electrical;

/// <summary>
/// Builds the analytic clearance envelope of one straight conduit after
/// certifying that its native positive solids are fully capped linear cylinders
/// coaxial with the conduit's bounded location line. The native solid count must
/// match the caller-supplied solid list. Planar caps must lie at the line ends and
/// be bounded by circular arcs centred on the axis; cylinder radial vectors must be
/// finite, equal and perpendicular to the axis. Unsupported native geometry objects,
/// face classes, face or loop counts, edges outside the certified cylinder,
/// nonfinite coordinates or failed numerical checks return null together with a
/// diagnostic describing the refusal.
/// </summary>
public static class ConduitStraightClearanceEnvelope
{
    /// <summary>
    /// One tolerance serves as a length in feet, as a sine of angle in Parallel, and as an angle in
    /// radians for the full-turn checks.
    /// </summary>
    private const double Tolerance = 1.0E-7;

    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

    /// <summary>
    /// A null point counts as not finite, so a missing vector refuses like a NaN one.
    /// </summary>
    private static bool Point(XYZ? p) =>
        p is not null && Finite(p.X) && Finite(p.Y) && Finite(p.Z);

    /// <summary>
    /// Signed distance of p along the axis measured from start; the axis must be unit length, so 0
    /// is the start point and length is the end point.
    /// </summary>
    private static double Station(XYZ p, XYZ start, XYZ axis) => (p - start).DotProduct(axis);

    /// <summary>
    /// Perpendicular distance from p to the infinite line through start: the axial component is
    /// removed and the remainder measured.
    /// </summary>
    private static double AxisDistance(XYZ p, XYZ start, XYZ axis) =>
        (p - start - axis * Station(p, start, axis)).GetLength();

    /// <summary>
    /// Only a is normalized, so b must already be unit length; opposite directions also pass
    /// because the cross product is zero, which lets the two outward cap normals both match the
    /// axis.
    /// </summary>
    private static bool Parallel(XYZ a, XYZ b) =>
        Point(a) && a.GetLength() > 0 && a.Normalize().CrossProduct(b).GetLength() <= Tolerance;

    /// <summary>
    /// Always returns null, so callers can return its result directly while the out parameter
    /// carries the tagged reason.
    /// </summary>
    private static Solid? Refuse(out string diagnostic, string reason)
    {
        diagnostic = "Straight-envelope refusal: " + reason;
        return null;
    }

    /// <summary>
    /// Convenience overload that discards the diagnostic.
    /// </summary>
    public static Solid? Create(Element element, List<Solid> actualPositiveSolids, double clearanceFt) =>
        Create(element, actualPositiveSolids, clearanceFt, out _);

    public static Solid? Create(
        Element element,
        List<Solid> actualPositiveSolids,
        double clearanceFt,
        out string diagnostic)
    {
        // String concatenation turns a null element or null list into empty text, so building the
        // trace cannot throw before the null checks below.
        string trace =
            "elementType=" + element?.GetType().FullName +
            "; clearanceFt=" + clearanceFt +
            "; suppliedBodies=" + actualPositiveSolids?.Count;
        // Placeholder only; every return path below assigns its own diagnostic.
        diagnostic = "Unsupported straight-cylinder body; clearance remains unresolved.";
        // Clearance must lie in 0..100 and 1..16 bodies must be supplied; a curved or unbound
        // location line is refused here rather than approximated.
        if (element is not Autodesk.Revit.DB.Electrical.Conduit || !Finite(clearanceFt) || clearanceFt < 0 ||
            clearanceFt > 100 ||
            element.Location is not LocationCurve { Curve: Line line } || !line.IsBound ||
            actualPositiveSolids is null || actualPositiveSolids.Count == 0 ||
            actualPositiveSolids.Count > 16)
        {
            return Refuse(out diagnostic, $"input-kind-line-clearance-or-body-count; {trace}");
        }

        XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
        if (!Point(a) || !Point(b))
        {
            return Refuse(out diagnostic, $"nonfinite-line-endpoints; {trace}");
        }

        double length = a.DistanceTo(b);
        // A zero-length line would make the axis division below produce NaN, so near-zero lengths
        // are refused first.
        if (!Finite(length) || length <= Tolerance)
        {
            return Refuse(out diagnostic, $"invalid-line-length; {trace}");
        }

        // Unit direction from start to end; every Station and Parallel call relies on it being
        // unit length.
        XYZ axis = (b - a) / length;
        trace +=
            "; lineStart=" + a + "; lineEnd=" + b +
            "; lineLength=" + length + "; axis=" + axis;
        using var options = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false
        };
        GeometryElement? geometry = element.get_Geometry(options);
        if (geometry is null)
        {
            return Refuse(out diagnostic, $"native-geometry-null; {trace}");
        }

        var nativeSolids = new List<Solid>();
        // Curves and points in the native geometry are ignored; any other object kind, such as an
        // instance or mesh, refuses the whole element.
        foreach (GeometryObject o in geometry)
        {
            if (o is Solid nonzero)
            {
                // Empty or zero-volume solids are skipped and are not counted against the supplied
                // bodies.
                if (nonzero.Faces.Size > 0 && nonzero.Volume > 0)
                {
                    nativeSolids.Add(nonzero);
                }
            }
            else if (o is not Autodesk.Revit.DB.Curve && o is not Autodesk.Revit.DB.Point)
            {
                return Refuse(out diagnostic, $"unsupported-native-geometry-object; {trace}");
            }
        }

        trace += "; actualNativeBodies=" + nativeSolids.Count;
        if (nativeSolids.Count != actualPositiveSolids.Count)
        {
            return Refuse(
                out diagnostic,
                $"native-supplied-positive-body-count-mismatch; {trace}");
        }
        // From here on only the native solids are examined; the supplied list contributes only its
        // count.
        actualPositiveSolids = nativeSolids;
        // Largest accepted cylinder radius so far; it is shared across all solids and bounds every
        // later edge and cap arc check.
        double radius = 0;
        foreach (Solid s in actualPositiveSolids)
        {
            if (s is null || !Finite(s.Volume) || s.Volume <= 0 ||
                s.Faces.Size < 3 || s.Faces.Size > 64)
            {
                return Refuse(out diagnostic, $"invalid-solid-volume-or-face-count; {trace}");
            }
            trace += "; solidVolume=" + s.Volume + "; faces=" + s.Faces.Size;

            // Flags record which line end has a cap, so two caps at the same end leave one flag
            // false and fail the topology check.
            bool firstCap = false, lastCap = false;
            int cylinders = 0;
            var caps = new List<PlanarFace>();
            // A linear cylinder is capped at both ends; unsupported tori, cones and
            // extra curved patches fail closed rather than being sampled away.
            foreach (Face face in s.Faces)
            {
                if (face is CylindricalFace cyl)
                {
                    // The two radial vectors span the cylinder's cross-section; both must be
                    // finite before their lengths or dot products are used.
                    XYZ r0 = cyl.get_Radius(0), r1 = cyl.get_Radius(1);
                    if (!Point(r0) || !Point(r1))
                    {
                        return Refuse(
                            out diagnostic,
                            $"nonfinite-cylinder-radial-vectors; {trace}");
                    }

                    double r = r0.GetLength();
                    trace +=
                        "; cylinderOrigin=" + cyl.Origin +
                        "; cylinderAxis=" + cyl.Axis +
                        "; radius0=" + r + "; radius1=" + r1.GetLength() +
                        "; radial0=" + r0 + "; radial1=" + r1;
                    // The radial vectors must have equal length, be perpendicular to the line axis
                    // and to each other; the last test is scaled by r because their dot product
                    // grows with the square of the radius.
                    if (Math.Abs(r - r1.GetLength()) > Tolerance ||
                        Math.Abs(r0.DotProduct(axis)) > Tolerance ||
                        Math.Abs(r1.DotProduct(axis)) > Tolerance ||
                        Math.Abs(r0.DotProduct(r1)) > Tolerance * r)
                    {
                        return Refuse(
                            out diagnostic,
                            $"cylinder-not-circular-perpendicular-basis; {trace}");
                    }
                    // The cylinder must share the line's axis: parallel direction and an origin
                    // lying on the infinite axis line, not merely near the conduit.
                    if (!Point(cyl.Origin) || !Finite(r) || r <= Tolerance ||
                        !Parallel(cyl.Axis, axis) || AxisDistance(cyl.Origin, a, axis) > Tolerance)
                    {
                        return Refuse(
                            out diagnostic,
                            $"cylinder-axis-radius-or-origin-mismatch; {trace}");
                    }
                    radius = Math.Max(radius, r);
                    cylinders++;
                }
                else if (face is PlanarFace cap)
                {
                    if (!Point(cap.Origin) || !Parallel(cap.FaceNormal, axis))
                    {
                        return Refuse(
                            out diagnostic,
                            $"cap-origin-or-normal-invalid; {trace}");
                    }

                    // For a cap at the line start the station is 0; for a 10 ft conduit the far
                    // cap must be within tolerance of 10.
                    double station = Station(cap.Origin, a, axis);
                    trace +=
                        "; capStation=" + station +
                        "; capNormal=" + cap.FaceNormal;
                    if (Math.Abs(station) <= Tolerance)
                    {
                        firstCap = true;
                    }
                    else if (Math.Abs(station - length) <= Tolerance)
                    {
                        lastCap = true;
                    }
                    else
                    {
                        return Refuse(
                            out diagnostic,
                            $"cap-station-not-line-end; {trace}");
                    }
                    caps.Add(cap);
                }
                else
                {
                    return Refuse(out diagnostic, $"unsupported-native-face-class; {trace}");
                }
            }
            trace += "; cylinders=" + cylinders + "; firstCap=" +
                firstCap + "; lastCap=" + lastCap + "; capCount=" + caps.Count;
            // Each solid needs at least one cylinder and exactly two caps, one at each end.
            if (cylinders == 0 || !firstCap || !lastCap || caps.Count != 2)
            {
                return Refuse(
                    out diagnostic,
                    $"incomplete-cylinder-end-cap-topology; {trace}");
            }

            // Unbound edges must be full circles whose recorded
            // center/radius/normal lie on one of the two certified native end
            // planes.  Bounded edges must remain inside the extruded native
            // cylinder.
            foreach (object obj in s.Edges)
            {
                // Every edge is converted to a curve so its kind, boundedness and points can be
                // checked against the certified cylinder.
                Autodesk.Revit.DB.Curve edgeCurve = ((Edge)obj).AsCurve();
                trace +=
                    "; edgeClass=" + edgeCurve.GetType().FullName +
                    "; edgeBound=" + edgeCurve.IsBound;
                if (edgeCurve is Arc edgeArc)
                {
                    trace +=
                        "; edgeArcCenter=" + edgeArc.Center +
                        "; edgeArcRadius=" + edgeArc.Radius +
                        "; edgeArcNormal=" + edgeArc.Normal;
                }
                if (!edgeCurve.IsBound)
                {
                    // An unbound edge is accepted only as a full 2π circle perpendicular to the
                    // axis, centred on it, with a radius no larger than the cylinder.
                    if (edgeCurve is not Arc circularEdge ||
                        !Point(circularEdge.Center) ||
                        !circularEdge.IsCyclic ||
                        !Finite(circularEdge.Period) ||
                        Math.Abs(circularEdge.Period - Math.PI * 2) > Tolerance ||
                        !Parallel(circularEdge.Normal, axis) ||
                        AxisDistance(circularEdge.Center, a, axis) > Tolerance ||
                        !Finite(circularEdge.Radius) ||
                        circularEdge.Radius <= Tolerance ||
                        circularEdge.Radius > radius + Tolerance)
                    {
                        return Refuse(
                            out diagnostic,
                            $"unsupported-unbound-edge-circle; {trace}");
                    }
                    double circleStation = Station(circularEdge.Center, a, axis);
                    trace += "; fullCircleStation=" + circleStation;
                    // Such a circle must sit at one of the two line ends; a full circle partway
                    // along the conduit refuses.
                    if (Math.Abs(circleStation) <= Tolerance ||
                        Math.Abs(circleStation - length) <= Tolerance)
                    {
                        continue;
                    }
                    return Refuse(
                        out diagnostic,
                        $"unbound-circle-station-not-end; {trace}");
                }
                if (edgeCurve is not Line)
                {
                    // Bounded edges may be lines, such as cylinder seams, or arcs in planes
                    // perpendicular to the axis; any other curve class refuses.
                    if (edgeCurve is not Arc edgeArcPlane || !Parallel(edgeArcPlane.Normal, axis))
                    {
                        return Refuse(
                            out diagnostic,
                            $"unsupported-bounded-edge-class-or-normal; {trace}");
                    }
                }
                // Only the two endpoints are tested, checking that each lies within stations
                // 0..length and within the radius of the axis.
                foreach (XYZ endpoint in new[] { edgeCurve.GetEndPoint(0), edgeCurve.GetEndPoint(1) })
                {
                    if (!Point(endpoint))
                    {
                        return Refuse(
                            out diagnostic,
                            $"nonfinite-bounded-edge-endpoint; {trace}");
                    }
                    double edgeStation = Station(endpoint, a, axis);
                    trace +=
                        "; edgeStation=" + edgeStation +
                        "; edgeAxisDistance=" + AxisDistance(endpoint, a, axis);
                    if (edgeStation < -Tolerance || edgeStation > length + Tolerance ||
                        AxisDistance(endpoint, a, axis) > radius + Tolerance)
                    {
                        return Refuse(
                            out diagnostic,
                            $"edge-outside-certified-cylinder; {trace}");
                    }
                }
            }
            foreach (PlanarFace cap in caps)
            {
                IList<CurveLoop> loops = cap.GetEdgesAsCurveLoops();
                // Each cap must yield between one and eight edge loops.
                if (loops.Count < 1 || loops.Count > 8)
                {
                    return Refuse(
                        out diagnostic,
                        $"cap-loop-count; {trace}");
                }
                foreach (CurveLoop loop in loops)
                {
                    double total = 0;
                    double? loopRadius = null;
                    int chords = 0;
                    foreach (var cap_edge_raw in loop)
                    {
                        Autodesk.Revit.DB.Curve cap_edge = (Autodesk.Revit.DB.Curve)cap_edge_raw;
                        trace += "; capEdgeClass=" + cap_edge.GetType().FullName;
                        if (cap_edge is Arc cap_edge_arc)
                        {
                            trace +=
                                "; capArcCenter=" + cap_edge_arc.Center +
                                "; capArcRadius=" + cap_edge_arc.Radius +
                                "; capArcNormal=" + cap_edge_arc.Normal;
                        }
                        // Every cap edge must be an arc centred on the axis, no larger than the
                        // cylinder, and lying in this cap's plane.
                        if (cap_edge is not Arc arc ||
                            !Point(arc.Center) ||
                            !Finite(arc.Radius) ||
                            arc.Radius <= Tolerance ||
                            !Parallel(arc.Normal, axis) ||
                            AxisDistance(arc.Center, a, axis) > Tolerance ||
                            Math.Abs(Station(arc.Center - cap.Origin, XYZ.Zero, axis)) > Tolerance ||
                            arc.Radius > radius + Tolerance)
                        {
                            return Refuse(
                                out diagnostic,
                                $"cap-loop-arc-axis-radius-or-plane-mismatch; {trace}");
                        }
                        // All arcs in one loop must share a radius, so a loop mixing circles of
                        // different sizes refuses.
                        if (loopRadius is not null && Math.Abs(loopRadius.Value - arc.Radius) > Tolerance)
                        {
                            return Refuse(
                                out diagnostic,
                                $"cap-loop-inconsistent-radius; {trace}");
                        }
                        if (!arc.IsBound)
                        {
                            // Revit reports these canonical full-period cap covers as
                            // unbound cyclic edges with a finite positive radius and
                            // a certified axis center on this capped cylinder.
                            if (!arc.IsCyclic ||
                                !Finite(arc.Period) ||
                                Math.Abs(arc.Period - Math.PI * 2) > Tolerance)
                            {
                                return Refuse(
                                    out diagnostic,
                                    $"unbound-cap-arc-not-full-cyclic-circle; {trace}");
                            }
                        }
                        loopRadius = arc.Radius;
                        // A bounded arc contributes its swept angle, length over radius; two half
                        // arcs of radius 0.1 and length 0.31416 each add π, totalling 2π.
                        total += arc.IsBound ? arc.Length / arc.Radius : Math.PI * 2;
                        chords++;
                    }
                    trace += "; capLoopEdges=" + chords + "; capLoopAngle=" + total +
                        "; loopRadius=" + loopRadius;
                    // The summed angle must be one full turn, so a loop of two full circles
                    // totalling 4π, or an open partial arc, refuses.
                    if (chords == 0 || chords > 16 || !Finite(total) ||
                        Math.Abs(total - Math.PI * 2) > Tolerance)
                    {
                        return Refuse(
                            out diagnostic,
                            $"cap-loop-incomplete-or-multiple-circle; {trace}");
                    }
                }
            }
        }

        // Inflation grows with size; for clearance 0.5, length 10 and radius 0.1 it is 0.5 + 8e-7
        // × 11.1 = 0.50000888.
        double missDistance = clearanceFt + 8.0E-7 * (1 + length + radius);
        // Continuing the example, the outer radius is 0.1 + 0.50000888 = 0.60000888.
        double outerRadius = radius + missDistance;
        // The profile starts missDistance before the line start, and the extrusion below covers
        // length plus missDistance at each end.
        XYZ start = a - axis * missDistance;
        // The helper vector must not be nearly parallel to the axis; for a vertical axis (0,0,1)
        // the X basis is chosen, giving u = (0,1,0) and v = (−1,0,0).
        XYZ basisU = Math.Abs(axis.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
        XYZ u = axis.CrossProduct(basisU).Normalize();
        XYZ v = axis.CrossProduct(u).Normalize();
        var profile = new CurveLoop();
        // Two half arcs, 0 to π and π to 2π in the u, v plane, join end to end into one closed
        // circular profile.
        profile.Append(Arc.Create(start, outerRadius, 0, Math.PI, u, v));
        profile.Append(Arc.Create(start, outerRadius, Math.PI, Math.PI * 2, u, v));
        Solid? solid = GeometryCreationUtilities.CreateExtrusionGeometry(
            new List<CurveLoop> { profile }, axis, length + missDistance * 2);

        // The envelope is a superset of the native body inflated by the clearance; checking that
        // it has no native intersection volume is left to the caller.
        diagnostic = "Native analytic straight-cylinder superset; clearance and numerical certification inflation included. Zero native intersection volume is required separately.";
        return solid;
    }
}
