using System;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Hangers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// Rack settings for the hub's Rack Settings panel and the rack tools: the copy saved in the
    /// project wins, then the per-user file, then the defaults.
    /// </summary>
    internal static class PipeRackSettingsBetaCommand
    {
        // Replace keeps a saved rule list from being appended to the default rule.
        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static PipeRackSettings LoadConfig(Document doc)
        {
            string json = RackSettingsStorage.Read(doc);
            if (!string.IsNullOrWhiteSpace(json))
            {
                // Unreadable project data falls back to the per-user settings.
                try
                {
                    var saved = JsonConvert.DeserializeObject<PipeRackSettings>(json, ReadSettings);
                    if (saved != null) return saved;
                }
                catch { }
            }
            return PipeRackSettings.Load(PipeRackSettings.DefaultPath);
        }

        public static JObject LoadForBridge(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                return new JObject
                {
                    ["ok"] = true,
                    ["settings"] = JObject.FromObject(LoadConfig(doc)),
                    ["savedInProject"] = RackSettingsStorage.HasStorage(doc),
                    // Shared-trapeze previews must echo this token, so they run against the
                    // project these settings were loaded from.
                    ["documentToken"] = TrapezeCoordinator.DocumentToken(doc)
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Saves the panel's settings into the project (one undoable transaction) and as the
        /// per-user default for other projects.
        /// </summary>
        public static JObject SaveFromBridge(Document doc, JObject payload)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            if (!(payload?["settings"] is JObject posted)) return new JObject { ["ok"] = false, ["error"] = "No rack settings to save." };
            try
            {
                var settings = posted.ToObject<PipeRackSettings>(JsonSerializer.Create(ReadSettings)) ?? new PipeRackSettings();
                string json = JsonConvert.SerializeObject(settings);
                using (var t = new Transaction(doc, "FentaRel: Save Rack Settings"))
                {
                    if (t.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Revit could not start saving rack settings.");
                    RackSettingsStorage.Write(doc, json);
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the rack settings.");
                }
                settings.Save();
                return new JObject { ["ok"] = true, ["settings"] = JObject.FromObject(settings), ["savedInProject"] = true };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }
    }
}
