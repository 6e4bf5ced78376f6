// Stand-in for the Revit API: a room; its extent is its bounding box.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        protected Room()
        {
        }

        public bool IsPointInRoom(XYZ point)
        {
            var box = get_BoundingBox(null);
            return box != null && Location != null
                && point.X >= box.Min.X && point.Y >= box.Min.Y && point.Z >= box.Min.Z
                && point.X <= box.Max.X && point.Y <= box.Max.Y && point.Z <= box.Max.Z;
        }
    }
}
