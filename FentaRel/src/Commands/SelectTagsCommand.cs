using System.Linq;
using FentaRel.Helpers;
using FentaRel.Services;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FentaRel.Commands;

/// <summary>Selects every tag visible in the active view.</summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SelectTagsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        View view = uiDoc.ActiveView;

        string reason = FabTagPlacementService.ViewRejectReason(view);
        if (!string.IsNullOrEmpty(reason))
        {
            TaskDialog.Show("Select Tags", reason);
            return Result.Cancelled;
        }

        var tags = ElementHelper.GetTagsInView(uiDoc.Document, view).Select(t => t.Id).ToList();
        uiDoc.Selection.SetElementIds(tags);
        TaskDialog.Show("Select Tags", $"Selected {tags.Count} tag(s) in this view.");
        return Result.Succeeded;
    }
}
