/*
 * Handlers for JSON requests from the hub. Each one checks the active Revit document, view or
 * selection, turns the request's JObject into typed inputs, and calls PointLayoutService or
 * InsulationStampService, most of them inside a named Transaction. Every handler answers with a
 * JObject that has an "ok" flag, plus an "error" and counts where they apply. Most failures,
 * including exceptions caught in the handlers, come back as ok=false rather than being thrown to
 * the caller. Saving sleeve settings follows a different path: it merges a partial payload onto
 * the stored settings and writes them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using FentaRel.Services;
using WindowsFormsDialogResult = System.Windows.Forms.DialogResult;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Merges a partial settings payload. Each key that is present and non-null overwrites the
        /// loaded value, and a missing key or a JSON null keeps it, because the nullable cast
        /// yields null and ?? falls back. For example, {"clearanceInches": 1.5} changes only
        /// ClearanceInches and leaves every other setting as loaded.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject SleevesSaveSettings(Newtonsoft.Json.Linq.JObject p)
        {
            // The settings are loaded before the try block, so an exception thrown by Load leaves
            // this method instead of becoming an ok=false response.
            var cur = Models.SleeveSettings.Load(Models.SleeveSettings.DefaultPath);
            try
            {
                // The footing extension is read and checked before any field is assigned, so a
                // rejected value leaves the stored settings untouched and Save is never reached. A
                // non-numeric value makes the cast throw, and the catch below turns that into
                // ok=false with the exception message.
                var footExt = (double?)p?["footingExtensionInches"];
                if (footExt.HasValue && !ValidFootingExtension(footExt.Value))
                    return new Newtonsoft.Json.Linq.JObject
                    {
                        ["ok"] = false,
                        ["error"] = "Footing extension must be between 0 and 48 inches at each end."
                    };

                cur.AutoPlaceEnabled = (bool?)p?["autoPlaceEnabled"] ?? cur.AutoPlaceEnabled;
                cur.SleeveStyle = (string)p?["sleeveStyle"] ?? cur.SleeveStyle;
                cur.ClearanceInches = (double?)p?["clearanceInches"] ?? cur.ClearanceInches;
                cur.InsulationInches = (double?)p?["insulationInches"] ?? cur.InsulationInches;
                cur.InsulationBumpInches = (double?)p?["insulationBumpInches"] ?? cur.InsulationBumpInches;
                cur.IncludeLinkedWalls = (bool?)p?["includeLinkedWalls"] ?? cur.IncludeLinkedWalls;
                cur.DimFrom = (string)p?["dimFrom"] ?? cur.DimFrom;
                cur.TagOnPlaced = (bool?)p?["tagOnPlaced"] ?? cur.TagOnPlaced;
                cur.UseRoundSleeveForRoundDuct = (bool?)p?["useRoundSleeveForRoundDuct"] ?? cur.UseRoundSleeveForRoundDuct;
                cur.UninsulatedClearanceInches = (double?)p?["uninsulatedClearanceInches"] ?? cur.UninsulatedClearanceInches;
                cur.SlabProudInches = (double?)p?["slabProudInches"] ?? cur.SlabProudInches;
                cur.SlabProudUpInches = (double?)p?["slabProudUpInches"] ?? cur.SlabProudUpInches;
                cur.GangPipesEnabled = (bool?)p?["gangPipesEnabled"] ?? cur.GangPipesEnabled;
                cur.GangPipesGapInches = (double?)p?["gangPipesGapInches"] ?? cur.GangPipesGapInches;
                cur.TagSizeAdjustInches = (double?)p?["tagSizeAdjustInches"] ?? cur.TagSizeAdjustInches;
                cur.RoundTagToWholeInch = (bool?)p?["roundTagToWholeInch"] ?? cur.RoundTagToWholeInch;
                cur.PlumbingPipeRules = (bool?)p?["plumbingPipeRules"] ?? cur.PlumbingPipeRules;
                cur.MechPipeRules = (bool?)p?["mechPipeRules"] ?? cur.MechPipeRules;
                cur.MechDuctRules = (bool?)p?["mechDuctRules"] ?? cur.MechDuctRules;
                cur.LinkedWallScope = (string)p?["linkedWallScope"] ?? cur.LinkedWallScope;
                cur.IncludeLinkedFootings = (bool?)p?["includeLinkedFootings"] ?? cur.IncludeLinkedFootings;
                cur.LinkedFootingScope = (string)p?["linkedFootingScope"] ?? cur.LinkedFootingScope;
                cur.FootingIncludeGradeBeams = (bool?)p?["footingIncludeGradeBeams"] ?? cur.FootingIncludeGradeBeams;
                // This reuses the value that was already read and validated above rather than
                // reading the key a second time.
                cur.FootingExtensionInches = footExt ?? cur.FootingExtensionInches;
                cur.StampFirestop = (bool?)p?["stampFirestop"] ?? cur.StampFirestop;
                cur.ProjectFirestopCatalogPath = (string)p?["projectFirestopCatalogPath"] ?? cur.ProjectFirestopCatalogPath;
                // The payload key "placeLayoutPoints" maps to PlaceLayoutPointsOnSleeves, so the
                // key and the property name differ here.
                cur.PlaceLayoutPointsOnSleeves = (bool?)p?["placeLayoutPoints"] ?? cur.PlaceLayoutPointsOnSleeves;
                cur.UseHiltiFireSleeveForRoundPipes = (bool?)p?["useHiltiFireSleeveForRoundPipes"] ?? cur.UseHiltiFireSleeveForRoundPipes;
                cur.HiltiFireSleeveFamily = (string)p?["hiltiFireSleeveFamily"] ?? cur.HiltiFireSleeveFamily;
                // Save runs only after every assignment has succeeded. If a cast throws partway
                // through, the partly changed in-memory object is discarded and nothing is
                // written.
                cur.Save();
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = true };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static Newtonsoft.Json.Linq.JObject PointLayoutExportCadBackground(
            UIDocument uidoc, Document doc, Newtonsoft.Json.Linq.JObject p)
        {
            if (uidoc == null || doc == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active document."
                };
            var view = uidoc.ActiveView;
            if (view == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active view."
                };

            var ids = new List<string>();
            try
            {
                // Category ids are kept as strings. Blank entries are skipped. An entry whose cast
                // to string throws ends the whole loop through the empty catch, so ids keeps only
                // the entries read before it.
                if (p?["categoryIds"] is Newtonsoft.Json.Linq.JArray arr)
                    foreach (var t in arr)
                    {
                        var s = (string)t;
                        if (!string.IsNullOrWhiteSpace(s)) ids.Add(s);
                    }
            }
            catch { }
            // This covers a missing key, a value that is not an array, and an array of only blank
            // entries.
            if (ids.Count == 0)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "Pick at least one category."
                };

            var label = (string)p?["label"] ?? "background";
            // Only "internal", compared case-insensitively, selects internal coordinates. For
            // example, "Internal" gives internal, while "survey" or a missing value gives shared.
            var sharedMode = ((string)p?["coordinateMode"] ?? "shared")
                .ToLowerInvariant() != "internal";

            try
            {
                var svc = new PointLayoutService(doc);
                PointLayoutService.ExportResult res;
                // The transaction is committed whatever res.Ok reports. Only an exception skips
                // Commit, and disposing the transaction without committing rolls it back.
                using (var tx = new Transaction(doc, "FentaRel — Export CAD Background"))
                {
                    tx.Start();
                    res = svc.ExportCadBackground(ids, view, label, sharedMode);
                    tx.Commit();
                }
                // coordinateMode reports the mode that was resolved, not the raw request value.
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = res.Ok,
                    ["path"] = res.Path,
                    ["error"] = res.Error,
                    ["viewName"] = res.ViewName,
                    ["coordinateMode"] = sharedMode ? "shared" : "internal",
                };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        private static Newtonsoft.Json.Linq.JObject PointLayoutPlaceLpPoints(
            UIDocument uidoc, Document doc, Newtonsoft.Json.Linq.JObject p)
        {
            if (uidoc == null || doc == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active document.",
                };
            // The scope is lowercased, so "Selection" also picks the selection path. Any other
            // value, such as "all", falls through to the active-view path.
            var scope = ((string)p?["scope"] ?? "view").ToLowerInvariant();

            List<ElementId> ids;
            try
            {
                if (scope == "selection")
                {
                    // The current selection is narrowed to sleeves, so other selected elements are
                    // ignored. A selection with no sleeves ends up at the empty-list error below.
                    ids = uidoc.Selection.GetElementIds()
                        .Where(id =>
                        {
                            var el = doc.GetElement(id);
                            return el != null && Helpers.ElementHelper.IsSleeve(el);
                        })
                        .ToList();
                }
                else
                {
                    var view = uidoc.ActiveView;
                    if (view == null)
                        return new Newtonsoft.Json.Linq.JObject
                        {
                            ["ok"] = false,
                            ["error"] = "No active view."
                        };
                    // The active view is checked only on this path. The selection path does not
                    // need a view.
                    ids = Helpers.ElementHelper.GetSleeveElementsInView(doc, view)
                        .Select(e => e.Id)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = ex.Message
                };
            }

            // The error text names whichever source, selection or view, came up empty.
            if (ids.Count == 0)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = scope == "selection"
                        ? "No sleeves in current selection."
                        : "No sleeves in active view.",
                };

            try
            {
                var svc = new PointLayoutService(doc);
                PointLayoutService.LpPlaceResult res;
                // As in the export handler, the transaction commits even when the service reports
                // res.Ok false.
                using (var tx = new Transaction(doc, "FentaRel — Place LP Points"))
                {
                    tx.Start();
                    res = svc.PlaceLpPointsAtSleeves(ids);
                    tx.Commit();
                }
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = res.Ok,
                    ["sleevesScanned"] = res.SleevesScanned,
                    ["pointsPlaced"] = res.PointsPlaced,
                    ["error"] = res.Error,
                };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Place LP layout points at every fab part, pipe, duct or MEP family
        /// instance in the current selection.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject PointLayoutPlaceLpPointsFromFabSelection(
            UIDocument uidoc, Document doc, Newtonsoft.Json.Linq.JObject p)
        {
            if (uidoc == null || doc == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active document.",
                };

            List<ElementId> ids;
            try
            {
                // Only the current selection is considered, whatever the request contains. The
                // checks run in order and the first match admits the element.
                ids = uidoc.Selection.GetElementIds()
                    .Where(id =>
                    {
                        var el = doc.GetElement(id);
                        if (el == null) return false;
                        // Plumbing pipes derive from MEPCurve, so they're caught here.
                        if (el is FabricationPart) return true;
                        if (el is MEPCurve) return true;
                        // A family instance is admitted only when it has an MEPModel. Any other
                        // family instance, like every other element type, is dropped.
                        if (el is FamilyInstance fi && fi.MEPModel != null) return true;
                        return false;
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }

            if (ids.Count == 0)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "Select one or more fabrication parts / pipes / ducts in Revit first.",
                };

            try
            {
                var svc = new PointLayoutService(doc);
                PointLayoutService.LpPlaceResult res;
                using (var tx = new Transaction(doc, "FentaRel — Place LP Points from Fab Selection"))
                {
                    tx.Start();
                    // The active view goes to the service without the null check that the sleeve
                    // handlers make.
                    res = svc.PlaceLpPointsAtFabParts(ids, uidoc.ActiveView);
                    tx.Commit();
                }
                // The shared LpPlaceResult type is reused, so its SleevesScanned count is reported
                // under the name partsScanned.
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = res.Ok,
                    ["partsScanned"] = res.SleevesScanned,
                    ["pointsPlaced"] = res.PointsPlaced,
                    ["error"] = res.Error,
                };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Count elements per category in the active view.</summary>
        private static Newtonsoft.Json.Linq.JObject PointLayoutScanActiveView(
            UIDocument uidoc, Document doc)
        {
            if (uidoc == null || doc == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active document.",
                };
            var view = uidoc.ActiveView;
            if (view == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active view."
                };
            try
            {
                var svc = new PointLayoutService(doc);
                // No transaction is opened here. The service receives only the view and returns
                // category-name counts.
                var counts = svc.ScanActiveViewCategories(view);
                var bag = new Newtonsoft.Json.Linq.JObject();
                // Each category name becomes a property of the "counts" object, with its count as
                // the value.
                foreach (var kv in counts) bag[kv.Key] = kv.Value;
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = true,
                    ["counts"] = bag,
                    ["viewName"] = view.Name,
                };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = ex.Message
                };
            }
        }

        /// <summary>Export a thumbnail of the active view and return it as a data URI.</summary>
        private static Newtonsoft.Json.Linq.JObject PointLayoutViewThumbnail(
            UIDocument uidoc, Document doc, Newtonsoft.Json.Linq.JObject p)
        {
            if (uidoc == null || doc == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active document."
                };
            var view = uidoc.ActiveView;
            if (view == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active view."
                };
            // The default is 900. A supplied value is clamped to the range 200–2000, so 50 becomes
            // 200 and 5000 becomes 2000. A value that cannot be cast to int throws inside the
            // empty catch, and the default stays.
            int maxPixels = 900;
            try
            {
                var n = (int?)p?["maxPixels"];
                if (n.HasValue) maxPixels = Math.Max(200, Math.Min(2000, n.Value));
            }
            catch { }
            try
            {
                var svc = new PointLayoutService(doc);
                // The thumbnail export runs without a transaction.
                var res = svc.ExportActiveViewThumbnail(view, maxPixels);
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = res.Ok,
                    ["dataUri"] = res.DataUri,
                    ["filePath"] = res.FilePath,
                    ["error"] = res.Error,
                    ["viewName"] = res.ViewName,
                    ["viewType"] = res.ViewType,
                };
            }
            catch (Exception ex)
            {
                // The exception's type name is prefixed so the caller can tell kinds of failure
                // apart, e.g. "InvalidOperationException: ...".
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = ex.GetType().Name + ": " + ex.Message
                };
            }
        }

        /// <summary>
        /// Stamp insulation specs on the parts in the requested scope; the
        /// transaction is rolled back when stamping fails.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject PointLayoutStampInsulation(
            UIDocument uidoc, Document doc, Newtonsoft.Json.Linq.JObject p)
        {
            if (uidoc == null || doc == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active document."
                };

            // The lowercased scope string is passed to StampAll as it is. This handler does not
            // check it.
            var scope = ((string)p?["scope"] ?? "view").ToLowerInvariant();
            List<ElementId> selectionIds = null;
            try
            {
                // The selection is always read, whatever the scope. If reading it throws, an empty
                // list is passed instead of null.
                selectionIds = uidoc.Selection.GetElementIds().ToList();
            }
            catch { selectionIds = new List<ElementId>(); }

            try
            {
                var svc = new InsulationStampService(doc.Application, doc);
                InsulationStampService.StampResult res;
                using (var tx = new Transaction(doc, "FentaRel — Capture insulation specs"))
                {
                    tx.Start();
                    res = svc.StampAll(scope, uidoc.ActiveView, selectionIds);
                    // This guarantees that a failed result always carries an error message, even
                    // when the service left Error empty.
                    if (!res.Ok && string.IsNullOrEmpty(res.Error))
                        res.Error = "Insulation stamp failed.";
                    if (res.Ok) tx.Commit();
                    else tx.RollBack();
                }
                var result = new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = res.Ok,
                    ["partsScanned"] = res.PartsScanned,
                    ["partsStamped"] = res.PartsStamped,
                    ["partsCleared"] = res.PartsCleared,
                    ["partsSkipped"] = res.PartsSkipped,
                    ["error"] = res.Error,
                };
                return result;
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = ex.GetType().Name + ": " + ex.Message,
                };
            }
        }

        /// <summary>Place LP survey control points from user-supplied
        /// coordinates, in shared or internal coordinates.</summary>
        private static Newtonsoft.Json.Linq.JObject PointLayoutPlaceControlPoints(
            UIDocument uidoc, Document doc, Newtonsoft.Json.Linq.JObject p)
        {
            // Only the document is required here. Control points come from the request
            // coordinates, not from a view or a selection.
            if (doc == null)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No active document.",
                };
            var points = p?["points"] as Newtonsoft.Json.Linq.JArray;
            if (points == null || points.Count == 0)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No coordinate rows were provided.",
                };

            var coordMode = ((string)p?["coordinateMode"] ?? "shared").ToLowerInvariant();
            // Any unrecognised mode falls back to shared. For example, "local" becomes "shared"
            // and "INTERNAL" becomes "internal".
            if (coordMode != "shared" && coordMode != "internal") coordMode = "shared";
            var specs = new List<PointLayoutService.ControlPointSpec>();
            int skipped = 0;
            // Each row must be a JSON object with numeric easting, northing and elevation values.
            // Every row that fails is counted in skipped and contributes no spec.
            foreach (var item in points)
            {
                var obj = item as Newtonsoft.Json.Linq.JObject;
                if (obj == null) { skipped++; continue; }
                // A present but non-numeric coordinate makes the cast throw, and that row is then
                // counted as skipped.
                double? era, nor, ele;
                try
                {
                    era = (double?)obj["easting"];
                    nor = (double?)obj["northing"];
                    ele = (double?)obj["elevation"];
                }
                catch { skipped++; continue; }
                // A missing or null coordinate skips the row. For example,
                // {"easting":100,"northing":200} has no elevation and is skipped.
                if (!era.HasValue || !nor.HasValue || !ele.HasValue) { skipped++; continue; }
                // Code and Description default to an empty string when absent and are trimmed.
                // They never make a row invalid.
                specs.Add(new PointLayoutService.ControlPointSpec
                {
                    Code = ((string)obj["code"] ?? "").Trim(),
                    Easting = era.Value,
                    Northing = nor.Value,
                    Elevation = ele.Value,
                    Description = ((string)obj["description"] ?? "").Trim(),
                });
            }
            // rowsSkipped tells the caller how many rows failed parsing when none were usable.
            if (specs.Count == 0)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = false,
                    ["error"] = "No valid coordinate rows found.",
                    ["rowsSkipped"] = skipped,
                };

            try
            {
                var svc = new PointLayoutService(doc);
                PointLayoutService.ControlPointPlaceResult res;
                using (var tx = new Transaction(doc, "FentaRel — Place Control Points"))
                {
                    tx.Start();
                    res = svc.PlaceControlPointsAtCoordinates(specs, coordMode);
                    // Commit runs even if res.Ok is false. Only an exception from the service
                    // leaves the transaction uncommitted.
                    tx.Commit();
                }
                // The skipped count combines rows rejected by the service with rows rejected
                // during parsing. For example, 10 rows with 2 malformed and 1 skipped by the
                // service give rowsReceived 10, rowsValid 8 and pointsSkipped 3.
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["ok"] = res.Ok,
                    ["pointsPlaced"] = res.PointsPlaced,
                    ["pointsSkipped"] = res.PointsSkipped + skipped,
                    ["rowsReceived"] = points.Count,
                    ["rowsValid"] = specs.Count,
                    ["mode"] = coordMode,
                    ["error"] = res.Error,
                };
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
