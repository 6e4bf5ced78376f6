/*
 * Bundles the scan mode, the selection scope and the nested SMACNA, clash, conversion and safety
 * settings into one JSON document. Load and Save move it to and from disk as a single unit. Each
 * nested section gets its own default instance, so a new or failed load never yields null
 * sections.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace FentaRel.Models {
    public class MagicSettings {
        [JsonConverter(typeof(StringEnumConverter))]
        public MagicMode Mode { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public MagicSelectionScope Scope { get; set; } = MagicSelectionScope.DuctsAndFittings;

        public bool IncludeLinkedModels { get; set; }

        public SmacnaConfig Smacna { get; set; } = new SmacnaConfig();
        public ClashResolutionSettings Clashes { get; set; } = new ClashResolutionSettings();
        public ConversionSettings Conversion { get; set; } = new ConversionSettings();
        public SafetySettings Safety { get; set; } = new SafetySettings();

        public static string DefaultPath => App.ResolveConfigPath("MagicSettings.json");

        public static string UserWritePath => App.UserConfigPath("MagicSettings.json");

        /// <summary>
        /// Returns defaults when the file is missing or holds JSON "null". Any read or parse
        /// exception is swallowed and also returns defaults, so a corrupt file silently falls back
        /// rather than stopping the caller.
        /// </summary>
        public static MagicSettings Load(string path) {
            try {
                if (File.Exists(path)) {
                    string raw = File.ReadAllText(path);
                    MagicSettings loaded = JsonConvert.DeserializeObject<MagicSettings>(raw) ?? new MagicSettings();
                    return loaded;
                }
            } catch (Exception) {
            }
            return new MagicSettings();
        }

        public void Save(string path) {
            // Creates the parent folder first. A bare file name has an empty directory part, so
            // the check skips creation for it. Write errors are not caught here.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                Directory.CreateDirectory(dir);
            }
            string json = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(path, json);
        }
    }
}
