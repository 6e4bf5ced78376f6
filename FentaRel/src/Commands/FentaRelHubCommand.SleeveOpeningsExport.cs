/*
 * Finds or makes a floor plan for labelling sleeves on one level, sets its category visibility and
 * wall and grid greying, and writes every sleeve in the model to a CSV opening list chosen through
 * a save dialog. ResolveSleevePlanView uses MakeUniqueViewName to name any view it duplicates or
 * creates. Creating or renaming a view changes the document, so it needs an open transaction;
 * without one each attempt throws, the exception is swallowed, and the method returns null. The
 * export reads each sleeve's parameters and comments, maps its point to shared coordinates when
 * possible, and returns a JObject whose "ok" flag reports the result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>Pick a floor plan for printing sleeve labels on a level — prefers one named with "sleeve", else
        /// duplicates the level's first floor plan with detailing, else creates a new floor plan (null if all fail).</summary>
        private static ViewPlan ResolveSleevePlanView(Document doc, Level level)
        {
            // Keeps only non-template floor plans whose generating level is this level.
            var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => v != null && !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel?.Id == level.Id)
                .ToList();
            // Matches "sleeve" anywhere in the name, ignoring case; a null name counts as empty,
            // and the first match wins.
            var named = plans.FirstOrDefault(v => (v.Name ?? "").IndexOf("sleeve", StringComparison.OrdinalIgnoreCase) >= 0);
            if (named != null) return named;

            var source = plans.FirstOrDefault();
            if (source != null)
            {
                try
                {
                    // WithDetailing copies the source view's view-specific annotations into the
                    // duplicate as well.
                    ElementId dupId = source.Duplicate(ViewDuplicateOption.WithDetailing);
                    if (dupId != ElementId.InvalidElementId)
                    {
                        var dup = doc.GetElement(dupId) as ViewPlan;
                        if (dup != null)
                        {
                            // A failed rename is ignored, so the duplicate keeps the default name
                            // it was given and is still returned.
                            try { dup.Name = MakeUniqueViewName(doc, "Level " + level.Name + " — Sleeves"); } catch { }
                            return dup;
                        }
                    }
                }
                catch { }
            }

            // Reached when the level has no floor plan or duplication failed; the first floor-plan
            // view family type is used to make a new view.
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
            if (vft != null)
            {
                try
                {
                    var created = ViewPlan.Create(doc, vft.Id, level.Id);
                    if (created != null)
                    {
                        try { created.Name = MakeUniqueViewName(doc, "Level " + level.Name + " — Sleeves"); } catch { }
                        return created;
                    }
                }
                catch { }
            }
            // Null only when no floor-plan view type exists or both view creation attempts threw.
            return null;
        }

        /// <summary>Hide every model/annotation category not relevant to sleeves, then grey out walls and grids.</summary>
        private static void ConfigureSleeveViewGraphics(Document doc, View view)
        {
            // Sets projection and cut line colour to the given grey and turns on halftone for one
            // category; any failure leaves that category unchanged.
            void Lighten(BuiltInCategory bic, byte red, byte green, byte blue)
            {
                try
                {
                    var ogs = new OverrideGraphicSettings();
                    var color = new Color(red, green, blue);
                    ogs.SetProjectionLineColor(color);
                    ogs.SetCutLineColor(color);
                    ogs.SetHalftone(true);
                    view.SetCategoryOverrides(new ElementId(bic), ogs);
                }
                catch { }
            }

            if (doc == null || view == null) return;

            // Built-in category ids that stay visible.
            var keep = new HashSet<long>
            {
                -2000151L, -2008055L, -2005013L, -2008056L, -2000011L, -2000220L, -2006040L, -2000260L, -2000300L,
                -2008193L, -2008208L, -2008212L, -2008044L, -2008000L, -2008132L, -2008130L, -2008049L, -2008010L,
                -2008128L, -2008126L, -2001352L
            };
            // Walks the document's top-level categories; subcategories are not visited.
            foreach (Category cat in doc.Settings.Categories)
            {
                try
                {
                    if (cat == null) continue;
                    // Categories that are neither model nor annotation are left as they are.
                    if (cat.CategoryType != CategoryType.Model && cat.CategoryType != CategoryType.Annotation) continue;
                    if (!view.CanCategoryBeHidden(cat.Id)) continue;
                    // Hides every listed category not in the keep set and also unhides those in
                    // it, so an earlier hide on a kept category is undone.
                    view.SetCategoryHidden(cat.Id, !keep.Contains(cat.Id.Value));
                }
                catch { }
            }
            // Runs after visibility is set, replacing any existing override for walls and grids in
            // this view.
            Lighten(BuiltInCategory.OST_Walls, 176, 176, 176);
            Lighten(BuiltInCategory.OST_Grids, 190, 190, 190);
        }

        /// <summary>
        /// Returns baseName if no view of any kind uses it, ignoring case; otherwise the first free
        /// "(2)" to "(99)" suffix, e.g. "Level 1 — Sleeves (3)" when the plain and "(2)" names are
        /// taken.
        /// </summary>
        private static string MakeUniqueViewName(Document doc, string baseName)
        {
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name ?? ""),
                StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName)) return baseName;
            for (int n = 2; n < 100; n++)
            {
                string candidate = $"{baseName} ({n})";
                if (!existing.Contains(candidate)) return candidate;
            }
            // Reached only when all 98 numbered names are in use; appends the time of day instead.
            return baseName + " " + DateTime.Now.ToString("HHmmss");
        }

        // ═══ SLEEVES TAB → EXPORT SCHEDULE (.csv) ═══════════════════════════════════════════
        /// <summary>Export every FentaRel sleeve in the model to a .csv opening list — one row per
        /// opening: id, kind, level, shape, size, position (shared or internal coords),
        /// plus FentaRel metadata (system rating, host construction, penetrating element). Round vs rect is
        /// read from the sleeve's own shape fields (the type-name substring is unreliable across libraries
        /// — a rect block like "Rectangular Sleeve Block w/ Flange" can carry a "Round" width param).</summary>
        private static JObject SleevesExportOpeningsCsv(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // Collects family instances and direct shapes, then keeps those ElementHelper.IsSleeve
            // accepts.
            var sleeves = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticlassFilter(new List<Type> { typeof(FamilyInstance), typeof(DirectShape) }))
                .Where(e => ElementHelper.IsSleeve(e)).ToList();
            if (sleeves.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No FentaRel sleeves in this project yet — place sleeves first, then export." };

            Transform inverse = null;
            // If the project location or its transform cannot be read, inverse stays null and
            // points are written untransformed; coordsMode records which frame every row uses.
            try { inverse = doc.ActiveProjectLocation.GetTotalTransform().Inverse; } catch { }
            string coordsMode = inverse != null ? "shared" : "internal";

            // Ascending elevation order is required by LevelBelow, which stops at the first level
            // above the point.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            // Returns the highest level at or below z plus 0.5 ft. With levels at 0 and 12, z =
            // 11.6 gives the level at 12 and a height above level of -0.4. A point below every
            // level gets the lowest level; null only when there are no levels.
            Level LevelBelow(double z)
            {
                Level bestLevel = null;
                foreach (var lv in levels)
                {
                    if (lv.Elevation <= z + 0.5) bestLevel = lv; else break;
                }
                return bestLevel ?? levels.FirstOrDefault();
            }

            // Converts a double parameter from feet to inches, e.g. 0.5 ft gives 6.0; a missing,
            // non-numeric or unreadable parameter gives 0.
            double ParamIn(Element e, string name)
            {
                try
                {
                    var p = FFParamCompat.GetFF(e, name);
                    if (p != null && p.StorageType == StorageType.Double) return p.AsDouble() * 12.0; // feet → inches
                }
                catch { }
                return 0.0;
            }
            string ParamStr(Element e, string name)
            {
                try { return FFParamCompat.GetFF(e, name)?.AsString() ?? ""; } catch { return ""; }
            }
            // Quotes a field holding a comma, quote or line break and doubles inner quotes, so 12"
            // x 8" becomes "12"" x 8""".
            string Csv(string s)
            {
                s = s ?? "";
                return (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
            }

            var sb = new StringBuilder();
            // Seventeen columns; the appends below must stay in this order.
            sb.AppendLine("Id,Kind,Level,Shape,Size,Width_in,Height_in,Diameter_in,Depth_in,System_Rating,Host_Construction,Penetrating,X_ft,Y_ft,Z_ft,Elev_Above_Level_ft,Coords");
            var svc = new SleeveService(doc);
            int rows = 0;
            foreach (var s in sleeves)
            {
                try
                {
                    string comments = "";
                    try { comments = s.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? ""; } catch { }
                    // Floor kind comes from a "|Kind:floor" marker in the instance comments.
                    bool floor = comments.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool footing = FootingSleevePolicy.IsFootingComments(comments);
                    XYZ pt = ElementHelper.GetSleevePoint(s);
                    // Sleeves with no readable point are skipped and not counted.
                    if (pt == null) continue;
                    XYZ outPt = inverse != null ? inverse.OfPoint(pt) : pt; // active-doc → shared (project) coords
                    // Level lookup and height above level use the untransformed point pt, not
                    // outPt.
                    var lvl = LevelBelow(pt.Z);
                    double zAbove = lvl != null ? (pt.Z - lvl.Elevation) : 0.0;
                    // Sizes of 0.01 in or less count as absent, so the FF_ parameter is tried
                    // first and the second name only as a fallback.
                    double dia = ParamIn(s, "FF_SleeveDiameter"); if (dia <= 0.01) dia = ParamIn(s, "Sleeve Diameter");
                    double wid = ParamIn(s, "FF_SleeveWidth");    if (wid <= 0.01) wid = ParamIn(s, "Sleeve Width");
                    double hgt = ParamIn(s, "FF_SleeveHeight");   if (hgt <= 0.01) hgt = ParamIn(s, "Sleeve Height");
                    double dep = ParamIn(s, "FF_SleeveLength");   if (dep <= 0.01) dep = ParamIn(s, "Sleeve Length");
                    bool round = svc.IsRoundSleeveElement(s);
                    // Trust the size fields over the name: a width without a diameter means rect.
                    if (round && dia <= 0.01 && wid > 0.01) round = false;
                    // The reverse case: no width or height but a diameter means round, e.g. dia 4
                    // gives Round with size Ø4".
                    if (!round && wid <= 0.01 && hgt <= 0.01 && dia > 0.01) round = true;
                    // Size text is empty when the dimensions for the chosen shape are all absent.
                    string size = round
                        ? (dia > 0.01 ? $"Ø{Math.Round(dia, 2)}\"" : "")
                        : ((wid > 0.01 || hgt > 0.01) ? $"{Math.Round(wid, 2)}\" x {Math.Round(hgt, 2)}\"" : "");
                    string rating = ParamStr(s, "FF_SystemRating");
                    // With no system rating, the instance Mark is used instead.
                    if (string.IsNullOrEmpty(rating)) { try { rating = s.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? ""; } catch { } }
                    string penetrating = "";
                    try
                    {
                        // The parent's unique id is parsed from the comments; the Penetrating
                        // column holds that element's category name, empty if it is not found.
                        var hostUid = SleeveService.ParseSleeveParentUid(comments);
                        if (!string.IsNullOrEmpty(hostUid)) penetrating = doc.GetElement(hostUid)?.Category?.Name ?? "";
                    }
                    catch { }

                    // Kind checks footing before floor before wall. Round rows leave width and
                    // height blank, rect rows leave diameter blank, and invariant culture keeps a
                    // dot as the decimal separator in every locale.
                    sb.Append(Csv(s.Id.ToString())).Append(',')
                      .Append(footing ? "Footing" : (floor ? "Floor" : "Wall")).Append(',')
                      .Append(Csv(lvl?.Name ?? "")).Append(',')
                      .Append(round ? "Round" : "Rect").Append(',')
                      .Append(Csv(size)).Append(',')
                      .Append(round ? "" : Math.Round(wid, 2).ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(round ? "" : Math.Round(hgt, 2).ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(round ? Math.Round(dia, 2).ToString(CultureInfo.InvariantCulture) : "").Append(',')
                      .Append(Math.Round(dep, 2).ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(Csv(rating)).Append(',')
                      .Append(Csv(ParamStr(s, "FF_WallMaterial"))).Append(',') // host / slab / base category
                      .Append(Csv(penetrating)).Append(',')
                      .Append(Math.Round(outPt.X, 3).ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(Math.Round(outPt.Y, 3).ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(Math.Round(outPt.Z, 3).ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(Math.Round(zAbove, 3).ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append(coordsMode).AppendLine();
                    // Counts only rows actually written, so sleeves that threw partway are
                    // excluded.
                    rows++;
                }
                catch { /* skip unreadable sleeves, keep the rest */ }
            }
            if (rows == 0) return new JObject { ["ok"] = false, ["error"] = "Found sleeves but none produced a usable row." };

            // Splits the title on characters invalid in file names and joins with underscores,
            // e.g. "A:B" becomes "A_B".
            string stem = string.Join("_", (doc.Title ?? "project").Split(Path.GetInvalidFileNameChars()));
            using (var dlg = new System.Windows.Forms.SaveFileDialog())
            {
                dlg.Title = "Export openings list";
                dlg.Filter = "CSV (*.csv)|*.csv";
                dlg.FileName = $"{stem}_Openings_{DateTime.Now:yyyy-MM-dd}.csv";
                // Cancelling writes nothing and still reports ok, with a cancelled flag.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return new JObject { ["ok"] = true, ["cancelled"] = true };
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true)); // BOM → opens cleanly in Excel
                // The result reports the row count, file path and coordinate frame used.
                return new JObject { ["ok"] = true, ["count"] = rows, ["path"] = dlg.FileName, ["coords"] = coordsMode };
            }
        }
    }
}
