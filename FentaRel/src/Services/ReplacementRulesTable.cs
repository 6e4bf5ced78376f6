/*
 * Gives the replacement fitting choices for a detected pattern name. It starts from built-in rules
 * and adds any rules found in ReplacementRules.json next to the add-in assembly. The combined list
 * is built once, on the first query, and cached in a static field guarded by a lock.
 * GetRulesForPattern keeps the rules whose pattern matches (exact text ignoring case, or a '*'
 * wildcard) and whose optional angle bounds contain the angle, then sorts them by a specificity
 * score. GetBestRule takes the first of them. Reload drops the cache so the next query rebuilds
 * the defaults and reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// The ReplacementRulesTable maps detected patterns to specific Fabrication Part
    /// catalog fittings. It exposes both hardcoded defaults and user JSON additions.
    /// </summary>
    public static class ReplacementRulesTable
    {
        // ---- Lazy singleton ------------------------------------------------
        private static List<ReplacementRule> _allRules;
        /// <summary>
        /// Guards both building and clearing the cached list so two threads never load at the same
        /// time.
        /// </summary>
        private static readonly object _lock = new object();

        // ---- Hardcoded defaults -------------------------------------------
        private static List<ReplacementRule> BuildDefaultRules()
        {
            // Several patterns have two entries with equal scores; LINQ ordering is stable, so
            // ties keep this order and GetBestRule("Round Elbow", 90) returns the Radius Elbow
            // entry.
            return new List<ReplacementRule>
            {
                // === Round Elbow ==============================================
                new ReplacementRule { PatternPattern = "Round Elbow",     ReplacementCid = 26, ReplacementItm = "Radius Elbow",     DisplayName = "Radius Elbow",                  Reason = "Standard round radius elbow" },
                new ReplacementRule { PatternPattern = "Round Elbow",     ReplacementCid = 26, ReplacementItm = "Drop Cheek Elbow", DisplayName = "Drop Cheek Elbow",              Reason = "Drop cheek elbow for tight spaces" },

                // === Rectangular Elbow ========================================
                new ReplacementRule { PatternPattern = "Rectangular Elbow", ReplacementCid = 21, ReplacementItm = "Rectangular Elbow", DisplayName = "Rectangular Elbow",           Reason = "Standard rectangular elbow" },
                new ReplacementRule { PatternPattern = "Rectangular Elbow", ReplacementCid = 21, ReplacementItm = "Rect Elbow w/Vanes", DisplayName = "Rect Elbow w/Vanes",            Reason = "Rectangular elbow with turning vanes" },

                // === Mitered Elbow ============================================
                new ReplacementRule { PatternPattern = "Mitered Elbow",   ReplacementCid = 21, ReplacementItm = "Radius Elbow",     DisplayName = "Radius Elbow (upgrade from miter)", Reason = "Smoother airflow; reduces pressure drop vs. miter" },
                new ReplacementRule { PatternPattern = "Mitered Elbow",   ReplacementCid = 21, ReplacementItm = "Rectangular Elbow", DisplayName = "Rectangular Elbow",              Reason = "Standard rectangular replacement for mitered" },

                // === Low-Angle Elbow (≤ 22.4°) ===============================
                new ReplacementRule { PatternPattern = "Low-Angle Elbow", ReplacementCid = 26, ReplacementItm = "Radius Elbow",     DisplayName = "Radius Elbow (low angle)",       Reason = "Low-angle elbow — consider gradual turn", AngleMax = 22.4 },

                // === Round Transition =========================================
                new ReplacementRule { PatternPattern = "Round Transition", ReplacementCid = 10, ReplacementItm = "Transition",          DisplayName = "Transition (Round)",         Reason = "Standard round concentric transition" },
                new ReplacementRule { PatternPattern = "Round Transition", ReplacementCid = 10, ReplacementItm = "Square to Round",    DisplayName = "Square to Round",            Reason = "Square-to-round transition" },

                // === Rectangular Transition ===================================
                new ReplacementRule { PatternPattern = "Rectangular Transition", ReplacementCid = 10, ReplacementItm = "Transition",   DisplayName = "Transition (Rect)",           Reason = "Standard rectangular transition" },
                new ReplacementRule { PatternPattern = "Rectangular Transition", ReplacementCid = 10, ReplacementItm = "Square to Round wVD", DisplayName = "Square to Round wVD",   Reason = "Square-to-round with volume damper" },

                // === Endcaps ==================================================
                new ReplacementRule { PatternPattern = "Round Endcap",      ReplacementCid = 40, ReplacementItm = "Endcap",           DisplayName = "Round Endcap",               Reason = "Standard round endcap" },
                new ReplacementRule { PatternPattern = "Rectangular Endcap", ReplacementCid = 40, ReplacementItm = "Endcap",          DisplayName = "Rectangular Endcap",         Reason = "Standard rectangular endcap" },

                // === Dampers ==================================================
                new ReplacementRule { PatternPattern = "Round Damper",      ReplacementCid = 0,  ReplacementItm = "Damper",           DisplayName = "Round Damper",               Reason = "Fire/smoke or volume damper (round)" },
                new ReplacementRule { PatternPattern = "Rectangular Damper", ReplacementCid = 0, ReplacementItm = "Damper",           DisplayName = "Rectangular Damper",         Reason = "Fire/smoke or volume damper (rectangular)" },

                // === Tee ======================================================
                new ReplacementRule { PatternPattern = "Tee",               ReplacementCid = 24, ReplacementItm = "Tee wVanes",       DisplayName = "Tee wVanes",                 Reason = "Tee with turning vanes" },
                new ReplacementRule { PatternPattern = "Tee",               ReplacementCid = 24, ReplacementItm = "Tee",              DisplayName = "Tee",                        Reason = "Standard tee" },

                // === Tee / Pants / Lateral ====================================
                new ReplacementRule { PatternPattern = "Tee / Pants",      ReplacementCid = 24, ReplacementItm = "Pair of Pants",    DisplayName = "Pair of Pants",              Reason = "Lateral / pants branch" },
                new ReplacementRule { PatternPattern = "Tee / Pants",      ReplacementCid = 24, ReplacementItm = "Tee wVanes",      DisplayName = "Tee wVanes",                 Reason = "Tee with turning vanes (alt.)" },

                // === Wye ======================================================
                new ReplacementRule { PatternPattern = "Wye",               ReplacementCid = 24, ReplacementItm = "Wye",              DisplayName = "Wye",                        Reason = "Standard wye branch" },

                // === Cross ====================================================
                new ReplacementRule { PatternPattern = "Cross",             ReplacementCid = 0,  ReplacementItm = "Cross",            DisplayName = "Cross",                      Reason = "Standard cross fitting" },

                // === Offset ===================================================
                new ReplacementRule { PatternPattern = "Offset",            ReplacementCid = 14, ReplacementItm = "Ogee Offset",      DisplayName = "Ogee Offset",                Reason = "Smooth S-curve offset" },
                new ReplacementRule { PatternPattern = "Offset",            ReplacementCid = 14, ReplacementItm = "Mitred Offset",    DisplayName = "Mitred Offset",              Reason = "Mitered offset (rectangular)" },

                // === Tap ======================================================
                new ReplacementRule { PatternPattern = "Tap",               ReplacementCid = 29, ReplacementItm = "Boot Tap",          DisplayName = "Boot Tap",                    Reason = "Standard boot tap" },
                new ReplacementRule { PatternPattern = "Tap",               ReplacementCid = 29, ReplacementItm = "Boot Tap wVD",      DisplayName = "Boot Tap wVD",                Reason = "Boot tap with volume damper" },

                // === Union / Coupling =========================================
                new ReplacementRule { PatternPattern = "Union",             ReplacementCid = 0,  ReplacementItm = "Union",            DisplayName = "Union",                      Reason = "Standard union connector" },
                new ReplacementRule { PatternPattern = "Coupling",          ReplacementCid = 0,  ReplacementItm = "Coupling",         DisplayName = "Coupling",                   Reason = "Standard coupling" },

                // === Straight (no fitting needed but provide a slot) ========
                new ReplacementRule { PatternPattern = "Straight",          ReplacementCid = 1,  ReplacementItm = "Straight",         DisplayName = "Straight",                   Reason = "Standard straight duct / pipe" },

                // === VRF ======================================================
                new ReplacementRule { PatternPattern = "VRF*",              ReplacementCid = 26, ReplacementItm = "Manufacturer Fitting", DisplayName = "Manufacturer Fitting (VRF)", Reason = "Use manufacturer-spec fitting for VRF" },
            };
        }

        // ---- Public API ----------------------------------------------------

        /// <summary>
        /// Returns all matching rules for a detected pattern + angle, most specific first.
        /// The UI should present these as a radio list.
        /// </summary>
        public static IList<ReplacementRule> GetRulesForPattern(string pattern,
                                                                double angleDegrees)
        {
            // Reads the cached list after loading without holding the lock; Reload only swaps the
            // field to null, and EnsureLoaded sets it back before the list is read.
            EnsureLoaded();
            return _allRules
                .Where(r => RuleMatches(r, pattern, angleDegrees))
                .OrderByDescending(r => Specificity(r))
                .ToList();
        }

        /// <summary>Returns the single highest-specificity matching rule, or null.</summary>
        public static ReplacementRule GetBestRule(string pattern, double angleDegrees)
        {
            // Null when no rule matches, e.g. "Low-Angle Elbow" at 30° fails that rule's 22.4°
            // upper bound.
            var rules = GetRulesForPattern(pattern, angleDegrees);
            return rules.FirstOrDefault();
        }

        /// <summary>Force reload from disk (call after saving user rules).</summary>
        public static void Reload()
        {
            // Only clears the cache; nothing is read until the next query calls EnsureLoaded.
            lock (_lock) { _allRules = null; }
        }

        // ---- Loading -------------------------------------------------------

        private static void EnsureLoaded()
        {
            // Fast path without the lock; the second check inside the lock stops a thread that
            // waited from building the list again.
            if (_allRules != null) return;
            lock (_lock)
            {
                if (_allRules != null) return;
                // Defaults are rebuilt on every load and file rules are appended after them, so
                // user rules add candidates but never replace a default, and on a score tie they
                // come after the defaults.
                var rules = BuildDefaultRules();
                // If the assembly directory resolves to null, the empty string leaves a bare
                // relative file name, resolved against the current directory.
                string jsonPath = Path.Combine(
                    Path.GetDirectoryName(App.AssemblyPath) ?? "",
                    "ReplacementRules.json");
                if (File.Exists(jsonPath))
                {
                    try
                    {
                        var text    = File.ReadAllText(jsonPath);
                        var config  = JsonConvert.DeserializeObject<ReplacementRulesConfig>(text);
                        // A missing or empty Rules list, like a parse error below, leaves just the
                        // defaults.
                        if (config?.Rules != null && config.Rules.Count > 0)
                            rules.AddRange(config.Rules);
                    }
                    catch { /* keep defaults on parse error */ }
                }
                // The field is set only once the full list is built, so a thread passing the
                // unlocked check never sees a half-filled list.
                _allRules = rules;
            }
        }

        // ---- Matching helpers ----------------------------------------------

        private static bool RuleMatches(ReplacementRule rule,
                                        string pattern,
                                        double angleDegrees)
        {
            // Pattern name match (supports * wildcard)
            if (!PatternMatches(rule.PatternPattern, pattern)) return false;

            // Angle range check
            if (rule.AngleMin.HasValue && angleDegrees < rule.AngleMin.Value) return false;
            // Both bounds are inclusive: with AngleMax 22.4, an angle of 22.4 matches and 22.5
            // does not.
            if (rule.AngleMax.HasValue && angleDegrees > rule.AngleMax.Value) return false;

            return true;
        }

        /// <summary>Higher = more specific.</summary>
        private static int Specificity(ReplacementRule rule)
        {
            // Example: the low-angle rule has a pattern and an angle bound, so it scores 10 + 20 =
            // 30; a default with only a pattern scores 10.
            int score = 0;
            if (!string.IsNullOrEmpty(rule.PatternPattern))  score += 10;
            if (!string.IsNullOrEmpty(rule.CategoryPattern)) score += 5;
            if (!string.IsNullOrEmpty(rule.FamilyPattern))   score += 5;
            if (rule.AngleMin.HasValue || rule.AngleMax.HasValue) score += 20;
            return score;
        }

        private static bool PatternMatches(string pattern, string value)
        {
            // A rule with no pattern matches every value, including an empty one.
            if (string.IsNullOrEmpty(pattern)) return true;        // wildcard
            // A rule with a pattern never matches an empty or null detected value.
            if (string.IsNullOrEmpty(value))   return false;

            // Simple wildcard: each '*' matches any run of characters
            if (pattern.Contains("*"))
            {
                // Match the literal pieces in order, case-insensitively
                var parts = pattern.Split('*');
                // The value and each piece are lowercased before an ordinal search, which makes
                // the match case-insensitive.
                string lower = value.ToLowerInvariant();
                int pos = 0;
                foreach (var part in parts)
                {
                    // Empty pieces, from a leading, trailing or doubled '*', are skipped.
                    if (string.IsNullOrEmpty(part)) continue;
                    int found = lower.IndexOf(part.ToLowerInvariant(), pos, StringComparison.Ordinal);
                    if (found < 0) return false;
                    // Moving past each match makes the pieces appear in order without overlap:
                    // "Round*Elbow" matches "Round Radius Elbow" ("round" at 0, "elbow" at 13) but
                    // not "Elbow Round".
                    pos = found + part.Length;
                }
                // Pieces are not anchored to the start or end, so "VRF*" also matches "Branch VRF
                // Joint".
                return true;
            }

            // Without '*', the whole string must match, ignoring case.
            return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Top-level JSON structure for user rule additions.</summary>
    public class ReplacementRulesConfig
    {
        /// <summary>
        /// Starts as an empty list, so JSON with no "Rules" key gives no additions; an explicit
        /// null is handled by the null check when loading.
        /// </summary>
        public List<ReplacementRule> Rules { get; set; } = new List<ReplacementRule>();
    }
}
