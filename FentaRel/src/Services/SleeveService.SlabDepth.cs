using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using FentaRel.Models;
using MepConnector = Autodesk.Revit.DB.Connector;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        private bool TryRoundOpening(FamilyInstance sleeve, BoundingBoxXYZ box, out XYZ center, out double radius)
        {
            center = null;
            radius = double.PositiveInfinity;
            bool hasBottom = false, hasTop = false;
            PartBody body = BodyOf(sleeve);
            if (body == null) return false;
            foreach (Solid s in body.Solids)
            {
                foreach (PlanarFace face in s.Faces.OfType<PlanarFace>())
                {
                    // Only horizontal faces are read, within about 0.26° of flat, because sleeve
                    // bores are taken as vertical here.
                    if (Math.Abs(face.FaceNormal.Z) < 0.99999) continue;
                    foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                    {
                        List<Curve> edges = loop.ToList();
                        Curve first = edges.FirstOrDefault();
                        if (!(first is Arc circle)) continue;
                        XYZ c = circle.Center;
                        bool closedCircular = edges.All(edge =>
                            edge is Arc a && a.Center.DistanceTo(c) <= 1e-5 && Math.Abs(a.Radius - circle.Radius) <= 1e-5);
                        if (!closedCircular) continue;
                        double perimeter = edges.Sum(edge => edge.Length);
                        // The arcs must add up to one full circumference. A loop of partial arcs
                        // on one circle is rejected.
                        if (Math.Abs(perimeter - (2.0 * Math.PI * circle.Radius)) > 1e-5) continue;
                        // Circles off-axis from an earlier one mean the body is not a single
                        // straight bore.
                        if (center != null && (Math.Abs(c.X - center.X) > 1e-5 || Math.Abs(c.Y - center.Y) > 1e-5))
                            return false;
                        center = c;
                        // The smallest circle found wins, so the result is the narrowest bore.
                        radius = Math.Min(radius, circle.Radius);
                        // A circle at the box bottom and another at its top is what marks a
                        // through bore.
                        hasBottom |= c.Z <= box.Min.Z + 1e-5;
                        hasTop |= c.Z >= box.Max.Z - 1e-5;
                    }
                }
            }
            // A top-and-bottom circle pair is ordinarily a cylinder.
            return hasBottom && hasTop;
        }

        // Round-family bore reader: a set FF_SleeveDiameter (without a width and
        // height pair) or a round family name marks a round sleeve.
        private static bool IsRoundFamilyBore(FamilyInstance fi, out double diaFt)
        {
            double ReadFt(string name)
            {
                try
                {
                    Parameter p = FFParamCompat.GetFF(fi, name)
                        ?? (fi.Symbol != null ? FFParamCompat.GetFF(fi.Symbol, name) : null);
                    return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0.0;
                }
                catch { return 0.0; }
            }
            diaFt = 0.0;
            if (fi == null) return false;
            double dia = ReadFt("FF_SleeveDiameter");
            double bw = ReadFt("FF_SleeveWidth"), bh = ReadFt("FF_SleeveHeight");
            // Width and height both set mark a box family, even when a diameter is also set.
            if (bw > 1e-6 && bh > 1e-6) return false; // a real span-box family
            if (dia > 1e-6) { diaFt = dia; return true; }
            string fam = "";
            try { fam = (fi.Symbol as ElementType)?.FamilyName ?? ""; } catch { }
            // Box words are checked before round ones, so a family name holding both is treated as
            // rectangular.
            foreach (string rect in new[] { "rect", "square", "box" })
                if (fam.IndexOf(rect, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            foreach (string round in new[] { "round", "circular", "pipe", "_rd", "hilti" })
                if (fam.IndexOf(round, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // -------------------- FIRE DAMPER OWNERSHIP --------------------

        // A damper read on a slab belongs to the band when the slab's top lies
        // within [minZ - 2 ft, maxZ - 2 ft); otherwise its box centre must lie
        // within [minZ, maxZ).
        private static bool DamperInBand(DamperSlabRead r, double minZ, double? maxZ)
        {
            if (r == null) return false;
            // A missing or infinite band top leaves the band open upward.
            double top = (maxZ.HasValue && !double.IsInfinity(maxZ.Value))
                ? maxZ.Value : double.PositiveInfinity;
            if (r.Slab != null)
            {
                // The higher of the slab's two faces is used as its top.
                double slabZ = Math.Max(r.Slab.TopZ, r.Slab.BottomZ);
                // The slab band is the storey's band shifted 2 ft down. With a level at 100 and
                // the next at 112, slab tops from 98 up to, but not including, 110 belong here.
                return slabZ >= minZ - 2.0 && slabZ < top - 2.0;
            }
            // With no box the midpoint is NaN, and both comparisons fail.
            double midZ = r.Box == null ? double.NaN : (r.Box.Min.Z + r.Box.Max.Z) / 2.0;
            return midZ >= minZ && midZ < top;
        }

        // Fire dampers owned by a storey: a coarse Z sweep around the level's
        // band [levelZ, bandTopZ), then DamperInBand on the slab the damper is
        // read on (or its box centre) decides which level claims it.
        public List<Element> LevelFireDampers(double levelZ, ElementId levelId, double? bandTopZ = null)
        {
            var damps = new List<Element>();
            if (_doc == null) return damps;
            double top = (bandTopZ.HasValue && !double.IsInfinity(bandTopZ.Value))
                ? bandTopZ.Value : double.PositiveInfinity;
            // Negative infinity lets every element pass the coarse check until the floors are
            // read. The check is then repeated for the element that caused the read.
            double horizMinZ = double.NegativeInfinity; // re-based below once floors are read
            double ZOverlapTol = 2.0;                   // 2 ft across band seams
            var seen = new HashSet<ElementId>();
            // Lazily resolved on a hit only.
            List<FloorEntry> floors = null;
            IEnumerable<Element> damperSources = CollectDesignDampers(_doc)
                .Concat(new FilteredElementCollector(_doc).OfClass(typeof(FabricationPart))
                    .OfCategory(BuiltInCategory.OST_FabricationDuctwork).ToElements())
                // Plain ducts too; only short pieces pass the length check below.
                .Concat(new FilteredElementCollector(_doc).OfClass(typeof(Duct)).ToElements());
            foreach (Element e in damperSources)
            {
                try
                {
                    // The sources can overlap, so the id set keeps each element to one pass.
                    if (e == null || !seen.Add(e.Id)) continue;
                    if (e is Duct dt)
                    {
                        // Only a short duct piece may be a damper's body.
                        if (!(dt.Location is LocationCurve dlc) || dlc.Curve == null
                            || !(dlc.Curve.Length <= 6.0 + 1e-9)) continue;
                    }
                    BoundingBoxXYZ bb = e.get_BoundingBox(null);
                    // Coarse Z band around the level, with the seam tolerance above its top.
                    if (bb == null || bb.Max.Z < horizMinZ || bb.Min.Z > top + ZOverlapTol) continue;
                    if (!UprightDamperBody(e)) continue;
                    if (floors == null)
                    {
                        // Floors reaching into the band lower its bottom to a
                        // foot below their underside.
                        floors = CollectAllFloors(true);
                        horizMinZ = levelZ;
                        foreach (FloorEntry f in floors)
                        {
                            BoundingBoxXYZ fb = f.WorldBBox;
                            // This looks at floors whose top reaches within 24" below the level
                            // and whose bottom lies under the band top plus the tolerance.
                            if (fb != null && fb.Max.Z >= levelZ - FfUnits.InToFt(24.0) && fb.Min.Z < top + ZOverlapTol)
                                horizMinZ = Math.Min(horizMinZ, fb.Min.Z - FfUnits.InToFt(12.0));
                        }
                        if (bb.Max.Z < horizMinZ) continue;
                    }
                    if (DamperInBand(ReadDamperSlab(e, floors), levelZ, bandTopZ))
                        damps.Add(e);
                }
                catch { /* one odd damper must not kill the level scan */ }
            }
            return damps;
        }

        private static string JoinNotes(IEnumerable<string> notes)
        {
            var list = (notes ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)).ToList();
            // ["a", "", "b"] gives "a. b.", and no notes give "".
            return list.Count > 0 ? string.Join(". ", list) + "." : "";
        }

        private static string WallRef(WallEntry entry)
            => (entry?.Wall?.Id?.ToString() ?? "none") + (entry?.Wall != null && entry.IsLinked ? "(linked)" : "");

        public string LastDamperNote => _lastDamperNote;

        // Adds the damper's id to the shared taken-along set.
        public void TakeAlong(Element damper)
        {
            if (damper != null) _takenAlong.Add(damper.Id);
        }

        // Does the run ride along its slab? Its angle to the horizontal is
        // below the configured minimum cross angle.
        private bool RunsAlongSlab(Element mep, out double angleDeg)
        {
            angleDeg = 90;
            if (_settings == null || _settings.SlabMinCrossAngleDeg <= 0) return false;
            XYZ d = MepRunDirection(mep);
            if (d == null) return false;
            double dotAbs = Math.Min(1.0, Math.Abs(d.Z));
            angleDeg = Math.Asin(dotAbs) * 180.0 / Math.PI;
            // Asin of |d.Z| is the run's angle to the horizontal. With a 30° minimum the limit is
            // 0.5. A run with d.Z = 0.4 sits at about 23.6° and counts as running along the slab.
            return dotAbs < Math.Sin(_settings.SlabMinCrossAngleDeg * Math.PI / 180.0);
        }

        // One Verbose line when a run was refused for riding its slab.
        // slopedSlab: the slab the angle was measured on, when sloped.
        private void LogAlongSlab(Element mep, double angleDeg, FloorEntry slopedSlab = null)
        {
            DiagLog("SLAB PARALLEL skip: mep=" + (mep?.Id) + " angle=" + angleDeg.ToString("F1") + "° "
                + "(min " + (_settings?.SlabMinCrossAngleDeg ?? 0).ToString("F0") + "°): runs along the slab, not through it"
                + (slopedSlab == null ? ""
                    : " (measured on the slope of floor " + FloorRef(slopedSlab) + ")"));
        }

        // Label a floor entry by its id, marked when linked.
        private static string FloorRef(FloorEntry entry)
            => (entry?.Floor?.Id?.ToString() ?? "none")
                + (entry?.Floor != null && entry.IsLinked ? "(linked)" : "");

        private static string RunsWord(int n) => n == 1 ? "run" : "runs";

        // A floor sleeve whose runs (its members, or else its parent) all ride
        // along their slab.
        private bool IsSleeveOfRunsAlongSlab(SleevePt p)
        {
            if (!p.Floor) return false;
            // A null member list falls back to the parent uid. An empty list yields false, because
            // `any` stays unset.
            IEnumerable<string> uids = p.Members ?? (IEnumerable<string>)new[] { p.ParentUid };
            bool any = false;
            foreach (string u in uids)
            {
                // One run that crosses its slab is enough to say the sleeve is not a
                // run-along-slab sleeve.
                if (!PartRunsAlongSlab(u)) return false;
                any = true;
            }
            return any;
        }

        private bool PartRunsAlongSlab(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return false;
            Element e = null;
            try { e = _doc.GetElement(uid); } catch { }
            return e != null && RunsAlongSlab(e, out _);
        }

        // Does every end connector point through the slab at least at the
        // minimum cross angle? Straight lines and unreadable parts pass.
        private bool CrossesWithEveryEnd(Element mep)
        {
            // With no angle setting, every part passes.
            if (_settings == null || _settings.SlabMinCrossAngleDeg <= 0) return true;
            try
            {
                // A straight located run counts as crossing with every end.
                if (((Element)mep)?.Location is LocationCurve lc && lc.Curve is Line) return true;
                ConnectorManager cm = (mep as FabricationPart)?.ConnectorManager
                    ?? (mep as MEPCurve)?.ConnectorManager
                    ?? (mep as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (cm == null) return true;
                // This holds the sine of the minimum angle, not radians. A unit axis's |Z| is the
                // sine of its angle to the horizontal, so the two compare directly. For a 30°
                // minimum the limit is 0.5.
                double minAngleRad = Math.Sin(_settings.SlabMinCrossAngleDeg * Math.PI / 180.0);
                foreach (MepConnector c in cm.Connectors)
                {
                    // Only end connectors are judged. Other connector types are ignored.
                    if (c == null || c.ConnectorType != ConnectorType.End) continue;
                    XYZ b = null; try { b = c.CoordinateSystem?.BasisZ; } catch { }
                    // An end connector whose axis is flatter than the minimum angle means this end
                    // leaves along the slab, so the part as a whole does not cross with every end.
                    if (b != null && b.GetLength() > 1e-9 && Math.Abs(b.Normalize().Z) < minAngleRad)
                        return false;
                }
                return true;
            }
            catch { return true; }
        }

        // One MEP at its own XY against one slab. `center` may be moved onto a
        // straight run where it meets the slab's mid-depth. Below the minimum
        // angle the run lies along the slab and no entry is returned.
        private FloorEntry LocalSlab(Element mep, FloorEntry entry,
            ref XYZ center, out bool along, out double angleDeg)
        {
            along = false;
            angleDeg = 90.0;
            if (!TrySlabDepthAt(entry, center, out double bottom, out double top, out bool _))
                return null;

            XYZ topNormal = SlabTopNormalAt(entry, center, top);
            if (topNormal != null && _settings != null && _settings.SlabMinCrossAngleDeg > 0)
            {
                XYZ d = MepRunDirection(mep);
                if (d != null)
                {
                    // The angle is taken against the slab's own top normal, not world Z, so a run
                    // square to a sloped slab still counts as crossing it.
                    double dotAbs = Math.Min(1.0, Math.Abs(d.DotProduct(topNormal)));
                    angleDeg = Math.Asin(dotAbs) * 180.0 / Math.PI;
                    if (dotAbs < Math.Sin(_settings.SlabMinCrossAngleDeg * Math.PI / 180.0))
                    {
                        along = true;
                        return null;
                    }
                }
            }

            if (topNormal != null && ((Element)mep)?.Location is LocationCurve lc && lc.Curve is Line line)
            {
                XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
                XYZ probe = new XYZ(center.X, center.Y, (bottom + top) / 2.0);
                double den = topNormal.DotProduct(b - a);
                if (Math.Abs(den) > 1e-9)
                {
                    // This intersects the run's line with the plane through the slab's mid-depth
                    // at `center`, normal to the slab top. t is the position along a→b, with 0 at
                    // a and 1 at b.
                    double t = topNormal.DotProduct(probe - a) / den;
                    if (t >= -1e-6 && t <= 1.0 + 1e-6)
                    {
                        // t may overshoot by the 1e-6 tolerance, so it is clamped back onto the
                        // segment before use.
                        XYZ clipped = a + (b - a) * Math.Max(0.0, Math.Min(1.0, t));
                        // If the slab cannot be read at the clipped point, the original centre and
                        // depths are kept.
                        if (TrySlabDepthAt(entry, clipped, out double clippedBottom, out double clippedTop, out bool _change))
                        {
                            center = clipped;
                            bottom = clippedBottom;
                            top = clippedTop;
                        }
                    }
                }
            }
            // The returned centre always sits at the slab's mid-depth at its final XY.
            center = new XYZ(center.X, center.Y, (bottom + top) / 2.0);
            return entry.WithSpan(bottom, top);
        }

        // Unit normal of the hosting slab's TOP face near `at`, measured from
        // the top heights half a foot away. Null where a probe misses the slab.
        private static XYZ SlabTopNormalAt(FloorEntry entry, XYZ at, double topAt)
        {
            const double step = 0.5; // feet
            double? Gradient(XYZ delta)
            {
                // A forward difference is used where possible, and a backward one when the forward
                // probe misses, such as at a slab edge. The gradient is in height per foot.
                if (TrySlabDepthAt(entry, at + delta, out _, out double topB, out _))
                    return (topB - topAt) / step;
                if (TrySlabDepthAt(entry, at - delta, out _, out double topA, out _))
                    return (topAt - topA) / step;
                return null;
            }
            double? gx = Gradient(new XYZ(step, 0, 0));
            double? gy = Gradient(new XYZ(0, step, 0));
            if (gx == null || gy == null) return null;
            // A top surface z = f(x, y) has normal (-fx, -fy, 1). If the top rises 0.05 ft over
            // 0.5 ft in X, gx = 0.1 and the normal is about (-0.0995, 0, 0.995).
            return new XYZ(-gx.Value, -gy.Value, 1.0).Normalize();
        }

        // Does the run really cross the slab at `center`? The slab must be found
        // at the crossing or round it within the opening probe radius, and the
        // run's height inside the slab must reach the configured fraction of the
        // slab thickness (or of the run's own height there, when every end
        // crosses). An unreadable slab falls back to its XY bounds.
        private bool CrossesSlabAt(Element mep, FloorEntry entry, XYZ center,
            out string why, out double bottom, out double top)
        {
            why = "";
            double reachFt = OpeningProbeRadiusFt(mep);
            if (!TrySlabDepthAt(entry, center, out bottom, out top, out bool readable)
                && !TrySlabDepthOnRing(entry, center, reachFt, out bottom, out top, ref readable))
            {
                // Only when no solid could be read does the check fall back to the slab's XY
                // bounds. A readable slab that misses everywhere is a real gap.
                if (!readable)
                {
                    bool insideBox = PointInsideBBoxXY(center, entry.WorldBBox, 1.0);
                    if (!insideBox) why = "outside the slab's bounds (its solid could not be read)";
                    return insideBox;
                }
                why = $"no slab at the crossing or all round it within {reachFt * 12.0:F1}\" (a shaft, a larger opening, or past the slab edge)";
                return false;
            }
            // If no Z range of the run can be read near the crossing, the crossing is accepted.
            if (!TryRunZRangeNear(mep, center, reachFt, out double lo, out double hi)) return true;
            double thickness = top - bottom;
            double overlap = Math.Min(hi, top) - Math.Max(lo, bottom);
            // When every end crosses, the required depth is measured on the run's own height
            // inside the reach, capped at the slab thickness. Take a 1 ft slab, a run spanning 0.4
            // ft there and a fraction of 0.5: the need is 0.2 ft instead of 0.5 ft.
            double span = CrossesWithEveryEnd(mep) ? Math.Min(Math.Max(0.0, hi - lo), thickness) : thickness;
            double need = _settings != null && _settings.SlabMinPenetrationFraction > 0
                ? span * _settings.SlabMinPenetrationFraction : 0.0;
            // The overlap must be positive even when no fraction is set, so a run that only
            // touches a slab face is refused.
            if (overlap > 1e-6 && overlap >= need - 1e-6) return true;
            why = $"the run spans {Math.Max(0.0, overlap) * 12.0:F2}\" of the {thickness * 12.0:F2}\" slab there "
                + $"({Math.Max(0.0, overlap) / thickness:P0}; it needs {need * 12.0:F2}\")";
            return false;
        }

        // Probe radius around a crossing: half the round size or the box
        // diagonal, capped at 6 ft, plus 3".
        private double OpeningProbeRadiusFt(Element mep)
        {
            double r = 0.0;
            try
            {
                if (RequiredFor(mep, new SleeveFrame { Axis = XYZ.BasisZ },
                    out double rd, out double rw, out double rh))
                {
                    // A damper, or a round MEP when round sleeves are turned off, is sized by half
                    // its width-height diagonal.
                    r = IsRoundMEP(mep) && !IsFireSmokeDamper(mep)
                        && (_settings == null || _settings.UseRoundSleeveForRoundDuct)
                        ? rd / 2.0
                        : Math.Sqrt(rw * rw + rh * rh) / 2.0;
                }
            }
            catch { r = 0.0; }
            // An unreadable size gives a 1" + 3" = 4" probe radius.
            if (double.IsNaN(r) || r <= 0) r = FfUnits.InToFt(1.0); // unreadable size: 1"
            // Take a 10" round duct: 5" + 3" = 8". The cap limits the radius to 72" + 3" = 75".
            return Math.Min(r, FfUnits.InToFt(72.0)) + FfUnits.InToFt(3.0);
        }

        private static bool TrySlabDepthOnRing(FloorEntry entry, XYZ at, double radiusFt,
            out double bottom, out double top, ref bool readable)
        {
            bottom = double.MaxValue;
            top = double.MinValue;
            // `!(radiusFt > 0)` also rejects a NaN radius.
            if (at == null || !(radiusFt > 0)) return false;
            bool[] ok = new bool[8];
            for (int step = 0; step < 8; step++)
            {
                double angle = step * 2.0 * Math.PI / 8.0;
                XYZ probe = new XYZ(at.X + radiusFt * Math.Cos(angle),
                    at.Y + radiusFt * Math.Sin(angle), at.Z);
                if (TrySlabDepthAt(entry, probe, out double b, out double t, out bool solidReadable))
                {
                    ok[step] = true;
                    bottom = Math.Min(bottom, b);
                    top = Math.Max(top, t);
                }
                // The slab counts as readable if any probe on the ring could read a solid.
                readable = readable || solidReadable;
            }
            if (!ok.Any(x => x)) return false;
            // The longest run of missed probes round the ring (wrapping) must
            // stay under four steps.
            int cur = 0, best = 0;
            // Walking 16 steps over the 8 flags wraps the ring, so misses at the end and the start
            // count as one run. Misses at probes 6, 7, 0 and 1 give a run of 4, and the ring is
            // rejected.
            for (int i = 0; i < 16; i++) { cur = ok[i % 8] ? 0 : cur + 1; best = Math.Max(best, cur); }
            return best < 4;
        }

        private static bool TrySlabDepthAt(FloorEntry entry, XYZ at, out double bottom, out double top, out bool readable)
        {
            bottom = double.MaxValue;
            top = double.MinValue;
            readable = false;
            if (entry?.WorldBBox == null || at == null) return false;
            Line probe;
            try
            {
                // The vertical probe runs 1 ft past the slab's box at both ends, so it starts and
                // ends outside the solid.
                probe = Line.CreateBound(
                    new XYZ(at.X, at.Y, entry.WorldBBox.Min.Z - 1.0),
                    new XYZ(at.X, at.Y, entry.WorldBBox.Max.Z + 1.0));
            }
            catch { return false; }
            SolidCurveIntersectionOptions scio = new SolidCurveIntersectionOptions
            {
                ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
            };
            foreach (Solid solid in entry.AllWorldSolids)
            {
                try
                {
                    SolidCurveIntersection sci = solid.IntersectWithCurve(probe, scio);
                    // The solid could be read, so a miss here is a real miss.
                    readable = true;
                    if (sci == null) continue;
                    for (int si = 0; si < sci.SegmentCount; si++)
                    {
                        Curve seg = sci.GetCurveSegment(si);
                        double z1 = seg.GetEndPoint(0).Z, z2 = seg.GetEndPoint(1).Z;
                        bottom = Math.Min(bottom, Math.Min(z1, z2));
                        top = Math.Max(top, Math.Max(z1, z2));
                    }
                }
                catch { /* unreadable solid: skip it, not fatal */ }
            }
            // With no segments the sentinels stay at MaxValue/MinValue, giving a negative
            // difference and false.
            return top - bottom > 1e-6;
        }

        // One core element across the slab: the Z span (lo, hi) of the run
        // INSIDE the probe reach of our crossing.
        private static bool TryRunZRangeNear(Element mep, XYZ at, double reachFt,
            out double lo, out double hi)
        {
            lo = double.MaxValue;
            hi = double.MinValue;
            try
            {
                LocationCurve lc = ((Element)mep)?.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    if (lc.Curve is Line line)
                    {
                        XYZ p = line.GetEndPoint(0);
                        XYZ d = line.GetEndPoint(1) - p;
                        double cx = p.X - at.X, cy = p.Y - at.Y;
                        // The XY distance from `at` to p + s·d equals reachFt where qa·s² + qb·s +
                        // qc = 0. The roots bound the part of the line inside the reach circle,
                        // clamped to the segment's [0, 1].
                        double qa = d.X * d.X + d.Y * d.Y;
                        double qb = 2.0 * (cx * d.X + cy * d.Y);
                        double qc = cx * cx + cy * cy - reachFt * reachFt;
                        double s0 = 0.0, s1 = 1.0;
                        // A line with no XY extent is a vertical run. It is kept whole when its XY
                        // lies within reach.
                        if (qa < 1e-12)
                        {
                            if (qc > 0) return false; // degenerate point past reach
                        }
                        else
                        {
                            double disc = qb * qb - 4.0 * qa * qc;
                            if (disc < 0) return false; // never comes within reach
                            double sq = Math.Sqrt(disc);
                            s0 = Math.Max(0.0, (-qb - sq) / (2.0 * qa));
                            s1 = Math.Min(1.0, (-qb + sq) / (2.0 * qa));
                            if (s0 > s1) return false;
                        }
                        // Z is linear along a line, so the clipped ends give the exact Z span
                        // inside the reach.
                        double z0 = p.Z + d.Z * s0, z1 = p.Z + d.Z * s1;
                        lo = Math.Min(z0, z1);
                        hi = Math.Max(z0, z1);
                        return true;
                    }
                    // A curved run keeps only the tessellated points within reach. If none are, hi
                    // stays below lo and the result is false.
                    IList<XYZ> pts = lc.Curve.Tessellate();
                    foreach (XYZ q in pts)
                    {
                        double dx = q.X - at.X, dy = q.Y - at.Y;
                        if (dx * dx + dy * dy > reachFt * reachFt) continue;
                        lo = Math.Min(lo, q.Z);
                        hi = Math.Max(hi, q.Z);
                    }
                    return hi >= lo;
                }
                BoundingBoxXYZ b = mep?.get_BoundingBox(null);
                if (b == null) return false;
                lo = b.Min.Z;
                hi = b.Max.Z;
                return true;
            }
            catch { return false; }
        }

        // Vertical extent of a solid, from its (transformed) bounding box;
        // -1 when it cannot be read.
        private static double SolidExtentZ(Solid s)
        {
            if (s == null) return -1.0;
            try
            {
                BoundingBoxXYZ bx = s.GetBoundingBox();
                if (bx == null) return -1.0;
                // Both corners are mapped to world space, and Abs is taken because a transform may
                // flip their Z order.
                XYZ p1 = bx.Transform.OfPoint(bx.Min), p2 = bx.Transform.OfPoint(bx.Max);
                return Math.Abs(p2.Z - p1.Z);
            }
            catch { return -1.0; }
        }

        // How much of the core's VERTICAL reach lies inside the slab:
        // intersect the two solids, read the result's vertical extent.
        // 0 = the solids touch at most; -1 = the intersection cannot be read.
        private static double SolidOverlapDepthZ(Solid a, Solid b)
        {
            if (a == null || b == null) return -1.0;
            try
            {
                Solid isect = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
                // An empty or zero-volume intersection means the solids touch at most.
                if (isect == null || isect.Volume <= 1e-9) return 0.0;
                BoundingBoxXYZ bx = isect.GetBoundingBox();
                if (bx == null) return -1.0;
                XYZ p1 = bx.Transform.OfPoint(bx.Min), p2 = bx.Transform.OfPoint(bx.Max);
                return Math.Abs(p2.Z - p1.Z);
            }
            catch { return -1.0; }
        }

        private void RotateSleeveToVertical(FamilyInstance sleeve, XYZ center)
        {
            try
            {
                // Floor- or face-hosted sleeves keep their host framing.
                try
                {
                    // Hosted sleeves, and sleeves from families named with "Floor", are left as
                    // placed.
                    if (sleeve.Host is Floor) return;
                    if (sleeve.HostFace != null) return;
                }
                catch { /* if host info unreadable, fall through to family-by-name */ }

                try
                {
                    string fam = (sleeve.Symbol as ElementType)?.FamilyName ?? "";
                    if (fam.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0) return;
                }
                catch { }

                try
                {
                    Parameter famHost = sleeve.Symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_HOST);
                    // A FAMILY_HOST value of 1 also skips rotation, as a hosted family.
                    if (famHost != null && famHost.AsInteger() == 1) return;
                }
                catch { }

                Transform t = null;
                try { t = sleeve.GetTransform(); } catch { }
                if (t == null) return;
                XYZ basisY = t.BasisY;
                if (basisY == null || basisY.GetLength() < 1e-6) return;
                basisY = basisY.Normalize();
                // A Y axis within about 8° of vertical is left as is.
                if (Math.Abs(basisY.Z) > 0.99) return; // Already vertical

                // The sleeve is turned about a horizontal line through `center`, square to its Y
                // axis, by the angle that brings Y onto world Z.
                XYZ rotAxis = basisY.CrossProduct(XYZ.BasisZ);
                if (rotAxis.GetLength() < 1e-6) return;
                rotAxis = rotAxis.Normalize();
                double angle = basisY.AngleTo(XYZ.BasisZ);
                if (angle < 1e-6) return;

                // The rotation runs in a sub-transaction, so a failed rotate is rolled back
                // without undoing the caller's transaction.
                using (SubTransaction st = new SubTransaction(_doc))
                {
                    try
                    {
                        st.Start();
                        Line rotLine = Line.CreateBound(center, center + rotAxis);
                        ElementTransformUtils.RotateElement(_doc, sleeve.Id, rotLine, angle);
                        st.Commit();
                    }
                    catch
                    {
                        try { if (st.HasStarted() && !st.HasEnded()) st.RollBack(); } catch { }
                    }
                }
            }
            catch { /* silent - rotation is optional */ }
        }

        private FamilySymbol ResolveFirstSleeveSymbolByName(string familyName) => ResolveSleeveSymbolByName(familyName);

        private FamilySymbol ResolveSleeveSymbolByFamilyAndType(string familyName, string typeName)
        {
            if (string.IsNullOrEmpty(familyName) || string.IsNullOrEmpty(typeName)) return null;
            try
            {
                // The first symbol whose family and type names match, ignoring case, is returned.
                // Duplicates beyond it are not seen.
                return new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(s => s.Family != null
                        && s.Family.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase)
                        && s.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }
    }
}
