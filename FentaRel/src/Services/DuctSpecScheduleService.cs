using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Draws a specification table onto a legend or drafting view, and lists
    /// the views that can hold one.
    ///
    /// The table is drawn as one TextNote per cell plus detail lines for the
    /// grid. Every element drawn is tagged through ExtensibleStorage with the
    /// table's title, so a re-draw can clear the previous copy first.
    ///
    /// Lengths are given in inches and scaled by the view's scale, so the
    /// table keeps the same printed size whatever the view's scale is.
    /// </summary>
    public class DuctSpecScheduleService
    {
        public const string Sentinel = "FF_DUCT_SPEC_TABLE";
        private static readonly Guid AnnotationSchemaId = new Guid("2313b6d2-b5c2-4f56-b559-d324378b45a2");

        /// <summary>One column of the table being drawn.</summary>
        public class SpecColumn
        {
            public string Header { get; set; }
            /// <summary>The column's width, in inches at print size.</summary>
            public double WidthIn { get; set; } = 1.5;
        }

        /// <summary>A table, ready to draw: caption + header row + data rows.</summary>
        public class SpecTable
        {
            public string Title { get; set; }
            public List<SpecColumn> Columns { get; set; } = new List<SpecColumn>();
            public List<List<string>> Rows { get; set; } = new List<List<string>>();
        }

        /// <summary>Placement and text-type choice. Everything else is derived.</summary>
        public class DrawOptions
        {
            /// <summary>Left edge of the table, in inches, from the view origin.</summary>
            public double OriginXIn { get; set; } = 0;
            /// <summary>Top edge of the table, in inches, from the view origin.</summary>
            public double OriginYIn { get; set; } = 0;
            /// <summary>
            /// Text type for body cells. Null = the first text type in the
            /// project, by name.
            /// </summary>
            public ElementId BodyTextTypeId { get; set; }
            public ElementId HeaderTextTypeId { get; set; }
            /// <summary>Padding inside each cell, in inches. Scaled like every other length.</summary>
            public double PaddingIn { get; set; } = 0.05;
            /// <summary>Vertical gap between the caption and the column header, in inches.</summary>
            public double TitleGapIn { get; set; } = 0.18;
            /// <summary>Whether to draw the grid lines around and between the cells.</summary>
            public bool DrawBorders { get; set; } = true;
            /// <summary>
            /// Clear this view's stamped table with the same title first, so a
            /// re-draw after an edit does not stack two copies.
            /// </summary>
            public bool ClearFirst { get; set; } = true;
        }

        /// <summary>One view a table can be drawn on.</summary>
        public class TargetViewInfo
        {
            public long Id { get; set; }
            public string Name { get; set; }
            /// <summary>"Legend" or "Drafting". Other view types are never offered.</summary>
            public string Kind { get; set; }
            public int Scale { get; set; }
            /// <summary>Already sitting on a sheet.</summary>
            public bool OnSheet { get; set; }
            /// <summary>Elements already stamped onto this view, so re-import is obvious.</summary>
            public int Imported { get; set; }
        }

        public class DrawResult
        {
            public bool Ok { get; set; }
            public string Error { get; set; }
            public long ViewId { get; set; }
            public string ViewName { get; set; }
            public int RowsDrawn { get; set; }
            public int NotesCreated { get; set; }
            public int LinesCreated { get; set; }
            public int Cleared { get; set; }
            /// <summary>The drawn table's width/height in inches, for the report.</summary>
            public double WidthIn { get; set; }
            public double HeightIn { get; set; }
            public List<string> Warnings { get; set; } = new List<string>();
            internal readonly List<ElementId> Created = new List<ElementId>();
        }

        public static List<TargetViewInfo> ListTargetViews(Document doc)
        {
            var outRows = new List<TargetViewInfo>();
            if (doc == null) return outRows;

            // A view with a viewport on a sheet is "used". We list it anyway,
            // because refusing it would just make the user un-place it.
            var onSheet = new HashSet<long>();
            try
            {
                foreach (Viewport vp in new FilteredElementCollector(doc)
                             .OfClass(typeof(Viewport)).Cast<Viewport>())
                {
                    // Viewports whose view id cannot be read are ignored; their views simply show
                    // as not on a sheet.
                    try { onSheet.Add(ElementIdCompat.IntegerValueCompat(vp.ViewId)); } catch { }
                }
            }
            catch { }

            foreach (View v in new FilteredElementCollector(doc)
                         .OfClass(typeof(View)).Cast<View>())
            {
                try
                {
                    // Templates are skipped because they cannot hold drawn elements.
                    if (v.IsTemplate) continue;

                    string kind;
                    if (v.ViewType == ViewType.Legend) kind = "Legend";
                    else if (v is ViewDrafting) kind = "Drafting";
                    else continue;

                    long id = ElementIdCompat.IntegerValueCompat(v.Id);
                    outRows.Add(new TargetViewInfo
                    {
                        Id = id,
                        Name = SafeName(v),
                        Kind = kind,
                        Scale = SafeScale(v),
                        OnSheet = onSheet.Contains(id),
                        Imported = CountStamped(doc, v.Id)
                    });
                }
                catch { }
            }

            // Legends first, then name order within each kind.
            return outRows
                .OrderBy(t => t.Kind == "Legend" ? 0 : 1)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Delete every element this service stamped in one view, leaving
        /// anything else. Recognised by ExtensibleStorage schema OR sentinel
        /// parameter. Returns the count removed. Safe to call when there are none.
        /// </summary>
        public static int ClearFromView(Document doc, ElementId viewId)
        {
            if (doc == null || viewId == null) return 0;

            var ids = StampedIds(doc, viewId);
            if (ids.Count == 0) return 0;

            // Deletes every stamped table in the view, whatever its title.
            doc.Delete(ids);
            return ids.Count;
        }

        /// <summary>
        /// Draw a table into the given view.
        /// Throws are avoided: a per-cell failure is a warning, so one
        /// oversized cell does not cost the rest of the table.
        /// </summary>
        public DrawResult DrawIntoView(Document doc, ElementId viewId, SpecTable table, DrawOptions opt)
        {
            var r = new DrawResult();
            if (doc == null) { r.Error = "No active document."; return r; }
            if (table == null) { r.Error = "No table supplied."; return r; }
            if (table.Columns == null || table.Columns.Count == 0)
            { r.Error = "Table has no columns."; return r; }
            opt = opt ?? new DrawOptions();

            View view = doc.GetElement(viewId) as View;
            if (view == null) { r.Error = "Target view not found."; return r; }
            if (view.ViewType != ViewType.Legend && !(view is ViewDrafting))
            {
                r.Error = $"'{SafeName(view)}' is a {view.ViewType}. " +
                          "Pick a legend or a drafting view.";
                return r;
            }
            r.ViewId = ElementIdCompat.IntegerValueCompat(view.Id);
            r.ViewName = SafeName(view);

            ElementId bodyType = ResolveTextType(doc, opt.BodyTextTypeId);
            // Without any text type nothing can be drawn, so this is the one failure that stops
            // the draw before clearing.
            if (bodyType == null || bodyType == ElementId.InvalidElementId)
            { r.Error = "No TextNoteType in this project."; return r; }
            // A missing or invalid header type falls back to the body type, so header and body
            // share a type when none is given.
            ElementId headerType = doc.GetElement(opt.HeaderTextTypeId ?? ElementId.InvalidElementId) is TextNoteType
                ? opt.HeaderTextTypeId : bodyType;
            if (headerType == ElementId.InvalidElementId) headerType = bodyType;

            // The trimmed title is what gets stored in the tag, and StampedIds compares against
            // stored tags, so a title with stray spaces still finds its earlier copy.
            string title = (table.Title ?? "").Trim();
            if (opt.ClearFirst)
            {
                // Only elements tagged with this exact (trimmed) title are cleared, so other
                // tables in the same view survive a re-draw.
                var old = StampedIds(doc, viewId, title);
                if (old.Count > 0) doc.Delete(old);
                r.Cleared = old.Count;
            }

            // ---- geometry, in FEET, scaled by the view ---------------------
            //
            // Print-size inches are turned into model feet by the view scale,
            // since DetailCurves and TextNote widths are model-space lengths.
            int scale = SafeScale(view);
            // Print inches to model feet: at scale 48, 1.5 in becomes 1.5 × 48 / 12 = 6 ft.
            Func<double, double> toFt = inches => inches * scale / 12.0;

            double pad = toFt(opt.PaddingIn);
            double x0 = toFt(opt.OriginXIn);
            double yTop = toFt(opt.OriginYIn);

            // Column boundaries, left->right, in feet.
            // A missing or non-positive width falls back to a sane default rather
            // than collapsing a column to zero width.
            int nCols = table.Columns.Count;
            // Holds nCols + 1 edges; colLeft[i] and colLeft[i + 1] bound column i, and the last
            // entry is the right edge of the table.
            var colLeft = new double[nCols + 1];
            colLeft[0] = x0;
            for (int i = 0; i < nCols; i++)
            {
                double w = table.Columns[i].WidthIn;
                // Matches the SpecColumn default of 1.5 in.
                if (w <= 0) w = 1.5;
                colLeft[i + 1] = colLeft[i] + toFt(w);
            }
            // Total table width in FEET (model space, what TextNote widths read).
            double tableWidthFt = colLeft[nCols] - colLeft[0];

            double y = yTop;

            // ---- caption --------------------------------------------------
            //
            // Directly above the table, in the header type, as wide as the table.
            if (!string.IsNullOrWhiteSpace(table.Title))
            {
                var titleNote = CreateCell(doc, view, table.Title,
                                           new XYZ(x0, y, 0), tableWidthFt, headerType, r);
                // The gap below the caption is its measured height plus TitleGapIn; if the caption
                // could not be created a fixed 0.3 in stands in.
                if (titleNote != null)
                {
                    double h = SafeHeight(doc, titleNote);
                    y -= h + toFt(opt.TitleGapIn);
                }
                else
                {
                    y -= toFt(0.3);
                }
            }

            // ---- rows -----------------------------------------------------
            //
            // One TextNote per CELL, each with a fixed width, so the text
            // wraps inside its column.
            //
            // The header row uses the header type, the data rows the body type.
            var boundaries = new List<double> { y };     // row top edges, ft

            // header row
            {
                var headerCells = table.Columns.Select(c => c.Header ?? "").ToList();
                y = DrawRow(doc, view, headerCells, colLeft, y, pad, headerType, r);
                boundaries.Add(y);
            }

            // data rows
            foreach (var row in table.Rows ?? new List<List<string>>())
            {
                var cells = new List<string>();
                for (int i = 0; i < nCols; i++)
                    cells.Add(row != null && i < row.Count ? (row[i] ?? "") : "");

                y = DrawRow(doc, view, cells, colLeft, y, pad, bodyType, r);
                boundaries.Add(y);
                r.RowsDrawn++;
            }

            double tableHeightFt = boundaries[0] - y;

            // ---- borders --------------------------------------------------
            //
            // Separate detail lines: one per row edge and one per column edge.
            if (opt.DrawBorders && tableHeightFt > 1e-9)
            {
                double yBottom = y;

                // horizontal rules: top, after header, after each row
                foreach (double yy in boundaries)
                    AddLine(doc, view, new XYZ(colLeft[0], yy, 0),
                            new XYZ(colLeft[nCols], yy, 0), r);

                // vertical rules at every column edge
                for (int j = 0; j <= nCols; j++)
                    AddLine(doc, view, new XYZ(colLeft[j], boundaries[0], 0),
                            new XYZ(colLeft[j], yBottom, 0), r);

                // Counts lines across the whole draw; since only this section creates lines, zero
                // means every rule failed.
                if (r.LinesCreated == 0)
                    r.Warnings.Add("Borders could not be drawn in this view. The text landed; the grid did not.");
            }

            // Report the table's size in print-size INCHES.
            r.WidthIn = tableWidthFt * 12.0 / scale;
            r.HeightIn = tableHeightFt * 12.0 / scale;

            // Tag every created element with the table's title.
            Schema s = Schema.Lookup(AnnotationSchemaId);
            // The schema is built on first use in a document; later calls find it by its fixed
            // GUID, so the GUID and field name must not change or old tables stop being found.
            if (s == null)
            {
                var b = new SchemaBuilder(AnnotationSchemaId);
                b.SetSchemaName("FentaRelSpecificationAnnotation");
                b.AddSimpleField("TableTitle", typeof(string));
                s = b.Finish();
            }
            // One entity is applied to every created element; it must run after all cells and
            // lines exist, since r.Created is only complete here.
            using (Entity e = new Entity(s))
            {
                e.Set("TableTitle", title);
                foreach (ElementId id in r.Created)
                    doc.GetElement(id).SetEntity(e);
            }

            r.Ok = true;
            return r;
        }

        /// <summary>
        /// Draw one row at a given top edge, returning the row's BOTTOM edge
        /// in feet. Each cell's note is as wide as its column less padding.
        /// </summary>
        private double DrawRow(Document doc, View view, List<string> cells,
                               double[] colLeftFt, double yTop, double padFt,
                               ElementId textTypeId, DrawResult r)
        {
            var made = new List<TextNote>();
            int nCols = cells.Count;

            for (int i = 0; i < nCols; i++)
            {
                string text = cells[i];
                // Blank cells create no note; the row still takes height from its other cells or
                // the estimate.
                if (string.IsNullOrWhiteSpace(text)) continue;

                double colW = colLeftFt[i + 1] - colLeftFt[i];
                double innerW = colW - 2 * padFt;
                // When padding eats the whole column, the note uses the full column width instead
                // of a non-positive one.
                if (innerW <= 0) innerW = colW;

                var origin = new XYZ(colLeftFt[i] + padFt, yTop - padFt, 0);
                TextNote n = CreateCell(doc, view, text, origin, innerW, textTypeId, r);
                if (n != null) made.Add(n);
            }

            // The row is as tall as its tallest CELL, not its first: a note
            // wraps, and the rows below must start below the wrap.
            try { doc.Regenerate(); } catch { }

            double rowH = 0;
            foreach (TextNote n in made)
            {
                double h = SafeHeight(doc, n);
                if (h > rowH) rowH = h;
            }
            // No note was created or none had a readable height (for example an all-blank row), so
            // an estimated line height keeps the next row from landing on this one.
            if (rowH <= 1e-9) rowH = EstimateLineHeight(doc, textTypeId, view);

            // Padding is added above and below: a 0.5 ft tall note with 0.2 ft padding gives a row
            // 0.9 ft tall.
            return yTop - (rowH + 2 * padFt);
        }

        private TextNote CreateCell(Document doc, View view, string text,
                                    XYZ origin, double widthFt, ElementId textTypeId,
                                    DrawResult r)
        {
            try
            {
                // The type has a MINIMUM allowed width and a maximum; clamp
                // into range so a narrow column still gets its note.
                double w = widthFt;
                try
                {
                    // If the limits cannot be read the requested width is used unclamped and
                    // TextNote.Create may reject it, turning the cell into a warning.
                    double min = TextElement.GetMinimumAllowedWidth(doc, textTypeId);
                    double max = TextElement.GetMaximumAllowedWidth(doc, textTypeId);
                    if (w < min) w = min;
                    if (w > max) w = max;
                }
                catch { }

                var opts = new TextNoteOptions(textTypeId)
                {
                    HorizontalAlignment = HorizontalTextAlignment.Left,
                    VerticalAlignment = VerticalTextAlignment.Top
                };

                TextNote n = TextNote.Create(doc, view.Id, origin, w, text, opts);
                r.Created.Add(n.Id);
                r.NotesCreated++;
                return n;
            }
            catch (Exception ex)
            {
                // The text is cut to 40 characters so a long cell does not flood the warning list.
                r.Warnings.Add($"Cell skipped: {Trim(text, 40)} ({ex.Message})");
                return null;
            }
        }

        private void AddLine(Document doc, View view, XYZ a, XYZ b, DrawResult r)
        {
            try
            {
                // A zero-length line cannot be created, so it is skipped rather than counted as a
                // failure.
                if (a.DistanceTo(b) < 1e-9) return;  // degenerate row/column
                DetailCurve c = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                r.Created.Add(c.Id);
                r.LinesCreated++;
            }
            catch (Exception)
            {
                // A line that cannot be created is skipped; the caller
                // reports when no line at all was drawn.
            }
        }

        // ---- clearing ----------------------------------------------------

        /// <summary>
        /// Find every element this service stamped in a given view.
        ///
        /// ExtensibleStorage first, sentinel as the fallback.
        /// <paramref name="title"/> narrows it to one table; null means every
        /// stamped element in the view.
        /// </summary>
        private static List<ElementId> StampedIds(Document doc, ElementId viewId, string title = null)
        {
            Schema s = Schema.Lookup(AnnotationSchemaId);
            var ids = new List<ElementId>();

            foreach (Element e in new FilteredElementCollector(doc)
                                    .OwnedByView(viewId)
                                    .WhereElementIsNotElementType())
            {
                if (!(e is TextNote) && !(e is DetailCurve)) continue;

                bool stamped = false;
                if (s != null)
                {
                    using (Entity ent = e.GetEntity(s))
                    {
                        // An element carrying a valid entity is decided by its title alone and
                        // never falls through to the sentinel check, even when the title does not
                        // match.
                        if (ent.IsValid())
                        {
                            // Titles compare ignoring case, so "Duct Spec" and "DUCT SPEC" clear
                            // each other's copies.
                            stamped = title == null
                                      || string.Equals(ent.Get<string>("TableTitle"),
                                                       title, StringComparison.OrdinalIgnoreCase);
                            if (stamped) ids.Add(e.Id);
                            continue;
                        }
                    }
                }
                // Elements with no valid entity under the schema still count if their Mark equals
                // the sentinel; such elements are matched whatever the title, because there is no
                // title to compare.
                if (e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == Sentinel)
                    ids.Add(e.Id);
            }
            return ids;
        }

        private static int CountStamped(Document doc, ElementId viewId)
        {
            // Used while listing views, where one unreadable view must not stop the whole list.
            try { return StampedIds(doc, viewId).Count; }
            catch { return 0; }
        }

        // ---- shared helpers ----------------------------------------------

        private static ElementId ResolveTextType(Document doc, ElementId preferred)
        {
            try
            {
                if (preferred != null && preferred != ElementId.InvalidElementId
                    && doc.GetElement(preferred) is TextNoteType)
                    return preferred;
            }
            catch { }

            // Fall back to the first text type by name; a type whose name
            // cannot be read sorts as empty.
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>()
                    .OrderBy(t => { try { return t.Name; } catch { return ""; } })
                    .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        private static double SafeHeight(Document doc, TextNote note)
        {
            try { return note.Height; }
            catch { return 0; }
        }

        /// <summary>
        /// Fallback cell height when no note height could be read:
        /// ~1.4 text-lines of the type's own text size, scaled like
        /// everything else. Never zero, or every row lands on the same y.
        /// </summary>
        private static double EstimateLineHeight(Document doc, ElementId textTypeId, View view)
        {
            try
            {
                var tt = doc.GetElement(textTypeId) as TextNoteType;
                Parameter p = tt?.get_Parameter(BuiltInParameter.TEXT_SIZE);
                // Used when the type has no text size parameter; the size is converted from points
                // to feet (2.5 / 72 in, then / 12).
                double sizeFt = p != null ? p.AsDouble() : (2.5 / 72.0 / 12.0);  // ~2.5pt
                // Model height: text size × view scale × 1.4 leaves room for line spacing.
                return sizeFt * SafeScale(view) * 1.4;
            }
            catch { return 0.020; }
        }

        private static int SafeScale(View v)
        {
            // A scale of zero or below, or one that cannot be read, becomes 1 so lengths never
            // collapse to zero or flip sign.
            try { int s = v.Scale; return s > 0 ? s : 1; } catch { return 1; }
        }

        private static string SafeName(View v)
        {
            try { return v.Name ?? "(unnamed)"; } catch { return "(unnamed)"; }
        }

        private static string Trim(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Strings up to n characters are returned whole; longer ones get n characters plus an
            // ellipsis.
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }
    }
}
