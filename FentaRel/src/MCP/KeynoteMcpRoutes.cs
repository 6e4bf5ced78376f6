/*
 * Serves four keynote requests against the active Revit document, delegating the work to
 * KeynoteService and returning indented JSON. Handle matches exact method and path pairs. A
 * missing document, an unmatched route or any thrown exception becomes an {"error": ...} object
 * instead of propagating. The GET routes report the keynote entries or the current keynote file
 * path. POST extract writes keynotes to a file and returns the rows, and POST apply loads a
 * keynote file and optionally rebuilds a legend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Services;

namespace FentaRel.MCP
{
    public static class KeynoteMcpRoutes
    {
        /// <summary>
        /// Method and path are compared with case-sensitive string equality, so "get" or
        /// "/Keynote/list" fall through to the unknown-route error.
        /// </summary>
        public static string Handle(string method, string path, Dictionary<string, string> q, string body, Document doc)
        {
            try
            {
                // The document check comes before route matching, so even an unknown route reports
                // "no active document" when none is open.
                if (doc == null) return Err("no active document");

                if (method == "GET" && path == "/keynote/list")
                    return GetList(doc);

                if (method == "GET" && path == "/keynote/path")
                    return GetPath(doc);

                if (method == "POST" && path == "/keynote/extract")
                    return PostExtract(doc, body);

                if (method == "POST" && path == "/keynote/apply")
                    return PostApply(doc, body);

                return Err("unknown keynote route: " + method + " " + path);
            }
            catch (Exception ex)
            {
                // Only the exception message survives, so callers always receive a JSON error
                // object rather than a thrown exception.
                return Err(ex.Message);
            }
        }

        private static string GetList(Document doc)
        {
            var rows = KeynoteService.ReadEntries(doc);
            // Entries are projected to snake_case keys, which is the shape the POST extract rows
            // also use.
            return Ok(new
            {
                model = doc.Title,
                path = KeynoteService.GetCurrentFilePath(doc),
                count = rows.Count,
                entries = rows.Select(r => new
                {
                    key = r.Key,
                    parent_key = r.ParentKey,
                    text = r.Text,
                }).ToList(),
            });
        }

        private static string GetPath(Document doc)
        {
            return Ok(new
            {
                model = doc.Title,
                path = KeynoteService.GetCurrentFilePath(doc),
            });
        }

        private static string PostExtract(Document doc, string body)
        {
            string outPath = null;
            if (!string.IsNullOrEmpty(body))
            {
                // A malformed body or a missing out_path is ignored silently and falls through to
                // the temp-folder default.
                try { outPath = JObject.Parse(body).Value<string>("out_path"); }
                catch { }
            }

            // Example on Windows: a model titled "A:B" writes to
            // "<temp>\FentaRel_Keynotes_A_B.txt".
            if (string.IsNullOrWhiteSpace(outPath))
                outPath = Path.Combine(Path.GetTempPath(), "FentaRel_Keynotes_" + Sanitize(doc.Title) + ".txt");

            var result = KeynoteService.ExtractToFile(doc, outPath);
            // The reported out_path comes from the service result, not from the locally chosen
            // path.
            return Ok(new
            {
                ok = true,
                model = doc.Title,
                count = result.Count,
                source_path = result.SourcePath,
                out_path = result.OutPath,
                rows = result.Rows.Select(r => new
                {
                    key = r.Key,
                    parent_key = r.ParentKey,
                    text = r.Text,
                }).ToList(),
            });
        }

        private static string PostApply(Document doc, string body)
        {
            // Unlike extract, apply insists on a body and reports bad JSON instead of ignoring it.
            if (string.IsNullOrEmpty(body))
                return Err("POST body required: { file, rebuild_legend? }");

            JObject json;
            try { json = JObject.Parse(body); }
            catch (Exception ex) { return Err("bad JSON: " + ex.Message); }

            var file = json.Value<string>("file");
            if (string.IsNullOrWhiteSpace(file))
                return Err("'file' (keynote .txt path) required");

            // rebuild_legend defaults to true when the key is absent or null.
            bool rebuild = json.Value<bool?>("rebuild_legend") ?? true;
            var r = KeynoteService.ApplyFile(doc, file, rebuild);
            // A failed apply still goes through Ok, so failure appears as ok:false with a message
            // rather than as an error key.
            return Ok(new
            {
                ok = r.Ok,
                model = doc.Title,
                message = r.Message,
                count = r.Count,
                applied_path = r.AppliedPath,
                legend_created = r.LegendCreated,
                legend_name = r.LegendName,
                warnings = r.Warnings,
            });
        }

        private static string Sanitize(string s)
        {
            // A null or empty title becomes "model", so the default file name never has an empty
            // segment.
            if (string.IsNullOrEmpty(s)) return "model";
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }

        private static string Ok(object data) => JsonConvert.SerializeObject(data, Formatting.Indented);
        /// <summary>
        /// Errors always carry the single key "error", which callers can test for.
        /// </summary>
        private static string Err(string msg) => JsonConvert.SerializeObject(new { error = msg }, Formatting.Indented);
    }
}
