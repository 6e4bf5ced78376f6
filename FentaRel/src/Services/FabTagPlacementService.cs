/*
 * Settles one pending fabrication tag in a view. Points are projected into a 2D plane built from
 * the view's right and up directions. A head position is chosen clear of placed boxes, obstacles
 * and other tags' leaders, unless an arranged choice already exists. Head, leader end and elbow
 * are written to the Revit tag, then read back to check reach, overlap and leader routing. The
 * helpers convert between 3D points and plane coordinates, find a host's straight leader axis, and
 * build 2D boxes from bounding boxes or tag outlines. FinalizeTag reads the shared _headBoxes and
 * obstacle caches and replaces this tag's entries in _leaderSegments, so later tags treat its
 * leader as occupied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>Places fabrication tags and their optional leaders in a view.</summary>
    public sealed partial class FabTagPlacementService
    {
        /// <summary>
        /// Returns the tag's head box moved by however far Revit actually moved the head. Sets
        /// unresolved when overlap, route conflicts or a failed write remain.
        /// </summary>
        private TagLayoutGeometry.Box FinalizeTag(PendingTag p, View view, FabTagPreset preset,
            List<TagLayoutGeometry.Box> placedBoxes, RunLog log, out bool unresolved)
        {
            double scale = SafeViewScale(view);
            // Model length of one paper inch, taking Revit's internal feet as the model unit; at
            // scale 96 this is 8 feet.
            double paper = scale / 12d;
            // Pre-arranged tags keep the reach the arrangement was built with; others search up to
            // MaxSearchPaperIn paper inches.
            double maxReach = p.Arranged == null ? MaxSearchPaperIn * paper : p.ArrangeReach;
            double pad = ClearPadPaperIn * paper;
            TagLayoutGeometry.Point current = ToPlane(p.Tag.TagHeadPosition, view);
            TagLayoutGeometry.Point nominal = ToPlane(p.Nominal, view);
            TagLayoutGeometry.Box start;
            // A cached head box keyed by tag id is preferred. Otherwise a fixed-size box is
            // centred on the current head.
            if (!_headBoxes.TryGetValue(p.Tag.Id.Value, out start))
                start = FallbackHeadBox(current, paper);

            XYZ run, up;
            // Without a run frame from the host, candidates are laid out along the view's own
            // axes.
            if (!TryGetRunFrame(p.Host, view, out run, out up)) { run = view.RightDirection; up = view.UpDirection; }
            TagLayoutGeometry.Point host = ToPlane(p.Nominal, view), runDirection = DirectionInPlane(run, view), upDirection = DirectionInPlane(up, view);
            List<TagLayoutGeometry.Point> intent = TagLayoutGeometry.Candidates(host, runDirection, upDirection,
                p.SlotA == null ? (TagLayoutGeometry.Point?)null : ToPlane(p.SlotA, view),
                p.SlotB == null ? (TagLayoutGeometry.Point?)null : ToPlane(p.SlotB, view), maxReach, paper / 16d);
            HashSet<long> exclusions = TextObstacleExclusions(p, view);
            // Obstacles listed by TextObstacleExclusions for this tag are dropped, as are
            // obstacles with no geometry.
            List<TagLayoutGeometry.Obstacle> geometry = (_placementObstacles ?? new List<Obstacle>())
                .Where(o => !exclusions.Contains(o.ElementIdValue)).Select(o => o.Geometry).Where(o => o != null).ToList();
            // No leader end is passed to the search when the tag may not have a leader or is a
            // riser.
            TagLayoutGeometry.Point? originalLeaderEnd = !p.AllowLeader || p.IsRiser ? (TagLayoutGeometry.Point?)null : LeaderStartInPlane(p, p.Nominal, view);
            TagLayoutGeometry.Point? elbow = preset == null || !p.FreeAnchor ? (TagLayoutGeometry.Point?)null :
                ToPlane(ApplyFreeOffset(p.Center, preset.LeaderElbowX, preset.LeaderElbowY, view), view);
            // Only other tags' leader segments count as occupied, so this tag's old leader does
            // not block itself.
            List<TagLayoutGeometry.Segment> occupied = _leaderSegments.Where(s => s.OwnerId != p.Tag.Id.Value).ToList();
            TagArrangeLayout.Item routeItem = LeaderItem(p, view);
            // For existing tags the search gets a routing function, so candidate heads are judged
            // with the leader shape TagArrangeLayout would give them.
            TagLayoutGeometry.Choice choice = p.Arranged ??
                TagLayoutGeometry.Choose(nominal, current, start, intent, placedBoxes, geometry, maxReach, pad, originalLeaderEnd, occupied,
                    elbow, p.Existing ? (TagLayoutGeometry.Point head) => TagArrangeLayout.LeaderRoute(routeItem, head) : null);
            unresolved = choice.Overlap > 1e-10 || choice.RouteConflicts > 0;
            XYZ finalHead = AtPlane(choice.Head, p.Nominal, view);
            // True when the chosen head bounds overlap the host's own obstacle geometry. In that
            // case moving the head far from nominal does not by itself add a leader.
            bool evidenceAllowsLeader = _obstacleById != null && _obstacleById.TryGetValue(p.HostId, out Obstacle hostObstacle) &&
                hostObstacle.Geometry != null &&
                TagLayoutGeometry.ObstacleOverlap(choice.Bounds, hostObstacle.Geometry, 0d) > 0d;
            // A leader is used only if allowed and not a riser, and then when wanted, when the
            // layout is unresolved, or when the head moved more than LeaderAtPaperIn paper inches
            // without overlapping the host.
            bool leader = p.AllowLeader && !p.IsRiser && (p.WantLeader || unresolved ||
                (choice.Head - nominal).Length > LeaderAtPaperIn * paper && !evidenceAllowsLeader);
            try
            {
                // Written only on change, to avoid touching the tag when nothing differs.
                if (p.Tag.HasLeader != leader) p.Tag.HasLeader = leader;
                bool attachedEnd = leader && p.KeepLeaderEnd;
                if (leader && !attachedEnd)
                {
                    try
                    {
                        // A failure to switch the end condition to Free is ignored here, because
                        // the SetLeaderEnd call below still reports failure through unresolved.
                        if (p.Tag.LeaderEndCondition != LeaderEndCondition.Free && p.Tag.CanLeaderEndConditionBeAssigned(LeaderEndCondition.Free))
                            p.Tag.LeaderEndCondition = LeaderEndCondition.Free;
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch { }
                    // The free leader end is pinned to the host centre.
                    try { p.Tag.SetLeaderEnd(p.TaggedRef, p.Center); }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                    catch { unresolved = true; }
                }
                // The head is written after the leader end is configured, so the elbow below is
                // computed against the new head.
                p.Tag.TagHeadPosition = finalHead;
                if (leader)
                {
                    // Existing tags keep an elbow only if they had one originally. New tags
                    // default to keeping one, but with an attached end Revit is asked whether an
                    // elbow exists.
                    bool preserveElbow = p.Existing ? p.OriginalElbow != null : true;
                    if (!p.Existing && attachedEnd)
                    {
                        try { preserveElbow = p.Tag.HasLeaderElbow(p.TaggedRef); }
                        catch { preserveElbow = false; }
                    }
                    if (preserveElbow)
                    {
                        // Default elbow between the leader start at the final head and the chosen
                        // head, bent toward the preset elbow when one was given.
                        TagLayoutGeometry.Point finalElbow = TagLayoutGeometry.LeaderElbow(LeaderStartInPlane(p, finalHead, view), choice.Head, elbow);
                        if (p.Existing)
                        {
                            TagArrangeLayout.LeaderGeometry(routeItem, choice.Head, out _, out TagLayoutGeometry.Point? preservedElbow,
                                out bool shapeChanged);
                            // Existing tags reuse the elbow of their preserved leader shape,
                            // falling back to the head point when the layout gives none.
                            finalElbow = preservedElbow ?? choice.Head;
                            if (shapeChanged) log?.Line("tag " + p.Tag.Id.Value + " leader elbow adjusted to avoid a collapsed or doubled-back leg");
                        }
                        try { p.Tag.SetLeaderElbow(p.TaggedRef, AtPlane(finalElbow, p.Center, view)); }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                        catch { unresolved = true; }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                // Regeneration failures are rethrown throughout so the surrounding operation
                // fails. Any other write error only marks the tag unresolved.
                unresolved = true;
                log?.Line("tag " + p.Tag.Id.Value + " position/leader write failed: " + ex.Message);
            }
            // Revit kept a leader that was switched off; this is treated as fatal rather than as
            // unresolved.
            if (!leader && p.Tag.HasLeader)
                throw new InvalidOperationException("Revit could not keep tag " + p.Tag.Id.Value + " leaderless. Tag changes were rolled back.");
            // Revit may adjust the head, so every check below uses the read-back position instead
            // of choice.Head.
            XYZ actualHead = p.Tag.TagHeadPosition;
            TagLayoutGeometry.Point actual = ToPlane(actualHead, view);
            TagLayoutGeometry.Box startBox = start.Move(actual - current);
            // Reach is measured from the point the search used. That is the nominal point for
            // unarranged tags, and the original nominal or the host centre for arranged ones.
            TagLayoutGeometry.Point requestedLeader = p.Arranged == null ? nominal : ToPlane(p.Existing ? p.Nominal : p.Center, view);
            // The NaN test catches a non-finite head that would otherwise pass the comparison.
            if (double.IsNaN((actual - requestedLeader).Length) || (actual - requestedLeader).Length > maxReach + 1e-7)
                throw new InvalidOperationException("Revit did not keep tag " + p.Tag.Id.Value + " inside the allowed layout reach. Tag changes were rolled back.");
            // With no candidates and zero reach, Choose only scores the actual head, giving the
            // overlap there.
            if (TagLayoutGeometry.Choose(actual, actual, startBox, new TagLayoutGeometry.Point[0],
                placedBoxes, geometry, 0d, pad, null, null, null, null).Overlap > 1e-10)
                unresolved = true;
            // Actual leader segments are read with this host mapped to its centre, so they reflect
            // what Revit drew.
            var actualSegments = ReadLeaderSegments(new[] { p.Tag }, view, new Dictionary<long, XYZ> { [p.HostId] = p.Center });
            // A leader that should exist but produced no segments counts as unresolved, the same
            // as a route conflict.
            if ((leader && actualSegments.Count == 0) || TagLayoutGeometry.RouteConflictCount(startBox, placedBoxes, occupied,
                actualSegments, pad) > 0)
                unresolved = true;
            // Replacing rather than appending keeps exactly one set of segments per tag id.
            _leaderSegments.RemoveAll(s => s.OwnerId == p.Tag.Id.Value);
            _leaderSegments.AddRange(actualSegments);
            WritePlacementStamp(p.Tag, actualHead, p.Nominal, p.Center);
            // Correction is reported in paper inches: a 4 ft shift at scale 48 (paper 4 ft) logs
            // 1.000in.
            if (log != null)
                log.Line("tag host=" + p.HostId + " id=" + p.Tag.Id.Value + " correction=" + ((actual - nominal).Length / paper).ToString("0.000") +
                    "in leader=" + leader + (unresolved ? " UNRESOLVED" : ""));
            return startBox;
        }

        /// <summary>
        /// Coordinates are dot products with the view's right and up directions. The depth along
        /// the view direction is discarded.
        /// </summary>
        private static TagLayoutGeometry.Point ToPlane(XYZ point, View view)
        {
            return new TagLayoutGeometry.Point(point.DotProduct(view.RightDirection), point.DotProduct(view.UpDirection));
        }

        /// <summary>
        /// Same projection without normalising, so a direction with a component along the view
        /// depth comes out shorter than unit length.
        /// </summary>
        private static TagLayoutGeometry.Point DirectionInPlane(XYZ direction, View view)
        {
            return ToPlane(direction, view);
        }

        /// <summary>
        /// Moves depthReference within the view plane to point, keeping its depth. Example:
        /// reference at plane (2,3), point (5,3) gives the reference plus 3 along RightDirection.
        /// </summary>
        private static XYZ AtPlane(TagLayoutGeometry.Point point, XYZ depthReference, View view)
        {
            TagLayoutGeometry.Point reference = ToPlane(depthReference, view);
            return depthReference + view.RightDirection * (point.X - reference.X) + view.UpDirection * (point.Y - reference.Y);
        }

        private static TagLayoutGeometry.Point LeaderStartInPlane(PendingTag p, XYZ head, View view)
        {
            return TagArrangeLayout.LeaderStart(LeaderItem(p, view), ToPlane(head, view));
        }

        /// <summary>
        /// Builds the layout item that TagArrangeLayout uses for leader start, route and shape.
        /// ElbowOffset is the original elbow relative to the original head, and MinLeaderLeg is
        /// 1/32 paper inch.
        /// </summary>
        private static TagArrangeLayout.Item LeaderItem(PendingTag p, View view)
        {
            var item = new TagArrangeLayout.Item
            {
                Id = p.Tag.Id.Value, HostId = p.HostId, Host = ToPlane(p.Center, view),
                Head = ToPlane(p.OriginalHead ?? p.Tag.TagHeadPosition, view), HasLeader = p.AllowLeader && !p.IsRiser,
                PreserveLeaderShape = p.Existing, ElbowOffset = p.OriginalElbow == null || p.OriginalHead == null ? (TagLayoutGeometry.Point?)null :
                    ToPlane(p.OriginalElbow, view) - ToPlane(p.OriginalHead, view),
                MinLeaderLeg = SafeViewScale(view) / 12d / 32d
            };
            // A kept leader end collapses both attach points to it. Otherwise, when the end is
            // kept and the host has a straight axis, the axis ends bound where the leader may
            // attach.
            if (p.KeepLeaderEnd && p.KeptLeaderEnd != null) item.AttachA = item.AttachB = ToPlane(p.KeptLeaderEnd, view);
            else if (p.KeepLeaderEnd && TryGetLeaderAxis(p.Host, out XYZ axisA, out XYZ axisB))
            {
                item.AttachA = ToPlane(axisA, view);
                item.AttachB = ToPlane(axisB, view);
            }
            return item;
        }

        /// <summary>
        /// Projects the elbow, or the head when there is no elbow, onto the host axis in plane
        /// coordinates, with t clamped to 0..1. Example: axis (0,0)-(10,0) and head (12,3) give t =
        /// 1.2, clamped to 1, which returns b. A degenerate axis returns a.
        /// </summary>
        private static XYZ AttachedLeaderEnd(Element host, XYZ head, View view, XYZ elbow = null)
        {
            if (head == null || !TryGetLeaderAxis(host, out XYZ a, out XYZ b)) return null;
            TagLayoutGeometry.Point pa = ToPlane(a, view);
            TagLayoutGeometry.Point direction = ToPlane(b, view) - pa;
            TagLayoutGeometry.Point target = ToPlane(elbow ?? head, view) - pa;
            double lengthSquared = direction.X * direction.X + direction.Y * direction.Y;
            double t = lengthSquared < 1e-18 ? 0d : Math.Max(0d, Math.Min(1d,
                (target.X * direction.X + target.Y * direction.Y) / lengthSquared));
            return a + (b - a) * t;
        }

        /// <summary>
        /// A fabrication straight's end connectors are tried first, then a straight MEP curve
        /// location. Arcs and other hosts give false.
        /// </summary>
        private static bool TryGetLeaderAxis(Element host, out XYZ a, out XYZ b)
        {
            if (TryGetFabStraightEnds(host, out a, out b)) return true;
            if (host is MEPCurve)
            {
                var curve = host.Location as LocationCurve;
                if (curve?.Curve is Line line)
                {
                    a = line.GetEndPoint(0);
                    b = line.GetEndPoint(1);
                    return a.DistanceTo(b) > 1e-8;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the box centre mapped through the box transform, or null when the box is missing
        /// or reading it throws.
        /// </summary>
        private static XYZ HostBoxCentre(Element host, View view)
        {
            try
            {
                BoundingBoxXYZ box = host?.get_BoundingBox(view);
                if (box?.Min == null || box.Max == null) return null;
                XYZ centre = (box.Min + box.Max) * 0.5;
                return box.Transform == null ? centre : box.Transform.OfPoint(centre);
            }
            catch { return null; }
        }

        /// <summary>
        /// Requires exactly two End connectors. Other connector types are ignored and any failure
        /// returns false.
        /// </summary>
        private static bool TryGetFabStraightEnds(Element element, out XYZ start, out XYZ end)
        {
            start = null; end = null;
            try
            {
                if (!(element is FabricationPart part) || !part.IsAStraight()) return false;
                List<Connector> ends = GetConnectorsSafe(part).Where(c => c.ConnectorType == ConnectorType.End).ToList();
                if (ends.Count != 2) return false;
                start = ends[0].Origin; end = ends[1].Origin;
                return start.DistanceTo(end) > 1e-8;
            }
            catch { return false; }
        }

        /// <summary>
        /// The four points are taken as two pairs of opposite side midpoints that share one centre
        /// within 1/32 paper inch. u and v are half-extent vectors, so c0±u±v are the corners. The
        /// result must fit inside axisBox within tolerance, or, without an axisBox, its centre must
        /// lie within 2 paper inches of the head.
        /// </summary>
        private static TagLayoutGeometry.Box BoxFromMiddlePoints(IList<TagLayoutGeometry.Point> points, TagLayoutGeometry.Point head,
            double paper, TagLayoutGeometry.Box axisBox)
        {
            if (points == null || points.Count != 4 || !(paper > 0d)) return null;
            if (points.Any(p => double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))) return null;
            double tolerance = paper / 32d;
            TagLayoutGeometry.Point c0 = (points[0] + points[1]) * 0.5;
            if ((c0 - (points[2] + points[3]) * 0.5).Length > tolerance) return null;
            TagLayoutGeometry.Point u = points[0] - c0, v = points[2] - c0;
            if (u.Length < 1e-9 || v.Length < 1e-9) return null;
            var corners = new TagLayoutGeometry.Point[] { c0 + u + v, c0 + u - v, c0 - u + v, c0 - u - v };
            var box = new TagLayoutGeometry.Box
            {
                MinX = corners.Min(c => c.X), MinY = corners.Min(c => c.Y),
                MaxX = corners.Max(c => c.X), MaxY = corners.Max(c => c.Y)
            };
            if (!box.Valid) return null;
            if (axisBox != null && axisBox.Valid)
            {
                if (!(box.MinX >= axisBox.MinX - tolerance) || !(box.MinY >= axisBox.MinY - tolerance) ||
                    !(box.MaxX <= axisBox.MaxX + tolerance) || !(box.MaxY <= axisBox.MaxY + tolerance)) return null;
            }
            else if (!((c0 - head).Length <= 2 * paper)) return null;
            return box;
        }

        /// <summary>
        /// Folds an angle into about (-π/2, π/2] so the text reads upright. Example: 200° becomes
        /// -160° after the remainder, then 20° after adding π.
        /// </summary>
        private static double UprightAngle(double angle)
        {
            double a = Math.IEEERemainder(angle, 2 * Math.PI);
            if (a > Math.PI / 2 + 1e-9) a -= Math.PI;
            else if (a <= -Math.PI / 2 + 1e-9) a += Math.PI;
            return a;
        }

        /// <summary>
        /// Upside down when the cosine is below -sin 2°, that is, more than about 92° from pointing
        /// right in either direction.
        /// </summary>
        private static bool ReadsUpsideDown(double angle)
        {
            return !double.IsNaN(angle) && !double.IsInfinity(angle) && Math.Cos(angle) < -Math.Sin(2 * Math.PI / 180d);
        }

        /// <summary>
        /// Differences are taken modulo π, so an angle within 1° of the run, or of the run
        /// reversed, follows it.
        /// </summary>
        private static bool AngleFollowsRun(double angle, double runAngle)
        {
            return !double.IsNaN(angle) && !double.IsInfinity(angle) && !double.IsNaN(runAngle) &&
                Math.Abs(Math.IEEERemainder(angle - runAngle, Math.PI)) <= Math.PI / 180d;
        }

        /// <summary>
        /// Used when no measured head box exists, so layout still has a footprint of
        /// FallbackTagWPaperIn by FallbackTagHPaperIn paper inches.
        /// </summary>
        private static TagLayoutGeometry.Box FallbackHeadBox(TagLayoutGeometry.Point head, double paper)
        {
            return new TagLayoutGeometry.Box { MinX = head.X - FallbackTagWPaperIn * paper / 2d, MaxX = head.X + FallbackTagWPaperIn * paper / 2d,
                MinY = head.Y - FallbackTagHPaperIn * paper / 2d, MaxY = head.Y + FallbackTagHPaperIn * paper / 2d };
        }

        /// <summary>
        /// All eight corners are mapped through the box transform before projection, so a rotated
        /// box gives its full axis-aligned extent in the view plane.
        /// </summary>
        private static TagLayoutGeometry.Box ProjectBox(BoundingBoxXYZ box, View view)
        {
            if (box == null) return null;
            var points = new List<TagLayoutGeometry.Point>();
            foreach (double x in new[] { box.Min.X, box.Max.X })
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                        points.Add(ToPlane(box.Transform.OfPoint(new XYZ(x, y, z)), view));
            var projected = new TagLayoutGeometry.Box
            {
                MinX = points.Min(p => p.X), MinY = points.Min(p => p.Y),
                MaxX = points.Max(p => p.X), MaxY = points.Max(p => p.Y)
            };
            return projected.Valid ? projected : null;
        }

        /// <summary>
        /// Returns null for 3D views, for tags without multi-align support, or when the outline is
        /// not four finite points. Otherwise returns the axis-aligned extent of the leaderless
        /// outline in the view plane.
        /// </summary>
        private static TagLayoutGeometry.Box HeadOutlineWithoutLeaders(IndependentTag tag, View view)
        {
            if (view is View3D) return null;
            try
            {
                if (!AnnotationMultipleAlignmentUtils.ElementSupportsMultiAlign(tag)) return null;
                IList<XYZ> outline = AnnotationMultipleAlignmentUtils.GetAnnotationOutlineWithoutLeaders(tag);
                if (outline == null || outline.Count != 4) return null;
                var points = outline.Select(p => ToPlane(p, view)).ToList();
                if (points.Any(p => double.IsNaN(p.X) || double.IsInfinity(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.Y))) return null;
                var box = new TagLayoutGeometry.Box
                {
                    MinX = points.Min(p => p.X), MaxX = points.Max(p => p.X),
                    MinY = points.Min(p => p.Y), MaxY = points.Max(p => p.Y)
                };
                return box.Valid ? box : null;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { }
            return null;
        }
    }
}
