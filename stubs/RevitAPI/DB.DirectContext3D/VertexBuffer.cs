// Stand-in for the Revit API: a buffer of vertex data, written while mapped.
using System;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public partial class VertexBuffer : IDisposable
    {
        private bool disposed;

        public VertexBuffer(int sizeInFloats)
        {
            SizeInFloats = sizeInFloats;
        }

        internal int SizeInFloats { get; }
        internal int FloatsWritten { get; set; }
        internal bool IsMapped { get; private set; }

        public bool IsValid() => !disposed;

        public void Map(int sizeInFloats)
        {
            if (sizeInFloats > SizeInFloats)
                throw new Exceptions.ArgumentException("The mapped size is larger than the buffer.");
            IsMapped = true;
            FloatsWritten = 0;
            Vertices.Clear();
        }

        public void Unmap() => IsMapped = false;

        /// <summary>
        /// Dispose only sets a flag here, whereas Revit throws on later use.
        /// </summary>
        public void Dispose() => disposed = true;
    }
}
