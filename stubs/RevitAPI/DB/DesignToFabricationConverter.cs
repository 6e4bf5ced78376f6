// Stand-in for the Revit API: replaces design pipes, ducts and fittings by fabrication parts of a service, in place and connected as before.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DesignToFabricationConverter
    {
        private readonly Document document;
        private readonly Dictionary<ElementId, ElementId> symbolToPartType = new Dictionary<ElementId, ElementId>();
        private readonly List<ElementId> convertedParts = new List<ElementId>();
        private readonly List<ElementId> partsWithOpenConnectors = new List<ElementId>();

        public DesignToFabricationConverter(Document document)
        {
            this.document = document;
        }

        public void SetMapForFamilySymbolToFabricationPartType(IDictionary<ElementId, ElementId> map)
        {
            symbolToPartType.Clear();
            foreach (var pair in map)
                symbolToPartType[pair.Key] = pair.Value;
        }

        // Each element gets the part of its mapped part type, else the service's first button of the same
        // kind (straight for a pipe or duct, fitting otherwise) and domain; elements with neither stay.
        public DesignToFabricationConverterResult Convert(ISet<ElementId> elementIds, int serviceId)
        {
            convertedParts.Clear();
            partsWithOpenConnectors.Clear();
            var service = FabricationConfiguration.GetFabricationConfiguration(document)?.GetService(serviceId);
            if (service == null)
                return DesignToFabricationConverterResult.Failure;
            var replaced = new Dictionary<long, FabricationPart>();
            var links = new Dictionary<long, List<KeyValuePair<int, KeyValuePair<long, int>>>>();
            foreach (var id in elementIds)
            {
                var element = document.GetElement(id);
                if (element == null || element is FabricationPart || element.ConnectorList.Count == 0)
                    continue;
                int condition;
                var button = ButtonFor(element, service, out condition);
                if (button == null)
                    continue;
                links[id.Value] = element.ConnectorList.SelectMany(c => c.Links.Select(l => new KeyValuePair<int, KeyValuePair<long, int>>(c.Id, l))).ToList();
                var part = FabricationPart.Create(document, button, condition, element.LevelId);
                part.ConnectorList.Clear();
                foreach (var c in element.ConnectorList)
                {
                    var copy = Connector.FromJson(part, c.ToJson());
                    copy.Links.Clear();
                    part.ConnectorList.Add(copy);
                }
                if (element.Location is LocationCurve curve)
                {
                    part.Location = new LocationCurve { Owner = part, Curve = curve.Curve };
                    if (part.IsAStraight() && part.GetDimensions().Any(d => d.Name == "Length"))
                        part.SetDimensionValue(new FabricationDimensionDefinition("Length"), curve.Curve.Length);
                }
                else if (element.Location is LocationPoint point)
                    ((LocationPoint)part.Location).Point = point.Point;
                replaced[id.Value] = part;
            }
            document.Delete(replaced.Keys.Select(id => new ElementId(id)).ToList());
            foreach (var pair in replaced)
            {
                foreach (var link in links[pair.Key])
                {
                    var own = pair.Value.ConnectorList.First(c => c.Id == link.Key);
                    FabricationPart otherPart;
                    var other = replaced.TryGetValue(link.Value.Key, out otherPart) ? (Element)otherPart : document.GetElement(new ElementId(link.Value.Key));
                    var target = other?.ConnectorList.FirstOrDefault(c => c.Id == link.Value.Value);
                    if (target != null)
                        own.ConnectTo(target);
                }
            }
            foreach (var part in replaced.Values)
            {
                convertedParts.Add(part.Id);
                if (part.ConnectorList.Any(c => c.ConnectorType == ConnectorType.End && !c.IsConnected))
                    partsWithOpenConnectors.Add(part.Id);
            }
            return replaced.Count == elementIds.Count ? DesignToFabricationConverterResult.Success
                : replaced.Count == 0 ? DesignToFabricationConverterResult.Failure
                : DesignToFabricationConverterResult.PartialSuccess;
        }

        public ISet<ElementId> GetConvertedFabricationParts() => new HashSet<ElementId>(convertedParts);

        public ISet<ElementId> GetPartsWithOpenConnectors() => new HashSet<ElementId>(partsWithOpenConnectors);

        private FabricationServiceButton ButtonFor(Element element, FabricationService service, out int condition)
        {
            condition = 0;
            ElementId partTypeId;
            if (symbolToPartType.TryGetValue(element.GetTypeId(), out partTypeId) && document.GetElement(partTypeId) is FabricationPartType partType
                && (int?)partType.Data["service"] == service.ServiceId)
            {
                condition = (int?)partType.Data["condition"] ?? 0;
                return service.GetButton((int)partType.Data["palette"], (int)partType.Data["button"]);
            }
            bool straight = element is MEPCurve;
            var domain = element.ConnectorList[0].Domain;
            var size = element.ConnectorList[0].Shape == ConnectorProfileType.Round ? element.ConnectorList[0].Radius * 2 : element.ConnectorList[0].Width;
            for (int palette = 0; palette < service.PaletteCount; palette++)
            {
                if (service.IsPaletteExcluded(palette))
                    continue;
                for (int index = 0; index < service.GetButtonCount(palette); index++)
                {
                    var button = service.GetButton(palette, index);
                    var template = button.Data["part"];
                    var templateDomain = (string)template?["connectors"]?.FirstOrDefault()?["domain"];
                    if (button.IsExcluded() || button.IsAHanger || button.IsStraight != straight
                        || (templateDomain != null && templateDomain != domain.ToString()))
                        continue;
                    condition = Enumerable.Range(0, button.ConditionCount)
                        .Where(i => size >= button.GetConditionLowerValue(i) && size <= button.GetConditionUpperValue(i)).DefaultIfEmpty(0).First();
                    return button;
                }
            }
            return null;
        }
    }
}
