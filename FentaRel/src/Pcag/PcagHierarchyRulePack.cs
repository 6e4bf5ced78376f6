/* PcagHierarchyRulePack.cs — owns the keyword lists, tier-rank table and size thresholds the
 * classifier + grader consume, so a curated sidecar can edit CLASSIFICATION without editing C#.
 *
 * Load the bundled default, archive it to the user data folder as Pcag\hierarchy-rules.json if
 * absent, and fill any missing (null) archived list over the default. Never throws — on any
 * failure the code defaults are used.
 *
 * Read-only consumer: nothing in this file writes a Revit element or decides a precedence outcome.
 */

using System;
using System.Collections.Generic;
using System.IO;

namespace FentaRel.Pcag
{
    /// <summary>The editable rule pack of tier ranks, classification keywords and thresholds.</summary>
    public sealed class PcagHierarchyRulePack
    {
        /// <summary>
        /// Written into the archived JSON with the rest of the pack, so an archive carries the
        /// version it was written with.
        /// </summary>
        public string Version { get; set; } = "2026.07-r2";

        // ----- tier-rank table -----

        /// <summary>"TierName" → rank int, rank 1 = highest priority = installed earliest = MOVES FIRST.</summary>
        public Dictionary<string, int> TierRanks { get; set; }

        // ----- tier classification keyword lists -----

        public List<string> MedGasKeywords { get; set; }
        /// <summary>
        /// Keyword lists are plain strings; several defaults end in a space ("fp ", "av ", "lv "),
        /// and that space is part of the keyword and must be kept when editing.
        /// </summary>
        public List<string> LabWasteKeywords { get; set; }
        public List<string> RoDiKeywords { get; set; }
        public List<string> FuelGasKeywords { get; set; }
        public List<string> SanitaryKeywords { get; set; }
        public List<string> DomesticKeywords { get; set; }
        public List<string> HydronicKeywords { get; set; }
        public List<string> FireProtectionKeywords { get; set; }
        public List<string> LowVoltageKeywords { get; set; }
        public List<string> SmokeControlKeywords { get; set; }
        public List<string> FixedEquipmentKeywords { get; set; }

        /// <summary>Rank of a tier from TierRanks, else its enum ordinal. Never throws.</summary>
        public int RankOf(PcagSystemTier tier)
        {
            int rank;
            // Ranks are looked up by the tier's enum name, so renaming a tier member silently
            // drops its archived rank and falls back to the ordinal below.
            if (TierRanks != null && TierRanks.TryGetValue(tier.ToString(), out rank)) return rank;
            // Example: a tier missing from TierRanks with ordinal 4 gets rank 4, which may tie
            // with a tier that is listed.
            return (int)tier;
        }

        // ----- threshold fields -----

        /// <summary>Largest cross section (inches) at or above which a duct main overrides a pipe.</summary>
        public double DuctMainLargestSideInches { get; set; } = 20.0;
        /// <summary>Largest diameter (inches) at or above which a pipe run is classified HydronicMain.</summary>
        public double PipeMainDiameterInches { get; set; } = 2.5;
        /// <summary>Largest diameter (inches) at or above which a conduit/cable-tray run is classified ElectricalPower.</summary>
        public double ConduitMainDiameterInches { get; set; } = 2.0;
        /// <summary>Minimum slope (in/ft) that locks drainage placement (1/16 in/ft → 0.0625).</summary>
        public double DrainSlopeLockMinInchPerFt { get; set; } = 0.0625;
        /// <summary>Tier assigned to a pipe run that carries no discipline keyword and no recognized size.</summary>
        public string UnclassifiedPipeTier { get; set; } = "DomesticWater";

        // ----- grader tolerances -----

        /// <summary>Separation (feet) under which two centerlines are treated as actually touching.</summary>
        public double MinOverlapFeet { get; set; } = 0.02;
        /// <summary>Safety cap on how many cross-discipline pairs a single scan grades.</summary>
        public int MaxConflictPairs { get; set; } = 5000;

        // ----- archived-override machinery -----

        public static PcagHierarchyRulePack Default()
        {
            // Every list and the rank table are built fresh on each call, so Merged can hand
            // default instances to a loaded pack without sharing them with another pack.
            return new PcagHierarchyRulePack
            {
                TierRanks = new Dictionary<string, int>
                {
                    {"Unknown", 99},
                    {PcagSystemTier.Structure.ToString(), 1},
                    {PcagSystemTier.ArchitecturalLifeSafety.ToString(), 2},
                    {PcagSystemTier.DuctMain.ToString(), 3},
                    {PcagSystemTier.HydronicMain.ToString(), 4},
                    {PcagSystemTier.SanitaryVent.ToString(), 5},
                    {PcagSystemTier.FireProtection.ToString(), 6},
                    {PcagSystemTier.ElectricalPower.ToString(), 7},
                    {PcagSystemTier.LowVoltage.ToString(), 8},
                    {PcagSystemTier.SpecialtyPlumbing.ToString(), 9},
                    {PcagSystemTier.DomesticWater.ToString(), 10},
                },

                MedGasKeywords = new List<string>
                {
                    "medgas", "med gas", "med-gas", "medical gas", "oxygen", "med air", "medical air",
                    "med-air", "nitrous", "n2o", "carbon dioxide", "med co2", "medical vacuum",
                    "med vac", "wagd", "evac",
                },
                LabWasteKeywords = new List<string>
                {
                    "lab waste", "acid waste", "acid vent", "ph neutral", "lab drain",
                },
                RoDiKeywords = new List<string>
                {
                    "ro/di", "rodi", "ro-di", "deionized", "di water", "reverse osmosis", "pure water",
                    "purified water",
                },
                FuelGasKeywords = new List<string>
                {
                    "fuel gas", "natural gas", "gas-lp", "propane", "fuel oil", "med lp",
                },
                SanitaryKeywords = new List<string>
                {
                    "sanitary", "drain", "waste", "sewer", "dwv", "storm", "vent", "grease",
                },
                DomesticKeywords = new List<string>
                {
                    "domestic", "dcw", "dhw", "dhwr", "cold water", "hot water", "recirc", "potable",
                },
                HydronicKeywords = new List<string>
                {
                    "chws", "chwr", "chilled", "cws", "cwr", "condenser", "hhws", "hhwr", "heating hot",
                    "hydronic", "hw supply", "hw return", "glycol", "steam", "condensate",
                },
                FireProtectionKeywords = new List<string>
                {
                    "sprinkler", "fire", "standpipe", "fp ", "fps", "preaction", "deluge",
                },
                LowVoltageKeywords = new List<string>
                {
                    "data", "comm", "telecom", "security", "nurse call", "bas", "controls", "av ", "fire alarm",
                    "low voltage", "lv ",
                },
                SmokeControlKeywords = new List<string>
                {
                    "smoke", "stair press", "pressurization", "pressurisation",
                },
                FixedEquipmentKeywords = new List<string>
                {
                    "ahu", "air handler", "rtu", "rooftop", "boiler", "chiller", "cooling tower", "pump",
                    "vav", "fcu", "fan coil", "erv", "doas", "switchgear", "switchboard", "panelboard",
                    "transformer", "mcc", "zone valve", "valve box", "alarm panel", "manifold", "water heater",
                },
            };
        }

        /// <summary>Never throws; a missing/corrupt archive yields the code defaults, a partial one keeps the defaults for missing fields.</summary>
        public static PcagHierarchyRulePack LoadOrDefault()
        {
            // The outer catch covers a failing path lookup, unreadable file or bad JSON; each
            // returns fresh defaults, never a partly built pack.
            try
            {
                var path = OverridePath();
                if (File.Exists(path))
                {
                    // A file holding only "null" deserializes to null and is treated like a
                    // missing archive, but is not rewritten.
                    var loaded = PcagJson.Deserialize<PcagHierarchyRulePack>(File.ReadAllText(path));
                    return loaded != null ? Merged(loaded) : Default();
                }
                // First run: the defaults are archived so a curated copy can be edited; a failed
                // write is ignored and the in-memory defaults are still returned.
                var def = Default();
                try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, PcagJson.Serialize(def)); } catch { }
                return def;
            }
            catch { return Default(); }
        }

        /// <summary>
        /// The file name and folder are the fixed location LoadOrDefault reads and seeds; changing
        /// them orphans existing archives.
        /// </summary>
        public static string OverridePath()
        {
            return Path.Combine(App.UserDataDir, "Pcag", "hierarchy-rules.json");
        }

        /// <summary>A missing (null) archived field falls back to the code default.</summary>
        static PcagHierarchyRulePack Merged(PcagHierarchyRulePack o)
        {
            // Only reference-typed fields are patched. Numeric thresholds, UnclassifiedPipeTier
            // and Version keep whatever the deserializer produced when a key is absent, which may
            // differ from the code defaults.
            var d = Default();
            // Only null is replaced: an archived empty list or empty rank table is kept as is and
            // disables that list.
            o.TierRanks             = o.TierRanks             ?? d.TierRanks;
            o.MedGasKeywords        = o.MedGasKeywords        ?? d.MedGasKeywords;
            o.LabWasteKeywords      = o.LabWasteKeywords      ?? d.LabWasteKeywords;
            o.RoDiKeywords          = o.RoDiKeywords          ?? d.RoDiKeywords;
            o.FuelGasKeywords       = o.FuelGasKeywords       ?? d.FuelGasKeywords;
            o.SanitaryKeywords      = o.SanitaryKeywords      ?? d.SanitaryKeywords;
            o.DomesticKeywords      = o.DomesticKeywords      ?? d.DomesticKeywords;
            o.HydronicKeywords      = o.HydronicKeywords      ?? d.HydronicKeywords;
            o.FireProtectionKeywords    = o.FireProtectionKeywords    ?? d.FireProtectionKeywords;
            o.LowVoltageKeywords        = o.LowVoltageKeywords        ?? d.LowVoltageKeywords;
            o.SmokeControlKeywords      = o.SmokeControlKeywords      ?? d.SmokeControlKeywords;
            o.FixedEquipmentKeywords    = o.FixedEquipmentKeywords    ?? d.FixedEquipmentKeywords;
            return o;
        }
    }
}
