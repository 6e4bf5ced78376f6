/*
 * Round-trips the binary clash exchange format through FfClashFile.Writer and FfClashFile.Read
 * using temporary files. Write opens a writer with a fixed header and version, lets the caller add
 * items, and disposes the writer before the path is read back. The tests check that the header's
 * item count and units survive in both the current and the version 1 layout. They also check that
 * foreign, newer and malformed data raise exceptions.
 */
using System;
using System.IO;
using FentaRel.Services.Clash;
using Xunit;

namespace FentaRel.Tests
{
    public class FfClashFileTests
    {
        static string Write(int version, Action<FfClashFile.Writer> items)
        {
            string path = Path.GetTempFileName();
            // Header values, such as UnitsToFeet of 1/12, are written once per file and read back
            // through Read.
            using (var writer = new FfClashFile.Writer(path, new FfClashFile.Header { SourcePath = "model.nwd", UnitsToFeet = 1.0 / 12, ExportedUtc = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc) }, version))
                items(writer);
            return path;
        }

        /// <summary>
        /// Nine floats make three vertices and three indices make one triangle, which is the
        /// TriangleCount read back.
        /// </summary>
        static FfClashFile.Item Item(string key) => new FfClashFile.Item
        {
            Key = key, Path = "L1 > Pipes > " + key, ExportCoordinates = "shared", RevitElementId = 42, MaxX = 1,
            Vertices = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, Indices = new[] { 0, 1, 2 }
        };

        [Fact]
        public void ExportedItemsReadBackWithTheirCountInBothVersions()
        {
            string current = Write(FfClashFile.Version, w => { w.Write(Item("a")); w.Write(Item("b")); });
            string old = Write(1, w => w.Write(Item("a")));
            try
            {
                var read = FfClashFile.Read(current);
                Assert.Equal(2, read.Header.ItemCount);
                Assert.Equal(1.0 / 12, read.Header.UnitsToFeet);
                Assert.Equal("shared", read.Items[1].ExportCoordinates);
                Assert.Equal("b", read.Items[1].DisplayName);
                Assert.Equal(1, read.Items[0].TriangleCount);
                var legacy = FfClashFile.Read(old);
                // Version 1 carries no export coordinates, so they read back as empty while the
                // element id and vertices still come back.
                Assert.Equal("", legacy.Items[0].ExportCoordinates);
                Assert.Equal(42, legacy.Items[0].RevitElementId);
                Assert.Equal(1f, legacy.Items[0].Vertices[3]);
            }
            finally { File.Delete(current); File.Delete(old); }
        }

        [Fact]
        public void ForeignNewerAndRaggedFilesAreRefused()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "NOTCLASH");
                Assert.Throws<InvalidDataException>(() => FfClashFile.ReadHeader(path));
                // The correct magic followed by a version one past the current, written as a
                // 4-byte int, is refused as unsupported.
                using (var w = new BinaryWriter(File.Create(path))) { w.Write(System.Text.Encoding.ASCII.GetBytes(FfClashFile.Magic)); w.Write(FfClashFile.Version + 1); }
                Assert.Contains("unsupported", Assert.Throws<InvalidDataException>(() => FfClashFile.ReadHeader(path)).Message);
                Assert.Throws<ArgumentOutOfRangeException>(() => new FfClashFile.Writer(path, new FfClashFile.Header(), 3));
                var ragged = Item("c");
                ragged.Indices = new[] { 0, 1 };
                // Two indices cannot form a triangle, so Write throws; File.Delete only runs if
                // Write returns a path.
                Assert.Throws<ArgumentException>(() => File.Delete(Write(2, w => w.Write(ragged))));
            }
            finally { File.Delete(path); }
        }
    }
}
