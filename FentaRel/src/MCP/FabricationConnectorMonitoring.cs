/*
 * Turns Revit document, view and selection events into revision counters, and drops cached
 * connector scans once those counters move. Attach subscribes four handlers and then marks the
 * monitor ready. Shutdown clears the flag, unsubscribes and invalidates everything. A document
 * change or close bumps the global revision and clears every scan. View activation and selection
 * change bump only their own counter and remove scans of the matching scope.
 */
using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Threading;
namespace FentaRel.MCP
{
    internal static class FabricationConnectorMonitoring
    {
        private static UIControlledApplication _application;
        /// <summary>
        /// _ready is an int rather than a bool so Volatile can read and write it; 1 means all
        /// handlers are attached.
        /// </summary>
        private static int _ready; private static long _revision, _viewRevision, _selectionRevision;
        internal static bool Ready => Volatile.Read(ref _ready) == 1;
        internal static long Revision => Interlocked.Read(ref _revision);
        /// <summary>
        /// Any scope other than "active-view" or "selection" returns 0, so such scans depend only
        /// on the global Revision.
        /// </summary>
        internal static long ScopeRevision(string scope) => scope == "active-view" ? Interlocked.Read(ref _viewRevision) : scope == "selection" ? Interlocked.Read(ref _selectionRevision) : 0;
        internal static void Attach(UIControlledApplication app)
        {
            // Shutdown runs first, so a second Attach detaches the handlers from the previous
            // application instead of subscribing twice.
            Shutdown();
            _application = app ?? throw new ArgumentNullException(nameof(app));
            // Ready is set only after all four subscriptions succeed; if one throws, Shutdown
            // removes whatever was added and the exception is rethrown.
            try { app.ControlledApplication.DocumentChanged += Changed; app.ControlledApplication.DocumentClosing += Closing; app.ViewActivated += ViewChanged; app.SelectionChanged += SelectionChanged; Volatile.Write(ref _ready, 1); }
            catch { Shutdown(); throw; }
        }
        internal static void Shutdown()
        {
            Volatile.Write(ref _ready, 0); var app = _application; _application = null;
            // Each removal has its own try, so one failing unsubscribe does not leave the
            // remaining handlers attached.
            if (app != null) { try { app.ControlledApplication.DocumentChanged -= Changed; } catch { } try { app.ControlledApplication.DocumentClosing -= Closing; } catch { } try { app.ViewActivated -= ViewChanged; } catch { } try { app.SelectionChanged -= SelectionChanged; } catch { } }
            InvalidateAll();
        }
        /// <summary>
        /// The counter moves before the scans are cleared, so a scan captured against the old
        /// revision cannot match again.
        /// </summary>
        internal static void InvalidateAll() { Interlocked.Increment(ref _revision); FabricationConnectorScans.Clear(); }
        private static void Changed(object sender, DocumentChangedEventArgs args) => InvalidateAll();
        private static void Closing(object sender, DocumentClosingEventArgs args) => InvalidateAll();
        private static void ViewChanged(object sender, ViewActivatedEventArgs args) { Interlocked.Increment(ref _viewRevision); FabricationConnectorScans.InvalidateScope("active-view"); }
        private static void SelectionChanged(object sender, SelectionChangedEventArgs args) { Interlocked.Increment(ref _selectionRevision); FabricationConnectorScans.InvalidateScope("selection"); }
    }
}
