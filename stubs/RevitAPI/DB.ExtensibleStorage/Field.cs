// Stand-in for the Revit API: one named, typed value slot of a schema.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Field
    {
        internal Field(Schema schema, string fieldName, Type valueType)
        {
            Schema = schema;
            FieldName = fieldName;
            ValueType = valueType;
        }

        internal Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }
}
