/*
 * Supports the fabrication rack placement command, with four parts: a modal grid that edits each
 * row's size override, a wrapper that snaps a point to plan axes, a tagged debug axis cross drawn
 * in the active view, and FabRackPlace. FabRackPlace turns a JSON request into spine polylines,
 * row specs, a level and a hanger spec, then hands them to MultiSystemRouter.Place. Every parsing
 * or routing failure in FabRackPlace comes back as a JSON object with ok false and an error
 * message rather than an exception. DrawAxisCross always clears earlier tagged curves first, and
 * it finds them again only through the comment tag that it writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// Modal spreadsheet editor for the per-row size override lane. The
        /// first three columns (Row, Service and Type) are read-only context,
        /// only the Size column is editable. On Apply we write the edits
        /// back into the rows[i].ProductEntry list and return true when at
        /// least one row changed, so the caller can re-render.
        ///
        /// The caller passes BOTH the RowSpec list AND a parallel "source
        /// index" list so this dialog can label rows by their position in
        /// the user's original row picker rather than by their position in
        /// the RowSpec list.
        /// </summary>
        private static bool EditSpawnRowSizes(
            Document doc,
            IList<FentaRel.Services.Electrical.MultiSystemRouter.RowSpec> rows,
            IList<int> rowSourceIndices,
            out int changedRows)
        {
            // The out parameter is assigned before the early return, as C# requires for every exit
            // path.
            changedRows = 0;
            // A null or empty list returns false without showing any dialog.
            if (rows == null || rows.Count == 0) return false;

            // The Apply handler writes this local; it stays 0 when the dialog is cancelled or
            // closed another way.
            int appliedRows = 0;

            // Resolve Fabrication service ids → service names for the column.
            var serviceNames = new Dictionary<int, string>();
            // If the fabrication configuration cannot be read, serviceNames stays empty and every
            // row falls back to the "Service {id}" label below.
            try
            {
                FabricationConfiguration cfg = FabricationConfiguration.GetFabricationConfiguration(doc);
                if (cfg != null)
                {
                    IList<FabricationService> services;
                    // A failed service listing becomes an empty list, so the loop adds nothing.
                    try { services = cfg.GetAllLoadedServices(); }
                    catch { services = new List<FabricationService>(); }
                    foreach (FabricationService svc in services)
                    {
                        if (svc == null) continue;
                        // When two services share an id, the first one wins and later ones are
                        // skipped.
                        if (!serviceNames.ContainsKey(svc.ServiceId))
                            serviceNames[svc.ServiceId] = string.IsNullOrWhiteSpace(svc.Name)
                                ? $"Service {svc.ServiceId}" : svc.Name;
                    }
                }
            }
            catch { }

            // The using declarations dispose the form and its controls when the method returns,
            // which is after ShowDialog has closed.
            using var form = new Forms.Form();
            using var grid = new DataGridView();
            using var hdr = new Label();
            using var footer = new FlowLayoutPanel();
            using var btnApply = new Button();
            using var btnCancel = new Button();

            form.Text = "Parallel Draw - Edit Row Sizes";
            form.StartPosition = FormStartPosition.CenterParent;
            form.Size = new System.Drawing.Size(920, 420);
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.ShowInTaskbar = false;

            hdr.Dock = DockStyle.Top;
            hdr.Height = 36;
            hdr.Padding = new Padding(10, 8, 10, 4);
            hdr.Text = "Edit size per row (ProductEntry). Applies to upcoming segments only.";

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.MultiSelect = false;
            // EditOnEnter starts editing as soon as a Size cell gets focus; the three read-only
            // columns ignore it.
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            // In Fill mode the fill weights 16, 32, 30 and 22 divide the width, so Size gets about
            // a fifth of it.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Row",
                Name = "row",
                Width = 60,
                FillWeight = 16,
                ReadOnly = true
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Service",
                Name = "service",
                FillWeight = 32,
                ReadOnly = true
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Type",
                Name = "type",
                FillWeight = 30,
                ReadOnly = true
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Size",
                Name = "size",
                FillWeight = 22,
                ReadOnly = false
            });

            // Grid row i is built from rows[i], and the Apply handler depends on this positional
            // match to write edits back.
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Source index = position in the user's original row picker.
                // If no valid source index is supplied for this row, fall
                // back to the dialog's own positional index — that keeps the
                // "P{n+1}" label aligned with the array order.
                int src = (i < rowSourceIndices.Count && rowSourceIndices[i] >= 0)
                    ? rowSourceIndices[i] : i;
                // For example, a source index of 4 gives "P5", and a row with a missing or
                // negative index in third place gives "P3".
                string rowLabel = $"P{src + 1}";
                // An id with no known service shows the same "Service {id}" text used for services
                // with blank names.
                string svcName = serviceNames.TryGetValue(row.FabServiceId, out var nm)
                    ? nm : $"Service {row.FabServiceId}";

                // Type column shows the picked palette cell's button label
                // (e.g. "4\" Round", "2\" Round")
                string typeLabel = "";
                try
                {
                    // The configuration is read again for each row; any failure leaves the Type
                    // cell blank instead of stopping the dialog.
                    var cfg = FabricationConfiguration.GetFabricationConfiguration(doc);
                    if (cfg != null)
                    {
                        var svc = cfg.GetAllLoadedServices().FirstOrDefault(s => s.ServiceId == row.FabServiceId);
                        // A missing service or button yields an empty label through the
                        // null-conditional chain.
                        typeLabel = svc?.GetButton(row.PipePaletteIdx, row.PipeButtonIdx)?.Name ?? "";
                    }
                }
                catch { }

                // The values follow the column order Row, Service, Type, Size; a null ProductEntry
                // is shown as an empty cell.
                grid.Rows.Add(rowLabel, svcName, typeLabel, row.ProductEntry ?? "");
            }

            footer.Dock = DockStyle.Bottom;
            footer.Height = 44;
            footer.Padding = new Padding(10, 8, 10, 8);
            // With RightToLeft flow, Cancel is added first and sits at the right edge, and Apply
            // sits to its left.
            footer.FlowDirection = FlowDirection.RightToLeft;

            btnCancel.Text = "Cancel";
            // Setting DialogResult on Cancel closes the dialog with Cancel and without running any
            // write-back.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.AutoSize = true;

            btnApply.Text = "Apply";
            btnApply.AutoSize = true;
            // Apply has no DialogResult of its own, so its handler sets the form's result only
            // after the edits are copied back.
            btnApply.Click += (_, __) =>
            {
                // Commit any in-flight cell edit before reading values.
                try { grid.EndEdit(); } catch { }
                int ch = 0;
                // The loop is bounded by both counts so that it can never index past either list.
                for (int i = 0; i < rows.Count && i < grid.Rows.Count; i++)
                {
                    string before = rows[i].ProductEntry ?? "";
                    // Trimming means padded input matches; for example, a cell holding " 4\" "
                    // against a stored "4\"" counts as unchanged.
                    string after  = (Convert.ToString(grid.Rows[i].Cells["size"]?.Value) ?? "").Trim();
                    // Empty cell falls back to the original value so a mistyped
                    // character can't accidentally clear a row to no-size.
                    if (string.IsNullOrWhiteSpace(after)) after = before;
                    // The comparison is ordinal and so case-sensitive: changing "4in" to "4IN"
                    // counts as a change.
                    if (!string.Equals(after, before, StringComparison.Ordinal))
                    {
                        // This writes into the caller's own RowSpec objects, so the caller sees
                        // the new size through its list.
                        rows[i].ProductEntry = after;
                        ch++;
                    }
                }
                // An out parameter cannot be captured in a lambda, so the count goes through this
                // local and is copied after ShowDialog.
                appliedRows = ch;
                form.DialogResult = DialogResult.OK;
                form.Close();
            };

            footer.Controls.Add(btnCancel);
            footer.Controls.Add(btnApply);

            // The grid is added before the docked footer and header so that it fills only the
            // space they leave.
            form.Controls.Add(grid);
            form.Controls.Add(footer);
            form.Controls.Add(hdr);
            // Enter triggers Apply and Escape triggers Cancel.
            form.AcceptButton = btnApply;
            form.CancelButton = btnCancel;

            // Passing Revit's main window as owner keeps the dialog modal to Revit and lets
            // CenterParent center it there.
            var dlg = form.ShowDialog(new FentaRel.Helpers.RevitWindowHandle(OwnerHwnd()));
            changedRows = appliedRows;
            // Pressing Apply with no changed cells returns false even though the dialog closed
            // with OK.
            return dlg == DialogResult.OK && changedRows > 0;
        }

        /// <summary>
        /// Axis-snap helper — returns a copy of <paramref name="next"/> that
        /// has been snapped onto the plan axes given by <paramref name="right"/>
        /// and <paramref name="up"/>, relative to <paramref name="prev"/>.
        /// </summary>
        private static XYZ OrthoSnapPoint(XYZ prev, XYZ next, double tolDeg, XYZ right, XYZ up)
        {
            // The points are converted to the geometry service's Vec3 type and the snapped result
            // is converted back; tolDeg is passed through unchanged.
            var s = FentaRel.Services.Electrical.MultiSystemRouteGeometry.SnapToPlanAxes(
                new FentaRel.Services.Clash.Core.Vec3(prev.X, prev.Y, prev.Z),
                new FentaRel.Services.Clash.Core.Vec3(next.X, next.Y, next.Z),
                new FentaRel.Services.Clash.Core.Vec3(right.X, right.Y, right.Z),
                new FentaRel.Services.Clash.Core.Vec3(up.X,    up.Y,    up.Z),
                tolDeg);
            return new XYZ(s.X, s.Y, s.Z);
        }

        private static object? RoutingDiagnosticPoint(XYZ? point)
        {
            // A null point stays null in the diagnostic payload; otherwise it becomes an object
            // with lowercase x, y and z members.
            return point == null ? null : new { x = point.X, y = point.Y, z = point.Z };
        }

        private static void DrawAxisCross(Document doc, XYZ anchor)
        {
            if (doc == null || anchor == null) return;
            // Earlier tagged curves are removed in their own transaction first, so repeated calls
            // replace the cross instead of stacking copies.
            ClearAxisCross(doc);
            Autodesk.Revit.DB.View view = doc.ActiveView;
            // With no active view nothing is drawn, but any earlier cross has already been
            // removed.
            if (view == null) return;
            // Any failure, including a transaction that cannot start, is swallowed so the marker
            // never interrupts the caller.
            try
            {
                using (Transaction tx = new Transaction(doc, "Fab rack — axis cross"))
                {
                    tx.Start();
                    try
                    {
                        // Keep the debug cross from turning a successful rack
                        // placement into an ugly modal "failure" if Revit
                        // rejects this curve visualization. FentaRel owns
                        // the rack; this marker is only a courtesy diagnostic.
                        var options = tx.GetFailureHandlingOptions();
                        options.SetForcedModalHandling(false);
                        tx.SetFailureHandlingOptions(options);
                    }
                    catch { }
                    // Red/blue cross + a generous arm so it's easy to see
                    // against the connector graphic. Fixed world size in the
                    // model — doesn't scale with the rack.
                    const double ARM_FT = 50.0;
                    var red  = new Color(255,  60,  60);   // X axis
                    var blue = new Color(60,  120, 255);   // Y axis
                    var xGs = new OverrideGraphicSettings();
                    var yGs = new OverrideGraphicSettings();
                    try { xGs.SetProjectionLineColor(red);  xGs.SetProjectionLineWeight(5); } catch { }
                    try { yGs.SetProjectionLineColor(blue); yGs.SetProjectionLineWeight(5); } catch { }
                    // Each arm spans 100 ft through the anchor at its Z; for example, anchor (10,
                    // 20, 0) gives an X arm from (-40, 20, 0) to (60, 20, 0).
                    foreach (var ar in new[]
                    {
                        (Line: Line.CreateBound(new XYZ(anchor.X - ARM_FT, anchor.Y, anchor.Z),
                                                 new XYZ(anchor.X + ARM_FT, anchor.Y, anchor.Z)), GS: xGs),
                        (Line: Line.CreateBound(new XYZ(anchor.X, anchor.Y - ARM_FT, anchor.Z),
                                                 new XYZ(anchor.X, anchor.Y + ARM_FT, anchor.Z)), GS: yGs),
                    })
                    {
                        try
                        {
                            // Detail curves belong to one view, so the cross appears only in the
                            // active view; if creating one arm throws, the other arm is still
                            // tried.
                            DetailCurve dc = doc.Create.NewDetailCurve(view, ar.Line);
                            if (dc != null)
                            {
                                // Tag so ClearAxisCross can find it without
                                // scanning unrelated curves.
                                try
                                {
                                    // The tag is written to the instance Comments parameter only
                                    // when that parameter exists and is writable; otherwise the
                                    // curve cannot be found later for clearing.
                                    Parameter comments = dc.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                    if (comments != null && !comments.IsReadOnly)
                                        comments.Set("FF_FAB_RACK_AXIS_VIS");
                                }
                                catch { }
                                try { view.SetElementOverrides(dc.Id, ar.GS); }
                                catch { /* overrides not allowed in this view */ }
                            }
                        }
                        catch { }
                    }
                    // The transaction commits even if neither arm was created.
                    tx.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes any curves we tagged with FF_FAB_RACK_AXIS_VIS. Called
        /// before drawing a new cross so we don't pile up duplicates.
        /// </summary>
        private static void ClearAxisCross(Document doc)
        {
            if (doc == null) return;
            try
            {
                using (Transaction tx = new Transaction(doc, "Fab rack — clear axis cross"))
                {
                    tx.Start();
                    try
                    {
                        // The search covers every CurveElement in the document, not only the
                        // active view, and matches the tag text exactly.
                        var toDelete = new FilteredElementCollector(doc)
                            .OfClass(typeof(CurveElement))
                            .Where(e =>
                            {
                                try
                                {
                                    var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                    return p != null && p.AsString() == "FF_FAB_RACK_AXIS_VIS";
                                }
                                catch { return false; }
                            })
                            .Select(e => e.Id)
                            .ToList();
                        // Delete is called only when something matched.
                        if (toDelete.Count > 0) doc.Delete(toDelete);
                        tx.Commit();
                    }
                    catch
                    {
                        // On failure the open transaction is rolled back so the document is not
                        // left with a pending change.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The method parses the request in order: spine, then rows, level and hanger settings, and
        /// each step can return an error object before the router runs.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject FabRackPlace(UIDocument uidoc, Newtonsoft.Json.Linq.JObject p)
        {
            // A null UIDocument also ends here, because the null-conditional leaves doc null.
            Document doc = uidoc?.Document;
            if (doc == null) return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No active document." };


            // Spine — list of polylines, each a list of [x,y,z] feet.
            var spineStrokes = new List<List<XYZ>>();
            try
            {
                // A missing payload or spineStrokes key leaves no strokes, which leads to the "No
                // spine" error below.
                var sArr = p?["spineStrokes"] as Newtonsoft.Json.Linq.JArray;
                if (sArr != null)
                {
                    foreach (var st in sArr.OfType<Newtonsoft.Json.Linq.JArray>())
                    {
                        var pts = new List<XYZ>();
                        foreach (var pt in st.OfType<Newtonsoft.Json.Linq.JArray>())
                        {
                            // Points with fewer than three coordinates are skipped, and strokes
                            // left with fewer than two points are dropped; for example,
                            // [[0,0,0],[1,2]] keeps one point, so that stroke is discarded.
                            if (pt.Count < 3) continue;
                            // A coordinate that cannot be cast to double throws, and the catch
                            // turns it into an "Invalid routing path" error.
                            pts.Add(new XYZ((double)pt[0], (double)pt[1], (double)pt[2]));
                        }
                        if (pts.Count >= 2) spineStrokes.Add(pts);
                    }
                }
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Invalid routing path: " + ex.Message };
            }
            if (spineStrokes.Count == 0)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No spine — pick a path first." };

            // Rows — service + palette/button indices per pipe row.
            var rows = new List<FentaRel.Services.Electrical.MultiSystemRouter.RowSpec>();
            try
            {
                var rArr = p?["rows"] as Newtonsoft.Json.Linq.JArray;
                if (rArr != null)
                {
                    // Entries that are not JSON objects are ignored, and missing service, palette
                    // or button indices become -1.
                    foreach (var r in rArr.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        rows.Add(new FentaRel.Services.Electrical.MultiSystemRouter.RowSpec
                        {
                            FabServiceId  = (int?)r["serviceId"]  ?? -1,
                            PipePaletteIdx = (int?)r["paletteIdx"] ?? -1,
                            PipeButtonIdx  = (int?)r["buttonIdx"]  ?? -1,
                            // ProductEntry is the per-row size override.
                            ProductEntry = (string)r["productEntry"] ?? "",
                            OffsetFt   = (double?)r["offsetFt"]   ?? 0.0,
                            ElevationFt = (double?)r["elevationFt"] ?? 0.0
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "Invalid routing row: " + ex.Message };
            }
            if (rows.Count == 0)
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = "No rows — configure at least one pipe." };

            // Level.
            var levelError = ResolveRoutingLevel(uidoc, p, out var level);
            if (levelError != null) return levelError;
            var levelId   = level.Id;
            // The level's project elevation goes to BuildMsrRowsForLevel, which builds the row
            // list actually sent to the router.
            var levelElev = level.ProjectElevation;

            // Hanger spec (optional).
            var hanger = new FentaRel.Services.Electrical.MultiSystemRouter.HangerSpec
            {
                SupportMode = (string?)p?["supportMode"] ?? "legacy",
                RackRuleIndex = (int?)p?["rackRuleIndex"],
                RackRuleName = (string?)p?["rackRuleName"],
                RackStrutName = (string?)p?["rackStrutName"],
                RackRuleSnapshotJson = (p?["rackRuleSnapshot"] as Newtonsoft.Json.Linq.JObject)?.ToString(Newtonsoft.Json.Formatting.None),
                RodClearanceFt = (double?)p?["rackRodClearanceFt"] ?? 10.0/60.0,
                MaximumRackWidthFt = (double?)p?["maximumRackWidthFt"] ?? 30.0,
                FabServiceId  = (int?)p?["hangerServiceId"],
                PaletteIdx    = (int?)p?["hangerPaletteIdx"],
                ButtonIdx     = (int?)p?["hangerButtonIdx"],
                SpanFt        = (double?)p?["hangerSpanFt"] ?? 10.0,
                FirstOffsetFt = (double?)p?["firstHangerOffsetFt"] ?? 1.0
            };
            // Without a bottomAlign value the router is called with false.
            bool bottomAlign = (bool?)p?["bottomAlign"] ?? false;

            FentaRel.Services.Electrical.MultiSystemRouter.PlaceResult r2;
            // Any exception from building rows or placing becomes ok false with the exception
            // message.
            try
            {
                var router = new FentaRel.Services.Electrical.MultiSystemRouter(doc);
                var sizedRows = BuildMsrRowsForLevel(rows, levelElev);
                r2 = router.Place(spineStrokes, sizedRows, levelId, hanger, bottomAlign);
            }
            catch (Exception ex)
            {
                return new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["error"] = ex.Message };
            }

            var arrWarn = new Newtonsoft.Json.Linq.JArray();
            // Null router warnings produce an empty array rather than a missing key.
            if (r2.Warnings != null)
                foreach (var w in r2.Warnings) arrWarn.Add(w);

            // error is always present in the result and is an empty string when the router
            // reported none.
            return new Newtonsoft.Json.Linq.JObject
            {
                ["ok"]             = r2.Ok,
                ["pipesPlaced"]    = r2.PipesPlaced,
                ["hangersPlaced"]  = r2.HangersPlaced,
                ["bottomAligned"]  = r2.BottomAligned,
                ["rackId"]         = r2.RackId,
                ["warnings"]       = arrWarn,
                ["error"]          = r2.Error ?? ""
            };
        }
    }
}
