using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services;

/// <summary>
/// Tags a selection for fabrication by the active preset, in place. Checks the arrangement
/// against the view's tag heads, leaders and text, and stamps each tag with the position
/// it was given.
/// </summary>
public sealed partial class FabTagPlacementService
{
    public sealed class Result
    {
        public int Tagged { get; set; }
        public int Nudged { get; set; }
        public int LockedTags { get; set; } // existing tags Revit refuses to auto-place
        /// <summary>Locked tag count per reason, for the log and the one-line summary.</summary>
        public Dictionary<string, int> LockedReasons { get; set; } = new Dictionary<string, int>();
        /// <summary>Hosts that already carried a tag, left as they are.</summary>
        public int CarriedByPart { get; set; }
        /// <summary>Movable tags that landed on text or another tag and could not be cleared.</summary>
        public int LeftBehind { get; set; }
        public int UnresolvedTags { get; set; }
        // Tags left overlapping, crossed by another leader, away from their arranged
        // head, or without the leader they should show, after the pass.
        public List<ElementId> UnresolvedTagIds { get; set; } = new List<ElementId>();
        /// <summary>Hosts skipped because a tag of the same category is already in view.</summary>
        public int SkippedDuplicates { get; set; }
        public int Failed { get; set; }
        public int NotVisible { get; set; }
        public string ChosenType { get; set; }
        public string Warning { get; set; }
        // Path of the run log, if one was written.
        public string LogPath { get; set; }
    }

    private sealed class PendingTag
    {
        public IndependentTag Tag;
        public Element Host;
        public long HostId;          // the host's ElementId
        public XYZ Center;
        public XYZ Nominal;
        public XYZ SlotA;
        public XYZ SlotB;
        public Reference TaggedRef;
        public bool IsRiser;
        public bool WantLeader;
        public bool FreeAnchor;
        public bool AllowLeader;
        public TagLayoutGeometry.Choice Arranged;
        public double ArrangeReach;
        public LeaderEndCondition? OriginalEnd;   // null for a tag newly placed in this pass
        public bool KeepLeaderEnd;                // a line the pass did not author: keep its end
        public XYZ KeptLeaderEnd;
        public bool Existing;                     // true when the tag predates this run
        public XYZ OriginalHead;
        public XYZ OriginalElbow;
        public TagOrientation Orientation;
    }

    // Per-run append-only log under UserDataDir, rolled over to a ".prev" file once it
    // grows past the size limit.
    private sealed class RunLog
    {
        private const long RollOverBytes = 4L * 1024 * 1024;
        private readonly StringBuilder _sb = new StringBuilder();
        public string FilePath { get; }

        public RunLog()
        {
            string p = null;
            try { p = System.IO.Path.Combine(App.UserDataDir, "logs", "tagging.log"); } catch { }
            FilePath = p;
        }
        public void Line(string text)
        {
            try { _sb.Append(text).Append("\r\n"); } catch { }
        }
        public void Flush()
        {
            try
            {
                if (string.IsNullOrEmpty(FilePath) || _sb.Length == 0) return;
                var dir = System.IO.Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                try
                {
                    var fi = new System.IO.FileInfo(FilePath);
                    // Once the log exceeds 4 MiB it becomes the ".prev" file and the older ".prev"
                    // is dropped, so at most two files exist. A failed roll-over still appends to
                    // the current file.
                    if (fi.Exists && fi.Length > RollOverBytes)
                    {
                        string previous = FilePath + ".prev";
                        if (System.IO.File.Exists(previous)) System.IO.File.Delete(previous);
                        System.IO.File.Move(FilePath, previous);
                    }
                }
                catch { }
                // The buffer is cleared only after the append succeeds, so a failed write keeps
                // the text for the next Flush.
                System.IO.File.AppendAllText(FilePath, _sb.ToString());
                _sb.Clear();
            }
            catch { }
        }
    }

    private sealed class OffsetAssembly
    {
        public long Fallback;
        public List<long> Members = new List<long>();
        public List<long> Targets = new List<long>();
    }

    private sealed class Obstacle
    {
        public long ElementIdValue;
        public double CenterX;
        public double CenterY;
        public double HalfW;
        public double HalfH;
        public TagLayoutGeometry.Obstacle Geometry;
    }

    private void VerifyArrangement(List<PendingTag> pending, List<IndependentTag> allTags,
        View view, Result result)
    {
        _doc.Regenerate();
        var heads = CaptureHeadBoxes(allTags, view);
        var hosts = new Dictionary<long, XYZ>();
        // Host centres are keyed by host id, so one host shared by several pending tags keeps only
        // the last centre.
        foreach (var p in pending) if (p.Center != null) hosts[p.HostId] = p.Center;
        var settled = ReadLeaderSegments(allTags, view, hosts);
        var texts = CollectTextNoteBoxes(view);
        // The clearance pad is ClearPadPaperIn inches on paper, turned into model feet through the
        // view scale.
        double pad = ClearPadPaperIn * SafeViewScale(view) / 12.0;
        result.UnresolvedTagIds.Clear();
        foreach (var p in pending)
        {
            var head = ToPlane(p.Tag.TagHeadPosition, view);
            // Existing tags are measured from their nominal spot, new ones from the host centre.
            var reference = ToPlane(p.Existing ? p.Nominal : p.Center, view);
            double moved = (head - reference).Length;
            // Stops the pass when a head sits farther from its reference than ArrangeReach allows.
            // The 1e-07 slack absorbs rounding in the projected distance, and a NaN or infinite
            // distance throws too instead of passing the comparison.
            if (double.IsNaN(moved) || double.IsInfinity(moved) || moved > p.ArrangeReach + 1e-07)
                throw new InvalidOperationException("Revit moved tag "
                    + p.Tag.Id.Value + " outside its arrangement reach. Tag changes were rolled back.");
            // A tag should carry a leader only when leaders are allowed and its host is not a
            // riser. Any other HasLeader value means Revit changed the setting.
            if (p.Tag.HasLeader != (p.AllowLeader && !p.IsRiser))
                throw new InvalidOperationException("Revit changed the leader setting for tag "
                    + p.Tag.Id.Value + ". Tag changes were rolled back.");
            // Only tags that existed before this pass have OriginalEnd, so new tags skip the
            // end-condition check. The check applies only while a leader is shown.
            if (p.OriginalEnd.HasValue && p.Tag.HasLeader
                && p.Tag.LeaderEndCondition != p.OriginalEnd.Value)
                throw new InvalidOperationException("Revit changed the leader end of tag "
                    + p.Tag.Id.Value + " from " + p.OriginalEnd.Value + ". Tag changes were rolled back.");
            // A tag with no captured head box cannot be measured, so it is listed as unresolved
            // and gets no placement stamp.
            if (!heads.TryGetValue(p.Tag.Id.Value, out var box)) { result.UnresolvedTagIds.Add(p.Tag.Id); continue; }
            var others = heads.Where(pair => pair.Key != p.Tag.Id.Value).Select(pair => pair.Value)
                .Concat(texts).ToList();
            var exclusions = TextObstacleExclusions(p, view);
            var allObstacles = _placementObstacles.Where(o => !exclusions.Contains(o.ElementIdValue))
                .Select(o => o.Geometry);
            // Choose is given one candidate, the current head, and zero reach. Its Overlap then
            // measures the overlap of the settled position against the other heads, the text and
            // the obstacles.
            bool overlapping = TagLayoutGeometry.Choose(head, head, box, Array.Empty<TagLayoutGeometry.Point>(),
                    others, allObstacles, 0, pad).Overlap > 1e-10;
            // This tag's own leader segments are checked against the other tags' segments for
            // crossings.
            var remaining = settled.Where(s => s.OwnerId == p.Tag.Id.Value).ToList();
            var foreign = settled.Where(s => s.OwnerId != p.Tag.Id.Value);
            bool routed = TagLayoutGeometry.RouteConflictCount(box, others, foreign, remaining, pad) > 0;
            // A head more than a hair off the arranged seat was not left where it was placed.
            bool parted = (head - p.Arranged.Head).Length > SafeViewScale(view) / 12.0 * 0.00625;
            // A tag that should show a leader but has no segments in the view counts as
            // unresolved.
            if (overlapping | routed | parted || p.Tag.HasLeader && remaining.Count == 0)
                result.UnresolvedTagIds.Add(p.Tag.Id);
            // The stamp records where the head actually settled, not the arranged seat, so the
            // record matches the view.
            WritePlacementStamp(p.Tag, p.Tag.TagHeadPosition, p.Nominal, p.Center);
        }
    }

    private TagLayoutGeometry.Box MultiReferenceDimensionBox(IndependentTag tag, View view)
    {
        try
        {
            if (_doc.GetElement(tag.MultiReferenceAnnotationId) is MultiReferenceAnnotation group)
                return _doc.GetElement(group.DimensionId) is Element dimension
                    ? ProjectBox(dimension.get_BoundingBox(view), view) : null;
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch { }
        return null;
    }

    private static void WritePlacementStamp(IndependentTag tag, XYZ head, XYZ nominal, XYZ anchor)
    {
        try
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Stamp layout is head XYZ, nominal XYZ, then optionally anchor XYZ, written as
            // round-trip invariant text joined by "|". For example, "prefix1|2|0|1|2|0" gives six
            // values.
            var values = new List<double> { head.X, head.Y, head.Z, nominal.X, nominal.Y, nominal.Z };
            if (anchor != null) values.AddRange(new[] { anchor.X, anchor.Y, anchor.Z });
            TagPlacementStampStorage.Write(tag, TagStampPrefix + string.Join("|",
                values.Select(value => value.ToString("R", inv))));
        }
        catch { }
    }

    private static double[] ReadStampValues(IndependentTag tag)
    {
        try
        {
            string comments = TagPlacementStampStorage.Read(tag)
                ?? tag.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            // Text stored in the stamp storage is preferred. The instance Comments parameter is
            // read only when that storage has nothing.
            if (comments == null || !comments.StartsWith(TagStampPrefix, StringComparison.Ordinal))
                return null;
            var values = new List<double>();
            foreach (var token in comments.Substring(TagStampPrefix.Length).Split('|'))
            {
                // One bad, NaN or infinite token rejects the whole stamp rather than returning a
                // partial list.
                if (!double.TryParse(token, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value)
                    || double.IsNaN(value) || double.IsInfinity(value)) return null;
                values.Add(value);
            }
            return values.ToArray();
        }
        catch { return null; }
    }

    private static XYZ ReadPlacementStamp(IndependentTag tag) =>
        ReadStampValues(tag) is { Length: >= 2 } v
            ? new XYZ(v[0], v[1], v.Length >= 6 ? v[2] : tag.TagHeadPosition.Z) : null;

    private static XYZ ReadNominalStamp(IndependentTag tag) =>
        ReadStampValues(tag) is { Length: >= 6 } v ? new XYZ(v[3], v[4], v[5]) : null;

    /// <summary>
    /// The anchor exists only when the stamp had a host centre, giving nine values.
    /// </summary>
    private static XYZ ReadAnchorStamp(IndependentTag tag) =>
        ReadStampValues(tag) is { Length: >= 9 } v ? new XYZ(v[6], v[7], v[8]) : null;
}
