using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FentaRel.Services.Clash;

/// <summary>The per-item geometry file a Navis export turns into, so Revit can test geometry it has never
/// flattened itself. The triangles are the exporter's tessellation unchanged: welding, snapping or
/// decimating the verts would change the collision mesh, during a step that is not allowed to change what
/// is being tested.
///
/// Coordinates are kept exactly as Navis exports them and the unit scale is recorded beside them. The
/// reader hands over raw geometry; the frame and the unit conversion happen in the check itself.
/// </summary>
public static class FfClashFile
{
    public const string Magic = "FFCLASH1";

    /// <summary>The current schema version. All integers little-endian and all strings UTF-8 with a
    /// length prefix. Version 2 adds <see cref="Item.ExportCoordinates"/> after the instance GUID; version 1
    /// has no such field.</summary>
    public const int Version = 2;

    /// <summary>The oldest version this build still reads.</summary>
    public const int MinVersion = 1;
    public const string Extension = ".ffclash";

    public static Header ReadHeader(string path) { using (var r = Open(path)) return ReadHeader(r); }

    public static Document Read(string path)
    {
        using (var r = Open(path))
        {
            var doc = new Document { Header = ReadHeader(r) };
            int ver = doc.Header.FileVersion;
            for (int i = 0; i < doc.Header.ItemCount; i++)
            {
                var it = new Item
                {
                    Key = r.ReadString(), Path = r.ReadString(),
                    TradeFile = r.ReadString(), SourceFile = r.ReadString(),
                    Category = r.ReadString(), Name = r.ReadString(),
                    RevitElementId = r.ReadInt64(), RevitNearestId = r.ReadInt64(),
                    RevitUniqueId = r.ReadString(), InstanceGuid = r.ReadString(),
                };
                // Version 1 records go straight from the instance GUID to the bounds, so this
                // string must be read only for version 2 or later, or every later field shifts.
                if (ver >= 2) it.ExportCoordinates = r.ReadString();   // exporter's NWCOORDINATESETTINGS value
                else it.ExportCoordinates = "";                         // v1: unrecorded
                it.MinX = r.ReadSingle(); it.MinY = r.ReadSingle(); it.MinZ = r.ReadSingle();
                it.MaxX = r.ReadSingle(); it.MaxY = r.ReadSingle(); it.MaxZ = r.ReadSingle();
                int vn = r.ReadInt32();
                // Counts are checked before allocating, so a negative or ragged count fails with
                // the item index instead of a huge array or misaligned reads.
                if (vn < 0 || vn % 3 != 0) throw new InvalidDataException(path + ": item " + i + " vertex count " + vn + " is invalid");
                var v = new float[vn]; for (int k = 0; k < vn; k++) v[k] = r.ReadSingle();
                int ixn = r.ReadInt32();
                if (ixn < 0 || ixn % 3 != 0) throw new InvalidDataException(path + ": item " + i + " index count " + ixn + " is invalid");
                var ix = new int[ixn]; for (int k = 0; k < ixn; k++) ix[k] = r.ReadInt32();
                it.Vertices = v; it.Indices = ix;
                doc.Items.Add(it);
            }
            return doc;
        }
    }

    /// <summary>
    /// Opens the file for reading with a 64 KB buffer, since the triangle data is the overwhelming
    /// majority of the file and is read value by value.
    /// </summary>
    private static BinaryReader Open(string path)
    {
        // The buffer is 64 KB (1 << 16) because the triangle data is read one value at a time.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        return new BinaryReader(fs, Encoding.UTF8);
    }

    private static Header ReadHeader(BinaryReader r)
    {
        // Exactly 8 bytes, the length of Magic; a short file yields a shorter string and fails the
        // comparison.
        var magic = Encoding.ASCII.GetString(r.ReadBytes(8));
        if (magic != Magic) throw new InvalidDataException("not an .ffclash file (magic '" + magic + "')");
        int ver = r.ReadInt32();
        // Files newer than this build are refused, because an unknown record layout cannot be
        // skipped.
        if (ver < MinVersion || ver > Version)
            throw new InvalidDataException("unsupported .ffclash version " + ver + " (this build reads " + MinVersion + ".." + Version + ")");
        var h = new Header
        {
            FileVersion = ver,
            SourcePath = r.ReadString(), SourceSha256 = r.ReadString(),
            SourceUnits = r.ReadString(), UnitsToFeet = r.ReadDouble(),
            Exporter = r.ReadString(), ExportedUtc = new DateTime(r.ReadInt64(), System.DateTimeKind.Utc),
            ItemCount = r.ReadInt32(),
        };
        // A negative count would make the item loop run zero times silently, so it is rejected
        // outright.
        if (h.ItemCount < 0) throw new InvalidDataException("negative item count");
        return h;
    }

    public sealed class Header
    {
        /// <summary>File schema version. Defaults to the current <see cref="Version"/> so a Header built in
        /// code describes a current-version file; the reader sets it from the bytes.</summary>
        public int FileVersion = Version;
        public string SourcePath = "";
        public string SourceSha256 = "";
        public string SourceUnits = "";
        /// <summary>The factor that turns one source unit into feet: inches 1/12, feet 1, mm 1/304.8. Kept so
        /// the conversion is stated in the file rather than assumed.</summary>
        public double UnitsToFeet = 1;
        public string Exporter = "";
        public DateTime ExportedUtc;
        public int ItemCount;
    }

    /// <summary>One mapped Navis item: where it sits and the triangles that make it up.</summary>
    public sealed class Item
    {
        /// <summary>The key the detector assigned to this item. <see cref="Path"/> is not unique, so this is
        /// what lets a result be attributed to the right shell.</summary>
        public string Key = "";
        /// <summary>The model selection path of the item.</summary>
        public string Path = "";
        public string TradeFile = "";
        public string SourceFile = "";
        public string Category = "";
        public string Name = "";
        /// <summary>
        /// -1 stands for no matched Revit element.
        /// </summary>
        public long RevitElementId = -1, RevitNearestId = -1;
        public string RevitUniqueId = "";
        public string InstanceGuid = "";
        /// <summary>The export's NWCOORDINATESETTINGS value, or empty when unrecorded (version 1 files).
        /// Empty is never a reason to assume a frame.</summary>
        public string ExportCoordinates = "";
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        /// <summary>Flat XYZ in the source's units, untransformed.</summary>
        public float[] Vertices = System.Array.Empty<float>();
        /// <summary>Triangle list, 3 indices per triangle, into <see cref="Vertices"/>.</summary>
        public int[] Indices = System.Array.Empty<int>();

        public int TriangleCount { get { return Indices.Length / 3; } }
        /// <summary>The item Name, or the trailing segment of <see cref="Path"/> when the name is empty.</summary>
        public string DisplayName { get { return !string.IsNullOrEmpty(Name) ? Name : LeafOf(Path); } }
        private static string LeafOf(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            // Path segments are joined by " > "; for example "Level 1 > Walls > Wall A" gives
            // "Wall A".
            int sep = p.LastIndexOf(" > ", StringComparison.Ordinal);
            return sep < 0 ? p : p.Substring(sep + 3);
        }
    }

    public sealed class Document
    {
        public Header Header = new Header();
        public List<Item> Items = new List<Item>();
    }

    /// <summary>Writes a file. The item count is backfilled on Dispose so the exporter can stream items
    /// without holding a whole survey in memory.</summary>
    public sealed class Writer : IDisposable
    {
        private readonly BinaryWriter _w;
        private readonly long _countPos;
        private readonly int _version;
        private int _count;

        /// <summary>Writes the CURRENT schema version. Use the (path, h, version) overload only to
        /// reproduce an older file.</summary>
        public Writer(string path, Header h) : this(path, h, Version) { }

        /// <param name="version">V2 is current; V1 omits <see cref="Item.ExportCoordinates"/>.</param>
        public Writer(string path, Header h, int version)
        {
            // Only versions the reader accepts can be written, so every file written here reads
            // back.
            if (version < MinVersion || version > Version)
                throw new ArgumentOutOfRangeException(nameof(version));
            _version = version;
            var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            _w = new BinaryWriter(fs, Encoding.UTF8);
            _w.Write(Encoding.ASCII.GetBytes(Magic));
            _w.Write(version);
            // Nulls are written as empty strings because BinaryWriter cannot write a null string
            // and the reader expects a length-prefixed string in every slot.
            _w.Write(h.SourcePath ?? ""); _w.Write(h.SourceSha256 ?? "");
            _w.Write(h.SourceUnits ?? ""); _w.Write(h.UnitsToFeet);
            _w.Write(h.Exporter ?? ""); _w.Write(h.ExportedUtc.Ticks);
            // The position of the item-count placeholder is kept so Dispose can overwrite the zero
            // with the real count.
            _countPos = fs.Position;
            _w.Write(0);
        }

        public void Write(Item it)
        {
            if (it == null) throw new ArgumentNullException(nameof(it));
            // The same multiple-of-3 rule the reader enforces, so a bad item fails here and not on
            // read.
            if (it.Vertices.Length % 3 != 0) throw new ArgumentException("vertex array length must be a multiple of 3");
            if (it.Indices.Length % 3 != 0) throw new ArgumentException("index array length must be a multiple of 3");
            _w.Write(it.Key ?? ""); _w.Write(it.Path ?? "");
            _w.Write(it.TradeFile ?? ""); _w.Write(it.SourceFile ?? "");
            _w.Write(it.Category ?? ""); _w.Write(it.Name ?? "");
            _w.Write(it.RevitElementId); _w.Write(it.RevitNearestId);
            _w.Write(it.RevitUniqueId ?? ""); _w.Write(it.InstanceGuid ?? "");
            // This must mirror the reader's version check exactly, or the file is misaligned from
            // this field on.
            if (_version >= 2) _w.Write(it.ExportCoordinates ?? "");   // v2-only; V1's record layout omits it
            _w.Write(it.MinX); _w.Write(it.MinY); _w.Write(it.MinZ);
            _w.Write(it.MaxX); _w.Write(it.MaxY); _w.Write(it.MaxZ);
            _w.Write(it.Vertices.Length);
            foreach (var c in it.Vertices) _w.Write(c);
            _w.Write(it.Indices.Length);
            foreach (var ix in it.Indices) _w.Write(ix);
            _count++;
        }

        public int Count { get { return _count; } }

        public void Dispose()
        {
            // Items stream in one pass, so the count goes back in afterwards rather than forcing the
            // whole survey into memory to learn how big it was.
            var fs = (FileStream)_w.BaseStream;
            // Flush first so the stream position counts every buffered item before seeking back.
            _w.Flush();
            long end = fs.Position;
            fs.Position = _countPos;
            _w.Write(_count);
            _w.Flush();
            // The position is restored to the end so the count patch does not leave the stream in
            // the middle of the file.
            fs.Position = end;
            _w.Dispose();
        }
    }
}
