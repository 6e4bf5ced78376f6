// Stand-in for the Revit API: an HVAC zone.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Zone : Element
    {
        protected Zone()
        {
        }
    }
}
