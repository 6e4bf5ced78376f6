/*
 * Handles two cad-ingest requests from the hub, each taking a JSON payload and answering with a
 * JSON object carrying an ok flag and, on failure, an error text. Removal works on the session's
 * staging folder and the per-session parse cache. Family resolution reads the session's stored
 * mappings, hands the requests to FamilyResolverService and turns each result back into JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// cad-ingest/remove — drops a staged file from its session: the staged copy is deleted and
        /// its cached parse forgotten. Only files inside the session's folder are touched.
        /// </summary>
        private static JObject CadIngestRemove(JObject payload)
        {
            string sessionId = (string)payload?["sessionId"] ?? "";
            string path      = (string)payload?["path"]      ?? "";
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(path))
                return new JObject { ["ok"] = false, ["error"] = "missing sessionId/path" };
            // The trailing separator makes the prefix test below match whole folder names only.
            // Without it, a session folder ending in abc would also accept a file under a sibling
            // folder ending in abc2.
            string dir = Path.GetFullPath(_cadIngest.SessionDir(sessionId)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so a path that climbs out of the session folder
            // fails the prefix check.
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                return new JObject { ["ok"] = false, ["error"] = "not a file of this session" };
            // A file that is already gone is not an error, and its cache entry is still dropped
            // below.
            try { if (File.Exists(full)) File.Delete(full); }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = "remove: " + ex.Message }; }
            // The cache entry is removed under the path string exactly as received, not under the
            // normalised full path.
            if (_cadIngestCache.TryGetValue(sessionId, out var perSession)) perSession.Remove(path);
            return new JObject { ["ok"] = true };
        }

        /// <summary>
        /// cad-ingest/resolve-families — finds, for each requested CAD family/type, the Revit family
        /// to use: the session's user mapping, a family loaded in the project, or a library .rfa.
        /// </summary>
        private static JObject CadIngestResolveFamilies(Document doc, JObject payload)
        {
            string sessionId = (string)payload?["sessionId"] ?? "";
            // A missing or non-array requests value gives an empty list. Non-object entries are
            // skipped, and absent fields become null.
            var requests = ((payload?["requests"] as JArray) ?? new JArray()).OfType<JObject>()
                .Select(r => new FamilyResolverService.ResolveRequest
                {
                    Family = (string)r["family"],
                    Type = (string)r["type"],
                    Category = (string)r["category"]
                }).ToList();
            // An unknown session leaves mappings null, and that null is passed to the resolver as
            // is.
            _cadIngestMappings.TryGetValue(sessionId, out var mappings);
            try
            {
                var results = new FamilyResolverService().Resolve(requests, doc, mappings);
                return new JObject
                {
                    ["ok"] = true,
                    ["results"] = new JArray(results.Select(r => new JObject
                    {
                        ["family"] = r.Family,
                        ["type"] = r.Type,
                        ["source"] = r.Source.ToString(),
                        ["familyMatched"] = r.FamilyMatched,
                        ["typeMatched"] = r.TypeMatched,
                        ["rfaPath"] = r.RfaPath
                    }))
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
