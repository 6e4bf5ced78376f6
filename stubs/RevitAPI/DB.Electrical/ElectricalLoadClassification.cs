// Stand-in for the Revit API: an electrical load classification (a project setting kept as an element).
namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalLoadClassification : Element
    {
        protected ElectricalLoadClassification()
        {
        }
    }
}
