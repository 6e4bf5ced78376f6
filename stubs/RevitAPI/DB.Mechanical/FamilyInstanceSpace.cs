// Stand-in for the Revit API: the MEP space a family instance stands in.
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        public Space Space => Location is LocationPoint point ? Document.GetSpaceAtPoint(point.Point) : null;
    }
}
