/*
 * Color-codes the active Revit view by fabrication service. The command first checks for an active
 * document and a view that allows graphic overrides, then gathers the model's fabrication
 * services. It loads the saved colors into a modal dialog owned by the Revit main window. After
 * the dialog returns OK, it applies the chosen colors in one transaction and only then stores the
 * map. Any exception becomes a Failed result carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Services;
using FentaRel.UI;
using Color = System.Drawing.Color;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using View = Autodesk.Revit.DB.View;

namespace FentaRel.Commands;

/// <summary>
/// "Project Setup..." — color-code the active view by fabrication service, using colors picked
/// in the Project Setup dialog and remembered per model.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ProjectSetupCommand : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		try
		{
			Document doc = commandData.Application.ActiveUIDocument?.Document;
			if (doc == null)
			{
				TaskDialog.Show("Project Setup", "No active document.");
				return Result.Cancelled;
			}

			View view = doc.ActiveView;
			// A null view, a view template, or a view that refuses overrides is rejected here,
			// before any dialog opens or any transaction starts.
			if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed())
			{
				TaskDialog.Show("Project Setup", "The active view doesn't allow graphic overrides.\n\nOpen a plan / 3D / section view (not a schedule, sheet, or view template) and try again.");
				return Result.Cancelled;
			}

			// All fabrication services in this model.
			ConnectorDefaultService service = new(doc);
			IList<(int Value, FabricationService Service)> allServices = service.GetAllServices();
			if (allServices == null || allServices.Count == 0)
			{
				TaskDialog.Show("Project Setup", "No fabrication parts found in this model, so there are no fabrication services to color.");
				return Result.Cancelled;
			}

			// Saved map first, so earlier choices are restored in the dialog.
			IDictionary<int, Color> initial = ServiceColorStore.Load(doc);

			using ProjectSetupForm form = new(allServices, initial);
			RevitWindowHandle owner = new(commandData.Application.MainWindowHandle);
			// Any result other than OK, including closing the dialog, cancels before a transaction
			// starts, so neither the model nor the stored colors change.
			if (form.ShowDialog(owner) != DialogResult.OK)
			{
				return Result.Cancelled;
			}

			IReadOnlyDictionary<int, Color> colorMap = form.ColorMap;

			// Applying every override inside one transaction makes the whole recolor a single
			// undoable step.
			using (Transaction txn = new(doc, "FentaRel — Color-code by Fabrication Service"))
			{
				txn.Start();
				ServiceColorApplier.Apply(doc, view, allServices, colorMap, form.AssignMaterials);
				txn.Commit();
			}

			// Persist only after the apply succeeded.
			ServiceColorStore.Save(doc, colorMap);

			return Result.Succeeded;
		}
		catch (Exception exception)
		{
			// Revit shows this message to the user when the command returns Failed.
			message = exception.Message;
			return Result.Failed;
		}
	}
}
