// Stand-in for the Revit API: Wire.
namespace Autodesk.Revit.DB.Electrical
{
    public class Wire : Element
    {
        protected Wire()
        {
        }
    }
}
