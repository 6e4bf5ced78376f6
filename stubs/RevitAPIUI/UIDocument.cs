// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): the open document as the user sees it (selection, active view).
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        private View _activeView;

        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(this);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        /// <summary>The UIApplication of this session (the stand-in host runs one).</summary>
        public UIApplication Application => UIApplication.Current;

        public View ActiveView
        {
            get { return _activeView ?? Document.ActiveView; }
            set
            {
                var previous = ActiveView;
                _activeView = value;
                if (previous?.Id != value?.Id) Application?.RaiseViewActivated(Document, previous, value);
            }
        }

        public void RequestViewChange(View view) { ActiveView = view; }

        // Nothing is drawn, so showing, refreshing and redrawing have nothing to do.
        public void ShowElements(ElementId elementId) { }
        public void ShowElements(ICollection<ElementId> elementIds) { }
        public void RefreshActiveView() { }
        public void UpdateAllOpenViews() { }

        public IList<UIView> GetOpenUIViews()
        {
            var views = new List<UIView>();
            if (ActiveView != null) views.Add(new UIView(ActiveView.Id));
            return views;
        }
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }

        // Nothing is drawn: zooming and closing only keep the call's shape.
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { }
        public void Close() { }
    }
}
