using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Helpers;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FentaRel.Commands;

/// <summary>
/// Lists every instance and type parameter of a picked family instance (name, storage type,
/// current value) in a dialog and on the clipboard, so the rack writers' parameter names can be
/// found. Changes nothing.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class InspectRackFamilyCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        Document doc = uiDoc.Document;

        try
        {
            Reference picked;
            try { picked = uiDoc.Selection.PickObject(ObjectType.Element, "Pick a placed rack family instance"); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            if (doc.GetElement(picked) is not FamilyInstance instance)
            {
                TaskDialog.Show("Inspect Rack", "That is not a placed family instance.");
                return Result.Cancelled;
            }

            var lines = new List<string> { $"{instance.Symbol?.FamilyName} : {instance.Symbol?.Name} (id {instance.Id})", "", "Instance parameters:" };
            lines.AddRange(Describe(instance));
            lines.Add("");
            lines.Add("Type parameters:");
            lines.AddRange(Describe(instance.Symbol));
            string text = string.Join("\n", lines);

            System.Windows.Forms.Clipboard.SetText(text);
            TaskDialog.Show("Inspect Rack", text);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    private static IEnumerable<string> Describe(Element element) =>
        element == null ? Enumerable.Empty<string>() : element.Parameters.Cast<Parameter>()
            .Where(p => p.Definition != null)
            .OrderBy(p => p.Definition.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => $"  {p.Definition.Name} [{p.StorageType}] = {ParameterValueParser.Display(p)}");
}
