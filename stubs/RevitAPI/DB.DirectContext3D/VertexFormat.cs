// Stand-in for the Revit API: the layout of the vertices in a buffer.
using System;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public class VertexFormat : IDisposable
    {
        private bool disposed;

        public VertexFormat(VertexFormatBits vertexFormatBits)
        {
            VertexFormatBits = vertexFormatBits;
        }

        internal VertexFormatBits VertexFormatBits { get; }

        public bool IsValid() => !disposed;

        public void Dispose() => disposed = true;
    }
}
