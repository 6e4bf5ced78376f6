/*
 * Registers a hidden-by-default dockable pane whose content is an empty border, docked at the top
 * with a minimum size of 260 wide by 100 high.
 */
using Autodesk.Revit.UI;

namespace FentaRel.UI
{
    internal sealed class LegacyHudPaneProvider : IDockablePaneProvider
    {
        public void SetupDockablePane(Autodesk.Revit.UI.DockablePaneProviderData data)
        {
            // Empty placeholder content; nothing is drawn in the pane.
            data.FrameworkElement = new System.Windows.Controls.Border();
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Top,
                MinimumHeight = 100,
                MinimumWidth = 260
            };
            data.EditorInteraction = new EditorInteraction(EditorInteractionType.Dismiss);
            data.VisibleByDefault = false;
        }
    }
}
