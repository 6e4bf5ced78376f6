using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;

namespace FentaRel.Commands
{
    /// <summary>
    /// Ribbon availability for every command but the hub and MCP status: the buttons are greyed
    /// out once the beta build has expired.
    /// </summary>
    public class BetaCommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return !AppRuntimeService.IsBetaBuildExpired();
        }
    }
}
