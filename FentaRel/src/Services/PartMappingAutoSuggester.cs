using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using FentaRel.Models;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Proposes a fabrication service and button for each generic part group. Each Suggest pass
    /// rebuilds its caches and counters, and nothing here changes the Revit model.
    /// </summary>
    public class PartMappingAutoSuggester
    {
        private readonly Document _doc;
        /// <summary>
        /// Services keyed by ServiceId. The order of this dictionary's values decides ties in
        /// service matching and which service FirstServiceOfRole returns.
        /// </summary>
        private readonly Dictionary<int, FabricationService> _loadedServices;

        // One cached view of a button — identity plus the text strings the
        // scorer actually reads. FabricationServiceButton objects are not
        // cached; these value snapshots are, so the scorer's inner loop makes
        // no Fabrication API calls.
        private sealed class ButtonSnapshot
        {
            public int PaletteIndex;
            public int ButtonIndex;
            public string PaletteName;
            public string Name;
            public string NameUpper;    // Name.ToUpperInvariant(), precomputed
            /// <summary>
            /// The leading and trailing spaces let padded tokens such as " CI " or " SS " match a
            /// word at the very start or end of the name.
            /// </summary>
            public string SearchUpper;  // " " + palette + " " + name + " ", precomputed, space-padded
            public int ConditionCount;
            public bool IsExcluded;
        }

        // Walk cost per service on an uncached walk. Lets a cache hit report how
        // many API calls it just avoided, so the savings are measurable rather
        // than asserted.
        private readonly Dictionary<int, int> _walkCostByService = new Dictionary<int, int>();

        private readonly Dictionary<int, List<ButtonSnapshot>> _buttonCache = new Dictionary<int, List<ButtonSnapshot>>();

        private AutoSuggestStats _stats = new AutoSuggestStats();
        public AutoSuggestStats LastRunStats => _stats;

        public PartMappingAutoSuggester(Document doc)
        {
            _doc = doc;
            _loadedServices = LoadServices(doc);
        }

        // Pure heuristic, no Revit model mutation. Returns a suggestion for every
        // group; unmatched ones are returned with Confidence = None and ButtonKey
        // = 0 so the caller can still render them as "skipped".
        //
        // progress, if given, fires with (groupsDone, groupCount) so the UI can
        // drive a determinate bar over the scoring loop.
        public IList<MappingSuggestion> Suggest(IList<GenericPartGroup> groups, System.Action<int, int>? progress = null)
        {
            var sw = Stopwatch.StartNew();
            // The caches are cleared here so that button snapshots and walk costs never carry over
            // from an earlier pass, which may have run against a different catalog state.
            _buttonCache.Clear();
            _walkCostByService.Clear();
            _stats = new AutoSuggestStats();

            int total = groups?.Count ?? 0;
            var result = new List<MappingSuggestion>(total);
            // Exceptions from the progress callback are swallowed, so a failing UI handler cannot
            // stop the scoring loop. A null or empty group list reports (0, 0) once and returns an
            // empty list.
            try { progress?.Invoke(0, total); } catch { }
            int done = 0;

            if (groups != null)
            {
                foreach (var g in groups)
                {
                    result.Add(SuggestOne(g));
                    done++;
                    try { progress?.Invoke(done, total); } catch { }
                }
            }

            // GroupCount is the input count, so it equals the number of suggestions returned.
            _stats.GroupCount = total;
            _stats.ElapsedMs = sw.ElapsedMilliseconds;
            return result;
        }

        private MappingSuggestion SuggestOne(GenericPartGroup g)
        {
            var s = new MappingSuggestion { Group = g };

            // The checks run in order: category, then service, then button. Each failure returns
            // early with falling confidence (None, Low, Medium), and ServiceId and ButtonKey stay
            // 0 on every early return.
            FabRole role = ClassifyCategory(g.Category);
            if (role == FabRole.Unknown)
            {
                s.Confidence = SuggestionConfidence.None;
                s.Reason = $"Category '{g.Category}' has no fabrication equivalent.";
                return s;
            }

            var svc = MatchServiceFromSystem(g.SystemType, role);
            if (svc == null)
            {
                s.Confidence = SuggestionConfidence.Low;
                s.Reason = $"No system-name match for '{g.SystemType}' — pick a {role} service manually.";
                return s;
            }
            // From here on the service is fixed even if no button is found, which lets a Medium
            // suggestion still carry a service.
            s.ServiceId = svc.ServiceId;
            s.ServiceName = svc.Name;

            var match = MatchButtonFromFamilyType(svc, g);
            if (match.Btn == null)
            {
                s.Confidence = SuggestionConfidence.Medium;
                s.Reason = $"Service matched but no button keyword for '{g.FamilyName}/{g.TypeName}' — pick the button manually.";
                return s;
            }
            // A run group with key 0 converts with the service only, so no
            // button is stored; the suggestion stays High because the service
            // is what matters here. IsRunGroup catches its own failures (e.g. a
            // stale ElementId), so one bad group does not abort the pass.
            if (match.Key == 0 && IsRunGroup(g))
            {
                s.Confidence = SuggestionConfidence.High;
                s.Reason = $"Matched system '{g.SystemType}' → {svc.Name}. This run converts with the service only, so no item is picked.";
                return s;
            }
            s.ButtonName = match.Display;
            s.ButtonKey = match.Key;
            s.Confidence = SuggestionConfidence.High;
            s.Reason = $"Matched system '{g.SystemType}' → {svc.Name}; family '{g.FamilyName}' → {match.Display}.";
            return s;
        }

        // True when the group's first element is a run (pipe, duct, or flex).
        private bool IsRunGroup(GenericPartGroup g)
        {
            try
            {
                // Only the first element is inspected, so a group is treated as a run based on
                // that element alone. A null id or a null document yields false.
                ElementId? id = g?.ElementIds?.FirstOrDefault();
                return id != null && _doc?.GetElement(id) is MEPCurve;
            }
            catch { return false; }
        }

        private enum FabRole { Unknown, Pipe, Duct, Conduit }

        private FabricationService? MatchServiceFromSystem(string? systemName, FabRole role)
        {
            // With no system name, the first service of the right role is used. The result then
            // depends only on dictionary order.
            if (string.IsNullOrWhiteSpace(systemName)) return FirstServiceOfRole(role);
            string sysUpper = systemName.ToUpperInvariant();
            // Expand common abbreviations to canonical service names. Use the
            // expansion if there is one; otherwise fall back to the raw name.
            string? expanded = ExpandSystemAbbreviation(sysUpper);
            // Example: "CHWS-1" expands to "CHILLED WATER SUPPLY", which is then searched for as a
            // whole inside each service name.
            string target = expanded ?? sysUpper;

            FabricationService? best = null;
            int bestScore = 0;
            foreach (var svc in _loadedServices.Values)
            {
                if (!RoleMatchesService(role, svc)) continue;
                string svcName = (svc.Name ?? "").ToUpperInvariant();

                // Exact-substring hit dominates; otherwise count token overlap.
                int score = 0;
                // A full substring hit scores 100. Token overlap scores 10 per token, so a
                // three-token target maxes out at 30 and can never beat a full hit.
                if (svcName.Contains(target)) { score = 100; }
                else
                {
                    foreach (var tok in TokenizeForMatching(target))
                        if (svcName.Contains(tok)) score += 10;
                }
                // The comparison is strict, so on a tie the earlier service in dictionary order is
                // kept.
                if (score > bestScore) { bestScore = score; best = svc; }
            }

            // A score of 0 for every service falls back to the first role service. Null is
            // returned only when no service fits the role at all.
            return best ?? FirstServiceOfRole(role);
        }

        private FabricationService? FirstServiceOfRole(FabRole role)
        {
            foreach (var svc in _loadedServices.Values)
                if (RoleMatchesService(role, svc)) return svc;
            return null;
        }

        private ButtonMatch MatchButtonFromFamilyType(FabricationService svc, GenericPartGroup g)
        {
            // Note: g.Category is intentionally NOT in the blob.
            string blob = ' ' + (g.FamilyName + " " + g.TypeName + " "
                                 + g.SizeDescription + " " + (g.SystemType ?? "")).ToUpperInvariant() + ' ';

            string[] keywords = ButtonKeywordsForBlob(blob);
            // Without a primary keyword no button can score, so the method returns early. The
            // default ButtonMatch has a null Btn and Key 0.
            if (keywords.Length == 0) return default;

            // Parse qualifiers from the blob once (not per button). We also
            // collect "conflict" tokens — i.e. other-variant words that should
            // be penalised if they appear in a button. Without this, "ROUND
            // SMOOTH ELBOW" ties with "REC 45 VERTICAL ELBOW" because both
            // contain the token "ELBOW" — the user's round fitting gets a
            // rectangular match.
            var qualifiers = ExtractQualifiers(blob);

            // Walk every palette so custom categories defined in the catalog
            // are picked up too. Name-only matching. Buttons are snapshotted
            // once through the palette API and the scorer reads the snapshots.
            var buttons = SnapshotButtons(svc);

            ButtonSnapshot? bestSnap = null;
            int bestScore = 0;

            // The STRAIGHT check reads the whole blob, including the system name.
            bool wantsStraight = blob.Contains("STRAIGHT");

            foreach (var snap in buttons)
            {
                if (snap.IsExcluded) continue;
                string name = snap.NameUpper;
                string search = snap.SearchUpper;

                int score = 0;
                foreach (var kw in keywords)
                    if (search.Contains(kw)) score += 10;
                if (score == 0) continue;

                // Qualifier matching: +30 if the button mentions any positive
                // qualifier token (e.g. "SPIRAL"/"ROUND"); -60 if it mentions
                // any conflicting variant token (e.g. "RECTANGULAR" when we
                // want round).
                int fittingScore = score;
                foreach (var q in qualifiers.pos)
                    if (search.Contains(q)) fittingScore += 30;
                foreach (var q in qualifiers.neg)
                    if (search.Contains(q)) fittingScore -= 60;

                if (wantsStraight)
                {
                    // The regex uses word boundaries, so "90" is penalised but "900" is not. It
                    // reads the name only, not the palette name.
                    var m = System.Text.RegularExpressions.Regex.Match(name, @"\b(?:90|45|22|11)\b");
                    if (m.Success) fittingScore -= 50;
                }

                bool better = fittingScore > bestScore;
                // On an exact tie with a positive score, the button with fewer conditions wins.
                // Otherwise the first button in palette and button order is kept.
                if (!better && fittingScore == bestScore && bestSnap != null && fittingScore > 0)
                    better = snap.ConditionCount < bestSnap.ConditionCount;
                if (better) { bestScore = fittingScore; bestSnap = snap; }
            }

            // A best score of zero or less means no match. Penalties can push every candidate
            // below zero.
            if (bestScore == 0 || bestSnap == null) return default;

            // Resolve the winner's button object only.
            FabricationServiceButton? btn = null;
            // This call is counted even if GetButton throws or returns null. A null winner yields
            // no match rather than a fallback to the runner-up.
            _stats.ApiCalls++;
            try { btn = svc.GetButton(bestSnap.PaletteIndex, bestSnap.ButtonIndex); } catch { }
            if (btn == null) return default;

            return new ButtonMatch
            {
                Btn = btn,
                Key = bestSnap.PaletteIndex * 100000 + bestSnap.ButtonIndex,
                Display = $"{bestSnap.PaletteName} / {bestSnap.Name}"
            };
        }

        // Snapshot a service's buttons once and cache the result. A service's
        // button set does not change mid-run (nothing here switches or reloads
        // services), so the cache is valid for the whole Suggest pass.
        private List<ButtonSnapshot> SnapshotButtons(FabricationService svc)
        {
            int sid = 0;
            // If reading ServiceId throws, the cache key falls back to 0, so several such services
            // would share one cache entry.
            try { sid = svc.ServiceId; } catch { }
            if (_buttonCache.TryGetValue(sid, out var cached))
            {
                // Report what this hit avoided, so the savings are measured
                // rather than asserted.
                if (_walkCostByService.TryGetValue(sid, out int avoided))
                    _stats.ApiCallsAvoided += avoided;
                return cached;
            }

            var snaps = new List<ButtonSnapshot>();
            int apiCalls = 0;
            // Calls a repeat walk of this service would make; a later cache
            // hit reports it as avoided.
            int walkCost = 0;

            // Initial FabricationConfiguration acquire (when the service was
            // resolved).
            apiCalls++; walkCost++;

            int paletteCount = 0;
            try { paletteCount = svc.PaletteCount; } catch { }
            for (int p = 0; p < paletteCount; p++)
            {
                // An excluded palette skips all of its buttons in one check.
                apiCalls++; walkCost++;
                // If the exclusion check throws, the palette is kept.
                try { if (svc.IsPaletteExcluded(p)) continue; } catch { }

                string paletteName = "";
                apiCalls++; walkCost++;
                try { paletteName = svc.GetPaletteName(p) ?? ""; } catch { }
                // An unnamed palette gets a "Palette N" label, so Display and SearchUpper are
                // never built from an empty palette name.
                if (string.IsNullOrEmpty(paletteName)) paletteName = $"Palette {p}";
                string paletteUpper = paletteName.ToUpperInvariant();

                int btnCount = 0;
                apiCalls++; walkCost++;
                // If the button count cannot be read, the whole palette is skipped.
                try { btnCount = svc.GetButtonCount(p); } catch { continue; }

                for (int ti = 0; ti < btnCount; ti++)
                {
                    apiCalls++; walkCost++;
                    try { if (!svc.IsValidButtonIndex(p, ti)) continue; } catch { continue; }
                    apiCalls++; walkCost++;
                    FabricationServiceButton? btn;
                    try { btn = svc.GetButton(p, ti); } catch { continue; }
                    if (btn == null) continue;

                    string? name = null;
                    apiCalls++; walkCost++;
                    try { name = btn.Name; } catch { }
                    // A button without a readable name is dropped, because the scorer matches on
                    // names only.
                    if (name == null) continue;

                    apiCalls++; walkCost++;
                    try { if (!btn.IsValidObject) continue; } catch { continue; }

                    // Buttons excluded one at a time inside an included palette.
                    bool isExcluded = false;
                    apiCalls++; walkCost++;
                    // Excluded buttons are still snapshotted, and the scorer skips them. If the
                    // exclusion check throws, the button counts as not excluded.
                    try { isExcluded = btn.IsExcluded(); } catch { }

                    // The default of 1 only affects tie-breaking when ConditionCount cannot be
                    // read.
                    int condCount = 1; // default: "generic" rows usually carry 1 condition
                    // This call adds to apiCalls but not to walkCost. A cache hit therefore
                    // credits one call fewer per button than the walk actually made.
                    apiCalls++;
                    try { condCount = btn.ConditionCount; } catch { }

                    string nameUpper = name.ToUpperInvariant();
                    snaps.Add(new ButtonSnapshot
                    {
                        PaletteIndex = p,
                        ButtonIndex = ti,
                        PaletteName = paletteName,
                        Name = name,
                        NameUpper = nameUpper,
                        SearchUpper = " " + (paletteUpper.Length > 0
                            ? paletteUpper + " " + nameUpper
                            : nameUpper) + " ",
                        ConditionCount = condCount,
                        IsExcluded = isExcluded,
                    });
                }
            }

            // The cache entry is written after the full walk. An empty list is cached too, so a
            // service with no usable buttons is walked once per pass.
            _buttonCache[sid] = snaps;
            _walkCostByService[sid] = walkCost;
            _stats.ApiCalls += apiCalls;
            _stats.ServicesSnapshotted++;
            _stats.ButtonsSnapshotted += snaps.Count;
            return snaps;
        }

        // (pos, neg): positive qualifiers earn +30 per appearance in the button,
        // conflicting qualifiers earn -60. The pos/neg sets mirror each other
        // so a button that's correctly "round" against "round" input gets the
        // bonus instead of the penalty.
        private static (List<string> pos, List<string> neg) ExtractQualifiers(string blobUpper)
        {
            // Only the first matching shape family is used. SPIRAL is tested before ROUND, and
            // RECT carries a trailing space so that it does not hit words like "RECTIFIER".
            var pos = new List<string>();
            var neg = new List<string>();

            if (blobUpper.Contains("SPIRAL"))
            {
                pos.Add("SPIRAL"); pos.Add("ROUND");
                // Shapes other than the detected one are the negatives. Each conflicting token
                // found in a button costs 60.
                neg.Add("RECTANGULAR"); neg.Add("RECT "); neg.Add("OVAL"); neg.Add("FLAT OVAL");
            }
            else if (blobUpper.Contains("ROUND"))
            {
                pos.Add("ROUND");
                neg.Add("RECTANGULAR"); neg.Add("RECT "); neg.Add("OVAL"); neg.Add("FLAT OVAL");
            }
            else if (blobUpper.Contains("FLAT OVAL") || blobUpper.Contains("OVAL"))
            {
                pos.Add("OVAL"); pos.Add("FLAT OVAL");
                neg.Add("ROUND"); neg.Add("RECTANGULAR"); neg.Add("RECT ");
            }
            else if (blobUpper.Contains("RECTANGULAR") || blobUpper.Contains("RECT "))
            {
                pos.Add("RECTANGULAR"); pos.Add("RECT ");
                neg.Add("ROUND"); neg.Add("OVAL");
            }

            // Wall construction — prevents STD-vs-DOUBLE-WALL ties.
            if (blobUpper.Contains("DOUBLE WALL")) pos.Add("DOUBLE WALL");
            if (blobUpper.Contains("LINED")) pos.Add("LINED");
            if (blobUpper.Contains("INSULATED")) pos.Add("INSULATED");

            // Material — distinguishes pipe buttons that all share PIPE/ELBOW/
            // TEE keywords but differ by material.
            string[][] materials = new[] {
                new[] { "COPPER" },
                new[] { "BRASS" },
                new[] { "CAST IRON", " CI " },
                new[] { "DUCTILE IRON", " DI " },
                new[] { "GALVANIZED", "GALV" },
                new[] { "STAINLESS", " SS " },
                new[] { "BLACK STEEL", "BLACK IRON", "STEEL" },
                new[] { "CPVC" },
                new[] { "PVC" },
                new[] { "PEX" },
                new[] { " PE " },
                new[] { "POLYPROPYLENE", " PP " }, new[] { "HDPE" }, new[] { "ABS" },
            };
            int matIdx = -1;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i].Any(t => blobUpper.Contains(t))) { matIdx = i; break; }
            if (matIdx >= 0)
            {
                foreach (var t in materials[matIdx]) pos.Add(t);
                for (int i = 0; i < materials.Length; i++)
                    if (i != matIdx) foreach (var t in materials[i]) if (!blobUpper.Contains(t)) neg.Add(t);
            }

            // Pipe schedule/type we're CONVERTING FROM. Pipes use these in
            // button names too (e.g. Sched 40 vs 80 vs 160).
            string[][] pipeSpecs = new[] {
                new[] { "SCH 10", "SCHEDULE 10" },
                new[] { "SCH 40", "SCHEDULE 40", "SCH40" },
                new[] { "SCH 80", "SCHEDULE 80", "SCH80" },
                new[] { "SCH 160", "SCHEDULE 160" },
                new[] { "TYPE K" }, new[] { "TYPE L" }, new[] { "TYPE M" }, new[] { "TYPE DWV", "DWV" },
                new[] { "SDR 7.4", "SDR-7.4", "SDR7.4", "SDR 7.3", "SDR-7.3", "SDR7.3" },
                new[] { "SDR 9", "SDR-9", "SDR9" },
                new[] { "SDR 11", "SDR-11", "SDR11" },
                new[] { "SDR 17", "SDR-17", "SDR17" },
            };
            // As with materials, the first pipe spec found wins, and all other specs are
            // penalised.
            int specIdx = -1;
            for (int i = 0; i < pipeSpecs.Length; i++)
                if (pipeSpecs[i].Any(t => blobUpper.Contains(t))) { specIdx = i; break; }
            if (specIdx >= 0)
            {
                foreach (var t in pipeSpecs[specIdx]) pos.Add(t);
                for (int i = 0; i < pipeSpecs.Length; i++)
                    if (i != specIdx) foreach (var t in pipeSpecs[i]) neg.Add(t);
            }

            // Joining method
            string[][] joints = new[] {
                new[] { "PRESS", "PRESS-FIT" },
                new[] { "GROOVED", "VICTAULIC" },
                new[] { "SWEAT", "SOLDER" },
                new[] { "THREADED" }, new[] { "FLANGED", "FLANGE" }, new[] { "WELDED", "WELD" },
                new[] { "SOLVENT", "GLUED" },
            };
            // Joining methods follow the same rule: the first one found is positive, and the rest
            // are negatives.
            int jIdx = -1;
            for (int i = 0; i < joints.Length; i++)
                if (joints[i].Any(t => blobUpper.Contains(t))) { jIdx = i; break; }
            if (jIdx >= 0)
            {
                foreach (var t in joints[jIdx]) pos.Add(t);
                for (int i = 0; i < joints.Length; i++)
                    if (i != jIdx) foreach (var t in joints[i]) neg.Add(t);
            }

            return (pos, neg);
        }

        private static string[] ButtonKeywordsForBlob(string blobUpper)
        {
            // First-match wins. Material/size/joint connectors are NOT here —
            // they belong in the qualifier scoring, not as primary keywords.
            var rules = new (string indicator, string[] keywords)[]
            {
                // HVAC mech specialties
                ("SUCTION DIFFUSER",   new[] { "SUCTION", "DIFFUSER" }),
                ("TRIPLE DUTY",        new[] { "TRIPLE DUTY" }),
                ("BUTTERFLY",          new[] { "BUTTERFLY" }),

                // Pipe valves
                ("BALL VALVE",         new[] { "BALL VALVE" }),
                ("CHECK VALVE",        new[] { "CHECK" }),
                ("GATE VALVE",         new[] { "GATE VALVE" }),
                ("GLOBE VALVE",        new[] { "GLOBE" }),
                ("STRAINER",           new[] { "STRAINER" }),
                ("FLANGE",             new[] { "FLANGE" }),

                // Pipe / HVAC fittings
                ("ELBOW",              new[] { "ELBOW", "BEND" }),
                ("BEND",               new[] { "BEND", "ELBOW" }),
                ("TEE",                new[] { "TEE" }),
                ("WYE",                new[] { "WYE", "Y-" }),
                ("REDUCER",            new[] { "REDUCER", "REDUCING" }),
                ("TRANSITION",         new[] { "TRANSITION" }),
                ("COUPLING",           new[] { "COUPLING" }),
                ("UNION",              new[] { "UNION" }),
                ("CAP",                new[] { "CAP", "END CAP" }),
                ("NIPPLE",             new[] { "NIPPLE" }),

                // Duct-specific
                ("SADDLE",             new[] { "SADDLE" }),
                ("TAP",                new[] { "TAP" }),
                ("SQUARE BEND",        new[] { "SQUARE BEND" }),

                // Straight items + supports (last so the specific fittings above win)
                ("PIPE",               new[] { "PIPE", "STRAIGHT" }),
                ("DUCT",               new[] { "STRAIGHT", "DUCT" }),
                ("HANGER",             new[] { "HANGER", "STRAP", "TRAPEZE" }),
            };

            // Rules are tried in list order, and the first indicator found in the blob decides the
            // keywords. The specific fittings and valves are placed before PIPE and DUCT so that
            // they win over straight items. An empty result means no button is suggested.
            string ruleBlob = blobUpper.Replace("STEEL", " ");
            foreach (var (indicator, keywords) in rules)
                if (ruleBlob.Contains(indicator)) return keywords;
            return Array.Empty<string>();
        }

        private static FabRole ClassifyCategory(string? categoryName)
        {
            if (string.IsNullOrEmpty(categoryName)) return FabRole.Unknown;
            string n = categoryName.ToUpperInvariant();
            // Insulation categories that mention PIPE or DUCT fall through to the later checks.
            if (n.Contains("PIPE") && !n.Contains("INSULATION")) return FabRole.Pipe;
            if (n.Contains("FLEX PIPE")) return FabRole.Pipe;
            if (n.Contains("DUCT") && !n.Contains("INSULATION")) return FabRole.Duct;
            if (n.Contains("FLEX DUCT")) return FabRole.Duct;
            if (n.Contains("CONDUIT") || n.Contains("CABLE TRAY")) return FabRole.Conduit;
            // Electrical / Lighting / Mech Equipment / Plumbing fixtures etc. —
            // no fabrication equivalent worth auto-suggesting.
            return FabRole.Unknown;
        }

        private static bool RoleMatchesService(FabRole role, FabricationService svc)
        {
            if (svc == null) return false;
            string n = (svc.Name ?? "").ToUpperInvariant();
            switch (role)
            {
                // For Pipe, any service that names none of DUCT, CONDUIT or CABLE also counts.
                // This makes pipe the broadest role.
                case FabRole.Pipe:     return n.Contains("PIPING") || n.Contains("PIPE")
                                              || (!n.Contains("DUCT") && !n.Contains("CONDUIT") && !n.Contains("CABLE"));
                // "AIR " carries a trailing space, so the bare word AIR at the very end of a
                // service name does not match this check.
                case FabRole.Duct:     return n.Contains("DUCT") || n.Contains("HVAC AIR") || n.Contains("AIR ");
                case FabRole.Conduit:  return n.Contains("CONDUIT") || n.Contains("CABLE");
            }
            return false;
        }

        // System abbreviation → canonical service name. Order matters:
        // first match wins.
        private static string? ExpandSystemAbbreviation(string sysUpper)
        {
            // ORDER MATTERS: container matchers (CHILLED WATER, HEATING HOT
            // WATER, GENERAL EXHAUST) come AFTER their more specific siblings.

            // Chilled water — specific before container
            if (sysUpper.Contains("CHWR"))                return "CHILLED WATER RETURN";
            if (sysUpper.Contains("CHWS"))                return "CHILLED WATER SUPPLY";
            if (sysUpper.Contains("CHILLED WATER"))       return "CHILLED WATER";
            // Condenser — specific before container
            if (sysUpper.Contains("CWS"))                 return "CONDENSER WATER SUPPLY";
            if (sysUpper.Contains("CWR"))                 return "CONDENSER WATER RETURN";
            if (sysUpper.Contains("CONDENSER"))           return "CONDENSER";
            // Heating hot water — specific before container.
            if (sysUpper.Contains("HHWS") || sysUpper.Contains("HWS"))
                                                          return "HEATING HOT WATER SUPPLY";
            if (sysUpper.Contains("DHWR"))                return "DOMESTIC HOT WATER RETURN";
            if (sysUpper.Contains("HHWR") || sysUpper.Contains("HWR"))
                                                          return "HEATING HOT WATER RETURN";
            if (sysUpper.Contains("HEATING HOT WATER"))   return "HEATING HOT WATER";
            // Domestic water
            if (sysUpper.Contains("DCW") || sysUpper.Contains("CW"))
                                                          return "DOMESTIC COLD WATER";
            if (sysUpper.Contains("DHW"))                 return "DOMESTIC HOT WATER";
            if (sysUpper.Contains("DHWR"))                return "DOMESTIC HOT WATER RETURN";

            // Other common pipe systems
            if (sysUpper.Contains("STEAM"))               return "STEAM";
            if (sysUpper.Contains("CONDENSATE"))          return "CONDENSATE";
            if (sysUpper.Contains("GLYCOL"))              return "GLYCOL";
            if (sysUpper.Contains("GAS") || sysUpper.Contains("FUEL"))   return "GAS";
            if (sysUpper.Contains("COMPRESSED AIR"))      return "COMPRESSED AIR";
            if (sysUpper.Contains("VACUUM"))              return "VACUUM";

            // Waste / sanitary
            if (sysUpper.Contains("SAN") || sysUpper.Contains("SANITARY") || sysUpper.Contains("WASTE")) return "SANITARY";
            if (sysUpper.Contains("VENT"))                return "VENT";
            if (sysUpper.Contains("STORM"))               return "STORM";

            // HVAC air systems — short codes are anchored at the start of the name.
            if (sysUpper.StartsWith("SA") || sysUpper.Contains("SUPPLY AIR"))  return "SUPPLY AIR";
            if (sysUpper.StartsWith("RA") || sysUpper.Contains("RETURN AIR"))  return "RETURN AIR";
            if (sysUpper.StartsWith("EA") || sysUpper.Contains("EXHAUST AIR")) return "EXHAUST AIR";
            if (sysUpper.StartsWith("OA") || sysUpper.Contains("OUTSIDE AIR") || sysUpper.Contains("OUTDOOR AIR")) return "OUTSIDE AIR";
            if (sysUpper.StartsWith("MA") || sysUpper.Contains("MIXED AIR"))   return "MIXED AIR";
            if (sysUpper.StartsWith("KE") || sysUpper.Contains("KITCHEN"))     return "KITCHEN EXHAUST";
            if (sysUpper.StartsWith("GE") || sysUpper.Contains("GENERAL EXHAUST")) return "GENERAL EXHAUST";

            // With no expansion, the caller falls back to the uppercased raw system name.
            return null;
        }

        private static IEnumerable<string> TokenizeForMatching(string s)
        {
            // Yield every chunk between separators of length >= 3 so we don't
            // match on tiny numeric tokens like "1" or "2".
            if (string.IsNullOrEmpty(s)) yield break;
            // Worked example: "SUPPLY-AIR 2" yields SUPPLY and AIR. The token "2" is shorter than
            // 3 characters and is dropped.
            foreach (var tok in s.Split(new[] { ' ', '-', '_', ':', '/', '\\', '.' }, StringSplitOptions.RemoveEmptyEntries))
                if (tok.Length >= 3) yield return tok;
        }

        private static Dictionary<int, FabricationService> LoadServices(Document doc)
        {
            var dict = new Dictionary<int, FabricationService>();
            try
            {
                var config = FabricationConfiguration.GetFabricationConfiguration(doc);
                if (config == null) return dict;

                IEnumerable<FabricationService> services;
                // If the loaded-services call throws, all services are used instead.
                try { services = config.GetAllLoadedServices(); }
                catch { services = config.GetAllServices(); }

                foreach (var svc in services)
                {
                    if (svc == null) continue;
                    // The first service seen for an id is kept. Any exception leaves the
                    // dictionary empty or partial, and every suggestion then falls back to Low or
                    // None.
                    if (!dict.ContainsKey(svc.ServiceId)) dict[svc.ServiceId] = svc;
                }
            }
            catch { }
            return dict;
        }
        /// <summary>
        /// The default instance, with a null Btn, means no button match.
        /// </summary>
        private struct ButtonMatch
        {
            public FabricationServiceButton? Btn;
            public int Key;
            public string Display;
        }
    }

    public class MappingSuggestion
    {
        public GenericPartGroup Group { get; set; } = null!;
        public string ServiceName { get; set; } = "";
        public string ButtonName { get; set; } = "";
        public int ServiceId { get; set; }
        public int ButtonKey { get; set; }
        public SuggestionConfidence Confidence { get; set; }
        public string Reason { get; set; } = "";
    }

    // Cost counters for one Suggest pass. Units: FabricationConfiguration API
    // calls (acquire, count, index, exclusion, name reads).
    public sealed class AutoSuggestStats
    {
        public long ElapsedMs { get; set; }
        public int GroupCount { get; set; }
        public int ServicesSnapshotted { get; set; }
        public int ButtonsSnapshotted { get; set; }
        public int ApiCalls { get; set; }
        public int ApiCallsAvoided { get; set; }
    }
}
