// Stand-in for the Revit API: AreaBasedLoadType.
namespace Autodesk.Revit.DB.Electrical
{
    public class AreaBasedLoadType : Element
    {
        protected AreaBasedLoadType()
        {
        }
    }
}
