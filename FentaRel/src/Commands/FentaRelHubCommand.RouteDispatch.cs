/*
 * Routes each action string sent from the hub's web page to the handler that serves it, and
 * returns that handler's JObject reply to the caller. Route checks in a fixed order. First it
 * answers a few theme, window-layout and close or cancel actions. Then BetaAccessGate may refuse
 * the request. Then the class-level HasClashReview and HasActiveRiserReview flags block clash
 * tools that would collide with an open review. Only after that does a large switch pick a handler
 * by exact action text. Most cases pass the Revit Document, UIDocument and raw payload straight
 * on, a few build a small reply inline, and an action that matches no case throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Sleeves;
using JObject = Newtonsoft.Json.Linq.JObject;
using JToken = Newtonsoft.Json.Linq.JToken;
using JTokenType = Newtonsoft.Json.Linq.JTokenType;
using JArray = Newtonsoft.Json.Linq.JArray;
using Newtonsoft.Json.Linq;
using FentaRel.UI;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Static dispatcher matched on exact, case-sensitive action text. Where a case is placed
        /// decides whether it skips the access gate or the review locks, so moving a check above or
        /// below another changes which actions are refused. Refusals built here use the shape
        /// {ok:false, error:text}, while handler replies are returned as they come. Payload is
        /// mostly read with null-conditional access, so a null payload reaches most handlers as
        /// null or default values; the cases that index it directly need it non-null.
        /// </summary>
        public static JObject Route(Document doc, UIDocument uidoc, string action, JObject payload)
        {
            // Theme requests are answered before the access gate and the review locks, so the page
            // can fetch or set its theme even when the user is refused everywhere else.
            if (action == "ui/theme")
                return UiThemeService.Request(payload);
            // This branch is taken only when PanelNavigationPolicy rates the path and tool pair as
            // ApiRequired; both out values are thrown away. Any other verdict falls through to the
            // access gate and, if that passes, reaches the hub/open-panel case in the switch,
            // which calls the same HubOpenPanel. So the policy only decides whether opening the
            // panel bypasses the gate. A null payload sends null path and tool to the policy.
            if (action == "hub/open-panel"
                && PanelNavigationPolicy.Evaluate(
                    action,
                    (string)payload?["path"],
                    (string)payload?["tool"],
                    out _,
                    out _) == PanelNavigationKind.ApiRequired)
            {
                return HubOpenPanel(payload);
            }
            // Layout text is read without the access gate; the reply carries ok:true together with
            // whatever ReadText returns.
            if (action == "panel-layout/read")
                return new JObject { ["ok"]=true, ["text"]=PanelLayoutFile.ReadText() };
            // Imports a stored window size ahead of the gate. Missing or null width and height
            // become 0, and a missing section becomes null. For example,
            // {"section":"clash","width":900} passes ("clash", 900, 0).
            if (action == "host/import-window-size")
            {
                bool imported=PanelWindow.ImportLegacySize(
                    (string)payload?["section"],
                    (double?)payload?["width"]??0,
                    (double?)payload?["height"]??0);
                // The reply is ok:true even when nothing was imported; the outcome is reported
                // only in "imported".
                return new JObject { ["ok"]=true, ["imported"]=imported };
            }
            // Closing a clash review sits before the access gate and before the riser-review lock
            // further down, so an open review can still be closed when either of those would
            // refuse other clash actions.
            if (action=="clash/review/close")
                return ClashReviewAction(uidoc,action,payload);
            // Riser cancel and clear-preview are let through ahead of the gate, so a riser preview
            // can always be dismissed. They reach the same RiserReviewAction as the general
            // clash/risers/ route below.
            if (action=="clash/risers/cancel"||action=="clash/risers/clear-preview")
                return RiserReviewAction(uidoc,action,payload);
            // While a clash review is open, every clash/resolver/ action is refused. Because this
            // check runs before the cancel line that follows, clash/resolver/cancel is refused
            // too. The prefix test is ordinal, and a null action yields false here.
            if (HasClashReview && action?.StartsWith("clash/resolver/",StringComparison.Ordinal)==true)
                return new JObject { ["ok"]=false,["error"]="Use the floating clash navigator to review this solution." };
            // With no clash review open, resolver cancel skips the access gate and the riser lock,
            // unlike the other resolver actions, which reach the switch only after both.
            if (action=="clash/resolver/cancel")
                return ClashResolverAction(uidoc,action,payload);
            // Account actions, as judged by IsAccountAction from the action and payload, skip the
            // gate entirely; for everything else AccessError returns null to allow the request or
            // a ready-made error reply to refuse it. Every line after this runs only when no error
            // came back.
            JObject accessError = BetaAccessGate.IsAccountAction(action,payload)
                ? null
                : BetaAccessGate.AccessError(doc,uidoc);
            if (accessError != null)
                return accessError;
            // Covers every clash/review/ action except close, which returned above. Opening or
            // using a clash review is refused while a riser scan preview is active, so the two
            // reviews are never open together.
            if (action?.StartsWith("clash/review/",StringComparison.Ordinal)==true)
            {
                if (HasActiveRiserReview)
                {
                    return new JObject { ["ok"]=false, ["error"]=
                        "Finish or clear the riser scan preview before opening another clash review." };
                }
                return ClashReviewAction(uidoc,action,payload);
            }
            // All remaining clash/risers/ actions are routed here; the switch below has no
            // clash/risers cases.
            if (action?.StartsWith("clash/risers/",StringComparison.Ordinal)==true)
                return RiserReviewAction(uidoc,action,payload);
            // While a riser preview is active, every other clash/ action is refused except
            // clash/load. For example, clash/run or clash/nwd/add gets the error reply, while
            // clash/load still reaches ClashLoad so the page can render its state.
            if (HasActiveRiserReview
                && action?.StartsWith("clash/",StringComparison.Ordinal)==true
                && action!="clash/load")
            {
                return new JObject { ["ok"]=false, ["error"]=
                    "Finish or clear the riser scan preview before using another clash tool." };
            }
            // Exact-text switch. A null action matches no case and ends in the default branch.
            switch (action) {
                // ---- lifecycle ----
                case "ready":
                    return new JObject { ["ok"]=true }; // bridge handshake; JS then asks for load

                // Detail Browser
                case "detail-browser/tree":   return DetailBrowserActions.Tree();
                // The detail-browser list and open cases need only the payload; insert below is
                // the only one given the Document.
                case "detail-browser/list":   return DetailBrowserActions.List(payload);
                case "detail-browser/insert":
                    return DetailBrowserActions.Insert(doc, payload);   // legacy direct insert
                case "detail-browser/open":   return DetailBrowserActions.Open(payload);

                // Keynote authoring hub
                case "keynotes/docs":         return KeynoteHubActions.Docs();
                case "keynotes/load":         return KeynoteHubActions.Load(doc, payload);
                case "keynotes/extract":      return KeynoteHubActions.Extract(doc, payload);
                case "keynotes/apply":        return KeynoteHubActions.Apply(doc, payload);
                // Pipe rack settings are loaded and saved through static bridge methods on
                // PipeRackSettingsBetaCommand, the save taking the whole payload.
                case "rack-settings/load":
                    return PipeRackSettingsBetaCommand.LoadForBridge(doc);
                case "rack-settings/save":
                    return PipeRackSettingsBetaCommand.SaveFromBridge(doc,
                        payload);

                // The hanger-settings cases split by scope. Load, save, sync-services,
                // clear-project and the seed-* actions take the Document. Save-as-default receives
                // only the payload.
                case "hanger-settings/load":
                    return LoadHangerSettings(doc);

                case "hanger-catalog/solids":
                    return Services.Hangers.SolidHangerCatalog.Describe();

                case "hangers/takeoff":
                    return SolidHangerTakeoff(doc);

                case "hangers/update-existing":
                    return UpdateExistingSolidHangers(doc);

                case "hangers/takeoff-export":
                    return ExportSolidHangerTakeoff(doc, payload);

                // The two preview cases take only the Document. Their matching apply cases further
                // on receive a "token" string from the payload, or null when absent.
                case "hangers/fields-preview":
                    return Services.Hangers.SolidHangerLegacyCleanup.Preview(doc);
                case "hangers/orphans-preview":
                    return Services.Hangers.OrphanHangerCleanup.Preview(doc);
                // The orphan clean step passes the payload's "token" value on to Apply; a missing
                // token reaches Apply as null.
                case "hangers/orphans-clean":
                    return Services.Hangers.OrphanHangerCleanup.Apply(doc,
                        (string)payload?["token"]);
                // The legacy-field hide step passes the token in the same way, through
                // SolidHangerLegacyCleanup.Apply.
                case "hangers/fields-hide":
                    return Services.Hangers.SolidHangerLegacyCleanup.Apply(doc,
                        (string)payload?["token"]);

                case "hanger-settings/sync-services":
                    return SyncHangerServices(doc, payload);

                case "hanger-settings/save":
                    return SaveHangerSettings(doc, payload);

                case "hanger-settings/save-as-default":
                    // Saving as default receives no Document, so this case does not depend on the
                    // open project.
                    return SaveHangerSettingsAsDefault(payload);

                case "hanger-settings/clear-project":
                    return ClearHangerProjectSettings(doc);

                case "hanger-settings/seed-duct-rules":
                    return SeedDuctRules(doc);

                // Pipe Hangers settings page.
                case "hanger-settings/seed-pipe-rules":
                    return SeedPipeRules(doc);

                // Plumbing Hangers settings page.
                case "hanger-settings/seed-plumbing-rules":
                    return SeedPlumbingRules(doc);

                // Type Catalog settings page (Fab tab).
                case "type-catalog/read":
                    // Type catalog reads and saves are delegated to static Hub* methods, the save
                    // passing the payload unchanged.
                    return Services.TypeIcons.TypeCatalog.HubRead(doc);
                case "type-catalog/save":
                    return Services.TypeIcons.TypeCatalog.HubSave(doc, payload);

                // Spool numbering hub
                case "spool/load":
                    // The spool numbering hub works from the UIDocument rather than the Document,
                    // unlike most project-data cases.
                    return SpoolHubActions.Load(uidoc);
                case "spool/run":
                    return SpoolHubActions.Run(uidoc, payload);

                // Spool Items and Spool Equipment numbering pages.
                case "spool-items/load":
                    // The spool-item and spool-equipment pages each follow a load, preview and
                    // apply sequence. All six take the UIDocument, and preview and apply also take
                    // the payload.
                    return Services.SpoolItems.SpoolItemNumberingActions.Load(uidoc);
                case "spool-items/preview":
                    return Services.SpoolItems.SpoolItemNumberingActions.Preview(uidoc, payload);
                case "spool-items/apply":
                    return Services.SpoolItems.SpoolItemNumberingActions.Apply(uidoc, payload);
                case "spool-equipment/load":
                    return Services.SpoolItems.SpoolEquipmentActions.Load(uidoc);
                case "spool-equipment/preview":
                    return Services.SpoolItems.SpoolEquipmentActions.Preview(uidoc, payload);
                case "spool-equipment/apply":
                    return Services.SpoolItems.SpoolEquipmentActions.Apply(uidoc, payload);

                // Spool Manager: spool list reads project elements with Number,
                // falling back to Firestore. Status writes go to Firestore.
                case "spool-manager/load":
                {
                    // The Firestore list is used only when RealSpoolList returns null; an empty
                    // but non-null result is sent as-is with no fallback.
                    var spools = RealSpoolList(doc);
                    // This reply carries only "spools" and no "ok" flag.
                    return new JObject { ["spools"] = spools ?? _firebase.ListSpools() };
                }
                case "spool-manager/update-status":
                    // The payload is indexed directly here, so it must be non-null. A missing
                    // spoolId or status arrives at UpdateSpoolStatus as a null string.
                    return _firebase.UpdateSpoolStatus(
                        (string)payload["spoolId"],
                        (string)payload["status"]);

                // ---- Clash Detection ----
                case "clash/load":
                    return ClashLoad(doc);
                case "clash/nwd/link-dialog":
                    // The coordination model dialog is opened through App.SharedUIApp rather than
                    // the uidoc passed to Route.
                    return Services.Clash.CoordinationModelUi.OpenDialog(App.SharedUIApp);
                case "clash/run":
                    return ClashRun(doc, payload);
                case "clash/zoom":
                    // While a clash review is open, zooming from the panel is refused and
                    // navigation belongs to the floating window. Otherwise the payload is indexed
                    // directly, so it must be non-null, and a missing id or reportId reaches
                    // ClashZoom as null.
                    if (HasClashReview)
                        return new JObject { ["ok"]=false, ["error"]=
                            "Select Review to navigate in the floating clash window." };
                    return ClashZoom(uidoc, (string)payload["id"], (string)payload["reportId"]);
                case "clash/set-status":
                    return ClashSetStatus(payload);
                // Reaching these cases means no clash review and no riser preview is active,
                // because both are rejected before the switch.
                case "clash/resolver/start":
                case "clash/resolver/next":
                case "clash/resolver/back":
                case "clash/resolver/accept":
                case "clash/resolver/cancel":
                case "clash/resolver/state":
                    return ClashResolverAction(uidoc,action,payload);

// ---- Navisworks (NWD) link management ----
case "clash/nwd/list":   return ClashNwdList(doc);
// The models listing and the import start both pass the Document and the payload to their
// handlers.
case "clash/nwd/models": return ClashNwdModels(doc, payload);
case "clash/nwd/import": return BeginNavisImport(doc, payload);
// Progress and cancel share one handler, which receives the action text to tell them apart.
case "clash/nwd/progress": case "clash/nwd/cancel":
    return NavisGeometryState(action, payload);
case "clash/nwd/complete": return CompleteNavisGeometry(doc, payload);
// Before each NWD link change, any clash review is closed and the resolver cleared, in that order,
// and then the change handler runs. The clearing happens even if the handler then fails.
case "clash/nwd/add":    CloseClashReview(); ClearClashResolver();
                         return ClashNwdAdd(doc, payload);
case "clash/nwd/remove": CloseClashReview(); ClearClashResolver();
                         return ClashNwdRemove(doc, payload);
case "clash/nwd/export": CloseClashReview(); ClearClashResolver();
                         return ClashNwdExport(doc, payload);
case "clash/nwd/set-frame":
    CloseClashReview(); ClearClashResolver();
    return ClashNwdSetFrame(doc, payload);
case "clash/nwd/set-trades":
    CloseClashReview(); ClearClashResolver();
    return ClashNwdSetTrades(doc, payload);

                // ---- PCAG hierarchy (Plumbing & Mechanical assemblies) ----
                case "pcag-hierarchy/load":   return PcagHierarchyLoad(doc);
                case "pcag-hierarchy/run":    return PcagHierarchyRun(doc);
                case "pcag-hierarchy/resolve-clashes": return PcagHierarchyResolveClashes(doc);
                case "pcag-hierarchy/zoom":   return PcagHierarchyZoom(uidoc, payload);
                case "pcag-hierarchy/coordinate-plan":
                    return PcagCoordinatePlan(doc, uidoc, payload);
                case "pcag-hierarchy/coordinate-apply":
                    return PcagCoordinateApply(doc, payload);

                // ---- Fab Tags config (tag families + visibility presets) ----
                case "fab-tags/load":             return FabTagsLoad(doc, uidoc);
                case "fab-tags/save-presets":     return FabTagsSavePresets(payload);
                // Only an object value under "preset" is passed on; a missing key or a value of
                // any other JSON type reaches the handler as null.
                case "fab-tags/apply":            return FabTagsApply(doc, uidoc, payload?["preset"] as JObject);
                case "fab-tags/preview":          return FabTagsPreview(doc, uidoc, payload?["preset"] as JObject);
                // The selection count and the tag selection check read from the UIDocument.
                case "fab-tags/selection-count":  return FabTagsSelectionCount(uidoc);
                case "fab-tags/select-check":     return SelectTagsInActiveView(uidoc, payload);

                // ---- Sheet & View Manager ----
                case "sheets/load":               return SheetsLoad(doc);

                // ---- Assembly Sheets (per-assembly orthos + isometric) ----
                case "assembly-sheets/load":      return AssemblySheetsLoad(uidoc);
                // Single-assembly preview and create pass the UIDocument and the payload; the
                // batch variants below take the same arguments.
                case "assembly-sheets/preview":   return AssemblySheetsPreview(uidoc, payload);
                case "assembly-sheets/create":    return AssemblySheetsCreate(uidoc, payload);

                // ---- Assembly Sheets: multi-assembly (dropdown) path ----
                case "assembly-sheets/preview-batch": return AssemblySheetsPreviewBatch(uidoc, payload);
                case "assembly-sheets/create-batch":  return AssemblySheetsCreateBatch(uidoc, payload);
                case "assembly-sheets/templates-load":
                    // Sheet templates are read from and written to App.UserDataDir, not the Revit
                    // document, so they are shared across projects.
                    return Services.AssemblySheets.AssemblySheetTemplateStore.Load(App.UserDataDir);
                case "assembly-sheets/templates-save":
                    return Services.AssemblySheets.AssemblySheetTemplateStore.Save(App.UserDataDir, payload);
                // Sheet naming standards are kept in App.UserDataDir, in the same way as the sheet
                // templates above.
                case "sheets/standards-load": return Services.Sheets.SheetNamingStandardsStore.Load(App.UserDataDir);
                case "sheets/standards-save": return Services.Sheets.SheetNamingStandardsStore.Save(App.UserDataDir, payload);
                case "sheets/new":                return SheetsNew(doc, payload);
                case "sheets/apply-template":     return SheetsApplyTemplate(doc, payload);
                case "sheets/import-csv":         return SheetsImportCsv(doc, payload);
                case "sheets/place-view":         return SheetsPlaceView(doc, payload);
                case "sheets/sheet-detail":       return SheetsSheetDetail(doc, payload);
                case "sheets/renumber-preview":   return SheetsRenumberPreview(doc, payload);
                case "sheets/renumber-apply":     return SheetsRenumberApply(doc, payload);
                // Sheet rename preview and apply go to SheetRenameService, both passing the
                // Document and the payload.
                case "sheets/rename-preview":     return Services.Sheets.SheetRenameService.Preview(doc,payload);
                case "sheets/rename-apply":       return Services.Sheets.SheetRenameService.Apply(doc,payload);
                case "sheets/duplicate":          return SheetsDuplicate(doc, payload);
                case "sheets/remove-viewport":    return SheetsRemoveViewport(doc, payload);
                case "sheets/export-csv":         return SheetsExportCsv(doc);
                case "schedules/load":            return SchedulesLoad(doc);
                case "schedules/create":          return SchedulesCreate(doc, payload);
                case "schedules/cleanup-broken":  return SchedulesCleanupBroken(doc);

                // ---- Parameter Sync Workspace ----
                case "param-sync/load":           return ParamSyncLoad(doc);
                case "param-sync/preview":        return ParamSyncPreview(doc, payload);
                case "param-sync/run":            return ParamSyncRun(doc, payload);
                case "param-sync/save-profiles":  return ParamSyncSaveProfiles(payload);
                case "param-sync/sync-fentarel":  return ParamSyncBindFentaRel(doc);
                case "param-sync/migrate-ff":     return ParamSyncMigrateFF(doc);

                // ---- Equipment Parameters ----
                case "equipment-params/load":      return EquipmentParamsLoad(doc);
                case "equipment-params/bulk-set":  return EquipmentParamsBulkSet(doc, payload);
                case "equipment-params/summary":   return EquipmentParamsSummary(doc);

                // ---- Project Setup ----
                case "project-setup/load":          return ProjectSetupLoad(doc);
                case "project-setup/apply-colors":  return ProjectSetupApplyColors(doc, payload);
                case "project-setup/levels":        return ProjectSetupLevels(doc);
                // Duct and pipe tag loading share one handler and differ only in the
                // BuiltInCategory passed, OST_DuctTags or OST_PipeTags.
                case "project-setup/load-duct-tags": return ProjectSetupLoadTags(
                    doc, BuiltInCategory.OST_DuctTags, payload);
                case "project-setup/load-pipe-tags": return ProjectSetupLoadTags(
                    doc, BuiltInCategory.OST_PipeTags, payload);
                case "project-setup/setup-area-views":return ProjectSetupSetupAreaViews(doc, payload);

                // ---- Project info ----
                case "info/project-overview":     return InfoProjectOverview(doc);

                // ---- Area Schedule ----
                case "areas/load":                return AreasLoad(doc);
                // Saving area data takes only the payload, while loading reads from the Document.
                case "areas/save":                return AreasSave(payload);

                // ---- Sleeves Manager ----
                case "sleeves/load":              return SleevesLoad(doc);
                // The placement cases for walls, slabs and footings each pass the UIDocument, the
                // Document and the payload.
                case "sleeves/place":             return SleevesPlace(uidoc, doc, payload);
                case "sleeves/place-slab":        return SleevesPlaceSlab(uidoc, doc, payload);
                case "sleeves/place-footing":     return SleevesPlaceFooting(uidoc, doc, payload);
                // The family generators receive uidoc?.Application, so a null uidoc reaches them
                // as a null UIApplication.
                case "sleeves/generate-family":   return SleevesGenerateFamily(uidoc?.Application, doc, payload);
                case "sleeves/generate-tag-family":return SleevesGenerateTagFamily(uidoc?.Application, doc, payload);
                case "sleeves/load-settings":     return SleevesLoadSettings();
                case "sleeves/save-settings":     return SleevesSaveSettings(payload);
                case "sleeves/tag-existing":      return SleevesTagExisting(uidoc, doc);
                case "sleeves/refresh-tag-text":  return SleevesRefreshTagText(doc);
                case "sleeves/list-linked-docs":  return SleevesListLinkedDocs(doc);
                case "sleeves/list-titleblocks":  return SleevesListTitleBlocks(doc);
                case "sleeves/generate-drawing":  return SleevesGenerateDrawing(uidoc, doc, payload);
                case "sleeves/setup-color-filters":return SleevesSetupColorFilters(uidoc, doc, payload);
                case "sleeves/export-openings-csv":return SleevesExportOpeningsCsv(doc);
                // The UI editor actions take no Document and can run without a project.
                case "ui-editor/load":            return UiEditorLoad();
                case "ui-editor/save":            return UiEditorSave(payload);
                case "ui-editor/pick-video":      return UiEditorPickVideo();
                // The firestop catalog load takes the payload, the catalog open takes nothing, and
                // the refresh and schedule steps work on the Document.
                case "sleeves/firestop/refresh-all":return SleevesFirestopRefreshAll(doc);
                case "sleeves/firestop/load-catalog": return SleevesFirestopLoadCatalog(payload);
                case "sleeves/firestop/open-catalog":return SleevesFirestopOpenCatalog();
                case "sleeves/firestop/create-schedule": return SleevesFirestopCreateSchedule(doc);
                // The bulk tag regeneration and resize operations receive both the Document and
                // the UIDocument.
                case "sleeves/bulk/regenerate-tags": return SleevesBulkRegenerateTags(doc, uidoc);
                case "sleeves/bulk/resize":          return SleevesBulkResize(doc, uidoc, payload);

                // ---- Slope Control ----
                case "slope/preview":             return SlopeReview(doc,uidoc,payload);
                case "slope/apply":               return SlopeApplyReviewed(doc,uidoc,payload);
                case "slope/select-reviewed":     return SlopeSelectReviewed(doc,uidoc,payload);

                // ---- CAD Backgrounds ----
                case "cad-ingest/start":       return CadIngestStart();
                case "cad-ingest/upload":      return CadIngestUpload(payload);
                case "cad-ingest/parse":       return CadIngestParse(payload);
                case "cad-ingest/remove":      return CadIngestRemove(payload);
                case "cad-ingest/resolve-families": return CadIngestResolveFamilies(doc, payload);
                case "cad-ingest/list-loaded-families": return CadIngestListLoadedFamilies(doc);
                case "cad-ingest/save-family-mapping":  return CadIngestSaveFamilyMapping(payload);
                case "cad-ingest/clear-family-mapping": return CadIngestClearFamilyMapping(payload);
                case "cad-ingest/list-doc-grids":       return CadIngestListDocGrids(doc);

                // CAD Backgrounds labeling stage
                case "cad-ingest/compute-alignment":    return CadIngestComputeAlignment(doc, payload);
                case "cad-ingest/clear-alignment":      return CadIngestClearAlignment(payload);
                case "cad-ingest/generate":             return CadIngestGenerate(doc, payload);
                case "cad-ingest/ensure-types":         return CadIngestEnsureTypes(doc, payload);
                case "cad-ingest/list-mech-types":      return CadIngestListMechTypes(doc);
                case "cad-ingest/place-labels":         return CadIngestPlaceLabels(doc, payload);

                // ---- Equipment Importer ----
                case "equipment-importer/load":               return EquipmentImporterLoad(doc, payload);
                case "equipment-importer/preview-match":      return EquipmentImporterPreview(doc, payload);
                case "equipment-importer/commit":             return EquipmentImporterCommit(doc, payload);
                case "equipment-importer/load-missing-families":  return EquipmentImporterLoadFamilies(doc, payload);
                case "equipment-importer/create-schedule":    return EquipmentImporterCreateSchedule(doc, payload);

                // ---- Duct Spec annotations ----
                case "duct-spec/list-views":       return DuctSpecListViews(doc);
                case "duct-spec/draw":             return DuctSpecDraw(doc, payload);
                case "duct-spec/clear":            return DuctSpecClear(doc, payload);

                // ---- Project Analysis ----
                case "project-analysis/list-floors":    return ProjectAnalysisListFloors(doc);
                case "project-analysis/load-floor":     return ProjectAnalysisLoadFloor(doc, payload);
                // This case calls SleevesPlace with the same arguments as sleeves/place, so both
                // actions behave the same.
                case "project-analysis/place-sleeves":  return SleevesPlace(uidoc, doc, payload);
                case "project-analysis/list-dampers":   return ProjectAnalysisListDampers(doc);
                case "project-analysis/scan-crossings": return ProjectAnalysisScanCrossings(doc, payload);
                case "project-analysis/place-dampers":  return ProjectAnalysisPlaceDampers(uidoc, doc, payload);

                // ---- Marks Manager ----
                case "marks/load-settings":       return MarksLoadSettings();
                case "marks/save-settings":       return MarksSaveSettings(payload);
                case "marks/renumber-now":        return MarksRenumberNow(doc);
                case "marks/create-schedule":     return MarksCreateSchedule(doc);

                // ---- Parts Mapper ----
                case "parts-mapper/load":         return PartsMapperLoad(doc);
                case "parts-mapper/get-items":    return PartsMapperGetItems(doc, payload);
                case "parts-mapper/auto-suggest": return PartsMapperAutoSuggest(doc);
                case "parts-mapper/convert":      return PartsMapperConvert(doc, payload);
                case "parts-mapper/convert-selection": return PartsMapperConvertSelection(uidoc);
                case "parts-mapper/save-mappings":return PartsMapperSaveMappings(payload);
                case "parts-mapper/show-in-revit":return PartsMapperShowInRevit(uidoc, payload);

                // ---- Fabrication Library ----
                case "library/scan":              return LibraryScan(payload);
                case "library/load-family":       return LibraryLoadFamily(doc, payload);
                case "library/loaded-names":      return LibraryLoadedNames(doc);
                case "library/folders":           return LibraryFolders();
                case "library/add-folder":        return LibraryAddFolder(payload);
                case "library/remove-folder":     return LibraryRemoveFolder(payload);
                case "library/reveal":            return LibraryReveal(payload);
                case "library/thumbnail":         return LibraryThumbnail(payload);
                case "library/consolidate":       return LibraryConsolidate(payload);
                case "library/pull-from-project": return LibraryPullFromProject(doc, payload);
                case "library/family-detail":     return LibraryFamilyDetail(payload);

                // ---- SheetMetal Converter launches ----
                case "fab/launch-parts-mapper":   return FabLaunchPartsMapper(uidoc);
                case "fab/launch-itm-editor":     return FabLaunchItmEditor(uidoc);
                case "fab/launch-swap-service":   return FabLaunchSwapService(uidoc);
                case "fab/launch-migrate-services":return FabLaunchMigrateServices(uidoc);
                case "fab/launch-validate-connectors":return FabLaunchValidateConnectors(doc);
                case "fab/launch-connector-defaults":return FabLaunchConnectorDefaults(doc);
                case "fab/launch-align-bottom":   return FabLaunchAlignBottom();
                // ---- SheetMetal Fab Mode ----
                case "fab/launch-route-and-fill": return FabLaunchRouteAndFill();
                // The repair and disconnect commands are handed App.SharedUIApp instead of the doc
                // or uidoc given to Route.
                case "fab/launch-heal":           return HudRepairCommands.HealFabrication(App.SharedUIApp);
                case "fab/find-disconnects":
                    return HudRepairCommands.FindDisconnects(App.SharedUIApp);
                case "fab/disconnect-previous":
                    return HudRepairCommands.PreviousDisconnect(App.SharedUIApp);
                case "fab/disconnect-next":
                    return HudRepairCommands.NextDisconnect(App.SharedUIApp);
                case "fab/disconnect-results":
                    return HudRepairCommands.ShowDisconnectResults(App.SharedUIApp);
                case "fab/launch-reconnect":      return HudRepairCommands.ReconnectFabrication(App.SharedUIApp);
                case "mep/launch-heal-runs":      return HudRepairCommands.HealStandardRuns(App.SharedUIApp);
                case "fab/launch-connect-to":
                    return HudRepairCommands.ConnectTo(App.SharedUIApp);

                case "fab/align-3d":
                    // 3D alignment runs interactively through App.SharedUIApp.
                    return HudAlign3DCommands.RunInteractive(App.SharedUIApp);

                // Branch Out
                case "fab/branch-out":            return Services.Routing.FabricationBranchOutActions.Run(uidoc);

                // MEP API connection tools
                case "mep-network/stamp-active-doc":
                    // The stamp and inspect cases receive the Document, while the branch, snap and
                    // identity cases receive the UIDocument.
                    return MepNetworkStampActiveDoc(doc);
                case "mep-network/inspect-active-doc":
                    return MepNetworkInspectActiveDoc(doc);
                case "auto-route/branch-from-selection":
                    return AutoRouteBranchFromSelection(uidoc);
                case "align/snap-to-master":
                    return AlignSnapToMaster(uidoc);
                case "mep-network/show-identity":
                    return MepNetworkShowIdentity(uidoc);

                // Tap & Reroute
                case "tap/left":    return TapInDirection(uidoc, Services.Routing.TapService.TapDirection.Left);
                case "tap/right":   return TapInDirection(uidoc, Services.Routing.TapService.TapDirection.Right);
                case "tap/up":      return TapInDirection(uidoc, Services.Routing.TapService.TapDirection.Up);
                case "tap/down":    return TapInDirection(uidoc, Services.Routing.TapService.TapDirection.Down);
                // "over" maps to Direction.Up and "under" to Direction.Down. The two "around"
                // actions use HorizDirection instead.
                case "reroute/over":  return RerouteInDirection(uidoc, Services.Routing.RerouteService.Direction.Up);
                case "reroute/under": return RerouteInDirection(uidoc, Services.Routing.RerouteService.Direction.Down);
                case "reroute/around-left":  return RerouteAroundDirection(uidoc, Services.Routing.RerouteService.HorizDirection.Left);
                case "reroute/around-right": return RerouteAroundDirection(uidoc, Services.Routing.RerouteService.HorizDirection.Right);

                // ---- Beacon ----
                case "beacon/export":
                    return BeaconExport();
                case "beacon/send-everything":
                    return BeaconSendEverything(payload);
                case "beacon/export-preview":
                    // Export preview defaults: exportScope "view" when absent, both flags true
                    // only when sent as true, ductAreaNumber 1 when absent, and projectName null
                    // when absent. For example, an empty payload yields ("view", false, false, 1,
                    // null).
                    return ExportToBeaconCommand.PreviewExport(
                        App.SharedUIApp,
                        (string)payload?["exportScope"] ?? "view",
                        (bool?)payload?["includeCompletePackages"] == true,
                        (bool?)payload?["ductUseArea"] == true,
                        (int?)payload?["ductAreaNumber"] ?? 1,
                        (string)payload?["projectName"]);
                case "beacon/company-settings":
                {
                    // A null policy gives configured:false, revision 0 and settings null;
                    // otherwise revision comes from the policy, with 0 when it is null.
                    var policy = BeaconCompanyPolicyClient.Load();
                    return new JObject{["ok"]=true,
                        ["configured"]=policy!=null,["revision"]=policy?.Revision??0,
                        ["settings"]=(JObject)policy?.Settings};
                }
                case "beacon/project-name":
                    // The project name is read from the Document by ExportToBeaconCommand.
                    return new JObject{["ok"]=true,
                        ["projectName"]=ExportToBeaconCommand.GetRevitProjectName(doc)};
                case "beacon/issues/load":
                // Load, state and navigate share BeaconIssues, which receives the action text to
                // tell them apart.
                case "beacon/issues/state":
                case "beacon/issues/navigate":
                    return BeaconIssues(doc, uidoc, action, payload);
                case "beacon/export-structural":
                    return BeaconExportStructural();
                case "beacon/live-get":
                    return BeaconLiveStatus();
                case "beacon/live-set":
                {
                    // A missing or null "enabled" turns live sending off. A failure to save is
                    // swallowed, and SettingsChanged and the status reply still run, so the reply
                    // shows what BeaconLiveStatus reports after the change.
                    var bs = BeaconSettings.Load();
                    bs.LiveToMomentum = (bool?)payload?["enabled"] ?? false;
                    try { bs.Save(); } catch { }
                    BeaconLiveService.SettingsChanged();
                    return BeaconLiveStatus();
                }

                // Each point-layout case hands the UIDocument, the Document and, where the handler
                // takes it, the payload.
                case "point-layout/export-cad-background":
                    return PointLayoutExportCadBackground(
                        uidoc, doc, payload);
                case "point-layout/place-lp-points":
                    return PointLayoutPlaceLpPoints(uidoc, doc, payload);
                case "point-layout/place-lp-points-from-fab-selection":
                    return PointLayoutPlaceLpPointsFromFabSelection(uidoc, doc, payload);
                case "point-layout/place-control-points":
                    return PointLayoutPlaceControlPoints(uidoc, doc, payload);
                case "point-layout/place-rod-points":
                    return PointLayoutPlaceRodPoints(
                        uidoc, doc, payload);
                case "point-layout/export-lp-points":
                    return PointLayoutExportLpPoints(uidoc, doc, payload);
                case "point-layout/scan-active-view":
                    // The active-view scan takes no payload and reads only the UIDocument and the
                    // Document.
                    return PointLayoutScanActiveView(uidoc, doc);
                case "point-layout/view-thumbnail":
                    return PointLayoutViewThumbnail(uidoc, doc, payload);
                case "point-layout/stamp-insulation":
                    return PointLayoutStampInsulation(
                        uidoc, doc, payload);

                // ---- Dimensions ----
                case "dimensions/load":      return DimensionsLoad(uidoc);
                case "dimensions/pick-parts":return DimensionsPickParts(uidoc);
                case "dimensions/pick-walls":return DimensionsPickWalls(uidoc);
                case "dimensions/run":       return DimensionsRun(uidoc, payload);
                case "dimensions/scale-fit":
                    // A missing or null "on" saves true. The reply reports the value read back
                    // through Load, not the value sent.
                    DimensionScaleFitSetting.Save((bool?)payload?["on"] ?? true);
                    return new JObject { ["ok"]=true,
                        ["on"]=DimensionScaleFitSetting.Load() };

                // ---- Conduit Racks ----
                case "conduit-racks/context":
                    // The rack context, catalog and plan cases take the UIDocument and, where
                    // needed, the payload.
                    return ConduitRackContext(uidoc);
                case "conduit-racks/project-catalog":
                    return ConduitProjectCatalog(uidoc,payload);
                case "conduit-racks/project-plan":
                    return ConduitProjectPlan(uidoc,payload);
                case "conduit-racks/project-job-start":
                    return ConduitProjectStart(
                        App.SharedUIApp ?? throw new InvalidOperationException(
                            "The native Revit application context is unavailable."),
                        payload);
                case "conduit-racks/project-job-status":
                    // Status and cancel share ConduitProjectStatus, the last argument being false
                    // for status and true for cancel.
                    return ConduitProjectStatus(uidoc, payload, false);
                case "conduit-racks/project-job-cancel":
                    return ConduitProjectStatus(uidoc, payload, true);
                case "conduit-racks/assembly-catalog":
                    return ConduitAssemblyTypes(uidoc,payload);
                case "conduit-racks/project-schedule":
                    return ConduitAssemblyProjectSchedule(
                        uidoc,payload);
                case "conduit-racks/assembly-preview":
                    return ConduitAssemblyPreview(uidoc,payload);
                case "conduit-racks/assembly-accept":
                    // Accept, discard and cleanup-owner share ConduitAssemblyFinish with flag
                    // pairs (true,false), (false,false) and (false,true) in that order.
                    return ConduitAssemblyFinish(uidoc,payload,true,false);
                case "conduit-racks/assembly-create-for-review":
                    return ConduitAssemblyCreateForReview(uidoc,payload);
                case "conduit-racks/assembly-discard":
                    return ConduitAssemblyFinish(uidoc,payload,false,false);
                case "conduit-racks/assembly-cleanup-owner":
                    return ConduitAssemblyFinish(
                        uidoc,payload,false,true);
                case "conduit-racks/network":
                    // The network, corridor, plan, size-schedule, layout and headroom cases each
                    // pass the UIDocument and the payload.
                    return ConduitRackNetwork(uidoc, payload);
                case "conduit-racks/corridors":
                    return ConduitRackCorridors(uidoc, payload);
                case "conduit-racks/plan":
                    return ConduitRackPlan(uidoc, payload);
                case "conduit-racks/size-schedule":
                    return ConduitRackSizeSchedule(uidoc, payload);
                case "conduit-racks/prescribed-layout":
                    return ConduitRackPrescribedLayout(uidoc, payload);
                case "conduit-racks/headroom":
                    return ConduitRackHeadroom(uidoc, payload);

                case "electrical/load":
                    // The load and code-profile cases read data. Schedule creation and zoom work
                    // through the UIDocument, with creation also taking the Document and the
                    // payload.
                    return ElectricalLoad(doc);
                case "electrical/code-profiles":
                    return ElectricalCodeProfiles();
                case "electrical/create-schedule":
                    return ElectricalCreateSchedule(uidoc,doc,payload);
                case "electrical/create-all-schedules":
                    return ElectricalCreateAllSchedules(uidoc,doc);
                case "electrical/zoom":
                    return ElectricalZoom(uidoc,payload);

                // API rack routing
                case "electrical/route-panel":
                    // Routing for a single panel and for all panels both pass the Document and the
                    // payload.
                    return ElectricalRoutePanel(doc, payload);

                case "electrical/route-all":
                    return ElectricalRouteAll(doc, payload);

                // The spreadsheet import and the panel data export both pass the Document and the
                // payload.
                case "electrical/import-xlsx-circuits":
                    return ElectricalImportXlsxCircuits(doc, payload);

                case "electrical/export-panel-data":
                    return ElectricalExportPanelData(doc, payload);

                // Spine workflow picks for API rack routing
                case "electrical/pick-spine":
                    // Spine picking uses the UIDocument, and only the general pick also reads the
                    // payload.
                    return ElectricalPickSpine(uidoc, payload);

                case "electrical/pick-conduit-as-spine":
                    return ElectricalPickConduitAsSpine(uidoc);

                // Bridge rack end-to-end cleanup
                case "electrical/bridge-rack-ends":
                    // The rack-end bridging and the preview, commit, discard and keep steps below
                    // each pass the UIDocument and the payload.
                    return ElectricalBridgeRackEnds(uidoc, payload);

                // Bridge rack preview/commit/discard/keep flow
                case "electrical/bridge-rack-preview":
                    return ElectricalBridgeRackPreview(uidoc, payload);
                case "electrical/bridge-rack-commit":
                    return ElectricalBridgeRackCommit(uidoc, payload);
                case "electrical/bridge-rack-discard":
                    return ElectricalBridgeRackDiscard(uidoc, payload);
                case "electrical/bridge-rack-keep":
                    return ElectricalBridgeRackKeep(uidoc, payload);

                case "host/resize-window":
                {
                    // A missing section becomes an empty string and missing sizes become 0; here
                    // width and height are read as integers. The reply's ok field is
                    // ResizeSection's result, so a refused resize reports ok:false.
                    string hostSection=(string)payload?["section"]??"";
                    int hostWidth=(int?)payload?["width"]??0;
                    int hostHeight=(int?)payload?["height"]??0;
                    bool hostResized=PanelWindow.ResizeSection(
                        hostSection,hostWidth,hostHeight);
                    return new JObject { ["ok"]=hostResized };
                }

                // ---- Fab Rack -> Electrical section ----
                case "fab-rack/context":
                    // The fab-rack context, place and spawn cases use the UIDocument, while the
                    // service and condition lookups read the Document.
                    return FabRackContext(uidoc);
                case "fab-rack/loaded-services":
                    return FabRackLoadedServices(doc);
                case "fab-rack/button-conditions":
                    return FabRackButtonConditions(doc, payload);
                case "fab-rack/place":
                    return FabRackPlace(uidoc, payload);
                case "fab-rack/spawn":
                    return FabRackSpawn(uidoc, payload);
                case "fab-rack/keep-preview":
                    // Keep and discard share FabRackPreviewAction, true keeping the preview and
                    // false discarding it.
                    return FabRackPreviewAction(uidoc, payload, true);
                case "fab-rack/discard-preview":
                    return FabRackPreviewAction(uidoc, payload, false);
                case "electrical/clear-spine-vis":
                    // The spine-vis clear, level list and manual draw cases use the Document,
                    // while select-elements uses the UIDocument.
                    return ElectricalClearSpineVis(doc, payload);
                case "electrical/levels":
                    return ElectricalLevels(doc);
                case "electrical/select-elements":
                    return ElectricalSelectElements(uidoc, payload);
                case "electrical/manual-rack-draw":
                    return ElectricalManualRackDraw(doc, payload);

                // Place Rack Openings.
                case "electrical/place-rack-openings":
                    // Rack openings are placed through the UIDocument with the payload passed on.
                    return ElectricalPlaceRackOpenings(uidoc, payload);

                // Panel load calculator.
                case "electrical/cb-load-panel":
                    // The panel load calculator and the family-type list both read the Document.
                    return ElectricalCbLoadPanel(doc, payload);

                case "electrical/family-types":
                    return ElectricalFamilyTypes(doc);

                // ---------- Properties Inspector ----------
                // These commands return / accept the card JSON
                // shape produced by PropertiesInspectorService.

                case "properties/inspect":
                    // Inspecting the selection reads the live selection through the UIDocument.
                    return FentaRel.Services.PropertiesInspectorService.InspectCurrentSelection(uidoc);

                case "properties/selection-changed":
                    // Same as inspect.
                    return FentaRel.Services.PropertiesInspectorService.InspectCurrentSelection(uidoc);

                case "properties/inspect-by-id":
                {
                    // Enumerate by specific element id (e.g. the view bound to
                    // an open tab), independent of the live Revit selection.
                    long kid=0;
                    // The id is parsed from the token's text with default culture rules; an absent
                    // or unparseable id leaves 0 and is refused. For example, "3417" inspects
                    // ElementId 3417, while "abc" returns the missing-id error.
                    var kidToken=payload?["id"];
                    if (kidToken != null)
                        long.TryParse(kidToken.ToString(), out kid);
                    if (kid == 0)
                        return new JObject { ["ok"]=false, ["error"]="missing id" };
                    return FentaRel.Services.PropertiesInspectorService.InspectById(doc, new ElementId(kid));
                }

                case "properties/set-param":
                {
                    // The element id is parsed like inspect-by-id, 0 meaning missing or
                    // unparseable.
                    long id=0;
                    var idToken = payload?["id"];
                    if (idToken != null) long.TryParse(idToken.ToString(), out id);
                    // Name and value become empty strings when the key is absent.
                    string name = (string)(payload?["name"] ?? "");
                    string value = (string)(payload?["value"] ?? "");
                    long? paramId=null;
                    // paramId stays null for an absent key, a JSON null or text that fails
                    // invariant-culture integer parsing; otherwise it holds the parsed number.
                    var paramIdToken=payload?["paramId"];
                    if (paramIdToken!=null && paramIdToken.Type!=JTokenType.Null
                        && long.TryParse(
                            paramIdToken.ToString(),
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out long parsedParamId))
                        paramId=parsedParamId;
                    string paramGuid=(string)payload?["paramGuid"];
                    // The request needs a non-zero id and either a name or a paramId. For example,
                    // id 42 with an empty name but paramId -1002 is accepted, while id 42 with
                    // neither is refused; paramGuid is never required.
                    if (id == 0 || (string.IsNullOrEmpty(name) && !paramId.HasValue))
                        return new JObject { ["ok"]=false, ["error"]="missing id or name" };
                    return FentaRel.Services.PropertiesInspectorService
                        .SetParameter(doc, new ElementId(id), paramId, paramGuid, name, value);
                }

                case "properties/zoom-to":
                {
                    // Fired when the user clicks an item in the Properties
                    // Inspector picklist — sets the Revit selection AND
                    // zooms the active view to that element so the user
                    // sees what they just clicked.
                    long id=0;
                    var idToken = payload?["id"];
                    // The id is parsed as in the cases above.
                    if (idToken != null) long.TryParse(idToken.ToString(), out id);
                    // A null uidoc gets the same missing-id reply as a bad id.
                    if (id == 0 || uidoc == null)
                        return new JObject { ["ok"]=false, ["error"]="missing id" };
                    try
                    {
                        var eid = new ElementId(id);
                        var idList = new System.Collections.Generic.List<ElementId> { eid };
                        // Selection is set before ShowElements, so the clicked element is both
                        // selected and brought into view. Any exception from either call is turned
                        // into an ok:false reply carrying its message.
                        uidoc.Selection.SetElementIds(idList);
                        uidoc.ShowElements(eid);
                        return new JObject { ["ok"]=true };
                    }
                    catch (Exception ex)
                    {
                        return new JObject { ["ok"]=false, ["error"]=ex.Message };
                    }
                }

case "electrical/strut-families":
    // The strut-family and conduit-type lists read only the Document.
    return ElectricalStrutFamilies(doc);

case "electrical/conduit-types":
    return ElectricalConduitTypes(doc);

case "electrical/bridge-autofix-elbows":
    // Elbow auto-fix receives the Document and the payload.
    return ElectricalBridgeAutofixElbows(doc, payload);

// ---- Assembly tab ----
case "assembly/load":
    // The assembly load and classify cases use the Document, while zoom and use-revit-selection
    // use the UIDocument.
    return AssemblyLoad(doc);

case "assembly/assign":
    return AssemblyAssign(doc, payload);

case "assembly/zoom":
    return AssemblyZoom(uidoc, payload);

case "assembly/auto-classify":
    return AssemblyAutoClassify(doc, payload);
case "assembly/use-revit-selection":
    return AssemblyUseRevitSelection(uidoc);
case "equipment-header/load":
    // The equipment header load and pump pick take the Document and the UIDocument, and the list
    // and build steps take the Document and the payload.
    return EquipmentHeaderLoad(doc,uidoc);
case "equipment-header/pick-pump":
    return EquipmentHeaderPickPump(doc,uidoc);
case "equipment-header/list-buttons":
    return EquipmentHeaderListButtons(doc,payload);
case "equipment-header/list-rfa-families":
    return EquipmentHeaderListRfaFamilies(doc,payload);
case "equipment-header/list-rfa-candidates":
    return EquipmentHeaderListRfaCandidates(doc,payload);
case "equipment-header/build":
    return EquipmentHeaderBuild(doc,payload);
case "equipment-catalog/list":
    // The catalog list comes from EquipmentCatalogStore with no Document, so it is not tied to a
    // project.
    return new JObject{["ok"]=true,["entries"]=EquipmentCatalogStore.ListEntries()};
case "equipment-catalog/save":
    try {
        // Only an object under "entry" is passed, otherwise null. Any exception from SaveEntry
        // becomes an ok:false reply with its message, and on success the reply echoes the stored
        // entry.
        var saved=EquipmentCatalogStore.SaveEntry(payload?["entry"] as JObject);
        return new JObject{["ok"]=true,["entry"]=saved};
    } catch (Exception ex) {
        return new JObject{["ok"]=false,["error"]=ex.Message};
    }
case "equipment-catalog/delete":
    // The reply's ok flag is DeleteEntry's result for the given id, which is null when absent.
    return new JObject{
        ["ok"]=EquipmentCatalogStore.DeleteEntry((string)payload?["id"])};
case "kits/load":
    // The kit load and save cases work on the Document. Delete takes only the payload, and
    // capture, pick-target and place also use the UIDocument.
    return KitHubActions.Load(doc);
case "kits/save":
    return KitHubActions.Save(doc,payload);
case "kits/delete":
    return KitHubActions.Delete(payload);
case "kits/capture":
    return KitHubActions.Capture(doc,uidoc);
case "kits/pick-target":
    return KitHubActions.PickTarget(doc,uidoc);
case "kits/place":
    return KitHubActions.Place(doc,uidoc,payload);

                // RackHanger integration:
                // -- hub/open-panel opens a sidebar tool directly from
                //    Command Center.
                // -- rack/* hand the Revit interactions to RackHangers.
                case "hub/open-panel":
                    // Reached only when PanelNavigationPolicy did not return ApiRequired before
                    // the gate, so on this path the panel opens only after the access gate has
                    // passed.
                    return HubOpenPanel(payload);
                case "rack/build-from-selection":
                    // The rack build and scan cases take only the UIDocument.
                    return RackBuildFromPick(uidoc);
                case "rack/scan-and-place":
                    return RackScanAndPlace(uidoc);
                case "rack/coordinate-preview":
                    // The trapeze coordinator's preview, status and accept steps take the
                    // UIDocument and the payload, while cancel below needs only the payload.
                    return Services.Hangers.TrapezeCoordinator.Preview(
                        uidoc,payload);
                case "rack/coordinate-status":
                    return Services.Hangers.TrapezeCoordinator.Status(
                        uidoc,payload);
                case "rack/coordinate-accept":
                    return Services.Hangers.TrapezeCoordinator.Accept(
                        uidoc,payload);
                case "rack/coordinate-cancel":
                    return Services.Hangers.TrapezeCoordinator.Cancel(
                        payload);

// Hanger auto-placement + level tagging.
case "hangers/place-missing-points":
    // The missing-points, pick and place-all cases use only the UIDocument, while placement on a
    // level also reads the payload.
    return HangersPlaceMissingPoints(uidoc);
case "hangers/auto-place-from-selection":
    return HangersAutoPlaceFromPick(uidoc);
case "hangers/auto-place-on-level":
    return HangersAutoPlaceOnLevel(uidoc, payload);
case "hangers/auto-place-all":
    return HangersAutoPlaceAll(uidoc);
case "hangers/load-levels":
    return HangersLoadLevels(uidoc);
case "app/runtime":
    // The runtime description comes from AppRuntimeService and does not use the Document.
    return Services.AppRuntimeService.ForBridge();
case "auth/status":
    // Status and refresh both call Status, false for a plain status read and true for refresh.
    return Services.Auth.MomentumAuthService.Instance.Status(doc, uidoc, false);
case "auth/refresh":
    return Services.Auth.MomentumAuthService.Instance.Status(doc, uidoc, true);
case "auth/sign-in":
    // Sign-in, sign-out and the two device sign-in steps go through the shared
    // MomentumAuthService.Instance; only sign-in and device-complete pass the payload.
    return Services.Auth.MomentumAuthService.Instance.SignIn(doc, uidoc, payload);
case "auth/sign-out":
    return Services.Auth.MomentumAuthService.Instance.SignOut(doc, uidoc);
case "auth/device-start":
    return Services.Auth.MomentumAuthService.Instance.StartDeviceSignIn(
        doc, uidoc);
case "auth/device-complete":
    return Services.Auth.MomentumAuthService.Instance.CompleteDeviceSignIn(
        doc, uidoc, payload);
case "ductwork/highlight-run":
    // The ductwork highlight, transition and tap-routing cases pass the UIDocument, the Document
    // and the payload.
    return DuctworkHighlightRun(uidoc, doc, payload);
case "ductwork/apply-transition-style":
    return DuctworkApplyTransitionStyle(uidoc,doc,payload);
case "ductwork/route-terminals-to-tap":
    return DuctworkRouteTerminalsToTap(uidoc,doc,payload);
case "ductwork/terminal-drops/load-settings":
    // The terminal drop settings are loaded with no arguments and saved from the payload,
    // independent of the Document.
    return DuctworkLoadDropSettings();
case "ductwork/terminal-drops/save-settings":
    return DuctworkSaveDropSettings(payload);
case "project-standards/load":
    // The project standards load and save cases use the Document, while the clearance check and
    // highlight steps also take the UIDocument.
    return ProjectStandardsLoadAction(doc);
case "project-standards/save":
    return ProjectStandardsSaveAction(doc,payload);
case "project-standards/check-wall-clearance":
    return ProjectStandardsCheckWallClearance(uidoc,doc,payload);
case "project-standards/highlight-plan":
    return ProjectStandardsHighlightPlan(uidoc,doc,payload);
case "project-standards/clear-plan-highlight":
    return ProjectStandardsClearHighlight(uidoc,doc,payload);

                // ---- Assistant ----
                case "assistant/chat":      return new JObject { ["ok"]=false,["error"]="Assistant is disabled in this beta build." };
                case "assistant/execute":   return new JObject { ["ok"]=false,["error"]="Assistant is disabled in this beta build." };

                // ---- System Converter (MECH to FAB) ----
                case "system-converter/list-systems": return SystemConverterListSystems(doc);
                case "system-converter/preflight":    return SystemConverterPreflight(doc, payload);
                case "system-converter/convert":      return SystemConverterConvert(doc, payload);
                case "system-converter/show":         return SystemConverterShow(uidoc, payload);

                default:
                    // Any action with no matching case throws; a null action produces the message
                    // "Unknown action: " with nothing after it.
                    throw new InvalidOperationException("Unknown action: " + action);
            }
        }

    }
}
