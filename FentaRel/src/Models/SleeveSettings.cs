using System.IO;
using Newtonsoft.Json;

namespace FentaRel.Models
{
    /// <summary>
    /// Sleeve placement options saved from the hub's sleeve panel. Persisted to SleeveSettings.json;
    /// a missing or unreadable file gives the defaults.
    /// </summary>
    public class SleeveSettings
    {
        public static string DefaultPath =>
            App.ResolveConfigPath("SleeveSettings.json");

        /// <summary>Place sleeves as MEP is drawn or moved (SleeveAutoUpdater).</summary>
        public bool AutoPlaceEnabled { get; set; }
        /// <summary>"family" places family sleeves; anything else, or nothing, gives DirectShape sleeves.</summary>
        public string SleeveStyle { get; set; }
        /// <summary>Clearance around insulated runs, inches.</summary>
        public double ClearanceInches { get; set; } = 1.0;
        /// <summary>Clearance around uninsulated runs, inches.</summary>
        public double UninsulatedClearanceInches { get; set; } = 0.5;
        public double InsulationInches { get; set; } = 1.0;
        public double InsulationBumpInches { get; set; }
        public bool IncludeLinkedWalls { get; set; }
        /// <summary>Empty or "all" means every loaded link, "none" no link, other text a link title.</summary>
        public string LinkedWallScope { get; set; } = "";
        public string DimFrom { get; set; } = "";
        public bool TagOnPlaced { get; set; }
        public bool UseRoundSleeveForRoundDuct { get; set; } = true;
        /// <summary>How far a floor sleeve stands below the slab, inches (0-12).</summary>
        public double SlabProudInches { get; set; } = 0.25;
        /// <summary>How far a floor sleeve stands above the slab, inches (0-48).</summary>
        public double SlabProudUpInches { get; set; } = 8.0;
        public bool GangPipesEnabled { get; set; }
        /// <summary>Largest gap between pipe sleeves ganged into one box, inches (0-24).</summary>
        public double GangPipesGapInches { get; set; } = 6.0;
        public double TagSizeAdjustInches { get; set; }
        public bool RoundTagToWholeInch { get; set; }
        public bool PlumbingPipeRules { get; set; }
        public bool MechPipeRules { get; set; }
        public bool MechDuctRules { get; set; }
        public bool IncludeLinkedFootings { get; set; }
        /// <summary>Empty or "all" means every loaded link, "none" no link, other text a link title.</summary>
        public string LinkedFootingScope { get; set; } = "";
        public bool FootingIncludeGradeBeams { get; set; }
        /// <summary>Sleeve extension past the footing at each end, inches (0-48).</summary>
        public double FootingExtensionInches { get; set; }
        public bool StampFirestop { get; set; } = true;
        public string ProjectFirestopCatalogPath { get; set; } = "";
        public bool PlaceLayoutPointsOnSleeves { get; set; }
        public bool UseHiltiFireSleeveForRoundPipes { get; set; }
        /// <summary>Empty means the shipped fire sleeve family.</summary>
        public string HiltiFireSleeveFamily { get; set; } = "";
        /// <summary>A run crossing a wall at less than this angle runs along it and gets no sleeve; 0 turns the check off.</summary>
        public double WallMinCrossAngleDeg { get; set; } = 15.0;
        /// <summary>A run reaching less than this part of the wall only grazes it; 0 turns the check off.</summary>
        public double WallMinPenetrationFraction { get; set; } = 0.5;
        public double SlabMinCrossAngleDeg { get; set; } = 15.0;
        public double SlabMinPenetrationFraction { get; set; } = 0.5;

        /// <summary>Reads settings from a JSON file; a missing or unreadable file gives the defaults.</summary>
        public static SleeveSettings Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<SleeveSettings>(File.ReadAllText(path)) ?? new SleeveSettings();
            }
            catch { }
            return new SleeveSettings();
        }

        /// <summary>Whether the file at path turns auto-placement on.</summary>
        public static bool AutoPlaceEnabledFor(string path)
        {
            return File.Exists(path) && Load(path).AutoPlaceEnabled;
        }

        public void Save() => Save(DefaultPath);

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
