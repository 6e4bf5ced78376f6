// Stand-in for the Revit API: converts design elements to fabrication parts, each through the part type its element type is mapped to.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Fabrication
{
    public class DesignToFabricationConverter
    {
        private readonly Document document;
        private readonly Dictionary<ElementId, ElementId> symbolToPartType = new Dictionary<ElementId, ElementId>();
        private readonly List<ElementId> converted = new List<ElementId>();

        public DesignToFabricationConverter(Document document)
        {
            this.document = document;
        }

        public void SetMapForFamilySymbolToFabricationPartType(IDictionary<ElementId, ElementId> map)
        {
            symbolToPartType.Clear();
            foreach (var pair in map) symbolToPartType[pair.Key] = pair.Value;
        }

        // an element whose type has no mapped part type, or whose part type is not of the service, stays as it is
        public DesignToFabricationConverterResult Convert(ISet<ElementId> elementIds, int serviceId)
        {
            converted.Clear();
            var service = FabricationConfiguration.GetFabricationConfiguration(document)?.GetService(serviceId);
            foreach (var id in elementIds)
            {
                var source = document.GetElement(id);
                if (source == null || service == null || !symbolToPartType.TryGetValue(source.GetTypeId(), out var typeId)) continue;
                var type = document.GetElement(typeId) as FabricationPartType;
                if (type == null || (int?)type.Data["service"] != serviceId) continue;
                var button = service.GetButton((int)type.Data["palette"], (int)type.Data["button"]);
                var part = FabricationPart.Create(document, button, (int?)type.Data["condition"] ?? 0, source.LevelId);
                if (source.Location is LocationCurve curve) ((LocationPoint)part.Location).Point = curve.Curve.Evaluate(0.5, true);
                else if (source.Location is LocationPoint point) ((LocationPoint)part.Location).Point = point.Point;
                document.Delete(id);
                converted.Add(part.Id);
            }
            return DesignToFabricationConverterResult.Success;
        }

        public ICollection<ElementId> GetConvertedFabricationParts() => converted.ToList();

        public ICollection<ElementId> GetPartsWithOpenConnectors() =>
            converted.Where(id => (document.GetElement(id) as FabricationPart)?.ConnectorManager.Connectors.Cast<Connector>().Any(c => !c.IsConnected) == true).ToList();
    }
}
