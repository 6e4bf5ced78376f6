// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): the host's colour theme (always light here).
namespace Autodesk.Revit.UI
{
    public enum UITheme
    {
        Light,
        Dark
    }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme => UITheme.Light;
    }
}
