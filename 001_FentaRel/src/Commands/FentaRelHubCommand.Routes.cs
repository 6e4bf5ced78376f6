using System;
using System.Collections.Generic;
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
        /// The pane answers the clash preparation polls (progress, models-state) and cancels
        /// (cancel, models-cancel) itself, off Revit's thread: a job's state, cancelled first when
        /// asked. Both kinds of job live in the same store.
        /// </summary>
        internal static JObject LocalNavisPreparationState(string action, JObject payload) =>
            NavisGeometryState(action == "clash/nwd/models-cancel" ? "clash/nwd/cancel" : action, payload);

        /// <summary>duct-spec/clear — removes the spec tables this tool drew in the chosen view.</summary>
        private static JObject DuctSpecClear(Document doc, JObject p)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var targetError = ResolveDuctSpecTarget(doc, p, out var view);
            if (targetError != null) return targetError;
            try
            {
                int cleared;
                using (var t = new Transaction(doc, "FentaRel — Clear Duct Spec Schedule"))
                {
                    t.Start();
                    cleared = DuctSpecScheduleService.ClearFromView(doc, view.Id);
                    if (cleared > 0) t.Commit();
                    else t.RollBack();
                }
                return new JObject { ["ok"] = true, ["viewId"] = view.Id.Value, ["viewName"] = view.Name, ["cleared"] = cleared };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// point-layout/place-rod-points — places (or refreshes) rod layout markers for the selected
        /// fabrication hangers, dropped below the rod ends by the given inches (1 inch by default).
        /// </summary>
        private static JObject PointLayoutPlaceRodPoints(UIDocument uidoc, Document doc, JObject p)
        {
            if (uidoc == null || doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
                return new JObject { ["ok"] = false, ["error"] = "Open an editable Revit project to place rod layout points." };
            try
            {
                var hangerIds = uidoc.Selection.GetElementIds().ToList();
                double dropFeet = ((double?)p?["dropInches"] ?? 1.0) / 12.0;
                using (var tx = new Transaction(doc, "FentaRel — Place rod layout points"))
                {
                    if (tx.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Revit could not start rod layout-point placement.");
                    var result = new PointLayoutService(doc).PlaceRodLayoutPoints(hangerIds, dropFeet);
                    if (!result.Ok)
                    {
                        tx.RollBack();
                        return RodLayoutResult(result);
                    }
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit rod layout points.");
                    return RodLayoutResult(result);
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
