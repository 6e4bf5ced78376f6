// Stand-in for the Revit API: a panel schedule template; its columns and kind are kept in the model file.
namespace Autodesk.Revit.DB.Electrical
{
    public class PanelScheduleTemplate : Element
    {
        protected PanelScheduleTemplate()
        {
        }

        public bool IsBranchPanelSchedule => (bool?)Data["branchPanel"] ?? false;
    }
}
