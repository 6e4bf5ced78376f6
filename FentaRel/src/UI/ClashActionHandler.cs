/*
 * Runs the Revit work that the Clash Navigator pane asks for. A caller sets Pending, and
 * TargetClash or LinkVisibility when the action needs them, then raises an external event. Revit
 * calls Execute, which checks the beta expiry, dispatches on Pending and reports through
 * OnComplete with a success flag and the exception message. Zoom reuses or creates the navigator
 * 3D view inside a transaction and fits its section box to the clash. After the commit it
 * activates that view, selects the clashing elements and zooms around them. The auto-offset
 * actions wrap ClashService.AutoOffset in a transaction, and the detect paths publish a fresh
 * report in NewReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Models;
using FentaRel.Services;

namespace FentaRel.UI
{
    /// <summary>
    /// Handles all Revit API operations triggered from the Clash Navigator pane.
    /// Raised via ExternalEvent so Revit API calls run in a valid API context.
    /// </summary>
    public partial class ClashActionHandler : IExternalEventHandler
    {
        /// <summary>
        /// Only the auto-offset paths use _doc; zoom and link visibility take the document from the
        /// UIApplication that Revit passes to Execute.
        /// </summary>
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly ClashService _service;
        private const string NavViewName = "CLASH – Navigator";
        /// <summary>What an auto-offset says when Revit rolls its moves back at commit.</summary>
        internal const string RolledBackOffsetNote = "Revit rolled the offset back. Nothing was moved.";

        /// <summary>What action to perform when Execute is called.</summary>
        public enum ActionKind
        {
            ZoomToClash,
            ApplyLinkVisibility,
            AutoOffsetSingle,
            AutoOffsetAll,
            ReDetect,
        }

        /// <summary>
        /// These inputs are read only when Revit runs Execute, so they must be set before the event
        /// is raised; a later change overwrites what the pending run will see.
        /// </summary>
        public ActionKind Pending { get; set; }
        public ClashResult TargetClash { get; set; }
        /// <summary>
        /// Keys are integer ids of link instances in the active document; true unhides the instance
        /// in the navigator view and false hides it.
        /// </summary>
        public Dictionary<int, bool> LinkVisibility { get; set; }

        /// <summary>Set by a re-detection; null until one has run.</summary>
        public ClashReport NewReport { get; private set; }

        /// <summary>Called after Execute() completes.</summary>
        public Action<bool, string> OnComplete { get; set; }

        public ClashActionHandler(Document doc, UIDocument uidoc, ClashService service)
        {
            _doc = doc;
            _uidoc = uidoc;
            _service = service;
        }

        public string GetName() => "Clash Navigator Action";

        /// <summary>
        /// Every outcome reaches OnComplete exactly once from the finally block: the expiry return
        /// gives (false, message), a thrown exception gives (false, its Message), and a normal
        /// dispatch gives (true, "").
        /// </summary>
        public void Execute(UIApplication app)
        {
            bool success = false;
            string error = "";
            try
            {
                // The early return skips the dispatch but still runs the finally block, so the
                // caller sees success false with this text.
                if (AppRuntimeService.IsBetaBuildExpired())
                {
                    error = "This Beta build has expired. Install the latest approved Beta.";
                    return;
                }

                switch (Pending)
                {
                    case ActionKind.ZoomToClash:
                        ExecuteZoom(app);
                        break;
                    case ActionKind.ApplyLinkVisibility:
                        ExecuteApplyLinkVisibility(app);
                        break;
                    case ActionKind.AutoOffsetSingle:
                        ExecuteAutoOffsetSingle();
                        break;
                    case ActionKind.AutoOffsetAll:
                        ExecuteAutoOffsetAll();
                        break;
                    case ActionKind.ReDetect:
                        ExecuteReDetect();
                        break;
                }
                // Reached only if the dispatched method returns without throwing. A no-op return,
                // such as a null TargetClash in auto-offset, also counts as success.
                success = true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                OnComplete?.Invoke(success, error);
            }
        }

        // ── Zoom to clash ──────────────────────────────────────────────────────────

        private void ExecuteZoom(UIApplication app)
        {
            // A missing target or missing bounds throws here, before any transaction starts, so
            // the document is left unchanged and OnComplete gets the message.
            if (TargetClash?.ClashBounds == null)
                throw new InvalidOperationException("No clash bounds available.");

            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc.Document;

            View3D? view;
            // Creating the view, changing its visibility and setting the section box all modify
            // the document, so they share one transaction.
            using (Transaction trans = new(doc, "Clash Navigator – Zoom"))
            {
                trans.Start();

                view = GetOrCreateNavView(doc);
                FentaRel.Commands.FentaRelHubCommand.ApplyNavigatorVisibility(doc, view);

                // Apply link visibility before zoom
                if (LinkVisibility != null)
                    ApplyLinkVisibilityToView(doc, view, LinkVisibility);

                // Ensure BOTH clashing elements are visible in the dedicated Navigator view.
                if (TargetClash.LinkInstanceId != null && TargetClash.LinkInstanceId != ElementId.InvalidElementId)
                {
                    // Each element is unhidden in its own try, so a failure on one still lets the
                    // other be shown. Because this runs after ApplyLinkVisibilityToView, a link
                    // instance that LinkVisibility hid is shown again when it takes part in this
                    // clash.
                    try
                    {
                        view.UnhideElements(new List<ElementId>
                            { TargetClash.LinkInstanceId });
                    }
                    catch { /* element may have been deleted — harmless */ }
                }
                if (TargetClash.HostElementId != null && TargetClash.HostElementId != ElementId.InvalidElementId)
                {
                    try
                    {
                        view.UnhideElements(new List<ElementId>
                            { TargetClash.HostElementId });
                    }
                    catch { /* host may have been deleted — harmless */ }
                }

                // The section box matches the clash bounds exactly. The 3-foot padding is applied
                // only to the camera zoom further down.
                view.SetSectionBox(TargetClash.ClashBounds);

                if (!view.IsSectionBoxActive)
                    view.IsSectionBoxActive = true;

                try { view.DisplayStyle = DisplayStyle.Shading; } catch { }

                // The view switch below runs after this commit because Revit does not allow the
                // active view to change while a transaction is open.
                trans.Commit();
            }

            // ── Force activation and verify ──────────────────────────────────────────────
            bool activated = false;
            // At most two tries, with every error swallowed. For example, if the first set or
            // refresh fails and the second leaves ActiveView on the navigator view, activated
            // becomes true and the loop stops.
            for (int attempt = 0; attempt < 2 && !activated; attempt++)
            {
                try { uidoc.ActiveView = view; } catch { }
                try { uidoc.RefreshActiveView(); } catch { }
                try
                {
                    if (uidoc.ActiveView != null && uidoc.ActiveView.Id == view.Id) activated = true;
                }
                catch { }
            }

            // Failure is surfaced instead of silently continuing in another view.
            if (!activated)
            {
                // The transaction has already committed, so the navigator view and its section box
                // stay in the document even though the zoom is reported as failed.
                throw new InvalidOperationException(
                    $"Could not switch to '{view.Name}'. Open your Clash Navigator "
                    + "view manually and try Zoom to Clash again.");
            }

            // ── Select + isolate the clash elements so they are obviously visible ──────
            // Must run AFTER ActiveView is committed.
            try
            {
                // colliRefs feeds the selection and may hold references into a linked document;
                // isolateIds holds only ids that belong to the active document.
                List<Reference> colliRefs = new();
                List<ElementId> isolateIds = new();

                // Host-model element
                if (TargetClash.HostElementId != null && TargetClash.HostElementId != ElementId.InvalidElementId)
                {
                    // GetElement returns null for a deleted element, so the pattern test skips it
                    // rather than throwing.
                    if (doc.GetElement(TargetClash.HostElementId) is Element hostEl)
                    {
                        try { colliRefs.Add(new Reference(hostEl)); } catch { }
                        isolateIds.Add(hostEl.Id);
                    }
                }

                // Linked-model element (selection requires a Reference relative to the link instance)
                if (TargetClash.LinkInstanceId != null
                    && TargetClash.LinkInstanceId != ElementId.InvalidElementId
                    && TargetClash.LinkedElementId != null
                    && TargetClash.LinkedElementId != ElementId.InvalidElementId)
                {
                    if (doc.GetElement(TargetClash.LinkInstanceId) is RevitLinkInstance linkInst
                        && linkInst.GetLinkDocument() is Document linkDoc
                        && linkDoc.GetElement(TargetClash.LinkedElementId) is Element linkedEl)
                    {
                        // CreateLinkReference turns a reference inside the link document into one
                        // that the host document's selection can accept through the link instance.
                        try { colliRefs.Add(new Reference(linkedEl).CreateLinkReference(linkInst)); } catch { }
                        // Link-document ids belong to a different Document, so they are not isolated.
                    }
                }
                else if (TargetClash.LinkedElementId != null
                    && TargetClash.LinkedElementId != ElementId.InvalidElementId
                    && doc.GetElement(TargetClash.LinkedElementId) is Element linkedHostEl)
                {
                    // Single-model clash (no link instance): both elements are in THIS doc
                    try { colliRefs.Add(new Reference(linkedHostEl)); } catch { }
                    // This branch is used only when the clash has no valid link instance, so the
                    // "linked" element is taken from the active document and is isolated together
                    // with the host.
                    isolateIds.Add(linkedHostEl.Id);
                }

                // SetReferences replaces the current selection rather than adding to it.
                if (colliRefs.Count > 0)
                    uidoc.Selection.SetReferences(colliRefs);

                if (isolateIds.Count > 0)
                {
                    // A failure here is ignored, and the explicit zoom below still runs
                    // afterwards.
                    try { uidoc.ShowElements(isolateIds); } catch { }
                }
            }
            catch { /* selection is best-effort — failure must not roll back ActiveView */ }

            // Zoom in the new active view.
            try
            {
                BoundingBoxXYZ bb = TargetClash.ClashBounds;
                if (bb != null)
                {
                    // Revit's internal unit is the foot, so each side grows by 3 feet; for
                    // example, Min (10, 4, 0) becomes (7, 1, -3).
                    XYZ min = new XYZ(bb.Min.X - 3.0, bb.Min.Y - 3.0, bb.Min.Z - 3.0);
                    XYZ max = new XYZ(bb.Max.X + 3.0, bb.Max.Y + 3.0, bb.Max.Z + 3.0);

                    // The navigator may not be listed among the open UI views right after
                    // activation, so the code refreshes once and searches again. If it is still
                    // missing, the zoom is skipped without error.
                    UIView uv = uidoc.GetOpenUIViews()
                        .FirstOrDefault(v => v.ViewId == view.Id);
                    if (uv == null)
                    {
                        try { uidoc.RefreshActiveView(); } catch { }
                        uv = uidoc.GetOpenUIViews()
                        .FirstOrDefault(v => v.ViewId == view.Id);
                    }
                    uv?.ZoomAndCenterRectangle(min, max);
                }
            }
            catch { }
        }

        /// <summary>
        /// A null LinkVisibility returns at once and is still reported as success. Otherwise the
        /// navigator view is created if it does not exist yet, even though only visibility is being
        /// changed.
        /// </summary>
        private void ExecuteApplyLinkVisibility(UIApplication app)
        {
            if (LinkVisibility == null) return;

            Document doc = app.ActiveUIDocument.Document;
            using (Transaction trans = new(doc, "Clash Navigator – Apply Link Visibility"))
            {
                trans.Start();
                View3D view = GetOrCreateNavView(doc);
                ApplyLinkVisibilityToView(doc, view, LinkVisibility);
                trans.Commit();
            }
        }

        /// <summary>
        /// Ids that do not resolve to a RevitLinkInstance are skipped, and hide or unhide errors
        /// are ignored per entry. For example, {12345: false} hides instance 12345 only if that id
        /// is a link instance.
        /// </summary>
        private static void ApplyLinkVisibilityToView(Document doc, View view, Dictionary<int, bool> visibility)
        {
            foreach (var kvp in visibility)
            {
                var linkId = new ElementId(kvp.Key);
                var linkInst = doc.GetElement(linkId) as RevitLinkInstance;
                if (linkInst == null) continue;

                try
                {
                    if (kvp.Value)
                        view.UnhideElements(new List<ElementId> { linkId });
                    else
                        view.HideElements(new List<ElementId> { linkId });
                }
                catch { }
            }
        }

        // ── Auto-offset ────────────────────────────────────────────────────────────

        private void ExecuteAutoOffsetSingle()
        {
            if (TargetClash == null) return;
            // Captured before AutoOffset can change it, so a rolled-back commit puts the clash
            // back in the state it had before.
            bool wasResolved = TargetClash.IsResolved;
            using Transaction trans = new(_doc, "Clash Navigator – Auto-Offset");
            trans.Start();
            _service.AutoOffset(new List<ClashResult> { TargetClash });
            // Revit can roll the move back at commit; the clash then keeps its state and the
            // failure reaches OnComplete.
            if (trans.Commit() != TransactionStatus.Committed)
            {
                TargetClash.IsResolved = wasResolved;
                throw new InvalidOperationException(RolledBackOffsetNote);
            }
        }

        /// <summary>
        /// Detection runs again before offsetting, so the offset works on current geometry rather
        /// than on a report the pane may be holding. If the commit fails, the throw leaves
        /// NewReport at its previous value.
        /// </summary>
        private void ExecuteAutoOffsetAll()
        {
            ClashReport report = _service.DetectClashes();
            using (Transaction trans = new(_doc, "Clash Navigator – Auto-Offset All"))
            {
                trans.Start();
                _service.AutoOffset(report.Clashes);
                if (trans.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException(RolledBackOffsetNote);
            }
            // A second detection after the commit makes NewReport reflect the moved elements.
            NewReport = _service.DetectClashes(); // re-detect after offset
        }

        private void ExecuteReDetect()
        {
            NewReport = _service.DetectClashes();
        }

        // ── Helpers ────────────────────────────────────────────────────────────────

        private View3D GetOrCreateNavView(Document doc)
        {
            // Shading is set only on a freshly created view here; ExecuteZoom sets it again on
            // every zoom.
            View3D view = ClashNavigatorViews.GetOrCreate(doc, NavViewName, out bool isNew);
            if (isNew)
            {
                try { view.DisplayStyle = DisplayStyle.Shading; } catch { }
            }
            return view;
        }
    }
}
