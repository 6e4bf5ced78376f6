/*
 * Configures what the assembly sheet service generates. One method maps a JSON options object onto
 * a view's detail level, display style and category visibility. The other picks the schedule field
 * for part descriptions by counting how many members actually fill each candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.AssemblySheets;

internal static partial class AssemblySheetService
{
    /// <summary>
    /// Applies a generated view's resolved drawing options: detail level, display style, and the
    /// insulation, lining and hanger categories shown or hidden. A category the view cannot hide
    /// is reported as a warning.
    /// </summary>
    private static void ApplyGeneratedViewOptions(Document doc, View view, AssemblyInstance assembly, JObject viewOptions, PageResult page)
    {
        // An absent or unrecognized detailLevel falls back to Fine, because the string cast gives
        // null when the key is missing.
        view.DetailLevel = (string)viewOptions["detailLevel"] switch
        {
            "coarse" => ViewDetailLevel.Coarse,
            "medium" => ViewDetailLevel.Medium,
            _ => ViewDetailLevel.Fine
        };
        // Likewise, anything other than wireframe or shaded, including a missing key, gives
        // hidden-line (HLR) display.
        view.DisplayStyle = (string)viewOptions["displayStyle"] switch
        {
            "wireframe" => DisplayStyle.Wireframe,
            "shaded" => DisplayStyle.Shading,
            _ => DisplayStyle.HLR
        };
        var categories = new Dictionary<string, BuiltInCategory[]>
        {
            ["showInsulation"] = new[] { BuiltInCategory.OST_PipeInsulations, BuiltInCategory.OST_DuctInsulations,
                BuiltInCategory.OST_FabricationPipeworkInsulation, BuiltInCategory.OST_FabricationDuctworkInsulation },
            ["showLining"] = new[] { BuiltInCategory.OST_DuctLinings, BuiltInCategory.OST_FabricationDuctworkLining },
            ["showHangers"] = new[] { BuiltInCategory.OST_FabricationHangers }
        };
        foreach (var flag in categories)
        {
            // A missing or null flag counts as true, so the categories are shown unless the
            // options set the flag to false.
            bool hide = !((bool?)viewOptions[flag.Key] ?? true);
            foreach (BuiltInCategory category in flag.Value)
            {
                var id = new ElementId(category);
                // Categories that can be hidden follow the flag either way. A category that cannot
                // be hidden is reported only when the flag asks to hide it; asking to show it
                // reports nothing.
                if (view.CanCategoryBeHidden(id)) view.SetCategoryHidden(id, hide);
                else if (hide) page.Warnings.Add("Revit cannot hide " + category + " in the generated " + view.Name + " view.");
            }
        }
    }

    /// <summary>
    /// The parts schedule's description field: Family and Type, or Description, whichever more
    /// members fill; null when the schedule exposes neither.
    /// </summary>
    private static SchedulableField SelectScheduleDescription(Document doc, IList<Element> members, IList<SchedulableField> available)
    {
        // Candidates are ranked by how many members give a non-empty value. OrderByDescending is
        // stable, so on a tie (zero for both included) Family and Type wins over Description.
        return new[] { BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, BuiltInParameter.ALL_MODEL_DESCRIPTION }
            .Select(parameter => new { Parameter = parameter, Field = FindScheduleField(available, parameter) })
            .Where(candidate => candidate.Field is not null)
            .OrderByDescending(candidate => members.Count(member =>
            {
                // A type-level field is read from each member's element type and an instance field
                // from the member itself. A member whose type does not resolve counts as unfilled.
                Element owner = candidate.Field.FieldType == ScheduleFieldType.ElementType
                    ? doc.GetElement(member.GetTypeId()) : member;
                Parameter parameter = owner?.get_Parameter(candidate.Parameter);
                return parameter != null && parameter.HasValue
                    && (parameter.StorageType != StorageType.String || !string.IsNullOrWhiteSpace(parameter.AsString()));
            }))
            .Select(candidate => candidate.Field)
            .FirstOrDefault();
    }
}
