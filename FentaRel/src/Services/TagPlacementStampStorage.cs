using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace FentaRel.Services
{
    /// <summary>
    /// Keeps the placement stamp of a tag (where the tagger put its head) in the tag's own
    /// extensible storage, so the stamp leaves the user's Comments alone.
    /// </summary>
    public static class TagPlacementStampStorage
    {
        static readonly Guid SchemaGuid = new Guid("18fe9de1-6eaa-4f45-ae6d-4db3bcc03fa1");
        const string SchemaName = "FentaRel_TagPlacementStamp";
        const string FieldName  = "Stamp";

        static Schema GetOrCreateSchema()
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

        /// <summary>The stamp stored on the element, or null when it has none.</summary>
        public static string Read(Element element)
        {
            if (element == null) return null;
            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return null;
                var entity = element.GetEntity(schema);
                if (!entity.IsValid()) return null;
                string stamp = entity.Get<string>(schema.GetField(FieldName));
                return string.IsNullOrEmpty(stamp) ? null : stamp;
            }
            catch { return null; }
        }

        /// <summary>Stores the stamp on the element; needs an open transaction.</summary>
        public static void Write(Element element, string stamp)
        {
            if (element == null) return;
            var schema = GetOrCreateSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField(FieldName), stamp ?? "");
            element.SetEntity(entity);
        }
    }
}
