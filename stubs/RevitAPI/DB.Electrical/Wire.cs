// Stand-in for the Revit API: a wire drawn between electrical devices.
namespace Autodesk.Revit.DB.Electrical
{
    public class Wire : Element
    {
        protected Wire()
        {
        }
    }
}
