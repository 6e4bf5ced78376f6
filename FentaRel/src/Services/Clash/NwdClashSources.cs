/*
 * Keeps, per Revit document, the list of exported clash files with each file's frame setting and
 * trade allow-list, stored in one shared JSON file under the user data folder and separated by a
 * hash of the document's path or title. Each call builds a new store over that file, and nothing
 * is kept here between calls. Replace and SetFrame also call NwdFrameResolver.Invalidate;
 * SetTrades does not. Describe reads every saved entry back from disk, and ToJson flattens that
 * into the UI's JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Clash
{
    /// <summary>
    /// The .nwd Clash Report source list for one Revit document.
    /// </summary>
    public static class NwdClashSources
    {
        /// <summary>
        /// A new store is built on each access; every document shares this one file, kept apart by
        /// DocKey.
        /// </summary>
        static NwdSourceStore Store => new NwdSourceStore(Path.Combine(App.UserDataDir, "clash-nwd-sources.json"));

        /// <summary>
        /// Uses PathName, then Title, then "(untitled)", lowercased and hashed with SHA-1 into 40
        /// lowercase hex characters, so paths differing only in case share a key, as do unsaved
        /// documents with the same title.
        /// </summary>
        public static string DocKey(Document doc)
        {
            string p = "";
            // A null doc leaves p null, which falls through both checks to "(untitled)".
            try { p = doc?.PathName; } catch { }
            if (string.IsNullOrWhiteSpace(p)) { try { p = doc?.Title; } catch { } }
            if (string.IsNullOrWhiteSpace(p)) p = "(untitled)";
            using (var sha = SHA1.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(p.ToLowerInvariant()));
                var sb = new StringBuilder();
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static List<NwdSourceStore.Entry> Entries(Document doc) => Store.Entries(DocKey(doc));

        public static List<string> Paths(Document doc) => Entries(doc).Select(e => e.Path).ToList();

        public static NwdSourceStore.Entry Find(Document doc, string path) => Store.Find(DocKey(doc), path);

        public static void Add(Document doc, string path) => Store.Add(DocKey(doc), path);

        public static void Remove(Document doc, string path) => Store.Remove(DocKey(doc), path);

        /// <summary>
        /// Repoint the source list from several paths to one.
        /// </summary>
        public static void Replace(Document doc, string newPath, IEnumerable<string> oldPaths)
        {
            Store.Replace(DocKey(doc), newPath, oldPaths);
            NwdFrameResolver.Invalidate();
        }

        /// <summary>
        /// The resolver is invalidated whether or not the store accepted the change.
        /// </summary>
        public static bool SetFrame(Document doc, string path, string frame)
        {
            var ok = Store.SetFrame(DocKey(doc), path, frame);
            NwdFrameResolver.Invalidate();
            return ok;
        }

        /// <summary>Trade allow-list for the file's items; empty = all trades.</summary>
        public static bool SetTrades(Document doc, string path, IEnumerable<string> trades)
            => Store.SetTrades(DocKey(doc), path, trades);

        /// <summary>
        /// Error stays empty on success; Header and Frame stay null when the file is missing or its
        /// header fails to read.
        /// </summary>
        public sealed class Source
        {
            public NwdSourceStore.Entry Entry;
            public bool Exists;
            public FfClashFile.Header Header;        // null when unreadable
            public string Error = "";
            public NwdFrameResolver.FrameResult Frame;   // null when the export could not be read
        }

        /// <summary>Resolve each saved path against disk and its header.</summary>
        public static List<Source> Describe(Document doc)
        {
            var list = new List<Source>();
            foreach (var e in Entries(doc))
            {
                // A missing file is reported without any read attempt.
                var src = new Source { Entry = e, Exists = File.Exists(e.Path) };
                if (!src.Exists)
                {
                    src.Error = "file not found";
                    list.Add(src);
                    continue;
                }
                try
                {
                    src.Header = FfClashFile.ReadHeader(e.Path);
                    // A frame failure keeps the header already read and records only the prefixed
                    // error; unlike the runner, this resolve gets no parsed file.
                    try { src.Frame = NwdFrameResolver.Resolve(doc, e.Path, e.Frame); }
                    catch (Exception fx) { src.Error = "frame check failed: " + fx.Message; }
                }
                catch (Exception ex) { src.Error = ex.Message; }
                list.Add(src);
            }
            return list;
        }

        /// <summary>JSON view for the UI.</summary>
        public static JArray ToJson(Document doc)
        {
            var arr = new JArray();
            foreach (var s in Describe(doc))
            {
                var h = s.Header;
                var f = s.Frame;
                // Null header or frame fields become empty strings, zeros, false or JSON null;
                // exportedUtc is null when unset, and the residual is null when NaN, otherwise
                // rounded to three decimals.
                arr.Add(new JObject
                {
                    ["path"] = s.Entry.Path,
                    ["name"] = Path.GetFileName(s.Entry.Path),
                    ["exists"] = s.Exists,
                    ["sourcePath"] = h?.SourcePath ?? "",
                    ["sourceName"] = string.IsNullOrEmpty(h?.SourcePath) ? "" : Path.GetFileName(h.SourcePath),
                    ["units"] = h?.SourceUnits ?? "",
                    ["items"] = h?.ItemCount ?? 0,
                    ["exportedUtc"] = h != null && h.ExportedUtc != default ? h.ExportedUtc.ToString("o") : null,
                    ["error"] = s.Error ?? "",
                    ["frame"] = s.Entry.Frame,
                    ["trades"] = new JArray(s.Entry.Trades),
                    ["frameMode"] = f?.Mode ?? "",
                    ["frameDetected"] = f?.Detected ?? false,
                    ["residualFt"] = f == null || double.IsNaN(f.MedianResidualFt) ? (JToken)JValue.CreateNull() : Math.Round(f.MedianResidualFt, 3),
                    ["samples"] = f?.Samples ?? 0,
                    ["warning"] = f?.Warning ?? "",
                    ["reason"] = f?.Reason ?? "",
                    ["hostOwnItems"] = f?.HostOwnItems ?? 0,
                    ["projectPosition"] = f?.Probe ?? (JToken)JValue.CreateNull(),
                    ["tradeSummary"] = f == null ? new JArray() : new JArray(f.Trades.Select(t => new JObject
                    {
                        ["file"] = t.File, ["items"] = t.Items, ["triangles"] = t.Triangles, ["stamp"] = t.Stamp, ["mode"] = t.Mode,
                    })),
                    ["fileVersion"] = h?.FileVersion ?? 0,
                });
            }
            return arr;
        }
    }
}
