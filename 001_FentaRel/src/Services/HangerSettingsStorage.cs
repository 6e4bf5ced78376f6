using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace FentaRel.Services
{
    /// <summary>Saves / loads the project's hanger settings JSON inside the current Revit file.</summary>
    public static class HangerSettingsStorage
    {
        static readonly Guid SchemaGuid = new Guid("65ef1364-06ef-40a5-bcc1-df501e1131fd");
        const string SchemaName    = "FentaRel_HangerSettings";
        const string FieldName     = "Json";
        const string DataStorageName = "FentaRel Hanger Settings";

        static Schema GetOrCreateSchema()
        {
            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema != null) return schema;

                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName(SchemaName);
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetVendorId("FentaRel");
                builder.AddSimpleField(FieldName, typeof(string));
                return builder.Finish();
            }
            catch { return null; }
        }

        static DataStorage FindStorage(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage))
                    .Cast<DataStorage>()
                    .FirstOrDefault(d => string.Equals(d.Name, DataStorageName, StringComparison.Ordinal));
            }
            catch { return null; }
        }

        /// <summary>Read stored JSON, or null if nothing saved.</summary>
        public static string Read(Document doc)
        {
            if (doc == null) return null;
            try
            {
                var schema = GetOrCreateSchema();
                if (schema == null) return null;
                var ds = FindStorage(doc);
                if (ds == null) return null;
                var entity = ds.GetEntity(schema);
                if (!entity.IsValid()) return null;
                return entity.Get<string>(schema.GetField(FieldName));
            }
            catch { return null; }
        }

        /// <summary>Write JSON to the document (needs an open transaction); creates the DataStorage element if needed.</summary>
        public static void Write(Document doc, string json)
        {
            if (doc == null) return;
            var schema = GetOrCreateSchema();
            if (schema == null) return;

            var ds = FindStorage(doc);
            if (ds == null)
            {
                ds = DataStorage.Create(doc);
            }
            try { ds.Name = DataStorageName; } catch { }

            var entity = new Entity(schema);
            entity.Set(schema.GetField(FieldName), json ?? "{}");
            ds.SetEntity(entity);
        }
    }
}
