/*
 * Builds the hanger-diagnostics response for hosts named either by UniqueId or by the current
 * Revit selection. Read resolves each host through AddHost, which writes one row per host and
 * collects the UniqueIds that go to CatalogHangerAutoPlacement.ReadDiagnostics. The diagnostics
 * are then copied into the result alongside fixed coverage notes. The abandoned callback is polled
 * between steps so a dropped request stops early. In selection scope the selection is read again
 * at the end, so a change made during the read becomes an error instead of a mismatched answer.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using FentaRel.Services.Hangers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.MCP
{
    internal static class ProjectHangerInspection
    {
        /// <summary>
        /// Outside selection scope, uniqueIds must be present, as Validate requires, because a null
        /// value would make Split throw.
        /// </summary>
        internal static void Read(Document doc, UIApplication app, IDictionary<string, string> query, JObject result, Func<bool> abandoned)
        {
            void CheckCancelled()
            {
                if (abandoned?.Invoke() ?? false) throw new OperationCanceledException("Hanger inspection was cancelled.");
            }
            CheckCancelled();
            var scope = ProjectControlPolicy.Value(query, "scope");
            if (scope == "selection" && !FabricationConnectorMonitoring.Ready)
                throw new InvalidOperationException("Selection change monitoring is unavailable. Reopen Revit before inspecting selected hangers.");
            // The selection revision is captured before any ids are read, so the later comparison
            // can detect a change made while hosts were being resolved.
            var selectionRevision = FabricationConnectorMonitoring.ScopeRevision("selection");
            var selectionIds = scope == "selection" ? SelectionIds(app) : null;
            var hosts = new JArray();
            var requested = new List<string>();
            if (selectionIds != null)
            {
                foreach (var id in selectionIds)
                {
                    CheckCancelled();
                    AddHost(doc.GetElement(new ElementId(id)), null, id, hosts, requested);
                }
            }
            else
            {
                foreach (var uid in ProjectControlPolicy.Value(query, "uniqueIds").Split('|'))
                {
                    CheckCancelled();
                    AddHost(doc.GetElement(uid), uid, null, hosts, requested);
                }
            }
            CheckCancelled();
            // DeepClone gives the result its own copy of the diagnostics token.
            var diagnostic = ((JToken)CatalogHangerAutoPlacement.ReadDiagnostics(doc, requested)).DeepClone();
            CheckCancelled();
            // Compares sorted id arrays, so the same selection made in a different order still
            // matches. Lost monitoring readiness or a new selection revision also aborts.
            if (scope == "selection" && (!FabricationConnectorMonitoring.Ready
                || FabricationConnectorMonitoring.ScopeRevision("selection") != selectionRevision
                || !selectionIds.SequenceEqual(SelectionIds(app))))
                throw new InvalidOperationException("The selection changed during hanger inspection. Read the selected hosts again.");
            result["coverage"] = new JObject
            {
                ["scope"] = "host-project", ["completeModelScan"] = false, ["geometry"] = "none",
                ["currentBridgeSessionOnly"] = true,
                ["limitations"] = new JArray("Only explicitly requested or selected native pipe and fabrication hosts are inspected.",
                    "History contains captured automatic attempts only. Empty history does not prove that placement succeeded, failed or ran.",
                    "No current settings, fabrication database, geometry or complete project scan is read.")
            };
            result["hangerDiagnosticProtocolVersion"] = 1;
            result["scope"] = scope;
            result["maxHosts"] = ProjectControlPolicy.MaxHangerDiagnosticHosts;
            result["hosts"] = hosts;
            result["automaticPlacement"] = diagnostic;
        }

        private static long[] SelectionIds(UIApplication app)
        {
            var ids = (app.ActiveUIDocument?.Selection.GetElementIds()) ?? throw new InvalidOperationException("The active selection is unavailable.");
            if (ids.Count > ProjectControlPolicy.MaxHangerDiagnosticHosts)
                throw new InvalidOperationException("Select no more than 10 hosts for hanger diagnostics.");
            // Sorted ascending so that SequenceEqual in Read compares membership rather than
            // selection order.
            return ids.Select(id => id.Value).OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Each row starts as missing. A missing element requested by UniqueId is still passed on
        /// to diagnostics, while a missing selected id is not.
        /// </summary>
        private static void AddHost(Element element, string requestedUid, long? selectedId, JArray rows, List<string> requested)
        {
            var row = new JObject
            {
                ["uniqueId"] = requestedUid, ["elementId"] = selectedId, ["category"] = null,
                ["status"] = "missing", ["hostKind"] = null
            };
            if (element == null)
            {
                if (requestedUid != null) requested.Add(requestedUid);
                rows.Add(row); return;
            }
            // A resolved element that is invalid, whose id no longer matches the request, or whose
            // UniqueId fails the policy check aborts the whole read.
            if (!element.IsValidObject || (requestedUid != null && element.UniqueId != requestedUid)
                || (selectedId.HasValue && element.Id.Value != selectedId.Value)
                || !ProjectControlPolicy.UniqueId(element.UniqueId))
                throw new InvalidOperationException("A requested host identity changed during hanger inspection.");
            row["uniqueId"] = element.UniqueId; row["elementId"] = element.Id.Value;
            row["category"] = element.Category?.Name;
            // Pipes and non-hanger fabrication parts are supported. A fabrication hanger gets
            // status excluded and hostKind fabrication-part, and its UniqueId is not sent to
            // diagnostics.
            var supported = element is Pipe || (element is FabricationPart part && !part.IsAHanger());
            row["status"] = supported ? "present" : "excluded";
            row["hostKind"] = element is Pipe ? "system-pipe" : element is FabricationPart ? "fabrication-part" : null;
            if (supported) requested.Add(element.UniqueId);
            else row["reason"] = "Only native pipe and fabrication hosts are supported; hanger elements are excluded.";
            rows.Add(row);
        }
    }
}
