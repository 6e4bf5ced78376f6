using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FentaRel.Services.Electrical
{
    /// <summary>
    /// Native PanelScheduleView writer.
    ///
    /// Strategy:
    /// 1. Find or create the PanelScheduleView for the panel via
    ///    PanelScheduleView.CreateInstanceView using the first available
    ///    branch panel template (or InvalidElementId → Revit picks a default).
    /// 2. For each circuit we want to populate, walk the body rows
    ///    via view.IsRowInCircuitTable + view.GetSlotNumberByCell to
    ///    find the matching cells by circuit number.
    /// 3. Read the first three body rows with view.GetParamValue to collect
    ///    column header text and match keywords (Load Name → "load name" /
    ///    "circuit description" / "serving", Conduit Size → "conduit",
    ///    Phase Size → "phase", Neutral Size → "neutral" / "ground",
    ///    Trip Rating → "trip", Poles → "pole"). Write the matching cell.
    ///
    /// If the native schedule rejects every write, a drafting-view mirror
    /// is drawn instead.
    /// </summary>
    public class PanelScheduleBuilder
    {
        public class BuildResult
        {
            public bool Ok { get; set; }
            public long ViewId { get; set; }
            public string ViewName { get; set; }
            public int CellsWritten { get; set; }
            public int CellsRejected { get; set; }
            public int SpacesMarked { get; set; }
            public int SparesMarked { get; set; }
            public List<string> Warnings { get; set; } = new List<string>();
            public string Error { get; set; }
        }

        public class CircuitInput
        {
            public int Number { get; set; }
            public string LoadType { get; set; }
            public string Serving { get; set; }
            public double Trip { get; set; }
            public int Poles { get; set; }
            public string ConduitSize { get; set; }
            public string PhaseSize { get; set; }
            public string NeutralSize { get; set; }
            public double LoadA { get; set; }
            public double LoadB { get; set; }
            public double LoadC { get; set; }
        }

        private readonly Document _doc;

        public PanelScheduleBuilder(Document doc)
        {
            _doc = doc;
        }

        /// <summary>Populate the panel's native PanelScheduleView with
        /// extracted circuits. Caller is responsible for opening whatever
        /// transaction wraps this call.</summary>
        public BuildResult Populate(FamilyInstance panel, IList<CircuitInput> circuits)
        {
            var res = new BuildResult();
            if (panel == null) { res.Error = "No panel."; return res; }
            if (circuits == null || circuits.Count == 0) { res.Error = "No circuits."; return res; }

            // Find or create the schedule view.
            PanelScheduleView view = FindExistingScheduleView(panel)
                                  ?? CreateScheduleView(panel);
            if (view == null)
            {
                res.Error = "Could not create / find panel schedule view.";
                return res;
            }
            res.ViewId = view.Id.Value;
            res.ViewName = view.Name ?? "";

            // Circuit numbers outside 1..NumberOfSlots are skipped silently, with no warning and
            // no count, so a zero, negative or oversized number leaves no trace in the result.
            int numSlots = view.GetTableData().NumberOfSlots;

            foreach (var ckt in circuits)
            {
                if (ckt.Number <= 0 || ckt.Number > numSlots) continue;

                // Find the cells that natively belong to this slot number.
                var cellsForSlot = FindCellsForSlot(view, ckt.Number);
                if (cellsForSlot.Count == 0)
                {
                    res.Warnings.Add($"Ckt {ckt.Number}: no cell match in schedule.");
                    continue;
                }

                // Serving is compared after trimming and ignoring case, so " spare " counts as a
                // spare; a null Serving matches neither and is written as a regular load.
                bool isSpace = string.Equals(ckt.Serving?.Trim(), "SPACE", StringComparison.OrdinalIgnoreCase);
                bool isSpare = string.Equals(ckt.Serving?.Trim(), "SPARE", StringComparison.OrdinalIgnoreCase);

                if (isSpace)
                {
                    // Revit's API has first-class hooks for blank/unused
                    // circuits: PanelScheduleView.AddSpace(row, col) and
                    // AddSpare(row, col). Use them when the cell is a
                    // body circuit row.
                    foreach (var (r, c) in cellsForSlot)
                    {
                        try { view.AddSpace(r, c); res.SpacesMarked++; break; }
                        catch { /* try next cell */ }
                    }
                    continue;
                }
                if (isSpare)
                {
                    foreach (var (r, c) in cellsForSlot)
                    {
                        try { view.AddSpare(r, c); res.SparesMarked++; break; }
                        catch { /* try next cell */ }
                    }
                    continue;
                }

                // Regular load — write each field to its matching column.
                var bodyCols = ScanBodyHeaders(view);

                // Load Name / Serving — try LoadName first, then CircuitDescription.
                // Falls through to a direct write at the slot's first cell when
                // no matching header is found.
                int colLoad = bodyCols.FirstOrDefault(kv =>
                    LooksLike(kv.Value, "load name")
                    || LooksLike(kv.Value, "circuit description")
                    || LooksLike(kv.Value, "serving")).Key;
                // Every field is written on the slot's first matching row, so a multi-row slot
                // only gets values on its top row.
                int firstRow = cellsForSlot[0].Row;
                int firstCol = cellsForSlot[0].Col;
                if (colLoad > 0)
                {
                    if (TryWrite(view, firstRow, colLoad, ckt.Serving)) res.CellsWritten++;
                    else                                                  res.CellsRejected++;
                }
                else
                {
                    // Direct write — body cell that lays claim to this slot.
                    if (TryWrite(view, firstRow, firstCol, ckt.Serving)) res.CellsWritten++;
                    else                                                   res.CellsRejected++;
                }
                TryWriteByHeader(view, bodyCols, firstRow, "conduit", ckt.ConduitSize, res);
                TryWriteByHeader(view, bodyCols, firstRow, "phase",   ckt.PhaseSize,   res);
                TryWriteByHeader(view, bodyCols, firstRow, "neutral", ckt.NeutralSize, res);
                // NeutralSize is written to both a "neutral" column and a "ground" column when
                // each exists, so a schedule with both shows the same value twice. If both
                // keywords are in one header, that cell is written twice and counted twice.
                TryWriteByHeader(view, bodyCols, firstRow, "ground",  ckt.NeutralSize, res);
                // A trip of zero or less is left unwritten; otherwise it is rounded to an integer,
                // so 19.6 becomes "20". Math.Round uses banker's rounding, so 20.5 becomes "20".
                if (ckt.Trip > 0d)
                    TryWriteByHeader(view, bodyCols, firstRow, "trip",    ((int)Math.Round(ckt.Trip)).ToString(), res);
                if (ckt.Poles > 0)
                    TryWriteByHeader(view, bodyCols, firstRow, "pole",    ckt.Poles.ToString(), res);
            }

            // Native API path didn't accept any writes — fall back to a
            // drafting view that we draw ourselves.
            if (res.CellsWritten == 0 && res.CellsRejected > 0)
            {
                res.Warnings.Add("Native schedule cells rejected all writes — falling back to drafting-view mirror.");
                try
                {
                    var fb = BuildDraftingViewMirror(panel, circuits);
                    if (fb.Ok)
                    {
                        res.ViewId = fb.ViewId;
                        res.ViewName = fb.ViewName;
                        // On fallback, CellsWritten is replaced by the number of text rows, and
                        // CellsRejected keeps the native rejection count.
                        res.CellsWritten = fb.CellsWritten;
                        res.Warnings.Add($"Drafting view '{fb.ViewName}' created with {fb.CellsWritten} text rows.");
                    }
                    else res.Warnings.Add("Drafting fallback failed: " + fb.Error);
                }
                catch (Exception ex) { res.Warnings.Add("Drafting fallback exception: " + ex.Message); }
            }

            // Ok is true even when every write failed or the fallback failed; the outcome is
            // reported only through the counters and Warnings.
            res.Ok = true;
            return res;
        }

        /// <summary>Last-resort writer: creates a ViewDrafting titled
        /// "PNL {name} — Imported Schedule" and draws the schedule
        /// manually with TextNote elements laid out at fixed grid
        /// coordinates.</summary>
        private BuildResult BuildDraftingViewMirror(FamilyInstance panel, IList<CircuitInput> circuits)
        {
            var res = new BuildResult();
            try
            {
                var drafting = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);
                if (drafting == null) { res.Error = "No drafting view family type."; return res; }
                var textType = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>().FirstOrDefault();
                if (textType == null) { res.Error = "No TextNoteType in project."; return res; }

                string panelLabel = TryGetPanelName(panel) ?? panel.Name ?? "Panel";
                string viewName = "PNL " + panelLabel + " — Imported Schedule";

                // Reuse or create the drafting view.
                ViewDrafting vd = new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting))
                    .Cast<ViewDrafting>()
                    .FirstOrDefault(v => v.Name == viewName);
                if (vd == null)
                {
                    vd = ViewDrafting.Create(_doc, drafting.Id);
                    // If renaming fails, for example because of a duplicate name, the view keeps
                    // the name Revit gave it, and the next import will not find it by name.
                    try { vd.Name = viewName; } catch { }
                }
                else
                {
                    // Clear existing text notes on this view so we don't
                    // duplicate rows on re-import.
                    var oldNotes = new FilteredElementCollector(_doc, vd.Id)
                        .OfClass(typeof(TextNote))
                        .Select(e => e.Id).ToList();
                    if (oldNotes.Count > 0) { try { _doc.Delete(oldNotes); } catch { } }
                }
                res.ViewId = vd.Id.Value;
                res.ViewName = vd.Name ?? viewName;

                // Layout: title, header row, then one row per circuit in 11 columns.
                double rowH = 0.4;
                // Column x positions line up with hdrs by index, and both arrays must stay 11 long
                // to match the row array. Lengths are in internal feet, and the positions do not
                // depend on the text size.
                double[] cols = { 0.0, 0.4, 0.7, 3.0, 3.5, 3.9, 4.5, 5.1, 5.7, 6.3, 6.9 };
                string[] hdrs = { "CKT", "TYPE", "SERVING", "TRIP", "P", "COND", "PHASE", "NEUT", "A", "B", "C" };
                double y = 0.0;
                AddText(vd, textType, "PANEL " + panelLabel, new XYZ(0, y, 0));
                // The gap under the title is 1.6 rows, which is 0.64 feet, so the title stands
                // apart from the header row.
                y -= rowH * 1.6;
                for (int i = 0; i < hdrs.Length; i++)
                    AddText(vd, textType, hdrs[i], new XYZ(cols[i], y, 0));
                y -= rowH;
                int n = 0;
                foreach (var c in circuits.OrderBy(c => c.Number))
                {
                    string[] row = new[] {
                        c.Number.ToString(),
                        c.LoadType ?? "",
                        c.Serving ?? "",
                        c.Trip > 0 ? ((int)Math.Round(c.Trip)).ToString() : "",
                        c.Poles.ToString(),
                        c.ConduitSize ?? "",
                        c.PhaseSize ?? "",
                        c.NeutralSize ?? "",
                        c.LoadA > 0 ? ((int)Math.Round(c.LoadA)).ToString() : "",
                        c.LoadB > 0 ? ((int)Math.Round(c.LoadB)).ToString() : "",
                        c.LoadC > 0 ? ((int)Math.Round(c.LoadC)).ToString() : "",
                    };
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(row[i]))
                            AddText(vd, textType, row[i], new XYZ(cols[i], y, 0));
                    }
                    // The row counter counts circuits, so a circuit whose cells are all blank
                    // still moves y down one row and counts as written.
                    y -= rowH; n++;
                }
                res.CellsWritten = n;
                res.Ok = true;
                return res;
            }
            catch (Exception ex)
            {
                res.Error = ex.Message;
                return res;
            }
        }

        private void AddText(View view, TextNoteType type, string text, XYZ origin)
        {
            try
            {
                // Empty text is skipped here as well because TextNote.Create does not accept an
                // empty string.
                if (string.IsNullOrEmpty(text)) return;
                var opts = new TextNoteOptions(type.Id) { HorizontalAlignment = HorizontalTextAlignment.Left };
                TextNote.Create(_doc, view.Id, origin, text, opts);
            }
            catch { /* ignore individual note failures */ }
        }

        private static string TryGetPanelName(FamilyInstance panel)
        {
            try
            {
                var p = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_SCHEDULE_NAME_PARAM);
                if (p != null) return p.AsString();
            }
            catch { }
            return null;
        }

        /// <summary>Find an existing PanelScheduleView for this panel,
        /// returning null if none.</summary>
        private PanelScheduleView FindExistingScheduleView(FamilyInstance panel)
        {
            try
            {
                var collector = new FilteredElementCollector(_doc).OfClass(typeof(PanelScheduleView));
                return collector.Cast<PanelScheduleView>()
                    .FirstOrDefault(v => v.GetPanel() == panel.Id);
            }
            catch { return null; }
        }

        /// <summary>Native API path: create a fresh PanelScheduleView
        /// instance attached to this panel. Returns null if Revit
        /// refuses to create it.</summary>
        private PanelScheduleView CreateScheduleView(FamilyInstance panel)
        {
            try
            {
                // Use the first available branch panel schedule template,
                // or invalid for auto-pick.
                var templates = new FilteredElementCollector(_doc).OfClass(typeof(PanelScheduleTemplate))
                    .Cast<PanelScheduleTemplate>().ToList();
                // If there is no branch panel template, InvalidElementId is passed and Revit
                // chooses the template.
                ElementId tplId = templates
                    .FirstOrDefault(t => t.IsBranchPanelSchedule)?.Id
                    ?? ElementId.InvalidElementId;
                return PanelScheduleView.CreateInstanceView(_doc, tplId, panel.Id);
            }
            catch { return null; }
        }

        /// <summary>Find every (row, col) cell within the circuit-table
        /// rows of the body section whose slot number is the given
        /// circuit number.</summary>
        private static List<(int Row, int Col)> FindCellsForSlot(PanelScheduleView view, int circuitNumber)
        {
            var cells = new List<(int, int)>();
            try
            {
                var body = view.GetSectionData(SectionType.Body);
                if (body == null) return cells;
                int rows = body.NumberOfRows;
                int cols = body.NumberOfColumns;
                for (int r = 0; r < rows; r++)
                {
                    // Only circuit-table rows are searched; header or summary rows in the body
                    // section could otherwise give a slot match.
                    if (!view.IsRowInCircuitTable(r)) continue;
                    // Collect every cell in this row whose slot number matches.
                    for (int c = 0; c < cols; c++)
                    {
                        try
                        {
                            // A cell that throws is skipped and the scan goes on, so one bad
                            // column does not hide the other matches in that row.
                            int slot = view.GetSlotNumberByCell(r, c);
                            if (slot == circuitNumber)
                                cells.Add((r, c));
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return cells;
        }

        /// <summary>Scan the top 3 rows of the body section to find
        /// every column header name. Builds a (colIndex -> headerText)
        /// map which the keyword matcher then translates.</summary>
        private static Dictionary<int, string> ScanBodyHeaders(PanelScheduleView view)
        {
            var map = new Dictionary<int, string>();
            try
            {
                var body = view.GetSectionData(SectionType.Body);
                if (body == null) return map;
                int cols = body.NumberOfColumns;
                // Scan rows 0..min(2, rows-1) and harvest the first non-empty text per column.
                for (int r = 0; r < Math.Min(3, body.NumberOfRows); r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        string txt = null;
                        try { txt = view.GetParamValue(SectionType.Body, r, c); }
                        catch { }
                        if (!string.IsNullOrEmpty(txt) && !map.ContainsKey(c))
                            map[c] = txt;
                    }
                }
            }
            catch { }
            return map;
        }

        private static bool LooksLike(string headerText, string keyword)
        {
            if (string.IsNullOrEmpty(headerText)) return false;
            // The match is a substring match, so "pole" also matches a header such as "POLES", and
            // "phase" would match any header containing that word.
            return headerText.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void TryWriteByHeader(PanelScheduleView view, Dictionary<int, string> bodyCols,
                                              int row, string keyword, string value, BuildResult result)
        {
            if (string.IsNullOrEmpty(value)) return;
            int col = bodyCols.FirstOrDefault(kv => LooksLike(kv.Value, keyword)).Key;
            // A zero key means no header matched, so column 0 is never a target for these writes.
            if (col <= 0) return;
            if (TryWrite(view, row, col, value)) result.CellsWritten++;
            else                                  result.CellsRejected++;
        }

        private static bool TryWrite(PanelScheduleView view, int row, int col, string value)
        {
            try
            {
                // A null value is written as an empty string, which clears the cell rather than
                // leaving it unchanged.
                return view.SetParamValue(SectionType.Body, row, col, value ?? "");
            }
            catch { return false; }
        }
    }
}
