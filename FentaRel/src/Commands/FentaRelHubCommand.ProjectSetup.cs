using System;
using System.IO;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

using Autodesk.Revit.UI;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using Microsoft.Win32;
using System.Security.Cryptography;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        #region TAB 2 — Project Setup helpers (levels / tag sets / area views)

        /// <summary>
        /// Every level in the model, elevation-sorted — read-only, no transaction.
        /// </summary>
        private static JObject ProjectSetupLevels(Document doc)
        {
            var levels = new JArray();
            try
            {
                if (doc != null)
                {
                    foreach (var l in new FilteredElementCollector(doc).OfClass(typeof(Level))
                        .Cast<Level>().OrderBy(l => l.ProjectElevation))
                    {
                        levels.Add(new JObject { ["id"] = l.Id.Value, ["name"] = l.Name ?? "", ["elevation"] = l.ProjectElevation });
                    }
                }
            }
            catch { }
            // Always ok=true. A null doc or a collector failure yields an empty or partial list
            // instead of an error.
            return new JObject { ["ok"] = true, ["levels"] = levels };
        }

        /// <summary>
        /// Load the library tag families for pipe or duct into the document.
        /// Nothing is placed — they become available under
        /// Annotate > Tag by Category > Pipe (or Duct) Tags. Source folder comes
        /// from the payload and/or the installed Revit content library.
        /// </summary>
        private static JObject ProjectSetupLoadTags(Document doc, BuiltInCategory tagCat, JObject payload)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // Compared as long because BuiltInCategory values are negative enums, which keeps the
            // cast explicit. Any category other than duct tags is treated as pipe.
            bool isDuct = (long)tagCat == (long)BuiltInCategory.OST_DuctTags;
            string kind = isDuct ? "duct" : "pipe";
            string want = isDuct ? "Duct" : "Pipe";
            try
            {
                var sources = new List<string>();
                string folder = "";
                try { folder = (string)payload?["folder"] ?? ""; } catch { }
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)) sources.Add(folder);

                string revitVersion = "";
                try { revitVersion = doc.Application.VersionNumber; } catch { }
                // The content library path depends on the running Revit version. If VersionNumber
                // fails, the path is built with an empty version and then rejected on the next
                // line.
                string libFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Autodesk", $"RVT {revitVersion}", "Libraries");
                if (!string.IsNullOrEmpty(revitVersion) && Directory.Exists(libFolder)) sources.Add(libFolder);

                if (sources.Count == 0)
                    return new JObject { ["ok"] = false, ["error"] = $"No tag source found — the Revit {revitVersion} library isn't installed at %ProgramData%\\Autodesk\\RVT {revitVersion}\\Libraries. Set a folder to your tag .rfa library and retry." };

                // Search every Annotations folder under a source; a source without
                // one (or one that can't be enumerated) is searched whole.
                var searchRoots = new List<string>();
                foreach (var src in sources)
                {
                    try
                    {
                        // Only folders named exactly "Annotations" are searched when at least one
                        // exists, so tags kept elsewhere under that source are ignored.
                        var anns = Directory.EnumerateDirectories(src, "Annotations", SearchOption.AllDirectories).ToList();
                        if (anns.Count > 0) searchRoots.AddRange(anns);
                        else searchRoots.Add(src);
                    }
                    catch { searchRoots.Add(src); }
                }

                // Tag families: include Tag* families under Annotations, match Pipe / Duct,
                // de-dupe by filename (first hit wins).
                var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var root in searchRoots)
                {
                    List<string> files;
                    try { files = Directory.EnumerateFiles(root, "*.rfa", SearchOption.AllDirectories).ToList(); }
                    catch { continue; }
                    foreach (var f in files)
                    {
                        var name = Path.GetFileNameWithoutExtension(f);
                        // Both substrings are matched case-insensitively anywhere in the file
                        // name, so "DuctTag" and "Tag - Duct" both qualify. The category check
                        // after loading weeds out false hits.
                        if (name.IndexOf("Tag", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (name.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var key = Path.GetFileName(f);
                        // Keyed by file name without folder, so the user folder, which is added to
                        // sources first, wins over the library copy of the same file.
                        if (!found.ContainsKey(key)) found[key] = f;
                    }
                }
                if (found.Count == 0)
                    return new JObject { ["ok"] = false, ["error"] = $"No {kind} tag families (*{want}*Tag*.rfa) found under the source folder(s)." };

                int loaded = 0, already = 0, notTag = 0;
                var names = new JArray();
                int wantCatId = (int)tagCat;
                using (var tx = new Transaction(doc, $"FentaRel — Load {kind} tags"))
                {
                    tx.Start();
                    foreach (var kvp in found)
                    {
                        try
                        {
                            Family fam;
                            // LoadFamily returns false with a non-null fam when the family is
                            // already in the model. That case is counted as already rather than
                            // loaded.
                            bool newlyLoaded = doc.LoadFamily(kvp.Value, out fam);
                            if (fam == null) { notTag++; continue; }
                            // Category guard: only count families that really carry the
                            // pipe/duct tag category.
                            int famCatId = 0;
                            // The category id is compared as int against (int)tagCat. A failed
                            // read leaves 0, which never matches, so the family counts as skipped.
                            try { famCatId = (int)(fam.FamilyCategory?.Id.Value ?? 0); } catch { }
                            if (famCatId != wantCatId) { notTag++; continue; }
                            // A family loaded but rejected by the category check stays loaded. The
                            // transaction still commits it, since only the counters treat it as
                            // skipped.
                            if (newlyLoaded) { loaded++; names.Add(fam.Name ?? kvp.Key); }
                            else { already++; } // already in model — counts as available
                        }
                        catch { notTag++; }
                    }
                    tx.Commit();
                }

                string msg = $"Loaded {loaded} {kind} tag famil{(loaded == 1 ? "y" : "ies")}"
                    + (already > 0 ? $", {already} already present" : "")
                    + (notTag > 0 ? $", {notTag} skipped (not {kind} tags)" : "")
                    + ".";

                return new JObject
                {
                    ["ok"] = true,
                    ["loaded"] = loaded,
                    ["already"] = already,
                    ["skipped"] = notTag,
                    ["names"] = names,
                    ["message"] = msg
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // For each area saved in Areas.json, create a floor plan at the base level
        // (the picked one, else the lowest) cropped to the area's XY extents and
        // up to the next level (else 12' up).
        private static JObject ProjectSetupSetupAreaViews(Document doc, JObject payload)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // 1. Resolve defined areas straight from the shared store.
                var areas = new List<(string Name, double MinX, double MinY, double MaxX, double MaxY)>();
                try
                {
                    if (File.Exists(AreasJsonPath))
                    {
                        var doc2 = JObject.Parse(File.ReadAllText(AreasJsonPath));
                        if (doc2["areas"] is JArray arr)
                        {
                            foreach (var a in arr)
                            {
                                string name = (string)a["name"] ?? "Area";
                                double minX = a["minX"] != null ? (double)a["minX"] : 0, minY = a["minY"] != null ? (double)a["minY"] : 0,
                                       maxX = a["maxX"] != null ? (double)a["maxX"] : 0, maxY = a["maxY"] != null ? (double)a["maxY"] : 0;
                                // Areas with width or height of 0.1 or less, including ones with
                                // missing keys that default to 0, are dropped, so a half-drawn
                                // area never becomes a view.
                                if (maxX - minX <= 0.1 || maxY - minY <= 0.1) continue; // in-progress / degenerate
                                areas.Add((name, minX, minY, maxX, maxY));
                            }
                        }
                    }
                }
                catch { }

                if (areas.Count == 0)
                    return new JObject { ["ok"] = false, ["error"] = "No areas defined. Draw named areas in the Area Manager first (they persist to Areas.json)." };

                // 2. Target base level (explicit pick from the UI, else lowest).
                Level baseLevel = null;
                // A levelId that is missing, unparsable or 0 falls back to the lowest level. So
                // does an id that resolves to a non-Level element.
                long levelId = 0; try { levelId = payload?["levelId"] != null ? (long)payload["levelId"] : 0; } catch { }
                if (levelId != 0) baseLevel = doc.GetElement(new ElementId(levelId)) as Level;
                if (baseLevel == null)
                    baseLevel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => l.ProjectElevation).FirstOrDefault();
                if (baseLevel == null) return new JObject { ["ok"] = false, ["error"] = "No levels in the model." };

                // 3. Floor plan view type.
                ViewFamilyType vt = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
                if (vt == null) return new JObject { ["ok"] = false, ["error"] = "No Floor Plan view type available in this model." };

                double zBase = baseLevel.ProjectElevation;
                // Vertical band for the crop: baseLevel up to the NEXT level (else +12').
                double zTop = zBase + 12.0;
                var zNext = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .Where(l => l.ProjectElevation > zBase + 0.01).OrderBy(l => l.ProjectElevation).FirstOrDefault();
                if (zNext != null) zTop = zNext.ProjectElevation;

                int created = 0;
                var names = new JArray();
                using (Transaction tx = new Transaction(doc, "FentaRel — Setup Area Views"))
                {
                    tx.Start();
                    foreach (var q in areas)
                    try
                    {
                        ViewPlan v = ViewPlan.Create(doc, vt.Id, baseLevel.Id);

                        // Name the view before cropping it.
                        string vName = UniqueViewName(doc, "FF — " + q.Name);
                        try { v.Name = vName; } catch { /* collision → keep auto name */ }

                        // Crop to the area's XY extents, from the base level up to
                        // the band top.
                        var cropBox = new BoundingBoxXYZ
                        {
                            Min = new XYZ(q.MinX, q.MinY, zBase),
                            Max = new XYZ(q.MaxX, q.MaxY, zTop)
                        };
                        try
                        {
                            // CropBoxActive is set after CropBox, so the crop is applied to the
                            // new extents. If this throws, the view still counts as created, just
                            // uncropped.
                            v.CropBox = cropBox; v.CropBoxActive = true; v.CropBoxVisible = true;
                        }
                        catch { /* some view templates lock the crop — skip quietly */ }

                        // Counted only when ViewPlan.Create and naming did not throw. A failed
                        // area is skipped silently and the others still go ahead in the same
                        // transaction.
                        created++; names.Add(vName);
                    }
                    catch { }

                    tx.Commit();
                }

                string msg = $"Created {created} cropped area view{(created == 1 ? "" : "s")} at level \"{baseLevel.Name}\" "
                    + "(one per area, crop = area extents). Revit's API can't mint scope-box elements, so the crop is the scope.";
                return new JObject { ["ok"] = true, ["created"] = created, ["names"] = names, ["message"] = msg };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Avoid colliding with existing view names in the model.</summary>
        private static string UniqueViewName(Document doc, string baseName)
        {
            // Case-insensitive because view names that differ only in case are treated as the same
            // name here.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>())
                { try { if (!string.IsNullOrEmpty(v.Name)) taken.Add(v.Name); } catch { } }
            }
            catch { }
            if (!taken.Contains(baseName)) return baseName;
            for (int i = 2; i < 1000; i++)
            {
                string cand = $"{baseName} ({i})";
                if (!taken.Contains(cand)) return cand;
            }
            // Reached only when "(2)" through "(999)" are all taken. The four hex digits make a
            // further clash unlikely but not impossible.
            return baseName + " " + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        #endregion TAB 2

        #region Operator tab helpers (project overview / auto-color / sleeve levels)

        /// <summary>
        /// Live project facts for the Project Overview — part counts, model element
        /// counts, level/sheet counts and FF area count (read from the same
        /// Areas.json the Area Manager owns, so it never drifts).
        /// </summary>
        private static JObject InfoProjectOverview(Document doc)
        {
            int Count(BuiltInCategory bic)
            {
                try { return new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().GetElementCount(); }
                catch { return 0; }
            }
            int CountClass(Type t)
            {
                try { return new FilteredElementCollector(doc).OfClass(t).GetElementCount(); }
                catch { return 0; }
            }

            // A missing document still returns ok=true, with hasDoc=false and no stats.
            if (doc == null) return new JObject { ["ok"] = true, ["hasDoc"] = false };
            try
            {
                // Service ids of 0 or below are not counted as services.
                int fabParts = CountClass(typeof(FabricationPart));
                var serviceIds = new HashSet<int>();
                try
                {
                    foreach (FabricationPart fp in new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
                    {
                        try { if (fp.ServiceId > 0) serviceIds.Add(fp.ServiceId); } catch { }
                    }
                }
                catch { }
                int areas = 0;
                try
                {
                    if (File.Exists(AreasJsonPath))
                    {
                        var store = JObject.Parse(File.ReadAllText(AreasJsonPath));
                        // Counts every stored entry, including degenerate ones that
                        // ProjectSetupSetupAreaViews skips, so this figure can exceed the number
                        // of views created.
                        areas = (store["areas"] as JArray)?.Count ?? 0;
                    }
                }
                catch { }

                string title = "";
                try { title = doc.Title ?? ""; } catch { }
                return new JObject
                {
                    ["ok"] = true, ["hasDoc"] = true, ["title"] = title,
                    ["stats"] = new JObject
                    {
                        ["fabParts"] = fabParts,
                        ["services"] = serviceIds.Count,
                        ["equipment"] = Count(BuiltInCategory.OST_MechanicalEquipment),
                        ["fabHangers"] = Count(BuiltInCategory.OST_FabricationHangers),
                        ["pipes"] = Count(BuiltInCategory.OST_PipeCurves),
                        ["ducts"] = Count(BuiltInCategory.OST_DuctCurves),
                        ["levels"] = CountClass(typeof(Level)),
                        ["sheets"] = CountClass(typeof(ViewSheet)),
                        ["areas"] = areas
                    }
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Deterministic sRGB hex for a service name — a hash of the name mapped to
        /// a hue at S=62%/L=52%. A nameless service hashes "Service &lt;id&gt;".
        /// </summary>
        private static string AutoColorForService(int serviceId, string name)
        {
            // Falling back to "Service <id>" gives nameless services distinct but stable colours,
            // keyed by id.
            string key = string.IsNullOrEmpty(name) ? ("Service " + serviceId) : name;
            int h = 17;
            // Polynomial string hash (seed 17, multiplier 31) over UTF-16 code units. int overflow
            // wraps in the default unchecked context, so the same name gives the same colour on
            // every run, unlike string.GetHashCode.
            foreach (char ch in key) h = (h * 31 + ch) | 0; // ch = UTF-16 code unit
            // Masking the sign bit keeps the remainder in 0..359. For a hue of 0 at S=0.62 and
            // L=0.52: q=0.8176 and p=0.2224, which gives R=208, G=57, B=57, or "#D03939".
            var (rr, gg, bb) = HslToRgb((((h & 0x7fffffff) % 360)), 0.62, 0.52);
            return $"#{rr:X2}{gg:X2}{bb:X2}";
        }

        // Hash of the name → hue at S 62% / L 52%; grey when there is no name.
        private static (byte R, byte G, byte B) HashToHueRgb(string s)
        {
            // An empty name gets mid-grey (128,128,128) rather than a hue, so it never collides
            // with a hashed colour at this S/L.
            if (string.IsNullOrEmpty(s)) return (128, 128, 128);
            int h = 17;
            foreach (char ch in s) h = (h * 31 + ch) | 0; // ch = UTF-16 code unit
            return HslToRgb((((h & 0x7fffffff) % 360)), 0.62, 0.52);
        }

        private static (byte R, byte G, byte B) HslToRgb(double h, double s, double l)
        {
            // Clamps and rounds each 0..1 channel to a byte, so float error just past 1.0 still
            // gives 255.
            static byte to8(double v) => (byte)Math.Min(255, Math.Max(0, Math.Round(v * 255.0)));
            h /= 360.0;
            double r, g, b;
            if (s == 0) { r = g = b = l; }
            else
            {
                // Standard HSL-to-RGB: q is the upper channel bound and p the lower. For L below
                // 0.5, q scales with L; otherwise q shrinks toward 1.
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;
                r = HueToRgb(p, q, h + 1.0 / 3);
                g = HueToRgb(p, q, h);
                b = HueToRgb(p, q, h - 1.0 / 3);
            }
            return (to8(r), to8(g), to8(b));
        }

        private static double HueToRgb(double p, double q, double t)
        {
            // Wraps t into 0..1, because h ± 1/3 can fall just outside that range.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        /// <summary>
        /// Every level in the model with its elevation and where its sleeve band
        /// ends (the band top level's elevation and name; null when unbounded).
        /// </summary>
        private static JObject SleevesLoad(Document doc)
        {
            var levels = new JArray();
            try
            {
                if (doc != null)
                    // Sort on elevation only. OrderBy is stable, so exact
                    // elevation ties keep collector order.
                    foreach (var l in new FilteredElementCollector(doc).OfClass(typeof(Level))
                        .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList())
                    {
                        // The return value is ignored. Every l here is a Level, so bMax is either
                        // a level elevation or +Infinity.
                        TryResolveLevelBand(doc, l.Id, out double bMin, out double bMax, out string nm, out string topNm);
                        levels.Add(new JObject
                        {
                            ["id"] = l.Id.Value,
                            ["name"] = l.Name ?? "",
                            ["elevation"] = l.ProjectElevation,
                            ["bandTopFt"] = double.IsPositiveInfinity(bMax) ? (double?)null : bMax,
                            ["bandTopName"] = topNm ?? ""
                        });
                    }
            }
            catch { }
            return new JObject { ["levels"] = levels };
        }

        /// <summary>
        /// A level's sleeve band as elevations: [levelElevation, top). The top is
        /// the level's own "Story Above" link when that points higher; else the
        /// nearest level at least 6' up in the same name series ("L1" → "L2");
        /// else the nearest such level that passes IsBuildingStory; else the nearest level at
        /// least 6' up. With none, the band is unbounded above.
        /// </summary>
        private static bool TryResolveLevelBand(Document doc, ElementId levelId,
            out double minZFt, out double maxZFt, out string levelName)
            => TryResolveLevelBand(doc, levelId, out minZFt, out maxZFt, out levelName, out _);

        private static bool TryResolveLevelBand(Document doc, ElementId levelId,
            out double minZFt, out double maxZFt, out string levelName, out string bandTopName)
        {
            minZFt = double.NegativeInfinity; maxZFt = double.PositiveInfinity;
            levelName = ""; bandTopName = "";
            // The outs are set to the unbounded defaults before this check, so callers get defined
            // values on every false return.
            if (doc == null || levelId == null || levelId == ElementId.InvalidElementId) return false;
            // Must BE a Level.
            var level = doc.GetElement(levelId) as Level;
            if (level == null) return false;

            levelName = level.Name ?? "";
            minZFt = level.ProjectElevation;
            // Every comparison below adds a tolerance to this value: 1e-6 ft so that levels at the
            // same elevation never count as above, and 6.0 ft as the minimum band height in passes
            // 2 and 3.
            double minBand = minZFt; // band top must be STRICTLY above the level

            try
            {
                // Every level strictly above this one, lowest first (OrderBy is
                // stable — exact elevation ties keep collector order)
                var above = new FilteredElementCollector(doc).OfClass(typeof(Level))
                    .Cast<Level>().Where(l => l.ProjectElevation > minBand + 1e-6)
                    .OrderBy(l => l.ProjectElevation).ToList();

                // Revit's own answer first: the level's "Story Above" link, when it
                // points to a level higher up.
                Level neighbor = null;
                try
                {
                    // "Story Above" is read first and needs no 6' minimum, so a linked level only
                    // slightly higher still ends the band.
                    ElementId linkId = level.get_Parameter(BuiltInParameter.LEVEL_UP_TO_LEVEL)?.AsElementId();
                    if (linkId != null && linkId != ElementId.InvalidElementId
                        && doc.GetElement(linkId) is Level linked
                        && linked.ProjectElevation > minBand + 1e-6)
                        neighbor = linked;
                }
                catch { }

                // Pass 2 — the nearest level at least 6' up in the same name series.
                if (neighbor == null)
                {
                    string prefix = LevelSeriesPrefix(level.Name);
                    // With a null prefix (a name with no trailing number) pass 2 is skipped and
                    // pass 3 decides.
                    if (prefix != null)
                        neighbor = above.FirstOrDefault(l => l.ProjectElevation >= minBand + 6.0
                            && LevelSeriesPrefix(l.Name) == prefix);
                }

                // Pass 3 — elevation-next: an IsBuildingStory level at least 6' up, else any
                // level at least 6' up.
                if (neighbor == null)
                    neighbor = above.FirstOrDefault(l => IsBuildingStory(l) && l.ProjectElevation >= minBand + 6.0)
                        ?? above.FirstOrDefault(l => l.ProjectElevation >= minBand + 6.0);

                // With no neighbour, maxZFt stays +Infinity. SleevesLoad turns that into a null
                // bandTopFt.
                if (neighbor != null)
                {
                    maxZFt = neighbor.ProjectElevation;
                    bandTopName = neighbor.Name ?? "";
                }
                else
                {
                    bandTopName = "top (unbounded)";
                }
            }
            catch { }
            // Returns true once the id resolves to a Level, even if the band search threw. In that
            // case maxZFt may still be +Infinity and bandTopName empty.
            return true;
        }

        /// <summary>
        /// The SERIES prefix of a level name — the run of word-tokens before the
        /// trailing number ("Level 2"→"level", "L1"→"l", "B3"→"b", "Q4"→"q").
        /// Number-less names have no series.
        /// </summary>
        private static string LevelSeriesPrefix(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string s = name.Trim();
            int end = s.Length;
            while (end > 0 && char.IsDigit(s[end - 1])) end--;
            // end == s.Length means there was no trailing number ("Roof"); end == 0 means the name
            // was all digits ("12"). Neither has a series, so both return null.
            if (end == s.Length || end == 0) return null;
            // TrimEnd drops the space in "Level 2", and lower-casing makes "LEVEL 3" and "Level 2"
            // fall in the same series.
            return s.Substring(0, end).TrimEnd().ToLowerInvariant();
        }

        #endregion Operator tab helpers
    }
}
