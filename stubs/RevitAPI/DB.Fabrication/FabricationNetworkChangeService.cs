// Stand-in for the Revit API: moves fabrication parts to another service, each onto the button of the same name there.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Fabrication
{
    public class FabricationNetworkChangeService
    {
        private readonly Document document;
        private readonly List<ElementId> elementsThatFailed = new List<ElementId>();
        private readonly List<ElementId> straightsThatWereNotChanged = new List<ElementId>();

        public FabricationNetworkChangeService(Document document)
        {
            this.document = document;
        }

        public FabricationNetworkChangeServiceResult ChangeService(ISet<ElementId> selection, int serviceId, int groupIndex)
        {
            elementsThatFailed.Clear();
            straightsThatWereNotChanged.Clear();
            var target = FabricationConfiguration.GetFabricationConfiguration(document)?.GetService(serviceId);
            if (target == null)
                throw new Exceptions.ArgumentException("The fabrication configuration has no service " + serviceId + ".");
            int changed = 0;
            foreach (var id in selection)
            {
                var part = document.GetElement(id) as FabricationPart;
                if (part == null)
                    continue;
                var button = CurrentButton(part);
                int index = button == null ? -1 : Enumerable.Range(0, target.GetButtonCount(groupIndex))
                    .Where(i => target.GetButton(groupIndex, i).Name == button.Name).DefaultIfEmpty(-1).First();
                if (index < 0)
                {
                    (part.IsAStraight() ? straightsThatWereNotChanged : elementsThatFailed).Add(id);
                    continue;
                }
                part.Data["service"] = serviceId;
                part.Data["palette"] = groupIndex;
                part.Data["button"] = index;
                changed++;
            }
            return changed == selection.Count ? FabricationNetworkChangeServiceResult.Success
                : changed == 0 ? FabricationNetworkChangeServiceResult.Failure
                : FabricationNetworkChangeServiceResult.PartialSuccess;
        }

        public ISet<ElementId> GetElementsThatFailed() => new HashSet<ElementId>(elementsThatFailed);

        public ISet<ElementId> GetStraightsThatWereNotChanged() => new HashSet<ElementId>(straightsThatWereNotChanged);

        private FabricationServiceButton CurrentButton(FabricationPart part)
        {
            var service = FabricationConfiguration.GetFabricationConfiguration(document)?.GetService(part.ServiceId);
            return service != null && part.PaletteIndex >= 0 && part.PaletteIndex < service.PaletteCount
                && service.IsValidButtonIndex(part.PaletteIndex, part.ButtonIndex)
                ? service.GetButton(part.PaletteIndex, part.ButtonIndex)
                : null;
        }
    }
}
