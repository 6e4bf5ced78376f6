// Stand-in for the Revit API: whether a wall bears load.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralWallUsage
    {
        NonBearing,
        Bearing
    }
}
