using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// MEP detail library browser backend: the library's folder tree, the drawings (DWG / DXF) of
    /// one folder, inserting chosen drawings as drafting views, and opening a drawing.
    /// </summary>
    public static class DetailBrowserActions
    {
        /// <summary>The detail library: the Details folder of the add-in's user data.</summary>
        internal static string LibraryRoot => Path.Combine(App.UserDataDir, "Details");

        /// <summary>detail-browser/tree — the library's folders, nested.</summary>
        public static JObject Tree()
        {
            try
            {
                Directory.CreateDirectory(LibraryRoot);
                return new JObject { ["ok"] = true, ["root"] = LibraryRoot, ["tree"] = Folder(LibraryRoot) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject Folder(string path) => new JObject
        {
            ["name"] = Path.GetFileName(path),
            ["path"] = Relative(path),
            ["children"] = new JArray(Directory.GetDirectories(path).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).Select(Folder))
        };

        /// <summary>detail-browser/list — the drawings of one library folder.</summary>
        public static JObject List(JObject payload)
        {
            try
            {
                string folder = Resolve((string)payload?["folder"] ?? "");
                if (folder == null || !Directory.Exists(folder))
                    return new JObject { ["ok"] = false, ["error"] = "That folder is not in the detail library." };
                var files = Directory.GetFiles(folder)
                    .Where(IsDrawing)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new JObject
                    {
                        ["name"] = Path.GetFileNameWithoutExtension(f),
                        ["path"] = Relative(f),
                        ["size"] = new FileInfo(f).Length
                    });
                return new JObject { ["ok"] = true, ["files"] = new JArray(files) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>detail-browser/insert — inserts the chosen drawings as drafting views.</summary>
        public static JObject Insert(Document doc, JObject payload)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var files = ((payload?["files"] as JArray) ?? new JArray())
                .Select(t => Resolve((string)t)).Where(f => f != null && File.Exists(f) && IsDrawing(f)).ToList();
            if (files.Count == 0) return new JObject { ["ok"] = false, ["error"] = "Choose at least one drawing." };
            try
            {
                var result = DetailInserter.Insert(doc, files, ImportUnit.Default);
                return new JObject
                {
                    ["ok"] = result.Fail == 0,
                    ["inserted"] = result.Ok,
                    ["failed"] = result.Fail,
                    ["failures"] = new JArray(result.Failed)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>detail-browser/open — opens a drawing in its own program.</summary>
        public static JObject Open(JObject payload)
        {
            string file = Resolve((string)payload?["path"] ?? "");
            if (file == null || !File.Exists(file)) return new JObject { ["ok"] = false, ["error"] = "That drawing is not in the detail library." };
            try
            {
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static bool IsDrawing(string f) =>
            f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase);

        private static string Relative(string path)
        {
            string root = Path.GetFullPath(LibraryRoot).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(path);
            return full.Length <= root.Length ? "" : full.Substring(root.Length + 1).Replace('\\', '/');
        }

        // A library-relative path as a full path; null for anything that leaves the library.
        private static string Resolve(string relative)
        {
            string root = Path.GetFullPath(LibraryRoot).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, (relative ?? "").Replace('/', Path.DirectorySeparatorChar)));
            return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
    }
}
