// Stand-in for the Revit API: what a vertex holds, and how indices make primitives.
namespace Autodesk.Revit.DB.DirectContext3D
{
    public enum VertexFormatBits
    {
        Position,
        PositionColored
    }

    public enum PrimitiveType
    {
        TriangleList,
        LineList,
        PointList
    }
}
