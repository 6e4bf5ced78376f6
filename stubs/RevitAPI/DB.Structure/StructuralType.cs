// Stand-in for the Revit API: the structural role a family instance is placed with.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
        Beam,
        Column,
        Footing
    }
}
