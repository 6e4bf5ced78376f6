using System.IO;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace FentaRel.Models
{
    /// <summary>
    /// Tag Fab Parts options: which fabrication categories get tags, size and length filters,
    /// and how the tags are laid out. Persisted to TagFabSettings.json by the settings dialog.
    /// </summary>
    public class TagFabSettings
    {
        public static string DefaultPath =>
            App.ResolveConfigPath("TagFabSettings.json");

        public bool TagPipework { get; set; } = true;
        public bool TagDuctwork { get; set; } = true;
        public bool TagHangers { get; set; } = true;
        public bool TagContainment { get; set; } = true;
        public bool WriteShopParameters { get; set; }
        public bool AddLeaders { get; set; }
        /// <summary>Size and length bounds; zero or less means no limit.</summary>
        public double MinSizeInches { get; set; }
        public double MaxSizeInches { get; set; }
        public double MinLengthFeet { get; set; }
        /// <summary>Skip mostly vertical parts in plan views.</summary>
        public bool SkipVerticalInPlan { get; set; }
        /// <summary>Tag one element of a cluster of alike elements instead of each.</summary>
        public bool AutoDedupClusters { get; set; }
        /// <summary>Tag type to place, for this run only; null lets the tagger choose.</summary>
        [JsonIgnore]
        public ElementId PreferredTagTypeId { get; set; }

        /// <summary>Reads settings from a JSON file (null: the default path); a missing or unreadable file gives the defaults.</summary>
        public static TagFabSettings Load(string path = null)
        {
            path = path ?? DefaultPath;
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<TagFabSettings>(File.ReadAllText(path)) ?? new TagFabSettings();
            }
            catch { }
            return new TagFabSettings();
        }

        /// <summary>Writes the settings to path (null: the default path).</summary>
        public void Save(string path)
        {
            path = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
