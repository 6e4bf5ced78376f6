// Stand-in for the Revit API: collects a schema's name, access levels and fields, then registers it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<KeyValuePair<string, Type>> fieldTypes = new List<KeyValuePair<string, Type>>();
        private string schemaName;
        private string vendorId;
        private AccessLevel readAccessLevel = AccessLevel.Public;
        private AccessLevel writeAccessLevel = AccessLevel.Public;

        public SchemaBuilder(Guid guid)
        {
            this.guid = guid;
        }

        public SchemaBuilder SetSchemaName(string name)
        {
            schemaName = name;
            return this;
        }

        public SchemaBuilder SetVendorId(string vendor)
        {
            vendorId = vendor;
            return this;
        }

        public SchemaBuilder SetReadAccessLevel(AccessLevel level)
        {
            readAccessLevel = level;
            return this;
        }

        public SchemaBuilder SetWriteAccessLevel(AccessLevel level)
        {
            writeAccessLevel = level;
            return this;
        }

        /// <summary>
        /// Any value type is accepted here, while Revit's AddSimpleField throws for a type outside
        /// its supported set, such as int, double, string, Guid, ElementId and XYZ.
        /// </summary>
        public SchemaBuilder AddSimpleField(string fieldName, Type valueType)
        {
            if (fieldTypes.Any(pair => pair.Key == fieldName))
                throw new ArgumentException("The schema already has a field named " + fieldName + ".");
            fieldTypes.Add(new KeyValuePair<string, Type>(fieldName, valueType));
            return this;
        }

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(schemaName))
                throw new InvalidOperationException("The schema has no name.");
            return Schema.Register(new Schema(guid, schemaName, vendorId, readAccessLevel, writeAccessLevel, fieldTypes));
        }
    }
}
