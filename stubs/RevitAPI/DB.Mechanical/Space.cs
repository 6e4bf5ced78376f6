// Stand-in for the Revit API: an MEP space; its extent is its bounding box.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        protected Space()
        {
        }

        public GeometryElement ClosedShell => get_Geometry(new Options());

        internal bool IsPointInSpace(XYZ point)
        {
            var box = get_BoundingBox(null);
            return box != null
                && point.X >= box.Min.X && point.Y >= box.Min.Y && point.Z >= box.Min.Z
                && point.X <= box.Max.X && point.Y <= box.Max.Y && point.Z <= box.Max.Z;
        }
    }
}
