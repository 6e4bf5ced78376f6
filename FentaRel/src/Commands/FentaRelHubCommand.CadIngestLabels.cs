/*
 * Serves web page requests for CAD ingest and equipment import. Each static handler reads a
 * JObject payload, calls a service, and returns a JObject reply, reporting most failures as an
 * "error" field instead of throwing. The CAD path runs in order: upload stages the bytes and
 * classifies the file; parse summarises the DXF and caches it in the shared _cadIngestCache per
 * session and path; the mech-types list supplies level, system and duct type names the UI can send
 * back; and place_labels re-reads the labels and creates ducts. The equipment handlers turn the
 * payload's category list and column map into EquipmentImportService calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>cad.ingest.upload — accept a base64-encoded CAD file from
        /// the WebView2 bridge, stage it to a Revit-session temp folder, and
        /// return its classification. We base64 the bytes because WebView2's
        /// PostWebMessageAsJson only takes JSON, not raw bytes.
        /// </summary>
        private static JObject CadIngestUpload(JObject payload)
        {
            string sessionId = (string)payload?["sessionId"] ?? "";
            string name      = (string)payload?["name"]      ?? "";
            string b64       = (string)payload?["b64"]       ?? "";
            // All three fields are required. A missing or null value has already become "", so one
            // check covers absent, null and empty.
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(b64))
            {
                return new JObject { ["ok"] = false, ["error"] = "missing sessionId/name/b64" };
            }
            byte[] bytes;
            // Bad base64, such as a wrong length or illegal characters, throws FormatException
            // here. It is returned as an "ok": false reply, so nothing is staged.
            try { bytes = Convert.FromBase64String(b64); }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = "base64: " + ex.Message }; }
            string path;
            // The path returned by StageFile is the only link to the bytes. Classify works on that
            // staged file, not on the in-memory array.
            try { path = _cadIngest.StageFile(sessionId, name, bytes); }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = "stage: " + ex.Message }; }
            var hint = _cadIngest.Classify(path);
            return CadIngestService.ClassifiedToJson(hint);
        }

        /// <summary>
        /// Summarises a staged DXF. If the caller passes a concrete hint, it also labels the TEXT
        /// entities in the same round trip. Error replies here carry only "error", with no "ok"
        /// field.
        /// </summary>
        private static JObject CadIngestParse(JObject payload)
        {
            string sessionId = (string)payload?["sessionId"] ?? "";
            string path      = (string)payload?["path"]      ?? "";
            string hintStr   = (string)payload?["hint"]      ?? "Auto";
            // The path comes from the client. It must exist on disk before parsing, so an upload
            // must come first.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new JObject { ["error"] = "file not found: " + path };
            }
            CadIngestService.DxfSummary summary;
            try { summary = _cadIngest.ParseDxf(path); }
            catch (Exception ex) { return new JObject { ["error"] = "parse: " + ex.Message }; }
            // Cache by session+path so the next labels.parse can reuse it
            if (!string.IsNullOrEmpty(sessionId))
            {
                if (!_cadIngestCache.TryGetValue(sessionId, out var perSession))
                {
                    // Inside a session, paths are compared case-insensitively, so "A.dxf" and
                    // "a.dxf" share one entry. Parsing the same path again replaces the earlier
                    // summary.
                    perSession = new Dictionary<string, CadIngestService.DxfSummary>(StringComparer.OrdinalIgnoreCase);
                    _cadIngestCache[sessionId] = perSession;
                }
                perSession[path] = summary;
            }
            var summaryJ = CadIngestService.SummaryToJson(summary);
            // If the caller already named the hint, label the TEXT entities in the same call.
            if (!string.IsNullOrEmpty(hintStr) && hintStr != "Auto"
                && Enum.TryParse<CadIngestService.ContentHint>(hintStr, true, out var hint)
                && hint != CadIngestService.ContentHint.Auto)
            {
                // A labelling failure is stored under "labels" and does not discard the summary
                // that already succeeded.
                try
                {
                    var labels = _cadIngest.ParseDxfLabels(path, hint);
                    summaryJ["labels"] = CadIngestService.LabelSummaryToJson(labels);
                }
                catch (Exception ex)
                {
                    summaryJ["labels"] = new JObject { ["error"] = "labels: " + ex.Message };
                }
            }
            return summaryJ;
        }

        /// <summary>
        /// Lists what place_labels can resolve by name: levels ordered by elevation, system types
        /// by name, and duct types by name split into rectangular and round lists. "ok" stays false
        /// until all lists are built.
        /// </summary>
        private static JObject CadIngestListMechTypes(Document doc)
        {
            var r = new JObject { ["ok"] = false };
            if (doc == null) { r["error"] = "No active Revit document."; return r; }
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            var systemTypes = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).Cast<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>().OrderBy(t => t.Name).ToList();
            var ductTypes   = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.DuctType)).Cast<Autodesk.Revit.DB.Mechanical.DuctType>().ToList();

            var lvlArr = new JArray();
            foreach (var l in levels) lvlArr.Add(new JObject { ["name"] = l.Name, ["elevationFt"] = l.Elevation });
            var sys = new JArray();
            foreach (var s in systemTypes) sys.Add(new JObject { ["name"] = s.Name });
            var rect = new JArray();
            var round = new JArray();
            // Ordering happens before the split, so both the rect and round arrays come out
            // alphabetical.
            foreach (var t in ductTypes.OrderBy(t => t.Name))
            {
                Autodesk.Revit.DB.ConnectorProfileType shape;
                // A duct type whose Shape getter throws is left out of both lists. A type with any
                // profile other than Rectangular or Round is also dropped silently by the if/else
                // below.
                try { shape = t.Shape; } catch { continue; }
                var entry = new JObject { ["name"] = t.Name, ["family"] = t.FamilyName ?? "" };
                if (shape == Autodesk.Revit.DB.ConnectorProfileType.Rectangular) rect.Add(entry);
                else if (shape == Autodesk.Revit.DB.ConnectorProfileType.Round) round.Add(entry);
            }
            r["ok"] = true;
            r["levels"] = lvlArr;
            r["systemTypes"] = sys;
            r["rectTypes"] = rect;
            r["roundTypes"] = round;
            return r;
        }

        /// <summary>cad.ingest.place_labels. For every
        /// labelled rect/round duct hit, build a Revit MEP Duct between two
        /// endpoints (stub of payload.stubLengthFt, default 4 ft) aligned to
        /// the label's reading angle. Comments param gets the original label text.
        /// </summary>
        private static JObject CadIngestPlaceLabels(Document doc, JObject payload)
        {
            // Creates one short duct per labelled duct hit. Every name lookup falls back to a
            // document default, so an empty payload still places ducts if the document has a
            // level, a system type and matching duct types.
            var r = new JObject { ["ok"] = false };
            if (doc == null) { r["error"] = "No active Revit document."; return r; }
            string path     = (string)payload?["path"]      ?? "";
            string hintStr  = (string)payload?["hint"]      ?? "MechDuctPlan";
            string levelName    = (string)payload?["levelName"]      ?? "";
            string sysName      = (string)payload?["systemTypeName"] ?? "";
            string rectName     = (string)payload?["rectTypeName"]   ?? "";
            string roundName    = (string)payload?["roundTypeName"]  ?? "";
            // Missing, null or non-numeric values take these defaults. So with no transform, label
            // coordinates are used as feet at Z = 0, and each stub is 4 ft long.
            double originX = JNum(payload, "originX", 0);
            double originY = JNum(payload, "originY", 0);
            double originZ = JNum(payload, "originZ", 0);
            double scale   = JNum(payload, "scaleFactor", 1.0);
            double stubLengthFt = JNum(payload, "stubLengthFt", 4.0);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            { r["error"] = "DXF not found: " + path; return r; }
            // An unknown hint falls back to MechDuctPlan instead of failing. Unlike parse, "Auto"
            // parses and is passed through here.
            if (!Enum.TryParse<CadIngestService.ContentHint>(hintStr, true, out var hint))
                hint = CadIngestService.ContentHint.MechDuctPlan;
            CadIngestService.LabelSummary labels;
            // Labels are parsed again from the file each time. The summary cache filled by parse
            // is not read here.
            try { labels = _cadIngest.ParseDxfLabels(path, hint); }
            catch (Exception ex) { r["error"] = "parse: " + ex.Message; return r; }

            // Resolve Revit Level / MechanicalSystemType / DuctType by name (case-insensitive).
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l => string.Equals(l.Name, levelName, StringComparison.OrdinalIgnoreCase))
                ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
            // The named level wins. Otherwise the lowest-elevation level is used, and only a
            // document with no levels at all stops here.
            if (level == null) { r["error"] = "No Level in document."; return r; }
            // The system type falls back to whichever type the collector returns first, not a
            // sorted choice.
            var systemType = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).Cast<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>()
                .FirstOrDefault(t => string.Equals(t.Name, sysName, StringComparison.OrdinalIgnoreCase))
                ?? new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).Cast<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>().FirstOrDefault();
            if (systemType == null) { r["error"] = "No MechanicalSystemType in document."; return r; }

            var allDuctTypes = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.DuctType)).Cast<Autodesk.Revit.DB.Mechanical.DuctType>().ToList();
            // If the requested rect name isn't found, the first duct type with a Rectangular
            // profile is used. A type whose Shape throws is treated as not matching. The round
            // lookup below does the same for Round.
            var rectType  = allDuctTypes.FirstOrDefault(t => string.Equals(t.Name, rectName,  StringComparison.OrdinalIgnoreCase))
                          ?? allDuctTypes.FirstOrDefault(t => { try { return t.Shape == Autodesk.Revit.DB.ConnectorProfileType.Rectangular; } catch { return false; } });
            var roundType = allDuctTypes.FirstOrDefault(t => string.Equals(t.Name, roundName, StringComparison.OrdinalIgnoreCase))
                          ?? allDuctTypes.FirstOrDefault(t => { try { return t.Shape == Autodesk.Revit.DB.ConnectorProfileType.Round; } catch { return false; } });

            // skipped counts both missing-type hits and null results from Duct.Create.
            // skippedNoType is the subset caused by a missing type. Hits of other categories are
            // counted nowhere, so totalLabels can exceed placed + skipped + errors.
            int placed = 0, skipped = 0, errors = 0, skippedNoType = 0;
            var errorNotes = new JArray();
            string fileBase = System.IO.Path.GetFileNameWithoutExtension(path);
            // One transaction wraps every hit. A failure on one hit is caught inside the loop, so
            // the ducts already created are still committed.
            using (Transaction tx = new Transaction(doc, "CAD Ingest — Place ducts from labels"))
            {
                tx.Start();
                foreach (var hit in labels.Hits)
                {
                    bool isRect  = hit.Category == CadIngestService.LabelCategory.RectDuct;
                    bool isRound = hit.Category == CadIngestService.LabelCategory.RoundDuct;
                    if (!isRect && !isRound) continue;
                    var pickedType = isRect ? rectType : roundType;
                    // No matching duct type exists for this shape in the document. Every hit of
                    // that shape is skipped the same way.
                    if (pickedType == null) { skipped++; skippedNoType++; continue; }

                    // Apply scale factor + origin
                    double cxFt = hit.X * scale + originX;
                    // Worked example: hit X = 100, Y = 40, scale 0.1, origin (5, 2) gives a centre
                    // at (15, 6) ft. Every duct gets the same height, originZ, because a label
                    // carries no Z.
                    double cyFt = hit.Y * scale + originY;
                    double zFt  = originZ;
                    // The stub is centred on the label and runs along its reading angle. For
                    // example, 90° with a 4 ft stub gives dx ≈ 0 and dy = 2. A centre at (15, 6)
                    // then yields p1 = (15, 4) and p2 = (15, 8).
                    double rad = hit.DirectionDeg * Math.PI / 180.0;
                    double dx = Math.Cos(rad) * (stubLengthFt / 2.0);
                    double dy = Math.Sin(rad) * (stubLengthFt / 2.0);
                    XYZ p1 = new XYZ(cxFt - dx, cyFt - dy, zFt);
                    XYZ p2 = new XYZ(cxFt + dx, cyFt + dy, zFt);

                    try
                    {
                        // Sizing and the comment are written after creation. If either throws, the
                        // catch counts the hit as an error even though the duct exists and is
                        // committed.
                        var duct = Autodesk.Revit.DB.Mechanical.Duct.Create(doc, systemType.Id, pickedType.Id, level.Id, p1, p2);
                        if (duct == null) { skipped++; continue; }
                        // Apply size to Width/Height (or Diameter) params from label
                        ApplyDuctLabelSize(duct, hit);
                        // Comments — label text + which file we ingested from
                        var commentParam = FFParamCompat.GetFF(duct, "Comments");
                        if (commentParam != null && !commentParam.IsReadOnly)
                        {
                            commentParam.Set($"CAD Ingest: {hit.Text} @ {fileBase}");
                        }
                        placed++;
                    }
                    catch (Exception ex)
                    {
                        errors++;
                        // Only the first HangerUpdateBatch messages are kept in "notes", but
                        // errors still counts every failure.
                        if (errorNotes.Count < HangerUpdateBatch) errorNotes.Add($"{hit.Text}: {ex.Message}");
                    }
                }
                tx.Commit();
            }
            r["ok"] = true;
            r["placed"] = placed;
            r["skipped"] = skipped;
            r["skippedNoType"] = skippedNoType;
            r["errors"] = errors;
            r["levelName"] = level.Name;
            r["systemTypeName"] = systemType.Name;
            // These hold null when no duct type of that shape was found. The UI can then see why
            // hits were skipped.
            r["rectTypeName"] = rectType?.Name;
            r["roundTypeName"] = roundType?.Name;
            r["totalLabels"] = labels.Hits.Count;
            r["notes"] = errorNotes;
            return r;
        }

        /// <summary>Apply parsed label dimensions to a Revit duct — Width,
        /// Height for rectangular; Diameter for round. Skipped silently if
        /// the label string doesn't parse or the param is read-only.</summary>
        private static void ApplyDuctLabelSize(Autodesk.Revit.DB.Mechanical.Duct duct, CadIngestService.LabelHit hit)
        {
            // Hits without a CanonicalSize keep whatever size the duct type gives by default.
            if (duct == null || hit == null || hit.CanonicalSize == null) return;
            if (hit.Category == CadIngestService.LabelCategory.RoundDuct)
            {
                // "300Ø" → 300 → /12 = 25 ft. "16x12" never reaches here.
                var mR = System.Text.RegularExpressions.Regex.Match(hit.CanonicalSize, @"^(\d+)");
                if (!mR.Success) return;
                if (!double.TryParse(mR.Groups[1].Value, out double ddR)) return;
                var dia = duct.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                // Revit stores lengths in feet internally, so the parsed number is divided by 12
                // before it is set.
                if (dia != null && !dia.IsReadOnly) dia.Set(ddR / 12.0);
            }
            else if (hit.Category == CadIngestService.LabelCategory.RectDuct)
            {
                // This needs a lowercase "x" between two integers at the start. "16x12" gives
                // width 16/12 ≈ 1.333 ft and height 12/12 = 1 ft. "16X12" or "16.5x12" does not
                // match, and the size is left unchanged.
                var m = System.Text.RegularExpressions.Regex.Match(hit.CanonicalSize, @"^(\d+)x(\d+)");
                if (!m.Success) return;
                if (!double.TryParse(m.Groups[1].Value, out double ww)) return;
                if (!double.TryParse(m.Groups[2].Value, out double hh)) return;
                var wp = duct.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                var hp = duct.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                // Width and height are set independently. If one parameter is read-only, the other
                // is still written.
                if (wp != null && !wp.IsReadOnly) wp.Set(ww / 12.0);
                if (hp != null && !hp.IsReadOnly) hp.Set(hh / 12.0);
            }
        }

        /// <summary>
        /// Reads an optional number. A numeric string such as "2.5" converts. An absent key, JSON
        /// null, or a value the cast rejects returns dflt.
        /// </summary>
        private static double JNum(JObject o, string key, double dflt)
        {
            if (o == null) return dflt;
            var t = o[key];
            if (t == null || t.Type == JTokenType.Null) return dflt;
            try { return (double)t; } catch { return dflt; }
        }

        /// <summary>
        /// Unknown category names are skipped without error. If none survive, null is returned, the
        /// same as when no list is sent.
        /// </summary>
        private static List<BuiltInCategory> ParseCategoriesFromPayload(JObject p)
        {
            var arr = p?["categories"] as JArray;
            if (arr == null || arr.Count == 0) return null; // null → importer's default
            var list = new List<BuiltInCategory>();
            foreach (var t in arr)
            {
                string s = t?.ToString();
                if (string.IsNullOrEmpty(s)) continue;
                if (Enum.TryParse<BuiltInCategory>(s, true, out var bic)) list.Add(bic);
            }
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Always returns a list, never null. Entries that are not JSON objects are ignored. A
        /// missing header or paramName becomes "", scope defaults to "Instance", and an absent
        /// unitFactor stays null.
        /// </summary>
        private static List<EquipmentImportService.ColumnMap> ParseColumnMap(JObject p)
        {
            var arr = p?["columnMap"] as JArray;
            var result = new List<EquipmentImportService.ColumnMap>();
            if (arr == null) return result;
            foreach (var node in arr.OfType<JObject>())
            {
                result.Add(new EquipmentImportService.ColumnMap
                {
                    Header     = (string)node["header"] ?? "",
                    ParamName  = (string)node["paramName"] ?? "",
                    Scope      = (string)node["scope"] ?? "Instance",
                    UnitFactor = (double?)node["unitFactor"],
                });
            }
            return result;
        }

        /// <summary>
        /// Returns one summary row per element that LoadEquipment finds in the chosen categories,
        /// plus a count of those rows.
        /// </summary>
        private static JObject EquipmentImporterLoad(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var svc = new EquipmentImportService();
            var cats = ParseCategoriesFromPayload(p);
            var items = svc.LoadEquipment(doc, cats);
            var arr = new JArray();
            foreach (var it in items)
            {
                arr.Add(new JObject
                {
                    ["id"]        = it.Id,
                    ["mark"]      = it.Mark,
                    ["typeMark"]  = it.TypeMark,
                    ["family"]    = it.Family,
                    ["type"]      = it.Type,
                    ["category"]  = it.Category,
                    ["level"]     = it.Level,
                });
            }
            return new JObject { ["ok"] = true, ["items"] = arr, ["count"] = items.Count };
        }

        private static JObject EquipmentImporterPreview(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            // Missing rows become an empty array, and a missing key column becomes "Mark". A
            // preview with no payload therefore still runs and matches nothing.
            var rows = p?["rows"] as JArray ?? new JArray();
            string keyColumn = (string)p?["keyColumn"] ?? "Mark";
            var colMap = ParseColumnMap(p);
            var cats = ParseCategoriesFromPayload(p);
            var svc = new EquipmentImportService();
            var result = svc.PreviewMatch(doc, rows, colMap, keyColumn, cats);
            var matched = new JArray();
            foreach (var m in result.Matched) matched.Add(SerializeMatchRow(m));
            var unmatched = new JArray();
            foreach (var u in result.UnmatchedRows) unmatched.Add(SerializeMatchRow(u));
            var unmatchedEquip = new JArray();
            foreach (var e in result.UnmatchedEquipment)
            {
                unmatchedEquip.Add(new JObject
                {
                    ["id"]       = e.Id,
                    ["mark"]     = e.Mark,
                    ["family"]   = e.Family,
                    ["type"]     = e.Type,
                    ["category"] = e.Category,
                    ["level"]    = e.Level,
                });
            }
            var hints = new JArray();
            // Missing-family hints are sorted by occurrence count, highest first, so the most
            // common gaps appear at the top.
            foreach (var h in result.MissingFamilyHints.OrderByDescending(kv => kv.Value))
                hints.Add(new JObject { ["hint"] = h.Key, ["count"] = h.Value });
            return new JObject
            {
                ["ok"] = true,
                ["keyColumn"] = result.KeyColumn,
                ["matched"] = matched,
                ["unmatched"] = unmatched,
                ["unmatchedEquipment"] = unmatchedEquip,
                ["missingFamilyHints"] = hints,
            };
        }
    }
}
