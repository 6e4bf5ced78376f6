/*
 * Holds pipe-rack placement options and a list of rules, and picks the rule for a given pipe size
 * and system. It loads from and saves to JSON. A new instance starts with one small-pipe rule.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace FentaRel.Models {
    public class PipeRackSettings {
        public bool AutoPlaceEnabled { get; set; } = false;
        public bool UseStructuralColumns { get; set; } = false;
        public bool AttachRodsToStructure { get; set; } = true;
        public double RodToStructureClearanceInches { get; set; } = 2.0;
        public bool UseStructuralFraming { get; set; } = true;
        public bool UseFloors { get; set; } = true;
        public bool UseRoofs { get; set; } = true;
        public bool IncludeLinkedStructure { get; set; } = true;
        public bool AvoidWalls { get; set; } = true;
        public bool EnforcePipeSpacing { get; set; } = false;
        public double PipeSpacingInches { get; set; } = 8.0;
        public bool AlignPipeElevations { get; set; } = false;
        public bool SkipRackAtJoints { get; set; } = true;
        public double StrutEdgeBufferInches { get; set; } = 2.0;
        public double StrutClearanceInches { get; set; } = 2.0;
        /// <summary>
        /// Each instance gets its own fresh default list, so changing one settings object never
        /// alters another.
        /// </summary>
        public List<PipeRackRule> Rules { get; set; } = DefaultRules();

        public static string DefaultPath =>
            App.ResolveConfigPath("PipeRackSettings.json");

        public static string UserWritePath =>
            App.UserConfigPath("PipeRackSettings.json");

        public static PipeRackSettings Load(string path) {
            if (!File.Exists(path))
                return new PipeRackSettings();
            string raw = File.ReadAllText(path);
            // Replace makes a saved Rules array take the place of the default rule instead of
            // being added after it. The same applies to any other preset member.
            var settings = new JsonSerializerSettings {
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
            // A missing file gives defaults. Read and parse errors are not caught here.
            return JsonConvert.DeserializeObject<PipeRackSettings>(raw, settings)
                   ?? new PipeRackSettings();
        }

        /// <summary>
        /// The target folder is not created here, so it must already exist.
        /// </summary>
        public void Save(string path) {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public void Save() {
            Save(UserWritePath);
        }

        private static List<PipeRackRule> DefaultRules() => new List<PipeRackRule> {
            new PipeRackRule {
                Name = "Small pipe rack (½\"–4\")",
                MinSizeInches = 0.5, MaxSizeInches = 4.0,
                MinPipeCount = 2, MaxPipeCount = 6,
                MaxPipeSpacingFeet = 4.0, MaxSpanFeet = 8.0,
                Source = "Family"
            }
        };

        /// <summary>
        /// Among the rules whose size range holds the pipe, the one with the narrowest range wins.
        /// With rules [0.5,4) and [0.5,12), a 2" pipe gets the first one (span 3.5 beats 11.5). A
        /// 4" pipe gets only the second, because the upper bound is exclusive. On equal spans the
        /// earlier rule is kept. With no match the result is null.
        /// </summary>
        public PipeRackRule GetRule(double pipeSizeInches, string systemName) {
            PipeRackRule best = null;
            double bestSpan = double.MaxValue;
            foreach (PipeRackRule r in Rules) {
                if (pipeSizeInches < r.MinSizeInches || pipeSizeInches >= r.MaxSizeInches)
                    continue;
                // The filter applies only when both the filter and the system name are non-empty.
                // A blank system name therefore passes every filter.
                if (!string.IsNullOrEmpty(r.SystemNameFilter) && !string.IsNullOrEmpty(systemName) &&
                    systemName.IndexOf(r.SystemNameFilter, System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                double span = r.MaxSizeInches - r.MinSizeInches;
                if (span < bestSpan) {
                    best = r;
                    bestSpan = span;
                }
            }
            return best;
        }
    }
}
