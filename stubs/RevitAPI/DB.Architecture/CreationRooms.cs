// Stand-in for the Revit API: places a room on a level at a plan point. No walls are traced, so its extent is
// the one the model file gives it, if any.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public Room NewRoom(Level level, UV point)
        {
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The level is null.");
            var room = _document.NewElement<Room>(BuiltInCategory.OST_Rooms, "Room");
            room.LevelId = level.Id;
            room.Location = new LocationPoint { Owner = room, Point = new XYZ(point.U, point.V, level.Elevation) };
            return room;
        }
    }
}
