/*
 * Re-places existing tag heads in a view and sets tag line colors. RepairExistingTags and
 * ArrangeExistingTags both route into RepairTagHeads, which works inside the caller's open
 * transaction. It first loads obstacles, head boxes and leader segments into shared instance
 * fields, then sorts every tag in the view into locked or pending. Locked tags are counted by
 * reason, and their head boxes are kept as fixed obstacles. When arranging, pending tags are
 * planned together by PlanArrangement; each is then finalized one at a time, and each box returned
 * is added as an obstacle for later tags. ApplyColor is separate and opens its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Services;

public sealed partial class FabTagPlacementService
{
    /// <summary>
    /// Uses the offset between a fabrication part's two end connectors, or else the end-to-end
    /// vector of a location curve. A connector read failure or any other connector count falls
    /// through to the curve test, and a null element returns false.
    /// </summary>
    private static bool IsRiserElement(Element? el)
    {
        if (el is FabricationPart part)
        {
            try
            {
                var connectors = part.ConnectorManager.Connectors.Cast<Connector>()
                    .Where(c => c.ConnectorType == ConnectorType.End).ToList();
                if (connectors.Count == 2)
                {
                    var delta = connectors[1].Origin - connectors[0].Origin;
                    // The classifier's nullable answer counts as a riser only when it is true; a
                    // null result is treated as not a riser.
                    return FabTagSelectionPlanner.ClassifyRiser(delta.X, delta.Y, delta.Z) == true;
                }
            }
            catch { }
        }
        try
        {
            if (el?.Location is LocationCurve curve && curve.Curve != null)
            {
                var endpoints0 = curve.Curve.GetEndPoint(0);
                var delta = curve.Curve.GetEndPoint(1) - endpoints0;
                return FabTagSelectionPlanner.ClassifyRiser(delta.X, delta.Y, delta.Z) == true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Paint selected FentaRel tags one color in this view: each tag's override
    /// gets a projection line color.
    /// </summary>
    public static void ApplyColor(Document doc, View view, IList<ElementId> tagIds, string hex)
    {
        // Returns without opening a transaction when there is no color or no tag id.
        if (string.IsNullOrEmpty(hex) || tagIds == null || tagIds.Count == 0) return;
        // A malformed color string is ignored silently, and no transaction is started.
        if (!TryParseHex(hex, out var r, out var g, out var b)) return;
        var color = new Color(r, g, b);
        using var t = new Transaction(doc, "FentaRel — Tag Color");
        if (t.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Could not start tag color changes.");
        foreach (var id in tagIds)
        {
            // A failure on one id is swallowed so the other tags still get their color, and the
            // successful overrides are committed.
            try
            {
                // Starting from the view's existing overrides keeps their other settings; only the
                // projection line color is replaced.
                var overrides = view.GetElementOverrides(id) ?? new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(color);
                view.SetElementOverrides(id, overrides);
            }
            catch { }
        }
        if (t.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit did not commit tag color changes.");
    }

    /// <summary>
    /// Example: "#FF8000" trims to "FF8000" and yields r=255, g=128, b=0. TrimStart removes every
    /// leading '#'. Any length other than 6 fails, and a non-hex pair makes Convert.ToByte throw,
    /// which returns false, possibly after setting earlier channels.
    /// </summary>
    private static bool TryParseHex(string hex, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (string.IsNullOrEmpty(hex)) return false;
        string h = hex.TrimStart('#');
        if (h.Length != 6) return false;
        try
        {
            r = Convert.ToByte(h.Substring(0, 2), 16);
            g = Convert.ToByte(h.Substring(2, 2), 16);
            b = Convert.ToByte(h.Substring(4, 2), 16);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// initialPlacement becomes preserveNominal, so heads start from their nominal stamps, and no
    /// arrangement pass runs.
    /// </summary>
    public Result RepairExistingTags(View view,
        System.Collections.Generic.ICollection<ElementId>? selectedTagIds = null,
        bool? addLeaders = null,
        bool initialPlacement = false)
        => RepairTagHeads(view, selectedTagIds, addLeaders, initialPlacement);

    /// <summary>
    /// Arranging keeps each tag's current leader state and plans all movable tags jointly.
    /// </summary>
    public Result ArrangeExistingTags(View view, ICollection<ElementId>? selectedTagIds = null)
        => RepairTagHeads(view, selectedTagIds, addLeaders: null, preserveNominal: false,
            arrange: true);

    private Result RepairTagHeads(View view,
        System.Collections.Generic.ICollection<ElementId>? selectedTagIds,
        bool? addLeaders, bool preserveNominal, bool arrange = false)
    {
        // Because it runs in the caller's transaction, a read-only document throws before anything
        // is collected.
        if (!_doc.IsModifiable) throw new InvalidOperationException("Tag repair requires the caller's open transaction.");
        var result = new Result();
        string rejected = ViewRejectReason(view);
        // A rejected view returns only a warning, and nothing is changed.
        if (rejected != null) { result.Warning = rejected; return result; }

        // Sorting by id keeps locking, logging and the later tiebreaks deterministic from run to
        // run.
        var allTags = new FilteredElementCollector(_doc, view.Id)
            .OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Where(t => t.IsValidObject).OrderBy(t => t.Id.Value).ToList();
        var allIds = new HashSet<long>(allTags.Select(t => t.Id.Value));
        // Selected ids that are not tags in this view are dropped.
        var selected = new HashSet<long>((selectedTagIds ?? new System.Collections.Generic.List<ElementId>())
            .Where(id => id != null && allIds.Contains(id.Value))
            .Select(id => id.Value));
        bool hasExplicitSelection = selected.Count > 0;
        // A non-empty selection that holds no tag from this view stops the arrangement, instead of
        // falling back to arranging every unchanged tag.
        if (arrange && selectedTagIds != null && selectedTagIds.Count > 0 && !hasExplicitSelection)
        {
            result.Warning = "Select the tags to arrange, or clear the selection to arrange unchanged FentaRel tags.";
            return result;
        }

        // FinalizeTag and PlanArrangement read these fields, so they must be filled first.
        // ToDictionary throws if two obstacles share an id value.
        _placementObstacles = CollectMepObstacles(view);
        _obstacleById = _placementObstacles.ToDictionary(o => o.ElementIdValue);
        _headBoxes = CaptureHeadBoxes(allTags, view);
        _leaderSegments = ReadLeaderSegments(allTags, view, null);
        var arrangementFixedBoxes = new List<TagLayoutGeometry.Box>();
        if (arrange)
            arrangementFixedBoxes.AddRange(CollectTextNoteBoxes(view));
        var pending = new List<PendingTag>();
        var log = new RunLog();
        // Example: a view scale of 48 gives 4.0.
        double paperFeet = SafeViewScale(view) / 12.0d;
        foreach (var tag in allTags)
        {
            bool selectionRequested = selected.Contains(tag.Id.Value);
            bool hasTagBehavior = false, multiReference = false, materialTag = false;
            // Each API probe is guarded on its own. A throwing HasTagBehavior leaves false, which
            // locks the tag as "not in tag mode".
            try { hasTagBehavior = tag.HasTagBehavior(); } catch { }
            try { multiReference = tag.MultiReferenceAnnotationId != null
                && tag.MultiReferenceAnnotationId != ElementId.InvalidElementId; } catch { }
            try { materialTag = tag.IsMaterialTag; } catch { }
            // Reasons are tested in this order, and the first match wins. Material tags take part
            // only when explicitly selected.
            string? lockReason = tag.Pinned ? "pinned"
                : multiReference ? "part of a multi-reference annotation"
                : !hasTagBehavior ? "not in tag mode"
                : hasExplicitSelection && !selectionRequested ? "not selected"
                : materialTag && !selectionRequested ? "material tag, select it to arrange it" : null;
            Element? anchorElement = null;
            Reference? reference = null;
            if (lockReason == null)
            {
                try
                {
                    var taggedIds = tag.GetTaggedElementIds().ToList();
                    // Only tags of exactly one element in this document go ahead. Without a valid
                    // host id the anchor stays null, and the tag is locked below.
                    if (taggedIds.Count != 1) lockReason = "tags more than one element";
                    else if (taggedIds[0].LinkInstanceId != null
                        && taggedIds[0].LinkInstanceId != ElementId.InvalidElementId) lockReason = "tags an element in a linked model";
                    else if (taggedIds[0].HostElementId != null
                        && taggedIds[0].HostElementId != ElementId.InvalidElementId)
                    {
                        anchorElement = _doc.GetElement(taggedIds[0].HostElementId);
                        var references = tag.GetTaggedReferences().ToList();
                        // The reference is kept only when the single tagged reference points at
                        // the same host element.
                        if (anchorElement != null && references.Count == 1 && references[0].ElementId?.Value == anchorElement.Id.Value)
                            reference = references[0];
                    }
                }
                catch { }
            }
            var anchor = anchorElement is null ? null : GetPartAnchor(anchorElement, view);
            if (lockReason == null && (reference is null || anchor is null))
                lockReason = "its tagged part or reference could not be read";
            var motion = TagArrangeLayout.StampMotion.Unchanged;
            var applyMove = new TagLayoutGeometry.Point(0.0d, 0.0d);
            // Explicitly selected tags skip the stamp test, so they are arranged even after a hand
            // move.
            if (lockReason == null && !hasExplicitSelection)
            {
                var placedHead = ReadPlacementStamp(tag);
                var stamp = ReadStampValues(tag);
                // A stamp shorter than 6 values is accepted only when the view directions let the
                // legacy stamp be verified.
                if (placedHead is null || (stamp.Length < 6
                    && !TagLayoutGeometry.CanVerifyLegacyStamp(view.RightDirection.Z, view.UpDirection.Z)))
                    lockReason = "no FentaRel placement stamp";
                else
                {
                    var placedAnchor = ReadAnchorStamp(tag);
                    // This is the anchor's displacement since stamping, measured in the view
                    // plane; it is null when there is no anchor stamp.
                    TagLayoutGeometry.Point? stampedMove = placedAnchor is null ? null
                        : ToPlane(anchor!, view) - ToPlane(placedAnchor, view);
                    // The head's displacement is compared with the anchor's within a paper-scaled
                    // tolerance. Moved locks the tag, Carried and LeftBehind shift it by the
                    // anchor's move, and Unchanged leaves it in place.
                    motion = TagArrangeLayout.ClassifyStampMotion(
                        ToPlane(tag.TagHeadPosition, view) - ToPlane(placedHead, view),
                        stampedMove, paperFeet);
                    if (motion == TagArrangeLayout.StampMotion.Moved) lockReason = "moved by hand since FentaRel placed it";
                    else if (motion != TagArrangeLayout.StampMotion.Unchanged) applyMove = stampedMove!.Value;
                }
            }
            bool initialRiserPreference = false;
            // The preference map is read only when preserveNominal is set; the short-circuit keeps
            // it from being touched otherwise.
            bool hasInitialRiserPreference = preserveNominal
                && _initialRiserPreferences!.TryGetValue(tag.Id.Value, out initialRiserPreference);
            // A leaderless riser tag stays put unless a riser preference was recorded for it.
            if (lockReason == null && !hasInitialRiserPreference && IsRiserElement(anchorElement) && !tag.HasLeader)
                lockReason = "leaderless tag on a riser";
            if (lockReason != null)
            {
                result.LockedTags++;
                result.LockedReasons.TryGetValue(lockReason, out int c);
                result.LockedReasons[lockReason] = c + 1;
                // Only these three kinds of reason get a line per tag; the rest appear only in the
                // totals.
                if (multiReference || !hasTagBehavior || materialTag)
                    log.Line($"locked tag {tag.Id.Value}: {lockReason}");
                // Locked heads, and the dimension boxes of multi-reference tags, become fixed
                // obstacles for the tags that move.
                if (_headBoxes.TryGetValue(tag.Id.Value, out var header)) arrangementFixedBoxes.Add(header);
                if (multiReference && MultiReferenceDimensionBox(tag, view) is { } dimensionBox)
                    arrangementFixedBoxes.Add(dimensionBox);
                continue;
            }
            if (motion == TagArrangeLayout.StampMotion.Carried) result.CarriedByPart++;
            if (motion == TagArrangeLayout.StampMotion.LeftBehind) result.LeftBehind++;
            bool preferCurrentRiser = !preserveNominal;
            var currentHead = tag.TagHeadPosition;
            // When preserving, the nominal comes from the stamp, or the current head if there is
            // no stamp; otherwise it is the current head.
            var nominal = preserveNominal ? (ReadNominalStamp(tag) ?? currentHead) : currentHead;
            // A moved anchor carries the nominal by the same vector.
            if (applyMove.Length > 0.0d && (!preferCurrentRiser || motion == TagArrangeLayout.StampMotion.LeftBehind))
                nominal = AtPlane(ToPlane(nominal, view) + applyMove, nominal, view);
            LeaderEndCondition? previousEndCondition = null;
            if (tag.HasLeader)
            {
                try { previousEndCondition = tag.LeaderEndCondition; }
                catch { }
            }
            bool mustReadLeaderEnd = preferCurrentRiser && tag.HasLeader;
            bool keepLeaderEnd = mustReadLeaderEnd
                || previousEndCondition == LeaderEndCondition.Attached
                || materialTag;
            XYZ? keptLeaderEnd = null;
            // An attached end follows the tagged element, so only a free end's position is read
            // and kept.
            if (keepLeaderEnd && tag.HasLeader
                && previousEndCondition != LeaderEndCondition.Attached)
            {
                try { keptLeaderEnd = tag.GetLeaderEnd(reference); }
                catch { }
            }
            XYZ? originalElbow = null;
            LeaderEndCondition? originalEnd = previousEndCondition;
            // For existing leadered tags, the elbow and free end must be restorable. A read
            // failure locks the tag, while a regeneration failure is rethrown to the caller.
            if (preferCurrentRiser && tag.HasLeader)
            {
                try
                {
                    if (tag.HasLeaderElbow(reference))
                        originalElbow = tag.GetLeaderElbow(reference);
                    if (previousEndCondition != LeaderEndCondition.Attached && keptLeaderEnd == null)
                        throw new InvalidOperationException("The existing leader end could not be read.");
                }
                catch (RegenerationFailedException) { throw; }
                catch
                {
                    // This lock is counted like the ones above but not logged per tag, and its
                    // head box still becomes an obstacle.
                    result.LockedTags++;
                    result.LockedReasons.TryGetValue("its existing leader could not be read", out int c);
                    result.LockedReasons["its existing leader could not be read"] = c + 1;
                    if (_headBoxes.TryGetValue(tag.Id.Value, out var leaderErrorBox))
                        arrangementFixedBoxes.Add(leaderErrorBox);
                    continue;
                }
            }
            // AllowLeader keeps a material tag's current leader state; other tags take addLeaders
            // when it is given, or else keep their own.
            pending.Add(new PendingTag
            {
                Tag = tag,
                Host = anchorElement!,
                HostId = anchorElement!.Id.Value,
                Center = anchor!,
                Nominal = nominal,
                TaggedRef = reference!,
                FreeAnchor = !preferCurrentRiser,
                WantLeader = tag.HasLeader,
                AllowLeader = materialTag
                    ? tag.HasLeader
                    : addLeaders ?? tag.HasLeader,
                IsRiser = hasInitialRiserPreference && initialRiserPreference,
                Existing = preferCurrentRiser,
                OriginalHead = currentHead,
                OriginalElbow = originalElbow,
                OriginalEnd = originalEnd,
                KeepLeaderEnd = keepLeaderEnd,
                KeptLeaderEnd = keptLeaderEnd,
            });
        }
        // Example: "locked 5: 3 pinned, 2 not selected", with the most frequent reason first.
        if (result.LockedTags > 0)
            log.Line($"locked {result.LockedTags}: " + string.Join(", ",
                result.LockedReasons.OrderByDescending(r => r.Value).Select(r => $"{r.Value} {r.Key}")));
        if (result.CarriedByPart > 0 || result.LeftBehind > 0)
            log.Line($"re-arranged after a part move: {result.CarriedByPart} moved with their part, {result.LeftBehind} left behind by their part");
        // The cap is checked after classification but before any head moves, so an oversized batch
        // leaves the view untouched.
        if (arrange && pending.Count > 200)
        {
            result.Warning = "Select at most 200 tags for one arrangement. No tags were changed.";
            return result;
        }
        var movingIds = new HashSet<long>(pending.Select(p => p.Tag.Id.Value));
        // Drawn leaders are obstacles, except those of the tags being moved.
        _leaderSegments!.RemoveAll(segment => movingIds.Contains(segment.OwnerId));
        // Every pending item receives its Arranged choice here, before the finalize loop reads it.
        if (arrange) PlanArrangement(pending, view, arrangementFixedBoxes);
        // Tags are finalized by plane Y, then X, then id, so the order of obstacle accumulation is
        // repeatable.
        foreach (var item in pending.OrderBy(p => ToPlane(p.Nominal, view).Y)
            .ThenBy(p => ToPlane(p.Nominal, view).X).ThenBy(p => p.Tag.Id.Value))
        {
            var before = item.Tag.TagHeadPosition;
            TagLayoutGeometry.Box? fixedBox = FinalizeTag(item, view, null, arrangementFixedBoxes,
                log, out bool unresolved);
            if (fixedBox != null) arrangementFixedBoxes.Add(fixedBox);
            // A tag counts as nudged only if its head moved more than 1e-8 in the view plane.
            if ((ToPlane(before, view) - ToPlane(item.Tag.TagHeadPosition, view)).Length > 1e-8d)
                result.Nudged++;
            if (unresolved) result.UnresolvedTagIds.Add(item.Tag.Id);
        }
        // Verification runs only after every pending tag has been finalized.
        if (arrange && pending.Count > 0) VerifyArrangement(pending, allTags, view, result);
        result.UnresolvedTags = result.UnresolvedTagIds.Count;
        if (result.UnresolvedTags > 0)
            result.Warning = $"{result.UnresolvedTags} tag(s) still need review within the bounded layout.";
        // Log lines are written out only at the end of a completed run; the early returns above
        // skip the flush.
        log.Flush();
        return result;
    }

    /// <summary>
    /// Hidden notes are skipped. A regeneration failure is rethrown, but any other read failure
    /// only drops that note.
    /// </summary>
    private List<TagLayoutGeometry.Box> CollectTextNoteBoxes(View view)
    {
        var boxes = new List<TagLayoutGeometry.Box>();
        foreach (TextNote text in new FilteredElementCollector(_doc, view.Id)
            .OfClass(typeof(TextNote)).Cast<TextNote>())
        {
            try
            {
                if (text.IsHidden(view)) continue;
                var projected = ProjectBox(text.get_BoundingBox(view), view);
                if (projected != null) boxes.Add(projected);
            }
            catch (RegenerationFailedException) { throw; }
            catch { /* This cosmetic obstacle is skipped only after a read failure. */ }
        }
        return boxes;
    }

    /// <summary>
    /// Builds one layout item per pending tag, solves them all together against the fixed boxes,
    /// leader segments and MEP obstacles, and stores each tag's choice on its entry.
    /// </summary>
    private void PlanArrangement(List<PendingTag> pending, View view,
        List<TagLayoutGeometry.Box> fixedBoxes)
    {
        double paperFeet = SafeViewScale(view) / 12.0d;
        var items = new List<TagArrangeLayout.Item>();
        foreach (var x in pending)
        {
            var head = ToPlane(x.Tag.TagHeadPosition, view);
            if (!_headBoxes!.TryGetValue(x.Tag.Id.Value, out var bounds))
                bounds = FallbackHeadBox(head, paperFeet);
            if (!TryGetRunFrame(x.Host, view, out var along, out var up))
                along = view.RightDirection;
            // Example: at paperFeet 4.0, a leader-capable non-riser tag may travel 0.75 × 4.0 =
            // 3.0 feet; others get the maximum search reach.
            x.ArrangeReach = (x.AllowLeader && !x.IsRiser ? 0.75d : MaxSearchPaperIn) * paperFeet;
            var item = LeaderItem(x, view);
            item.Head = head;
            item.Preferred = ToPlane(x.Nominal, view);
            item.Bounds = bounds;
            item.Along = DirectionInPlane(along, view);
            item.ExemptHostIds = TextObstacleExclusions(x, view);
            item.KeepHostClear = x.Existing;
            // Existing tags measure their reach from the nominal point; other tags pass no reach
            // origin.
            item.ReachOrigin = x.Existing ? ToPlane(x.Nominal, view) : null;
            item.Reach = x.ArrangeReach;
            items.Add(item);
        }
        var choices = TagArrangeLayout.Solve(items, fixedBoxes, _leaderSegments!,
            _placementObstacles!.Select(o => o.Geometry).Where(o => o != null)!, paperFeet);
        foreach (var item in pending)
        {
            if (!choices.TryGetValue(item.Tag.Id.Value, out var choice))
                throw new InvalidOperationException($"No arrangement was planned for tag {item.Tag.Id.Value}.");
            item.Arranged = choice;
        }
    }
}
