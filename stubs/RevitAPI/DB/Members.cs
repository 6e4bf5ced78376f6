// Stand-in for the Revit API: members the add-in calls on the root-namespace classes, kept apart from the classes' core.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IDisposable
    {
        public static bool IsViewValidForElementIteration(Document document, ElementId viewId) =>
            document.GetElement(viewId) is View v && !v.IsTemplate && v.ViewType != ViewType.Schedule && v.ViewType != ViewType.DrawingSheet;
        /// <summary>
        /// Dispose does nothing here and on the disposable classes below. In Revit, disposing these
        /// API objects releases the native data behind them.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Options : IDisposable { public void Dispose() { } }
    public partial class BoundingBoxXYZ : IDisposable { public void Dispose() { } }
    public partial class ReferenceIntersector : IDisposable { public void Dispose() { } }
    public partial class SolidCurveIntersectionOptions : IDisposable { public void Dispose() { } }
    public partial class SolidCurveIntersection : IDisposable { public void Dispose() { } }
    public partial class FabricationHostedInfo : IDisposable { public void Dispose() { } }
    public partial class FabricationRodInfo : IDisposable { public void Dispose() { } }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId) { HostElementId = ElementId.InvalidElementId; LinkInstanceId = linkInstanceId; LinkedElementId = linkedElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId { get; } = ElementId.InvalidElementId;
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
    }

    public class Phase : Element { protected Phase() { } }

    public class PhaseArray : System.Collections.Generic.IEnumerable<Phase>
    {
        private readonly List<Phase> _items;
        internal PhaseArray(IEnumerable<Phase> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Phase get_Item(int index) => _items[index];
        [System.Runtime.CompilerServices.IndexerName("Items")]
        public Phase this[int index] => _items[index];
        public IEnumerator<Phase> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DesignOption : Element { protected DesignOption() { } }

    public partial class Element
    {
        public ElementId CreatedPhaseId { get => ModelJson.ReadId(Data["createdPhase"]); set => Data["createdPhase"] = value.Value; }
        public ElementId DemolishedPhaseId { get => ModelJson.ReadId(Data["demolishedPhase"]); set => Data["demolishedPhase"] = value.Value; }
        public DesignOption DesignOption => Document?.GetElement(ModelJson.ReadId(Data["designOption"])) as DesignOption;
        public bool IsHidden(View view) => view.IsElementHidden(Id);
        /// <summary>
        /// In this stub the view argument is ignored, and only the element's class is checked. In
        /// Revit the answer depends on the given view.
        /// </summary>
        public bool CanBeHidden(View view) => !(this is View) && !(this is ElementType);

        // types of the same class and category
        public ICollection<ElementId> GetValidTypes()
        {
            var current = Document.GetElement(GetTypeId());
            return Document.ElementsById.Values.OfType<ElementType>().Where(t => current == null ? t.CategoryKey == CategoryKey : t.GetType() == current.GetType() && t.CategoryKey == current.CategoryKey).Select(t => t.Id).ToList();
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            var solids = get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().ToList();
            foreach (var s in solids)
            {
                var face = s.Faces.FirstOrDefault(f => f.Reference.Stable == reference.Stable);
                if (face != null) return face;
                var edge = s.Edges.FirstOrDefault(e => e.Reference.Stable == reference.Stable);
                if (edge != null) return edge;
            }
            return reference.Stable.Length == 0 ? solids.FirstOrDefault() : null;
        }
    }

    public partial class Document
    {
        public Guid CreationGUID
        {
            get
            {
                // In this stub the GUID is made on the first read and stored in the document info,
                // so it holds only from then on. In Revit it is fixed when the document is
                // created.
                if (Info["creationGuid"] == null) Info["creationGuid"] = Guid.NewGuid().ToString();
                return new Guid((string)Info["creationGuid"]);
            }
        }
        public Guid WorksharingCentralGUID => IsWorkshared && Info["centralGuid"] != null ? new Guid((string)Info["centralGuid"]) : throw new Exceptions.InvalidOperationException("The document is not workshared.");
        public PhaseArray Phases => new PhaseArray(ElementsById.Values.OfType<Phase>());

        // painted faces: element id -> face stable name -> material id
        private JObject Painted => Info["painted"] as JObject ?? (JObject)(Info["painted"] = new JObject());
        /// <summary>
        /// Paint is keyed here by the face's stable reference string. All faces of one element that
        /// have no reference share a single entry, so painting one of them paints them all.
        /// </summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId) { var e = Painted[elementId.ToString()] as JObject ?? (JObject)(Painted[elementId.ToString()] = new JObject()); e[face.Reference?.Stable ?? ""] = materialId.Value; }
        public bool IsPainted(ElementId elementId, Face face) => Painted[elementId.ToString()]?[face.Reference?.Stable ?? ""] != null;
        public ElementId GetPaintedMaterial(ElementId elementId, Face face) => ModelJson.ReadId(Painted[elementId.ToString()]?[face.Reference?.Stable ?? ""]);
        public void RemovePaint(ElementId elementId, Face face) => (Painted[elementId.ToString()] as JObject)?.Remove(face.Reference?.Stable ?? "");
    }

    public partial class Connector
    {
        public bool IsValidObject => Owner.IsValidObject && Owner.ConnectorList.Contains(this);
        public FabricationConnectorInfo GetFabricationConnectorInfo() => Owner is FabricationPart ? new FabricationConnectorInfo(this) : null;
        public MEPConnectorInfo GetMEPConnectorInfo() => Owner is FabricationPart ? null : new MEPConnectorInfo(this);
    }

    public class FabricationConnectorInfo : IDisposable
    {
        private readonly Connector _connector;
        internal FabricationConnectorInfo(Connector connector) { _connector = connector; }
        public int BodyConnectorId => (int?)_connector.Data["bodyConnector"] ?? -1;
        public bool IsBodyPrimaryConnector => _connector.Id == 0;
        public void Dispose() { }
    }

    public class MEPConnectorInfo
    {
        private readonly Connector _connector;
        internal MEPConnectorInfo(Connector connector) { _connector = connector; }
        public bool IsPrimary => (bool?)_connector.Data["primary"] ?? _connector.Id == 0;
        public bool IsSecondary => !IsPrimary;
        public XYZ LinkedConnector => null;
    }

    public partial class MEPSystem
    {
        public ConnectorManager ConnectorManager => new ConnectorManager(this);
        public bool HasDesignParts => Elements.Any(e => !(e is FabricationPart));
        public bool HasFabricationParts => Elements.Any(e => e is FabricationPart);
        public bool IsEmpty => Elements.IsEmpty;
        public bool IsMultipleNetwork => GetPhysicalNetworksNumber() > 1;

        // groups of the system's elements joined through connectors
        public int GetPhysicalNetworksNumber()
        {
            var members = new HashSet<long>(Elements.Select(e => e.Id.Value));
            var seen = new HashSet<long>();
            int networks = 0;
            foreach (var start in members)
            {
                if (!seen.Add(start)) continue;
                networks++;
                var stack = new Stack<Element>(new[] { Document.GetElement(new ElementId(start)) });
                while (stack.Count > 0)
                    foreach (var c in stack.Pop().ConnectorList)
                        foreach (var other in c.AllRefs)
                            if (members.Contains(other.Owner.Id.Value) && seen.Add(other.Owner.Id.Value)) stack.Push(other.Owner);
            }
            return networks;
        }
    }

    public enum FabricationDimensionType { Length, Angle, Width, Depth, Diameter, Other }
    public enum FabricationDimensionUnitType { Length, Angle, Other }

    public partial class FabricationDimensionDefinition
    {
        internal JToken Spec;
        public bool IsModifiable => (bool?)Spec?["modifiable"] ?? true;
        public FabricationDimensionType Type => Spec?["type"] == null ? (Name.IndexOf("Angle", StringComparison.OrdinalIgnoreCase) >= 0 ? FabricationDimensionType.Angle : FabricationDimensionType.Length)
            : (FabricationDimensionType)Enum.Parse(typeof(FabricationDimensionType), (string)Spec["type"]);
        public FabricationDimensionUnitType UnitType => Type == FabricationDimensionType.Angle ? FabricationDimensionUnitType.Angle : Type == FabricationDimensionType.Other ? FabricationDimensionUnitType.Other : FabricationDimensionUnitType.Length;
    }

    public partial class FabricationConfiguration
    {
        private string Named(string table, int id) => (string)_document.Info["fabrication"]?[table]?[id.ToString()] ?? "";
        public string GetFabricationConnectorName(int connectorId) => Named("connectors", connectorId);
        public string GetAncillaryName(int ancillaryId) => Named("ancillaries", ancillaryId);
        public string GetSpecificationName(int specificationId) => Named("specifications", specificationId);
        public string GetInsulationSpecificationName(int specificationId) => Named("insulationSpecifications", specificationId);
        public FabricationConfigurationInfo GetFabricationConfigurationInfo() => new FabricationConfigurationInfo(ConfigurationName);
    }

    public class FabricationConfigurationInfo
    {
        internal FabricationConfigurationInfo(string name) { Name = name; }
        public string Name { get; }
    }

    public partial class FabricationServiceButton
    {
        public bool IsUnrestrictedCondition(int condition) =>
            condition >= 0 && condition < ConditionCount && GetConditionLowerValue(condition) <= 0 && GetConditionUpperValue(condition) >= double.MaxValue;
    }

    public partial class FabricationPartAncillaryUsage
    {
        public int AncillaryId => (int?)_data["id"] ?? -1;
    }

    public partial class FabricationRodInfo
    {
        public double GetBearerExtension(int rodIndex) => (double?)Rods[rodIndex]["bearerExtension"] ?? throw new Exceptions.InvalidOperationException("The hanger has no bearer.");
        public void SetBearerExtension(int rodIndex, double extension) => Rods[rodIndex]["bearerExtension"] = extension;
        // "attachedTo": id, or [linkInstanceId, linkedId] for structure in a link
        public LinkElementId GetRodAttachedElementId(int rodIndex) =>
            Rods[rodIndex]["attachedTo"] is JArray link ? new LinkElementId(new ElementId((long)link[0]), new ElementId((long)link[1])) : new LinkElementId(ModelJson.ReadId(Rods[rodIndex]["attachedTo"]));
    }

    public partial class FabricationPart
    {
        public int MaterialGauge => (int?)Data["materialGauge"] ?? 0;
        public int Specification { get => (int?)Data["specification"] ?? -1; set => Data["specification"] = value; }
        public Guid VersionGuid => Data["versionGuid"] == null ? Guid.Empty : new Guid((string)Data["versionGuid"]);
        public string CutType => (string)Data["cutType"] ?? "";

        // parts are the same when they come from the same button and condition with the same dimensions and sizes
        public bool IsSameAs(FabricationPart part, IList<Autodesk.Revit.DB.Fabrication.FabricationPartCompareType> ignoreFields)
        {
            if (part == null || ServiceId != part.ServiceId || PaletteIndex != part.PaletteIndex || ButtonIndex != part.ButtonIndex) return false;
            if (!JToken.DeepEquals(Data["dimensions"], part.Data["dimensions"]) || Size != part.Size) return false;
            // Of the ignore list, only ItemNumber has any effect in this stub; the other compared
            // fields are checked as fixed above. In Revit each listed field can be left out of the
            // comparison.
            return ignoreFields.Contains(Autodesk.Revit.DB.Fabrication.FabricationPartCompareType.ItemNumber) || ItemNumber == part.ItemNumber;
        }

        public bool CanAdjustEndLength(Connector connector) => IsAStraight() && ConnectorList.Contains(connector) && connector.ConnectorType == ConnectorType.End;

        // moves the end out (or in) along the straight by length
        public double AdjustEndLength(Connector connector, double length, bool allowDisconnects)
        {
            if (!CanAdjustEndLength(connector)) throw new Exceptions.ArgumentException("The end cannot be adjusted.");
            var other = ConnectorList.First(c => c != connector && c.ConnectorType == ConnectorType.End);
            XYZ axis = (connector.Origin - other.Origin).Normalize();
            if (!allowDisconnects && connector.IsConnected) throw new Exceptions.InvalidOperationException("The end is connected.");
            foreach (var c in connector.AllRefs.ToList()) connector.DisconnectFrom(c);
            connector.Origin = connector.Origin + axis * length;
            if (Dimensions["Length"] != null) Dimensions["Length"] = CenterlineLength;
            return CenterlineLength;
        }

        public void SetPositionByEnd(Connector connector, XYZ position) =>
            Move(this, Transform.CreateTranslation(position - connector.Origin));

        // calculated dimensions: a named choice among listed options
        public IList<string> GetDimensionCalculatedOptions(FabricationDimensionDefinition dimension) =>
            (Data["calculated"]?[dimension.Name]?["options"] as JArray ?? new JArray()).Select(o => (string)o).ToList();
        public string GetCalculatedDimensionValue(FabricationDimensionDefinition dimension) => (string)Data["calculated"]?[dimension.Name]?["value"];
        public void SetCalculatedDimensionValue(FabricationDimensionDefinition dimension, string value)
        {
            if (!GetDimensionCalculatedOptions(dimension).Contains(value)) throw new Exceptions.ArgumentException("Not an option of the dimension.");
            Data["calculated"][dimension.Name]["value"] = value;
        }

        // the jacket: the part's box grown by the insulation thickness
        public GeometryElement GetInsulationLiningGeometry()
        {
            var box = get_BoundingBox(null);
            if (box == null || !HasInsulation) return new GeometryElement(new List<GeometryObject>());
            var pad = new XYZ(InsulationThickness, InsulationThickness, InsulationThickness);
            return new GeometryElement(new List<GeometryObject> { Solid.CreateBox(box.Min - pad, box.Max + pad, Id) });
        }
    }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum PartsVisibility { ShowPartsOnly, ShowOriginalOnly, ShowPartsAndOriginal }

    public partial class View
    {
        public ElementId AssociatedAssemblyInstanceId => ModelJson.ReadId(Data["assembly"]);
        /// <summary>
        /// This stub always answers true. In Revit some categories cannot be hidden in a view, and
        /// for those it gives false.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public bool AreGraphicsOverridesAllowed() => !IsTemplate && ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;

        // view filters: "filters": {"id": {"visible": bool, "enabled": bool}}
        private JObject Filters => Data["filters"] as JObject ?? (JObject)(Data["filters"] = new JObject());
        public ICollection<ElementId> GetFilters() => Filters.Properties().Select(p => new ElementId(long.Parse(p.Name))).ToList();
        public void AddFilter(ElementId filterElementId) => Filters[filterElementId.ToString()] = new JObject { ["visible"] = true, ["enabled"] = true };
        public void RemoveFilter(ElementId filterElementId) => Filters.Remove(filterElementId.ToString());
        public bool GetFilterVisibility(ElementId filterElementId) => (bool?)Filters[filterElementId.ToString()]?["visible"] ?? throw new Exceptions.ArgumentException("The filter is not applied to the view.");
        public void SetFilterVisibility(ElementId filterElementId, bool visibility) => Filters[filterElementId.ToString()]["visible"] = visibility;
        public bool GetIsFilterEnabled(ElementId filterElementId) => (bool?)Filters[filterElementId.ToString()]?["enabled"] ?? throw new Exceptions.ArgumentException("The filter is not applied to the view.");
        public void SetIsFilterEnabled(ElementId filterElementId, bool enable) => Filters[filterElementId.ToString()]["enabled"] = enable;

        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            var copy = (View)Document.CopyElement(this);
            // In this stub every plain duplicate gets the suffix " Copy 1", and every dependent
            // gets " - Dependent". Revit numbers its copies so that view names stay unique.
            copy.Name = Name + (duplicateOption == ViewDuplicateOption.AsDependent ? " - Dependent" : " Copy 1");
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
                foreach (var e in Document.ElementsById.Values.Where(e => e.OwnerViewId == Id).ToList())
                    Document.CopyElement(e).OwnerViewId = copy.Id;
            return copy.Id;
        }
    }

    public partial class View3D
    {
        public bool IsLocked => (bool?)Data["locked"] ?? false;
        public PartsVisibility PartsVisibility
        {
            get => Data["parts"] == null ? PartsVisibility.ShowPartsAndOriginal : (PartsVisibility)Enum.Parse(typeof(PartsVisibility), (string)Data["parts"]);
            set => Data["parts"] = value.ToString();
        }
    }

    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    // offsets from the view's level unless the model file names other levels
    public class PlanViewRange
    {
        private readonly JObject _data;
        private readonly ElementId _level;
        internal PlanViewRange(JObject data, ElementId level) { _data = data ?? new JObject(); _level = level; }
        private static readonly Dictionary<PlanViewPlane, double> Defaults = new Dictionary<PlanViewPlane, double>
        {
            [PlanViewPlane.TopClipPlane] = 7.5, [PlanViewPlane.CutPlane] = 4, [PlanViewPlane.BottomClipPlane] = 0, [PlanViewPlane.ViewDepthPlane] = 0, [PlanViewPlane.UnderlayBottom] = 0
        };
        public double GetOffset(PlanViewPlane plane) => (double?)_data[plane.ToString()]?["offset"] ?? Defaults[plane];
        public ElementId GetLevelId(PlanViewPlane plane) => _data[plane.ToString()]?["level"] != null ? ModelJson.ReadId(_data[plane.ToString()]["level"]) : _level;
        public void SetOffset(PlanViewPlane plane, double offset) => Part(plane)["offset"] = offset;
        public void SetLevelId(PlanViewPlane plane, ElementId levelId) => Part(plane)["level"] = levelId.Value;
        private JObject Part(PlanViewPlane plane) => _data[plane.ToString()] as JObject ?? (JObject)(_data[plane.ToString()] = new JObject());
        internal JObject Data => _data;
    }

    public partial class ViewPlan
    {
        public PlanViewRange GetViewRange() => new PlanViewRange((Data["viewRange"] as JObject)?.DeepClone() as JObject, LevelId);
        public void SetViewRange(PlanViewRange range) => Data["viewRange"] = range.Data.DeepClone();
    }

    public partial class ViewSheet
    {
        // a sheet is 36 x 24 inches unless the model file says otherwise
        public BoundingBoxUV Outline => new BoundingBoxUV(0, 0, (double?)Data["width"] ?? 3, (double?)Data["height"] ?? 2);
        public bool IsPlaceholder => (bool?)Data["placeholder"] ?? false;
    }

    public partial class ViewFamilyType
    {
        public ElementId DefaultTemplateId { get => ModelJson.ReadId(Data["defaultTemplate"]); set => Data["defaultTemplate"] = value.Value; }
    }

    public partial class Viewport
    {
        // the box is the placed view's crop box (or its elements' extent) at the view's scale, around the box centre
        public Outline GetBoxOutline()
        {
            var view = Document.GetElement(ViewId) as View;
            var crop = view?.CropBox;
            double scale = view?.Scale ?? 96;
            double w = crop == null ? 0.5 : (crop.Max.X - crop.Min.X) / scale, h = crop == null ? 0.5 : (crop.Max.Y - crop.Min.Y) / scale;
            var c = GetBoxCenter();
            return new Outline(new XYZ(c.X - w / 2, c.Y - h / 2, 0), new XYZ(c.X + w / 2, c.Y + h / 2, 0));
        }

        public XYZ LabelOffset { get => ModelJson.ReadXYZ(Data["labelOffset"]) ?? XYZ.Zero; set => Data["labelOffset"] = ModelJson.WriteXYZ(value); }
        public double LabelLineLength { get => (double?)Data["labelLineLength"] ?? GetBoxOutline().MaximumPoint.X - GetBoxOutline().MinimumPoint.X; set => Data["labelLineLength"] = value; }

        public Outline GetLabelOutline()
        {
            var box = GetBoxOutline();
            XYZ at = box.MinimumPoint + LabelOffset;
            return new Outline(at + new XYZ(0, -0.03, 0), at + new XYZ(LabelLineLength, 0, 0));
        }
    }

    public partial class ScheduleField
    {
        public double SheetColumnWidth { get => (double?)Data["width"] ?? 1.0 / 12; set => Data["width"] = value; }
    }

    public partial class OverrideGraphicSettings
    {
        private Color Rgb(string key) => Data[key] is JArray c ? new Color((byte)c[0], (byte)c[1], (byte)c[2]) : Color.InvalidColorValue;
        public Color CutLineColor => Rgb("cutLineColor");
        public Color SurfaceForegroundPatternColor => Rgb("surfacePatternColor");
        public Color CutForegroundPatternColor => Rgb("cutPatternColor");
        public ElementId SurfaceForegroundPatternId => ModelJson.ReadId(Data["surfacePattern"]);
        public ElementId CutForegroundPatternId => ModelJson.ReadId(Data["cutPattern"]);
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) => Put("surfaceBackgroundPattern", id.Value);
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) => Put("surfaceBackgroundPatternColor", Rgb(color));
    }

    public partial class Face
    {
        public BoundingBoxUV GetBoundingBox()
        {
            var mesh = Triangulate();
            var uvs = mesh.Vertices.Select(p => Project(p).UVPoint).Where(u => u != null).ToList();
            return uvs.Count == 0 ? new BoundingBoxUV(0, 0, 0, 0) : new BoundingBoxUV(uvs.Min(u => u.U), uvs.Min(u => u.V), uvs.Max(u => u.U), uvs.Max(u => u.V));
        }
    }

    public partial class PlanarFace
    {
        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            EdgeLoops.Select(loop => CurveLoop.Create(loop.Select(e => e.AsCurve()).ToList())).ToList();
    }

    public partial class CurveLoop
    {
        // the turn of the loop seen along the normal
        public bool IsCounterclockwise(XYZ normal)
        {
            XYZ sum = XYZ.Zero;
            foreach (var c in this) { XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1); sum = sum + a.CrossProduct(b); }
            return sum.DotProduct(normal) > 0;
        }
    }

    public partial class Curve
    {
        public Reference GetEndPointReference(int index) => Reference == null ? null : new Reference(Reference.ElementId, Reference.Stable + "/end:" + index) { GlobalPoint = GetEndPoint(index) };
    }

    public partial class Edge
    {
        public Reference GetEndPointReference(int index) => new Reference(Reference?.ElementId, (Reference?.Stable ?? "") + "/end:" + index) { GlobalPoint = AsCurve().GetEndPoint(index) };
    }

    public partial class Reference
    {
        public Reference CreateReferenceInLink() => new Reference(LinkedElementId != ElementId.InvalidElementId ? LinkedElementId : ElementId, Stable) { GlobalPoint = GlobalPoint };
    }

    public partial class GeometryInstance
    {
        public GeometryInstanceId GetSymbolGeometryId() => new GeometryInstanceId(SymbolId);
        internal ElementId SymbolId = ElementId.InvalidElementId;
    }

    public class GeometryInstanceId
    {
        internal GeometryInstanceId(ElementId symbolId) { SymbolId = symbolId; }
        public ElementId SymbolId { get; }
    }

    public enum FamilyInstanceReferenceType { CenterLeftRight, CenterFrontBack, CenterElevation, Left, Right, Front, Back, Top, Bottom }

    public partial class FamilyInstance
    {
        public Reference HostFace => Data["hostFace"] == null ? null : Reference.ParseFromStableRepresentation(Document, (string)Data["hostFace"]);

        // the centre planes pass through the location point across the instance's axes
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            var t = GetTransform();
            switch (referenceType)
            {
                case FamilyInstanceReferenceType.CenterLeftRight: return new List<Reference> { new Reference(Id, "plane:centerLeftRight") { GlobalPoint = t.Origin } };
                case FamilyInstanceReferenceType.CenterFrontBack: return new List<Reference> { new Reference(Id, "plane:centerFrontBack") { GlobalPoint = t.Origin } };
                case FamilyInstanceReferenceType.CenterElevation: return new List<Reference> { new Reference(Id, "plane:centerElevation") { GlobalPoint = t.Origin } };
            }
            // Only the three centre planes exist in this stub, so Left, Right, Front, Back, Top
            // and Bottom always give an empty list. Revit returns the family's reference planes of
            // those kinds when the family defines them.
            return new List<Reference>();
        }

        // the names the family templates give the centre planes
        public string GetReferenceName(Reference reference) =>
            reference.Stable == "plane:centerLeftRight" ? "Center (Left/Right)" : reference.Stable == "plane:centerFrontBack" ? "Center (Front/Back)" : reference.Stable == "plane:centerElevation" ? "Center (Elevation)" : "";

        // a centre plane in model coordinates: through the origin, its normal the instance's X, Y or Z
        internal Plane GetReferencePlane(Reference reference)
        {
            var t = GetTransform();
            switch (reference.Stable)
            {
                case "plane:centerLeftRight": return Plane.CreateByOriginAndBasis(t.Origin, t.BasisY, t.BasisZ);
                case "plane:centerFrontBack": return Plane.CreateByOriginAndBasis(t.Origin, t.BasisZ, t.BasisX);
                case "plane:centerElevation": return Plane.CreateByOriginAndBasis(t.Origin, t.BasisX, t.BasisY);
            }
            throw new Exceptions.ArgumentException("The reference is not a plane of the instance.");
        }
    }

    public partial class IndependentTag
    {
        public double RotationAngle { get => (double?)Data["rotation"] ?? 0; set => Data["rotation"] = value; }
        /// <summary>
        /// In this stub this is always false. Revit reports true when the tag is a material tag.
        /// </summary>
        public bool IsMaterialTag => false;
        public bool HasTagBehavior() => true;
        /// <summary>
        /// In this stub the tagged reference is ignored and the tag's single leader flag is
        /// returned. Revit answers for the leader to the given reference.
        /// </summary>
        public bool IsLeaderVisible(Reference referenceTagged) => HasLeader;
        public bool CanLeaderEndConditionBeAssigned(LeaderEndCondition leaderEndCondition) => HasLeader;
        public ICollection<LinkElementId> GetTaggedElementIds() => new List<LinkElementId> { new LinkElementId(TaggedId) };
    }

    public class Leader
    {
        private readonly JObject _data;
        internal Leader(JObject data) { _data = data; }
        public XYZ End { get => ModelJson.ReadXYZ(_data["end"]); set => _data["end"] = ModelJson.WriteXYZ(value); }
        public XYZ Elbow { get => ModelJson.ReadXYZ(_data["elbow"]); set => _data["elbow"] = ModelJson.WriteXYZ(value); }
        public XYZ Anchor => ModelJson.ReadXYZ(_data["anchor"]);
    }

    public partial class TextNote
    {
        // text height 3/32" on paper, at the view's scale, one line per line of text
        public double Height => 3.0 / 32 / 12 * ((Document.GetElement(OwnerViewId) as View)?.Scale ?? 96) * Math.Max(1, Text.Split('\n').Length);

        public Leader AddLeader(TextNoteLeaderTypes leaderType)
        {
            var leaders = Data["leaders"] as JArray ?? (JArray)(Data["leaders"] = new JArray());
            bool left = leaderType == TextNoteLeaderTypes.TNLT_ARC_L || leaderType == TextNoteLeaderTypes.TNLT_STRAIGHT_L;
            XYZ anchor = Coord + new XYZ(left ? -Width / 2 : Width / 2, 0, 0);
            var data = new JObject { ["type"] = leaderType.ToString(), ["anchor"] = ModelJson.WriteXYZ(anchor), ["elbow"] = ModelJson.WriteXYZ(anchor), ["end"] = ModelJson.WriteXYZ(anchor) };
            leaders.Add(data);
            return new Leader(data);
        }

        public IList<Leader> GetLeaders() => (Data["leaders"] as JArray ?? new JArray()).OfType<JObject>().Select(l => new Leader(l)).ToList();
    }

    public partial class Dimension
    {
        public bool IsValid => Curve != null && References.Size >= 2;
    }

    public enum DirectShapeTypeUserAssignability { None, NotAssignable, Assignable }

    public partial class DirectShapeType
    {
        public DirectShapeTypeUserAssignability UserAssignability
        {
            get => Data["assignability"] == null ? DirectShapeTypeUserAssignability.Assignable : (DirectShapeTypeUserAssignability)Enum.Parse(typeof(DirectShapeTypeUserAssignability), (string)Data["assignability"]);
            set => Data["assignability"] = value.ToString();
        }
    }

    public class ExternalGeometryId
    {
        public ExternalGeometryId(string id) { Id = id; }
        public string Id { get; }
    }

    public class DirectShapeReferenceOptions : IDisposable
    {
        public string Name { get; set; }
        internal ExternalGeometryId GeometryId;
        public void SetExternalGeometryId(ExternalGeometryId id) => GeometryId = id;
        public void Dispose() { }
    }

    // reference points: "references": {"externalId": {"point": [..], "name": ".."}}
    public partial class DirectShape
    {
        private JObject References => Data["references"] as JObject ?? (JObject)(Data["references"] = new JObject());
        public bool HasExternallyTaggedReference(ExternalGeometryId id) => References[id.Id] != null;
        public Reference GetExternallyTaggedReference(ExternalGeometryId id) =>
            HasExternallyTaggedReference(id) ? new Reference(Id, "ref:" + id.Id) { GlobalPoint = ModelJson.ReadXYZ(References[id.Id]["point"]) } : null;
        public void RemoveReferenceObject(ExternalGeometryId id) => References.Remove(id.Id);
        public void AddReferencePoint(XYZ point, DirectShapeReferenceOptions options) =>
            References[options.GeometryId?.Id ?? Guid.NewGuid().ToString()] = new JObject { ["point"] = ModelJson.WriteXYZ(point), ["name"] = options.Name };
        public bool IsValidType(ElementId typeId) => IsValidTypeId(typeId);
    }

    public partial class FailuresAccessor
    {
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
    }

    public partial class FailureMessageAccessor
    {
        /// <summary>
        /// In this stub this is always an empty list. In Revit it holds the extra elements that the
        /// failure message names.
        /// </summary>
        public ICollection<ElementId> GetAdditionalElementIds() => new List<ElementId>();
    }

    public partial class ProjectInfo
    {
        public string BuildingName { get => Text("PROJECT_BUILDING_NAME"); set => Store("PROJECT_BUILDING_NAME", value); }
    }

    public partial class Material
    {
        public bool UseRenderAppearanceForShading { get => (bool?)Data["useRenderAppearance"] ?? false; set => Data["useRenderAppearance"] = value; }
    }

    public partial class Category
    {
        public bool HasMaterialQuantities => CategoryType == CategoryType.Model;
    }
}
