using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FentaRel.Services
{
    /// <summary>
    /// Maps a MEP system name / abbreviation / system type to its short standard code.
    /// </summary>
    public static class SystemCode
    {
        /// <summary>
        /// Turns a system name into its code: a full name first, then a compound medium name,
        /// then the last known token; otherwise the name without a trailing number and without
        /// non-alphanumerics, or "SYS" when nothing is left.
        /// </summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "SYS";
            // Trailing slashes and spaces are removed before matching, so "Supply Air /" still
            // matches as "supply air".
            string name = raw.Trim().TrimEnd('/', ' ').Trim();
            string lower = name.ToLowerInvariant();
            foreach (KeyValuePair<string, string> pair in FullNames)
            {
                // Prefix match in dictionary order: "heating hot water return" is listed before
                // any shorter entry that shares its start, and an added entry that is a prefix of
                // another must come after it.
                if (lower.StartsWith(pair.Key.ToLowerInvariant())) return pair.Value;
            }

            // Compound media are tried before single tokens, so "Glycol Supply 2" becomes GLS
            // rather than matching SUP as SA.
            string compound = CompoundSystem(name.ToUpperInvariant());
            if (compound != null) return compound;

            // Tokens are scanned from the end, so the last known word wins: "Outside Return" gives
            // RA.
            string[] tokens = Regex.Split(name.ToUpperInvariant(), "[^A-Z0-9]+");
            for (int i = tokens.Length - 1; i >= 0; i--)
            {
                string code = CodedSystemToken(tokens[i]);
                if (code != null) return code;
            }

            // Drop a trailing number ("Supply Air 2", "CHW-01a") and trailing separators.
            name = Regex.Replace(name, @"[\s\-_/\\]+\d+\w*\s*$", "").Trim();
            name = Regex.Replace(name, @"[\s\-_/\\]+$", "").Trim();
            string stripped = Regex.Replace(name.ToUpperInvariant(), "[^A-Z0-9]", "");
            // Names made only of symbols leave nothing after stripping and fall back to "SYS".
            if (!string.IsNullOrEmpty(stripped)) return stripped;
            return "SYS";
        }

        // One upper-case token of a system name to its code, or null when it is no known token.
        private static string CodedSystemToken(string token)
        {
            switch (token)
            {
                case "LPSA": case "MPSA": case "HPSA":
                case "LPS": case "MPS": case "HPS": case "SUP": case "SA": case "SUPPLY": return "SA";
                case "RET": case "RA": case "RETURN": return "RA";
                case "EXH": case "EA": case "EX": case "EXHAUST": return "EA";
                case "XFR": case "TA": case "TRANSFER": return "TA";
                case "OSA": case "OA": case "OUTSIDE": case "OUTDOOR": return "OA";
                case "MA": case "MIXED": return "MA";
                case "REL": case "RELIEF": return "REL";
                case "HHWS": case "HHWR": case "CHWS": case "CHWR": case "PCWS": case "PCWR": case "CWS": case "CWR": case "HWS": case "HWR": case "GLS": case "GLR":
                    return token;
                case "GLYCOL": return "GL";
                case "COND": case "CONDENSATE": return "COND";
                case "CA": case "COMPAIR": return "CA";                             // compressed-air code
                case "DHWR": case "DCW": case "DHW": return token;                  // DCW/DHW/DHWR
                // DHR is mapped to the longer DHWR code so both spellings end in one code.
                case "DHR": return "DHWR";                                          // hot-water recirculation
                case "STORM": return "STM";
                case "VENT": return "VNT";
                case "SEWER": return "SAN";
                case "SAN": case "STM": case "VNT": case "IRR": case "GREASE": case "WASTE": case "DRAIN":
                    return token;
                case "GAS": case "NATGAS": return "GAS";
                case "PROP": case "PROPANE": return "PROP";
                default: return null;
            }
        }

        /// <summary>
        /// Upper-case names that combine a medium with a system type resolve to the medium's own
        /// code; null when no such medium is named.
        /// </summary>
        private static string CompoundSystem(string upper)
        {
            // GLYCOL is tested before SUP or RET, so a glycol name never becomes plain SA or RA.
            if (upper.Contains("GLYCOL")) return upper.Contains("RET") ? "GLR" : upper.Contains("SUP") ? "GLS" : "GL";
            if (upper.Contains("PROCESS")) return "PCW";
            if (upper.Contains("ACID")) return "ACIDW";
            // LAB alone is not enough; WASTE must also be present, otherwise the name falls
            // through.
            if (upper.Contains("LAB") && upper.Contains("WASTE")) return "LABW";
            if (upper.Contains("POOL")) return upper.Contains("BACK") ? "POOLB" : upper.Contains("RET") ? "POOLR" : upper.Contains("SUP") ? "POOLS" : "POOL";
            if (upper.Contains("CHEM")) return "CHEM";
            if (upper.Contains("COMP") && upper.Contains("AIR")) return "CA";                        // compressed air
            if (upper.Contains("PROPANE")) return "PROP";
            // NAT with GAS anywhere in the name counts, e.g. "NAT-GAS MAIN" gives GAS.
            if (upper.Contains("NATGAS") || (upper.Contains("NAT") && upper.Contains("GAS"))) return "GAS";
            return null;
        }

        /// <summary>Full system names, matched as name prefixes, to their codes.</summary>
        private static readonly Dictionary<string, string> FullNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "chilled water return", "CHWR" },
            { "chilled water supply", "CHWS" },
            { "condenser water return", "CWR" },
            { "condenser water supply", "CWS" },
            { "heating hot water return", "HHWR" },
            { "heating hot water supply", "HHWS" },
            { "heating water return", "HWR" },
            { "heating water supply", "HWS" },
            { "hot water return", "HWR" },
            { "hot water supply", "HWS" },
            { "domestic cold water", "DCW" },
            { "domestic hot water", "DHW" },
            { "glycol return", "GLR" },
            { "glycol supply", "GLS" },
            { "process cooling water return", "PCWR" }, { "process cooling water supply", "PCWS" },
            { "supply air", "SA" },
            { "return air", "RA" },
            { "exhaust air", "EA" },
            { "outside air", "OA" },
            { "outdoor air", "OA" },
            { "mixed air", "MA" },
            { "transfer air", "TA" },
            { "relief air", "REL" },
            { "pressurization air", "PA" },
            { "sanitary", "SAN" },
            { "storm", "STM" },
            { "vent", "VNT" },
            { "natural gas", "GAS" },
            { "compressed air", "CA" },
            { "medical gas", "MG" },
            { "oxygen", "OXY" },
            { "nitrogen", "NIT" },
            { "fire protection", "FP" },
            { "sprinkler", "FP" },
            { "fire suppression", "FP" },
        };
    }
}
