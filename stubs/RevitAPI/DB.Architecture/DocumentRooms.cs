// Stand-in for the Revit API: the room at a point of a document.
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Room GetRoomAtPoint(XYZ point) =>
            ElementsById.Values.OfType<Room>().FirstOrDefault(room => room.IsPointInRoom(point));

        // rooms carry no phase here, so every phase sees the same rooms
        public Room GetRoomAtPoint(XYZ point, Phase phase) => GetRoomAtPoint(point);
    }
}
