using System;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.UI;

namespace FentaRel.Services
{
    /// Wire UIApplication.SelectionChanged → FentaRelPane.EmitEvent("properties/selection-changed").
    /// Revit fires SelectionChanged on every click including rubber-band
    /// drags — debounce it (120ms) so the web panel isn't flooded with events.
    public static class SelectionPushService
    {
        private static bool _attached;
        private static DispatcherTimer _debounce;

        public static void Attach(UIApplication uiapp)
        {
            // The static flag prevents a second subscription, which would cause every debounce to
            // restart twice.
            if (_attached || uiapp == null) return;
            try
            {
                uiapp.SelectionChanged += OnSelectionChanged;
                _attached = true;
            }
            catch { /* ignore */ }
        }

        private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Nothing to do until some page has subscribed to properties/selection-changed.
                if (!FentaRel.UI.FentaRelPane.PropertiesConsumerSeen) return;
                if (_debounce == null)
                {
                    // The timer is created lazily on the first event, so it binds to the
                    // dispatcher of the thread that raised it.
                    _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
                    _debounce.Tick += (_, __) =>
                    {
                        // The timer stops before emitting, so each burst of changes produces
                        // exactly one event.
                        _debounce.Stop();
                        try { FentaRelPane.Instance.EmitEvent("properties/selection-changed", null); }
                        catch { /* ignore */ }
                    };
                }
                // Restarting the timer on each change pushes the emit back until 120 ms have
                // passed with no further selection change.
                _debounce.Stop();
                _debounce.Start();
            }
            catch { /* ignore */ }
        }
    }
}
