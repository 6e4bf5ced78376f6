// Stand-in for the Revit API: how a datum plane relates to the model.
namespace Autodesk.Revit.DB.Structure
{
    public enum ModelPlaneKind
    {
        Coplanar
    }
}
