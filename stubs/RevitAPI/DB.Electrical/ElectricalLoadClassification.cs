// Stand-in for the Revit API: ElectricalLoadClassification.
namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalLoadClassification : Element
    {
        protected ElectricalLoadClassification()
        {
        }
    }
}
