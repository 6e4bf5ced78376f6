// Stand-in for the Revit API: entities kept on elements; they live in the element's model-file data, so they save, load and roll back with it,
// and their schema's definition goes with the document's data, as Revit keeps schemas with the document.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public static class ElementEntities
    {
        private const string EntitiesKey = "entities";

        /// <summary>
        /// A null schema gives an invalid entity here, while Revit throws ArgumentNullException for
        /// a null argument.
        /// </summary>
        public static Entity GetEntity(this Element element, Schema schema)
        {
            var entity = new Entity();
            if (schema == null || !(Stored(element)?[schema.GUID.ToString()] is JObject values))
                return entity;
            entity = new Entity(schema);
            foreach (var field in schema.ListFields())
            {
                var value = values[field.FieldName];
                if (value != null && value.Type != JTokenType.Null)
                    entity.Set(field.FieldName, value.ToObject(field.ValueType));
            }
            return entity;
        }

        /// <summary>
        /// Access levels and vendor id go unchecked here, unlike Revit, which refuses a write that
        /// the calling add-in has no access for.
        /// </summary>
        public static void SetEntity(this Element element, Entity entity)
        {
            if (entity == null || !entity.IsValid())
                throw new ArgumentException("The entity is not valid.");
            var values = new JObject();
            foreach (var pair in entity.Values)
                values[pair.Key] = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value);
            var stored = Stored(element);
            if (stored == null)
                element.Data[EntitiesKey] = stored = new JObject();
            stored[entity.Schema.GUID.ToString()] = values;
            var schemas = element.Document.Info["schemas"] as JObject ?? (JObject)(element.Document.Info["schemas"] = new JObject());
            schemas[entity.Schema.GUID.ToString()] = new JObject { ["name"] = entity.Schema.SchemaName,
                ["fields"] = new JObject(entity.Schema.ListFields().Select(field => new JProperty(field.FieldName, field.ValueType.FullName))) };
        }

        public static bool DeleteEntity(this Element element, Schema schema)
        {
            var stored = Stored(element);
            return stored != null && schema != null && stored.Remove(schema.GUID.ToString());
        }

        public static IList<Guid> GetEntitySchemaGuids(this Element element) =>
            Stored(element)?.Properties().Select(property => Guid.Parse(property.Name)).ToList() ?? new List<Guid>();

        private static JObject Stored(Element element) => element.Data[EntitiesKey] as JObject;
    }
}
