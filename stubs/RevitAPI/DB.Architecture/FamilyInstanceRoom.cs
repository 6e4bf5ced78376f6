// Stand-in for the Revit API: the room a family instance stands in.
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        public Room Room => Location is LocationPoint point
            ? Document.ElementsById.Values.OfType<Room>().FirstOrDefault(room => room.IsPointInRoom(point.Point))
            : null;
    }
}
