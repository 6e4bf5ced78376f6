/*
 * Maps a connector's category, profile shape, angle, system type and family name to a rule that
 * carries a CID number and a sub-path. A static rule list is built lazily from hardcoded defaults
 * plus an optional CidRules.json beside the assembly, whose rules are appended with their priority
 * raised by 1000. Resolve ensures the list is loaded, keeps the rules whose every non-null
 * criterion passes Matches, and returns the highest-priority survivor, or null if none match.
 * LoadCustomRules throws the cached list away and rebuilds it, so edits to the JSON take effect
 * only after it runs. One lock guards the list reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace FentaRel.Data
{
    /// <summary>A single declarative rule. All specified fields must match the connector.</summary>
    public class CidRule
    {
        public string CategoryPattern { get; set; }   // "Duct Curves", "Flex Ducts",
                                                      // "Duct Fittings", "Pipe Curves" or "Pipe Fittings"
        public ConnectorProfileType? Shape { get; set; }
        /// <summary>
        /// Inclusive bounds on angleDegrees; a null bound leaves that side open, so AngleMin 45
        /// with AngleMax 90 accepts 45 and 90 but rejects 90.5.
        /// </summary>
        public double? AngleMin { get; set; }
        public double? AngleMax { get; set; }
        /// <summary>
        /// Like the other pattern fields, null or empty matches any value, while a non-empty
        /// pattern rejects a null or empty value.
        /// </summary>
        public string SystemTypePattern { get; set; }
        public string FamilyPattern { get; set; }
        public int Cid { get; set; }
        public string ItmSubPath { get; set; }
        /// <summary>
        /// Higher wins in Resolve; defaults use 10 for straights and 20 for fittings, and rules
        /// loaded from JSON get 1000 added, so a JSON rule written with 0 ranks at 1000.
        /// </summary>
        public int Priority { get; set; }
        public string PatternGroup { get; set; }
    }
    public class CidRulesConfig
    {
        /// <summary>
        /// Starts empty, but JSON can still set it to null, which EnsureLoaded checks for.
        /// </summary>
        public List<CidRule> Rules { get; set; } = new List<CidRule>();
    }
    public static class CidRulesTable
    {
        /// <summary>
        /// Guards reads and replacement of _allRules; the reference is swapped whole and the list
        /// is not changed after it is published.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null means not yet loaded; EnsureLoaded fills it and LoadCustomRules resets it.
        /// </summary>
        private static List<CidRule> _allRules;
        /// <summary>
        /// Returns a new list on each call, so adding JSON rules never alters another load's
        /// defaults.
        /// </summary>
        private static List<CidRule> BuildDefaultRules()
        {
            // Fittings rules carry Priority 20 so a family-specific rule outranks a plain category
            // rule of 10 when both could match.
            return new List<CidRule>
            {
                new CidRule { CategoryPattern = "Duct Curves",
                              Shape = ConnectorProfileType.Rectangular,
                              Cid = 1, ItmSubPath = "Straight", Priority = 10 },

                new CidRule { CategoryPattern = "Duct Curves",
                              Shape = ConnectorProfileType.Round,
                              Cid = 2, ItmSubPath = "Straight", Priority = 10 },

                new CidRule { CategoryPattern = "Flex Ducts",
                              Shape = ConnectorProfileType.Rectangular,
                              Cid = 40, ItmSubPath = "Flex", Priority = 10 },

                new CidRule { CategoryPattern = "Flex Ducts",
                              Shape = ConnectorProfileType.Round,
                              Cid = 41, ItmSubPath = "Flex", Priority = 10 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Elbow*",
                              Shape = ConnectorProfileType.Rectangular,
                              Cid = 21, ItmSubPath = "Elbow", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Elbow*",
                              Shape = ConnectorProfileType.Round,
                              Cid = 26, ItmSubPath = "Elbow", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Tee*",
                              Shape = ConnectorProfileType.Rectangular,
                              Cid = 20, ItmSubPath = "Tee", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Tee*",
                              Shape = ConnectorProfileType.Round,
                              Cid = 25, ItmSubPath = "Tee", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Transition*",
                              Shape = ConnectorProfileType.Rectangular,
                              Cid = 10, ItmSubPath = "Transition", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Transition*",
                              Shape = ConnectorProfileType.Round,
                              Cid = 11, ItmSubPath = "Transition", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Reducer*",
                              Shape = ConnectorProfileType.Round,
                              Cid = 12, ItmSubPath = "Reducer", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Offset*",
                              Shape = ConnectorProfileType.Rectangular,
                              Cid = 14, ItmSubPath = "Offset", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Offset*",
                              Shape = ConnectorProfileType.Round,
                              Cid = 15, ItmSubPath = "Offset", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Cap*",
                              Shape = ConnectorProfileType.Rectangular,
                              Cid = 31, ItmSubPath = "Cap", Priority = 20 },

                new CidRule { CategoryPattern = "Duct Fittings",
                              FamilyPattern = "*Cap*",
                              Shape = ConnectorProfileType.Round,
                              Cid = 32, ItmSubPath = "Cap", Priority = 20 },

                // ── Pipe rules ──────────────────────────────────────────────
                // Category-based, shape-agnostic.
                new CidRule { CategoryPattern = "Pipe Curves",
                              Cid = 2, ItmSubPath = "Straight", Priority = 10 },

                new CidRule { CategoryPattern = "Pipe Fittings",
                              FamilyPattern = "*Elbow*",
                              Cid = 26, ItmSubPath = "Elbow", Priority = 20 },

                new CidRule { CategoryPattern = "Pipe Fittings",
                              FamilyPattern = "*Tee*",
                              Cid = 25, ItmSubPath = "Tee", Priority = 20 },

                new CidRule { CategoryPattern = "Pipe Fittings",
                              FamilyPattern = "*Reducer*",
                              Cid = 12, ItmSubPath = "Reducer", Priority = 20 },
            };
        }

        /// <summary>
        /// Resolves the CID for a connector. First matching rule wins, by descending Priority.
        /// </summary>
        public static CidRule Resolve(
            string category,
            ConnectorProfileType shape,
            double angleDegrees,
            string systemType,
            string familyName)
        {
            // Makes sure the rule list is built before it is read below.
            EnsureLoaded();
            // A snapshot of the reference is taken under the lock so a concurrent LoadCustomRules
            // swapping in a new list cannot change what this query enumerates.
            List<CidRule> rules;
            lock (_lock) { rules = _allRules; }
            // OrderByDescending is stable, so equal priorities keep list order: a rectangular duct
            // fitting whose family name holds both "Elbow" and "Tee" matches two priority-20 rules
            // and gets CID 21 because the Elbow rule comes first.
            return rules
                .Where(r => Matches(r, category, shape, angleDegrees, systemType, familyName))
                .OrderByDescending(r => r.Priority)
                .FirstOrDefault();
        }

        public static void LoadCustomRules()
        {
            // Monitor locks are re-entrant, so EnsureLoaded can take the same lock again inside
            // this block; holding it across the reset stops a reader from seeing null in between.
            lock (_lock) { _allRules = null; EnsureLoaded(); }
        }
        private static void EnsureLoaded()
        {
            // Fast path without the lock once loaded; the check is repeated inside the lock so two
            // first callers do not both build the list.
            if (_allRules != null) return;
            lock (_lock)
            {
                if (_allRules != null) return;
                var merged = BuildDefaultRules();
                // If the directory name comes back null, the empty string makes this a relative
                // "CidRules.json".
                string customPath = Path.Combine(
                    Path.GetDirectoryName(App.AssemblyPath) ?? "",
                    "CidRules.json");
                if (File.Exists(customPath))
                {
                    try
                    {
                        var json = File.ReadAllText(customPath);
                        var custom = JsonConvert.DeserializeObject<CidRulesConfig>(json);
                        // An empty or missing rule list leaves just the defaults.
                        if (custom?.Rules != null && custom.Rules.Count > 0)
                        {
                            // Priorities are bumped before AddRange, so if anything here throws,
                            // merged still holds only the defaults; the objects are freshly
                            // deserialized on every load, so the bump is never applied twice.
                            foreach (var rule in custom.Rules) rule.Priority += 1000;
                            merged.AddRange(custom.Rules);
                        }
                    }
                    catch { /* fall back to hardcoded on any failure */ }
                }
                _allRules = merged;
            }
        }

        private static bool Matches(
            CidRule rule,
            string category,
            ConnectorProfileType shape,
            double angleDegrees,
            string systemType,
            string familyName)
        {
            // Every criterion must pass; the first failing one rejects the rule, and a rule with
            // all criteria null matches every connector.
            if (!PatternMatches(rule.CategoryPattern, category)) return false;
            if (!PatternMatches(rule.FamilyPattern, familyName)) return false;
            if (!PatternMatches(rule.SystemTypePattern, systemType)) return false;
            // A null Shape accepts any profile, which is how the pipe rules apply to every shape.
            if (rule.Shape.HasValue && rule.Shape.Value != shape) return false;
            if (rule.AngleMin.HasValue && angleDegrees < rule.AngleMin.Value) return false;
            if (rule.AngleMax.HasValue && angleDegrees > rule.AngleMax.Value) return false;
            return true;
        }

        /// <summary>
        /// Supports "*" wildcarding on either end. Null/empty pattern always matches.
        /// </summary>
        private static bool PatternMatches(string pattern, string value)
        {
            if (string.IsNullOrEmpty(pattern)) return true;
            if (string.IsNullOrEmpty(value)) return false;

            // Without a '*' the pattern must equal the whole value, ignoring case.
            if (!pattern.Contains("*"))
                return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);

            // Simple contains-based wildcard: split on '*' and require all
            // non-empty fragments to appear in `value` in order.
            var parts = pattern.Split('*');
            // Both sides are lowercased so the ordinal IndexOf is case-insensitive.
            var v = value.ToLowerInvariant();
            int searchStart = 0;
            // Fragments must appear in order without overlap: "*Elbow*" against "Round Elbow -
            // Mitered" splits to "", "Elbow", "" and finds "elbow" at index 6. A fragment is found
            // anywhere after the previous one, so "Elbow*" also matches "Round Elbow".
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;
                int idx = v.IndexOf(part.ToLowerInvariant(), searchStart, StringComparison.Ordinal);
                if (idx < 0) return false;
                // The next fragment is searched after the end of this one; a pattern made only of
                // '*' characters has no fragments and matches any non-empty value.
                searchStart = idx + part.Length;
            }
            return true;
        }
    }
}
