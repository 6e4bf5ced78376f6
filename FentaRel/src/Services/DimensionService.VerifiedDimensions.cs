/*
 * Collects straight datums (the walls in the view, all grids, or picked walls) from the host
 * document or a linked one and turns each into PhysicalDatum entries positioned in host
 * coordinates. Wall layer planes whose references are uncertain are stored as Pending candidates
 * with Calibrators, and EnsureDatumReferences later settles them by measuring throwaway dimensions
 * in MeasureBetween. CreateVerifiedDimension builds a real dimension and keeps it only when its
 * measured values match the expected ones, deleting any replaced dimensions only after that check
 * passes. Both probing and creation use SubTransactions on _doc, so they need a transaction
 * already open. AssignRunGroups numbers connected MEP run legs by walking connectors, and
 * DirectionKey turns a direction into a half-degree bucket in the view plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class DimensionService
    {
        /// <summary>
        /// Fills output with one entry per usable grid, or per wanted layer plane of each wall.
        /// link is null for the host document, and transform maps doc coordinates into the host
        /// model space. Failures on one datum are reported and do not stop the loop.
        /// </summary>
        private void CollectPhysicalDatumsFromDocument(
            Document doc,
            RevitLinkInstance link,
            Transform transform,
            DimensionSettings settings,
            XYZ viewNormal,
            List<PhysicalDatum> output)
        {
            IEnumerable<Element> datums;
            if (settings.RefType == DimRefType.PickedWalls)
            {
                // Ids that no longer resolve in doc are dropped; picked elements that are not
                // walls follow the grid path below because wall stays null.
                datums = settings.PickedWallIds.Select(doc.GetElement).Where(e => e != null);
            }
            else if (settings.RefType == DimRefType.Grids)
            {
                // Grids are collected from the whole document and are not limited to the view.
                datums = new FilteredElementCollector(doc).OfClass(typeof(Grid)).ToElements();
            }
            else
            {
                // The view id only applies to the host document, so linked walls are collected
                // from the whole link and filtered by WallCrossesViewCut inside the loop.
                datums = (link == null
                        ? new FilteredElementCollector(doc, _view.Id)
                        : new FilteredElementCollector(doc))
                    .OfClass(typeof(Wall))
                    .ToElements();
            }

            foreach (Element datum in datums)
            {
                try
                {
                    Wall wall = datum as Wall;
                    // Linked walls that do not cross the view cut cannot be
                    // dimensioned in this view.
                    if (wall != null && link != null
                        && !WallCrossesViewCut(wall, transform))
                        continue;
                    // Only stud walls qualify when stud references are selected.
                    if (wall != null && settings.RefType == DimRefType.StudWalls
                        && !IsStudWall(wall))
                        continue;
                    // Elements with neither a grid curve nor a location curve also end up in the
                    // curved-datum warning, because line is null for them.
                    Curve curve = (datum as Grid)?.Curve ??
                                  (datum.Location as LocationCurve)?.Curve;
                    Line line = curve as Line;
                    if (line == null)
                    {
                        // Only straight datums are dimensioned; curved ones are
                        // left for manual dimensioning.
                        WarnDimension($"{datum.Name}: curved datums need manual dimensioning.");
                        continue;
                    }
                    // A bound line starts at its first endpoint and an unbound line at its origin;
                    // either point is mapped into host coordinates.
                    XYZ centerWorld = transform.OfPoint(line.IsBound ? line.GetEndPoint(0) : line.Origin);
                    // Across axis: walls use their orientation, and grids use direction × Z, which
                    // is horizontal and normal to the grid; a grid along +X gives (0,-1,0).
                    XYZ datumAxis = wall?.Orientation ?? line.Direction.CrossProduct(XYZ.BasisZ);
                    XYZ axis = transform.OfVector(datumAxis).Normalize();
                    // Only datums whose across axis lies in the view plane can be measured across
                    // in this view; the tolerance belongs to Perpendicular.
                    if (!DimensionReferenceMath.Perpendicular(axis.DotProduct(viewNormal)))
                        continue;
                    // along is perpendicular to both the view normal and the across axis, so it is
                    // the datum's trace within the view plane.
                    XYZ along = viewNormal.CrossProduct(axis).Normalize();
                    // Grids stay infinite with the maximum length; walls start finite and become
                    // infinite only when they have no bounding box.
                    double length = double.MaxValue;
                    bool infinite = wall == null;

                    if (wall != null)
                    {
                        BoundingBoxXYZ bbox = wall.get_BoundingBox(null);
                        if (bbox != null)
                        {
                            // Clip the datum to the extent of the wall's bounding
                            // box measured along the view.
                            List<double> runs = new List<double>();
                            // The bits of c pick each box corner: bit 0 picks X, bit 1 picks Y and
                            // bit 2 picks Z, so c=5 gives (Max.X, Min.Y, Max.Z). Each corner
                            // passes through the box transform, then the link transform, and is
                            // projected onto along.
                            for (int c = 0; c < 8; c++)
                            {
                                XYZ corner =
                                    new XYZ((c & 1) == 0 ? bbox.Min.X : bbox.Max.X,
                                            (c & 2) == 0 ? bbox.Min.Y : bbox.Max.Y,
                                            (c & 4) == 0 ? bbox.Min.Z : bbox.Max.Z);
                                runs.Add(transform.OfPoint(
                                    bbox.Transform.OfPoint(corner)).DotProduct(along));
                            }
                            // The start is moved along the trace to the smallest projection, so
                            // the datum runs from there by the full extent; with runs from 2 to 10
                            // and a start at 5, the start moves by -3 and length becomes 8.
                            centerWorld += along *
                                (runs.Min() - centerWorld.DotProduct(along));
                            length = runs.Max() - runs.Min();
                        }
                        else
                        {
                            // Without a bounding box the wall keeps the maximum length and is
                            // flagged infinite, like a grid.
                            infinite = true;
                        }
                    }
                    if (wall == null)
                    {
                        List<AnchorGeometry> datumAnchors = OriginalAnchorGeometry(datum, false);
                        // The key combines the link id (0 for the host), the element id and a
                        // suffix; wall keys use the plane kind so each layer plane of a wall stays
                        // distinct.
                        PhysicalDatum item = new PhysicalDatum
                        {
                            Element = datum,
                            Start = centerWorld,
                            Along = along,
                            Across = axis,
                            Length = length,
                            Infinite = infinite,
                            Key = $"{link?.Id.Value ?? 0}:{datum.Id.Value}:center"
                        };
                        // Both the element reference and the curve reference are offered;
                        // AddDatumReference maps them into the link and drops duplicates by stable
                        // representation.
                        AddDatumReference(item, new Reference(datum), link);
                        AddDatumReference(item, line.Reference, link);
                        // Plane anchors are kept only when their direction passes the Parallel
                        // test against along and their offset across from Start passes
                        // SamePosition, so only planes lying at the datum's position are added.
                        foreach (AnchorGeometry coplanar in datumAnchors.Where(anchor => anchor.Kind == AnchorGeometryKind.Plane))
                        {
                            XYZ coplanarDirection = transform.OfVector(coplanar.Direction).Normalize();
                            XYZ coplanarPoint = transform.OfPoint(coplanar.Point);
                            if (DimensionReferenceMath.Parallel(coplanarDirection.DotProduct(along))
                                && DimensionReferenceMath.SamePosition((coplanarPoint - centerWorld).DotProduct(axis)))
                                AddDatumReference(item, coplanar.Reference, link);
                        }
                        // A grid with no readable reference is dropped without a warning, unlike
                        // walls.
                        if (item.References.Count > 0) output.Add(item);
                    }
                    else
                    {
                        // The finish faces and wall center are always resolved in addition to the
                        // wanted kinds, so other planes exist to serve as calibrators; only the
                        // wanted kinds become datums below.
                        List<WallPlaneKind> wanted = WallPlaneKinds(settings);
                        List<WallPlane> planes = WallLayerReferences.Resolve(
                            wall, wanted.Concat(new[] {
                                WallPlaneKind.FinishExterior, WallPlaneKind.FinishInterior,
                                WallPlaneKind.WallCenter }),
                            (kind, message) => WarnDimension($"Wall {wall.Id.Value}, {WallLayerReferences.Describe(kind)}: {message}"));
                        foreach (WallPlane plane in planes.Where(p => wanted.Contains(p.Kind)))
                        {
                            // Each plane starts at its own offset across from the clipped location
                            // line, and all planes share that line's along and length.
                            PhysicalDatum item = new PhysicalDatum
                            {
                                Element = datum,
                                Start = centerWorld + axis * plane.Offset,
                                Along = along,
                                Across = axis,
                                Length = length,
                                Infinite = infinite,
                                Key = $"{link?.Id.Value ?? 0}:{datum.Id.Value}:{plane.Kind}",
                                Description = $"Wall {wall.Id.Value}, {WallLayerReferences.Describe(plane.Kind)}"
                            };

                            // Candidates of an uncertain plane are not added here; they go through
                            // probing instead.
                            if (plane.Certain)
                                foreach (Reference reference in plane.Candidates)
                                    AddDatumReference(item, reference, link);

                            // For the wall centerline in the host document the wall
                            // element itself serves as a reference.
                            if (plane.Kind == WallPlaneKind.WallCenter && link == null)
                                AddDatumReference(item, new Reference(datum), link);

                            // Pending holds the plane's candidates, mapped into the link when
                            // there is one.
                            if (item.References.Count == 0)
                            {
                                // No certain reference: the probe pass decides by
                                // measuring against the other planes of the wall.
                                item.Pending = plane.Candidates
                                    .Select(link == null ? r => r : (Func<Reference, Reference>)
                                        (r => link != null ? r.CreateLinkReference(link) : r))
                                    .Where(r => r != null).ToList();
                                // Each candidate of every other plane is paired with the signed
                                // distance between the two planes; a plane at offset 0.2 and an
                                // exterior finish at 0.5 give the pair (reference, 0.3).
                                item.Calibrators = planes
                                    .Where(p => p.Kind != plane.Kind)
                                    .SelectMany(p => p.Candidates
                                        .Select(r => (link != null ? r.CreateLinkReference(link) : r, p.Offset - plane.Offset)))
                                    .Where(pair => pair.Item1 != null).ToList();
                            }
                            // A plane is kept if it has either confirmed references or something
                            // left to probe.
                            if (item.References.Count > 0 || item.Pending.Count > 0)
                                output.Add(item);
                            else
                                WarnDimension($"{item.Description}: no reference could be read; skipped.");
                        }
                    }
                }
                catch (Exception error)
                {
                    // An exception on one datum is reported and the loop moves on to the next
                    // datum.
                    WarnDimension($"Datum {datum.Id.Value}: {error.Message}");
                }
            }
        }

        /// <summary>
        /// Maps the wall reference setting to the layer planes to dimension. For example, stud
        /// walls set to NearestFace become NearestCoreFace and yield CoreExterior and CoreInterior.
        /// Setting values not listed in the switch fall back to WallCenter.
        /// </summary>
        private static List<WallPlaneKind> WallPlaneKinds(DimensionSettings settings)
        {
            // Stud walls are dimensioned to their core: any choice other than the
            // core centerline becomes the nearest core face.
            DimWallReference wallReference = settings.WallReference;
            if (settings.RefType == DimRefType.StudWalls && wallReference != DimWallReference.CoreCenterline)
                wallReference = DimWallReference.NearestCoreFace;
            switch (wallReference)
            {
                case DimWallReference.NearestFace:
                    return new List<WallPlaneKind> { WallPlaneKind.FinishExterior, WallPlaneKind.FinishInterior };
                case DimWallReference.CoreCenterline:
                    return new List<WallPlaneKind> { WallPlaneKind.CoreCenter };
                case DimWallReference.NearestCoreFace:
                    return new List<WallPlaneKind> { WallPlaneKind.CoreExterior, WallPlaneKind.CoreInterior };
                default:
                    return new List<WallPlaneKind> { WallPlaneKind.WallCenter };
            }
        }

        /// <summary>
        /// A null reference or host document passes through unchanged; a link conversion that
        /// throws yields null instead of an exception.
        /// </summary>
        private static Reference MapReference(Reference reference, RevitLinkInstance link)
        {
            if (reference == null || link == null) return reference;
            try { return reference.CreateLinkReference(link); }
            catch { return null; }
        }

        /// <summary>
        /// Returns true once the datum has references. Pending is cleared before probing, so a
        /// datum is probed at most once and later calls return false. Without calibrators, up to
        /// three candidates are accepted without being measured.
        /// </summary>
        private bool EnsureDatumReferences(PhysicalDatum datum, XYZ viewNormal)
        {
            if (datum.References.Count > 0) return true;
            if (datum.Pending == null) return false;
            List<Reference> candidates = datum.Pending;
            datum.Pending = null;
            if (candidates.Count == 0) return false;
            if (datum.Calibrators == null || datum.Calibrators.Count == 0)
            {
                // Nothing to measure against: keep the first few candidates.
                datum.References.AddRange(candidates.Take(3));
                return true;
            }
            // A finite datum is probed at its midpoint; an infinite one is probed at its start.
            double half = datum.Infinite || datum.Length == double.MaxValue
                ? 0 : datum.Length / 2;
            XYZ sectionPoint = ProjectToView(datum.Start + datum.Along * half, viewNormal);
            bool outOfReach = false;
            // Only the first two calibrators are tried.
            foreach (var calibrator in datum.Calibrators.Take(2))
            {
                double calSpan = Math.Abs(calibrator.Item2);
                // The probe line runs across the datum from the candidate plane (0) to the
                // calibrator offset, with a 0.1 margin at each end. An offset of 0.3 gives -0.1 to
                // 0.4, and an offset of -0.3 gives -0.4 to 0.1.
                double aside = Math.Min(0, calibrator.Item2) - 0.1;
                double above = Math.Max(0, calibrator.Item2) + 0.1;
                Line line = Line.CreateBound(
                    sectionPoint + datum.Across * aside,
                    sectionPoint + datum.Across * above);
                foreach (Reference candidate in candidates)
                {
                    ProbeResult result = MeasureBetween(
                        line, calibrator.Item1, candidate, out double measured);
                    // A candidate is accepted only when its distance to the calibrator matches the
                    // known plane spacing. A matching candidate whose references are unavailable
                    // ends all probing and is reported as out of reach.
                    if (result == ProbeResult.Failed) continue;
                    if (!DimensionReferenceMath.MeasurementMatches(measured, calSpan)) continue;
                    if (result == ProbeResult.Measured)
                    {
                        datum.References.Add(candidate);
                        return true;
                    }
                    outOfReach = true;
                    break;
                }
                if (outOfReach) break;
            }
            WarnDimension(outOfReach
                ? datum.Description + ": the wall is not available to dimension in this view; skipped."
                : datum.Description + ": Revit gave no usable reference; skipped.");
            return false;
        }

        /// <summary>
        /// Places a temporary two-reference dimension to read the distance, and always rolls it
        /// back so nothing remains in the model. Returns Measured, Unavailable when the references
        /// are not available in the view, or Failed. Regeneration failures propagate to the caller
        /// instead of becoming Failed.
        /// </summary>
        private ProbeResult MeasureBetween(
            Line line, Reference first, Reference second, out double measured)
        {
            measured = 0;
            using (SubTransaction probe = new SubTransaction(_doc))
            {
                probe.Start();
                try
                {
                    ReferenceArray pair = new ReferenceArray();
                    pair.Append(first);
                    pair.Append(second);
                    Dimension dimension = _doc.Create.NewDimension(_view, line, pair);
                    // Regeneration is needed before the dimension value and reference availability
                    // can be read.
                    _doc.Regenerate();
                    ProbeResult result = ProbeResult.Failed;
                    if (dimension != null && dimension.IsValidObject && dimension.Value.HasValue)
                    {
                        // The value is read before the rollback because the dimension no longer
                        // exists afterwards; the absolute value makes the order of the references
                        // irrelevant.
                        measured = Math.Abs(dimension.Value.Value);
                        result = dimension.AreReferencesAvailable
                            ? ProbeResult.Measured
                            : ProbeResult.Unavailable;
                    }
                    probe.RollBack();
                    return result;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch
                {
                    // Any other error rolls back a still-open probe and counts as Failed.
                    if (probe.GetStatus() == TransactionStatus.Started) probe.RollBack();
                    return ProbeResult.Failed;
                }
            }
        }

        /// <summary>
        /// Adds a reference mapped into the link if there is one, skipping nulls and references
        /// whose stable representation in _doc is already present. Any conversion error silently
        /// drops the reference.
        /// </summary>
        private void AddDatumReference(
            PhysicalDatum datum, Reference reference, RevitLinkInstance link)
        {
            if (reference == null) return;
            try
            {
                Reference usable = link == null ? reference : reference.CreateLinkReference(link);
                if (usable == null) return;
                string stable = usable.ConvertToStableRepresentation(_doc);
                if (!datum.References.Any(r => r.ConvertToStableRepresentation(_doc) == stable))
                    datum.References.Add(usable);
            }
            catch { }
        }

        /// <summary>
        /// Counts the attempt, then creates the dimension with the given type, or with the default
        /// type when the id does not resolve to a DimensionType. The dimension is kept only if its
        /// references are available and its values match expected. Replaced dimensions are deleted
        /// only after that check, so they survive a failed attempt. Returns null on any mismatch or
        /// error.
        /// </summary>
        private Dimension CreateVerifiedDimension(
            Line line,
            IList<Reference> references,
            IList<double> expected,
            ElementId dimensionType,
            IList<ElementId> replace = null)
        {
            LastDiagnostics.StringsAttempted++;
            using (SubTransaction attempt = new SubTransaction(_doc))
            {
                attempt.Start();
                try
                {
                    ReferenceArray refs = new ReferenceArray();
                    foreach (Reference r in references) refs.Append(r);

                    DimensionType typeToUse = _doc.GetElement(dimensionType) as DimensionType;
                    Dimension dimension = typeToUse == null
                        ? _doc.Create.NewDimension(_view, line, refs)
                        : _doc.Create.NewDimension(_view, line, refs, typeToUse);

                    _doc.Regenerate();
                    bool valid = dimension != null && dimension.AreReferencesAvailable;
                    // One expected value is compared with the total value. Otherwise the segment
                    // count must match and the segments must match in order or reversed, so
                    // expected [1,2,3] accepts segments [3,2,1].
                    if (valid && expected.Count == 1)
                        valid = DimensionReferenceMath.MeasurementMatches(dimension.Value, expected[0]);
                    else if (valid)
                    {
                        valid = dimension.Segments.Size == expected.Count;
                        if (valid)
                        {
                            List<double?> actual = dimension.Segments.Cast<DimensionSegment>()
                                .Select(s => s.Value).ToList();
                            valid = actual.Select((value, i) =>
                                    DimensionReferenceMath.MeasurementMatches(value, expected[i])).All(v => v)
                                || actual.AsEnumerable().Reverse()
                                    .Select((value, i) =>
                                        DimensionReferenceMath.MeasurementMatches(value, expected[i])).All(v => v);
                        }
                    }
                    if (!valid)
                    {
                        attempt.RollBack();
                        return null;
                    }
                    if (replace != null && replace.Count > 0)
                        _doc.Delete(replace);
                    // A commit that does not report Committed also yields null.
                    return attempt.Commit() == TransactionStatus.Committed ? dimension : null;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    // Only the first error message is kept; later ones do not overwrite it.
                    if (attempt.GetStatus() == TransactionStatus.Started) attempt.RollBack();
                    // Keep the first error for diagnostics.
                    if (string.IsNullOrEmpty(LastDiagnostics.LastException))
                        LastDiagnostics.LastException = error.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Gives every leg whose Group is still negative a group number, using a breadth-first walk
        /// over physical connectors that passes only through target elements or run-carrying
        /// fittings. Legs reached from one another share a number. Legs that already have a group
        /// are skipped, and groups are numbered 0, 1, 2 in the order their first leg appears.
        /// </summary>
        private void AssignRunGroups(List<RunLeg> legs, List<Element> targets)
        {
            HashSet<long> targetIds = new HashSet<long>(targets.Select(e => e.Id.Value));
            // Maps each part id to its leg; if a part appears in several legs, the last one wins.
            Dictionary<long, RunLeg> byElement = new Dictionary<long, RunLeg>();
            foreach (RunLeg leg in legs)
                foreach (Element part in leg.Parts)
                    byElement[part.Id.Value] = leg;

            // seen is shared across all groups, so an element visited for one group is never
            // queued again for another.
            HashSet<long> seen = new HashSet<long>();
            int next = 0;
            foreach (RunLeg leg in legs)
            {
                if (leg.Group >= 0) continue;
                leg.Group = next;
                Queue<Element> frontier = new Queue<Element>();
                foreach (Element part in leg.Parts)
                    if (seen.Add(part.Id.Value)) frontier.Enqueue(part);

                while (frontier.Count > 0)
                {
                    ConnectorManager manager = ConnectorsOf(frontier.Dequeue());
                    if (manager == null) continue;
                    foreach (Connector own in manager.Connectors)
                    {
                        try
                        {
                            // Reference connectors are skipped on both ends, so only physical
                            // connections are followed.
                            if (own.ConnectorType == ConnectorType.Reference) continue;
                            foreach (Connector refs in own.AllRefs)
                            {
                                Element other = refs?.Owner;
                                if (other == null || refs.ConnectorType == ConnectorType.Reference) continue;
                                long id = other.Id.Value;
                                if (seen.Contains(id)) continue;
                                // Follow only targets and parts that carry the run.
                                if (!targetIds.Contains(id) && !CarriesRun(other)) continue;
                                seen.Add(id);
                                frontier.Enqueue(other);
                                // Reaching a part of an ungrouped leg pulls that whole leg and all
                                // its parts into the current group.
                                if (byElement.TryGetValue(id, out RunLeg neighbour)
                                    && neighbour.Group < 0)
                                {
                                    neighbour.Group = next;
                                    foreach (Element more in neighbour.Parts)
                                        if (seen.Add(more.Id.Value)) frontier.Enqueue(more);
                                }
                            }
                        }
                        catch { }
                    }
                }
                next++;
            }
        }

        /// <summary>True for fittings and accessories that connect run segments,
        /// so a run is followed through them.</summary>
        private static bool CarriesRun(Element element)
        {
            try
            {
                // Straight MEP curves never carry a run; fabrication parts carry it only when they
                // are not straight; family instances qualify by category. Any error counts as not
                // carrying.
                if (element is MEPCurve) return false;
                if (element is FabricationPart fab) return !fab.IsAStraight();
                return element is FamilyInstance && element.Category != null &&
                    ((BuiltInCategory)(long)(int)element.Category.Id.Value) is
                        BuiltInCategory.OST_ConduitFitting or
                        BuiltInCategory.OST_PipeFitting or
                        BuiltInCategory.OST_PipeAccessory or
                        BuiltInCategory.OST_DuctFitting or
                        BuiltInCategory.OST_DuctAccessory or
                        BuiltInCategory.OST_CableTrayFitting;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Projects the axis onto the view's right and up vectors and buckets its angle in
        /// half-degree steps from 0 to 359. Opposite directions share a key: -right gives
        /// atan2(0,-1)=π, so 360 % 360 = 0, the same key as +right, and up gives 180. A null axis,
        /// or one normal to the view plane, returns -1.
        /// </summary>
        private static int DirectionKey(XYZ axis, XYZ right, XYZ up)
        {
            if (axis == null) return -1;
            double x = axis.DotProduct(right);
            double y = axis.DotProduct(up);
            if (Math.Abs(x) < 1e-9 && Math.Abs(y) < 1e-9) return -1;
            double angle = Math.Atan2(y, x);
            if (angle < 0) angle += Math.PI;
            return (int)Math.Round(angle * 360 / Math.PI) % 360;
        }
    }
}
