// Stand-in for the Revit API: the field values of one schema, kept in memory.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Entity : IDisposable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        }

        internal Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public T Get<T>(Field field) => Get<T>(Known(field).FieldName);

        public T Get<T>(string fieldName)
        {
            var field = Known(fieldName);
            if (!typeof(T).IsAssignableFrom(field.ValueType))
                throw new InvalidOperationException("Field " + fieldName + " holds " + field.ValueType.Name + ".");
            return values.TryGetValue(fieldName, out var value) ? (T)value : default(T);
        }

        public void Set<T>(Field field, T value) => Set(Known(field).FieldName, value);

        public void Set<T>(string fieldName, T value)
        {
            var field = Known(fieldName);
            if (value != null && !field.ValueType.IsInstanceOfType(value))
                throw new ArgumentException("Field " + fieldName + " holds " + field.ValueType.Name + ".");
            values[fieldName] = value;
        }

        /// <summary>
        /// Does nothing in this stub, while in Revit Dispose releases the entity's native object.
        /// </summary>
        public void Dispose()
        {
        }

        internal IEnumerable<KeyValuePair<string, object>> Values => values;

        private Field Known(Field field)
        {
            if (field == null || field.Schema != Schema)
                throw new ArgumentException("The field does not belong to this entity's schema.");
            return field;
        }

        private Field Known(string fieldName)
        {
            if (Schema == null)
                throw new InvalidOperationException("The entity is not valid.");
            return Schema.GetField(fieldName) ?? throw new ArgumentException("The schema has no field " + fieldName + ".");
        }
    }
}
