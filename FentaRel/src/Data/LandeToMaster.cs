/*
 * Resolves connector-name rules and spec values (gauge, material, seam, joint, insulation) for a
 * duct service name. Load builds an instance from hardcoded defaults and prepends any rules found
 * in LandeToMaster.json beside the assembly. There is no priority field, so list order decides and
 * the first match wins, which puts JSON rules ahead of defaults. ResolveConnectors matches by CID
 * and falls back to a CID 0 rule; ResolveSpec matches service and spec name together. The file is
 * read only when Load is called.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FentaRel.Data
{
    /// <summary>
    /// Names the connectors for the start and end of a fitting with the given CID; CID 0 serves as
    /// the fallback rule.
    /// </summary>
    public class LandeToConnectorRule
    {
        public string ServicePattern { get; set; }  // null = any service
        /// <summary>
        /// A JSON rule that omits Cid deserializes as 0 and so becomes a fallback rule.
        /// </summary>
        public int Cid { get; set; }
        public string StartConnectorName { get; set; }
        public int StartConnectorIndex { get; set; } = 0;
        public string EndConnectorName { get; set; }
        /// <summary>
        /// Unlike the defaults, which set 1, this defaults to 0 when JSON omits it.
        /// </summary>
        public int EndConnectorIndex { get; set; }
    }

    /// <summary>
    /// Spec values are returned as stored; empty Insulation in the defaults is a real value, not a
    /// miss.
    /// </summary>
    public class LandeToSpecRule
    {
        public string ServicePattern { get; set; }  // e.g. "*Supply*", null = any
        public string SpecNamePattern { get; set; }  // e.g. "*24GA*"
        public string Gauge { get; set; }
        public string Material { get; set; }
        public string Seam { get; set; }
        public string Joint { get; set; }
        public string Insulation { get; set; }
    }

    public class LandeToMasterConfig
    {
        public List<LandeToConnectorRule> ConnectorRules { get; set; } = new List<LandeToConnectorRule>();
        public List<LandeToSpecRule> SpecRules { get; set; } = new List<LandeToSpecRule>();
    }

    /// <summary>
    /// Loads LandeToMaster.json from the extension folder and resolves
    /// connector names and spec strings for a given duct service + CID.
    /// Falls back to hardcoded defaults if JSON is absent.
    /// </summary>
    public class LandeToMasterDatabase
    {
        private readonly List<LandeToConnectorRule> _connectorRules;
        private readonly List<LandeToSpecRule> _specRules;

        /// <summary>
        /// Null lists are replaced with empty ones so the resolvers can always enumerate.
        /// </summary>
        private LandeToMasterDatabase(List<LandeToConnectorRule> connectorRules, List<LandeToSpecRule> specRules)
        {
            _connectorRules = connectorRules ?? new List<LandeToConnectorRule>();
            _specRules = specRules ?? new List<LandeToSpecRule>();
        }

        public static LandeToMasterDatabase Load()
        {
            // Start with hardcoded defaults
            var connectorRules = BuildDefaultConnectorRules();
            var specRules = BuildDefaultSpecRules();

            // Overlay JSON if present
            string jsonPath = Path.Combine(
                Path.GetDirectoryName(App.AssemblyPath) ?? "", "LandeToMaster.json");
            // Any read or parse failure is swallowed and the defaults alone are used.
            if (File.Exists(jsonPath))
            {
                try
                {
                    var json = File.ReadAllText(jsonPath);
                    var config = JsonConvert.DeserializeObject<LandeToMasterConfig>(json);
                    if (config != null)
                    {
                        // JSON rules take priority — prepend them so they win
                        if (config.ConnectorRules != null && config.ConnectorRules.Count > 0)
                            connectorRules.InsertRange(0, config.ConnectorRules);
                        if (config.SpecRules != null && config.SpecRules.Count > 0)
                            specRules.InsertRange(0, config.SpecRules);
                    }
                }
                catch { /* fall back to defaults */ }
            }

            // Because the defaults stay at the end of each list, their null-pattern fallback rules
            // are always present.
            return new LandeToMasterDatabase(connectorRules, specRules);
        }

        /// <summary>
        /// Resolves connector stamping rule for a given service name and CID.
        /// </summary>
        public LandeToConnectorRule ResolveConnectors(string serviceName, int cid)
        {
            // First pass: exact service + CID match
            var match = _connectorRules.FirstOrDefault(r =>
                r.Cid == cid && PatternMatches(r.ServicePattern, serviceName));
            // A rule for the exact CID is chosen over any fallback, even one placed earlier in the
            // list.
            if (match != null) return match;

            // Second pass: fallback rule (CID 0)
            return _connectorRules.FirstOrDefault(r =>
                r.Cid == 0 && PatternMatches(r.ServicePattern, serviceName));
        }

        /// <summary>
        /// Resolves spec values for a given service name and spec name string.
        /// </summary>
        public LandeToSpecRule ResolveSpec(string serviceName, string specName)
        {
            // Both patterns must match in the same rule: service "Supply Air" with spec "Duct
            // 22GA" fails the Supply rule on "*24GA*", fails the Return and Exhaust rules on
            // service, and falls to the null/null rule, giving gauge 24.
            return _specRules.FirstOrDefault(r =>
                PatternMatches(r.ServicePattern, serviceName) &&
                PatternMatches(r.SpecNamePattern, specName));
        }

        // ===== DEFAULTS =====
        private static List<LandeToConnectorRule> BuildDefaultConnectorRules()
        {
            // All defaults have a null ServicePattern, so they apply to every service.
            return new List<LandeToConnectorRule>
            {
                // Straight ducts: rectangular and round
                new LandeToConnectorRule { ServicePattern = null, Cid = 1,  StartConnectorName = "TDC Flange",  StartConnectorIndex = 0, EndConnectorName = "TDC Flange",  EndConnectorIndex = 1 },
                new LandeToConnectorRule { ServicePattern = null, Cid = 2,  StartConnectorName = "Spiral Lock", StartConnectorIndex = 0, EndConnectorName = "Spiral Lock", EndConnectorIndex = 1 },

                // Elbows: rectangular and round
                new LandeToConnectorRule { ServicePattern = null, Cid = 21, StartConnectorName = "TDC Flange",  StartConnectorIndex = 0, EndConnectorName = "TDC Flange",  EndConnectorIndex = 1 },
                new LandeToConnectorRule { ServicePattern = null, Cid = 26, StartConnectorName = "Spiral Lock", StartConnectorIndex = 0, EndConnectorName = "Spiral Lock", EndConnectorIndex = 1 },

                // Fallback
                new LandeToConnectorRule { ServicePattern = null, Cid = 0,  StartConnectorName = "TDC Flange",  StartConnectorIndex = 0, EndConnectorName = "TDC Flange",  EndConnectorIndex = 1 },
            };
        }

        /// <summary>
        /// The null/null fallback must stay last, since it matches everything and would hide any
        /// rule after it.
        /// </summary>
        private static List<LandeToSpecRule> BuildDefaultSpecRules()
        {
            return new List<LandeToSpecRule>
            {
                // === SUPPLY ===
                new LandeToSpecRule { ServicePattern = "*Supply*", SpecNamePattern = "*24GA*",
                    Gauge = "24", Material = "Galvanized Steel", Seam = "Pittsburgh", Joint = "TDC", Insulation = "" },

                // === RETURN ===
                new LandeToSpecRule { ServicePattern = "*Return*", SpecNamePattern = "*24GA*",
                    Gauge = "24", Material = "Galvanized Steel", Seam = "Pittsburgh", Joint = "TDC", Insulation = "" },

                // === EXHAUST ===
                new LandeToSpecRule { ServicePattern = "*Exhaust*", SpecNamePattern = "*22GA*",
                    Gauge = "22", Material = "Galvanized Steel", Seam = "Snap Lock", Joint = "S&Drive", Insulation = "" },

                // === FALLBACK ===
                new LandeToSpecRule { ServicePattern = null, SpecNamePattern = null,
                    Gauge = "24", Material = "Galvanized Steel", Seam = "Pittsburgh", Joint = "TDC", Insulation = "" },
            };
        }

        /// <summary>
        /// Supports "*" wildcarding at either end or both ends.
        /// </summary>
        private static bool PatternMatches(string pattern, string value)
        {
            // Same matching as CidRulesTable: null or empty pattern matches all, a non-empty
            // pattern rejects a null or empty value.
            if (string.IsNullOrEmpty(pattern)) return true;
            if (string.IsNullOrEmpty(value)) return false;

            if (!pattern.Contains("*"))
                return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);

            // Splitting with StringSplitOptions.None keeps empty fragments for leading or trailing
            // '*', and the loop skips them.
            var parts = pattern.Split(new[] { '*' }, StringSplitOptions.None);
            var v = value.ToLowerInvariant();
            int searchStart = 0;
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;
                // Lowercased fragments are searched in order from the end of the previous match;
                // "*Sup*Air*" matches "Supply Air" but not "Air Supply".
                int idx = v.IndexOf(part.ToLowerInvariant(), searchStart, StringComparison.Ordinal);
                if (idx < 0) return false;
                searchStart = idx + part.Length;
            }
            return true;
        }
    }
}
