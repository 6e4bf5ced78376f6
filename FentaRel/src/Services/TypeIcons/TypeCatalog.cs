/*
 * Resolves which catalog item each kind uses in a project, and lets a caller read or save that
 * choice. Items carry a family and an icon, and kinds carry a family and a default item. The saved
 * choice lives as a JSON string in an Extensible Storage entity on a named DataStorage element.
 * Reading never creates anything, and any failure reads as nothing saved. Every lookup goes
 * through ChoiceFor, which takes a saved item only when it exists and matches the kind's family.
 * HubSave validates a full set of choices, checks worksharing ownership of the storage element,
 * and then writes inside its own Transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.TypeIcons;

/// <summary>
/// A small registry of type items and kinds. The project's choice of item per kind is kept as
/// JSON in a DataStorage element of the model.
/// </summary>
internal static class TypeCatalog
{
    internal const string SleeveFamily = "sleeve";
    internal const string HangerFamily = "hanger";

    internal const string RectangularSleeves = "rectangular-sleeves";
    internal const string RoundSleeves = "round-sleeves";
    internal const string FireSleeves = "fire-sleeves";
    internal const string DamperSleeves = "damper-sleeves";

    internal const string Clevis = "clevis";
    internal const string ClevisShield = "clevis-shield";
    internal const string SpringClevis = "spring-clevis";

    /// <summary>
    /// ReadSaved looks up the schema by this GUID only, so entities stored under any other GUID are
    /// never read.
    /// </summary>
    private static readonly Guid SchemaGuid = new("1334b257-fe27-4b00-9f7f-948eca5ad5c3");
    private const string SchemaName = "FentaRel_TypeCatalog";
    private const string FieldName = "Json";
    private const string StorageName = "FentaRel Type Catalog";
    /// <summary>
    /// ReadSaved returns null for any other "v" value, so such data counts as nothing saved.
    /// </summary>
    private const int FormatVersion = 1;

    internal sealed class Item
    {
        internal readonly string Id;
        internal readonly string Family;
        internal readonly string Name;
        internal readonly string Icon;

        internal Item(string id, string family, string name, string icon)
        {
            Id = id;
            Family = family;
            Name = name;
            Icon = icon;
        }
    }

    internal sealed class Kind
    {
        internal readonly string Id;
        internal readonly string Family;
        internal readonly string Name;
        internal readonly string ItemId;

        internal Kind(string id, string family, string name, string itemId)
        {
            Id = id;
            Family = family;
            Name = name;
            ItemId = itemId;
        }
    }

    /// <summary>
    /// ItemById takes the first match, so item ids must stay unique; the three hanger items reuse
    /// the kind-id constants as their ids.
    /// </summary>
    internal static readonly IReadOnlyList<Item> Items = new[]
    {
        new Item("wall-sleeve", SleeveFamily, "Standard wall sleeve", "TypeIcon_RectangularSleeve.png"),
        new Item("pipe-sleeve", SleeveFamily, "Pipe sleeve", "TypeIcon_RoundSleeve.png"),
        new Item("fire-sleeve", SleeveFamily, "Fire sleeve", "TypeIcon_FireSleeve.png"),
        new Item("fire-damper-sleeve", SleeveFamily, "Fire damper sleeve", "TypeIcon_FireDamperSleeve.png"),
        new Item(Clevis, HangerFamily, "Clevis", "TypeIcon_ClevisHanger.png"),
        new Item(ClevisShield, HangerFamily, "Clevis with shield", "TypeIcon_ShieldClevisHanger.png"),
        new Item(SpringClevis, HangerFamily, "Spring clevis", "TypeIcon_SpringClevisHanger.png")
    };

    /// <summary>
    /// Each kind's default ItemId names an item of the same family in Items, which is what lets
    /// IconFor dereference ChoiceFor's result without a null check.
    /// </summary>
    internal static readonly IReadOnlyList<Kind> Kinds = new[]
    {
        new Kind(RectangularSleeves, SleeveFamily, "Rectangular sleeves", "wall-sleeve"),
        new Kind(RoundSleeves, SleeveFamily, "Round sleeves", "pipe-sleeve"),
        new Kind(FireSleeves, SleeveFamily, "Fire sleeves", "fire-sleeve"),
        new Kind(DamperSleeves, SleeveFamily, "Damper sleeves", "fire-damper-sleeve"),
        new Kind(Clevis, HangerFamily, "Clevis", "clevis"),
        new Kind(ClevisShield, HangerFamily, "Clevis with shield", "clevis-shield"),
        new Kind(SpringClevis, HangerFamily, "Spring clevis", "spring-clevis")
    };

    private static Item ItemById(string id) => Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.Ordinal));

    private static Kind KindById(string id) => Kinds.FirstOrDefault(k => string.Equals(k.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Spring wins over shield, so spring=true with shield=true gives SpringClevis.
    /// </summary>
    internal static string HangerKind(bool spring, bool shield) =>
        !spring ? (shield ? ClevisShield : Clevis) : SpringClevis;

    /// <summary>
    /// An unknown kind id throws ArgumentException, while a bad saved value only falls back to the
    /// default.
    /// </summary>
    internal static string IconFor(Document doc, string kindId) =>
        ItemById(ChoiceFor(KindById(kindId) ?? throw new ArgumentException("Unknown type kind: " + kindId, nameof(kindId)),
            ReadSaved(doc))).Icon;

    internal static Dictionary<string, string> Choices(Document doc, out bool saved)
    {
        // Read only: a family document must not gain a new schema or DataStorage.
        var stored = ReadSaved(doc);
        // This is true whenever a version-1 entity with a "choices" object was read, even if that
        // object held no usable entries.
        saved = stored != null;
        return Kinds.ToDictionary(k => k.Id, k => ChoiceFor(k, stored), StringComparer.Ordinal);
    }

    private static string ChoiceFor(Kind kind, IReadOnlyDictionary<string, string> stored)
    {
        // Unknown or changed-kind saved values fall back to the default at use; they are not
        // rewritten.
        if (stored != null && stored.TryGetValue(kind.Id, out var chosen))
        {
            // Example: a saved {"clevis":"wall-sleeve"} finds wall-sleeve, whose family is sleeve
            // rather than hanger, so the kind resolves to its default "clevis".
            var item = ItemById(chosen);
            if (item != null && item.Family == kind.Family) return item.Id;
        }

        return kind.ItemId;
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null) return existing;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        // With vendor access, only an add-in registered under the vendor id set below can read or
        // write entities of this schema.
        builder.SetReadAccessLevel(AccessLevel.Vendor);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.SetVendorId("FentaRel");
        builder.AddSimpleField(FieldName, typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// When several DataStorage elements share the name, the lowest id is taken, so reads and
    /// writes always pick the same element.
    /// </summary>
    private static DataStorage FindStorage(Document doc) => new Autodesk.Revit.DB.FilteredElementCollector(doc)
        .OfClass(typeof(DataStorage)).Cast<DataStorage>()
        .Where(d => string.Equals(d.Name, StorageName, StringComparison.Ordinal))
        .OrderBy(d => d.Id.Value).FirstOrDefault();

    private static IReadOnlyDictionary<string, string> ReadSaved(Document doc)
    {
        // Family documents and a null document have no saved choices and are left untouched.
        if (doc == null || doc.IsFamilyDocument) return null;
        try
        {
            var storage = FindStorage(doc);
            // When no storage exists or the schema is not available, the result is nothing saved.
            var schema = storage == null ? null : Schema.Lookup(SchemaGuid);
            if (schema == null) return null;
            var entity = storage.GetEntity(schema);
            if (!entity.IsValid()) return null;
            // A missing string becomes "", which makes Parse throw; the catch below turns that
            // into null.
            var root = JObject.Parse(entity.Get<string>(schema.GetField(FieldName)) ?? "");
            // Example: {"v":1,"choices":{"clevis":"clevis-shield","x":3}} keeps only "clevis",
            // because non-string values are dropped.
            if (root["v"]?.Value<int?>() != FormatVersion || root["choices"] is not JObject choices) return null;
            return choices.Properties().Where(p => p.Value.Type == JTokenType.String)
                .ToDictionary(p => p.Name, p => p.Value.ToString(), StringComparer.Ordinal);
        }
        catch { return null; }
    }

    /// <summary>
    /// Must run inside an open transaction, and choices must hold a key for every kind, because
    /// choices[k.Id] below would throw on a missing one.
    /// </summary>
    private static void Write(Document doc, IReadOnlyDictionary<string, string> choices)
    {
        var schema = GetOrCreateSchema();
        // An existing element is reused; a new one gets the storage name so FindStorage can find
        // it later.
        var storage = FindStorage(doc) ?? DataStorage.Create(doc);
        if (storage.Name != StorageName) storage.Name = StorageName;
        var root = new JObject
        {
            ["v"] = FormatVersion,
            ["choices"] = new JObject(Kinds.Select(k => new JProperty(k.Id, choices[k.Id])))
        };
        // A fresh entity replaces the whole stored string, and only known kinds are written, so
        // unknown keys from older data disappear.
        var entity = new Entity(schema);
        entity.Set(schema.GetField(FieldName), root.ToString(Formatting.None));
        storage.SetEntity(entity);
    }

    private static string OwnershipProblem(Document doc)
    {
        // A model that is not workshared, or has no storage yet, has no ownership conflict.
        if (!doc.IsWorkshared) return null;
        var storage = FindStorage(doc);
        if (storage == null) return null;
        try
        {
            // If the worksharing status query throws, the catch treats it as no conflict and the
            // save goes ahead.
            if (WorksharingUtils.GetCheckoutStatus(doc, storage.Id) == CheckoutStatus.OwnedByOtherUser)
                return "Another user is changing the Type Catalog of this model. Try again after they sync.";
            var updates = WorksharingUtils.GetModelUpdatesStatus(doc, storage.Id);
            if (updates == ModelUpdatesStatus.UpdatedInCentral || updates == ModelUpdatesStatus.DeletedInCentral)
                return "The Type Catalog of this model changed in the central model. Reload Latest, then try again.";
        }
        catch { return null; }
        return null;
    }

    /// <summary>
    /// Gives 0 when the document or application is null or the version number is not an integer.
    /// </summary>
    private static int RevitYear(Document doc) =>
        int.TryParse(doc?.Application?.VersionNumber, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var year) ? year : 0;

    internal static JObject HubRead(Document doc)
    {
        // HubRead fails only for a missing or family document; everything else returns resolved
        // choices with defaults filled in.
        if (doc == null || doc.IsFamilyDocument)
            return new JObject { ["ok"] = false, ["error"] = "Open a project to see its Type Catalog." };
        var choices = Choices(doc, out var saved);
        return new JObject
        {
            ["ok"] = true,
            ["project"] = doc.Title ?? "",
            ["revitYear"] = RevitYear(doc),
            ["saved"] = saved,
            ["choices"] = new JObject(choices.Select(c => new JProperty(c.Key, c.Value)))
        };
    }

    internal static JObject HubSave(Document doc, JObject payload)
    {
        if (doc == null || doc.IsFamilyDocument)
            return new JObject { ["ok"] = false, ["error"] = "Open a project to save its Type Catalog." };
        // Read-only models are rejected before any validation or transaction.
        if (doc.IsReadOnly)
            return new JObject { ["ok"] = false, ["error"] = "This model is read-only, so the Type Catalog cannot be saved." };
        if (payload?["choices"] is not JObject requested)
            return new JObject { ["ok"] = false, ["error"] = "No catalog choice was sent." };

        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kind in Kinds)
        {
            var value = requested[kind.Id];
            // A missing or non-string value falls back to the kind's default; a string naming an
            // unknown or wrong-family item rejects the whole save, as with
            // {"clevis":"pipe-sleeve"}, which gives "Pick a hanger item for Clevis."
            var item = ItemById(value != null && value.Type == JTokenType.String ? (string)requested[kind.Id] : kind.ItemId);
            if (item == null || item.Family != kind.Family)
                return new JObject { ["ok"] = false, ["error"] = "Pick a " + kind.Family + " item for " + kind.Name + "." };
            next[kind.Id] = item.Id;
        }

        // Ownership is checked after validation and before a transaction is started, so a conflict
        // changes nothing.
        var ownership = OwnershipProblem(doc);
        if (ownership != null) return new JObject { ["ok"] = false, ["error"] = ownership };
        using var transaction = new Transaction(doc, "Save FentaRel Type Catalog");
        if (transaction.Start() != TransactionStatus.Started)
            return new JObject { ["ok"] = false, ["error"] = "Revit did not allow a change to this model now." };
        Write(doc, next);
        // On a failed commit the error is returned and the disposed transaction does not keep the
        // write.
        if (transaction.Commit() != TransactionStatus.Committed)
            return new JObject { ["ok"] = false, ["error"] = "Revit could not save the Type Catalog." };
        // Echoes the normalized choices as stored, including defaults filled in for missing
        // values.
        return new JObject { ["ok"] = true, ["saved"] = true, ["choices"] = new JObject(next.Select(c => new JProperty(c.Key, c.Value))) };
    }
}
