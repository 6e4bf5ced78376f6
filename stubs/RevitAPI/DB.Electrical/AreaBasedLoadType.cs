// Stand-in for the Revit API: an area-based load type (a project setting kept as an element).
namespace Autodesk.Revit.DB.Electrical
{
    public class AreaBasedLoadType : Element
    {
        protected AreaBasedLoadType()
        {
        }
    }
}
