// Stand-in for the Revit API: the room a family instance stands in.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        public Room Room => Location is LocationPoint point ? Document.GetRoomAtPoint(point.Point) : null;
    }
}
