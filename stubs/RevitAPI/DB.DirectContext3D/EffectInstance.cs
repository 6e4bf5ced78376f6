// Stand-in for the Revit API: how a buffer's vertices are shaded.
using System;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public class EffectInstance : IDisposable
    {
        private bool disposed;

        public EffectInstance(VertexFormatBits vertexFormatBits)
        {
            VertexFormatBits = vertexFormatBits;
        }

        internal VertexFormatBits VertexFormatBits { get; }

        public bool IsValid() => !disposed;

        public void Dispose() => disposed = true;
    }
}
