using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class ElectricalImportService
    {
        /// <summary>
        /// The level most electrical and lighting fixtures and devices stand on; null when none
        /// has a level.
        /// </summary>
        private ElementId MostCommonFixtureLevel()
        {
            var cats = new[]
            {
                BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_DataDevices,
            };
            return new FilteredElementCollector(_doc).WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(cats))
                .Select(e => e.LevelId)
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .GroupBy(id => id.Value)
                .OrderByDescending(g => g.Count())
                .Select(g => g.First())
                .FirstOrDefault();
        }
    }
}
