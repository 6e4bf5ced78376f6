/*
 * Serves the hub's equipment, assembly and panel-navigation requests by reading Revit elements
 * into JSON objects and writing parameter values back from JSON payloads. The loaders collect
 * elements by category or class and read labels through FFParamCompat.GetFF. Each read is guarded
 * on its own, so one bad parameter blanks only that field. The writers take element ids as decimal
 * strings, parse them to long and run their writes inside one Transaction per call. They tally
 * per-element outcomes instead of stopping at the first bad element, and AssemblyAssign and the
 * auto-classify apply path share TryWrite. HubOpenPanel checks a path/tool pair through
 * PanelNavigationPolicy before asking the pane to open that section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Drawing;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Helpers;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        // ---- equipment params panel ----
        /// <summary>
        /// Numbered-equipment census for the Equipment Params panel: every
        /// mechanical-equipment and duct-terminal instance with its family,
        /// type, and the same project labels the dimension tools use (Mark,
        /// SHOP_Handing, Size — via FFParamCompat), plus the level and the
        /// distinct family names so the panel can offer a bulk-rename
        /// field. Ids serialize as strings (int64).
        /// </summary>
        private static JObject EquipmentParamsLoad(Document doc)
        {
            // The error reply still carries an empty items array, so it has the same items key as
            // a success reply.
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document.", ["items"] = new JArray() };

            var items = new JArray();
            // Family names are deduplicated case-insensitively: "AHU" and "ahu" collapse to
            // whichever spelling is seen first.
            var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only these two categories are scanned. Each item records its category without the
            // OST_ prefix, e.g. "MechanicalEquipment" or "DuctTerminal".
            var cats = new[]
            {
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_DuctTerminal,
            };
            try
            {
                foreach (var cat in cats)
                {
                    // WhereElementIsNotElementType keeps placed instances and drops family types,
                    // so each item is one element in the model.
                    foreach (var el in new FilteredElementCollector(doc)
                                 .OfCategory(cat)
                                 .WhereElementIsNotElementType())
                    {
                        if (el == null) continue;
                        // Every field starts as "" so a failed read below leaves an empty string
                        // in the JSON rather than null.
                        string family = "", type = "", mark = "", handing = "",
                               size = "", level = "";
                        try
                        {
                            // Family instances take family and type from their symbol. Any other
                            // element uses its own name as the family and leaves type blank.
                            if (el is FamilyInstance fi)
                            {
                                family = fi.Symbol?.Family?.Name ?? "";
                                type = fi.Symbol?.Name ?? "";
                            }
                            else
                            {
                                family = el.Name ?? "";
                            }
                        }
                        catch { }
                        // Each label has its own try, so a failure on one does not lose the
                        // others. AsString yields null for parameters not stored as text, which
                        // becomes "" here.
                        try { mark = FFParamCompat.GetFF(el, "Mark")?.AsString() ?? ""; } catch { }
                        try { handing = FFParamCompat.GetFF(el, "SHOP_Handing")?.AsString() ?? ""; } catch { }
                        try { size = FFParamCompat.GetFF(el, "Size")?.AsString() ?? ""; } catch { }
                        try
                        {
                            // Elements with no level, i.e. InvalidElementId, keep level as "".
                            var lid = el.LevelId;
                            if (lid != null && lid != ElementId.InvalidElementId)
                                level = (doc.GetElement(lid) as Level)?.Name ?? "";
                        }
                        catch { }

                        // Only non-empty family names feed the family list sent back for bulk
                        // renaming.
                        if (!string.IsNullOrEmpty(family)) families.Add(family);
                        // The id is the decimal string of the 64-bit element id. The write methods
                        // parse it back with long.TryParse.
                        items.Add(new JObject
                        {
                            ["id"] = el.Id.Value.ToString(),
                            ["family"] = family,
                            ["type"] = type,
                            ["mark"] = mark,
                            ["size"] = size,
                            ["level"] = level,
                            ["handing"] = handing,
                            ["category"] = cat.ToString().Replace("OST_", ""),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // When the scan throws partway, the items gathered so far are returned with ok
                // false, and families and handingValues are left out.
                return new JObject { ["ok"] = false, ["error"] = ex.Message, ["items"] = items };
            }

            return new JObject
            {
                ["ok"] = true,
                ["items"] = items,
                ["families"] = new JArray(families.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)),
                ["handingValues"] = new JArray(HandingValues),
            };
        }

        /// <summary>
        /// Bulk parameter write over a set of element ids. Payload:
        /// { ids: ["..."], param: "...", value: "..." }. The Transaction is
        /// independent of the data reporters, so a failure here never
        /// blanks the dimensions' data feeds. Per-element outcome:
        /// written / unbound (no such parameter) / skipped (read-only,
        /// unparsable id or value, or missing element).
        /// </summary>
        private static JObject EquipmentParamsBulkSet(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // ids must be a JSON array; any other shape, such as a single string, makes ids null
            // and produces the "No ids" error.
            var ids = payload?["ids"] as JArray;
            string param = (string)payload?["param"];
            // A missing value becomes "". For a string parameter that clears it; for integer or
            // double parameters "" fails to parse and the element counts as skipped.
            string value = (string)payload?["value"] ?? "";
            if (string.IsNullOrEmpty(param))
                return new JObject { ["ok"] = false, ["error"] = "Missing 'param' name." };
            if (ids == null || ids.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No ids in payload." };

            int written = 0, unbound = 0, skipped = 0;
            try
            {
                // One transaction covers all ids. Per-element failures are caught and counted
                // inside the loop, so Commit still runs for the ones that succeeded.
                using (var tx = new Transaction(doc, "FentaRel — Equipment Param Bulk Set"))
                {
                    tx.Start();
                    foreach (var tok in ids)
                    {
                        // Ids that are not integer text, e.g. "abc", count as skipped instead of
                        // ending the batch.
                        if (!long.TryParse((string)tok, out long lid))
                        {
                            skipped++;
                            continue;
                        }
                        var el = doc.GetElement(new ElementId(lid));
                        if (el == null)
                        {
                            skipped++;
                            continue;
                        }
                        Parameter p;
                        // A lookup that throws is treated like an absent parameter, so unbound
                        // counts both unknown names and lookup errors.
                        try { p = FFParamCompat.GetFF(el, param); } catch { p = null; }
                        if (p == null)
                        {
                            unbound++;
                            continue;
                        }
                        // A read-only parameter counts as skipped, not unbound, because the
                        // parameter does exist on the element.
                        if (p.IsReadOnly)
                        {
                            skipped++;
                            continue;
                        }
                        bool ok = false;
                        try
                        {
                            // The conversion follows the storage type. "12" sets an integer 12.
                            // "3.5" parses with invariant culture, so "3,5" fails and is skipped.
                            // The double goes to Set unconverted, so lengths are taken in Revit
                            // internal units (feet). Any other storage type, such as ElementId,
                            // leaves ok false.
                            switch (p.StorageType)
                            {
                                case StorageType.String:
                                    ok = p.Set(value);
                                    break;
                                case StorageType.Integer:
                                    if (int.TryParse(value, out int iv)) ok = p.Set(iv);
                                    break;
                                case StorageType.Double:
                                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv)) ok = p.Set(dv);
                                    break;
                            }
                        }
                        catch { ok = false; }
                        // A Set that returns false or throws lands in skipped.
                        if (ok) written++;
                        else skipped++;
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
            // On success each id lands in exactly one counter, so written + unbound + skipped
            // equals the number of ids sent.
            return new JObject { ["ok"] = true, ["written"] = written, ["unbound"] = unbound, ["skipped"] = skipped };
        }

        // ---- assembly assign ----
        /// <summary>FabricationPart plan positions + existing FF_* vocab.</summary>
        private static JObject AssemblyLoad(Document doc)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document.", ["parts"] = new JArray() };

            var parts = new JArray();
            // The extents start at opposite extremes so the first part's center sets all four.
            // They track bounding-box centers, not part edges: centers at x 2 and x 10 give minX 2
            // and maxX 10.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            int routingBound = 0, routingMissing = 0;
            try
            {
                foreach (FabricationPart el in FentaRel.Helpers.ElementHelper.GetAllFabricationParts(doc))
                {
                    BoundingBoxXYZ bb = null;
                    // get_BoundingBox(null) asks for the model bounding box. Parts without one are
                    // left out of both the parts list and the extents.
                    try { bb = el.get_BoundingBox(null); } catch { bb = null; }
                    if (bb == null) continue;

                    // The center is the box midpoint: Min (0,0,8) and Max (2,1,10) give (1, 0.5,
                    // 9) in internal units, rounded to three decimals when emitted.
                    double cx = (bb.Min.X + bb.Max.X) * 0.5;
                    double cy = (bb.Min.Y + bb.Max.Y) * 0.5;
                    double cz = (bb.Min.Z + bb.Max.Z) * 0.5;
                    if (cx < minX) minX = cx;
                    if (cx > maxX) maxX = cx;
                    if (cy < minY) minY = cy;
                    if (cy > maxY) maxY = cy;

                    // These three values are for display. A null read becomes "" so every part
                    // object has the same keys.
                    string area = TryRead(el, "FF_PackageArea") ?? "";
                    string spool = TryRead(el, "FF_Spool") ?? "";
                    string routing = TryRead(el, "SHOP_Routing") ?? "";

                    // A second lookup records only whether SHOP_Routing exists on the part. A part
                    // whose routing is bound but blank still counts as routingBound.
                    Parameter bound = null;
                    try { bound = FFParamCompat.GetFF(el, "SHOP_Routing"); } catch { }
                    if (bound != null) routingBound++;
                    else routingMissing++;

                    string serviceName = "";
                    try { serviceName = el.ServiceName ?? ""; } catch { }
                    string size = "";
                    try { size = FFParamCompat.GetFF(el, "Size")?.AsString() ?? ""; } catch { }

                    parts.Add(new JObject
                    {
                        ["id"] = el.Id.Value.ToString(),
                        ["x"] = Math.Round(cx, 3),
                        ["y"] = Math.Round(cy, 3),
                        ["z"] = Math.Round(cz, 3),
                        ["area"] = area,
                        ["spool"] = spool,
                        ["routing"] = routing,
                        ["serviceName"] = serviceName,
                        ["size"] = size,
                    });
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message, ["parts"] = parts };
            }

            // The vocab is built from the emitted parts, so only parts with a bounding box
            // contribute. Blanks are dropped, and Distinct is case-sensitive, so "A1" and "a1"
            // both appear.
            var existingAreas = parts.OfType<JObject>().Select(p => (string)p["area"])
                .Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s);
            var existingSpools = parts.OfType<JObject>().Select(p => (string)p["spool"])
                .Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s);

            // bbox is null when no parts were emitted, so the MaxValue and MinValue starting
            // values never reach the JSON.
            var bbox = parts.Count == 0 ? null : new JObject
            {
                ["minX"] = Math.Round(minX, 3), ["minY"] = Math.Round(minY, 3),
                ["maxX"] = Math.Round(maxX, 3), ["maxY"] = Math.Round(maxY, 3),
            };

            return new JObject
            {
                ["ok"] = true,
                ["parts"] = parts,
                ["bbox"] = bbox,
                ["existingAreas"] = new JArray(existingAreas),
                ["existingSpools"] = new JArray(existingSpools),
                ["routingClasses"] = new JArray(RoutingClasses),
                ["routingBound"] = routingBound,
                ["routingMissing"] = routingMissing,
                ["grids"] = ExtractGrids(doc),
            };
        }

        /// <summary>
        /// Plan-view grid lines (XY editor, v1.1.219): the project already carries
        /// coordinates in its Grid elements — x0/y0–x1/y1 per named (A, 1, 2…)
        /// straight line, with curved grids ignored. Picks those up so pieces can
        /// be snapped to the building grid instead of hand-read off the print.
        /// </summary>
        private static JArray ExtractGrids(Document doc)
        {
            // A null document or a failed collector yields an empty array. A grid that throws
            // while being read is skipped on its own.
            var arr = new JArray();
            if (doc == null) return arr;
            try
            {
                foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
                {
                    try
                    {
                        if (!(g.Curve is Line ln)) continue; // skip arcs
                        // x0/y0 and x1/y1 follow the line's own start and end order, and the Z of
                        // each end is dropped.
                        var p0 = ln.GetEndPoint(0);
                        var p1 = ln.GetEndPoint(1);
                        arr.Add(new JObject
                        {
                            ["name"] = g.Name ?? "",
                            ["x0"] = Math.Round(p0.X, 3),
                            ["y0"] = Math.Round(p0.Y, 3),
                            ["x1"] = Math.Round(p1.X, 3),
                            ["y1"] = Math.Round(p1.Y, 3),
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return arr;
        }

        /// <summary>
        /// Writes the chosen FF_PackageArea, FF_Spool and SHOP_Routing values on the listed
        /// elements in one transaction. Counts are per field write, not per element: three ids with
        /// area and spool sent give six attempts.
        /// </summary>
        private static JObject AssemblyAssign(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var ids = payload?["ids"] as JArray;
            if (ids == null || ids.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No element ids in payload." };

            // Casting an absent key or a JSON null gives null, so both mean "leave alone". Only a
            // string value, including "", counts as sent.
            string area = (string)payload?["area"];
            string spool = (string)payload?["spool"];
            string routing = (string)payload?["routing"];
            // Write only what the panel actually sent. A field that is absent
            // is left alone; an explicit blank clears it.
            // Key presence == "panel sent it".
            bool setArea = area != null, setSpool = spool != null, setRouting = routing != null;
            if (!setArea && !setSpool && !setRouting)
                return new JObject { ["ok"] = false, ["error"] = "Nothing to assign — pick at least one field." };

            int written = 0, unbound = 0;
            try
            {
                // Independent of the report feeds: a failure here cannot
                // block a dimension or CSV job.
                using (var tx = new Transaction(doc, "FentaRel — Assembly Assign"))
                {
                    tx.Start();
                    foreach (var tok in ids)
                    {
                        // Unparsable ids and missing elements are dropped silently and appear in
                        // neither count.
                        if (!long.TryParse((string)tok, out long lid)) continue;
                        var el = doc.GetElement(new ElementId(lid));
                        if (el == null) continue;
                        // Any false from TryWrite counts as unbound, which covers a missing
                        // parameter and also a read-only or non-string one.
                        if (setArea) { if (TryWrite(el, "FF_PackageArea", area)) written++; else unbound++; }
                        if (setSpool) { if (TryWrite(el, "FF_Spool", spool)) written++; else unbound++; }
                        if (setRouting) { if (TryWrite(el, "SHOP_Routing", routing)) written++; else unbound++; }
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
            return new JObject { ["ok"] = true, ["written"] = written, ["unbound"] = unbound };
        }

        /// <summary>Find by any accepted alias, then Set a string value.
        /// Returns false when the parameter is not bound to the element, is
        /// read-only, is not a string parameter, or the write fails. A missing
        /// parameter is never created here.</summary>
        private static bool TryWrite(Element el, string paramName, string value)
        {
            try
            {
                // The whole body is guarded, so callers can count the boolean without their own
                // try. A null value is stored as "".
                var p = FFParamCompat.GetFF(el, paramName);
                if (p == null) return false;
                if (p.IsReadOnly) return false;
                if (p.StorageType != StorageType.String) return false;
                p.Set(value ?? "");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Auto-Classify Shop Routing (v1.1.236): one sweep over the project's
        /// walls plus the FabricationPart bbox centers. Buckets — In-Wall (parts
        /// intersecting a wall), Underground (Z below ugZ), Overhead (Z above
        /// overheadZ), unclassified otherwise. apply=true also writes
        /// SHOP_Routing through the same TryWrite path as Assembly Assign;
        /// apply=false is a pure dry-run for the counts panel.
        /// </summary>
        private static JObject AssemblyAutoClassify(Document doc, JObject payload)
        {
            if (doc == null)
                return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // The defaults are ugZ 0 and overheadZ 10. They are compared against bounding-box
            // center Z in internal units (feet).
            double ugZ = (double?)payload?["ugZ"] ?? 0.0;
            double overheadZ = (double?)payload?["overheadZ"] ?? 10.0;
            bool apply = (bool?)payload?["apply"] ?? false;

            // In-wall: every FabricationPart intersecting a wall.
            var inWallIds = new HashSet<long>();
            int walls = 0;
            try
            {
                // Walls are collected once, and the count includes walls whose intersection query
                // throws and is skipped.
                var wallList = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall)).Cast<Wall>().ToList();
                walls = wallList.Count;
                foreach (var w in wallList)
                {
                    try
                    {
                        var filter = new ElementIntersectsElementFilter(w);
                        // Each wall runs its own intersection query over fabrication parts. The
                        // HashSet keeps a part that meets several walls only once.
                        foreach (var eid in new FilteredElementCollector(doc)
                                     .OfClass(typeof(FabricationPart))
                                     .WherePasses(filter).ToElementIds())
                            inWallIds.Add(eid.Value);
                    }
                    catch { }
                }
            }
            catch { }

            int ug = 0, iw = 0, ov = 0, unclassified = 0;
            var suggestions = new JArray();
            var toWrite = new List<(ElementId Id, string Sug)>();
            try
            {
                foreach (var el in FentaRel.Helpers.ElementHelper.GetAllFabricationParts(doc))
                {
                    BoundingBoxXYZ bb;
                    try { bb = el.get_BoundingBox(null); } catch { continue; }
                    if (bb == null) continue;
                    var center = (bb.Min + bb.Max) * 0.5;

                    string sug = null;
                    // In-Wall wins over Underground, which wins over Overhead. With the defaults,
                    // a part at Z -2 inside a wall is In-Wall, at Z -2 elsewhere is Underground,
                    // at Z 12 is Overhead, and at Z 5 is unclassified. Z exactly 0 or 10 is
                    // unclassified because both comparisons are strict.
                    if (inWallIds.Contains(el.Id.Value)) sug = "In-Wall";
                    else if (center.Z < ugZ) sug = "Underground";
                    else if (center.Z > overheadZ) sug = "Overhead";

                    if (sug == null) unclassified++;
                    else if (sug == "In-Wall") iw++;
                    else if (sug == "Underground") ug++;
                    else if (sug == "Overhead") ov++;

                    // Every part with a bounding box gets a row, blank when unclassified, so dry
                    // run and apply return the same list.
                    suggestions.Add(new JObject
                    {
                        ["id"] = el.Id.Value.ToString(),
                        ["suggested"] = sug ?? "",
                        ["z"] = Math.Round(center.Z, 2),
                    });
                    // Unclassified parts are never queued, so any routing they already carry stays
                    // untouched.
                    if (apply && sug != null) toWrite.Add((el.Id, sug));
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }

            int written = 0, unbound = 0;
            // A dry run, or an apply with nothing classified, opens no transaction and reports
            // written and unbound as 0.
            if (apply && toWrite.Count > 0)
            {
                try
                {
                    using (var tx = new Transaction(doc, "FentaRel — Auto-Classify Routing"))
                    {
                        tx.Start();
                        foreach (var ws in toWrite)
                        {
                            // Each queued part is fetched again by id, and parts no longer found
                            // are skipped without being counted.
                            var e = doc.GetElement(ws.Id);
                            if (e == null) continue;
                            if (TryWrite(e, "SHOP_Routing", ws.Sug)) written++;
                            else unbound++;
                        }
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    return new JObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }

            // thresholds echoes the values actually used, including the defaults when the payload
            // left them out.
            return new JObject
            {
                ["ok"] = true,
                ["walls"] = walls,
                ["ug"] = ug, ["inWall"] = iw, ["overhead"] = ov,
                ["unclassified"] = unclassified,
                ["applied"] = apply,
                ["written"] = written, ["unbound"] = unbound,
                ["suggestions"] = suggestions,
                ["thresholds"] = new JObject { ["ugZ"] = ugZ, ["overheadZ"] = overheadZ },
            };
        }

        /// <summary>
        /// Hub-verb open: the Launchpad picker showed a tool and the user
        /// clicked it, so we open THAT tool's panel instead of just dumping
        /// them at the launch window.
        ///
        /// The owner handle comes from App's cached
        /// SharedUIApp.MainWindowHandle; no active document is needed.
        /// </summary>
        private static JObject HubOpenPanel(JObject payload)
        {
            // Strict handler: a verb opens a panel or
            // fails loudly — never a fuzzy keyword match.
            if (FentaRel.UI.PanelNavigationPolicy.Evaluate(
                    "hub/open-panel",
                    (string)payload?["path"],
                    (string)payload?["tool"],
                    out string section,
                    out string diagnostic) == FentaRel.UI.PanelNavigationKind.Invalid)
            {
                // An Invalid verdict returns before any window lookup. The section and diagnostic
                // are only used on the paths below.
                return new JObject { ["ok"] = false, ["error"] = "Choose a known FentaRel tool." };
            }

            // No target document and no unowned window. Panels realize as
            // tool windows owned by the Revit frame handle.
            IntPtr owner = IntPtr.Zero;
            // The owner falls back to IntPtr.Zero when the shared UI application is not set or the
            // property throws.
            try { owner = App.SharedUIApp?.MainWindowHandle ?? IntPtr.Zero; } catch { }
            try
            {
                // Logging is guarded so a log failure cannot stop the panel from opening. The
                // handle is written in hexadecimal.
                FentaRel.UI.WebViewEnv.Log("hub/open-panel: section='" + section +
                    "' owner hwnd " + (owner == IntPtr.Zero
                        ? "none (SharedUIApp not captured yet)" : owner.ToString("X")));
            }
            catch { }
            // The diagnostic from the policy check is passed through to OpenPanel together with
            // the owner handle.
            if (!FentaRel.UI.FentaRelPane.Instance.OpenPanel(section, owner, diagnostic))
            {
                try { FentaRel.UI.WebViewEnv.Log("hub/open-panel: OpenPanel('" + section + "') returned false"); } catch { }
                return new JObject
                {
                    ["ok"] = false,
                    ["section"] = section,
                    ["error"] = "The panel window could not be created. See %APPDATA%\\FentaRel\\logs\\webview-host.log."
                };
            }
            // The resolved section is echoed back so the caller can see which panel was opened.
            return new JObject { ["ok"] = true, ["section"] = section };
        }
    }
}
