/*
 * Runs a ghost-preview session that offers a list of offset candidates for one clashing host
 * element and can apply the chosen one, plus a small record of which clash a review is on. Start
 * checks that the active 3D view can show the preview, then subscribes to document-changed,
 * document-closing and view-activated events. Any model change or view switch marks the session
 * invalid and clears the ghost, and closing the session's document disposes it. Step and State
 * move between candidates and report the current one as JSON, while Accept rechecks the element,
 * moves it inside a transaction, re-verifies geometry, obstacle gap and clashes, and then commits
 * or rolls back. ClashReviewLifetime bumps a shared revision counter on each selection, session or
 * close change, so callers can tell a current request from a stale one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Events;
using FentaRel.Models;
using FentaRel.Services.Clash.Core;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Clash
{
    internal sealed partial class ClashResolverSession : IDisposable
    {
        private readonly UIDocument _uidoc;
        private readonly UIApplication _app;
        private readonly Document _doc;
        private readonly ClashReport _report;
        private readonly ClashResult _clash;
        private readonly ClashMesh _original;
        private readonly string _hostUniqueId;
        /// <summary>
        /// When set, EnsureCurrent compares this with the element's current VersionGuid, so any
        /// edit to the host since the session began ends it.
        /// </summary>
        private readonly Guid? _hostVersion;
        private readonly double _clearance;
        /// <summary>
        /// Indexed by _index; State reads _candidates[_index] without a guard.
        /// </summary>
        private readonly IReadOnlyList<ClashOffsetCandidate> _candidates;
        private readonly ClashGhostPreview _ghost;
        private readonly string _manualReason;
        /// <summary>
        /// Kept within 0..Count-1 by the clamp in Step.
        /// </summary>
        private int _index;
        /// <summary>
        /// Once set, EnsureCurrent throws this message, so Step and Accept stop working for this
        /// session.
        /// </summary>
        private string _invalidReason;
        /// <summary>
        /// True only while Accept runs, so the DocumentChanged raised by the session's own move
        /// does not call Invalidate.
        /// </summary>
        private bool _accepting;
        private bool _disposed;
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string ClashId { get; }
        public bool IsDisposed => _disposed;
        public BoundingBoxXYZ PreviewBounds { get; }
        internal ElementId HostElementId => _clash.HostElementId;
        internal void SetContextFrame(BoundingBoxXYZ bounds) { _contextFrame = bounds; }
        private BoundingBoxXYZ _contextFrame;
        public void Start()
        {
            if (!(_uidoc.ActiveView is View3D view))
                throw new InvalidOperationException("Open the 3D navigator to see the solution preview.");
            // A section box that cuts through the preview would hide part of the ghost, so each
            // corner of PreviewBounds must lie inside it.
            if (view.IsSectionBoxActive)
            {
                var box = view.GetSectionBox();
                // The section box's Min and Max are in its own local frame, so the preview corners
                // are moved into that frame before the comparison.
                var inverse = box.Transform.Inverse;
                for (var corner = 0; corner < 8; corner++)
                {
                    // The bits of corner choose Min or Max per axis: bit 0 picks X, bit 1 picks Y,
                    // bit 2 picks Z; for example corner 5 (binary 101) gives (Max.X, Min.Y,
                    // Max.Z).
                    var p = inverse.OfPoint(new XYZ(
                        (corner & 1) == 0 ? PreviewBounds.Min.X : PreviewBounds.Max.X,
                        (corner & 2) == 0 ? PreviewBounds.Min.Y : PreviewBounds.Max.Y,
                        (corner & 4) == 0 ? PreviewBounds.Min.Z : PreviewBounds.Max.Z));
                    // The 1e-4 ft tolerance lets a corner lying exactly on a box face count as
                    // inside.
                    if (p.X < box.Min.X - 1e-4 || p.X > box.Max.X + 1e-4 ||
                        p.Y < box.Min.Y - 1e-4 || p.Y > box.Max.Y + 1e-4 ||
                        p.Z < box.Min.Z - 1e-4 || p.Z > box.Max.Z + 1e-4)
                        throw new InvalidOperationException("The navigator's section box clips the solution. Unlock its section box and try again.");
                }
            }
            // Handlers are attached only after the view checks pass, so a Start that throws leaves
            // nothing subscribed; Dispose removes them.
            _app.Application.DocumentChanged += OnDocumentChanged;
            _app.Application.DocumentClosing += OnDocumentClosing;
            _app.ViewActivated += OnViewActivated;
            Show();
        }
        /// <summary>
        /// The report must be the same instance, not just equal content.
        /// </summary>
        public bool Matches(UIDocument uidoc, ClashReport report) => !_disposed && DocumentSessionIdentity.SameOpenDocument(uidoc?.Document, _doc) && ReferenceEquals(report, _report);
        public JObject State()
        {
            var current = _candidates[_index];
            // A session-level invalid reason takes precedence over the ghost's own error.
            var error = _invalidReason ?? _ghost.Error;
            var ready = string.IsNullOrEmpty(error) && _ghost.IsVisible;
            return new JObject
            {
                ["sessionId"] = Id, ["clashId"] = ClashId, ["index"] = _index, ["count"] = _candidates.Count,
                ["label"] = current.Label + " " + (current.DistanceFt * 12).ToString("0.##") + "\"",
                ["description"] = string.IsNullOrEmpty(_manualReason) ? "Ghost preview only. The original stays in place until you accept. The move is rechecked before it is saved." : "Ghost preview only. " + _manualReason,
                ["previewReady"] = ready,
                ["canAccept"] = ready && string.IsNullOrEmpty(_manualReason) && !_disposed,
                ["error"] = error == null ? JValue.CreateNull() : (JToken)error
            };
        }
        public void Step(int delta)
        {
            EnsureCurrent();
            // The target index is clamped rather than rejected; with 5 candidates at index 4,
            // Step(3) clamps to 4, and the method returns without redrawing.
            var next = Math.Max(0, Math.Min(_candidates.Count - 1, _index + delta));
            if (next == _index) return;
            _index = next;
            Show();
        }
        /// <summary>
        /// Returns false when the active view is not 3D or has no open UI view; otherwise it zooms
        /// to the bounds as seen along the view's right and up directions, with padding in feet.
        /// </summary>
        internal static bool FramePreview(UIDocument uidoc, BoundingBoxXYZ bounds, double paddingFeet = 1.0)
        {
            if (!(uidoc?.ActiveView is View3D view)) return false;
            var ui = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
            if (ui == null) return false;
            var right = view.RightDirection;
            var up = view.UpDirection;
            var rect = ClashPreviewGeometry.Frame(WorldBounds(bounds, Transform.Identity), new Vec3(right.X, right.Y, right.Z), new Vec3(up.X, up.Y, up.Z), paddingFeet);
            ui.ZoomAndCenterRectangle(ToXyz(rect.First), ToXyz(rect.Second));
            return true;
        }
        public void Accept()
        {
            EnsureCurrent();
            if (!_ghost.IsVisible || !string.IsNullOrEmpty(_ghost.Error))
                throw new InvalidOperationException(_ghost.Error ?? "Wait for the ghost to appear before accepting.");
            // The element is re-read and re-screened, because pinning, grouping or new connections
            // may have appeared since the preview began.
            var element = _doc.GetElement(_hostUniqueId);
            var current = ManualReason(element);
            if (!string.IsNullOrEmpty(current)) throw new InvalidOperationException(current);
            var fabrication = _candidates[_index];
            // A zero translation means the element must still match the mesh captured when the
            // session began.
            if (!SameGeometry(_original, Extract(element), Vec3.Zero))
                throw new InvalidOperationException("The element changed. Cancel and preview the solution again.");
            // Set before the transaction starts so Invalidate ignores the DocumentChanged events
            // this move raises.
            _accepting = true;
            try
            {
                using (var t = new Transaction(_doc, "FentaRel - Accept clash solution"))
                {
                    if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit could not start the solution transaction.");
                    var rejector = new RejectSolutionFailures();
                    // The preprocessor turns any failure message into a rollback and records its
                    // text in rejector.Reason.
                    var options = t.GetFailureHandlingOptions().SetFailuresPreprocessor(rejector).SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(options);
                    try
                    {
                        ElementTransformUtils.MoveElement(_doc, element.Id, ToXyz(fabrication.Translation));
                        // Regenerate makes the geometry read below reflect the move.
                        _doc.Regenerate();
                        var actual = Extract(_doc.GetElement(element.Id));
                        // The moved mesh must equal the original shifted by exactly the
                        // candidate's translation.
                        if (!SameGeometry(_original, actual, fabrication.Translation))
                            throw new InvalidOperationException("Revit could not apply the exact ghost position. The move was rolled back.");
                        var obstacle = ObstacleBounds(_doc, _clash);
                        // The gap must be strictly greater than the clearance; a gap equal to it
                        // is treated as not clear.
                        if (actual.Bounds.Gap(obstacle) <= _clearance)
                            throw new InvalidOperationException("The obstacle changed or the solution does not clear it. Nothing was applied.");
                        // Clashes are detected for the moved element alone inside the uncommitted
                        // transaction, so the result reflects the new position.
                        var recheck = new ClashService(_doc).DetectClashes(new List<Element> { _doc.GetElement(element.Id) }, null, null, null, _clearance, null);
                        if (recheck.Clashes.Count > 0)
                            throw new InvalidOperationException($"This position still has {recheck.Clashes.Count} clash(es). Nothing was applied; try another ghost solution.");
                        // The only warning tolerated is the note with the "Navisworks: " prefix
                        // and the fixed self-clash ending; any other warning aborts the move.
                        if (recheck.Warnings.Any(w => !w.StartsWith("Navisworks: ", StringComparison.Ordinal) || !w.EndsWith(" item(s) belong to this model and were not clashed against themselves.", StringComparison.Ordinal)))
                            throw new InvalidOperationException("The solution could not be fully rechecked: " + string.Join(" ", recheck.Warnings));
                        // Commit fails when the preprocessor asks for rollback, and
                        // rejector.Reason then carries Revit's messages.
                        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(rejector.Reason ?? "Revit rejected the solution. Nothing was accepted.");
                    }
                    catch
                    {
                        // After a failed Commit the transaction is no longer Started, so rollback
                        // is attempted only when the failure came from an earlier step.
                        if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                        throw;
                    }
                }
                // Every open clash in the report for the same host is approved, not just the one
                // this session was opened for.
                foreach (var clash in _report.Clashes.Where(c => c.HostElementId == _clash.HostElementId && c.Status == ClashStatus.Open))
                {
                    clash.Status = ClashStatus.Approved;
                    clash.IsResolved = true;
                }
                Dispose();
            }
            catch
            {
                // After any failure the element is compared with its original state; if it moved
                // or cannot be checked, the session is invalidated before the original exception
                // is rethrown.
                try
                {
                    if (!SameGeometry(_original, Extract(_doc.GetElement(_hostUniqueId)), Vec3.Zero))
                    { _invalidReason = "The element changed after the failed move. Cancel and run analysis again."; _ghost.Clear(); }
                }
                catch
                { _invalidReason = "The element could not be checked after the failed move. Cancel and run analysis again."; _ghost.Clear(); }
                throw;
            }
            finally { _accepting = false; }
        }
        private void EnsureCurrent()
        {
            // Checks run in a fixed order, so an ended session reports that before anything else.
            if (_disposed) throw new InvalidOperationException("This solution preview has ended.");
            if (!string.IsNullOrEmpty(_invalidReason)) throw new InvalidOperationException(_invalidReason);
            if (!DocumentSessionIdentity.SameOpenDocument(_app.ActiveUIDocument?.Document, _doc)) throw new InvalidOperationException("The active model changed. Start a new solution preview.");
            var element = _doc.GetElement(_hostUniqueId);
            // The version check is skipped when no version was captured; if VersionGuid cannot be
            // read, TryVersion's null counts as a mismatch.
            if (element == null || (_hostVersion.HasValue && TryVersion(element) != _hostVersion) || _clash.Status != ClashStatus.Open || _clash.IsResolved)
                throw new InvalidOperationException("The clash changed. Run analysis and preview it again.");
        }
        private static Guid? TryVersion(Element element) { try { return element.VersionGuid; } catch { return null; } }
        /// <summary>
        /// Returns null when a plain translation may be applied; otherwise it returns the message
        /// that blocks acceptance.
        /// </summary>
        private static string ManualReason(Element host)
        {
            if (host == null) return "The clashing element no longer exists.";
            if (host.Document.IsReadOnly) return "The model is read-only.";
            if (host.Pinned) return "Unpin the element before applying an offset.";
            if (host.GroupId != ElementId.InvalidElementId) return "Grouped elements need to be edited within their group.";
            if (host is FamilyInstance family && (family.Host != null || family.SuperComponent != null))
                return "This hosted element needs a host-aware reroute before it can be accepted.";
            if (host is FabricationPart part && part.IsAHanger()) return "Hangers need their supported run and rods adjusted together; this offset is for review only.";
            // Any connected connector means a simple offset would detach the element, and a
            // failure to check connections blocks acceptance too.
            try { if (FentaRel.Helpers.ConnectorHelper.GetConnectors(host, true).Any(c => c.IsConnected)) return "This element is connected to a run. A simple offset would break its joints, so this preview needs a manual reroute."; }
            catch { return "The element's connections could not be checked; this preview is for review only."; }
            return null;
        }
        /// <summary>
        /// Rejects proxy, empty, partial or partly failed meshes, so geometry comparisons only ever
        /// use complete geometry.
        /// </summary>
        private static ClashMesh Extract(Element element)
        {
            var result = ClashMeshExtractor.Extract(element, "h:" + element.UniqueId, "host", null, new ExtractorOptions { ProxyFabWhenEmpty = false });
            if (result.Mesh == null || result.Mesh.IsProxy || result.Mesh.TriangleCount == 0 || result.IsPartial || result.FacesFailed > 0)
                throw new InvalidOperationException("Complete element geometry is unavailable for a reliable ghost preview.");
            return result.Mesh;
        }
        private static Aabb ObstacleBounds(Document doc, ClashResult clash)
        {
            // A non-empty LinkedKey uses bounds stored on the clash, taken as already in world
            // coordinates; otherwise the obstacle is read from the host or the linked document.
            if (!string.IsNullOrEmpty(clash.LinkedKey))
            {
                if (clash.SolutionObstacleBounds == null)
                    throw new InvalidOperationException("Run analysis again to load this Navisworks solution's geometry.");
                return WorldBounds(clash.SolutionObstacleBounds, Transform.Identity);
            }
            var hasLink = clash.LinkInstanceId != null && clash.LinkInstanceId != ElementId.InvalidElementId;
            var link = hasLink ? doc.GetElement(clash.LinkInstanceId) as RevitLinkInstance : null;
            if (hasLink && link == null) throw new InvalidOperationException("The clashing link no longer exists. Run analysis again.");
            var target = link == null ? doc : link.GetLinkDocument();
            var obstacle = target?.GetElement(clash.LinkedElementId);
            if (obstacle == null) throw new InvalidOperationException("The obstacle is unavailable. Load its link and run analysis again.");
            // Bounds of a linked element are mapped through the link instance's total transform
            // into host coordinates.
            return WorldBounds(obstacle.get_BoundingBox(null), link?.GetTotalTransform() ?? Transform.Identity);
        }
        /// <summary>
        /// Each of the eight corners goes through the box's own transform and then the given one,
        /// and the axis-aligned hull is grown around them; a rotated box therefore yields larger
        /// bounds.
        /// </summary>
        private static Aabb WorldBounds(BoundingBoxXYZ box, Transform transform)
        {
            if (box == null) throw new InvalidOperationException("The obstacle has no bounds for a solution preview.");
            var aabb = Aabb.Empty;
            for (var corner = 0; corner < 8; corner++)
            {
                var p = transform.OfPoint(box.Transform.OfPoint(new XYZ(
                    (corner & 1) == 0 ? box.Min.X : box.Max.X, (corner & 2) == 0 ? box.Min.Y : box.Max.Y, (corner & 4) == 0 ? box.Min.Z : box.Max.Z)));
                aabb.Include(p.X, p.Y, p.Z);
            }
            return aabb;
        }
        private static XYZ ToXyz(Vec3 p) => new XYZ(p.X, p.Y, p.Z);
        /// <summary>
        /// Ignored after disposal and during Accept.
        /// </summary>
        private void Invalidate(string reason) { if (_disposed || _accepting) return; _invalidReason = reason; _ghost.Clear(); }
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e) => Invalidate("The model changed during preview. Cancel and review the solution again.");
        /// <summary>
        /// Only the closing of this session's own document ends the session.
        /// </summary>
        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e) { if (DocumentSessionIdentity.SameOpenDocument(e.Document, _doc)) Dispose(); }
        private void OnViewActivated(object sender, ViewActivatedEventArgs e) => Invalidate("The active view changed. Cancel and start a new solution preview.");
        /// <summary>
        /// Safe to call more than once; each unsubscribe has its own try, so one failure does not
        /// skip the others.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _app.Application.DocumentChanged -= OnDocumentChanged; } catch { }
            try { _app.Application.DocumentClosing -= OnDocumentClosing; } catch { }
            try { _app.ViewActivated -= OnViewActivated; } catch { }
            _ghost.Dispose();
        }
        private sealed class RejectSolutionFailures : IFailuresPreprocessor
        {
            public string Reason { get; private set; }
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                var messages = accessor.GetFailureMessages();
                // With no messages the transaction proceeds; any message, warnings included,
                // forces a rollback.
                if (messages.Count == 0) return FailureProcessingResult.Continue;
                Reason = "Revit rejected this solution: " + string.Join(" ", messages.Select(m => m.GetDescriptionText()));
                return FailureProcessingResult.ProceedWithRollBack;
            }
        }
    }
    internal sealed class ClashReviewLifetime
    {
        /// <summary>
        /// Shared by all instances and changed through Interlocked, so each revision is unique and
        /// increases across the process.
        /// </summary>
        private static long _sequence;
        public static long LatestRevision => System.Threading.Interlocked.Read(ref _sequence);
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string ReportId { get; }
        public int Count { get; }
        public int Index { get; private set; }
        /// <summary>
        /// For example Index 3 gives "c3".
        /// </summary>
        public string ClashId => "c" + Index;
        public string SessionId { get; private set; }
        public long Revision { get; private set; }
        public bool Closed { get; private set; }
        /// <summary>
        /// Rejects an empty report id and any index outside 0..count-1; Touch assigns the first
        /// revision.
        /// </summary>
        public ClashReviewLifetime(string reportId, int count, int index)
        {
            if (string.IsNullOrEmpty(reportId) || count < 1 || index < 0 || index >= count) throw new ArgumentException("A review needs a current report and a valid clash.");
            ReportId = reportId; Count = count; Index = index; Touch();
        }
        public void Touch() => Revision = System.Threading.Interlocked.Increment(ref _sequence);
        public bool Owns(string reviewId) => !Closed && string.Equals(Id, reviewId, StringComparison.Ordinal);
        /// <summary>
        /// All five values must match the current ones, and a null revision never matches.
        /// </summary>
        public bool Matches(string reviewId, string reportId, long? revision, string clashId, string sessionId) =>
            Owns(reviewId) && string.Equals(ReportId, reportId, StringComparison.Ordinal) && revision == Revision &&
            string.Equals(ClashId, clashId, StringComparison.Ordinal) && string.Equals(SessionId, sessionId, StringComparison.Ordinal);
        /// <summary>
        /// Returns false when closed, out of range or unchanged; the session id is cleared because
        /// it belonged to the previous clash.
        /// </summary>
        public bool Select(int index)
        {
            if (Closed || index < 0 || index >= Count || index == Index) return false;
            Index = index;
            SessionId = null;
            Touch();
            return true;
        }
        /// <summary>
        /// Math.Sign limits the move to one step without wrapping, so Move(5) from index 2 selects
        /// 3, and moving past either end returns false.
        /// </summary>
        public bool Move(int delta) => Select(Index + Math.Sign(delta));
        public void SetSession(string sessionId)
        {
            // Setting the same id again keeps the revision unchanged.
            if (Closed || string.Equals(SessionId, sessionId, StringComparison.Ordinal)) return;
            SessionId = sessionId;
            Touch();
        }
        /// <summary>
        /// Searches forward from the current index with wrap-around, skipping the current one; with
        /// Count 4, Index 2 and only open[0] true it checks 3, then 0, and returns 0.
        /// </summary>
        public int NextOpen(IReadOnlyList<bool> open)
        {
            if (Closed || open == null || open.Count != Count) return -1;
            for (var offset = 1; offset < Count; offset++)
            {
                var candidate = (Index + offset) % Count;
                if (open[candidate]) return candidate;
            }
            return -1;
        }
        /// <summary>
        /// After closing, Owns and Matches return false for every id.
        /// </summary>
        public void Close()
        {
            if (Closed) return;
            Closed = true;
            SessionId = null;
            Touch();
        }
    }
}
