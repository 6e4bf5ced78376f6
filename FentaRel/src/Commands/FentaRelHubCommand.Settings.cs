using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ================= MARK NUMBERING =================

        private static JObject MarksLoadSettings()
        {
            try
            {
                var cfg = MarkNumberSettings.Load(MarkNumberSettings.DefaultPath);
                return new JObject
                {
                    ["ok"] = true,
                    ["enabled"] = cfg.Enabled,
                    ["startAt"] = cfg.StartAt,
                    ["prefix"] = cfg.Prefix ?? "",
                    ["countDown"] = cfg.CountDown
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject MarksSaveSettings(JObject p)
        {
            try
            {
                var cfg = MarkNumberSettings.Load(MarkNumberSettings.DefaultPath);
                cfg.Enabled = (bool?)p?["enabled"] ?? cfg.Enabled;
                cfg.StartAt = Math.Max(1, (int?)p?["startAt"] ?? cfg.StartAt);
                cfg.Prefix = (string)p?["prefix"] ?? cfg.Prefix;
                cfg.CountDown = (bool?)p?["countDown"] ?? cfg.CountDown;
                cfg.Save();
                // The updater reads numbers in use again with the new prefix and start.
                MarkAutoNumberUpdater.ResetCounters();
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Numbers every fabrication part's Mark afresh, in element order, from the start number
        /// (upward, or downward to 1 and then upward past the start when counting down).
        /// </summary>
        private static JObject MarksRenumberNow(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var cfg = MarkNumberSettings.Load(MarkNumberSettings.DefaultPath);
                var parts = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart))
                    .OrderBy(e => e.Id.Value).ToList();
                int start = Math.Max(1, cfg.StartAt);
                int down = start, up = start + 1, renumbered = 0;
                using (var t = new Transaction(doc, "FentaRel — Renumber Marks"))
                {
                    t.Start();
                    foreach (var part in parts)
                    {
                        var mark = part.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        if (mark == null || mark.IsReadOnly) continue;
                        int n;
                        if (!cfg.CountDown) n = start + renumbered;
                        else if (down >= 1) n = down--;
                        else n = up++;
                        mark.Set((cfg.Prefix ?? "") + n.ToString(CultureInfo.InvariantCulture));
                        renumbered++;
                    }
                    t.Commit();
                }
                MarkAutoNumberUpdater.ResetCounters();
                return new JObject { ["ok"] = true, ["renumbered"] = renumbered };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>A schedule of fabrication parts by Mark, for checking the numbering.</summary>
        private static JObject MarksCreateSchedule(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                ViewSchedule schedule;
                using (var t = new Transaction(doc, "FentaRel — Mark Schedule"))
                {
                    t.Start();
                    schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_FabricationPipework));
                    schedule.Name = "FentaRel Marks " + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                    var def = schedule.Definition;
                    def.IsItemized = true;
                    foreach (string name in new[] { "Mark", "Item Description", "Service Name" })
                    {
                        var field = def.GetSchedulableFields().FirstOrDefault(f => f.GetName(doc) == name);
                        if (field != null) def.AddField(field);
                    }
                    t.Commit();
                }
                return new JObject { ["ok"] = true, ["scheduleId"] = schedule.Id.Value, ["name"] = schedule.Name };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ================= SLEEVE SETTINGS =================

        /// <summary>The stored sleeve settings under the keys SleevesSaveSettings reads.</summary>
        private static JObject SleevesLoadSettings()
        {
            try
            {
                var s = Models.SleeveSettings.Load(Models.SleeveSettings.DefaultPath);
                return new JObject
                {
                    ["ok"] = true,
                    ["autoPlaceEnabled"] = s.AutoPlaceEnabled,
                    ["sleeveStyle"] = s.SleeveStyle,
                    ["clearanceInches"] = s.ClearanceInches,
                    ["insulationInches"] = s.InsulationInches,
                    ["insulationBumpInches"] = s.InsulationBumpInches,
                    ["includeLinkedWalls"] = s.IncludeLinkedWalls,
                    ["dimFrom"] = s.DimFrom,
                    ["tagOnPlaced"] = s.TagOnPlaced,
                    ["useRoundSleeveForRoundDuct"] = s.UseRoundSleeveForRoundDuct,
                    ["uninsulatedClearanceInches"] = s.UninsulatedClearanceInches,
                    ["slabProudInches"] = s.SlabProudInches,
                    ["slabProudUpInches"] = s.SlabProudUpInches,
                    ["gangPipesEnabled"] = s.GangPipesEnabled,
                    ["gangPipesGapInches"] = s.GangPipesGapInches,
                    ["tagSizeAdjustInches"] = s.TagSizeAdjustInches,
                    ["roundTagToWholeInch"] = s.RoundTagToWholeInch,
                    ["plumbingPipeRules"] = s.PlumbingPipeRules,
                    ["mechPipeRules"] = s.MechPipeRules,
                    ["mechDuctRules"] = s.MechDuctRules,
                    ["linkedWallScope"] = s.LinkedWallScope,
                    ["includeLinkedFootings"] = s.IncludeLinkedFootings,
                    ["linkedFootingScope"] = s.LinkedFootingScope,
                    ["footingIncludeGradeBeams"] = s.FootingIncludeGradeBeams,
                    ["footingExtensionInches"] = s.FootingExtensionInches,
                    ["stampFirestop"] = s.StampFirestop,
                    ["projectFirestopCatalogPath"] = s.ProjectFirestopCatalogPath,
                    ["placeLayoutPoints"] = s.PlaceLayoutPointsOnSleeves,
                    ["useHiltiFireSleeveForRoundPipes"] = s.UseHiltiFireSleeveForRoundPipes,
                    ["hiltiFireSleeveFamily"] = s.HiltiFireSleeveFamily
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ================= HANGER SETTINGS =================

        private static JObject LoadHangerSettings(Document doc)
        {
            try
            {
                var (cfg, scope) = HangerSettings.LoadForProject(doc);
                return new JObject { ["ok"] = true, ["scope"] = scope.ToString(), ["settings"] = JObject.FromObject(cfg) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // The settings a save request carries: its "settings" object (else the payload itself)
        // read as a whole, with the run-spacing keys applied on top.
        private static HangerSettings HangerSettingsFromPayload(JObject p)
        {
            var json = (p?["settings"] as JObject) ?? p ?? new JObject();
            var cfg = JsonConvert.DeserializeObject<HangerSettings>(json.ToString(Formatting.None),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? new HangerSettings();
            cfg.DedupeRules();
            cfg.EnsureSupportsMigrated();
            HangerSettings.ApplyRunSpacing(cfg, p);
            return cfg;
        }

        /// <summary>
        /// Saves the settings into the project and, for a project saved to disk, into its sidecar
        /// too (one batch: both carry the same SavedAtUtc).
        /// </summary>
        private static JObject SaveHangerSettings(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var cfg = HangerSettingsFromPayload(p);
                cfg.SavedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                using (var t = new Transaction(doc, "FentaRel — Save Hanger Settings"))
                {
                    t.Start();
                    cfg.SaveToProject(doc);
                    t.Commit();
                }
                string sidecar = HangerSidecarStore.PathFor(doc);
                if (sidecar != null) File.WriteAllText(sidecar, JsonConvert.SerializeObject(cfg, Formatting.Indented));
                Services.Hangers.HangerAutoPlaceProbe.Bump();
                return new JObject { ["ok"] = true, ["scope"] = HangerSettings.ConfigScope.Project.ToString() };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Saves the settings as the user's default for projects without their own.</summary>
        private static JObject SaveHangerSettingsAsDefault(JObject p)
        {
            try
            {
                var cfg = HangerSettingsFromPayload(p);
                cfg.SavedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                cfg.Save();
                Services.Hangers.HangerAutoPlaceProbe.Bump();
                return new JObject { ["ok"] = true, ["path"] = HangerSettings.UserWritePath };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Drops the project's own settings (the embedded copy and the sidecar), so the project
        /// falls back to the shared settings or the defaults.
        /// </summary>
        private static JObject ClearHangerProjectSettings(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                using (var t = new Transaction(doc, "FentaRel — Clear Hanger Settings"))
                {
                    t.Start();
                    // An empty embedded copy parses to nothing and falls through to global.
                    HangerSettingsStorage.Write(doc, "");
                    t.Commit();
                }
                string sidecar = HangerSidecarStore.PathFor(doc);
                if (sidecar != null && File.Exists(sidecar)) File.Delete(sidecar);
                Services.Hangers.HangerAutoPlaceProbe.Bump();
                return LoadHangerSettings(doc);
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Adds to the rules of the settings on the page (else the project's) a support for each
        /// loaded fabrication service that offers one of a rule's hanger buttons. Nothing is saved:
        /// the page shows the result and saves it.
        /// </summary>
        private static JObject SyncHangerServices(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var cfg = p != null && p.HasValues ? HangerSettingsFromPayload(p) : HangerSettings.LoadForProject(doc).settings;
                var loaded = HangerService.GetFabricationSupportServices(doc);
                int added = cfg.SyncSupportsFromLoadedServices(loaded);
                return new JObject
                {
                    ["ok"] = true,
                    ["added"] = added,
                    ["settings"] = JObject.FromObject(cfg),
                    ["loadedServices"] = new JArray(loaded.Select(s => new JObject
                    {
                        ["serviceName"] = s.ServiceName ?? "",
                        ["buttonNames"] = new JArray(s.ButtonNames ?? new List<string>())
                    }))
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // SMACNA HVAC-DCS Table 5-1, as the compliance check reads it: round duct up to 60 in
        // every 12 ft, larger round and all rectangular duct every 8 ft.
        private static JObject SeedDuctRules(Document doc) => SeedHangerRules(doc,
            SizeBands("SMACNA round", "Round Duct", "", (60, 12), (200, 8))
            .Concat(SizeBands("SMACNA rectangular", "Rectangular Duct", "", (200, 8))));

        // MSS SP-58 maximum spans for steel pipe in water service, by nominal size.
        private static JObject SeedPipeRules(Document doc) => SeedHangerRules(doc,
            SizeBands("MSS SP-58 steel", "Pipe", "", (1.25, 7), (1.5, 9), (2, 10), (2.5, 11), (3, 12), (3.5, 13),
                (4, 14), (5, 16), (6, 17), (8, 19), (10, 22), (12, 23), (14, 25), (16, 27), (18, 28), (20, 30), (24, 32), (100, 33)));

        // IPC Table 308.5 horizontal spacing: copper water tubing up to 1-1/4 in every 6 ft and
        // larger every 10 ft; cast-iron drainage and vent every 5 ft.
        private static JObject SeedPlumbingRules(Document doc) => SeedHangerRules(doc,
            SizeBands("IPC copper", "Pipe", "Domestic", (1.25, 6), (100, 10))
            .Concat(new[] { "Sanitary", "Vent", "Storm" }.SelectMany(system => SizeBands("IPC cast iron", "Pipe", system, (100, 5)))));

        // Rules for consecutive size bands, each given by its largest size and its span; a band
        // starts just above the one before, so a nominal size falls in one band only.
        private static IEnumerable<HangerRule> SizeBands(string name, string category, string system, params (double MaxSizeInches, double SpanFeet)[] bands)
        {
            double min = 0;
            foreach (var band in bands)
            {
                yield return new HangerRule { Name = name, Category = category, SystemNameFilter = system, MinSizeInches = min,
                    MaxSizeInches = band.MaxSizeInches, MaxSpanFeet = band.SpanFeet, HangerSource = "Palette" };
                min = band.MaxSizeInches + 0.01;
            }
        }

        /// <summary>
        /// The project's hanger settings with the given rules added where no rule of the same
        /// category, filter and size band is there yet. Nothing is saved: the page shows the result
        /// and saves it.
        /// </summary>
        private static JObject SeedHangerRules(Document doc, IEnumerable<HangerRule> seeds)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var (cfg, scope) = HangerSettings.LoadForProject(doc);
                cfg.Rules = cfg.Rules ?? new List<HangerRule>();
                int added = 0;
                foreach (var seed in seeds)
                {
                    bool present = cfg.Rules.Any(r => r != null
                        && string.Equals(r.Category, seed.Category, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.SystemNameFilter ?? "", seed.SystemNameFilter ?? "", StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(r.MinSizeInches - seed.MinSizeInches) < 0.005 && Math.Abs(r.MaxSizeInches - seed.MaxSizeInches) < 0.005);
                    if (present) continue;
                    cfg.Rules.Add(seed);
                    added++;
                }
                return new JObject { ["ok"] = true, ["added"] = added, ["scope"] = scope.ToString(), ["settings"] = JObject.FromObject(cfg) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
