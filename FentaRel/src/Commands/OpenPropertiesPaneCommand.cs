using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.UI;

namespace FentaRel.Commands
{
    /// <summary>
    /// Brings the FentaRel Properties dockable forward.
    /// Idempotent: Show() on an already-visible pane is a no-op.
    ///
    /// This command just retrieves the existing DockablePane via
    /// UIApplication.GetDockablePane and shows it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OpenPropertiesPaneCommand : IExternalCommand
    {
        /// <summary>
        /// Failed messages are never null, so Revit always gets a string.
        /// </summary>
        public Result Execute(ExternalCommandData commandData,
                              ref string message,
                              ElementSet elements)
        {
            var result = RunInteractive(commandData.Application, out var error);
            if (result == Result.Failed) message = error ?? "";
            return result;
        }

        /// <summary>Parameterless entry for the MCP/test path.</summary>
        public static Result RunInteractive(UIApplication uiapp, out string error)
        {
            error = null;
            try
            {
                // GetDockablePane throws if the pane id was never registered; that is reported as
                // Failed with the exception text.
                var dockablePane = uiapp.GetDockablePane(FentaRelPropertiesPane.PaneId);
                dockablePane?.Show();
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                return Result.Failed;
            }
        }
    }
}
