// Stand-in for the Revit API: fields left out when fabrication parts are compared for sameness.
namespace Autodesk.Revit.DB.Fabrication
{
    public enum FabricationPartCompareType
    {
        ItemNumber,
        Orientation
    }
}
