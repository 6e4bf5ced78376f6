/*
 * Handlers for the FentaRel hub command: each reads an optional JObject payload, checks the active
 * document and inputs, calls a service (LP point export, sleeve tag, firestop and resize updates,
 * fabrication parts mapping) and returns a JObject whose "ok" flag is paired with either results
 * or an "error" message. Validation failures return early, before any service is built. Exceptions
 * thrown inside each handler's try block are turned into error replies rather than passed up. The
 * parts-mapper handlers form a flow for a UI. PartsMapperLoad supplies services, scanned groups,
 * saved mappings and worksets. PartsMapperGetItems lists one service's items, and
 * PartsMapperAutoSuggest scores groups while reporting progress to FentaRelPane.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.UI;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Exports LP points in three stages: it parses the format, resolves the scope into element
        /// ids and validates the coordinate mode, then calls PointLayoutService.ExportLpPoints. An
        /// unknown format, scope or coordinate mode returns an error reply before anything is
        /// exported.
        /// </summary>
        private static JObject PointLayoutExportLpPoints(UIDocument uidoc, Document doc, JObject p)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // A null payload or a missing "format" key becomes "", which falls through to the
            // default case. Lowercasing makes the aliases case-insensitive, so "DXF-Blocks"
            // becomes "dxf-blocks" and selects Dxf.
            string fmt = (string?)p?["format"] ?? "";
            fmt = fmt.ToLowerInvariant();
            PointLayoutService.LpExportFormat exportFormat;
            // Several aliases map onto each of the seven export formats, so a client may send
            // either the short extension or the longer descriptive name.
            switch (fmt)
            {
                case "csv":
                case "csvbim":
                    exportFormat = PointLayoutService.LpExportFormat.CsvBim;
                    break;
                case "txt":
                case "txtbim":
                    exportFormat = PointLayoutService.LpExportFormat.TxtBim;
                    break;
                case "xml":
                case "landxml":
                    exportFormat = PointLayoutService.LpExportFormat.LandXml;
                    break;
                case "dxf":
                case "dxf-blocks":
                case "dxfblocks":
                    exportFormat = PointLayoutService.LpExportFormat.Dxf;
                    break;
                case "dwgcogo":
                case "cogo-pnezd":
                case "cogo":
                case "pnezd":
                case "dwg-cogo":
                    exportFormat = PointLayoutService.LpExportFormat.DwgCogoPnezd;
                    break;
                case "hilti":
                case "hilti-layout":
                case "hiltilayout":
                    exportFormat = PointLayoutService.LpExportFormat.HiltiLayout;
                    break;
                case "tfl":
                case "trimble":
                case "trimbletfl":
                    exportFormat = PointLayoutService.LpExportFormat.TrimbleTfl;
                    break;
                default:
                    // The raw lowercased text is echoed back, so an empty format yields "Unknown
                    // format: " with nothing after it.
                    return new JObject { ["ok"] = false, ["error"] = "Unknown format: " + fmt };
            }

            // Resolve scope. Defaults to "view"; "selection" and "all"/"project"
            // export a chosen subset or every LP point in the project.
            List<ElementId>? explicitIds = null;
            // Scope matching is case-insensitive. "all" is folded into "project" so the later
            // checks only need to test "project". For project scope explicitIds stays null.
            string scope = ((string?)p?["scope"] ?? "view").ToLowerInvariant();
            if (scope == "all") scope = "project";

            try
            {
                if (scope == "selection")
                {
                    if (uidoc == null)
                        throw new InvalidOperationException("No active Revit selection is available.");
                    // Selected elements that are not layout points are dropped here. A selection
                    // of only non-LP elements therefore leaves an empty list, which the
                    // empty-scope check below rejects.
                    explicitIds = uidoc.Selection.GetElementIds()
                        .Where(id => PointLayoutService.IsLayoutPoint(doc.GetElement(id)))
                        .ToList();
                }
                else if (scope == "view")
                {
                    if (uidoc?.ActiveView == null)
                        throw new InvalidOperationException("Open a model view before exporting Current view.");
                    // Only LP points that the service reports as visible in the active view are
                    // collected, so hidden points are not exported in view scope.
                    explicitIds = new PointLayoutService(doc).CollectVisibleLayoutPointIds(uidoc.ActiveView).ToList();
                }
                else if (scope != "project")
                {
                    // Any other scope value, such as "sheet", lands here; the catch below adds the
                    // "could not be read" prefix to the message.
                    throw new InvalidOperationException("Choose Current view, Selection, or Whole project for the export scope.");
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = "The requested export scope could not be read. " + ex.Message };
            }

            // Shared coordinates are the default when the key is absent. Any value other than
            // shared or internal, in any case, is rejected rather than guessed.
            string coordMode = ((string?)p?["coordinateMode"] ?? "shared").ToLowerInvariant();
            if (coordMode != "shared" && coordMode != "internal")
                return new JObject { ["ok"] = false, ["error"] = "Choose Shared or Internal coordinates before exporting." };
            bool useShared = coordMode == "shared";
            // The Trimble column order is passed through unchecked and not lowercased. The reply
            // reports the order the service returns, not this input.
            string trimbleOrder = (string?)p?["trimbleColumnOrder"] ?? "name-code-nez";

            try
            {
                // explicitIds is non-null here for view and selection scope, because both branches
                // above assign it or throw. Project scope skips this check and exports with no id
                // list.
                if ((scope == "view" || scope == "selection") && explicitIds.Count == 0)
                {
                    // Empty specific-scope exports are usually a mistake — surface it
                    // BEFORE creating a file on disk instead of after.
                    return new JObject
                    {
                        ["ok"] = false,
                        ["error"] = scope == "view"
                            ? "No LP points visible in the active view. Switch to a view that contains LP points, or change Scope to Whole project."
                            : "No LP points in the current Revit selection. Select some LP points, or change Scope to Current view / Whole project.",
                        ["scope"] = scope,
                    };
                }
                var svc = new PointLayoutService(doc);
                var res = svc.ExportLpPoints(exportFormat, explicitIds, useShared, trimbleOrder);
                // The reply echoes the normalized scope, so a request for "all" is reported as
                // "project". The export's success or failure comes from res.Ok and res.Error.
                return new JObject
                {
                    ["ok"] = res.Ok,
                    ["path"] = res.Path,
                    ["count"] = res.Count,
                    ["error"] = res.Error,
                    ["coordinateMode"] = useShared ? "shared" : "internal",
                    ["trimbleColumnOrder"] = res.TrimbleColumnOrder,
                    ["scope"] = scope,
                };
            }
            catch (Exception ex)
            {
                // Exceptions thrown while exporting become a plain error reply carrying only the
                // exception message.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Linked-model enumeration for the Sleeve "Partner" picker. Each loaded
        // link is listed once by title, with its wall count.
        private static JObject SleevesListLinkedDocs(Document doc)
        {
            // The array is returned even if enumeration fails partway, so the caller still gets
            // the links gathered before the failure.
            var arr = new JArray();
            try
            {
                if (doc != null)
                {
                    // Titles are compared case-insensitively, so several instances of one linked
                    // model produce a single entry, which carries the first instance's path.
                    var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var ri in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        Document? link = null;
                        // A link whose document throws or is null, such as one that is not loaded,
                        // is skipped rather than aborting the listing.
                        try { link = ri.GetLinkDocument(); } catch { }
                        if (link == null) continue;
                        string title = link.Title ?? "";
                        // Links with an empty title are skipped, as are titles already seen.
                        if (string.IsNullOrEmpty(title) || !seenTitles.Add(title)) continue;
                        int wallCount = 0;
                        try
                        {
                            // The count covers every Wall element in the linked document. If
                            // counting fails, the link is still listed, with a wall count of 0.
                            wallCount = new FilteredElementCollector(link)
                                .OfClass(typeof(Wall))
                                .GetElementCount();
                        }
                        catch { }
                        arr.Add(new JObject
                        {
                            ["title"] = title,
                            ["path"] = link.PathName ?? "",
                            ["wallCount"] = wallCount
                        });
                    }
                }
            }
            catch { }
            // The reply is always ok, even with no document or after a swallowed error; in those
            // cases "links" is simply empty or partial.
            return new JObject { ["ok"] = true, ["links"] = arr };
        }

        // Rewrite every sleeve's tag text in the project.
        private static JObject SleevesRefreshTagText(Document? doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var svc = new SleeveService(doc);
                // n is the number of sleeves the service reports as refreshed, returned as-is.
                var n = svc.RefreshAllSleeveTagText();
                return new JObject { ["ok"] = true, ["refreshed"] = n };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Recomputes firestop data for all sleeves in the document. The service returns a tuple:
        /// the number updated, and the number with no match, which is reported as "noMatch".
        /// </summary>
        private static JObject SleevesFirestopRefreshAll(Document? doc)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var svc = new SleeveService(doc);
                var (n, miss) = svc.RefreshAllSleeveFirestop();
                return new JObject { ["ok"] = true, ["updated"] = n, ["noMatch"] = miss };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // "Regenerate tag text" over the current Revit selection, so a batch of
        // sleeves can be fixed without refreshing the whole project.
        private static JObject SleevesBulkRegenerateTags(Document? doc, UIDocument? uidoc)
        {
            if (doc == null || uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var sel = uidoc.Selection.GetElementIds();
                // An empty selection is rejected before the service is created, so no sleeve work
                // starts for it.
                if (sel == null || sel.Count == 0)
                    return new JObject { ["ok"] = false, ["error"] = "Nothing selected. Pick sleeves in Revit (right-click → Select All Instances → In Entire Project) and try again." };
                var svc = new SleeveService(doc);
                int updated = svc.RefreshSleeveTagsByIds(sel.ToList());
                // Skipped is derived, not reported by the service: with 10 selected elements and 7
                // updated, 3 are skipped. That count includes selected elements that are not
                // sleeves.
                int skipped = sel.Count - updated;
                return new JObject { ["ok"] = true, ["updated"] = updated, ["skipped"] = skipped };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Resize every selected sleeve by `delta_inches`.
        private static JObject SleevesBulkResize(Document? doc, UIDocument? uidoc, JObject payload)
        {
            if (doc == null || uidoc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // A missing key or a null payload gives 0.0, which the check below rejects. Negative
            // deltas pass through to the service unchanged.
            double delta = payload?["delta_inches"]?.Value<double>() ?? 0.0;
            // The tolerance treats values like 0.0000001 as zero, so tiny floating-point noise
            // cannot start a resize.
            if (Math.Abs(delta) < 1e-6)
                return new JObject { ["ok"] = false, ["error"] = "Delta must be non-zero." };
            try
            {
                var sel = uidoc.Selection.GetElementIds();
                if (sel == null || sel.Count == 0)
                    return new JObject { ["ok"] = false, ["error"] = "Nothing selected. Pick sleeves in Revit and try again." };
                var svc = new SleeveService(doc);
                // The service fills this list with per-sleeve messages, and the list is returned
                // as "notes" next to the resized and skipped counts.
                var notes = new List<string>();
                var (resized, skipped) = svc.BulkResizeSleeves(sel.ToList(), delta, notes);
                return new JObject
                {
                    ["ok"] = true,
                    ["resized"] = resized,
                    ["skipped"] = skipped,
                    ["notes"] = new JArray(notes),
                    ["delta_inches"] = delta
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Builds the parts mapper's initial state in one reply: fabrication services, scanned
        /// generic part groups, previously saved mappings and user worksets. Only a failure outside
        /// the saved-mappings step turns the whole reply into an error.
        /// </summary>
        private static JObject PartsMapperLoad(Document? doc)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var svc = new FabricationMapperService(doc);
                // Progress starts at 2 so the pane shows activity before the service list and part
                // scan, which may be slow.
                FentaRel.UI.FentaRelPane.ReportProgress(2, "Loading fabrication services…", "");
                var services = new JArray();
                var fabConfig = FabricationConfiguration.GetFabricationConfiguration(doc);
                // With no fabrication configuration, "services" stays an empty array, but groups
                // and mappings are still loaded.
                if (fabConfig != null)
                {
                    IList<FabricationService> svcList;
                    try
                    {
                        // If listing only loaded services throws, every service in the
                        // configuration is listed instead.
                        svcList = fabConfig.GetAllLoadedServices();
                    }
                    catch
                    {
                        svcList = fabConfig.GetAllServices();
                    }
                    foreach (var fs in svcList)
                    {
                        // Null entries are skipped so the UI receives only services with an id and
                        // name.
                        if (fs == null) continue;
                        services.Add(new JObject
                        {
                            ["id"] = fs.ServiceId,
                            ["name"] = fs.Name ?? ""
                        });
                    }
                }

                var groups = new JArray();
                // The pane's ReportProgress is handed to the scan as a callback, so the scan
                // reports its own progress.
                var scanned = svc.ScanGenericParts(FentaRel.UI.FentaRelPane.ReportProgress);
                foreach (var g in scanned)
                {
                    // Each group's string fields are defaulted to "" so the UI never receives null
                    // strings for them.
                    groups.Add(new JObject
                    {
                        ["category"] = g.Category ?? "",
                        ["family_name"] = g.FamilyName ?? "",
                        ["type_name"] = g.TypeName ?? "",
                        ["system_type"] = g.SystemType ?? "",
                        ["count"] = g.Count,
                        ["size_description"] = g.SizeDescription ?? ""
                    });
                }

                // Pre-load existing mappings so the UI can paint the row state
                // for every catalog entry that's already assigned.
                var saved = new JArray();
                // Mappings load from the default path. Any failure, such as a missing file, leaves
                // "savedMappings" empty without failing the load.
                try
                {
                    var savedConfig = MappingConfig.Load(MappingConfig.DefaultPath);
                    foreach (var m in savedConfig.Mappings)
                    {
                        saved.Add(new JObject
                        {
                            ["family_name"] = m.FamilyName ?? "",
                            ["type_name"] = m.TypeName ?? "",
                            ["service_id"] = m.ServiceId,
                            ["service_name"] = m.ServiceName ?? "",
                            ["item_custom_id"] = m.ItemCustomId,
                            ["palette_index"] = m.PaletteIndex,
                            ["button_index"] = m.ButtonIndex,
                            ["item_description"] = m.ItemDescription ?? "",
                            ["workset_id"] = m.WorksetId,
                            ["workset_name"] = m.WorksetName ?? "",
                            ["use_full_engine"] = m.UseFullEngine,
                        });
                    }
                }
                catch { /* config might not exist yet — fine */ }

                // Worksets, surfaced so the batch-update toolbar can populate
                // its target-Workset dropdown without a second round-trip.
                var worksets = new JArray();
                // For a non-workshared document "worksets" is an empty array and "workshared" is
                // false, so the UI can hide the workset choice.
                bool workshared = doc.IsWorkshared;
                if (workshared)
                {
                    // Only user worksets are listed, leaving out the system-managed kinds.
                    var wsCol = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset);
                    foreach (Workset w in wsCol)
                    {
                        worksets.Add(new JObject
                        {
                            ["id"] = w.Id.IntegerValue,
                            ["name"] = w.Name,
                        });
                    }
                }

                return new JObject
                {
                    ["ok"] = true,
                    ["services"] = services,
                    ["groups"] = groups,
                    ["savedMappings"] = saved,
                    ["workshared"] = workshared,
                    ["worksets"] = worksets,
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Lists one fabrication service's items so the UI can fill the item picker for a chosen
        /// service.
        /// </summary>
        private static JObject PartsMapperGetItems(Document? doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // A missing, null or non-positive service_id becomes an error before the service is
            // touched; for example 0 and -5 are both rejected.
            int serviceId = payload?["service_id"]?.Value<int?>() ?? -1;
            if (serviceId <= 0)
                return new JObject { ["ok"] = false, ["error"] = "Invalid service_id." };
            try
            {
                var svc = new FabricationMapperService(doc);
                var items = svc.GetServiceItems(serviceId);
                var arr = new JArray();
                // Items are ordered by description, not by key. The default string comparer sorts
                // null descriptions first, and they are then sent as "".
                foreach (var kv in items.OrderBy(k => k.Value))
                {
                    arr.Add(new JObject
                    {
                        ["key"] = kv.Key,
                        ["description"] = kv.Value ?? ""
                    });
                }
                return new JObject { ["ok"] = true, ["service_id"] = serviceId, ["items"] = arr };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static JObject PartsMapperAutoSuggest(Document? doc)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // The stopwatch covers the scan, the scoring and building the reply, and scanMs
                // marks where the scan ended.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var svc = new FabricationMapperService(doc);
                // Progress is reset to 0 here because a scan before this run may have left the
                // pane at 100.
                FentaRelPane.ReportProgress(0, "Auto-Map: scanning project", "");
                var groups = svc.ScanGenericParts(FentaRelPane.ReportProgress);
                long scanMs = sw.ElapsedMilliseconds;
                var suggester = new PartMappingAutoSuggester(doc);
                // lastPct is captured by the callback and throttles progress to percentage changes
                // only. With 3 groups, done values 1, 2 and 3 report 33, 67 and 100, while
                // repeated values are ignored.
                int lastPct = -1;
                var suggestions = suggester.Suggest(groups, (done, total) =>
                {
                    // When total is 0 the percentage is set to 100 rather than dividing by zero.
                    int pct = total > 0 ? (int)Math.Round(done * 100.0 / total) : 100;
                    if (pct == lastPct) return;
                    lastPct = pct;
                    FentaRelPane.ReportProgress(pct, $"Auto-Map {done}/{total}", $"{done} of {total} groups scored");
                });
                // Run statistics are read after Suggest returns, so they describe this run: the
                // services and buttons snapshotted, the API calls made and those avoided.
                var st = suggester.LastRunStats;
                var arr = new JArray();
                foreach (var s in suggestions)
                {
                    arr.Add(new JObject
                    {
                        ["family_name"] = s.Group?.FamilyName ?? "",
                        ["type_name"] = s.Group?.TypeName ?? "",
                        ["service_id"] = s.ServiceId,
                        ["service_name"] = s.ServiceName ?? "",
                        ["button_name"] = s.ButtonName ?? "",
                        ["button_key"] = s.ButtonKey,
                        ["confidence"] = s.Confidence.ToString().ToLowerInvariant(),
                        ["reason"] = s.Reason ?? ""
                    });
                }
                // Completion is reported after all suggestions are serialized, which guarantees
                // the pane reaches 100 even if the throttled callback ended lower.
                FentaRelPane.ReportProgress(100, "Auto-Map complete", $"{groups.Count} groups in {sw.ElapsedMilliseconds} ms");
                // elapsed_ms is read again here, so it can be slightly later than the time shown
                // in the completion message. suggest_ms comes from the suggester's own timing, not
                // from this stopwatch.
                return new JObject
                {
                    ["ok"] = true,
                    ["suggestions"] = arr,
                    ["elapsed_ms"] = sw.ElapsedMilliseconds,
                    ["scan_ms"] = scanMs,
                    ["suggest_ms"] = st.ElapsedMs,
                    ["group_count"] = groups.Count,
                    ["services_snapshotted"] = st.ServicesSnapshotted,
                    ["buttons_snapshotted"] = st.ButtonsSnapshotted,
                    ["api_calls"] = st.ApiCalls,
                    ["api_calls_avoided"] = st.ApiCallsAvoided,
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
