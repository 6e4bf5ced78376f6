/*
 * A modeless Windows Forms window for one ClashReport: a stats line, a grid with one row per
 * clash, auto-offset and CSV export. Row colours are looked up by row index in the report, so rows
 * must stay in the report's enumeration order. Auto-offset is split in two: the click confirms,
 * stores a closure on the nested handler and raises the external event. Revit later runs that
 * closure, which moves elements in a transaction and refreshes the grid on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using UITheme = FentaRel.Helpers.UITheme;

namespace FentaRel.UI
{
    /// <summary>
    /// Non-modal results window for <see cref="ClashService.DetectClashes"/> — shows
    /// clash counts, a grid of host/linked pairs, and lets the user auto-offset or
    /// export.
    /// </summary>
    public class ClashResultsForm : Form
    {
        private readonly ClashReport _report;
        private readonly Document    _doc;
        private readonly ClashService _service;
        // Revit starts no transaction outside an API context, so the auto-offset runs in this
        // event's handler, which Revit calls after the button raises it.
        private readonly ApiActionHandler _offsetHandler = new();
        private readonly ExternalEvent _offsetEvent;

        private Label        _lblStats = null!;
        private DataGridView _grid     = null!;
        private Button       _btnAutoOffset = null!;
        private Button       _btnExport     = null!;
        private Button       _btnClose      = null!;

        public ClashResultsForm(ClashReport report, Document doc, ClashService service)
        {
            _report  = report;
            _doc     = doc;
            _service = service;
            // The event is created before BuildUI, so the Auto-Offset button never exists without
            // it.
            _offsetEvent = ExternalEvent.Create(_offsetHandler);
            BuildUI();
            LoadClashes();
        }

        private void BuildUI()
        {
            Text            = "Clash Detection Results";
            Size            = new Size(960, 580);
            MinimumSize     = new Size(760, 440);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = UITheme.Background;
            Font            = UITheme.FontBody;

            // Stats bar
            var statsBar = new Panel
            {
                Location  = new Point(0, 0),
                Height    = 40,
                BackColor = UITheme.Surface,
                Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            // The 40-pixel bar ends at y 39, so the hairline sits on its last pixel row.
            statsBar.Controls.Add(UITheme.HRule(0, 39, ClientSize.Width));

            _lblStats = new Label
            {
                Location  = new Point(14, 11),
                AutoSize  = true,
                Font      = UITheme.FontBold,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent,
            };
            statsBar.Controls.Add(_lblStats);

            // Grid
            _grid = new DataGridView
            {
                Location = new Point(12, 50),
                Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            };
            // With client height H, the grid runs from y 50 to H-54, which is just above the
            // footer hairline at H-52 and the buttons at H-44. The 24-pixel width cut gives
            // 12-pixel margins that match the left x of 12.
            _grid.Size = new Size(ClientSize.Width - 24, ClientSize.Height - 104);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colHost",     HeaderText = "Host Element",   FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colLinked",   HeaderText = "Linked Element", FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colFile",     HeaderText = "Linked File",    FillWeight = 22 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colPoint",    HeaderText = "Clash Point",    FillWeight = 16 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "colSuggest",  HeaderText = "Suggested Fix",  FillWeight = 21 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colFixed",   HeaderText = "Resolved",       FillWeight = 5  });
            UITheme.StyleGrid(_grid);
            _grid.CellFormatting += Grid_CellFormatting;

            // Footer buttons
            int btnY = ClientSize.Height - 44;

            _btnAutoOffset = UITheme.PrimaryBtn("Auto-Offset All", 12, btnY, 148, 34);
            _btnAutoOffset.Click += BtnAutoOffset_Click;

            _btnExport = UITheme.SecondaryBtn("Export CSV…", 168, btnY, 110, 34);
            _btnExport.Click += BtnExport_Click;

            _btnClose = UITheme.SecondaryBtn("Close", ClientSize.Width - 100, btnY, 88, 34);
            _btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnClose.Click += (s, e) => Close();
            // Escape triggers the Close button.
            CancelButton = _btnClose;

            // Hairline above footer buttons
            var footerHR = UITheme.HRule(0, btnY - 8, ClientSize.Width);
            footerHR.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Controls.AddRange(new Control[]
            {
                statsBar, _grid, footerHR,
                _btnAutoOffset, _btnExport, _btnClose,
            });
            UITheme.Apply(this);
            UITheme.AddHeader(this, "Clash Detection Results",
                "MEP vs linked model solid-intersection check",
                UITheme.Danger);
        }

        private void LoadClashes()
        {
            // Example: 5 clashes with 2 resolved show "5 clashes detected · 3 open · 2 resolved"
            // in the danger colour; 1 clash with 1 resolved shows "1 clash" in the success colour.
            int total = _report.Clashes.Count();
            int resolved = _report.Clashes.Count(c => c.IsResolved);
            int unresolved = total - resolved;

            _lblStats.Text      = $"{total} clash{(total == 1 ? "" : "es")} detected  ·  " + $"{unresolved} open  ·  {resolved} resolved";
            _lblStats.ForeColor = unresolved > 0 ? UITheme.Danger : UITheme.Success;

            _grid.Rows.Clear();
            foreach (ClashResult c in _report.Clashes)
            {
                int idx = _grid.Rows.Add();
                DataGridViewRow row = _grid.Rows[idx];
                // A null host id leaves the brackets empty instead of throwing.
                row.Cells["colHost"].Value    = $"{c.HostCategory}  [{c.HostElementId?.Value}]";
                row.Cells["colLinked"].Value  = c.LinkedCategory;
                row.Cells["colFile"].Value    = c.LinkedDocTitle;
                // Coordinates are in feet and are multiplied by 12 to show inches with one
                // decimal; X = 2.5 shows 30.0".
                row.Cells["colPoint"].Value   = c.ClashPoint != null
                    ? $"{c.ClashPoint.X * 12:F1}\", {c.ClashPoint.Y * 12:F1}\", {c.ClashPoint.Z * 12:F1}\""
                    : "—";
                row.Cells["colSuggest"].Value = c.Suggestion;
                row.Cells["colFixed"].Value   = c.IsResolved;
            }
        }

        private void Grid_CellFormatting(object? sender,
            DataGridViewCellFormattingEventArgs e)
        {
            // Runs for every cell painted. Each call enumerates Clashes again, and it relies on
            // row index equalling the clash's position in that enumeration.
            if (e.RowIndex < 0 || e.RowIndex >= _report.Clashes.Count()) return;
            ClashResult c = _report.Clashes.ElementAt(e.RowIndex);
            _grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = c.IsResolved ? UITheme.RowOk : UITheme.RowError;
        }

        private void BtnAutoOffset_Click(object? sender, EventArgs e)
        {
            // The open count is taken at click time and shown in the confirmation; the handler
            // counts again when it actually runs.
            int unresolved = _report.Clashes.Count(c => !c.IsResolved);
            if (unresolved == 0)
            {
                MessageBox.Show("All clashes are already resolved.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult confirm = MessageBox.Show(
                $"Auto-offset {unresolved} unresolved element(s)?\n\n" + "Undoable with Ctrl+Z.",
                "Auto-Offset",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            // Each click replaces any earlier Run, so only the latest closure is executed when
            // Revit handles the event.
            _offsetHandler.Run = () =>
            {
                // Snapshot of the clashes that were open before the offset, so a rollback reopens
                // only those and leaves clashes that were already resolved alone.
                var open = _report.Clashes.Where(c => !c.IsResolved).ToList();
                using Transaction trans = new(_doc, "Auto-Offset Clashing MEP");
                trans.Start();
                // The whole list is passed in, and the returned count is reported only after a
                // successful commit.
                int moved = _service.AutoOffset(_report.Clashes);
                // Revit can roll the moves back at commit; the clashes AutoOffset marked resolved
                // are then open again, and nothing is reported as moved.
                if (trans.Commit() != TransactionStatus.Committed)
                {
                    open.ForEach(c => c.IsResolved = false);
                    MessageBox.Show(ClashActionHandler.RolledBackOffsetNote,
                        "Auto-Offset", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Rebuilding the rows refreshes the stats and the Resolved checkboxes from the
                // updated IsResolved flags.
                LoadClashes();
                MessageBox.Show($"Moved {moved} element(s). Re-run clash detection to verify.",
                    "Auto-Offset", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // Raise only queues the request; the transaction runs later, when Revit calls
            // ApiActionHandler.Execute.
            _offsetEvent.Raise();
        }

        private void BtnExport_Click(object? sender, EventArgs e)
        {
            using var dlg = new SaveFileDialog
            {
                Filter   = "CSV (*.csv)|*.csv",
                FileName = $"ClashReport_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            // An existing file with the chosen name is overwritten.
            using (StreamWriter sw = new(dlg.FileName))
            {
                sw.WriteLine("HostElement,LinkedElement,LinkedFile,ClashPoint,Suggestion,Resolved");
                foreach (ClashResult c in _report.Clashes)
                {
                    // Text fields go through Csv. The clash point is written as three quoted inch
                    // values separated by spaces, and each is empty when ClashPoint is null.
                    // Resolved is written as True or False.
                    sw.WriteLine($"{Csv($"{c.HostCategory}[{c.HostElementId?.Value}]")}," +
                        $"{Csv(c.LinkedCategory)},{Csv(c.LinkedDocTitle)}," +
                        $"\"{c.ClashPoint?.X * 12:F1}\" \"{c.ClashPoint?.Y * 12:F1}\" \"{c.ClashPoint?.Z * 12:F1}\"," +
                        $"{Csv(c.Suggestion)},{c.IsResolved}");
                }
            }
            MessageBox.Show($"Exported to:\n{dlg.FileName}", "Export", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private static string Csv(object? value)
        {
            // Wraps the value in quotes and doubles any inner quote, so 6" Pipe becomes "6""
            // Pipe"; null becomes "".
            return "\"" + (value?.ToString() ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Revit calls Execute on its API thread, which also runs this window, after Raise.
        /// </summary>
        private sealed class ApiActionHandler : IExternalEventHandler
        {
            /// <summary>
            /// Left null until the first confirmed click; a null Run makes Execute do nothing.
            /// </summary>
            public Action? Run { get; set; }

            public void Execute(UIApplication app) => Run?.Invoke();

            public string GetName() => "Clash Results Auto-Offset";
        }
    }
}
