using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace FentaRel.Services
{
    public partial class ServingResolver
    {
        /// <summary>
        /// Elements of the hinted category (every equipment and fixture category without a hint)
        /// standing in any room with this number, in the active model or a loaded link.
        /// </summary>
        private List<Element> FindFixturesInRoom(string roomNumber, BuiltInCategory? hint)
        {
            var found = new List<Element>();
            if (string.IsNullOrWhiteSpace(roomNumber)) return found;
            EnsureRoomCache();
            EnsureLinkedRoomCache();
            if (!_roomsByNumber.TryGetValue(roomNumber.Trim().ToUpperInvariant(), out var rooms)) return found;
            if (_byCategoryByRoom == null) _byCategoryByRoom = new Dictionary<BuiltInCategory, Dictionary<long, List<Element>>>();
            var categories = hint.HasValue
                ? new[] { hint.Value }
                : EquipmentCategories.Concat(new[] { BuiltInCategory.OST_LightingFixtures }).ToArray();
            foreach (var bic in categories)
            {
                if (!_byCategoryByRoom.TryGetValue(bic, out var byRoom))
                    _byCategoryByRoom[bic] = byRoom = new Dictionary<long, List<Element>>();
                foreach (var room in rooms)
                {
                    if (!byRoom.TryGetValue(room.Id.Value, out var inRoom))
                        byRoom[room.Id.Value] = inRoom = ElementsInRoom(bic, room);
                    found.AddRange(inRoom);
                }
            }
            return found;
        }

        // Elements of one category of the active model whose location lies in the room; a room of
        // a linked model is tested with the point taken into the link's coordinates.
        private List<Element> ElementsInRoom(BuiltInCategory bic, Room room)
        {
            var inRoom = new List<Element>();
            Transform toRoom = null;
            if (!room.Document.Equals(_doc))
                _linkInverseByLinkedDoc.TryGetValue(room.Document.PathName ?? "", out toRoom);
            try
            {
                foreach (var e in new FilteredElementCollector(_doc).OfCategory(bic).WhereElementIsNotElementType())
                {
                    XYZ point = (e.Location as LocationPoint)?.Point;
                    if (point == null)
                    {
                        var box = e.get_BoundingBox(null);
                        if (box == null) continue;
                        point = (box.Min + box.Max) * 0.5;
                    }
                    if (toRoom != null) point = toRoom.OfPoint(point);
                    try { if (room.IsPointInRoom(point)) inRoom.Add(e); } catch { }
                }
            }
            catch { /* a category the collector rejects has no elements */ }
            return inRoom;
        }
    }
}
