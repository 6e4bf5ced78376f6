// Stand-in for the Revit API: categories, named from the model file's "categories" table or from the enum name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public partial class Category
    {
        internal Category(Document document, BuiltInCategory builtInCategory, string name)
        {
            Document = document; BuiltInCategory = builtInCategory; Name = name;
            Id = new ElementId(builtInCategory);
        }

        internal Category(Document document, long id, Category parent, string name)
        {
            Document = document; BuiltInCategory = BuiltInCategory.INVALID; Name = name; ParentCategory = parent;
            Id = new ElementId(id);
        }

        internal Document Document;
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public Category Parent => ParentCategory;
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
        public bool IsTagCategory => Name.EndsWith("Tags", StringComparison.Ordinal);
        /// <summary>
        /// Always false in this stub, unlike Revit, where many categories report true and accept
        /// new subcategories.
        /// </summary>
        public bool CanAddSubcategory => false;
        public CategoryNameMap SubCategories
        {
            get
            {
                var map = new CategoryNameMap();
                foreach (var p in (Document.Info["subcategories"] as Newtonsoft.Json.Linq.JObject)?.Properties() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JProperty>())
                    if ((string)p.Value["parent"] == BuiltInCategory.ToString()) map.Add(Document.Settings.Categories.Subcategory(long.Parse(p.Name), this, (string)p.Value["name"]));
                return map;
            }
        }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public CategoryType CategoryType =>
            IsTagCategory || BuiltInCategory.ToString().Contains("Dimension") || BuiltInCategory.ToString().Contains("Text") ? CategoryType.Annotation : CategoryType.Model;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);
        /// <summary>
        /// Only ids that are values of the BuiltInCategory enum give a category here, and any other
        /// id, such as a subcategory's, gives null in this stub, unlike Revit, which also finds
        /// subcategories by their id.
        /// </summary>
        public static Category GetCategory(Document document, ElementId categoryId) =>
            Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value) ? document.Settings.Categories.get_Item((BuiltInCategory)(int)categoryId.Value) : null;
    }

    public partial class Categories : CategoryNameMap
    {
        private readonly Document _document;
        private readonly Dictionary<BuiltInCategory, Category> _items = new Dictionary<BuiltInCategory, Category>();

        internal Categories(Document document) { _document = document; }

        public new int Size => Enum.GetValues(typeof(BuiltInCategory)).Length - 1;
        public new bool IsEmpty => false;

        public Category get_Item(BuiltInCategory categoryId)
        {
            if (categoryId == BuiltInCategory.INVALID) return null;
            Category c;
            if (!_items.TryGetValue(categoryId, out c))
            {
                string name;
                if (!_document.CategoryNames.TryGetValue(categoryId.ToString(), out name)) name = categoryId.ToString().Replace("OST_", "");
                _items[categoryId] = c = new Category(_document, categoryId, name);
            }
            return c;
        }

        public new Category get_Item(string name) => this.FirstOrDefault(c => c.Name == name);
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public Category this[BuiltInCategory categoryId] => get_Item(categoryId);
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public Category this[string name] => get_Item(name);

        public override IEnumerator<Category> GetEnumerator() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID).Select(get_Item).GetEnumerator();
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly Dictionary<string, Category> _items = new Dictionary<string, Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        internal void Add(Category c) => _items[c.Name] = c;
        public bool Contains(string key) => _items.ContainsKey(key);
        public Category get_Item(string key) => _items.TryGetValue(key, out var c) ? c : null;
        public virtual IEnumerator<Category> GetEnumerator() => _items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public class ColorWithTransparency
    {
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) { _red = red; _green = green; _blue = blue; _transparency = transparency; }
        private readonly uint _red, _green, _blue, _transparency;
        public uint GetRed() => _red;
        public uint GetGreen() => _green;
        public uint GetBlue() => _blue;
        public uint GetTransparency() => _transparency;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        // read as whole numbers by the callers (0-255)
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        /// <summary>
        /// Every color reports valid here, including InvalidColorValue, which is plain black in
        /// this stub; in Revit that value is invalid and IsValid gives false for it.
        /// </summary>
        public bool IsValid => true;
        public static Color InvalidColorValue => new Color(0, 0, 0);
    }
}
