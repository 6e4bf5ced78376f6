// Stand-in for the Revit API: a duct system type (supply air, return air, ...).
namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystemType : MEPSystemType
    {
        protected MechanicalSystemType()
        {
        }
    }
}
