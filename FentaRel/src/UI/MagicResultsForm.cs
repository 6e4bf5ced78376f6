/*
 * Shows the issues of one report in two tabbed grids, split on whether an issue's type is Clash,
 * with a row of summary tiles above and an action toolbar below. The constructor stores the
 * report, document and settings, then creates all controls, building a grid only for a non-empty
 * group, and then fills whichever grids exist. Clicking a row maps its "#" cell back to an issue
 * through RowIndex and selects that element in the Revit document. Apply closes the form with
 * DialogResult.OK after an optional confirmation, Close returns Cancel, and the form itself
 * changes nothing in the model; Export writes every issue to a CSV file.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using UITheme = FentaRel.Helpers.UITheme;

namespace FentaRel.UI
{
    /// <summary>
    /// The "Magic!" results panel.
    /// Displays all SMACNA compliance issues and spatial clashes with visual
    /// severity coding, row highlighting, and "Apply Fixes" / "Export Report" actions.
    /// </summary>
    public partial class MagicResultsForm : Form
    {
        // ── Fields ────────────────────────────────────────────────────────

        private readonly MagicReport _report;
        /// <summary>
        /// Used only when a grid row is clicked, to look up and select the issue's element.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Mode decides whether the apply button is enabled, and Safety decides whether applying
        /// asks for confirmation first.
        /// </summary>
        private readonly MagicSettings _settings;

        /// <summary>
        /// Each grid stays null when its group of issues is empty, because a pass label is shown
        /// instead; later code checks for null before touching them.
        /// </summary>
        private DataGridView _gridSmacna;
        private DataGridView _gridClash;
        private Button _btnApplyFixes;
        private Button _btnExport;
        private Button _btnClose;

        // ── Colours ───────────────────────────────────────────────────────

        private static readonly Color ColITM = Color.FromArgb(88, 48, 195);
        private static readonly Color Muted = Color.FromArgb(128, 138, 158);

        // ── Constructor ───────────────────────────────────────────────────

        public MagicResultsForm(MagicReport report, Document doc, MagicSettings settings)
        {
            _report = report;
            _doc = doc;
            _settings = settings;

            // Order matters: BuildUI creates the grids that PopulateGrids fills, so swapping these
            // calls would leave both grids empty.
            InitializeComponent();
            BuildUI();
            PopulateGrids();
        }

        // ── UI construction ───────────────────────────────────────────────

        private void BuildUI()
        {
            Text = "The Magic! — Results";
            Size = new System.Drawing.Size(960, 700);
            MinimumSize = new System.Drawing.Size(760, 540);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = (System.Drawing.Color)UITheme.Background;
            Font = (System.Drawing.Font)UITheme.FontBody;

            // Counts issues that can be auto-fixed and have not been tried yet; for example 5
            // issues, 3 with CanAutoFix, one of them already Applied, gives 2.
            int fixableCount = (int)_report.Issues.Count(i =>
                i.CanAutoFix && i.FixStatus == MagicFixStatus.NotAttempted);
            // The button is always shown with its count but is enabled only with at least one
            // fixable issue and a mode other than AuditOnly.
            bool showFixBtn = fixableCount > 0 && _settings.Mode != MagicMode.AuditOnly;

            // ── Bottom toolbar ────────────────────────────────────────────
            Panel pnlToolbar = new Panel
            {
                Dock = DockStyle.Bottom,
                Size = new System.Drawing.Size(ClientSize.Width, 52),
                BackColor = (System.Drawing.Color)UITheme.Background,
                Padding = new Padding(8, 8, 8, 8)
            };

            // "Apply All Fixes" — prominent action
            _btnApplyFixes = UITheme.PrimaryBtn($"Apply All Fixes ({fixableCount})",
                10, 10, 210, 32);
            _btnApplyFixes.Enabled = showFixBtn;
            _btnApplyFixes.Click += BtnApplyFixes_Click;

            _btnExport = UITheme.SecondaryBtn("Export CSV...", 228, 10, 120, 32);
            _btnExport.Click += BtnExport_Click;

            // The X of 0 is only a starting value; the real position is set from the toolbar width
            // just below.
            _btnClose = UITheme.SecondaryBtn("Close", 0, 10, 100, 32);
            _btnClose.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            // 110 pixels from the right edge is the 100-pixel button plus a 10-pixel margin, and
            // the right anchor keeps that gap when the form is resized.
            _btnClose.Location = new System.Drawing.Point(pnlToolbar.Width - 110, 10);
            _btnClose.Click += BtnClose_Click;

            pnlToolbar.Controls.Add(_btnApplyFixes);
            pnlToolbar.Controls.Add(_btnExport);
            pnlToolbar.Controls.Add(_btnClose);
            Controls.Add(pnlToolbar);

            // Divider
            var divider = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 1,
                BackColor = (System.Drawing.Color)UITheme.Border
            };
            // A 1-pixel strip in the border colour, docked to the bottom like the toolbar.
            Controls.Add(divider);

            // ── Summary bar ───────────────────────────────────────────────
            Panel pnlSummary = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = (System.Drawing.Color)UITheme.SurfaceAlt
            };

            // Summary stats row
            AddStatTile(pnlSummary, 0, "Elements Scanned",
                _report.ElementsScanned.ToString(), (System.Drawing.Color)UITheme.Accent);
            // The value turns to the warning colour as soon as there is one SMACNA issue, and
            // shows the success colour at zero.
            AddStatTile(pnlSummary, 1, "SMACNA Issues",
                _report.SmacnaIssueCount.ToString(),
                _report.SmacnaIssueCount > 0
                    ? (System.Drawing.Color)UITheme.Warning
                    : (System.Drawing.Color)UITheme.Success);
            // Same rule as the SMACNA tile, but any clash uses the danger colour.
            AddStatTile(pnlSummary, 2, "Clash Issues",
                _report.ClashIssueCount.ToString(),
                _report.ClashIssueCount > 0
                    ? (System.Drawing.Color)UITheme.Danger
                    : (System.Drawing.Color)UITheme.Success);
            AddStatTile(pnlSummary, 3, "Fixable",
                fixableCount.ToString(),
                (System.Drawing.Color)UITheme.Accent);
            // Elapsed time is shown to one decimal, so 12.34 seconds reads "12.3s".
            AddStatTile(pnlSummary, 4, "Time",
                $"{_report.Elapsed.TotalSeconds:0.0}s",
                (System.Drawing.Color)UITheme.Muted);

            Controls.Add(pnlSummary);

            // ── Tab control ───────────────────────────────────────────────
            var tabs = new System.Windows.Forms.TabControl
            {
                Dock = DockStyle.Fill,
                Font = (System.Drawing.Font)UITheme.FontBody
            };

            var tabSmacna = new System.Windows.Forms.TabPage("SMACNA Issues")
            {
                BackColor = (System.Drawing.Color)UITheme.Background,
                Padding = new Padding(4)
            };

            // Uses the same filter as PopulateGrids (everything not of Clash type), so a grid
            // exists exactly when there are rows for it.
            if (_report.Issues.Where(i => i.IssueType != MagicIssueType.Clash).ToList().Count == 0)
            {
                tabSmacna.Controls.Add(MakePassLabel("All SMACNA checks passed."));
            }
            else
            {
                _gridSmacna = BuildIssueGrid();
                // Header clicks raise CellClick with RowIndex -1; GridRowClick discards those.
                _gridSmacna.CellClick += (s, e) => GridRowClick(_gridSmacna, e.RowIndex);
                tabSmacna.Controls.Add(_gridSmacna);
            }

            var tabClash = new System.Windows.Forms.TabPage("Clash Issues")
            {
                BackColor = (System.Drawing.Color)UITheme.Background,
                Padding = new Padding(4)
            };

            // Only issues of type Clash go to this tab; when there are none a pass label replaces
            // the grid.
            if (_report.Issues.Where(i => i.IssueType == MagicIssueType.Clash).ToList().Count == 0)
            {
                tabClash.Controls.Add(MakePassLabel("No clashes detected."));
            }
            else
            {
                _gridClash = BuildIssueGrid();
                _gridClash.CellClick += (s, e) => GridRowClick(_gridClash, e.RowIndex);
                tabClash.Controls.Add(_gridClash);
            }

            tabs.TabPages.Add(tabSmacna);
            tabs.TabPages.Add(tabClash);
            // The Fill-docked tabs are brought to the front so they are docked last and take
            // whatever space those panels leave.
            Controls.Add(tabs);
            tabs.BringToFront();

            // Lets the Esc key press the Close button, which returns DialogResult.Cancel.
            CancelButton = _btnClose;

            UITheme.Apply(this);
            // Runs after every control has been added; the header shows the report summary and
            // uses the ColITM colour.
            UITheme.AddHeader(this,
                "The Magic! - Results",
                _report.Summary,
                ColITM);
        }

        /// <summary>Creates a themed DataGridView for issue display.</summary>
        private static DataGridView BuildIssueGrid()
        {
            var grid = new DataGridView { Dock = DockStyle.Fill };

            // The column Names are the keys that PopulateGrid and GridRowClick use in
            // row.Cells[...], so renaming a column means changing those lookups too.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colNum",
                HeaderText = "#",
                Width = 40,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colElement",
                HeaderText = "Element",
                Width = 160,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colIssueType",
                HeaderText = "Issue Type",
                Width = 110,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colSeverity",
                HeaderText = "Severity",
                Width = 70,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            // The only Fill column, so Description takes whatever width the fixed columns leave.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colDescription",
                HeaderText = "Description",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colCanFix",
                HeaderText = "Can Fix?",
                Width = 60,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colStatus",
                HeaderText = "Status",
                Width = 80,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });

            // Styling is applied after the columns exist.
            UITheme.StyleGrid(grid);
            return grid;
        }

        // ── Populate ──────────────────────────────────────────────────────

        /// <summary>Fills both grids with issue data, applying row highlighting.</summary>
        private void PopulateGrids()
        {
            // Splits the report into the two tab groups, keeping the report's order within each
            // group.
            List<MagicIssue> smacnaIssues = _report.Issues
                .Where(i => i.IssueType != MagicIssueType.Clash).ToList();
            List<MagicIssue> clashIssues = _report.Issues
                .Where(i => i.IssueType == MagicIssueType.Clash).ToList();

            // Needed because BuildUI skips creating the grid for an empty group.
            if (_gridSmacna != null)
                PopulateGrid(_gridSmacna, smacnaIssues);
            if (_gridClash != null)
                PopulateGrid(_gridClash, clashIssues);
        }

        private static void PopulateGrid(DataGridView grid, List<MagicIssue> issues)
        {
            // Clearing first means refilling a grid never duplicates its rows.
            grid.Rows.Clear();
            foreach (var issue in issues)
            {
                // Rows.Add() appends one empty row and returns its index, which is then used to
                // reach that row.
                int idx = grid.Rows.Add();
                DataGridViewRow row = grid.Rows[idx];

                // Shows RowIndex one-based (0 becomes 1); GridRowClick subtracts 1 again, so this
                // cell is the only link from a grid row back to its issue.
                row.Cells["colNum"].Value = issue.RowIndex + 1;
                row.Cells["colElement"].Value = issue.ElementDescription;
                row.Cells["colIssueType"].Value = issue.IssueType.ToString();
                row.Cells["colSeverity"].Value = issue.Severity.ToString();
                row.Cells["colDescription"].Value = issue.Description;
                // A check mark for auto-fixable issues, a dash otherwise.
                row.Cells["colCanFix"].Value = issue.CanAutoFix ? "✓" : "—";
                row.Cells["colStatus"].Value = FixStatusLabel(issue.FixStatus);

                // ── Row highlighting ──────────────────────────────────────
                Color rowBg = RowColor(issue);
                // Sets the whole row's background first; the severity and status cells then
                // override it with their own styles.
                row.DefaultCellStyle.BackColor = rowBg;

                // Severity cell: colour-coded badge
                Color sevColor = SeverityCellColor(issue.Severity);
                // The severity cell becomes a badge: white bold text on the severity colour.
                row.Cells["colSeverity"].Style.BackColor = sevColor;
                row.Cells["colSeverity"].Style.ForeColor =
                    Color.White;
                row.Cells["colSeverity"].Style.Font =
                    (System.Drawing.Font)UITheme.FontBold;

                // Status cell: green for applied
                Color statusColor = StatusCellColor(issue.FixStatus);
                row.Cells["colStatus"].Style.BackColor = statusColor;
                // NotAttempted issues get a transparent status cell and keep the default text
                // colour; every other status gets white text on its badge.
                if (issue.FixStatus != MagicFixStatus.NotAttempted)
                    row.Cells["colStatus"].Style.ForeColor = Color.White;
            }
        }

        /// <summary>Determines row background colour based on issue severity and fix status.</summary>
        private static Color RowColor(MagicIssue issue)
        {
            // Fix status is checked before severity, so an Error that was Applied shows the OK
            // colour and a Failed fix shows the error colour whatever its severity.
            if (issue.FixStatus == MagicFixStatus.Applied)
                return (Color)UITheme.RowOk;
            if (issue.FixStatus == MagicFixStatus.Failed)
                return (Color)UITheme.RowError;
            // With no applied or failed fix, Warning and Error get their row colours and any other
            // severity falls back to the plain surface colour.
            switch (issue.Severity)
            {
                case MagicIssueSeverity.Warning: return (Color)UITheme.RowWarning;
                case MagicIssueSeverity.Error: return (Color)UITheme.RowError;
                default: return (Color)UITheme.Surface;
            }
        }

        /// <summary>Badge colour for the severity column: Info=accent, Warning=amber, Error=red.</summary>
        private static Color SeverityCellColor(MagicIssueSeverity severity)
        {
            // Any severity other than Warning or Error, Info included, uses the accent colour.
            switch (severity)
            {
                case MagicIssueSeverity.Warning: return (Color)UITheme.Warning;
                case MagicIssueSeverity.Error: return (Color)UITheme.Danger;
                default: return (Color)UITheme.Accent;
            }
        }

        /// <summary>Badge colour for the fix-status column.</summary>
        private static Color StatusCellColor(MagicFixStatus status)
        {
            // NotAttempted and any other status return Transparent, so only attempted fixes get a
            // coloured badge.
            switch (status)
            {
                case MagicFixStatus.Applied: return (Color)UITheme.Success;
                case MagicFixStatus.Failed: return (Color)UITheme.Danger;
                case MagicFixStatus.Skipped: return (Color)UITheme.Muted;
                default: return Color.Transparent;
            }
        }

        /// <summary>
        /// NotAttempted and any unlisted status show a dash, matching the dash used in the Can Fix
        /// column.
        /// </summary>
        private static string FixStatusLabel(MagicFixStatus status)
        {
            switch (status)
            {
                case MagicFixStatus.Applied: return "Applied";
                case MagicFixStatus.Failed: return "Failed";
                case MagicFixStatus.Skipped: return "Skipped";
                default: return "—";
            }
        }

        // ── Grid row click → select element in Revit ──────────────────────

        /// <summary>
        /// Selects the element in the Revit viewport and shows it
        /// when the issue has a location.
        /// </summary>
        private void GridRowClick(DataGridView grid, int rowIndex)
        {
            // Rejects the -1 index from header clicks and anything beyond the last row.
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return;
            DataGridViewRow row = grid.Rows[rowIndex];
            object numCell = row.Cells["colNum"].Value;
            if (numCell == null) return;

            // Turns the one-based "#" value back into RowIndex; the search runs over all issues in
            // both tabs, so it needs RowIndex to be unique, and with duplicates the first match is
            // selected.
            int rowNum = Convert.ToInt32(numCell) - 1;
            MagicIssue issue = _report.Issues
                .FirstOrDefault(i => i.RowIndex == rowNum);
            // Issues with no element, or with the invalid id, leave the selection unchanged.
            if (issue?.ElementId == null ||
                issue.ElementId == ElementId.InvalidElementId) return;

            // Verify element still exists before navigating (Stale Link Data protection)
            try
            {
                // GetElement returns null for an element that has been deleted since the scan.
                Element elem = _doc.GetElement(issue.ElementId);
                if (elem == null) return; // deleted — do nothing silently

                // Replaces the current Revit selection with this one element; the view is moved to
                // it only when the issue has a location.
                UIDocument uidoc = new UIDocument(_doc);
                uidoc.Selection.SetElementIds(new[] { issue.ElementId });
                if (issue.Location != null)
                    uidoc.ShowElements(issue.ElementId);
            }
            catch { /* ignore revit API errors during navigation */ }
        }

        // ── Button handlers ───────────────────────────────────────────────

        /// <summary>Confirms and closes the form with DialogResult.OK to trigger fixes.</summary>
        private void BtnApplyFixes_Click(object sender, EventArgs e)
        {
            // Recounted at click time with the same filter used for the button label.
            int fixable = _report.Issues
                .Count(i => i.CanAutoFix && i.FixStatus == MagicFixStatus.NotAttempted);

            // Without this setting the form closes right away and no dialog is shown.
            if (_settings.Safety.RequireConfirmationBeforeFix)
            {
                DialogResult confirm = MessageBox.Show(
                    $"Apply {fixable} automatic fix(es)?\n\n" +
                    "This action is undoable with Ctrl+Z.",
                    "The Magic! - Confirm Fixes",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (confirm != DialogResult.Yes) return;
            }

            // The form only reports the choice; whoever showed it reads DialogResult.OK and
            // applies the fixes.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Shows a SaveFileDialog, then exports the full issue list as CSV.</summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            // The suggested name carries the local time to the minute, so two exports in the same
            // minute propose the same file name.
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = $"Magic_Report_{DateTime.Now:yyyyMMdd_HHmm}.csv",
                Title = "Export Magic Report"
            })
            {
                // Cancelling the dialog writes nothing and shows no message.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                ExportCSV(dlg.FileName);
                MessageBox.Show($"Report exported to:\n{dlg.FileName}",
                    "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>Closes the form without applying fixes.</summary>
        private void BtnClose_Click(object sender, EventArgs e)
        {
            // Cancel tells the caller that no fixes are wanted.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ── Export ────────────────────────────────────────────────────────

        /// <summary>
        /// Writes all issues to a UTF-8 CSV file with escaped quotes in text fields.
        /// </summary>
        private void ExportCSV(string path)
        {
            // StreamWriter(path) overwrites an existing file and writes UTF-8 without a byte-order
            // mark.
            using (var sw = new StreamWriter(path))
            {
                // The header's column order must match the field order written for each issue
                // below.
                sw.WriteLine("RowIndex,ElementId,ElementDescription,IssueType,Severity," +
                              "Description,SuggestedFix,CanAutoFix,FixStatus,FixNote");
                foreach (var issue in _report.Issues)
                {
                    // Free-text fields are quoted with inner quotes doubled, so He said "hi"
                    // becomes "He said ""hi""", while enums and booleans are written bare with
                    // ToString and a null ElementId leaves its field empty.
                    sw.WriteLine(
                        $"{issue.RowIndex}," +
                        $"{issue.ElementId?.Value}," +
                        $"\"{Esc(issue.ElementDescription)}\"," +
                        $"{issue.IssueType},{issue.Severity}," +
                        $"\"{Esc(issue.Description)}\"," +
                        $"\"{Esc(issue.SuggestedFix)}\"," +
                        $"{issue.CanAutoFix},{issue.FixStatus}," +
                        $"\"{Esc(issue.FixNote)}\"");
                }
            }
        }

        /// <summary>Escapes double-quote characters for CSV (RFC 4180).</summary>
        private static string Esc(string s) => s?.Replace("\"", "\"\"") ?? "";

        // ── Layout helpers ────────────────────────────────────────────────

        /// <summary>Adds a small stat tile (label + large value) to the summary bar.</summary>
        private static void AddStatTile(System.Windows.Forms.Panel parent,
            int index, string label, string value, Color valueColor)
        {
            // Tiles sit side by side, 175 wide with a 4-pixel gap: index 0 starts at x=8, index 2
            // at 366 and index 4 at 724.
            const int tileW = 175;
            int x = 8 + index * (tileW + 4);
            var tile = new System.Windows.Forms.Panel
            {
                Location = new Point(x, 4),
                Size = new Size(tileW, 36),
                BackColor = Color.Transparent
            };
            // The small label sits at the top of the 36-pixel tile and the bold value 16 pixels
            // below it.
            tile.Controls.Add(new Label
            {
                Text = label,
                Font = (System.Drawing.Font)UITheme.FontSmall,
                ForeColor = (System.Drawing.Color)UITheme.TextMuted,
                Location = new Point(0, 0),
                AutoSize = true,
                BackColor = Color.Transparent
            });
            tile.Controls.Add(new Label
            {
                Text = value,
                Font = (System.Drawing.Font)UITheme.FontBold,
                ForeColor = valueColor,
                Location = new Point(0, 16),
                AutoSize = true,
                BackColor = Color.Transparent
            });
            parent.Controls.Add(tile);
        }

        /// <summary>Creates a full-panel success label for empty tabs.</summary>
        private static Label MakePassLabel(string text)
        {
            // Fills the whole tab page with centred text in place of an empty grid.
            return new Label
            {
                Text = text,
                Font = (System.Drawing.Font)UITheme.FontLarge,
                ForeColor = (System.Drawing.Color)UITheme.Success,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
        }
    }
}
