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
                if (!Enum.TryParse((string)p?["trade"] ?? "", true, out PcagSystemTier trade) || trade == PcagSystemTier.Unknown)
                    return new JObject { ["ok"] = false, ["error"] = "Choose the trade to coordinate." };
                double clearanceIn = (double?)p?["clearanceIn"] ?? 1.0;
                // A selection narrows the plan to its runs; with none, the whole trade is planned.
                ICollection<ElementId> selection = uidoc?.Selection.GetElementIds();
                var plan = new TradeCoordinationService(doc).BuildPlan(trade, clearanceIn, selection);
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
            if (_lastCoordinatePlan == null || _lastCoordinatePlanDoc != DocumentSessionIdentity.GetToken(doc))
                return new JObject { ["ok"] = false, ["error"] = "Plan the coordination in this model first." };
            try
            {
                var ids = (p?["itemIds"] as JArray)?.Select(t => (int)t).ToList() ?? new List<int>();
                var result = new TradeCoordinationService(doc).Apply(_lastCoordinatePlan, ids);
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
