using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// Keynote authoring hub backend: the open projects, a project's keynote table, extracting it
    /// to an editable .txt, and applying an edited file back (optionally rebuilding the legend).
    /// </summary>
    public static class KeynoteHubActions
    {
        /// <summary>keynotes/docs — the open projects and the keynote file each one uses.</summary>
        public static JObject Docs()
        {
            var docs = new JArray();
            try
            {
                var app = App.SharedUIApp?.Application;
                if (app != null)
                    foreach (Document d in app.Documents.Cast<Document>().Where(d => !d.IsFamilyDocument && !d.IsLinked))
                        docs.Add(new JObject { ["title"] = d.Title, ["path"] = KeynoteService.GetCurrentFilePath(d) ?? "" });
            }
            catch { }
            return new JObject { ["ok"] = true, ["docs"] = docs };
        }

        /// <summary>keynotes/load — the active project's keynote entries.</summary>
        public static JObject Load(Document doc, JObject payload)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var rows = KeynoteService.ReadEntries(doc);
                return new JObject
                {
                    ["ok"] = true,
                    ["model"] = doc.Title,
                    ["path"] = KeynoteService.GetCurrentFilePath(doc) ?? "",
                    ["count"] = rows.Count,
                    ["entries"] = Rows(rows)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>keynotes/extract — writes the keynote table to a .txt (given, else a temp file).</summary>
        public static JObject Extract(Document doc, JObject payload)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                string outPath = (string)payload?["outPath"];
                if (string.IsNullOrWhiteSpace(outPath))
                    outPath = Path.Combine(Path.GetTempPath(), "FentaRel_Keynotes_" + SafeName(doc.Title) + ".txt");
                var result = KeynoteService.ExtractToFile(doc, outPath);
                return new JObject
                {
                    ["ok"] = true,
                    ["count"] = result.Count,
                    ["sourcePath"] = result.SourcePath,
                    ["outPath"] = result.OutPath,
                    ["entries"] = Rows(result.Rows)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>keynotes/apply — loads an edited keynote .txt into the project.</summary>
        public static JObject Apply(Document doc, JObject payload)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            string file = (string)payload?["file"];
            if (string.IsNullOrWhiteSpace(file)) return new JObject { ["ok"] = false, ["error"] = "Choose the keynote file to apply." };
            try
            {
                var r = KeynoteService.ApplyFile(doc, file, (bool?)payload?["rebuildLegend"] ?? true);
                return new JObject
                {
                    ["ok"] = r.Ok,
                    ["message"] = r.Message,
                    ["count"] = r.Count,
                    ["appliedPath"] = r.AppliedPath,
                    ["legendCreated"] = r.LegendCreated,
                    ["legendName"] = r.LegendName,
                    ["warnings"] = new JArray(r.Warnings)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JArray Rows(System.Collections.Generic.IEnumerable<KeynoteService.KeynoteRow> rows) =>
            new JArray(rows.Select(r => new JObject { ["key"] = r.Key, ["parentKey"] = r.ParentKey, ["text"] = r.Text }));

        private static string SafeName(string title)
        {
            string name = string.IsNullOrEmpty(title) ? "model" : title;
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
