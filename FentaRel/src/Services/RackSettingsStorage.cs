/*
 * Keeps a single JSON string in the Revit file using Extensible Storage: a schema with one string
 * field, stored as an entity on a DataStorage element found by its name. The public Read and Write
 * use this class's own schema id and names, while the internal overloads accept another schema and
 * storage name that use the same one-field layout. Read returns null whenever a document, schema,
 * storage element or entity is missing, or when anything throws. Write creates the schema and the
 * DataStorage element if they are absent.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace FentaRel.Services
{
    /// <summary>Saves / loads the Rack Manager UI state inside the current Revit file.</summary>
    public static class RackSettingsStorage
    {
        /// <summary>
        /// Saved data is tied to this id, so data written under another id is not found by Read.
        /// </summary>
        static readonly Guid SchemaGuid = new Guid("a3e7b412-5c91-4d8e-ab32-7f6e9d2a1c80");
        const string SchemaName    = "FentaRel_RackSettings";
        const string FieldName     = "Json";
        const string DataStorageName = "FentaRel Rack Settings";

        static Schema GetOrCreateSchema(Guid schemaGuid, string schemaName)
        {
            try
            {
                // Returns a schema already registered in the session; the builder only runs the
                // first time.
                var schema = Schema.Lookup(schemaGuid);
                if (schema != null) return schema;

                var builder = new SchemaBuilder(schemaGuid);
                builder.SetSchemaName(schemaName);
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetVendorId("FentaRel");
                // Every schema built here has this single field, which is why Read and Write look
                // up FieldName whatever schema they are given.
                builder.AddSimpleField(FieldName, typeof(string));
                return builder.Finish();
            }
            catch { return null; }
        }

        static DataStorage FindStorage(Document doc, string dataStorageName = DataStorageName)
        {
            try
            {
                // Matched by exact, case-sensitive element name; if several elements share the
                // name, the first one collected wins.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage))
                    .Cast<DataStorage>()
                    .FirstOrDefault(d => string.Equals(d.Name, dataStorageName, StringComparison.Ordinal));
            }
            catch { return null; }
        }

        /// <summary>Read stored JSON, or null if nothing saved.</summary>
        public static string Read(Document doc) => Read(doc, SchemaGuid, SchemaName, DataStorageName);

        /// <summary>
        /// Reads the JSON kept under another schema and storage name (the hanger settings use the
        /// same layout).
        /// </summary>
        internal static string Read(Document doc, Guid schemaGuid, string schemaName, string dataStorageName)
        {
            if (doc == null) return null;
            try
            {
                var schema = GetOrCreateSchema(schemaGuid, schemaName);
                if (schema == null) return null;
                var ds = FindStorage(doc, dataStorageName);
                if (ds == null) return null;
                var entity = ds.GetEntity(schema);
                // GetEntity gives an invalid entity when the storage element holds nothing under
                // this schema, and that case reads as "nothing saved".
                if (!entity.IsValid()) return null;
                return entity.Get<string>(schema.GetField(FieldName));
            }
            catch { return null; }
        }

        /// <summary>Write JSON to the document — creates the DataStorage element if needed.</summary>
        public static void Write(Document doc, string json) => Write(doc, json, SchemaGuid, SchemaName, DataStorageName);

        /// <summary>Writes JSON under another schema and storage name.</summary>
        internal static void Write(Document doc, string json, Guid schemaGuid, string schemaName, string dataStorageName)
        {
            if (doc == null) return;
            var schema = GetOrCreateSchema(schemaGuid, schemaName);
            if (schema == null) return;

            var ds = FindStorage(doc, dataStorageName);
            if (ds == null)
            {
                // Creating the element changes the document, so Write must run inside an open
                // Revit transaction; unlike Read, exceptions here are not caught.
                ds = DataStorage.Create(doc);
            }
            // The name is what FindStorage searches for on the next Read, and a failure to set it
            // is ignored.
            try { ds.Name = dataStorageName; } catch { }

            var entity = new Entity(schema);
            // A null JSON string is stored as "{}" so the field always holds a value.
            entity.Set(schema.GetField(FieldName), json ?? "{}");
            ds.SetEntity(entity);
        }

        /// <summary>Returns true if the document has our schema element (saved settings).</summary>
        public static bool HasStorage(Document doc)
            => doc != null && FindStorage(doc) != null;
    }
}
