using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FentaRel.Services.Clash;

/// <summary>
/// Reads an exporting program's recorded per-file settings out of an NWC, so the coordinate setting is
/// reported as measured rather than assumed.
///
/// <para><b>Format.</b> An NWC is a zlib container (<c>#LcUStream-</c> magic); the settings are stored as
/// printable <c>nwexportrevit_&lt;name&gt;:&lt;value&gt;</c> keys near the front of the data. This is
/// undocumented exporter behaviour.</para>
/// </summary>
public static class NwcExportOptions
{
    public const string CoordinatesKey = "nwexportrevit_coordinates";
    public const string Internal = "internal";
    public const string Shared = "shared";

    /// <summary>How far into the file to look for the first zlib block.</summary>
    private const int HeaderScanBytes = 4096;
    /// <summary>Bounds decompression of pathological input - recorded settings blocks are kilobytes, so 8 MB
    /// is ample headroom and a hard ceiling against zip-bomb-shaped data.</summary>
    private const int MaxInflatedBytes = 8 << 20;

    public sealed class Result
    {
        public bool IsNwc;
        public bool Found;
        public string Path = "";
        /// <summary>internal | shared | "" when unrecorded.</summary>
        public string Coordinates = "";
        public string CoordinatesText = "";
        public int CoordinatesValue = -1;
        public Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Error = "";
    }

    public static Result Read(string path)
    {
        var r = new Result { Path = path ?? "" };
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { r.Error = "file not found"; return r; }
            byte[] head;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // At most the first 2 MB (2 << 20) is read, because the settings sit near the
                // front.
                head = new byte[Math.Min(fs.Length, 2 << 20)];
                int n = 0;
                while (n < head.Length) { int k = fs.Read(head, n, head.Length - n); if (k <= 0) break; n += k; }
            }
            // The magic is 11 characters, and more than 12 bytes are needed for anything to follow
            // it.
            r.IsNwc = head.Length > 12 && Encoding.ASCII.GetString(head, 0, 11) == "#LcUStream-";
            if (!r.IsNwc) { r.Error = "not an LcUStream container"; return r; }
            // The recorded settings sit BEFORE the bulk geometry, so inflate from the first zlib block.
            int z = -1;
            for (int i = 0; i < Math.Min(head.Length - 1, HeaderScanBytes); i++)
                if (head[i] == 0x78 && ((head[i] << 8 | head[i + 1]) % 31) == 0) { z = i; break; }
            if (z < 0) { r.Error = "no zlib block near the header"; return r; }
            byte[] inflated;
            using (var ms = new MemoryStream(head, z, head.Length - z, writable: false))
            using (var ds = new DeflateStream(SkipZlibHeader(ms), CompressionMode.Decompress))
            using (var out0 = new MemoryStream())
            {
                var buf = new byte[65536];
                try
                {
                    int k;
                    // The cap is checked after each write, so output can exceed 8 MB by up to one
                    // 64 KB buffer before stopping.
                    while ((k = ds.Read(buf, 0, buf.Length)) > 0) { out0.Write(buf, 0, k); if (out0.Length > MaxInflatedBytes) break; }
                }
                catch (InvalidDataException)
                {
                    // Only the front of a large file is read, so the last block may be truncated: everything
                    // produced up to that point is still valid, and the settings record sits at the front.
                }
                inflated = out0.ToArray();
            }
            // The settings record is printable even amid binary geometry - grep the whole inflation for the
            // exporter's own keys rather than trusting a chunk structure across builds.
            var runs = PrintableRuns(inflated);
            for (int i = 0; i < runs.Count; i++)
            {
                var run = runs[i];
                if (!run.StartsWith("nwexportrevit_", StringComparison.Ordinal)) continue;
                // The last colon is used so a setting name that itself contains a colon still
                // splits at its value.
                int colon = run.LastIndexOf(':');
                int iv;
                if (colon > 0 && int.TryParse(run.Substring(colon + 1), out iv))
                {
                    var name = run.Substring(0, colon);
                    // A later duplicate key overwrites the earlier one.
                    r.Settings[name] = iv.ToString();
                    if (name == CoordinatesKey) { r.CoordinatesValue = iv; r.Found = true; }
                }
                else if (run == CoordinatesKey && i + 1 < runs.Count)
                {
                    // A file written with a text value instead of the integer: the value is then the next
                    // printable run.
                    r.CoordinatesText = runs[i + 1];
                    r.Found = true;
                }
            }
            // Text takes precedence over the integer, and an unrecorded value stays "" because
            // CoordinatesValue remains -1.
            r.Coordinates = Classify(r.CoordinatesText, r.CoordinatesValue);
            if (!r.Found) r.Error = "exporter options not present";
            return r;
        }
        catch (Exception e)
        {
            r.Error = e.GetType().Name + ": " + e.Message;
            return r;
        }
    }

    /// <summary>Maps a text or numeric coordinates value to <see cref="Internal"/> or <see cref="Shared"/>,
    /// or "" when it is neither.</summary>
    public static string Classify(string text, int value)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        // Matched by substring, so any text containing "internal" counts as internal, checked
        // before shared.
        if (t.Contains(Internal)) return Internal;
        if (t.Contains(Shared)) return Shared;
        if (value == 0) return Internal;
        if (value == 1) return Shared;
        return "";
    }

    /// <summary>
    /// DeflateStream reads raw deflate, so the two zlib header bytes are consumed first.
    /// </summary>
    private static Stream SkipZlibHeader(MemoryStream ms) { ms.ReadByte(); ms.ReadByte(); return ms; }

    private static List<string> PrintableRuns(byte[] bytes)
    {
        var runs = new List<string>();
        var sb = new StringBuilder();
        foreach (var b in bytes)
        {
            // Runs longer than 512 characters are split so one long printable stretch cannot grow
            // without bound; runs shorter than 3 characters are dropped as noise.
            if (b >= 32 && b <= 126) { sb.Append((char)b); if (sb.Length > 512) { runs.Add(sb.ToString()); sb.Clear(); } }
            else { if (sb.Length >= 3) runs.Add(sb.ToString()); sb.Clear(); }
        }
        if (sb.Length >= 3) runs.Add(sb.ToString());
        return runs;
    }

    /// <summary>Resolves where an NWC actually is. The recorded path can point at a directory that no longer
    /// exists, so the NWD's folder and its parent are tried as well. Returns null when none is found.</summary>
    public static string Locate(string recordedNwcPath, string nwdPath)
    {
        try
        {
            // The recorded path wins whenever it still exists.
            if (!string.IsNullOrEmpty(recordedNwcPath) && File.Exists(recordedNwcPath)) return recordedNwcPath;
            if (!string.IsNullOrEmpty(recordedNwcPath) && !string.IsNullOrEmpty(nwdPath))
            {
                // Colocation: the export lands beside the NWD.
                var colocated = Path.Combine(Path.GetDirectoryName(nwdPath) ?? "", Path.GetFileName(recordedNwcPath));
                if (File.Exists(colocated)) return colocated;
                // One level up from the NWD's folder.
                var exportRoot = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(nwdPath) ?? "") ?? "",
                                              Path.GetFileName(recordedNwcPath));
                if (File.Exists(exportRoot)) return exportRoot;
            }
        }
        catch { }
        return null;
    }
}
