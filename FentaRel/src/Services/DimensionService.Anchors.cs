/*
 * Splits dimension targets into straight-run legs and single point legs, gathers the physical
 * anchor points of an element together with its model geometry references, and picks the
 * references that match an anchor along a dimension axis. CollectRunLegs walks connectors
 * breadth-first from the longest straight parts. It then unions the connected targets into groups
 * and adds one point leg for each group that no run claimed. CollectPhysicalAnchors attaches the
 * geometry flattened by OriginalAnchorGeometry to each anchor, and MatchingAnchorReferences
 * filters that geometry per anchor and axis. Warnings collect in LastDiagnostics through
 * WarnDimension, and CollectPhysicalDatums pulls datums from the host document, a linked document,
 * or both.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class DimensionService
    {
        /// FabricationPart run chaining: follow part-to-part connectors from a straight part
        /// through same-direction parts. Connected targets that no run consumed are returned
        /// as single point legs.
        private List<RunLeg> CollectRunLegs(List<Element> targets, XYZ viewNormal)
        {
            // Index targets by id value so connector walks can test membership quickly; a
            // duplicate id keeps the last element.
            var targetById = new Dictionary<long, Element>();
            foreach (var t in targets) targetById[t.Id.Value] = t;

            var legs = new List<RunLeg>();
            // Seed from ANY side: every straight part gets a chain attempt. A part already
            // inside a processed run is skipped; non-runs walk out as chains of one.
            var consumed = new HashSet<long>();
            // Seeds are ordered longest straight line first, so a long part claims its collinear
            // neighbours before shorter parts start runs of their own; elements without a straight
            // line never seed a run.
            foreach (var startPart in targets
                .Select(e => new { e, line = StraightLine(e) })
                .Where(s => s.line != null)
                .OrderByDescending(s => s.line.Length)
                .ToList())
            {
                // HashSet.Add returns false when an earlier run already claimed this part, so it
                // is skipped; otherwise adding it here stops any later run from taking it.
                if (!consumed.Add(startPart.e.Id.Value)) continue;
                var origin = startPart.line.GetEndPoint(0);
                var dir = startPart.line.Direction.Normalize();
                // The length of the cross product of the offset with the unit direction is the
                // perpendicular distance from the line, e.g. origin (0,0,0), dir (1,0,0), point
                // (5,0.001,0) gives 0.001, which PointMatches judges against its tolerance.
                bool along(XYZ p) => DimensionReferenceMath.PointMatches((p - origin).CrossProduct(dir).GetLength());
                var run = new RunLeg { Point = origin, Direction = dir };

                // visited is per run, unlike consumed: non-target fittings may be crossed by
                // several runs, but within one run nothing is enqueued twice, which keeps the walk
                // finite on connector loops.
                var visited = new HashSet<long> { startPart.e.Id.Value };
                var queue = new Queue<Element>();
                queue.Enqueue(startPart.e);
                while (queue.Count > 0)
                {
                    var cur = queue.Dequeue();
                    // Only straight targets count as parts; fittings and non-target elements are
                    // traversed but add nothing to the run's parts or length.
                    if (targetById.ContainsKey(cur.Id.Value) && StraightLine(cur) != null)
                        run.Parts.Add(cur);
                    var cm = ConnectorsOf(cur);
                    if (cm == null) continue;
                    foreach (Connector c in cm.Connectors)
                    {
                        // An exception from any connector property abandons only that connector,
                        // and the walk carries on with the rest.
                        try
                        {
                            // Only non-reference connectors lying on the run line lead anywhere,
                            // so a tee's side outlet never starts a branch.
                            if (c.ConnectorType == ConnectorType.Reference) continue;
                            if (!along(c.Origin)) continue;
                            foreach (Connector refConn in c.AllRefs)
                            {
                                var other = refConn?.Owner;
                                // Null owners, references back to the current element and
                                // reference-type partner connectors are ignored.
                                if (other == null || other.Id == cur.Id || refConn.ConnectorType == ConnectorType.Reference) continue;
                                if (visited.Contains(other.Id.Value)) continue;
                                var oLine = StraightLine(other);
                                if (oLine != null)
                                {
                                    // Axial run + both ends on the line -> continue.
                                    // Different direction (L/Tee branch) or off-line (riser) -> stop here.
                                    if (Math.Abs(oLine.Direction.Normalize().DotProduct(dir)) < 0.9999) continue;
                                    if (!along(oLine.GetEndPoint(0))) continue;
                                    if (!along(oLine.GetEndPoint(1))) continue;
                                    // A target already claimed by another run is not walked again.
                                    if (targetById.ContainsKey(other.Id.Value) && !consumed.Add(other.Id.Value)) continue;
                                }
                                else if (!PassesAlongLine(other, refConn, along)) continue;
                                visited.Add(other.Id.Value);
                                queue.Enqueue(other);
                            }
                        }
                        catch { }
                    }
                }

                // Sorting longest first makes Parts[0], named in the label, the longest part;
                // every entry was added only after StraightLine returned a line, and the seed is
                // always one, so Parts is never empty.
                run.Parts = run.Parts.OrderByDescending(p => StraightLine(p).Length).ToList();
                // Length sums the part lengths rather than measuring the span, e.g. parts of 10
                // and 4 give 14 even when a fitting sits between them.
                run.Length = run.Parts.Sum(p => StraightLine(p).Length);
                // A run that points along the view normal shows up as a point in this view.
                run.IsPoint = DimensionReferenceMath.Parallel(dir.DotProduct(viewNormal));
                run.Label = run.Parts.Count == 1
                    ? $"Run at element {run.Parts[0].Id.Value}"
                    : $"Run of {run.Parts.Count} straight parts at element {run.Parts[0].Id.Value}";
                legs.Add(run);
            }

            // Element-level union-find: connected targets collapse into one group.
            var parent = new Dictionary<long, long>();
            foreach (long n in targetById.Keys) parent[n] = n;

            // RootOf follows parent links without path compression; unions always join root to
            // root, so the links stay acyclic and the loop ends.
            long RootOf(long id)
            {
                while (parent[id] != id) id = parent[id];
                return id;
            }

            // Targets with at least one physical connector.
            var connected = new HashSet<long>();
            foreach (var t in targets)
            {
                var cm2 = ConnectorsOf(t);
                if (cm2 == null) continue;
                foreach (Connector c in cm2.Connectors)
                {
                    try
                    {
                        if (c.ConnectorType == ConnectorType.Reference) continue;
                        connected.Add(t.Id.Value);
                        foreach (Connector refConn in c.AllRefs)
                        {
                            var other = refConn?.Owner;
                            if (other == null || other.Id == t.Id) continue;
                            // Only target-to-target links merge groups, so two targets joined only
                            // through a non-target coupling stay in separate groups.
                            if (!targetById.ContainsKey(other.Id.Value)) continue;
                            long ra = RootOf(t.Id.Value);
                            long rb = RootOf(other.Id.Value);
                            if (ra != rb) parent[ra] = rb;
                        }
                    }
                    catch { }
                }
            }

            // consumed holds only target ids, so RootOf is defined for each. A group with any
            // member claimed by a run gets no point leg, which leaves point legs to groups without
            // straight parts.
            var consumedRoots = new HashSet<long>(consumed.Select(RootOf));
            var handledRoots = new HashSet<long>();
            foreach (var mem in targets)
            {
                long memId = mem.Id.Value;
                // Unconnected targets get no leg unless they are solid hangers.
                if (!connected.Contains(memId) && !IsSolidHanger(mem)) continue;

                long root = RootOf(memId);
                // handledRoots lets only the first member of a group, in targets order, supply the
                // point leg.
                if (consumedRoots.Contains(root) || !handledRoots.Add(root)) continue;

                var anchor = AnchorPoint(mem);
                if (anchor == null)
                {
                    // Releasing the root lets a later member of the same group try to supply an
                    // anchor.
                    handledRoots.Remove(root);
                    continue;
                }

                // Point legs use the view normal as their direction and are flagged Single.
                legs.Add(new RunLeg
                {
                    Parts = new List<Element> { mem },
                    Point = anchor,
                    Direction = viewNormal,
                    IsPoint = true,
                    Single = true,
                    Label = $"Element {mem.Id.Value}",
                });
            }

            // OrderBy is stable: non-point runs come first in creation order, followed by point
            // runs and single legs.
            return legs.OrderBy(l => l.IsPoint ? 1 : 0).ToList();
        }

        /// True if 'inline' has a connector (other than the entered one) whose origin
        /// satisfies 'onLine'.
        private static bool PassesAlongLine(Element inline, Connector entered, System.Func<XYZ, bool> onLine)
        {
            // An element without a connector manager ends the walk.
            var cm = ConnectorsOf(inline);
            if (cm == null) return false;
            foreach (Connector o in cm.Connectors)
            {
                try
                {
                    // The entered connector belongs to this element, so skipping it by Id leaves
                    // only the exits.
                    if (o.ConnectorType == ConnectorType.Reference || o.Id == entered.Id) continue;
                    if (onLine(o.Origin)) return true;
                }
                catch { }
            }
            return false;
        }

        // ── projection helper ─────────────────────────────────────────────────────

        private XYZ ProjectToView(XYZ point, XYZ normal)
        {
            var origin = _view.Origin;
            // Removes the normal component of the offset from the view origin, e.g. origin
            // (0,0,0), normal (0,0,1), point (3,4,7) gives (3,4,0); the normal must be unit length
            // for the result to lie on the plane.
            return point - normal * (point - origin).DotProduct(normal);
        }

        private void WarnDimension(string message)
        {
            // Keeps at most 30 warnings and drops exact duplicates.
            if (LastDiagnostics.Warnings.Count < 30 && !LastDiagnostics.Warnings.Contains(message))
                LastDiagnostics.Warnings.Add(message);
        }

        // ── physical anchors and their model references ─────────────────────────

        private List<PhysicalAnchor> CollectPhysicalAnchors(Element element, DimAnchorMode mode)
        {
            // The geometry is gathered once and shared by every anchor of this element.
            var original = OriginalAnchorGeometry(element);
            var anchors = new List<PhysicalAnchor>();
            // A solid hanger yields only its rod anchor, or nothing when AnchorPoint is null,
            // whatever the mode.
            if (IsSolidHanger(element))
            {
                var rodAnchor = AnchorPoint(element);
                if (rodAnchor != null)
                    anchors.Add(new PhysicalAnchor
                    {
                        Element = element,
                        Point = rodAnchor,
                        Geometry = original,
                        Label = $"Hanger {element.Id.Value}, rod",
                    });
                return anchors;
            }

            if (mode == DimAnchorMode.Connectors)
            {
                // The manager is resolved by element kind, trying fabrication part, then MEP
                // curve, then family instance MEP model; any other element gets no anchors and a
                // warning.
                var manager = (element as Autodesk.Revit.DB.FabricationPart)?.ConnectorManager
                    ?? (element as MEPCurve)?.ConnectorManager
                    ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (manager != null)
                    foreach (Autodesk.Revit.DB.Connector connector in manager.Connectors)
                    {
                        try
                        {
                            // Only End, Curve, Physical and AnyEnd connectors become anchors.
                            if (connector.ConnectorType != ConnectorType.End
                                && connector.ConnectorType != ConnectorType.Curve
                                && connector.ConnectorType != ConnectorType.Physical
                                && connector.ConnectorType != ConnectorType.AnyEnd)
                                continue;
                            XYZ point = connector.Origin;
                            // A connector within 0.0013020833333333333 of an anchor already kept
                            // is treated as the same point, so coincident connectors produce a
                            // single anchor.
                            if (anchors.Any(a => a.Point.DistanceTo(point) <= 0.0013020833333333333)) continue;
                            anchors.Add(new PhysicalAnchor
                            {
                                Element = element,
                                Point = point,
                                ConnectorDirection = connector.CoordinateSystem.BasisZ.Normalize(),
                                Geometry = original,
                                Label = $"Element {element.Id.Value}, connector {connector.Id}",
                            });
                        }
                        catch { }
                    }
                if (anchors.Count == 0)
                    WarnDimension($"Element {element.Id.Value}: no physical connector anchors found.");
                return anchors;
            }

            // Every other mode falls back to one centerline anchor from GetCenter; a null center
            // returns an empty list without a warning.
            XYZ point2 = GetCenter(element);
            if (point2 != null)
                anchors.Add(new PhysicalAnchor
                {
                    Element = element,
                    Point = point2,
                    Geometry = original,
                    Label = $"Element {element.Id.Value}, centerline"
                });
            return anchors;
        }

        private List<AnchorGeometry> OriginalAnchorGeometry(Element element, bool withViewGeometry = false)
        {
            // Hangers use rod geometry instead of their full solid.
            if (IsSolidHanger(element)) return RodGeometry(element);
            var result = new List<AnchorGeometry>();
            // ComputeReferences makes faces and edges carry references usable for dimensions;
            // IncludeNonVisibleObjects also returns geometry hidden by default.
            var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true };
            // On failure the warning is recorded and the location curve below is still added.
            try { CollectOriginalGeometry(element.get_Geometry(options), Transform.Identity, result, 0); }
            catch (Exception ex) { WarnDimension($"Element {element.Id.Value}: geometry unavailable ({ex.Message})."); }
            if (element.Location is LocationCurve original)
                AddOriginalCurve(original.Curve, Transform.Identity, result);

            // MEP curves, or callers asking for it, also collect the view-specific
            // geometry of the current view; it complements the model geometry above.
            if (element is MEPCurve || withViewGeometry)
            {
                try
                {
                    var viewOptions = new Options
                    {
                        ComputeReferences = true,
                        IncludeNonVisibleObjects = true,
                        View = _view,
                    };
                    CollectOriginalGeometry(element.get_Geometry(viewOptions), Transform.Identity, result, 0);
                }
                catch { }
            }
            return result;
        }

        private void CollectOriginalGeometry(GeometryElement geometry, Transform transform,
            List<AnchorGeometry> output, int depth)
        {
            // Nesting deeper than 8 instance levels is ignored.
            if (geometry == null || depth > 8) return;
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    // Symbol geometry is in symbol coordinates, so the instance transform is
                    // composed onto the accumulated one and every stored point and vector passes
                    // through it.
                    CollectOriginalGeometry(instance.GetSymbolGeometry(),
                        transform.Multiply(instance.Transform), output, depth + 1);
                    continue;
                }
                if (obj is Solid solid)
                {
                    foreach (Face face in solid.Faces)
                    {
                        // Faces without a reference cannot host a dimension; only planar and
                        // cylindrical faces are recorded.
                        if (face.Reference == null) continue;
                        if (face is PlanarFace plane)
                            output.Add(new AnchorGeometry
                            {
                                Reference = face.Reference,
                                Kind = AnchorGeometryKind.Plane,
                                Point = transform.OfPoint(plane.Origin),
                                Direction = transform.OfVector(plane.FaceNormal).Normalize(),
                            });
                        else if (face is CylindricalFace cylinder)
                            output.Add(new AnchorGeometry
                            {
                                Reference = face.Reference,
                                Kind = AnchorGeometryKind.Cylinder,
                                Point = transform.OfPoint(cylinder.Origin),
                                Direction = transform.OfVector(cylinder.Axis).Normalize(),
                            });
                    }
                    foreach (Edge edge in solid.Edges)
                    {
                        var curve = edge.AsCurve();
                        // Passing the edge reference stops AddOriginalCurve from adding endpoints;
                        // the loop below adds them from the edge instead.
                        AddOriginalCurve(curve, transform, output, edge.Reference);
                        for (int index = 0; index < 2; index++)
                        {
                            try
                            {
                                var endpoint = edge.GetEndPointReference(index);
                                if (endpoint != null)
                                    output.Add(new AnchorGeometry
                                    {
                                        Reference = endpoint,
                                        Kind = AnchorGeometryKind.Point,
                                        Point = transform.OfPoint(curve.GetEndPoint(index)),
                                    });
                            }
                            catch { }
                        }
                    }
                    continue;
                }
                // Loose curves and referenced points are recorded as well.
                if (obj is Curve rawCurve) AddOriginalCurve(rawCurve, transform, output);
                else if (obj is Autodesk.Revit.DB.Point pt && pt.Reference != null)
                    output.Add(new AnchorGeometry
                    {
                        Reference = pt.Reference,
                        Kind = AnchorGeometryKind.Point,
                        Point = transform.OfPoint(pt.Coord),
                    });
            }
        }

        private void AddOriginalCurve(Curve curve, Transform transform, List<AnchorGeometry> output,
            Reference edgeReference = null)
        {
            if (curve == null) return;
            // Edge.Reference is preferred; Curve.Reference is a fallback only.
            var curveReference = edgeReference ?? curve.Reference;
            if (curveReference != null)
            {
                // Only lines and arcs get a curve entry; an arc is stored as a circle by its
                // center and normal. Other bound curves still contribute endpoint references
                // below.
                if (curve is Line line)
                    output.Add(new AnchorGeometry
                    {
                        Reference = curveReference,
                        Kind = AnchorGeometryKind.Line,
                        Point = transform.OfPoint(line.Origin),
                        Direction = transform.OfVector(line.Direction).Normalize(),
                    });
                else if (curve is Arc arc)
                    output.Add(new AnchorGeometry
                    {
                        Reference = curveReference,
                        Kind = AnchorGeometryKind.Circle,
                        Point = transform.OfPoint(arc.Center),
                        Direction = transform.OfVector(arc.Normal).Normalize(),
                    });
            }
            // Endpoint references preserve fitting corners and hanger rod ends; an
            // edge owns its endpoints, so never append the same corners twice.
            if (edgeReference != null || !curve.IsBound) return;
            for (int index = 0; index < 2; index++)
            {
                try
                {
                    var endpoint = curve.GetEndPointReference(index);
                    if (endpoint != null)
                        output.Add(new AnchorGeometry
                        {
                            Reference = endpoint,
                            Kind = AnchorGeometryKind.Point,
                            Point = transform.OfPoint(curve.GetEndPoint(index)),
                        });
                }
                catch { }
            }
        }

        private IEnumerable<Reference> MatchingAnchorReferences(PhysicalAnchor anchor, XYZ axis)
        {
            // Stable representation strings catch the same reference reached through the model
            // pass and the view pass.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Points are tried first, then circles, then planes and lines, so point references
            // come out ahead.
            foreach (var geometry in anchor.Geometry.OrderBy(g =>
                g.Kind == AnchorGeometryKind.Point ? 0 : g.Kind == AnchorGeometryKind.Circle ? 1 : 2))
            {
                var delta = anchor.Point - geometry.Point;
                bool matched;
                // Points and circles match when the anchor lies within tolerance of the stored
                // point or circle center.
                if (geometry.Kind == AnchorGeometryKind.Point || geometry.Kind == AnchorGeometryKind.Circle)
                    matched = DimensionReferenceMath.PointMatches(delta.GetLength());
                else if (geometry.Kind == AnchorGeometryKind.Plane)
                {
                    // alignment is the cosine between face normal and axis, offset the signed
                    // distance of the anchor from the plane; connector alignment exists only for
                    // connector anchors.
                    var alignment = geometry.Direction.DotProduct(axis);
                    var offset = delta.DotProduct(geometry.Direction);
                    double? connectorAlignment = anchor.ConnectorDirection == null
                        ? null
                        : geometry.Direction.DotProduct(anchor.ConnectorDirection);
                    matched = DimensionReferenceMath.PlaneMatches(alignment, offset, connectorAlignment);
                }
                else
                {
                    // Lines and cylinders use the perpendicular distance of the anchor from the
                    // stored axis, found with a cross product against the unit direction.
                    var alignment = geometry.Direction.DotProduct(axis);
                    var offset = delta.CrossProduct(geometry.Direction).GetLength();
                    matched = DimensionReferenceMath.AxisMatches(alignment, offset);
                }
                if (!matched) continue;
                string stable;
                // A reference that cannot be converted is skipped rather than returned.
                try { stable = geometry.Reference.ConvertToStableRepresentation(_doc); }
                catch { continue; }
                if (!seen.Add(stable)) continue;
                // The method is a lazy iterator, so matching runs only as the caller enumerates.
                yield return geometry.Reference;
            }
        }

        private List<PhysicalDatum> CollectPhysicalDatums(DimensionSettings settings, XYZ viewNormal)
        {
            var datums = new List<PhysicalDatum>();
            // Picked walls always come from the host document, and the link is ignored.
            bool wallOnly = settings.RefType == DimRefType.PickedWalls;
            // The host is collected when no link is used, or when the link is used together with
            // the host.
            if (wallOnly || !settings.UseLinkedModel || settings.IncludeHostWithLink)
                CollectPhysicalDatumsFromDocument(_doc, null, Transform.Identity, settings, viewNormal, datums);

            if (!wallOnly && settings.UseLinkedModel)
            {
                // The link's total transform is passed along so linked geometry can be placed in
                // host coordinates.
                var link = _doc.GetElement(settings.LinkInstanceId) as RevitLinkInstance;
                var linkDocument = link?.GetLinkDocument();
                if (linkDocument == null)
                    WarnDimension("The selected Revit link is unavailable or unloaded.");
                else
                    CollectPhysicalDatumsFromDocument(linkDocument, link, link.GetTotalTransform(),
                        settings, viewNormal, datums);
            }
            return datums;
        }
    }
}
