/*
 * Keeps one JSON string per Revit document in an extensible-storage entity attached to a
 * DataStorage element found by its exact name. Read and Write both obtain the schema through
 * GetOrCreateSchema and then search for the named storage. Read turns every absence or exception
 * into null; Write creates and names the storage when none exists, then replaces its entity.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace FentaRel.Services
{
    /// <summary>
    /// DataStorage + ExtensibleStorage schema for ProjectStandards. One schema,
    /// one DataStorage element per document. Read returns null when missing
    /// (caller falls back to defaults). Write creates the DataStorage on demand.
    /// Single JSON string field.
    /// </summary>
    public static class ProjectStandardsStorage
    {
        /// <summary>
        /// The GUID identifies the schema across documents and sessions; a different value would
        /// leave previously saved data unreadable through Read.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("5f2d48f4-6e6f-4dc5-a943-4fdb3d3e9b34");
        private const string SchemaName = "FentaRel_ProjectStandards";
        private const string FieldName  = "Json";
        /// <summary>
        /// Storage is located only by this name, compared ordinally and case-sensitively.
        /// </summary>
        private const string DataStorageName = "FentaRel Project Standards";

        private static Schema GetOrCreateSchema()
        {
            try
            {
                // Reuses a schema already registered in this session, since a GUID can only be
                // built once.
                var existing = Schema.Lookup(SchemaGuid);
                if (existing != null) return existing;

                var sb = new SchemaBuilder(SchemaGuid);
                sb.SetSchemaName(SchemaName);
                sb.SetReadAccessLevel(AccessLevel.Public);
                sb.SetWriteAccessLevel(AccessLevel.Public);
                sb.SetVendorId("FentaRel");
                sb.AddSimpleField(FieldName, typeof(string));
                return sb.Finish();
            }
            catch (Exception ex) {  return null; }
        }

        private static DataStorage FindStorage(Document doc)
        {
            try
            {
                var storages = new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage))
                    .Cast<DataStorage>();
                // When several elements share the name, the first one collected is used.
                return System.Linq.Enumerable.FirstOrDefault(storages, d =>
                    string.Equals(d.Name, DataStorageName, StringComparison.Ordinal));
            }
            catch (Exception ex) {  return null; }
        }

        /// <summary>Return the saved standards JSON, or null if none.</summary>
        public static string Read(Document doc)
        {
            if (doc == null) return null;
            try
            {
                var schema = GetOrCreateSchema();
                if (schema == null) return null;
                var ds = FindStorage(doc);
                if (ds == null) return null;

                var ent = ds.GetEntity(schema);
                // An invalid entity means the storage exists but holds no data for this schema.
                if (!ent.IsValid()) return null;
                return ent.Get<string>(schema.GetField(FieldName));
            }
            catch (Exception ex) {  return null; }
        }

        /// <summary>Sets the saved standards JSON. Caller has opened a Transaction.</summary>
        public static void Write(Document doc, string json)
        {
            if (doc == null) return;
            var schema = GetOrCreateSchema();
            if (schema == null) return;

            var ds = FindStorage(doc);
            if (ds == null) ds = DataStorage.Create(doc);
            // Naming the new element is what lets FindStorage locate it on the next Read or Write.
            try { ds.Name = DataStorageName; } catch { }

            var ent = new Entity(schema);
            // A null json is stored as "{}", so a later Read returns an empty object rather than
            // null.
            ent.Set<string>(schema.GetField(FieldName), json ?? "{}");
            ds.SetEntity(ent);
        }
    }
}
