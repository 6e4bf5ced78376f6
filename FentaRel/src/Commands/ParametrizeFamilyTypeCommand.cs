/*
 * Lets the user change the FF_Type tag of loaded families in a grid dialog, then writes the
 * changed tags into those families' types. The form seeds each row with the family's current tag,
 * read through TypedFamilyService. On Parametrize, it fills Assignments only with rows whose tag
 * differs from that seed. Execute then opens one transaction, tries to bind the shared parameters,
 * finds each assigned name among the families ignoring case, and stamps the tag, counting the
 * families and types it touched. An empty Assignments map ends the command as cancelled, and no
 * transaction is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Services;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;

namespace FentaRel.Commands
{
    /// <summary>
    /// Scans every loaded Family in the project and lets the user assign
    /// each one a category-filter tag (PipeRack / MultitradeRack / Strut /
    /// PipeHanger / RiserClamp / PipeClamp / DuctClamp / ConduitClamp). On
    /// Apply, writes the chosen string as the value of the shared
    /// `FF_Type` text parameter on the types within each family.
    ///
    /// Tagged families then appear in the Rack Settings / Hanger Settings
    /// dropdowns filtered by their FF_Type value.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ParametrizeFamilyTypeCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                              ref string message,
                              ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            // Wraps Revit's main window so the dialog opens modal to it.
            var owner = new RevitWindowHandle(commandData.Application.MainWindowHandle);

            try
            {
                // The form reads the document in its constructor, before any transaction starts
                // here.
                using (ParametrizeFamilyTypeForm form = new ParametrizeFamilyTypeForm(doc))
                {
                    // Cancel, Esc or the close box all return non-OK and leave the model
                    // untouched.
                    if (form.ShowDialog(owner) != DialogResult.OK)
                        return Result.Cancelled;

                    // Holds only rows the user changed; an empty value means a tag was cleared.
                    var assignments = form.Assignments;   // {familyName → tag}
                    if (assignments.Count == 0)
                    {
                        Autodesk.Revit.UI.TaskDialog.Show("Parametrize Family Type", "No assignments to apply.");
                        return Result.Cancelled;
                    }

                    int familiesStamped = 0;
                    int symbolsStamped = 0;
                    // Binding and every stamp share one transaction, so the whole run commits, or
                    // is undone, as one step.
                    using (Transaction t = new Transaction(doc, "Parametrize Family Type"))
                    {
                        t.Start();

                        // Make sure the shared parameters are bound before stamping.
                        try
                        {
                            // Called after t.Start, so any document change the binding makes falls
                            // inside this transaction.
                            var paramSvc = new SpoolParameterService(commandData.Application.Application, doc);
                            paramSvc.EnsureSpoolParametersBound();
                        }
                        catch (Exception) { /* doc may not support Bind — retag still proceeds */ }

                        TypedFamilyService svc = new TypedFamilyService(doc);
                        // A case-insensitive lookup, matching the comparer used by Assignments and
                        // _seedTags.
                        Dictionary<string, Family> byName = new FilteredElementCollector(doc)
                            .OfClass(typeof(Family))
                            .Cast<Family>()
                            .ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);

                        foreach (KeyValuePair<string, string> kv in assignments)
                        {
                            // A family deleted or renamed since the dialog read its name is
                            // skipped without a report.
                            if (!byName.TryGetValue(kv.Key, out Family family)) continue;
                            // A family counts only when at least one type was stamped; returns of
                            // 4, 0 and 2 give familiesStamped 2 and symbolsStamped 6.
                            int stamped = svc.StampFentaRelType(family, kv.Value);
                            if (stamped > 0) { familiesStamped++; symbolsStamped += stamped; }
                        }
                        t.Commit();
                    }

                    Autodesk.Revit.UI.TaskDialog.Show("Parametrize Family Type",
                        $"Parametrized {familiesStamped} famil(y/ies) " +
                        $"({symbolsStamped} type(s) updated).\n\n" +
                        "These now appear in Rack Settings / Hanger Settings dropdowns filtered by their FF_Type value.");
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while building or showing the form, ends as
                // Failed with its message.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Tiny inline form: one DataGridView with two columns (Family Name,
    /// FF_Type dropdown). Apply button collects the assignments;
    /// Cancel/X aborts without saving. White form, FromArgb(58,73,90)
    /// header row, Parametrize button in FromArgb(25,118,210) blue,
    /// Cancel plain.
    /// </summary>
    internal sealed class ParametrizeFamilyTypeForm : Form
    {
        /// <summary>
        /// Filled only by the Parametrize click; keys are family names, compared ignoring case, and
        /// values are the trimmed chosen tags, possibly empty.
        /// </summary>
        public Dictionary<string, string> Assignments { get; private set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly DataGridView _grid;

        // Dropdown vocabulary. First entry is intentionally the empty string —
        // the "unparametrized" choice.
        private static readonly string[] Vocabulary = new[]
        {
            "", "PipeRack", "MultitradeRack", "Strut",
            "PipeHanger", "RiserClamp", "PipeClamp", "DuctClamp", "ConduitClamp"
        };
        /// <summary>
        /// The tag each family had when the dialog opened, with null stored as "". It is the
        /// baseline the Apply handler compares against.
        /// </summary>
        private readonly Dictionary<string, string> _seedTags;

        public ParametrizeFamilyTypeForm(Document doc)
        {
            Text = "Parametrize Family Type";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new System.Drawing.Size(640, 480);
            ClientSize = new System.Drawing.Size(720, 560);
            BackColor = System.Drawing.Color.White;
            Font = new System.Drawing.Font("Segoe UI", 9.0f);

            // Seed the dropdown with each loaded family's CURRENT FF_Type value,
            // so families already tagged before opening this dialog show their
            // existing tag instead of a misleading empty cell.
            var typedSvc = new TypedFamilyService(doc);
            _seedTags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // One pass feeds both the seed map and the grid rows, so they list the same families;
            // unnamed families are dropped and the rest are sorted ignoring case.
            var families = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(f => !string.IsNullOrEmpty(f.Name))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => new { Name = f.Name, Tag = typedSvc.ReadFentaRelType(f) })
                .ToList();
            foreach (var row in families)
                _seedTags[row.Name] = row.Tag ?? "";

            Panel header = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 56,
                BackColor = System.Drawing.Color.FromArgb(240, 242, 246),
                Padding   = new Padding(16, 10, 16, 10)
            };
            header.Controls.Add(new Label
            {
                Text     = "Parametrize each loaded family with its FF_Type:",
                Location = new System.Drawing.Point(8, 4),
                Size     = new System.Drawing.Size(680, 20),
                Font     = new System.Drawing.Font("Segoe UI Semibold", 9.5f, System.Drawing.FontStyle.Bold)
            });
            header.Controls.Add(new Label
            {
                Text      = "Leave blank to skip. Tagged families appear in the addin's strict-filter dropdowns.",
                Location  = new System.Drawing.Point(8, 24),
                Size      = new System.Drawing.Size(680, 18),
                ForeColor = System.Drawing.Color.DimGray
            });

            // Rows cannot be added or deleted, so the grid always holds exactly the families read
            // above.
            _grid = new DataGridView
            {
                Dock                  = DockStyle.Fill,
                AllowUserToAddRows    = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible     = false,
                ColumnHeadersHeight   = 36,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode         = DataGridViewSelectionMode.FullRowSelect,
                EnableHeadersVisualStyles = false,
                BackgroundColor       = System.Drawing.Color.White,
                BorderStyle           = BorderStyle.None,
                RowTemplate           = { Height = 28 }
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor                       = System.Drawing.Color.FromArgb(58, 73, 90);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor                       = System.Drawing.Color.White;
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor              = System.Drawing.Color.FromArgb(58, 73, 90);
            _grid.ColumnHeadersDefaultCellStyle.Font                            = new System.Drawing.Font("Segoe UI Semibold", 9f, System.Drawing.FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.Padding                         = new Padding(8, 0, 8, 0);
            _grid.DefaultCellStyle.SelectionBackColor                           = System.Drawing.Color.FromArgb(187, 222, 251);
            _grid.DefaultCellStyle.SelectionForeColor                           = System.Drawing.Color.FromArgb(36, 40, 47);
            _grid.AlternatingRowsDefaultCellStyle.BackColor                     = System.Drawing.Color.FromArgb(248, 249, 251);
            // A combo cell whose value is not among its items, such as a seeded tag outside
            // Vocabulary, raises DataError; the handler suppresses it, and Apply still reads that
            // cell's Value.
            _grid.DataError                                                     += (s, e) => { e.Cancel = true; e.ThrowException = false; };

            // Column 1: Family (read-only display).
            var nameCol = new DataGridViewTextBoxColumn
            {
                HeaderText = "Family",
                Name       = "Family",
                FillWeight = 65f,
                ReadOnly   = true
            };

            // Column 2: FF_Type dropdown with the fixed vocabulary + empty first option.
            var tagCol = new DataGridViewComboBoxColumn
            {
                HeaderText   = "FF_Type",
                Name         = "Tag",
                FillWeight   = 35f,
                FlatStyle    = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            // Items appear in Vocabulary order; the leading "" lets the user clear a tag.
            foreach (string v in Vocabulary) tagCol.Items.Add(v);

            // The column names "Family" and "Tag" are the keys the Apply handler uses to read
            // cells.
            _grid.Columns.Add(nameCol);
            _grid.Columns.Add(tagCol);

            // Bind list (already collected in the seed-tag pass above) to
            // grid rows. Cell value preset to each family's existing
            // FF_Type — empty when unparametrized.
            foreach (var fam in families) _grid.Rows.Add(fam.Name, fam.Tag);

            Panel footer = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 56,
                BackColor = System.Drawing.Color.FromArgb(240, 242, 246),
                Padding   = new Padding(16, 10, 16, 10)
            };

            Button apply = new Button
            {
                Text      = "Parametrize",
                BackColor = System.Drawing.Color.FromArgb(25, 118, 210),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Size      = new System.Drawing.Size(120, 32),
                Anchor    = AnchorStyles.Top | AnchorStyles.Right
            };
            // With FlatStyle.Flat, a zero border leaves the button as a plain blue block.
            apply.FlatAppearance.BorderSize = 0;
            apply.Click += (s, e) =>
            {
                // Rebuilt from the grid on each click, so Assignments reflects only the cell
                // values read now.
                Assignments.Clear();
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    if (row.IsNewRow) continue;
                    string name = row.Cells["Family"].Value?.ToString() ?? "";
                    // A family with no tag has a null cell value, which reads as "".
                    string tag  = row.Cells["Tag"].Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Example: with seed "PipeHanger", " pipehanger" records nothing and ""
                    // records an empty tag; with seed "", "Strut" records "Strut".
                    string seed = _seedTags.TryGetValue(name, out string v) ? v : "";
                    // Only record DIFFERENCES from the seed. Unchanged rows are no-ops
                    // — this means a foreign tag set by another project (e.g. "PipeSpool"
                    // or "Pipe Support") that the user doesn't recognize stays intact
                    // instead of being overwritten with "" on every Parametrize run.
                    if (!string.Equals(tag.Trim(), seed.Trim(), StringComparison.OrdinalIgnoreCase))
                        Assignments[name] = tag.Trim();
                }
                // Setting DialogResult to OK before closing is what ShowDialog returns to Execute.
                DialogResult = DialogResult.OK;
                Close();
            };

            // Its DialogResult closes the modal form as Cancel without a click handler.
            Button cancel = new Button
            {
                Text         = "Cancel",
                DialogResult = DialogResult.Cancel,
                Size         = new System.Drawing.Size(80, 32),
                Anchor       = AnchorStyles.Top | AnchorStyles.Right
            };

            // Right-to-left flow puts the first control added, apply, at the right edge, with
            // cancel to its left.
            FlowLayoutPanel btnRow = new FlowLayoutPanel
            {
                Dock          = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor     = System.Drawing.Color.Transparent,
                Width         = 230,
                AutoSize      = false,
                WrapContents  = false,
                Padding       = new Padding(0)
            };
            btnRow.Controls.Add(apply);
            btnRow.Controls.Add(cancel);

            footer.Controls.Add(btnRow);
            // Docked controls lay out in reverse order of adding, so header and footer take their
            // edges first and the Fill grid gets only the space between them.
            Controls.Add(_grid);
            Controls.Add(header);
            Controls.Add(footer);

            // Enter triggers the Parametrize handler and Esc the cancel button.
            AcceptButton = apply;
            CancelButton = cancel;
        }
    }
}
