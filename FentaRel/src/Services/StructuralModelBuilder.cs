using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Placement of real Revit elements from DXF guesses.
    ///   Scope:
    ///     - Load + activate families from cache/library using FamilyResolverService resolutions
    ///     - Ensure a Level exists for each detected DXF elevation (create if missing)
    ///     - Place columns with a FamilyInstance at the column's XY and the matching level
    ///     - Footings + generic fixtures supported as FamilyInstance placements
    ///
    /// Out of scope:
    ///     - Bar joist endpoints + top-of-column snap (requires level + column correlation)
    ///     - Walls (need level pair + type match)
    ///     - Slabs (need polygon → CurveLoop + matching FloorType)
    ///     - Grids / Section Heads → Revit Grid elements
    ///     - Annotations (DXF text → Revit TextNote)
    /// </summary>
    public class StructuralModelBuilder
    {
        public class GenerateRequest
        {
            public Document Doc;
            public List<CadIngestService.DxfElementGuess> Elements = new();
            public bool DryRun = true;
            public List<double> LevelElevationsInches = new();
            public double LevelDedupeToleranceInches = 6.0;
            public Dictionary<string, FamilyResolverService.ResolveResult>
                Resolutions = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// v0.8: walk the level list and create any that don't already exist in the Revit doc.
            /// Defaults false; when false only the doc's existing levels are used.
            /// </summary>
            public bool CreateMissingLevels;
            /// <summary>
            /// v0.8.1: affine transform learned from ingest's grid alignment.
            ///   Null in legacy callers. When non-null and built from at least two
            ///   sample pairs, element positions go through this matrix unless the
            ///   per-grid correction already applied.
            /// </summary>
            public GridAlignmentService.Transform2D Transform;
            /// <summary>
            /// v0.8.1: explicit map of DXF grid name → canvas position, used by the
            /// per-grid placement lookup. Enables drift-correcting placement via
            /// <see cref="DxfGridsByName"/> + <see cref="RvtGridsByName"/> (Revit-side
            /// grid name → canvas position from the same JSON). Null when the
            /// Transform-only path is used.
            /// </summary>
            public Dictionary<string, (double X, double Y)> DxfGridsByName;
            /// <summary>v0.8.1: Revit-side name → canvas position. Mirror of
            /// DxfGridsByName in the same coordinate space. Null when Transform-only.</summary>
            public Dictionary<string, (double X, double Y)> RvtGridsByName;
        }

        public class GenerateReport
        {
            public int Placed;
            public int Skipped;
            public int Errors;
            public int LevelsCreated;
            public List<string> MissingFamilies = new();
            public List<string> Notes = new();
            public Dictionary<string, int> ByCategory = new();
        }

        /// <summary>Dry-run: walk geometry, emit Revit-ready instance descriptors without mutating the doc.</summary>
        public GenerateReport GenerateDryRun(GenerateRequest req)
        {
            var report = new GenerateReport();
            if (req?.Elements == null)
            {
                report.Notes.Add("No elements supplied.");
                return report;
            }
            var unique = DedupById(req.Elements);
            int total = unique.Count;
            foreach (var e in unique)
            {
                string cat = e.Category.ToString();
                if (!report.ByCategory.ContainsKey(cat)) report.ByCategory[cat] = 0;
                report.ByCategory[cat] += e.Count;
                // v0.5 places columns / footings / generic fixtures
                switch (e.Category)
                {
                    case CadIngestService.ElementGuess.SteelColumn:
                    case CadIngestService.ElementGuess.ConcreteColumn:
                    case CadIngestService.ElementGuess.WoodColumn:
                    case CadIngestService.ElementGuess.UnknownColumn:
                    case CadIngestService.ElementGuess.Footing:
                    case CadIngestService.ElementGuess.Fixture:
                        report.Placed += e.Count;
                        break;
                    default:
                        report.Skipped += e.Count;
                        break;
                }
            }
            report.Notes.Insert(0,
                $"Dry-run: {total} unique elements ({req.Elements.Count} total references across sheets).");
            return report;
        }

        /// <summary>Real run: loads families, ensures levels, places instances in one transaction.</summary>
        public GenerateReport GenerateReal(GenerateRequest req)
        {
            var report = new GenerateReport();
            if (req?.Doc == null) { report.Notes.Add("No active Revit document."); return report; }
            if (req.Elements == null || req.Elements.Count == 0)
            {
                report.Notes.Add("No elements to place."); return report;
            }

            using (var tx = new Transaction(req.Doc, "CAD Ingest — Place structural"))
            {
                tx.Start();
                try
                {
                    var levelMap = req.CreateMissingLevels
                        ? EnsureLevels(req.Doc, req.LevelElevationsInches,
                                       req.LevelDedupeToleranceInches, report)
                        : LoadExistingLevels(req.Doc);

                    var sortedLevels = levelMap.Values
                        .OrderBy(l => l.Elevation)
                        .ToList();
                    var defaultLevel = sortedLevels.FirstOrDefault();
                    if (defaultLevel == null)
                    {
                        report.Notes.Add("No levels in doc — placement aborted.");
                        report.Errors++;
                        tx.RollBack();
                        return report;
                    }

                    // v0.6: pre-load families that aren't already in the doc.
                    var unique = DedupById(req.Elements);
                    PreloadFamilies(req.Doc, unique, req.Resolutions, report);

                    var symbolCache = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
                    var seenPositions = new HashSet<string>(); // v0.6 — dedupe cross-sheet repeats
                    int dupSkipped = 0;
                    foreach (var e in unique)
                    {
                        string cat = e.Category.ToString();
                        if (!report.ByCategory.ContainsKey(cat)) report.ByCategory[cat] = 0;

                        // Joists, walls, slabs, grid/section heads, tags, spot elevations, levels,
                        // annotations and duct/mechanical elements are not placed in this pass.
                        if (e.Category == CadIngestService.ElementGuess.BarJoist
                            || e.Category == CadIngestService.ElementGuess.Wall
                            || e.Category == CadIngestService.ElementGuess.Slab
                            || e.Category == CadIngestService.ElementGuess.GridHead
                            || e.Category == CadIngestService.ElementGuess.SectionHead
                            || e.Category == CadIngestService.ElementGuess.ColumnTag
                            || e.Category == CadIngestService.ElementGuess.SpotElevation
                            || e.Category == CadIngestService.ElementGuess.Level
                            || e.Category == CadIngestService.ElementGuess.Annotation
                            || e.Category == CadIngestService.ElementGuess.Duct
                            || e.Category == CadIngestService.ElementGuess.DuctFitting
                            || e.Category == CadIngestService.ElementGuess.DuctAccessory
                            || e.Category == CadIngestService.ElementGuess.FlexDuct
                            || e.Category == CadIngestService.ElementGuess.AirTerminal
                            || e.Category == CadIngestService.ElementGuess.MechanicalEquipment
                            || e.Category == CadIngestService.ElementGuess.FabricationDuctwork)
                        {
                            report.Skipped += e.Count;
                            continue;
                        }

                        StructuralType structuralType;
                        switch (e.Category)
                        {
                            case CadIngestService.ElementGuess.Footing:
                                structuralType = StructuralType.Footing; break;
                            case CadIngestService.ElementGuess.SteelColumn:
                            case CadIngestService.ElementGuess.ConcreteColumn:
                                structuralType = StructuralType.Column; break;
                            default:
                                structuralType = StructuralType.NonStructural; break;
                        }

                        FamilySymbol symbol;
                        try { symbol = ResolveSymbol(req.Doc, e, req.Resolutions, symbolCache); }
                        catch (Exception ex)
                        {
                            report.Errors++;
                            report.Notes.Add($"Symbol resolve error for {e.Family}/{e.Type}: {ex.Message}");
                            report.Skipped += e.Count;
                            continue;
                        }
                        if (symbol == null)
                        {
                            report.Skipped += e.Count;
                            if (!report.MissingFamilies.Contains(e.Family))
                                report.MissingFamilies.Add(e.Family);
                            continue;
                        }
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                            req.Doc.Regenerate();
                        }

                        // Pick the level — prefer the element's source view name, then nearest elevation, fallback to default.
                        Level baseLevel = ResolveLevelForElement(e, sortedLevels) ?? defaultLevel;

                        // Columns get a top level: the next level above the base.
                        Level topLevel = null;
                        if (e.Category == CadIngestService.ElementGuess.SteelColumn ||
                            e.Category == CadIngestService.ElementGuess.ConcreteColumn)
                        {
                            topLevel = sortedLevels.FirstOrDefault(l => l.Elevation > baseLevel.Elevation + 0.01);
                        }

                        // v0.6-5: families with positions[] (grid intersections) get one placement
                        // per position. Single placement at the element's own X,Y otherwise.
                        var instances = (e.Positions != null && e.Positions.Count > 0)
                            ? e.Positions
                            : new List<CadIngestService.DxfInstance> {
                                new CadIngestService.DxfInstance { X = e.X, Y = e.Y, Rotation = e.Rotation }
                              };
                        foreach (var inst in instances)
                        {
                            try
                            {
                                double posInXIFT = inst.X;
                                double posInYIFT = inst.Y;
                                bool placementDone = false;

                                // Per-grid drift-correcting placement: find the nearest DXF grid
                                // (by name) and translate by that grid's Revit position minus its
                                // DXF position.
                                if (req.DxfGridsByName != null && req.DxfGridsByName.Count > 0 &&
                                    req.RvtGridsByName != null && req.RvtGridsByName.Count > 0)
                                {
                                    string nearestName = FindNearestGrid(inst.X, inst.Y, req.DxfGridsByName);
                                    if (nearestName != null &&
                                        req.DxfGridsByName.TryGetValue(nearestName, out var dxfCenter) &&
                                        req.RvtGridsByName.TryGetValue(nearestName, out var rvtCenter))
                                    {
                                        posInXIFT += rvtCenter.X - dxfCenter.X;
                                        posInYIFT += rvtCenter.Y - dxfCenter.Y;
                                        placementDone = true;
                                    }
                                }

                                // Affine fallback. Used only when sample_pair_count >= 2.
                                if (!placementDone && req.Transform != null && req.Transform.SamplePairCount >= 2)
                                {
                                    var t = req.Transform.Apply(inst.X, inst.Y);
                                    double preX = t.Item1, preY = t.Item2;
                                    posInXIFT = preX; posInYIFT = preY;
                                }

                                var pt = new XYZ(posInXIFT / 12.0, posInYIFT / 12.0, baseLevel.Elevation);

                                // v0.6.4: familyElementId in the dedupe key because two different columns at
                                // the same level+XY (collision test) should NOT be flagged as duplicates.
                                long symId   = symbol.Id != null ? GetIdValueLong(symbol.Id) : 0;
                                long levelId = baseLevel?.Id != null ? GetIdValueLong(baseLevel.Id) : 0;
                                string posKey = symId + "|" + levelId + "|" + (int)Math.Round(posInXIFT) + "|" + (int)Math.Round(posInYIFT);
                                if (!seenPositions.Add(posKey)) { dupSkipped++; report.Skipped++; continue; }

                                var fi = req.Doc.Create.NewFamilyInstance(pt, symbol, baseLevel, structuralType);
                                if (fi != null)
                                {
                                    if (topLevel != null)
                                    {
                                        try {
                                            Parameter topP = (fi as Element).get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                                            if (topP != null && !topP.IsReadOnly) topP.Set(topLevel.Id);
                                        } catch {}
                                    }
                                    StampDxfIntent(fi, e);
                                    report.Placed++;
                                    if (!report.ByCategory.ContainsKey(cat)) report.ByCategory[cat] = 0;
                                    report.ByCategory[cat]++;
                                }
                                else
                                {
                                    report.Skipped++;
                                }
                            }
                            catch (Exception ex)
                            {
                                report.Errors++;
                                report.Notes.Add($"Placement error on {e.Family}/{e.Type}: {ex.Message}");
                            }
                        }
                    }

                    tx.Commit();
                    report.Notes.Insert(0,
                        $"Placed {report.Placed} elements + {report.LevelsCreated} levels in one transaction (Ctrl+Z to undo).");
                    if (dupSkipped > 0)
                        report.Notes.Insert(1, $"Skipped {dupSkipped} duplicate position(s) — same (type, level, xy) appeared on multiple sheets.");
                    report.Notes.Add("v0.5: bar joists / walls / slabs not placed yet — top-of-column and joist endpoints are next.");
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    report.Errors++;
                    report.Notes.Add("Transaction rolled back: " + ex.Message);
                }
            }
            return report;
        }

        private static List<CadIngestService.DxfElementGuess> DedupById(
            IEnumerable<CadIngestService.DxfElementGuess> elements)
        {
            var seen = new Dictionary<string, CadIngestService.DxfElementGuess>();
            foreach (var e in elements)
            {
                // synthetic ids (V####) don't dedupe
                string key = string.IsNullOrEmpty(e.ElementId) || e.ElementId.StartsWith("V")
                    ? Guid.NewGuid().ToString()
                    : e.Category + "|" + e.ElementId;
                if (!seen.ContainsKey(key)) seen[key] = e;
            }
            return seen.Values.ToList();
        }

        private static Dictionary<double, Level> LoadExistingLevels(Document doc)
        {
            var map = new Dictionary<double, Level>();
            foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                map[Math.Round(l.Elevation, 2)] = l;
            return map;
        }

        private Dictionary<double, Level> EnsureLevels(
            Document doc,
            IList<double> elevationsInches,
            double dedupeToleranceInches,
            GenerateReport report)
        {
            var map = LoadExistingLevels(doc);
            if (elevationsInches == null) return map;
            double tolFt = Math.Max(dedupeToleranceInches, 0) / 12.0;
            foreach (double inches in elevationsInches.OrderBy(v => v))
            {
                double feet = inches / 12.0;
                // Reuse an existing level if any of them is within tolerance + the previously-created
                // level set, so back-to-back ingest runs don't try to redundantly create.
                bool exists = map.Values.Any(l => Math.Abs(l.Elevation - feet) <= tolFt);
                if (exists) continue;
                try
                {
                    var l = Level.Create(doc, feet);
                    if (l != null)
                    {
                        map[Math.Round(feet, 2)] = l;
                        report.LevelsCreated++;
                    }
                }
                catch (Exception ex)
                {
                    report.Notes.Add($"Level create at {feet:F2}' failed: {ex.Message}");
                }
            }
            return map;
        }

        /// <summary>
        /// Pre-load all resolved families that aren't already in the doc. Without this,
        /// Create.NewFamilyInstance fails on cache/library-sourced candidates.
        /// </summary>
        private static void PreloadFamilies(
            Document doc,
            IEnumerable<CadIngestService.DxfElementGuess> elements,
            IDictionary<string, FamilyResolverService.ResolveResult> resolutions,
            GenerateReport report)
        {
            if (resolutions == null) return;
            // Dedupe by RfaPath so we load each .rfa at most once.
            var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in elements)
            {
                string key = e.Family + "|" + e.Type;
                if (!resolutions.TryGetValue(key, out var r) || r == null) continue;
                if ((r.Source != FamilyResolverService.ResolveSource.LibraryFolder &&
                     r.Source != FamilyResolverService.ResolveSource.RevitStock) ||
                    string.IsNullOrEmpty(r.RfaPath) || !File.Exists(r.RfaPath)) continue;
                if (!loaded.Add(r.RfaPath)) continue;
                try
                {
                    Family loadedFam;
                    bool ok = doc.LoadFamily(r.RfaPath, out loadedFam);
                    if (ok && loadedFam != null)
                        report.Notes.Add($"Loaded family: {Path.GetFileName(r.RfaPath)}");
                }
                catch (Exception ex)
                {
                    report.Notes.Add($"LoadFamily failed for {Path.GetFileName(r.RfaPath)}: {ex.Message}");
                }
            }
        }

        private static FamilySymbol ResolveSymbol(
            Document doc,
            CadIngestService.DxfElementGuess e,
            IDictionary<string, FamilyResolverService.ResolveResult> resolutions,
            Dictionary<string, FamilySymbol> cache)
        {
            // 1. If FamilyResolverService resolved a better family name, prefer it.
            string family = e.Family;
            string type = e.Type;
            string k = e.Family + "|" + e.Type;
            if (resolutions != null &&
                resolutions.TryGetValue(k, out var r) && r != null &&
                !string.IsNullOrEmpty(r.FamilyMatched))
            {
                family = r.FamilyMatched;
            }
            // 2. Find family by name (or its vendor-stripped form).
            string stripped = FamilyResolverService.StripVendorPrefix(family);
            Family fam = null;
            foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
            {
                if (FamilyResolverService.NameMatches(f.Name, family) ||
                    FamilyResolverService.NameMatches(f.Name, stripped))
                {
                    fam = f;
                    break;
                }
            }
            if (fam == null) return null;
            // 3. Cache key on family.type so we don't re-query the symbol set for every instance.
            string cacheKey = fam.Name + "|" + type;
            if (cache.TryGetValue(cacheKey, out var cached)) return cached;
            // 4. Find matching symbol — exact name first, then canonical-variant match,
            //    then depth-proximity for joists/girders, then the first type.
            FamilySymbol exact = null, canon = null, any = null;
            int bestDepthDelta = int.MaxValue;
            FamilySymbol depthPick = null;
            bool isJoist = IsJoistOrGirderFamily(fam.Name);
            int wantedDepth = isJoist ? ExtractLeadingDepth(type) : -1;
            foreach (var id in fam.GetFamilySymbolIds())
            {
                var sym = doc.GetElement(id) as FamilySymbol;
                if (sym == null) continue;
                if (any == null) any = sym;
                if (string.IsNullOrEmpty(type)) continue;
                if (string.Equals(sym.Name, type, StringComparison.OrdinalIgnoreCase)) { exact = sym; break; }
                if (canon == null && TypeMatches(type, sym.Name)) canon = sym;
                if (isJoist && wantedDepth > 0)
                {
                    int cand = ExtractLeadingDepth(sym.Name);
                    if (cand > 0)
                    {
                        int delta = Math.Abs(cand - wantedDepth);
                        if (delta < bestDepthDelta) { bestDepthDelta = delta; depthPick = sym; }
                    }
                }
            }
            var result = exact ?? canon ?? depthPick ?? any;
            if (result != null) cache[cacheKey] = result;
            return result;
        }

        /// <summary>True when a = b case-insensitively, or either is a heuristic variant of the other.</summary>
        public static bool TypeMatches(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            var aN = GetCanonicalVariants(a);
            var bN = GetCanonicalVariants(b);
            return aN.Overlaps(bN);
        }

        private static HashSet<string> GetCanonicalVariants(string s)
        {
            var set = new HashSet<string>();
            if (string.IsNullOrEmpty(s)) return set;
            Add(s);
            Add(s.Replace("_", "/"));
            Add(s.Replace("_", ""));
            Add(s.Replace("_", " "));
            Add(s.Replace("_0", ""));
            Add(s.Replace(".0", ""));
            if (s.StartsWith("F-", StringComparison.OrdinalIgnoreCase))
            {
                var rest = s.Substring(2);
                Add(rest);
                Add(rest.Replace("_0", ""));
                Add(rest.Replace(".0", ""));
            }
            return set;
            void Add(string v) { var c = Canonicalize(v); if (!string.IsNullOrEmpty(c)) set.Add(c); }
        }

        private static string Canonicalize(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9/]", "");
        }

        /// <summary>True if the family name contains "Joist" or "Girder".</summary>
        public static bool IsJoistOrGirderFamily(string famName)
        {
            if (string.IsNullOrEmpty(famName)) return false;
            return famName.IndexOf("Joist", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   famName.IndexOf("Girder", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Pull the leading numeric depth from a type string (e.g. "24LH06" → 24); -1 when it doesn't start with digits.</summary>
        public static int ExtractLeadingDepth(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return -1;
            var lead = System.Text.RegularExpressions.Regex.Match(typeName, @"^(\d+)");
            if (lead.Success && int.TryParse(lead.Groups[1].Value, out int v)) return v;
            return -1;
        }
        private static long GetIdValueLong(ElementId id)
        {
            if (id == null) return -1;
            var t = typeof(ElementId);
            var prop = t.GetProperty("Value") ?? t.GetProperty("IntegerValue");
            object v = prop?.GetValue(id) ?? -1;
            return Convert.ToInt64(v);
        }

        /// <summary>
        /// v0.8.1: find the nearest DXF grid by distance to its canvas position.
        /// Returns the grid's name, or null if the dict is empty. Used by the
        /// per-grid drift-correcting placement path.
        /// </summary>
        private static string FindNearestGrid(double x, double y,
            Dictionary<string, (double X, double Y)> grids)
        {
            string best = null;
            double bestD2 = double.MaxValue;
            foreach (var kv in grids)
            {
                double dx = kv.Value.X - x, dy = kv.Value.Y - y;
                double d2 = dx * dx + dy * dy;
                if (d2 < bestD2) { bestD2 = d2; best = kv.Key; }
            }
            return best;
        }

        private static Level ResolveLevelForElement(
            CadIngestService.DxfElementGuess e,
            List<Level> sortedLevels)
        {
            if (sortedLevels == null || sortedLevels.Count == 0) return null;
            string view = (e.SourceView ?? "").ToUpperInvariant();

            // v0.5 fallback rules:
            //   - Footings → first level (assume bay elevation = buildings base)
            //   - Else → level matched by the source sheet's name
            if (e.Category == CadIngestService.ElementGuess.Footing)
            {
                return sortedLevels.First();
            }
            if (view.Contains("FOUNDATION") || view.Contains("FOOTING"))
                return sortedLevels.First();
            if (view.Contains("ROOF"))
            {
                // Steel columns on a roof sheet typically run from the "steel house" level up
                if (e.Category == CadIngestService.ElementGuess.SteelColumn ||
                    e.Category == CadIngestService.ElementGuess.ConcreteColumn)
                {
                    // pick the second-from-top "steel house" if it exists, else top
                    return sortedLevels[Math.Max(0, sortedLevels.Count - 2)];
                }
                return sortedLevels.Last();
            }
            // Directly by name match
            string viewClean = view.Replace("FRAMING PLAN", "").Replace("PLAN", "").Trim();
            var match = sortedLevels.FirstOrDefault(l =>
                !string.IsNullOrEmpty(l.Name) &&
                string.Equals(l.Name.ToUpperInvariant(), viewClean, StringComparison.Ordinal));
            // v0.6.3: framing elements belong to the level BELOW the named one.
            if (match != null)
            {
                if (view.Contains("FRAMING"))
                {
                    var below = sortedLevels.LastOrDefault(l => l.Elevation < match.Elevation - 0.01);
                    return below ?? match;
                }
                return match;
            }
            // Token-based fuzzy match (e.g. "2ND FLOOR FRAMING" → "2ND FLOOR")
            foreach (var token in viewClean.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length < 4) continue;
                var tokenMatch = sortedLevels.FirstOrDefault(l =>
                    !string.IsNullOrEmpty(l.Name) &&
                    l.Name.ToUpperInvariant().Contains(token));
                if (tokenMatch != null)
                {
                    if (view.Contains("FRAMING"))
                    {
                        var below = sortedLevels.LastOrDefault(l => l.Elevation < tokenMatch.Elevation - 0.01);
                        return below ?? tokenMatch;
                    }
                    return tokenMatch;
                }
            }
            return sortedLevels.First();
        }

        /// <summary>
        /// Stamp the DXF-derived family + type onto the placed FamilyInstance's Comments.
        /// Pure metadata — useful for auditing in Revit.
        /// </summary>
        private static void StampDxfIntent(FamilyInstance inst, CadIngestService.DxfElementGuess e)
        {
            try
            {
                string note = $"DXF: {e.Family} / {e.Type}";
                Parameter comments = inst.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments != null && !comments.IsReadOnly) comments.Set(note);
            }
            catch { /* comments parameter is optional */ }
        }

        /// <summary>Compact JSON for the WebView v0.5+ result panel.</summary>
        public static JObject ReportToJson(GenerateReport r)
        {
            var payload = new JObject
            {
                ["placed"] = r.Placed,
                ["skipped"] = r.Skipped,
                ["errors"] = r.Errors,
                ["levelsCreated"] = r.LevelsCreated,
                ["missingFamilies"] = new JArray(r.MissingFamilies),
                ["notes"] = new JArray(r.Notes),
            };
            var byCat = new JObject();
            foreach (var kv in r.ByCategory.OrderByDescending(p => p.Value))
                byCat[kv.Key] = kv.Value;
            payload["byCategory"] = byCat;
            return payload;
        }
    }
}
