// Stand-in for the Revit API: fabrication services, buttons and parts. Services come from the model file's
// "fabrication" section; a part copies its button's template (category, connectors, dimensions) for a condition.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Fabrication;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FabricationConfiguration
    {
        private readonly Document _document;
        private FabricationConfiguration(Document document) { _document = document; }

        internal JArray Services => _document.Info["fabrication"]?["services"] as JArray ?? new JArray();

        public static FabricationConfiguration GetFabricationConfiguration(Document document) =>
            document.Info["fabrication"] is JObject ? new FabricationConfiguration(document) : null;

        public IList<FabricationService> GetAllServices() => Services.OfType<JObject>().Select(s => new FabricationService(_document, s)).ToList();
        public IList<FabricationService> GetAllLoadedServices() => GetAllServices().Where(s => (bool?)s.Data["loaded"] ?? true).ToList();
        public FabricationService GetService(int serviceId) => GetAllServices().FirstOrDefault(s => s.ServiceId == serviceId);
        public string GetMaterialName(int materialId) => (string)_document.Info["fabrication"]?["materials"]?[materialId.ToString()] ?? "";
        public string ConfigurationName => (string)_document.Info["fabrication"]?["name"] ?? "";
    }

    public class FabricationService
    {
        internal readonly Document Document;
        internal readonly JObject Data;
        internal FabricationService(Document document, JObject data) { Document = document; Data = data; }

        private JArray Palettes => Data["palettes"] as JArray ?? new JArray();

        public int ServiceId => (int)Data["id"];
        public string Name => (string)Data["name"] ?? "";
        public string ServiceName => Name;
        public string Abbreviation => (string)Data["abbreviation"] ?? "";
        /// <summary>
        /// Fixed at true here and on buttons. Revit's IsValidObject turns false once the object it
        /// wraps is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
        public int PaletteCount => Palettes.Count;
        public string GetPaletteName(int palette) => (string)Palettes[palette]["name"] ?? "";
        public bool IsPaletteExcluded(int palette) => (bool?)Palettes[palette]["excluded"] ?? false;
        public int GetButtonCount(int palette) => palette < 0 || palette >= PaletteCount ? 0 : (Palettes[palette]["buttons"] as JArray)?.Count ?? 0;
        public bool IsValidButtonIndex(int palette, int index) => index >= 0 && index < GetButtonCount(palette);

        public FabricationServiceButton GetButton(int palette, int index)
        {
            if (!IsValidButtonIndex(palette, index)) throw new Exceptions.ArgumentException("No such button.");
            return new FabricationServiceButton(this, palette, index, (JObject)Palettes[palette]["buttons"][index]);
        }
    }

    public partial class FabricationServiceButton
    {
        internal readonly FabricationService Service;
        internal readonly JObject Data;

        internal FabricationServiceButton(FabricationService service, int palette, int index, JObject data)
        {
            Service = service; PaletteIndex = palette; ButtonIndex = index; Data = data;
        }

        internal JArray Conditions => Data["conditions"] as JArray ?? new JArray();

        public string Name => (string)Data["name"] ?? "";
        public string Description => (string)Data["description"] ?? "";
        public string Code => (string)Data["code"] ?? "";
        public int PaletteIndex { get; }
        public int ButtonIndex { get; }
        public int ServiceId => Service.ServiceId;
        public bool IsValid() => true;
        public bool IsValidObject => true;
        public bool IsExcluded() => (bool?)Data["excluded"] ?? false;
        public bool IsAHanger => (bool?)Data["hanger"] ?? false;
        public bool IsStraight => (bool?)Data["part"]?["straight"] ?? false;
        public int ConditionCount => Conditions.Count;
        public string GetConditionDescription(int condition) => (string)(Conditions[condition] as JObject)?["description"] ?? (string)Conditions[condition];
        public double GetConditionLowerValue(int condition) => (double?)(Conditions[condition] as JObject)?["lower"] ?? 0;
        public double GetConditionUpperValue(int condition) => (double?)(Conditions[condition] as JObject)?["upper"] ?? double.MaxValue;
    }

    public partial class FabricationDimensionDefinition
    {
        internal FabricationDimensionDefinition(string name) { Name = name; }
        public string Name { get; }
        public override bool Equals(object obj) => obj is FabricationDimensionDefinition d && d.Name == Name;
        public override int GetHashCode() => Name.GetHashCode();
    }

    public partial class FabricationHostedInfo
    {
        private readonly FabricationPart _part;
        internal FabricationHostedInfo(FabricationPart part) { _part = part; }
        public ElementId HostId => ModelJson.ReadId(_part.Data["host"]);
        public void DisconnectFromHost() => _part.Data.Remove("host");
    }

    // Hanger rods: each rod runs from the hanger's point up to its end (stored as "rods": [{"end":[x,y,z]}]).
    public partial class FabricationRodInfo
    {
        private readonly FabricationPart _part;
        internal FabricationRodInfo(FabricationPart part) { _part = part; }
        internal JArray Rods => _part.Data["rods"] as JArray ?? new JArray();
        private XYZ Start => (_part.Location as LocationPoint)?.Point ?? XYZ.Zero;

        public int RodCount => Rods.Count;
        public bool CanRodsBeHosted { get => (bool?)_part.Data["rodsHosted"] ?? true; set => _part.Data["rodsHosted"] = value; }
        public bool IsAttachedToStructure => (bool?)_part.Data["attached"] ?? false;
        public XYZ GetRodEndPosition(int rodIndex) => ModelJson.ReadXYZ(Rods[rodIndex]["end"]);
        public void SetRodEndPosition(int rodIndex, XYZ position) => Rods[rodIndex]["end"] = ModelJson.WriteXYZ(position);
        public double GetRodLength(int rodIndex) => GetRodEndPosition(rodIndex).Z - Start.Z;
        public void SetRodLength(int rodIndex, double length) { var end = GetRodEndPosition(rodIndex); SetRodEndPosition(rodIndex, new XYZ(end.X, end.Y, Start.Z + length)); }
        public double GetRodStructureExtension(int rodIndex) => (double?)Rods[rodIndex]["extension"] ?? 0;
        public void SetRodStructureExtension(int rodIndex, double extension) => Rods[rodIndex]["extension"] = extension;
        public bool IsRodLockedWithHost(int rodIndex) => (bool?)Rods[rodIndex]["locked"] ?? false;
        public void SetRodLockedWithHost(int rodIndex, bool locked) => Rods[rodIndex]["locked"] = locked;
        public void AttachToStructure() => _part.AttachRods();
    }

    public enum FabricationPartFitResult { Success, FailedToFit, FailedToStretch }

    public class FabricationPartRouteEnd
    {
        private FabricationPartRouteEnd() { }
        internal Connector Connector;
        internal XYZ Point;
        public static FabricationPartRouteEnd CreateFromConnector(Connector connector) => new FabricationPartRouteEnd { Connector = connector, Point = connector.Origin };
    }

    public class FabricationPartType : ElementType
    {
        protected FabricationPartType() { }

        public static ElementId Lookup(Document document, FabricationServiceButton button, int condition) =>
            document.ElementsById.Values.OfType<FabricationPartType>().FirstOrDefault(t => Key(t.Data) == Key(button, condition))?.Id ?? ElementId.InvalidElementId;

        public static FabricationPartType Create(Document document, FabricationServiceButton button, int condition)
        {
            var type = document.NewElement<FabricationPartType>(FabricationPart.CategoryOf(button), button.Name);
            type.Data["service"] = button.ServiceId; type.Data["palette"] = button.PaletteIndex; type.Data["button"] = button.ButtonIndex; type.Data["condition"] = condition;
            return type;
        }

        private static string Key(JObject d) => d["service"] + "/" + d["palette"] + "/" + d["button"] + "/" + d["condition"];
        private static string Key(FabricationServiceButton b, int condition) => b.ServiceId + "/" + b.PaletteIndex + "/" + b.ButtonIndex + "/" + condition;
    }

    public partial class FabricationPart : Element
    {
        protected FabricationPart() { }

        private JObject Dimensions => Data["dimensions"] as JObject ?? (JObject)(Data["dimensions"] = new JObject());

        public ConnectorManager ConnectorManager => new ConnectorManager(this);
        public int ServiceId
        {
            get => (int?)Data["service"] ?? -1;
            set
            {
                if (FabricationConfiguration.GetFabricationConfiguration(Document)?.GetService(value) == null) throw new Exceptions.ArgumentException("No such fabrication service is loaded.");
                Data["service"] = value;
            }
        }
        public string ServiceName => Service?.Name ?? "";
        public string ServiceAbbreviation => Service?.Abbreviation ?? "";
        public int PaletteIndex => (int?)Data["palette"] ?? -1;
        public int ButtonIndex => (int?)Data["button"] ?? -1;
        public string ItemNumber { get => (string)Data["itemNumber"] ?? ""; set => Data["itemNumber"] = value; }
        public int ItemCustomId => (int?)Data["itemCustomId"] ?? 0;
        public string ProductCode => (string)Data["productCode"] ?? "";
        public string ProductName => (string)Data["productName"] ?? "";
        public string ProductLongDescription => (string)Data["productLongDescription"] ?? "";
        public string Alias { get => (string)Data["alias"] ?? ""; set => Data["alias"] = value; }
        public string Notes { get => (string)Data["notes"] ?? ""; set => Data["notes"] = value; }
        public string Spool { get => (string)Data["spool"] ?? ""; set => Data["spool"] = value; }
        public string SpoolName => Spool;
        public int Material { get => (int?)Data["material"] ?? 0; set => Data["material"] = value; }
        public int Gauge => (int?)Data["gauge"] ?? 0;
        public Guid PartGuid => Data["partGuid"] == null ? Guid.Empty : new Guid((string)Data["partGuid"]);
        public int ProductListEntry { get => (int?)Data["productEntry"] ?? -1; set => Data["productEntry"] = value; }
        public int InsulationSpecification => (int?)Data["insulationSpecification"] ?? -1;
        public bool HasInsulation => InsulationThickness > 0;
        public double InsulationThickness => (double?)Data["insulation"] ?? 0;
        public double Slope => (double?)Data["slope"] ?? 0;
        /// <summary>
        /// This stub judges validity solely by every connector having an origin, so any part built
        /// from a template with connectors reports Valid.
        /// </summary>
        public ValidationStatus ValidationStatus => ConnectorList.All(c => c.Origin != null) ? ValidationStatus.Valid : ValidationStatus.Invalid;

        // the size text: diameter in inches for round parts, width x depth for the others
        public string Size
        {
            get
            {
                var c = ConnectorList.FirstOrDefault();
                if (c == null) return "";
                return c.Shape == ConnectorProfileType.Round ? Inches(c.Radius * 2) + "\"ø" : Inches(c.Width) + "x" + Inches(c.Height);
            }
        }

        private static string Inches(double feet) => (feet * 12).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        public double CenterlineLength
        {
            get
            {
                var ends = ConnectorList.Where(c => c.ConnectorType == ConnectorType.End).ToList();
                return ends.Count >= 2 ? ends[0].Origin.DistanceTo(ends[1].Origin) : 0;
            }
        }

        internal FabricationService Service => FabricationConfiguration.GetFabricationConfiguration(Document)?.GetService(ServiceId);

        public bool IsAStraight() => (string)Data["kind"] == "straight";
        public bool IsAHanger() => (string)Data["kind"] == "hanger";
        public bool IsATap() => (string)Data["kind"] == "tap";
        public bool IsProductList() => Data["productEntries"] is JArray;
        public int GetProductListEntryCount() => (Data["productEntries"] as JArray)?.Count ?? 0;
        public string GetProductListEntryName(int index) => (string)(Data["productEntries"] as JArray)?[index] ?? "";
        public bool CanASlopeBeApplied() => IsAStraight();
        public FabricationRodInfo GetRodInfo() => IsAHanger() ? new FabricationRodInfo(this) : null;
        public FabricationHostedInfo GetHostedInfo() => IsAHanger() || IsATap() ? new FabricationHostedInfo(this) : null;
        public IList<FabricationPartAncillaryUsage> GetPartAncillaryUsage() =>
            (Data["ancillaries"] as JArray ?? new JArray()).OfType<JObject>().Select(a => new FabricationPartAncillaryUsage(a)).ToList();

        public IList<FabricationDimensionDefinition> GetDimensions() => Dimensions.Properties().Select(p => new FabricationDimensionDefinition(p.Name)).ToList();
        public double GetDimensionValue(FabricationDimensionDefinition dimension) => (double?)Dimensions[dimension.Name] ?? 0;

        public bool SetDimensionValue(FabricationDimensionDefinition dimension, double value)
        {
            if (Dimensions[dimension.Name] == null) return false;
            Dimensions[dimension.Name] = value;
            // "Length" of a straight moves its far end
            if (dimension.Name == "Length" && IsAStraight() && ConnectorList.Count >= 2)
            {
                var a = ConnectorList[0]; var b = ConnectorList[1];
                b.Origin = a.Origin + (b.Origin - a.Origin).Normalize() * value;
            }
            return true;
        }

        internal static BuiltInCategory CategoryOf(FabricationServiceButton button)
        {
            string name = (string)button.Data["part"]?["category"];
            if (name != null) return (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), name);
            return button.IsAHanger ? BuiltInCategory.OST_FabricationHangers : BuiltInCategory.OST_FabricationPipework;
        }

        // ---- creation ----

        public static FabricationPart Create(Document document, FabricationServiceButton button, int condition, ElementId levelId)
        {
            if (condition < 0 || (button.ConditionCount > 0 && condition >= button.ConditionCount)) throw new Exceptions.ArgumentException("No such condition.");
            var template = button.Data["part"] as JObject ?? new JObject();
            var part = document.NewElement<FabricationPart>(CategoryOf(button), button.Name);
            part.LevelId = levelId;
            part.Data["service"] = button.ServiceId; part.Data["palette"] = button.PaletteIndex; part.Data["button"] = button.ButtonIndex;
            part.Data["condition"] = condition;
            part.Data["kind"] = button.IsAHanger ? "hanger" : (bool?)template["straight"] == true ? "straight" : (bool?)template["tap"] == true ? "tap" : "fitting";
            foreach (var key in new[] { "itemNumber", "productCode", "productName", "material", "gauge", "insulation", "productEntries", "ancillaries", "itemCustomId" })
                if (template[key] != null) part.Data[key] = template[key].DeepClone();
            part.Data["dimensions"] = template["dimensions"]?.DeepClone() ?? new JObject();
            part.Location = new LocationPoint { Owner = part, Point = XYZ.Zero };
            foreach (JObject c in template["connectors"] as JArray ?? new JArray()) part.ConnectorList.Add(Connector.FromJson(part, c));
            if ((bool?)template["straight"] == true && part.ConnectorList.Count >= 2 && part.Dimensions["Length"] != null)
                part.SetDimensionValue(new FabricationDimensionDefinition("Length"), (double)part.Dimensions["Length"]);
            return part;
        }

        public static FabricationPart Create(Document document, FabricationServiceButton button, double width, double depth, ElementId levelId)
        {
            var part = Create(document, button, 0, levelId);
            foreach (var c in part.ConnectorList)
            {
                if (c.Shape == ConnectorProfileType.Round) c.Radius = width / 2;
                else { c.Width = width; c.Height = depth; }
            }
            return part;
        }

        public static FabricationPart CreateHanger(Document document, FabricationServiceButton button, ElementId hostId, Connector connector, double distance, bool attachToStructure) =>
            CreateHanger(document, button, 0, hostId, connector, distance, attachToStructure);

        // the hanger sits on the host's centreline, distance in from the connector, with one rod up
        public static FabricationPart CreateHanger(Document document, FabricationServiceButton button, int condition, ElementId hostId, Connector connector, double distance, bool attachToStructure)
        {
            if (!button.IsAHanger) throw new Exceptions.ArgumentException("The button is not a hanger.");
            var host = document.GetElement(hostId) ?? throw new Exceptions.ArgumentException("No such host.");
            var hanger = Create(document, button, button.ConditionCount == 0 ? 0 : condition, host.LevelId);
            XYZ inward = connector.CoordinateSystem.BasisZ.Negate();
            XYZ at = connector.Origin + inward * distance;
            ((LocationPoint)hanger.Location).Point = at;
            hanger.Data["host"] = hostId.Value;
            double rod = (double?)(button.Data["part"]?["rodLength"]) ?? 1.0;
            hanger.Data["rods"] = new JArray(new JObject { ["end"] = ModelJson.WriteXYZ(at + XYZ.BasisZ * rod) });
            if (attachToStructure) hanger.AttachRods();
            return hanger;
        }

        // a free hanger on a level, at the project origin until it is moved, with one rod up
        public static FabricationPart CreateHanger(Document document, FabricationServiceButton button, int condition, ElementId levelId)
        {
            if (!button.IsAHanger) throw new Exceptions.ArgumentException("The button is not a hanger.");
            var hanger = Create(document, button, button.ConditionCount == 0 ? 0 : condition, levelId);
            double rod = (double?)(button.Data["part"]?["rodLength"]) ?? 1.0;
            hanger.Data["rods"] = new JArray(new JObject { ["end"] = ModelJson.WriteXYZ(XYZ.BasisZ * rod) });
            return hanger;
        }

        // rods reach to the underside of the lowest structure above them
        internal void AttachRods()
        {
            var at = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            var structure = new[] { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors };
            double? bottom = null;
            Element attached = null;
            foreach (var e in Document.ElementsById.Values.Where(e => structure.Contains(e.CategoryKey)))
            {
                var box = e.get_BoundingBox(null);
                if (box == null || box.Min.Z <= at.Z || at.X < box.Min.X || at.X > box.Max.X || at.Y < box.Min.Y || at.Y > box.Max.Y) continue;
                if (bottom == null || box.Min.Z < bottom) { bottom = box.Min.Z; attached = e; }
            }
            if (bottom == null) return;
            foreach (JObject rod in Data["rods"] as JArray ?? new JArray())
            {
                var end = ModelJson.ReadXYZ(rod["end"]);
                rod["end"] = ModelJson.WriteXYZ(new XYZ(end.X, end.Y, bottom.Value));
                rod["attachedTo"] = attached.Id.Value;
            }
            Data["attached"] = true;
        }

        /// <summary>
        /// This stub adds no coupling part. It only links the two connectors, and only when they
        /// share domain and shape and lie within 1e-3 feet of each other. Revit's ConnectAndCouple
        /// inserts a coupling between them.
        /// </summary>
        public static bool ConnectAndCouple(Document document, Connector connector1, Connector connector2)
        {
            if (connector1.Domain != connector2.Domain || connector1.Shape != connector2.Shape) return false;
            if (connector1.Origin.DistanceTo(connector2.Origin) > 1e-3) return false;
            connector1.ConnectTo(connector2);
            return true;
        }

        // moves the connector's part so that the connector meets the target face to face, turned by rotation about the axis
        public static bool AlignPartByConnectors(Document document, Connector connector, Connector target, double rotation)
        {
            var part = connector.Owner;
            XYZ from = connector.CoordinateSystem.BasisZ, to = target.CoordinateSystem.BasisZ.Negate();
            double angle = from.AngleTo(to);
            XYZ axis = from.CrossProduct(to);
            if (axis.IsZeroLength()) axis = Math.Abs(from.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            var t = Transform.CreateRotationAtPoint(axis, angle, connector.Origin);
            t = Transform.CreateRotationAtPoint(to, rotation, connector.Origin).Multiply(t);
            t = Transform.CreateTranslation(target.Origin - connector.Origin).Multiply(t);
            Move(part, t);
            return true;
        }

        internal static void Move(Element part, Transform t)
        {
            if (part.Location is LocationPoint lp) { lp.Point = t.OfPoint(lp.Point); }
            else if (part.Location is LocationCurve lc) { lc.TransformCurve(t); }
            part.MoveOwned(t);
        }

        public static void RotateConnectedPartByConnector(Document document, Connector connector, double angle) =>
            Move(connector.Owner, Transform.CreateRotationAtPoint(connector.CoordinateSystem.BasisZ, angle, connector.Origin));

        /// <summary>
        /// The rotation argument is ignored in this stub. Only angle turns the tap, about the
        /// main's axis through its first end connector. Revit applies both angles.
        /// </summary>
        public static void RotateConnectedTap(Document document, FabricationPart tap, double angle, double rotation)
        {
            var main = tap.ConnectorList.SelectMany(c => c.AllRefs).FirstOrDefault()?.Owner;
            var mainEnds = main?.ConnectorList.Where(c => c.ConnectorType == ConnectorType.End).ToList();
            if (mainEnds == null || mainEnds.Count < 2) throw new Exceptions.InvalidOperationException("The tap is not on a straight.");
            XYZ axis = (mainEnds[1].Origin - mainEnds[0].Origin).Normalize();
            Move(tap, Transform.CreateRotationAtPoint(axis, angle, mainEnds[0].Origin));
        }

        public static void PlaceAsTap(Document document, Connector tapConnector, Connector mainConnector, double distance, double axisRotation, double rotation)
        {
            var main = mainConnector.Owner;
            XYZ along = mainConnector.CoordinateSystem.BasisZ.Negate();
            XYZ radial = Transform.CreateRotation(along, axisRotation).OfVector(mainConnector.CoordinateSystem.BasisX);
            double radius = mainConnector.Shape == ConnectorProfileType.Round ? mainConnector.Radius : mainConnector.Height / 2;
            XYZ point = mainConnector.Origin + along * distance + radial * radius;
            var target = new Connector(main) { Origin = point, Axis = radial, Shape = tapConnector.Shape, Domain = tapConnector.Domain };
            AlignPartByConnectors(document, tapConnector, target, rotation);
            ((FabricationPart)tapConnector.Owner).Data["kind"] = "tap";
            ((FabricationPart)tapConnector.Owner).Data["host"] = main.Id.Value;
        }

        /// <summary>
        /// Nothing is changed in this stub: it returns just the given ids that name straights.
        /// Revit's OptimizeLengths re-cuts straights to fabrication lengths.
        /// </summary>
        public static ISet<ElementId> OptimizeLengths(Document document, ISet<ElementId> partIds) =>
            new HashSet<ElementId>(partIds.Where(id => document.GetElement(id) is FabricationPart p && p.IsAStraight()));

        // a straight stretches along its own axis to reach the end
        public static FabricationPartFitResult StretchAndFit(Document document, Connector connector, FabricationPartRouteEnd end, out ISet<ElementId> newPartIds)
        {
            // newPartIds is always left empty here. Only a straight whose far end lies on its own
            // line, ahead of the other end, can reach the end. Revit's StretchAndFit can add parts
            // to make the fit.
            newPartIds = new HashSet<ElementId>();
            var part = connector.Owner as FabricationPart;
            if (part == null || !part.IsAStraight()) return FabricationPartFitResult.FailedToStretch;
            var other = part.ConnectorList.FirstOrDefault(c => c != connector && c.ConnectorType == ConnectorType.End);
            if (other == null) return FabricationPartFitResult.FailedToStretch;
            XYZ axis = (connector.Origin - other.Origin).Normalize();
            XYZ toEnd = end.Point - other.Origin;
            if (toEnd.CrossProduct(axis).GetLength() > 1e-3 || toEnd.DotProduct(axis) <= 0) return FabricationPartFitResult.FailedToFit;
            connector.Origin = end.Point;
            if (part.Dimensions["Length"] != null) part.Dimensions["Length"] = toEnd.GetLength();
            if (end.Connector != null) connector.ConnectTo(end.Connector);
            return FabricationPartFitResult.Success;
        }
    }

    public partial class FabricationPartAncillaryUsage
    {
        private readonly JObject _data;
        internal FabricationPartAncillaryUsage(JObject data) { _data = data; }
        public string AncillaryName => (string)_data["name"] ?? "";
        public double Quantity => (double?)_data["quantity"] ?? 0;
        public double Length => (double?)_data["length"] ?? 0;
        public string Type => (string)_data["type"] ?? "";
        public string UsageType => (string)_data["usage"] ?? "";
    }
}
