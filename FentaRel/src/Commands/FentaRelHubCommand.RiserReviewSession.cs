/*
 * Keeps one riser-review session in step with Revit. Handlers for document, view and idle events
 * mark the session stale or cancelled when the scanned project changes, closes, loses focus or
 * sits unused. Attach subscribes those handlers and Dispose removes them, then releases the ghost
 * preview and cancels any scan. Invalidate and the idle timeout tear down the same way: set the
 * status and message, cancel the scan, then clear the preview.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;
using FentaRel.Services.Clash;
using FentaRel.Services.Clash.Risers;
using FentaRel.UI;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        private sealed partial class RiserReviewSession : IDisposable
        {
            internal readonly string Id = Guid.NewGuid().ToString("N");
            internal string Status = "running";
            internal readonly ClashGhostPreview Ghost = new ClashGhostPreview();
            /// <summary>
            /// Idle compares against this time, so a session with no update for over two minutes is
            /// cancelled.
            /// </summary>
            internal DateTime LastRequestUtc = DateTime.UtcNow;
            /// <summary>
            /// Each call adds one more subscription per event, while Dispose removes only one, so
            /// this should run once per session.
            /// </summary>
            internal void Attach()
            {
                Application.Application.DocumentChanged += Changed;
                Application.Application.DocumentClosing += Closing;
                Application.ViewActivated += ViewChanged;
                Application.Idling += Idle;
            }
            private void Changed(object sender, DocumentChangedEventArgs e)
            {
                try
                {
                    // Changes made while navigating that delete nothing and only add or modify
                    // views are ignored, so moving between views keeps the scan valid; any
                    // exception here falls through to Invalidate.
                    if (Navigating &&
                        FentaRel.Services.DocumentSessionIdentity.SameOpenDocument(Document, e.GetDocument()) &&
                        e.GetDeletedElementIds().Count == 0 &&
                        e.GetAddedElementIds().Concat(e.GetModifiedElementIds()).All(id => Document.GetElement(id) is View))
                        return;
                }
                catch { }
                Invalidate("The model or linked background changed. Run the riser scan again.");
            }
            private void Closing(object sender, DocumentClosingEventArgs e)
            {
                if (FentaRel.Services.DocumentSessionIdentity.SameOpenDocument(Document, e.Document))
                    Invalidate("The scanned Revit project was closed.");
            }
            private void ViewChanged(object sender, ViewActivatedEventArgs e)
            {
                try
                {
                    // Switching to another document invalidates the scan; a view switch in the
                    // same document only clears the preview unless it comes from navigation.
                    if (!FentaRel.Services.DocumentSessionIdentity.SameOpenDocument(Document, Application.ActiveUIDocument?.Document))
                        Invalidate("The active project changed. Run the riser scan in this project.");
                    else if (!Navigating)
                        ClearPreview("The view changed; the riser preview was cleared.");
                }
                catch { Invalidate("The Revit project is no longer available. Run a new riser scan."); }
            }
            private void Idle(object sender, IdlingEventArgs e)
            {
                // Terminal states return early, so the timeout fires at most once and does not
                // overwrite a stale or failed message.
                if (Status == "cancelled" || Status == "stale" || Status == "failed") return;
                // For example, an idle event 121 seconds after the last request cancels the
                // session, while one at 119 seconds does nothing.
                if (DateTime.UtcNow - LastRequestUtc > TimeSpan.FromMinutes(2))
                {
                    Status = "cancelled";
                    Message = "The inactive riser review ended. Start a new scan.";
                    CancelScan();
                    ClearPreview(null);
                }
            }
            internal void CancelScan()
            {
                // Cancel and Dispose are guarded separately, so a failing cancel still lets
                // dispose run.
                try { Scan?.Cancel(); } catch { }
                try { Scan?.Dispose(); } catch { }
            }
            internal void ClearPreview(string message)
            {
                bool had = PreviewId != null;
                PreviewId = null;
                try { Ghost.Clear(); } catch { }
                // A null message, as Invalidate and Idle pass, keeps the reason they just set.
                if (had && message != null) Message = message;
            }
            internal void Invalidate(string reason)
            {
                // The first reason wins; later invalidations and already cancelled sessions keep
                // their existing message.
                if (Status == "cancelled" || Status == "stale") return;
                Status = "stale";
                Message = reason;
                CancelScan();
                ClearPreview(null);
            }
            public void Dispose()
            {
                // Each removal is guarded on its own, so one failure does not leave the other
                // handlers attached.
                try { Application.Application.DocumentChanged -= Changed; } catch { }
                try { Application.Application.DocumentClosing -= Closing; } catch { }
                try { Application.ViewActivated -= ViewChanged; } catch { }
                try { Application.Idling -= Idle; } catch { }
                PreviewId = null;
                try { Ghost.Dispose(); } catch { }
                CancelScan();
            }
        }

        /// <summary>
        /// Only fabrication parts whose category id equals this exact value can be picked;
        /// references are always refused, so selection works on whole elements.
        /// </summary>
        private sealed class LayoutHangerPickFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) =>
                element is FabricationPart && element.Category?.Id.Value == -2008203L;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
