// Stand-in for the Revit API: parameters hold a stored value of one storage type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public abstract class Definition
    {
        internal Definition(string name) { Name = name; }
        internal ForgeTypeId DataType;
        internal ForgeTypeId GroupType;
        public string Name { get; }
        public ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId("");
        public ForgeTypeId GetGroupTypeId() => GroupType ?? new ForgeTypeId("");
    }

    public partial class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public override bool Equals(object obj) => obj is ForgeTypeId f && f.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId left, ForgeTypeId right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ForgeTypeId left, ForgeTypeId right) => !(left == right);
    }

    public class Parameter
    {
        private object _value;

        internal Parameter(Element element, string name, StorageType storageType, object value, bool readOnly)
        {
            Element = element; StorageType = storageType; _value = value; IsReadOnly = readOnly; Transient = readOnly;
            BuiltInParameter bip;
            Id = Enum.TryParse(name, out bip) ? new ElementId(bip) : element?.Document?.ParameterIdFor(name) ?? ElementId.InvalidElementId;
            // Here every Double parameter reports the length spec and every ElementId parameter an
            // empty spec, whatever the parameter measures. In Revit the data type comes from the
            // parameter's own definition.
            Definition = new InternalDefinition(name, new ForgeTypeId(storageType == StorageType.String ? "spec:text" : storageType == StorageType.Integer ? "spec:integer"
                : storageType == StorageType.Double ? "spec:length" : ""), Id);
        }

        internal bool Transient;
        public Element Element { get; }
        public Definition Definition { get; }
        public ElementId Id { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool UserModifiable => !IsReadOnly;
        public bool IsShared => GUIDText != null;
        internal string GUIDText;
        public Guid GUID => GUIDText == null ? throw new Exceptions.InvalidOperationException("Not a shared parameter.") : new Guid(GUIDText);
        public bool HasValue => _value != null;

        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (StorageType)
            {
                // A double prints as the raw stored number, with at most three decimals, invariant
                // culture and no unit symbol. For example, 2.5 gives "2.5". Revit formats the
                // value in the document's display units.
                case StorageType.Double: return HasValue ? AsDouble().ToString("0.###", CultureInfo.InvariantCulture) : null;
                case StorageType.Integer: return HasValue ? AsInteger().ToString(CultureInfo.InvariantCulture) : null;
                case StorageType.ElementId:
                    var e = Element?.Document?.GetElement(AsElementId());
                    return e != null ? e.Name : AsElementId() == ElementId.InvalidElementId ? null : AsElementId().ToString();
                default: return AsString();
            }
        }

        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value) || Store(StorageType.Double, (double)value);
        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        public bool SetValueString(string text)
        {
            double d; int i;
            switch (StorageType)
            {
                // The text is read as a bare number. Unit marks that Revit would parse in display
                // units make the parse fail, so the method returns false.
                case StorageType.Double: return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && Set(d);
                case StorageType.Integer: return int.TryParse(text, out i) && Set(i);
                case StorageType.String: return Set(text);
            }
            return false;
        }

        public bool ClearValue()
        {
            if (IsReadOnly) return false;
            _value = null;
            return true;
        }

        private bool Store(StorageType type, object value)
        {
            if (type != StorageType) return false;
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            _value = value;
            // a pipe's or conduit's diameter is the size of its round ends
            if (Element is MEPCurve && value is double diameter && (Definition.Name == "RBS_PIPE_DIAMETER_PARAM" || Definition.Name == "RBS_CONDUIT_DIAMETER_PARAM" || Definition.Name == "RBS_CURVE_DIAMETER_PARAM"))
                foreach (var end in Element.ConnectorList) if (end.Shape == ConnectorProfileType.Round) end.Radius = diameter / 2;
            return true;
        }

        // model file: a number with a point is a double, a whole number an integer, {"id":n} an element id,
        // {"value":v,"readOnly":true,"guid":"...","type":"Double"} carries flags (and the storage type of an empty value)
        internal static Parameter FromJson(Element owner, string name, JToken token)
        {
            bool readOnly = false; string guid = null; string type = null;
            if (token is JObject o && o["id"] == null)
            {
                readOnly = (bool?)o["readOnly"] ?? false; guid = (string)o["guid"]; type = (string)o["type"]; token = o["value"];
            }
            Parameter p;
            if (type != null && (token == null || token.Type == JTokenType.Null))
                p = new Parameter(owner, name, (StorageType)Enum.Parse(typeof(StorageType), type), null, readOnly);
            else if (token is JObject idObject) p = new Parameter(owner, name, StorageType.ElementId, new ElementId((long)idObject["id"]), readOnly);
            else if (token == null || token.Type == JTokenType.Null) p = new Parameter(owner, name, StorageType.String, null, readOnly);
            else if (token.Type == JTokenType.Integer) p = new Parameter(owner, name, StorageType.Integer, (int)token, readOnly);
            else if (token.Type == JTokenType.Float) p = new Parameter(owner, name, StorageType.Double, (double)token, readOnly);
            else if (token.Type == JTokenType.Boolean) p = new Parameter(owner, name, StorageType.Integer, (bool)token ? 1 : 0, readOnly);
            else p = new Parameter(owner, name, StorageType.String, (string)token, readOnly);
            p.Transient = false;
            p.GUIDText = guid;
            return p;
        }

        internal JToken ToJson()
        {
            JToken value;
            switch (StorageType)
            {
                case StorageType.ElementId: value = new JObject { ["id"] = AsElementId().Value }; break;
                case StorageType.Integer: value = HasValue ? new JValue(AsInteger()) : JValue.CreateNull(); break;
                case StorageType.Double: value = HasValue ? new JValue(AsDouble()) : JValue.CreateNull(); break;
                default: value = _value == null ? JValue.CreateNull() : new JValue((string)_value); break;
            }
            bool typed = !HasValue && StorageType != StorageType.String;
            if (!IsReadOnly && GUIDText == null && !typed) return value;
            var o = new JObject { ["value"] = value };
            if (typed) o["type"] = StorageType.ToString();
            if (IsReadOnly) o["readOnly"] = true;
            if (GUIDText != null) o["guid"] = GUIDText;
            return o;
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = new List<Parameter>(items); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Parameter item) => _items.Contains(item);
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(_items);
    }

    public class ParameterSetIterator : IEnumerator
    {
        private readonly List<Parameter> _items;
        private int _index = -1;
        internal ParameterSetIterator(List<Parameter> items) { _items = items; }
        public object Current => _items[_index];
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() { _index = -1; }
    }
}
