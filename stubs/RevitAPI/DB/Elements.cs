// Stand-in for the Revit API: the element classes of the root namespace, state kept in the model file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family : Element
    {
        protected Family() { }
        public Category FamilyCategory => Category;
        /// <summary>
        /// Always true in this stub, whereas Revit reports false for a family that cannot be opened
        /// for editing.
        /// </summary>
        public bool IsEditable => true;
        public bool IsInPlace => (bool?)Data["inPlace"] ?? false;
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.ElementsById.Values.OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        protected FamilySymbol() { }
        internal ElementId FamilyId => ModelJson.ReadId(Data["family"]);
        public Family Family => Document.GetElement(FamilyId) as Family;
        public bool IsActive { get => (bool?)Data["active"] ?? true; private set => Data["active"] = value; }
        public void Activate() => IsActive = true;
    }

    public partial class FamilyInstance : Instance
    {
        protected FamilyInstance() { }
        public FamilySymbol Symbol
        {
            get => Document.GetElement(GetTypeId()) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }
        public Element Host => Document.GetElement(ModelJson.ReadId(Data["host"]));
        public Element SuperComponent => Document.GetElement(ModelJson.ReadId(Data["superComponent"]));
        public ICollection<ElementId> GetSubComponentIds() =>
            Document.ElementsById.Values.OfType<FamilyInstance>().Where(f => ModelJson.ReadId(f.Data["superComponent"]) == Id).Select(f => f.Id).ToList();
        public MEPModel MEPModel => ConnectorList.Count == 0 && Data["mep"] == null ? null : new MEPModel(this);
        public XYZ FacingOrientation => Orientation(XYZ.BasisY);
        public XYZ HandOrientation => Orientation(XYZ.BasisX);
        public bool FacingFlipped => (bool?)Data["facingFlipped"] ?? false;
        public bool HandFlipped => (bool?)Data["handFlipped"] ?? false;
        public bool Mirrored => FacingFlipped != HandFlipped;
        /// <summary>
        /// Both flip checks are fixed at true here, whereas Revit reports false when the instance's
        /// family does not allow that flip.
        /// </summary>
        public bool CanFlipFacing => true;
        public bool CanFlipHand => true;
        public bool flipFacing() { Data["facingFlipped"] = !FacingFlipped; return true; }
        public bool flipHand() { Data["handFlipped"] = !HandFlipped; return true; }

        private XYZ Orientation(XYZ axis)
        {
            double rotation = (Location as LocationPoint)?.Rotation ?? 0;
            return Transform.CreateRotation(XYZ.BasisZ, rotation).OfVector(axis);
        }

    }

    public class MEPModel
    {
        internal MEPModel(Element owner) { Owner = owner; }
        internal Element Owner;
        public ConnectorManager ConnectorManager => new ConnectorManager(Owner);
    }

    public partial class MEPCurve : Element
    {
        protected MEPCurve() { }
        public ConnectorManager ConnectorManager => new ConnectorManager(this);
        public MEPSystem MEPSystem => Document.GetElement(ModelJson.ReadId(Data["system"])) as MEPSystem;
        public Level ReferenceLevel => Document.GetElement(LevelId) as Level;
        public double Diameter => Size("RBS_CURVE_DIAMETER_PARAM", ConnectorList.Count > 0 ? ConnectorList[0].Radius * 2 : 0);
        public double Width => Size("RBS_CURVE_WIDTH_PARAM", ConnectorList.Count > 0 ? ConnectorList[0].Width : 0);
        public double Height => Size("RBS_CURVE_HEIGHT_PARAM", ConnectorList.Count > 0 ? ConnectorList[0].Height : 0);

        private double Size(string parameter, double fallback) => ParameterTable.TryGetValue(parameter, out var p) ? p.AsDouble() : fallback;
    }

    public partial class MEPSystem : Element
    {
        protected MEPSystem() { }
        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (var e in Document.ElementsById.Values) if (e.ConnectorList.Any(c => ModelJson.ReadId(c.Data["system"]) == Id) || ModelJson.ReadId(e.Data["system"]) == Id) set.Insert(e);
                return set;
            }
        }
        public FamilyInstance BaseEquipment => Document.GetElement(ModelJson.ReadId(Data["baseEquipment"])) as FamilyInstance;
        /// <summary>
        /// Always true in this stub, whereas Revit's IsValid can report false for an MEP system.
        /// </summary>
        public bool IsValid => true;
    }

    public class Level : DatumPlane
    {
        protected Level() { }
        public double Elevation
        {
            get => ParameterTable.TryGetValue("Elevation", out var p) ? p.AsDouble() : 0;
            set { if (!ParameterTable.ContainsKey("Elevation")) AddParameter("Elevation", StorageType.Double, value); else ParameterTable["Elevation"].Set(value); }
        }
        /// <summary>
        /// This stub makes ProjectElevation always equal Elevation. In Revit, Elevation is measured
        /// from the level's elevation base, so the two values can differ.
        /// </summary>
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation)
        {
            var level = document.NewElement<Level>(BuiltInCategory.OST_Levels, "Level " + (document.ElementsById.Values.OfType<Level>().Count() + 1));
            level.Elevation = elevation;
            return level;
        }
    }

    public partial class ProjectInfo : Element
    {
        protected ProjectInfo() { }
        private string Text(string name) => ParameterTable.TryGetValue(name, out var p) ? p.AsString() ?? "" : "";
        public string Name { get => Text("PROJECT_NAME"); set => Store("PROJECT_NAME", value); }
        public string Number { get => Text("PROJECT_NUMBER"); set => Store("PROJECT_NUMBER", value); }
        public string Address { get => Text("PROJECT_ADDRESS"); set => Store("PROJECT_ADDRESS", value); }
        public string ClientName { get => Text("CLIENT_NAME"); set => Store("CLIENT_NAME", value); }
        private void Store(string name, string value) { if (ParameterTable.ContainsKey(name)) ParameterTable[name].Set(value); else AddParameter(name, StorageType.String, value); }
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Element item) => _items.Any(e => e.Id == item.Id);
        public bool Insert(Element item) { if (Contains(item)) return false; _items.Add(item); return true; }
        public bool Erase(Element item) => _items.RemoveAll(e => e.Id == item.Id) > 0;
        public void Clear() => _items.Clear();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Reference
    {
        internal Reference(ElementId elementId, string stable) { ElementId = elementId ?? ElementId.InvalidElementId; Stable = stable; }
        public Reference(Element element) : this(element.Id, "") { }
        internal string Stable;
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public ElementReferenceType ElementReferenceType => Stable.StartsWith("face") ? ElementReferenceType.REFERENCE_TYPE_SURFACE : Stable.StartsWith("edge") ? ElementReferenceType.REFERENCE_TYPE_LINEAR : ElementReferenceType.REFERENCE_TYPE_NONE;

        /// <summary>
        /// The string here is the element's UniqueId plus this stub's own stored suffix, not
        /// Revit's format. Such strings only round-trip through this stub's parser.
        /// </summary>
        public string ConvertToStableRepresentation(Document document)
        {
            var e = document.GetElement(ElementId);
            return (e?.UniqueId ?? ElementId.ToString()) + (Stable.Length > 0 ? ":" + Stable : "");
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            int colon = representation.IndexOf(':');
            string head = colon < 0 ? representation : representation.Substring(0, colon);
            var e = document.GetElement(head);
            long id;
            var elementId = e != null ? e.Id : long.TryParse(head, out id) ? new ElementId(id) : throw new Exceptions.ArgumentException("Not a stable reference: " + representation);
            return new Reference(elementId, colon < 0 ? "" : representation.Substring(colon + 1));
        }

        public Reference CreateLinkReference(RevitLinkInstance linkInstance) => new Reference(linkInstance.Id, Stable) { LinkedElementId = ElementId };
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH }
}
