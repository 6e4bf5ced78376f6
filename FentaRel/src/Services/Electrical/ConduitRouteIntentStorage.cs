/*
 * Stores a mark in Revit extensible storage saying a conduit should follow an underground route,
 * and reads that mark back. Ensure looks up the schema and builds it only when it is absent. The
 * readers call only Existing and treat a missing schema as no mark. MarkUnderground must run
 * inside an open transaction. It writes the element's own UniqueId next to the mode and reads both
 * back before returning.
 */
namespace FentaRel.Services.Electrical;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

/// Native, documented sidecar intent for conduits that must use a native
/// non-overhead route.
public static class ConduitRouteIntentStorage
{
    private static readonly Guid SchemaId =
        new("9a85e0fd-6374-44c8-9dcb-d9d6c8f4565e");

    private static Schema Existing()
    {
        return Schema.Lookup(SchemaId);
    }

    /// <summary>
    /// Only writing needs this, because Schema.Lookup returns null until the schema has been built
    /// or loaded.
    /// </summary>
    private static Schema Ensure()
    {
        Schema existing = Existing();
        if (existing != null)
        {
            return existing;
        }
        SchemaBuilder builder = new(SchemaId);
        builder.SetSchemaName("FentaRel_ConduitRouteIntentV1");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("ElementUniqueId", typeof(string));
        builder.AddSimpleField("Mode", typeof(string));
        return builder.Finish();
    }

    public static bool IsUnderground(Element element)
    {
        if (element is not Conduit)
        {
            return false;
        }
        Schema schema = Existing();
        if (schema == null)
        {
            return false;
        }
        Entity entity = element.GetEntity(schema);
        // A conduit with no entity of this schema gets an invalid entity back, which counts as not
        // underground.
        return entity.IsValid() &&
               entity.Get<string>(schema.GetField("Mode")) == "underground";
    }

    internal static bool HasExactUndergroundIntent(Element element)
    {
        if (!IsUnderground(element))
        {
            return false;
        }
        Schema schema = Existing();
        // This line is reached only after IsUnderground passed, so the schema exists and the
        // entity is valid. An entity whose stored ID names a different element is rejected.
        return element.GetEntity(schema).Get<string>(
            schema.GetField("ElementUniqueId")) == element.UniqueId;
    }

    internal static void MarkUnderground(Conduit element)
    {
        // IsModifiable is true only while a transaction is open on the document.
        if (element == null || !element.Document.IsModifiable)
        {
            throw new InvalidOperationException(
                "Underground intent requires an owned native conduit and its " +
                "construction transaction.");
        }
        Schema schema = Ensure();
        Entity entity = new(schema);
        entity.Set(schema.GetField("ElementUniqueId"), element.UniqueId);
        entity.Set(schema.GetField("Mode"), "underground");
        element.SetEntity(entity);
        // Reading back through HasExactUndergroundIntent confirms that both fields landed on this
        // element. If they did not, the caller gets an exception instead of a conduit left
        // unmarked without warning.
        if (!HasExactUndergroundIntent(element))
        {
            throw new InvalidOperationException(
                "Revit did not retain this conduit's exact underground routing intent.");
        }
    }
}
