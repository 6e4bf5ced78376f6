using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Services.Sleeves;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>
        /// Measures the damper's OWN bounding box and frame, forgetting its duct entirely.
        /// The frame is read from the body, whose size is its own and does not depend on
        /// the duct or on where the family's reference plane sits; only where that frame
        /// sits across the duct does. Answers are in feet.
        /// </summary>
        static bool TryMeasureDamperFrame(Element mep, bool floorFrame, XYZ bboxCenter,
            out double w, out double h, out double offFt, out double shiftU, out double shiftV)
        {
            w = h = offFt = shiftU = shiftV = 0;
            try
            {
                var a = DamperAxis(mep);
                if (a == null || a.IsZeroLength()) return false;
                a = a.Normalize();

                XYZ xu, yv;
                if (floorFrame)
                {
                    xu = XYZ.BasisX;
                    yv = XYZ.BasisY;
                }
                else
                {
                    // Across the duct: perpendicular to its axis and level.
                    var across = new XYZ(-a.Y, a.X, 0);
                    if (across.GetLength() < 1e-6) return false;
                    xu = across.Normalize();
                    yv = XYZ.BasisZ;
                }

                // The damper's centre is its opening's: the bounding-box centre can sit off it.
                var oc = DamperOpeningCenter(mep, bboxCenter);
                if (oc == null) return false;

                var boxes = SolidBoxesInFrame(mep, xu, yv, a);   // [u0,u1,v0,v1,axis0,axis1], feet
                if (boxes.Count == 0) return false;

                double cu = oc.DotProduct(xu), cv = oc.DotProduct(yv);
                // One sixteenth of an inch in feet; boxes may miss the opening's centre by this
                // much and still count as around it.
                const double tol = 1.0 / (12.0 * 16.0);

                // The STACK is only the parts that reach around the opening: the casing,
                // the axle, the end collars, the flange and the hub of a round duct's
                // cradle. A part FASTENED beside that stack always reaches around the
                // opening too, a damper tied into its stiffener angle at the end of its
                // duct, for example, so reach is not what keeps a part out of the stack;
                // what does is that it sits off to the SIDE of the opening, beside the
                // casing rather than over it.
                var hub = boxes.Where(bx => bx[0] - tol <= cu && cu <= bx[1] + tol
                                     && bx[2] - tol <= cv && cv <= bx[3] + tol).ToList();
                // With no box around the opening there is no frame to measure, so the damper is
                // not sized from its geometry.
                if (hub.Count == 0) return false;

                double hu0 = hub.Min(b => b[0]), hu1 = hub.Max(b => b[1]);
                double hv0 = hub.Min(b => b[2]), hv1 = hub.Max(b => b[3]);
                double hx0 = hub.Min(b => b[4]), hx1 = hub.Max(b => b[5]);

                // How far the centre of the frame the stack makes sits off the opening's centre.
                double capU = (hu0 + hu1) / 2 - cu, capV = (hv0 + hv1) / 2 - cv;
                double off = Math.Sqrt(capU * capU + capV * capV);

                // Except compares array references, so this removes exactly the hub boxes even
                // when two boxes hold equal numbers.
                var rest = boxes.Except(hub).ToList();
                bool grew = true;
                // Merging widens the stack, which can bring in boxes that were skipped on an
                // earlier pass, so passes repeat until one adds nothing.
                while (grew)
                {
                    grew = false;
                    // Iterates over a copy so boxes can be removed from rest inside the loop.
                    foreach (var bx in rest.ToList())
                    {
                        // A box that only touches the stack's ends along the duct, within
                        // tolerance, is a separate part past the damper.
                        if (bx[5] <= hx0 + tol || bx[4] >= hx1 - tol) continue;  // past its ends
                        if (bx[0] > hu1 + tol || bx[1] < hu0 - tol) continue;    // off to a side
                        if (bx[2] > hv1 + tol || bx[3] < hv0 - tol) continue;
                        // Beside the stack on both axes rather than over it.
                        double overU = Math.Min(bx[1], hu1) - Math.Max(bx[0], hu0);
                        double overV = Math.Min(bx[3], hv1) - Math.Max(bx[2], hv0);
                        // A box is merged only when it covers at least 90% of the stack on one
                        // axis. For example, a 2 in wide box beside a 12 x 12 in stack covers 12
                        // of 12 in on v and is taken. A box covering 8 of 12 on both axes sits
                        // beside the stack and is left out.
                        if (overU < 0.9 * (hu1 - hu0) && overV < 0.9 * (hv1 - hv0)) continue;

                        hu0 = Math.Min(hu0, bx[0]); hu1 = Math.Max(hu1, bx[1]);
                        hv0 = Math.Min(hv0, bx[2]); hv1 = Math.Max(hv1, bx[3]);
                        hx0 = Math.Min(hx0, bx[4]); hx1 = Math.Max(hx1, bx[5]);
                        rest.Remove(bx);
                        grew = true;
                    }
                }

                // A frame thinner than about 0.001 in on either side is treated as unreadable
                // rather than reported as a size.
                if (hu1 - hu0 < 1e-4 || hv1 - hv0 < 1e-4) return false;

                w = hu1 - hu0;
                h = hv1 - hv0;
                offFt = off;
                // Unlike off, these shifts are measured after merging, so they include any parts
                // the stack absorbed.
                shiftU = (hu0 + hu1) / 2 - cu;
                shiftV = (hv0 + hv1) / 2 - cv;
                return true;
            }
            catch { w = h = offFt = shiftU = shiftV = 0; return false; }
        }

        /// <summary>
        /// Logs a damper whose frame could not be told apart from the parts beside it, or
        /// whose frame sits far enough off its duct to reach past a sleeve centred on the duct.
        /// </summary>
        static bool LogDamperSizeVerify(Element mep, bool floorFrame)
        {
            try
            {
                if (!(mep is FamilyInstance) || !IsDamperBody(mep)) return false;
                var bb = mep.get_BoundingBox(null);
                if (bb == null) return false;

                if (!TryMeasureDamperFrame(mep, floorFrame, (bb.Min + bb.Max) * 0.5,
                        out double w, out double h, out double off, out double shiftU, out double shiftV))
                    return false;

                // A centre more than an inch off the duct axis means the stack could not be
                // separated from the parts beside it. This check comes first, so such a damper is
                // flagged even in a floor frame.
                if (off > 1.0 / 12 + 1e-6)
                {
                    DiagLog($"DAMPER SIZE VERIFY: mep={mep.Id} its frame could not be told apart from what is beside it; " +
                        $"the measured body is {w * 12:0.##} x {h * 12:0.##} in, its centre {off * 12:0.##} in off its duct axis; " +
                        "the sleeve is sized to the whole body: check it");
                    return true;
                }

                // The one-sided check below assumes a wall sleeve centred on its duct, so it only
                // applies to walls.
                if (floorFrame) return false;

                // The sleeve is centred on the duct, so a frame off its centre reaches past
                // the sleeve on one side by what its shift is bigger than the clearance.
                double past = Math.Max(Math.Abs(shiftU), Math.Abs(shiftV)) - DamperExtraClearance;
                // Overreach up to one sixteenth of an inch is within tolerance and not flagged.
                if (past <= 1.0 / (12.0 * 16.0)) return false;

                DiagLog($"DAMPER SIZE VERIFY: mep={mep.Id} its frame reaches {past * 12:0.##} in past its sleeve on one side, " +
                    "since the sleeve is centred on its duct: check it");
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // A regeneration failure is passed on so the caller can handle it; every other
                // error just means no flag.
                throw;
            }
            catch { return false; }
        }

        /// <summary>
        /// Logs a damper standing more than five degrees off square to the wall, whose
        /// sleeve is still sized square to the wall.
        /// </summary>
        static bool LogDamperOblique(Element mep, WallEntry wall, XYZ at)
        {
            try
            {
                double tilt = DamperTiltDeg(mep, out var body);
                if (double.IsNaN(tilt) || body == null) return false;

                // How far the tilt is from ninety degrees, and how far the body turns off
                // the wall's normal in plan.
                double tiltOff = 90.0 - tilt;
                double turn = 0;
                var normal = WallNormalWorld(wall, at);
                var bodyFlat = new XYZ(body.X, body.Y, 0);
                var normalFlat = normal == null ? null : new XYZ(normal.X, normal.Y, 0);
                // Abs treats a body facing either way along the normal as square. Min guards Acos
                // against rounding just above 1. Without a usable wall normal, turn stays 0 and
                // only the tilt is judged.
                if (normalFlat != null && bodyFlat.GetLength() > 1e-6 && normalFlat.GetLength() > 1e-6)
                    turn = Math.Acos(Math.Min(1.0, Math.Abs(bodyFlat.Normalize().DotProduct(normalFlat.Normalize()))))
                           * 180.0 / Math.PI;
                if (tiltOff <= 5.0 && turn <= 5.0) return false;

                DiagLog($"DAMPER SIZE VERIFY: mep={mep.Id} sized square to the wall: check it");
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch { return false; }
        }

        /// <summary>
        /// How far past the wall end nearest to <paramref name="p"/> it has been carried,
        /// in feet, and which end: 0 for the start, 1 for the finish.
        /// </summary>
        static double PastWallEndFt(WallEntry entry, XYZ p, out int end)
        {
            end = -1;
            try
            {
                var lc = entry?.Wall?.Location as LocationCurve;
                if (lc?.Curve == null || p == null) return 0;
                // A linked wall's curve is moved into host coordinates so it can be compared with
                // p. Only straight walls are measured; an arc returns 0.
                var ln = (entry.IsLinked ? lc.Curve.CreateTransformed(entry.LinkTransform) : lc.Curve) as Line;
                if (ln == null) return 0;
                var s = ln.GetEndPoint(0); var t = ln.GetEndPoint(1);
                double dx = t.X - s.X, dy = t.Y - s.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) return 0;
                // The distance of p along the wall from its start, in plan only, ignoring height.
                double along = ((p.X - s.X) * dx + (p.Y - s.Y) * dy) / len;
                // An end of -1 with a return of 0 means p lies between the wall's ends.
                end = along < 0 ? 0 : along > len ? 1 : -1;
                return along < 0 ? -along : along > len ? along - len : 0;
            }
            catch { return 0; }
        }

        /// <summary>True when the wall meets another at this end, or this end cannot be asked
        /// about; false only for an end it IS known runs free.</summary>
        static bool WallEndJoined(WallEntry entry, int end)
        {
            // An unknown end such as -1 counts as joined, so it is never treated as a free end.
            if (end != 0 && end != 1) return true;
            try
            {
                var lc = entry?.Wall?.Location as LocationCurve;
                if (lc == null) return true;
                var joins = lc.get_ElementsAtJoin(end);
                if (joins == null) return true;
                foreach (Element j in joins)
                {
                    // The wall's own id is skipped because the join list at an end can include the
                    // wall itself.
                    if (j != null && j.Id != entry.Wall.Id) return true;
                }
                // An end counts as free only when the join list was read and names no other
                // element.
                return false;
            }
            catch { return true; }
        }

        /// <summary>The note for however many damper sleeves want checking.</summary>
        static string DamperVerifyNote(int count) =>
            count == 1 ? "1 damper sleeve to verify: see the sleeve log"
                       : count + " damper sleeves to verify: see the sleeve log";

        /// <summary>
        /// Each solid and mesh of the element, walked into its instances, as a box in the
        /// frame (u, v, a): [u0, u1, v0, v1, a0, a1], in feet.
        /// </summary>
        static List<double[]> SolidBoxesInFrame(Element el, XYZ u, XYZ v, XYZ a)
        {
            var boxes = new List<double[]>();

            void Take(IEnumerable<XYZ> points)
            {
                // Each box starts inverted so that the first point sets both its min and its max.
                var b = new double[] { double.MaxValue, double.MinValue, double.MaxValue,
                                       double.MinValue, double.MaxValue, double.MinValue };
                int n = 0;
                foreach (var p in points)
                {
                    double pu = p.DotProduct(u), pv = p.DotProduct(v), pa = p.DotProduct(a);
                    if (pu < b[0]) b[0] = pu; if (pu > b[1]) b[1] = pu;
                    if (pv < b[2]) b[2] = pv; if (pv > b[3]) b[3] = pv;
                    if (pa < b[4]) b[4] = pa; if (pa > b[5]) b[5] = pa;
                    n++;
                }
                // At least two points are needed before a box is added, so an empty part never
                // yields a box with MaxValue bounds.
                if (n >= 2) boxes.Add(b);
            }

            void Walk(GeometryElement g)
            {
                foreach (var o in g)
                {
                    if (o is GeometryInstance gi)
                    {
                        var inner = gi.GetInstanceGeometry();
                        if (inner != null) Walk(inner);
                    }
                    else if (o is Solid s && s.Volume > 1e-9)
                    {
                        // Tessellated edge points bound curved faces only as finely as the
                        // tessellation, so a box may sit slightly inside a curved body.
                        Take(s.Edges.Cast<Edge>().SelectMany(e => e.Tessellate()));
                    }
                    else if (o is Mesh m)
                    {
                        Take(m.Vertices);
                    }
                }
            }

            try
            {
                if (el?.get_Geometry(new Options
                        {
                            DetailLevel = ViewDetailLevel.Fine,
                            ComputeReferences = false,
                            IncludeNonVisibleObjects = false
                        }) is GeometryElement geo)
                    Walk(geo);
            }
            catch { }
            return boxes;
        }

        /// <summary>
        /// The plan extents a fabricated damper of the given width and height covers, turned
        /// by its first rectangular duct end and stretched by the distance between its duct
        /// ends; the width and height as given when that cannot be read.
        /// </summary>
        static (double, double) OrientFabDamperBody(FabricationPart fp, double w, double h)
        {
            try
            {
                Connector rect = null;
                var ends = new List<XYZ>();
                foreach (Connector c in fp.ConnectorManager.Connectors)
                {
                    try
                    {
                        // Only duct-side ends give the direction and length; other connectors are
                        // ignored.
                        if (c == null || !IsDuctSideEnd(c)) continue;
                        if (c.Origin != null) ends.Add(c.Origin);
                        if (rect == null && c.Shape == ConnectorProfileType.Rectangular) rect = c;
                    }
                    catch { }
                }

                var cs = rect?.CoordinateSystem;
                var bx = cs?.BasisX;
                var by = cs?.BasisY;
                var bz = cs?.BasisZ;
                if (bx == null || by == null || bz == null
                    || bx.IsZeroLength() || by.IsZeroLength() || bz.IsZeroLength())
                    return (w, h);
                bx = bx.Normalize();
                by = by.Normalize();
                bz = bz.Normalize();

                // With fewer than two duct ends the length is zero, so the box is turned but not
                // stretched.
                double len = ends.Count >= 2 ? ends[0].DistanceTo(ends[1]) : 0;
                var (pw, ph) = FabDamperExtent(w, h, len, bx, by, bz, XYZ.BasisX, XYZ.BasisY);
                // A degenerate extent falls back to the size as given rather than returning zero.
                return pw > 1e-4 && ph > 1e-4 ? (pw, ph) : (w, h);
            }
            catch { return (w, h); }
        }

        /// <summary>
        /// The extents along <paramref name="u"/> and <paramref name="v"/> of a box of width,
        /// height and length laid along <paramref name="bx"/>, <paramref name="by"/> and
        /// <paramref name="bz"/>, never less than the width or height that runs that way.
        /// </summary>
        internal static (double, double) FabDamperExtent(double w, double h, double len,
            XYZ bx, XYZ by, XYZ bz, XYZ u, XYZ v)
        {
            // A box's extent along a direction is the sum of each edge's projection onto it. For
            // example, w = 2 and len = 1 turned 45 degrees in plan give about 2.12 along u.
            double alongU = Math.Abs(w * bx.DotProduct(u)) + Math.Abs(h * by.DotProduct(u))
                          + Math.Abs(len * bz.DotProduct(u));
            double alongV = Math.Abs(w * bx.DotProduct(v)) + Math.Abs(h * by.DotProduct(v))
                          + Math.Abs(len * bz.DotProduct(v));
            bool widthAlongU = Math.Abs(bx.DotProduct(u)) >= Math.Abs(by.DotProduct(u));
            // The extent is floored at the width or height running most nearly that way, so the
            // projection never makes it narrower than the face itself.
            return (Math.Max(alongU, widthAlongU ? w : h), Math.Max(alongV, widthAlongU ? h : w));
        }

        /// <summary>
        /// The opening a fabricated damper needs, width and height in feet, from its duct
        /// ends and its frame's sides, top and bottom; a round damper on a level duct also
        /// has its body measured across the duct and up. Null when it cannot be read.
        /// </summary>
        static Tuple<double, double> TryGetFabDamperBodyDims(FabricationPart fp)
        {
            try
            {
                if (!TryReadDamperDuct(fp, out bool round,
                                       out double ductW, out double ductH))
                    return null;

                ReadDamperFrameDims(fp, out double sides, out double top, out double bottom);

                DamperDuctShape shape = round ? DamperDuctShape.Round : DamperDuctShape.Rectangular;
                var input = new DamperOpeningInput
                {
                    Shape = shape,
                    DuctWidthFt = ductW,
                    DuctHeightFt = ductH,
                    SidesFt = sides,
                    TopFt = top,
                    BottomFt = bottom
                };
                // The body is only measured on a level round duct. Otherwise the opening rules
                // work from the duct and frame sizes alone.
                if (round && DuctAxisIsHorizontal(fp))
                {
                    input.MeasuredBodyWidthFt = MeasureDamperBodyAcrossDuct(fp);
                    input.MeasuredBodyHeightFt = MeasureDamperBodyVertical(fp);
                }
                var opening = DamperOpeningRules.Compute(input);

                return Tuple.Create(opening.WidthFt, opening.HeightFt);
            }
            catch { return null; }
        }

        /// <summary>
        /// The largest width and height over the damper's duct ends, a round end counting
        /// its diameter for both; round only when no end is rectangular.
        /// </summary>
        static bool TryReadDamperDuct(FabricationPart fp, out bool roundDuct, out double ductW,
                                      out double ductH)
        {
            roundDuct = false;
            ductW = 0;
            ductH = 0;
            var mgr = fp?.ConnectorManager;
            if (mgr == null) return false;
            bool anyRect = false, anyRound = false;
            foreach (Connector c in mgr.Connectors)
            {
                try
                {
                    if (c.Shape == ConnectorProfileType.Rectangular)
                    {
                        anyRect = true;
                        if (c.Width > ductW) ductW = c.Width;
                        if (c.Height > ductH) ductH = c.Height;
                    }
                    else if (c.Shape == ConnectorProfileType.Round)
                    {
                        anyRound = true;
                        // A round end counts its diameter for both width and height, so a mixed
                        // part takes the larger of each.
                        if (c.Radius * 2 > ductW) ductW = c.Radius * 2;
                        if (c.Radius * 2 > ductH) ductH = c.Radius * 2;
                    }
                }
                catch { }
            }
            // A part with any rectangular end is treated as rectangular, even if it also has round
            // ends.
            roundDuct = anyRound && !anyRect;
            // Ducts of about an eighth of an inch or less on either side count as unreadable.
            return ductW > 1e-2 && ductH > 1e-2;
        }

        /// <summary>
        /// The largest positive "Sides", "Top" and "Bottom" dimensions of the fabricated
        /// part, 0 where it has none.
        /// </summary>
        static void ReadDamperFrameDims(FabricationPart fp, out double sides, out double top,
                                        out double bottom)
        {
            sides = top = bottom = 0;
            try
            {
                foreach (FabricationDimensionDefinition d in fp.GetDimensions())
                {
                    string n = null;
                    try { n = d?.Name; } catch { }
                    if (string.IsNullOrEmpty(n)) continue;
                    double v;
                    // A dimension whose value cannot be read is skipped instead of ending the
                    // whole read.
                    try { v = fp.GetDimensionValue(d); } catch { continue; }
                    if (v <= 0) continue;
                    // Names are matched with case and surrounding spaces ignored; any other
                    // dimension is ignored.
                    switch (n.Trim().ToLowerInvariant())
                    {
                        case "sides": if (v > sides) sides = v; break;
                        case "top": if (v > top) top = v; break;
                        case "bottom": if (v > bottom) bottom = v; break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True when the first duct end that can be read faces sideways rather than up or
        /// down, so the duct runs level.
        /// </summary>
        static bool DuctAxisIsHorizontal(FabricationPart fp)
        {
            try
            {
                var mgr = fp?.ConnectorManager;
                if (mgr == null) return false;
                foreach (Connector c in mgr.Connectors)
                {
                    if (c == null) continue;
                    XYZ bz;
                    try { bz = c.CoordinateSystem?.BasisZ; } catch { continue; }
                    if (bz != null && !bz.IsZeroLength())
                        return Math.Abs(bz.Normalize().Z) < 0.5;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// How wide the fabricated damper's body is across its duct, level and square to
        /// the duct's axis, measured symmetrically about its centre; null when it cannot be read.
        /// </summary>
        static double? MeasureDamperBodyAcrossDuct(FabricationPart fp)
        {
            var axis = TryGetDuctAxisHorizontal(fp);
            if (axis == null) return null;
            var across = new XYZ(-axis.Y, axis.X, 0);
            if (across.GetLength() < 1e-9) return null;
            return SymmetricExtentAboutCentreline(fp, across.Normalize());
        }

        /// <summary>
        /// How tall the fabricated damper's body is, measured symmetrically about its centre;
        /// null when it cannot be read.
        /// </summary>
        static double? MeasureDamperBodyVertical(FabricationPart fp)
        {
            return SymmetricExtentAboutCentreline(fp, XYZ.BasisZ);
        }

        /// <summary>
        /// Twice the nearer side of the part's geometry from its opening's centre along
        /// <paramref name="unitDir"/>; null when it cannot be read.
        /// </summary>
        static double? SymmetricExtentAboutCentreline(FabricationPart fp, XYZ unitDir)
        {
            try
            {
                var extent = ProjectGeometryExtents(fp, unitDir);
                if (extent == null) return null;
                var bb = fp.get_BoundingBox(null);
                if (bb == null) return null;
                // DamperOpeningCenter's result is dereferenced without a check; a null here would
                // be caught below and give null.
                double cl = DamperOpeningCenter(fp, (bb.Min + bb.Max) * 0.5).DotProduct(unitDir);
                // Taking the nearer side keeps the extent centred on the opening, so a part
                // sticking out on one side does not widen it.
                double half = Math.Min(extent.Item2 - cl, cl - extent.Item1);
                return half > 1e-6 ? (double?)(2.0 * half) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The (min, max) of the element's fine geometry projected onto
        /// <paramref name="dir"/>, from solid edges and mesh vertices; null with fewer
        /// than 8 points.
        /// </summary>
        static System.Tuple<double, double> ProjectGeometryExtents(Element el, XYZ dir)
        {
            try
            {
                var opts = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false
                };
                var geo = el?.get_Geometry(opts);
                if (geo == null) return null;
                double min = double.MaxValue, max = double.MinValue;
                int pts = 0;
                void TakePoint(XYZ p)
                {
                    double d = p.DotProduct(dir);
                    if (d < min) min = d;
                    if (d > max) max = d;
                    pts++;
                }
                void Walk(GeometryElement g)
                {
                    foreach (var o in g)
                    {
                        if (o is GeometryInstance gi)
                        {
                            var inner = gi.GetInstanceGeometry();
                            if (inner != null) Walk(inner);
                        }
                        else if (o is Solid s && s.Volume > 1e-9)
                        {
                            foreach (var ed in s.Edges)
                                foreach (XYZ pt in ((Edge)ed).Tessellate()) TakePoint(pt);
                        }
                        else if (o is Mesh m)
                        {
                            foreach (XYZ pt in m.Vertices) TakePoint(pt);
                        }
                    }
                }
                Walk(geo);
                // Fewer than 8 points is treated as too little geometry to bound a body.
                return pts >= 8 ? System.Tuple.Create(min, max) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The level direction of the element's duct, from the first connector that does
        /// not face straight up or down, or null. On a damper body only its duct ends count
        /// when <paramref name="ductEndsOnly"/> is set; otherwise connectors are read in id order.
        /// </summary>
        static XYZ TryGetDuctAxisHorizontal(Element mep, bool ductEndsOnly = true)
        {
            try
            {
                ConnectorManager mgr = null;
                if (mep is FamilyInstance fi) mgr = fi.MEPModel?.ConnectorManager;
                else if (mep is FabricationPart fp) mgr = fp.ConnectorManager;
                if (mgr == null) return null;
                // The duct-end filter applies only to a damper body; on any other element every
                // connector counts.
                bool endsOnly = ductEndsOnly && IsDamperBody(mep);

                var cs = mgr.Connectors.Cast<Connector>();
                // Connectors are sorted by id only when the filter is off; with it on they are
                // read in the manager's order.
                if (!ductEndsOnly) cs = cs.OrderBy(c => c.Id);
                foreach (Connector c in cs)
                {
                    if (c == null) continue;
                    if (endsOnly && !IsDuctSideEnd(c)) continue;
                    XYZ bz;
                    try { bz = c.CoordinateSystem.BasisZ; } catch { continue; }
                    if (bz == null) continue;
                    var xy = new XYZ(bz.X, bz.Y, 0);
                    // A facing whose level part is 0.01 or less is taken as vertical and skipped.
                    if (xy.GetLength() > 0.01) return xy.Normalize();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The damper type read from the element, or empty when it is not a known damper.
        /// </summary>
        public static string DetectDamperType(Element mep)
        {
            return DamperReading(mep, true);
        }

        /// <summary>
        /// The damper type read from the element's names, type, comments, mark and category,
        /// and for a fabricated part from its alias and fabrication data. Empty for pipework,
        /// plumbing and sprinklers, and where the reading is CRD.
        /// </summary>
        static string DamperReading(Element mep, bool withService)
        {
            if (mep == null) return "";
            try
            {
                var cat = mep.Category?.Id;
                // Pipework, plumbing and sprinkler categories are never dampers, whatever their
                // names say.
                if (cat != null && (cat == new ElementId(BuiltInCategory.OST_PipeCurves)
                    || cat == new ElementId(BuiltInCategory.OST_FlexPipeCurves)
                    || cat == new ElementId(BuiltInCategory.OST_PipeFitting)
                    || cat == new ElementId(BuiltInCategory.OST_PipeAccessory)
                    || cat == new ElementId(BuiltInCategory.OST_FabricationPipework)
                    || cat == new ElementId(BuiltInCategory.OST_PlumbingFixtures)
                    || cat == new ElementId(BuiltInCategory.OST_Sprinklers)))
                    return "";
            }
            catch { }
            string corpus = "";
            try
            {
                corpus = mep.Name ?? "";
                try
                {
                    var tid = mep.GetTypeId();
                    if (tid != null && tid != ElementId.InvalidElementId &&
                        _safeDoc(mep)?.GetElement(tid) is ElementType te)
                        corpus = JoinCorpus(new[] { corpus, te.Name ?? "", te.FamilyName ?? "" });
                }
                catch { }
                if (mep is FamilyInstance fi)
                    corpus = JoinCorpus(new[] { corpus, fi.Symbol?.Name ?? "", fi.Symbol?.FamilyName ?? "" });
                corpus = JoinCorpus(new[] { corpus,
                                  SafeRead(mep, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS),
                                  SafeRead(mep, BuiltInParameter.ALL_MODEL_MARK),
                                  mep.Category?.Name ?? "" });
                if (mep is FabricationPart)
                {
                    string alias = (TryReadString(mep, "Alias") ?? "").Trim();
                    // A fabricated part whose alias is exactly FSD or FD is classified by that
                    // alone, before its corpus is read.
                    if (alias.Equals("FSD", StringComparison.OrdinalIgnoreCase)) return "FSD";
                    if (alias.Equals("FD", StringComparison.OrdinalIgnoreCase)) return "FD";
                    corpus = FabDamperCorpus(
                        corpus, withService,
                        TryReadString(mep, "Fabrication Service Name"),
                        TryReadString(mep, "Fabrication Service Abbreviation"),
                        TryReadString(mep, "Fabrication Part Type"),
                        TryReadString(mep, "Family Name"),
                        TryReadString(mep, "Type Name"),
                        TryReadString(mep, "Product Name"),
                        TryReadString(mep, "Product Code"));
                }
            }
            catch { }
            string t = ClassifyDamperCorpus(corpus);
            // A CRD reading returns empty, so callers treat that element as not a known damper.
            return t == "CRD" ? "" : t;
        }

        /// <summary>
        /// The text a fabricated damper is classified by: what has been read so far, then its
        /// part type, family, type and product name, with its service name, service
        /// abbreviation and product code only when <paramref name="withService"/> is set.
        /// Empty values are left out.
        /// </summary>
        internal static string FabDamperCorpus(string corpus, bool withService,
            string serviceName, string serviceAbbreviation, string partType,
            string familyName, string typeName, string productName, string productCode)
        {
            // Null service fields and empty strings are both dropped, so no doubled separators
            // appear.
            return string.Join(" | ", new[] { corpus,
                withService ? serviceName : null,
                withService ? serviceAbbreviation : null,
                partType, familyName, typeName, productName,
                withService ? productCode : null }
                .Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}
