// Stand-in for the Revit API: a panel schedule view.
namespace Autodesk.Revit.DB.Electrical
{
    public class PanelScheduleView : View
    {
        protected PanelScheduleView()
        {
        }
    }
}
