/*
 * Serves the hub's ductwork requests: the terminal-drop options stored as JSON in the user config
 * folder, routing picked air terminals to a tap, and finding and restyling the transitions of a
 * duct run from the current selection. Saving and routing both start from the saved options and
 * layer the request's settings on top with PopulateObject, so a request naming only some fields
 * keeps the rest. Each handler answers with a JSON object carrying ok and error, and exceptions
 * thrown inside it become ok false. The routing and transition work itself is done by
 * TerminalDropRouteService and DuctworkTransitionService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using FentaRel.Services.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ================= DUCTWORK =================

        private static string DuctworkDropSettingsPath => App.UserConfigPath("DuctworkDropSettings.json");

        // The stored terminal-drop options; the defaults when none were saved.
        private static TerminalDropRouteService.Options ReadDropSettings()
        {
            // A missing file, or any read or parse failure, falls back to the defaults instead of
            // failing. A file holding JSON null also gives the defaults.
            try
            {
                if (File.Exists(DuctworkDropSettingsPath))
                    return JsonConvert.DeserializeObject<TerminalDropRouteService.Options>(File.ReadAllText(DuctworkDropSettingsPath))
                        ?? new TerminalDropRouteService.Options();
            }
            catch { }
            return new TerminalDropRouteService.Options();
        }

        private static JObject DuctworkLoadDropSettings()
        {
            // FromObject serialises the options with the default serializer, so the reply uses the
            // same field names the file stores.
            return new JObject { ["ok"] = true, ["settings"] = JObject.FromObject(ReadDropSettings()) };
        }

        private static JObject DuctworkSaveDropSettings(JObject p)
        {
            try
            {
                var options = ReadDropSettings();
                // Accepts the changes either under a settings object or at the top level of the
                // payload.
                var changes = (p?["settings"] as JObject) ?? p;
                // PopulateObject overwrites only the fields present, so saving one field keeps the
                // other stored values.
                if (changes != null) JsonConvert.PopulateObject(changes.ToString(Formatting.None), options);
                // Creates the config folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(DuctworkDropSettingsPath));
                File.WriteAllText(DuctworkDropSettingsPath, JsonConvert.SerializeObject(options, Formatting.Indented));
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Routes the picked air terminals down to a tap, with the stored drop options.</summary>
        private static JObject DuctworkRouteTerminalsToTap(UIDocument uidoc, Document doc, JObject p)
        {
            if (uidoc == null || doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var options = ReadDropSettings();
                // Unlike saving, only a settings object is applied here, and these overrides are
                // used for this run without being written back.
                var changes = p?["settings"] as JObject;
                if (changes != null) JsonConvert.PopulateObject(changes.ToString(Formatting.None), options);
                var r = new TerminalDropRouteService(doc).RunInteractive(uidoc, options);
                return new JObject
                {
                    ["ok"] = r.Ok,
                    ["error"] = r.Error ?? "",
                    ["terminalsProcessed"] = r.TerminalsProcessed,
                    ["routesCreated"] = r.RoutesCreated,
                    ["failed"] = r.Failed,
                    ["createdCount"] = r.CreatedPartIds.Count,
                    ["warnings"] = new JArray(r.Warnings),
                    ["logPath"] = r.LogPath ?? ""
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Any scope other than "beforeTurn", in any letter case, means the entire run; so does a
        /// missing scope.
        /// </summary>
        private static DuctworkTransitionService.RunScope DuctworkScope(JObject p) =>
            string.Equals((string)p?["scope"], "beforeTurn", StringComparison.OrdinalIgnoreCase)
                ? DuctworkTransitionService.RunScope.BeforeTurn
                : DuctworkTransitionService.RunScope.EntireRun;

        /// <summary>Selects the run the selected duct belongs to and reports its transitions.</summary>
        private static JObject DuctworkHighlightRun(UIDocument uidoc, Document doc, JObject p)
        {
            if (uidoc == null || doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // The current selection seeds the scan, and the scan's run ids then replace the
                // selection so the whole run shows as selected.
                var scan = new DuctworkTransitionService(doc).ScanRun(uidoc.Selection.GetElementIds(), DuctworkScope(p));
                if (!scan.Ok) return new JObject { ["ok"] = false, ["error"] = scan.Error };
                uidoc.Selection.SetElementIds(scan.RunIds);
                return new JObject
                {
                    ["ok"] = true,
                    ["seedCount"] = scan.SeedCount,
                    ["runCount"] = scan.RunIds.Count,
                    ["transitionCount"] = scan.TransitionIds.Count,
                    ["transitionIds"] = new JArray(scan.OrderedTransitionIds.Select(id => id.Value))
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Gives the run's transitions their flat side (one side, or a sequence cycled along the
        /// run) and, when asked, their length.
        /// </summary>
        private static JObject DuctworkApplyTransitionStyle(UIDocument uidoc, Document doc, JObject p)
        {
            if (uidoc == null || doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // A sides array takes precedence over a single side. With neither, the one side is
                // Bottom.
                var names = (p?["sides"] as JArray)?.Select(t => (string)t).ToList()
                    ?? new List<string> { (string)p?["side"] ?? "Bottom" };
                var sides = new List<DuctworkTransitionService.FlatSide>();
                foreach (var name in names)
                {
                    // Names are parsed ignoring case, and one unknown name rejects the whole
                    // request before anything changes.
                    if (!Enum.TryParse(name ?? "", true, out DuctworkTransitionService.FlatSide side))
                        return new JObject { ["ok"] = false, ["error"] = "Unknown flat side: " + name };
                    sides.Add(side);
                }
                double lengthInches = (double?)p?["lengthInches"] ?? 0;
                // Without an explicit setLength flag, a positive length turns length setting on.
                // For example, lengthInches 12 alone sets lengths, while 0 alone leaves them
                // unchanged.
                bool setLength = (bool?)p?["setLength"] ?? lengthInches > 0;
                var r = new DuctworkTransitionService(doc).ApplyTransitionProfile(
                    uidoc.Selection.GetElementIds(), sides, lengthInches, setLength, DuctworkScope(p));
                return new JObject
                {
                    ["ok"] = r.Ok,
                    ["error"] = r.Error ?? "",
                    ["runCount"] = r.RunCount,
                    ["transitionCount"] = r.TransitionCount,
                    ["rotatedCount"] = r.RotatedCount,
                    ["lengthSetCount"] = r.LengthSetCount,
                    ["warnings"] = new JArray(r.Warnings)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
