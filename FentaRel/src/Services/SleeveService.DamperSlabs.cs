/*
 * Decides which floor slab a damper passes through, and whether a given sleeve still fits that
 * damper or belongs to some other slab. The damper's axis comes from its location curve or from
 * its first two end connectors outside the electrical, piping and cable-tray domains.
 * ReadDamperSlab intersects that axis with nearby floors and keeps the slab with the most vertical
 * overlap, recording why when none qualifies. DamperStillFits and DamperSleeveInOtherSlab use that
 * read to test a sleeve's position, vertical reach and cross-section. Regeneration failures are
 * always rethrown; other exceptions fall back to a fixed default in each method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;

namespace FentaRel.Services;

public partial class SleeveService
{
    /// <summary>
    /// Gives the unit run direction of a damper, or null. Curve-based elements use MepRunDirection.
    /// Otherwise the first two end connectors give the direction from the first origin to the
    /// second. With only one usable connector, its Z basis is used instead.
    /// </summary>
    private static XYZ? DamperAxis(Element? mep)
    {
        try
        {
            if (mep?.Location is LocationCurve locationCurve && locationCurve.Curve != null)
            {
                return MepRunDirection(mep);
            }
        }
        catch
        {
        }

        // Also reached when the curve path throws or the element has no location curve.
        try
        {
            ConnectorManager? manager = mep switch
            {
                FabricationPart fabPart => fabPart.ConnectorManager,
                MEPCurve mepCurve => mepCurve.ConnectorManager,
                _ => (mep as FamilyInstance)?.MEPModel?.ConnectorManager
            };
            if (manager == null)
            {
                return null;
            }

            XYZ? first = null;
            XYZ? second = null;
            XYZ? firstDirection = null;
            foreach (Connector connector in manager.Connectors)
            {
                try
                {
                    // Only end connectors count. Electrical, piping and cable-tray connectors are
                    // skipped, so the axis follows the remaining (duct-like) connectors.
                    if (connector == null || connector.ConnectorType != ConnectorType.End)
                    {
                        continue;
                    }

                    Domain domain = connector.Domain;
                    if (domain == Domain.DomainElectrical || domain == Domain.DomainPiping || domain == Domain.DomainCableTrayConduit)
                    {
                        continue;
                    }

                    if (first == null)
                    {
                        first = connector.Origin;
                        try
                        {
                            // Kept only as a fallback direction for when no distinct second
                            // connector exists.
                            firstDirection = connector.CoordinateSystem?.BasisZ;
                        }
                        catch
                        {
                        }
                        continue;
                    }

                    second = connector.Origin;
                    break;
                }
                catch
                {
                }
            }

            // Coincident origins would normalize to a zero vector, so they drop through to the
            // single-connector direction.
            if (first != null && second != null && !first.IsAlmostEqualTo(second))
            {
                return (second - first).Normalize();
            }

            if (firstDirection != null && !firstDirection.IsZeroLength())
            {
                return firstDirection.Normalize();
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Returns the tilt from vertical in degrees: 0 for a vertical axis, 90 for a horizontal one,
    /// NaN when no axis exists. The axis sign is ignored through Abs(Z). Example: axis (1,0,1)/√2
    /// gives Atan2(0.707, 0.707) = 45°.
    /// </summary>
    private static double DamperTiltDeg(Element? mep, out XYZ? axis)
    {
        axis = DamperAxis(mep);
        if (axis == null || axis.IsZeroLength())
        {
            axis = null;
            return double.NaN;
        }

        axis = axis.Normalize();
        return Math.Atan2(Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y), Math.Abs(axis.Z)) * 180d / Math.PI;
    }

    /// <summary>
    /// Picks, from the given floors, the slab the damper axis passes through. Out values: the axis
    /// point at slab mid-depth, the angle of the last floor rejected for running along the axis,
    /// and whether a floor under the damper could not be read. For an upright damper minOverlap is
    /// -1, so a vertical gap of less than 1 between box and slab still qualifies. Otherwise the box
    /// must dip into the slab by DamperSlabDipFt.
    /// </summary>
    private FloorEntry? FindDamperSlab(Element? mep, BoundingBoxXYZ? box, XYZ? center, XYZ? axis, bool upright,
        List<FloorEntry>? floors, out XYZ? slabPoint, out double alongDeg, out bool unreadable)
    {
        slabPoint = null;
        alongDeg = double.NaN;
        unreadable = false;
        if (mep == null || box == null || floors == null || floors.Count == 0)
        {
            return null;
        }

        // Sine of the minimum crossing angle; 0 turns the crossing check off when the setting is
        // missing or not positive.
        double minCrossSin = _settings != null && _settings.SlabMinCrossAngleDeg > 0d
            ? Math.Sin(_settings.SlabMinCrossAngleDeg * Math.PI / 180d)
            : 0d;
        double minOverlap = upright ? -1d : DamperSlabDipFt;
        double probeRadius = OpeningProbeRadiusFt(mep);
        FloorEntry? best = null;
        double bestOverlap = double.NegativeInfinity;
        double bestOffset = double.PositiveInfinity;

        foreach (FloorEntry floor in floors)
        {
            try
            {
                BoundingBoxXYZ? floorBox = floor?.WorldBBox;
                if (floorBox == null)
                {
                    continue;
                }

                double low = Math.Min(floor!.TopZ, floor.BottomZ);
                double high = Math.Max(floor.TopZ, floor.BottomZ);
                // Cheap first pass using the floor's nominal top and bottom before any depth
                // probing. The negated comparison also rejects NaN.
                if (!(Math.Min(box.Max.Z, high) - Math.Max(box.Min.Z, low) > minOverlap))
                {
                    continue;
                }

                // Probes the slab where the damper axis meets the floor's nominal mid-height, not
                // at the box center, so a tilted damper is read where it actually crosses.
                XYZ? point = DamperAxisPointAtZ(mep, (low + high) / 2d);
                if (point == null)
                {
                    continue;
                }

                double bottom = low;
                double top = high;
                bool outside = false;
                bool read = false;
                if (TrySlabDepthAt(floor, point, out bottom, out top, out outside))
                {
                    read = true;
                    // On a sloped floor the depth varies with position, so the axis point is moved
                    // to the measured mid-depth and the floor is read again there. The second read
                    // replaces the first only if it succeeds.
                    if (!floor.IsFlat)
                    {
                        XYZ? midPoint = DamperAxisPointAtZ(mep, (bottom + top) / 2d);
                        if (midPoint != null && TrySlabDepthAt(floor, midPoint, out double midBottom, out double midTop, out _))
                        {
                            point = midPoint;
                            bottom = midBottom;
                            top = midTop;
                        }
                    }
                }
                else
                {
                    // When the direct read fails (for example inside a hole), rings of growing
                    // radius around the opening are tried. The first ring that reads wins.
                    foreach (double step in DamperRingStepsFt)
                    {
                        if (TrySlabDepthOnRing(floor, point, probeRadius + step, out bottom, out top, ref outside))
                        {
                            read = true;
                            break;
                        }
                    }
                }

                if (!read)
                {
                    // A floor counts as unreadable only when its box, grown by 1 in plan, covers
                    // the probe point and no probe reported the point as outside the slab.
                    if (!outside && PointInsideBBoxXY(point, floorBox, 1d))
                    {
                        unreadable = true;
                    }
                    continue;
                }

                double overlap = Math.Min(box.Max.Z, top) - Math.Max(box.Min.Z, bottom);
                if (!(overlap > minOverlap))
                {
                    continue;
                }

                // cross = |axis·normal| is the sine of the angle between the axis and the slab
                // plane. Example: with a 20° minimum (sin 0.342), an axis 10° off the slab plane
                // gives cross 0.174 and is skipped, recording alongDeg = 10.
                if (minCrossSin > 0d && axis != null)
                {
                    XYZ normal = !floor.IsFlat
                        ? SlabTopNormalAt(floor, point, top) ?? XYZ.BasisZ
                        : XYZ.BasisZ;
                    double cross = Math.Min(1d, Math.Abs(axis.DotProduct(normal)));
                    if (cross < minCrossSin)
                    {
                        alongDeg = Math.Asin(cross) * 180d / Math.PI;
                        continue;
                    }
                }

                // The slab point sits on the axis at the measured mid-depth. offset measures how
                // far that mid-depth lies from the damper's opening center in Z.
                double midZ = (bottom + top) / 2d;
                XYZ at = DamperAxisPointAtZ(mep, midZ) ?? point;
                double offset = center == null ? 0d : Math.Abs(midZ - center.Z);
                // More overlap wins only by more than the tolerance. Overlaps within tolerance are
                // ties, broken by the smaller Z offset. Example: overlaps 0.500 and 0.498 tie, so
                // the slab nearer the damper center is chosen.
                if (best == null
                    || overlap > bestOverlap + 0.005208333333333333
                    || (Math.Abs(overlap - bestOverlap) <= 0.005208333333333333 && offset < bestOffset))
                {
                    // WithSpan stores the measured bottom and top, so a sloped slab carries its
                    // depth at this point rather than its overall range.
                    best = floor.WithSpan(bottom, top);
                    bestOverlap = overlap;
                    bestOffset = offset;
                    slabPoint = new XYZ(at.X, at.Y, midZ);
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch
            {
            }
        }

        // Reasons for failure are cleared once any slab is chosen, so callers only see them when
        // the result is null.
        if (best != null)
        {
            alongDeg = double.NaN;
            unreadable = false;
        }

        return best;
    }

    /// <summary>
    /// Works like DamperAxis but returns two points on the axis. For curve elements it uses the
    /// curve endpoints. In the one-connector fallback, the second point is one unit along the
    /// connector's Z basis.
    /// </summary>
    private static bool TryDamperAxisLine(Element? mep, out XYZ? start, out XYZ? end)
    {
        start = null;
        end = null;
        try
        {
            if (mep?.Location is LocationCurve locationCurve && locationCurve.Curve != null)
            {
                XYZ p0 = locationCurve.Curve.GetEndPoint(0);
                XYZ p1 = locationCurve.Curve.GetEndPoint(1);
                if (!p0.IsAlmostEqualTo(p1))
                {
                    start = p0;
                    end = p1;
                    return true;
                }
            }
        }
        catch
        {
        }

        try
        {
            ConnectorManager? manager = mep switch
            {
                FabricationPart fabPart => fabPart.ConnectorManager,
                MEPCurve mepCurve => mepCurve.ConnectorManager,
                _ => (mep as FamilyInstance)?.MEPModel?.ConnectorManager
            };
            if (manager == null)
            {
                return false;
            }

            XYZ? first = null;
            XYZ? second = null;
            XYZ? firstDirection = null;
            foreach (Connector connector in manager.Connectors)
            {
                try
                {
                    if (connector == null || connector.ConnectorType != ConnectorType.End)
                    {
                        continue;
                    }

                    Domain domain = connector.Domain;
                    if (domain == Domain.DomainElectrical || domain == Domain.DomainPiping || domain == Domain.DomainCableTrayConduit)
                    {
                        continue;
                    }

                    if (first == null)
                    {
                        first = connector.Origin;
                        try
                        {
                            firstDirection = connector.CoordinateSystem?.BasisZ;
                        }
                        catch
                        {
                        }
                        continue;
                    }

                    second = connector.Origin;
                    break;
                }
                catch
                {
                }
            }

            if (first != null && second != null && !first.IsAlmostEqualTo(second))
            {
                start = first;
                end = second;
                return true;
            }

            if (first != null && firstDirection != null && !firstDirection.IsZeroLength())
            {
                start = first;
                end = first + firstDirection.Normalize();
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Intersects the damper axis line with the horizontal plane at z, extrapolating past the
    /// endpoints if needed. Example: start (0,0,0), end (1,0,2), z = 1 gives t = 0.5 and the point
    /// (0.5,0,1).
    /// </summary>
    private static XYZ? DamperAxisPointAtZ(Element? mep, double z)
    {
        if (!TryDamperAxisLine(mep, out XYZ? start, out XYZ? end))
        {
            return null;
        }

        double rise = end!.Z - start!.Z;
        double length = start.DistanceTo(end);
        // Lines whose rise is under 2% of their length are treated as horizontal and give null,
        // which avoids a huge extrapolation from dividing by a tiny rise.
        if (length < 1e-09 || Math.Abs(rise) < 0.02 * length)
        {
            return null;
        }

        return start + (end - start) * ((z - start.Z) / rise);
    }

    public bool OwnMustFit { get; set; }

    /// <summary>
    /// Checks whether an existing sleeve still suits the damper. It uses a fresh service and a
    /// fresh floor list, so it does not depend on this instance's state. A damper with no slab, any
    /// unexpected error, or an indeterminate HoldsRect result all count as fitting. A sleeve with
    /// no readable point does not fit.
    /// </summary>
    internal static bool DamperStillFits(Document? doc, Element? damper, Element? sleeve)
    {
        if (doc == null || damper == null || sleeve == null)
        {
            return true;
        }

        try
        {
            var service = new SleeveService(doc);
            List<FloorEntry> floors = service.CollectAllFloors(true, null, null);
            DamperSlabRead read = service.ReadDamperSlab(damper, floors);
            if (read.Slab == null)
            {
                return true;
            }

            // ReadDamperSlab does not fill these fields, but Crosses, FloatsAt, InAnySlab and
            // DamperNeed may rely on them, so they are set before any of those calls.
            read.Floors = floors;
            read.FrameShift = DamperFloorShift(damper);
            XYZ? sleevePoint = ElementHelper.GetSleevePoint(sleeve);
            if (sleevePoint == null)
            {
                return false;
            }

            XYZ slabPoint = read.Point!;
            service.DamperNeed(damper, read, out double width, out double height, out XYZ? needCenter);
            needCenter ??= slabPoint;

            double offSlabPoint = Math.Sqrt((sleevePoint.X - slabPoint.X) * (sleevePoint.X - slabPoint.X)
                                            + (sleevePoint.Y - slabPoint.Y) * (sleevePoint.Y - slabPoint.Y));
            double offNeedCenter = Math.Sqrt((sleevePoint.X - needCenter.X) * (sleevePoint.X - needCenter.X)
                                             + (sleevePoint.Y - needCenter.Y) * (sleevePoint.Y - needCenter.Y));
            // The sleeve is rejected only when it lies more than 0.5 in plan from both the slab
            // point and the shifted need center; being near either is enough.
            if (offSlabPoint > 0.5 && offNeedCenter > 0.5)
            {
                return false;
            }

            BoundingBoxXYZ? sleeveBox = sleeve.get_BoundingBox(null);
            // Without a sleeve box, crossing falls back to comparing the sleeve point's elevation
            // with the slab point within the dedupe tolerance.
            bool crosses = sleeveBox != null
                ? read.Crosses(sleeve, sleeveBox)
                : Math.Abs(sleevePoint.Z - slabPoint.Z) <= service.SlabDedupeZToleranceFt();
            if (!crosses)
            {
                // A sleeve that does not cross the damper's slab still fits if its box is missing,
                // if it is not floating, or if it sits in some slab.
                return sleeveBox == null || !read.FloatsAt(sleevePoint, sleeveBox) || read.InAnySlab(sleeve, sleeveBox);
            }

            // The required rectangle must lie within the sleeve's opening, up to the tolerance.
            return service.HoldsRect(sleeve, needCenter, width, height, 0.005208333333333333).GetValueOrDefault(true);
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Tells whether a sleeve sits in a slab other than the damper's own. The floor list is cached
    /// in _damperSweepFloors on first use, so later calls on this instance reuse it even if the
    /// model changes. Errors return false.
    /// </summary>
    internal bool DamperSleeveInOtherSlab(Element? damper, Element? sleeve)
    {
        if (_doc == null || damper == null || sleeve == null)
        {
            return false;
        }

        try
        {
            BoundingBoxXYZ? box = sleeve.get_BoundingBox(null);
            if (box == null)
            {
                return false;
            }

            List<FloorEntry> floors = _damperSweepFloors ??= CollectAllFloors(true, null, null);
            DamperSlabRead read = ReadDamperSlab(damper, floors);
            // A sleeve that crosses the damper's own slab is never reported as being in another
            // one.
            if (read.Slab != null && read.Crosses(sleeve, box))
            {
                return false;
            }

            XYZ mid = (box.Min + box.Max) * 0.5;
            double width = box.Max.X - box.Min.X;
            double depth = box.Max.Y - box.Min.Y;
            // Ring probe radius: half the plan diagonal of the box, capped at 6, plus 0.25.
            // Example: a 2 × 2 box gives 1.414 + 0.25 = 1.664.
            double radius = Math.Min(Math.Sqrt(width * width + depth * depth) / 2d, 6d) + 0.25;
            double bodyTop = SleeveBodyTop(sleeve, box);
            foreach (FloorEntry floor in FloorsNear(box, floors))
            {
                if (read.Slab != null && SameFloor(floor, read.Slab))
                {
                    continue;
                }

                bool outside = false;
                if (TrySlabDepthAt(floor, mid, out double bottom, out double top, out _)
                    || TrySlabDepthOnRing(floor, mid, radius, out bottom, out top, ref outside))
                {
                    // Counts as inside another slab when the sleeve body rises above that slab's
                    // bottom by the proud margin, and its base lies between 1 below the bottom and
                    // the proud margin above the top.
                    if (bodyTop > bottom + SleeveFloorProudPerSide
                        && box.Min.Z >= bottom - 1d
                        && box.Min.Z <= top + SleeveFloorProudPerSide)
                    {
                        return true;
                    }
                }
            }

            // With no hosted or swept floor matching, a sleeve near floors of a link left out of
            // the floor list also counts.
            return InLeftOutLink(_doc, floors, mid);
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The vertical window for a sleeve base: from 1 below the slab's lower face to the proud
    /// margin above its upper face. Works whichever of TopZ and BottomZ is larger.
    /// </summary>
    private static bool InSlabWindow(FloorEntry? slab, double z)
    {
        return slab != null
               && z >= Math.Min(slab.TopZ, slab.BottomZ) - 1d
               && z <= Math.Max(slab.TopZ, slab.BottomZ) + SleeveFloorProudPerSide;
    }

    /// <summary>
    /// Callers must pass a non-null slab, or one that makes InSlabWindow false; the ! assumes it.
    /// </summary>
    private static bool CrossesSlab(FloorEntry? slab, double bottom, double bodyTop)
    {
        return InSlabWindow(slab, bottom) && bodyTop > Math.Min(slab!.TopZ, slab.BottomZ) + SleeveFloorProudPerSide;
    }

    /// <summary>
    /// The sleeve body top is the box top minus any positive proud-up length parsed from the
    /// sleeve's comments. Zero or negative values leave the box top unchanged.
    /// </summary>
    private static double SleeveBodyTop(Element? sleeve, BoundingBoxXYZ bb)
    {
        double proudUp = TryParseProudUpFt(CommentsOf(sleeve));
        return bb.Max.Z - (proudUp > 0d ? proudUp : 0d);
    }

    private static bool SleeveCrossesSlab(FloorEntry? slab, Element? sleeve, BoundingBoxXYZ? bb)
    {
        return slab != null && sleeve != null && bb != null && CrossesSlab(slab, bb.Min.Z, SleeveBodyTop(sleeve, bb));
    }

    /// <summary>
    /// True when the box reaches from at most the proud margin above the slab's lower face to at
    /// least the proud margin below its upper face.
    /// </summary>
    private static bool SleeveSpansSlab(FloorEntry? slab, BoundingBoxXYZ? bb)
    {
        return slab != null && bb != null
               && bb.Min.Z <= Math.Min(slab.BottomZ, slab.TopZ) + SleeveFloorProudPerSide
               && bb.Max.Z >= Math.Max(slab.BottomZ, slab.TopZ) - SleeveFloorProudPerSide;
    }

    /// <summary>
    /// Decides whether a sleeve belongs to this slab. Spanning the slab's depth at the sleeve
    /// center is enough. Otherwise it must cross the slab, no other floor whose plan box contains
    /// the sleeve center may also be crossed, and the sleeve must not lie near floors of a left-out
    /// link.
    /// </summary>
    private static bool SleeveServesSlab(Document? doc, List<FloorEntry>? floors, FloorEntry? slab, Element? sleeve, BoundingBoxXYZ? bb)
    {
        if (slab == null || bb == null)
        {
            return false;
        }

        if (SleeveSpansSlab(SpanAt(slab, bb), bb))
        {
            return true;
        }

        if (!SleeveCrossesSlab(slab, sleeve, bb))
        {
            return false;
        }

        XYZ mid = (bb.Min + bb.Max) * 0.5;
        double bodyTop = SleeveBodyTop(sleeve, bb);
        if (floors != null)
        {
            foreach (FloorEntry other in floors)
            {
                BoundingBoxXYZ? otherBox = other?.WorldBBox;
                if (otherBox != null
                    && !SameFloor(other, slab)
                    && mid.X >= otherBox.Min.X && mid.X <= otherBox.Max.X
                    && mid.Y >= otherBox.Min.Y && mid.Y <= otherBox.Max.Y
                    && CrossesSlab(other, bb.Min.Z, bodyTop))
                {
                    return false;
                }
            }
        }

        return !InLeftOutLink(doc, floors, mid);
    }

    /// <summary>
    /// Two entries are the same floor when they are the same object, or when they share a floor id
    /// and a link instance id. Host floors compare with InvalidElementId on both sides.
    /// </summary>
    private static bool SameFloor(FloorEntry? a, FloorEntry? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a?.Floor == null || b?.Floor == null)
        {
            return false;
        }

        if (a.Floor.Id == b.Floor.Id)
        {
            return (a.LinkInstance?.Id ?? ElementId.InvalidElementId) == (b.LinkInstance?.Id ?? ElementId.InvalidElementId);
        }

        return false;
    }

    /// <summary>
    /// Only flat slabs are re-read at the box center to get the local span. Sloped slabs, and flat
    /// slabs whose read fails, come back unchanged.
    /// </summary>
    private static FloorEntry? SpanAt(FloorEntry? slab, BoundingBoxXYZ? bb)
    {
        if (slab == null || bb == null || !slab.IsFlat)
        {
            return slab;
        }

        try
        {
            if (TrySlabDepthAt(slab, (bb.Min + bb.Max) * 0.5, out double bottom, out double top, out _))
            {
                return slab.WithSpan(bottom, top);
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch
        {
        }

        return slab;
    }

    /// <summary>
    /// Checks whether a point lies within 4 of any floor box from links whose floors are not in the
    /// list.
    /// </summary>
    private static bool InLeftOutLink(Document? doc, List<FloorEntry>? floors, XYZ? at)
    {
        return doc != null && at != null && InsideExcludedBounds(ExcludedFloorBounds(doc, floors), at, 4d);
    }

    /// <summary>
    /// A null list means the bounds could not be gathered, and is treated as inside so the caller
    /// stays cautious.
    /// </summary>
    private static bool InsideExcludedBounds(List<BoundingBoxXYZ>? boxes, XYZ at, double grow)
    {
        if (boxes == null)
        {
            return true;
        }

        return boxes.Any(b =>
            at.X >= b.Min.X - grow && at.X <= b.Max.X + grow
            && at.Y >= b.Min.Y - grow && at.Y <= b.Max.Y + grow
            && at.Z >= b.Min.Z - grow && at.Z <= b.Max.Z + grow);
    }

    /// <summary>
    /// Collects world boxes of every floor in each link instance that has no linked floors in the
    /// list. Any unloaded link among these, or any error, makes the whole result null rather than a
    /// partial list.
    /// </summary>
    private static List<BoundingBoxXYZ>? ExcludedFloorBounds(Document doc, List<FloorEntry>? floors)
    {
        try
        {
            var bounds = new List<BoundingBoxXYZ>();
            var swept = new HashSet<ElementId>();
            if (floors != null)
            {
                foreach (FloorEntry floor in floors)
                {
                    if (floor?.LinkInstance != null && floor.IsLinked)
                    {
                        swept.Add(floor.LinkInstance.Id);
                    }
                }
            }

            foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                         .OfClass(typeof(RevitLinkInstance))
                         .Cast<RevitLinkInstance>())
            {
                if (swept.Contains(link.Id))
                {
                    continue;
                }

                Document? linkDoc = link.GetLinkDocument();
                if (linkDoc == null)
                {
                    return null;
                }

                Transform transform = link.GetTotalTransform() ?? Transform.Identity;
                foreach (Floor linkFloor in new FilteredElementCollector(linkDoc)
                             .OfClass(typeof(Floor))
                             .Cast<Floor>())
                {
                    BoundingBoxXYZ? worldBox = ComputeWorldBBox(linkFloor, transform);
                    if (worldBox != null)
                    {
                        bounds.Add(worldBox);
                    }
                }
            }

            return bounds;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads an element id from a pair whose first item is 1 and whose text is "part &lt;digits&gt;
    /// ...". A space must follow the digits. Example: "part 42 x" gives id 42, while "part 42"
    /// alone gives null because IndexOf returns -1.
    /// </summary>
    private static ElementId? KeeperOf((int, string?) keep)
    {
        const string prefix = "part ";
        if (keep.Item1 != 1 || keep.Item2 == null || !keep.Item2.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        int space = keep.Item2.IndexOf(' ', prefix.Length);
        if (space <= prefix.Length
            || !long.TryParse(keep.Item2.Substring(prefix.Length, space - prefix.Length), out long id))
        {
            return null;
        }

        return new ElementId(id);
    }

    /// <summary>
    /// Builds a DamperSlabRead: box, opening center, tilt, chosen slab and slab point. When no slab
    /// is found it sets a reason. A slab rejected for running along the axis takes precedence, then
    /// an unreadable slab, then the default text.
    /// </summary>
    private DamperSlabRead ReadDamperSlab(Element? d, List<FloorEntry>? floors)
    {
        var read = new DamperSlabRead { Doc = _doc };
        try
        {
            read.Box = d?.get_BoundingBox(null);
        }
        catch
        {
        }

        if (read.Box == null)
        {
            read.Why = "its box cannot be read";
            return read;
        }

        read.Center = DamperOpeningCenter(d, (read.Box.Min + read.Box.Max) * 0.5);
        read.TiltDeg = DamperTiltDeg(d, out XYZ? axis);
        // Passes upright as true, so a slab up to 1 away vertically still qualifies, and only
        // floors near the damper box are searched.
        read.Slab = FindDamperSlab(d, read.Box, read.Center, axis, true, FloorsNear(read.Box, floors),
            out XYZ? slabPoint, out double alongDeg, out bool unreadable);
        if (read.Slab != null)
        {
            read.Point = slabPoint;
            return read;
        }

        read.AlongDeg = alongDeg;
        read.Why = !double.IsNaN(alongDeg)
            ? "it runs along the slab"
            : unreadable
                ? "the slab round it cannot be read"
                : DamperNoSlabWhy;
        return read;
    }

    /// <summary>
    /// Keeps floors whose world box comes within 3.5 of the damper box in plan and within 1.5 in
    /// elevation. Floors with no box are dropped.
    /// </summary>
    private static List<FloorEntry> FloorsNear(BoundingBoxXYZ? box, List<FloorEntry>? floors)
    {
        var near = new List<FloorEntry>();
        if (box == null || floors == null)
        {
            return near;
        }

        foreach (FloorEntry floor in floors)
        {
            BoundingBoxXYZ? floorBox = floor?.WorldBBox;
            if (floorBox != null
                && floorBox.Max.X >= box.Min.X - 3.5 && floorBox.Min.X <= box.Max.X + 3.5
                && floorBox.Max.Y >= box.Min.Y - 3.5 && floorBox.Min.Y <= box.Max.Y + 3.5
                && floorBox.Max.Z >= box.Min.Z - 1.5 && floorBox.Min.Z <= box.Max.Z + 1.5)
            {
                near.Add(floor!);
            }
        }

        return near;
    }

    /// <summary>
    /// Plan offset between the damper's measured frame and its box center. It is used only for
    /// upright family-instance dampers and is zero in every other case, including failures.
    /// </summary>
    private static XYZ DamperFloorShift(Element? d)
    {
        try
        {
            if (d is not FamilyInstance || !UprightDamperBody(d))
            {
                return XYZ.Zero;
            }

            BoundingBoxXYZ? box = d.get_BoundingBox(null);
            if (box == null)
            {
                return XYZ.Zero;
            }

            return TryMeasureDamperFrame(d, true, (box.Min + box.Max) * 0.5,
                out _, out _, out _, out double shiftX, out double shiftY)
                ? new XYZ(shiftX, shiftY, 0d)
                : XYZ.Zero;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch
        {
            return XYZ.Zero;
        }
    }

    /// <summary>
    /// Gives the plan width and height the sleeve must clear, and the center for them. Required
    /// sizes come from RequiredFor with a vertical frame; a missing width or height falls back to
    /// the diameter. The center is then moved by the frame shift.
    /// </summary>
    private void DamperNeed(Element d, DamperSlabRead? r, out double w, out double h, out XYZ? c)
    {
        w = h = 0d;
        c = r?.Point;
        try
        {
            if (RequiredFor(d, new SleeveFrame { Axis = XYZ.BasisZ }, out double diameter, out double width, out double height))
            {
                w = width > 0d ? width : diameter;
                h = height > 0d ? height : diameter;
                if (c != null && r!.FrameShift != null)
                {
                    c = c + r.FrameShift;
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch
        {
        }

        // If no positive size was found, the damper box footprint plus the proud margin is used,
        // and the center reverts to the unshifted slab point.
        if (!(w > 0d) || !(h > 0d))
        {
            if (r?.Box != null)
            {
                w = r.Box.Max.X - r.Box.Min.X + SleeveFloorProudPerSide;
                h = r.Box.Max.Y - r.Box.Min.Y + SleeveFloorProudPerSide;
                c = r.Point;
            }
        }
    }

    /// <summary>
    /// Tests whether the rectangle w × h centered at c fits in the sleeve's opening. It returns
    /// true or false when that can be judged, and null when the sleeve's geometry cannot be read or
    /// an error occurs.
    /// </summary>
    private bool? HoldsRect(Element? sleeve, XYZ? c, double w, double h, double tol)
    {
        if (sleeve == null || c == null)
        {
            return null;
        }

        try
        {
            if (sleeve is DirectShape shape)
            {
                SleeveFrame? frame = TryGetSleeveFrame(shape);
                if (frame?.Center == null || frame.Axis == null)
                {
                    return null;
                }

                // A DirectShape whose frame is not a floor sleeve cannot hold the rectangle.
                if (!frame.Floor)
                {
                    return false;
                }

                XYZ axis = frame.Axis.Normalize();
                XYZ across = XYZ.BasisX;
                // The section is measured along world X and along axis × X. For a vertical axis
                // that is world X and Y, up to sign.
                XYZ side = axis.CrossProduct(across).Normalize();
                bool round = frame.SolidD > 0d && (frame.SolidW <= 0d || frame.SolidH <= 0d);
                // Bit 0 of corner picks the X side and bit 1 the Y side, so the four values 0–3
                // visit each rectangle corner once.
                for (int corner = 0; corner < 4; corner++)
                {
                    XYZ offset = new XYZ(
                        c.X + ((corner & 1) == 0 ? -w : w) / 2d,
                        c.Y + ((corner & 2) == 0 ? -h : h) / 2d,
                        frame.Center.Z) - frame.Center;
                    double u = offset.DotProduct(across);
                    double v = offset.DotProduct(side);
                    bool outside = round
                        ? Math.Sqrt(u * u + v * v) > frame.SolidD / 2d + tol
                        : Math.Abs(u) > frame.SolidW / 2d + tol || Math.Abs(v) > frame.SolidH / 2d + tol;
                    if (outside)
                    {
                        return false;
                    }
                }

                return true;
            }

            if (sleeve is FamilyInstance instance)
            {
                BoundingBoxXYZ? bb = instance.get_BoundingBox(null);
                XYZ? basisX = instance.GetTransform()?.BasisX;
                if (bb == null || basisX == null)
                {
                    return null;
                }

                // Rotation folded into 0–90°. Only instances within 0.5° of a multiple of 90° are
                // tested, since the box test below assumes alignment with world axes. Example:
                // 89.7° gives min(89.7, 0.3) = 0.3 and passes.
                double turn = Math.Abs(Math.Atan2(basisX.Y, basisX.X) * 180d / Math.PI) % 90d;
                if (Math.Min(turn, 90d - turn) > 0.5)
                {
                    return false;
                }

                if (IsRoundFamilyBore(instance, out double bore))
                {
                    if (!TryRoundOpening(instance, bb, out XYZ? openingCenter, out double radius))
                    {
                        return false;
                    }

                    // A known bore caps the radius measured from the geometry, so every corner
                    // must lie inside the smaller of the two circles.
                    if (bore > 0d)
                    {
                        radius = Math.Min(radius, bore / 2d);
                    }

                    for (int corner = 0; corner < 4; corner++)
                    {
                        double dx = c.X + ((corner & 1) == 0 ? -w : w) / 2d - openingCenter!.X;
                        double dy = c.Y + ((corner & 2) == 0 ? -h : h) / 2d - openingCenter.Y;
                        if (Math.Sqrt(dx * dx + dy * dy) > radius + tol)
                        {
                            return false;
                        }
                    }

                    return true;
                }

                // Square-bored instances are tested against their world box, each side allowed the
                // tolerance.
                return c.X - w / 2d >= bb.Min.X - tol
                       && c.X + w / 2d <= bb.Max.X + tol
                       && c.Y - h / 2d >= bb.Min.Y - tol
                       && c.Y + h / 2d <= bb.Max.Y + tol;
            }

            return false;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
