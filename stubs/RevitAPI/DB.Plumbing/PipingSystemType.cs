// Stand-in for the Revit API: a piping system type (domestic cold water, sanitary, ...).
namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystemType : MEPSystemType
    {
        protected PipingSystemType()
        {
        }
    }
}
