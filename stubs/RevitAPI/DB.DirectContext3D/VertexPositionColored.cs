// Stand-in for the Revit API: a vertex with a colour, and the stream that writes such vertices into a mapped buffer.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color)
        {
            Position = position;
            Color = color;
        }

        internal XYZ Position { get; }
        internal ColorWithTransparency Color { get; }

        // three floats of position and one of packed colour
        public static int GetSizeInFloats() => 4;
    }

    public class VertexStreamPositionColored
    {
        private readonly VertexBuffer buffer;

        internal VertexStreamPositionColored(VertexBuffer buffer)
        {
            this.buffer = buffer;
        }

        public void AddVertex(VertexPositionColored vertex)
        {
            if (buffer.FloatsWritten + VertexPositionColored.GetSizeInFloats() > buffer.SizeInFloats)
                throw new Exceptions.InvalidOperationException("The vertex buffer is full.");
            buffer.Vertices.Add(vertex);
            buffer.FloatsWritten += VertexPositionColored.GetSizeInFloats();
        }
    }

    public partial class VertexBuffer
    {
        internal List<VertexPositionColored> Vertices { get; } = new List<VertexPositionColored>();

        public VertexStreamPositionColored GetVertexStreamPositionColored()
        {
            if (!IsMapped)
                throw new Exceptions.InvalidOperationException("The buffer is not mapped.");
            return new VertexStreamPositionColored(this);
        }
    }
}
