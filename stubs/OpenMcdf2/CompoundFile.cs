// Stand-in for OpenMcdf version 2's CompoundFile API (the members FentaRel calls); OpenMcdf 3.3.0 does the reading.
using System;
using System.IO;

namespace OpenMcdf
{
    public enum CFSUpdateMode
    {
        ReadOnly
    }

    [Flags]
    public enum CFSConfiguration
    {
        Default = 0,
        LeaveOpen = 1
    }

    /// A compound file opened from a path; its streams are read through OpenMcdf 3.3.0's RootStorage.
    public sealed class CompoundFile : IDisposable
    {
        private readonly global::OpenMcdf.RootStorage _root;

        public CompoundFile(string fileName, CFSUpdateMode updateMode, CFSConfiguration configuration)
        {
            _root = global::OpenMcdf.RootStorage.OpenRead(fileName, StorageModeFlags.None);
            RootStorage = new CFStorage(_root);
        }

        public CFStorage RootStorage { get; }

        public void Dispose()
        {
            _root.Dispose();
        }
    }

    public sealed class CFStorage
    {
        private readonly Storage _storage;

        internal CFStorage(Storage storage)
        {
            _storage = storage;
        }

        /// The named stream of this storage, or null when it has none.
        public CFStream TryGetStream(string streamName)
        {
            return _storage.TryOpenStream(streamName, out var stream) ? new CFStream(stream) : null;
        }
    }

    public sealed class CFStream
    {
        private readonly CfbStream _stream;

        internal CFStream(CfbStream stream)
        {
            _stream = stream;
        }

        /// The whole content of the stream.
        public byte[] GetData()
        {
            using (var copy = new MemoryStream())
            {
                _stream.Position = 0;
                _stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
