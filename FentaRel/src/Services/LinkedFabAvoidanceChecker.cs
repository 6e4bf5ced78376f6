using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using System;
using System.Collections.Generic;

namespace FentaRel.Services
{
    /// <summary>
    /// Coarse obstruction checker for fabrication generators: returns
    /// true when a candidate axis is inside, or close to, any MEP
    /// element bounding box or pipe/duct centerline. Aggregates Revit
    /// link MEP plus host MEP (ducts and pipes) into one world-space
    /// list. Host fabrication hangers are excluded.
    /// <para>
    /// Two-stage test per element: (1) the candidate point is inside the
    /// element AABB, OR (2) the point is within (radius + padFt) of the
    /// element's straight location line (pipe / duct centerlines have
    /// minimal AABB diameter so the AABB-only test misses near lines).
    /// </para>
    /// </summary>
    internal sealed class LinkedFabAvoidanceChecker
    {
        /// <summary>
        /// 1/768 ft is 1/64 inch (768 = 12 * 64). It is added to every AABB face and to every
        /// capsule radius so that offsets which exactly touch an element are not reported as hits.
        /// </summary>
        private const double GeometryEnvelopeFt = 1.0 / 768.0;

        /// <summary>
        /// Filters RunZones and RodZones by whether an entry came from the host document or from a
        /// link.
        /// </summary>
        internal enum Src { Any, HostOnly, LinkOnly }
        internal struct BoxEntry
        {
            public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            public long Id;
            public bool IsHost;
            // Line information. When non-null the element is a
            // pipe/duct: the final clearance also measures distance to
            // this line in addition to the AABB so long thin elements
            // aren't missed by an enlarged AABB.
            // Coordinates are in WORLD space (already transformed by
            // link xf at parse time). Null for curved/zero-length.
            public XYZ A, B;
            /// <summary>
            /// Starts as the farthest AABB corner from the segment and is then capped by the
            /// geometry radius when that can be measured. GeometryEnvelopeFt is always added after
            /// that.
            /// </summary>
            public double RadiusFt;     // largest |corner - centerline|
        }
        /// <summary>
        /// A flat list that is scanned linearly by every query. There is no spatial index, so
        /// ScopeTo is the way to shrink the scan.
        /// </summary>
        private readonly List<BoxEntry> _boxes
            = new List<BoxEntry>();

        // MEP ducts and pipes are linear elements, not boxes. Avoidance
        // uses each element's centerline + half-width as a capsule in
        // addition to the surrounding AABB. The center line comes from
        // LocationCurve and the half-width is taken from the visible
        // geometry when that is available.
        private static readonly BuiltInCategory[] MepCats =
        {
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_FabricationHydronicPiping,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FabricationDuctworkInsulation,
            BuiltInCategory.OST_FabricationDuctworkLining,
            BuiltInCategory.OST_FabricationHydronicPipingInsulation,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit
        };
        /// <summary>
        /// This list has no fabrication hangers, cable tray or conduit. Fabrication hangers are
        /// also skipped element by element in Build, because a hanger can appear under a
        /// fabrication category too.
        /// </summary>
        private static readonly BuiltInCategory[] HostMepCats =
        {
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationHydronicPiping,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FabricationDuctworkInsulation,
            BuiltInCategory.OST_FabricationDuctworkLining,
            BuiltInCategory.OST_FabricationHydronicPipingInsulation,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_FlexPipeCurves
            // Cable tray/conduit are left to the linked-model collector.
        };

        public int ElementCount => _boxes.Count;
        public int HostCount { get; private set; }
        public int LinkCount { get; private set; }

        /// <summary>
        /// When doc is null, the result is an empty checker. A failure in any collector leaves the
        /// elements gathered so far in place, and the build carries on. RegenerationFailedException
        /// is the only exception that is rethrown.
        /// </summary>
        public static LinkedFabAvoidanceChecker Build(
            Document doc, bool includeHost, bool includeLinks)
        {
            var chk = new LinkedFabAvoidanceChecker();
            if (doc == null) return chk;
            if (includeHost)
            {
                try
                {
                    var mwf = new ElementMulticategoryFilter(
                        HostMepCats);
                    var col = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .WherePasses(mwf);
                    foreach (var e in col)
                    {
                        try
                        {
                            // IsAHanger can throw. If it does, the empty catch lets the element
                            // through as an obstacle instead of skipping it.
                            if (e is FabricationPart fp
                                && fp.IsAHanger()) continue;
                        } catch { }
                        chk.AddElement(e, null, isHost: true);
                    }
                }
                catch (RegenerationFailedException) { throw; }
                catch { }
            }
            if (includeLinks)
            {
                try
                {
                    var linkCol = new FilteredElementCollector(doc)
                        .OfClass(typeof(RevitLinkInstance));
                    foreach (Element e in linkCol)
                    {
                        Document linkDoc = null;
                        // If GetTotalTransform throws, xf stays null and AddElement treats the
                        // link coordinates as world coordinates.
                        Transform xf = null;
                        try
                        {
                            if (e is RevitLinkInstance rli)
                                linkDoc = rli.GetLinkDocument();
                        } catch { }
                        // Links that are not loaded return no document and add nothing.
                        if (linkDoc == null) continue;
                        try
                        {
                            if (e is RevitLinkInstance rli2)
                                xf = rli2.GetTotalTransform();
                        } catch { }
                        try
                        {
                            var mwf = new ElementMulticategoryFilter(
                                MepCats);
                            var col = new FilteredElementCollector(
                                    linkDoc)
                                .WhereElementIsNotElementType()
                                .WherePasses(mwf);
                            // Link entries get Id 0. The skipIds filter in ScopeTo can therefore
                            // never remove them.
                            foreach (var le in col)
                                chk.AddElement(le, xf, isHost: false);
                        }
                        catch (RegenerationFailedException) { throw; }
                        catch { }
                    }
                }
                catch (RegenerationFailedException) { throw; }
                catch { }
            }
            return chk;
        }

        /// <summary>
        /// Elements without a view-independent bounding box are dropped silently. Any other
        /// exception, except RegenerationFailedException, also drops the element.
        /// </summary>
        private void AddElement(Element el, Transform linkXf,
            bool isHost)
        {
            try
            {
                var bb = el.get_BoundingBox(null);
                if (bb == null) return;
                var entry = new BoxEntry { IsHost = isHost };
                // Link ids would clash with host ids, so only host entries keep their real id,
                // which ScopeTo matches against skipIds.
                try { entry.Id = isHost ? el.Id.Value : 0L; }
                catch { entry.Id = 0L; }
                if (linkXf == null || linkXf.IsIdentity)
                {
                    entry.MinX = bb.Min.X; entry.MinY = bb.Min.Y;
                    entry.MinZ = bb.Min.Z;
                    entry.MaxX = bb.Max.X; entry.MaxY = bb.Max.Y;
                    entry.MaxZ = bb.Max.Z;
                }
                else
                {
                    // A rotated link box has to be rebuilt as the world AABB of all eight
                    // transformed corners. Transforming only Min and Max would give a box that is
                    // too small.
                    entry.MinX = entry.MinY = entry.MinZ = double.MaxValue;
                    entry.MaxX = entry.MaxY = entry.MaxZ = double.MinValue;
                    var c0 = bb.Min; var c1 = bb.Max;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick Min or Max on X, Y and Z. For example, i = 5
                        // gives (Max.X, Min.Y, Max.Z).
                        var c = new XYZ(
                            (i & 1) == 0 ? c0.X : c1.X,
                            (i & 2) == 0 ? c0.Y : c1.Y,
                            (i & 4) == 0 ? c0.Z : c1.Z);
                        var w = linkXf.OfPoint(c);
                        if (w.X < entry.MinX) entry.MinX = w.X;
                        if (w.Y < entry.MinY) entry.MinY = w.Y;
                        if (w.Z < entry.MinZ) entry.MinZ = w.Z;
                        if (w.X > entry.MaxX) entry.MaxX = w.X;
                        if (w.Y > entry.MaxY) entry.MaxY = w.Y;
                        if (w.Z > entry.MaxZ) entry.MaxZ = w.Z;
                    }
                }
                // Capture the LocationCurve as the centerline AND
                // measure element half-width from geometry. Transform
                // into world coords when the element comes from a
                // linked doc.
                try
                {
                    // Only straight location curves get a capsule. Arcs, splines, point-based
                    // elements and zero-length lines keep A and B null, and then the AABB test
                    // alone decides.
                    if (el.Location is LocationCurve lc
                        && lc.Curve is Line ln)
                    {
                        var a = ln.GetEndPoint(0);
                        var b = ln.GetEndPoint(1);
                        if (!a.IsAlmostEqualTo(b))
                        {
                            double maxR = 0;
                            // The radius is measured in the element's own document coordinates,
                            // before the link transform, so a and b must still be untransformed at
                            // this point. Moving the transform block above this loop would mix
                            // coordinate spaces.
                            for (int i = 0; i < 8; i++)
                            {
                                var corner = new XYZ(
                                    (i & 1) == 0 ? bb.Min.X : bb.Max.X,
                                    (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                                    (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                                double d = DistPointToSeg(corner, a, b);
                                if (d > maxR) maxR = d;
                            }
                            if (TryGeometryRadius(el, a, b,
                                    out double geomRadius))
                            {
                                // The AABB corner distance overestimates a diagonal run. For a 1
                                // ft pipe at 45 degrees over 10 ft, the corner can be several feet
                                // off the axis. The smaller geometry radius wins when it is
                                // available.
                                maxR = Math.Min(maxR, geomRadius);
                            }
                            if (linkXf != null && !linkXf.IsIdentity)
                            {
                                a = linkXf.OfPoint(a);
                                b = linkXf.OfPoint(b);
                            }
                            entry.A = a; entry.B = b;
                            entry.RadiusFt = maxR;
                        }
                    }
                }
                catch (RegenerationFailedException) { throw; }
                catch { entry.A = null; entry.B = null; }
                // Mesh extraction and AABB transforms have a tiny
                // numerical envelope. Apply it uniformly to boxes and
                // line capsules so exact preferred offsets do not fail
                // because of representation noise.
                entry.MinX -= GeometryEnvelopeFt;
                entry.MinY -= GeometryEnvelopeFt;
                entry.MinZ -= GeometryEnvelopeFt;
                entry.MaxX += GeometryEnvelopeFt;
                entry.MaxY += GeometryEnvelopeFt;
                entry.MaxZ += GeometryEnvelopeFt;
                // The envelope is added even when there is no capsule. In that case RadiusFt is
                // never read.
                entry.RadiusFt += GeometryEnvelopeFt;
                _boxes.Add(entry);
                if (isHost) HostCount++; else LinkCount++;
            }
            catch (RegenerationFailedException) { throw; }
            catch { }
        }

        /// <summary>
        /// Returns false when an axis-aligned run is given, when any geometry piece cannot be
        /// measured, or when no solid or mesh is found. The caller then keeps the AABB-corner
        /// radius. For runs parallel to a world axis, that radius is already tight.
        /// </summary>
        internal static bool TryGeometryRadius(
            Element element, XYZ a, XYZ b, out double radius)
        {
            radius = 0;
            try
            {
                XYZ axis = (b - a).Normalize();
                int meaningfulAxes = (Math.Abs(axis.X) > 1e-6 ? 1 : 0)
                    + (Math.Abs(axis.Y) > 1e-6 ? 1 : 0)
                    + (Math.Abs(axis.Z) > 1e-6 ? 1 : 0);
                // Counts how many world components of the axis are non-zero. Fewer than two means
                // the run is parallel to X, Y or Z, where the AABB bound is exact.
                if (meaningfulAxes < 2) return false;
                Transform frame = Transform.Identity;
                frame.Origin = a;
                frame.BasisX = axis;
                // The reference vector must not be parallel to the axis, or the cross product
                // would be near zero. BasisY is used as the reference for steep runs.
                XYZ reference = Math.Abs(axis.Z) < 0.9
                    ? XYZ.BasisZ : XYZ.BasisY;
                frame.BasisY = reference.CrossProduct(axis).Normalize();
                frame.BasisZ = axis.CrossProduct(frame.BasisY).Normalize();
                // Local frame: X runs along the line from a (0 at a, lineLength at b), and Y and Z
                // are perpendicular offsets from the centerline.
                Transform toFrame = frame.Inverse;
                double lineLength = a.DistanceTo(b);

                // Straight fabrication parts start from their connector profile radius, and their
                // meshes count as geometry. For any other element, a mesh makes the whole
                // measurement fail.
                bool fabricationMesh = element is FabricationPart fabricationPart
                    && fabricationPart.IsAStraight();
                // Straight fabrication parts start from their end
                // connector profiles around the centerline.
                if (fabricationMesh
                    && !TryFabricationProfileRadius(
                        (FabricationPart)element, a, b, out radius))
                    return false;

                // Grow the radius by the element's own solids (and meshes
                // for straight fabrication parts) measured around the line.
                int solids = 0;
                using (Options opts = new Options
                    { DetailLevel = ViewDetailLevel.Fine })
                using (GeometryElement geometry = element.get_Geometry(opts))
                {
                    if (geometry == null || !AccumulateSolidRadius(
                        geometry, toFrame, lineLength, fabricationMesh,
                        ref radius, ref solids))
                        return false;
                }

                // Include modeled host insulation/lining. Standard Revit
                // ducts and pipes carry separate insulation elements whose
                // faces are outside the sheet-metal air-space solid.
                IEnumerable<ElementId> coveringIds =
                    (element is Pipe || element is Duct)
                    ? InsulationLiningBase.GetInsulationIds(
                        element.Document, element.Id)
                    : new List<ElementId>();
                // A missing covering element gives null geometry, which makes the whole
                // measurement fail instead of ignoring the insulation.
                foreach (ElementId coveringId in coveringIds)
                {
                    Element covering = element.Document.GetElement(coveringId);
                    using (Options opts = new Options
                        { DetailLevel = ViewDetailLevel.Fine })
                    using (GeometryElement geometry = covering?.get_Geometry(opts))
                    {
                        if (geometry == null || !AccumulateSolidRadius(
                            geometry, toFrame, lineLength, false,
                            ref radius, ref solids))
                            return false;
                    }
                }
                // √3 × thickness covers a uniform offset in any direction of the local box. For
                // example, 1 inch of insulation adds about 0.144 ft.
                if (element is FabricationPart fab)
                {
                    // Fabrication insulation gets a conservative outer
                    // allowance. A uniform offset contains the surface;
                    // multiplying the normal extents can clip a faceted mesh.
                    radius += Math.Sqrt(3.0)
                        * Math.Max(0.0, fab.InsulationThickness);
                }

                radius += GeometryEnvelopeFt;
                // Requires at least one measured solid or mesh. A radius made only of insulation
                // and envelope is rejected.
                return solids > 0 && radius > 0
                    && !double.IsNaN(radius)
                    && !double.IsInfinity(radius);
            }
            catch (RegenerationFailedException) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// The round radius is connector.Radius. Rectangular and oval shapes use the half-diagonal,
        /// so a 12 × 8 in duct gives about 0.60 ft. Any other shape, or a radius that is
        /// non-positive or not finite, rejects the part.
        /// </summary>
        private static bool TryFabricationProfileRadius(
            FabricationPart part, XYZ a, XYZ b, out double radius)
        {
            radius = 0;
            int count = 0;
            foreach (Connector connector in part.ConnectorManager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.End)
                    continue;
                double profileRadius;
                if (connector.Shape == ConnectorProfileType.Round)
                    profileRadius = connector.Radius;
                else if (connector.Shape == ConnectorProfileType.Rectangular
                    || connector.Shape == ConnectorProfileType.Oval)
                    profileRadius = Math.Sqrt(
                        connector.Width * connector.Width
                        + connector.Height * connector.Height) * .5;
                else return false;
                if (profileRadius <= 0 || double.IsNaN(profileRadius)
                    || double.IsInfinity(profileRadius)) return false;
                // The connector's offset from the centerline is added so that an off-axis
                // (eccentric) end still lies inside the capsule.
                radius = Math.Max(radius,
                    DistPointToSeg(connector.Origin, a, b) + profileRadius);
                count++;
            }
            // Only a straight with exactly two end connectors qualifies.
            return count == 2;
        }

        /// <summary>
        /// Returns false as soon as any piece cannot be measured: a null nested instance, a solid
        /// without a bounding box, or a disallowed or degenerate mesh. A partial result is not
        /// trusted.
        /// </summary>
        private static bool AccumulateSolidRadius(
            GeometryElement geometry, Transform toFrame, double lineLength,
            bool allowFabricationMesh, ref double radius, ref int solids)
        {
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    using (GeometryElement nested
                        = instance.GetSymbolGeometry())
                    {
                        // Symbol geometry is in the instance's own coordinates. Composing toFrame
                        // with instance.Transform maps it straight into the line frame.
                        if (nested == null || !AccumulateSolidRadius(
                            nested, toFrame.Multiply(instance.Transform),
                            lineLength, allowFabricationMesh, ref radius,
                            ref solids)) return false;
                    }
                    continue;
                }

                // Solids with no faces are skipped without counting, so empty placeholders do not
                // satisfy the solids > 0 check.
                if (obj is Solid solid && solid.Faces.Size > 0)
                {
                    using (Solid localSolid = SolidUtils.CreateTransformed(
                        solid, toFrame))
                    using (BoundingBoxXYZ bounds = localSolid.GetBoundingBox())
                    {
                        if (bounds == null) return false;
                        for (int i = 0; i < 8; i++)
                        {
                            // The box corner is taken in frame coordinates, so Y and Z are
                            // distances from the axis. Only the part of X that lies before a or
                            // past b adds to the radius.
                            XYZ local = bounds.Transform.OfPoint(new XYZ(
                                (i & 1) == 0 ? bounds.Min.X : bounds.Max.X,
                                (i & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                                (i & 4) == 0 ? bounds.Min.Z : bounds.Max.Z));
                            // For example, a corner at X = −0.1, Y = 0.3, Z = 0.4 gives beyondEnds
                            // 0.1 and radius √(0.01 + 0.09 + 0.16) ≈ 0.51.
                            double beyondEnds = Math.Max(0,
                                Math.Max(-local.X, local.X - lineLength));
                            radius = Math.Max(radius, Math.Sqrt(
                                beyondEnds * beyondEnds
                                + local.Y * local.Y + local.Z * local.Z));
                        }
                        solids++;
                    }
                    continue;
                }

                if (obj is Mesh mesh)
                {
                    // Meshes are accepted only for straight fabrication
                    // parts whose end profiles were already measured.
                    if (!allowFabricationMesh || mesh.NumTriangles == 0)
                        return false;
                    double longitudinal = 0, lateral = 0, vertical = 0;
                    IList<XYZ> vertices = mesh.Vertices;
                    if (vertices.Count < 3) return false;
                    foreach (XYZ raw in vertices)
                    {
                        XYZ local = toFrame.OfPoint(raw);
                        if (double.IsNaN(local.X) || double.IsInfinity(local.X)
                            || double.IsNaN(local.Y) || double.IsInfinity(local.Y)
                            || double.IsNaN(local.Z) || double.IsInfinity(local.Z))
                            return false;
                        // Only metal beyond either end of the line grows
                        // the enclosing capsule lengthwise.
                        longitudinal = Math.Max(longitudinal, Math.Max(
                            -local.X, local.X - lineLength));
                        lateral = Math.Max(lateral, Math.Abs(local.Y));
                        vertical = Math.Max(vertical, Math.Abs(local.Z));
                    }
                    // Uses the largest value on each axis across all vertices, which bounds every
                    // vertex at once. This can overestimate but never underestimates.
                    radius = Math.Max(radius, Math.Sqrt(
                        longitudinal * longitudinal
                        + lateral * lateral + vertical * vertical));
                    solids++;
                }
            }
            return true;
        }

        /// <summary>
        /// Scope captured at construction: only the boxes whose AABB
        /// lies within <paramref name="marginFt"/> of
        /// <paramref name="region"/>, so the per-candidate scan
        /// runs against the elements near the fab's plausible flight
        /// path instead of every MEP element in the project. Host
        /// elements whose id is in <paramref name="skipIds"/> are left out.
        /// </summary>
        public Scoped ScopeTo(
            BoundingBoxXYZ region, double marginFt,
            long[] skipIds)
        {
            // A null region returns an empty Scoped, which then reports nothing as blocked.
            var filtered = new List<BoxEntry>();
            if (region != null)
            {
                double minX = region.Min.X - marginFt;
                double maxX = region.Max.X + marginFt;
                double minY = region.Min.Y - marginFt;
                double maxY = region.Max.Y + marginFt;
                double minZ = region.Min.Z - marginFt;
                double maxZ = region.Max.Z + marginFt;
                for (int i = 0; i < _boxes.Count; i++)
                {
                    var e = _boxes[i];
                    // Entries that touch the margin-expanded region are kept. An entry is dropped
                    // only when it is completely separate on one axis.
                    if (e.MaxX < minX || e.MinX > maxX) continue;
                    if (e.MaxY < minY || e.MinY > maxY) continue;
                    if (e.MaxZ < minZ || e.MinZ > maxZ) continue;
                    if (e.IsHost && skipIds != null)
                    {
                        bool skip = false;
                        for (int j = 0; j < skipIds.Length; j++)
                            if (skipIds[j] == e.Id) { skip = true; break; }
                        if (skip) continue;
                    }
                    filtered.Add(e);
                }
            }
            return new Scoped(filtered);
        }

        /// <summary>
        /// Test whether a single world-space point is inside (or within
        /// <paramref name="padFt"/> of) ANY MEP element bbox /
        /// pipe centerline.
        /// </summary>
        public bool IsInsideLinkedMep(XYZ pt, double padFt = 1.0 / 6.0)
            => PointInside(_boxes, pt, padFt);

        /// <summary>
        /// Segment test against every MEP element: the segment is
        /// clipped to each padded AABB and the clipped part is then
        /// checked against the element's centerline capsule.
        /// </summary>
        public bool IsSegmentBlocked(XYZ a, XYZ b, double padFt = 1.0 / 6.0)
            => SegmentBlocked(_boxes, a, b, padFt);

        public bool IsRodPathBlocked(XYZ rodBottom, double rodTopZ, double padFt = 1.0 / 6.0)
            => RodBlocked(_boxes, rodBottom, rodTopZ, padFt);

        /// <summary>
        /// Capsule-aware sub-intervals of a fab run that physically
        /// collide with a linked or host MEP element. The run is
        /// described by a finite <see cref="Line"/> (Start -> End) plus
        /// a clearance <paramref name="padFt"/> applied to every
        /// element's AABB AND its line-element capsule. Returns sorted
        /// zones on the run's parameter axis (feet); zones separated by
        /// gaps up to <paramref name="minGapFt"/> are merged.
        /// </summary>
        public List<(double s0, double s1)> GetRunExclusionZones(
            Line line, double padFt = 1.0 / 6.0,
            double minGapFt = 0.25)
            => RunZones(_boxes, line, Src.Any, padFt, minGapFt);

        // ---- capsule/box intersection helpers (static so a Scoped list
        // filtered by ScopeTo can reuse the exact same logic) ----
        private static bool NearCurve(in BoxEntry e, XYZ p, double padFt)
        {
            // An entry with no centerline has already passed the AABB test, so it counts as a hit.
            // A failed distance calculation also counts as a hit.
            if (e.A == null || e.B == null) return true; // no centerline
            try { return DistPointToSeg(p, e.A, e.B) <= e.RadiusFt + padFt; }
            catch { return true; }
        }
        private static bool PointInside(
            List<BoxEntry> boxes, XYZ pt, double padFt)
        {
            for (int i = 0; i < boxes.Count; i++)
            {
                var e = boxes[i];
                // The padded AABB test comes first and rejects cheaply. The capsule test only runs
                // for points inside the box.
                if (pt.X < e.MinX - padFt || pt.X > e.MaxX + padFt) continue;
                if (pt.Y < e.MinY - padFt || pt.Y > e.MaxY + padFt) continue;
                if (pt.Z < e.MinZ - padFt || pt.Z > e.MaxZ + padFt) continue;
                if (NearCurve(in e, pt, padFt)) return true;
            }
            return false;
        }

        private static bool SegmentBlocked(
            List<BoxEntry> boxes, XYZ a, XYZ b, double padFt)
        {
            XYZ d = b - a; double len = d.GetLength();
            // A degenerate segment is treated as a point test so that normalizing does not divide
            // by zero.
            if (len < 1e-9) return PointInside(boxes, a, padFt);
            d /= len;
            for (int bi = 0; bi < boxes.Count; bi++)
            {
                var e = boxes[bi];
                // t is a distance along the unit direction d, so the clip [t0, t1] is in feet from
                // a and limited to the segment.
                double t0 = 0, t1 = len; bool miss = false;
                Slab(a.X, d.X, e.MinX - padFt, e.MaxX + padFt,
                    ref t0, ref t1, ref miss);
                Slab(a.Y, d.Y, e.MinY - padFt, e.MaxY + padFt,
                    ref t0, ref t1, ref miss);
                Slab(a.Z, d.Z, e.MinZ - padFt, e.MaxZ + padFt,
                    ref t0, ref t1, ref miss);
                // t0 > t1 means the segment's overlaps on the three axes never coincide, so the
                // segment misses the box.
                if (miss || t0 > t1) continue;
                // The segment must actually reach the box; only the
                // clipped [t0,t1] part is tested against the capsule.
                if (SampleNearCurve(in e, a, d, t0, t1, padFt)) return true;
            }
            return false;
        }

        private static bool RodBlocked(
            List<BoxEntry> boxes, XYZ rodBottom, double rodTopZ, double padFt)
        {
            for (int i = 0; i < boxes.Count; i++)
            {
                var e = boxes[i];
                if (rodBottom.X < e.MinX - padFt || rodBottom.X > e.MaxX + padFt) continue;
                if (rodBottom.Y < e.MinY - padFt || rodBottom.Y > e.MaxY + padFt) continue;
                // The rod is a vertical line at the bottom's XY from rodBottom.Z up to rodTopZ.
                // Only the top gets the pad. An element that lies wholly below the bottom is
                // ignored.
                if (e.MaxZ < rodBottom.Z || e.MinZ > rodTopZ + padFt) continue;
                if (e.A != null && e.B != null
                    && !SampleNearCurve(in e, rodBottom, new XYZ(0, 0, 1),
                        0.0, Math.Max(0.0, Math.Max(rodTopZ, rodBottom.Z)
                            - rodBottom.Z), padFt))
                    continue;
                return true;
            }
            return false;
        }

        // Tests the part of the ray between t0 and t1 against the
        // element's centerline capsule.
        private static bool SampleNearCurve(
            in BoxEntry e, XYZ origin, XYZ dir, double t0, double t1, double padFt)
        {
            if (e.A == null || e.B == null) return true;
            try
            {
                // start is clamped to at least 0 and end to at least start, so the tested piece is
                // never reversed.
                double start = Math.Max(0.0, t0), end = Math.Max(start, t1);
                return DistBetweenSegments(origin + dir * start,
                    origin + dir * end, e.A, e.B) <= e.RadiusFt + padFt;
            }
            catch { return true; }
        }

        private static List<(double s0, double s1)> RunZones(
            List<BoxEntry> boxes, Line line, Src src,
            double padFt, double minGapFt)
        {
            var raw = new List<(double, double)>();
            // A single raw zone, or none, is returned without merging. The sort and merge below
            // only run for two or more.
            if (line == null || boxes.Count == 0) return raw;
            XYZ origin = line.GetEndPoint(0);
            XYZ d = line.Direction;
            // Direction is a unit vector, so s is arc length in feet from the start. A run of
            // length L gives s in [0, L].
            double totalLen = line.Length;
            for (int i = 0; i < boxes.Count; i++)
            {
                var e = boxes[i];
                if (src == Src.HostOnly && !e.IsHost) continue;
                if (src == Src.LinkOnly && e.IsHost) continue;
                double s0 = 0, s1 = totalLen;
                bool miss = false;
                Slab(origin.X, d.X, e.MinX - padFt, e.MaxX + padFt,
                    ref s0, ref s1, ref miss);
                Slab(origin.Y, d.Y, e.MinY - padFt, e.MaxY + padFt,
                    ref s0, ref s1, ref miss);
                Slab(origin.Z, d.Z, e.MinZ - padFt, e.MaxZ + padFt,
                    ref s0, ref s1, ref miss);
                if (miss || s0 > s1) continue;
                if (e.A == null || e.B == null)
                {
                    raw.Add((s0, s1)); continue;
                }
                // Walk the run in small increments; for each sample,
                // compute distance to the element centerline. Emit a
                // sub-zone wherever the sample is inside the clearance.
                double step = 1.0 / 12.0;
                double zs = double.NaN, ze = double.NaN;
                for (double s = s0; ; s += step)
                {
                    // The last sample is clamped to exactly s1, so the end of the clipped range is
                    // always tested.
                    if (s > s1) s = s1;
                    XYZ p = origin + d * s;
                    bool near = NearCurve(in e, p, padFt);
                    if (near && double.IsNaN(zs)) zs = s;
                    // The zone ends at the last sample that was near (ze), not at the first clear
                    // one.
                    if (!near && !double.IsNaN(zs)) { raw.Add((zs, ze)); zs = double.NaN; }
                    ze = s;
                    if (s >= s1) break;
                }
                // A zone that is still open runs to the end of the clip.
                if (!double.IsNaN(zs)) raw.Add((zs, s1));
            }
            if (raw.Count <= 1) return raw;
            raw.Sort((a, z) => a.Item1.CompareTo(z.Item1));
            var merged = new List<(double, double)> { raw[0] };
            for (int i = 1; i < raw.Count; i++)
            {
                var prev = merged[merged.Count - 1];
                // Zones that overlap or are separated by at most minGapFt join. For example, (1,
                // 2) and (2.2, 3) with a 0.25 gap become (1, 3).
                if (raw[i].Item1 <= prev.Item2 + minGapFt)
                    merged[merged.Count - 1] =
                        (prev.Item1, Math.Max(prev.Item2, raw[i].Item2));
                else merged.Add(raw[i]);
            }
            return merged;
        }

        /// <summary>
        /// Unlike RunZones, this has no Z slab. The vertical check is the footZ/topZ filter on each
        /// box together with the rod capsule test at each sample.
        /// </summary>
        private static List<(double s0, double s1)> RodZones(
            List<BoxEntry> boxes, Line line, double footZ, double topZ,
            Src src, double padFt, double minGapFt)
        {
            var raw = new List<(double, double)>();
            // An empty or upside-down rod span (topZ ≤ footZ) or a NaN height gives no zones.
            if (line == null || boxes.Count == 0
                || double.IsNaN(footZ) || double.IsNaN(topZ) || topZ <= footZ)
                return raw;
            XYZ origin = line.GetEndPoint(0);
            XYZ d = line.Direction;
            double totalLen = line.Length;
            XYZ rodUp = new XYZ(0, 0, 1);
            for (int i = 0; i < boxes.Count; i++)
            {
                var e = boxes[i];
                if (src == Src.HostOnly && !e.IsHost) continue;
                if (src == Src.LinkOnly && e.IsHost) continue;
                // Same vertical rule as RodBlocked: the top gets the pad, the foot does not.
                if (e.MaxZ < footZ || e.MinZ > topZ + padFt) continue;
                double s0 = 0, s1 = totalLen;
                bool miss = false;
                Slab(origin.X, d.X, e.MinX - padFt, e.MaxX + padFt,
                    ref s0, ref s1, ref miss);
                Slab(origin.Y, d.Y, e.MinY - padFt, e.MaxY + padFt,
                    ref s0, ref s1, ref miss);
                if (miss || s0 > s1) continue;
                if (e.A == null || e.B == null)
                {
                    raw.Add((s0, s1)); continue;
                }
                double step = 1.0 / 12.0;
                double zs = double.NaN, ze = double.NaN;
                for (double s = s0; ; s += step)
                {
                    // Each sample drops a rod from footZ up to topZ at the run's XY position. The
                    // run's own Z does not matter.
                    if (s > s1) s = s1;
                    XYZ p = origin + d * s;
                    XYZ rodBottom = new XYZ(p.X, p.Y, footZ);
                    bool blocked = SampleNearCurve(in e, rodBottom,
                        rodUp, 0.0, topZ - footZ, padFt);
                    if (blocked && double.IsNaN(zs)) zs = s;
                    if (!blocked && !double.IsNaN(zs)) { raw.Add((zs, ze)); zs = double.NaN; }
                    ze = s;
                    if (s >= s1) break;
                }
                if (!double.IsNaN(zs)) raw.Add((zs, s1));
            }
            if (raw.Count <= 1) return raw;
            raw.Sort((a, z) => a.Item1.CompareTo(z.Item1));
            var merged = new List<(double, double)> { raw[0] };
            for (int i = 1; i < raw.Count; i++)
            {
                var prev = merged[merged.Count - 1];
                if (raw[i].Item1 <= prev.Item2 + minGapFt)
                    merged[merged.Count - 1] =
                        (prev.Item1, Math.Max(prev.Item2, raw[i].Item2));
                else merged.Add(raw[i]);
            }
            return merged;
        }

        private static double DistPointToSeg(XYZ p, XYZ a, XYZ b)
        {
            XYZ ab = b - a; double l2 = ab.DotProduct(ab);
            // A zero-length segment is treated as a point.
            if (l2 < 1e-12) return p.DistanceTo(a);
            // t is the projection parameter clamped to [0, 1], which gives the nearest point on
            // the segment instead of on the infinite line.
            double t = (p - a).DotProduct(ab) / l2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return p.DistanceTo(a + ab * t);
        }
        /// <summary>
        /// Shortest distance between two segments. Two segments can pass
        /// each other closely in their interiors while all endpoints stay
        /// far apart, so endpoint distance alone cannot see that.
        /// </summary>
        private static double DistBetweenSegments(XYZ p, XYZ q, XYZ a, XYZ b)
        {
            // The endpoint-to-segment distances cover parallel segments and cases where the
            // closest points are at ends. The interior solution below covers crossing segments.
            double best = Math.Min(
                Math.Min(DistPointToSeg(p, a, b), DistPointToSeg(q, a, b)),
                Math.Min(DistPointToSeg(a, p, q), DistPointToSeg(b, p, q)));
            XYZ u = q - p, v = b - a, w = a - p;
            XYZ n = u.CrossProduct(v);
            double nn = n.DotProduct(n);
            double s, t;
            // nn is 0 only for exactly parallel segments, and then the endpoint distances are
            // already exact. Nearly parallel segments can give large s and t, which are rejected
            // by the [0, 1] range check.
            if (nn > 0)
            {
                s = w.CrossProduct(v).DotProduct(n) / nn;
                t = w.CrossProduct(u).DotProduct(n) / nn;
                if (s >= 0 && s <= 1 && t >= 0 && t <= 1)
                    best = Math.Min(best, (p + u * s).DistanceTo(a + v * t));
            }
            return best;
        }
        private static void Slab(
            double origin, double dir,
            double min, double max,
            ref double t0, ref double t1, ref bool miss)
        {
            // A ray parallel to the slab either always lies inside it or never touches it. There
            // is no t to clip.
            if (Math.Abs(dir) < 1e-9)
            {
                if (origin < min || origin > max) miss = true;
                return;
            }
            double a = (min - origin) / dir;
            double b = (max - origin) / dir;
            // A negative direction swaps entry and exit.
            if (a > b) { double t = a; a = b; b = t; }
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
        }

        /// <summary>
        /// Boxes filtered to a region-of-interest. Lets callers run
        /// hit-tests and slab clipping against a much smaller list
        /// when the candidate flight envelope is localized.
        /// </summary>
        internal sealed class Scoped
        {
            private readonly List<BoxEntry> _b;
            internal Scoped(List<BoxEntry> boxes)
            {
                _b = boxes ?? new List<BoxEntry>();
            }
            public int Count => _b.Count;
            public int HostCount
            {
                get
                {
                    int s = 0;
                    for (int i = 0; i < _b.Count; i++)
                        if (_b[i].IsHost) s++;
                    return s;
                }
            }
            public bool IsInsideLinkedMep(
                XYZ pt, double padFt = 1.0 / 6.0)
                => PointInside(_b, pt, padFt);
            public bool IsSegmentBlocked(
                XYZ a, XYZ b, double padFt = 1.0 / 6.0)
                => SegmentBlocked(_b, a, b, padFt);
            public bool IsRodPathBlocked(
                XYZ rodBottom, double rodTopZ, double padFt = 1.0 / 6.0)
                => RodBlocked(_b, rodBottom, rodTopZ, padFt);
            public List<(double s0, double s1)> GetRunExclusionZones(
                Line line, Src src = Src.Any,
                double padFt = 1.0 / 6.0,
                double minGapFt = 0.25)
                => RunZones(_b, line, src, padFt, minGapFt);
            public List<(double s0, double s1)> GetRodExclusionZones(
                Line line, double footZ, double topZ,
                Src src = Src.Any,
                double padFt = 1.0 / 6.0,
                double minGapFt = 0.25)
                => RodZones(_b, line, footZ, topZ, src, padFt, minGapFt);
        }
    }
}
