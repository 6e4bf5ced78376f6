using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace FentaRel.Services
{
    /// <summary>
    /// Dimension → layout scale association kept as an Extensible Storage entity under a private schema.
    /// Nothing ever sits in Comments or Mark.
    /// </summary>
    internal static class DimensionLayoutMark
    {
        // Schemas are keyed by GUID.
        private static readonly Guid SchemaId = new Guid("6f3d1c0e-58a7-4b7e-9a52-2d4c1f7b8e31");
        /// <summary>
        /// Renaming this field stops existing entities from being read, since lookups go through
        /// the field name.
        /// </summary>
        private const string ScaleField = "LayoutScale";

        private static Schema Existing() => Schema.Lookup(SchemaId);

        private static Schema Ensure()
        {
            Schema schema = Existing();
            if (schema != null)
            {
                return schema;
            }

            var builder = new SchemaBuilder(SchemaId);
            // The schema name and layout are fixed by SchemaId; changing fields needs a new GUID,
            // not an edit here.
            builder.SetSchemaName("FentaRel_DimensionLayoutV1");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            // The scale is stored as an int; 0 is never written, so 0 on read means "no scale".
            builder.AddSimpleField(ScaleField, typeof(int));
            return builder.Finish();
        }

        /// <summary>Layout scale stored on the dimension (0 if none).</summary>
        internal static int ScaleOf(Element dimension)
        {
            try
            {
                // Lookup alone never creates the schema, so reading an untagged model leaves it
                // unchanged.
                Schema schema = Existing();
                if (schema == null || dimension == null)
                {
                    return 0;
                }

                Entity entity = dimension.GetEntity(schema);
                // An element without an entity returns an invalid Entity rather than null, hence
                // the IsValid check.
                return entity != null && entity.IsValid() ? entity.Get<int>(schema.GetField(ScaleField)) : 0;
            }
            catch
            {
                // Any read failure is treated as untagged.
                return 0;
            }
        }

        /// <summary>Tags a dimension with its layout scale.</summary>
        internal static void Set(Element dimension, int scale)
        {
            // Non-positive scales are ignored, which keeps 0 free as the "none" value.
            if (dimension == null || scale <= 0)
            {
                return;
            }

            // Creating the schema here is the first place it gets added to a document; the caller
            // must hold an open transaction.
            Schema schema = Ensure();
            var entity = new Entity(schema);
            entity.Set<int>(schema.GetField(ScaleField), scale);
            // This replaces any earlier entity of this schema on the element, so retagging
            // overwrites the scale.
            dimension.SetEntity(entity);
        }

        /// <summary>
        /// Matches only stamped dimensions. Null when the schema doesn't exist yet, whose caller must then
        /// take an unfiltered whole-document collection — creating the schema just to filter would put a
        /// FentaRel schema into every unmarked model.
        /// </summary>
        internal static ElementFilter Filter()
            => Existing() != null ? new ExtensibleStorageFilter(SchemaId) : null;
    }
}
