/*
 * PCAG hub actions, replying with JSON that carries ok and either results or an error. The
 * hierarchy actions name which of two conflicting elements should move. Trade coordination plans
 * and applies moves for one trade. Hierarchy verdicts come from a MovementResolver built on each
 * call over the host document, its loaded links and the current rule pack. Run scans a fresh PCAG
 * run, while resolve-clashes reuses the clash report kept in _lastClashReport by an earlier clash
 * detection; both log their verdicts. Coordination is two calls: plan keeps its result with the
 * document's session token, and apply uses it only in that same open document, then clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Pcag;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ================= PCAG HIERARCHY =================

        // The classifier over the host and its loaded links, with the rule pack in force.
        private static MovementResolver PcagHierarchyResolver(Document doc)
        {
            // Keyed by link instance id, so two instances of one linked file each map to its
            // document.
            var linkDocs = new Dictionary<ElementId, Document>();
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                var linked = link.GetLinkDocument();
                // Links with no loaded document are left out, so their elements reach the
                // classifier with no linked document.
                if (linked != null) linkDocs[link.Id] = linked;
            }
            // The same rule pack goes to both the classifier and the resolver, so they judge by
            // the same rules.
            var rules = PcagHierarchyRulePack.LoadOrDefault();
            return new MovementResolver(new HierarchyClassifier(doc, linkDocs, rules), rules);
        }

        /// <summary>
        /// pcag-hierarchy/run — runs PCAG over the model, scans it for runs in conflict and names,
        /// by the hierarchy rules, which one moves; the verdicts are logged.
        /// </summary>
        private static JObject PcagHierarchyRun(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var run = new PcagEngine(doc).Run(new PcagFilter());
                // The scan works on this run's elements, and its verdicts are logged under the
                // run's id with the "pcag-scan" source.
                var scan = PcagHierarchyResolver(doc).ScanRun(run);
                PcagHierarchyLog.Append(doc, run.RunId, scan.Verdicts, "pcag-scan");
                return new JObject
                {
                    ["ok"] = true,
                    ["runId"] = run.RunId.ToString(),
                    ["elementCount"] = run.Elements.Count,
                    ["candidatePairs"] = scan.CandidatePairs,
                    ["verdicts"] = scan.Verdicts.Count,
                    ["escalationCount"] = scan.Verdicts.Count(v => v.EscalationRequired),
                    ["truncated"] = scan.Truncated,
                    ["scanMs"] = scan.ScanMs,
                    ["logPath"] = PcagHierarchyLog.LogPath(doc),
                    ["rows"] = new JArray(scan.Verdicts.Select(v => JObject.FromObject(v.ToRow())))
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// pcag-hierarchy/resolve-clashes — names the mover of each clash in the kept clash report
        /// (host element against linked element) by the hierarchy rules; the verdicts are logged.
        /// </summary>
        private static JObject PcagHierarchyResolveClashes(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // The kept report must come from this same open document; no report, or one from
            // another model, is refused.
            if (_lastClashReport == null || !DocumentSessionIdentity.SameOpenDocument(_lastClashDocument, doc))
                return new JObject { ["ok"] = false, ["error"] = "Run clash detection in this model first." };
            try
            {
                var resolver = PcagHierarchyResolver(doc);
                var verdicts = new List<PcagMovementVerdict>();
                var rows = new JArray();
                for (int i = 0; i < _lastClashReport.Clashes.Count; i++)
                {
                    var clash = _lastClashReport.Clashes[i];
                    // Only clashes with both a host and a linked element are resolved; the others
                    // are skipped yet still count in "clashes".
                    if (clash.HostElementId == null || clash.LinkedElementId == null) continue;
                    // The host key uses InvalidElementId as its link id, and a linked clash
                    // without a link instance id falls back to the same.
                    var verdict = resolver.Resolve(
                        new PcagElementKey(ElementId.InvalidElementId, clash.HostElementId, clash.HostUniqueId),
                        new PcagElementKey(clash.LinkInstanceId ?? ElementId.InvalidElementId, clash.LinkedElementId, clash.LinkedUniqueId),
                        "clash");
                    // Clashes the resolver gives no verdict for add no row.
                    if (verdict == null) continue;
                    verdict.ClashPoint = clash.ClashPoint;
                    verdicts.Add(verdict);
                    var row = JObject.FromObject(verdict.ToRow());
                    // clashId uses the index in the full report, for example "c4" for the fifth
                    // clash, so ids keep pointing at the same clash even when earlier ones were
                    // skipped.
                    row["clashId"] = "c" + i;
                    if (clash.ClashPoint != null) row["point"] = new JArray(clash.ClashPoint.X, clash.ClashPoint.Y, clash.ClashPoint.Z);
                    rows.Add(row);
                }
                // These verdicts have no PCAG run, so they are logged with Guid.Empty as the run
                // id and the "clash" source.
                PcagHierarchyLog.Append(doc, Guid.Empty, verdicts, "clash");
                return new JObject
                {
                    ["ok"] = true,
                    ["clashes"] = _lastClashReport.Clashes.Count,
                    ["verdicts"] = verdicts.Count,
                    ["escalationCount"] = verdicts.Count(v => v.EscalationRequired),
                    ["reportId"] = _lastClashReportId,
                    ["rows"] = rows
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// pcag-hierarchy/zoom — selects and shows the given host element ids, or the host sides of
        /// a verdict row by its mover and holder keys ("E12"; a linked "L3:E12" cannot be selected).
        /// </summary>
        private static JObject PcagHierarchyZoom(UIDocument uidoc, JObject p)
        {
            var doc = uidoc?.Document;
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // Explicit ids come first; null entries are kept here and dropped below.
            var values = (p?["ids"] as JArray)?.Select(t => (long?)t).ToList() ?? new List<long?>();
            // Only host keys are added, so "E12" gives 12, while a linked key such as "L3:E12"
            // fails the "E" prefix test and is ignored.
            foreach (string key in new[] { (string)p?["mover"], (string)p?["holder"] })
                if (key != null && key.StartsWith("E", StringComparison.Ordinal) && long.TryParse(key.Substring(1), out long value))
                    values.Add(value);
            // Non-positive and duplicate ids are dropped, and so are ids not found in this
            // document; the selection then names only existing elements.
            var ids = values.Where(v => v.HasValue && v.Value > 0).Select(v => new ElementId(v.Value))
                .Distinct().Where(id => doc.GetElement(id) != null).ToList();
            if (ids.Count == 0) return new JObject { ["ok"] = false, ["error"] = "Nothing to show in this model." };
            try
            {
                uidoc.Selection.SetElementIds(ids);
                uidoc.ShowElements(ids);
                return new JObject { ["ok"] = true, ["selected"] = ids.Count };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ================= PCAG TRADE COORDINATION =================

        /// <summary>
        /// Plans how the chosen trade's runs (the selection, else all of them) move out of the way
        /// of higher-ranked systems, and keeps the plan for coordinate-apply.
        /// </summary>
        private static JObject PcagCoordinatePlan(Document doc, UIDocument uidoc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // Trade names parse case-insensitively; an empty or unparsable trade, or the
                // Unknown tier, is refused.
                if (!Enum.TryParse((string)p?["trade"] ?? "", true, out PcagSystemTier trade) || trade == PcagSystemTier.Unknown)
                    return new JObject { ["ok"] = false, ["error"] = "Choose the trade to coordinate." };
                // Clearance is in inches, 1 when the payload gives none.
                double clearanceIn = (double?)p?["clearanceIn"] ?? 1.0;
                // A selection narrows the plan to its runs; with none, the whole trade is planned.
                ICollection<ElementId> selection = uidoc?.Selection.GetElementIds();
                var plan = new TradeCoordinationService(doc).BuildPlan(trade, clearanceIn, selection);
                // The plan is stored together with the document's session token, so apply can
                // check that it runs against the model that was planned.
                _lastCoordinatePlan = plan;
                _lastCoordinatePlanDoc = DocumentSessionIdentity.GetToken(doc);
                return new JObject
                {
                    ["ok"] = true,
                    ["trade"] = plan.TradeTier,
                    ["clearanceIn"] = plan.ClearanceIn,
                    ["truncated"] = plan.Truncated,
                    ["conflictsWhereTradeHolds"] = plan.ConflictsWhereTradeHolds,
                    ["items"] = JArray.FromObject(plan.Items)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Applies the kept plan's chosen items (all ready items when none are named).</summary>
        private static JObject PcagCoordinateApply(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // Refused when no plan is kept or it was made in another open document.
            if (_lastCoordinatePlan == null || _lastCoordinatePlanDoc != DocumentSessionIdentity.GetToken(doc))
                return new JObject { ["ok"] = false, ["error"] = "Plan the coordination in this model first." };
            try
            {
                // Item ids are read as ints; an absent list becomes an empty one.
                var ids = (p?["itemIds"] as JArray)?.Select(t => (int)t).ToList() ?? new List<int>();
                var result = new TradeCoordinationService(doc).Apply(_lastCoordinatePlan, ids);
                // ok only when no item failed; a partial success still reports how many were
                // applied.
                var reply = new JObject
                {
                    ["ok"] = result.Failed == 0,
                    ["applied"] = result.Applied,
                    ["failed"] = result.Failed,
                    ["failures"] = new JArray(result.Failures)
                };
                result.Tags?.AddTo(reply, "info");
                // A plan is used once: the moved runs make it stale.
                _lastCoordinatePlan = null;
                // The plan is cleared even after partial failures; only an exception leaves it
                // kept.
                _lastCoordinatePlanDoc = null;
                return reply;
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
