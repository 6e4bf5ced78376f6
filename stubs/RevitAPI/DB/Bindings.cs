// Stand-in for the Revit API: parameter definitions, shared parameter files (the add-in's tab-separated text),
// bindings of parameters to categories, and units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps parameter specs, unit conversion and formatting, shared parameter files and category
    /// bindings in plain data. A DefinitionFile reads its tab-separated lines into groups and
    /// external definitions, and it rewrites the whole file whenever a group or definition is
    /// created. BindingMap stores each binding as a JSON entry under "bindings" in the document's
    /// Info. On Insert or ReInsert it adds the parameter to existing elements of the listed
    /// categories whose kind, type or instance, matches the binding; Apply(element) does the same
    /// for one element.
    /// </summary>
    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("spec:length");
        public static ForgeTypeId Angle => new ForgeTypeId("spec:angle");
        public static ForgeTypeId Number => new ForgeTypeId("spec:number");
        public static ForgeTypeId Mass => new ForgeTypeId("spec:mass");
        public static ForgeTypeId Slope => new ForgeTypeId("spec:slope");
        public static ForgeTypeId PipingSlope => new ForgeTypeId("spec:pipingSlope");
        public static ForgeTypeId ElectricalPotential => new ForgeTypeId("spec:electricalPotential");

        public static class String { public static ForgeTypeId Text => new ForgeTypeId("spec:text"); }
        public static class Int { public static ForgeTypeId Integer => new ForgeTypeId("spec:integer"); }
        public static class Boolean { public static ForgeTypeId YesNo => new ForgeTypeId("spec:yesNo"); }

        // the name a shared parameter file gives each spec
        internal static readonly Dictionary<string, string> FileNames = new Dictionary<string, string>
        {
            ["spec:length"] = "LENGTH", ["spec:angle"] = "ANGLE", ["spec:number"] = "NUMBER", ["spec:mass"] = "MASS",
            ["spec:slope"] = "SLOPE", ["spec:pipingSlope"] = "PIPING_SLOPE", ["spec:electricalPotential"] = "ELECTRICAL_POTENTIAL",
            ["spec:text"] = "TEXT", ["spec:integer"] = "INTEGER", ["spec:yesNo"] = "YESNO"
        };

        internal static StorageType StorageFor(ForgeTypeId spec) =>
            spec == null || spec.TypeId == "spec:text" || spec.Empty() ? StorageType.String
            : spec.TypeId == "spec:integer" || spec.TypeId == "spec:yesNo" ? StorageType.Integer : StorageType.Double;
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data => new ForgeTypeId("group:data");
        public static ForgeTypeId Geometry => new ForgeTypeId("group:geometry");
        public static ForgeTypeId FabricationProductInformation => new ForgeTypeId("group:fabricationProductInformation");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId PoundsMass => new ForgeTypeId("unit:poundsMass");
        public static ForgeTypeId CubicFeetPerMinute => new ForgeTypeId("unit:cubicFeetPerMinute");
        public static ForgeTypeId Volts => new ForgeTypeId("unit:volts");
        public static ForgeTypeId VoltAmperes => new ForgeTypeId("unit:voltAmperes");
        public static ForgeTypeId Feet => new ForgeTypeId("unit:feet");
        public static ForgeTypeId Inches => new ForgeTypeId("unit:inches");
        public static ForgeTypeId Millimeters => new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId Degrees => new ForgeTypeId("unit:degrees");
    }

    // internal units are feet, radians, kilograms, seconds, amperes
    public static class UnitUtils
    {
        private static readonly Dictionary<string, double> PerInternal = new Dictionary<string, double>
        {
            ["unit:poundsMass"] = 1 / 0.45359237, ["unit:cubicFeetPerMinute"] = 60, ["unit:volts"] = 0.09290304, ["unit:voltAmperes"] = 0.09290304,
            ["unit:feet"] = 1, ["unit:inches"] = 12, ["unit:millimeters"] = 304.8, ["unit:degrees"] = 180 / Math.PI
        };

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PerInternal[unitTypeId.TypeId];
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PerInternal[unitTypeId.TypeId];
        public static bool IsUnit(ForgeTypeId typeId) => PerInternal.ContainsKey(typeId.TypeId);
    }

    public class Units
    {
        internal Units() { }
    }

    public static class UnitFormatUtils
    {
        // lengths as feet and inches, angles in degrees, the rest as numbers
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            // Units and forEditing are ignored. Revit formats with the given units' format
            // options, while this stub uses fixed forms: 0.5 radians gives 28.65°.
            switch (specTypeId.TypeId)
            {
                case "spec:length": return Dimension.FormatFeet(value);
                case "spec:angle": return (value * 180 / Math.PI).ToString("0.##", CultureInfo.InvariantCulture) + "°";
                case "spec:slope":
                case "spec:pipingSlope": return (value * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";
                default: return value.ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        // the reverse of Format: lengths as feet and inches (a bare number is feet), angles in degrees, slopes in percent
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value, out string message)
        {
            // Units are ignored here, so a bare number is always read as feet, degrees or percent.
            // Revit reads it in the display unit of the given units.
            value = 0;
            message = null;
            string s = (stringToParse ?? "").Trim();
            bool parsed;
            switch (specTypeId.TypeId)
            {
                case "spec:length": parsed = TryParseFeet(s, out value); break;
                case "spec:angle": parsed = TryNumber(s.TrimEnd('°', ' '), out value); value = value * Math.PI / 180; break;
                case "spec:slope":
                case "spec:pipingSlope": parsed = TryNumber(s.TrimEnd('%', ' '), out value); value /= 100; break;
                default: parsed = TryNumber(s, out value); break;
            }
            if (!parsed) { value = 0; message = "The value \"" + s + "\" could not be read."; }
            return parsed;
        }

        private static bool TryNumber(string s, out double value) => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        // 3' - 4 1/2", 3'4", 40", 3.5
        private static bool TryParseFeet(string s, out double feet)
        {
            feet = 0;
            bool negative = s.StartsWith("-");
            if (negative) s = s.Substring(1).Trim();
            int mark = s.IndexOf('\'');
            string feetPart = mark >= 0 ? s.Substring(0, mark) : s.EndsWith("\"") ? "" : s;
            string inchPart = mark >= 0 ? s.Substring(mark + 1).Trim().TrimStart('-').Trim() : s.EndsWith("\"") ? s : "";
            double ft = 0, inches = 0;
            if (feetPart.Trim().Length > 0 && !TryNumber(feetPart, out ft)) return false;
            foreach (var token in inchPart.TrimEnd('"').Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fraction = token.Split('/');
                double part, denominator = 1;
                if (!TryNumber(fraction[0], out part) || fraction.Length > 2 || fraction.Length == 2 && (!TryNumber(fraction[1], out denominator) || denominator == 0)) return false;
                inches += part / denominator;
            }
            if (feetPart.Trim().Length == 0 && inchPart.Length == 0) return false;
            feet = (negative ? -1 : 1) * (ft + inches / 12);
            return true;
        }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId spec, ElementId id) : base(name) { DataType = spec; Id = id; }
        public ElementId Id { get; }
        public BuiltInParameter BuiltInParameter => Enum.TryParse(Name, out BuiltInParameter b) ? b : BuiltInParameter.INVALID;
        /// <summary>
        /// This is always false in this stub, whatever the parameter, while Revit reports the
        /// definition's own setting.
        /// </summary>
        public bool VariesAcrossGroups => false;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid, DefinitionGroup group) : base(name) { DataType = spec; GUID = guid; OwnerGroup = group; }
        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public string Description { get; internal set; } = "";
        public bool Visible { get; internal set; } = true;
        public bool UserModifiable { get; internal set; } = true;
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type => DataType;
        internal ForgeTypeId DataType;
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        /// <summary>
        /// This option is not carried into the definition or the written file in this stub, while
        /// Revit stores it with the shared parameter.
        /// </summary>
        public bool HideWhenNoValue { get; set; }
    }

    // A shared parameter file: "*META/META", "*GROUP/GROUP id name", "*PARAM/PARAM guid name datatype category group visible description modifiable hide".
    public class DefinitionFile
    {
        internal readonly string Path;
        internal DefinitionFile(string path)
        {
            Path = path;
            Groups = new DefinitionGroups(this);
            var groupsById = new Dictionary<string, DefinitionGroup>();
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3) groupsById[f[1]] = Groups.Add(f[2]);
                else if (f[0] == "PARAM" && f.Length >= 6 && groupsById.TryGetValue(f[5], out var g))
                {
                    string spec = SpecTypeId.FileNames.FirstOrDefault(p => p.Value == f[3]).Key ?? "spec:text";
                    g.Definitions.Add(new ExternalDefinition(f[2], new ForgeTypeId(spec), new Guid(f[1]), g)
                    {
                        Visible = f.Length <= 6 || f[6] != "0",
                        Description = f.Length > 7 ? f[7] : "",
                        UserModifiable = f.Length <= 8 || f[8] != "0"
                    });
                }
            }
        }

        public string Filename => Path;
        public DefinitionGroups Groups { get; }

        internal void Write()
        {
            var lines = new List<string>
            {
                "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME"
            };
            var groups = Groups.ToList();
            for (int i = 0; i < groups.Count; i++) lines.Add("GROUP\t" + (i + 1) + "\t" + groups[i].Name);
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            // The data category column is written empty and HIDEWHENNOVALUE is always written as
            // 0; the file reader skips both columns.
            for (int i = 0; i < groups.Count; i++)
                foreach (ExternalDefinition d in groups[i].Definitions)
                    lines.Add(string.Join("\t", "PARAM", d.GUID.ToString(), d.Name, SpecTypeId.FileNames.TryGetValue(d.DataType.TypeId, out var n) ? n : "TEXT", "",
                        (i + 1).ToString(), d.Visible ? "1" : "0", d.Description, d.UserModifiable ? "1" : "0", "0"));
            File.WriteAllLines(Path, lines);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        internal DefinitionGroup Add(string name) { var g = new DefinitionGroup(_file, name); _items.Add(g); return g; }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public DefinitionGroup this[string name] => get_Item(name);
        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Exceptions.ArgumentException("The group already exists.");
            var g = Add(name);
            _file.Write();
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name) { Name = name; Definitions = new Definitions(file, this); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        private readonly List<Definition> _items = new List<Definition>();
        internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }
        internal void Add(Definition d) => _items.Add(d);
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Definition d) => _items.Contains(d);
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public Definition this[string name] => get_Item(name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null) throw new Exceptions.ArgumentException("A definition with this name already exists.");
            var d = new ExternalDefinition(options.Name, options.DataType, options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID, _group)
            {
                Description = options.Description, Visible = options.Visible, UserModifiable = options.UserModifiable
            };
            _items.Add(d);
            _file.Write();
            return d;
        }
        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Category item) => _items.Any(c => c.Id == item.Id);
        public bool Insert(Category item) { if (item == null || Contains(item)) return false; _items.Add(item); return true; }
        public bool Erase(Category item) => _items.RemoveAll(c => c.Id == item.Id) > 0;
        public void Clear() => _items.Clear();
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() : base(null) { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(null) { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public class ParameterElement : Element
    {
        protected ParameterElement() { }
        internal ForgeTypeId Spec => new ForgeTypeId((string)Data["spec"] ?? "");
        public Definition GetDefinition() => new InternalDefinition(Name, Spec, Id);
    }

    public class SharedParameterElement : ParameterElement
    {
        protected SharedParameterElement() { }
        public Guid GuidValue => new Guid((string)Data["guid"]);

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.ElementsById.Values.OfType<SharedParameterElement>().FirstOrDefault(p => (string)p.Data["guid"] == guid.ToString());
    }

    // Bound parameters are added to the elements (or types) of the bound categories.
    public class BindingMap : IEnumerable<Binding>
    {
        private readonly Document _document;
        internal BindingMap(Document document) { _document = document; }

        private JArray Entries => _document.Info["bindings"] as JArray ?? (JArray)(_document.Info["bindings"] = new JArray());

        private JObject Find(Definition key) => Entries.OfType<JObject>().FirstOrDefault(e => (string)e["name"] == key.Name);

        public int Size => Entries.Count;
        public bool IsEmpty => Entries.Count == 0;
        public bool Contains(Definition key) => key != null && Find(key) != null;

        public Binding get_Item(Definition key)
        {
            var e = key == null ? null : Find(key);
            return e == null ? null : ToBinding(e);
        }

        [System.Runtime.CompilerServices.IndexerName("Items")]
        public Binding this[Definition key] => get_Item(key);

        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.Data);

        public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            if (Contains(key) || !(item is ElementBinding binding)) return false;
            var spec = key.DataType ?? new ForgeTypeId("spec:text");
            var entry = new JObject { ["name"] = key.Name, ["spec"] = spec.TypeId, ["group"] = parameterGroup?.TypeId ?? "", ["type"] = item is TypeBinding };
            if (key is ExternalDefinition external)
            {
                entry["guid"] = external.GUID.ToString();
                if (SharedParameterElement.Lookup(_document, external.GUID) == null)
                {
                    var p = _document.NewElement<SharedParameterElement>(BuiltInCategory.INVALID, key.Name);
                    p.Data["guid"] = external.GUID.ToString();
                    p.Data["spec"] = spec.TypeId;
                }
            }
            entry["categories"] = new JArray(binding.Categories.Select(c => c.BuiltInCategory.ToString()));
            Entries.Add(entry);
            foreach (var e in _document.ElementsById.Values) Apply(entry, e);
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, GroupTypeId.Data);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            var entry = Find(key);
            if (entry == null) return Insert(key, item, parameterGroup);
            if (!(item is ElementBinding binding)) return false;
            entry["categories"] = new JArray(binding.Categories.Select(c => c.BuiltInCategory.ToString()));
            entry["type"] = item is TypeBinding;
            foreach (var e in _document.ElementsById.Values) Apply(entry, e);
            return true;
        }

        public bool Remove(Definition key)
        {
            var entry = Find(key);
            if (entry == null) return false;
            Entries.Remove(entry);
            foreach (var e in _document.ElementsById.Values) e.ParameterTable.Remove(key.Name);
            return true;
        }

        internal void Apply(Element element)
        {
            foreach (JObject entry in Entries) Apply(entry, element);
        }

        private static void Apply(JObject entry, Element element)
        {
            string name = (string)entry["name"];
            bool forTypes = (bool)entry["type"];
            if (element.ParameterTable.ContainsKey(name) || (element is ElementType) != forTypes) return;
            if (!entry["categories"].Any(c => (string)c == element.CategoryKey.ToString())) return;
            var p = element.AddParameter(name, SpecTypeId.StorageFor(new ForgeTypeId((string)entry["spec"])), null);
            p.GUIDText = (string)entry["guid"];
            p.Definition.DataType = new ForgeTypeId((string)entry["spec"]);
            p.Definition.GroupType = new ForgeTypeId((string)entry["group"]);
        }

        private Binding ToBinding(JObject entry)
        {
            var set = new CategorySet();
            foreach (var c in entry["categories"]) set.Insert(_document.Settings.Categories.get_Item((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)c)));
            return (bool)entry["type"] ? (Binding)new TypeBinding(set) : new InstanceBinding(set);
        }

        private Definition ToDefinition(JObject entry)
        {
            var shared = entry["guid"] == null ? null : SharedParameterElement.Lookup(_document, new Guid((string)entry["guid"]));
            return new InternalDefinition((string)entry["name"], new ForgeTypeId((string)entry["spec"]), shared?.Id ?? _document.ParameterIdFor((string)entry["name"]))
            {
                GroupType = new ForgeTypeId((string)entry["group"])
            };
        }

        public DefinitionBindingMapIterator ForwardIterator() =>
            new DefinitionBindingMapIterator(Entries.OfType<JObject>().Select(e => new KeyValuePair<Definition, Binding>(ToDefinition(e), ToBinding(e))).ToList());

        public IEnumerator<Binding> GetEnumerator() => Entries.OfType<JObject>().Select(ToBinding).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionBindingMapIterator : IEnumerator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
    }

    public partial class Document
    {
        public BindingMap ParameterBindings => new BindingMap(this);
        /// <summary>
        /// Returns an empty Units object rather than the document's unit settings, which Revit
        /// returns; the formatting methods here ignore it anyway.
        /// </summary>
        public Units GetUnits() => new Units();
    }
}
