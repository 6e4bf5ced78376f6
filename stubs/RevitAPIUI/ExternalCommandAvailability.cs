// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): the class a ribbon button names to say whether its command can run now.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }
}
