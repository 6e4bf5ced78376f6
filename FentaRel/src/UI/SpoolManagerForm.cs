using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;
using UITheme = FentaRel.Helpers.UITheme;

namespace FentaRel.UI
{
    /// <summary>
    /// Modeless Spool Manager: the project's spools (parts grouped by FF_Spool) with area, part
    /// count, length and status. Selecting a spool's parts, setting its status and refreshing
    /// the list are queued on the handler and run through the ExternalEvent.
    /// </summary>
    public class SpoolManagerForm : Form
    {
        private readonly SpoolManagerHandler _handler;
        private readonly ExternalEvent _event;
        private readonly DataGridView _grid;
        private readonly TextBox _status;
        /// <summary>
        /// Keys are matched without case, like the grid's first column. Fill replaces the whole map
        /// rather than editing it.
        /// </summary>
        private Dictionary<string, List<ElementId>> _partsBySpool = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);

        public SpoolManagerForm(Document doc, SpoolManagerHandler handler, ExternalEvent externalEvent)
        {
            _handler = handler;
            _event = externalEvent;
            Text = "Spool Manager";
            Size = new Size(720, 480);
            StartPosition = FormStartPosition.CenterParent;
            UITheme.Apply(this);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false
            };
            UITheme.StyleGrid(_grid);
            _grid.Columns.Add("Spool", "Spool");
            _grid.Columns.Add("Area", "Area");
            _grid.Columns.Add("Parts", "Parts");
            _grid.Columns.Add("Length", "Length (ft)");
            _grid.Columns.Add("Status", "Status");

            var bot = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UITheme.Surface };
            var btnSelect = UITheme.SecondaryBtn("Select in Revit", 12, 10, 120, 30);
            _status = new TextBox { Location = new Point(144, 14), Size = new Size(140, 24), Font = UITheme.FontBody };
            var btnStatus = UITheme.SecondaryBtn("Set Status", 290, 10, 100, 30);
            var btnRefresh = UITheme.SecondaryBtn("Refresh", 396, 10, 90, 30);
            var btnClose = UITheme.PrimaryBtn("Close", 580, 10, 110, 30);
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSelect.Click += (s, e) => SelectChosen();
            btnStatus.Click += (s, e) => SetStatusOfChosen();
            btnRefresh.Click += (s, e) => Request((d, u) => Fill(d));
            btnClose.Click += (s, e) => Close();
            bot.Controls.AddRange(new Control[] { btnSelect, _status, btnStatus, btnRefresh, btnClose });

            Controls.Add(_grid);
            Controls.Add(bot);
            UITheme.AddHeader(this, "Spool Manager", "Spools of the project by FF_Spool", UITheme.Accent);
            // The form is built inside the command, so the first read runs there.
            Fill(doc);
        }

        /// <summary>
        /// Raise only signals the ExternalEvent. The action runs later in the handler's Revit API
        /// context, so nothing after this call may assume it has run.
        /// </summary>
        private void Request(Action<Document, UIDocument> action)
        {
            _handler.Enqueue(action);
            _event.Raise();
        }

        /// <summary>
        /// Cell 0 holds the group key written by Fill, so it is also a key of _partsBySpool.
        /// </summary>
        private List<string> ChosenSpools() =>
            _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToList();

        private void SelectChosen()
        {
            // Spools missing from the map are skipped. With no part ids there is nothing to queue.
            var ids = ChosenSpools().Where(_partsBySpool.ContainsKey).SelectMany(s => _partsBySpool[s]).ToList();
            if (ids.Count == 0) return;
            Request((d, u) => u.Selection.SetElementIds(ids));
        }

        // Writes the status into FF_Status of every part of the chosen spools.
        private void SetStatusOfChosen()
        {
            // The status is read at click time. An empty box is still written, which clears
            // FF_Status.
            string status = _status.Text.Trim();
            var spools = ChosenSpools();
            if (spools.Count == 0) return;
            Request((d, u) =>
            {
                using (var t = new Transaction(d, "FentaRel — Spool Status"))
                {
                    t.Start();
                    // _partsBySpool is read when the action runs, not when the button was clicked.
                    foreach (var id in spools.Where(_partsBySpool.ContainsKey).SelectMany(s => _partsBySpool[s]))
                    {
                        var p = d.GetElement(id)?.GetFF("FF_Status");
                        // Parts without a writable text FF_Status are skipped instead of failing
                        // the transaction.
                        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(status);
                    }
                    t.Commit();
                }
                Fill(d);
            });
        }

        private void Fill(Document doc)
        {
            string Read(Element e, string name) => e.GetFF(name)?.AsString();
            // Values are trimmed and grouped ignoring case, so "A1" and " a1 " become one spool.
            // Parts with a blank or missing FF_Spool are left out.
            var spools = (ElementHelper.GetAllFabricationParts(doc) ?? new List<FabricationPart>())
                .Select(p => new { Part = p, Spool = Read(p, "FF_Spool") })
                .Where(x => !string.IsNullOrWhiteSpace(x.Spool))
                .GroupBy(x => x.Spool.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Area and status show the first non-blank value among a spool's parts, so mixed
            // statuses show only one. A part whose CenterlineLength throws adds 0; for example,
            // 2.5 + 1.126 ft shows as 3.63.
            var rows = spools.Select(g => new object[]
            {
                g.Key,
                g.Select(x => Read(x.Part, "FF_PackageArea")).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "",
                g.Count(),
                Math.Round(g.Sum(x => { try { return x.Part.CenterlineLength; } catch { return 0.0; } }), 2),
                g.Select(x => Read(x.Part, "FF_Status")).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? ""
            }).ToList();
            // Keys are already unique under the comparer the grouping used, so ToDictionary cannot
            // hit a duplicate key.
            var parts = spools.ToDictionary(g => g.Key, g => g.Select(x => x.Part.Id).ToList(), StringComparer.OrdinalIgnoreCase);

            Action show = () =>
            {
                _partsBySpool = parts;
                _grid.Rows.Clear();
                foreach (var row in rows) _grid.Rows.Add(row);
            };
            // When called from another thread, the update is posted to the form's thread. Before
            // the handle exists, as in the constructor call, it runs directly.
            if (IsHandleCreated && InvokeRequired) BeginInvoke(show);
            else show();
        }
    }
}
