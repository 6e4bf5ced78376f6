/*
 * Holds the hub command's handlers, each of which answers the web page with a JObject that carries
 * an "ok" flag. They cover picking fabrication parts and walls, placing dimensions, summarizing
 * flex duct and air terminal sizes, and keeping a per-user store of areas. The pick handlers
 * return element ids as plain numbers, and SettingsFromPayload reads numbers in that same form
 * from the "selectedIds" and "pickedWallIds" keys when it builds the DimensionSettings that
 * DimensionsRun uses. Errors come back as "ok": false with a message instead of being thrown,
 * while a cancelled pick counts as success with no ids. Areas live in a JSON file under the user
 * data folder, and loading them also returns grid and link extents for drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Interop;
using FentaRel.Models;
using FentaRel.Services;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ════════════════ Dimensions ════════════════

        /// <summary>Prompt the user to pick MEP Fabrication parts in the document (ESC = cancel).</summary>
        static JObject DimensionsPickParts(UIDocument uidoc)
        {
            // Without a UI document there is no selection to prompt on, so the handler returns an
            // error before any picking starts.
            if (uidoc == null)
                return new JObject { ["ok"] = false, ["error"] = "No UI document." };
            try
            {
                // PickObjects blocks until the user presses Finish or ESC. ESC raises
                // OperationCanceledException, which is handled below. FabPartSelectionFilter
                // decides which elements can be picked.
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new FabPartSelectionFilter(),
                    "Pick MEP Fabrication parts (drag to crossing-window) — Finish when done");
                // Ids go back as their long values so they can be written into JSON and later
                // rebuilt with new ElementId(long).
                var ids = refs.Select(r => r.ElementId.Value).ToArray();

                // Select the picked parts so the user sees what was picked
                try
                {
                    // Highlighting the picked parts is best effort only: if it fails, the ids are
                    // still returned.
                    uidoc.Selection.SetElementIds(refs.Select(r => r.ElementId).ToList());
                }
                catch { }

                return new JObject
                {
                    ["ok"] = true,
                    ["ids"] = new JArray(ids.Cast<object>().ToArray()),
                    ["count"] = ids.Length
                };
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancelled pick still reports ok true, with an empty list and a "cancelled"
                // flag, so the page can tell a cancel from a real error.
                return new JObject { ["ok"] = true, ["ids"] = new JArray(), ["count"] = 0, ["cancelled"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Prompt the user to pick reference walls (ESC = cancel).</summary>
        static JObject DimensionsPickWalls(UIDocument uidoc)
        {
            if (uidoc == null)
                return new JObject { ["ok"] = false, ["error"] = "No UI document." };
            try
            {
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    "Pick reference walls (drag to crossing-window) — Finish when done");
                // Unlike the parts picker, this one leaves the Revit selection unchanged after the
                // walls are picked.
                var ids = refs.Select(r => r.ElementId.Value).ToArray();
                return new JObject
                {
                    ["ok"] = true,
                    ["ids"] = new JArray(ids.Cast<object>().ToArray()),
                    ["count"] = ids.Length
                };
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new JObject { ["ok"] = true, ["ids"] = new JArray(), ["count"] = 0, ["cancelled"] = true };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Turns the payload into settings, places dimensions in the active view inside one
        /// transaction, and reports the counts and diagnostics back to the page.
        /// </summary>
        static JObject DimensionsRun(UIDocument uidoc, JObject payload)
        {
            if (uidoc == null)
                return new JObject { ["ok"] = false, ["error"] = "No UI document." };
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;
            if (view == null)
                return new JObject { ["ok"] = false, ["error"] = "No active view." };
            // Redirect instead of dimensioning in 3D, schedule or sheet views.
            if (view is View3D || view is ViewSchedule || view is ViewSheet)
                return new JObject { ["ok"] = false,
                    ["error"] = "Run from a plan, section, or elevation view (not 3D / schedule / sheet)." };

            try
            {
                var settings = SettingsFromPayload(uidoc, doc, payload);
                // Layout and point options that do not fit together are rejected here, before the
                // transaction, so nothing is written to the model.
                var compatError = settings.LayoutPointCompatibilityError();
                if (compatError != null)
                    return new JObject { ["ok"] = false, ["error"] = compatError };
                var service = new DimensionService(doc, view);
                int created;
                DimensionDiagnostics diag;
                // Every dimension from one run lands in a single transaction, so the run can be
                // undone in one step.
                using (var tx = new Transaction(doc, "FentaRel - Place Dimensions"))
                {
                    tx.Start();
                    created = service.CreateFabricationDimensions(settings);
                    // The diagnostics are taken straight after creation, while the service still
                    // holds this run's results.
                    diag    = service.LastDiagnostics;
                    // If the transaction does not commit, this throw sends control to the catch
                    // below. The reply then has ok false and no created count, because nothing was
                    // confirmed.
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "Revit did not commit the dimension run. No completed dimensions were confirmed.");
                }

                // LastDiagnostics may be null, so every diagnostic field falls back to 0 or an
                // empty value rather than failing.
                var result = new JObject
                {
                    ["ok"]                  = true,
                    ["created"]             = created,
                    ["xCreated"]            = diag?.XCreated ?? 0,
                    ["yCreated"]            = diag?.YCreated ?? 0,
                    ["targetCount"]         = diag?.TargetCount ?? 0,
                    ["datumCount"]          = diag?.DatumCount ?? 0,
                    ["failureStage"]        = diag?.FailureStage.ToString() ?? "",
                    ["anchorsRequested"]    = diag?.AnchorsRequested ?? 0,
                    ["anchorsDimensioned"]  = diag?.AnchorsDimensioned ?? 0,
                    ["skippedFar"]          = diag?.SkippedFar ?? 0,
                    ["refsDropped"]         = diag?.RefsDropped ?? 0,
                    ["warnings"]            = new JArray(diag?.Warnings ?? new List<string>()),
                    ["refitted"]            = diag?.Refitted ?? 0,
                    ["refittedNote"]        = diag?.RefittedNote() ?? "",
                };
                // A run that creates nothing still returns ok true but gains an "error" text. For
                // example, with 5 targets and 0 datums the message reads "No dimensions created —
                // stage: …. Targets: 5, datums: 0.", and the AlreadyDimensioned stage gets its own
                // message instead.
                if (created == 0 && diag != null)
                    result["error"] = diag.FailureStage == DimFailStage.AlreadyDimensioned
                        ? diag.AlreadyDimensionedMessage()
                        : $"No dimensions created — stage: {diag.FailureStage}. " +
                          $"Targets: {diag.TargetCount}, datums: {diag.DatumCount}." +
                          (diag.Refitted > 0 ? " " + diag.RefittedNote() : "");
                return result;
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        static DimensionSettings SettingsFromPayload(UIDocument uidoc, Document doc, JObject p)
        {
            var s = new DimensionSettings();
            // Text options are matched without regard to case, so "x" selects X. A missing or
            // unknown value falls back to Both.
            var dir = (string)p?["direction"] ?? "Both";
            s.Direction = dir.Equals("X", StringComparison.OrdinalIgnoreCase) ? DimDirection.X
                        : dir.Equals("Y", StringComparison.OrdinalIgnoreCase) ? DimDirection.Y
                        : dir.Equals("Aligned", StringComparison.OrdinalIgnoreCase) ? DimDirection.Aligned
                        : DimDirection.Both;
            // Anything other than Grids, StudWalls or PickedWalls, including a missing key, means
            // Walls.
            var rt = (string)p?["refType"] ?? "Walls";
            s.RefType = rt.Equals("Grids", StringComparison.OrdinalIgnoreCase) ? DimRefType.Grids
                      : rt.Equals("StudWalls", StringComparison.OrdinalIgnoreCase) ? DimRefType.StudWalls
                      : rt.Equals("PickedWalls", StringComparison.OrdinalIgnoreCase) ? DimRefType.PickedWalls
                      : DimRefType.Walls;
            var mode = (string)p?["mode"] ?? "Continuous";
            s.Mode = mode.Equals("Baseline", StringComparison.OrdinalIgnoreCase)
                ? DimMode.Baseline
                : DimMode.Continuous;
            // With a null payload, p?[...] yields null, so each flag takes the default after ??.
            s.UseLinkedModel = (bool?)p?["useLinkedModel"] ?? false;
            s.IncludeHostWithLink = (bool?)p?["includeHostWithLink"] ?? false;
            // Only "Centerline" selects centerline anchors. Any other value, or none at all, uses
            // Connectors.
            s.AnchorMode = string.Equals((string)p?["anchorMode"], "Centerline", StringComparison.OrdinalIgnoreCase)
                ? DimAnchorMode.Centerline
                : DimAnchorMode.Connectors;
            var grp = (string)p?["grouping"] ?? "";
            // Only "Parts" groups by part. Everything else, including the empty default, groups by
            // runs.
            s.Grouping = string.Equals(grp, "Parts", StringComparison.OrdinalIgnoreCase)
                ? DimGrouping.Parts : DimGrouping.Runs;
            var rl = (string)p?["runLayout"] ?? "";
            // An empty or unknown run layout gives Lines.
            s.RunLayout = rl.Equals("Strings", StringComparison.OrdinalIgnoreCase) ? DimRunLayout.Strings
                        : rl.Equals("Locate",  StringComparison.OrdinalIgnoreCase) ? DimRunLayout.Locate
                        : DimRunLayout.Lines;
            var wr = (string)p?["wallReference"] ?? "";
            // Wall faces are used only when named. The default reference is the wall centerline.
            s.WallReference = wr.Equals("NearestFace", StringComparison.OrdinalIgnoreCase) ? DimWallReference.NearestFace
                            : wr.Equals("CoreCenterline", StringComparison.OrdinalIgnoreCase) ? DimWallReference.CoreCenterline
                            : wr.Equals("NearestCoreFace", StringComparison.OrdinalIgnoreCase) ? DimWallReference.NearestCoreFace
                            : DimWallReference.Centerline;
            // An id of zero or below leaves LinkInstanceId unset, so no link instance is named.
            long li = (long?)p?["linkInstanceId"] ?? 0;
            if (li > 0) s.LinkInstanceId = new ElementId(li);
            // EntireView defaults to true, so a payload that leaves it out dimensions the whole
            // view.
            s.EntireView     = (bool?)p?["entireView"] ?? true;

            // Selected element IDs from the webapp
            var selIds = p?["selectedIds"] as JArray;
            // Ids sent in the payload take priority over whatever is selected in Revit at the
            // moment.
            if (selIds != null && selIds.Count > 0)
            {
                s.SelectedIds = selIds
                    .Select(t => new ElementId((long)t))
                    .ToList();
            }
            else if (!s.EntireView)
            {
                // Fall back to Revit's live UI selection when the webapp sent
                // "selected only" but no ids — otherwise it would silently
                // dimension the whole view.
                try
                {
                    // If reading the live selection throws, SelectedIds keeps the value
                    // DimensionSettings gave it.
                    s.SelectedIds = uidoc.Selection.GetElementIds().ToList();
                }
                catch { }
            }

            // Picked wall IDs from the webapp (PickedWalls mode)
            var pickedWalls = p?["pickedWallIds"] as JArray;
            // Picked wall ids are set only when the payload has at least one. An empty array
            // leaves the settings default unchanged.
            if (pickedWalls != null && pickedWalls.Count > 0)
            {
                s.PickedWallIds = pickedWalls
                    .Select(t => new ElementId((long)t))
                    .ToList();
            }
            // Every category flag defaults to included except equipment, which has to be asked
            // for.
            s.IncludeFabParts     = (bool?)p?["includeFabParts"]     ?? true;
            s.IncludePipes        = (bool?)p?["includePipes"]        ?? true;
            s.IncludeDucts        = (bool?)p?["includeDucts"]        ?? true;
            s.IncludeFittings     = (bool?)p?["includeFittings"]     ?? true;
            s.IncludeAccessories  = (bool?)p?["includeAccessories"]  ?? true;
            s.IncludeEquipment    = (bool?)p?["includeEquipment"]    ?? false;
            s.IncludeSloped       = (bool?)p?["includeSloped"]       ?? true;
            s.IncludeVertical     = (bool?)p?["includeVertical"]     ?? true;
            var colorHex = (string)p?["colorHex"] ?? "";
            // Only the exact "#RRGGBB" form is parsed. For example, "#FF8000" gives (255, 128, 0).
            if (!string.IsNullOrWhiteSpace(colorHex) && colorHex.StartsWith("#") && colorHex.Length == 7)
            {
                try
                {
                    byte cr = Convert.ToByte(colorHex.Substring(1, 2), 16);
                    byte cg = Convert.ToByte(colorHex.Substring(3, 2), 16);
                    byte cb = Convert.ToByte(colorHex.Substring(5, 2), 16);
                    // The color is assigned only after all three channels parse. A bad hex digit
                    // throws FormatException, which is caught, so the default color stays.
                    s.DimensionColor = (cr, cg, cb);
                }
                catch { }
            }
            // -1 stands for "not sent". A pull distance of 0 is accepted because the test is >= 0.
            double maxPull = (double?)p?["maxPullDistance"] ?? -1;
            if (maxPull >= 0) s.MaxPullDistance = maxPull;
            double cluster = (double?)p?["clusterTolerance"] ?? -1;
            // The cluster tolerance must be above zero, so a value of 0 is ignored, unlike the
            // pull distance.
            if (cluster > 0) s.ClusterTolerance = cluster;
            return s;
        }

        // ════════════════ Equipment Params Summary ════════════════
        static JObject EquipmentParamsSummary(Document doc)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };

            // Maps each size label to the number of flex ducts with that size and their summed
            // length in feet.
            var flexBySize = new Dictionary<string, (int count, double length)>(StringComparer.Ordinal);
            try
            {
                foreach (FlexDuct fd in new FilteredElementCollector(doc).OfClass(typeof(FlexDuct)).Cast<FlexDuct>())
                {
                    try
                    {
                        double diam  = 0.0; double width = 0.0; double height = 0.0;
                        // Each size property is read in its own try, so one property that is
                        // unavailable for a duct's shape does not stop the others.
                        try { diam  = fd.Diameter; } catch { }
                        try { width = fd.Width;    } catch { }
                        try { height= fd.Height;   } catch { }
                        string size;
                        // Revit's internal units are feet, so multiplying by 12 gives inches. A
                        // 0.5 ft diameter gives "⌀6\"", and a 1.0 by 0.6667 ft duct gives 12.0 by
                        // 8.0004, shown as "12\"×8\"".
                        if (diam > 0.0)        size = "⌀" + Math.Round(diam * 12.0, 1).ToString("0.#") + "\"";
                        else if (width > 0 && height > 0)
                            size = Math.Round(width * 12.0, 1).ToString("0.#") + "\"×" +
                                   Math.Round(height * 12.0, 1).ToString("0.#") + "\"";
                        else                   size = "—";

                        double length = 0.0;
                        try
                        {
                            var len = fd.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                            if (len != null) length = len.AsDouble();
                        }
                        catch { }
                        // When the length parameter is missing or zero, the length is taken from
                        // the location curve instead.
                        if (length <= 0.0)
                        {
                            try
                            {
                                var loc = fd.Location as LocationCurve;
                                if (loc != null && loc.Curve != null) length = loc.Curve.Length;
                            }
                            catch { }
                        }
                        // Ducts of the same size add together. For example, two 6" ducts of 10 ft
                        // and 4 ft give count 2 and length 14.
                        if (!flexBySize.TryGetValue(size, out var cur)) cur = (0, 0.0);
                        flexBySize[size] = (cur.count + 1, cur.length + length);
                    }
                    catch { }
                }
            }
            catch { }
            var flexList = new JArray();
            double flexTotalLen = 0.0;
            int flexTotalCount = 0;
            // Sizes are listed longest total first. Totals add up the unrounded lengths and are
            // rounded only once, at the end.
            foreach (var kv in flexBySize.OrderByDescending(kv => kv.Value.length))
            {
                flexList.Add(new JObject {
                    ["size"] = kv.Key, ["count"] = kv.Value.count,
                    ["totalLengthFt"] = Math.Round(kv.Value.length, 1) });
                flexTotalCount += kv.Value.count;
                flexTotalLen   += kv.Value.length;
            }

            // Parameter names are tried in order, and the first one with a non-empty value
            // supplies the size.
            var neckCandidates = new[] { "Neck Size", "SHOP_NeckSize", "Neck Diameter", "Neck" };
            var faceCandidates = new[] { "Face Size", "SHOP_FaceSize", "Face Dimensions", "Face" };

            // The keys ignore case, and values are trimmed first, so "6x6" and " 6X6" are counted
            // together.
            var neckSizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var faceSizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int totalTerminals = 0;
            try
            {
                var cat = BuiltInCategory.OST_DuctTerminal;
                foreach (var el in new FilteredElementCollector(doc)
                    .OfCategory(cat).WhereElementIsNotElementType())
                {
                    // Every terminal instance is counted, including those with no size parameter.
                    // Those go under "—".
                    totalTerminals++;
                    string neck = ReadFirstNonEmptyParam(el, neckCandidates);
                    string face = ReadFirstNonEmptyParam(el, faceCandidates);
                    string neckKey = string.IsNullOrEmpty(neck) ? "—" : neck.Trim();
                    string faceKey = string.IsNullOrEmpty(face) ? "—" : face.Trim();
                    neckSizes[neckKey] = neckSizes.TryGetValue(neckKey, out var a) ? a + 1 : 1;
                    faceSizes[faceKey] = faceSizes.TryGetValue(faceKey, out var b) ? b + 1 : 1;
                }
            }
            catch { }
            var neckList = new JArray();
            foreach (var kv in neckSizes.OrderByDescending(kv => kv.Value))
                neckList.Add(new JObject { ["size"] = kv.Key, ["count"] = kv.Value });
            var faceList = new JArray();
            foreach (var kv in faceSizes.OrderByDescending(kv => kv.Value))
                faceList.Add(new JObject { ["size"] = kv.Key, ["count"] = kv.Value });

            return new JObject
            {
                ["ok"] = true,
                ["flex"] = flexList,
                ["flexTotalCount"] = flexTotalCount,
                ["flexTotalLengthFt"] = Math.Round(flexTotalLen, 1),
                ["airTerminalsByNeck"] = neckList,
                ["airTerminalsByFace"] = faceList,
                ["airTerminalCount"] = totalTerminals,
                ["neckParamCandidates"] = new JArray(neckCandidates),
                ["faceParamCandidates"] = new JArray(faceCandidates)
            };
        }

        /// <summary>
        /// Returns the value of the first listed parameter that gives non-empty text, or "" if none
        /// does. A name whose lookup or read throws is skipped.
        /// </summary>
        static string ReadFirstNonEmptyParam(Element el, string[] names)
        {
            foreach (var n in names)
            {
                try
                {
                    var p = FFParamCompat.GetFF(el, n);
                    if (p == null) continue;
                    // Text parameters are read raw, while other storage types use AsValueString,
                    // which gives the value as formatted text.
                    if (p.StorageType == StorageType.String)
                    {
                        var s = p.AsString();
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                    else
                    {
                        var vs = p.AsValueString();
                        if (!string.IsNullOrEmpty(vs)) return vs;
                    }
                }
                catch { }
            }
            return "";
        }

        // ═══════════════════════════════════════════════════════════════════════
        //  AREAS  —  persistent FF-area store + pull helpers
        //  JSON file is per-user (different people may pull different areas).
        // ═══════════════════════════════════════════════════════════════════════
        static string AreasJsonPath => Path.Combine(App.UserDataDir, "Areas.json");

        static JObject AreasLoad(Document doc)
        {
            // If the file is missing, does not parse, or has no "areas" array, the load still
            // succeeds with an empty list.
            var arr = new JArray();
            try
            {
                if (File.Exists(AreasJsonPath))
                {
                    var root = JObject.Parse(File.ReadAllText(AreasJsonPath));
                    arr = root["areas"] as JArray ?? new JArray();
                }
            }
            catch { }
            // Grids and link extents are added only when a document is open. Otherwise they are
            // empty arrays.
            return new JObject {
                ["ok"]    = true,
                ["areas"] = arr,
                ["grids"] = doc != null ? ExtractGrids(doc) : new JArray(),
                ["links"] = doc != null ? ExtractLinkBboxes(doc) : new JArray()
            };
        }

        static JObject AreasSave(JObject payload)
        {
            // The payload must carry an "areas" array, or nothing is written.
            var arr = payload?["areas"] as JArray;
            if (arr == null)
                return new JObject { ["ok"]=false, ["error"]="Missing 'areas' array." };
            try
            {
                // The user data folder is created if needed, so the first save does not fail on a
                // missing directory.
                Directory.CreateDirectory(Path.GetDirectoryName(AreasJsonPath)!);
                var root = new JObject { ["areas"] = arr };
                // The whole file is rewritten with the given array. Areas that were saved before
                // but are not in this payload are lost.
                File.WriteAllText(AreasJsonPath, root.ToString(Newtonsoft.Json.Formatting.Indented));
                return new JObject { ["ok"]=true, ["count"]=arr.Count };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"]=false, ["error"]=ex.Message };
            }
        }

        /// <summary>Linked revit instances' bounding boxes (ft) for draw-canvas backdrop.</summary>
        static JArray ExtractLinkBboxes(Document doc)
        {
            var arr = new JArray();
            try
            {
                foreach (RevitLinkInstance rli in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    try
                    {
                        // Passing null asks for the instance's model bounding box rather than one
                        // tied to a view. A link with no box is skipped.
                        BoundingBoxXYZ bb = rli.get_BoundingBox(null);
                        if (bb == null) continue;
                        // Only the plan X and Y extents are sent, rounded to 3 decimals. A link
                        // whose read fails is left out without affecting the others.
                        arr.Add(new JObject {
                            ["name"] = rli.Name ?? "",
                            ["minX"] = Math.Round(bb.Min.X, 3), ["minY"] = Math.Round(bb.Min.Y, 3),
                            ["maxX"] = Math.Round(bb.Max.X, 3), ["maxY"] = Math.Round(bb.Max.Y, 3)
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return arr;
        }
    }
}
