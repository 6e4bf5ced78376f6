// Stand-in for the Revit API: PanelScheduleTemplate.
namespace Autodesk.Revit.DB.Electrical
{
    public class PanelScheduleTemplate : Element
    {
        protected PanelScheduleTemplate()
        {
        }
    }
}
