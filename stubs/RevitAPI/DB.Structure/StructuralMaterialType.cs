// Stand-in for the Revit API: the material class of a structural family instance.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralMaterialType
    {
        Undefined,
        Steel,
        Concrete,
        PrecastConcrete,
        Wood,
        Other
    }
}
