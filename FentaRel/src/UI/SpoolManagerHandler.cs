/*
 * Runs queued actions on Revit's API context when the external event fires. Enqueue adds actions
 * under a lock. Execute drains the queue one action at a time, reporting each failure in a dialog
 * and moving on to the next. If the beta-expiry check succeeds, all pending actions are discarded.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FentaRel.UI
{
    /// <summary>
    /// Executes queued actions ON the Revit API context (required for all model changes / saves).
    /// </summary>
    public class SpoolManagerHandler : IExternalEventHandler
    {
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Shared between Enqueue callers and Execute, so every access goes through _lock.
        /// </summary>
        private readonly System.Collections.Generic.Queue<Action<Document, UIDocument>> _q = new System.Collections.Generic.Queue<Action<Document, UIDocument>>();
        private readonly object _lock = new object();

        public SpoolManagerHandler(Document doc, UIDocument uidoc)
        {
            _doc   = doc;
            _uidoc = uidoc;
        }

        public void Enqueue(Action<Document, UIDocument> action)
        {
            lock (_lock) { _q.Enqueue(action); }
        }

        public void Execute(UIApplication app)
        {
            while (true)
            {
                Action<Document, UIDocument> a;
                // Checked before every dequeue, so expiry also discards actions added while
                // draining.
                if (FentaRel.Services.AppRuntimeService.IsBetaBuildExpired())
                {
                    lock (_lock) { _q.Clear(); }
                    try { TaskDialog.Show("Spool Manager", "This Beta build has expired. Install the latest approved Beta."); } catch { }
                    return;
                }
                lock (_lock)
                {
                    if (_q.Count == 0) break;
                    // The lock is released before the action runs, so other threads can keep
                    // enqueuing without waiting on it.
                    a = _q.Dequeue();
                }
                // Each action gets the document captured at construction, not one taken from app.
                try { a(_doc, _uidoc); }
                catch (Exception ex)
                {
                    try { TaskDialog.Show("Spool Manager – Error", ex.Message); } catch {}
                }
            }
        }

        public string GetName() => "Spool Manager Action Handler";
    }
}
