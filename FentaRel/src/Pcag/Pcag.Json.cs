/*
 * Holds one serializer configuration used for every serialize, compact serialize, deserialize and
 * JObject conversion, so run files read back under the same rules they were written with. Property
 * names are camel-cased, enums are written as names, null properties are written out, and
 * reference loops are skipped instead of throwing. Revit value types get hand-written converters:
 * element ids become bare numbers, points become three-number arrays, and boxes and outlines
 * become min/max objects whose points go through the point converter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Autodesk.Revit.DB;

namespace FentaRel.Pcag
{
    /// <summary>
    /// Shared JSON settings for all Pcag models + .pcagrun: camelCase, enums as strings,
    /// Revit primitives as compact arrays/objects.
    /// </summary>
    public static class PcagJson
    {
        /// <summary>
        /// Built once when the class is first used and shared, so every call sees the same
        /// converter list.
        /// </summary>
        private static readonly JsonSerializerSettings _settings = Make();

        public static string Serialize(object o) => JsonConvert.SerializeObject(o, Formatting.Indented, _settings);
        public static string SerializeCompact(object o) => JsonConvert.SerializeObject(o, Formatting.None, _settings);
        public static T Deserialize<T>(string s) => JsonConvert.DeserializeObject<T>(s, _settings);

        /// <summary>
        /// Uses a serializer created from the same settings, so JObject output has the shape
        /// Serialize writes.
        /// </summary>
        public static JObject ToJObject(object o) => JObject.FromObject(o, JsonSerializer.Create(_settings));

        private static JsonSerializerSettings Make()
        {
            return new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters =
                {
                    new StringEnumConverter(),
                    new ElementIdConverter(),
                    new XyzConverter(),
                    new BoundingBoxConverter(),
                    new OutlineConverter()
                }
            };
        }

        private sealed class ElementIdConverter : JsonConverter<ElementId>
        {
            public override void WriteJson(JsonWriter w, ElementId v, JsonSerializer s)
            {
                if (v == null) w.WriteNull();
                else w.WriteValue(v.Value);
            }
            public override ElementId ReadJson(JsonReader r, Type t, ElementId existing, bool hasExisting, JsonSerializer s)
            {
                // A JSON null reads back as InvalidElementId, not null, so a null id that was
                // written out returns as the invalid id.
                if (r.TokenType == JsonToken.Null) return ElementId.InvalidElementId;
                return new ElementId(Convert.ToInt32(r.Value));
            }
        }

        private sealed class XyzConverter : JsonConverter<XYZ>
        {
            public override void WriteJson(JsonWriter w, XYZ v, JsonSerializer s)
            {
                if (v == null) { w.WriteNull(); return; }
                // A point (1, 2, 3) is written as [1, 2, 3]; reading takes items 0, 1 and 2 in
                // that order.
                w.WriteStartArray(); w.WriteValue(v.X); w.WriteValue(v.Y); w.WriteValue(v.Z); w.WriteEndArray();
            }
            public override XYZ ReadJson(JsonReader r, Type t, XYZ existing, bool hasExisting, JsonSerializer s)
            {
                if (r.TokenType == JsonToken.Null) return null;
                var arr = JArray.Load(r);
                return new XYZ((double)arr[0], (double)arr[1], (double)arr[2]);
            }
        }

        private sealed class BoundingBoxConverter : JsonConverter<BoundingBoxXYZ>
        {
            public override void WriteJson(JsonWriter w, BoundingBoxXYZ v, JsonSerializer s)
            {
                if (v == null) { w.WriteNull(); return; }
                w.WriteStartObject();
                // Serializing through s sends the corners to XyzConverter, giving {"min": [x,y,z],
                // "max": [x,y,z]}; only Min and Max are written, so other box settings do not
                // round-trip.
                w.WritePropertyName("min"); s.Serialize(w, v.Min);
                w.WritePropertyName("max"); s.Serialize(w, v.Max);
                w.WriteEndObject();
            }
            public override BoundingBoxXYZ ReadJson(JsonReader r, Type t, BoundingBoxXYZ existing, bool hasExisting, JsonSerializer s)
            {
                if (r.TokenType == JsonToken.Null) return null;
                var obj = JObject.Load(r);
                // A missing min or max leaves that corner null rather than failing.
                return new BoundingBoxXYZ { Min = obj["min"]?.ToObject<XYZ>(s), Max = obj["max"]?.ToObject<XYZ>(s) };
            }
        }

        private sealed class OutlineConverter : JsonConverter<Outline>
        {
            public override void WriteJson(JsonWriter w, Outline v, JsonSerializer s)
            {
                if (v == null) { w.WriteNull(); return; }
                w.WriteStartObject();
                w.WritePropertyName("min"); s.Serialize(w, v.MinimumPoint);
                w.WritePropertyName("max"); s.Serialize(w, v.MaximumPoint);
                w.WriteEndObject();
            }
            public override Outline ReadJson(JsonReader r, Type t, Outline existing, bool hasExisting, JsonSerializer s)
            {
                if (r.TokenType == JsonToken.Null) return null;
                var obj = JObject.Load(r);
                var mn = obj["min"]?.ToObject<XYZ>(s);
                var mx = obj["max"]?.ToObject<XYZ>(s);
                // Unlike the box reader, an outline missing either corner reads as null, because
                // an Outline is built from both points.
                if (mn == null || mx == null) return null;
                return new Outline(mn, mx);
            }
        }
    }
}
