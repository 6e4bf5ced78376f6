// Stand-in for the Revit API: a server that draws transient graphics into views.
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public interface IDirectContext3DServer : IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool UseInTransparentPass(View view);
        bool CanExecute(View view);
        Outline GetBoundingBox(View view);
        void RenderScene(View view, DisplayStyle displayStyle);
    }
}
