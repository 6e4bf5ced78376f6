/*
 * Collects the insulation element ids tied to a pipe or duct host, for use in change tracking. For
 * insulated fabrication pipework, the part's dependent elements are filtered to the fabrication
 * insulation category and then checked one by one; for Pipe and Duct, the ids come from
 * InsulationLiningBase.GetInsulationIds. A null host, an uninsulated part or any other element
 * type gives an empty collection. Every non-empty result passes through Ordered, so the same host
 * yields the same list order on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;

namespace FentaRel.Services.Hangers
{
    internal static class HangerInsulationDependencies
    {
        internal static ICollection<ElementId> ForTracking(Element host)
        {
            if (host == null) return Array.Empty<ElementId>();
            if (host is FabricationPart part)
            {
                if (part.Category?.Id.Value != (long)BuiltInCategory.OST_FabricationPipework
                    || !part.HasInsulation)
                    return Array.Empty<ElementId>();
                Document doc = part.Document;
                List<ElementId> result = new();
                foreach (ElementId id in part.GetDependentElements(
                    new ElementCategoryFilter(BuiltInCategory.OST_FabricationPipeworkInsulation)) ?? Array.Empty<ElementId>())
                {
                    // Null, invalid and non-positive ids are skipped before looking anything up.
                    if (id == null || id.Value <= 0) continue;
                    Element candidate = doc.GetElement(id);
                    // Keeps only elements whose runtime class is exactly Element and rejects
                    // derived classes; a null candidate is skipped too, because null?.GetType() is
                    // null.
                    if (candidate?.GetType() != typeof(Element)) continue; // exact class
                    // The category, owning document and id are checked again on the resolved
                    // element, not trusted from the filter alone.
                    if (candidate.Category?.Id.Value == (long)BuiltInCategory.OST_FabricationPipeworkInsulation
                        && doc.Equals(candidate.Document) && candidate.Id.Value == id.Value)
                        result.Add(candidate.Id);
                }
                return Ordered(result);
            }
            if (host is Pipe || host is Duct)
                return Ordered(InsulationLiningBase.GetInsulationIds(host.Document, host.Id));
            return Array.Empty<ElementId>();
        }

        /// <summary>
        /// Drops null and non-positive ids, keeps one id per value and sorts them ascending, so 7,
        /// 3, 7, -1 becomes 3, 7.
        /// </summary>
        private static ICollection<ElementId> Ordered(IEnumerable<ElementId> ids)
        {
            return (ids ?? Enumerable.Empty<ElementId>())
                .Where(id => id != null && id.Value > 0)
                .GroupBy(id => id.Value)
                .OrderBy(group => group.Key)
                .Select(group => group.First())
                .ToList();
        }
    }
}
