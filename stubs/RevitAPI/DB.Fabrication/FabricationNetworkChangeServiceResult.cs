// Stand-in for the Revit API: how a change of service went.
namespace Autodesk.Revit.DB.Fabrication
{
    public enum FabricationNetworkChangeServiceResult
    {
        Success,
        PartialSuccess,
        Failure
    }
}
