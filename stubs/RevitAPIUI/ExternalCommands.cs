// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): command and application entry points.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>
    /// Revit's ExternalCommandData also carries JournalData and View. This stub holds only
    /// Application.
    /// </summary>
    public class ExternalCommandData
    {
        public UIApplication Application { get; internal set; }
    }
}
