/*
 * Maps a Revit family and type to a fabrication service, an optional workset and a palette button.
 * MappingConfig saves and loads the list as indented JSON. The button position can be stored in
 * two ways, as separate palette and button indexes or as one packed ItemCustomId. The helpers
 * below read and write both forms so they stay consistent.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Newtonsoft.Json;

namespace FentaRel.Models {
    public class PartMapping {
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public int ServiceId { get; set; }
        public string ServiceName { get; set; }

        public int WorksetId { get; set; } = -1;
        public string WorksetName { get; set; } = "";
        public string TargetSpecName { get; set; } = "";

        /// <summary>
        /// Explicit non-negative indexes win. Otherwise a positive ItemCustomId is unpacked as
        /// palette times 100000 plus button, so 300042 gives palette 3, button 42. With neither,
        /// both outputs are -1 and the result is false.
        /// </summary>
        public bool TryGetButtonAddress(out int paletteIndex, out int buttonIndex) {
            if (PaletteIndex.HasValue && ButtonIndex.HasValue &&
                PaletteIndex.Value >= 0 && ButtonIndex.Value >= 0) {
                paletteIndex = PaletteIndex.Value;
                buttonIndex = ButtonIndex.Value;
                return true;
            }
            if (ItemCustomId > 0) {
                paletteIndex = ItemCustomId / 100000;
                buttonIndex = ItemCustomId % 100000;
                return true;
            }
            paletteIndex = buttonIndex = -1;
            return false;
        }

        [JsonIgnore] public bool HasButton => TryGetButtonAddress(out _, out _);

        /// <summary>
        /// Packs the resolved address back into one number, so palette 3, button 42 gives 300042.
        /// It is null when no address resolves.
        /// </summary>
        [JsonIgnore]
        public int? ResolvedButtonKey =>
            TryGetButtonAddress(out int p, out int b) ? p * 100000 + b : (int?)null;

        /// <summary>
        /// A non-negative key sets the packed id and both indexes together. Null or a negative key
        /// clears all three, which leaves HasButton false.
        /// </summary>
        public void SetButtonKey(int? encodedKey) {
            if (encodedKey.HasValue && encodedKey.Value >= 0) {
                ItemCustomId = encodedKey.Value;
                PaletteIndex = encodedKey.Value / 100000;
                ButtonIndex = encodedKey.Value % 100000;
            } else {
                ItemCustomId = 0;
                PaletteIndex = null;
                ButtonIndex = null;
            }
        }

        [JsonIgnore]
        public string ButtonAddressText =>
            TryGetButtonAddress(out int p, out int b) ? $"palette {p}, button {b}" : "no button";

        public int ItemCustomId { get; set; }
        public string ItemDescription { get; set; }
        public int? PaletteIndex { get; set; }
        public int? ButtonIndex { get; set; }
        public bool UseFullEngine { get; set; }

        /// <summary>
        /// The workset is appended only for positive ids, so the default of -1 shows no workset.
        /// </summary>
        public override string ToString() =>
            $"{FamilyName} : {TypeName}  →  {ServiceName} [{ItemDescription}]" +
            (WorksetId > 0 ? "  (WS: " + WorksetName + ")" : "");
    }

    public class MappingConfig {       // JSON container for persisted mappings
        public List<PartMapping> Mappings { get; set; } = new List<PartMapping>();

        /// <summary>
        /// A missing file gives an empty config. Read and parse errors are not caught and reach the
        /// caller.
        /// </summary>
        public static MappingConfig Load(string filePath) {
            if (!File.Exists(filePath)) return new MappingConfig();
            string raw = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<MappingConfig>(raw) ?? new MappingConfig();
        }

        public void Save(string filePath) {
            string json = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// The file sits beside the add-in assembly. If no directory can be taken from that path,
        /// the bare file name is used.
        /// </summary>
        public static string DefaultPath =>
            Path.Combine(Path.GetDirectoryName(App.AssemblyPath) ?? "", "PartMappings.json");
    }
}
