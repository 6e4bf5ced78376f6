/*
 * Talks to the remote model service over HTTPS with bearer-token requests. It reads reserved
 * package numbers and the project origin before work begins, uploads gzip-compressed model files,
 * points the project's overview at an uploaded model or manifest, and posts batches of sheet
 * plans. Each call builds its own HttpClient with the shared timeout and blocks on the async
 * calls. ReadReservedSpoolIds, TryGetProjectOriginFt and UploadPlans throw on failure, while
 * UploadModel and SetProjectModel report failure through UploadResult. UploadModel's Url and Path
 * are what SetProjectModel takes as modelUrl and modelStoragePath.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace FentaRel.Services
{
    /// <summary>
    /// Uploads model files to the Beacon service and updates the project's
    /// overview model. Requests authenticate with the company API key as a
    /// bearer token.
    /// </summary>
    internal static class BeaconUploader
    {
        private const string UploadEndpoint = "https://uploadbeaconmodel.beacon.example";
        private const string SetProjectModelEndpoint = "https://setbeaconprojectmodel.beacon.example";
        private const string GetProjectEndpoint = "https://getbeaconproject.beacon.example";
        private const string ProjectStatusEndpoint = "https://getbeaconprojectstatus.beacon.example";
        private const string PlanUploadEndpoint = "https://uploadbeaconplans.beacon.example";
        /// <summary>
        /// Applies to each HttpClient created below, so a single request, uploads included, can
        /// block the calling thread for up to two minutes.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120); // big models can be heavy

        /// <summary>Reads the server's reserved package identifiers and the identifiers of
        /// its active packages before new parts are numbered.</summary>
        internal static System.Collections.Generic.IReadOnlyCollection<string> ReadReservedSpoolIds(string projectId, string apiKey,
            out System.Collections.Generic.HashSet<string> activeIds)
        {
            // activeIds stays null whenever the method throws, so a caller sees it filled only
            // after a fully validated response.
            activeIds = null;
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(apiKey))
                throw new System.InvalidOperationException("Project identity and Momentum access are required before numbering new packages.");
            try
            {
                // Adds TLS 1.2 to the process-wide allowed protocols without removing any already
                // enabled, and this repeats before every request.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = Timeout })
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    // The project id is the only request field; the response must list both
                    // reserved identifiers and current spools.
                    var body = new Newtonsoft.Json.Linq.JObject {["projectId"] = projectId};
                    using (var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
                    using (var response = http.PostAsync(ProjectStatusEndpoint, content).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new System.InvalidOperationException("Beacon number reservation is unavailable. Retry before numbering new parts.");
                        var json = Newtonsoft.Json.Linq.JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                        var reserved = json["reservedSpoolIds"] as Newtonsoft.Json.Linq.JArray;
                        // Every reserved entry must be a JSON string; a single number or null
                        // rejects the whole response instead of being skipped, so numbering never
                        // proceeds on a partial list.
                        if (reserved == null || System.Linq.Enumerable.Any(reserved,
                            id => id.Type != Newtonsoft.Json.Linq.JTokenType.String))
                            throw new System.InvalidOperationException("Beacon number reservation is unavailable. The server must support reserved package identifiers before new parts can be numbered.");
                        var spools = json["spools"] as Newtonsoft.Json.Linq.JArray;
                        // Each spool row must likewise carry a string id, and a missing or
                        // non-string id fails verification.
                        if (spools == null || System.Linq.Enumerable.Any(spools,
                            row => row == null || row["id"]?.Type != Newtonsoft.Json.Linq.JTokenType.String))
                            throw new System.InvalidOperationException("Beacon active package identities could not be verified.");
                        // Active ids compare case-insensitively, matching the de-duplication of
                        // reserved ids below.
                        activeIds = new System.Collections.Generic.HashSet<string>(
                            System.Linq.Enumerable.Select(spools, row => (string)row["id"]), System.StringComparer.OrdinalIgnoreCase);
                        // Example: reserved ["A1", "a1", " "] yields ["A1"]; the blank entry is
                        // dropped and the second spelling folds into the first.
                        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(
                            System.Linq.Enumerable.Where(reserved.Values<string>(), id => !string.IsNullOrWhiteSpace(id)),
                            System.StringComparer.OrdinalIgnoreCase));
                    }
                }
            }
            catch (System.InvalidOperationException)
            {
                // The specific messages raised above pass through unchanged. Anything else, such
                // as a network error, a timeout or a body that isn't JSON, is replaced by the
                // single generic retry message below.
                throw;
            }
            catch
            {
                throw new System.InvalidOperationException("Could not verify reserved Beacon package numbers. No new assignments were made; retry when the connection is available.");
            }
        }
        /// <summary>
        /// Reads the project's export origin in feet. Returns null when the project
        /// does not exist yet.
        /// </summary>
        public static Autodesk.Revit.DB.XYZ TryGetProjectOriginFt(string projectId, string apiKey)
        {
            // Missing arguments throw here instead of returning null, so a null result keeps
            // meaning only that the project doesn't exist yet.
            if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(apiKey))
                throw new System.InvalidOperationException("Project identity and Momentum access are required to verify the export origin.");
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = Timeout })
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    // The project id is URL-escaped, so spaces or ampersands in it cannot split
                    // the query string.
                    var url = GetProjectEndpoint + "?projectId=" + Uri.EscapeDataString(projectId);
                    using (var resp = http.GetAsync(url).GetAwaiter().GetResult())
                    {
                        // Only 404 means "no project yet"; for any other status, success or error,
                        // the JSON body goes to ReadProjectOrigin together with the status code.
                        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                        var json = Newtonsoft.Json.Linq.JObject.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                        var ft = BeaconCompanyPolicy.ReadProjectOrigin((int)resp.StatusCode, json);
                        // ReadProjectOrigin's array is read as x, y and z in feet, and a null from
                        // it also yields null.
                        return ft == null ? null : new Autodesk.Revit.DB.XYZ(ft[0], ft[1], ft[2]);
                    }
                }
            }
            catch (System.InvalidOperationException) { throw; }
            catch { throw new System.InvalidOperationException("Could not verify the existing Beacon project origin. Retry before exporting."); }
        }

        /// <summary>
        /// Result of an upload or project update; a failure has Ok false with Error set, and the
        /// other fields are filled only on success.
        /// </summary>
        public sealed class UploadResult
        {
            public bool Ok;
            public string Url;
            public string Path;
            /// <summary>
            /// Byte count reported by the server, or the raw uncompressed length when the response
            /// omits it.
            /// </summary>
            public int Bytes;
            public string Error;
        }

        /// <summary>
        /// Upload a model to the Beacon service. Returns the URL on success.
        /// kind: "spool" or "project"
        /// refId: spool ID or project ID.
        /// format: "gltf" (JSON text), "glb" (binary) or "manifest" (JSON). Defaults to gltf.
        /// </summary>
        public static UploadResult UploadModel(byte[] gltfBytes, string kind, string refId, string apiKey, string format = "gltf")
        {
            // Bad arguments return a failed result before any network work instead of throwing.
            if (gltfBytes == null || gltfBytes.Length == 0) return new UploadResult { Ok = false, Error = "empty bytes" };
            if (string.IsNullOrEmpty(apiKey)) return new UploadResult { Ok = false, Error = "no API key configured" };
            if (kind != "spool" && kind != "project") return new UploadResult { Ok = false, Error = "kind must be spool or project" };
            if (string.IsNullOrEmpty(refId)) return new UploadResult { Ok = false, Error = "refId required" };

            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = Timeout })
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    http.DefaultRequestHeaders.Add("X-Beacon-Kind", kind);
                    // Kind, reference id and format travel as request headers, because the body
                    // holds only the compressed model.
                    http.DefaultRequestHeaders.Add("X-Beacon-Ref-Id", refId);
                    // The format header carries the caller's value verbatim even when it is not
                    // recognised, while the content type below falls back to glTF JSON for
                    // anything other than "glb" or "manifest".
                    http.DefaultRequestHeaders.Add("X-Beacon-Format", format);

                    string mime;
                    if (format == "glb") mime = "model/gltf-binary";
                    else if (format == "manifest") mime = "application/json";
                    else mime = "model/gltf+json";

                    // Gzip the payload before sending; it is sent with a gzip
                    // content encoding.
                    byte[] compressed;
                    using (var ms = new System.IO.MemoryStream())
                    {
                        // leaveOpen keeps the memory stream usable after the gzip stream is
                        // disposed. Disposing the gzip stream first writes its final block, so
                        // ToArray must come after the inner using ends.
                        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                            gz.Write(gltfBytes, 0, gltfBytes.Length);
                        // Example for the check below: 31 MiB is 32,505,856 bytes, so a 100 MB
                        // model that gzips to 20 MB uploads and one that compresses to 32 MB is
                        // refused; the megabyte figures in the message are rounded down.
                        compressed = ms.ToArray();
                    }
                    // The limit applies to the compressed size, not the raw size.
                    if (compressed.Length > 31 * 1024 * 1024)
                        return new UploadResult { Ok = false, Error = $"model too large to upload ({gltfBytes.Length / (1024 * 1024)} MB raw, {compressed.Length / (1024 * 1024)} MB compressed — over the {31} MB limit). Per-spool models still upload; only the project overview was skipped." };

                    var content = new ByteArrayContent(compressed);
                    content.Headers.ContentType = new MediaTypeHeaderValue(mime);
                    // The content type names the uncompressed format, and the gzip encoding header
                    // marks the bytes as compressed.
                    content.Headers.ContentEncoding.Add("gzip");

                    var resp = http.PostAsync(UploadEndpoint, content).GetAwaiter().GetResult();
                    var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A failure result keeps the HTTP status and at most the first 240 characters
                    // of the response body.
                    if (!resp.IsSuccessStatusCode)
                        return new UploadResult { Ok = false, Error = $"HTTP {(int)resp.StatusCode}: {Truncate(text, 240)}" };

                    // A success body that isn't a JSON object throws here and comes back as a
                    // failed result through the catch below.
                    var json = Newtonsoft.Json.Linq.JObject.Parse(text);
                    return new UploadResult
                    {
                        Ok = true,
                        Url = (string)json["url"],
                        Path = (string)json["path"],
                        Bytes = (int?)json["bytes"] ?? gltfBytes.Length,
                    };
                }
            }
            catch (Exception ex) { return new UploadResult { Ok = false, Error = ex.Message }; }
        }

        /// <summary>
        /// Sets the project's overview model and/or manifest on the Beacon service.
        /// modelStoragePath should be the `path` returned by UploadModel.
        /// </summary>
        /// <param name="projectId">Required. The project the overview is for.</param>
        /// <param name="projectName">Display name (may be empty).</param>
        /// <param name="format">"gltf" (default) or "glb"</param>
        /// <param name="manifestUrl">Optional manifest URL.</param>
        /// <param name="manifestStoragePath">Storage path from the manifest upload response.</param>
        /// <param name="manifestElementCount">Revit elements represented by the project manifest.</param>
        /// <param name="dropModel">Explicitly removes the overview model.</param>
        public static UploadResult SetProjectModel(
            string projectId,
            string projectName,
            string modelUrl,
            string modelStoragePath,
            string apiKey,
            string format = "gltf",
            string manifestUrl = null,
            string manifestStoragePath = null,
            int manifestElementCount = 0,
            bool dropModel = false,
            string mechanicalInventoryJson = null,
            Newtonsoft.Json.Linq.JObject modelOriginFt = null,
            string exportGeneration = null,
            bool fullReplace = false)
        {
            // At least one of modelUrl, manifestUrl or dropModel must be given, and these checks
            // return failed results without contacting the server.
            if (string.IsNullOrEmpty(apiKey)) return new UploadResult { Ok = false, Error = "no API key configured" };
            if (string.IsNullOrEmpty(projectId)) return new UploadResult { Ok = false, Error = "projectId required" };
            if (string.IsNullOrEmpty(modelUrl) && !dropModel && string.IsNullOrEmpty(manifestUrl)) return new UploadResult { Ok = false, Error = "modelUrl, manifestUrl, or dropModel required" };

            try
            {
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = Timeout })
                {
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    var body = new Newtonsoft.Json.Linq.JObject
                    {
                        ["projectId"] = projectId,
                        ["projectName"] = projectName ?? string.Empty,
                    };
                    // Optional fields are added only when supplied, so omitted values are absent
                    // from the body rather than sent as null or empty; modelFormat goes only with
                    // a model URL.
                    if (!string.IsNullOrEmpty(modelUrl))
                    {
                        body["modelUrl"] = modelUrl;
                        body["modelStoragePath"] = modelStoragePath ?? string.Empty;
                        body["modelFormat"] = format;
                    }
                    if (dropModel) body["dropModel"] = true;
                    if (!string.IsNullOrEmpty(manifestUrl))
                    {
                        body["manifestUrl"] = manifestUrl;
                        body["manifestStoragePath"] = manifestStoragePath ?? string.Empty;
                        body["manifestElementCount"] = manifestElementCount;
                    }
                    if (!string.IsNullOrEmpty(mechanicalInventoryJson))
                    {
                        // Parsing embeds the inventory as JSON rather than as a quoted string, and
                        // malformed text throws and becomes a failed result through the catch.
                        body["mechanicalInventory"] = Newtonsoft.Json.Linq.JToken.Parse(mechanicalInventoryJson);
                    }
                    if (modelOriginFt != null) body["modelOriginFt"] = modelOriginFt;
                    if (!string.IsNullOrEmpty(exportGeneration)) body["exportGeneration"] = exportGeneration;
                    if (fullReplace) body["fullReplace"] = true;
                    var content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    var resp = http.PostAsync(SetProjectModelEndpoint, content).GetAwaiter().GetResult();
                    var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode)
                        return new UploadResult { Ok = false, Error = $"HTTP {(int)resp.StatusCode}: {Truncate(text, 240)}" };
                    // Url echoes the caller's modelUrl and is null when only a manifest or
                    // dropModel was sent; nothing in the success body is read.
                    return new UploadResult { Ok = true, Url = modelUrl };
                }
            }
            catch (Exception ex) { return new UploadResult { Ok = false, Error = ex.Message }; }
        }

        /// <summary>
        /// Posts one batch of sheet plans (BeaconPlanUploadBatch.Serialize's body) and returns
        /// Beacon's receipt. A failed status throws with the server's text.
        /// </summary>
        internal static Newtonsoft.Json.Linq.JObject UploadPlans(string body, string apiKey, string endpoint = null)
        {
            // No argument checks happen here, and network or parse errors propagate as they are;
            // only a failure status becomes an InvalidOperationException.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            using (var http = new HttpClient { Timeout = Timeout })
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                // A non-null endpoint replaces the default plan upload address.
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var resp = http.PostAsync(endpoint ?? PlanUploadEndpoint, content).GetAwaiter().GetResult())
                {
                    var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {Truncate(text, 240)}");
                    return Newtonsoft.Json.Linq.JObject.Parse(text);
                }
            }
        }

        public static string TryReadMomentumApiKey()
        {
            return MomentumBeaconCredential.Read();
        }

        /// <summary>
        /// Null or empty text is returned as is; a 300-character body becomes its first 240
        /// characters followed by an ellipsis, 241 characters in all.
        /// </summary>
        private static string Truncate(string s, int max) =>
            string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max) + "…";
    }
}
