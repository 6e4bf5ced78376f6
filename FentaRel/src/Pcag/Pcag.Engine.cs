/*
 * Runs a staged analysis over the open document and keeps the result in a PcagRun. Spaces are
 * indexed first, and their spatial index feeds the hosted-element harvest. The harvested elements
 * and a map of loaded link documents then feed the system graph, whose systems and connector
 * mismatches feed the compliance rules, with an optional movement-conflict scan appended last. Run
 * builds everything, while Refresh reuses a prior run's spaces and elements and repeats only the
 * graph and rule stages. Run, Refresh and an accepted Convert each write the run to a per-document
 * JSON folder pruned to the 20 newest files, and any failure while writing is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Pcag
{
    /// <summary>
    /// Orchestrator. Owns the run pipeline: index spaces -> harvest hosted -> build edges ->
    /// run rules -> produce run. Refresh() reuses cached geometry and only re-runs the
    /// graph + rule passes (the expensive part on big multi-link models).
    /// </summary>
    public sealed class PcagEngine
    {
        public const string ProvenanceParamRunId = "FentaRel_PcagRunId";
        public const string ProvenanceParamSourceId = "FentaRel_PcagSourceUniqueId";
        public const string ProvenanceParamStamp = "FentaRel_PcagComplianceStamp";

        private readonly Document _doc;

        public PcagEngine(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        public PcagRun Run(PcagFilter filter)
        {
            // A null filter becomes a default one, with IncludeLinks true and movement resolution
            // off, and it is stored on the run so Refresh can read it later.
            filter = filter ?? new PcagFilter();
            var run = new PcagRun
            {
                RunId = Guid.NewGuid(),
                UtcStartedAt = DateTime.UtcNow,
                HostDocPath = _doc.PathName ?? string.Empty,
                HostDocTitle = _doc.Title ?? string.Empty,
                Filter = filter
            };

            // One stopwatch is restarted per stage, so each *Ms field holds that stage's own time;
            // HarvestMs covers space indexing plus the harvest, and building the link map falls
            // between reads and is counted in no stage.
            var sw = Stopwatch.StartNew();
            var idx = new SpaceIndexer(_doc, filter);
            idx.Run();
            run.Spaces = idx.Records;
            // The harvester takes the indexer's spatial structure, so indexing must finish before
            // it is created.
            var harvester = new HostedAcquirer(_doc, filter, idx.Bvh);
            harvester.Run();
            run.Elements = harvester.Records;
            run.HarvestMs = sw.ElapsedMilliseconds;

            // Keys are link instance ids; when links are excluded the map is empty and the graph
            // and rules get no link documents.
            var linkInstMap = BuildLinkDocMap(filter.IncludeLinks);
            sw.Restart();
            var graph = new SystemGraph(_doc, run.Elements, linkInstMap);
            graph.Build();
            run.Edges = graph.Edges;
            run.FabricationSystems = graph.FabricationSystems();
            run.GraphMs = sw.ElapsedMilliseconds;

            sw.Restart();
            // The rules consume the graph's systems and connector mismatches, so the graph must be
            // built before this engine is created.
            var engine = new ComplianceEngine(_doc, run.Elements, linkInstMap,
                                              run.FabricationSystems,
                                              graph.FabConnectorMismatches());
            engine.Run();
            run.Verdicts = engine.Verdicts;
            run.ComplianceMs = sw.ElapsedMilliseconds;

            // Movement verdicts are appended to the same Verdicts list, so the Block gate in
            // Convert sees them; the scan itself is kept in MovementScan and logged under the run
            // id.
            if (filter.ResolveMovementConflicts)
            {
                sw.Restart();
                var hierarchyRulePack = PcagHierarchyRulePack.LoadOrDefault();
                var classifier = new HierarchyClassifier(_doc, linkInstMap, hierarchyRulePack);
                var resolver = new MovementResolver(classifier, hierarchyRulePack);
                run.MovementScan = resolver.ScanRun(run);
                run.Verdicts.AddRange(MovementResolver.AsComplianceVerdicts(run.MovementScan.Verdicts));
                PcagHierarchyLog.Append(_doc, run.RunId, run.MovementScan.Verdicts, "pcag-scan");
                run.MovementMs = sw.ElapsedMilliseconds;
            }

            run.UtcFinishedAt = DateTime.UtcNow;
            // Persisted after the finish time is set, so the file carries the complete run.
            TryPersist(run);
            return run;
        }

        /// <summary>Validates, synthesises and writes the converted copy for a set of selected source ids.</summary>
        public PcagConversionResult Convert(PcagRun run,
                                            System.Collections.Generic.ICollection<ElementId> sourceIds,
                                            ElementId fabricationServiceId,
                                            PcagDiscipline discipline)
        {
            if (run == null) throw new ArgumentNullException(nameof(run));

            // Gate: any Block-tier verdict on the selection refuses the whole conversion.
            var blockedIds = new System.Collections.Generic.HashSet<ElementId>(
                run.Verdicts.Where(v => v.Severity == PcagSeverity.Block).Select(v => v.Element.ElementId));
            if (sourceIds.Any(id => blockedIds.Contains(id)))
            {
                var blocked = sourceIds.Where(id => blockedIds.Contains(id)).ToList();
                // A refused conversion keeps Success false, is neither added to run.Conversions
                // nor persisted; three blocked ids give the reason "selection contains 3
                // element(s) with Block-tier verdicts".
                return new PcagConversionResult
                {
                    RunId = run.RunId,
                    SourceIds = sourceIds.ToList(),
                    FailureReason = "selection contains " + blocked.Count + " element(s) with Block-tier verdicts"
                };
            }

            var service = new PcagConversionService(_doc);
            var result = service.Convert(run.RunId, sourceIds, fabricationServiceId, discipline);
            // Results accumulate on the run, and because the file name comes from UtcStartedAt
            // this write replaces the run's earlier file.
            run.Conversions.Add(result);
            TryPersist(run);
            return result;
        }

        public PcagRun Refresh(PcagRun previous)
        {
            // With no prior run there is nothing to reuse, so a full Run with a default filter
            // takes place.
            if (previous == null) return Run(new PcagFilter());
            var sw = Stopwatch.StartNew();
            // A run with no Filter is treated as including links; Spaces and Elements are reused
            // as they are and are not re-harvested.
            var linkInstMap = BuildLinkDocMap(previous.Filter?.IncludeLinks ?? true);
            var graph = new SystemGraph(_doc, previous.Elements, linkInstMap);
            graph.Build();
            previous.Edges = graph.Edges;
            previous.FabricationSystems = graph.FabricationSystems();
            previous.GraphMs = sw.ElapsedMilliseconds;

            sw.Restart();
            var engine = new ComplianceEngine(_doc, previous.Elements, linkInstMap,
                                              previous.FabricationSystems,
                                              graph.FabConnectorMismatches());
            engine.Run();
            // Verdicts is replaced by the compliance engine's list alone and the movement scan is
            // not repeated, so MovementScan and MovementMs keep their earlier values while the
            // movement verdicts appended by Run are no longer in Verdicts.
            previous.Verdicts = engine.Verdicts;
            previous.ComplianceMs = sw.ElapsedMilliseconds;
            previous.UtcFinishedAt = DateTime.UtcNow;
            TryPersist(previous);
            return previous;
        }

        /// <summary>Maps each loaded link instance to its link document.</summary>
        private Dictionary<ElementId, Document> BuildLinkDocMap(bool includeLinks)
        {
            var map = new Dictionary<ElementId, Document>();
            if (!includeLinks) return map;

            var collector = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance));
            foreach (RevitLinkInstance inst in collector)
            {
                // An instance whose link document is not loaded yields null and is left out of the
                // map.
                var ld = inst?.GetLinkDocument();
                if (ld != null) map[inst.Id] = ld;
            }
            return map;
        }

        private void TryPersist(PcagRun run)
        {
            // Persistence is best-effort: a read-only host or missing AppData must not kill the run.
            // The run lives in memory for the Compliance view either way.
            try
            {
                string dir = ResolveRunDir();
                // A null directory, returned when ResolveRunDir fails, ends persistence without
                // writing.
                if (string.IsNullOrEmpty(dir)) return;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The name has one-second resolution, so two runs started in the same second share
                // a file and the later write wins.
                string name = run.UtcStartedAt.ToString("yyyyMMddTHHmmssZ") + ".pcagrun.json";
                string path = Path.Combine(dir, name);
                string json = PcagJson.Serialize(run);
                File.WriteAllText(path, json);

                var dirInfo = new DirectoryInfo(dir);
                // Keeps the 20 newest files by last write time: with 23 files, indices 20 to 22
                // are deleted, and a file that fails to delete stays without stopping the loop.
                var files = dirInfo.GetFiles("*.pcagrun.json").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                for (int i = 20; i < files.Count; i++)
                {
                    try { files[i].Delete(); } catch { /* leave on disk; harmless */ }
                }
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Builds Pcag/&lt;sanitized title&gt;/runs under the user data directory; any exception
        /// yields null.
        /// </summary>
        private string ResolveRunDir()
        {
            try
            {
                string title = SanitizeForPath(_doc.Title ?? "untitled");
                return Path.Combine(App.UserDataDir, "Pcag", title, "runs");
            }
            catch
            {
                return null;
            }
        }

        private static string SanitizeForPath(string s)
        {
            // Each character not allowed in a file name becomes '_', so a title "A/B" maps to
            // folder "A_B" and the length is kept.
            var invalid = Path.GetInvalidFileNameChars();
            var builder = new System.Text.StringBuilder(s.Length);
            foreach (var c in s) builder.Append(Array.IndexOf(invalid, c) < 0 ? c : '_');
            return builder.ToString();
        }
    }
}
