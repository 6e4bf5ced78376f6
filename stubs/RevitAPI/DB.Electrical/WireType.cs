// Stand-in for the Revit API: a wire type.
namespace Autodesk.Revit.DB.Electrical
{
    public class WireType : ElementType
    {
        protected WireType()
        {
        }
    }
}
