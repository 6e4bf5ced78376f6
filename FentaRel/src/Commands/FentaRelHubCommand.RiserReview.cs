/*
 * Serves the hub's riser review and the slope selection step, answering each request with a JSON
 * object. RiserReviewAction dispatches on the action string against one static session in
 * _riserReview. Start validates the settings and builds the session. Progress advances the scan a
 * bounded step per call. Zoom and preview select and frame a completed row's parts, and preview
 * also draws a shifted ghost mesh. A riser review and a clash review cannot both be open: start,
 * zoom and preview refuse while a clash review or an undisposed resolver exists. Session replies
 * go through RiserReply, which also drops previews that errored or never rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using FentaRel.Services.Clash;
using FentaRel.Services.Clash.Risers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Only selects the validated run and tells the user which slope to set by hand. The
        /// "0.####" format keeps at most four decimals, so 0.03125 in/ft is shown as 0.0313.
        /// Regeneration failures are rethrown, and any other exception becomes a PitchError reply.
        /// </summary>
        static JObject SlopeSelectReviewed(Document doc, UIDocument uidoc, JObject payload)
        {
            try
            {
                if (doc == null || uidoc == null) return PitchError("Open the project used for this review.");
                var preview = TakeSlopePreview(doc, payload);
                string validation = new PipeSlopeService(doc).ValidatePreview(preview);
                if (validation != null) return PitchError(validation);
                uidoc.Selection.SetElementIds(preview.SelectedIds.Select(id => new ElementId(id)).ToList());
                return new JObject { ["ok"] = true, ["requested"] = false,
                    ["info"] = $"Selected the reviewed run. No pitch has been applied. In Revit, use Modify | MEP Fabrication Pipework > Slope, set {preview.SlopeInPerFoot:0.####} inches per foot, and keep the reviewed downstream connection fixed." };
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex) { return PitchError(ex.Message); }
        }
        /// <summary>
        /// A completed scan with no preview does not count as active, so a new start may replace
        /// it.
        /// </summary>
        internal static bool HasActiveRiserReview => _riserReview != null && (_riserReview.Status == "running" || _riserReview.PreviewId != null);
        internal static void CloseRiserReview()
        {
            // The field is cleared before Dispose, so nothing that reads _riserReview during
            // disposal sees a half-disposed session.
            var session = _riserReview; _riserReview = null;
            session?.Dispose();
        }
        static JObject RiserReviewAction(UIDocument uidoc, string action, JObject payload)
        {
            payload = payload ?? new JObject();
            try
            {
                var doc = uidoc?.Document;
                string documentKey = DocumentSessionIdentity.GetToken(doc);
                // These run before any document checks, so the UI can release a session even after
                // the project closed. A scanId or documentKey that no longer matches gets a
                // harmless "cancelled" echo rather than an error.
                if (action == "clash/risers/cancel" || action == "clash/risers/clear-preview")
                {
                    var target = _riserReview;
                    if (target == null || target.Id != (string)payload["scanId"] || target.DocumentKey != (string)payload["documentKey"])
                        return new JObject { ["ok"] = true, ["status"] = "cancelled", ["scanId"] = (string)payload["scanId"], ["documentKey"] = (string)payload["documentKey"] };
                    if (action == "clash/risers/cancel")
                    {
                        // Only cancel changes the status; clear-preview keeps a completed scan
                        // reviewable.
                        target.Status = "cancelled"; target.CancelScan();
                        target.Message = "Riser scan cancelled. No pipe geometry was changed.";
                    }
                    target.ClearPreview(); target.LastRequestUtc = DateTime.UtcNow;
                    return RiserReply(target, false);
                }
                if (doc == null || doc.IsFamilyDocument || documentKey == null) throw new InvalidOperationException("Open a Revit project to review fabrication risers.");
                if (action == "clash/risers/load")
                    return new JObject { ["ok"] = true, ["documentKey"] = documentKey,
                        ["links"] = new JArray(RiserReviewScan.ListLinks(doc).Select(l => new JObject { ["id"] = l.Id, ["name"] = l.Name, ["loaded"] = l.Loaded })),
                        ["selectionCount"] = RiserSelection(uidoc).Count };
                // Every action past this point requires the payload's documentKey to match the
                // open project.
                if ((string)payload["documentKey"] != documentKey) throw new InvalidOperationException("The active project changed. Reopen the riser scan setup.");
                if (action == "clash/risers/start")
                {
                    if (HasActiveRiserReview) throw new InvalidOperationException("Finish or cancel the current riser scan or preview first.");
                    if (HasClashReview || (_clashResolver != null && !_clashResolver.IsDisposed)) throw new InvalidOperationException("Close the current clash navigation or solution preview before starting a riser scan.");
                    // A missing linkIds array becomes empty and fails the check below. Duplicate
                    // ids are collapsed first.
                    var selected = ((JArray)payload["linkIds"] ?? new JArray()).Select(x => (string)x).Distinct().ToList();
                    var available = RiserReviewScan.ListLinks(doc);
                    // Each chosen id must match a link that is currently loaded.
                    if (selected.Count == 0 || selected.Any(id => !available.Any(l => l.Id == id && l.Loaded)))
                        throw new InvalidOperationException("Choose at least one loaded Revit background link. Reload the list if a link changed.");
                    // Tolerance defaults to 0.25 in within 0–12, and clearance to 0 in within
                    // 0–24. Only an explicit selectionOnly of true limits the scan; null
                    // SelectedElementIds means all fabrication pipework.
                    var settings = new RiserReviewSettings { LinkInstanceIds = selected, ToleranceIn = RiserNumber(payload, "toleranceIn", .25, 0, 12),
                        ClearanceIn = RiserNumber(payload, "clearanceIn", 0, 0, 24), CenterReference = (string)payload["centerReference"] ?? "wall-center",
                        SelectedElementIds = (bool?)payload["selectionOnly"] == true ? RiserSelection(uidoc) : null, MaxRows = 2000 };
                    if (settings.CenterReference != "wall-center" && settings.CenterReference != "core-center") throw new InvalidOperationException("Choose wall center or core center as the measurement reference.");
                    // RiserNumber accepts 0 at its lower bound, so a zero tolerance is rejected
                    // here instead.
                    if (settings.ToleranceIn <= 0) throw new InvalidOperationException("Centering tolerance must be greater than zero inches.");
                    if (settings.SelectedElementIds != null && settings.SelectedElementIds.Count == 0) throw new InvalidOperationException("Select fabrication pipework in Revit, or scan all fabrication pipework.");
                    // Disposes any completed, preview-free session before it is replaced.
                    CloseRiserReview();
                    var session = new RiserReviewSession { Document = doc, DocumentKey = documentKey, Application = uidoc.Application, Settings = settings };
                    try
                    {
                        session.Scan = new RiserReviewScan(doc, settings);
                        // The session is published only after Attach succeeds; on failure it is
                        // disposed and the outer catch returns the error.
                        session.Attach(); _riserReview = session;
                    }
                    catch { session.Dispose(); throw; }
                    return RiserReply(session, false);
                }
                var active = _riserReview;
                // The session must match the scan id, the document key and the same open document
                // instance.
                if (active == null || active.Id != (string)payload["scanId"] || active.DocumentKey != documentKey || !DocumentSessionIdentity.SameOpenDocument(doc, active.Document)) throw new InvalidOperationException("This riser scan has ended. Run a new scan.");
                active.LastRequestUtc = DateTime.UtcNow;
                if (action == "clash/risers/state") return RiserReply(active, false);
                if (action == "clash/risers/progress")
                {
                    if (active.Status == "running")
                        try { active.Report = active.Scan.Step(40, 24); if (active.Status == "running") active.Status = active.Report.Cancelled ? "cancelled" : active.Report.Complete ? "complete" : "running"; }
                        catch (Exception ex) { active.Status = "failed"; active.Message = ex.Message; active.CancelScan(); active.ClearPreview(); }
                    return RiserReply(active, active.Status == "complete");
                }
                if (action != "clash/risers/zoom" && action != "clash/risers/preview") throw new InvalidOperationException("FentaRel does not know this riser review action.");
                if (active.Status != "complete") throw new InvalidOperationException(active.Message ?? "Complete a current riser scan before reviewing a result.");
                var row = active.Report?.Rows.FirstOrDefault(r => r.Id == (string)payload["rowId"]); if (row == null) throw new InvalidOperationException("That result is no longer in this scan.");
                if (HasClashReview || (_clashResolver != null && !_clashResolver.IsDisposed)) throw new InvalidOperationException("Close the other clash review before inspecting this riser.");
                // Any earlier ghost is cleared before each zoom or preview, so at most one is
                // shown.
                bool preview = action == "clash/risers/preview"; active.ClearPreview();
                if (preview && (!row.CanPreview || row.TranslationFeet == null || row.TranslationFeet.Length != 3)) throw new InvalidOperationException("This result has no verified wall-centering target to preview.");
                // Ids that are not positive integers are dropped, and duplicates are removed.
                var ids = row.HostElementIds.Select(RiserId).Where(id => id != null).Distinct().ToList();
                if (ids.Count == 0 || ids.Any(id => doc.GetElement(id) == null)) throw new InvalidOperationException("The result's fabrication parts are unavailable. Scan again.");
                // Zoom uses a zero shift, so the framed bounds cover only the existing parts.
                var shift = preview ? new XYZ(row.TranslationFeet[0], row.TranslationFeet[1], row.TranslationFeet[2]) : XYZ.Zero;
                if (!RiserFinite(shift)) throw new InvalidOperationException("The proposed centering vector is invalid.");
                ExtractionResult extracted = null;
                if (preview)
                {
                    var part = doc.GetElement(RiserId(row.PrimaryElementId)) as FabricationPart;
                    if (part == null) throw new InvalidOperationException("The fabrication part is unavailable. Scan again.");
                    extracted = ClashMeshExtractor.Extract(part, "riser:" + part.UniqueId, "host", null, new ExtractorOptions { ProxyFabWhenEmpty = false });
                    // The ghost needs a real, complete mesh of 1 to 100000 triangles; proxies,
                    // partial extraction or failed faces are refused.
                    if (extracted.Mesh == null || extracted.Mesh.IsProxy || extracted.Mesh.TriangleCount == 0 || extracted.Mesh.TriangleCount > 100000 || extracted.IsPartial || extracted.FacesFailed > 0)
                        throw new InvalidOperationException("Complete bounded fabrication geometry is unavailable for this ghost preview.");
                }
                // Computed before the view switch, so the navigator view is set up around both the
                // current and the shifted position.
                var bounds = RiserBounds(doc, ids, shift);
                // Navigating is set for the view switch, and finally clears it even if opening the
                // view throws.
                active.Navigating = true;
                try
                {
                    var view = EnsureClashNavigatorView(doc, bounds);
                    if (view == null) throw new InvalidOperationException("Revit could not open the Clash Navigator view.");
                    active.NavigatorId = view.Id; uidoc.ActiveView = view;
                    // The view change may not take effect at once, so the active view is checked
                    // again.
                    if (uidoc.ActiveView?.Id != view.Id) throw new InvalidOperationException("Revit is busy opening the view. Try the preview again.");
                    RiserCheckSection(view, bounds);
                }
                finally { active.Navigating = false; }
                // Opening the view can let the session change, so the scan status is checked again
                // before selecting.
                if (active.Status != "complete") throw new InvalidOperationException(active.Message ?? "The scan changed while opening the view. Scan again.");
                uidoc.Selection.SetElementIds(ids);
                if (!ClashResolverSession.FramePreview(uidoc, bounds, 1)) throw new InvalidOperationException("Revit could not frame this riser in an open 3D view.");
                if (preview)
                {
                    if (!active.Ghost.Show(uidoc, extracted.Mesh, shift)) throw new InvalidOperationException(active.Ghost.Error ?? "The centering ghost could not be drawn.");
                    // PreviewStartedUtc starts the 15-second render window that RiserReply
                    // enforces.
                    active.PreviewId = Guid.NewGuid().ToString("N"); active.PreviewStartedUtc = DateTime.UtcNow;
                    active.Message = "Wall-centering target only. The original pipe stays in place; connected fittings and branches have not been rerouted.";
                }
                else active.Message = "Selected and framed the fabrication parts. Linked backgrounds were not changed.";
                return RiserReply(active, false);
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }
        static List<string> RiserSelection(UIDocument uidoc)
        {
            // Keeps only fabrication pipework parts from the current selection and returns their
            // ids as invariant-culture strings.
            return uidoc.Selection.GetElementIds().Where(id => uidoc.Document.GetElement(id) is FabricationPart part && part.Category?.Id.Value == (long)BuiltInCategory.OST_FabricationPipework).Select(id => id.Value.ToString(CultureInfo.InvariantCulture)).ToList();
        }
        /// <summary>
        /// NumberStyles.None rejects signs and whitespace, so "-5" or " 12" give null. The v &gt; 0
        /// check also makes "0" null.
        /// </summary>
        static ElementId RiserId(string text) { long v; return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out v) && v > 0 ? new ElementId(v) : null; }
        static bool RiserFinite(XYZ p) { return p != null && (new double[] { p.X, p.Y, p.Z }).All(v => !double.IsNaN(v) && !double.IsInfinity(v)); }
        static double RiserNumber(JObject input, string name, double fallback, double min, double max)
        {
            // A missing or null value takes the fallback. The error message formats min and max
            // with the current culture.
            double v = (double?)input[name] ?? fallback;
            if (double.IsNaN(v) || double.IsInfinity(v) || v < min || v > max) throw new InvalidOperationException(name + " must be between " + min + " and " + max + " inches.");
            return v;
        }
        /// <summary>
        /// Unions every part's box corners with the same corners moved by shift, then pads the
        /// result by one foot on each side. For example, X from 0 to 1 with a 0.5 shift spans 0 to
        /// 1.5 and becomes -1 to 2.5.
        /// </summary>
        static BoundingBoxXYZ RiserBounds(Document doc, IList<ElementId> ids, XYZ shift)
        {
            var points = new List<XYZ>();
            foreach (var id in ids)
            {
                var b = doc.GetElement(id)?.get_BoundingBox(null);
                if (b == null) throw new InvalidOperationException("A riser part has no reliable model bounds.");
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0–2 of i choose min or max for X, Y and Z, so i = 5 gives (Max.X,
                    // Min.Y, Max.Z). Each corner is mapped through the box's transform.
                    var p = b.Transform.OfPoint(new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z));
                    if (!RiserFinite(p) || !RiserFinite(p + shift)) throw new InvalidOperationException("Riser bounds are invalid.");
                    points.Add(p); points.Add(p + shift);
                }
            }
            var m = new XYZ(1, 1, 1); return new BoundingBoxXYZ { Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)) - m, Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)) + m };
        }
        /// <summary>
        /// Maps each corner of bounds into the section box's local frame and throws if any lies
        /// outside it by more than 0.0001 ft. Views without an active section box are not checked.
        /// </summary>
        static void RiserCheckSection(View3D view, BoundingBoxXYZ bounds)
        {
            if (!view.IsSectionBoxActive) return; var box = view.GetSectionBox(); var inverse = box.Transform.Inverse;
            for (int i = 0; i < 8; i++)
            {
                var p = inverse.OfPoint(new XYZ((i & 1) == 0 ? bounds.Min.X : bounds.Max.X, (i & 2) == 0 ? bounds.Min.Y : bounds.Max.Y, (i & 4) == 0 ? bounds.Min.Z : bounds.Max.Z));
                if (!RiserFinite(p) || p.X < box.Min.X - .0001 || p.X > box.Max.X + .0001 || p.Y < box.Min.Y - .0001 || p.Y > box.Max.Y + .0001 || p.Z < box.Min.Z - .0001 || p.Z > box.Max.Z + .0001) throw new InvalidOperationException("The view template or section box clips this preview. Unlock the navigator section box and try again.");
            }
        }
        static JObject RiserReply(RiserReviewSession session, bool includeRows)
        {
            var report = session.Report;
            // A preview is dropped if the ghost reported an error, or if it is still not visible
            // 15 seconds after it started; the reason is passed to ClearPreview.
            if (session.PreviewId != null && (session.Ghost.Error != null || (!session.Ghost.IsVisible && DateTime.UtcNow - session.PreviewStartedUtc > TimeSpan.FromSeconds(15))))
                session.ClearPreview(session.Ghost.Error ?? "Revit has not rendered the centering target. Try preview again in the navigator view.");
            // Progress counts add pipework and background items together. canAccept is always
            // false, so these replies never offer to apply a change.
            var reply = new JObject { ["ok"] = true, ["scanId"] = session.Id, ["documentKey"] = session.DocumentKey, ["status"] = session.Status, ["phase"] = report?.Phase ?? "Preparing scan",
                ["completed"] = (report?.PartsRead ?? 0) + (report?.BackgroundRead ?? 0), ["total"] = (report?.PartsTotal ?? 0) + (report?.BackgroundTotal ?? 0),
                ["eligibleRisers"] = report?.VerticalParts ?? 0, ["limited"] = report?.Limited ?? false,
                ["warnings"] = new JArray(report?.Warnings ?? new List<string>()), ["message"] = session.Message, ["previewId"] = session.PreviewId,
                ["previewVisible"] = session.PreviewId != null && session.Ghost.IsVisible, ["previewPending"] = session.PreviewId != null && !session.Ghost.IsVisible, ["canAccept"] = false };
            // Row fields are renamed for the UI: kind "floor" becomes "alignment", status
            // "off-center" becomes "offset", and severity "info" becomes "low", "high" stays, and
            // anything else becomes "med". The title and reference depend on the kind.
            if (includeRows) reply["rows"] = new JArray((report?.Rows ?? new List<RiserReviewRow>()).Select(row => new JObject { ["id"] = row.Id, ["kind"] = row.Kind == "floor" ? "alignment" : row.Kind, ["status"] = row.Status == "off-center" ? "offset" : row.Status, ["severity"] = row.Severity == "info" ? "low" : row.Severity == "high" ? "high" : "med", ["title"] = row.Kind == "wall" ? "In-wall riser · " + row.PrimaryElementId : row.Kind == "floor" ? "Floor-to-floor · " + row.LevelText : "Scan coverage", ["description"] = row.Reason, ["elementIds"] = new JArray(row.HostElementIds), ["source"] = row.SourceLinkName + (row.WallId == null ? "" : " · Wall " + row.WallId), ["reference"] = row.Kind == "wall" ? (session.Settings.CenterReference == "core-center" ? "Core center (not a verified cavity)" : "Finished wall center") : row.LevelText, ["offsetIn"] = row.OffsetIn, ["offsetXIn"] = row.OffsetXIn, ["offsetYIn"] = row.OffsetYIn, ["availableIn"] = row.AvailableIn, ["requiredIn"] = row.RequiredIn, ["canPreview"] = row.CanPreview, ["previewReason"] = row.CanPreview ? "Shows the centering target only; no connected run is modified." : "This result has no verified centering target." }));
            return reply;
        }
        static string RoutingDocumentKey(Document doc)
        {
            return DocumentSessionIdentity.GetToken(doc);
        }
        static Level ActiveRoutingLevel(UIDocument uidoc)
        {
            // Returns a level only when the active view is a plan view; otherwise null.
            return (uidoc?.ActiveView as ViewPlan)?.GenLevel;
        }
    }
}
