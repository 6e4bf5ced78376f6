/*
 * Records which MEP and fabrication tags point at a set of changed parts, then, after the change,
 * sorts each recorded tag by what happened to it and reports the outcome as text, log lines and
 * JSON. Snapshot has to run before the model edit: it scans the independent tags in the listed
 * categories, keeps those that tag at least one touched part, and stores each one's view, head
 * point, hosts and the averaged centre of those hosts. Classify runs after the edit on the same
 * document, rereads each stored tag and files its id into the Result lists. If a whole step fails,
 * the failure is logged and the report comes back empty; a single tag that can't be read is
 * counted and skipped.
 */
using Autodesk.Revit.DB;
using FentaRel.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FentaRel.Services
{
    internal sealed class TagFollowUp
    {
        /// <summary>
        /// Only tags in these categories are scanned, so a tag in any other category is never
        /// recorded, even when it tags a touched part.
        /// </summary>
        private static readonly List<BuiltInCategory> TagCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_FabricationDuctworkTags,
            BuiltInCategory.OST_FabricationPipeworkTags,
            BuiltInCategory.OST_FabricationContainmentTags,
            BuiltInCategory.OST_FabricationHangerTags,
            BuiltInCategory.OST_PipeTags,
            BuiltInCategory.OST_PipeFittingTags,
            BuiltInCategory.OST_PipeAccessoryTags,
            BuiltInCategory.OST_DuctTags,
            BuiltInCategory.OST_DuctFittingTags,
            BuiltInCategory.OST_DuctAccessoryTags,
            BuiltInCategory.OST_ConduitTags,
            BuiltInCategory.OST_ConduitFittingTags,
            BuiltInCategory.OST_CableTrayTags,
            BuiltInCategory.OST_CableTrayFittingTags,
            BuiltInCategory.OST_MultiCategoryTags
        };

        /// <summary>
        /// 1/384 ft is 1/32 inch on paper. PlaneOf multiplies it by the view scale to get a model
        /// distance, so at scale 96 the allowed drift is 96/384 = 0.25 ft.
        /// </summary>
        private const double PaperToleranceFeet = 1.0 / 384.0;

        private readonly string _tool;
        /// <summary>
        /// Holds one entry per tag found by Snapshot. Classify reads it but never changes it, so
        /// the same snapshot can be classified more than once, for example once per subset of
        /// parts.
        /// </summary>
        private readonly List<TagState> _tags = new List<TagState>();
        /// <summary>
        /// Records how long Snapshot took; it is only quoted in Classify's log line.
        /// </summary>
        private long _snapshotMs;

        /// <summary>
        /// Private, so an instance only comes from Snapshot.
        /// </summary>
        private TagFollowUp(string tool)
        {
            // A blank tool name falls back to "FentaRel" so every log line names a tool.
            _tool = string.IsNullOrWhiteSpace(tool) ? "FentaRel" : tool.Trim();
        }

        internal int Count => _tags.Count;

        /// <summary>
        /// Returns an instance with no tags, never null, when the document or id list is null, or
        /// when no id is left after null and invalid ones are dropped.
        /// </summary>
        internal static TagFollowUp Snapshot(Document doc, IEnumerable<ElementId> touchedPartIds, string tool = null)
        {
            var follow = new TagFollowUp(tool);
            try
            {
                if (doc == null || touchedPartIds == null)
                    return follow;

                var touched = new HashSet<ElementId>(touchedPartIds.Where(id => id != null && id != ElementId.InvalidElementId));
                if (touched.Count == 0)
                    return follow;

                var stopwatch = Stopwatch.StartNew();
                var hostCentres = new Dictionary<ElementId, XYZ>();
                var unreadable = 0;
                foreach (var tag in new FilteredElementCollector(doc)
                             .OfClass(typeof(IndependentTag))
                             .WherePasses(new ElementMulticategoryFilter(TagCategories)))
                {
                    if (!(tag is IndependentTag independent))
                        continue;
                    try
                    {
                        // A tag is kept when at least one of its tagged local elements is a
                        // touched part. All of its hosts are stored, so a later change to any of
                        // them can be seen.
                        var hosts = independent.GetTaggedLocalElementIds();
                        if (hosts == null || !hosts.Any(touched.Contains))
                            continue;

                        follow._tags.Add(new TagState
                        {
                            TagId = independent.Id,
                            ViewId = independent.OwnerViewId ?? ElementId.InvalidElementId,
                            Head = independent.TagHeadPosition,
                            Hosts = new HashSet<ElementId>(hosts),
                            Anchor = Anchor(doc, hosts, hostCentres),
                            HasLeader = ReadHasLeader(independent)
                        });
                    }
                    catch (Exception)
                    {
                        unreadable++;
                    }
                }
                follow._snapshotMs = stopwatch.ElapsedMilliseconds;
                if (unreadable > 0)
                    Log(follow._tool, unreadable + " tag(s) on the touched parts could not be read and are left out of the report.");
            }
            catch (Exception exception)
            {
                // A partial snapshot would give wrong outcomes, so the list is emptied and
                // Classify then returns an empty Result.
                follow._tags.Clear();
                Log(follow._tool, "Tag snapshot failed, so the tag report is left out: " + exception.Message);
            }
            return follow;
        }

        internal Result Classify(Document doc) { return Classify(doc, null); }

        /// <summary>
        /// Call after the edit, with the same document. With onlyPartIds null, every recorded tag
        /// is checked; a non-null set checks only tags with a recorded host in it, and an empty set
        /// returns an empty Result. For example, recorded hosts {5,7} with onlyPartIds {7} is
        /// checked, while with {9} it is skipped.
        /// </summary>
        internal Result Classify(Document doc, ICollection<ElementId> onlyPartIds)
        {
            var result = new Result();
            if (doc == null || _tags.Count == 0)
                return result;

            try
            {
                var checkedPieces = onlyPartIds == null
                    ? null
                    : new HashSet<ElementId>(onlyPartIds.Where(id => id != null));
                if (checkedPieces != null && checkedPieces.Count == 0)
                    return result;

                var stopwatch = Stopwatch.StartNew();
                // These caches are fresh on every call, so host centres reflect positions after
                // the edit rather than those from the snapshot.
                var planes = new Dictionary<ElementId, ViewPlane>();
                var hostCentres = new Dictionary<ElementId, XYZ>();
                var unreadable = 0;
                // Counts tags that were sorted without error and had a leader at snapshot time; it
                // only feeds the log line.
                var leaderDetails = 0;

                foreach (var before in _tags)
                {
                    if (checkedPieces != null && !before.Hosts.Any(checkedPieces.Contains))
                        continue;
                    try
                    {
                        Sort(doc, before, result, planes, hostCentres);
                        if (before.HasLeader)
                            leaderDetails++;
                    }
                    catch (Exception)
                    {
                        unreadable++;
                    }
                }

                // Nothing is logged when no tag was checked and none failed. A line reads like the
                // summary followed by "(4 checked, 1 with a leader, snapshot 12 ms, check 3 ms)".
                if (result.Total > 0 || unreadable > 0)
                    Log(_tool, (result.Total > 0 ? result.Summary : "No tag report.")
                        + " (" + result.Total + " checked, " + leaderDetails + " with a leader"
                        + (unreadable > 0 ? ", " + unreadable + " could not be read" : "")
                        + ", snapshot " + _snapshotMs + " ms, check " + stopwatch.ElapsedMilliseconds + " ms)");
            }
            catch (Exception exception)
            {
                Log(_tool, "Tag check failed, so the tag report is left out: " + exception.Message);
                // Partial results are dropped, so callers never get a half-filled report.
                return new Result();
            }
            return result;
        }

        /// <summary>
        /// Files one recorded tag into exactly one of Deleted, Orphaned, MovedToAnotherPiece,
        /// MovedWithPart or Stayed. The tests run in that order and the first match wins; a Stayed
        /// tag may also be added to LeftBehind.
        /// </summary>
        private static void Sort(Document doc, TagState before, Result result,
            Dictionary<ElementId, ViewPlane> views, Dictionary<ElementId, XYZ> anchors)
        {
            var tag = doc.GetElement(before.TagId) as IndependentTag;
            if (tag == null || !tag.IsValidObject)
            {
                result.Deleted.Add(before.TagId);
                return;
            }

            // Hosts that are null, invalid or gone from the document are dropped, so a tag whose
            // parts were all deleted counts as Orphaned, not moved.
            var hosts = (tag.GetTaggedLocalElementIds() ?? new HashSet<ElementId>())
                .Where(id => id != null && id != ElementId.InvalidElementId && doc.GetElement(id) != null).ToList();
            if (hosts.Count == 0)
            {
                result.Orphaned.Add(before.TagId);
                return;
            }

            // Any current host that was not recorded counts as a move to another piece. Losing
            // some recorded hosts while keeping the rest does not.
            if (hosts.Any(id => !before.Hosts.Contains(id)))
            {
                result.MovedToAnotherPiece.Add(before.TagId);
                return;
            }

            var plane = PlaneOf(doc, before.ViewId, views);
            // Only movement within the view counts. At scale 48 the limit is 48/384 = 0.125 ft, so
            // a head shifted 0.2 ft across the view is MovedWithPart, while a shift purely along
            // the view depth is ignored when the view's axes were read.
            if (plane.Distance(tag.TagHeadPosition - before.Head) > plane.Tolerance)
            {
                result.MovedWithPart.Add(before.TagId);
                return;
            }

            result.Stayed.Add(before.TagId);
            // The anchor is recomputed from the recorded hosts at their current positions. If the
            // head held still but that centre moved past tolerance, the part left the tag behind;
            // no anchor at snapshot time means no check.
            var anchor = before.Anchor == null ? null : Anchor(doc, before.Hosts, anchors);
            if (anchor != null && plane.Distance(anchor - before.Anchor) > plane.Tolerance)
                result.LeftBehind.Add(before.TagId);
        }

        /// <summary>
        /// Averages the centres of the given hosts, skipping null ids and hosts without a centre,
        /// and returns null when none has one. For example, centres (0,0,0) and (4,2,0) give
        /// (2,1,0). Null centres are cached too, so an unreadable host isn't retried.
        /// </summary>
        private static XYZ Anchor(Document doc, IEnumerable<ElementId> hostIds, Dictionary<ElementId, XYZ> cache)
        {
            double x = 0, y = 0, z = 0;
            int count = 0;
            foreach (var hostId in hostIds)
            {
                if (hostId == null) continue;
                if (!cache.TryGetValue(hostId, out var centre))
                {
                    centre = Midpoint(doc.GetElement(hostId));
                    cache[hostId] = centre;
                }
                if (centre == null) continue;
                x += centre.X; y += centre.Y; z += centre.Z;
                count++;
            }
            return count == 0 ? null : new XYZ(x / count, y / count, z / count);
        }

        /// <summary>
        /// Prefers the middle of a location curve (normalized parameter 0.5), then a location
        /// point, then the centre of the model bounding box. An exception, or none of these, gives
        /// null, which Anchor skips.
        /// </summary>
        private static XYZ Midpoint(Element element)
        {
            if (element == null) return null;
            try
            {
                if (element.Location is LocationCurve curve && curve.Curve != null)
                    return curve.Curve.Evaluate(0.5, true);
                if (element.Location is LocationPoint point)
                    return point.Point;
                var box = element.get_BoundingBox(null);
                if (box != null)
                    return (box.Min + box.Max) / 2.0;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// A failed read counts as no leader; the flag only feeds the log count.
        /// </summary>
        private static bool ReadHasLeader(IndependentTag tag)
        {
            try { return tag.HasLeader; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Builds, once per view id, the tolerance and in-view axes used to measure movement. A
        /// missing or non-view element keeps the base tolerance and null axes. A failed read also
        /// clears the axes, so Distance falls back to 3D length; Math.Max keeps the tolerance at no
        /// less than 1/384 ft.
        /// </summary>
        private static ViewPlane PlaneOf(Document doc, ElementId viewId, Dictionary<ElementId, ViewPlane> cache)
        {
            if (cache.TryGetValue(viewId, out var plane))
                return plane;
            plane = new ViewPlane { Tolerance = PaperToleranceFeet };
            try
            {
                if (doc.GetElement(viewId) is View view)
                {
                    plane.Tolerance = PaperToleranceFeet * Math.Max(1, view.Scale);
                    plane.Right = view.RightDirection;
                    plane.Up = view.UpDirection;
                }
            }
            catch (Exception) { plane.Right = plane.Up = null; }
            cache[viewId] = plane;
            return plane;
        }

        /// <summary>
        /// Appends a timestamped line to logs/tagging.log under App.UserDataDir, creating the
        /// folder if needed. Any failure is swallowed so that logging never breaks the report.
        /// </summary>
        private static void Log(string tool, string text)
        {
            try
            {
                var path = Path.Combine(App.UserDataDir, "logs", "tagging.log");
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  Tag follow-up, " + tool + ": " + text + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Lists only non-zero counts, in a fixed order, and returns "" when all are zero. For
        /// example, (2,0,1,3,0,0) gives "Tags: 2 moved with their parts, 1 stayed put while its
        /// part moved, 3 stayed put. Check that tag in its view."
        /// </summary>
        internal static string Describe(int movedWithPart, int movedToAnotherPiece, int leftBehind,
            int stayedPut, int orphaned, int deleted)
        {
            var parts = new List<string>();
            if (movedWithPart > 0)
                parts.Add(movedWithPart + (movedWithPart == 1 ? " moved with its part" : " moved with their parts"));
            if (movedToAnotherPiece > 0)
                parts.Add(movedToAnotherPiece + " moved to another piece");
            if (leftBehind > 0)
                parts.Add(leftBehind + (leftBehind == 1 ? " stayed put while its part moved" : " stayed put while their parts moved"));
            if (stayedPut > 0)
                parts.Add(stayedPut + " stayed put");
            if (orphaned > 0)
                parts.Add(orphaned == 1 ? "1 lost its part" : orphaned + " lost their parts");
            if (deleted > 0)
                parts.Add(deleted + (deleted == 1 ? " was deleted" : " were deleted"));
            if (parts.Count == 0)
                return "";
            var text = "Tags: " + string.Join(", ", parts) + ".";
            // These are the same three outcomes that make up Result.ToCheck.
            var check = movedToAnotherPiece + leftBehind + orphaned;
            if (check == 1)
                text += " Check that tag in its view.";
            else if (check > 1)
                text += " Check those " + check + " tags in their views.";
            if (deleted > 0)
                text += " Re-tag where you need the deleted callouts.";
            return text;
        }

        /// <summary>
        /// Holds what Snapshot saw for one tag before the edit; Anchor is null when no host had a
        /// readable centre.
        /// </summary>
        private sealed class TagState
        {
            internal ElementId TagId;
            internal ElementId ViewId;
            internal XYZ Head;
            internal XYZ Anchor;
            internal HashSet<ElementId> Hosts;
            internal bool HasLeader;
        }

        private sealed class ViewPlane
        {
            internal XYZ Right;
            internal XYZ Up;
            internal double Tolerance;

            /// <summary>
            /// Returns the length of delta's projection onto Right and Up, ignoring depth. For
            /// example, delta (3,4,10) with Right along X and Up along Y gives 5. Without axes it
            /// returns the 3D length, and a null delta counts as no movement.
            /// </summary>
            internal double Distance(XYZ delta)
            {
                if (delta == null) return 0;
                if (Right == null || Up == null) return delta.GetLength();
                var across = delta.DotProduct(Right);
                var down = delta.DotProduct(Up);
                return Math.Sqrt(across * across + down * down);
            }
        }

        internal sealed class Result
        {
            internal List<ElementId> Stayed { get; } = new List<ElementId>();
            internal List<ElementId> MovedWithPart { get; } = new List<ElementId>();
            internal List<ElementId> Orphaned { get; } = new List<ElementId>();
            internal List<ElementId> Deleted { get; } = new List<ElementId>();
            internal List<ElementId> MovedToAnotherPiece { get; } = new List<ElementId>();
            internal List<ElementId> LeftBehind { get; } = new List<ElementId>();

            /// <summary>
            /// LeftBehind is left out because each of its ids is also in Stayed, so adding it would
            /// count those tags twice.
            /// </summary>
            internal int Total =>
                Stayed.Count + MovedWithPart.Count + Orphaned.Count + Deleted.Count + MovedToAnotherPiece.Count;

            /// <summary>
            /// Lists the ids the user should look at. Within one Classify these lists don't
            /// overlap, so each id appears once.
            /// </summary>
            internal List<ElementId> ToCheck => LeftBehind.Concat(Orphaned).Concat(MovedToAnotherPiece).ToList();

            /// <summary>
            /// The left-behind tags are taken out of the stayed-put count so that each tag is
            /// described only once.
            /// </summary>
            internal string Summary => Describe(MovedWithPart.Count, MovedToAnotherPiece.Count,
                LeftBehind.Count, Stayed.Count - LeftBehind.Count, Orphaned.Count, Deleted.Count);

            /// <summary>
            /// Returns text unchanged when there is nothing to report. Otherwise it puts the
            /// summary after text with separator, or returns the summary alone when text is null or
            /// empty.
            /// </summary>
            internal string AppendTo(string text, string separator = "\n")
            {
                var note = Summary;
                if (note.Length == 0) return text;
                return string.IsNullOrEmpty(text) ? note : text + separator + note;
            }

            /// <summary>
            /// Does nothing when no tag was checked. Otherwise it stores the JSON under "tags" and
            /// appends the summary to the text already under textKey.
            /// </summary>
            internal void AddTo(JObject result, string textKey = "info")
            {
                if (result == null || Total == 0) return;
                result["tags"] = ToJson();
                result[textKey] = AppendTo((string)result[textKey]);
            }

            internal JObject ToJson()
            {
                return new JObject
                {
                    ["summary"] = Summary,
                    ["movedWithPart"] = MovedWithPart.Count,
                    ["movedToAnotherPiece"] = MovedToAnotherPiece.Count,
                    ["stayed"] = Stayed.Count,
                    ["leftBehind"] = LeftBehind.Count,
                    ["orphaned"] = Orphaned.Count,
                    ["deleted"] = Deleted.Count,
                    ["checkIds"] = Ids(ToCheck),
                    ["ids"] = new JObject
                    {
                        ["movedWithPart"] = Ids(MovedWithPart),
                        ["movedToAnotherPiece"] = Ids(MovedToAnotherPiece),
                        ["stayed"] = Ids(Stayed),
                        ["leftBehind"] = Ids(LeftBehind),
                        ["orphaned"] = Ids(Orphaned),
                        ["deleted"] = Ids(Deleted)
                    }
                };
            }

            /// <summary>
            /// Each id is turned into a number by ElementIdCompat.IntegerValueCompat before it goes
            /// into the array.
            /// </summary>
            private static JArray Ids(IEnumerable<ElementId> ids)
            {
                return new JArray(ids.Select(id => (object)ElementIdCompat.IntegerValueCompat(id)).ToArray());
            }
        }
    }
}
