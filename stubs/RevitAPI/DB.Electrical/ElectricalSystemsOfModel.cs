// Stand-in for the Revit API: the circuits a family instance is on, and the circuits a panel feeds.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public static class ElectricalSystemsOfModel
    {
        // circuits one of the instance's connectors belongs to
        public static ISet<ElectricalSystem> GetElectricalSystems(this MEPModel model) =>
            new HashSet<ElectricalSystem>(model.Owner.ConnectorList
                .Select(connector => connector.MEPSystem).OfType<ElectricalSystem>());

        // circuits whose base equipment is this instance (a panel)
        public static ISet<ElectricalSystem> GetAssignedElectricalSystems(this MEPModel model) =>
            new HashSet<ElectricalSystem>(model.Owner.Document.ElementsById.Values.OfType<ElectricalSystem>()
                .Where(system => system.BaseEquipment?.Id == model.Owner.Id));
    }
}
