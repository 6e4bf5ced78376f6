/*
 * Stores one node identity per element as a JSON string in a single-field Revit extensible-storage
 * entity. Every public method first gets the schema from GetOrCreateSchema, which looks it up by
 * its fixed GUID and builds it on first use. Read deserializes the field, Write serializes the
 * identity and replaces the entity, Clear deletes it, and IsStamped only checks that one exists.
 * All four absorb failures, returning null or false or doing nothing.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Reads and writes the FentaRel_MepNodeIdentity Extensible Storage schema on MEP elements.
    /// The schema's FieldName is a single JSON string holding the full MepNodeIdentity payload.
    /// This keeps the schema stable across versions while the payload shape evolves.
    /// </summary>
    public static class MepNetworkStorage
    {
        /// <summary>
        /// An existing schema is found by this GUID alone and reused as found, so the name, field
        /// and vendor id below only take effect when the schema is first built.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("b4e8c5d2-9f1a-4e6c-b8d3-1c2f7a9e8b41");
        private const string SchemaName = "FentaRel_MepNodeIdentity";
        private const string FieldName = "Json";

        private static Autodesk.Revit.DB.ExtensibleStorage.Schema GetOrCreateSchema()
        {
            try
            {
                var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
                if (existing != null) return existing;

                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName(SchemaName);
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetVendorId("FentaRel");
                builder.AddSimpleField(FieldName, typeof(string));
                // Any failure while building yields null, which every caller treats as no storage
                // available.
                return builder.Finish();
            }
            catch
            {
                return null;
            }
        }

        public static MepNodeIdentity Read(Autodesk.Revit.DB.Element element)
        {
            if (element == null) return null;
            try
            {
                var schema = GetOrCreateSchema();
                if (schema == null) return null;

                var entity = element.GetEntity(schema);
                // An element without an entity of this schema returns an invalid entity, so null
                // here means the element is not stamped.
                if (!entity.IsValid()) return null;

                var field = schema.GetField(FieldName);
                var json = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(json)) return null;

                // Blank JSON and JSON that fails to parse both return null, the same as having no
                // entity.
                return JsonConvert.DeserializeObject<MepNodeIdentity>(json);
            }
            catch
            {
                return null;
            }
        }

        public static void Write(Autodesk.Revit.DB.Element element, MepNodeIdentity identity, string writtenBy)
        {
            if (element == null || identity == null) return;

            var schema = GetOrCreateSchema();
            if (schema == null) return;

            try
            {
                // Touch runs before serialization, so whatever it records with writtenBy goes into
                // the stored JSON; it also changes the caller's identity object.
                identity.Touch(writtenBy);
                var json = JsonConvert.SerializeObject(identity);

                // Each write builds a new entity and sets it on the element, so the whole payload
                // is rewritten every time.
                var entity = new Entity(schema);
                var field = schema.GetField(FieldName);
                entity.Set<string>(field, json);

                element.SetEntity(entity);
            }
            catch
            {
                // Write may fail on non-writable elements (pinned, linked-readonly).
                // Silently skip and let the caller decide what to do with an unstamped element.
            }
        }

        public static void Clear(Autodesk.Revit.DB.Element element)
        {
            if (element == null) return;
            try
            {
                var schema = GetOrCreateSchema();
                if (schema == null) return;
                element.DeleteEntity(schema);
            }
            catch { }
        }

        public static bool IsStamped(Autodesk.Revit.DB.Element element)
        {
            if (element == null) return false;
            try
            {
                var schema = GetOrCreateSchema();
                if (schema == null) return false;
                var entity = element.GetEntity(schema);
                // This is true whenever an entity exists, even if its JSON is blank or unreadable,
                // so IsStamped can be true while Read returns null.
                return entity.IsValid();
            }
            catch
            {
                return false;
            }
        }
    }
}
