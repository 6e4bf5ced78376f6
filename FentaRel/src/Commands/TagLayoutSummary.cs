using System.Collections.Generic;
using System.Linq;
using FentaRel.Services;

namespace LiveFab.Common.Tagging
{
    /// <summary>
    /// One line on how the last tag layout went: tags moved, tags left in place (with why), tags
    /// still unresolved, and the layout's warning when it gave one.
    /// </summary>
    internal static class TagLayoutSummary
    {
        internal static string Describe(FabTagPlacementService.Result layout)
        {
            if (layout == null) return "";
            var parts = new List<string> { $"Layout: moved {layout.Nudged} tag(s)" };
            if (layout.LockedTags > 0)
            {
                string reasons = string.Join(", ", (layout.LockedReasons ?? new Dictionary<string, int>())
                    .OrderByDescending(r => r.Value).Select(r => $"{r.Value} {r.Key}"));
                parts.Add($"left {layout.LockedTags} in place" + (reasons.Length > 0 ? " (" + reasons + ")" : ""));
            }
            if (layout.UnresolvedTags > 0) parts.Add($"{layout.UnresolvedTags} unresolved");
            string line = string.Join("; ", parts) + ".";
            return layout.Warning != null ? line + "\n" + layout.Warning : line;
        }
    }
}
