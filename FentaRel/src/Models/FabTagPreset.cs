using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace FentaRel.Models
{
    /// <summary>
    /// Named tagging preset: everything needed to reproduce a system's
    /// runout spacing, anchor, and rise/fall policy across a job. The
    /// picker fills or clears every tunable in one move.
    /// </summary>
    public class FabTagPreset
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "New preset";
        public string Target { get; set; } = "Fabrication";    // Fabrication | MEP Duct | MEP Pipe
        public string Trade { get; set; } = "";                 // display only
        /// <summary>
        /// Null means the preset is not bound to a fabrication service, which is the case for MEP
        /// targets.
        /// </summary>
        public int? Service { get; set; }                       // null on MEP presets
        public string Family { get; set; } = "";
        public string Type { get; set; } = "";

        public string Anchor { get; set; } = "Above";
        public double AnchorOffsetIn { get; set; } = 6;
        public double OffsetX { get; set; } = 1.5;
        public double OffsetY { get; set; } = 1.5;
        public bool HasLeader { get; set; } = true;
        public double LeaderElbowX { get; set; } = 0.75;
        public double LeaderElbowY { get; set; } = 0.75;
        public bool OverlapNudge { get; set; } = true;
        public bool AutoResize { get; set; } = true;
        public bool DedupePerRun { get; set; } = true;

        // Riser / rise-run tag options.
        public bool RiserUpDownTag { get; set; }
        public string RiserTagFamily { get; set; } = "";
        public string RiserTagType { get; set; } = "";

        // Change-point tag options.
        public bool TagAtElevationChanges { get; set; }
        public bool TagAtSizeChanges { get; set; }
        public bool TagAtDirectionChanges { get; set; }

        // Color override for the tag text: empty = default color,
        // otherwise an '#RRGGBB' hex string.
        public string ColorHex { get; set; } = "";

        // Transition-tag options.
        public bool TagTransitions { get; set; }
        public string TransitionTagFamily { get; set; } = "";
        public string TransitionTagType { get; set; } = "";

        /// <summary>
        /// These default to 0 and false, so a new preset does not limit tags to every N or only at
        /// changes.
        /// </summary>
        public int TagEveryN { get; set; }
        public bool TagOnChangeOnly { get; set; }

        public bool RotateToMatchHost { get; set; } = true;

        public double RetagAfterFeet { get; set; }
    }

    /// <summary>
    /// Preset collection persisted as a single JSON document
    /// (FabTagPresets.json).
    /// </summary>
    public class FabTagPresetCollection
    {
        public List<FabTagPreset> Presets { get; set; } = new List<FabTagPreset>();

        /// <summary>
        /// Load reads from this path, but the parameterless Save writes to App.UserConfigPath; the
        /// two paths may differ.
        /// </summary>
        public static string DefaultPath =>
            App.ResolveConfigPath("FabTagPresets.json");

        /// <summary>
        /// Never throws. A missing, unreadable or bad file, or JSON that parses to null, all give
        /// an empty collection.
        /// </summary>
        public static FabTagPresetCollection Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var parsed = JsonConvert.DeserializeObject<FabTagPresetCollection>(File.ReadAllText(path));
                    if (parsed != null) return parsed;
                }
            }
            catch { /* corrupt/missing file = start empty, never crash a dropdown */ }
            return new FabTagPresetCollection();
        }
        public void Save() { Save(App.UserConfigPath("FabTagPresets.json")); }
        public void Save(string path)
        {
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            // Normalize to an absolute path first, then write to a unique
            // sibling temp file before replacing the target so a failed
            // write cannot truncate valid presets.
            var targetPath = System.IO.Path.GetFullPath(path);
            var directory = System.IO.Path.GetDirectoryName(targetPath);
            Directory.CreateDirectory(directory);
            // A fresh Guid per save means two saves at the same moment never share a temp file.
            var temporaryPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, json);
                // File.Replace swaps the target in one step; File.Move is used only when no target
                // exists yet, since Replace needs one.
                if (File.Exists(targetPath)) File.Replace(temporaryPath, targetPath, null);
                else File.Move(temporaryPath, targetPath);
            }
            finally
            {
                // Cleanup runs whether or not the write failed, so a stray temp file is removed; a
                // delete error is ignored so it cannot hide the original exception.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { }
            }
        }
    }
}
