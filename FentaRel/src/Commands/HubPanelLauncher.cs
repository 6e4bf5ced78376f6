using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// Opens one section of the FentaRel web UI in its own panel window, bound to the hub's
    /// Route, as the ribbon entries for hub-hosted tools do.
    /// </summary>
    internal static class HubPanelLauncher
    {
        public static Result Open(UIApplication uiapp, string section, ref string message, string initialTool = null)
        {
            try
            {
                if (!BetaAccessGate.EnsureToolbarAccess(uiapp)) return Result.Succeeded;

                var pane = FentaRelPane.Instance;
                // The route resolves the active document on each message, so the panel follows
                // whichever model is active when an action arrives.
                pane.Bind(uiapp, (UIApplication app, string action, JObject payload) =>
                    FentaRelHubCommand.Route(app?.ActiveUIDocument?.Document, app?.ActiveUIDocument, action, payload),
                    "/" + section);
                if (!pane.OpenPanel(section, uiapp.MainWindowHandle, initialTool))
                {
                    message = "The FentaRel panel could not open. Reopen the FentaRel Hub and try again.";
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
