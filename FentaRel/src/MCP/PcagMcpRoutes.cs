/*
 * Serves the PCAG HTTP routes for the active Revit document and returns every answer, errors
 * included, as a JSON string. Handle dispatches on method and path. POST /pcag/run builds a run
 * with PcagEngine and stores it in a small process-wide cache. Later routes find that run either
 * by the GUID in the path or as the newest cached run whose HostDocTitle equals the active
 * document's title. The hierarchy routes build a HierarchyClassifier and MovementResolver from
 * PcagHierarchyRulePack.LoadOrDefault and a link-document map, and append their verdicts to
 * PcagHierarchyLog. A run must be posted first, or the run, graph, convert, conflicts and spaces
 * routes answer with a "not in cache" or "no run" error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Pcag;

namespace FentaRel.MCP
{
    public static class PcagMcpRoutes
    {
        /// <summary>
        /// Runs keyed by their RunId and shared by every open document, so lookups by id alone can
        /// return a run made from another document. Size is held near RunCacheCap by CacheRun.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, PcagRun> _runs
            = new ConcurrentDictionary<Guid, PcagRun>();
        private const int RunCacheCap = 8;

        public static string Handle(string method, string path,
            Dictionary<string, string> q, string? body, Document? doc)
        {
            // Any exception from a handler, such as a JObject.Parse failure or a bad JSON cast, is
            // turned into an {error} payload here, so callers always get a string back rather than
            // an exception.
            try
            {
                if (doc == null) return Err("no active document");
                // The exact /pcag/run match is tested before the EndsWith checks, and /convert and
                // /conflicts are POST while the /pcag/run/ prefix route below is GET. Because of
                // that the three run routes never shadow one another.
                if (method == "POST" && path == "/pcag/run")         return PostRun(doc, body);
                if (method == "POST" && path.EndsWith("/convert"))   return PostConvert(doc, path, body);
                if (method == "POST" && path.EndsWith("/conflicts"))return PostConflicts(doc, path);
                if (method == "GET"  && path == "/pcag/spaces")      return GetLatestSpaces(doc);
                if (method == "GET"  && path == "/pcag/hierarchy/table") return GetHierarchyTable();
                if (method == "GET"  && path == "/pcag/hierarchy/log")   return GetHierarchyLog(doc, q);
                if (method == "POST" && path == "/pcag/hierarchy/classify") return PostHierarchyClassify(doc, body);
                if (method == "POST" && path == "/pcag/hierarchy/resolve")  return PostHierarchyResolve(doc, body);
                if (method == "GET"  && path.StartsWith("/pcag/fab/"))
                    return Err("not implemented: " + path);
                if (method == "GET"  && path.StartsWith("/pcag/run/"))      return GetRun(path, q);
                if (method == "GET"  && path.StartsWith("/pcag/graph/"))    return GetGraph(path);
                return Err("unknown PCAG route: " + method + " " + path);
            }
            catch (Exception ex) { return Err(ex.Message); }
        }

        private static string PostRun(Document doc, string? body)
        {
            // If the body is present but fails to parse partway, assignments already made stay and
            // the rest of the filter keeps its constructor values. That is why the catch can
            // simply fall through.
            var filter = new PcagFilter();
            if (!string.IsNullOrEmpty(body))
            {
                try {
                    var j = JObject.Parse(body);
                    // Absent keys fall back to including links and inflating bounding boxes by 0.5
                    // feet.
                    filter.IncludeLinks    = j.Value<bool?>("includeLinks")  ?? true;
                    filter.BboxInflateFeet = j.Value<double?>("bboxInflateFeet") ?? 0.5;
                    var arr = j["disciplines"] as JArray;
                    // Names are parsed case-insensitively; any entry that matches no
                    // PcagDiscipline value is skipped without error.
                    if (arr != null) foreach (var d in arr)
                        if (Enum.TryParse<PcagDiscipline>((string)d, true, out var x))
                            filter.Disciplines.Add(x);
                } catch { /* fall through with defaults */ }
            }
            var eng = new PcagEngine(doc);
            var run = eng.Run(filter);
            // The run is cached before the summary is returned, so its runId is immediately usable
            // by the GET, graph, convert and conflicts routes.
            CacheRun(run);

            // Only counts and timings are returned here; the full run body is served by GET
            // /pcag/run/{id}. The block, warn and info counts each count one severity, so they add
            // up to verdictCount only when no other severity occurs.
            return PcagJson.Serialize(new
            {
                runId         = run.RunId,
                hostDocTitle  = run.HostDocTitle,
                spaceCount    = run.Spaces.Count,
                elementCount  = run.Elements.Count,
                edgeCount     = run.Edges.Count,
                verdictCount  = run.Verdicts.Count,
                blockCount    = run.Verdicts.Count(v => v.Severity == PcagSeverity.Block),
                warnCount     = run.Verdicts.Count(v => v.Severity == PcagSeverity.Warn),
                infoCount     = run.Verdicts.Count(v => v.Severity == PcagSeverity.Info),
                harvestMs     = run.HarvestMs,
                graphMs       = run.GraphMs,
                complianceMs  = run.ComplianceMs
            });
        }

        private static string GetRun(string path, Dictionary<string, string> q)
        {
            // A leading slash makes parts[0] empty, so "/pcag/run/{id}/verdicts" splits into five
            // parts with the id at index 3 and "verdicts" at index 4.
            var parts = path.Split('/');
            if (parts.Length < 4) return Err("expected /pcag/run/{id}[/verdicts]");
            if (!Guid.TryParse(parts[3], out var id)) return Err("bad run id");
            if (!_runs.TryGetValue(id, out var run)) return Err("run not in cache");

            // /pcag/run/{id}/verdicts
            if (parts.Length >= 5 && parts[4] == "verdicts")
            {
                IEnumerable<PcagVerdict> vs = run.Verdicts;
                // An unparseable severity value is ignored rather than reported, leaving the list
                // unfiltered.
                if (q.TryGetValue("severity", out var sev) && Enum.TryParse<PcagSeverity>(sev, true, out var ps))
                    vs = vs.Where(v => v.Severity == ps);
                // The space query value is compared with the ElementId value of each element's
                // PrimarySpace key. Element and verdict ids are then compared after casting to
                // int.
                if (q.TryGetValue("space", out var sp) && int.TryParse(sp, out var spaceIdInt))
                {
                    // Verdicts don't carry a SpaceKey directly; look the element up
                    // and check its PrimarySpace.
                    var inSpace = new HashSet<int>(
                        run.Elements.Where(e => e.PrimarySpace is PcagElementKey pk && pk.ElementId?.Value == spaceIdInt)
                                    .Select(e => (int)e.Key.ElementId.Value));
                    // Example: if elements 101 and 102 have PrimarySpace id 55, then ?space=55
                    // keeps only verdicts whose Element id is 101 or 102.
                    vs = vs.Where(v => inSpace.Contains((int)v.Element.ElementId.Value));
                }
                return PcagJson.Serialize(vs.ToList());
            }

            // /pcag/run/{id}
            return PcagJson.Serialize(run);
        }

        private static string GetGraph(string path)
        {
            var parts = path.Split('/');
            // For "/pcag/graph/{id}/{discipline}" the split gives five parts: id at index 3 and
            // the discipline name at index 4.
            if (parts.Length < 5) return Err("expected /pcag/graph/{id}/{discipline}");
            if (!Guid.TryParse(parts[3], out var id)) return Err("bad run id");
            if (!_runs.TryGetValue(id, out var run)) return Err("run not in cache");
            // If the discipline name does not parse, disc keeps the enum's default value. The
            // Unknown value selects elements of every discipline.
            _ = Enum.TryParse<PcagDiscipline>(parts[4], true, out var disc);

            // Node ids are the ToString form of each element key, and the same string form is used
            // to match edge endpoints below.
            var nodes = run.Elements.Where(e => disc == PcagDiscipline.Unknown || e.Discipline == disc)
                .Select(e => new {
                    Id       = e.Key.ToString(),
                    Category = e.Category.ToString(),
                    Space    = e.PrimarySpace?.ToString(),
                    System   = e.LogicalSystem == null ? 0L : e.LogicalSystem.Value
                }).ToList();
            // Edges are kept only when both endpoints are among the selected nodes. Filtering to
            // one discipline therefore drops every edge that crosses to another discipline.
            var nodeIds = new HashSet<string>(nodes.Select(n => n.Id));
            var nodeRows = nodes
                .Select(n => new {
                    data = new {
                        id       = n.Id,
                        category = n.Category,
                        space    = n.Space,
                        system   = n.System
                    }
                }).ToList();
            var edges = run.Edges.Where(e => nodeIds.Contains(e.From.ToString()) && nodeIds.Contains(e.To.ToString()))
                .Select(e => new {
                    data = new {
                        from  = e.From.ToString(),
                        to    = e.To.ToString(),
                        kind  = e.Kind.ToString(),
                        soft  = e.Soft
                    }
                }).ToList();
            return PcagJson.Serialize(new { nodes = nodeRows, edges });
        }

        // ─── MCP routes (handlers) ────────────────────────────────────

        private static string PostConvert(Document doc, string path, string? body)
        {
            // "/pcag/run/{id}/convert" splits into five parts with the run id at index 3.
            var parts = path.Split('/');
            if (parts.Length < 5) return Err("expected /pcag/run/{id}/convert");
            if (!Guid.TryParse(parts[3], out var runId)) return Err("bad run id");
            if (!_runs.TryGetValue(runId, out var run)) return Err("run not in cache");
            // Doc-binding: the run cache is process-global (a static
            // ConcurrentDictionary), so two concurrently open docs can each hold
            // a run with colliding ElementIds. Guard that the run was produced
            // from the currently active document before converting.
            if (!string.Equals(run.HostDocTitle, doc.Title, StringComparison.Ordinal))
                return Err($"run {runId} was made against \"{run.HostDocTitle}\" but the active " +
                           $"document is \"{doc.Title}\" — reopen that document or POST /pcag/run again");
            // The title check runs before the body check, so a run from another document is
            // reported even when the body is empty.
            if (string.IsNullOrEmpty(body)) return Err("missing body");

            var j = JObject.Parse(body);
            var sourceIds = new List<ElementId>();
            if (j["sourceIds"] is JArray arr)
                foreach (var s in arr) sourceIds.Add(new ElementId((long)s));
            var serviceId = j.Value<long?>("serviceId") ?? -1L;
            // A missing, zero or negative serviceId becomes InvalidElementId.
            var svc = serviceId > 0 ? new ElementId(serviceId) : ElementId.InvalidElementId;
            var discStr = j.Value<string>("discipline") ?? "hvac";
            // A missing discipline defaults to "hvac". An unrecognised name leaves disc at the
            // enum's default value.
            _ = Enum.TryParse<PcagDiscipline>(discStr, true, out var disc);

            var eng = new PcagEngine(doc);
            var result = eng.Convert(run, sourceIds, svc, disc);
            return PcagJson.Serialize(result);
        }

        private static string GetLatestSpaces(Document doc)
        {
            // Picks the most recently started cached run for the active document, matching titles
            // with ordinal, case-sensitive comparison. It gives the same result as LatestRunFor.
            var run = _runs.Values.Where(r => string.Equals(r.HostDocTitle, doc.Title, StringComparison.Ordinal))
                .OrderByDescending(r => r.UtcStartedAt).FirstOrDefault();
            if (run == null) return Err("no run for active doc — POST /pcag/run first");
            return PcagJson.Serialize(run.Spaces);
        }

        private static string GetFabServices(Document doc)
        {
            var r = LatestRunFor(doc);
            if (r == null) return Err("no run for active doc — POST /pcag/run first");
            // Null member, open-connector or design-boundary collections are reported as a count
            // of 0.
            return PcagJson.Serialize(r.FabricationSystems.Select(s => new {
                serviceId        = s.ServiceId,
                serviceName      = s.ServiceName,
                discipline       = s.Discipline.ToString(),
                memberCount      = s.Members?.Count ?? 0,
                openConnectors   = s.OpenConnectors?.Count ?? 0,
                designBoundaries = s.DesignBoundary?.Count ?? 0
            }).ToList());
        }

        private static string GetFabServiceDetail(Document doc, string path)
        {
            var r = LatestRunFor(doc);
            if (r == null) return Err("no run for active doc — POST /pcag/run first");
            var parts = path.Split('/');
            if (parts.Length < 5) return Err("expected /pcag/fab/services/{serviceId}");
            // "/pcag/fab/services/{serviceId}" splits into five parts with the service id at index
            // 4.
            if (!int.TryParse(parts[4], out var sid)) return Err("bad service id");
            var fs = r.FabricationSystems.FirstOrDefault(f => f.ServiceId == sid);
            if (fs == null) return Err("service id " + sid + " not found in latest run");
            return PcagJson.Serialize(fs);
        }

        private static string GetFabMismatches(Document doc)
        {
            var r = LatestRunFor(doc);
            if (r == null) return Err("no run for active doc — POST /pcag/run first");
            // Picks connector-mismatch edges from the newest run for the active document; null
            // endpoints serialize as null.
            return PcagJson.Serialize(r.Edges
                .Where(e => e.Kind == PcagEdgeKind.FabricationConnectorMismatch)
                .Select(e => new { from = e.From?.ToString(), to = e.To?.ToString(), note = e.Note })
                .ToList());
        }

        private static string GetFabBoundaries(Document doc)
        {
            var r = LatestRunFor(doc);
            if (r == null) return Err("no run for active doc — POST /pcag/run first");
            return PcagJson.Serialize(r.Edges
                .Where(e => e.Kind == PcagEdgeKind.FabricationDesignSeam)
                .Select(e => new { from = e.From?.ToString(), to = e.To?.ToString() })
                .ToList());
        }

        // ─── Slice 2: Hierarchy layer ───────────────────────────────────

        private static string GetHierarchyTable()
        {
            // Every tier except Unknown is ranked by the rule pack and sorted by ascending rank.
            var rules = PcagHierarchyRulePack.LoadOrDefault();
            var ranked = new List<KeyValuePair<PcagSystemTier, int>>();
            foreach (PcagSystemTier t in Enum.GetValues(typeof(PcagSystemTier)))
                if (t != PcagSystemTier.Unknown) ranked.Add(new KeyValuePair<PcagSystemTier, int>(t, rules.RankOf(t)));
            ranked.Sort((x, y) => x.Value.CompareTo(y.Value));

            return PcagJson.Serialize(new
            {
                version      = rules.Version,
                overridePath = PcagHierarchyRulePack.OverridePath(),
                ranking      = ranked.Select(kv => new
                {
                    tier            = kv.Key.ToString(),
                    rank            = kv.Value,
                    cannotMoveAround = ranked.Where(o => o.Value > kv.Value).Select(o => o.Key.ToString()).ToList()
                }).ToList(),
                precedenceExceptions = new[]
                {
                    "R1 — larger, less flexible systems win (priority order)",
                    "R2 — code-driven geometry wins (slope, rated walls, smoke control, NFPA 99)",
                    "R3 — fixed equipment locations win",
                    "R4 — branches move before mains",
                    "R5 — least rework moves",
                }
            });
        }

        private static string GetHierarchyLog(Document doc, Dictionary<string, string> q)
        {
            int count = 100;
            // TryParse writes 0 into count whenever the value is not an integer.
            if (q != null && q.TryGetValue("count", out var s)) int.TryParse(s, out count);
            // Each returned line is expected to be one JSON object. The array is built by text
            // concatenation rather than re-serialisation, so valid lines appear exactly as stored.
            var lines = PcagHierarchyLog.ReadTail(doc, count);
            // Keep only lines that parse as JSON and join them into a JSON array.
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            // Tracks whether a comma is needed; with no valid lines the result is "[]".
            bool first = true;
            foreach (var line in lines)
            {
                try {
                    // The parsed object is not used; parsing only decides whether the line is
                    // kept.
                    var jo = JObject.Parse(line);
                    if (!first) sb.Append(',');
                    sb.Append(line);
                    first = false;
                } catch { /* skip malformed */ }
            }
            sb.Append(']');
            return sb.ToString();
        }

        private static string PostHierarchyClassify(Document doc, string? body)
        {
            if (string.IsNullOrEmpty(body)) return Err("missing body");
            var j = JObject.Parse(body);
            var rules = PcagHierarchyRulePack.LoadOrDefault();
            var linkDocs = BuildLinkDocMap(doc);
            var cls = new HierarchyClassifier(doc, linkDocs, rules);
            var classes = new List<PcagHierarchyClass>();
            // A missing or non-array elementIds gives an empty result list rather than an error.
            var ids = j["elementIds"] as JArray ?? new JArray();
            foreach (var t in ids)
            {
                var eid = new ElementId((long)t);
                var el  = doc.GetElement(eid);
                // An id not found in the host document is still classified, with a null element
                // and a key carrying the requested id and an empty unique id. Every requested id
                // therefore yields one entry.
                var k   = el == null
                    ? new PcagElementKey(ElementId.InvalidElementId, eid, "")
                    : new PcagElementKey(ElementId.InvalidElementId, el.Id, el.UniqueId);
                classes.Add(cls.Classify(el, k));
            }
            return PcagJson.Serialize(classes);
        }

        private static string PostHierarchyResolve(Document doc, string? body)
        {
            if (string.IsNullOrEmpty(body)) return Err("missing body");
            var j    = JObject.Parse(body);
            long ida = j.Value<long?>("aId") ?? -1;
            long idb = j.Value<long?>("bId") ?? -1;
            // Both ids are required and must be positive, since missing keys fall back to -1.
            if (ida <= 0 || idb <= 0) return Err("expected body { aId, bId }");
            var a = doc.GetElement(new ElementId(ida));
            var b = doc.GetElement(new ElementId(idb));
            if (a == null || b == null) return Err("element(s) not found in host doc");

            var rules = PcagHierarchyRulePack.LoadOrDefault();
            var cls   = new HierarchyClassifier(doc, BuildLinkDocMap(doc), rules);
            var res   = new MovementResolver(cls, rules);
            // Keys use InvalidElementId as their first part, as in PostHierarchyClassify, because
            // both elements come from the host document.
            var ka = new PcagElementKey(ElementId.InvalidElementId, a.Id, a.UniqueId);
            var kb = new PcagElementKey(ElementId.InvalidElementId, b.Id, b.UniqueId);
            var verdict = res.Resolve(cls.Classify(a, ka), cls.Classify(b, kb), "manual");
            if (verdict == null) return Err("could not resolve pair");

            // Manual resolutions are logged with Guid.Empty as the run id and the "manual" tag, so
            // they can be told apart from scans of a cached run.
            PcagHierarchyLog.Append(doc, Guid.Empty, new[] { verdict }, "manual");
            return PcagJson.Serialize(verdict.ToRow());
        }

        private static string PostConflicts(Document doc, string path)
        {
            var parts = path.Split('/');
            // "/pcag/run/{id}/conflicts" splits into five parts with the run id at index 3.
            if (parts.Length < 5) return Err("expected /pcag/run/{id}/conflicts");
            if (!Guid.TryParse(parts[3], out var runId)) return Err("bad run id");
            if (!_runs.TryGetValue(runId, out var run)) return Err("run not in cache");
            // Same doc-binding guard as /convert.
            if (!string.Equals(run.HostDocTitle, doc.Title, StringComparison.Ordinal))
                return Err($"run {runId} was made against \"{run.HostDocTitle}\" but the active " +
                           $"document is \"{doc.Title}\" — reopen that document or POST /pcag/run again");

            var rules = PcagHierarchyRulePack.LoadOrDefault();
            var cls   = new HierarchyClassifier(doc, BuildLinkDocMap(doc), rules);
            var res   = new MovementResolver(cls, rules);
            var scan  = res.ScanRun(run);
            // The scan is stored on the cached run object itself, so later GET /pcag/run/{id}
            // responses include it. A repeated POST replaces the earlier scan.
            run.MovementScan = scan;
            PcagHierarchyLog.Append(doc, run.RunId, scan.Verdicts, "pcag-scan");

            // Counts only verdicts that require escalation; rows holds all of them.
            int escalations = scan.Verdicts.Count(v => v.EscalationRequired);
            var rows = scan.Verdicts.Select(v => v.ToRow()).ToList();
            return PcagJson.Serialize(new
            {
                runId            = run.RunId,
                candidatePairs   = scan.CandidatePairs,
                verdicts         = rows.Count,
                escalationCount  = escalations,
                truncated        = scan.Truncated,
                scanMs           = scan.ScanMs,
                logPath          = PcagHierarchyLog.LogPath(doc),
                rows             = rows,
            });
        }

        /// <summary>Build a {link instance id → linked Document} map for the
        /// active doc. Used by the classifier.</summary>
        private static Dictionary<ElementId, Document> BuildLinkDocMap(Document doc)
        {
            // Keys are link instance ids; instances whose GetLinkDocument returns null are
            // skipped.
            var map = new Dictionary<ElementId, Document>();
            // Any exception during collection is swallowed. The map keeps whatever links were
            // added before it, so the classifier may receive a partial or empty map.
            try {
                var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
                foreach (RevitLinkInstance li in links)
                {
                    Document ld = li?.GetLinkDocument();
                    if (ld != null) map[li.Id] = ld;
                }
            } catch {}
            return map;
        }

        private static PcagRun LatestRunFor(Document doc) =>
            _runs.Values.Where(r => string.Equals(r.HostDocTitle, doc.Title, StringComparison.Ordinal))
                .OrderByDescending(r => r.UtcStartedAt).FirstOrDefault();

        /// <summary>
        /// Inserts, then evicts at most one run. Example: adding a ninth run makes the count 9, and
        /// removing the run with the earliest UtcStartedAt brings it back to 8.
        /// </summary>
        private static void CacheRun(PcagRun run)
        {
            // The indexer assignment replaces an existing entry with the same RunId instead of
            // throwing.
            _runs[run.RunId] = run;
            if (_runs.Count > RunCacheCap)
            {
                // Evict oldest.
                var oldest = _runs.Values.OrderBy(r => r.UtcStartedAt).First();
                _runs.TryRemove(oldest.RunId, out _);
            }
        }
        /// <summary>
        /// Every error, from any route, has the single shape {"error": msg}.
        /// </summary>
        private static string Err(string msg) => PcagJson.Serialize(new { error = msg });
    }
}
