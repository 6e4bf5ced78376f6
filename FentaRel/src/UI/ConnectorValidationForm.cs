/*
 * Shows connector validation findings in a resizable window, with one read-only grid row per
 * result, coloured by whether it is an error or a warning. Each row keeps the part's ElementId in
 * its Tag. The Show in Revit button reads that Tag from the current row, then selects the element
 * and brings it into view through the UIDocument. It does this only after checking that the
 * document and element still exist. The button is disabled when no UIDocument is passed in or the
 * list is empty.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Services;
using UITheme = FentaRel.Helpers.UITheme;

namespace FentaRel.UI
{
    public class ConnectorValidationForm : Form
    {
        public ConnectorValidationForm(IList<ITMService.ConnectorValidationResult> issues,
            Document doc, UIDocument uidoc = null)
        {
            Text            = $"Connector Validation – {issues.Count} issue(s)";
            Size            = new Size(700, 460);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = UITheme.Background;
            Font            = UITheme.FontBody;

            var grid = new DataGridView
            {
                Dock                = DockStyle.Fill,
                AllowUserToAddRows  = false,
                AllowUserToDeleteRows = false,
                ReadOnly            = true,
                MultiSelect         = false,
                SelectionMode       = DataGridViewSelectionMode.FullRowSelect,
            };
            UITheme.StyleGrid(grid);
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Part ID", FillWeight = 15 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Severity", FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Issue",    FillWeight = 73 });
            foreach (var issue in issues)
            {
                int idx = grid.Rows.Add();
                // The Tag holds the ElementId itself for the click handler, while the cell shows
                // only its numeric value; both are null when the result has no Part.
                grid.Rows[idx].Tag = issue.Part?.Id;
                grid.Rows[idx].Cells[0].Value = issue.Part?.Id.Value;
                grid.Rows[idx].Cells[1].Value = issue.IsError ? "Error" : "Warning";
                grid.Rows[idx].Cells[2].Value = issue.Issue;
                grid.Rows[idx].DefaultCellStyle.BackColor =
                    issue.IsError ? UITheme.RowError : UITheme.RowWarning;
            }

            // ── themed action bar ──
            var bar = new Panel
            {
                Dock      = DockStyle.Bottom,
                Size      = new Size(ClientSize.Width, 50),
                BackColor = UITheme.SurfaceAlt,
            };
            bar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UITheme.Border });

            var showBtn = UITheme.SecondaryBtn("Show in Revit", 12, 9, 130, 32);
            showBtn.Enabled = uidoc != null && grid.Rows.Count > 0;
            showBtn.Click += (s, e) =>
            {
                // CurrentRow is null with no selection, and a row whose part was null has a null
                // Tag, so either case returns without doing anything.
                var id = grid.CurrentRow?.Tag as ElementId;
                if (id == null || uidoc == null) return;
                try
                {
                    // The element may have been deleted or the document closed since the scan;
                    // throwing here sends a readable hint to the message box below instead of
                    // letting the selection calls fail.
                    if (!doc.IsValidObject || doc.GetElement(id) == null)
                        throw new System.InvalidOperationException(
                            "This part is no longer available. Close this list and scan again.");
                    uidoc.Selection.SetElementIds(new List<ElementId> { id });
                    uidoc.ShowElements(id);
                }
                catch (RegenerationFailedException) { throw; }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(this, ex.Message,
                        "Show in Revit", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            };
            bar.Controls.Add(showBtn);
            // The fixed x of 590 suits the initial 700-wide form, and the right anchor keeps the
            // button at the bar's right edge when the window is resized.
            var closeBtn = UITheme.SecondaryBtn("Close", 590, 9, 90, 32);
            closeBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            closeBtn.Click += (s, e) => Close();
            bar.Controls.Add(closeBtn);

            // WinForms docks controls from the end of the collection first, so the bottom bar
            // takes its 50-pixel strip and then the grid fills what remains.
            Controls.AddRange(new Control[] { grid, bar });

            UITheme.Apply(this);
            UITheme.AddHeader(this, "Connector Validation",
                $"{issues.Count} finding(s). Open ends may be intentional. Select a row, then Show in Revit.",
                UITheme.Warning);
        }
    }
}
