using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using OpenMcdf;

namespace FentaRel.Services
{
    /// Pulls preview thumbnail + basic file info from .rfa files without ever
    /// calling Document.Open (which would trigger Revit's "Open as new project?"
    /// dialog for unsaved-copy-flagged families).
    ///
    /// Reads the OLE compound storage directly:
    ///   /RevitPreview4.0      — embedded preview PNG (R2024+)
    ///   /RevitPreview3.0      — same for older versions
    ///   /BasicFileInfo        — family name, category, format, Revit version
    ///
    /// Thumbnails are cached under the user data directory's library_cache folder,
    /// keyed by file path SHA1 + mtime, so subsequent reads are instant.
    public static class RfaMetadataExtractor
    {
        /// Stream name candidates in preference order. Newer Revit (2024+) writes
        /// "RevitPreview4.0"; older writes 3.0. Some corrupt families have neither
        /// — caller should fall back to a synthetic placeholder.
        private static readonly string[] PreviewStreamNames = new[]
        {
            "RevitPreview4.0",
            "RevitPreview3.0",
            "RevitPreview",
            "RevitPreview2.0",
        };

        /// PNG file signature bytes 89 50 4E 47 0D 0A 1A 0A. Some preview streams
        /// have a small header followed by the actual PNG; we scan for this magic.
        private static readonly byte[] PngSignature =
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// Cache directory under the user data root. Filenames are
        /// SHA1(full_path).png; the freshness stamp is stored beside it as
        /// <hash>.png.mtime.
        public static string CacheRoot =>
            Path.Combine(App.UserDataDir, "library_cache");

        /// Returns a filesystem-safe version of the given text: invalid filename
        /// characters are dropped, and surrounding whitespace and trailing dots trimmed.
        public static string SanitizeForFilename(string raw)
        {
            // Null, empty or all-whitespace input yields an empty string, so callers must handle
            // an empty result rather than null.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Remove anything that isn't filesystem-safe
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(raw.Length);
            foreach (var c in raw)
            {
                // The explicit character list repeats the path separators and reserved characters,
                // so they are dropped even where the platform's invalid set would let them
                // through.
                if (Array.IndexOf(invalid, c) >= 0 || c == '\\' || c == '/' ||
                    c == ':' || c == '*' || c == '?' || c == '"' || c == '<' ||
                    c == '>' || c == '|') continue;
                sb.Append(c);
            }
            // Trimming happens after filtering, so a name like "Duct. " ends up as "Duct"; input
            // made only of invalid characters comes back empty.
            return sb.ToString().Trim().TrimEnd('.');
        }

        /// Cache a thumbnail for the family: a sidecar image next to the .rfa if
        /// present, else the embedded preview PNG. Returns the cache hash key
        /// (SHA1 of path) on success, or empty string on failure. Subsequent calls
        /// with the same path + mtime are no-ops. Cache is invalidated when the
        /// source file's modified time changes.
        public static string EnsureThumbnailCache(string rfaPath)
        {
            // A missing or empty path returns "" before any hashing or cache-directory work is
            // done.
            if (string.IsNullOrEmpty(rfaPath) || !File.Exists(rfaPath)) return "";
            // The key is the lower-cased full path, so the same file reached through a different
            // path gets a separate cache entry.
            var hash = Sha1OfPath(rfaPath);
            var pngPath = GetCachedThumbnailPath(hash);      // <hash>.png  — image data
            var mtimePath = pngPath + ".mtime";              // <hash>.png.mtime — freshness stamp

            try
            {
                EnsureCacheDir();

                // Sidecar image takes priority over Revit's embedded preview.
                var sidecar = FindSidecarImage(rfaPath);
                if (sidecar != null)
                {
                    // The sidecar stamp carries a "sidecar:" prefix, so it can never equal a bare
                    // .rfa tick stamp; switching between sidecar and embedded preview always
                    // forces a rewrite.
                    var sMtime = File.GetLastWriteTimeUtc(sidecar).Ticks;
                    var sStamp = "sidecar:" + sMtime;
                    if (File.Exists(pngPath) && File.Exists(mtimePath) &&
                        File.ReadAllText(mtimePath) == sStamp)
                    {
                        return hash;
                    }
                    byte[] sidecarBytes = null;
                    // An unreadable sidecar is treated like a missing one, and the code falls
                    // through to the embedded preview.
                    try { sidecarBytes = File.ReadAllBytes(sidecar); } catch { sidecarBytes = null; }
                    if (sidecarBytes != null && sidecarBytes.Length > 0)
                    {
                        File.WriteAllBytes(pngPath, sidecarBytes);
                        File.WriteAllText(mtimePath, sStamp);
                        return hash;
                    }
                }

                var fileMtime = File.GetLastWriteTimeUtc(rfaPath).Ticks;

                // If cache exists and is fresh, we're done
                if (File.Exists(pngPath) && File.Exists(mtimePath))
                {
                    // The stamp is the decimal tick count of the .rfa's UTC write time, such as
                    // "638400000000000000"; any change to the file's time invalidates the cached
                    // image.
                    if (File.ReadAllText(mtimePath) == fileMtime.ToString()) return hash;
                }

                // Else extract and cache
                var bytes = ExtractThumbnailBytes(rfaPath);
                // A stamp is written even when no preview exists, yet "" is still returned. Later
                // calls for the same mtime will extract again, because the freshness check also
                // requires the .png to exist.
                if (bytes == null || bytes.Length == 0)
                {
                    // No preview available — fall through; caller will use placeholder
                    File.WriteAllText(mtimePath, fileMtime.ToString());
                    return "";
                }
                File.WriteAllBytes(pngPath, bytes);
                File.WriteAllText(mtimePath, fileMtime.ToString());
                return hash;
            }
            catch
            {
                // Any I/O failure during caching, such as a locked file or access denied, is
                // reported as "" and never thrown.
                return "";
            }
        }

        // A per-family thumbnail can sit next to the .rfa as
        // `<family>.{jpg,jpeg,png,webp}`; extensions are tried in that order.
        private static string FindSidecarImage(string rfaPath)
        {
            try
            {
                var dir = Path.GetDirectoryName(rfaPath);
                var stem = Path.GetFileNameWithoutExtension(rfaPath);
                // For a path like "C:\Lib\Clevis.rfa", the candidates are C:\Lib\Clevis.jpg,
                // .jpeg, .png and .webp, and the first one that exists wins.
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem)) return null;
                foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp" })
                {
                    var candidate = Path.Combine(dir, stem + ext);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch { }
            return null;
        }

        /// Compute the cached-image path for a given hash.
        public static string GetCachedThumbnailPath(string hash)
        {
            // An empty hash maps to "", so a failed EnsureThumbnailCache result can be passed
            // straight in.
            if (string.IsNullOrEmpty(hash)) return "";
            return Path.Combine(CacheRoot, hash + ".png");
        }

        /// Extract basic family metadata: family name, category, format, Revit version.
        /// This is a heuristic read of BasicFileInfo's strings — never opens
        /// the file as a Revit Document. Returns null on any failure.
        public static RfaMetadata ReadBasicInfo(string rfaPath)
        {
            if (string.IsNullOrEmpty(rfaPath) || !File.Exists(rfaPath)) return null;
            try
            {
                // The file is opened read-only through the compound-file reader, so Revit's
                // document machinery is never involved.
                using var cf = new CompoundFile(rfaPath, CFSUpdateMode.ReadOnly, CFSConfiguration.Default);
                var stream = ReadStreamSafe(cf, "BasicFileInfo");
                if (stream == null || stream.Length == 0) return null;

                // BasicFileInfo is a UTF-16-LE string list, often with a BOM-ish
                // 2-byte prefix. Decode as UTF-16 first; fall back to UTF-8.
                var text = TryDecodeBasicInfo(stream);
                if (string.IsNullOrEmpty(text)) return null;

                var meta = new RfaMetadata();
                // Only the last matching line for each key survives, because later lines overwrite
                // earlier ones. Keys are compared case-insensitively, but values keep their
                // original case.
                foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var l = line.ToLowerInvariant();
                    if (l.StartsWith("family name:") || l.StartsWith("family name ="))
                        meta.Name = TrimAfterColon(line);
                    else if (l.StartsWith("category:") || l.StartsWith("family category:"))
                        meta.Category = TrimAfterColon(line);
                    else if (l.StartsWith("format:"))
                    {
                        meta.Format = TrimAfterColon(line);
                        // A Format line always sets RevitVersion, even to "" when it holds no
                        // year. The "revit build" fallback only runs while RevitVersion is still
                        // empty.
                        meta.RevitVersion = ParseRevitVersion(meta.Format);
                    }
                    else if (string.IsNullOrEmpty(meta.RevitVersion) && l.Contains("revit build"))
                    {
                        var v = ParseRevitVersion(line);
                        if (!string.IsNullOrEmpty(v)) meta.RevitVersion = v;
                    }
                }
                // Fields with no matching line stay null. A stream with none of the keys still
                // returns a non-null object with every field null.
                return meta;
            }
            catch
            {
                return null;
            }
        }

        // ─────────────── Internals ────────────────

        private static byte[] ExtractThumbnailBytes(string rfaPath)
        {
            try
            {
                using var cf = new CompoundFile(rfaPath, CFSUpdateMode.ReadOnly, CFSConfiguration.Default);
                // Streams are tried in PreviewStreamNames order. A stream that exists but holds no
                // PNG signature is skipped, and the next name is tried.
                foreach (var name in PreviewStreamNames)
                {
                    var bytes = ReadStreamSafe(cf, name);
                    if (bytes == null || bytes.Length == 0) continue;
                    var png = ExtractPng(bytes);
                    if (png != null && png.Length > 0) return png;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// Scan the stream for the PNG signature and return bytes from there to EOF.
        /// Some Revit previews have a small prefix; PNG signature scan handles both.
        private static byte[] ExtractPng(byte[] streamBytes)
        {
            if (streamBytes == null || streamBytes.Length < PngSignature.Length) return null;
            int offset = -1;
            // Search up to first 4 KB — prefix is tiny, never beyond
            var limit = Math.Min(streamBytes.Length - PngSignature.Length, 4096);
            for (int i = 0; i <= limit; i++)
            {
                bool match = true;
                for (int j = 0; j < PngSignature.Length; j++)
                {
                    if (streamBytes[i + j] != PngSignature[j]) { match = false; break; }
                }
                if (match) { offset = i; break; }
            }
            if (offset < 0) return null;
            // Everything from the signature to the end of the stream is copied, so any trailing
            // bytes after the PNG end stay in the result.
            var png = new byte[streamBytes.Length - offset];
            Buffer.BlockCopy(streamBytes, offset, png, 0, png.Length);
            return png;
        }

        private static byte[] ReadStreamSafe(CompoundFile cf, string streamName)
        {
            try
            {
                var entry = cf.RootStorage.TryGetStream(streamName);
                if (entry == null) return null;
                // A missing stream and an unreadable stream both come back as null, so callers
                // cannot tell them apart.
                return entry.GetData();
            }
            catch
            {
                return null;
            }
        }

        /// BasicFileInfo is typically UTF-16-LE, sometimes with a leading byte-order mark.
        /// We check a sample for null bytes in odd positions to detect UTF-16;
        /// otherwise decode as UTF-8, with ASCII as a last resort.
        private static string TryDecodeBasicInfo(byte[] raw)
        {
            try
            {
                // Skip any BOM-ish prefix
                int start = 0;
                // Either byte-order mark is skipped, but the decode below always uses
                // little-endian UTF-16 or UTF-8, never big-endian.
                if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) start = 2;
                else if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF) start = 2;

                // Heuristic: if enough odd bytes are 0, this is UTF-16-LE
                int nullOdds = 0;
                // At most 32 bytes are sampled, which means up to 16 odd positions. UTF-16 is
                // assumed when more than sample/4 of them are zero; a full 32-byte sample needs at
                // least 9 zeros.
                var sample = Math.Min(raw.Length - start, 32);
                for (int i = start + 1; i < start + sample; i += 2)
                {
                    if (raw[i] == 0) nullOdds++;
                }
                if (nullOdds > sample / 4)
                {
                    return Encoding.Unicode.GetString(raw, start, raw.Length - start);
                }
                return Encoding.UTF8.GetString(raw, start, raw.Length - start);
            }
            catch
            {
                // The ASCII fallback decodes from byte 0, so any byte-order mark is kept in its
                // output.
                try { return Encoding.ASCII.GetString(raw); } catch { return ""; }
            }
        }

        private static string TrimAfterColon(string line)
        {
            var idx = line.IndexOf(':');
            var eq = line.IndexOf('=');
            // A colon takes precedence over an equals sign, so in "family name = A:B" the value
            // becomes "B".
            int sep = idx >= 0 ? idx : (eq >= 0 ? eq : -1);
            if (sep < 0) return line.Trim();
            return line.Substring(sep + 1).Trim().Trim('"');
        }

        private static string ParseRevitVersion(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            try
            {
                // Matches any year 2000..2099
                var m = Regex.Match(text, @"\b(20\d{2})\b");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "";
        }

        private static void EnsureCacheDir()
        {
            if (!Directory.Exists(CacheRoot))
                Directory.CreateDirectory(CacheRoot);
        }

        private static string Sha1OfPath(string path)
        {
            using var sha = SHA1.Create();
            // Lower-casing the path first makes keys case-insensitive, so "C:\A.rfa" and
            // "c:\a.rfa" share one cache entry.
            var bytes = Encoding.UTF8.GetBytes(path.ToLowerInvariant());
            var hash = sha.ComputeHash(bytes);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public class RfaMetadata
        {
            public string Name { get; set; }
            public string Category { get; set; }
            public string RevitVersion { get; set; }
            public string Format { get; set; }
        }
    }
}
