// Stand-in for the Revit API: a buffer of vertex indices, written while mapped.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public class IndexBuffer : IDisposable
    {
        private bool disposed;

        public IndexBuffer(int sizeInShortInts)
        {
            SizeInShortInts = sizeInShortInts;
        }

        internal int SizeInShortInts { get; }
        internal List<int> Indices { get; } = new List<int>();
        internal bool IsMapped { get; private set; }

        public bool IsValid() => !disposed;

        public void Map(int sizeInShortInts)
        {
            if (sizeInShortInts > SizeInShortInts)
                throw new Exceptions.ArgumentException("The mapped size is larger than the buffer.");
            IsMapped = true;
            Indices.Clear();
        }

        public void Unmap() => IsMapped = false;

        public IndexStreamTriangle GetIndexStreamTriangle()
        {
            if (!IsMapped)
                throw new Exceptions.InvalidOperationException("The buffer is not mapped.");
            return new IndexStreamTriangle(this);
        }

        /// <summary>
        /// In this stub, Dispose only sets a flag, so Map and the triangle stream still work
        /// afterwards. Revit throws when a disposed API object is used.
        /// </summary>
        public void Dispose() => disposed = true;
    }

    public class IndexStreamTriangle
    {
        private readonly IndexBuffer buffer;

        internal IndexStreamTriangle(IndexBuffer buffer)
        {
            this.buffer = buffer;
        }

        public void AddTriangle(IndexTriangle triangle)
        {
            if (buffer.Indices.Count + IndexTriangle.GetSizeInShortInts() > buffer.SizeInShortInts)
                throw new Exceptions.InvalidOperationException("The index buffer is full.");
            buffer.Indices.Add(triangle.Index0);
            buffer.Indices.Add(triangle.Index1);
            buffer.Indices.Add(triangle.Index2);
        }
    }

    public class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2)
        {
            Index0 = index0;
            Index1 = index1;
            Index2 = index2;
        }

        internal int Index0 { get; }
        internal int Index1 { get; }
        internal int Index2 { get; }

        public static int GetSizeInShortInts() => 3;
    }
}
