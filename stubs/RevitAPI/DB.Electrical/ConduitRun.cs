// Stand-in for the Revit API: ConduitRun.
namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitRun : Element
    {
        protected ConduitRun()
        {
        }
    }
}
