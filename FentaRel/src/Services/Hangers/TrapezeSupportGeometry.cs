/*
 * Checks and positions two-rod fabrication trapeze hangers against the pipes they carry, using
 * triangle meshes taken from the elements' real solids instead of nominal sizes. Extract walks
 * Revit geometry into ClashMesh lists and routes open fabrication surfaces through
 * NativeRackSurfaces. The rod and bearer methods read the rod pair from GetRodInfo, derive a
 * horizontal across axis between the two rod end points and a perpendicular along axis, and
 * measure each pipe at the rod station with MeasurePipe. SeatBearer moves a hanger vertically onto
 * the common insulated pipe bottom, and the Verify methods reject geometry that fails to straddle,
 * seat, clear or touch. CheckNative scans the host document and each Revit link for model elements
 * near the supports, skipping tracked elements and the structure anchors that VerifyRods returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Reads placed 3D fabrication rod solids and logical attachment metadata so that verification
    /// uses the same physical envelope that creates interference, rather than a derived boundary.
    /// </summary>
    internal static partial class TrapezeSupportGeometry
    {
        /// <summary>
        /// One rod's structural attachment. Key is "h:" plus the host element's UniqueId, or "l:"
        /// plus the link's UniqueId, ":" and the linked element's UniqueId. This is the same
        /// prefix-plus-UniqueId form that CheckDocument builds, so anchors can be matched to
        /// obstacles. Position is the rod's end point as GetRodEndPosition reports it.
        /// </summary>
        internal sealed class Anchor
        {
            public string Key;
            public XYZ Position;
        }

        /// <summary>
        /// Needs exactly two rods. For each rod it checks that the length and end point are finite
        /// and that the extracted hanger geometry really covers the rod body below that end point.
        /// When the pair is attached to structure, it also resolves the attached host or linked
        /// element and requires its category to be one the settings enable. It returns one Anchor
        /// per rod, or an empty list when the pair reports no structural attachment.
        /// </summary>
        internal static List<Anchor> VerifyRods(Document doc,
            FabricationPart hanger, PipeRackSettings settings)
        {
            // Geometry is extracted before the rod count is checked. A hanger with no measurable
            // geometry therefore fails here first.
            var objects = Extract(hanger, requireGeometry: true);
            using (var rods = hanger.GetRodInfo())
            {
                if (rods == null || rods.RodCount != 2)
                    throw new InvalidOperationException(
                        "The trapeze requires two measurable native rods.");
                var anchors = new List<Anchor>();
                for (int r = 0; r < 2; r++)
                {
                    double length = rods.GetRodLength(r);
                    XYZ bottom = rods.GetRodEndPosition(r);
                    // The rod segment tested below is trimmed by 1/96 (an eighth of an inch in
                    // Revit's internal feet) at both ends, so the test does not depend on the
                    // exact end faces. The rod must be longer than 1/48, or the trimmed segment
                    // would be empty or reversed. For example, a length of 0.5 tests from 1/96
                    // below the end point down to 0.5 - 1/96 below it.
                    double minimum = 1.0 / 96.0;
                    if (!TrapezeNwcGeometry.Finite(length) || length <= 2 * minimum
                        || bottom == null || !V(bottom).IsFinite)
                        throw new InvalidOperationException(
                            "The trapeze has an invalid or unreadable rod length.");
                    // When extraction produced any native open surface, the rod is measured
                    // through NativeRackSurfaces.MeasureRod. Otherwise the closed solids must
                    // continuously cover the trimmed segment, which runs straight down from the
                    // end point.
                    if (objects.Any(NativeRackSurfaces.IsSurface))
                        NativeRackSurfaces.MeasureRod(objects, V(bottom), length);
                    else if (!TrapezeSupportGeometryRules.CoversSegment(objects,
                        V(bottom - XYZ.BasisZ * minimum),
                        V(bottom - XYZ.BasisZ * (length - minimum))))
                        throw new InvalidOperationException(
                            "The actual rod body does not continuously reach its reported structure attachment.");
                    // IsAttachedToStructure is read from the whole rod info, not per rod. An
                    // unattached pair therefore yields no anchors at all, while an attached pair
                    // yields one anchor for each rod.
                    if (!rods.IsAttachedToStructure) continue;
                    var id = rods.GetRodAttachedElementId(r);
                    string key;
                    Element attached;
                    if (id.LinkInstanceId != ElementId.InvalidElementId)
                    {
                        // A rod attached to linked structure is refused outright, not skipped,
                        // when the standard excludes linked structure.
                        if (!settings.IncludeLinkedStructure)
                            throw new InvalidOperationException(
                                "Linked structure is disabled in this rack standard.");
                        var link = doc.GetElement(id.LinkInstanceId) as RevitLinkInstance;
                        attached = link?.GetLinkDocument()?.GetElement(id.LinkedElementId);
                        // If the link or the linked element cannot be resolved, the key keeps an
                        // empty segment and attached stays null. Its category then reads as 0
                        // below, which matches none of the four enabled categories, so the rod is
                        // rejected.
                        key = "l:" + link?.UniqueId + ":" + attached?.UniqueId;
                    }
                    else
                    {
                        attached = doc.GetElement(id.HostElementId);
                        key = "h:" + attached?.UniqueId;
                    }
                    // Category ids are compared as long values against the BuiltInCategory
                    // members. Each of the four categories counts only when its matching setting
                    // is on.
                    long cat = attached?.Category?.Id.Value ?? 0;
                    bool structural = (settings.UseFloors && cat == (long)BuiltInCategory.OST_Floors) ||
                        (settings.UseRoofs && cat == (long)BuiltInCategory.OST_Roofs) ||
                        (settings.UseStructuralFraming && cat == (long)BuiltInCategory.OST_StructuralFraming) ||
                        (settings.UseStructuralColumns && cat == (long)BuiltInCategory.OST_StructuralColumns);
                    if (!structural)
                        throw new InvalidOperationException(
                            "A trapeze rod is not attached to a structural category enabled by the saved standard.");
                    // The anchor keeps the unconverted Revit point. CheckDocument passes it to
                    // AllowsFlatAnchorContact when a support mesh meets the attached element.
                    anchors.Add(new Anchor { Key = key, Position = bottom });
                }
                return anchors;
            }
        }

        /// <summary>
        /// Confirms that the two rods straddle every insulated pipe, that all pipe bottoms share
        /// one plane, and that the physical bearer top lies within 1/96 of each pipe's bottom.
        /// </summary>
        internal static void VerifyMemberCoverage(FabricationPart hanger,
            IList<Element> pipes, PipeRackSettings settings)
        {
            if (pipes == null || pipes.Count == 0)
                throw new InvalidOperationException("No supported pipes were supplied.");
            using (var rods = hanger.GetRodInfo())
            {
                if (rods == null || rods.RodCount != 2)
                    throw new InvalidOperationException(
                        "The selected support is not a two-rod trapeze.");
                // Only the plan offset between the rod end points is used. across points from rod
                // 0 to rod 1, along is the horizontal perpendicular to it, and station is rod 0's
                // position on along. For example, ends (0,0,10) and (4,0,10) give across (1,0,0),
                // span 4, along (0,1,0) and station 0.
                XYZ aTip = rods.GetRodEndPosition(0);
                XYZ bTip = rods.GetRodEndPosition(1);
                var across = new XYZ(bTip.X - aTip.X, bTip.Y - aTip.Y, 0);
                // If the rods are coincident in plan, no bearer direction exists, so this check
                // comes before the span and the normalisation.
                if (across.GetLength() < 0.00001)
                    throw new InvalidOperationException("Trapeze rods do not span the pipe group.");
                double span = across.GetLength();
                across = across.Normalize();
                var along = XYZ.BasisZ.CrossProduct(across);
                double station = aTip.DotProduct(along);
                // commonBottom starts at positive infinity and ends as the lowest insulated pipe
                // bottom, which becomes the shared bearing level.
                double commonBottom = double.PositiveInfinity;
                var measurements = new List<PipeMeasurement>();
                foreach (Element pipe in pipes)
                {
                    var m = MeasurePipe(pipe, along, station);
                    measurements.Add(m);
                    XYZ c = m.Centre;
                    double r = m.Radius;
                    commonBottom = Math.Min(commonBottom, c.Z - r);
                    // u is the pipe centre's offset along the bearer from rod 0. The whole
                    // insulated section from u - r to u + r must lie inside 0 to span, allowing
                    // 0.0001. For example, with span 4, u = 0.3 and r = 0.35, u - r is -0.05, so
                    // the pipe overhangs rod 0 and the check throws.
                    double u = (c - aTip).DotProduct(across);
                    if (u - r < -0.0001 || u + r > span + 0.0001)
                        throw new TrapezeClearanceException(
                            "The actual trapeze rods do not straddle every insulated pipe. Choose a wider compatible standard.");
                }
                // Each rod's lower end is its end point's Z minus FullRodLength. The lower of the
                // two limits how far down bearer meshes are searched.
                double commonRodBottom = Math.Min(
                    aTip.Z - FullRodLength(hanger, rods, 0),
                    bTip.Z - FullRodLength(hanger, rods, 1));
                // The search band for bearer meshes runs from 1/96 above the common pipe bottom
                // down to the common rod bottom.
                var bearers = FindBearerMeshes(Extract(hanger, requireGeometry: true),
                    aTip, bTip, commonBottom + 1.0 / 96.0, commonRodBottom);
                foreach (var m in measurements)
                {
                    double bottom = m.Centre.Z - m.Radius;
                    // This pass is separate because commonBottom is only final after every pipe
                    // has been measured. Each pipe's bottom must then be within 1/96 of it, and
                    // the bearer top sampled under that pipe must be within 1/96 of the pipe's
                    // bottom.
                    if (Math.Abs(bottom - commonBottom) > 1.0 / 96.0)
                        throw new InvalidOperationException(
                            "The actual insulated pipe bottoms do not share one bearing plane.");
                    double top = TrapezeSupportGeometryRules.BearerTopAt(bearers,
                        V(m.Centre), V(across), V(along));
                    if (Math.Abs(top - bottom) > 1.0 / 96.0)
                        throw new InvalidOperationException(
                            "The physical bearer top does not seat at every actual insulated pipe bottom; the native support was rejected.");
                }
            }
        }

        /// <summary>
        /// Moves the whole hanger vertically so its physical bearer top meets the shared insulated
        /// bottom of the pipes, then regenerates the document. The pipes are measured at rod 0's
        /// station, and all their bottoms must agree within 1/96 of the lowest. The bearer top is
        /// sampled under each pipe, and those tops must also agree within 1/96 before any move is
        /// made.
        /// </summary>
        internal static void SeatBearer(FabricationPart hanger, IList<Element> pipes)
        {
            using (var rods = hanger.GetRodInfo())
            {
                if (rods == null || rods.RodCount != 2)
                    throw new InvalidOperationException(
                        "A native two-rod bearer is required.");
                XYZ a = rods.GetRodEndPosition(0);
                XYZ b = rods.GetRodEndPosition(1);
                XYZ across = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
                XYZ along = XYZ.BasisZ.CrossProduct(across);
                var measurements = pipes.Select(pipe => MeasurePipe(pipe, along,
                    a.DotProduct(along))).ToList();
                // target is the lowest insulated bottom. An empty pipe list makes this Min call
                // throw InvalidOperationException.
                double target = measurements.Min(m => m.Centre.Z - m.Radius);
                if (measurements.Any(m => Math.Abs(m.Centre.Z - m.Radius - target)
                    > 1.0 / 96.0))
                    throw new InvalidOperationException(
                        "Align all actual insulated bottoms before seating a shared bearer.");
                double commonRodBottom = Math.Min(
                    a.Z - FullRodLength(hanger, rods, 0),
                    b.Z - FullRodLength(hanger, rods, 1));
                var meshes = Extract(hanger, requireGeometry: true);
                // The band here is one unit wider at each end than in VerifyMemberCoverage, so a
                // bearer that is not yet seated is still found. It reaches up to 1 above the
                // target and down to 1 below the rod bottoms.
                var bearers = FindBearerMeshes(meshes, a, b,
                    target + 1.0, commonRodBottom - 1.0);
                var tops = measurements.Select(m => TrapezeSupportGeometryRules.BearerTopAt(
                    bearers, V(m.Centre), V(across), V(along))).ToList();
                if (tops.Max() - tops.Min() > 1.0 / 96.0)
                    throw new InvalidOperationException(
                        "The physical bearer has no common horizontal seat beneath the selected pipes.");
                // Because the tops agree within 1/96, the first one stands for all of them. For
                // example, a target of 9.5 and tops of 9.3 give delta 0.2, which moves the hanger
                // up by 0.2.
                double delta = target - tops[0];
                using (FabricationHostedInfo hosted = hanger.GetHostedInfo())
                {
                    // A hanger hosted on another element may move by at most one unit in either
                    // direction. An unhosted hanger has no such limit.
                    if (hosted != null
                        && hosted.HostId != ElementId.InvalidElementId
                        && Math.Abs(delta) > 1.0)
                        throw new InvalidOperationException(
                            "The hosted native bearer is more than one foot from the requested bearing plane; choose a compatible support.");
                }
                // Shifts of 0.00001 or less are skipped, so an already seated bearer is left
                // untouched.
                if (Math.Abs(delta) > 0.00001)
                    ElementTransformUtils.MoveElement(hanger.Document, hanger.Id, new XYZ(0, 0, delta));
            }
            // Regeneration runs after the rod info is disposed. It makes later geometry reads,
            // such as the Verify methods, see the moved hanger.
            hanger.Document.Regenerate();
        }

        /// <summary>
        /// For each pipe, the axis between its two End connectors and its envelope radius are
        /// checked against the support bodies through PipePenetrationError. Then every native
        /// surface that has evidence but no bound rod fails if its top rises more than 1/96 above
        /// the pipe's contact level. The contact level is the lower connector's Z minus the radius.
        /// </summary>
        internal static void VerifySupportedPipeContact(IList<ClashMesh> bodies,
            IList<Element> pipes)
        {
            foreach (var pipe in pipes)
            {
                // Connectors come from a fabrication part or an MEPCurve. Any other element type
                // gives null and is rejected, as is a pipe without exactly two End connectors.
                var connectors = ((pipe as FabricationPart)?.ConnectorManager
                    ?? (pipe as MEPCurve)?.ConnectorManager)?.Connectors.Cast<Connector>()
                    .Where(c => c.ConnectorType == ConnectorType.End).ToArray();
                if (connectors == null || connectors.Length != 2)
                    throw new InvalidOperationException(
                        "A supported pipe has no verifiable contact envelope.");
                string error = TrapezeSupportGeometryRules.PipePenetrationError(bodies.ToList(),
                    V(connectors[0].Origin), V(connectors[1].Origin),
                    RackPipeEnvelope.Radius(pipe));
                if (error != null)
                    throw new InvalidOperationException("Pipe " + pipe.Id.Value + ": " + error);
                var centres = new[] { V(connectors[0].Origin), V(connectors[1].Origin) };
                double contactZ = Math.Min(centres[0].Z, centres[1].Z) - RackPipeEnvelope.Radius(pipe);
                foreach (var surface in bodies.Where(NativeRackSurfaces.IsSurface))
                {
                    var evidence = surface.Tag as NativeRackSurfaces.Evidence;
                    if (evidence != null && evidence.Rod == null
                        && surface.Bounds.MaxZ > contactZ + 1.0 / 96.0)
                        throw new InvalidOperationException(
                            "A native support surface above the pipe bearing plane has no verified rod or clamp envelope; its containment remains unresolved.");
                }
            }
        }

        /// <summary>
        /// Verifies the actual modelled rods, not their documented logical axis. Clearance is a
        /// Revit-document coordinate gap.
        /// </summary>
        internal static void VerifyRodPipeClearance(FabricationPart hanger,
            IList<Element> pipes, double clearance)
        {
            // One extraction is shared by both rods. Which branch runs below depends on whether
            // extraction produced native open surfaces or only closed solids.
            var meshes = Extract(hanger, requireGeometry: true);
            using (var rodInfo = hanger.GetRodInfo())
            {
                if (rodInfo == null || rodInfo.RodCount != 2)
                    throw new InvalidOperationException(
                        "The actual rod pair is unreadable.");
                for (int rod = 0; rod < 2; rod++)
                {
                    XYZ tip = rodInfo.GetRodEndPosition(rod);
                    double length = rodInfo.GetRodLength(rod);
                    // The trim matches the one in VerifyRods, so the same trimmed rod segment is
                    // used to identify the rod body.
                    double trim = 1.0 / 96.0;
                    if (length <= trim * 2.0)
                        throw new InvalidOperationException("A physical rod is too short to measure its clearance.");
                    if (meshes.Any(NativeRackSurfaces.IsSurface))
                    {
                        // For surface geometry, MeasureRod supplies the rod axis ends and radius.
                        // The pipe axis runs between its End connectors.
                        var surface = NativeRackSurfaces.MeasureRod(meshes, V(tip), length);
                        foreach (var pipe in pipes)
                        {
                            var connectors = ((pipe as FabricationPart)?.ConnectorManager
                                ?? (pipe as MEPCurve)?.ConnectorManager)?.Connectors.Cast<Connector>()
                                .Where(c => c.ConnectorType == ConnectorType.End).ToArray();
                            if (connectors == null || connectors.Length != 2)
                                throw new InvalidOperationException(
                                    "A native pipe clearance axis is unreadable.");
                            // The returned value is treated as a squared distance, which is why
                            // its square root is compared. Centre lines must be at least rod
                            // radius + pipe radius + clearance apart, less 1/768. For example, a
                            // rod radius of 0.03, a pipe radius of 0.2 and a clearance of 0.1 fail
                            // below about 0.3287.
                            double d = TriangleTests.ClosestPtSegmentSegment(
                                surface.Bottom, surface.Top,
                                V(connectors[0].Origin), V(connectors[1].Origin), out _, out _);
                            double finiteness = 1.0 / 768.0;
                            if (Math.Sqrt(d) < surface.Radius + RackPipeEnvelope.Radius(pipe)
                                + clearance - finiteness)
                                throw new TrapezeClearanceException(
                                    "An actual native rod body is within the requested clearance of pipe "
                                    + pipe.Id.Value + "; a wider bearer is required.");
                        }
                        // This skips the solid-body path, so each rod is checked by exactly one of
                        // the two methods.
                        continue;
                    }
                    // On the solid path, the rod body is every mesh that on its own covers the
                    // trimmed rod segment. Meshes that only partly reach it, such as the bearer,
                    // are left out.
                    var body = meshes.Where(m => TrapezeSupportGeometryRules.CoversSegment(
                        new[] { m }, V(tip - XYZ.BasisZ * trim),
                        V(tip - XYZ.BasisZ * (length - trim)))).ToList();
                    if (body.Count == 0)
                        throw new InvalidOperationException(
                            "The native rod body could not be isolated for surface-clearance review.");
                    foreach (var pipe in pipes)
                    {
                        var connectors = ((pipe as FabricationPart)?.ConnectorManager
                            ?? (pipe as MEPCurve)?.ConnectorManager)?.Connectors.Cast<Connector>()
                            .Where(c => c.ConnectorType == ConnectorType.End).ToArray();
                        if (connectors == null || connectors.Length != 2)
                            throw new InvalidOperationException(
                                "A pipe clearance envelope is unreadable.");
                        string error = TrapezeSupportGeometryRules.RodPipeClearanceError(body,
                            V(connectors[0].Origin), V(connectors[1].Origin),
                            RackPipeEnvelope.Radius(pipe), clearance);
                        if (error != null)
                            throw new TrapezeClearanceException(
                                "Pipe " + pipe.Id.Value + ": " + error);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the id of the one hanger station whose bearer the clamp physically touches. At
        /// each station the clamp must first fit the pipe section there. A station counts only when
        /// a clamp mesh lies within 1/96 of a bearer mesh at or below the pipe bottom and near that
        /// station. No matches, or more than one, throws.
        /// </summary>
        internal static ElementId VerifyClampCoverage(Element clamp, Element pipe,
            IList<FabricationPart> hangers)
        {
            // The clamp meshes are extracted once and reused for every station.
            var clampMeshes = Extract(clamp, requireGeometry: true);
            if (hangers == null || hangers.Count == 0)
                throw new InvalidOperationException("The clamp has no tracked trapeze station.");
            var matches = new List<ElementId>();
            // This holds the most recent ClampPipeError message. It is reported if no station
            // matches, and keeps its default text when every station's clamp check passed but no
            // contact was found.
            string nearest = "No clamp-to-bearer contact could be verified at a rack station.";
            foreach (var hanger in hangers)
            {
                using (var rods = hanger.GetRodInfo())
                {
                    if (rods == null || rods.RodCount != 2)
                        throw new InvalidOperationException(
                            "A rack station has no measurable rods.");
                    XYZ a = rods.GetRodEndPosition(0);
                    XYZ b = rods.GetRodEndPosition(1);
                    var across = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                    if (across.GetLength() < 0.000001)
                        throw new InvalidOperationException("A rack station has no cross-span.");
                    across = across.Normalize();
                    var along = XYZ.BasisZ.CrossProduct(across);
                    // The pipe's real outside geometry decides containment; the clamp
                    // fitting is matched to that envelope, not the other way around.
                    var pipeMeasurement = MeasurePipe(pipe, along, a.DotProduct(along));
                    string error = TrapezeSupportGeometryRules.ClampPipeError(clampMeshes,
                        V(pipeMeasurement.Start), V(pipeMeasurement.End),
                        V(pipeMeasurement.Centre), V(across), pipeMeasurement.Radius);
                    if (error != null) { nearest = error; continue; }
                    double bottom = pipeMeasurement.Centre.Z - pipeMeasurement.Radius;
                    double commonRodBottom = Math.Min(
                        a.Z - FullRodLength(hanger, rods, 0),
                        b.Z - FullRodLength(hanger, rods, 1));
                    // Bearer meshes are searched from the pipe bottom down to the lower rod
                    // bottom.
                    var bearers = FindBearerMeshes(Extract(hanger, requireGeometry: true),
                        a, b, bottom, commonRodBottom);
                    bool connects = false;
                    foreach (var clampMesh in clampMeshes)
                    foreach (var bearer in bearers)
                    {
                        // A pair counts only when a closest pair is found within 1/96, the bearer
                        // point is no higher than the pipe bottom plus 1/96, and the point lies
                        // within 0.25 of the station along the pipe. For example, a station at
                        // 10.0 and a contact at 10.3 differ by 0.3, so that contact is ignored.
                        var closest = TriangleBvh.ClosestPair(clampMesh.GetBvh(),
                            bearer.GetBvh(), 1.0 / 96.0);
                        if (!closest.Found || closest.PointB.Z > bottom + (1.0 / 96.0)) continue;
                        if (Math.Abs(Vec3.Dot(closest.PointB, V(along)) - a.DotProduct(along)) > 0.25)
                            continue;
                        connects = true;
                    }
                    // The loops do not stop at the first contact. A station is added once, however
                    // many mesh pairs touch.
                    if (connects) matches.Add(hanger.Id);
                }
            }
            if (matches.Count != 1)
                throw new InvalidOperationException(
                    matches.Count == 0 ? nearest
                    : "The clamp matches multiple rack stations; its support association is ambiguous.");
            return matches[0];
        }

        /// <summary>
        /// Start and End are the pipe's two End connector origins. Centre is the axis point at the
        /// rod station. Radius is the insulated outside radius checked by MeasurePipe.
        /// </summary>
        internal sealed class PipeMeasurement
        {
            public XYZ Start;
            public XYZ End;
            public XYZ Centre;
            public double Radius;   // outside of pipe + its insulation jacket
        }

        /// <summary>
        /// Finds where a straight pipe's axis crosses the plane at station along the along
        /// direction, and returns the insulated radius measured from real geometry at that point.
        /// Insulation metadata is reconciled with the measured solid and with any native insulation
        /// elements.
        /// </summary>
        internal static PipeMeasurement MeasurePipe(Element pipe,
            XYZ along, double station)
        {
            // A pipe that was deleted or invalidated since selection is reported here, before any
            // of its connectors are read.
            if (pipe == null || !pipe.IsValidObject)
                throw new InvalidOperationException("A supported pipe disappeared.");
            if (pipe is FabricationPart frp && !frp.IsAStraight())
                throw new InvalidOperationException(
                    "The supported fabrication pipe is not straight.");
            if (pipe is MEPCurve mep && !(mep.Location is LocationCurve run && run.Curve is Line))
                throw new InvalidOperationException(
                    "The supported pipe has no straight location curve.");
            var ends = (((pipe as FabricationPart)?.ConnectorManager ??
                (pipe as MEPCurve)?.ConnectorManager)?.Connectors.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End).ToList());
            if (ends == null || ends.Count != 2)
                throw new InvalidOperationException(
                    "A supported pipe has no measurable straight run.");
            // A supplied pipe may jog across the rack in plan. The bearer is fitted to the
            // pipe's actual axis station at the requested span, not to one arbitrary end point.
            double a = ends[0].Origin.DotProduct(along);
            // a and b are the two ends' positions along the along axis. The station must lie at
            // least 0.49 inside both ends. For example, ends at 2 and 12 allow stations from 2.49
            // to 11.51, while a pipe lying across the rack, with a almost equal to b, is rejected.
            double b = ends[1].Origin.DotProduct(along);
            if (!TrapezeNwcGeometry.Finite(a) || !TrapezeNwcGeometry.Finite(b)
                || Math.Abs(b - a) < 0.000001
                || station < Math.Min(a, b) + 0.49
                || station > Math.Max(a, b) - 0.49)
                throw new InvalidOperationException(
                    "A trapeze station is outside a pipe's supported overlap or end clearance.");
            // t places the station between the ends whichever end comes first. For example, a = 2,
            // b = 12 and station 5 give t = 0.3, so axis = end0 + 0.3 × (end1 - end0). This also
            // follows a pipe that jogs in plan.
            double t = (station - a) / (b - a);
            XYZ axis = ends[0].Origin + (ends[1].Origin - ends[0].Origin) * t;
            // The radius is measured from the pipe's own extracted meshes at the axis point, with
            // along as the section direction.
            double actualOutside = TrapezeSupportGeometryRules.PipeSectionRadius(
                Extract(pipe), V(axis), V(along));
            double insulation = Insulation(pipe);
            double nominalOutside = RackPipeEnvelope.OutsideDiameter(pipe) * 0.5;
            // By default, metadata insulation is added to the measured radius. For an insulated
            // fabrication pipe there are three outcomes, depending on how the measured radius
            // compares with the nominal radius. With nominal 0.1 and insulation 0.05, a
            // measurement of 0.15 already includes the jacket and is kept. A measurement of 0.1
            // becomes 0.15. A measurement of 0.2 throws.
            double outside = actualOutside + insulation;
            // The measured solid of a fabrication pipe may already include its insulation.
            // Never add the material a second time when the measured solid already matches
            // either contract.
            if (pipe is FabricationPart && insulation > 0 &&
                Math.Abs(actualOutside - (nominalOutside + insulation)) <= 1.0/96.0)
                outside = actualOutside;
            else if (pipe is FabricationPart && insulation > 0 &&
                Math.Abs(actualOutside - nominalOutside) > 1.0/96.0)
                throw new InvalidOperationException(
                    "The fabrication pipe's measured outside diameter and insulation metadata disagree. Review the clamp size manually.");
            // Each native insulation element measured at the same point must agree with the
            // running radius within 1/96. The larger of the two is kept, so the envelope only
            // grows.
            foreach (var insulationId in TrapezeInsulation.NativeIds(pipe))
            {
                var insulationSection = TrapezeSupportGeometryRules.PipeSectionRadius(
                    Extract(pipe.Document.GetElement(insulationId)),
                    V(axis), V(along));
                if (Math.Abs(insulationSection - outside) > 1.0/96.0)
                    throw new InvalidOperationException(
                        "The insulation geometry does not match the measured pipe envelope at this rack station.");
                outside = Math.Max(outside, insulationSection);
            }
            if (!TrapezeNwcGeometry.Finite(outside) || outside <= 0)
                throw new InvalidOperationException("The insulated pipe size is unreadable.");
            return new PipeMeasurement { Start = ends[0].Origin, End = ends[1].Origin,
                Radius = outside, Centre = axis };
        }

        /// <summary>
        /// Callers subtract this length from a rod's end point Z to get its lower end. The "Length
        /// A" dimension is used for rod 0 and "Length B" for rod 1. When that dimension is missing
        /// or not positive, the native rod length plus the "Supported Depth" dimension is used
        /// instead, with 0 when that dimension is absent.
        /// </summary>
        private static double FullRodLength(FabricationPart hanger,
            FabricationRodInfo rods, int index)
        {
            var definitions = hanger.GetDimensions();
            var a = definitions.FirstOrDefault(d => d.Name == (index == 0 ? "Length A" : "Length B"));
            double reported = a == null ? 0 : hanger.GetDimensionValue(a);
            if (reported <= 0)
            {
                var depth = definitions.FirstOrDefault(d => d.Name == "Supported Depth");
                reported = rods.GetRodLength(index) + (depth == null ? 0 : hanger.GetDimensionValue(depth));
            }
            if (!TrapezeNwcGeometry.Finite(reported) || reported <= 0)
                throw new InvalidOperationException("A rod bottom cannot be measured.");
            return reported;
        }

        /// <summary>
        /// Returns the midpoints between neighbouring distinct sorted values that differ by more
        /// than 1e-8. For example, {1, 3, 3, 4} gives {2, 3.5}. An empty input or a single distinct
        /// value gives an empty list.
        /// </summary>
        private static List<double> InteriorLevels(IEnumerable<double> values)
        {
            double[] unique = values.Distinct().OrderBy(v => v).ToArray();
            var result = new List<double>();
            for (int i = 1; i < unique.Length; i++)
                if (unique[i] - unique[i - 1] > 1e-8)
                    result.Add((unique[i] + unique[i - 1]) * 0.5);
            return result;
        }

        /// <summary>
        /// A null point throws here. Callers such as VerifyRods test for null before converting.
        /// </summary>
        private static Vec3 V(XYZ p) { return new Vec3(p.X, p.Y, p.Z); }

        private static double Insulation(Element pipe)
        {
            return TrapezeInsulation.Thickness(pipe);
        }

        /// <summary>
        /// Produces triangle meshes in the coordinates of the given transform, which defaults to
        /// identity. Mesh keys start with key, or with "support" when key is null. With
        /// requireGeometry, an empty result throws. For hangers with open surfaces, each rod is
        /// measured and the bearing bounds are bound before returning. Unexpected failures are
        /// wrapped with the element's identity.
        /// </summary>
        internal static List<ClashMesh> Extract(Element element, Transform transform = null,
            string key = null, bool requireGeometry = true)
        {
            if (element == null || !element.IsValidObject)
                throw new InvalidOperationException("A support component disappeared.");
            // The whole read runs inside a FabricationPipeInsulationProof.ReadOnly scope on the
            // element's document, which is disposed when extraction ends.
            using (FabricationPipeInsulationProof.ReadOnly(element.Document))
            try
            {
                var result = new List<ClashMesh>();
                if (FabricationPipeInsulationProof.IsWrapper(element))
                {
                    // A wrapper element is replaced by its proof geometry. The proof's owner
                    // becomes the element that decides the clearance-style filter, the
                    // open-geometry rule and the mesh category in Walk.
                    var proof = FabricationPipeInsulationProof.Resolve(element);
                    Walk(proof.Geometry, transform ?? Transform.Identity, proof.Owner,
                        key ?? "support", result, 0, transform ?? Transform.Identity);
                }
                else using (var options = new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = element is FabricationPart
                })
                {
                    GeometryElement geometry = element.get_Geometry(options);
                    if (geometry != null)
                        Walk(geometry, transform ?? Transform.Identity, element,
                            key ?? "support", result, 0, transform ?? Transform.Identity);
                    // A native insulated pipe also contributes its jacket geometry, under a key
                    // ending in ":native-insulation".
                    if (FabricationPipeInsulationProof.IsNativeInsulatedPipe(element))
                        Walk(FabricationPipeInsulationProof.ReadJacket((FabricationPart)element),
                            transform ?? Transform.Identity, element,
                            (key ?? "support") + ":native-insulation", result, 0,
                            transform ?? Transform.Identity);
                }
                if (requireGeometry && result.Count == 0)
                    throw new InvalidOperationException(
                        "Physical geometry is unavailable. Choose a measurable support family or resolve this obstacle before review.");
                // Rod end points are mapped through the same transform as the meshes, so
                // MeasureRod pairs each rod with its surfaces in one coordinate system.
                if (result.Any(NativeRackSurfaces.IsSurface) && element is FabricationPart hanger && hanger.IsAHanger())
                {
                    using (var rods = hanger.GetRodInfo())
                        for (int r = 0; r < (rods?.RodCount ?? 0); r++)
                            NativeRackSurfaces.MeasureRod(result,
                                V((transform ?? Transform.Identity)
                                    .OfPoint(rods.GetRodEndPosition(r))),
                                rods.GetRodLength(r));
                    NativeRackSurfaces.BindBearingBounds(result);
                }
                return result;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (RackRollbackException)
            {
                throw;
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Physical geometry extraction failed for " + GeometryIdentity(element) + ": "
                    + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds a diagnostic string from the element's id, runtime class, category name and id,
        /// built-in name and UniqueId. A category id with no BuiltInCategory member prints
        /// "&lt;unknown&gt;".
        /// </summary>
        private static string GeometryIdentity(Element element)
        {
            long category = element.Category?.Id.Value ?? 0;
            string builtIn = Enum.GetName(typeof(BuiltInCategory), (BuiltInCategory)category)
                ?? "<unknown>";
            return "[id=" + element.Id.Value + "; class=" + element.GetType().FullName
                + "; category=" + (element.Category?.Name ?? "<none>")
                + "; categoryId=" + category + "; builtInCategory=" + builtIn
                + "; uid=" + element.UniqueId + "]";
        }

        /// <summary>
        /// Recursively turns a geometry tree into ClashMesh entries. transform gathers nested
        /// instance transforms, while analyticTransform stays as first passed so that connector
        /// origins, which are already in model space, are mapped correctly in AddNativeSurfaces.
        /// More than 12 levels of nesting throws.
        /// </summary>
        private static void Walk(GeometryElement geometry, Transform transform, Element element,
            string key, List<ClashMesh> result, int depth, Transform analyticTransform)
        {
            if (depth > 12) throw new InvalidOperationException(
                "Nested support geometry exceeds the supported depth.");
            foreach (GeometryObject obj in geometry)
            {
                // Fabrication clearance graphics are not physical material.
                var style = element.Document.GetElement(obj.GraphicsStyleId) as GraphicsStyle;
                // Only fabrication parts skip objects whose graphics style name contains
                // "clearance", in any case.
                if (element is FabricationPart && style != null
                    && style.Name?.IndexOf("clearance",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (obj is GeometryInstance instance)
                {
                    GeometryElement symbol = instance.GetSymbolGeometry();
                    if (symbol == null)
                        throw new InvalidOperationException("Nested physical geometry could not be read.");
                    // Instance geometry is read through its symbol and moved by the multiplied
                    // transform. The key and owning element stay the same at every depth.
                    Walk(symbol, transform.Multiply(instance.Transform), element, key, result, depth + 1, analyticTransform);
                    continue;
                }
                if (obj is Solid solid && solid.Faces.Size > 0)
                {
                    // A solid with faces but a volume of 1e-12 or less counts as open. Only
                    // fabrication parts may carry open geometry, which then goes to
                    // AddNativeSurfaces instead of becoming a closed mesh.
                    bool open = Math.Abs(solid.Volume) <= 1e-12;
                    if (open && !(element is FabricationPart))
                        throw new InvalidOperationException(
                            "Open physical geometry needs manual support review: " + element.Name);
                    var verts = new List<double>();
                    var idx = new List<int>();
                    foreach (var payload in solid.Faces)
                    {
                        Face face = (Face)payload;
                        // All faces of one solid are merged into a single vertex and index list.
                        // Each face is triangulated at level of detail 0.5.
                        Mesh mesh = face.Triangulate(0.5);
                        if (mesh == null || mesh.NumTriangles == 0)
                            throw new InvalidOperationException(
                                "A physical face could not be measured.");
                        for (int t = 0; t < mesh.NumTriangles; t++)
                        {
                            MeshTriangle tri = mesh.get_Triangle(t);
                            for (int v = 0; v < 3; v++)
                            {
                                XYZ p = transform.OfPoint(tri.get_Vertex(v));
                                // Vertices are not shared: each triangle corner is appended, so
                                // the indices simply count 0, 1, 2 and onward.
                                idx.Add(verts.Count / 3);
                                verts.Add(p.X); verts.Add(p.Y); verts.Add(p.Z);
                            }
                        }
                    }
                    // Only fabrication solids carry analytic envelope metadata.
                    if (open) AddNativeSurfaces(element as FabricationPart,
                        analyticTransform, key, verts.ToArray(), idx.ToArray(), result);
                    else result.Add(ClashMesh.Create(key + ":" + result.Count,
                        "Revit", element.Category?.Name ?? "Model",
                        verts.ToArray(), idx.ToArray()));
                    continue;
                }
                // A loose Mesh keeps its shared vertex list, and its triangle indices are copied
                // directly. It is accepted only from fabrication parts.
                if (obj is Mesh mesh2 && mesh2.NumTriangles > 0)
                {
                    var fab = element as FabricationPart;
                    if (fab == null) throw new InvalidOperationException(
                            "Open mesh geometry needs manual support review: " + element.Name);
                    double[] verts = mesh2.Vertices.Select(transform.OfPoint)
                        .SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();
                    var idx = new int[mesh2.NumTriangles * 3];
                    for (int t = 0; t < mesh2.NumTriangles; t++)
                        for (int v = 0; v < 3; v++) idx[t * 3 + v] = (int)mesh2.get_Triangle(t).get_Index(v);
                    AddNativeSurfaces(fab, analyticTransform, key, verts, idx, result);
                }
            }
        }

        /// <summary>
        /// Splits an open fabrication mesh through NativeRackSurfaces.Split. When the part's
        /// category equals the constant named fabricationPipework and the part is straight, its End
        /// connector origins and envelope radius go along as the analytic axis. Otherwise the
        /// default zero vectors and radius 0 are passed.
        /// </summary>
        private static void AddNativeSurfaces(FabricationPart native, Transform analyticTransform,
            string key, double[] vertices, int[] indices, List<ClashMesh> result)
        {
            const long fabricationPipework = -2008208L;
            Vec3 bottom = default, top = default;
            double radius = 0;
            if (native.Category?.Id.Value == fabricationPipework && native.IsAStraight())
            {
                var connectors = native.ConnectorManager.Connectors.Cast<Connector>()
                    .Where(connector => connector.ConnectorType == ConnectorType.End).ToArray();
                if (connectors.Length != 2)
                    throw new InvalidOperationException(
                        "A native pipe analytic envelope has no measurable ends.");
                bottom = V(analyticTransform.OfPoint(connectors[0].Origin));
                top = V(analyticTransform.OfPoint(connectors[1].Origin));
                radius = RackPipeEnvelope.Radius(native);
            }
            result.AddRange(NativeRackSurfaces.Split(key + ":" + result.Count,
                native.Category?.Name ?? "Fabrication", native.UniqueId, vertices, indices,
                bottom, top, radius));
        }

        /// <summary>
        /// Runs the clearance review of finished supports against the host model and every Revit
        /// link. Clearance must be finite and between 0 and 100. Supported and created elements are
        /// excluded in the host only. The search region is the union of the supports' query bounds
        /// grown by clearance.
        /// </summary>
        internal static void CheckNative(Document doc, IList<ClashMesh> supports,
            IEnumerable<string> supportedIds, IEnumerable<ElementId> createdIds,
            IList<Anchor> anchors, double clearance)
        {
            using (FabricationPipeInsulationProof.ReadOnly(doc))
            {
            // Each support mesh must be physical and have triangles. This also ensures the
            // Aggregate below never runs on an empty sequence.
            if (supports == null || supports.Count == 0 || supports.Any(m =>
                !NativeRackSurfaces.IsPhysical(m) || m.TriangleCount == 0))
                throw new InvalidOperationException(
                    "Actual physical support geometry is required before checking native clearances.");
            if (!TrapezeNwcGeometry.Finite(clearance) || clearance < 0 || clearance > 100)
                throw new InvalidOperationException("The native support clearance is invalid.");
            // Exclusions are by UniqueId: the supported pipe ids as given, plus the UniqueIds of
            // the created elements. A created id that no longer resolves throws instead of being
            // skipped.
            var excluded = new HashSet<string>(supportedIds, StringComparer.Ordinal);
            foreach (ElementId id in createdIds)
            {
                var element = doc.GetElement(id);
                if (element == null) throw new InvalidOperationException(
                        "A tracked support component disappeared before clearance review.");
                excluded.Add(element.UniqueId);
            }
            Aabb region = supports.Select(NativeRackSurfaces.QueryBounds)
                .Aggregate((a, b) => Aabb.Union(a, b)).Expanded(clearance);
            // The host uses the identity transform and the "h:" prefix. Each link uses its total
            // transform and an "l:" + UniqueId + ":" prefix, which matches the Anchor keys from
            // VerifyRods. A link whose document is not loaded stops the review.
            CheckDocument(doc, Transform.Identity, "h:", excluded, region, supports,
                anchors, clearance);
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document linked = link.GetLinkDocument();
                if (linked == null)
                    throw new InvalidOperationException(
                        "Load Revit link '" + link.Name
                        + "' before checking shared trapezes.");
                CheckDocument(linked, link.GetTotalTransform(),
                    "l:" + link.UniqueId + ":", new HashSet<string>(), region,
                    supports, anchors, clearance);
            }
            }
        }

        /// <summary>
        /// Returns true for element classes that carry settings, schemes or data instead of
        /// geometry. It also returns true for plain Element instances whose category id equals one
        /// of the named constants. CheckDocument skips all of these before reading any geometry.
        /// </summary>
        private static bool IsNonPhysicalCarrier(Element element)
        {
            const long carrierCategory = -2001342L, connectorElement = -2000500L;
            const long revitLinkGraphics = -2000576L, generatedInstance = -2009609L;
            const long revitLinkFabrication = -2008210L;
            const long revitLinkConduit = -2008196L;
            const long revitLinkCable = -2008214L;
            return element is Material || element is Autodesk.Revit.DB.Mechanical.Zone
                || element is ParameterElement || element is PropertySetElement
                || element is Autodesk.Revit.DB.ExtensibleStorage.DataStorage
                || element is Autodesk.Revit.DB.Plumbing.PipeSegment
                || element is Autodesk.Revit.DB.Electrical.ElectricalLoadClassification
                || element is Autodesk.Revit.DB.Electrical.ElectricalDemandFactorDefinition
                || element is AreaScheme || element is ColorFillScheme
                || element is BasePoint || element is InternalOrigin
                || element is ProjectInfo || element is SunAndShadowSettings
                || element is Autodesk.Revit.DB.Electrical.AreaBasedLoadType
                || element.GetType() == typeof(Element)
                   && (element.Category?.Id.Value == carrierCategory
                       || element.Category?.Id.Value == connectorElement
                       || element.Category?.Id.Value == revitLinkGraphics
                       || element.Category?.Id.Value == generatedInstance
                       || element.Category?.Id.Value == revitLinkFabrication
                       || element.Category?.Id.Value == revitLinkConduit
                       || element.Category?.Id.Value == revitLinkCable);
        }

        /// <summary>
        /// Checks each non-type model element of one document against every support mesh. Nested
        /// links and coordination models are skipped in the host but throw inside a link if they
        /// could matter. Boxes are prefiltered against the region. Pairs farther apart than
        /// clearance or touching a verified anchor pass, and any other CheckPair error throws.
        /// </summary>
        private static void CheckDocument(Document doc, Transform transform, string prefix,
            HashSet<string> excluded, Aabb region, IList<ClashMesh> supports,
            IList<Anchor> anchors, double clearance)
        {
            using (FabricationPipeInsulationProof.ReadOnly(doc))
            {
            // If BuiltInCategory has no member by this name, hasNestedNwc is false and
            // coordination-model elements are treated like any other element.
            bool hasNestedNwc = Enum.TryParse("OST_Coordination_Model",
                out BuiltInCategory nestedNwc);
            foreach (Element element in new FilteredElementCollector(doc)
                .WhereElementIsNotElementType())
            {
                if (element is RevitLinkInstance nestedLink)
                {
                    BoundingBoxXYZ nested = nestedLink.get_BoundingBox(null);
                    // In the host, link instances are skipped because CheckNative visits each link
                    // directly. Inside a link, a nested link throws unless it has bounds that miss
                    // the region; a nested link without bounds also throws.
                    if (prefix != "h:")
                    {
                        if (nested != null && !region.Overlaps(Bounds(nested,
                            transform)))
                            continue;
                        throw new InvalidOperationException(
                            "A nested Revit link intersects the support review area. "
                            + "Its instance path needs a separate verified coordination pass.");
                    }
                    continue;
                }
                // A null category compares unequal to Model, so every element that passes this
                // test has a category, and the category id read below cannot be null.
                if (excluded.Contains(element.UniqueId) || IsNonPhysicalCarrier(element)
                    || element is SpatialElement || element is Group
                    || element is AssemblyInstance || element is CurveElement
                    || element is DatumPlane || element is SketchPlane
                    || element is MEPSystem || element is View || element is Opening
                    || element.Category?.CategoryType != CategoryType.Model)
                    continue;
                if (hasNestedNwc && element.Category.Id.Value == (long)nestedNwc)
                {
                    if (prefix != "h:")
                        throw new InvalidOperationException(
                            "An NWC inside a Revit link is not part of the verified source snapshot. "
                            + "Review that nested coordination source separately.");
                    continue;
                }
                // Elements whose box misses the region are skipped, unless they are native
                // insulated pipes or wrappers, whose jackets may reach past the box. Those get a
                // second test against their actual jacket bounds. Elements with no box go straight
                // to extraction.
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box != null && !region.Overlaps(Bounds(box, transform))
                    && !FabricationPipeInsulationProof.IsNativeInsulatedPipe(element)
                    && !FabricationPipeInsulationProof.IsWrapper(element))
                    continue;
                if (box != null && !region.Overlaps(Bounds(box, transform)))
                {
                    Aabb actual = FabricationPipeInsulationProof.ActualJacketBounds(
                        element, transform);
                    if (!region.Overlaps(actual)) continue;
                }
                foreach (ClashMesh obstacle in Extract(element, transform,
                    prefix + element.UniqueId, requireGeometry: true))
                foreach (ClashMesh support in supports)
                {
                    Aabb sBounds = NativeRackSurfaces.QueryBounds(support),
                         oBounds = NativeRackSurfaces.QueryBounds(obstacle);
                    // The cheap box distance test comes before any exact test. It compares squared
                    // distances, so clearance is squared as well.
                    if (sBounds.DistanceSq(oBounds) > clearance * clearance) continue;
                    // A verified flat anchor is a connection, not an envelope conflict.
                    if (anchors.Where(a => a.Key == prefix + element.UniqueId)
                        .Any(a => TrapezeSupportGeometryRules.AllowsFlatAnchorContact(support,
                            obstacle, V(a.Position))))
                        continue;
                    string error = TrapezeNwcGeometry.CheckPair(support, obstacle, clearance);
                    if (error == null) continue;
                    string where = (prefix == "h:" ? "Host model" : "Revit link") + " / "
                        + element.Name + ": " + error;
                    // An envelope overlap is a clearance failure; any other error is
                    // unverifiable source or geometry input.
                    if (error.StartsWith("intersects", StringComparison.Ordinal)
                        || error.StartsWith("falls within", StringComparison.Ordinal)
                        || error.StartsWith("contains", StringComparison.Ordinal))
                        throw new TrapezeClearanceException(where);
                    throw new InvalidOperationException(where);
                }
            }
            }
        }

        /// <summary>
        /// Maps all eight corners of the box through its own transform and then through the
        /// document transform, and returns their axis-aligned extent. A rotated box or link
        /// therefore gets a larger box that still encloses it.
        /// </summary>
        private static Aabb Bounds(BoundingBoxXYZ box, Transform transform)
        {
            var points = new List<XYZ>();
            for (int i = 0; i < 2; i++)
            for (int j = 0; j < 2; j++)
            for (int k = 0; k < 2; k++)
                points.Add(transform.OfPoint(box.Transform.OfPoint(new XYZ(
                    i == 0 ? box.Min.X : box.Max.X,
                    j == 0 ? box.Min.Y : box.Max.Y,
                    k == 0 ? box.Min.Z : box.Max.Z))));
            return new Aabb(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z),
                points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        }
    }
}
