using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    public sealed partial class FabTagPlacementService
    {
        /// <summary>
        /// Built-in parameter ids cast from raw integers. FamilyRotationIsFixed reads the first
        /// two, first from the type and then from its family, and TryProjectedHalfWidth reads the
        /// third from the host element.
        /// </summary>
        private const BuiltInParameter FamilyRotationParameter = (BuiltInParameter)(-1155321);
        private const BuiltInParameter FamilyRotationFallbackParameter = (BuiltInParameter)(-1012807);
        private const BuiltInParameter InsulationThicknessParameter = (BuiltInParameter)(-1140238);

        /// <summary>
        /// Category ids compared against Category.Id.Value. CompatibleRiserTag pairs each
        /// fabrication category with its tag category, and IsFabricationPipe tests the pipework id.
        /// </summary>
        private const long MultiCategoryTagCategoryId = -2005022L;
        private const long FabricationPipeworkCategoryId = -2008208L;
        private const long FabricationPipeworkTagCategoryId = -2008209L;
        private const long FabricationDuctworkCategoryId = -2008193L;
        private const long FabricationDuctworkTagCategoryId = -2008194L;
        private const long FabricationContainmentCategoryId = -2008212L;
        private const long FabricationContainmentTagCategoryId = -2008213L;

        /// <summary>
        /// Returns each tag's head box in view-plane coordinates, keyed by element id. Tags that
        /// HeadOutlineWithoutLeaders can outline are taken as they are. The rest are measured
        /// inside a rolled-back sub-transaction with their leaders switched off, and their boxes
        /// are then shifted to where the head sits after the rollback. A tag that yields no box by
        /// any route is left out of the dictionary, so callers must not assume every input id is
        /// present.
        /// </summary>
        private System.Collections.Generic.Dictionary<long, TagLayoutGeometry.Box> CaptureHeadBoxes(System.Collections.Generic.IList<Autodesk.Revit.DB.IndependentTag> tags, Autodesk.Revit.DB.View view)
        {
            var boxes = new System.Collections.Generic.Dictionary<long, TagLayoutGeometry.Box>();
            // Regenerates once before reading outlines, but only when there is something to read
            // and the view is not 3D.
            if (tags.Count > 0 && !(view is Autodesk.Revit.DB.View3D))
                _doc.Regenerate();

            foreach (var tag in tags)
            {
                var box = HeadOutlineWithoutLeaders(tag, view);
                if (box != null)
                    boxes[tag.Id.Value] = box;
            }

            // These are the tags the outline pass could not handle. If there are none, no
            // sub-transaction is opened at all.
            var projectedTags = tags.Where(t => !boxes.ContainsKey(t.Id.Value)).ToList();
            if (projectedTags.Count == 0)
                return boxes;

            var remainingIds = new System.Collections.Generic.HashSet<long>();
            var heads = new System.Collections.Generic.Dictionary<long, TagLayoutGeometry.Point>();

            // Every leader change made below is temporary. The sub-transaction is always rolled
            // back in the finally block, so the document keeps the leader states it had before.
            using (var measure = new Autodesk.Revit.DB.SubTransaction(_doc))
            {
                // Refuses to touch leaders if the sub-transaction did not start, because the
                // rollback is the only thing that would undo those changes.
                if (measure.Start() != Autodesk.Revit.DB.TransactionStatus.Started)
                    throw new System.InvalidOperationException("Could not measure tag heads safely.");

                try
                {
                    foreach (var tag in projectedTags)
                    {
                        try
                        {
                            // Only tags that end up with no leader go into remainingIds. Their
                            // bounding box is then the head alone, so it can be used as the head
                            // box. A tag whose leader could not be turned off falls through to the
                            // fallback box.
                            if (tag.HasLeader) tag.HasLeader = false;
                            if (!tag.HasLeader)
                                remainingIds.Add(tag.Id.Value);
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                        catch { }
                    }

                    // A single regeneration covers all the leader changes, so the geometry read
                    // below reflects them.
                    _doc.Regenerate();

                    foreach (var tag in projectedTags)
                    {
                        // Records the head position in the measured state. The final loop uses it
                        // to work out how far the head moved once the rollback restored the
                        // leaders.
                        heads[tag.Id.Value] = ToPlane(tag.TagHeadPosition, view);
                        TagLayoutGeometry.Box box = null;
                        if (remainingIds.Contains(tag.Id.Value))
                        {
                            try { box = ProjectBox(tag.get_BoundingBox(view), view); }
                            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                            catch { }
                        }

                        // The fallback box centres on the head and is sized from the view scale
                        // divided by 12. For example, a scale of 96 passes 8.0 to FallbackHeadBox.
                        if (box == null)
                        {
                            try
                            {
                                box = FallbackHeadBox(ToPlane(tag.TagHeadPosition, view),
                                    SafeViewScale(view) / 12.0);
                            }
                            catch { }
                        }
                        if (box != null)
                            boxes[tag.Id.Value] = box;
                    }
                }
                finally
                {
                    // Runs even when measuring throws. If Revit does not confirm the rollback, an
                    // InvalidOperationException is raised, and it replaces any exception already
                    // in flight.
                    if (measure.RollBack() != Autodesk.Revit.DB.TransactionStatus.RolledBack)
                        throw new System.InvalidOperationException("Revit did not restore the annotation states after measurement.");
                }
            }

            // Translates each measured box by the difference between the head position now and the
            // one recorded during measurement. For example, a head at (5,3) while measuring and at
            // (5,3.2) after rollback moves the box up by 0.2. Boxes from the first pass and tags
            // with no recorded head are left as they are.
            foreach (var tag in projectedTags)
            {
                TagLayoutGeometry.Box polygon;
                if (boxes.TryGetValue(tag.Id.Value, out polygon) &&
                    heads.TryGetValue(tag.Id.Value, out var restoredHead))
                {
                    boxes[tag.Id.Value] = polygon.Move(ToPlane(tag.TagHeadPosition, view) - restoredHead);
                }
            }

            return boxes;
        }

        /// <summary>
        /// For pending tags that asked for AnyModelDirection, turns the tag to the upright angle of
        /// its host's run in this view. This is done only when the tag family's rotation setting
        /// reads as fixed. Family checks are cached by family id. Each family is logged at most
        /// once, whatever the reason. Returns true when any RotationAngle was written, even if the
        /// read-back then disagreed.
        /// </summary>
        private bool KeepRunTextUpright(
            System.Collections.Generic.List<PendingTag> pending,
            Autodesk.Revit.DB.View view, Result result, RunLog log)
        {
            bool anyWritten = false;
            // Caches FamilyRotationIsFixed per family id. A null entry means the setting could not
            // be read, and it is cached as such, so the lookup is not repeated.
            var rotatable = new System.Collections.Generic.Dictionary<long, bool?>();
            // Shared by all three skip reasons. Once a family has been logged for one reason,
            // later tags of that family are skipped silently.
            var noted = new System.Collections.Generic.HashSet<long>();
            foreach (var p in pending)
            {
                if (p.Orientation != Autodesk.Revit.DB.TagOrientation.AnyModelDirection) continue;
                long tid = p.Tag.Id.Value;
                try
                {
                    if (!p.Tag.HasTagBehavior()) continue;

                    var symbol = _doc.GetElement(p.Tag.GetTypeId()) as Autodesk.Revit.DB.FamilySymbol;
                    long familyId = FamilyIdOf(symbol);
                    if (!rotatable.TryGetValue(familyId, out var fixedRotation))
                        rotatable[familyId] = fixedRotation = FamilyRotationIsFixed(symbol);

                    // Revit reports an orientation other than the one requested, so the family
                    // overrides it. The warning goes to both the log and the result, once per
                    // family.
                    if (p.Tag.TagOrientation != Autodesk.Revit.DB.TagOrientation.AnyModelDirection)
                    {
                        if (noted.Add(familyId))
                        {
                            log.Line($"family '{SafeFamilyName(symbol)}' controls its own rotation (tag {tid} reads {p.Tag.TagOrientation}); Rotate with run left to the family");
                            AppendWarning(result,
                                $"Tag family '{SafeFamilyName(symbol)}' controls its own rotation, so Rotate with run did not change it.");
                        }
                        continue;
                    }
                    if (fixedRotation == false)
                    {
                        if (noted.Add(familyId))
                        {
                            log.Line($"family '{SafeFamilyName(symbol)}' turns its own text (not Fixed); FentaRel left its rotation alone");
                        }
                        continue;
                    }
                    if (fixedRotation == null)
                    {
                        if (noted.Add(familyId))
                        {
                            log.Line($"family '{SafeFamilyName(symbol)}' rotation setting could not be read; tag rotation left as Revit placed it");
                        }
                        continue;
                    }

                    XYZ along, across;
                    // Hosts without a straight run projected into the view are skipped without
                    // logging.
                    if (!TryGetRunFrame(p.Host, view, out along, out across))
                        continue;

                    // Angle of the run direction in the view's right/up frame. A run along the
                    // view's up direction gives π/2, and one along its right direction gives 0.
                    double toAlong = System.Math.Atan2(
                        along.DotProduct(view.UpDirection),
                        along.DotProduct(view.RightDirection));
                    double current = p.Tag.RotationAngle;
                    double desired = UprightAngle(toAlong);
                    // Compares angles modulo 2π through IEEERemainder, so 0 and 2π count as equal.
                    // A tag already within 1e-6 radians of the target is not rewritten.
                    if (System.Math.Abs(System.Math.IEEERemainder(current - desired, 2.0 * System.Math.PI)) < 1e-6)
                        continue;

                    p.Tag.RotationAngle = desired;
                    anyWritten = true;
                    // Reads the value back after writing. A NaN or infinite result, or one more
                    // than one degree (π/180) off the target modulo 2π, is reported as not
                    // retained.
                    double verified = p.Tag.RotationAngle;
                    if (double.IsNaN(verified) || double.IsInfinity(verified) ||
                        System.Math.Abs(System.Math.IEEERemainder(verified - desired, 2.0 * System.Math.PI))
                            > System.Math.PI / 180.0)
                    {
                        log.Line($"tag {tid} requested run rotation {desired * 180.0 / System.Math.PI:0.0} deg but Revit read back {verified * 180.0 / System.Math.PI:0.0} deg");
                        AppendWarning(result,
                            $"Tag {tid}: Revit did not retain Rotate with run. Review its orientation.");
                    }
                    else
                    {
                        log.Line($"tag {tid} rotation {current * 180.0 / System.Math.PI:0.0} deg set to run {verified * 180.0 / System.Math.PI:0.0} deg and verified");
                    }
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (System.Exception ex) { log.Line($"tag {tid} rotation read-back skipped: {ex.Message}"); }
            }
            return anyWritten;
        }

        /// <summary>
        /// Returns true when the first rotation parameter reads 0 and false for any other integer.
        /// If that parameter is unreadable the second one decides the same way. Returns null when
        /// neither can be read, and also when symbol is null.
        /// </summary>
        private static bool? FamilyRotationIsFixed(Autodesk.Revit.DB.FamilySymbol symbol)
        {
            if (symbol == null) return null;

            int? instanceValue = ReadIntegerParameter(symbol, FamilyRotationParameter);
            if (instanceValue.HasValue) return instanceValue.Value == 0;

            int? typeValue = ReadIntegerParameter(symbol, FamilyRotationFallbackParameter);
            if (typeValue.HasValue) return typeValue.Value == 0;

            return null;
        }

        /// <summary>
        /// Looks on the type first and then on its family. The first parameter that has a value
        /// stored as Integer wins. Exceptions from one owner are swallowed and the next owner is
        /// tried. A null symbol makes both owners null, so the result is null.
        /// </summary>
        private static int? ReadIntegerParameter(Autodesk.Revit.DB.FamilySymbol symbol,
            BuiltInParameter id)
        {
            foreach (var owner in new Autodesk.Revit.DB.Element[] { symbol, symbol?.Family })
            {
                try
                {
                    var parameter = owner?.get_Parameter(id);
                    if (parameter != null && parameter.HasValue &&
                        parameter.StorageType == Autodesk.Revit.DB.StorageType.Integer)
                        return parameter.AsInteger();
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Builds the view-plane leader segments of every visible leader reference. Each reference
        /// gives up to two segments, anchor to elbow and elbow to head, each tagged with the owning
        /// tag's id. An exception skips the remainder of that tag only, and any segments already
        /// added for it stay in the list.
        /// </summary>
        private System.Collections.Generic.List<TagLayoutGeometry.Segment> ReadLeaderSegments(
            System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.IndependentTag> tags,
            Autodesk.Revit.DB.View view,
            System.Collections.Generic.IReadOnlyDictionary<long, Autodesk.Revit.DB.XYZ> movingAnchors = null)
        {
            var segments = new System.Collections.Generic.List<TagLayoutGeometry.Segment>();
            foreach (var tag in tags)
            {
                try
                {
                    if (!tag.HasLeader) continue;

                    // If the end condition cannot be read, the leader is treated as free and its
                    // stored leader end is used.
                    bool attached = false;
                    try { attached = tag.LeaderEndCondition == LeaderEndCondition.Attached; }
                    catch { }

                    foreach (var reference in tag.GetTaggedReferences())
                    {
                        if (!tag.IsLeaderVisible(reference)) continue;

                        var elbow = tag.HasLeaderElbow(reference) ? tag.GetLeaderElbow(reference) : null;

                        Autodesk.Revit.DB.XYZ anchor;
                        if (attached)
                        {
                            // Attached leaders that point into a linked model are skipped, because
                            // their host is not an element of this document.
                            if (reference.LinkedElementId != null && reference.LinkedElementId != ElementId.InvalidElementId) continue;

                            var host = _doc.GetElement(reference.ElementId);
                            if (host == null) continue;

                            // The attached end comes from AttachedLeaderEnd. Only when that
                            // returns null is movingAnchors consulted, keyed by host id. When the
                            // host is not listed there either, the centre of the host's box in the
                            // view is used.
                            anchor = AttachedLeaderEnd(host, tag.TagHeadPosition, view, elbow);
                            if (anchor == null && (movingAnchors == null || !movingAnchors.TryGetValue(host.Id.Value, out anchor)))
                                anchor = HostBoxCentre(host, view);
                        }
                        else
                        {
                            anchor = tag.GetLeaderEnd(reference);
                        }
                        if (anchor == null) continue;

                        var near = ToPlane(anchor, view);
                        // This is the head position. Without an elbow, elbowProjected equals the
                        // head, so the second segment is skipped and the first one runs straight
                        // from anchor to head.
                        var elbowPlane = ToPlane(tag.TagHeadPosition, view);
                        var elbowProjected = elbow != null ? ToPlane(elbow, view) : elbowPlane;

                        // Segments no longer than 1e-8 are dropped. An anchor that coincides with
                        // the elbow therefore adds nothing.
                        if ((elbowProjected - near).Length > 1e-8)
                        {
                            segments.Add(new TagLayoutGeometry.Segment
                            {
                                OwnerId = tag.Id.Value,
                                Start = near,
                                End = elbowProjected
                            });
                        }
                        if ((elbowPlane - elbowProjected).Length > 1e-8)
                        {
                            segments.Add(new TagLayoutGeometry.Segment
                            {
                                OwnerId = tag.Id.Value,
                                Start = elbowProjected,
                                End = elbowPlane
                            });
                        }
                    }
                }
                catch { }
            }
            return segments;
        }

        /// <summary>
        /// Tags that already exist exclude nothing from text obstacles. New tags use the same
        /// exclusions as placement.
        /// </summary>
        private System.Collections.Generic.HashSet<long> TextObstacleExclusions(PendingTag p, Autodesk.Revit.DB.View view)
        {
            if (p.Existing) return new System.Collections.Generic.HashSet<long>();

            return ObstacleExclusions(p, view);
        }

        /// <summary>
        /// Ids to ignore as obstacles. The host is always one of them. For free-anchor fabrication
        /// hosts, each directly connected neighbour is added when it meets all of these: connected
        /// both ways, same service, no more than two connectors, and a run parallel to the host
        /// within |dot| &gt; 0.999, about 2.6 degrees. Only one hop from the host is examined.
        /// </summary>
        private System.Collections.Generic.HashSet<long> ObstacleExclusions(PendingTag p, Autodesk.Revit.DB.View view)
        {
            var ex = new System.Collections.Generic.HashSet<long> { p.HostId };
            if (!p.FreeAnchor) return ex;

            var part = p.Host as Autodesk.Revit.DB.FabricationPart;
            if (part == null) return ex;

            foreach (var c in GetConnectorsSafe(part))
            {
                try
                {
                    foreach (Autodesk.Revit.DB.Connector r in c.AllRefs)
                    {
                        var q = r?.Owner as Autodesk.Revit.DB.FabricationPart;
                        // Fittings with more than two connectors, parts on another service, and
                        // one-way connections are not excluded. They still count as obstacles.
                        if (q == null || q.Id.Value == p.HostId || GetConnectorsSafe(q).Count > 2 || part.ServiceId != q.ServiceId ||
                            !(c.IsConnectedTo(r) && r.IsConnectedTo(c))) continue;

                        if (TryGetRunFrame(part, view, out var along, out _) &&
                            TryGetRunFrame(q, view, out var qalong, out _) &&
                            System.Math.Abs(along.DotProduct(qalong)) > 0.999)
                            ex.Add(q.Id.Value);
                    }
                }
                catch { }
            }
            return ex;
        }

        /// <summary>
        /// Sums, over tag boxes and obstacles, the area of the padded X/Y overlap with box,
        /// ignoring Z. Padding widens each overlap extent by 2·pad, so near misses also score. For
        /// example, X ranges 0..1 and 1.5..3 with pad 0.5 give min(1,3) − max(0,1.5) + 1 = 0.5,
        /// which counts as overlapping.
        /// </summary>
        private static double OverlapScore(
            Autodesk.Revit.DB.BoundingBoxXYZ box,
            System.Collections.Generic.List<Autodesk.Revit.DB.BoundingBoxXYZ> tagBoxes,
            System.Collections.Generic.List<Obstacle> obstacles, double pad)
        {
            double total = 0;
            foreach (var tb in tagBoxes)
            {
                double ox = System.Math.Min(box.Max.X, tb.Max.X) - System.Math.Max(box.Min.X, tb.Min.X) + 2 * pad;
                double oy = System.Math.Min(box.Max.Y, tb.Max.Y) - System.Math.Max(box.Min.Y, tb.Min.Y) + 2 * pad;
                if (ox > 0 && oy > 0) total += ox * oy;
            }
            foreach (var ob in obstacles)
            {
                double ox = System.Math.Min(box.Max.X, ob.CenterX + ob.HalfW) - System.Math.Max(box.Min.X, ob.CenterX - ob.HalfW) + 2 * pad;
                double oy = System.Math.Min(box.Max.Y, ob.CenterY + ob.HalfH) - System.Math.Max(box.Min.Y, ob.CenterY - ob.HalfH) + 2 * pad;
                if (ox > 0 && oy > 0) total += ox * oy;
            }
            return total;
        }

        /// <summary>
        /// The same padded X/Y test as OverlapScore, against a single obstacle, returning only
        /// whether the overlap is positive on both axes.
        /// </summary>
        private static bool OverlapsObstacle(
            Autodesk.Revit.DB.BoundingBoxXYZ box,
            Obstacle ob, double pad)
        {
            double ox = System.Math.Min(box.Max.X, ob.CenterX + ob.HalfW) - System.Math.Max(box.Min.X, ob.CenterX - ob.HalfW) + 2 * pad;
            double oy = System.Math.Min(box.Max.Y, ob.CenterY + ob.HalfH) - System.Math.Max(box.Min.Y, ob.CenterY - ob.HalfH) + 2 * pad;
            return ox > 0 && oy > 0;
        }


        /// <summary>
        /// Projects the element's straight axis onto the view plane. along is the unit in-plane run
        /// direction. across is along turned a quarter turn counterclockwise in the right/up frame,
        /// so a run along the view's right direction gives across equal to the view's up direction.
        /// Returns false for non-straight elements, for an unreadable view frame, and for runs seen
        /// end-on.
        /// </summary>
        private static bool TryGetRunFrame(
            Autodesk.Revit.DB.Element el,
            Autodesk.Revit.DB.View view,
            out Autodesk.Revit.DB.XYZ along,
            out Autodesk.Revit.DB.XYZ across)
        {
            along = null;
            across = null;

            if (view == null ||
                !TryGetStraightAxis(el, out var start, out var end))
                return false;

            Autodesk.Revit.DB.XYZ viewRight = null;
            Autodesk.Revit.DB.XYZ viewUp = null;

            try
            {
                viewRight = view.RightDirection;
                viewUp = view.UpDirection;
            }
            catch { }

            if (viewRight == null || viewUp == null) return false;

            Autodesk.Revit.DB.XYZ direction = null;
            try
            {
                direction = (end - start).Normalize();
            }
            catch { }

            if (direction == null) return false;

            double x = direction.DotProduct(viewRight);
            double y = direction.DotProduct(viewUp);

            // The axis is nearly parallel to the view direction, so its projection has no usable
            // direction.
            if (System.Math.Sqrt(x * x + y * y) < 1e-6)
                return false;

            var parallel = viewRight * x + viewUp * y;
            var normal = viewUp * x - viewRight * y;

            if (parallel.IsZeroLength() || normal.IsZeroLength())
                return false;

            along = parallel.Normalize();
            across = normal.Normalize();
            return true;
        }

        /// <summary>
        /// Takes the end points of a line location curve when the element has one. Otherwise it
        /// uses a straight fabrication part with exactly two End connectors. Curved locations,
        /// other connector counts and lengths of 1e-8 or less all return false.
        /// </summary>
        private static bool TryGetStraightAxis(
            Autodesk.Revit.DB.Element element,
            out Autodesk.Revit.DB.XYZ start,
            out Autodesk.Revit.DB.XYZ end)
        {
            start = null;
            end = null;

            try
            {
                var locationCurve = element?.Location as Autodesk.Revit.DB.LocationCurve;
                if (locationCurve?.Curve is Autodesk.Revit.DB.Line line)
                {
                    start = line.GetEndPoint(0);
                    end = line.GetEndPoint(1);
                    return start.DistanceTo(end) > 1e-8;
                }

                if (element is Autodesk.Revit.DB.FabricationPart part &&
                    part.IsAStraight())
                {
                    var connectors = GetConnectorsSafe(part)
                        .Where(c =>
                            c.ConnectorType == Autodesk.Revit.DB.ConnectorType.End)
                        .ToList();

                    if (connectors.Count != 2)
                        return false;

                    start = connectors[0].Origin;
                    end = connectors[1].Origin;
                    return start.DistanceTo(end) > 1e-8;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Half of the element's extent across its run in this view. Each End connector contributes
        /// a profile half-width projected onto across: radius·√(ax²+ay²) for round, (width·ax +
        /// height·ay)/2 for rectangular or oval, and 0 for other shapes. For example, a 2×1
        /// rectangle whose BasisX lies along across gives 1. The largest contribution is kept.
        /// </summary>
        private static bool TryProjectedHalfWidth(
            Autodesk.Revit.DB.Element element,
            Autodesk.Revit.DB.View view,
            out double half)
        {
            half = 0;
            if (!TryGetRunFrame(element, view, out var _, out var across))
                return false;

            try
            {
                var manager = (element as Autodesk.Revit.DB.FabricationPart)?.ConnectorManager
                           ?? (element as Autodesk.Revit.DB.MEPCurve)?.ConnectorManager;
                if (manager == null) return false;

                foreach (Autodesk.Revit.DB.Connector c in manager.Connectors)
                {
                    if (c.ConnectorType != Autodesk.Revit.DB.ConnectorType.End)
                        continue;
                    var xform = c.CoordinateSystem;
                    double ax = System.Math.Abs(xform.BasisX.DotProduct(across));
                    double ay = System.Math.Abs(xform.BasisY.DotProduct(across));
                    double profileHalf = c.Shape == Autodesk.Revit.DB.ConnectorProfileType.Round
                        ? c.Radius * System.Math.Sqrt(ax * ax + ay * ay)
                        : ((c.Shape == Autodesk.Revit.DB.ConnectorProfileType.Rectangular ||
                            c.Shape == Autodesk.Revit.DB.ConnectorProfileType.Oval)
                            ? (c.Width * ax + c.Height * ay) * 0.5
                            : 0.0);

                    // A single non-finite profile value rejects the whole measurement rather than
                    // being skipped.
                    if (double.IsNaN(profileHalf) ||
                        double.IsInfinity(profileHalf))
                        return false;

                    half = System.Math.Max(half, profileHalf);
                }

                // Half of the insulation thickness parameter acts as a floor on the profile
                // half-width. It is not added to it.
                var thickness = element.get_Parameter(InsulationThicknessParameter);
                if (thickness != null)
                    half = System.Math.Max(half, thickness.AsDouble() * 0.5);

                // A fabrication part with insulation has its insulation thickness added on top,
                // with negative values clamped to 0. The result must exceed 1e-8 to count.
                if (element is Autodesk.Revit.DB.FabricationPart front && front.HasInsulation)
                    half += System.Math.Max(0, front.InsulationThickness);
                return half > 1e-8;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the first family whose name matches the preset case-insensitively. With
        /// AutoResize, the type whose parsed text size is nearest the scale-derived target wins,
        /// ties keeping the earlier type, and this overrides a named type. Otherwise the named type
        /// is used, and failing that the first type. typePicked records the choice, with "(auto)"
        /// or "(default)" appended for those two routes.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol ResolveSymbol(FentaRel.Models.FabTagPreset preset,
            Autodesk.Revit.DB.View view, out string typePicked)
        {
            typePicked = null;
            var family = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.Family)).Cast<Autodesk.Revit.DB.Family>()
                .FirstOrDefault(f => string.Equals(f.Name, preset.Family, System.StringComparison.OrdinalIgnoreCase));
            if (family == null) return null;

            var symbols = family.GetFamilySymbolIds().Select(id => _doc.GetElement(id) as Autodesk.Revit.DB.FamilySymbol)
                .Where(s => s != null).ToList();
            if (symbols.Count == 0) return null;

            Autodesk.Revit.DB.FamilySymbol named = null;
            if (!string.IsNullOrEmpty(preset.Type))
                named = symbols.FirstOrDefault(s =>
                    string.Equals(s.Name, preset.Type, System.StringComparison.OrdinalIgnoreCase));

            if (preset.AutoResize)
            {
                double wantIn = ScaleToTextSizeInches(SafeViewScale(view));
                Autodesk.Revit.DB.FamilySymbol best = null;
                double bestDiff = double.MaxValue;
                foreach (var s in symbols)
                {
                    double v = ParseTextSizeInches(s.Name);
                    if (double.IsNaN(v)) continue;
                    double diff = System.Math.Abs(v - wantIn);
                    if (diff < bestDiff) { bestDiff = diff; best = s; }
                }
                if (best != null)
                {
                    typePicked = best.Name + " (auto)";
                    return best;
                }
            }

            if (named != null) { typePicked = named.Name; return named; }
            typePicked = symbols[0].Name + " (default)";
            return symbols[0];
        }

        /// <summary>
        /// Returns null with no warning when riser tagging is off. Each other failure returns null
        /// with a warning: no family chosen, family missing or not an annotation family, named type
        /// missing, or no usable type. Names are trimmed before matching, and auto-resize applies
        /// only when no explicit riser type is given.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol ResolveExplicitRiserSymbol(
            FentaRel.Models.FabTagPreset preset,
            Autodesk.Revit.DB.View view,
            out string warning)
        {
            warning = null;
            if (!preset.RiserUpDownTag)
                return null;

            if (string.IsNullOrWhiteSpace(preset.RiserTagFamily))
            {
                warning = "Risers skipped: select a specific riser tag family to include them.";
                return null;
            }

            var family = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.Family))
                .Cast<Autodesk.Revit.DB.Family>()
                .FirstOrDefault(f => string.Equals(
                    f.Name, preset.RiserTagFamily.Trim(),
                    System.StringComparison.OrdinalIgnoreCase));
            if (family == null ||
                family.FamilyCategory?.CategoryType !=
                    Autodesk.Revit.DB.CategoryType.Annotation)
            {
                warning = "Risers skipped: the selected riser tag family is not loaded as an annotation family.";
                return null;
            }

            if (!string.IsNullOrWhiteSpace(preset.RiserTagType) &&
                !family.GetFamilySymbolIds()
                    .Select(id => _doc.GetElement(id) as Autodesk.Revit.DB.FamilySymbol)
                    .Any(symbol => symbol != null && string.Equals(
                        symbol.Name, preset.RiserTagType.Trim(),
                        System.StringComparison.OrdinalIgnoreCase)))
            {
                warning = "Risers skipped: the specified riser tag type is not loaded.";
                return null;
            }

            // A temporary preset, so that ResolveSymbol's type selection can be reused for the
            // riser family.
            var typed = new FentaRel.Models.FabTagPreset
            {
                Family = family.Name,
                Type = preset.RiserTagType?.Trim(),
                AutoResize = preset.AutoResize &&
                    string.IsNullOrWhiteSpace(preset.RiserTagType)
            };

            string ignored;
            var symbol = ResolveSymbol(typed, view, out ignored);
            if (symbol == null)
                warning = "Risers skipped: no usable type exists in the selected riser family.";
            return symbol;
        }

        /// <summary>
        /// A multi-category tag suits any part. Otherwise the tag family's category must be the tag
        /// category paired with the part's fabrication category. A missing category reads as 0 and
        /// matches nothing.
        /// </summary>
        private static bool CompatibleRiserTag(
            Autodesk.Revit.DB.FabricationPart part,
            Autodesk.Revit.DB.FamilySymbol symbol)
        {
            if (part == null || symbol == null || !symbol.IsValidObject)
                return false;

            long tag = symbol.Family?.FamilyCategory?.Id.Value ?? 0;
            if (tag == MultiCategoryTagCategoryId)
                return true;

            long pair = part.Category?.Id.Value ?? 0;
            if (pair == FabricationPipeworkCategoryId)
                return tag == FabricationPipeworkTagCategoryId;
            if (pair == FabricationDuctworkCategoryId)
                return tag == FabricationDuctworkTagCategoryId;
            return pair == FabricationContainmentCategoryId
                && tag == FabricationContainmentTagCategoryId;
        }

        private static bool IsFabricationPipe(Autodesk.Revit.DB.FabricationPart part) =>
            part?.Category?.Id.Value == FabricationPipeworkCategoryId;

        /// <summary>
        /// Pipework eligibility is decided by FabTagSelectionPlanner. Any other part qualifies when
        /// it is not a riser, or when it is a riser, riser tagging is on and the riser symbol is
        /// compatible with it.
        /// </summary>
        private static bool CanReceiveTag(
            Autodesk.Revit.DB.FabricationPart part,
            FentaRel.Models.FabTagPreset preset,
            Autodesk.Revit.DB.FamilySymbol riserSymbol)
        {
            bool compatibleRiserTag = CompatibleRiserTag(part, riserSymbol);
            if (IsFabricationPipe(part))
            {
                return FabTagSelectionPlanner.CanTagPipe(
                    ReadPipeEligibility(part),
                    preset.RiserUpDownTag,
                    compatibleRiserTag);
            }

            return !IsRiserElement(part) ||
                (preset.RiserUpDownTag && compatibleRiserTag);
        }
    }
}
