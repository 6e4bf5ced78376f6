// Stand-in for the Revit API: ElectricalDemandFactorDefinition.
namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalDemandFactorDefinition : Element
    {
        protected ElectricalDemandFactorDefinition()
        {
        }
    }
}
