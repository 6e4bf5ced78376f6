/*
 * Finds a fabrication service button by name, or by its saved service, palette and button
 * position, and checks separately that it is a hanger. No lookup ever picks one of several
 * matches: an ambiguous name, a duplicated service id, or a saved position whose name has changed
 * all throw. The indexed overload falls back to name lookup when no indexes are saved. Resolve
 * searches the host service first, then every loaded service. Callers apply RequireHostableClamp
 * to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers
{
    /// <summary>Real palette lookup and the compatibility boundary for a hostable Pipe Clamp. Catalog/tap symbols are never client hardware.</summary>
    internal static class RackSupportCatalog
    {
        /// <summary>Resolves the user-selected clamp button exactly; duplicate loaded palette names are reported, not guessed.</summary>
        internal static FabricationServiceButton ResolveSelected(IList<FabricationService> loaded, string name)
        { return Resolve(loaded, name, null); }

        /// <summary>
        /// If all three saved indexes are null, the name alone is used. If only some are set, it
        /// throws. If all are set, the exact position must exist and still carry the saved name.
        /// </summary>
        internal static FabricationServiceButton ResolveSelected(IList<FabricationService> loaded, string name, int? serviceId, int? paletteIndex, int? buttonIndex)
        {
            if (serviceId == null && paletteIndex == null && buttonIndex == null) return ResolveSelected(loaded, name);
            if (serviceId == null || paletteIndex == null || buttonIndex == null)
                throw new InvalidOperationException("The selected rack support identity is incomplete. Reselect the exact loaded support and save.");
            // The service id must match exactly one loaded service; zero or duplicate matches both
            // throw below.
            var matches = (loaded ?? new List<FabricationService>()).Where(service => service.ServiceId == serviceId.Value).ToList();
            // Both indexes are bounds-checked against that service's palette count and per-palette
            // button count before GetButton is called.
            if (matches.Count != 1 || paletteIndex.Value < 0 || paletteIndex.Value >= matches[0].PaletteCount || buttonIndex.Value < 0 || buttonIndex.Value >= matches[0].GetButtonCount(paletteIndex.Value))
                throw new InvalidOperationException("The exact saved rack support is unavailable in loaded services. Reselect it; no substitute was chosen.");
            var selected = matches[0].GetButton(paletteIndex.Value, buttonIndex.Value);
            // The name is compared ignoring case. This catches a palette that has been reordered
            // so the saved position now holds a different button.
            if (selected == null || !string.Equals(selected.Name, name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The loaded support identity no longer matches its saved name. Reselect it; no substitute was chosen.");
            return selected;
        }

        /// <summary>Service-scoped lookup is preferred for duplicate names; an unscoped duplicate is an error, not a guess.</summary>
        internal static FabricationServiceButton Resolve(IList<FabricationService> loaded, string name, int? hostServiceId)
        {
            // A blank name returns null instead of throwing; RequireHostableClamp later reports
            // that as an unavailable clamp.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var services = (loaded ?? new List<FabricationService>()).Where(s => s != null).ToList();
            // Host scope: duplicates within the host service throw, and a single match wins. With
            // zero matches, or no loaded host service, the search continues across all services.
            if (hostServiceId != null)
            {
                var scoped = services.Where(s => s.ServiceId == hostServiceId.Value).ToList();
                if (scoped.Count > 1) throw new InvalidOperationException("The loaded host fabrication service identity is ambiguous. Reload the service before placing racks.");
                if (scoped.Count == 1)
                {
                    var exact = Matches(scoped[0], name);
                    if (exact.Count > 1) throw Ambiguous(name, "the pipe's loaded service");
                    if (exact.Count == 1) return exact[0];
                }
            }
            // The global search includes the host service again. For example, a name missing from
            // the host but present once elsewhere is returned, while no match at all yields null.
            var matches = services.SelectMany(s => Matches(s, name)).ToList();
            if (matches.Count > 1) throw Ambiguous(name, "multiple loaded service/palette entries");
            return matches.SingleOrDefault();
        }

        internal static void RequireHostableClamp(FabricationServiceButton button)
        {
            if (button == null) throw new InvalidOperationException("The selected pipe clamp is unavailable in the loaded fabrication services.");
            // Only buttons flagged as hangers pass; every other fabrication button is rejected by
            // name.
            if (!button.IsAHanger) throw new InvalidOperationException("Clamp '" + button.Name + "' is a non-hanger fabrication accessory and cannot be hosted by this rack tool. Select a compatible pipe-hosted fabrication clamp or load a physical clamp family with measurable geometry. Catalog symbols and markers are not verified pipe clamps.");
        }

        /// <summary>
        /// Walks every palette and button in the service and collects every case-insensitive name
        /// match, duplicates included, so callers can detect ambiguity.
        /// </summary>
        private static List<FabricationServiceButton> Matches(FabricationService service, string name)
        {
            var found = new List<FabricationServiceButton>();
            try
            {
                for (int p = 0; p < service.PaletteCount; p++)
                    for (int i = 0; i < service.GetButtonCount(p); i++)
                    {
                        var button = service.GetButton(p, i);
                        if (button != null && string.Equals(button.Name, name, StringComparison.OrdinalIgnoreCase)) found.Add(button);
                    }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                // A failure partway through is not treated as "not found". It is wrapped so no
                // partial result is used.
                throw new InvalidOperationException("The loaded fabrication palette could not be fully inspected for '" + name + "'. Reload the service; no substitute support was chosen. " + ex.Message, ex);
            }
            return found;
        }

        private static InvalidOperationException Ambiguous(string name, string scope)
        {
            return new InvalidOperationException("Rack support '" + name + "' matches " + scope + ". Choose a unique loaded support name or a matching button in the pipe's own service. No arbitrary support was selected.");
        }
    }
}
