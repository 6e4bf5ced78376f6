// Stand-in for the Revit API: the MEP space a family instance stands in.
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        public Space Space => Location is LocationPoint point
            ? Document.ElementsById.Values.OfType<Space>().FirstOrDefault(space => space.IsPointInSpace(point.Point))
            : null;
    }
}
