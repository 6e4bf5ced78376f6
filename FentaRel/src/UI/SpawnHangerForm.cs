using System;
using System.Drawing;
using System.Windows.Forms;
using FentaRel.MCP;

namespace FentaRel.UI
{
    /// <summary>
    /// Simple modal dialog for the SPAWN HANGER flow. Lists entries from the
    /// active hanger library and lets the user pick which one to spawn on the
    /// currently-selected duct/pipe. Returns the selected .rfa path via
    /// <see cref="SelectedPath"/> when DialogResult is OK.
    /// </summary>
    public class SpawnHangerForm : Form
    {
        private readonly ListBox _list;
        private readonly Label _lblHint;
        private readonly Button _btnOk;
        private readonly Button _btnCancel;
        /// <summary>
        /// Items in _list hold the same entries in the same order, so a list index also indexes
        /// _entries while the library is not empty.
        /// </summary>
        private System.Collections.Generic.List<McpRoutes.HangerLibraryEntry> _entries;

        public string SelectedPath { get; private set; }

        public SpawnHangerForm(bool hasSelection)
        {
            _list = new ListBox();
            _lblHint = new Label();
            _btnOk = new Button { Text = "Spawn", DialogResult = DialogResult.OK };
            _btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

            Text = "Spawn Hanger";
            ClientSize = new Size(520, 380);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(400, 300);
            Font = SystemFonts.MessageBoxFont;
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;

            _lblHint.Dock = DockStyle.Top;
            _lblHint.Height = 48;
            _lblHint.Padding = new Padding(12, 10, 12, 0);
            _lblHint.Text = hasSelection
                ? "Pick a hanger from your library. It will spawn on the selected duct / pipe."
                : "⚠ Nothing hangable is selected. Select a duct or pipe first, then re-run Spawn Hanger.";
            _lblHint.ForeColor = hasSelection ? SystemColors.ControlText : Color.DarkRed;

            _list.Dock = DockStyle.Fill;
            // With IntegralHeight off, the docked list can fill the resizable form exactly instead
            // of snapping to whole rows.
            _list.IntegralHeight = false;
            _list.Font = new Font(Font.FontFamily, Font.Size + 1f);
            _list.SelectionMode = SelectionMode.One;
            _list.DoubleClick += (s, e) =>
            {
                // Setting DialogResult closes the modal form, but this path skips the OK button's
                // Click handler, so SelectedPath is set here, and only while Spawn is enabled.
                if (!_btnOk.Enabled || _list.SelectedIndex < 0 || _list.SelectedIndex >= _entries.Count) return;
                SelectedPath = _entries[_list.SelectedIndex].Path;
                DialogResult = DialogResult.OK;
            };

            _entries = McpRoutes.GetHangerLibraryEntries();
            foreach (var e in _entries)
                _list.Items.Add(e);

            if (_entries.Count == 0)
            {
                // The placeholder is a string, not an entry, so the list and Spawn button are
                // disabled to keep it from ever being chosen.
                _list.Items.Add("(Library is empty — push a hanger from ShapeForge to add it here.)");
                _list.Enabled = false;
                _btnOk.Enabled = false;
            }
            else
            {
                _list.SelectedIndex = 0;
            }

            // Without a hangable selection, Spawn stays disabled even when the library has
            // entries.
            if (!hasSelection) _btnOk.Enabled = false;

            // Layout: button row at the bottom.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12, 8, 12, 8)
            };
            _btnCancel.Width = 90;
            _btnOk.Width = 110;
            // With RightToLeft flow, the first control added sits at the far right, so Cancel ends
            // up right of Spawn.
            buttons.Controls.Add(_btnCancel);
            buttons.Controls.Add(_btnOk);

            // Docked controls lay out in reverse order of adding, so the Fill list is added first
            // and takes whatever space the top label and bottom buttons leave.
            Controls.Add(_list);
            Controls.Add(buttons);
            Controls.Add(_lblHint);

            _btnOk.Click += (s, e) =>
            {
                // The bounds check keeps an empty library or no selection from indexing _entries;
                // SelectedPath then stays null.
                if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _entries.Count) return;
                SelectedPath = _entries[_list.SelectedIndex].Path;
            };
        }
    }
}
