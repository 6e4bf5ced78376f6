// Stand-in for the Revit API: a registered shape of extensible-storage data, found by its GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> fields = new List<Field>();

        internal Schema(Guid guid, string schemaName, string vendorId, AccessLevel readAccessLevel,
            AccessLevel writeAccessLevel, IEnumerable<KeyValuePair<string, Type>> fieldTypes)
        {
            GUID = guid;
            SchemaName = schemaName;
            VendorId = vendorId;
            ReadAccessLevel = readAccessLevel;
            WriteAccessLevel = writeAccessLevel;
            foreach (var fieldType in fieldTypes)
                fields.Add(new Field(this, fieldType.Key, fieldType.Value));
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        /// <summary>
        /// VendorId and the access levels are internal here; Revit's Schema exposes them as public
        /// properties.
        /// </summary>
        internal string VendorId { get; }
        internal AccessLevel ReadAccessLevel { get; }
        internal AccessLevel WriteAccessLevel { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registered)
                return Registered.TryGetValue(guid, out var schema) ? schema : null;
        }

        public Field GetField(string fieldName) => fields.FirstOrDefault(field => field.FieldName == fieldName);

        public IList<Field> ListFields() => fields.ToList();

        // The schemas a model file holds, registered when it is opened (one already built here is kept).
        internal static void RegisterStored(JObject schemas)
        {
            foreach (var stored in schemas?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var guid = Guid.Parse(stored.Name);
                lock (Registered)
                    if (!Registered.ContainsKey(guid))
                        Registered[guid] = new Schema(guid, (string)stored.Value["name"], null, AccessLevel.Public, AccessLevel.Public,
                            ((JObject)stored.Value["fields"]).Properties().Select(field => new KeyValuePair<string, Type>(field.Name, Type.GetType((string)field.Value))));
            }
        }

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID))
                    throw new InvalidOperationException("A schema with GUID " + schema.GUID + " already exists.");
                Registered[schema.GUID] = schema;
                return schema;
            }
        }
    }
}
