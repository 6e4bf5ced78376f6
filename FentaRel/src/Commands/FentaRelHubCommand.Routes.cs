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

        /// <summary>
        /// The 3D view an owned conduit assembly preview is shown in: one shared preview view,
        /// cleared of template, filters and temporary hiding so the ghosts always show, and made
        /// the active view.
        /// </summary>
        private static View3D ConduitAssemblyPreviewView(UIDocument uidoc, JObject request)
        {
            Document doc = uidoc.Document;
            View3D view;
            using (var tx = new Transaction(doc, "FentaRel conduit assembly preview view"))
            {
                tx.Start();
                var sweep = FentaRel.Services.Electrical.RoutingFailurePreprocessor.Apply(tx);
                view = ClashNavigatorViews.GetOrCreate(doc, "FentaRel — Conduit Assembly Preview", out _);
                view.ViewTemplateId = ElementId.InvalidElementId;
                foreach (ElementId filter in view.GetFilters().ToList()) view.RemoveFilter(filter);
                if (view.IsTemporaryHideIsolateActive()) view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                view.AreModelCategoriesHidden = false;
                view.DetailLevel = ViewDetailLevel.Fine;
                view.DisplayStyle = DisplayStyle.Shading;
                sweep.CommitOrThrow(tx, "conduit assembly preview view");
            }
            if (uidoc.ActiveView?.Id != view.Id) uidoc.RequestViewChange(view);
            return view;
        }

        /// <summary>
        /// electrical/strut-families — the strut (trapeze / unistrut / channel) family types in the
        /// project, by StrutPlacementService's name rules, MEP categories left out.
        /// </summary>
        private static JObject ElectricalStrutFamilies(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var items = new JArray();
            foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => !FentaRel.Services.Electrical.StrutPlacementService.IsMep(s))
                .OrderBy(s => s.Family?.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                string n = (s.Family?.Name ?? "").ToLowerInvariant();
                if (!(n.Contains("atkore") || n.Contains("trapeze") || n.Contains("unistrut") || n.Contains("strut") || n.Contains("channel"))) continue;
                items.Add(new JObject { ["familyName"] = s.Family?.Name ?? "", ["typeName"] = s.Name ?? "", ["symbolId"] = s.Id.Value });
            }
            return new JObject { ["ok"] = true, ["families"] = items };
        }

        /// <summary>
        /// pcag-hierarchy/load — the hierarchy rule pack in force (tiers by rank, each with the
        /// tiers it cannot move around) and the project's recent hierarchy log lines.
        /// </summary>
        private static JObject PcagHierarchyLoad(Document doc)
        {
            try
            {
                var rules = FentaRel.Pcag.PcagHierarchyRulePack.LoadOrDefault();
                var ranked = Enum.GetValues(typeof(FentaRel.Pcag.PcagSystemTier)).Cast<FentaRel.Pcag.PcagSystemTier>()
                    .Where(t => t != FentaRel.Pcag.PcagSystemTier.Unknown)
                    .Select(t => new { Tier = t, Rank = rules.RankOf(t) })
                    .OrderBy(x => x.Rank).ToList();
                var log = new JArray();
                if (doc != null)
                    foreach (string line in FentaRel.Pcag.PcagHierarchyLog.ReadTail(doc, 100))
                    {
                        try { log.Add(JToken.Parse(line)); } catch { }
                    }
                return new JObject
                {
                    ["ok"] = true,
                    ["version"] = rules.Version,
                    ["overridePath"] = FentaRel.Pcag.PcagHierarchyRulePack.OverridePath(),
                    ["ranking"] = new JArray(ranked.Select(x => new JObject
                    {
                        ["tier"] = x.Tier.ToString(),
                        ["rank"] = x.Rank,
                        ["cannotMoveAround"] = new JArray(ranked.Where(o => o.Rank > x.Rank).Select(o => o.Tier.ToString()))
                    })),
                    ["log"] = log
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// The project's own spools, in the spool manager's row shape: fabrication parts grouped by
        /// FF_Spool, with their area, status, count and centreline length. Null when no part
        /// carries a spool, so the manager falls back to the shared list.
        /// </summary>
        private static JArray RealSpoolList(Document doc)
        {
            if (doc == null) return null;
            var parts = FentaRel.Helpers.ElementHelper.GetAllFabricationParts(doc) ?? new List<FabricationPart>();
            string Read(Element e, string name) => FFParamCompat.GetFF(e, name)?.AsString();
            var spools = parts
                .Select(p => new { Part = p, Spool = Read(p, "FF_Spool") })
                .Where(x => !string.IsNullOrWhiteSpace(x.Spool))
                .GroupBy(x => x.Spool.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (spools.Count == 0) return null;
            var rows = new JArray();
            foreach (var g in spools)
            {
                double length = 0;
                foreach (var x in g) { try { length += x.Part.CenterlineLength; } catch { } }
                rows.Add(new JObject
                {
                    ["id"] = g.Key,
                    ["number"] = g.Key,
                    ["area"] = g.Select(x => Read(x.Part, "FF_PackageArea")).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "",
                    ["partCount"] = g.Count(),
                    ["lengthFeet"] = Math.Round(length, 2),
                    ["status"] = g.Select(x => Read(x.Part, "FF_Status")).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "",
                    ["assignedTo"] = "",
                    ["updated"] = ""
                });
            }
            return rows;
        }

        /// <summary>
        /// hangers/update-existing — rebuilds every solid catalog hanger of the project with the
        /// current hanger settings. A hanger that cannot be rebuilt keeps its geometry and is
        /// marked for review.
        /// </summary>
        private static JObject UpdateExistingSolidHangers(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
                return new JObject { ["ok"] = false, ["error"] = "Open an editable Revit project to update hangers." };
            try
            {
                var settings = FentaRel.Models.HangerSettings.LoadForProject(doc).settings;
                var shapes = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                    .Where(s => s.ApplicationId == Services.Hangers.SolidCatalogHangerService.AppId).ToList();
                int updated = 0;
                var errors = new JArray();
                using (var t = new Transaction(doc, "FentaRel — Update solid hangers"))
                {
                    t.Start();
                    foreach (var shape in shapes)
                    {
                        if (Services.Hangers.SolidCatalogHangerService.RefreshOwned(doc, shape, settings, out string error, explicitUpdate: true)) updated++;
                        else errors.Add(new JObject { ["id"] = shape.Id.Value, ["error"] = error });
                    }
                    t.Commit();
                }
                return new JObject { ["ok"] = true, ["found"] = shapes.Count, ["updated"] = updated, ["failed"] = errors.Count, ["errors"] = errors };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
