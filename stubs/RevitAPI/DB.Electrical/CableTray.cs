// Stand-in for the Revit API: a straight cable tray.
namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve
    {
        protected CableTray()
        {
        }
    }
}
