using System;
using System.Linq;

namespace FentaRel.UI
{
    /// <summary>
    /// Classifies a hub/open-panel request: a known tool opens as a popup from the pane itself,
    /// "properties" needs the Revit API (its native dockable pane), and anything else is refused.
    /// </summary>
    internal static class PanelNavigationPolicy
    {
        // Sections a PanelWindow serves besides the HUD's panel tools.
        private static readonly string[] WindowSections = { "sheets", "spool-items" };

        internal static PanelNavigationKind Evaluate(string action, string path, string tool,
            out string section, out string targetTool)
        {
            section = null;
            targetTool = null;
            if (!string.Equals(action, "hub/open-panel", StringComparison.Ordinal))
                return PanelNavigationKind.NotNavigation;

            // "/clash", "panel/clash" and "clash" name the same section.
            string name = (path ?? "").Trim().Trim('/');
            if (name.StartsWith("panel/", StringComparison.OrdinalIgnoreCase)) name = name.Substring(6);
            if (name.Length == 0) return PanelNavigationKind.Invalid;

            if (string.Equals(name, "properties", StringComparison.OrdinalIgnoreCase))
            {
                section = "properties";
                return PanelNavigationKind.ApiRequired;
            }
            string known = HudQuickTools.Tools
                .Select(t => t.PanelPath)
                .Concat(WindowSections)
                .FirstOrDefault(p => p != null && string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
            if (known == null) return PanelNavigationKind.Invalid;
            section = known;
            targetTool = string.IsNullOrWhiteSpace(tool) ? null : tool.Trim();
            return PanelNavigationKind.Popup;
        }
    }
}
