/*
 * Handlers on the hub command that turn a JSON payload into a Revit or settings action and answer
 * with a JObject carrying "ok" plus either results or an "error" string. Parts-mapper handlers
 * build PartMapping records from JSON or from the saved MappingConfig and hand them to
 * FabricationMapperService inside Revit transactions. The firestop handlers update SleeveSettings,
 * open the user catalog, or ask SleeveService for a schedule. The library handlers scan folders
 * for families, load one into the project, and keep the folder list in LibrarySettings. Most of
 * them catch exceptions and report the message instead of letting it escape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Converts the mappings sent in the payload. Each mapping runs in its own transaction, and
        /// all of them sit inside one transaction group, so a failing mapping is rolled back alone
        /// while the others stay committed.
        /// </summary>
        private static JObject PartsMapperConvert(Document doc, JObject payload)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // A missing or non-array "mappings" value becomes an empty array. OfType<JObject>
                // skips entries that are not objects, so a payload made only of such entries ends
                // at the "No mappings provided." check.
                var mappings = (payload?["mappings"] as JArray) ?? new JArray();
                var mapList = new List<PartMapping>();
                foreach (JObject m in mappings.OfType<JObject>())
                {
                    // Missing keys take defaults: strings become "", the service and item ids
                    // become 0, the workset id becomes -1, and the palette and button indexes stay
                    // null.
                    mapList.Add(new PartMapping
                    {
                        FamilyName = (string)m["family_name"] ?? "",
                        TypeName = (string)m["type_name"] ?? "",
                        ServiceId = (int?)m["service_id"] ?? 0,
                        ServiceName = (string)m["service_name"] ?? "",
                        ItemCustomId = (int?)m["item_custom_id"] ?? 0,
                        PaletteIndex = (int?)m["palette_index"],
                        ButtonIndex = (int?)m["button_index"],
                        ItemDescription = (string)m["item_description"] ?? "",
                        WorksetId = (int?)m["workset_id"] ?? -1,
                        WorksetName = (string)m["workset_name"] ?? "",
                        UseFullEngine = (bool?)m["use_full_engine"] ?? false,
                    });
                }
                if (mapList.Count == 0) return new JObject { ["ok"] = false, ["error"] = "No mappings provided." };

                var svc = new FabricationMapperService(doc);
                // When the document has no active view, the settings carry InvalidElementId.
                var settings = new PipelineSettings { ActiveViewId = doc.ActiveView?.Id ?? ElementId.InvalidElementId };

                FentaRelPane.ReportProgress(0, "Starting convert…", $"{mapList.Count} mapping(s)");

                var combined = new ConversionResult();
                // The group collects the per-mapping transactions so that Assimilate below can
                // merge them into one undo step under this name.
                using (var group = new TransactionGroup(doc, "Hub Parts Mapper — Convert"))
                {
                    group.Start();
                    int idx = 0;
                    foreach (var mapping in mapList)
                    {
                        idx++;
                        // Progress counts finished mappings. With 3 mappings it reports 33, 67 and
                        // 100. Math.Max guards the division, although the count is already known
                        // to be at least 1 here.
                        int pct = (int)Math.Round(idx * 100.0 / Math.Max(1, mapList.Count));
                        string fam = $"{mapping.FamilyName} / {mapping.TypeName}";
                        FentaRelPane.ReportProgress(pct, $"Converting {idx}/{mapList.Count}", fam);
                        // Pumps the Windows message queue so the progress pane can repaint during
                        // a long run. Any failure here is ignored.
                        try { System.Windows.Forms.Application.DoEvents(); } catch { }

                        using (var txn = new Transaction(doc, $"Parts Mapper {idx}/{mapList.Count}"))
                        {
                            txn.Start();
                            try
                            {
                                // The service gets a one-element list, so each result covers
                                // exactly one mapping and can be merged or failed on its own.
                                var single = svc.ConvertElements(new List<PartMapping> { mapping }, settings);
                                txn.Commit();
                                // Results are merged only after a successful commit, so
                                // rolled-back work never counts toward TotalConverted.
                                combined.MergeFrom(single);
                            }
                            catch (Exception ex)
                            {
                                // Rolls back only if the transaction is still open. The error is
                                // recorded against the mapping and the loop goes on to the next
                                // one.
                                if (txn.HasStarted() && !txn.HasEnded()) txn.RollBack();
                                combined.AddError(mapping, ex.Message);
                            }
                        }
                    }
                    // Merges every committed per-mapping transaction into the single group entry.
                    group.Assimilate();
                }

                FentaRelPane.ReportProgress(100, "Convert complete", $"{combined.TotalConverted} converted");

                // "ok" is true even when some mappings failed. Callers must read mappingsFailed
                // and the summary to see partial failure.
                return new JObject
                {
                    ["ok"] = true,
                    ["totalConverted"] = combined.TotalConverted,
                    ["mappingsRun"] = mapList.Count,
                    ["mappingsFailed"] = combined.MappingsWithErrors,
                    ["summary"] = combined.BuildSummary(),
                    ["logPath"] = combined.LogPath ?? "",
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Converts only the currently selected elements, using the mappings saved on disk rather
        /// than any payload. Elements are matched by family and type, and conversion is limited to
        /// the matched element ids.
        /// </summary>
        private static JObject PartsMapperConvertSelection(UIDocument uidoc)
        {
            if (uidoc?.Document == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };

            Document doc = uidoc.Document;
            ICollection<ElementId> selectedIds;
            // If reading the selection throws, the selection counts as empty, and the handler
            // returns the "select elements" error.
            try { selectedIds = uidoc.Selection.GetElementIds(); }
            catch { selectedIds = new List<ElementId>(); }

            if (selectedIds == null || selectedIds.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "Select MEP elements in Revit first." };

            MappingConfig cfg;
            // A config that fails to load becomes an empty config, so every selected element then
            // ends up in the unmapped set.
            try { cfg = MappingConfig.Load(MappingConfig.DefaultPath); }
            catch { cfg = new MappingConfig(); }

            // The key is "family|type" compared without regard to case, and the first saved
            // mapping for a key wins. For example, "Pipe|Std" and "PIPE|std" share one entry.
            var mappingByKey = new Dictionary<string, PartMapping>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in cfg.Mappings)
            {
                string key = m.FamilyName + "|" + m.TypeName;
                if (!mappingByKey.ContainsKey(key)) mappingByKey[key] = m;
            }

            var scopedIds = new HashSet<long>();
            // Holds each matched key once, so each mapping is run a single time however many
            // selected elements share it.
            var distinct = new Dictionary<string, PartMapping>();
            var unmapped = new HashSet<string>();
            int alreadyFabCount = 0;

            foreach (var id in selectedIds)
            {
                var el = doc.GetElement(id);
                if (el == null) continue;
                // Elements that are already fabrication parts are counted for the reply and are
                // not converted again.
                if (el is FabricationPart) { alreadyFabCount++; continue; }

                string fam = FabricationMapperService.GetFamilyNamePublic(el);
                string typ = FabricationMapperService.GetTypeNamePublic(el);
                string key = fam + "|" + typ;

                if (mappingByKey.TryGetValue(key, out var matched))
                {
                    if (!distinct.ContainsKey(key)) distinct[key] = matched;
                    // Stores the numeric id. The service receives this set so that only selected
                    // elements are converted, not every instance of the mapped type.
                    scopedIds.Add(Models.ElementIdCompat.IntegerValueCompat(el.Id));
                }
                else
                {
                    // Stores a readable "family / type" label. The set removes duplicates when
                    // many elements share one unmapped type.
                    unmapped.Add(fam + " / " + typ);
                }
            }

            // Nothing matched. The reply includes at most 10 unmapped labels so the user can see
            // which types still need mappings.
            if (distinct.Count == 0)
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "None of the selected elements have a saved mapping. Open Parts Mapper, set up mappings for these family/types first.",
                    ["unmappedTypes"] = new JArray(unmapped.Take(10)),
                    ["alreadyFabricated"] = alreadyFabCount,
                };

            var svc = new FabricationMapperService(doc);
            var settings = new PipelineSettings { ActiveViewId = doc.ActiveView?.Id ?? ElementId.InvalidElementId };

            // Unlike PartsMapperConvert, all mappings share one transaction here. Any exception
            // from the service rolls back the whole selection.
            using (var txn = new Transaction(doc, "Parts Mapper — Convert selection"))
            {
                txn.Start();
                try
                {
                    var res = svc.ConvertElements(distinct.Values.ToList(), settings, scopedIds);
                    txn.Commit();
                    // selectedCount covers every selected id, including missing, already
                    // fabricated and unmapped elements. unmappedTypes lists at most 10 labels,
                    // while unmappedTypeCount gives the full number.
                    return new JObject
                    {
                        ["ok"] = true,
                        ["selectedCount"] = selectedIds.Count,
                        ["scopedCount"] = scopedIds.Count,
                        ["totalConverted"] = res.TotalConverted,
                        ["mappingsRun"] = distinct.Count,
                        ["mappingsFailed"] = res.MappingsWithErrors,
                        ["unmappedTypes"] = new JArray(unmapped.Take(10)),
                        ["unmappedTypeCount"] = unmapped.Count,
                        ["alreadyFabricated"] = alreadyFabCount,
                        ["summary"] = res.BuildSummary(),
                        ["logPath"] = res.LogPath ?? "",
                    };
                }
                catch (Exception ex)
                {
                    if (txn.HasStarted() && !txn.HasEnded()) txn.RollBack();
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }
        }

        /// <summary>
        /// Finds elements with the given family and type (one of the two may be empty, but not
        /// both), then selects and shows the first match.
        /// </summary>
        private static JObject PartsMapperShowInRevit(UIDocument uidoc, JObject payload)
        {
            if (uidoc?.Document == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            string fam = (string)payload?["family_name"] ?? "";
            string typ = (string)payload?["type_name"] ?? "";
            if (string.IsNullOrEmpty(fam) && string.IsNullOrEmpty(typ))
                return new JObject { ["ok"] = false, ["error"] = "family_name or type_name required." };
            try
            {
                var svc = new FabricationMapperService(uidoc.Document);
                // Asks the service for at most 100 matches, so matched_count reflects what the
                // service returns under that limit.
                var found = svc.FindElementsByFamilyType(fam, typ, 100);
                if (found.Count == 0)
                    return new JObject { ["ok"] = false, ["error"] = $"No elements found for {fam} / {typ}." };
                var first = found[0];
                // Selecting and showing the element are guarded separately. If either fails, the
                // reply still reports success with the element id.
                try { uidoc.Selection.SetElementIds(new List<ElementId> { first }); } catch { }
                try { uidoc.ShowElements(first); } catch { }
                return new JObject { ["ok"] = true, ["element_id"] = Models.ElementIdCompat.IntegerValueCompat(first), ["matched_count"] = found.Count };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Replaces the saved mapping config with the payload's list. Earlier saved mappings are
        /// not kept. The same JSON defaults apply as in PartsMapperConvert, and
        /// PartsMapperConvertSelection later reads this file from the same default path.
        /// </summary>
        private static JObject PartsMapperSaveMappings(JObject payload)
        {
            try
            {
                var arr = (payload?["mappings"] as JArray) ?? new JArray();
                var cfg = new MappingConfig();
                foreach (JObject m in arr.OfType<JObject>())
                {
                    cfg.Mappings.Add(new PartMapping
                    {
                        FamilyName = (string)m["family_name"] ?? "",
                        TypeName = (string)m["type_name"] ?? "",
                        ServiceId = (int?)m["service_id"] ?? 0,
                        ServiceName = (string)m["service_name"] ?? "",
                        ItemCustomId = (int?)m["item_custom_id"] ?? 0,
                        PaletteIndex = (int?)m["palette_index"],
                        ButtonIndex = (int?)m["button_index"],
                        ItemDescription = (string)m["item_description"] ?? "",
                        WorksetId = (int?)m["workset_id"] ?? -1,
                        WorksetName = (string)m["workset_name"] ?? "",
                        UseFullEngine = (bool?)m["use_full_engine"] ?? false,
                    });
                }
                cfg.Save(MappingConfig.DefaultPath);
                return new JObject { ["ok"] = true, ["count"] = cfg.Mappings.Count };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ================= SLEEVES =================

        private static JObject SleevesFirestopLoadCatalog(JObject p)
        {
            // A blank path means "clear": the stored project catalog path is emptied and saved.
            // This load and save sit outside the try block.
            string path = (string)p?["path"] ?? "";
            if (string.IsNullOrWhiteSpace(path))
            {
                var s0 = SleeveSettings.Load(SleeveSettings.DefaultPath);
                s0.ProjectFirestopCatalogPath = "";
                s0.Save();
                return new JObject { ["ok"] = true, ["cleared"] = true };
            }
            // The file must exist before it is parsed. The path is stored only after the JSON is
            // shown to hold a products array.
            if (!System.IO.File.Exists(path))
                return new JObject { ["ok"] = false, ["error"] = "File not found: " + path };
            try
            {
                // Deserializes the whole file into FirestopCatalog. A null result or a missing
                // products list is rejected by the next check.
                var catalog = JsonConvert.DeserializeObject<FentaRel.Services.FirestopMatcher.FirestopCatalog>(System.IO.File.ReadAllText(path));
                if (catalog?.Products == null)
                    return new JObject { ["ok"] = false, ["error"] = "JSON does not contain a 'products' array." };
                var s1 = SleeveSettings.Load(SleeveSettings.DefaultPath);
                s1.ProjectFirestopCatalogPath = path;
                s1.Save();
                return new JObject
                {
                    ["ok"] = true,
                    ["productCount"] = catalog.Products.Count,
                    ["assemblyCount"] = catalog.Products.Count(pr => !string.IsNullOrEmpty(pr.UlAssembly)),
                };
            }
            catch (Exception ex)
            {
                // Every exception in this block is reported with the "JSON parse error" prefix,
                // including ones raised while saving settings.
                return new JObject { ["ok"] = false, ["error"] = "JSON parse error: " + ex.Message };
            }
        }

        private static JObject SleevesFirestopOpenCatalog()
        {
            try
            {
                // Makes sure the user catalog file exists, then opens it through the shell so the
                // system's default program for that file type handles it.
                FirestopMatcher.EnsureUserCatalog();
                Process.Start(new ProcessStartInfo { FileName = FirestopMatcher.UserCatalogPath, UseShellExecute = true });
                return new JObject { ["ok"] = true, ["path"] = FirestopMatcher.UserCatalogPath };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject SleevesFirestopCreateSchedule(Document doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // The service returns the new schedule's id. Both a null id and InvalidElementId
                // are reported as failure.
                var svc = new SleeveService(doc);
                ElementId id = svc.CreateFirestopSchedule();
                if (id == null || id == ElementId.InvalidElementId)
                    return new JObject { ["ok"] = false, ["error"] = "Could not create schedule." };
                return new JObject { ["ok"] = true, ["scheduleId"] = id.Value };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // ================= LIBRARY =================

        private static JObject LibraryScan(JObject p)
        {
            // A blank folder is passed on as null to ScanFolderForFamilies.
            string folder = (string)p?["folder"] ?? "";
            try
            {
                var found = FentaRel.Services.FamilyLibraryService.ScanFolderForFamilies(
                    string.IsNullOrWhiteSpace(folder) ? null : folder);

                var entries = new Newtonsoft.Json.Linq.JArray();
                foreach (var f in found)
                {
                    string hash = "";
                    // The thumbnail cache, metadata read and file size are each guarded on their
                    // own. A failing file keeps "" or 0 for that field instead of aborting the
                    // whole scan.
                    try { hash = FentaRel.Services.RfaMetadataExtractor.EnsureThumbnailCache(f.FilePath); } catch { }
                    string category = "", revisionVersion = "";
                    try { var m = FentaRel.Services.RfaMetadataExtractor.ReadBasicInfo(f.FilePath); category = m?.Category ?? ""; revisionVersion = m?.RevitVersion ?? ""; } catch { }
                    long size = 0;
                    try { size = new System.IO.FileInfo(f.FilePath).Length; } catch { }
                    entries.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["name"] = System.IO.Path.GetFileNameWithoutExtension(f.FilePath),
                        ["path"] = f.FilePath,
                        ["folder"] = System.IO.Path.GetDirectoryName(f.FilePath) ?? "",
                        ["category"] = string.IsNullOrEmpty(category) ? f.Type.ToString() : category,
                        ["manufacturer"] = f.Manufacturer ?? "",
                        ["revitVersion"] = revisionVersion,
                        ["fileSize"] = size,
                        ["thumbnailHash"] = hash,
                    });
                }
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = true, ["count"] = entries.Count, ["entries"] = entries };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Loads one family file inside a transaction. The transaction commits only when the
        /// service reports success and otherwise rolls back.
        /// </summary>
        private static JObject LibraryLoadFamily(Document doc, JObject p)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document — open a project first." };
            string path = (string)p?["path"] ?? "";
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                return new JObject { ["ok"] = false, ["error"] = "File not found: " + path };
            try
            {
                using (var txn = new Transaction(doc, "FentaRel — Load Family"))
                {
                    txn.Start();
                    var svc = new FentaRel.Services.FamilyLibraryService(doc);
                    string msg;
                    bool ok = svc.LoadFamilyIntoProject(path, out msg);
                    if (ok) txn.Commit(); else txn.RollBack();
                    // The service message is returned under "error" even when ok is true, and it
                    // becomes "" when null.
                    return new JObject { ["ok"] = ok, ["familyName"] = System.IO.Path.GetFileNameWithoutExtension(path), ["error"] = msg ?? "" };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject LibraryLoadedNames(Document doc)
        {
            var arr = new JArray();
            try
            {
                if (doc != null)
                {
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Collects the distinct family names behind every loaded FamilySymbol,
                    // compared without regard to case. If a failure occurs, a partial or empty
                    // list is still returned with ok true.
                    foreach (FamilySymbol sym in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
                    {
                        if (sym.Family != null) names.Add(sym.Family.Name);
                    }
                    foreach (var n in names) arr.Add((JToken)n);
                }
            }
            catch { }
            return new JObject { ["ok"] = true, ["names"] = arr };
        }

        private static JObject LibraryFolders()
        {
            var arr = new JArray();
            try
            {
                // If loading the settings fails or the list is null, the reply is an empty folder
                // list that still reports ok.
                var s = LibrarySettings.Load(LibrarySettings.DefaultPath);
                foreach (var f in s.Folders ?? new List<string>()) arr.Add((JToken)f);
            }
            catch { }
            return new JObject { ["ok"] = true, ["folders"] = arr };
        }

        private static JObject LibraryAddFolder(JObject p)
        {
            string path = (string)p?["path"] ?? "";
            if (string.IsNullOrWhiteSpace(path)) return new JObject { ["ok"] = false, ["error"] = "Empty path." };
            if (!System.IO.Directory.Exists(path)) return new JObject { ["ok"] = false, ["error"] = "Folder not found: " + path };
            try
            {
                var settings = LibrarySettings.Load(LibrarySettings.DefaultPath);
                if (settings.Folders == null) settings.Folders = new List<string>();
                // Duplicates are detected without regard to case. Settings are saved whether or
                // not a folder was added, and the full list is returned.
                if (!settings.Folders.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)))
                    settings.Folders.Add(path);
                settings.Save();
                return new JObject { ["ok"] = true, ["folders"] = new JArray(settings.Folders.Cast<object>().ToArray()) };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject LibraryRemoveFolder(JObject p)
        {
            string path = (string)p?["path"] ?? "";
            try
            {
                var settings = LibrarySettings.Load(LibrarySettings.DefaultPath);
                if (settings.Folders != null)
                {
                    // Removes every entry equal to the path, ignoring case. A path that is not in
                    // the list removes nothing, and the reply still reports ok.
                    settings.Folders.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
                    settings.Save();
                }
                return new JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
