using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Stand-in geometry for hangers whose family could not be found.
    /// Returns geometry only — no symbol resolution. The shapes take their
    /// sizes from the host pipe where one applies.
    /// </summary>
    public static class FallbackHangerGeometry
    {
        /// <summary>Filled cylinder along +Z, centered on origin.</summary>
        public static IList<GeometryObject> RodCylinder(double diameterFt, double lengthFt)
        {
            // Clamped to at least 0.005 ft radius so a zero or negative diameter still yields a
            // valid arc; a 0.1 ft rod gives r = 0.05.
            double r = Math.Max(diameterFt * 0.5, 0.005);
            // Extrusion distance must be positive; a zero or negative length becomes 0.05 ft.
            double h = Math.Max(lengthFt, 0.05);

            // Circle is built from two half arcs because a loop needs bounded curves; the rod
            // therefore starts at z = 0 and runs up, not centered on origin.
            var profile = CreateCircleLoop(XYZ.Zero, r);
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { profile }, XYZ.BasisZ, h);
            return new List<GeometryObject> { solid };
        }

        /// <summary>
        /// Open-top U-channel extruded along +X. Width is the channel
        /// cross-dimension (Y); height is along Z.
        /// </summary>
        public static IList<GeometryObject> StrutChannel(double widthFt, double heightFt, double runLengthFt)
        {
            double w = Math.Max(widthFt, 0.04);
            double h = Math.Max(heightFt, 0.04);
            // Fixed 0.0125 ft walls; widths and heights are clamped to 0.04 ft so the inner edges
            // (w/2 - t) stay inside the outer edges.
            double t = 0.0125;          // wall thickness
            // Run length has a 0.5 ft floor, so a short run still gets a visible piece of channel.
            double runLen = Math.Max(runLengthFt, 0.5);

            var profile = new CurveLoop();
            // Outer silhouette (in YZ plane at X=0).
            XYZ o0 = new XYZ(0, -w / 2, 0);
            XYZ o1 = new XYZ(0,  w / 2, 0);
            XYZ o2 = new XYZ(0,  w / 2, h);
            XYZ o3 = new XYZ(0,  w / 2 - t, h);
            XYZ o4 = new XYZ(0,  w / 2 - t, t);
            XYZ o5 = new XYZ(0, -w / 2 + t, t);
            XYZ o6 = new XYZ(0, -w / 2 + t, h);
            XYZ o7 = new XYZ(0, -w / 2, h);

            profile.Append(Line.CreateBound(o0, o1));
            profile.Append(Line.CreateBound(o1, o2));
            profile.Append(Line.CreateBound(o2, o3));
            profile.Append(Line.CreateBound(o3, o4));
            profile.Append(Line.CreateBound(o4, o5));
            profile.Append(Line.CreateBound(o5, o6));
            profile.Append(Line.CreateBound(o6, o7));
            profile.Append(Line.CreateBound(o7, o0));

            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { profile }, XYZ.BasisX, runLen);
            return new List<GeometryObject> { solid };
        }

        /// <summary>
        /// Round strap that wraps the bottom of a pipe: a half-ring band
        /// between the host radius and the host radius minus the strap
        /// thickness, extruded along +X by the strap width.
        /// </summary>
        public static IList<GeometryObject> RoundStrapBand(
            double hostDiameterFt,
            double strapWidthFt    = 1.0 / 3.0,
            double strapThicknessFt = 0.010416666666666666)
        {
            // Radius floor of 0.04 ft keeps the band larger than the 0.005 ft minimum thickness,
            // so innerR stays positive with the default thickness.
            double r   = Math.Max(hostDiameterFt * 0.5, 0.04);
            double w   = Math.Max(strapWidthFt, 0.04);
            double t   = Math.Max(strapThicknessFt, 0.005);

            var profile = new CurveLoop();
            // Semicircular arc at outer radius r (in the YZ plane, from -Y to +Y
            // through -Z).
            var outerArc = Arc.Create(XYZ.Zero, r, Math.PI, 2 * Math.PI, XYZ.BasisY, XYZ.BasisZ);
            // Inner arc at outer - thickness, with sweep in the opposite
            // direction so the loop closes back on itself.
            double innerR = r - t;
            // Start and end angles match the outer arc and the arc is then reversed so the inner
            // arc runs from +Y to -Y.
            var innerArc = Arc.Create(XYZ.Zero, innerR, Math.PI, 2 * Math.PI, XYZ.BasisY, XYZ.BasisZ).CreateReversed();
            // Closing line segments at the two ends of the band.
            var closeTopToInner = Line.CreateBound(new XYZ(0,     r, 0.0), new XYZ(0, innerR, 0.0));
            var closeBottomToInner = Line.CreateBound(new XYZ(0, -innerR, 0.0), new XYZ(0,    -r, 0.0));

            // Append order matters: +Y end inward, inner arc back to -Y, out to the outer radius,
            // then the outer arc back to +Y closes the loop.
            profile.Append(closeTopToInner);
            profile.Append(innerArc);
            profile.Append(closeBottomToInner);
            profile.Append(outerArc);

            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { profile }, XYZ.BasisX, w);
            return new List<GeometryObject> { solid };
        }

        /// <summary>
        /// Pipe clevis hanger — a U-shaped band open at the top whose ears
        /// extend vertically. Geometry: outer ring at radius r and inner ring
        /// at radius r - bandThick below the pipe center, plus two vertical
        /// ear plates extending up to earHeightFt above the pipe center.
        /// </summary>
        public static IList<GeometryObject> ClevisHanger(
            double hostDiameterFt,
            double bandWidthFt     = 1.0 / 6.0,
            double bandThickFt     = 0.010416666666666666,
            double earHeightFt     = 1.0 / 6.0)
        {
            double r     = Math.Max(hostDiameterFt * 0.5, 0.04);
            double w     = Math.Max(bandWidthFt, 0.04);
            double t     = Math.Max(bandThickFt, 0.005);
            double earH  = Math.Max(earHeightFt, 0.04);
            double innerR = r - t;

            var profile = new CurveLoop();
            // Left ear (extends up).
            profile.Append(Line.CreateBound(new XYZ(0, r, 0.0),
                                            new XYZ(0, r, earH)));
            profile.Append(Line.CreateBound(new XYZ(0, r, earH),
                                            new XYZ(0, innerR, earH)));
            profile.Append(Line.CreateBound(new XYZ(0, innerR, earH),
                                            new XYZ(0, innerR, 0.0)));
            // Inner arc from +Y down through -Z to -Y.
            profile.Append(Arc.Create(XYZ.Zero, innerR, Math.PI, 2 * Math.PI,
                                      XYZ.BasisY, XYZ.BasisZ).CreateReversed());
            // Right ear riser.
            profile.Append(Line.CreateBound(new XYZ(0, -innerR, 0.0),
                                            new XYZ(0, -innerR, earH)));
            profile.Append(Line.CreateBound(new XYZ(0, -innerR, earH),
                                            new XYZ(0, -r, earH)));
            profile.Append(Line.CreateBound(new XYZ(0, -r, earH),
                                            new XYZ(0, -r, 0.0)));
            // Outer arc from -Y back through -Z to +Y.
            profile.Append(Arc.Create(XYZ.Zero, r, Math.PI, 2 * Math.PI,
                                      XYZ.BasisY, XYZ.BasisZ));

            // Extrudes along the pipe axis (+X) by the band width; the pipe center sits at the
            // origin with the ears rising to z = earH.
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { profile }, XYZ.BasisX, w);
            return new List<GeometryObject> { solid };
        }

        /// <summary>
        /// Small cube used only as the absolute placeholder fallback. Visibly
        /// marks "this hanger type couldn't find its source family."
        /// </summary>
        public static IList<GeometryObject> PlaceholderBox(double sizeFt = 0.25)
        {
            // No clamp here, unlike the other shapes; a zero or negative size gives a degenerate
            // square.
            double a = sizeFt * 0.5;
            var profile = new CurveLoop();
            profile.Append(Line.CreateBound(new XYZ(-a, -a, 0), new XYZ(a, -a, 0)));
            profile.Append(Line.CreateBound(new XYZ(a, -a, 0), new XYZ(a, a, 0)));
            profile.Append(Line.CreateBound(new XYZ(a, a, 0), new XYZ(-a, a, 0)));
            profile.Append(Line.CreateBound(new XYZ(-a, a, 0), new XYZ(-a, -a, 0)));

            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { profile }, XYZ.BasisZ, sizeFt);
            return new List<GeometryObject> { solid };
        }

        /// <summary>
        /// Full circle in the XY plane from two halves, 0..pi then pi..2pi, so their ends meet and
        /// the loop closes.
        /// </summary>
        private static CurveLoop CreateCircleLoop(XYZ center, double radius)
        {
            var arc1 = Arc.Create(center, radius, 0, Math.PI, XYZ.BasisX, XYZ.BasisY);
            var arc2 = Arc.Create(center, radius, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
            var loop = new CurveLoop();
            loop.Append(arc1);
            loop.Append(arc2);
            return loop;
        }
    }
}
