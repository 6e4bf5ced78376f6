/*
 * Builds JSON event records that describe a PCAG analysis run, or the outcome of a PCAG
 * conversion, for a Revit document, and posts them to a fixed HTTP endpoint in the background.
 * Each public Queue method first drops calls with null inputs. It then builds the whole payload on
 * the calling thread, because the Build call is evaluated as the argument to Queue, and only the
 * finished JObject is handed to a Task.Run worker. The worker's Post call sends nothing when no
 * API key is available, and any exception it raises is swallowed. Shared helpers trim and cap
 * every text field (Safe) and replace document paths with SHA-256 hashes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FentaRel.Pcag;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    internal static class PcagKnowledgeClient
    {
        private const string Endpoint = "https://knowledge.example/recordPcagKnowledgeEvent";
        /// <summary>
        /// One static client is reused by every post. A request that runs past 15 seconds throws on
        /// the worker thread, and the catch in Queue absorbs it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static void QueueRunCompleted(Autodesk.Revit.DB.Document doc, PcagRun run, string source)
        {
            // A missing document or run skips the event silently instead of throwing into the
            // caller.
            if (doc == null || run == null) return;
            Queue(BuildRunCompleted(doc, run, source));
        }

        public static void QueueConversionOutcome(Autodesk.Revit.DB.Document doc, PcagRun run, PcagConversionResult result, PcagDiscipline discipline, int serviceId, string source)
        {
            if (doc == null || run == null || result == null) return;
            Queue(BuildConversionOutcome(doc, run, result, discipline, serviceId, source));
        }

        /// <summary>
        /// The payload is already fully built here, so the worker never reads the Revit document or
        /// the run; they may change after this returns without affecting what is sent.
        /// </summary>
        private static void Queue(JObject payload)
        {
            Task.Run(() =>
            {
                try { Post(payload); }
                catch { /* Best-effort only; PCAG must never fail because knowledge capture failed. */ }
            });
        }

        private static void Post(JObject payload)
        {
            // The key is read again on every post, so a key that appears or disappears takes
            // effect on the next event. A blank key ends the post without sending anything.
            string apiKey = BeaconUploader.TryReadMomentumApiKey();
            if (string.IsNullOrWhiteSpace(apiKey)) return;

            // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols that
            // are already enabled.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            using (var req = new HttpRequestMessage(HttpMethod.Post, Endpoint))
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                req.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // This blocks only the worker thread. The status code is not checked, so a
                // non-success response ends the post without an error.
                using (var resp = Http.SendAsync(req).GetAwaiter().GetResult())
                {
                    // The response body is read to the end and discarded.
                    resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
        }

        private static JObject BuildRunCompleted(Autodesk.Revit.DB.Document doc, PcagRun run, string source)
        {
            // These three separate passes count only Block, Warn and Info verdicts. A verdict with
            // any other severity still counts in the total "verdicts" field.
            int blockCount = run.Verdicts.Count(v => v.Severity == PcagSeverity.Block);
            int warnCount = run.Verdicts.Count(v => v.Severity == PcagSeverity.Warn);
            int infoCount = run.Verdicts.Count(v => v.Severity == PcagSeverity.Info);

            // The top-level severity is the worst level present. For example, 0 block and 3 warn
            // give "warn", and no block or warn verdicts give "info". Success is always true for
            // this event type.
            var payload = new JObject
            {
                ["eventType"] = "pcag.run.completed",
                ["source"] = Safe(source, 120) ?? "fentarel-pcag",
                ["occurredUtc"] = DateTime.UtcNow.ToString("o"),
                ["project"] = BuildProject(doc),
                ["document"] = BuildDocument(doc),
                ["pcag"] = new JObject
                {
                    ["runId"] = run.RunId.ToString(),
                    ["hostDoc"] = Safe(run.HostDocTitle, 260),
                    ["startedUtc"] = run.UtcStartedAt.ToString("o"),
                    ["finishedUtc"] = run.UtcFinishedAt.ToString("o"),
                    ["spaces"] = run.Spaces.Count,
                    ["elements"] = run.Elements.Count,
                    ["edges"] = run.Edges.Count,
                    ["fabricationSystems"] = run.FabricationSystems.Count,
                    ["verdicts"] = run.Verdicts.Count,
                    ["blockCount"] = blockCount,
                    ["warnCount"] = warnCount,
                    ["infoCount"] = infoCount,
                    ["harvestMs"] = run.HarvestMs,
                    ["graphMs"] = run.GraphMs,
                    ["complianceMs"] = run.ComplianceMs,
                },
                ["context"] = new JObject
                {
                    ["includeLinks"] = run.Filter.IncludeLinks,
                    ["bboxInflateFeet"] = run.Filter.BboxInflateFeet,
                    ["disciplines"] = new JArray((run.Filter.Disciplines ?? new System.Collections.Generic.List<PcagDiscipline>())
                        .Select(d => d.ToString())),
                },
                ["outcome"] = new JObject
                {
                    ["success"] = true,
                    ["severity"] = blockCount > 0 ? "block" : warnCount > 0 ? "warn" : "info"
                },
                ["evidence"] = new JObject
                {
                    ["edgeKinds"] = EdgeKindCounts(run),
                    ["topVerdicts"] = TopVerdicts(run),
                    ["fabricationSystems"] = FabSystemSummary(run),
                },
                ["summaryText"] = $"PCAG run {run.RunId} finished for {doc.Title}: {run.Elements.Count} elements, {run.Edges.Count} edges, {blockCount} block, {warnCount} warn, {infoCount} info.",
                ["training"] = new JObject
                {
                    ["labels"] = new JArray("pcag", "analysis", "model-knowledge"),
                    ["confidence"] = 0.9,
                    ["privacyTier"] = "tenant",
                    ["reusable"] = true,
                },
            };
            return payload;
        }

        /// <summary>
        /// Both ID lists are capped at 200 by ElementIdArray, so sourceCount keeps the full source
        /// count. Confidence is 0.85 for a successful conversion and 0.72 for a failed one.
        /// </summary>
        private static JObject BuildConversionOutcome(Autodesk.Revit.DB.Document doc, PcagRun run, PcagConversionResult result, PcagDiscipline discipline, int serviceId, string source)
        {
            return new JObject
            {
                ["eventType"] = "pcag.conversion.outcome",
                ["source"] = Safe(source, 120) ?? "fentarel-pcag",
                ["occurredUtc"] = DateTime.UtcNow.ToString("o"),
                ["project"] = BuildProject(doc),
                ["document"] = BuildDocument(doc),
                ["pcag"] = new JObject
                {
                    ["runId"] = run.RunId.ToString(),
                    ["hostDoc"] = Safe(run.HostDocTitle, 260),
                },
                ["action"] = new JObject
                {
                    ["command"] = "pcag-convert",
                    ["discipline"] = discipline.ToString(),
                    ["serviceId"] = serviceId,
                    ["sourceCount"] = result.SourceIds.Count,
                },
                ["outcome"] = new JObject
                {
                    ["success"] = result.Success,
                    ["convertedIds"] = ElementIdArray(result.ConvertedIds),
                    ["sourceIds"] = ElementIdArray(result.SourceIds),
                    ["serviceGaps"] = new JArray((result.ServiceGaps ?? new System.Collections.Generic.List<string>()).Select(g => Safe(g, 500))),
                    ["failureReason"] = Safe(result.FailureReason, 1200),
                    ["graphIsomorphic"] = result.GraphIsomorphic,
                },
                ["summaryText"] = result.Success
                    ? $"PCAG conversion succeeded for {result.ConvertedIds.Count} elements in {doc.Title}."
                    : $"PCAG conversion failed for {result.SourceIds.Count} source elements in {doc.Title}: {result.FailureReason}",
                ["training"] = new JObject
                {
                    ["labels"] = new JArray("pcag", "conversion", discipline.ToString().ToLowerInvariant()),
                    ["confidence"] = result.Success ? 0.85 : 0.72,
                    ["privacyTier"] = "tenant",
                    ["reusable"] = true,
                },
            };
        }

        /// <summary>
        /// Reading ProjectInformation is wrapped in a try, so a failure there yields an empty
        /// project object. Each field is added only when its parameter has a non-blank value.
        /// </summary>
        private static JObject BuildProject(Autodesk.Revit.DB.Document doc)
        {
            var project = new JObject();
            Autodesk.Revit.DB.ProjectInfo info = null;
            try { info = doc.ProjectInformation; } catch { }
            if (info != null)
            {
                Add(project, "name", ReadParam(info, Autodesk.Revit.DB.BuiltInParameter.PROJECT_NAME));
                Add(project, "number", ReadParam(info, Autodesk.Revit.DB.BuiltInParameter.PROJECT_NUMBER));
                Add(project, "client", ReadParam(info, Autodesk.Revit.DB.BuiltInParameter.CLIENT_NAME));
                Add(project, "address", ReadParam(info, Autodesk.Revit.DB.BuiltInParameter.PROJECT_ADDRESS));
            }
            return project;
        }

        private static JObject BuildDocument(Autodesk.Revit.DB.Document doc)
        {
            // An unsaved document has a blank PathName, so modelKey falls back to hashing the
            // title. For example, a document titled "Project1" hashes "Project1", while pathHash
            // is null because Sha256 returns null for an empty string.
            string path = !string.IsNullOrWhiteSpace(doc.PathName) ? doc.PathName : doc.Title;
            return new JObject
            {
                ["title"] = Safe(doc.Title, 260),
                ["modelKey"] = Sha256(path),
                ["pathHash"] = Sha256(doc.PathName ?? ""),
                ["isWorkshared"] = doc.IsWorkshared,
            };
        }

        private static JObject EdgeKindCounts(PcagRun run)
        {
            var o = new JObject();
            // Groups are ordered by the kind's name, so the JSON keys come out in the same order
            // on every run.
            foreach (var group in run.Edges.GroupBy(e => e.Kind).OrderBy(g => g.Key.ToString()))
                o[group.Key.ToString()] = group.Count();
            return o;
        }

        private static JArray TopVerdicts(PcagRun run)
        {
            var arr = new JArray();
            // Verdicts are sorted by the highest Severity enum value first, with ties broken by
            // RuleId. Only the first 40 are sent.
            foreach (var v in run.Verdicts.OrderByDescending(v => v.Severity).ThenBy(v => v.RuleId).Take(40))
            {
                arr.Add(new JObject
                {
                    ["element"] = v.Element.ToString(),
                    ["ruleId"] = Safe(v.RuleId, 120),
                    ["codeSection"] = Safe(v.CodeSection, 200),
                    ["severity"] = v.Severity.ToString(),
                    ["discipline"] = Safe(v.Discipline, 80),
                    ["evidence"] = Safe(v.Evidence, 700),
                });
            }
            return arr;
        }

        private static JArray FabSystemSummary(PcagRun run)
        {
            var arr = new JArray();
            // Only the first 60 systems are sent, in the run's existing order, while the total
            // count appears under pcag.fabricationSystems.
            foreach (var system in run.FabricationSystems.Take(60))
            {
                arr.Add(new JObject
                {
                    ["serviceId"] = system.ServiceId,
                    ["serviceName"] = Safe(system.ServiceName, 220),
                    ["discipline"] = system.Discipline.ToString(),
                    ["memberCount"] = system.Members.Count,
                    ["openConnectorCount"] = system.OpenConnectors.Count,
                    ["designBoundaryCount"] = system.DesignBoundary.Count,
                });
            }
            return arr;
        }

        private static JArray ElementIdArray(System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.ElementId> ids)
        {
            var arr = new JArray();
            if (ids == null) return arr;
            // Take(200) applies before null IDs are skipped, so a list that contains nulls yields
            // fewer than 200 entries.
            foreach (var id in ids.Take(200))
                if (id != null) arr.Add(id.Value);
            return arr;
        }

        /// <summary>
        /// Returns a text parameter's raw string, or otherwise its formatted display value. A null
        /// element, a missing parameter or any thrown exception gives null.
        /// </summary>
        private static string ReadParam(Autodesk.Revit.DB.Element e, Autodesk.Revit.DB.BuiltInParameter bip)
        {
            if (e == null) return null;
            try
            {
                var p = e.get_Parameter(bip);
                if (p == null) return null;
                return p.AsString() ?? p.AsValueString();
            }
            catch { return null; }
        }

        /// <summary>
        /// The key is written only when the value is still non-blank after trimming and truncating
        /// to 260 characters, so absent fields are omitted rather than sent as null.
        /// </summary>
        private static void Add(JObject o, string key, string value)
        {
            value = Safe(value, 260);
            if (!string.IsNullOrWhiteSpace(value)) o[key] = value;
        }

        /// <summary>
        /// Blank input returns null, which lets callers apply "??" defaults, as source does with
        /// "fentarel-pcag". Trimming happens before truncating; for example, "  abcdef " with max 3
        /// gives "abc".
        /// </summary>
        private static string Safe(string value, int max)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            return value.Length <= max ? value : value.Substring(0, max);
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, or null for null or empty input, so an empty path
        /// never produces a hash.
        /// </summary>
        private static string Sha256(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
