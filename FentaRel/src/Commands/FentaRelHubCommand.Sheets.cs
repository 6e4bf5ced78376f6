/*
 * Implements the sheet actions of the hub command, each taking the active Revit document and, for
 * most of them, a JSON payload, and returning a JObject with an "ok" flag plus either results or
 * an "error" message. Sheets are resolved through FindSheetByNumber, which tries a UniqueId first
 * and then a sheet number, so callers may send either form. Changes run inside one named
 * Transaction per call, so each action can be undone as a single step. Most failures are caught
 * and reported in the result rather than thrown. Duplication collects per-item failures in an
 * "errors" array and carries on with the rest, and renumbering is handed to SheetRenameService.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Versioning;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using FentaRel.Services;
using FentaRel.Services.Sheets;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Swaps the title block type on a sheet, or places a new title block at the sheet origin
        /// when none exists; sheetId may be a UniqueId or a sheet number, but templateId must be
        /// the numeric ElementId value of the title block FamilySymbol.
        /// </summary>
        private static JObject SheetsApplyTemplate(Autodesk.Revit.DB.Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var sheetId = (string)p?["sheetId"]; var templateId = (string)p?["templateId"];
            if (string.IsNullOrEmpty(sheetId) || string.IsNullOrEmpty(templateId))
                return new JObject { ["ok"] = false, ["error"] = "Missing sheetId or templateId." };

            long templateIdNum;
            // A UniqueId string fails this parse and is rejected. A value such as "12345" becomes
            // ElementId(12345).
            if (!long.TryParse(templateId, out templateIdNum))
                return new JObject { ["ok"] = false, ["error"] = "templateId must be the FamilySymbol ElementId." };

            var s = FindSheetByNumber(doc, sheetId);
            if (s == null) return new JObject { ["ok"] = false, ["error"] = "Sheet not found." };
            // The "as" cast means an id that exists but belongs to some other kind of element is
            // reported the same way as a missing one.
            var fs = doc.GetElement(new ElementId(templateIdNum)) as FamilySymbol;
            if (fs == null) return new JObject { ["ok"] = false, ["error"] = "Title block FamilySymbol not found." };

            try
            {
                using (var t = new Transaction(doc, "FentaRel — Apply Sheet Template"))
                {
                    // Symbol activation and the instance change both modify the model, so both
                    // must happen after Start and before Commit.
                    t.Start();
                    // Activate symbol if needed
                    if (!fs.IsActive) fs.Activate();

                    // Replace the existing title-block instance on the sheet
                    var existing = new FilteredElementCollector(doc, s.Id)
                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .FirstOrDefault();
                    // FirstOrDefault means that on a sheet with several title blocks only the
                    // first one the collector yields is retyped.
                    if (existing != null)
                    {
                        // Setting the Symbol retypes the instance in place, so its position and
                        // the sheet's viewports stay where they are.
                        existing.Symbol = fs;
                    }
                    else
                    {
                        // No title block yet: place one at the sheet origin.
                        doc.Create.NewFamilyInstance(XYZ.Zero, fs, s);
                    }
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                // An exception thrown before Commit leaves the transaction uncommitted, and
                // disposing it rolls back any activation or retyping already done.
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
            return new JObject { ["ok"] = true };
        }

        /// <summary>
        /// Places a view on a sheet at the centre of one cell of a cols × rows grid laid over the
        /// title block's bounding box, and returns the new viewport's numeric id.
        /// </summary>
        private static JObject SheetsPlaceView(Autodesk.Revit.DB.Document doc, JObject p)
        {
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var sheetId = (string)p?["sheetId"]; var viewId = (string)p?["viewId"];
            // The defaults are cell 0 of a 3-column, 2-row grid when the payload omits these
            // values.
            int cell = (int?)p?["cell"] ?? 0;
            int cols = (int?)p?["cols"] ?? 3;
            int rows = (int?)p?["rows"] ?? 2;
            if (string.IsNullOrEmpty(sheetId) || string.IsNullOrEmpty(viewId))
                return new JObject { ["ok"] = false, ["error"] = "Missing sheetId or viewId." };

            try
            {
                var sheet = FindSheetByNumber(doc, sheetId);
                if (sheet == null) return new JObject { ["ok"] = false, ["error"] = "Sheet not found." };
                long vid;
                if (!long.TryParse(viewId, out vid)) return new JObject { ["ok"] = false, ["error"] = "Bad view id." };
                var viewEl = doc.GetElement(new ElementId(vid)) as Autodesk.Revit.DB.View;
                if (viewEl == null) return new JObject { ["ok"] = false, ["error"] = "View not found." };

                // Find title block bounding box for placement area
                var tb = GetTitleBlockBbox(sheet);
                // Without a title block bounding box, the placement area falls back to 0..36 by
                // 0..24 in sheet units.
                double minX = tb?.Min?.X ?? 0.0, minY = tb?.Min?.Y ?? 0.0;
                double maxX = tb?.Max?.X ?? 36.0, maxY = tb?.Max?.Y ?? 24.0;
                // Worked example: a 36 × 24 box with cols 3 and rows 2 gives cellW 12 and cellH
                // 12.
                double cellW = (maxX - minX) / cols;
                double cellH = (maxY - minY) / rows;
                // Cells are numbered row by row from the top-left. Cell 4 gives col 1 and row 1,
                // so cx = 0 + 12 × 1.5 = 18 and cy = 24 − 12 × 1.5 = 6. A cell past cols × rows
                // lands below the box: cell 6 gives row 2 and cy = −6.
                int col = cell % cols, row = cell / cols;
                double cx = minX + cellW * (col + 0.5);
                // Sheet coordinates: y grows upward in Revit; cell 0 at top-left.
                double cy = maxY - cellH * (row + 0.5);
                var insertPt = new XYZ(cx, cy, 0);

                using (var t = new Transaction(doc, "FentaRel — Place View on Sheet"))
                {
                    t.Start();
                    // The check runs after Start, so the transaction is rolled back before
                    // returning instead of being left open.
                    if (!Viewport.CanAddViewToSheet(doc, sheet.Id, new ElementId(vid)))
                    {
                        t.RollBack();
                        return new JObject { ["ok"] = false, ["error"] = "View can't be added to this sheet (already placed or unsupported view type)." };
                    }
                    // The insertion point becomes the viewport's box centre on the sheet.
                    var vp = Viewport.Create(doc, sheet.Id, new ElementId(vid), insertPt);
                    t.Commit();
                    // The id is sent as its numeric value, with 0 when no viewport element came
                    // back.
                    return new JObject { ["ok"] = true, ["viewportId"] = (long?)vp?.Id?.Value ?? 0L };
                }
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Detailed sheet descriptor (title block size + viewports).
        private static JObject SheetsSheetDetail(Autodesk.Revit.DB.Document doc, JObject p)
        {
            // Unlike the other handlers, a missing document or sheetId returns "ok" false with no
            // error text.
            string sheetId = (string)p?["sheetId"];
            if (doc == null || string.IsNullOrEmpty(sheetId))
                return new JObject { ["ok"] = false };
            try
            {
                var sheet = FindSheetByNumber(doc, sheetId);
                if (sheet == null) return new JObject { ["ok"] = false, ["error"] = "Sheet not found." };

                var bbox = GetTitleBlockBbox(sheet);
                // Width and height use the same 36 × 24 fallback as SheetsPlaceView when there is
                // no title block bounding box.
                double w = bbox != null ? (bbox.Max.X - bbox.Min.X) : 36.0;
                double h = bbox != null ? (bbox.Max.Y - bbox.Min.Y) : 24.0;

                string tbName = "(no title block)";
                try
                {
                    // This collector has no OfClass filter, so any exception here, including one
                    // from the cast, leaves the default "(no title block)" name.
                    var fi = new FilteredElementCollector(doc, sheet.Id)
                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .Cast<FamilyInstance>().FirstOrDefault();
                    if (fi != null) tbName = fi.Symbol.Family.Name + " : " + fi.Symbol.Name;
                }
                catch { /* keep default */ }

                var viewports = new JArray();
                try
                {
                    // Each entry reports the viewport's box centre in sheet coordinates. An
                    // exception partway through keeps the entries already added and drops the
                    // rest.
                    foreach (var vpId in sheet.GetAllViewports())
                    {
                        var vp = doc.GetElement(vpId) as Viewport;
                        if (vp == null) continue;
                        var view = doc.GetElement(vp.ViewId) as Autodesk.Revit.DB.View;
                        var center = vp.GetBoxCenter();
                        viewports.Add(new JObject {
                            ["id"] = vpId.Value.ToString(),
                            ["viewName"] = view?.Name ?? "?",
                            ["x"] = center?.X ?? 0,
                            ["y"] = center?.Y ?? 0
                        });
                    }
                }
                catch { /* viewport list is diagnostic */ }

                // "id" and "sheetId" both carry the UniqueId, and "name" joins number and name in
                // the same form SheetsDuplicate uses for its "newSheets" entries.
                return new JObject
                {
                    ["ok"] = true,
                    ["id"] = sheet.UniqueId,
                    ["sheetId"] = sheet.UniqueId,
                    ["number"] = sheet.SheetNumber,
                    ["name"] = sheet.SheetNumber + " — " + sheet.Name,
                    ["sheetName"] = sheet.Name,
                    ["titleBlockName"] = tbName,
                    ["widthFt"] = w,
                    ["heightFt"] = h,
                    ["viewports"] = viewports,
                };
            }
            catch (Exception ex)
            {
                return new JObject { ["ok"] = false, ["error"] = ex.Message };
            }
        }

        // Expand {NNN}/{NNNN}/... into a zero-padded sequence number.
        // Supports any run of N's — each level gets its own pad width.
        private static string ExpandSheetNumberTemplate(string template, int n)
        {
            // An empty template yields the bare number, so 7 gives "7".
            if (string.IsNullOrEmpty(template)) return n.ToString();
            // Each {N…} group is padded to its own count of N's. "A{NNN}" with 7 gives "A007", and
            // "{NN}-{NNNN}" with 42 gives "42-0042". Longer numbers are not cut, so "{NN}" with
            // 123 gives "123". Text outside the braces is copied unchanged.
            return System.Text.RegularExpressions.Regex.Replace(
                template,
                @"\{(N+)\}",
                m => n.ToString("D" + m.Groups[1].Length.ToString())
            );
        }

        // Produce a preview list of renamed numbers given a template+start+step.
        // Does not commit — just maps source sheets → proposed target numbers.
        private static JObject SheetsRenumberPreview(Autodesk.Revit.DB.Document doc, JObject p)
        {
            // The payload goes to the service unchanged, and the result shape is whatever the
            // service returns.
            return SheetRenameService.LegacyPreview(doc, p);
        }

        // Apply the renumbering through the rename service.
        private static JObject SheetsRenumberApply(Autodesk.Revit.DB.Document doc, JObject p)
        {
            // As with the preview, the payload and the result pass straight through to
            // SheetRenameService.
            return SheetRenameService.Apply(doc, p);
        }

        // Duplicate a set of sheets — each new sheet clones titleblock +
        // viewports + schedules from the source (View.Duplicate(WITH_DETAILING)).
        // Numbering is controlled by a template like the renumber endpoint.
        //
        // Payload:
        //   {
        //     "ids":      ["<sheetUid>", ...],
        //     "copies":   1,
        //     "template": "A{NNN}" or optional,
        //     "start":    1, "step": 1,
        //     "copyViewports":     true,   // duplicate contained views with the viewport (default true)
        //     "copySchedules":     true    // also copy schedule-on-sheet instances (default true)
        //   }

        private static JObject SheetsDuplicate(Autodesk.Revit.DB.Document doc, JObject p)
        {
            // Creates "copies" new sheets per source sheet inside one transaction. Each viewport
            // copy runs in its own SubTransaction, and each schedule placement has its own try, so
            // a single bad item is recorded in "errors" without losing the rest of the sheet.
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var ids = p?["ids"] as JArray;
            int copies = (int?)p?["copies"] ?? 1;
            string template = (string)p?["template"];
            int start = (int?)p?["start"] ?? 1;
            int step  = (int?)p?["step"] ?? 1;
            bool copyViewports = (bool?)p?["copyViewports"] ?? true;
            bool copySchedules = (bool?)p?["copySchedules"] ?? true;

            if (ids == null || ids.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No sheet ids in payload." };
            // A copies value of zero or less is raised to 1 rather than rejected.
            if (copies < 1) copies = 1;

            int created = 0;
            int viewportsCopied = 0;
            int schedsCopied = 0;
            var newSheetsInfo = new JArray();
            var errors = new JArray();
            try
            {
                using (var t = new Transaction(doc, "FentaRel — Duplicate Sheets"))
                {
                    // The start status is checked because later steps assume an open transaction,
                    // and a failure here aborts before anything is created.
                    var status = t.Start();
                    if (status != TransactionStatus.Started)
                        throw new InvalidOperationException("Revit could not start the sheet duplication transaction.");
                    // The preprocessor, forced modal handling and clear-after-rollback settings
                    // apply to failures raised during this whole transaction, including the nested
                    // sub-transactions.
                    t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                        .SetFailuresPreprocessor(new SheetMutationFailurePreprocessor())
                        .SetClearAfterRollback(true)
                        .SetForcedModalHandling(true));

                    // idx counts source sheets, not created sheets, so a source's number slots are
                    // fixed by its position in "ids".
                    int idx = 0;  // global numbering index across all created sheets
                    foreach (JToken tk in ids)
                    {
                        string srcUid = (string)tk;
                        ViewSheet src = FindSheetByNumber(doc, srcUid);
                        if (src == null)
                        {
                            // A missing source aborts the whole run. The exception leaves the
                            // using block uncommitted, so sheets already made for earlier sources
                            // are rolled back too.
                            throw new InvalidOperationException("A selected source sheet no longer exists. Reload and select again.");
                        }

                        // The titleblock typeId lets us recreate the same
                        // kind on the new sheet.
                        ElementId tbTypeId = ElementId.InvalidElementId;
                        // If the title block lookup fails, tbTypeId stays InvalidElementId and
                        // that value is passed to ViewSheet.Create below.
                        try {
                            var tbInst = new FilteredElementCollector(doc, src.Id)
                                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                .Cast<FamilyInstance>().FirstOrDefault();
                            if (tbInst != null) tbTypeId = tbInst.Symbol.Id;
                        } catch {}

                        for (int c = 0; c < copies; c++)
                        {
                            // Create the new sheet with the same titleblock
                            // (invalid id → picks the project default).
                            ViewSheet newSheet;
                            try {
                                newSheet = ViewSheet.Create(doc, tbTypeId);
                            } catch (Exception ex) {
                                // A failed sheet creation is recorded and that copy is skipped,
                                // but c still advances, so its number slot is left unused.
                                errors.Add(new JObject { ["src"] = src.SheetNumber, ["error"] = ex.Message });
                                continue;
                            }
                            newSheet.Name = src.Name + " (copy)";
                            // Assign number if template supplied.
                            if (!string.IsNullOrEmpty(template))
                            {
                                // The number is start + (idx × copies + c) × step. With start 100,
                                // step 10 and copies 2, the first source gets 100 and 110 and the
                                // second gets 120 and 130.
                                var newNum = ExpandSheetNumberTemplate(template, start + (idx * copies + c) * step);
                                newSheet.SheetNumber = newNum;
                            }
                            else
                            {
                                // Guarantee uniqueness so Revit doesn't complain
                                newSheet.SheetNumber = (src.SheetNumber ?? "Sheet") + " (copy " + (c + 1) + ")";
                            }

                            // Duplicate viewports one-by-one. A single unsupported
                            // view or rejected viewport should not silently produce
                            // a blank sheet and should not discard every copied item.
                            if (copyViewports)
                            {
                                // Each viewport is tried on its own, and any exception reaches the
                                // catch below, which records it and moves on to the next viewport.
                                foreach (var vpId in src.GetAllViewports())
                                {
                                    try
                                    {
                                        var srcVp = doc.GetElement(vpId) as Viewport;
                                        var srcView = srcVp == null ? null : doc.GetElement(srcVp.ViewId) as Autodesk.Revit.DB.View;
                                        // Schedule views are rejected on this path and recorded as
                                        // errors. Schedules are placed by the copySchedules block
                                        // instead.
                                        if (srcVp == null || srcView == null || srcView is ViewSchedule)
                                            throw new InvalidOperationException("The source viewport or its view is unavailable or unsupported.");

                                        using (var copyTx = new SubTransaction(doc))
                                        {
                                            var copyStatus = copyTx.Start();
                                            if (copyStatus != TransactionStatus.Started)
                                                throw new InvalidOperationException("Revit could not start the viewport copy operation.");

                                            try
                                            {
                                                ViewDuplicateOption option;
                                                // Duplicating with detailing is preferred, and a
                                                // plain duplicate is the fallback when the view does
                                                // not allow detailing to be copied.
                                                if (srcView.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing))
                                                    option = ViewDuplicateOption.WithDetailing;
                                                else if (srcView.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                                                    option = ViewDuplicateOption.Duplicate;
                                                else
                                                    throw new InvalidOperationException("The source view does not support duplication.");

                                                var dupId = srcView.Duplicate(option);
                                                if (dupId == null || dupId == ElementId.InvalidElementId)
                                                    throw new InvalidOperationException("Revit did not create a valid duplicated view.");
                                                if (!Viewport.CanAddViewToSheet(doc, newSheet.Id, dupId))
                                                    throw new InvalidOperationException("The duplicated view cannot be placed on the new sheet.");

                                                // Reusing the source box centre keeps the copied
                                                // viewport in the same spot on the new sheet. A null
                                                // centre becomes the origin.
                                                var bc = srcVp.GetBoxCenter() ?? XYZ.Zero;
                                                var newVp = Viewport.Create(doc, newSheet.Id, dupId, bc);
                                                if (newVp == null)
                                                    throw new InvalidOperationException("Revit did not create the new viewport.");

                                                // A non-committed status is turned into an
                                                // exception, so viewportsCopied counts only copies
                                                // that were actually committed.
                                                if (copyTx.Commit() != TransactionStatus.Committed)
                                                    throw new InvalidOperationException("Revit did not commit the viewport copy operation.");
                                                viewportsCopied++;
                                            }
                                            catch
                                            {
                                                // Rolling back here removes the duplicated view
                                                // created above, so a failed placement leaves no
                                                // orphan view. The check avoids rolling back a
                                                // sub-transaction that has already ended, and the
                                                // rethrow lets the outer catch record the error.
                                                if (copyTx.GetStatus() == TransactionStatus.Started)
                                                    copyTx.RollBack();
                                                throw;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        errors.Add(new JObject
                                        {
                                            ["src"] = src.SheetNumber,
                                            ["error"] = "A viewport could not be copied: " + ex.Message
                                        });
                                    }
                                }
                            }

                            // Copy schedule instances (schedules stored on
                            // sheets — not real views, but users frequently
                            // expect them to come along).
                            if (copySchedules)
                            {
                                // The schedules are not duplicated. Each
                                // ScheduleSheetInstance.Create places the same schedule
                                // (ssi.ScheduleId) again on the new sheet, at the source's point
                                // or at the origin.
                                var scheds = new FilteredElementCollector(doc, src.Id)
                                    .OfClass(typeof(ScheduleSheetInstance))
                                    .Cast<ScheduleSheetInstance>().ToList();
                                foreach (var ssi in scheds)
                                {
                                    try {
                                        ScheduleSheetInstance.Create(doc, newSheet.Id, ssi.ScheduleId, ssi.Point ?? XYZ.Zero);
                                        schedsCopied++;
                                    } catch (Exception ex) {
                                        errors.Add(new JObject { ["src"] = src.SheetNumber, ["error"] = "A schedule could not be copied: " + ex.Message });
                                    }
                                }
                            }

                            // A sheet counts as created even when some of its viewports or
                            // schedules failed. Those failures appear only in "errors".
                            created++;
                            newSheetsInfo.Add(new JObject {
                                ["id"]        = newSheet.UniqueId,
                                ["name"]      = newSheet.SheetNumber + " — " + newSheet.Name,
                                ["sheetName"] = newSheet.Name,
                                ["number"]    = newSheet.SheetNumber,
                            });
                        }
                        idx++;
                    }
                    // A commit that does not succeed throws into the outer catch, which returns
                    // "ok" false and drops the counts collected so far.
                    var commitStatus = t.Commit();
                    if (commitStatus != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit did not commit the sheet duplication transaction.");
                }
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }

            // "ok" is true even when "errors" has entries, so callers must check that array to
            // find partial copies.
            return new JObject {
                ["ok"] = true, ["created"] = created,
                ["viewportsCopied"] = viewportsCopied, ["schedsCopied"] = schedsCopied,
                ["newSheets"] = newSheetsInfo, ["errors"] = errors
            };
        }

        /// <summary>
        /// Builds an in-memory CSV of every non-template sheet, with a header row and number, name
        /// and the optional "FF_PackageArea" value per row. The text is returned in the "csv" field
        /// rather than written to a file.
        /// </summary>
        private static JObject SheetsExportCsv(Autodesk.Revit.DB.Document doc)
        {
            // A value whose first non-space character is "#" is quoted even without a comma, so
            // "#12" becomes "\"#12\"". Every other value goes through EscapeCsv.
            static string EscapeSheetCell(string value)
            {
                var csv = EscapeCsv(value);
                return value?.TrimStart().StartsWith("#", StringComparison.Ordinal) == true
                    ? "\"" + value.Replace("\"", "\"\"") + "\""
                    : csv;
            }
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Number,Name,Area");
            try
            {
                // A sheet whose IsTemplate read throws is kept. Ordering uses the default string
                // comparison, so "A10" sorts before "A2".
                var sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => { try { return !s.IsTemplate; } catch { return true; } })
                    .OrderBy(s => { try { return s.SheetNumber ?? ""; } catch { return ""; } });
                foreach (var s in sheets)
                {
                    string num = "", name = "", area = "";
                    // Each field is read in its own try, so one unreadable property blanks only
                    // that cell instead of dropping the row.
                    try { num = s.SheetNumber ?? ""; } catch {}
                    try { name = s.Name ?? ""; } catch {}
                    // Area is optional — exported blank when the parameter is missing.
                    try { area = FFParamCompat.GetFF(s, "FF_PackageArea")?.AsString() ?? ""; } catch {}
                    sb.Append(EscapeSheetCell(num)).Append(',')
                      .Append(EscapeSheetCell(name)).Append(',')
                      .Append(EscapeSheetCell(area)).AppendLine();
                }
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
            // Rows end with AppendLine, so the line breaks are the platform's newline.
            return new JObject { ["ok"] = true, ["csv"] = sb.ToString() };
        }

        // RFC 4180 CSV field escape — quotes when the value contains commas,
        // quotes, or newlines; doubles any embedded quotes.
        private static string EscapeCsv(string s)
        {
            // A null value becomes an empty field, and values with no special characters pass
            // through unquoted.
            if (s == null) return "";
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            // Worked example: Level 1, North becomes "Level 1, North" in quotes, and a value
            // holding "hi" becomes ""hi"" inside outer quotes.
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // Remove one or more viewports by their element IDs. Deleting the
        // Viewport element alone leaves the underlying view untouched — the
        // view may still be placed on OTHER sheets or referenced by
        // schedules. Only the view↔sheet placement is removed.
        // Mutate is wrapped in a single transaction so the caller
        // can undo the lot in one step.
        private static JObject SheetsRemoveViewport(Autodesk.Revit.DB.Document doc, JObject p)
        {
            // Deletes the listed viewports in one transaction and reports how many were removed.
            if (doc == null) return new JObject { ["ok"] = false, ["error"] = "No active document." };
            var ids = p?["viewportIds"] as JArray;
            if (ids == null || ids.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No viewportIds in payload." };

            var removeIds = new System.Collections.Generic.List<ElementId>();
            foreach (JToken tk in ids)
            {
                string s = (string)tk; long lid;
                // Ids that don't parse as numbers are dropped without an error. Only when none
                // parse is the call rejected.
                if (long.TryParse(s, out lid)) removeIds.Add(new ElementId(lid));
            }
            if (removeIds.Count == 0)
                return new JObject { ["ok"] = false, ["error"] = "No valid viewport ids." };

            int removed = 0;
            try
            {
                using (var t = new Transaction(doc, "FentaRel — Remove Viewports"))
                {
                    t.Start();
                    // Ids whose element is missing or is not a Viewport are skipped and not
                    // counted. An exception on one id is swallowed so the rest are still tried.
                    foreach (var rid in removeIds)
                    {
                        try {
                            var el = doc.GetElement(rid);
                            if (el is Autodesk.Revit.DB.Viewport)
                            {
                                doc.Delete(rid);
                                removed++;
                            }
                        } catch {}  // Skip anything we can't safely remove.
                    }
                    t.Commit();
                }
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }

            // "removed" can be lower than the number of ids sent, and the result does not say
            // which ones were skipped.
            return new JObject { ["ok"] = true, ["removed"] = removed };
        }

        // Resolve a sheet by its UniqueId, falling back to a match on its
        // SheetNumber.
        private static ViewSheet FindSheetByNumber(Autodesk.Revit.DB.Document doc, string sheetId)
        {
            // Used by every sheet handler here, so each of them accepts either a UniqueId or a
            // sheet number.
            if (doc == null || string.IsNullOrEmpty(sheetId)) return null;
            try {
                // GetElement with a string looks up by UniqueId. A sheet number such as "A101" is
                // not a UniqueId, so it misses here and falls through to the scan.
                var el = doc.GetElement(sheetId) as ViewSheet;
                if (el != null) return el;
            } catch {}
            // The fallback scans every sheet and returns the first whose number matches exactly,
            // with a case-sensitive comparison. Sheets whose number can't be read are treated as
            // non-matches.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .FirstOrDefault(s => { try { return s.SheetNumber == sheetId; } catch { return false; } });
        }
    }
}
