// Stand-in for Navisworks' own model file reading: the stand-in opens a small JSON model file instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// The stand-in's model file: JSON with
    /// { title?, units?, fileVersionGuid?, sourceGuid?, models: [ { fileName, sourceFileName?, creator?,
    /// units?, guid?, sourceGuid?, root: item } ] }, where an item is
    /// { name, class?, className?, guid?, hidden?, composite?, properties?: [ { displayName, name?,
    /// stableId?, properties: [ { displayName, name?, value } ] } ], box?: [minX, minY, minZ, maxX, maxY, maxZ],
    /// triangles?: [x, y, z, ... nine numbers a triangle], children?: [ item ] }.
    /// Coordinates are world coordinates in the document's units.
    /// </summary>
    internal static class ModelFile
    {
        internal sealed class Content
        {
            public string Title;
            public Units Units;
            public Guid FileVersionGuid;
            public Guid SourceGuid;
            public readonly List<Model> Models = new List<Model>();
        }

        public static Content Read(string path)
        {
            object parsed;
            try { parsed = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)); }
            catch (ArgumentException ex) { throw new InvalidDataException("Not a stand-in model file: " + ex.Message, ex); }
            var file = parsed as IDictionary<string, object> ?? throw new InvalidDataException("Not a stand-in model file.");
            var content = new Content
            {
                Title = Text(file, "title"),
                Units = UnitsOf(file, Units.Meters),
                FileVersionGuid = GuidOf(file, "fileVersionGuid"),
                SourceGuid = GuidOf(file, "sourceGuid")
            };
            foreach (var entry in List(file, "models"))
            {
                var m = entry as IDictionary<string, object> ?? throw new InvalidDataException("A model entry is not an object.");
                var model = new Model
                {
                    FileName = Text(m, "fileName") ?? "",
                    SourceFileName = Text(m, "sourceFileName") ?? Text(m, "fileName") ?? "",
                    Creator = Text(m, "creator") ?? "",
                    Units = UnitsOf(m, content.Units),
                    Guid = GuidOf(m, "guid"),
                    SourceGuid = GuidOf(m, "sourceGuid")
                };
                var root = m.TryGetValue("root", out var r) ? r as IDictionary<string, object> : null;
                if (root == null) throw new InvalidDataException("Model '" + model.FileName + "' has no root item.");
                model.RootItem = ReadItem(root, null);
                model.RootItem.OwnModel = model;
                content.Models.Add(model);
            }
            if (content.Models.Count == 0) throw new InvalidDataException("The model file holds no models.");
            return content;
        }

        private static ModelItem ReadItem(IDictionary<string, object> o, ModelItem parent)
        {
            var item = new ModelItem
            {
                Parent = parent,
                DisplayName = Text(o, "name") ?? "",
                ClassDisplayName = Text(o, "class") ?? "",
                InstanceGuid = GuidOf(o, "guid"),
                IsHidden = o.TryGetValue("hidden", out var h) && h is bool hidden && hidden,
                IsComposite = o.TryGetValue("composite", out var c) && c is bool composite && composite
            };
            item.ClassName = Text(o, "className") ?? item.ClassDisplayName;
            foreach (var entry in List(o, "properties"))
            {
                var co = entry as IDictionary<string, object> ?? throw new InvalidDataException("A property category is not an object.");
                var category = new PropertyCategory { DisplayName = Text(co, "displayName") ?? "" };
                category.Name = Text(co, "name") ?? category.DisplayName;
                if (co.TryGetValue("stableId", out var sid) && sid != null)
                    category.StableId = sid is string s ? (object)s : Convert.ToInt64(sid, CultureInfo.InvariantCulture);
                foreach (var pe in List(co, "properties"))
                {
                    var po = pe as IDictionary<string, object> ?? throw new InvalidDataException("A property is not an object.");
                    var property = new DataProperty { DisplayName = Text(po, "displayName") ?? "" };
                    property.Name = Text(po, "name") ?? property.DisplayName;
                    po.TryGetValue("value", out var value);
                    property.Value = new VariantData(value is decimal d ? (double)d : value);
                    category.PropertyList.Add(property);
                }
                item.PropertyCategories.Categories.Add(category);
            }
            var triangles = new List<double>(Numbers(o, "triangles"));
            if (triangles.Count % 9 != 0) throw new InvalidDataException("Item '" + item.DisplayName + "' has a triangle list that is not nine numbers a triangle.");
            var box = Numbers(o, "box");
            if (box.Count == 6) triangles.AddRange(BoxTriangles(box));
            else if (box.Count != 0) throw new InvalidDataException("Item '" + item.DisplayName + "' has a box that is not six numbers.");
            item.Triangles = triangles.ToArray();
            foreach (var entry in List(o, "children"))
                item.ChildList.Add(ReadItem(entry as IDictionary<string, object> ?? throw new InvalidDataException("A child item is not an object."), item));
            return item;
        }

        /// <summary>Twelve triangles, wound outwards, over the box's six faces.</summary>
        private static IEnumerable<double> BoxTriangles(List<double> b)
        {
            double[] x = { b[0], b[3] }, y = { b[1], b[4] }, z = { b[2], b[5] };
            // Corner n has x from bit 0, y from bit 1 and z from bit 2.
            Func<int, double[]> corner = n => new[] { x[n & 1], y[(n >> 1) & 1], z[(n >> 2) & 1] };
            int[] faces =
            {
                0, 2, 3, 0, 3, 1,   // bottom (z min)
                4, 5, 7, 4, 7, 6,   // top (z max)
                0, 1, 5, 0, 5, 4,   // y min
                2, 6, 7, 2, 7, 3,   // y max
                0, 4, 6, 0, 6, 2,   // x min
                1, 3, 7, 1, 7, 5    // x max
            };
            foreach (int n in faces)
                foreach (double v in corner(n))
                    yield return v;
        }

        private static string Text(IDictionary<string, object> o, string key) =>
            o.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

        private static Guid GuidOf(IDictionary<string, object> o, string key)
        {
            string text = Text(o, key);
            if (text == null) return Guid.Empty;
            return Guid.TryParse(text, out var g) ? g : throw new InvalidDataException("'" + key + "' is not a GUID: " + text);
        }

        private static Units UnitsOf(IDictionary<string, object> o, Units fallback)
        {
            string text = Text(o, "units");
            if (text == null) return fallback;
            return Enum.TryParse(text, true, out Units u) ? u : throw new InvalidDataException("Unknown units: " + text);
        }

        private static IEnumerable List(IDictionary<string, object> o, string key) =>
            o.TryGetValue(key, out var v) && v is IEnumerable list && !(v is string) ? list : new object[0];

        private static List<double> Numbers(IDictionary<string, object> o, string key)
        {
            var result = new List<double>();
            foreach (var v in List(o, key)) result.Add(Convert.ToDouble(v, CultureInfo.InvariantCulture));
            return result;
        }
    }
}
