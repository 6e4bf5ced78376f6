// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI.Events): event arguments of the UI events the host raises.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        internal bool RaiseWithoutDelay { get; private set; }

        public void SetRaiseWithoutDelay() { RaiseWithoutDelay = true; }
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document, View previousActiveView, View currentActiveView)
        {
            Document = document;
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
        }

        public Document Document { get; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    /// <summary>
    /// Revit exposes the document and selection through public GetDocument and GetSelectedElements
    /// methods. Here they are internal properties that add-ins cannot read.
    /// </summary>
    public class SelectionChangedEventArgs : EventArgs
    {
        internal SelectionChangedEventArgs(Document document, ICollection<ElementId> selected)
        {
            Document = document;
            Selected = selected;
        }

        internal Document Document { get; }
        internal ICollection<ElementId> Selected { get; }
    }

    public class DockableFrameVisibilityChangedEventArgs : EventArgs
    {
        internal DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool dockableFrameShown)
        {
            PaneId = paneId;
            DockableFrameShown = dockableFrameShown;
        }

        public DockablePaneId PaneId { get; }
        public bool DockableFrameShown { get; }
    }

    public class ThemeChangedEventArgs : EventArgs
    {
    }

    public class ApplicationClosingEventArgs : EventArgs
    {
    }
}
