// Stand-in for the Revit API: an electrical demand factor definition (a project setting kept as an element).
namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalDemandFactorDefinition : Element
    {
        protected ElectricalDemandFactorDefinition()
        {
        }
    }
}
