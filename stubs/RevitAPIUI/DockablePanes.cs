// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): dockable panes, kept as plain records (nothing is drawn).
using System;

namespace Autodesk.Revit.UI
{
    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }

        public override bool Equals(object obj) => obj is DockablePaneId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();

        public static bool operator ==(DockablePaneId a, DockablePaneId b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));
        public static bool operator !=(DockablePaneId a, DockablePaneId b) => !(a == b);
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>
    /// Revit's DockPosition also has Left, Right, Bottom and Tabbed. This stub offers only Top and
    /// Floating.
    /// </summary>
    public enum DockPosition
    {
        Top,
        Floating
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public double MinimumWidth { get; set; }
        public double MinimumHeight { get; set; }
    }

    public enum EditorInteractionType
    {
        KeepAlive,
        Dismiss
    }

    public class EditorInteraction
    {
        public EditorInteraction(EditorInteractionType type) { InteractionType = type; }

        internal EditorInteractionType InteractionType { get; }
    }

    public class DockablePaneProviderData
    {
        // Held as object: a WPF type in a field keeps Mono from loading the class.
        private object _frameworkElement;

        public System.Windows.FrameworkElement FrameworkElement
        {
            get { return (System.Windows.FrameworkElement)_frameworkElement; }
            set { _frameworkElement = value; }
        }

        public DockablePaneState InitialState { get; set; }
        public EditorInteraction EditorInteraction { get; set; }
        public bool VisibleByDefault { get; set; }
    }

    public class DockablePane
    {
        private readonly UIApplication _uiApplication;
        private bool _shown;

        internal DockablePane(UIApplication uiApplication, DockablePaneId id, string title, bool visibleByDefault)
        {
            _uiApplication = uiApplication;
            Id = id;
            Title = title;
            _shown = visibleByDefault;
        }

        internal DockablePaneId Id { get; }
        internal string Title { get; }

        public static bool PaneExists(DockablePaneId id) => UIApplication.Current?.HasDockablePane(id) == true;

        public void Show() { SetShown(true); }
        public void Hide() { SetShown(false); }
        public bool IsShown() => _shown;

        private void SetShown(bool shown)
        {
            if (_shown == shown) return;
            _shown = shown;
            _uiApplication.RaiseDockableFrameVisibilityChanged(Id, shown);
        }
    }
}
