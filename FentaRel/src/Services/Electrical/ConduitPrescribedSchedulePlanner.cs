/*
 * Turns a user-written raceway schedule into a layout-only proposal: it validates schedule, rack
 * and raceway sizes, forms packing groups, then packs them first-fit into horizontal strut tiers.
 * Every early exit returns the same result object with ok still false and the diagnostics gathered
 * so far. Without grouping each circuit gets its own raceway; with grouping, circuits whose fresh
 * metadata yields the same compatibility signature, size and manual sharing group share raceways
 * three at a time. Fill, ampacity and compliance fields are emitted as null or not-assessed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Electrical
{
    public static class ConduitPrescribedSchedulePlanner
    {
        /// <summary>
        /// Yields NaN for anything but a JSON integer or float, so missing or textual values are
        /// rejected by the Finite checks.
        /// </summary>
        private static double Number(JToken token)
        {
            return token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) ? (double)token : double.NaN;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static string Text(JToken token)
        {
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        public static JObject Plan(JObject schedule)
        {
            return Plan(schedule, null);
        }

        /// <summary>
        /// freshCircuitMetadata is read only when the schedule asks for grouping; the one-argument
        /// overload passes null, so a grouping schedule there always ends with a grouping
        /// diagnostic.
        /// </summary>
        public static JObject Plan(JObject schedule, JArray freshCircuitMetadata)
        {
            var diagnostics = new JArray();
            var conduits = new JArray();
            var tiers = new JArray();
            var placements = new JArray();
            // Diagnostics, conduits, tiers and placements are attached before validation and
            // filled in place, so later Add calls show up in the returned object.
            var result = new JObject
            {
                ["ok"] = false,
                ["completeInventoryProposal"] = false,
                ["canApply"] = false,
                ["sizingMode"] = "prescribed-raceways",
                ["complianceStatus"] = "not-assessed",
                ["reviewStatus"] = "layout-only-prescribed-sizes",
                ["diagnostics"] = diagnostics,
                ["conduits"] = conduits,
                ["tiers"] = tiers,
                ["sectionPlacements"] = placements,
                ["packingMethod"] = "deterministic-first-fit-not-global-optimum",
                ["summary"] = "Layout only: one user-selected raceway per explicit circuit. Conductors, fill, ampacity and code compliance are not assessed."
            };
            Action<string, string> diagnostic = delegate(string key, string message)
            {
                diagnostics.Add(new JObject { ["key"] = key, ["message"] = message });
            };

            if (schedule == null || Text(schedule["mode"]) != "prescribed-raceways")
            {
                diagnostic("mode", "Explicit prescribed-raceways opt-in is required.");
                return result;
            }
            bool grouping = schedule["grouping"] != null;
            if (grouping)
            {
                var groupingObject = schedule["grouping"] as JObject;
                // maxCircuitsPerRaceway must equal exactly 3; an integer 3 or float 3.0 passes,
                // while any other value or a missing one (NaN) fails.
                if (groupingObject == null || Text(groupingObject["mode"]) != "compatible-circuits" || Number(groupingObject["maxCircuitsPerRaceway"]) != 3)
                {
                    diagnostic("grouping", "Only explicit compatible-circuits layout with a maximum of three circuits per raceway is supported.");
                    return result;
                }
                if (freshCircuitMetadata == null || freshCircuitMetadata.Count == 0 || freshCircuitMetadata.Count > 10000 || freshCircuitMetadata.Any(delegate(JToken candidate) { return !(candidate is JObject); }))
                {
                    diagnostic("grouping", "Fresh server-read circuit metadata is required; schedule-supplied compatibility claims are not accepted.");
                    return result;
                }
                result["groupingMode"] = "compatible-circuits"; result["maxCircuitsPerRaceway"] = 3;
                result["groupingProvenance"] = "fresh-network-compatibility-layout-only";
                result["summary"] = "Layout only: at most three compatible actual circuits per selected raceway. Equipment feeds and unknown compatibility remain dedicated. Conductors, fill, ampacity and code sharing are not assessed.";
            }
            string name = Text(schedule["scheduleName"]);
            string source = Text(schedule["source"]);
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(source)) { diagnostic("schedule", "An explicit layout schedule name and source are required."); return result; }
            result["scheduleName"] = name; result["source"] = source;
            result["codeEdition"] = ((JToken)schedule["codeEdition"])?.DeepClone() ?? JValue.CreateNull();
            var sizes = schedule["racewaySizes"] as JArray;
            var circuits = schedule["circuits"] as JArray;
            var rack = schedule["rack"] as JObject;
            if (sizes == null || sizes.Count == 0 || sizes.Count > 64 || sizes.Any(delegate(JToken t) { return !(t is JObject); }) || circuits == null || circuits.Count == 0 || circuits.Count > 1000 || circuits.Any(delegate(JToken t) { return !(t is JObject); }) || rack == null) { diagnostic("inventory", "Provide 1–64 actual raceway-size objects, 1–1000 explicit circuit objects and a rack object."); return result; }
            double maximum = Number(rack["maxStrutWidthIn"]);
            double end = Number(rack["endAllowanceIn"]);
            double clear = Number(rack["clearSpacingIn"]);
            double vertical = Number(rack["tierClearanceIn"]);
            double depth = Number(rack["strutDepthIn"]);
            // Usable width is maximum minus both end allowances, so 2*end must stay below maximum;
            // clear spacing and tier clearance have no upper bound here.
            if (!Finite(maximum) || maximum <= 0 || maximum > 24 || !Finite(end) || end < 0 || 2 * end >= maximum || !Finite(clear) || clear < 0 || !Finite(vertical) || vertical < 0 || !Finite(depth) || depth <= 0)
            { diagnostic("rack", "Explicit finite rack dimensions must leave usable channel width within 24 inches."); return result; }
            result["maxStrutWidthIn"] = maximum; result["commonStrutWidthIn"] = maximum;

            var sizesByKey = new Dictionary<string, Size>(StringComparer.Ordinal);
            bool problem = false;
            foreach (var t in sizes.OfType<JObject>())
            {
                // A missing clampWidthIn falls back to the outer diameter; a present but
                // non-numeric one becomes NaN and is rejected.
                string key = Text(t["key"]); double od = Number(t["outerDiameterIn"]); double clampWidth = t["clampWidthIn"] == null ? od : Number(t["clampWidthIn"]);
                // Bad sizes set problem and continue, so every faulty size and circuit is reported
                // before the single return below.
                if (string.IsNullOrWhiteSpace(key) || sizesByKey.ContainsKey(key) || !Finite(od) || od <= 0 || !Finite(clampWidth) || clampWidth <= 0) { diagnostic(key ?? "size", "Duplicate/invalid raceway identity or actual outside/clamp dimension."); problem = true; continue; }
                // Width is the horizontal packing envelope, the larger of OD and clamp width; OD
                // alone drives tier height and vertical centring.
                sizesByKey.Add(key, new Size { Key = key, Label = Text(t["label"]) ?? key, OD = od, Width = Math.Max(od, clampWidth) });
            }
            var assigned = new HashSet<string>(StringComparer.Ordinal);
            // Ordinal key order makes conduit numbering and packing independent of the order
            // circuits appear in the schedule.
            var ordered = circuits.OfType<JObject>().OrderBy(delegate(JObject r) { return Text(r["key"]); }, StringComparer.Ordinal).ToList();
            foreach (var c in ordered)
            {
                string key = Text(c["key"]); string sizeKey = Text(c["prescribedRacewaySizeKey"]);
                // assigned.Add fails for a repeated key, so the first occurrence passes and each
                // later duplicate is reported.
                if (string.IsNullOrWhiteSpace(key) || !assigned.Add(key) || string.IsNullOrWhiteSpace(sizeKey) || !sizesByKey.ContainsKey(sizeKey)) { diagnostic(key ?? "circuit", "Each explicit unique circuit must select one available prescribed raceway size; no default size is inferred."); problem = true; }
            }
            if (problem) return result;

            var packingGroups = new List<List<JObject>>();
            if (!grouping)
            {
                packingGroups.AddRange(ordered.Select(delegate(JObject c) { return new List<JObject> { c }; }));
            }
            else
            {
                var metadataByKey = new Dictionary<string, JObject>(StringComparer.Ordinal);
                foreach (var candidate in freshCircuitMetadata.OfType<JObject>())
                {
                    string candidateKey = Text(candidate["key"]);
                    // Metadata entries whose keys match no schedule circuit are accepted and
                    // simply never looked up.
                    if (string.IsNullOrWhiteSpace(candidateKey) || metadataByKey.ContainsKey(candidateKey)) { diagnostic("grouping", "Fresh circuit metadata contains a missing or duplicate identity."); return result; }
                    metadataByKey.Add(candidateKey, candidate);
                }
                // Group keys are JSON array strings kept in ordinal order, which fixes the packing
                // order of groups; within a group circuits keep key order.
                var manualGroups = new SortedDictionary<string, List<JObject>>(StringComparer.Ordinal);
                foreach (var circuit in ordered)
                {
                    string key = (string)circuit["key"];
                    JObject actual; metadataByKey.TryGetValue(key, out actual);
                    string reason; string compatibility = Compatibility(actual, out reason);
                    JToken manual = circuit["sharingGroup"];
                    if (manual != null && manual.Type != JTokenType.String) { diagnostic(key, "Manual sharingGroup must be text and may only split an eligible compatibility group."); return result; }
                    // Dedicated keys embed the circuit key so each such circuit stays alone;
                    // compatible keys combine signature, prescribed size and manual sharing group
                    // (empty when absent), so a manual group can only split circuits that already
                    // match.
                    string groupKey = compatibility == null
                        ? new JArray("dedicated", key).ToString(Formatting.None)
                        : new JArray("compatible", compatibility, (string)circuit["prescribedRacewaySizeKey"], manual == null ? "" : (string)manual).ToString(Formatting.None);
                    if (compatibility == null) diagnostic(key, reason + " Circuit remains in its own prescribed raceway; no inventory was dropped.");
                    List<JObject> group;
                    if (!manualGroups.TryGetValue(groupKey, out group)) { group = new List<JObject>(); manualGroups.Add(groupKey, group); }
                    group.Add(circuit);
                }
                foreach (var group in manualGroups.Values)
                    for (int start = 0; start < group.Count; start += 3) packingGroups.Add(group.Skip(start).Take(3).ToList());
            }

            int tier = 0, next = 0;
            // used starts with both end allowances reserved; bearing is the top of the current
            // tier's strut and tierOd its tallest conduit.
            double used = 2 * end, bearing = 0, tierOd = 0;
            var tierConduits = new JArray(); bool fit = true;
            // Finishes a tier: shifts its placements by half the unused width to centre them,
            // records it, then raises bearing by the tallest OD plus tier clearance plus strut
            // depth.
            Action close = delegate
            {
                // Skips an empty tier, so the call after the loop adds no tier when no conduit was
                // placed.
                if (tierConduits.Count == 0) return;
                foreach (var placement in placements.OfType<JObject>().Where(delegate(JObject p) { return (int)p["tierIndex"] == tier; })) placement["xIn"] = (double)placement["xIn"] + (maximum - used) / 2;
                tiers.Add(new JObject { ["tierIndex"] = tier, ["widthIn"] = maximum, ["utilizedWidthIn"] = used,
                    ["bearingTopYIn"] = bearing, ["strutDepthIn"] = depth, ["conduitKeys"] = tierConduits });
                bearing += tierOd + vertical + depth; tier++; used = 2 * end; tierOd = 0; tierConduits = new JArray();
            };
            foreach (var itemGroup in packingGroups)
            {
                var first = itemGroup[0]; var size = sizesByKey[(string)first["prescribedRacewaySizeKey"]];
                string conduitKey = "conduit-" + (++next).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // An oversize raceway cannot fit even alone on a fresh tier; the 1e-9 tolerance
                // lets an exact fit pass.
                bool fits = 2 * end + size.Width <= maximum + 1e-9;
                var conduit = new JObject { ["key"] = conduitKey, ["racewaySizeKey"] = size.Key,
                    ["label"] = size.Label, ["circuitKeys"] = new JArray(itemGroup.Select(delegate(JObject c) { return (string)c["key"]; })),
                    ["circuitCount"] = itemGroup.Count,
                    ["outerDiameterIn"] = size.OD, ["packingWidthIn"] = size.Width, ["prescribedSizeStatus"] = "user-selected",
                    ["rackFitStatus"] = fits ? "proposed" : "unresolved-oversize",
                    ["physicalConductorCount"] = null, ["currentCarryingConductorCount"] = null,
                    ["occupiedAreaIn2"] = null, ["innerAreaIn2"] = null, ["fillFraction"] = null, ["fillLimit"] = null,
                    ["ampacityReviewStatus"] = "not-assessed-no-conductor-inventory" };
                conduits.Add(conduit);
                // An oversize conduit stays in conduits with no placement and consumes no tier
                // width, and it clears fit so the proposal is not complete.
                if (!fits) { fit = false; diagnostic(string.Join(",", itemGroup.Select(delegate(JObject c) { return (string)c["key"]; })),
                        grouping ? "Prescribed raceway/clamp envelope exceeds the common channel width; every grouped circuit remains in inventory but has no valid placement."
                        : "Prescribed raceway/clamp envelope exceeds the common channel width; circuit remains in inventory but has no valid placement."); continue; }
                double gap = tierConduits.Count == 0 ? 0 : clear;
                // First fit: if the item plus its gap overflows, the tier is closed and the item
                // starts a new one with no gap; the fits check above guarantees it then fits.
                if (used + gap + size.Width > maximum + 1e-9) { close(); gap = 0; }
                // x is measured from the rack centre before centring. Example: maximum 12, end 1,
                // first width 2 gives x = -6 + 2 - 1 + 0 + 1 = -4; closing with used 4 shifts it
                // by (12 - 4) / 2 = 4 to 0.
                placements.Add(new JObject { ["conduitKey"] = conduitKey, ["xIn"] = -maximum / 2 + used - end + gap + size.Width / 2,
                    ["yIn"] = bearing + size.OD / 2, ["outerDiameterIn"] = size.OD, ["packingWidthIn"] = size.Width, ["label"] = size.Label,
                    ["circuitKeys"] = ((JToken)conduit["circuitKeys"]).DeepClone(), ["tierIndex"] = tier });
                tierConduits.Add(conduitKey); used += gap + size.Width; tierOd = Math.Max(tierOd, size.OD);
            }
            close();
            // ok becomes true whenever any conduit was produced, even if some are
            // unresolved-oversize.
            result["ok"] = conduits.Count > 0;
            // Complete only when no raceway was oversize, each packing group got a placement and
            // the grouped circuit counts add up to the validated circuit count.
            result["completeInventoryProposal"] = fit && placements.Count == packingGroups.Count && conduits.Sum(delegate(JToken c) { return (int)c["circuitCount"]; }) == ordered.Count;
            return result;
        }

        /// <summary>
        /// Builds a compatibility signature from read metadata, or returns null with reason set
        /// when the circuit must stay dedicated.
        /// </summary>
        private static string Compatibility(JObject actual, out string reason)
        {
            reason = "Electrical compatibility is unavailable.";
            if (actual == null) return null;
            // Equipment feeds, by role or by any receiving equipment key, get their own reason;
            // every other failure keeps the generic unavailable reason.
            if (Text(actual["loadRole"]) == "equipment-feed" || (actual["receivingEquipmentKeys"] as JArray)?.Count > 0) { reason = "Equipment feeds are dedicated by layout policy."; return null; }
            string panel = Text(actual["panelKey"]), equipment = Text(actual["baseEquipmentKey"]), system = Text(actual["systemType"]);
            double voltage = Number(actual["voltageV"]); double poles = Number(actual["poles"]);
            var classifications = actual["loadClassificationKeys"] as JArray;
            // Requires panelKey equal to baseEquipmentKey, read statuses, a positive finite
            // voltage, a whole positive pole count no larger than int.MaxValue so the int cast
            // below cannot overflow, and only non-blank text classifications.
            if (string.IsNullOrWhiteSpace(panel) || panel != equipment || string.IsNullOrWhiteSpace(system)
                || Text(actual["circuitType"]) != "Circuit" || Text(actual["membershipStatus"]) != "read" || Text(actual["loadRole"]) != "branch-load"
                || Text(actual["voltageStatus"]) != "read" || !Finite(voltage) || voltage <= 0
                || Text(actual["polesStatus"]) != "read" || !Finite(poles) || poles <= 0 || poles != Math.Floor(poles) || poles > int.MaxValue
                || Text(actual["classificationStatus"]) != "read" || classifications == null || classifications.Count == 0
                || classifications.Any(delegate(JToken c) { return c.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)c); })) return null;
            // Classifications are deduplicated and sorted ordinally, so the same set in any order
            // or with repeats gives the same signature.
            string[] keys = classifications.Values<string>().Distinct(StringComparer.Ordinal).OrderBy(delegate(string c) { return c; }, StringComparer.Ordinal).ToArray();
            // Round-trip "R" formatting keeps distinct voltages distinct in the text, while an
            // integer 120 and a float 120.0 give the same signature.
            return new JArray(panel, equipment, system, "Circuit", voltage.ToString("R", System.Globalization.CultureInfo.InvariantCulture), (int)poles, new JArray(keys)).ToString(Formatting.None);
        }

        private sealed class Size
        {
            internal string Key;
            internal string Label;
            internal double OD;
            internal double Width;
        }
    }
}
