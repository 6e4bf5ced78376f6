// Stand-in for the Revit API: elements, kept by a Document and read from / written to its JSON model file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        // Subclasses (in this assembly) are made by the model reader through this constructor.
        protected Element() { }

        internal BuiltInCategory CategoryKey = BuiltInCategory.INVALID;
        internal readonly Dictionary<string, Parameter> ParameterTable = new Dictionary<string, Parameter>(StringComparer.Ordinal);
        internal readonly List<Connector> ConnectorList = new List<Connector>();
        internal BoundingBoxXYZ StoredBox;
        internal JObject Data = new JObject();
        private string _name = "";
        private ElementId _typeId = ElementId.InvalidElementId;
        private string _uniqueId;

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public bool IsValidObject => Document != null && Document.Contains(Id) && ReferenceEquals(Document.GetElement(Id), this);
        public string UniqueId => _uniqueId ?? (_uniqueId = Guid.NewGuid().ToString() + "-" + Id.Value.ToString("x8"));
        public virtual string Name { get => _name; set => _name = value ?? ""; }
        public virtual Category Category => CategoryKey == BuiltInCategory.INVALID || Document == null ? null : Document.Settings.Categories.get_Item(CategoryKey);
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; internal set; } = WorksetId.InvalidWorksetId;
        public bool Pinned { get; set; }
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public Location Location { get; internal set; }
        public ParameterSet Parameters => new ParameterSet(ParameterTable.Values);

        public ElementId GetTypeId() => _typeId;
        /// <summary>
        /// Accepts any id and does not check it in this stub. Revit rejects a type that is not
        /// valid for the element.
        /// </summary>
        public virtual ElementId ChangeTypeId(ElementId typeId) { _typeId = typeId; return typeId; }
        public bool CanHaveTypeAssigned() => !(this is ElementType);

        public Parameter LookupParameter(string name)
        {
            Parameter p;
            if (ParameterTable.TryGetValue(name, out p)) return p;
            return ParameterTable.Values.FirstOrDefault(x => string.Equals(x.Definition.Name, name, StringComparison.Ordinal));
        }

        public IList<Parameter> GetParameters(string name) => ParameterTable.Values.Where(x => x.Definition.Name == name).ToList();
        public IList<Parameter> GetOrderedParameters() => ParameterTable.Values.ToList();

        public Parameter get_Parameter(Guid guid) => ParameterTable.Values.FirstOrDefault(x => x.IsShared && x.GUID == guid);
        public Parameter get_Parameter(Definition definition) => definition == null ? null : LookupParameter(definition.Name);

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            string key = parameterId.ToString();
            Parameter p;
            if (ParameterTable.TryGetValue(key, out p)) return p;
            switch (parameterId)
            {
                // computed from the element's own state
                case BuiltInParameter.CURVE_ELEM_LENGTH:
                    var lc = Location as LocationCurve;
                    return lc == null ? null : new Parameter(this, key, StorageType.Double, lc.Curve.Length, true);
                case BuiltInParameter.FAMILY_LEVEL_PARAM:
                case BuiltInParameter.RBS_START_LEVEL_PARAM:
                case BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM:
                case BuiltInParameter.FABRICATION_LEVEL_PARAM:
                    return LevelId == ElementId.InvalidElementId ? null : new Parameter(this, key, StorageType.ElementId, LevelId, false);
                case BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM:
                    return this is ElementType || GetTypeId() == ElementId.InvalidElementId ? null : new Parameter(this, key, StorageType.ElementId, GetTypeId(), true);
                // text parameters every model element carries, empty until set
                case BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS:
                case BuiltInParameter.ALL_MODEL_MARK:
                    if (this is ElementType || OwnerViewId != ElementId.InvalidElementId) return null;
                    return AddParameter(key, StorageType.String, null);
                case BuiltInParameter.ALL_MODEL_TYPE_IMAGE:
                    if (!(this is ElementType)) return null;
                    return AddParameter(key, StorageType.ElementId, ElementId.InvalidElementId);
                case BuiltInParameter.ALL_MODEL_TYPE_MARK:
                case BuiltInParameter.ALL_MODEL_TYPE_COMMENTS:
                case BuiltInParameter.ALL_MODEL_DESCRIPTION:
                    if (!(this is ElementType)) return null;
                    return AddParameter(key, StorageType.String, null);
            }
            return null;
        }

        internal Parameter AddParameter(string name, StorageType storageType, object value)
        {
            var p = new Parameter(this, name, storageType, value, false);
            ParameterTable[name] = p;
            return p;
        }

        /// <summary>
        /// The view argument is ignored in this stub. Every view gets the same box, either the
        /// stored box or the extent of the location and connectors, where Revit gives a box for the
        /// given view.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (StoredBox != null) return new BoundingBoxXYZ { Min = StoredBox.Min, Max = StoredBox.Max };
            // no stored box: the extent of the location and the connectors
            var points = new List<XYZ>();
            if (Location is LocationPoint lp) points.Add(lp.Point);
            if (Location is LocationCurve lcv) points.AddRange(lcv.Curve.Tessellate());
            double pad = 0;
            foreach (var c in ConnectorList)
            {
                points.Add(c.Origin);
                pad = Math.Max(pad, c.Shape == ConnectorProfileType.Round ? c.Radius : Math.Max(c.Width, c.Height) / 2);
            }
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X) - pad, points.Min(p => p.Y) - pad, points.Min(p => p.Z) - pad),
                Max = new XYZ(points.Max(p => p.X) + pad, points.Max(p => p.Y) + pad, points.Max(p => p.Z) + pad)
            };
        }

        /// <summary>
        /// Returns at most one box solid built from the bounding box, and the options are ignored.
        /// Revit returns the element's real geometry.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options)
        {
            var box = get_BoundingBox(null);
            if (box == null) return new GeometryElement(new List<GeometryObject>());
            return new GeometryElement(new List<GeometryObject> { Solid.CreateBox(box.Min, box.Max, Id) });
        }

        public ICollection<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.ElementsById.Values.Where(e => e.HostIdOrOwner == Id && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

        internal ElementId HostIdOrOwner => Data["host"] != null ? new ElementId((long)Data["host"]) : OwnerViewId;

        /// <summary>
        /// Only the structural material parameter is read in this stub, and paint materials always
        /// give an empty list. Revit returns the materials of the element's geometry.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            var p = get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            var ids = new List<ElementId>();
            if (!returnPaintMaterials && p != null && p.AsElementId() != ElementId.InvalidElementId) ids.Add(p.AsElementId());
            return ids;
        }

        public void Dispose() { }

        // ---- model file ----

        protected internal virtual void ReadJson(JObject source)
        {
            _name = (string)source["name"] ?? "";
            _uniqueId = (string)source["uniqueId"];
            CategoryKey = source["category"] == null ? BuiltInCategory.INVALID : (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)source["category"]);
            LevelId = ModelJson.ReadId(source["level"]);
            _typeId = ModelJson.ReadId(source["type"]);
            OwnerViewId = ModelJson.ReadId(source["ownerView"]);
            GroupId = ModelJson.ReadId(source["group"]);
            AssemblyInstanceId = ModelJson.ReadId(source["assembly"]);
            Pinned = (bool?)source["pinned"] ?? false;
            ParameterTable.Clear();
            if (source["parameters"] is JObject parameters)
                foreach (var property in parameters.Properties()) ParameterTable[property.Name] = Parameter.FromJson(this, property.Name, property.Value);
            Location = Location.FromJson(this, source["location"] as JObject);
            StoredBox = source["bbox"] is JObject box ? new BoundingBoxXYZ { Min = ModelJson.ReadXYZ(box["min"]), Max = ModelJson.ReadXYZ(box["max"]) } : null;
            ConnectorList.Clear();
            if (source["connectors"] is JArray connectors)
                foreach (JObject c in connectors) ConnectorList.Add(Connector.FromJson(this, c));
            Data = source["data"] as JObject ?? new JObject();
        }

        protected internal virtual void WriteJson(JObject target)
        {
            target["name"] = _name;
            target["uniqueId"] = UniqueId;
            if (CategoryKey != BuiltInCategory.INVALID) target["category"] = CategoryKey.ToString();
            if (LevelId != ElementId.InvalidElementId) target["level"] = LevelId.Value;
            if (_typeId != ElementId.InvalidElementId) target["type"] = _typeId.Value;
            if (OwnerViewId != ElementId.InvalidElementId) target["ownerView"] = OwnerViewId.Value;
            if (GroupId != ElementId.InvalidElementId) target["group"] = GroupId.Value;
            if (AssemblyInstanceId != ElementId.InvalidElementId) target["assembly"] = AssemblyInstanceId.Value;
            if (Pinned) target["pinned"] = true;
            var parameters = new JObject();
            foreach (var p in ParameterTable) if (!p.Value.Transient) parameters[p.Key] = p.Value.ToJson();
            if (parameters.Count > 0) target["parameters"] = parameters;
            if (Location != null) target["location"] = Location.ToJson();
            if (StoredBox != null) target["bbox"] = new JObject { ["min"] = ModelJson.WriteXYZ(StoredBox.Min), ["max"] = ModelJson.WriteXYZ(StoredBox.Max) };
            if (ConnectorList.Count > 0) target["connectors"] = new JArray(ConnectorList.Select(c => c.ToJson()));
            if (Data.Count > 0) target["data"] = Data.DeepClone();
        }
    }

    public partial class ElementType : Element
    {
        protected ElementType() { }
        public string FamilyName => (string)Data["familyName"] ?? (this as FamilySymbol)?.Family?.Name ?? "";
        public ElementType Duplicate(string name)
        {
            var copy = Document.CopyElement(this);
            copy.Name = name;
            return (ElementType)copy;
        }
    }

    public class WorksetId
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is WorksetId w && w.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    internal static class ModelJson
    {
        public static ElementId ReadId(JToken token) => token == null || token.Type == JTokenType.Null ? ElementId.InvalidElementId : new ElementId((long)token);
        public static XYZ ReadXYZ(JToken token) => token == null ? null : new XYZ((double)token[0], (double)token[1], (double)token[2]);
        public static JArray WriteXYZ(XYZ point) => new JArray(point.X, point.Y, point.Z);
    }
}
