/*
 * Keeps one JSON membership record in a single Revit extensible-storage string field on every
 * component of a shared pipe trapeze, and later uses those copies to decide whether a group is
 * still intact. Write creates the schema on first use, stamps the same JSON, with a new group id,
 * on each component and reads it back. FindExisting and FindExistingForRefresh find a recorded
 * group by overlapping pipes or by a component's unique id, then CompleteGroupError cross-checks
 * every copy, the live elements and the rack/clamp or DirectShape contract. The two query methods
 * turn verified groups into host ids and bounding-box support points, and rethrow only
 * regeneration failures.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers;

internal static class TrapezeMembership
{
    /// <summary>
    /// Every schema lookup, ExtensibleStorageFilter scan and the builder in Write rely on this one
    /// value, so changing it means stored entities would no longer be found by these lookups.
    /// </summary>
    private static readonly Guid SchemaId = new Guid("dfc2b00a-c8bd-4bb7-8dcc-55cfbe4a51ae");
    /// <summary>
    /// Must run where the document can be modified, since SetEntity changes elements. Pipe ids are
    /// unique-id strings resolved with doc.GetElement; duplicates collapse, and the ordinal sort
    /// stores the same pipes list whatever the input order.
    /// </summary>
    public static void Write(Document doc, IEnumerable<ElementId> assemblyIds, IEnumerable<string> pipeIds, bool separateClamps = true)
    {
        // The schema is built only when none with this id is loaded; it has a single string field,
        // so all structure lives in the JSON.
        var schema = Schema.Lookup(SchemaId);
        if (schema == null)
        {
            var builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName("FentaRel_SharedTrapeze");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("MembershipJson", typeof(string));
            schema = builder.Finish();
        }
        // GetElement gives null for an id that no longer resolves, and the check below rejects
        // that as well as an empty list.
        var assemblies = assemblyIds.Select(doc.GetElement).ToList();
        if (assemblies.Count == 0 || assemblies.Any(e => e == null))
            throw new InvalidOperationException("A trapeze component is missing.");
        // At least two distinct pipes are needed; passing one pipe twice leaves a single member
        // and throws.
        var members = pipeIds.Distinct().OrderBy(s => s, StringComparer.Ordinal).ToArray();
        if (members.Length < 2 || members.Any(id => doc.GetElement(id) == null))
            throw new InvalidOperationException("A supported pipe is missing.");
        // All or nothing: either every component is DirectShape-owned (version 3, rack-only) or
        // none is (version 2). A mix, or DirectShape components with separateClamps left at its
        // default true, throws.
        bool directComponents = assemblies.All(DirectShapeRackStorage.IsOwned);
        if (assemblies.Any(DirectShapeRackStorage.IsOwned) && (!directComponents || separateClamps))
            throw new InvalidOperationException("DirectShape stock membership requires the complete rack-only assembly; pipe clamps are not modeled.");
        // Each DirectShape component's stored recipe is checked against the sorted member list
        // before anything is written; native components skip this loop.
        foreach (var assembly in directComponents ? assemblies : new List<Element>())
            DirectShapeRackGeometry.VerifyStoredRecipe(assembly, members);
        // CompleteGroupError later checks version and provider. groupId is new on every call, so
        // rewriting the same assemblies replaces their old group identity.
        var data = new JObject
        {
            ["version"] = directComponents ? 3 : 2,
            ["provider"] = directComponents ? "DirectShape" : "NativeITM",
            ["groupId"] = Guid.NewGuid().ToString("N"), ["pipes"] = new JArray(members),
            ["components"] = new JArray(assemblies.Select(e => e.UniqueId)),
            ["separateClamps"] = separateClamps,
            ["mode"] = separateClamps ? "reviewed-rack-and-clamps" : "reviewed-rack-only-clamps-not-modeled"
        };
        // One serialized string is shared by all components, so CompleteGroupError can compare
        // their copies field by field.
        string json = data.ToString(Newtonsoft.Json.Formatting.None);
        foreach (var assembly in assemblies)
        {
            var entity = new Entity(schema);
            entity.Set(schema.GetField("MembershipJson"), json);
            assembly.SetEntity(entity);
            // Reading the entity back confirms the write held; a failure here throws after earlier
            // components in the loop were already stamped.
            var actual = assembly.GetEntity(schema);
            if (!actual.IsValid() || actual.Get<string>(schema.GetField("MembershipJson")) != json)
                throw new InvalidOperationException("Cannot retain shared-pipe membership on the trapeze.");
        }
    }
    /// <summary>
    /// Returns true when a recorded group shares at least one pipe with the selection and passes
    /// full verification; the first overlapping group found decides. An overlapping group that
    /// fails verification throws instead of returning false, and so does any record without a pipes
    /// array, even one that does not overlap.
    /// </summary>
    public static bool FindExisting(Document doc, IEnumerable<string> pipeIds)
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema == null) return false;
        var selected = new HashSet<string>(pipeIds, StringComparer.Ordinal);
        foreach (Element element in new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(SchemaId)))
        {
            Entity entity = element.GetEntity(schema);
            if (!entity.IsValid()) continue;
            // A malformed JSON string makes Parse throw, and that reaches the caller.
            var membership = JObject.Parse(entity.Get<string>(schema.GetField("MembershipJson")));
            if (membership["pipes"] is not JArray recordedPipes)
                throw new InvalidOperationException("A shared trapeze has unreadable pipe membership. Review the existing assembly.");
            if (recordedPipes.Values<string>().Any(selected.Contains))
            {
                string error = CompleteGroupError(doc, schema, membership);
                if (error != null)
                    throw new InvalidOperationException("An existing shared trapeze is incomplete or unverified: " + error + " Review its remaining components before placing another; existing supports were preserved.");
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Finds the group that lists targetUid among its components. That group must be version 3 and
    /// record exactly the selected pipe set, so a group of {a,b,c} refreshed with {a,b} throws. It
    /// is checked against stored recipes rather than coverage. Returns false when no component
    /// lists targetUid.
    /// </summary>
    internal static bool FindExistingForRefresh(Document doc, IEnumerable<string> pipeIds, string targetUid)
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema == null) return false;
        var selected = new HashSet<string>(pipeIds, StringComparer.Ordinal);
        foreach (Element assembly in new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(SchemaId)))
        {
            Entity entity = assembly.GetEntity(schema);
            if (!entity.IsValid()) continue;
            var membership = JObject.Parse(entity.Get<string>(schema.GetField("MembershipJson")));
            if (membership["components"] is not JArray recordedComponents || !recordedComponents.Values<string>().Contains(targetUid)) continue;
            if (((int?)membership["version"]) != 3 || membership["pipes"] is not JArray originalPipes || !selected.SetEquals(originalPipes.Values<string>()))
                throw new InvalidOperationException("An explicit stock refresh must preserve the complete original pipe group.");
            string error = CompleteGroupError(doc, schema, membership, false);
            if (error != null) throw new InvalidOperationException("The existing rack membership cannot be safely refreshed: " + error);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Same as the overload below but drops the damaged set.
    /// </summary>
    internal static HashSet<long> GetVerifiedSupportedHostIds(Document doc)
        => GetVerifiedSupportedHostIds(doc, out _);

    /// <summary>
    /// Returns element ids of pipes in groups that pass CompleteGroupError, minus any pipe also
    /// named by a group that fails. Example: valid group {p1,p2} and damaged group {p2,p3} give
    /// damaged {p2,p3} and result {p1}. Errors on a single element are swallowed so one bad record
    /// does not stop the scan; only regeneration failures escape.
    /// </summary>
    internal static HashSet<long> GetVerifiedSupportedHostIds(Document doc, out HashSet<long> damagedHostIds)
    {
        var result = new HashSet<long>();
        damagedHostIds = new HashSet<long>();
        Schema schema = Schema.Lookup(SchemaId);
        // A null document or an absent schema gives two empty sets.
        if (schema == null || doc == null) return result;
        var verifiedGroups = new HashSet<string>(StringComparer.Ordinal);
        foreach (Element assembly in new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(SchemaId)))
        {
            try
            {
                Entity entity = assembly.GetEntity(schema);
                if (!entity.IsValid()) continue;
                var membership = JObject.Parse(entity.Get<string>(schema.GetField("MembershipJson")));
                // A blank groupId skips the dedupe below, but CompleteGroupError then rejects it,
                // so it lands in the damaged branch.
                string groupId = (string)membership["groupId"];
                // Every component of a group stores the same membership, so each group is verified once.
                if (!string.IsNullOrWhiteSpace(groupId) && !verifiedGroups.Add(groupId)) continue;
                string proofError;
                // A verification exception becomes a damage report rather than ending the scan,
                // except for regeneration failures, which are rethrown.
                try { proofError = CompleteGroupError(doc, schema, membership); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { proofError = "The recorded membership could not be verified."; }
                if (proofError != null)
                {
                    // Preserve exact knowledge of which current hosts must not be erased by this pass.
                    if (membership["pipes"] is JArray damagedIds)
                        foreach (string id in damagedIds.Values<string>()) { Element host = string.IsNullOrWhiteSpace(id) ? null : doc.GetElement(id); if (host != null) damagedHostIds.Add(host.Id.Value); }
                    continue;
                }
                // Reached only for verified groups, whose pipe ids CompleteGroupError already
                // resolved, so GetElement here finds each one.
                foreach (string id in ((JArray)membership["pipes"]).Values<string>())
                    result.Add(doc.GetElement(id).Id.Value);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { }
        }
        result.ExceptWith(damagedHostIds);  // A damaged group overrides any valid group sharing the same host.
        return result;
    }

    /// <summary>
    /// Maps each verified host id to one point per group that lists it, so a pipe in two groups
    /// gets two points. Groups are deduplicated by groupId, and records with a blank groupId are
    /// skipped. The group supplying the point is not rechecked here; pipes are filtered only by the
    /// verified host set.
    /// </summary>
    internal static Dictionary<long, List<XYZ>> GetVerifiedSupportPoints(Document doc)
    {
        var points = new Dictionary<long, List<XYZ>>();
        Schema schema = Schema.Lookup(SchemaId);
        if (schema == null || doc == null) return points;
        HashSet<long> supported = GetVerifiedSupportedHostIds(doc, out _);
        if (supported.Count == 0) return points;
        var verifiedGroups = new HashSet<string>(StringComparer.Ordinal);
        foreach (Element assembly in new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(SchemaId)))
        {
            try
            {
                Entity entity = assembly.GetEntity(schema);
                if (!entity.IsValid()) continue;
                var membership = JObject.Parse(entity.Get<string>(schema.GetField("MembershipJson")));
                string groupId = (string)membership["groupId"];
                if (string.IsNullOrWhiteSpace(groupId) || !verifiedGroups.Add(groupId)) continue;
                if (membership["pipes"] is not JArray pipeIds || membership["components"] is not JArray componentIds) continue;

                // The support point is the centre of the combined bounding boxes of the group's components.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                bool any = false;
                foreach (string id in componentIds.Values<string>())
                {
                    var boxInstance = string.IsNullOrWhiteSpace(id) ? null : doc.GetElement(id);
                    // Components that no longer resolve or have no box are ignored; a group where
                    // none contributes is skipped through the any flag.
                    BoundingBoxXYZ bb = boxInstance?.get_BoundingBox(null);
                    if (bb == null) continue;
                    // Only the transformed Min and Max corners of each box feed the extremes.
                    XYZ[] corners =
                    {
                        bb.Transform.OfPoint(bb.Min), bb.Transform.OfPoint(bb.Max)
                    };
                    foreach (var corner in corners)
                    {
                        minX = Math.Min(minX, corner.X); minY = Math.Min(minY, corner.Y); minZ = Math.Min(minZ, corner.Z);
                        maxX = Math.Max(maxX, corner.X); maxY = Math.Max(maxY, corner.Y); maxZ = Math.Max(maxZ, corner.Z);
                    }
                    any = true;
                }
                if (!any) continue;
                // Example: boxes spanning (0,0,0)-(2,2,2) and (4,0,0)-(6,2,2) give extremes
                // (0,0,0) and (6,2,2), so the point is (3,1,1).
                XYZ point = new((minX + maxX) * 0.5, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5);
                foreach (string id in pipeIds.Values<string>())
                {
                    var pipe = string.IsNullOrWhiteSpace(id) ? null : doc.GetElement(id);
                    if (pipe == null || !supported.Contains(pipe.Id.Value)) continue;
                    if (!points.TryGetValue(pipe.Id.Value, out var list)) points[pipe.Id.Value] = list = new List<XYZ>();
                    list.Add(point);
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { }
        }
        return points;
    }

    /// <summary>
    /// Returns null when the recorded group is whole and consistent, otherwise a readable reason.
    /// The order of checks is: the JSON contract, list shape, element existence, a document-wide
    /// scan for every carrier of the groupId, each part's own copy, then the DirectShape geometry
    /// or rack/clamp counts. verifyCoverage false swaps the DirectShape coverage check for the
    /// recipe check.
    /// </summary>
    private static string CompleteGroupError(Document doc, Schema schema, JObject data, bool verifyCoverage = true)
    {
        int version = (int?)data["version"] ?? 0;
        if ((version != 1 && version != 2 && version != 3) || string.IsNullOrWhiteSpace((string)data["groupId"]))
            return "The membership version or group identity is unreadable.";
        // Version 1 has no separateClamps field and is treated as clamps modeled separately.
        if (version >= 2 && (data["separateClamps"] == null || data["separateClamps"].Type != JTokenType.Boolean))
            return "The saved rack/clamp contract is unreadable.";
        bool separateClamps = version == 1 || (bool)data["separateClamps"];
        // Version 3 is valid only as DirectShape rack-only, matching how Write picks version 3.
        if (version == 3 && ((string)data["provider"] != "DirectShape" || separateClamps))
            return "The DirectShape rack-only provider contract is unreadable.";
        if (!(data["pipes"] is JArray pipesJson) || !(data["components"] is JArray componentsJson))
            return "The member/component list is missing.";
        var pipes = pipesJson.Values<string>().ToArray();
        var components = componentsJson.Values<string>().ToArray();
        // Duplicates are compared ordinally, matching the ordinal sort and sets used everywhere
        // else.
        if (pipes.Length < 2 || components.Length == 0 || pipes.Any(string.IsNullOrWhiteSpace)
            || components.Any(string.IsNullOrWhiteSpace)
            || pipes.Distinct(StringComparer.Ordinal).Count() != pipes.Length
            || components.Distinct(StringComparer.Ordinal).Count() != components.Length)
            return "The member/component list is incomplete or duplicated.";
        if (pipes.Any(id => doc.GetElement(id) == null)) return "A supported pipe is missing.";
        var parts = components.Select(doc.GetElement).ToList();
        if (parts.Any(p => p == null || !p.IsValidObject)) return "A recorded support component was deleted.";

        // Every element carrying this group must be one of the recorded components.
        var foundComponents = new HashSet<string>(StringComparer.Ordinal);
        foreach (Element element in new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(SchemaId)))
        {
            var entity = element.GetEntity(schema);
            if (!entity.IsValid()) continue;
            JObject other;
            try { other = JObject.Parse(entity.Get<string>(schema.GetField("MembershipJson"))); }
            catch { continue; }
            if ((string)other["groupId"] == (string)data["groupId"]) foundComponents.Add(element.UniqueId);
        }
        // This catches recorded components that lost the group as well as unrecorded elements that
        // carry it.
        if (!foundComponents.SetEquals(components)) return "The recorded and actual component sets disagree.";

        foreach (Element part in parts)
        {
            Entity entity = part.GetEntity(schema);
            if (!entity.IsValid()) return "A recorded support component lost its membership.";
            JObject partData = JObject.Parse(entity.Get<string>(schema.GetField("MembershipJson")));
            // Every part must hold the same version, groupId, clamp flag, provider and
            // pipe/component sets. Counts are compared as well as sets, so repeated entries inside
            // one copy are caught.
            if (((int?)partData["version"]) != version || (string)partData["groupId"] != (string)data["groupId"]
                || (version >= 2 && (bool?)partData["separateClamps"] != separateClamps)
                || (version == 3 && (string)partData["provider"] != "DirectShape")
                || !(partData["pipes"] is JArray recordedPipes) || !(partData["components"] is JArray recordedComponents)
                || recordedPipes.Count != pipes.Length || recordedComponents.Count != components.Length
                || !new HashSet<string>(pipes, StringComparer.Ordinal).SetEquals(recordedPipes.Values<string>())
                || !new HashSet<string>(components, StringComparer.Ordinal).SetEquals(recordedComponents.Values<string>()))
                return "The remaining components disagree about their shared membership.";
        }
        if (version == 3)
        {
            // DirectShape ownership is rechecked because version 3 depends on it. The geometry
            // checks report failure by throwing: GetVerifiedSupportedHostIds turns that into
            // damage, and the Find methods pass it on.
            if (parts.Any(part => !DirectShapeRackStorage.IsOwned(part))) return "A DirectShape shared component changed its provider identity.";
            foreach (Element part in parts)
            {
                if (verifyCoverage) DirectShapeRackGeometry.VerifyStoredCoverage(part, pipes);
                else DirectShapeRackGeometry.VerifyStoredRecipe(part, pipes);
            }
            return null;
        }

        // Example: 2 racks and 3 pipes with clamps need 2 × (3 + 1) = 8 parts. Rack-only needs
        // exactly 2 parts, so every part must then be a strut hanger.
        int rackCount = parts.OfType<FabricationPart>().Count(StrutHangerAdjuster.IsStrutHanger);
        // Each rack comes with one clamp per pipe when clamps are modeled separately.
        if (rackCount == 0 || parts.Count != rackCount * (separateClamps ? pipes.Length + 1 : 1))
            return "A component required by the saved rack/clamp contract is missing.";
        if (!separateClamps) return null;
        foreach (string pipe in pipes)
        {
            // A clamp is found by its instance comments equalling a fixed prefix plus the pipe's
            // unique id. Each pipe needs as many clamps as there are racks, so 2 racks need 2
            // clamps per pipe.
            int clampCount = parts.Count(part => string.Equals(
                part.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(),
                "FentaRel|PipeRackClamp|" + pipe, StringComparison.Ordinal));
            if (clampCount != rackCount) return "The full set of pipe clamps could not be verified.";
        }
        return null;
    }
}
