/*
 * Turns a selection of MEP elements into a sorted list of fitting-replacement candidates. Detect
 * first widens the selection to every member of each MEP system that the selected elements'
 * connectors belong to. It then labels each remaining element with a fitting pattern taken from
 * its family and type names and its bend angle. Each pattern is scored against the buttons of the
 * document's fabrication configuration, which are read once per Detect call, and the best matches
 * become the candidate's rules. A static rule table is used when no button scores high enough, and
 * the helpers return empty or zero values when the Revit API throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FentaRel.Models;

namespace FentaRel.Services
{
    public partial class AdjacencyDetectorService
    {
        /// <summary>
        /// Document that every lookup, system expansion and fabrication configuration read goes
        /// against; set once by the constructor.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Elbows whose angle in degrees is above zero and below this value are labelled "Low-Angle
        /// Elbow": a 15° elbow qualifies, while a 22.5° or 0° one does not.
        /// </summary>
        private const double LowAngleThreshold = 22.5;

        public AdjacencyDetectorService(Document doc) { _doc = doc; }

        /// <summary>
        /// Returns one candidate per classifiable element found in the selection or in any MEP
        /// system touching it. Each candidate is pending a decision, with its first available rule
        /// preselected as both suggestion and choice. Unknown ids are skipped, and an empty input
        /// gives an empty list.
        /// </summary>
        public IList<AdjacencyCandidate> Detect(IList<ElementId> elementIds)
        {
            // Buttons are read once here and reused for every element, so the configuration is not
            // walked again for each fitting.
            var buttons = EnumerateFabButtons();
            // A set, so a system reached through several selected elements is expanded only once.
            var systemIds = new HashSet<ElementId>();
            foreach (var eid in elementIds)
            {
                var el = _doc.GetElement(eid);
                if (el == null) continue;
                foreach (var sysId in GetSystemIds(el))
                {
                    systemIds.Add(sysId);
                }
            }

            // Starts from the selection itself, so selected elements stay candidates even when
            // they belong to no system.
            var foundIds = new HashSet<ElementId>(elementIds);
            foreach (var sysId in systemIds)
            {
                var sys = _doc.GetElement(sysId) as MEPSystem;
                if (sys == null) continue;
                // A system whose member list cannot be read contributes nothing beyond the ids
                // already gathered.
                try
                {
                    foreach (Element member in sys.Elements)
                    {
                        foundIds.Add(member.Id);
                    }
                }
                catch { }
            }

            var candidates = new List<AdjacencyCandidate>();
            var seen = new HashSet<ElementId>();
            foreach (var eid in foundIds)
            {
                if (!seen.Add(eid)) continue;
                var el = _doc.GetElement(eid);
                // Fabrication parts and flex duct or pipe are skipped because only non-fabrication
                // fittings get replacement suggestions; a loaded family is no placed fitting.
                if (el == null || el is FabricationPart || el is Family) continue;
                if (IsFlex(el)) continue;

                string fam = GetFamilyName(el);
                string typ = GetTypeName(el);
                string cat = el.Category?.Name ?? "";
                double angle = GetAngle(el);
                // An empty pattern means no naming rule matched, and such elements are not offered
                // at all.
                string pattern = ClassifyElement(fam, typ, cat, angle);
                if (string.IsNullOrEmpty(pattern)) continue;

                string sysName = GetSystemName(el);
                string sizeDesc = GetSizeDescription(el);

                // Matching buttons arrive best score first and only the top six become rules, so
                // the first rule is the highest-scoring button.
                var matched = FindMatchingButtons(buttons, pattern, fam, cat);
                var availableRules = new List<ReplacementRule>();
                foreach (var b in matched.Take(6))
                {
                    availableRules.Add(new ReplacementRule
                    {
                        DisplayName = b.Display,
                        ReplacementItm = b.ButtonName,
                        ResolvedButton = b.Button,
                        Reason = $"From {b.ServiceName}",
                        ExistsInClientDb = true,
                    });
                }
                // Falls back to the static table only when no fabrication button reached the match
                // threshold, for example when the document has no fabrication configuration and
                // the button list is empty.
                if (availableRules.Count == 0)
                {
                    availableRules.AddRange(ReplacementRulesTable.GetRulesForPattern(pattern, angle));
                }
                // With neither buttons nor table rules, both the suggestion and the initial choice
                // stay null.
                var suggested = availableRules.Count > 0 ? availableRules[0] : null;

                // The adjacency recorded here is to the whole system rather than to one element,
                // hence the invalid adjacent id and the system name stored as the adjacent family
                // name.
                candidates.Add(new AdjacencyCandidate
                {
                    OriginalElementId = eid,
                    OriginalCategory = cat,
                    OriginalFamilyName = fam,
                    OriginalTypeName = typ,
                    OriginalItm = sizeDesc,
                    AngleDegrees = angle,
                    PatternLabel = pattern,
                    AdjacentElementId = ElementId.InvalidElementId,
                    AdjacentCategory = "MEP System",
                    AdjacentFamilyName = sysName,
                    AdjacentTypeName = "",
                    SuggestedRule = suggested,
                    AvailableRules = availableRules,
                    ChosenRule = suggested,
                    Decision = ReplacementDecision.Pending,
                });
            }

            // Groups candidates by system name, then by pattern, both compared case-insensitively;
            // List.Sort is not stable, so candidates equal on both keys may come out in any order.
            candidates.Sort((a, b) =>
            {
                int c = string.Compare(a.AdjacentFamilyName, b.AdjacentFamilyName, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.PatternLabel, b.PatternLabel, StringComparison.OrdinalIgnoreCase);
            });

            return candidates;
        }

        /// <summary>
        /// One fabrication button together with the service and palette names it was found under;
        /// Display joins palette and button as "palette / button".
        /// </summary>
        private class FabBtn
        {
            public FabricationServiceButton Button;
            public string ServiceName;
            public string PaletteName;
            public string ButtonName;
            public string Display;
        }

        /// <summary>
        /// Walks every service, every non-excluded palette and every valid, non-excluded button of
        /// the document's fabrication configuration. A failing button is skipped on its own, while
        /// a failure outside the button loop ends the walk and keeps what was already gathered. A
        /// document without a configuration gives an empty list.
        /// </summary>
        private List<FabBtn> EnumerateFabButtons()
        {
            var list = new List<FabBtn>();
            try
            {
                var cfg = FabricationConfiguration.GetFabricationConfiguration(_doc);
                if (cfg == null) return list;
                foreach (var service in cfg.GetAllServices())
                {
                    if (service == null) continue;
                    string svcName = service.Name ?? "";
                    for (int p = 0; p < service.PaletteCount; p++)
                    {
                        if (service.IsPaletteExcluded(p)) continue;
                        // Unnamed palettes and buttons get index-based names such as "Palette 2"
                        // and "Item 7".
                        string palName = service.GetPaletteName(p) ?? $"Palette {p}";
                        int cnt = service.GetButtonCount(p);
                        for (int b = 0; b < cnt; b++)
                        {
                            try
                            {
                                if (!service.IsValidButtonIndex(p, b)) continue;
                                var btn = service.GetButton(p, b);
                                if (btn == null || !btn.IsValidObject) continue;
                                if (btn.IsExcluded()) continue;
                                string btnName = btn.Name ?? $"Item {b}";
                                list.Add(new FabBtn
                                {
                                    Button = btn,
                                    ServiceName = svcName,
                                    PaletteName = palName,
                                    ButtonName = btnName,
                                    Display = $"{palName} / {btnName}",
                                });
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Scores each button against the pattern, keeps those scoring at least 5 and returns them
        /// highest first; OrderByDescending is stable, so equal scores keep configuration order.
        /// Example: pattern "Round Elbow" with palette "Round Fittings" and button "Elbow 90"
        /// scores +3 for the round palette and +5 from ScoreFunction, giving 8, a hit. A button
        /// that matches only on shape scores 3 + 1 = 4 and stays out.
        /// </summary>
        private static List<FabBtn> FindMatchingButtons(List<FabBtn> all, string pattern, string familyName, string category)
        {
            var hits = new List<(FabBtn btn, int score)>();
            bool isRound = pattern.Contains("Round");
            bool isRect = pattern.Contains("Rect");
            foreach (var b in all)
            {
                string palLow = b.PaletteName.ToLowerInvariant();
                string btnLow = b.ButtonName.ToLowerInvariant();
                int score = 0;
                if (isRound && palLow.Contains("round")) score += 3;
                if (isRect && (palLow.Contains("rect") || palLow.Contains("square"))) score += 3;
                if (isRound && btnLow.Contains("round")) score += 1;
                if (isRect && btnLow.Contains("rect")) score += 1;
                score += ScoreFunction(pattern, btnLow, palLow);
                string catLow = category.ToLowerInvariant();
                if (catLow.Contains("duct") && (palLow.Contains("duct") || btnLow.Contains("duct"))) score += 1;
                if (catLow.Contains("pipe") && (palLow.Contains("pipe") || btnLow.Contains("pipe"))) score += 1;
                string famLow = (familyName ?? "").ToLowerInvariant();
                // A family name of five or more characters found inside the button name adds 3;
                // shorter family names add nothing.
                if (famLow.Length > 4 && btnLow.Contains(famLow)) score += 3;
                if (score >= 5) hits.Add((b, score));
            }
            return hits.OrderByDescending(s => s.score).Select(s => s.btn).ToList();
        }

        /// <summary>
        /// Checks the pattern groups in order and returns at the first keyword hit, giving a
        /// function score from 0 to 5. A group whose pattern matches but whose keywords all miss
        /// falls through to the later groups. Composite labels such as "Tee / Pants" are tested
        /// with Contains, while single-word labels such as "Wye" and "Tap" must be equal.
        /// </summary>
        private static int ScoreFunction(string pattern, string btnLow, string palLow)
        {
            if (pattern.Contains("Elbow") || pattern.Contains("Mitered"))
            {
                if (btnLow.Contains("elbow")) return 5;
                if (btnLow.Contains("radius")) return 4;
                if (btnLow.Contains("radius ell")) return 5;
            }
            if (pattern.Contains("Transition"))
            {
                if (btnLow.Contains("transition")) return 5;
                if (btnLow.Contains("reducer")) return 4;
                if (btnLow.Contains("square to round")) return 4;
            }
            if (pattern.Contains("Endcap"))
            {
                if (btnLow.Contains("endcap")) return 5;
                if (btnLow.Contains("end cap")) return 5;
                if (btnLow.Contains("cap") && !btnLow.Contains("boot")) return 3;
            }
            if (pattern.Contains("Damper"))
            {
                if (btnLow.Contains("damper")) return 5;
                if (btnLow.Contains("fire")) return 2;
                if (btnLow.Contains("smoke")) return 2;
                if (btnLow.Contains("volume")) return 2;
            }
            if (pattern.Contains("Tee") || pattern.Contains("Pants"))
            {
                if (btnLow.Contains("tee")) return 5;
                if (btnLow.Contains("pants")) return 5;
                if (btnLow.Contains("lateral")) return 4;
                if (btnLow.Contains("vanes")) return 2;
            }
            if (pattern == "Wye")
            {
                if (btnLow.Contains("wye")) return 5;
                if (btnLow.Contains("tee")) return 2;
            }
            if (pattern == "Cross" && btnLow.Contains("cross")) return 5;
            if (pattern == "Offset")
            {
                if (btnLow.Contains("offset")) return 5;
                if (btnLow.Contains("ogee")) return 4;
            }
            if (pattern == "Tap")
            {
                if (btnLow.Contains("tap")) return 5;
                if (btnLow.Contains("boot")) return 4;
                if (btnLow.Contains("takeoff")) return 5;
            }
            if (pattern == "Straight" && btnLow.Contains("straight")) return 5;
            if (pattern == "Union" || pattern == "Coupling")
            {
                if (btnLow.Contains("union")) return 5;
                if (btnLow.Contains("coupling")) return 5;
            }
            if (pattern.Contains("VRF") || pattern.Contains("Condensate"))
            {
                if (btnLow.Contains("manufacturer")) return 5;
                if (btnLow.Contains("vrf")) return 5;
            }
            return 0;
        }

        /// <summary>
        /// Maps names to a pattern label, or to null when nothing matches; family and type names
        /// are joined and searched case-insensitively, and the first rule below that applies wins.
        /// Example: family "Rectangular Elbow" at 90° is neither mitered nor low-angle, so it
        /// becomes "Rectangular Elbow". At 15° the low-angle rule wins first. Without a family name
        /// nothing is classified.
        /// </summary>
        private static string ClassifyElement(string familyName, string typeName, string category, double angle)
        {
            if (string.IsNullOrEmpty(familyName)) return null;
            string fullName = familyName + " " + typeName;
            bool hasMite = CI(fullName, "Mitered") || CI(fullName, "Miter");
            bool hasElbow = CI(fullName, "Elbow");
            bool hasTransition = CI(fullName, "Transition");
            bool hasReducer = CI(fullName, "Reducer");
            bool hasOffset = CI(fullName, "Offset");
            bool hasEndcap = CI(fullName, "Endcap") || CI(fullName, "End Cap");
            bool hasDamper = CI(fullName, "Damper");
            // Names containing "Steel" are not counted as tees, since "Steel" itself contains
            // "tee"; this holds even if the name also names a real tee.
            bool hasTee = CI(fullName, "Tee") && !CI(fullName, "Steel");
            bool hasWye = CI(fullName, "Wye");
            bool hasCross = CI(fullName, "Cross");
            // "Tap " needs a following space, so "Taper", or a name ending in "Tap", does not
            // count.
            bool hasTap = CI(fullName, "Tap ") || CI(fullName, "Takeoff") || CI(fullName, "Take Off") || CI(fullName, "Take-Off");
            bool hasUnion = CI(fullName, "Union");
            bool hasCoupling = CI(fullName, "Coupling");
            // A bare "Cap" counts only when no end-cap spelling matched; the endcap rule below
            // then decides it together with the damper and tap flags.
            bool hasCap = CI(fullName, "Cap") && !hasEndcap;
            bool hasVRF = CI(fullName, "VRF");
            bool hasCondensate = CI(fullName, "Condensate");
            bool hasStraight = CI(fullName, "Straight");
            bool hasPants = CI(fullName, "Pants") || CI(fullName, "Lateral");
            bool isRound = CI(fullName, "Round");
            // Shape defaults to round: every label below that is not rectangular gets the round
            // form, even when "Round" is absent from the name.
            bool isRect = CI(fullName, "Rect") || CI(fullName, "Square");

            if (hasMite && hasElbow) return "Mitered Elbow";
            if (hasMite) return "Mitered Elbow";
            // An angle of 0 means no angle was found, so an elbow with an unknown angle falls to
            // the shape-based label rather than the low-angle one.
            if (hasElbow && angle > 0 && angle < LowAngleThreshold) return "Low-Angle Elbow";
            if (hasElbow) return isRect ? "Rectangular Elbow" : "Round Elbow";
            if (hasTransition || hasReducer) return isRect ? "Rectangular Transition" : "Round Transition";
            // A bare "Cap" in a damper or tap name does not make the element an endcap.
            if (hasEndcap || (hasCap && !hasDamper && !hasTap)) return isRect ? "Rectangular Endcap" : "Round Endcap";
            if (hasDamper && !hasElbow && !hasTransition)
            {
                // Outside fitting or accessory categories, a damper is classified only when
                // "Damper" is in the family name itself; otherwise it falls through to the later
                // rules.
                if (CI(category, "Fitting") || CI(category, "Accessor") || CI(familyName, "Damper"))
                    return isRect ? "Rectangular Damper" : "Round Damper";
            }
            // Only tee and pants decide here; wye or cross names without tee or pants fall through
            // to their own rules below.
            if (hasPants || hasTee || hasWye || hasCross)
            {
                if (hasTee) return hasPants ? "Tee / Pants" : "Tee";
                if (hasPants) return "Tee / Pants";
            }
            if (hasWye) return "Wye";
            if (hasCross) return "Cross";
            if (hasOffset) return "Offset";
            if (hasTap) return "Tap";
            if (hasUnion) return "Union";
            if (hasCoupling) return "Coupling";
            if (hasVRF || hasCondensate) return "VRF / Condensate Fitting";
            if (hasStraight) return "Straight";
            return null;
        }

        /// <summary>
        /// Collects the ids of the MEP systems reached through the element's connectors. A
        /// connector whose system cannot be read is skipped, and elements without connectors give
        /// an empty set.
        /// </summary>
        private ISet<ElementId> GetSystemIds(Element elem)
        {
            var ids = new HashSet<ElementId>();
            try
            {
                var conns = GetConnectorManager(elem);
                if (conns == null) return ids;
                foreach (Connector c in conns.Connectors)
                {
                    try
                    {
                        var sys = c.MEPSystem;
                        if (sys != null) ids.Add(sys.Id);
                    }
                    catch { }
                }
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Prefers connector geometry: the first round, rectangular or oval connector decides the
        /// text, and its size is converted from Revit's internal feet to inches. Example: a round
        /// connector with radius 0.25 ft gives 0.25 × 24 = 6, printed as 6 inches Round. Without
        /// such a connector, the method falls back to the size parameter, then to the width and
        /// height parameters. It returns an empty string when none of these are available.
        /// </summary>
        internal static string GetSizeDescription(Element e)
        {
            var conns = GetConnectorManager(e);
            if (conns != null)
            {
                try
                {
                    foreach (Connector c in conns.Connectors)
                    {
                        switch (c.Shape)
                        {
                            case ConnectorProfileType.Round:
                                // Radius times 24 is the diameter in inches (radius × 2 × 12).
                                return $"{FmtInch(c.Radius * 24.0)} Round";
                            case ConnectorProfileType.Rectangular:
                                return $"{FmtInch(c.Width * 12.0)} × {FmtInch(c.Height * 12.0)}";
                            case ConnectorProfileType.Oval:
                                return $"{FmtInch(c.Width * 12.0)} × {FmtInch(c.Height * 12.0)} Oval";
                        }
                    }
                }
                catch { }
            }
            try
            {
                const BuiltInParameter BipDuctSize = (BuiltInParameter)(-1114103);
                const BuiltInParameter BipWidth = (BuiltInParameter)(-1114101);
                const BuiltInParameter BipHeight = (BuiltInParameter)(-1114102);
                // Parameter values are taken as formatted value strings, so their units follow the
                // document's display settings rather than the inch formatting above.
                Parameter sizeParam = e.get_Parameter(BipDuctSize);
                if (sizeParam != null)
                {
                    string val = sizeParam.AsValueString();
                    if (!string.IsNullOrEmpty(val)) return val;
                }
                Parameter widthParam = e.get_Parameter(BipWidth);
                Parameter heightParam = e.get_Parameter(BipHeight);
                if (widthParam != null && heightParam != null)
                {
                    string wVal = widthParam.AsValueString();
                    string hVal = heightParam.AsValueString();
                    if (!string.IsNullOrEmpty(wVal) && !string.IsNullOrEmpty(hVal))
                    {
                        return $"{wVal} × {hVal}";
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Rounds to two decimals, then prints whole numbers without decimals and all others with
        /// one. Example: 11.996 rounds to 12.00 and prints as 12 followed by an inch mark, while
        /// 12.5 prints as 12.5.
        /// </summary>
        private static string FmtInch(double inches)
        {
            double rounded = Math.Round(inches, 2);
            if (Math.Abs(rounded - Math.Round(rounded)) < 0.01)
                return ((int)Math.Round(rounded)).ToString() + "\"";
            return rounded.ToString("F1") + "\"";
        }

        /// <summary>
        /// True only for flex duct and flex pipe curves; an element without a category is never
        /// flex.
        /// </summary>
        private static bool IsFlex(Element e)
        {
            if (e?.Category == null) return false;
            long cat = e.Category.Id.Value;
            return cat == (long)BuiltInCategory.OST_FlexDuctCurves
                || cat == (long)BuiltInCategory.OST_FlexPipeCurves;
        }

        /// <summary>
        /// Family instances give their family name. Other elements give the family of their type
        /// when that type is a family symbol, otherwise the type's own name. The element's own name
        /// is used when the type cannot be read.
        /// </summary>
        private static string GetFamilyName(Element e)
        {
            if (e is FamilyInstance fi) return fi.Symbol?.Family?.Name ?? e.Name;
            try
            {
                var typeId = e.GetTypeId();
                var typeEl = e.Document.GetElement(typeId);
                if (typeEl is FamilySymbol fs) return fs.Family?.Name ?? typeEl.Name;
                return typeEl?.Name ?? e.Name;
            }
            catch { return e.Name; }
        }

        /// <summary>
        /// Type name from the family symbol or from the element's type; empty when neither is
        /// available.
        /// </summary>
        private static string GetTypeName(Element e)
        {
            if (e is FamilyInstance fi) return fi.Symbol?.Name ?? "";
            try
            {
                var typeId = e.GetTypeId();
                var typeEl = e.Document.GetElement(typeId);
                return typeEl?.Name ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns degrees, with 0 meaning unknown. A positive "Angle" value from FFParamCompat
        /// wins and is converted from radians, so 0.7854 gives about 45. Only the connector path
        /// rounds its result to 0.1.
        /// </summary>
        private static double GetAngle(Element e)
        {
            try
            {
                var angleParam = FFParamCompat.GetFF(e, "Angle");
                if (angleParam != null && angleParam.StorageType == StorageType.Double)
                {
                    double val = angleParam.AsDouble();
                    if (val > 0)
                        return val * (180.0 / Math.PI);
                }
            }
            catch { }
            var conns = GetConnectorManager(e);
            if (conns == null) return 0;
            try
            {
                // Otherwise the bend is derived from the Z axes of the first two connectors that
                // have coordinate systems.
                XYZ first = null, second = null;
                int i = 0;
                foreach (Connector c in conns.Connectors)
                {
                    var cs = c.CoordinateSystem;
                    if (cs == null) continue;
                    var basisZ = cs.BasisZ;
                    if (basisZ == null) continue;
                    if (i == 0) first = basisZ;
                    else if (i == 1) { second = basisZ; break; }
                    i++;
                }
                if (first != null && second != null)
                {
                    double dot = first.DotProduct(second);
                    // Clamped so that rounding error just past ±1 cannot make Acos return NaN.
                    dot = Math.Max(-1.0, Math.Min(1.0, dot));
                    // Opposite axes give a dot product of -1, acos 180° and so a result of 0;
                    // perpendicular axes give a dot product of 0 and a result of 90.
                    return Math.Round(180.0 - Math.Acos(dot) * (180.0 / Math.PI), 1);
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Only family instances with an MEP model and MEP curves yield connectors here; any other
        /// element, or a failing lookup, gives null.
        /// </summary>
        private static ConnectorManager GetConnectorManager(Element e)
        {
            try
            {
                if (e is FamilyInstance fi && fi.MEPModel != null) return fi.MEPModel.ConnectorManager;
                if (e is MEPCurve curve) return curve.ConnectorManager;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Case-insensitive substring test; false for a null or empty source.
        /// </summary>
        private static bool CI(string source, string value)
            => !string.IsNullOrEmpty(source) && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
