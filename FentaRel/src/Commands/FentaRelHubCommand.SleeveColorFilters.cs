/*
 * Colours elements in the active Revit view and reports each outcome as a JSON status object.
 * Sleeve colouring gathers sleeves, derives system prefixes or wall materials, then creates or
 * reuses name-keyed ParameterFilterElements inside one transaction, clears earlier sleeve filters
 * from the view and applies solid-fill overrides. Fabrication parts are listed by ServiceId, with
 * stored and derived colours. A posted service-to-hex map is handed to ServiceColorApplier in a
 * transaction, and the map is saved only when at least one filter was applied.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Microsoft.Web.WebView2.Wpf;
using FentaRel.Helpers;
using FentaRel.UI;
using FentaRel.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Builds or refreshes the "FentaRel Sleeve" view filters in the active view and applies
        /// their colour overrides. The payload key "colorBy" picks the mode; "material" means
        /// colour by wall material, and any other value, or no value, means colour by system. The
        /// result is a JSON status object, and errors are returned as { ok = false } rather than
        /// thrown, except for transaction and override failures.
        /// </summary>
        private static JObject SleevesSetupColorFilters(UIDocument uidoc, Document doc, JObject p)
        {
            // These guards run before any transaction starts, so a missing document or an
            // unsuitable view returns a JSON error and leaves the model untouched.
            if (uidoc == null || doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            View view = uidoc.ActiveView;
            if (view == null || view.IsTemplate) return new JObject { ["ok"] = false, ["error"] = "Open a non-template view." };
            // AddFilter and SetFilterOverrides are used later, so a view that refuses overrides is
            // turned away here rather than partway through the transaction.
            if (!view.AreGraphicsOverridesAllowed())
                return new JObject { ["ok"] = false, ["error"] = "Active view doesn't allow graphic overrides (probably a schedule or a sheet). Switch to a plan / 3D / section view first." };

            // Trimming and lower-casing accept " Material " or "MATERIAL". A null payload or a
            // missing key falls back to "system", so only the exact word "material" selects
            // material mode, and "wall" means system mode.
            string colorBy = ((string)p?["colorBy"] ?? "system").Trim().ToLowerInvariant();
            bool byMaterial = colorBy == "material";

            // ── Sleeves in the project and the distinct systems they carry ──
            var sleevesCol = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticlassFilter(new List<Type> { typeof(FamilyInstance), typeof(DirectShape) }));
            // The class filter narrows the collection to family instances and direct shapes, and
            // IsSleeve makes the final choice. With no sleeves the method returns before the
            // transaction, so nothing is created.
            var allSleeves = sleevesCol.Where(e => FentaRel.Helpers.ElementHelper.IsSleeve(e)).ToList();
            if (allSleeves.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No sleeves found in project. Place some first, then run this." };

            // Collect distinct mark prefixes from sleeves' FF_SystemRating + Mark
            var systems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each sleeve's rating is read from FF_SystemRating, or from Mark when that is empty.
            // The prefix is the text before the first '|', so "HVAC | FSD" gives "HVAC", and a
            // rating without '|' is used whole. The set ignores case, so "hvac" and "HVAC" form
            // one system. A sleeve that throws is skipped.
            foreach (var s in allSleeves)
            {
                try
                {
                    string rating = FFParamCompat.GetFF(s, "FF_SystemRating")?.AsString();
                    if (string.IsNullOrEmpty(rating))
                        rating = s.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
                    if (string.IsNullOrEmpty(rating)) continue;
                    // "System | rating" → prefix = "System"
                    string prefix = rating.Split('|')[0].Trim();
                    if (!string.IsNullOrEmpty(prefix)) systems.Add(prefix);
                }
                catch { }
            }

            // Preferred per-material colors, keyed by wall material name.
            var materialPalette = new Dictionary<string, (byte R, byte G, byte B)>(StringComparer.OrdinalIgnoreCase)
            {
                // Lookups ignore case. A material missing from this table gets a colour from
                // HashToHueRgb in the material loop below.
                ["Concrete"]    = (0x91, 0x96, 0xA5),
                ["CMU"]         = (0xCD, 0x7D, 0x3C),
                ["Gypsum"]      = (0x50, 0xAA, 0xDC),
                ["Metal Stud"]  = (0xA0, 0x5F, 0xD2),
                ["Wood"]        = (0x78, 0xAF, 0x4B),
                ["Other"]       = (0x78, 0x7D, 0x82),
            };

            // ── Special rules that always apply regardless of System ──
            // The filter applies if the rating contains the substring, colored with this rgb.
            var specialColors = new (string Name, string Match, byte R, byte G, byte B)[]
            {
                ("FSD (Fire/Smoke Damper)", "| FSD", 0xDC, 0x1E, 0x1E),
                ("FSR (Fire+Smoke Wall)",    "| FSR", 0xE6, 0x3C, 0x3C),
                ("FD (Fire Damper)",         "| FD",  0xF0, 0x6E, 0x1E),
                ("FR (Fire-Rated Wall)",     "| FR",  0xFA, 0xA0, 0x32),
                ("SD (Smoke Damper)",        "| SD",  0xF0, 0xC8, 0x32),
                ("SR (Smoke Wall)",          "| SR",  0xE6, 0xDC, 0x5A),
            };

            // Categories the sleeve color filters apply to.
            var categories = new List<ElementId>
            {
                new ElementId(BuiltInCategory.OST_GenericModel),
                new ElementId(BuiltInCategory.OST_PipeAccessory),
            };
            // Filters fall back to a rule on Mark when the FF_SystemRating shared parameter cannot
            // be resolved.
            var markParam = new ElementId(BuiltInParameter.ALL_MODEL_MARK);
            // Resolve our FF_SystemRating shared parameter by GUID.
            ElementId ratingParamId = ElementId.InvalidElementId;
            // These counters feed the result: created counts new filter elements, updated counts
            // reused ones, and applied counts the overrides set in the view.
            int created = 0, updated = 0, applied = 0;
            int materialsStamped = 0;
            // This set is filled only in material mode, and its trimmed values become both filter
            // names and exact-match rule values.
            var materialsFound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // All edits share this transaction. Any exception thrown inside leaves it uncommitted,
            // so disposal rolls the whole run back.
            using (Transaction tx = new Transaction(doc, "FentaRel — Setup Sleeve Color Filters"))
            {
                if (tx.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start the sleeve color update.");
                // Binding is attempted before the parameter lookups so that the shared parameters
                // can exist when the filters are built. Failures here are ignored.
                try { new SpoolParameterService(doc.Application, doc).EnsureSpoolParametersBound(); } catch { }

                try
                {
                    // The lookup tries the GUID first and then either known name. The try inside
                    // the lambda stops one unreadable element from aborting the search, and if
                    // nothing matches, ratingParamId stays invalid.
                    var allSpb = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().ToList();
                    var ratingGuid = new Guid("9c2b1a01-4a8e-4c11-9a6c-fa2e0011aa22");
                    var exact = allSpb.FirstOrDefault(e => { try { return e.GuidValue == ratingGuid; } catch { return false; } });
                    if (exact == null)
                        exact = allSpb.FirstOrDefault(e => string.Equals(e.Name, "FF_SystemRating", StringComparison.OrdinalIgnoreCase) ||
                                                           string.Equals(e.Name, "FentaRel_SystemRating", StringComparison.OrdinalIgnoreCase));
                    if (exact != null) ratingParamId = exact.Id;
                }
                catch { }

                // Mirror Mark → FF_SystemRating where the rating is still empty, and for material mode ensure each
                // sleeve has FF_WallMaterial before we filter on material.
                foreach (var s in allSleeves)
                {
                    // Mark is copied into FF_SystemRating only when that parameter exists, is
                    // writable and is empty. Existing ratings are never overwritten, and sleeves
                    // with an empty Mark are skipped.
                    try
                    {
                        var ff = FFParamCompat.GetFF(s, "FF_SystemRating");
                        string mark = s.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "";
                        if (string.IsNullOrEmpty(mark)) continue;
                        if (ff != null && !ff.IsReadOnly && string.IsNullOrEmpty(ff.AsString()))
                            ff.Set(mark);
                    }
                    catch { }
                }

                if (byMaterial)
                {
                    // The stamped count is reported as materialsStamped. The values are read
                    // afterwards, so newly stamped materials also receive filters.
                    try { materialsStamped = new SleeveService(doc).StampMissingWallMaterials(); }
                    catch { }
                    foreach (var s in allSleeves)
                    {
                        try
                        {
                            // Blank and whitespace-only materials are ignored, and the rest are
                            // trimmed before being added.
                            string mat = FFParamCompat.GetFF(s, "FF_WallMaterial")?.AsString() ?? "";
                            if (!string.IsNullOrWhiteSpace(mat))
                                materialsFound.Add(mat.Trim());
                        }
                        catch { }
                    }
                }

                // Existing sleeve filters are indexed by name, ignoring case, so a rerun reuses
                // them instead of creating duplicates.
                var existingFilters = new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterFilterElement))
                    .Cast<ParameterFilterElement>()
                    .Where(f => (f.Name ?? "").StartsWith("FentaRel Sleeve", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);

                // Resolve the FF_WallMaterial shared parameter for material mode.
                ElementId matParamId = ElementId.InvalidElementId;
                if (byMaterial)
                {
                    try
                    {
                        var matSpb = new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().ToList();
                        // This uses the same GUID-then-name lookup as the rating parameter. If
                        // neither is found, matParamId stays invalid and EnsureMaterialFilter
                        // throws.
                        var matGuid = new Guid("9c2b1a01-4a8e-4c11-9a6c-fa2e0011aa16");
                        var matExact = matSpb.FirstOrDefault(e => { try { return e.GuidValue == matGuid; } catch { return false; } });
                        if (matExact == null)
                            matExact = matSpb.FirstOrDefault(e => string.Equals(e.Name, "FF_WallMaterial", StringComparison.OrdinalIgnoreCase) ||
                                                                  string.Equals(e.Name, "FentaRel_WallMaterial", StringComparison.OrdinalIgnoreCase));
                        if (matExact != null) matParamId = matExact.Id;
                    }
                    catch { }
                }

                // Fill-pattern element for the solid surface fill (Revit's "Solid fill")
                ElementId solidFillId = ElementId.InvalidElementId;
                try
                {
                    // Solid fill patterns with a drafting target are preferred, and any solid
                    // pattern is the fallback. With none, overrides still set colours but no
                    // pattern id.
                    var fills = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                        .Where(f => { try { return f.GetFillPattern().IsSolidFill; } catch { return false; } }).ToList();
                    var solid = fills.FirstOrDefault(f => { try { return f.GetFillPattern().Target == FillPatternTarget.Drafting; } catch { return false; } })
                              ?? fills.FirstOrDefault();
                    if (solid != null) solidFillId = solid.Id;
                }
                catch { }

                // Helper: create-or-update a ParameterFilterElement
                ParameterFilterElement EnsureFilterCore(string name, ElementParameterFilter epf)
                {
                    // The name is first passed through ForLabel, so validation, dictionary lookup
                    // and creation all use the transformed name.
                    name = SleeveColorFilterNames.ForLabel(name);
                    if (!NamingUtils.IsValidName(name))
                        throw new InvalidOperationException($"Revit rejected the generated sleeve filter name: {name}");
                    ParameterFilterElement pfe;
                    // A reused filter gets its rule and categories reset, so a change of rating
                    // parameter or category list takes effect on rerun.
                    if (existingFilters.TryGetValue(name, out pfe))
                    {
                        pfe.SetElementFilter(epf);
                        pfe.SetCategories(categories);
                        updated++;
                        return pfe;
                    }
                    pfe = ParameterFilterElement.Create(doc, name, categories, epf);
                    // Recording the new filter means a second request for the same name in this
                    // run updates it instead of calling Create again.
                    existingFilters[name] = pfe;
                    created++;
                    return pfe;
                }

                ParameterFilterElement EnsureFilter(string name, string markContains)
                {
                    // This is a contains rule, so a sleeve matches when its rating, or its Mark in
                    // fallback, holds the text anywhere. For example, "HVAC" matches "HVAC | FD".
                    var rule = ParameterFilterRuleFactory.CreateContainsRule(ratingParamId != ElementId.InvalidElementId ? ratingParamId : markParam, markContains);
                    return EnsureFilterCore(name, new ElementParameterFilter(rule));
                }

                // Exact match on the sleeve's wall material.
                ParameterFilterElement EnsureMaterialFilter(string name, string materialEquals)
                {
                    // Throwing here, inside the transaction, abandons the whole run instead of
                    // leaving the material filters half built.
                    if (matParamId == ElementId.InvalidElementId)
                        throw new InvalidOperationException("The sleeve wall-material parameter is unavailable. Check that the project allows FentaRel shared parameters, then try again.");
                    // This is an equals rule on FF_WallMaterial, so the stored value must equal
                    // the trimmed material text collected above.
                    var rule = ParameterFilterRuleFactory.CreateEqualsRule(matParamId, materialEquals);
                    return EnsureFilterCore(name, new ElementParameterFilter(rule));
                }

                // The same colour goes to projection lines (weight 5), cut lines, and surface and
                // cut foreground patterns, with surface transparency 0. A null filter is a no-op.
                void ApplyToView(ParameterFilterElement filter, byte r, byte g, byte b)
                {
                    if (filter == null) return;
                    try
                    {
                        var settings = new OverrideGraphicSettings();
                        var c = new Color(r, g, b);
                        settings.SetProjectionLineColor(c);
                        settings.SetProjectionLineWeight(5);
                        // Surface + cut fill patterns (the shaded overlay on the sleeve faces) — solid fill
                        settings.SetSurfaceForegroundPatternVisible(true);
                        settings.SetSurfaceForegroundPatternColor(c);
                        settings.SetCutLineColor(c);
                        settings.SetCutForegroundPatternVisible(true);
                        settings.SetCutForegroundPatternColor(c);
                        if (solidFillId != ElementId.InvalidElementId)
                        {
                            settings.SetSurfaceForegroundPatternId(solidFillId);
                            settings.SetCutForegroundPatternId(solidFillId);
                        }
                        settings.SetSurfaceTransparency(0);

                        // AddFilter is called only when the filter is absent from the view, and
                        // the overrides are then set either way.
                        if (!view.GetFilters().Contains(filter.Id))
                            view.AddFilter(filter.Id);
                        view.SetFilterOverrides(filter.Id, settings);
                        applied++;
                    }
                    catch (Exception ex)
                    {
                        // Wrapping and rethrowing ends the transaction uncommitted, so a failed
                        // override undoes the filters created in this run.
                        throw new InvalidOperationException($"Could not apply sleeve colors in this view: {ex.Message}", ex);
                    }
                }

                // Any FentaRel sleeve color filters already applied in the view are replaced with this run's mode.
                try
                {
                    // The list is copied before the loop because RemoveFilter changes the view's
                    // filter collection. Any view filter whose name starts with "FentaRel Sleeve"
                    // is removed, so switching modes leaves no stale colours behind.
                    foreach (var fid in view.GetFilters().ToList())
                    {
                        // Ids that do not resolve to a ParameterFilterElement are left in place.
                        var pfe = doc.GetElement(fid) as ParameterFilterElement;
                        if (pfe == null) continue;
                        if ((pfe.Name ?? "").StartsWith("FentaRel Sleeve", StringComparison.OrdinalIgnoreCase))
                            view.RemoveFilter(fid);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while clearing old filters aborts the run, so new overrides are
                    // never stacked on stale ones.
                    throw new InvalidOperationException($"Could not replace this view's sleeve color filters: {ex.Message}", ex);
                }

                if (byMaterial)
                {
                    // Materials are processed in alphabetical order. For example, "Concrete" takes
                    // its palette colour, while a name not in the palette, such as "Brick", gets a
                    // colour from HashToHueRgb.
                    foreach (var mat in materialsFound.OrderBy(m => m))
                    {
                        var filter = EnsureMaterialFilter($"FentaRel Sleeve Mat — {mat}", mat);
                        byte mr, mg, mb;
                        if (materialPalette.TryGetValue(mat, out var mc)) { mr = mc.R; mg = mc.G; mb = mc.B; }
                        else { var rgb = HashToHueRgb(mat); mr = rgb.R; mg = rgb.G; mb = rgb.B; }
                        ApplyToView(filter, mr, mg, mb);
                    }
                }
                else
                {
                    // Systems are processed alphabetically, and each system's colour comes from
                    // HashToHueRgb applied to its prefix.
                    foreach (var sys in systems.OrderBy(s => s))
                    {
                        var filter = EnsureFilter($"FentaRel Sleeve — {sys}", sys);
                        var rgb = HashToHueRgb(sys);
                        ApplyToView(filter, rgb.R, rgb.G, rgb.B);
                    }
                }

                // Special-case filters (apply to all sleeves regardless of system)
                foreach (var sp in specialColors)
                {
                    // The six special filters are built in both modes and added after the system
                    // or material filters. Each matches ratings containing text such as "| FSD".
                    var filter = EnsureFilter($"FentaRel Sleeve — {sp.Name}", sp.Match);
                    ApplyToView(filter, sp.R, sp.G, sp.B);
                }

                // A failed commit throws instead of returning JSON, so the caller sees an
                // exception for this case.
                if (tx.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit did not commit the sleeve color filters. Resolve any Revit warning and try again.");
            }

            // specialCount is the number of special rules defined, not the number of sleeves they
            // matched.
            return new JObject
            {
                ["ok"] = true,
                ["mode"] = byMaterial ? "material" : "system",
                ["systemCount"] = systems.Count,
                ["materialCount"] = materialsFound.Count,
                ["materialsStamped"] = materialsStamped,
                ["specialCount"] = specialColors.Length,
                ["filtersCreated"] = created,
                ["filtersUpdated"] = updated,
                ["overridesApplied"] = applied,
                ["view"] = view.Name
            };
        }

        // ───────── Project Setup: auto color by detected fabrication service (spools + insulation) ─────────

        /// <summary>List fabrication services found across the project (from Revit's own fab-part data),
        /// with their stored color (if any) and an auto-derived default.</summary>
        private static JObject ProjectSetupLoad(Document doc)
        {
            // A null document returns an error object, and any later exception is also turned into
            // { ok = false }.
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // Parts with ServiceId 0 or below are left out, and the rest are grouped by
                // ServiceId.
                var parts = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>()
                    .Where(part => part.ServiceId > 0).ToList();
                var groups = parts.GroupBy(part => part.ServiceId);
                var stored = ServiceColorStore.Load(doc);
                var arr = new JArray();
                // Sort by part count, largest service first.
                foreach (var g in groups.OrderByDescending(g => g.Count()))
                {
                    int id = g.Key;
                    // The name comes from the group's first part, falling back to "Service " plus
                    // the id when it is null.
                    string name = g.First().ServiceName ?? ("Service " + id);
                    // The colour is the stored value for this id converted to HTML form, or null
                    // when nothing is stored, so the UI can fall back to autoColor.
                    string color = (stored != null && stored.TryGetValue(id, out var c0)) ? System.Drawing.ColorTranslator.ToHtml(c0) : null;
                    arr.Add(new JObject
                    {
                        ["id"] = id,
                        ["name"] = name,
                        ["partCount"] = g.Count(),
                        ["color"] = color,
                        ["autoColor"] = AutoColorForService(id, name)
                    });
                }
                // Groups appear largest first. For example, a service with 120 parts is listed
                // before one with 40.
                return new JObject { ["ok"] = true, ["services"] = arr };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>Apply a per-service color map: view color filters + Revit material per part (so DWG/Navisworks
        /// export also carry the color by service). Payload: { colors: { "<serviceId>": "#RRGGBB" } }.</summary>
        private static JObject ProjectSetupApplyColors(Document doc, JObject payload)
        {
            // The view comes from doc.ActiveView, and templates and views that refuse overrides
            // are rejected before parsing.
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            View view = doc.ActiveView;
            if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed())
                return new JObject { ["ok"] = false, ["error"] = "The active view doesn't allow graphic overrides. Open a plan / 3D / section view (not a schedule, sheet, or view template) and try again." };

            // Keys must parse as integers and values must parse with FromHtml, and anything else
            // is skipped silently. For example, {"3":"#FF0000","x":"#00FF00"} yields a map with
            // only service 3.
            var map = new Dictionary<int, System.Drawing.Color>();
            try
            {
                var colors = payload?["colors"] as JObject;
                if (colors != null)
                    foreach (var prop in colors.Properties())
                    {
                        if (!int.TryParse(prop.Name, out int sid)) continue;
                        string hex = prop.Value?.ToString();
                        if (string.IsNullOrEmpty(hex)) continue;
                        try { map[sid] = System.Drawing.ColorTranslator.FromHtml(hex); } catch { }
                    }
            }
            catch { }
            // An empty map, whether from a missing, empty or wholly unparsable payload, returns an
            // error before any transaction.
            if (map.Count == 0) return new JObject { ["ok"] = false, ["error"] = "No colors to apply." };

            bool assignMaterials = true;
            // assignMaterials defaults to true, and a value that cannot be read as a bool also
            // falls back to true.
            try { if (payload?["assignMaterials"] != null) assignMaterials = payload["assignMaterials"].Value<bool>(); } catch { assignMaterials = true; }

            try
            {
                ServiceColorApplier.Result r;
                using (var tx = new Transaction(doc, "FentaRel: Color by fabrication service"))
                {
                    tx.Start();
                    // ServiceColorApplier performs all model edits inside this transaction and
                    // reports counts and errors in r.
                    r = ServiceColorApplier.Apply(doc, view, map, assignMaterials);
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the service colors.");
                }
                // The map is saved only after a successful commit and only when at least one
                // filter was applied, so a run with no effect keeps the previously stored colours.
                if (r.FiltersApplied > 0) ServiceColorStore.Save(doc, map);

                // The message starts with the filter count, then adds the material count when
                // materials were requested, the parts not fully coloured, and the applier's
                // errors.
                string msg = $"{r.FiltersApplied} service filters applied in {view.Name}.";
                if (assignMaterials) msg += $" {r.MaterialsCreated} new export materials.";
                if (r.PartsWithoutMaterial > 0) msg += $" {r.PartsWithoutMaterial} parts could not be fully colored for export.";
                if (r.Errors.Count > 0) msg += " " + string.Join(" ", r.Errors);

                // ok is true only when at least one filter was applied. Otherwise the same message
                // is also returned as the error text.
                return new JObject
                {
                    ["ok"] = r.FiltersApplied > 0,
                    ["filtersApplied"] = r.FiltersApplied,
                    ["materialsCreated"] = r.MaterialsCreated,
                    ["message"] = msg,
                    ["error"] = r.FiltersApplied == 0 ? msg : null
                };
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }
    }
}
