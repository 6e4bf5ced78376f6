/*
 * Builds a JSON catalog of loaded one-level-based family types in the electrical equipment,
 * electrical fixture and conduit fitting categories, and supplies JSON input checks, hashing and
 * solid-geometry fingerprinting helpers. Read sorts matching symbols by family name then type name
 * with ordinal comparison and emits at most 512 of them. The geometry helpers throw
 * InvalidOperationException through Need whenever input or geometry fails a check. Solids gathers
 * positive-volume solids, and Geometry reduces them to a count, an order-independent fingerprint
 * and a bounding box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    public static class ConduitAssemblyCatalog
    {
        public static JObject Read(Document document)
        {
            ConduitAssemblyGeometry.Need(document != null && document.IsValidObject, "A valid document is required.");
            // BuiltInCategory values cast to long match Category.Id.Value for built-in categories,
            // so membership is tested by plain id lookup.
            var ids = new HashSet<long> { (long)BuiltInCategory.OST_ElectricalEquipment, (long)BuiltInCategory.OST_ElectricalFixtures, (long)BuiltInCategory.OST_ConduitFitting };
            IList<FamilySymbol> all = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category != null && ids.Contains(s.Category.Id.Value) && s.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased)
                .OrderBy(s => s.Family.Name, StringComparer.Ordinal).ThenBy(s => s.Name, StringComparer.Ordinal).Take(513).ToList();
            var candidates = new JArray(all.Take(512).Select(s => new JObject
            {
                ["symbolUniqueId"] = s.UniqueId, ["family"] = s.Family.Name, ["name"] = s.Name, ["placement"] = s.Family.FamilyPlacementType.ToString(), ["category"] = s.Category.Name,
                ["portCapability"] = "requires-native-instance-probe"
            }));
            return new JObject
            {
                ["ok"] = true,
                ["truncated"] = all.Count > 512,
                ["candidates"] = candidates,
                ["scope"] = "Loaded unhosted candidate symbols only. Names and categories do not establish pull-box suitability or physical conduit ports."
            };
        }
    }

    internal static class ConduitAssemblyGeometry
    {
        internal static void Need(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
        internal static double Number(JToken value)
        {
            // A missing property gives null, which is not a JValue, so absent values fail here
            // just as numeric strings like "5" do.
            Need(value is JValue && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float), "An explicit finite number is required.");
            // Float tokens can still hold NaN or Infinity, so the converted value is checked
            // again.
            double d = (double)value; Need(!double.IsNaN(d) && !double.IsInfinity(d), "A finite number is required."); return d;
        }
        internal static double[] Coordinates(JToken value)
        {
            Need(value is JObject, "An explicit x/y/z point is required.");
            double[] v = { Number(value["x"]), Number(value["y"]), Number(value["z"]) };
            // Each coordinate must have magnitude at most 10,000,000; for example, x = 1e8 throws.
            Need(v.All(n => Math.Abs(n) <= 10000000), "Point exceeds supported host-coordinate bounds."); return v;
        }
        internal static XYZ Point(JToken value) { double[] p = Coordinates(value); return new XYZ(p[0], p[1], p[2]); }
        internal static JObject Point(XYZ value) { return new JObject { ["x"] = value.X, ["y"] = value.Y, ["z"] = value.Z }; }
        internal static JObject Identity(Element element, string kind) { return new JObject { ["id"] = element.Id.Value, ["uniqueId"] = element.UniqueId, ["kind"] = kind }; }
        /// <summary>
        /// Produces 64 lowercase hex characters from the SHA-256 of the UTF-8 bytes.
        /// </summary>
        internal static string Hash(string text) { using (SHA256 h = SHA256.Create()) return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture))); }
        /// <summary>
        /// Compact serialization makes the hash depend on property order and values, not on
        /// whitespace.
        /// </summary>
        internal static string RequestHash(JObject request) { return Hash(request.ToString(Formatting.None)); }
        internal static List<Solid> Solids(Element element)
        {
            var output = new List<Solid>();
            collect(element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), ref output);
            // Zero solids or more than 512 solids both throw.
            Need(output.Count > 0 && output.Count <= 512, "Actual positive native solid geometry is required."); return output;
        }
        internal static JObject Geometry(Element element) { return Geometry(Solids(element)); }
        internal static JObject Geometry(IList<Solid> solids)
        {
            // Rounding to 7 decimals lets float noise collapse, so 1.00000004 and 1.0 both give
            // "1.0000000".
            string Key(XYZ p) { return string.Join(",", new[] { p.X, p.Y, p.Z }.Select(n => Math.Round(n, 7).ToString("F7", CultureInfo.InvariantCulture))); }
            var points = new List<XYZ>(); var faces = new List<string>();
            foreach (Solid solid in solids)
            {
                // Edge tessellation points feed only the bounds, not the fingerprint.
                foreach (Edge edge in solid.Edges) points.AddRange(edge.Tessellate());
                foreach (Face face in solid.Faces)
                {
                    Mesh triangulated = face.Triangulate(0.5);
                    for (int i = 0; i < triangulated.NumTriangles; i++)
                    {
                        MeshTriangle t = triangulated.get_Triangle(i); var k = new[] { Key(t.get_Vertex(0)), Key(t.get_Vertex(1)), Key(t.get_Vertex(2)) };
                        // Choosing the smallest rotation of the three keys makes a triangle's
                        // string independent of which vertex comes first, while rotation (not
                        // reversal) keeps its winding.
                        faces.Add(new[] { string.Join(";", k), string.Join(";", new[] { k[1], k[2], k[0] }), string.Join(";", new[] { k[2], k[0], k[1] }) }.OrderBy(s => s, StringComparer.Ordinal).First());
                    }
                }
            }
            // Bounds need at least one edge point, and every point must be finite.
            Need(points.Count > 0 && points.All(p => new[] { p.X, p.Y, p.Z }.All(n => !double.IsNaN(n) && !double.IsInfinity(n))), "Actual geometry bounds are unreadable.");
            return new JObject
            {
                ["solidCount"] = solids.Count, ["fingerprint"] = Hash(string.Join("\n", faces.OrderBy(s => s, StringComparer.Ordinal))),
                ["bounds"] = new JObject { ["min"] = Point(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z))), ["max"] = Point(new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))) }
            };
        }
        internal static JArray AllIdentities(Document document)
        {
            // Either an element type or not, so the OR filter matches every element, and only
            // their ids are returned.
            return new JArray(new FilteredElementCollector(document).WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(true), new ElementIsElementTypeFilter(false))).Select(e => e.Id.Value));
        }
        private static void collect(GeometryElement geometry, ref List<Solid> output)
        {
            // Null geometry adds nothing, which later makes Solids throw.
            if (geometry == null) return;
            foreach (GeometryObject o in geometry)
            {
                // Solids with no faces or with volume of 1e-10 or less are skipped, and instances
                // are expanded recursively through their instance geometry.
                if (o is Solid solid && solid.Faces.Size > 0 && solid.Volume > 1e-10) output.Add(solid);
                else if (o is GeometryInstance instance) collect(instance.GetInstanceGeometry(), ref output);
            }
        }
    }
}
