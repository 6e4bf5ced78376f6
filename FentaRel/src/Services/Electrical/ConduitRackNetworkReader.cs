/*
 * Builds a JSON snapshot of electrical equipment from either the open Revit document or one of its
 * linked models. For one chosen panel, it adds that panel's assigned circuits and their member
 * elements, with positions mapped into host coordinates, connector inventories, hosting identity
 * and compatibility metadata. Read drives the whole flow: it lists sources, resolves the selected
 * document and its transform, and lists panels. It then walks the chosen panel's circuits, sharing
 * one ordinal-sorted member map so an element fed by several circuits is recorded once.
 * ReadCompatibility runs per circuit during the walk, while FinishCompatibility runs only after
 * every member exists. Most failures are caught locally and become status fields or diagnostics; a
 * failure that aborts the read leaves "ok" false.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Holds only the document reference, and each Read call builds its own JSON state, so nothing
    /// carries over between calls.
    /// </summary>
    public sealed class ConduitRackNetworkReader
    {
        /// <summary>
        /// The open document whose links are enumerated; the literal source key "host" selects this
        /// document itself.
        /// </summary>
        private readonly Document host;
        public ConduitRackNetworkReader(Document host)
        {
            this.host = host;
        }

        /// <summary>
        /// sourceKey is "host" or a link instance's UniqueId, and panelUniqueId optionally selects
        /// one panel whose circuits and members are read. memberLimit caps the number of distinct
        /// members. A result object is returned even when reading fails, with "ok" false and a
        /// "network-unavailable" diagnostic.
        /// </summary>
        public JObject Read(
            string sourceKey,
            string panelUniqueId = null,
            int memberLimit = 5000)
        {
            var diagnostics = new JArray();
            var sources = new JArray();
            var panels = new JArray();
            var circuits = new JArray();
            var members = new JArray();
            // The full result shape is created before any reading so a failed read still returns
            // every field; the arrays are shared references that later steps fill in place.
            var result = new JObject {
                ["ok"] = false,
                ["sources"] = sources,
                ["sourceKey"] = sourceKey,
                ["panels"] = panels,
                ["selectedPanelKey"] = null,
                ["circuits"] = circuits,
                ["members"] = members,
                ["diagnostics"] = diagnostics,
                ["truncated"] = false
            };
            // Local helper that appends to the shared diagnostics array; the key is left null for
            // snapshot-wide issues such as the member-limit notice.
            void Issue(
                string code,
                string message,
                string key = null)
            {
                diagnostics.Add(new JObject {
                    ["code"] = code,
                    ["message"] = message,
                    ["elementKey"] = key
                });
            }
            try
            {
                // Throwing here lands in the outer catch, so a missing or invalid document yields
                // ok false plus a diagnostic instead of an exception to the caller.
                if (host == null || !host.IsValidObject)
                    throw new System.InvalidOperationException("No open host document.");
                Document selected = null;
                // Stays identity when the host is selected; a selected link replaces it with that
                // link's total transform, so every position and connector is reported in host
                // coordinates.
                Transform selectedTr = Transform.Identity;
                // The host is listed as the first source whatever key was requested.
                sources.Add(Source(
                    "host", host.Title, false, host, Transform.Identity));
                if (sourceKey == "host")
                    selected = host;
                // Links are ordered by UniqueId for deterministic output. An unloaded link is
                // still listed (its GetLinkDocument result is null, giving "loaded" false), but
                // selecting it leaves selected null and aborts below.
                foreach (var linked in new FilteredElementCollector(host)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .OrderBy(x => x.UniqueId, System.StringComparer.Ordinal))
                {
                    // A link that throws while being inspected is reported by its UniqueId and
                    // left out of the sources list.
                    try
                    {
                        var linkedDoc = linked.GetLinkDocument();
                        var tr = linked.GetTotalTransform();
                        sources.Add(Source(
                            linked.UniqueId,
                            linked.Name,
                            true,
                            linkedDoc,
                            tr));
                        if (sourceKey == linked.UniqueId)
                        {
                            selected = linkedDoc;
                            selectedTr = tr;
                        }
                    }
                    catch
                    {
                        Issue(
                            "link-source-unreadable",
                            "A linked source could not be inspected.",
                            linked.UniqueId);
                    }
                }
                // Reached for an unknown key, an unloaded link, or a link whose inspection threw.
                if (selected == null)
                    throw new System.InvalidOperationException(
                        "The selected source is unavailable or unloaded.");
                // Clamps the limit to the range 1 through 5000; for example 0 or -5 becomes 1 and
                // 10000 becomes 5000.
                memberLimit = System.Math.Max(
                    1, System.Math.Min(memberLimit, 5000));
                // Panels are the non-type family instances in the electrical equipment category of
                // the selected document, sorted by UniqueId.
                var panelRecords = new FilteredElementCollector(selected)
                    .OfCategory(
                        BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType()
                    .OfType<FamilyInstance>()
                    .OrderBy(x => x.UniqueId, System.StringComparer.Ordinal)
                    .ToList();
                foreach (var panel in panelRecords)
                {
                    // Each panel gets the common element record, with its position transformed by
                    // the selected source's transform.
                    var dto = Element(panel, sourceKey, selectedTr);
                    try
                    {
                        // A null MEPModel or null system set counts as 0, while an exception
                        // records null plus a diagnostic, so "unknown" stays distinct from "none".
                        dto["circuitCount"] =
                            panel.MEPModel?.GetAssignedElectricalSystems()
                                ?.Count ?? 0;
                    }
                    catch
                    {
                        dto["circuitCount"] = null;
                        Issue(
                            "panel-circuits-unreadable",
                            "Assigned circuits could not be read.",
                            (string)dto["key"]);
                    }
                    panels.Add(dto);
                }
                // Circuits and members are read only when a panel is requested; otherwise the
                // snapshot holds sources and panels and still finishes with ok true.
                if (!string.IsNullOrEmpty(panelUniqueId))
                {
                    // The panel is matched by exact UniqueId among the panels just listed; if it
                    // is gone from the selected source, the whole read aborts.
                    var panel = panelRecords.SingleOrDefault(
                        x => x.UniqueId == panelUniqueId);
                    if (panel == null)
                        throw new System.InvalidOperationException(
                            "The selected electrical equipment is no longer available.");
                    var selectedPanelKey = ConduitRackNetworkModels.Key(
                        sourceKey, panel.UniqueId);
                    result["selectedPanelKey"] = selectedPanelKey;
                    // Member records are keyed by element key with ordinal ordering, so an element
                    // shared by several circuits is stored once and members come out sorted; the
                    // count of this map is what memberLimit caps.
                    var memberDtos =
                        new System.Collections.Generic.SortedDictionary<
                            string, JObject>(System.StringComparer.Ordinal);
                    // If the load classification definitions cannot be listed, this stays empty,
                    // so the native-name fallback in ReadCompatibility cannot resolve any
                    // classification.
                    var classificationDefinitions = new JArray();
                    try
                    {
                        classificationDefinitions = new JArray(new FilteredElementCollector(selected)
                            .OfClass(typeof(ElectricalLoadClassification))
                            .Cast<ElectricalLoadClassification>()
                            .OrderBy(x => x.UniqueId, System.StringComparer.Ordinal)
                            .Select(x => new JObject {
                                ["name"] = x.Name,
                                ["key"] = ConduitRackNetworkModels.Key(sourceKey, x.UniqueId)
                            }));
                    }
                    catch { }
                    // A null set leaves the circuits list empty while the read still succeeds.
                    var assigned =
                        panel.MEPModel?.GetAssignedElectricalSystems();
                    if (assigned != null)
                    {
                        foreach (var system in assigned.OrderBy(
                            x => x.UniqueId,
                            System.StringComparer.Ordinal))
                        {
                            var circuitKey =
                                ConduitRackNetworkModels.Key(
                                    sourceKey,
                                    system.UniqueId);
                            // membershipStatus starts as "read" and may drop to "truncated" or
                            // "unreadable"; FinishCompatibility treats only "read" as complete
                            // membership.
                            var circuit = new JObject {
                                ["key"] = circuitKey,
                                ["uniqueId"] = system.UniqueId,
                                ["id"] = system.Id.Value,
                                ["panelKey"] = selectedPanelKey,
                                ["name"] = system.Name,
                                ["members"] = new JArray(),
                                ["membershipStatus"] = "read"
                            };
                            // The circuit is added before its remaining fields are read, so
                            // partial data stays in the snapshot if a later step throws.
                            circuits.Add(circuit);
                            // Voltage, poles and load classification are read from the system's
                            // own elements here, independent of the member limit applied below.
                            ReadCompatibility(
                                system, circuit, sourceKey, classificationDefinitions);
                            try
                            {
                                circuit["systemType"] =
                                    system.SystemType.ToString();
                            }
                            catch
                            {
                                circuit["systemType"] = null;
                                Issue(
                                    "system-type-unreadable",
                                    "Electrical system type is unavailable.",
                                    circuitKey);
                            }
                            try
                            {
                                circuit["circuitType"] =
                                    system.CircuitType.ToString();
                            }
                            catch
                            {
                                circuit["circuitType"] = null;
                                Issue(
                                    "circuit-type-unreadable",
                                    "Circuit type is unavailable.",
                                    circuitKey);
                            }
                            try
                            {
                                // A missing or different BaseEquipment only adds a diagnostic; the
                                // circuit is still reported under the selected panel.
                                var assignedPanel = system.BaseEquipment;
                                circuit["baseEquipmentKey"] =
                                    assignedPanel == null
                                        ? null
                                        : ConduitRackNetworkModels.Key(
                                            sourceKey,
                                            assignedPanel.UniqueId);
                                if (assignedPanel == null ||
                                    assignedPanel.UniqueId != panel.UniqueId)
                                    Issue(
                                        "base-equipment-mismatch",
                                        "Assigned system does not identify the selected panel as BaseEquipment.",
                                        circuitKey);
                                // An exception anywhere in this loop abandons the remaining
                                // members of this circuit only, while members already linked stay
                                // in place.
                                foreach (Element element in system.Elements
                                    .Cast<Element>()
                                    .OrderBy(
                                        x => x.UniqueId,
                                        System.StringComparer.Ordinal))
                                {
                                    var key = ConduitRackNetworkModels.Key(
                                        sourceKey, element.UniqueId);
                                    // Members already seen through an earlier circuit are reused
                                    // without counting against the limit; only new elements are
                                    // checked.
                                    if (!memberDtos.TryGetValue(
                                        key, out var member))
                                    {
                                        // Once the map is full, new elements are skipped but the
                                        // loop continues, so already-known members still get
                                        // linked. With a limit of 1 and a circuit containing A and
                                        // B, A is stored, B is skipped, and that circuit is marked
                                        // truncated.
                                        if (memberDtos.Count >= memberLimit)
                                        {
                                            result["truncated"] = true;
                                            circuit["membershipStatus"] =
                                                "truncated";
                                            continue;
                                        }
                                        member = Element(
                                            element, sourceKey, selectedTr);
                                        member["circuitKeys"] = new JArray();
                                        ReadMember(
                                            element,
                                            member,
                                            sourceKey,
                                            selectedTr,
                                            Issue);
                                        memberDtos.Add(key, member);
                                    }
                                    ((JArray)circuit["members"]).Add(key);
                                    var circuitKeys =
                                        (JArray)member["circuitKeys"];
                                    // Keeps each member's circuitKeys free of repeated entries.
                                    if (!circuitKeys.Values<string>()
                                        .Contains(circuitKey))
                                        circuitKeys.Add(circuitKey);
                                }
                            }
                            catch
                            {
                                Issue(
                                    "circuit-members-unreadable",
                                    "Circuit membership is incomplete or unavailable.",
                                    circuitKey);
                                circuit["membershipStatus"] = "unreadable";
                            }
                        }
                    }
                    // Runs only after every circuit has been walked, because role detection
                    // depends on member fields such as categoryId and downstream circuits.
                    foreach (JObject circuit in circuits.OfType<JObject>())
                        FinishCompatibility(circuit, memberDtos);
                    // SortedDictionary enumeration yields members in ordinal key order.
                    foreach (var member in memberDtos.Values)
                        members.Add(member);
                }
                // A truncated snapshot still ends with ok true but carries this snapshot-wide
                // diagnostic.
                if ((bool)result["truncated"])
                    Issue(
                        "member-limit",
                        "Member limit reached; this snapshot is incomplete and cannot authorize placement.");
                result["ok"] = true;
            }
            catch (System.Exception e)
            {
                // Any escaped exception leaves ok false; arrays already filled before the failure
                // remain in the result.
                Issue("network-unavailable", e.Message);
            }
            // The fingerprint is computed after every other field is set, on both the success and
            // failure paths.
            result["fingerprint"] =
                ConduitRackNetworkModels.Fingerprint(result);
            return result;
        }

        /// <summary>
        /// Fills voltage, poles and load classification on a circuit. Each value is first set to
        /// null or "unavailable", so any failed or rejected read leaves an explicit unavailable
        /// status rather than a missing field.
        /// </summary>
        private static void ReadCompatibility(
            ElectricalSystem system,
            JObject circuit,
            string sourceKey,
            JArray definitions)
        {
            circuit["voltageV"] = null;
            circuit["voltageStatus"] = "unavailable";
            circuit["voltageProvenance"] = new JObject {
                ["parameter"] = "RBS_ELEC_VOLTAGE",
                ["outputUnit"] = "volts"
            };
            circuit["poles"] = null;
            circuit["polesStatus"] = "unavailable";
            try
            {
                var voltage = system.get_Parameter(
                    BuiltInParameter.RBS_ELEC_VOLTAGE);
                // Only a double-valued parameter whose data type is electrical potential is
                // accepted, so the value can be converted from internal units to volts.
                if (voltage != null && voltage.HasValue &&
                    voltage.StorageType == StorageType.Double &&
                    voltage.Definition.GetDataType() ==
                        SpecTypeId.ElectricalPotential)
                {
                    var internalValue = voltage.AsDouble();
                    var volts = UnitUtils.ConvertFromInternalUnits(
                        internalValue, UnitTypeId.Volts);
                    // Non-finite, zero or negative results are rejected; for example a converted
                    // value of 0 keeps voltageStatus "unavailable" and voltageV null.
                    if (!double.IsNaN(volts) &&
                        !double.IsInfinity(volts) && volts > 0)
                    {
                        circuit["voltageV"] = volts;
                        circuit["voltageStatus"] = "read";
                        // Records the raw internal value and the spec type id alongside the
                        // converted volts so the conversion can be traced.
                        circuit["voltageProvenance"]["rawInternal"] =
                            internalValue;
                        circuit["voltageProvenance"]["specTypeId"] =
                            voltage.Definition.GetDataType().TypeId;
                    }
                }
            }
            catch { }
            try
            {
                var poles = system.PolesNumber;
                // Only 1, 2 or 3 poles are accepted; a value such as 0 or 4 leaves poles null and
                // polesStatus "unavailable".
                if (poles >= 1 && poles <= 3)
                {
                    circuit["poles"] = poles;
                    circuit["polesStatus"] = "read";
                }
            }
            catch { }
            // Collects distinct classification keys in ordinal order, so members sharing one
            // classification produce a single key.
            var classifications = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);
            var complete = true;
            var inspected = 0;
            try
            {
                // Each member must carry an ElementId parameter that resolves, in the member's own
                // document, to a load classification element. Any member failing this makes the
                // set incomplete, though keys found on other members are still kept.
                foreach (Element member in system.Elements)
                {
                    inspected++;
                    var parameter = member.get_Parameter(
                        BuiltInParameter.RBS_ELEC_LOAD_CLASSIFICATION);
                    var target = parameter != null && parameter.HasValue && parameter.StorageType == StorageType.ElementId
                        ? member.Document.GetElement(parameter.AsElementId()) as ElectricalLoadClassification : null;
                    if (target == null)
                        complete = false;
                    else
                        classifications.Add(ConduitRackNetworkModels.Key(sourceKey, target.UniqueId));
                }
            }
            catch
            {
                complete = false;
            }
            circuit["loadClassificationKeys"] = new JArray(classifications);
            // "read" requires every member to resolve, at least one member, and at least one key;
            // a circuit with no elements therefore stays "unavailable".
            circuit["classificationStatus"] =
                complete && inspected > 0 && classifications.Count > 0 ? "read" : "unavailable";
            circuit["classificationProvenance"] =
                "Exact RBS_ELEC_LOAD_CLASSIFICATION ElementId on every actual circuit member; no display-name inference.";
            // Fallback for circuits whose member-based classification did not resolve: the
            // system's native classification text is matched against the listed definitions.
            if ((string)circuit["classificationStatus"] != "read")
            {
                string native = null;
                // An exception here leaves native null, which ResolveNativeClassification rejects.
                try { native = system.LoadClassifications; } catch { }
                circuit["nativeLoadClassifications"] = native;
                var resolved = ResolveNativeClassification(native, definitions);
                if ((bool)resolved["ok"])
                {
                    // A single resolved key replaces any partial keys gathered from members.
                    circuit["loadClassificationKeys"] = new JArray(resolved["key"].DeepClone());
                    circuit["classificationStatus"] = "read";
                    circuit["classificationProvenance"] =
                        "Native ElectricalSystem.LoadClassifications exactly matches one native definition Name (ordinal, single label); bound to definition UID, not semantic classification inference.";
                }
            }
        }

        /// <summary>
        /// Returns {ok:false} unless native is non-blank, contains no ';', definitions is non-null,
        /// and exactly one definition's name equals native ordinally and has a non-blank key. For
        /// example, "Lighting;Power" is rejected outright, and "Lighting" fails if two definitions
        /// carry that name.
        /// </summary>
        public static JObject ResolveNativeClassification(
            string native,
            JArray definitions)
        {
            var result = new JObject { ["ok"] = false };
            if (string.IsNullOrWhiteSpace(native) ||
                native.IndexOf(';') >= 0 || definitions == null)
                return result;
            var matches = definitions.OfType<JObject>()
                .Where(d => string.Equals(
                    (string)d["name"], native, System.StringComparison.Ordinal))
                .ToList();
            // Zero matches and multiple matches are both rejected, so an ambiguous name never
            // binds to a definition.
            if (matches.Count != 1 || string.IsNullOrWhiteSpace((string)matches[0]["key"]))
                return result;
            result["ok"] = true;
            // The key is cloned so the returned object does not share a token with the definitions
            // array.
            result["key"] = matches[0]["key"].DeepClone();
            return result;
        }

        /// <summary>
        /// Derives receiving equipment, load role and raceway diagnostics from a circuit and the
        /// finished member map, so it must run after all member records exist.
        /// </summary>
        private static void FinishCompatibility(
            JObject circuit,
            System.Collections.Generic.SortedDictionary<string, JObject> members)
        {
            var actual = new System.Collections.Generic.List<JObject>();
            // Membership counts as complete only when the circuit walk ended as "read" and every
            // listed key has a stored member record.
            var downstreamComplete = (string)circuit["membershipStatus"] == "read";
            foreach (var key in ((JArray)circuit["members"]).Values<string>())
            {
                if (members.TryGetValue(key, out var member))
                    actual.Add(member);
                else
                    downstreamComplete = false;
            }
            // A member counts as receiving equipment when its categoryId is -2001040 or it has any
            // downstream circuit keys; the keys are sorted ordinally.
            var receiving = actual
                .Where(m =>
                    (long?)m["categoryId"] == -2001040 ||
                    ((m["downstreamCircuitKeys"] as JArray)?.Count ?? 0) > 0)
                .Select(m => (string)m["key"]).OrderBy(k => k, System.StringComparer.Ordinal);
            circuit["receivingEquipmentKeys"] = new JArray(receiving);
            // Any receiving equipment makes the circuit an "equipment-feed". Otherwise it is a
            // "branch-load" only if membership is complete, non-empty, and every member's
            // downstream status is "read"; all other cases are "unresolved". For example, a
            // truncated circuit with no receiving equipment becomes "unresolved".
            circuit["loadRole"] = ((JArray)circuit["receivingEquipmentKeys"]).Count > 0
                ? "equipment-feed" : downstreamComplete && actual.Count > 0 &&
                actual.All(m => (string)m["downstreamMembershipStatus"] == "read")
                ? "branch-load" : "unresolved";
            var diagnostics = new JArray();
            // Each status that is not "read" adds an entry; for example, voltageStatus
            // "unavailable" yields "voltageStatus-requires-dedicated-raceway".
            foreach (var field in new[] {
                "voltageStatus", "polesStatus", "classificationStatus" })
            {
                if ((string)circuit[field] != "read")
                    diagnostics.Add(field + "-requires-dedicated-raceway");
            }
            // Both "equipment-feed" and "unresolved" roles add this diagnostic; only "branch-load"
            // avoids it.
            if ((string)circuit["loadRole"] != "branch-load")
                diagnostics.Add("equipment-feed-or-unresolved-role-requires-dedicated-raceway");
            circuit["compatibilityDiagnostics"] = diagnostics;
            circuit["compatibilityScope"] =
                "Layout grouping metadata only; no conductor fill, ampacity, segregation or code approval.";
        }

        /// <summary>
        /// Describes one selectable source. "loaded" reflects whether a document was obtained, and
        /// the transform's origin and three basis vectors are serialized as points; the host passes
        /// identity.
        /// </summary>
        private static JObject Source(
            string key,
            string title,
            bool linked,
            Document doc,
            Transform tr)
        {
            return new JObject {
                ["sourceKey"] = key,
                ["title"] = title,
                ["isLinked"] = linked,
                ["loaded"] = doc != null,
                ["docTitle"] = doc?.Title,
                ["transform"] = new JObject {
                    ["origin"] = ConduitRackNetworkModels.Point(tr.Origin),
                    ["basisX"] = ConduitRackNetworkModels.Point(tr.BasisX),
                    ["basisY"] = ConduitRackNetworkModels.Point(tr.BasisY),
                    ["basisZ"] = ConduitRackNetworkModels.Point(tr.BasisZ)
                }
            };
        }

        /// <summary>
        /// Builds the record shared by panels and members. Identity fields are filled directly,
        /// while phase, level and position are each read in their own guarded step, so a failure
        /// leaves that field at its null or "unavailable" default.
        /// </summary>
        private static JObject Element(
            Element e,
            string sourceKey,
            Transform tr)
        {
            var result = new JObject {
                ["key"] = ConduitRackNetworkModels.Key(
                    sourceKey, e.UniqueId),
                ["uniqueId"] = e.UniqueId,
                ["id"] = e.Id.Value,
                ["name"] = e.Name,
                ["category"] = e.Category?.Name,
                ["categoryId"] = e.Category?.Id.Value,
                ["levelName"] = null,
                ["typeId"] = e.GetTypeId()?.Value,
                ["positionKind"] = "unavailable",
                ["createdPhaseId"] = null,
                ["demolishedPhaseId"] = null
            };
            try
            {
                result["createdPhaseId"] = e.CreatedPhaseId?.Value;
                result["demolishedPhaseId"] = e.DemolishedPhaseId?.Value;
            }
            catch { }
            try
            {
                result["levelName"] =
                    (e.Document.GetElement(e.LevelId) as Level)?.Name;
            }
            catch { }
            try
            {
                // Prefers the location point and otherwise uses the model bounding box center; for
                // example, Min (0,0,0) and Max (2,4,6) give (1,2,3) before the transform is
                // applied.
                var point = (e.Location as LocationPoint)?.Point;
                var kind = "location-point";
                if (point == null)
                {
                    var box = e.get_BoundingBox(null);
                    if (box != null)
                        point = (box.Min + box.Max) * 0.5;
                    // The kind is set even when no box exists, but then point stays null, so no
                    // position is written and positionKind keeps "unavailable".
                    kind = "bounding-box-center";
                }
                // Maps the point from the selected document's coordinates into host coordinates;
                // identity for the host itself.
                var transformed = point == null
                    ? null
                    : ConduitRackNetworkModels.Point(
                        tr.OfPoint(point));
                if (transformed != null)
                {
                    result["position"] = transformed;
                    result["positionKind"] = kind;
                }
            }
            catch
            {
                // On an exception no position is written and the kind is marked "unreadable".
                result["positionKind"] = "unreadable";
            }
            return result;
        }

        /// <summary>
        /// Records which element natively hosts a family instance. A status of "none" is written
        /// first, and each failure path returns with "unresolved" or "unsupported…" plus a
        /// diagnostic. Only a resolved, non-link owner reaches "read".
        /// </summary>
        private static void ReadTerminalHost(
            FamilyInstance instance, JObject member, string sourceKey)
        {
            var hostDto = new JObject {
                ["status"] = "none",
                ["ownerKey"] = null,
                ["sourceKey"] = null,
                ["ownerUniqueId"] = null,
                ["categoryId"] = null,
                ["scope"] =
                    "Actual native hosting identity only; no wall clearance exception or terminal penetration approval."
            };
            member["terminalHost"] = hostDto;
            // Non-family-instance elements keep the "none" record.
            if (instance == null) return;
            try
            {
                Element owner = instance.Host;
                var face = instance.HostFace;
                // No host and no host face means the instance is unhosted, so the status stays
                // "none".
                if (owner == null && face == null) return;
                // Instances read from a linked source are not resolved further, since their host
                // would live in a nested link.
                if (sourceKey != "host")
                {
                    hostDto["status"] = "unsupported-linked-electrical-host";
                    hostDto["diagnostic"] =
                        "Hosting inside an electrical link requires nested host provenance; no host wall was inferred.";
                    return;
                }
                var ownerSourceKey = "host";
                // A valid LinkedElementId means the face lies in a linked model; face.ElementId
                // then names the link instance in the instance's own document.
                if (face != null &&
                    face.LinkedElementId != ElementId.InvalidElementId)
                {
                    var link = instance.Document.GetElement(
                        face.ElementId) as RevitLinkInstance;
                    if (link == null || link.GetLinkDocument() == null)
                    {
                        hostDto["status"] = "unresolved";
                        hostDto["diagnostic"] =
                            "Actual linked hosting reference is unavailable or unloaded.";
                        return;
                    }
                    // The Host property may be the link instance itself; any other owner conflicts
                    // with the face reference.
                    if (owner != null && owner.Id != link.Id)
                    {
                        hostDto["status"] = "unresolved";
                        hostDto["diagnostic"] =
                            "Host and linked face reference identify different owners.";
                        return;
                    }
                    owner = link.GetLinkDocument().GetElement(
                        face.LinkedElementId);
                    // The owner now lives in the linked document, so its key is built from the
                    // link's UniqueId instead of "host".
                    ownerSourceKey = link.UniqueId;
                }
                else if (face != null)
                {
                    var faceHost = instance.Document.GetElement(
                        face.ElementId);
                    if (owner != null && faceHost != null &&
                        owner.Id != faceHost.Id)
                    {
                        hostDto["status"] = "unresolved";
                        hostDto["diagnostic"] = "Host and face reference disagree.";
                        return;
                    }
                    // When both are present and agree, the face's element wins; if the face
                    // element is null, the Host property is kept.
                    owner = faceHost ?? owner;
                }
                // A link instance left as owner, such as a face pointing at a link without a
                // linked element id, is not accepted as a native host.
                if (owner == null || owner is RevitLinkInstance)
                {
                    hostDto["status"] = "unresolved";
                    hostDto["diagnostic"] =
                        "No exact native host owner can be resolved.";
                    return;
                }
                hostDto["sourceKey"] = ownerSourceKey;
                hostDto["ownerUniqueId"] = owner.UniqueId;
                hostDto["ownerKey"] = ConduitRackNetworkModels.Key(
                    ownerSourceKey, owner.UniqueId);
                hostDto["categoryId"] = owner.Category?.Id.Value;
                hostDto["category"] = owner.Category?.Name;
                hostDto["isWall"] = owner is Wall;
                hostDto["referenceKind"] =
                    face != null ? "native-host-face" : "native-host";
                hostDto["status"] = "read";
            }
            catch (System.Exception ex)
            {
                hostDto["status"] = "unresolved";
                hostDto["diagnostic"] = ex.Message;
            }
        }

        /// <summary>
        /// Adds hosting, circuit memberships, downstream circuits, connectors and a coordination
        /// target to a member record. Defaults are written first, so the early returns for a
        /// missing MEPModel or connector manager leave explicit unavailable statuses. Those returns
        /// also skip the coordination-target step at the end.
        /// </summary>
        private static void ReadMember(
            Element e,
            JObject dto,
            string sourceKey,
            Transform tr,
            System.Action<string, string, string> issue)
        {
            var connectorDtos = new JArray();
            dto["connectors"] = connectorDtos;
            dto["physicalEndpointStatus"] = "no-conduit-connector";
            var allCircuits = new JArray();
            dto["allCircuitKeys"] = allCircuits;
            dto["downstreamCircuitKeys"] = new JArray();
            dto["downstreamMembershipStatus"] = "unavailable";
            var instance = e as FamilyInstance;
            // Hosting is read before the MEPModel check, so elements without an MEP model still
            // get a terminalHost record.
            ReadTerminalHost(instance, dto, sourceKey);
            if (instance?.MEPModel == null) return;
            try
            {
                // Lists every electrical system the instance belongs to; the downstream step below
                // lists only the systems it is assigned to as equipment.
                foreach (var system in (instance.MEPModel.GetElectricalSystems() ??
                    new System.Collections.Generic.HashSet<ElectricalSystem>())
                    .OrderBy(x => x.UniqueId, System.StringComparer.Ordinal))
                    allCircuits.Add(ConduitRackNetworkModels.Key(sourceKey, system.UniqueId));
            }
            catch
            {
                issue(
                    "member-systems-unreadable",
                    "Some electrical memberships could not be read.",
                    (string)dto["key"]);
            }
            try
            {
                // Set to "read" up front and switched to "unreadable" on an exception; keys added
                // before the failure remain.
                dto["downstreamMembershipStatus"] = "read";
                foreach (var system in (instance.MEPModel.GetAssignedElectricalSystems(
                ) ?? new System.Collections.Generic.HashSet<ElectricalSystem>())
                    .OrderBy(x => x.UniqueId, System.StringComparer.Ordinal))
                    ((JArray)dto["downstreamCircuitKeys"]).Add(
                        ConduitRackNetworkModels.Key(sourceKey, system.UniqueId));
            }
            catch
            {
                dto["downstreamMembershipStatus"] = "unreadable";
                issue(
                    "downstream-systems-unreadable",
                    "Downstream circuits could not be read.",
                    (string)dto["key"]);
            }
            try
            {
                var manager = instance.MEPModel.ConnectorManager;
                if (manager == null) return;
                // Connectors are sorted by Id, and only the electrical and cable tray/conduit
                // domains are kept, compared by enum name.
                foreach (var connector in manager.Connectors
                    .Cast<Connector>()
                    .OrderBy(x => x.Id))
                {
                    var domain = connector.Domain.ToString();
                    if (domain != "DomainElectrical" &&
                        domain != "DomainCableTrayConduit") continue;
                    // Every field starts null and is filled by its own guarded read, so one
                    // failing property does not drop the whole connector.
                    var connectorDto = new JObject {
                        ["id"] = connector.Id,
                        ["domain"] = domain,
                        ["type"] = connector.ConnectorType.ToString(),
                        ["isConnected"] = null,
                        ["shape"] = null,
                        ["origin"] = null,
                        ["direction"] = null
                    };
                    connectorDtos.Add(connectorDto);
                    try
                    {
                        connectorDto["origin"] =
                            ConduitRackNetworkModels.Point(
                                tr.OfPoint(connector.Origin));
                    }
                    catch { }
                    try
                    {
                        // The direction is the connector's local Z axis, transformed as a vector
                        // so the link's translation is not applied.
                        connectorDto["direction"] =
                            ConduitRackNetworkModels.Point(
                                tr.OfVector(
                                    connector.CoordinateSystem.BasisZ));
                    }
                    catch { }
                    try
                    {
                        connectorDto["isConnected"] =
                            connector.IsConnected;
                    }
                    catch { }
                    try
                    {
                        connectorDto["shape"] =
                            connector.Shape.ToString();
                    }
                    catch { }
                    // One conduit-domain End connector with a known origin and direction that
                    // explicitly reports not connected is enough to mark an available containment
                    // end.
                    if (domain == "DomainCableTrayConduit" &&
                        connector.ConnectorType == ConnectorType.End &&
                        connectorDto["origin"].Type != JTokenType.Null &&
                        connectorDto["direction"].Type != JTokenType.Null &&
                        connectorDto["isConnected"].Type == JTokenType.Boolean &&
                        !(bool)connectorDto["isConnected"])
                    {
                        dto["physicalEndpointStatus"] =
                            "available-containment-end-requires-compatibility-review";
                    }
                }
                // Precedence: an available end wins; otherwise any kept connector gives
                // "logical-or-unavailable-physical-end"; with no kept connectors the default
                // "no-conduit-connector" stays.
                if (((JArray)connectorDtos).Count > 0 &&
                    (string)dto["physicalEndpointStatus"] !=
                        "available-containment-end-requires-compatibility-review")
                    dto["physicalEndpointStatus"] =
                        "logical-or-unavailable-physical-end";
            }
            catch
            {
                dto["physicalEndpointStatus"] = "unreadable";
                issue(
                    "connectors-unreadable",
                    "Connector inventory is incomplete.",
                    (string)dto["key"]);
            }
            // The instance position is kept as instancePosition, and position and positionKind are
            // replaced only when the selected target supplies an object position; clones keep the
            // tokens independent.
            var targeted = ConduitTargetLocationPolicy.Select(dto["position"] as JObject, connectorDtos);
            dto["instancePosition"] = dto["position"]?.DeepClone();
            dto["coordinationTarget"] = targeted;
            if (targeted["position"] is JObject)
            {
                dto["position"] = targeted["position"].DeepClone();
                dto["positionKind"] = targeted["positionKind"].DeepClone();
            }
        }
    }
}
