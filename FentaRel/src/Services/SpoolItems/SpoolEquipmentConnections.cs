/*
 * Builds a reviewed plan of the fabrication parts that connect to one selected mechanical
 * equipment unit, then records an equipment label on chosen parts. A snapshot of nodes and ports
 * goes to SpoolEquipmentPlanner.Create, which traces outward breadth-first from each unit port
 * through partner keys and marks each reached part connected, shared, boundary or unresolved.
 * SpoolEquipmentSession stores an applicable plan with a random token, a snapshot fingerprint and
 * a 15-minute expiry, and hands it out once through Consume. SpoolEquipmentReview.Validate then
 * checks the caller's document, token, time, root and fingerprint, and filters the selection
 * against the plan rows. SpoolEquipmentStorage turns a row into JSON in an extensible-storage
 * string field, comparing the stored text before and after each write, and Read rebuilds saved
 * JSON into a fixed shape or a status-only marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.SpoolItems;

/// <summary>
/// Key must be unique across the whole snapshot, because Create indexes every port by Key with
/// ToDictionary, which throws on a duplicate. Partners holds the Keys of the ports this one
/// physically connects to.
/// </summary>
internal sealed class SpoolEquipmentPort
{
    public string Key = "";
    public string Name = "";
    public string Domain = "";
    public string System = "";
    public string SystemId = "";
    public string Classification = "";
    public string Geometry = "";
    public readonly List<string> Partners = new();
}

/// <summary>
/// Create requires Equipment on the root node and treats other Equipment nodes as boundaries.
/// Transit lets the trace pass through the node's ports, Fabrication is required for a row to be
/// selectable, and a non-empty Error makes the row unresolved.
/// </summary>
internal sealed class SpoolEquipmentNode
{
    public bool Equipment, Fabrication, Transit;
    public string Id = "";
    public string UniqueId = "";
    public string Name = "";
    public string Mark = "";
    public string Service = "";
    public string Size = "";
    public string ItemNumber = "";
    public string Spool = "";
    public string ExistingAssociation = "";
    public string ExistingEquipment = "";
    public string Error = "";
    public string ProtectedIdentity = "";
    public readonly List<SpoolEquipmentPort> Ports = new();
}

internal sealed class SpoolEquipmentSnapshot
{
    public string Root = "";
    public bool Complete = true;
    public readonly List<string> Warnings = new();
    public readonly List<SpoolEquipmentNode> Nodes = new();
    /// <summary>
    /// Each value is written as its length, a colon and the text, so the joined string cannot be
    /// split two ways: "ab","c" gives "2:ab1:c" while "a","bc" gives "1:a2:bc". Warnings, nodes,
    /// ports and partners are sorted ordinally, so the hash does not depend on list order. The
    /// result is 64 uppercase hex characters.
    /// </summary>
    public string Fingerprint()
    {
        StringBuilder text = new();
        void V(string? value) { value = value ?? ""; text.Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(value); }
        V(Root); V(Complete.ToString());
        foreach (string w in Warnings.OrderBy(x => x, StringComparer.Ordinal)) V(w);
        foreach (SpoolEquipmentNode n in Nodes.OrderBy(x => x.UniqueId, StringComparer.Ordinal))
        {
            foreach (string v in new[] { n.Id, n.UniqueId, n.Name, n.Mark, n.Service, n.Size, n.ItemNumber, n.Spool, n.ExistingAssociation, n.ExistingEquipment, n.Error, n.ProtectedIdentity, n.Equipment.ToString(), n.Fabrication.ToString(), n.Transit.ToString() }) V(v);
            foreach (SpoolEquipmentPort p in n.Ports.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                foreach (string v in new[] { p.Key, p.Name, p.Domain, p.System, p.SystemId, p.Classification, p.Geometry }) V(v);
                foreach (string part in p.Partners.OrderBy(x => x, StringComparer.Ordinal)) V(part);
                V("/port");
            }
            V("/node");
        }
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "");
    }
}

/// <summary>
/// PortKeys collects the keys of every root port whose trace reached this node. State starts as
/// "connected" and Create can change it to "shared", "boundary" or "unresolved".
/// </summary>
internal sealed class SpoolEquipmentRow
{
    public SpoolEquipmentNode Node = null!;
    public readonly HashSet<string> PortKeys = new(StringComparer.Ordinal);
    public string State = "connected", Reason = "";
    public bool CanSelect;
    public bool CanSelectShared;
}

internal sealed class SpoolEquipmentPlan
{
    public SpoolEquipmentSnapshot Snapshot = null!;
    public SpoolEquipmentNode Equipment = null!;
    public readonly List<SpoolEquipmentRow> Rows = new();
    public readonly List<string> Warnings = new();
    public bool Complete;
    /// <summary>
    /// One incomplete read anywhere makes the whole plan unappliable, even when some rows look
    /// connected.
    /// </summary>
    public bool CanApply => Complete && Rows.Any(row => row.CanSelect || row.CanSelectShared);
}

internal static class SpoolEquipmentPlanner
{
    /// <summary>
    /// Domain must match exactly. SystemId and Classification only rule a pair out when both sides
    /// are non-empty and differ, so a SystemId of "" against "S1" still counts as the same circuit.
    /// </summary>
    internal static bool SameCircuit(SpoolEquipmentPort a, SpoolEquipmentPort b)
    {
        if (a.Domain != b.Domain) return false;
        if (!string.IsNullOrEmpty(a.SystemId) && !string.IsNullOrEmpty(b.SystemId) && a.SystemId != b.SystemId) return false;
        return string.IsNullOrEmpty(a.Classification) || string.IsNullOrEmpty(b.Classification) || a.Classification == b.Classification;
    }
    public static SpoolEquipmentPlan Create(SpoolEquipmentSnapshot snapshot)
    {
        SpoolEquipmentPlan plan = new() { Snapshot = snapshot, Complete = snapshot.Complete };
        plan.Warnings.AddRange(snapshot.Warnings);
        // ToDictionary throws if two nodes share a UniqueId, before the root check is even
        // reached.
        if (!snapshot.Nodes.ToDictionary(n => n.UniqueId, StringComparer.Ordinal).TryGetValue(snapshot.Root, out SpoolEquipmentNode? root) || !root.Equipment)
            throw new InvalidOperationException("Select a mechanical equipment unit first.");
        plan.Equipment = root;
        // Maps every port key in the snapshot to its owning node, so a partner key can be resolved
        // to the part it belongs to.
        var byPort = snapshot.Nodes.SelectMany(n => n.Ports.Select(p => new { Node = n, Port = p })).ToDictionary(x => x.Port.Key, StringComparer.Ordinal);
        var rows = new Dictionary<string, SpoolEquipmentRow>(StringComparer.Ordinal);
        // Each root port is traced on its own, but the rows dictionary is shared across traces, so
        // PortKeys grows when several ports reach the same part.
        foreach (SpoolEquipmentPort start in root.Ports.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // visited is reset for each start port, so a part can be reached again by a later
            // port's trace.
            HashSet<string> visited = new(StringComparer.Ordinal);
            HashSet<string> reached = new(StringComparer.Ordinal);
            Queue<string> q = new();
            bool sharedPath = false;
            foreach (string partner in start.Partners) q.Enqueue(partner);
            if (start.Partners.Count == 0) plan.Warnings.Add(start.Name + ": no physical connection. No nearby parts were inferred.");
            while (q.Count > 0)
            {
                string key = q.Dequeue(); if (!visited.Add(key)) continue;
                // A partner key that is not in the snapshot marks the plan incomplete, which turns
                // off CanSelect and CanSelectShared on every row.
                if (!byPort.TryGetValue(key, out var target)) { plan.Complete = false; plan.Warnings.Add("A physical connection could not be read completely. Refresh the preview."); continue; }
                SpoolEquipmentNode n = target.Node;
                // Getting back to the unit through a port other than the start means the network
                // loops to another unit port. Reaching start.Key itself is only the back-reference
                // from a neighbor and is ignored.
                if (n.UniqueId == root.UniqueId) { if (key != start.Key) sharedPath = true; continue; }
                if (!rows.TryGetValue(n.UniqueId, out SpoolEquipmentRow? row)) rows[n.UniqueId] = row = new() { Node = n };
                row.PortKeys.Add(start.Key); reached.Add(n.UniqueId);
                // States only move away from the default "connected". A later trace can overwrite
                // one boundary or unresolved reason with another, but it never restores
                // "connected".
                if (!string.IsNullOrEmpty(n.Error)) { row.State = "unresolved"; row.Reason = n.Error; plan.Complete = false; continue; }
                // Tracing an exit requires the neighboring port to continue the
                // same physical/logical domain.
                if (!SameCircuit(start, target.Port))
                { row.State = "boundary"; row.Reason = "A different system or connector domain begins here; tracing stopped."; continue; }
                if (n.Equipment && n.UniqueId != root.UniqueId)
                {
                    row.State = "boundary";
                    row.Reason = "Another equipment unit is connected here. Its internal ports were not crossed.";
                    sharedPath = true;
                    continue;
                }
                else if (!n.Transit)
                { row.State = "boundary"; row.Reason = "This component is a tracing boundary; its internal connection path is not assumed."; continue; }
                else
                {
                    // A transit part stops the trace if any of its ports disagrees with the start
                    // port or the entry port, or if its ports carry more than one domain or more
                    // than one non-empty SystemId or Classification.
                    bool mixed = n.Ports.Any(p => !SameCircuit(start, p) || !SameCircuit(target.Port, p)) ||
                        n.Ports.Select(p => p.Domain).Distinct(StringComparer.Ordinal).Count() > 1 ||
                        n.Ports.Select(p => p.SystemId).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).Count() > 1 ||
                        n.Ports.Select(p => p.Classification).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).Count() > 1;
                    if (mixed) { row.State = "boundary"; row.Reason = "This component has ports from different systems. Review its circuit before assigning it."; continue; }
                }
                // Only transit parts that pass every check enqueue their ports' partners. Keys
                // already visited, such as the one just entered through, are skipped on dequeue.
                foreach (SpoolEquipmentPort p in n.Ports) foreach (string partner in p.Partners) q.Enqueue(partner);
            }
            if (sharedPath)
            {
                plan.Warnings.Add(start.Name + ": this network also reaches another equipment port or unit. Shared connections require explicit review and do not prove exclusive service to this unit.");
                // Only rows reached from this start port are downgraded, and only those still
                // "connected". Boundary and unresolved reasons are kept.
                foreach (string used in reached) if (rows[used].State == "connected") { rows[used].State = "shared"; rows[used].Reason = "A shared header or loop reaches another unit/port; exclusive equipment ownership is unproven."; }
            }
        }
        // Counts partnerless ports on every reached node marked Transit, whatever its row state. A
        // count of 0 adds no warning.
        int unconnected = rows.Values.Where(r => r.Node.Transit).Sum(r => r.Node.Ports.Count(p => p.Partners.Count == 0));
        if (unconnected > 0) plan.Warnings.Add(unconnected.ToString(System.Globalization.CultureInfo.InvariantCulture) + " unconnected pipe/duct end(s) in this trace. Parts beyond gaps were not inferred.");
        // Ordinal ordering by Id places "10" before "9".
        foreach (SpoolEquipmentRow row in rows.Values.OrderBy(r => r.Node.Id, StringComparer.Ordinal))
        {
            if (row.State == "connected" && row.PortKeys.Count > 1) { row.State = "shared"; row.Reason = "More than one selected-unit port reaches this part. Review the shared circuit."; }
            row.CanSelect = plan.Complete && row.State == "connected" && row.Node.Fabrication;
            row.CanSelectShared = plan.Complete && row.State == "shared" && row.Node.Fabrication && row.PortKeys.Count == 1;
            // Non-fabrication rows keep the "connected" state but stay unselectable, and this
            // reason tells the user why.
            if (row.State == "connected" && !row.Node.Fabrication) row.Reason = "Native connection path. Only fabrication parts receive equipment labels in this tool.";
            plan.Rows.Add(row);
        }
        return plan;
    }
}

/// <summary>
/// Holds a stored plan with the token, fingerprint and expiry that a later apply must match.
/// </summary>
internal sealed class SpoolEquipmentReview
{
    public object? Document;
    public SpoolEquipmentPlan Plan = null!;
    public string Token = "";
    public string Fingerprint = "";
    public DateTime Expires;
    public IList<SpoolEquipmentRow> Validate(object? document, string token, string root, string fingerprint, IEnumerable<string> selected, bool accepted, DateTime now, bool acceptSharedConnections = false)
    {
        // Document identity uses Equals, so a call for another open model fails here, as does an
        // empty or mismatched token. The expiry is exclusive: now equal to Expires is already
        // expired.
        if (Document == null || !Document.Equals(document) || string.IsNullOrEmpty(token) || token != Token || now >= Expires)
            throw new InvalidOperationException("This equipment preview expired or belongs to another open model. Preview again.");
        if (!accepted) throw new InvalidOperationException("Review the equipment connections before applying the labels.");
        // The caller passes the fingerprint of a freshly taken snapshot. Any change in nodes,
        // ports, saved associations or warnings since the preview changes the hash and rejects the
        // apply.
        if (root != Plan.Equipment.UniqueId || fingerprint != Fingerprint)
            throw new InvalidOperationException("The unit, connections, part information or saved labels changed. Preview again.");
        if (!Plan.CanApply) throw new InvalidOperationException("This connection preview has no verified fabrication parts to assign.");
        string[] values = (selected ?? Array.Empty<string>()).ToArray();
        // Accepts 1 to 5000 selected ids, none blank and no duplicates under ordinal comparison. A
        // null selection is treated as empty and rejected.
        if (values.Length == 0 || values.Length > 5000 || values.Any(string.IsNullOrWhiteSpace) ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new InvalidOperationException("Select one or more distinct reviewed fabrication parts.");
        var rows = Plan.Rows.ToDictionary(r => r.Node.UniqueId, StringComparer.Ordinal);
        List<SpoolEquipmentRow> selectedRows = new();
        foreach (string id in values)
        {
            // Shared rows are accepted only when the caller opts in with acceptSharedConnections.
            // One bad id rejects the whole selection, not just that id.
            if (!rows.TryGetValue(id, out SpoolEquipmentRow? row) ||
                (!row.CanSelect && !(acceptSharedConnections && row.CanSelectShared))) throw new InvalidOperationException("A selected part is unreviewed, shared, or outside the verified connection path. Preview again.");
            selectedRows.Add(row);
        }
        return selectedRows;
    }
}

/// <summary>
/// Holds at most one pending review. Consume clears it before returning, so each preview can be
/// applied once, and a failed Validate after Consume needs a new preview.
/// </summary>
internal sealed class SpoolEquipmentSession
{
    private SpoolEquipmentReview? _review;
    public void Invalidate() { _review = null; }
    public string? Store(object? document, SpoolEquipmentPlan plan, DateTime now)
    {
        // Clearing first means a plan that cannot apply also throws away any older review, instead
        // of leaving it usable.
        Invalidate();
        if (!plan.CanApply) return null;
        _review = new()
        {
            Document = document, Plan = plan, Token = Guid.NewGuid().ToString("N"),
            Fingerprint = plan.Snapshot.Fingerprint(), Expires = now.AddMinutes(15)
        };
        return _review.Token;
    }
    public SpoolEquipmentReview Consume()
    {
        var r = _review;
        Invalidate();
        if (r == null) throw new InvalidOperationException("This equipment preview is no longer available. Preview again.");
        return r;
    }
}

public static class SpoolEquipmentStorage
{
    private static readonly Guid SchemaId = new("dc3acbf7-41c1-41df-9a5a-778b64e1a569");
    private const string FieldName = "AssociationJson";
    internal static string ReadRaw(Element element)
    {
        // Returns "" when there is no element, no registered schema, or no entity on the element.
        // Write compares expectedPrevious against this value, so "" stands for "no saved label".
        if (element == null) return "";
        Schema? s = Schema.Lookup(SchemaId);
        if (s == null) return "";
        Entity e = element.GetEntity(s);
        return e.IsValid() ? e.Get<string>(s.GetField(FieldName)) ?? "" : "";
    }
    public static JObject? Read(Element element)
    {
        try
        {
            string raw = ReadRaw(element);
            if (string.IsNullOrEmpty(raw)) return null;
            // DateParseHandling.None keeps reviewedUtc as a JSON string. Otherwise it would be
            // parsed into a date token, and Text would reject it as not being a string.
            JObject value = JsonConvert.DeserializeObject<JObject>(raw, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
            // Requires version 1, a non-blank string equipmentUniqueId, exactly one port object
            // with a non-blank string key, and sharedConnection either absent or a boolean.
            if (value["version"]?.Value<int?>() != 1 || value["equipmentUniqueId"]?.Type != JTokenType.String ||
                string.IsNullOrWhiteSpace(value["equipmentUniqueId"]!.ToString()) ||
                value["ports"] is not JArray ports || ports.Count != 1 ||
                ports[0] is not JObject port || port["key"]?.Type != JTokenType.String ||
                string.IsNullOrWhiteSpace(port["key"]!.ToString()) ||
                (value["sharedConnection"] != null && value["sharedConnection"]!.Type != JTokenType.Boolean))
                return Unreadable();
            bool shared = value["sharedConnection"]?.Value<bool>() == true;
            // Only known fields are copied into a new object. Text throws on any missing or
            // non-string field, and the catch below turns that into the unreadable marker.
            // verifiedNow is always false, because a read checks nothing against the current
            // model.
            JObject safe = new()
            {
                ["version"] = 1,
                ["equipmentUniqueId"] = Text(value, "equipmentUniqueId"),
                ["equipmentId"] = Text(value, "equipmentId"),
                ["equipmentLabel"] = Text(value, "equipmentLabel"),
                ["ports"] = new JArray(new JObject { ["key"] = Text(port, "key"), ["name"] = Text(port, "name"), ["system"] = Text(port, "system"), ["domain"] = Text(port, "domain") }),
                ["service"] = Text(value, "service"), ["reviewedUtc"] = Text(value, "reviewedUtc"),
                ["verifiedNow"] = false, ["sharedConnection"] = shared,
                ["status"] = shared ? "reviewed-shared-association" : "reviewed-association"
            };
            // The saved UniqueId is looked up in the element's document. If the unit is gone, the
            // status is overwritten to "equipment-missing".
            if (element.Document.GetElement(safe["equipmentUniqueId"]!.Value<string>()!) == null) safe["status"] = "equipment-missing";
            return safe;
        }
        catch { return Unreadable(); }
    }
    private static string Text(JObject value, string key)
    {
        if (value[key]?.Type != JTokenType.String) throw new InvalidOperationException("Invalid saved equipment field.");
        return value[key]!.Value<string>()!;
    }
    private static JObject Unreadable() => new() { ["status"] = "unreadable-association", ["verifiedNow"] = false };
    internal static string Serialize(SpoolEquipmentPlan plan, SpoolEquipmentRow row, DateTime reviewedUtc)
    {
        // Repeats the selection rules on its own, so a row fed by more than one unit port can
        // never be written.
        if ((!row.CanSelect && !row.CanSelectShared) || row.PortKeys.Count != 1)
            throw new InvalidOperationException("Only reviewed fabrication parts on one equipment port can be assigned.");
        // Single throws if no root port, or more than one, matches the row's port key.
        SpoolEquipmentPort port = plan.Equipment.Ports.Single(p => row.PortKeys.Contains(p.Key));
        // The label is "Mark — Name" when a Mark is present, and otherwise just Name. reviewedUtc
        // is converted to UTC and written as a round-trip "O" string.
        return new JObject
        {
            ["version"] = 1, ["equipmentUniqueId"] = plan.Equipment.UniqueId, ["equipmentId"] = plan.Equipment.Id,
            ["equipmentLabel"] = string.IsNullOrWhiteSpace(plan.Equipment.Mark) ? plan.Equipment.Name : plan.Equipment.Mark + " — " + plan.Equipment.Name,
            ["ports"] = new JArray(new JObject { ["key"] = port.Key, ["name"] = port.Name, ["system"] = port.System, ["domain"] = port.Domain }),
            ["service"] = row.Node.Service, ["sharedConnection"] = row.State == "shared",
            ["reviewedUtc"] = reviewedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        }.ToString(Formatting.None);
    }
    internal static void Write(Element element, string expectedPrevious, string value)
    {
        // IsModifiable is only true inside an open Revit transaction. Throwing lets the caller
        // roll back the labels already written in it.
        if (element == null || !element.Document.IsModifiable) throw new InvalidOperationException("Equipment labels require an active Revit transaction.");
        // Optimistic check: the stored text must still equal what the caller read during review,
        // compared ordinally.
        if (!string.Equals(ReadRaw(element), expectedPrevious, StringComparison.Ordinal))
            throw new InvalidOperationException("A saved equipment label changed after review. No labels were committed.");
        Schema? s = Schema.Lookup(SchemaId);
        // The schema is created on the first write in a session where it is not yet registered,
        // with public read and write access and one string field.
        if (s == null)
        {
            SchemaBuilder builder = new(SchemaId);
            builder.SetSchemaName("FentaRel_SpoolEquipmentAssociation"); builder.SetReadAccessLevel(AccessLevel.Public); builder.SetWriteAccessLevel(AccessLevel.Public); builder.SetVendorId("FentaRel");
            builder.AddSimpleField(FieldName, typeof(string)); s = builder.Finish();
        }
        Entity entity = new(s); entity.Set(s.GetField(FieldName), value); element.SetEntity(entity);
        // Reading the field back confirms the stored text exactly matches what was written.
        // Otherwise it throws, so the surrounding transaction can be abandoned.
        if (!string.Equals(ReadRaw(element), value, StringComparison.Ordinal))
            throw new InvalidOperationException("Revit did not retain the reviewed equipment label. No labels were committed.");
    }
}
