/*
 * Chooses a 90° elbow button from the fabrication service that a source part belongs to, and
 * checks that replacement buttons and parts stay in that service. ReadLoaded builds a map of the
 * project's loaded services keyed by service ID. RequireElbow checks the document and part,
 * compares the part's service ID with any value recorded at preview, finds the service in that map
 * and scans its palettes for the closest elbow. Every failed check throws
 * InvalidOperationException with a message for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Routing
{
    internal static class FabRerouteServiceSelection
    {
        /// <summary>
        /// Result of RequireElbow: the service ID the search used and the elbow button it chose.
        /// </summary>
        internal sealed class Selection
        {
            internal int ServiceId;
            internal FabricationServiceButton Elbow;
        }

        internal static IDictionary<int, FabricationService> ReadLoaded(Document document)
        {
            var loaded = new Dictionary<int, FabricationService>();
            foreach (FabricationService service in LoadedFabricationServices.Get(
                FabricationConfiguration.GetFabricationConfiguration(document)))
            {
                // Null entries are skipped. A repeated service ID throws rather than letting one
                // entry overwrite another, so a lookup by ID never has to choose between two
                // services.
                if (service == null) continue;
                if (loaded.ContainsKey(service.ServiceId))
                    throw new InvalidOperationException(
                        "Revit returned an ambiguous loaded fabrication service. Reopen the tool and retry.");
                loaded.Add(service.ServiceId, service);
            }
            return loaded;
        }

        internal static Selection RequireElbow(
            Document document,
            FabricationPart source,
            IDictionary<int, FabricationService> loaded,
            int? expectedServiceId = null)
        {
            if (document == null || !document.IsValidObject ||
                source == null || !source.IsValidObject ||
                source.Document == null || !source.Document.IsValidObject ||
                !source.Document.Equals(document))
                throw new InvalidOperationException("The fabrication run is no longer in this open project. Run Inspect again.");

            int serviceId = source.ServiceId;
            // A caller that recorded the service ID at preview passes it here, so a part whose
            // service changed since then is rejected.
            if (expectedServiceId != null && serviceId != expectedServiceId.Value)
                throw new InvalidOperationException(
                    "The run's fabrication service changed after preview. Run Inspect again.");

            FabricationService service;
            if (loaded == null || !loaded.TryGetValue(serviceId, out service))
                throw new InvalidOperationException(
                    "The run's fabrication service (ID " + serviceId + ") is not loaded in this project. " +
                    "Load that exact service and run Inspect again.");

            var elbow = FindElbowButton(service, 90.0);
            if (elbow == null)
                throw new InvalidOperationException(
                    "The run's loaded fabrication service (ID " + serviceId + ") has no matching 90° elbow. " +
                    "Load suitable parts in that service and run Inspect again.");
            RequireButton(elbow, serviceId);
            return new Selection { ServiceId = serviceId, Elbow = elbow };
        }

        internal static void RequireButton(FabricationServiceButton button, int expectedServiceId)
        {
            if (button == null || button.ServiceId != expectedServiceId)
                throw new InvalidOperationException(
                    "The replacement fitting does not belong to the run's fabrication service. Nothing was applied.");
        }

        internal static void RequirePart(FabricationPart part, int expectedServiceId)
        {
            if (part == null || !part.IsValidObject || part.ServiceId != expectedServiceId)
                throw new InvalidOperationException(
                    "Revit created a replacement part with a different fabrication service. The jog was rejected.");
        }

        /// <summary>
        /// Walks every palette and button, skipping any call that throws and any button whose
        /// service differs. Among names containing "elbow" or "bend" it keeps the one whose parsed
        /// angle is nearest the target. If PaletteCount throws, the result is null, which
        /// RequireElbow reports as having no matching elbow.
        /// </summary>
        private static FabricationServiceButton FindElbowButton(FabricationService service, double targetAngleDeg)
        {
            FabricationServiceButton best = null;
            double bestDelta = double.MaxValue;
            int panelCount;
            try { panelCount = service.PaletteCount; }
            catch { return null; }

            for (int p = 0; p < panelCount; p++)
            {
                int count;
                try { count = service.GetButtonCount(p); }
                catch { continue; }
                for (int i = 0; i < count; i++)
                {
                    FabricationServiceButton b;
                    string name;
                    try
                    {
                        b = service.GetButton(p, i);
                        if (b?.Name == null || b.ServiceId != service.ServiceId) continue;
                        name = b.Name.ToLowerInvariant();
                    }
                    catch { continue; }

                    if (!name.Contains("elbow") && !name.Contains("bend")) continue;

                    double angle = ParseElbowAngleDeg(name);
                    if (angle <= 0) continue;
                    double delta = Math.Abs(angle - targetAngleDeg);

                    bool isLr = name.Contains(" lr") || name.Contains("(lr)") || name.Contains("long radius");
                    // A later long-radius name wins when its delta is within 0.5 of the best so
                    // far, even if slightly worse. Example: "90 elbow" sets bestDelta 0; a later
                    // "89.7 elbow lr" has delta 0.3, which is under 0.5 from 0, so it replaces the
                    // first and bestDelta becomes 0.3.
                    bool better = delta < bestDelta ||
                                  (best != null && Math.Abs(delta - bestDelta) < 0.5 && isLr);
                    if (!better) continue;
                    bestDelta = delta;
                    best = b;
                }
            }
            // The best match must be within 5° of the target. An 87° best gives 3 and is returned;
            // a 60° best gives 30, so the result is null.
            return bestDelta <= 5.0 ? best : null;
        }

        /// <summary>
        /// Names that give a fraction of a turn map to fixed angles first, so "1/4 bend" gives 90.
        /// Otherwise the first 1–3 digit number in (0, 180] is used. Returns 0 when nothing fits,
        /// and the caller treats that as no angle.
        /// </summary>
        private static double ParseElbowAngleDeg(string lowercaseName)
        {
            if (string.IsNullOrEmpty(lowercaseName)) return 0;
            if (Regex.IsMatch(lowercaseName, @"\b1/4\s*bend\b")) return 90;
            if (Regex.IsMatch(lowercaseName, @"\b1/6\s*bend\b")) return 60;
            if (Regex.IsMatch(lowercaseName, @"\b1/8\s*bend\b")) return 45;
            if (Regex.IsMatch(lowercaseName, @"\b1/12\s*bend\b")) return 30;
            if (Regex.IsMatch(lowercaseName, @"\b1/16\s*bend\b")) return 22.5;
            if (Regex.IsMatch(lowercaseName, @"\b1/32\s*bend\b")) return 11.25;
            foreach (Match match in Regex.Matches(lowercaseName, @"\b(\d{1,3}(?:\.\d+)?)\b"))
            {
                double v;
                if (!double.TryParse(match.Groups[1].Value, out v) || v <= 0 || v > 180) continue;
                bool hasDegreeMarker = lowercaseName.Contains(v + "°") || lowercaseName.Contains(v + " deg") || lowercaseName.Contains(v + "deg");
                // Numbers under 10 count only with a degree marker right after them. In "2 inch 90
                // elbow" the 2 is skipped and 90 is returned, while "8° elbow" gives 8.
                if (v < 10 && !hasDegreeMarker) continue;
                return v;
            }
            return 0;
        }
    }
}
