// Stand-in for the Revit API: how a design-to-fabrication conversion went.
namespace Autodesk.Revit.DB
{
    public enum DesignToFabricationConverterResult
    {
        Success,
        PartialSuccess,
        Failure
    }
}
