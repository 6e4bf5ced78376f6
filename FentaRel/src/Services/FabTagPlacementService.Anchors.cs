/*
 * Works out where fabrication part tags go and which parts get them. ReadPipeEligibility gathers
 * per-pipe facts that the selection planner uses. The anchor helpers turn a preset into a head
 * position: a scaled free offset, a perpendicular slot chosen by free space, or a side of the
 * projected bounding box. A plan-view pass then pushes riser tag heads out of their host's
 * footprint. ComputeTagTargets filters the picked ids, may widen them through plumbing transit
 * fittings, and snapshots them into planner parts linked by mutual connections. These methods
 * share _doc, _placementObstacles, _obstacleById and the per-run _assemblyNotes and
 * EligibilityWarning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using Math = System.Math;

namespace FentaRel.Services
{
    /// <summary>
    /// Places fabrication part tags (IndependentTag on FabricationPart) and optional material notes.
    /// </summary>
    public sealed partial class FabTagPlacementService
    {
        private static FabTagSelectionPlanner.PipeEligibility ReadPipeEligibility(FabricationPart part)
        {
            // A part that is not a fabrication pipe gets this object back with every field at its
            // default.
            var eligibility = new FabTagSelectionPlanner.PipeEligibility();
            if (!IsFabricationPipe(part)) return eligibility;

            // Each API read has its own try, so one property that throws keeps its default and the
            // other reads still happen.
            try { eligibility.IsStraight = part.IsAStraight(); } catch { }
            try { eligibility.IsHanger = part.IsAHanger(); } catch { }
            try { eligibility.PatternCid = part.ItemCustomId; } catch { }
            eligibility.KnownJointOrFitting = eligibility.PatternCid == 2522;
            try { eligibility.CenterlineLengthFeet = part.CenterlineLength; } catch { }

            // Collects the part name and then its type name, whichever can be read, so the list
            // may be empty or hold one entry.
            var identity = new List<string>();
            try { identity.Add(part.Name); } catch { }
            try
            {
                var type = part.Document.GetElement(part.GetTypeId()) as FabricationPartType;
                if (type != null)
                {
                    identity.Add(type.Name);
                    eligibility.RuntimePartType = type.Name;
                }
            }
            catch { }
            eligibility.PartIdentity = identity;

            try
            {
                // Only End connectors count. PhysicalEndCount is stored before the two-end check,
                // so it is set even when the geometry checks below are skipped.
                var connectors = part.ConnectorManager.Connectors.Cast<Connector>()
                    .Where(c => c.ConnectorType == ConnectorType.End).ToList();
                eligibility.PhysicalEndCount = connectors.Count;
                // Axis, riser and end-shape fields are filled only for exactly two piping ends;
                // any other case returns with those fields at their defaults.
                if (connectors.Count != 2 || connectors.Any(c => c.Domain != Domain.DomainPiping)) return eligibility;
                var a = connectors[0].Origin;
                var b = connectors[1].Origin;
                // The axis runs from the first end origin to the second, in Revit internal feet,
                // and feeds both the length and the riser classification.
                var axis = b - a;
                eligibility.AxisLengthFeet = axis.GetLength();
                var riser = FabTagSelectionPlanner.ClassifyRiser(axis.X, axis.Y, axis.Z);
                eligibility.IsRiser = riser;
                // Both ends must be round with positive radii that agree within 1e-6 ft.
                eligibility.MatchingRoundEnds = connectors.All(c => c.Shape == ConnectorProfileType.Round)
                    && connectors[0].Radius > 0 && connectors[1].Radius > 0
                    && Math.Abs(connectors[0].Radius - connectors[1].Radius) <= 1e-6;
                // A zero-length axis skips the direction test, since normalizing it would give no
                // usable direction.
                if (eligibility.AxisLengthFeet > 1e-6)
                {
                    var endA = connectors[0].CoordinateSystem.BasisZ.Normalize();
                    var endB = connectors[1].CoordinateSystem.BasisZ.Normalize();
                    var direction = axis.Normalize();
                    // A cosine of 0.996 is about 5.1 degrees. The end Z axes must point nearly
                    // opposite each other, and each must be nearly parallel to the axis in either
                    // sense.
                    eligibility.OpposedEndDirections = endA.DotProduct(endB) <= -0.996
                        && Math.Abs(endA.DotProduct(direction)) >= 0.996
                        && Math.Abs(endB.DotProduct(direction)) >= 0.996;
                }
            }
            catch
            {
                // If any connector read throws, the geometric flags are cleared and IsRiser
                // becomes null, not false.
                eligibility.MatchingRoundEnds = false;
                eligibility.OpposedEndDirections = false;
                eligibility.IsRiser = null;
            }
            return eligibility;
        }

        /// <summary>
        /// A null view, or a Scale read that throws, falls back to FreeOffsetReferenceScale.
        /// </summary>
        private static int SafeViewScale(View v) { try { return v?.Scale ?? FreeOffsetReferenceScale; } catch { return FreeOffsetReferenceScale; } }

        /// <summary>
        /// Steps text height by view scale: 24 or less gives 3/32 in, up to 48 gives 1/8 in, up to
        /// the reference scale gives 3/16 in, and above it 1/4 in.
        /// </summary>
        private static double ScaleToTextSizeInches(int scale)
        {
            if (scale <= 24) return 3.0 / 32.0;
            if (scale <= 48) return 4.0 / 32.0;
            if (scale <= FreeOffsetReferenceScale) return 6.0 / 32.0;
            return 8.0 / 32.0;
        }
        /// <summary>
        /// The first digits-separator-digits pair wins, so "3/32" gives 0.09375 and "1-8" gives
        /// 0.125. A zero denominator falls through to the decimal form, for example "0.125".
        /// Anything else gives NaN.
        /// </summary>
        private static double ParseTextSizeInches(string name)
        {
            if (string.IsNullOrEmpty(name)) return double.NaN;
            var frac = Regex.Match(name, @"(\d+)\s*[-/]\s*(\d+)");
            if (frac.Success && int.TryParse(frac.Groups[1].Value, out var n) &&
                int.TryParse(frac.Groups[2].Value, out var d) && d > 0) return (double)n / d;
            var dec = Regex.Match(name, @"(\d+\.\d+)");
            if (dec.Success && double.TryParse(dec.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var f)) return f;
            return double.NaN;
        }

        /// <summary>
        /// Tries the smart anchor first, then the curve midpoint, the location point and the view
        /// bounding box center. Returns null when none gives a point.
        /// </summary>
        private static XYZ GetPartAnchor(Element el, View view)
        {
            try { var smart = GeometryHelper.GetSmartTagAnchorInView(el, view); if (smart != null) return smart; } catch { }
            try
            {
                if (el.Location is LocationCurve lc && lc.Curve != null)
                    return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5;
                if (el.Location is LocationPoint lp) return lp.Point;
                var bb = el.get_BoundingBox(view);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        private static XYZ ApplyFreeOffset(XYZ origin, double dxFt, double dyFt, View view)
        {
            // Offsets grow with view scale relative to the reference scale. For example, dx = 1 ft
            // at twice the reference scale moves 2 ft along the view's right direction.
            var f = (SafeViewScale(view) / (double)FreeOffsetReferenceScale);
            return origin + view.RightDirection * (dxFt * f) + view.UpDirection * (dyFt * f);
        }

        private XYZ ComputeAnchorPosition(Element el, View view, XYZ center,
            FabTagPreset preset, bool isRiser)
        {
            // Free anchors and risers never use the geometric anchors. Other presets try a
            // perpendicular slot first, then a bounding-box side, then the free offset.
            if (string.Equals(preset.Anchor, "Free", StringComparison.OrdinalIgnoreCase) || isRiser)
                return ApplyFreeOffset(center, preset.OffsetX, preset.OffsetY, view);

            var perp = ComputePerpendicularPosition(el, view, center, preset);
            if (perp != null) return perp;

            BoundingBoxXYZ bb3 = null;
            try { bb3 = el.get_BoundingBox(view); } catch { }
            if (bb3 == null || bb3.Min == null || bb3.Max == null)
                return ApplyFreeOffset(center, preset.OffsetX, preset.OffsetY, view);

            // The gap is AnchorOffsetIn converted to feet with a 0.05 ft floor and is not
            // multiplied by view scale. For example, 0.3 in gives 0.025 ft, which is raised to
            // 0.05.
            var gap = Math.Max(0.05, preset.AnchorOffsetIn / 12.0);
            // A box that cannot be projected falls back to the free offset. Otherwise the chosen
            // 2D point is turned back into a model point with AtPlane, using center as the
            // reference.
            var box = ProjectBox(bb3, view);
            if (box == null) return ApplyFreeOffset(center, preset.OffsetX, preset.OffsetY, view);
            var midX = (box.MinX + box.MaxX) * 0.5;
            var midY = (box.MinY + box.MaxY) * 0.5;
            // A null Anchor counts as "above", and any unrecognized name uses the free offset.
            switch ((preset.Anchor ?? "Above").ToLowerInvariant())
            {
                case "above": return AtPlane(new TagLayoutGeometry.Point(midX, box.MaxY + gap), center, view);
                case "below": return AtPlane(new TagLayoutGeometry.Point(midX, box.MinY - gap), center, view);
                case "left": return AtPlane(new TagLayoutGeometry.Point(box.MinX - gap, midY), center, view);
                case "right": return AtPlane(new TagLayoutGeometry.Point(box.MaxX + gap, midY), center, view);
                default: return ApplyFreeOffset(center, preset.OffsetX, preset.OffsetY, view);
            }
        }

        private XYZ ComputePerpendicularPosition(Element el, View view,
            XYZ center, FabTagPreset preset)
        {
            // Only the preferred slot is used here; the other one is dropped.
            return PerpendicularSlots(el, view, center, preset, out var a, out _) ? a : null;
        }

        /// <summary>
        /// Both candidate slots on either side of the run, the one with more free space first.
        /// </summary>
        private bool PerpendicularSlots(Element el, View view, XYZ center,
            FabTagPreset preset, out XYZ preferred, out XYZ other)
        {
            preferred = null; other = null;
            // Missing inputs, no run frame or an unreadable UpDirection all return false with both
            // outputs null.
            if (el == null || view == null || center == null) return false;
            XYZ along;
            if (!TryGetRunFrame(el, view, out _, out along)) return false;

            var scale = SafeViewScale(view);
            // Converts paper inches to model feet as inches × scale / 12. At scale 48, 0.3 in
            // becomes 1.2 ft.
            Func<double, double> paperInToFt = inches => inches * scale / 12.0;

            XYZ viewUp = null;
            try { viewUp = view.UpDirection; } catch { }
            if (viewUp == null) return false;

            var across = HalfAcrossFeet(el);
            var tagHalf = paperInToFt(FallbackTagHPaperIn) * 0.5;

            var startPaper = paperInToFt(LeaderAtPaperIn);
            // The slot distance from center is half the part's across size, plus half the fallback
            // tag height, plus the leader start offset. The tag then sits beyond the part edge on
            // each side along the run frame direction.
            var start = across + tagHalf + startPaper;
            var slot = center + along * start;
            var mirror = center - along * start;
            // Both candidates are scored with the same cap of 0.3 paper inch, so two slots that
            // are both fully clear tie at the cap.
            var scoreSlot = FreeSpaceScore(slot, el, paperInToFt(0.3), view);
            var scoreMirror = FreeSpaceScore(mirror, el, paperInToFt(0.3), view);
            bool pickSlot;
            if (Math.Abs(scoreSlot - scoreMirror) < 1e-9)
            {
                // No room decided it — fall back to the preset's anchor side.
                var anchor = (preset?.Anchor ?? "Above").ToLowerInvariant();
                var chooseTop = anchor == "above" || anchor == "right";
                // The slot side is taken when it points up along the view (dot product ≥ 0) and
                // the preset asks for above or right. It is also taken when it points down and the
                // preset asks for anything else. In all other cases the mirror side is used.
                pickSlot = (along.DotProduct(viewUp) >= 0) == chooseTop;
            }
            else
            {
                // The side with the larger distance to the nearest obstacle wins.
                pickSlot = scoreSlot >= scoreMirror;
            }
            preferred = pickSlot ? slot : mirror;
            other = pickSlot ? mirror : slot;
            return true;
        }

        /// <summary>
        /// In a plan view, moves a riser tag's head out of the riser's footprint along the
        /// center-to-nominal direction, by at most one paper inch.
        /// </summary>
        private XYZ ClearOfEndOnRiser(Element el, View view, XYZ center,
            XYZ nominal, RunLog log, TagLayoutGeometry.Box measuredHead = null)
        {
            try
            {
                // Plan only.
                if (!(view is ViewPlan) || center == null || nominal == null)
                    return nominal;
                if (!(el is FabricationPart || el is MEPCurve) || !IsRiserElement(el)
                    || !TryGetStraightAxis(el, out var pa, out var pb))
                    return nominal;
                var axis = pb - pa;
                var axisLen = axis.GetLength();
                // Only near-vertical straight runs are handled. If the in-plane length is more
                // than half the axis length, for example 0.6 for axis (0.6, 0, 0.8), the run is
                // treated as not a riser here.
                if (axisLen < 1e-6 || DirectionInPlane(axis, view).Length / axisLen > 0.5) return nominal;

                TagLayoutGeometry.Box footprint = null;
                FabTagPlacementService.Obstacle hostObst;
                // Prefers the cached obstacle bounds for this host and falls back to the projected
                // view bounding box.
                if (_obstacleById != null && _obstacleById.TryGetValue(el.Id.Value, out hostObst))
                    footprint = hostObst.Geometry?.Bounds;
                if (footprint == null)
                    footprint = ProjectBox(el.get_BoundingBox(view), view);
                if (footprint == null || !footprint.Valid) return nominal;

                // Feet per paper inch, so scale 48 gives 4 ft. This value also caps how far the
                // head may move.
                var viewScale = SafeViewScale(view) / 12.0;

                var c = ToPlane(center, view);
                var n = ToPlane(nominal, view);
                // Uses the measured head box when it is valid, otherwise an estimate built around
                // the nominal point.
                var head = measuredHead != null && measuredHead.Valid
                    ? measuredHead : FallbackHeadBox(n, viewScale);
                // A sixteenth of a paper inch on each side of the head.
                var margin = viewScale / 16.0;
                // lo, hi, vLo and vHi are the head's edges relative to the nominal point, widened
                // by the margin. At scale 48 the margin is 0.25 ft.
                var lo = head.MinX - n.X - margin; var hi = head.MaxX - n.X + margin;
                var vLo = head.MinY - n.Y - margin; var vHi = head.MaxY - n.Y + margin;

                // If the widened head already misses the footprint on any side, the head is not
                // moved.
                if (n.X + lo >= footprint.MaxX || n.X + hi <= footprint.MinX
                    || n.Y + vLo >= footprint.MaxY || n.Y + vHi <= footprint.MinY)
                    return nominal;

                var dir = n - c;
                var dirLen = dir.Length;
                // When nominal coincides with center, the direction defaults to plan +Y.
                dir = dirLen > 1e-9 ? dir * (1.0 / dirLen) : new TagLayoutGeometry.Point(0, 1);

                // For each axis the direction moves along, this solves for the distance from c at
                // which the head's trailing edge reaches the far footprint edge, and keeps the
                // smallest. For example, c.X = 0, dir = (1, 0), MaxX = 0.5 and lo = -0.2 give 0.7.
                var travel = double.PositiveInfinity;
                if (dir.X > 1e-9) travel = Math.Min(travel, (footprint.MaxX - lo - c.X) / dir.X);
                if (dir.X < -1e-9) travel = Math.Min(travel, (footprint.MinX - hi - c.X) / dir.X);
                if (dir.Y > 1e-9) travel = Math.Min(travel, (footprint.MaxY - vLo - c.Y) / dir.Y);
                if (dir.Y < -1e-9) travel = Math.Min(travel, (footprint.MinY - vHi - c.Y) / dir.Y);
                // Rejects the move when no axis applies, when nominal is already at least that far
                // out, or when the clearing distance is more than one paper inch.
                if (double.IsInfinity(travel) || double.IsNaN(travel) || travel <= dirLen || travel > viewScale)
                    return nominal;

                // Logs the extra travel in paper inches.
                log?.Line($"riser host={el.Id.Value}: tag start moved {(travel - dirLen) / viewScale:0.000} in clear of the riser outline");
                return AtPlane(c + dir * travel, nominal, view);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return nominal; }
        }

        /// <summary>
        /// Moves unpinned, leaderless riser tags in a plan view clear of their host's footprint
        /// and regenerates once if any tag moved.
        /// </summary>
        internal void ClearNewEndOnRiserTags(IList<IndependentTag> tags, View view)
        {
            // Only plan views with at least one tag are processed.
            if (!(view is ViewPlan) || tags == null || tags.Count == 0) return;

            var hosts = new Dictionary<long, Element>();
            foreach (var t in tags)
            {
                // Pinned tags and tags with leaders are left alone. So are tags with more than one
                // tagged reference or with a linked reference.
                if (t == null || t.HasLeader || t.Pinned) continue;
                var ids = t.GetTaggedElementIds().ToList();
                if (ids.Count != 1 || (ids[0].LinkInstanceId != null && ids[0].LinkInstanceId != ElementId.InvalidElementId)) continue;
                if (!(_doc.GetElement(ids[0].HostElementId) is FabricationPart || _doc.GetElement(ids[0].HostElementId) is MEPCurve)) continue;
                if (!IsRiserElement(_doc.GetElement(ids[0].HostElementId))) continue;
                // Maps each tag id to its single host, which must be a riser fabrication part or
                // MEP curve.
                hosts[t.Id.Value] = _doc.GetElement(ids[0].HostElementId);
            }
            if (hosts.Count == 0) return;

            var candidates = tags.Where(t => hosts.ContainsKey(t.Id.Value)).ToList();
            // All head boxes are measured in one pass before any tag is moved.
            var measured = CaptureHeadBoxes(candidates, view);

            bool movedAny = false;
            foreach (var t in candidates)
            {
                var host = hosts[t.Id.Value];
                var nominal = GeometryHelper.GetSmartTagAnchorInView(host, view);
                measured.TryGetValue(t.Id.Value, out var head);
                // The host's smart anchor is passed as the center and the tag's current head
                // position as the nominal point; no log is passed.
                var fixedPos = ClearOfEndOnRiser(host, view, nominal, t.TagHeadPosition, null, head);
                // Writes the position only when it moved more than 1e-8 ft, but stamps every
                // candidate either way.
                if (fixedPos.DistanceTo(t.TagHeadPosition) > 1e-8) { t.TagHeadPosition = fixedPos; movedAny = true; }
                WritePlacementStamp(t, t.TagHeadPosition, fixedPos, nominal);
            }
            // A single regeneration covers all the moves.
            if (movedAny) _doc.Regenerate();
        }

        /// <summary>
        /// Half the across-size (feet) of the part: the largest round end radius, or half the larger
        /// side of a non-round end, then the width/diameter parameter; 1/24 ft when none is known.
        /// </summary>
        private double HalfAcrossFeet(Element el)
        {
            // Keeps the largest across value over the End connectors: the radius for round ends,
            // and half the larger of width or height otherwise. A connector that throws is
            // skipped.
            double roundRadius = 0.0;
            try
            {
                if (el is FabricationPart part && part.ConnectorManager != null)
                {
                    foreach (Connector c in part.ConnectorManager.Connectors)
                    {
                        try
                        {
                            if (c.ConnectorType != ConnectorType.End) continue;
                            if (c.Shape == ConnectorProfileType.Round && c.Radius > roundRadius)
                                roundRadius = c.Radius;
                            else if (c.Shape != ConnectorProfileType.Round)
                                roundRadius = Math.Max(roundRadius, Math.Max(c.Width, c.Height) * 0.5);
                        }
                        catch { }
                    }
                }
                // Used only when no connector gave a size. The fabrication width parameter is
                // tried before the pipe diameter, and the value is halved.
                if (roundRadius <= 0)
                {
                    var p = el.get_Parameter(BuiltInParameter.FABRICATION_PART_WIDTH)
                            ?? el.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    if (p != null) roundRadius = p.AsDouble() * 0.5;
                }
            }
            catch { }
            if (roundRadius > 0) return roundRadius;
            // 1/24 ft is half an inch.
            return 1.0 / 24.0;
        }

        /// <summary>
        /// Distance from <paramref name="pos"/> to the nearest placement obstacle other than
        /// <paramref name="self"/>, capped at <paramref name="cap"/>.
        /// </summary>
        private double FreeSpaceScore(XYZ pos, Element self, double cap, View view)
        {
            // A null position or no obstacle list counts as fully clear and returns the cap.
            if (pos == null || _placementObstacles == null) return cap;
            long selfId = 0;
            try { selfId = self.Id.Value; } catch { }
            double best = cap;
            var p = ToPlane(pos, view);
            foreach (var o in _placementObstacles)
            {
                if (o.ElementIdValue == selfId) continue;
                // The gap outside each obstacle's box is the larger of the x and y gaps, clamped
                // at zero. For example, a point at (3, 0) against a box centered at (0, 0) with
                // half sizes of 1 gives max(2, -1) = 2.
                double dx = Math.Abs(p.X - o.CenterX) - o.HalfW;
                double dy = Math.Abs(p.Y - o.CenterY) - o.HalfH;
                double d = Math.Max(0, Math.Max(dx, dy));
                if (d < best) best = d;
                // Stops early once the point touches or lies inside some obstacle.
                if (best <= 0) return 0.0;
            }
            return best;
        }

        internal string EligibilityWarning { get; private set; }

        internal List<ElementId> ComputeTagTargets(
            IList<ElementId> partIds,
            FabTagPreset preset, out int skippedRun, out int filteredOut, View view = null)
        {
            // Resets the outputs and the per-run notes and warning before any early return.
            skippedRun = 0; filteredOut = 0;
            _assemblyNotes = new List<string>();
            EligibilityWarning = null;
            if (partIds == null || preset == null) return new List<ElementId>();
            FamilySymbol riserSymbol;
            string riserWarning;
            // The riser symbol is resolved against the given view or, if none, the active view.
            // Its warning stands unless replaced below.
            riserSymbol = ResolveExplicitRiserSymbol(preset, view ?? _doc.ActiveView, out riserWarning);
            EligibilityWarning = riserWarning;
            var partsSet = new SortedDictionary<long, FabricationPart>();
            var distinctPartIds = new HashSet<long>();
            int eligibilityConfusions = 0;
            foreach (var partId in partIds)
            {
                // Null, invalid and repeated ids are skipped without being counted.
                if (partId == null || partId == ElementId.InvalidElementId || !distinctPartIds.Add(partId.Value)) continue;
                var part = _doc.GetElement(partId) as FabricationPart;
                // Parts rejected by trade, service or endcap checks, and later by CanReceiveTag,
                // are counted in filteredOut.
                if (part == null || !TradeAllows(part, preset.Trade)
                    || !FabTagSelectionPlanner.ServiceMatches(preset.Service, ReadServiceId(part))
                    || IsEndcap(part)) { filteredOut++; continue; }
                // Counts risers whose fabrication category does not fit the explicit riser tag. A
                // nonzero count replaces the resolution warning.
                if (riserSymbol != null && IsRiserElement(part) && !CompatibleRiserTag(part, riserSymbol)) eligibilityConfusions++;
                if (!CanReceiveTag(part, preset, riserSymbol)) { filteredOut++; continue; }
                // A SortedDictionary keyed by id value keeps the downstream order ascending.
                partsSet[partId.Value] = part;
            }
            if (eligibilityConfusions > 0)
                EligibilityWarning = $"{eligibilityConfusions} riser(s) skipped: the selected riser tag family does not match their fabrication category.";
            if (partsSet.Count == 0) return new List<ElementId>();
            var selected = partsSet.Keys.Select(id => new ElementId(id)).ToList();
            // Rules are evaluated only when change-only tagging is off and at least one change
            // rule is enabled.
            var evaluateRules = !preset.TagOnChangeOnly && (preset.TagAtElevationChanges
                || preset.TagAtSizeChanges || preset.TagAtDirectionChanges || preset.TagTransitions);
            HashSet<long> ruleFlags = null;
            var eligibleByRules = evaluateRules ? ComputeEligibleByRules(selected, preset, out ruleFlags) : null;
            // In change-only mode with any pipe present, transit fittings are added to the
            // snapshot. Only the originally accepted ids stay taggable through CanTag.
            var pipeAuto = preset.TagOnChangeOnly && partsSet.Values.Any(IsFabricationPipe);
            var partsForSelection = pipeAuto ? IncludePlumbingTransit(partsSet) : partsSet;
            var toTag = FabTagSelectionPlanner.Select(
                SnapshotSelection(partsForSelection, new HashSet<long>(partsSet.Keys), pipeAuto, preset, riserSymbol),
                preset.TagOnChangeOnly, Math.Max(0, preset.TagEveryN), evaluateRules, eligibleByRules, ruleFlags,
                preset.RetagAfterFeet, preset.DedupePerRun);
            // Parts accepted but not chosen count as skippedRun in change-only or pure per-run
            // dedupe mode, and as filteredOut otherwise. In this test && binds tighter than ||.
            var dropped = partsSet.Count - toTag.Count;
            if (preset.TagOnChangeOnly || !evaluateRules && preset.TagEveryN < 1 && preset.DedupePerRun)
                skippedRun = dropped;
            else
                filteredOut += dropped;
            return toTag.Select(id => new ElementId(id)).ToList();
        }

        private static int? ReadServiceId(FabricationPart part)
        {
            // A ServiceId read that throws yields null for the service match.
            try { return part.ServiceId; } catch { return null; }
        }

        private List<FabTagSelectionPlanner.Part> SnapshotSelection(
            SortedDictionary<long, FabricationPart> selected,
            HashSet<long> taggableIds,
            bool pipeAuto,
            FabTagPreset preset,
            FamilySymbol riserSymbol)
        {
            // Neighbor sets are kept per part so the link pass can check that a connection is
            // mutual.
            var parts = new Dictionary<long, FabTagSelectionPlanner.Part>();
            var physical = new Dictionary<long, HashSet<long>>();
            foreach (var item in selected)
            {
                var fitting = item.Value;
                var centroid = CentroidOf(fitting.Id);
                var adjacent = PhysicalTagNeighbors(fitting);
                physical[item.Key] = adjacent;
                var length = TryGetLengthSafe(fitting.Id);
                var part = new FabTagSelectionPlanner.Part
                {
                    Id = item.Key,
                    Callout = SelectionCallout(fitting, pipeAuto && IsFabricationPipe(fitting)),
                    CanTag = taggableIds.Contains(item.Key),
                    PipeEligibility = IsFabricationPipe(fitting) ? ReadPipeEligibility(fitting) : null,
                    RiserTagEnabled = preset.RiserUpDownTag,
                    RiserTagReady = CompatibleRiserTag(fitting, riserSymbol),
                    Branch = adjacent.Count > 2 || GetConnectorsSafe(fitting).Count > 2,
                    ReadableStraight = IsPlainStraight(fitting) && !IsRiserElement(fitting),
                    Length = FabTagSelectionPlanner.Finite(length) && length > 0 ? length : 0,
                    HasPosition = centroid != null,
                    X = centroid?.X ?? 0,
                    Y = centroid?.Y ?? 0,
                    Z = centroid?.Z ?? 0,
                };
                parts.Add(item.Key, part);
            }

            // Links only between mutually connected selected parts, weighted by centroid distance.
            foreach (var part in parts)
            {
                foreach (var neighbor in physical[part.Key])
                {
                    FabTagSelectionPlanner.Part other;
                    // A link is made only when the neighbor is also in the snapshot and lists this
                    // part back.
                    if (!parts.TryGetValue(neighbor, out other) || !physical[neighbor].Contains(part.Key)) continue;
                    // The distance stays NaN when either part has no centroid and is handed to
                    // VerifiedJointTravel as is.
                    double distance = double.NaN;
                    if (part.Value.HasPosition && other.HasPosition)
                    {
                        var dx = part.Value.X - other.X;
                        var dy = part.Value.Y - other.Y;
                        var dz = part.Value.Z - other.Z;
                        distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    }
                    part.Value.Links[neighbor] = FabTagSelectionPlanner.VerifiedJointTravel(part.Value.Length, other.Length, distance);
                }
            }
            // Sorted by id so the planner always gets the same order.
            return parts.Values.OrderBy(part => part.Id).ToList();
        }

        private SortedDictionary<long, FabricationPart> IncludePlumbingTransit(
            SortedDictionary<long, FabricationPart> selected)
        {
            // Keeps the picked parts and adds plumbing transit fittings reached through
            // two-connector parts that share the same callout.
            var plumbing = new SortedDictionary<long, FabricationPart>(selected);
            // A breadth-first walk seeded with every selected part.
            var frontier = new Queue<FabricationPart>(selected.Values);
            var queued = new HashSet<long>();
            int additions = 0;
            while (frontier.Count > 0)
            {
                var part = frontier.Dequeue();
                var connections = GetConnectorsSafe(part);
                var adjacent = PhysicalTagNeighbors(part);
                // The walk passes only through parts with exactly two connectors and no more than
                // two neighbors.
                if (connections.Count != 2 || adjacent.Count > 2) continue;
                string callout = SelectionCallout(part, true);
                foreach (var number in adjacent.OrderBy(value => value))
                {
                    // Skips ids already included or already recorded as boundaries.
                    if (plumbing.ContainsKey(number) || queued.Contains(number)) continue;
                    var neighbor = _doc.GetElement(new ElementId(number)) as FabricationPart;
                    if (!IsPlumbingTransitFitting(neighbor))
                    {
                        // Anything that is not a transit fitting is a boundary.
                        queued.Add(number); continue;
                    }
                    if (!String.Equals(callout, SelectionCallout(neighbor, true), StringComparison.Ordinal)) continue;
                    // Going over MaxPlumbingTransitParts throws, which ends the whole target
                    // computation.
                    if (++additions > MaxPlumbingTransitParts)
                        throw new InvalidOperationException("Plumbing Auto reached its 10,000-fitting topology limit. Select a smaller area; no tags were changed.");
                    // Each added fitting is queued so the walk continues through it.
                    plumbing.Add(number, neighbor); frontier.Enqueue(neighbor);
                }
            }
            return plumbing;
        }
    }
}
