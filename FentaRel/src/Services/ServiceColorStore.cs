using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    // Project-scoped persistence of the fabrication colour map
    // (ServiceId -> System.Drawing.Color), written under App.UserDataDir.
    //
    // Keyed per model (file name of doc.PathName) on purpose: service IDs are
    // per-model integers, so one machine-wide map would hand the wrong colour to
    // a different project's services. Best-effort throughout, in either
    // direction; a missing/corrupt file is just "no stored colours yet".
    internal static class ServiceColorStore
    {
        /// <summary>
        /// All project colour files share one folder, one file per model key.
        /// </summary>
        private static string RootDir => Path.Combine(App.UserDataDir, "ServiceColors");

        // File-name-safe project key. Unsaved models use their title; both are
        // cleaned of invalid filename characters before becoming a path.
        private static string ModelKey(Autodesk.Revit.DB.Document doc)
        {
            // PathName is tried first; a failure to read it falls back to the title.
            string raw = null;
            try
            {
                if (doc != null && !string.IsNullOrEmpty(doc.PathName))
                    raw = Path.GetFileNameWithoutExtension(doc.PathName);
            }
            catch { }
            if (string.IsNullOrEmpty(raw))
            {
                try { raw = doc?.Title; } catch { }
            }
            // Models with neither a path nor a title all share the file "untitled.json".
            if (string.IsNullOrEmpty(raw)) raw = "untitled";
            return Sanitize(raw);
        }

        /// <summary>
        /// If the character list cannot be read, the string comes back unchanged. Two models whose
        /// names differ only in invalid characters map to the same file.
        /// </summary>
        private static string Sanitize(string s)
        {
            try
            {
                foreach (char c in Path.GetInvalidFileNameChars())
                    s = s.Replace(c, '_');
            }
            catch { }
            return s;
        }

        private static string PathFor(Autodesk.Revit.DB.Document doc)
            => Path.Combine(RootDir, ModelKey(doc) + ".json");

        // Load -> dict<ServiceId, Color>. Parses each colour string through
        // ColorTranslator.FromHtml. Empty dict when there is no file yet or it
        // cannot be read.
        public static IDictionary<int, Color> Load(Autodesk.Revit.DB.Document doc)
        {
            var colors = new Dictionary<int, Color>();
            try
            {
                string path = PathFor(doc);
                if (!File.Exists(path)) return colors;
                JObject obj = JObject.Parse(File.ReadAllText(path));
                foreach (JProperty prop in obj.Properties())
                {
                    // Keys that are not integers are skipped silently and are never lost to a
                    // throw.
                    if (!int.TryParse(prop.Name, out int id)) continue;
                    try
                    {
                        string html = prop.Value?.ToString();
                        if (string.IsNullOrEmpty(html)) continue;
                        // A later duplicate key overwrites an earlier one rather than throwing.
                        colors[id] = ColorTranslator.FromHtml(html);
                    }
                    catch { /* one bad entry does not sink the rest */ }
                }
            }
            catch { }
            return colors;
        }

        // Save <- dict<ServiceId, Color> as {"serviceId": "#RRGGBB"...}.
        public static void Save(Autodesk.Revit.DB.Document doc,
            IReadOnlyDictionary<int, Color> colorMap)
        {
            // A null map leaves any existing file untouched; an empty map writes "{}".
            if (colorMap == null) return;
            try
            {
                var obj = new JObject();
                foreach (var kv in colorMap)
                    obj[kv.Key.ToString()] = ColorTranslator.ToHtml(kv.Value);
                // The folder is created on first save, so Load must tolerate its absence.
                Directory.CreateDirectory(RootDir);
                File.WriteAllText(PathFor(doc), obj.ToString());
            }
            catch { }
        }
    }
}
