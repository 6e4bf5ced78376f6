/*
 * Counts, for three fixed SHOP_ parameter names, how many fabrication parts in the active view
 * carry the parameter and how many hold a non-blank displayed value, then shows the tallies in one
 * dialog. Parts come from ElementHelper, each parameter is looked up through FFParamCompat.GetFF
 * and its value is read with ParameterValueParser.Display. No transaction is opened.
 */
using System.Collections.Generic;
using System.Linq;
using FentaRel.Helpers;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FentaRel.Commands;

/// <summary>
/// Reports, for each SHOP_* parameter Tag Fab Parts writes, how many fabrication parts in the
/// active view have it bound and how many have a value in it. Changes nothing.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class FabPartsParametersCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        UIDocument uiDoc = commandData.Application.ActiveUIDocument;
        View view = uiDoc.ActiveView;

        // With no active view the list is simply empty, so the no-parts path below handles that
        // case too.
        IList<FabricationPart> parts = view == null
            ? new List<FabricationPart>()
            : ElementHelper.GetFabricationPartsInView(uiDoc.Document, view);
        if (parts.Count == 0)
        {
            TaskDialog.Show("Fab Parts Parameters", "No fabrication parts found in this view.");
            return Result.Cancelled;
        }

        var lines = new List<string> { $"{parts.Count} fabrication part(s) in this view.", "" };
        bool notBound = false;
        foreach (string name in new[] { "SHOP_Service", "SHOP_ItemDesc", "SHOP_ItemID" })
        {
            // The same lookup Tag Fab Parts writes through.
            var found = parts.Select(p => FFParamCompat.GetFF(p, name)).Where(p => p != null).ToList();
            // Only bound parameters are counted here, so a part without the parameter is neither
            // bound nor populated. For example, 10 parts with 7 bound and 5 holding text give
            // "bound on 7 of 10, populated on 5".
            int populated = found.Count(p => !string.IsNullOrWhiteSpace(ParameterValueParser.Display(p)));
            // Set once any of the three names is bound on no part at all, which adds the setup
            // hint after the list. A name bound on only some parts does not set it.
            notBound |= found.Count == 0;
            lines.Add(found.Count == 0
                ? $"{name}: NOT BOUND"
                : $"{name}: bound on {found.Count} of {parts.Count}, populated on {populated}");
        }
        if (notBound)
            lines.Add("\nNOT BOUND: add it as a Project Parameter (Manage > Project Parameters > Add, " +
                "shared parameter, Instance, Fabrication Pipework / Ductwork / Containment / Hangers), " +
                "then run Tag Fab Parts to fill it.");

        TaskDialog.Show("Fab Parts Parameters", string.Join("\n", lines));
        return Result.Succeeded;
    }
}
