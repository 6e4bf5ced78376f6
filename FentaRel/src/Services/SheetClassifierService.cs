using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Classifies a DWG sheet view (post-explode DxfSummary) into a typed
    /// category: FOUNDATION_PLAN / FLOOR_PLAN / ROOF_FRAMING_PLAN /
    /// FLOOR_FRAMING_PLAN / MECHANICAL_PLAN / SECTION / DETAIL / SCHEDULE /
    /// DIAGRAM / UNKNOWN.
    ///
    /// Layered approach — view name keywords are the strongest signal, followed
    /// by element-type counts from the exploded DWG.
    /// </summary>
    public class SheetClassifierService
    {
        /// <summary>
        /// Values are ordered only for readability; nothing in this file depends on their numeric
        /// order.
        /// </summary>
        public enum SheetType
        {
            Unknown,
            FoundationPlan,
            FloorPlan,
            FloorFramingPlan,
            RoofFramingPlan,
            MechanicalPlan,
            Section,
            Detail,
            Schedule,
            Diagram,
        }

        /// <summary>
        /// Result of Classify. Type, Confidence and Rationale are set together by whichever rule
        /// matched first. LevelKeyword and IsFramingPlan feed MatchPlanLevels.
        /// </summary>
        public class SheetClassification
        {
            public SheetType Type;
            public double Confidence;
            public string Rationale;
            /// <summary>Matched level keyword (e.g. "FIRST FLOOR", "ROOF") or null.</summary>
            public string LevelKeyword;
            /// <summary>True when this plan covers framing (members between two levels).</summary>
            public bool IsFramingPlan;
            public string SheetNumber;   // e.g. A1.2 (passthrough)
            public string ViewName;      // sheet name (passthrough)
        }

        // ---- Public API -----------------------------------------------------

        public SheetClassification Classify(CadIngestService.DxfSummary summary, string sheetNumber = null)
        {
            // Defaults returned as-is when summary is null: Unknown with confidence 0, and empty
            // strings rather than null for the passthrough names.
            var result = new SheetClassification
            {
                Type = SheetType.Unknown,
                Confidence = 0,
                Rationale = "",
                ViewName = summary?.ViewName ?? "",
                SheetNumber = sheetNumber ?? "",
            };
            if (summary == null) return result;

            // Every keyword test below is against the upper-cased name, so the keyword literals
            // must stay upper case.
            string viewUpper = (summary.ViewName ?? "").ToUpperInvariant();
            // A null element list counts as empty, so every count below becomes zero.
            var elements = summary.Elements ?? new List<CadIngestService.DxfElementGuess>();

            // Each category sums Count across every guess of that category. For example, two
            // footing guesses of 3 and 4 give 7.
            int footingCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.Footing).Sum(e => e.Count);
            int steelColCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.SteelColumn).Sum(e => e.Count);
            int concColCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.ConcreteColumn).Sum(e => e.Count);
            int colCount = steelColCount + concColCount;

            int barJoistCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.BarJoist).Sum(e => e.Count);
            int slabCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.Slab).Sum(e => e.Count);

            // A missing LevelHeads list counts as zero heads, which never triggers the Section
            // rule.
            int levelHeadCount = summary.LevelHeads?.Count ?? 0;
            int totalInserts = elements.Sum(e => e.Count);

            // MEP element counts — drives MECHANICAL_PLAN detection.
            int ductCount = elements.Where(e =>
                e.Category == CadIngestService.ElementGuess.Duct ||
                e.Category == CadIngestService.ElementGuess.FlexDuct ||
                e.Category == CadIngestService.ElementGuess.FabricationDuctwork).Sum(e => e.Count);
            int ductFittingCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.DuctFitting).Sum(e => e.Count);
            int airTerminalCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.AirTerminal).Sum(e => e.Count);
            int ductAccessoryCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.DuctAccessory).Sum(e => e.Count);
            int mechEquipmentCount = elements.Where(e => e.Category == CadIngestService.ElementGuess.MechanicalEquipment).Sum(e => e.Count);
            int mepCount = ductCount + ductFittingCount + airTerminalCount + ductAccessoryCount + mechEquipmentCount;

            // Set before any rule returns, so Detail, Schedule and other early results still carry
            // a level keyword. The foundation rule overwrites it.
            result.LevelKeyword = FindLevelKeyword(viewUpper);

            // ---- 1. Hard name overrides ----
            if (viewUpper.Contains("DETAIL"))
            {
                result.Type = SheetType.Detail;
                result.Confidence = 0.95;
                result.Rationale = "view name contains 'DETAIL'";
                return result;
            }
            // Matches "SCH" followed by a digit, with an optional hyphen, at a word start. For
            // example, "SCH-1" and "SCH2" match.
            if (viewUpper.Contains("SCHEDULE") || Regex.IsMatch(viewUpper, @"\bSCH-?\d") || viewUpper.Contains("SCHED"))
            {
                result.Type = SheetType.Schedule;
                result.Confidence = 0.9;
                result.Rationale = "view name suggests schedule";
                return result;
            }

            // ---- 2. Section: many level heads ----
            if (levelHeadCount > 5)
            {
                // More than five level heads means an elevation-style cut through several storeys,
                // not a single-level plan.
                result.Type = SheetType.Section;
                result.Confidence = 0.9;
                result.Rationale = $"{levelHeadCount} level heads";
                return result;
            }

            // ---- 2.5. MEP / mechanical plan: high duct/terminal counts ----
            // Must run BEFORE structural footing/level-keyword heuristics or an HVAC
            // plan gets mislabeled as a floor plan.
            string sheetUpper = (sheetNumber ?? "").ToUpperInvariant();
            // The sheet prefix only counts together with "PLAN" in the view name, so an M- or H-
            // schedule or detail is not taken for a plan.
            bool hasMechSheetPrefix = sheetUpper.StartsWith("M-") || sheetUpper.StartsWith("H-");
            bool nameLooksMech = viewUpper.Contains("HVAC") || viewUpper.Contains("MECH")
                              || viewUpper.Contains("DUCT") || viewUpper.Contains("VENTILATION")
                              || (viewUpper.Contains("AIR") && (viewUpper.Contains("PLAN") || viewUpper.Contains("DIST")))
                              || viewUpper.Contains("EXHAUST") || viewUpper.Contains("SUPPLY");
            // Needs at least one MEP element. After that, a mechanical name, an M-/H- sheet with
            // PLAN, or MEP outnumbering the structural total is enough. For example, 12 MEP
            // elements against 5 columns, 3 footings and 2 joists (10) qualifies. Slabs are left
            // out of this comparison.
            if (mepCount > 0 && (nameLooksMech || (hasMechSheetPrefix && viewUpper.Contains("PLAN")) || mepCount > colCount + footingCount + barJoistCount))
            {
                result.Type = SheetType.MechanicalPlan;
                result.Confidence = nameLooksMech ? 0.9 : 0.75;
                result.Rationale = $"{ductCount} ducts + {ductFittingCount} fittings + {airTerminalCount} terminals + {ductAccessoryCount} accessories + {mechEquipmentCount} equipment";
                return result;
            }

            // ---- 3. Foundation plan: footings present + foundation keywords ----
            if ((viewUpper.Contains("FOUNDATION") || viewUpper.Contains("FOOTING") || viewUpper.Contains("FDN"))
                && footingCount > 0)
            {
                result.Type = SheetType.FoundationPlan;
                result.Confidence = 0.9;
                result.Rationale = $"{footingCount} footings + foundation keyword";
                // Forced to "FOUNDATION" so MatchPlanLevels takes the lowest-level branch,
                // whatever keyword the name held.
                result.LevelKeyword = "FOUNDATION";
                return result;
            }

            // ---- 4. Plan with level keyword: floor plan or framing plan ----
            if (viewUpper.Contains("PLAN") && (colCount + footingCount + barJoistCount + slabCount) > 0)
            {
                // The content-based roof/floor split below overrides any ROOF or FLOOR wording in
                // the name.
                if (viewUpper.Contains("FRAMING"))
                {
                    // Decide roof vs floor by content: more bar joists than columns
                    // usually means roof framing.
                    if (barJoistCount >= colCount)
                    {
                        result.Type = SheetType.RoofFramingPlan;
                        result.Confidence = 0.85;
                        result.Rationale = $"FRAMING plan, {barJoistCount} joists ≥ {colCount} columns";
                    }
                    else
                    {
                        result.Type = SheetType.FloorFramingPlan;
                        result.Confidence = 0.85;
                        result.Rationale = $"FRAMING plan, {colCount} columns > {barJoistCount} joists";
                    }
                    // Makes MatchPlanLevels pair the matched level with the level below it instead
                    // of the level above it.
                    result.IsFramingPlan = true;
                }
                else
                {
                    result.Type = SheetType.FloorPlan;
                    result.Confidence = 0.8;
                    result.Rationale = $"PLAN, {colCount + footingCount + barJoistCount + slabCount} structural elements";
                }
                return result;
            }

            // ---- 5. Diagram-only sheets ----
            if (Regex.IsMatch(viewUpper, @"\b(WIND|CODE|KEY|TYPICAL|NOTE|LEGEND|DIAGRAM)\b"))
            {
                result.Type = SheetType.Diagram;
                result.Confidence = 0.7;
                result.Rationale = "view name suggests diagram";
                return result;
            }

            // ---- 6. Small sheets with few inserts: probably a detail ----
            if (totalInserts < 80)
            {
                result.Type = SheetType.Detail;
                result.Confidence = 0.6;
                result.Rationale = $"small sheet ({totalInserts} inserts), no PLAN keyword";
                return result;
            }

            result.Type = SheetType.Unknown;
            result.Confidence = 0.3;
            result.Rationale = "no rule matched";
            return result;
        }

        // Common architectural / structural level keywords, checked in order;
        // the first one contained in the view name wins.
        static readonly string[] LevelKeywords = new[]
        {
            "FIRST FLOOR", "SECOND FLOOR", "THIRD FLOOR", "FOURTH FLOOR",
            "GROUND FLOOR", "MEZZANINE", "PENTHOUSE", "BASEMENT", "PARKING",
            "HIGH ROOF", "LOW ROOF", "ROOF", "T.O.ROOF", "T.O.SLAB", "B.O. STRUCT",
            "LEVEL 1", "LEVEL 2", "LEVEL 3", "LEVEL 4", "L1", "L2", "L3", "L4",
        };

        /// <summary>
        /// Expects an already upper-cased name. Returns the first keyword in array order that the
        /// name contains as a substring, so earlier entries shadow later ones that contain them.
        /// </summary>
        public static string FindLevelKeyword(string viewUpper)
        {
            if (string.IsNullOrEmpty(viewUpper)) return null;
            foreach (var kw in LevelKeywords)
                if (viewUpper.Contains(kw)) return kw;
            return null;
        }

        /// <summary>
        /// Given a sheet classification and the project's Revit levels, find the
        /// two levels that bound the geometry on this sheet. Returns (lower, upper).
        /// For FoundationPlan returns (lowest-elevation level, second-lowest).
        /// </summary>
        public (Level lower, Level upper) MatchPlanLevels(SheetClassification cls, IList<Level> revitLevels)
        {
            // (null, null) is the result for "no match" as well as for bad input, so callers must
            // handle nulls in both slots.
            if (cls == null || revitLevels == null || revitLevels.Count == 0)
                return (null, null);

            // Sort ascending by elevation.
            var sorted = revitLevels.OrderBy(l => l.Elevation).ToList();

            // With a single level, lower and upper are the same level.
            if (cls.Type == SheetType.FoundationPlan)
                return (sorted.First(), sorted.Count > 1 ? sorted[1] : sorted.First());

            Level matched = null;
            if (!string.IsNullOrEmpty(cls.LevelKeyword))
            {
                string kwUp = cls.LevelKeyword.ToUpperInvariant();
                // The first match in ascending elevation wins, so the lowest level whose name
                // contains the keyword is chosen.
                matched = sorted.FirstOrDefault(l =>
                    !string.IsNullOrEmpty(l.Name) && l.Name.ToUpperInvariant().Contains(kwUp));

                // Fallback: try each word of the keyword phrase (3+ characters)
                // against the Level names.
                if (matched == null)
                {
                    var words = kwUp.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var word in words)
                    {
                        // Words shorter than three characters are skipped. For example, "B.O.
                        // STRUCT" tries only "B.O." and "STRUCT".
                        if (word.Length < 3) continue;
                        // Generic words match every storey, so they cannot pick one level.
                        if (word == "FLOOR" || word == "LEVEL") continue;
                        var hit = sorted.FirstOrDefault(l =>
                            !string.IsNullOrEmpty(l.Name) && l.Name.ToUpperInvariant().Contains(word));
                        if (hit != null) { matched = hit; break; }
                    }
                }
            }

            if (matched == null) return (null, null);

            // Framing plan: framing exists between this level and the one below.
            if (cls.IsFramingPlan)
            {
                int idx = sorted.IndexOf(matched);
                // When the matched level is the lowest, lower and upper are the same level.
                Level lower = idx > 0 ? sorted[idx - 1] : sorted.First();
                return (lower, matched);
            }

            // Plan view: geometry defined by [matched, next-up].
            int plan_idx = sorted.IndexOf(matched);
            // When the matched level is the highest, lower and upper are the same level.
            Level upper = plan_idx + 1 < sorted.Count ? sorted[plan_idx + 1] : matched;
            return (matched, upper);
        }
    }
}
