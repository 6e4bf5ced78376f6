/*
 * Opens the Project Setup page in the shared dockable pane. It binds the pane to the current
 * application, then opens the panel with the Revit main window as owner.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using FentaRel.UI;

namespace FentaRel.Commands;

/// <summary>
/// Opens the Project Setup panel in the dockable FentaRel pane instead of the modal WinForms dialog.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ProjectSetupHubCommand : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		try
		{
			UIApplication uiApplication = commandData.Application;
			FentaRelPane pane = FentaRelPane.Instance;

			// The callback looks up the active document each time a message arrives, so it follows
			// whichever document is active then. A null app gives a null document and a null UI
			// document.
			pane.Bind(uiApplication, (UIApplication app, string action, JObject payload) =>
			{
				Document document = app != null ? app.ActiveUIDocument?.Document : null;
				UIDocument uiDocument = app != null ? app.ActiveUIDocument : null;
				return FentaRelHubCommand.Route(document, uiDocument, action, payload);
			}, "/project-setup");

			IntPtr owner = uiApplication.MainWindowHandle;
			pane.OpenPanel("project-setup", owner);

			return Result.Succeeded;
		}
		catch (Exception exception)
		{
			message = exception.Message;
			return Result.Failed;
		}
	}
}
