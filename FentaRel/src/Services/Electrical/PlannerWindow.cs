/*
 * Builds JSON inventories for electrical conduit planning in Revit. A reader scans the family
 * instances of the host model or of one directly linked model. It sorts each instance by category,
 * connector domains and electrical-system membership, then returns capped lists with counts and
 * completeness flags. A separate static helper checks a route object and picks the horizontal
 * segments a headroom query should use. It takes the given shared-trunk segments if there are any,
 * and otherwise the distinct horizontal path legs that lie at the proposed elevation. Both report
 * most failures as "unresolved" entries rather than as thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Reads electrical family instances from one source document; Read is the entry point, and the
    /// two static Classify methods hold the status rules it applies to each instance.
    /// </summary>
    public sealed class ConduitProjectDeviceInventoryReader
    {
        /// <summary>
        /// Document that Read resolves "host" to, and through which it finds linked sources by key.
        /// </summary>
        private readonly Document host;
        public ConduitProjectDeviceInventoryReader(Document host) { if (host == null) throw new ArgumentNullException("host"); this.host = host; }
        /// <summary>
        /// Narrows "assigned-native-base-equipment" by panel selection and passes every other
        /// status through unchanged. For example, with 3 assigned panels it returns
        /// "assigned-selected-panels" when 3 are selected,
        /// "assigned-mixed-selected-and-outside-panels" when 2 are selected, and
        /// "assigned-outside-selected-panels" when 0 are selected.
        /// </summary>
        public static string ClassifyScope(string status, bool selectedScope, int assignedPanelCount, int selectedAssignedCount)
        {
            // The selected count must be a subset of the assigned count, so it can never exceed it
            // or be negative.
            if (assignedPanelCount < 0 || selectedAssignedCount < 0 || selectedAssignedCount > assignedPanelCount) throw new ArgumentException("Exact assigned-panel subset counts required.");
            if (status != "assigned-native-base-equipment" || !selectedScope) return status;
            return selectedAssignedCount != 0 ? (selectedAssignedCount >= assignedPanelCount ? "assigned-selected-panels" : "assigned-mixed-selected-and-outside-panels") : "assigned-outside-selected-panels";
        }
        /// <summary>
        /// The checks run in priority order and the first match wins. An equipment-category
        /// instance is therefore always routed to separate review, even when its connectors could
        /// not be read.
        /// </summary>
        public static string ClassifyFacts(bool knownLoadCategory, bool equipmentCategory, bool hasMepModel, bool hasElectricalDomain, bool containmentOnly, bool connectorRead, bool membershipRead, int assignedPanelCount, int electricalSystemCount)
        {
            if (equipmentCategory) return "electrical-equipment-separate-role-review";
            // Containment-only means cable-tray/conduit connectors and no other kind; it is
            // excluded only when the connectors were actually read.
            if (containmentOnly && !hasElectricalDomain && connectorRead) return "excluded-containment-only";
            // Neither a load category nor an electrical connector: a clean connector read puts the
            // instance out of scope, while a failed read leaves its domain unresolved.
            if (!knownLoadCategory && !hasElectricalDomain) return connectorRead ? "outside-electrical-load-scope" : "unresolved-connector-domain";
            if (!hasMepModel || !connectorRead || !hasElectricalDomain) return "unresolved-missing-native-electrical-endpoint";
            if (!membershipRead) return "unresolved-native-electrical-membership";
            if (assignedPanelCount > 0) return "assigned-native-base-equipment";
            // Membership was read with no panel: zero systems means an unassigned load, while
            // systems without any base-equipment panel stay unresolved.
            return electricalSystemCount == 0 ? "unassigned-native-electrical-load" : "unresolved-system-without-base-equipment";
        }
        private static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        /// <summary>
        /// Prefixes the UniqueId with the source key, so the same element seen through two sources
        /// gets two distinct keys.
        /// </summary>
        private static string Key(string source, string uid) { return source + "|" + uid; }
        /// <summary>
        /// Returns a result object that is always populated, even on early exits. The counts,
        /// arrays, truncation flag and completeness flags are filled in after the scan, or with
        /// their defaults when the scan stops early.
        /// </summary>
        public JObject Read(string sourceKey, JArray selectedPanelKeys = null)
        {
            JArray devices = new JArray(), unassigned = new JArray(), outside = new JArray(), equipment = new JArray(), unresolved = new JArray();
            // Starts from failure defaults, so any early return reports ok=false and
            // complete=false.
            JObject result = new JObject { ["ok"] = false, ["complete"] = false, ["deviceCount"] = 0, ["assignedDeviceCount"] = 0, ["unassigned"] = unassigned, ["outsideSelectedPanels"] = outside, ["devices"] = devices, ["equipment"] = equipment, ["unresolved"] = unresolved, ["truncated"] = false, ["excludedContainmentCount"] = 0, ["scannedFamilyInstanceCount"] = 0, ["sourceKey"] = sourceKey, ["scope"] = "Native host/direct-loaded-source electrical family-instance completeness only. No circuit assignment or electrical design is inferred or changed." };
            bool truncated = false; int count = 0, assigned = 0, excluded = 0, scanned = 0, objects = 0;
            // Keeps at most 10000 unresolved entries; anything past that only sets truncated,
            // which in turn blocks "complete".
            Action<string, string> unresolve = delegate (string key, string reason)
            { if (unresolved.Count < 10000) unresolved.Add(new JObject { ["key"] = key, ["reason"] = reason }); else truncated = true; };
            // A selection must hold at most 10000 entries, all strings, none blank, and no
            // duplicates under ordinal comparison. A bad selection stops the read before any scan.
            if (selectedPanelKeys != null && (selectedPanelKeys.Count > 10000 || selectedPanelKeys.Any(k => k.Type != JTokenType.String) || selectedPanelKeys.Values<string>().Any(string.IsNullOrWhiteSpace) || selectedPanelKeys.Values<string>().Distinct(StringComparer.Ordinal).Count() != selectedPanelKeys.Count))
            { unresolve("selection", "Unique actual selected panel keys required."); return result; }
            // A null selection means no panel scope is applied at all, which differs from an empty
            // selection where every panel counts as outside.
            System.Collections.Generic.HashSet<string> selected = selectedPanelKeys == null ? null : new System.Collections.Generic.HashSet<string>(selectedPanelKeys.Values<string>(), StringComparer.Ordinal);
            try
            {
                Document doc; Transform t;
                // "host" is the only literal key; any other key is looked up as a link instance,
                // and the link's total transform maps its coordinates into host space.
                if (sourceKey == "host") { doc = host; t = Transform.Identity; }
                else { RevitLinkInstance link = host.GetElement(sourceKey) as RevitLinkInstance; if (link == null || link.GetLinkDocument() == null) { unresolve(sourceKey, "Requested direct linked source unavailable/unloaded."); return result; } doc = link.GetLinkDocument(); t = link.GetTotalTransform(); }
                result["sourceProjectInfoUniqueId"] = doc.ProjectInformation.UniqueId;
                // The source transform is echoed so consumers can relate link-space data to the
                // host-space positions written below.
                result["sourceTransform"] = new JObject { ["origin"] = new JArray(t.Origin.X, t.Origin.Y, t.Origin.Z), ["basisX"] = new JArray(t.BasisX.X, t.BasisX.Y, t.BasisX.Z), ["basisY"] = new JArray(t.BasisY.X, t.BasisY.Y, t.BasisY.Z), ["basisZ"] = new JArray(t.BasisZ.X, t.BasisZ.Y, t.BasisZ.Z) };
                foreach (FamilyInstance inst in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType())
                {
                    // The 50001st instance stops the scan, marks truncation and leaves the
                    // inventory incomplete.
                    if (++scanned > 50000) { truncated = true; unresolve(sourceKey, "Family-instance scan cap50000 reached; inventory incomplete."); break; }
                    string key = Key(sourceKey, inst.UniqueId);
                    try
                    {
                        // View-specific instances are skipped and are not counted as devices.
                        if (inst.ViewSpecific) continue;
                        long? cat = inst.Category?.Id.Value;
                        // Only electrical fixtures, lighting fixtures and lighting devices count
                        // as load categories.
                        bool load = cat == (long)BuiltInCategory.OST_ElectricalFixtures || cat == (long)BuiltInCategory.OST_LightingFixtures || cat == (long)BuiltInCategory.OST_LightingDevices;
                        bool equipCategory = cat == (long)BuiltInCategory.OST_ElectricalEquipment;
                        MEPModel model = inst.MEPModel;
                        // connectorRead starts true, so an instance with no MEP model reads as
                        // having no connectors rather than as unreadable.
                        bool connectorRead = true, electricalDomain = false, containmentDomain = false, unknownDomain = false;
                        try
                        {
                            if (model != null)
                            {
                                ConnectorManager mgr = model.ConnectorManager;
                                if (mgr == null) { connectorRead = false; }
                                else
                                    foreach (Connector conn in mgr.Connectors)
                                    {
                                        // Any connector that is neither electrical nor
                                        // cable-tray/conduit sets unknownDomain, which later stops
                                        // the instance from counting as containment-only.
                                        if (conn.Domain == Domain.DomainElectrical) { electricalDomain = true; } else if (conn.Domain == Domain.DomainCableTrayConduit) { containmentDomain = true; } else { unknownDomain = true; }
                                    }
                            }
                        }
                        catch (System.Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { connectorRead = false; }
                        // Drops instances with no electrical relevance early, but only when their
                        // connectors were read; unreadable ones still go on to classification.
                        if (!load && !equipCategory && !electricalDomain && !containmentDomain && connectorRead) continue;
                        bool membershipRead = true; int systems = 0;
                        SortedSet<string> panelKeys = new SortedSet<string>(StringComparer.Ordinal); JArray rows = new JArray();
                        // Systems are ordered by UniqueId so rows are stable from run to run. A
                        // null system set counts as empty, and any system without base equipment
                        // clears membershipRead.
                        try { if (model != null) foreach (ElectricalSystem system in (model.GetElectricalSystems() ?? new HashSet<ElectricalSystem>()).OrderBy(s => s.UniqueId, StringComparer.Ordinal)) { systems++; FamilyInstance panel = system.BaseEquipment; string panelKey = panel == null ? null : Key(sourceKey, panel.UniqueId); if (panelKey != null) panelKeys.Add(panelKey); rows.Add(new JObject { ["key"] = Key(sourceKey, system.UniqueId), ["uniqueId"] = system.UniqueId, ["baseEquipmentKey"] = panelKey }); if (panel == null) membershipRead = false; } } catch (System.Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { membershipRead = false; }
                        string status = ClassifyFacts(load, equipCategory, model != null, electricalDomain, containmentDomain && !unknownDomain, connectorRead, membershipRead, panelKeys.Count, systems);
                        if (status == "excluded-containment-only") { excluded++; continue; }
                        // outsideSelected is set when any assigned panel falls outside the
                        // selection, which covers both the mixed and the fully outside cases.
                        if (status == "outside-electrical-load-scope") { continue; } status = ClassifyScope(status, selected != null, panelKeys.Count, selected == null ? 0 : panelKeys.Count(p => selected.Contains(p))); bool outsideSelected = selected != null && panelKeys.Count > 0 && panelKeys.Any(p => !selected.Contains(p));
                        // position and positionKind hold "unavailable" placeholders until the
                        // location step below replaces them.
                        JObject item = new JObject { ["key"] = key, ["uniqueId"] = inst.UniqueId, ["id"] = inst.Id.Value, ["name"] = inst.Name, ["category"] = inst.Category?.Name, ["categoryId"] = cat, ["sourceKey"] = sourceKey, ["nativeClass"] = inst.GetType().FullName, ["status"] = status, ["nativeElectricalDomain"] = electricalDomain, ["nativeContainmentDomain"] = containmentDomain, ["connectorRead"] = connectorRead, ["membershipRead"] = membershipRead, ["electricalSystems"] = rows, ["assignedPanelKeys"] = new JArray(panelKeys), ["outsideSelectedPanelKeys"] = new JArray(selected == null ? Enumerable.Empty<string>() : panelKeys.Where(p => !selected.Contains(p))), ["position"] = null, ["positionKind"] = "unavailable", ["levelUniqueId"] = (doc.GetElement(inst.LevelId) as Level)?.UniqueId };
                        try
                        {
                            XYZ position = (inst.Location as LocationPoint)?.Point;
                            string positionKind = "native-location-point";
                            // Falls back to the centre of the model bounding box. For example, min
                            // (0,0,0) and max (2,4,6) give (1,2,3) before the box's own transform
                            // is applied.
                            if (position == null) { BoundingBoxXYZ box = inst.get_BoundingBox(null); if (box != null) { position = box.Transform.OfPoint((box.Min + box.Max) * 0.5); positionKind = "native-bounds-center-inspection-only"; } }
                            if (position != null)
                            {
                                // Brings the point into host coordinates; for the host source the
                                // transform is the identity.
                                position = t.OfPoint(position);
                                // A non-finite point leaves position null and the kind
                                // "unavailable".
                                if (Finite(position.X) && Finite(position.Y) && Finite(position.Z)) { item["position"] = new JObject { ["x"] = position.X, ["y"] = position.Y, ["z"] = position.Z }; item["positionKind"] = positionKind; }
                            }
                        }
                        catch (System.Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { item["positionKind"] = "unreadable"; }
                        // Equipment goes to its own list and is not added to deviceCount, but it
                        // shares the objects counter and its 10000 cap with the devices list.
                        if (equipCategory) { if (equipment.Count < 10000) { equipment.Add(item); objects++; } else truncated = true; continue; }
                        // Counts and unresolved entries are recorded before the object cap check,
                        // so deviceCount still covers devices that are left out of the list.
                        count++; if (panelKeys.Count > 0) assigned++;
                        if (status.StartsWith("unresolved-", StringComparison.Ordinal)) unresolve(key, status);
                        if (objects >= 10000) { truncated = true; continue; }
                        objects++; devices.Add(item);
                        // Deep clones give each list its own copy of the row.
                        if (status == "unassigned-native-electrical-load") unassigned.Add(item.DeepClone()); if (outsideSelected) outside.Add(item.DeepClone());
                    }
                    catch (System.Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { unresolve(key, "Native family inventory failed: " + ex.GetType().FullName + ": " + ex.Message); }
                }
                // ok is also set when the scan stopped at its cap, since truncation is reported on
                // its own.
                result["ok"] = true;
            }
            catch (System.Exception ex) when (!(ex is Autodesk.Revit.Exceptions.RegenerationFailedException)) { unresolve(sourceKey, "Source inventory failed: " + ex.GetType().FullName + ": " + ex.Message); }
            result["unassignedDeviceCount"] = unassigned.Count;
            // The assignment review is complete only when there are no unassigned devices, no
            // unresolved entries and no truncation.
            result["assignmentReviewComplete"] = unassigned.Count == 0 && unresolved.Count == 0 && !truncated;
            result["deviceCount"] = count; result["assignedDeviceCount"] = assigned; result["equipmentCount"] = equipment.Count; result["excludedContainmentCount"] = excluded; result["scannedFamilyInstanceCount"] = scanned; result["reportedNativeObjectCount"] = objects;
            // complete needs ok, no truncation and an empty unresolved list.
            result["truncated"] = truncated; result["complete"] = (bool)result["ok"] && !truncated && unresolved.Count == 0; return result;
        }
    }
    /// <summary>
    /// Checks route JSON and picks the horizontal segments a headroom check should run against.
    /// </summary>
    public static class ConduitProjectHeadroomSegments
    {
        /// <summary>
        /// An absent value counts as false; any other non-boolean token throws instead of being
        /// coerced.
        /// </summary>
        public static bool Enabled(JToken value)
        {
            if (value == null) return false;
            if (value.Type != JTokenType.Boolean) throw new InvalidOperationException("projectApproachHeadroom must be an explicit boolean.");
            return (bool)value;
        }
        private static double Number(JToken token)
        {
            // Only numeric JSON tokens are accepted, so numeric strings are rejected; magnitudes
            // above 10000000 are rejected as well.
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) throw new InvalidOperationException("Finite numeric route coordinates required.");
            double n = (double)token; if (double.IsNaN(n) || double.IsInfinity(n) || Math.Abs(n) > 10000000) throw new InvalidOperationException("Invalid route coordinate."); return n;
        }
        private static double[] Point(JToken token)
        {
            JObject p = token as JObject; if (p == null) throw new InvalidOperationException("Actual object route points required.");
            return new[] { Number(p["x"]), Number(p["y"]), Number(p["z"]) };
        }
        /// <summary>
        /// Builds a round-trip, culture-invariant key per point. Negative zero is turned into 0 so
        /// that -0.0 and 0.0 give the same key.
        /// </summary>
        private static string Key(double[] p) { return string.Join("|", Array.ConvertAll(p, delegate(double n) { return (n == 0 ? 0.0 : n).ToString("R", System.Globalization.CultureInfo.InvariantCulture); })); }
        /// <summary>
        /// Compares coordinates exactly, with no tolerance.
        /// </summary>
        private static bool Same(double[] a, double[] b) { return a[0] == b[0] && a[1] == b[1] && a[2] == b[2]; }
        /// <summary>
        /// Returns ok with a basis label and segments, or ok=false with an emptied segment list and
        /// one unresolved reason.
        /// </summary>
        public static JObject Select(JObject route)
        {
            JArray segments = new JArray(), unresolved = new JArray();
            JObject result = new JObject { ["ok"] = false, ["segments"] = segments, ["basis"] = "unavailable", ["unresolved"] = unresolved };
            try
            {
                JArray input = route == null ? null : route["trunkSegments"] as JArray;
                if (input == null) throw new InvalidOperationException("Actual shared-trunk array required.");
                // The proposed elevation is required and checked even when shared-trunk segments
                // are used.
                double elevation = Number(route["proposedElevationFt"]);
                if (input.Count > 0)
                {
                    if (input.Count > 64) throw new InvalidOperationException("Headroom query supports at most64 actual shared-trunk segments.");
                    foreach (JToken token in input)
                    {
                        JObject seg = token as JObject;
                        if (seg == null) throw new InvalidOperationException("Malformed shared-trunk segment.");
                        double[] a = Point(seg["start"]), b = Point(seg["end"]);
                        // Each trunk segment must have distinct endpoints and exactly equal Z
                        // values.
                        if (Same(a, b) || a[2] != b[2]) throw new InvalidOperationException("Shared-trunk segments must be nonzero and horizontal.");
                        segments.Add(seg.DeepClone());
                    }
                    result["basis"] = "actual-shared-trunk-segments";
                }
                else
                {
                    JArray paths = route["orderedPaths"] as JArray;
                    // Ordered paths are used only when the trunk array is empty, and must number
                    // between 1 and 8192.
                    if (paths == null || paths.Count == 0 || paths.Count > 8192) throw new InvalidOperationException("Bounded existing ordered route paths required when no shared trunk exists.");
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal); int legCount = 0;
                    foreach (JToken pathToken in paths)
                    {
                        JObject path = pathToken as JObject; JArray points = path == null ? null : path["points"] as JArray;
                        if (points == null || points.Count < 2 || points.Count > 8192) throw new InvalidOperationException("Malformed ordered path point inventory.");
                        double[] previous = Point(points[0]);
                        for (int i = 1; i < points.Count; i++)
                        {
                            if (++legCount > 100000) throw new InvalidOperationException("Ordered route leg inspection limit reached.");
                            double[] current = Point(points[i]);
                            // A leg qualifies only when it has nonzero length, is horizontal and
                            // sits at exactly the proposed elevation.
                            if (!Same(previous, current) && previous[2] == current[2] && previous[2] == elevation)
                            {
                                // Sorting the two point keys makes A→B and B→A the same pair, so a
                                // leg shared by several paths is added once.
                                string a = Key(previous), b = Key(current), pair = string.CompareOrdinal(a, b) < 0 ? a + ">" + b : b + ">" + a;
                                if (seen.Add(pair))
                                {
                                    if (segments.Count >= 64) throw new InvalidOperationException("More than64 distinct actual horizontal approach legs require a separate bounded headroom study.");
                                    // The index is taken before the add, so the first leg is
                                    // "project-approach-0"; the original point tokens are copied
                                    // as they are.
                                    segments.Add(new JObject { ["key"] = "project-approach-" + segments.Count, ["start"] = points[i - 1].DeepClone(), ["end"] = points[i].DeepClone(), ["sourcePathKey"] = path["key"]?.DeepClone(), ["sourceLegIndex"] = i - 1 });
                                }
                            }
                            // Advances on every leg, including legs that were skipped, so each leg
                            // joins adjacent points.
                            previous = current;
                        }
                    }
                    // Finding no qualifying leg is a failure, not an empty success.
                    if (segments.Count == 0) throw new InvalidOperationException("No nonzero existing horizontal route legs lie at the proposed routing elevation.");
                    result["basis"] = "actual-ordered-path-horizontal-approach-legs-no-shared-trunk";
                }
                result["ok"] = true;
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught here; partial segments are cleared so a
                // failed result carries none.
                segments.Clear();
                unresolved.Add(new JObject { ["key"] = "project-headroom-segments", ["reason"] = ex.Message });
            }
            return result;
        }
    }
}
