// Stand-in for the Revit API: a conduit run, the element that groups connected conduits.
namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitRun : Element
    {
        protected ConduitRun()
        {
        }
    }
}
