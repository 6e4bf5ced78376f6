// Stand-in for the Revit API: whether a fabrication part can be fabricated as it stands.
namespace Autodesk.Revit.DB.Fabrication
{
    public enum ValidationStatus
    {
        Valid,
        Invalid,
        NoMaterial,
        InvalidDimensions
    }
}
