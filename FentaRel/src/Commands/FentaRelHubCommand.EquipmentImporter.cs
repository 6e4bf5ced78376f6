/*
 * Hub actions of the equipment importer, each taking the active document and a JSON payload and
 * replying with a JSON object that carries an "ok" flag. Each action first checks for a document.
 * It then reads its options from the payload, falling back to defaults where they are missing. The
 * work itself goes to a fresh EquipmentImportService, whose report fields are copied into the
 * reply. Any exception becomes ok false with its message. The column map and categories go through
 * the same parsing helpers, so the actions that use them read one payload shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>Writes the mapped columns of the matched rows onto their equipment.</summary>
        private static JObject EquipmentImporterCommit(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // A missing or non-array "rows" becomes an empty array, so the service runs with
                // no rows instead of meeting null.
                var rows = p?["rows"] as JArray ?? new JArray();
                // Rows are matched to elements by this column; without "keyColumn" the Mark value
                // is the key.
                string keyColumn = (string)p?["keyColumn"] ?? "Mark";
                var report = new EquipmentImportService().Commit(doc, rows, ParseColumnMap(p), keyColumn, ParseCategoriesFromPayload(p));
                // ok follows the report's Error rather than the exception path, so a failure the
                // service reports still returns its counts.
                return new JObject
                {
                    ["ok"] = report.Error == null,
                    ["error"] = report.Error,
                    ["matched"] = report.Matched,
                    ["rowsWritten"] = report.RowsWritten,
                    ["paramsWritten"] = report.ParamsWritten,
                    ["paramsSkipped"] = report.ParamsSkipped,
                    ["outcomes"] = JArray.FromObject(report.Outcomes)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>Loads the families the unmatched marks hint at, from the family library.</summary>
        private static JObject EquipmentImporterLoadFamilies(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                // Hints may arrive as bare strings or as objects with a "hint" property, and blank
                // ones are dropped; for example ["A-1", {"hint":"B"}, " "] gives ["A-1","B"].
                var hints = (p?["hints"] as JArray)?
                    .Select(t => t is JObject o ? (string)o["hint"] : (string)t)
                    .Where(h => !string.IsNullOrWhiteSpace(h)).ToList() ?? new List<string>();
                var results = new EquipmentImportService().AutoLoadMissingFamilies(doc, hints, new FamilyLibraryService(doc));
                // ok is true even when some families failed; "loaded" counts only results with no
                // error and a loaded family.
                return new JObject
                {
                    ["ok"] = true,
                    ["loaded"] = results.Count(r => r.Error == null && r.LoadedFamily != null),
                    ["results"] = JArray.FromObject(results)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>A schedule of the chosen category showing the mapped parameters.</summary>
        private static JObject EquipmentImporterCreateSchedule(Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            try
            {
                var categories = ParseCategoriesFromPayload(p);
                // Only the first parsed category is used; a null or empty list falls back to
                // mechanical equipment.
                BuiltInCategory category = categories != null && categories.Count > 0
                    ? categories[0] : BuiltInCategory.OST_MechanicalEquipment;
                // createAnother is on only when the payload holds boolean true; a missing or null
                // value reads as false.
                var result = new EquipmentImportService().CreateSchedule(doc,
                    (string)p?["scheduleName"] ?? "Equipment Schedule", category, ParseColumnMap(p),
                    (bool?)p?["createAnother"] == true);
                return new JObject
                {
                    ["ok"] = result.Error == null,
                    ["error"] = result.Error,
                    ["reused"] = result.Reused,
                    ["scheduleId"] = result.ScheduleId,
                    ["scheduleName"] = result.ScheduleName,
                    ["fieldsAdded"] = result.FieldsAdded,
                    ["nameNote"] = result.NameNote,
                    ["skippedColumns"] = new JArray(result.SkippedColumns)
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }
    }
}
