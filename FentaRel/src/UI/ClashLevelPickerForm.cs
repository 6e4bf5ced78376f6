/*
 * Shows a modal level picker for clash detection and turns the user's choice into a
 * ClashLevelFilter exposed through Filter. The constructor builds the docked layout, fills the
 * checked list from the document's Level elements (or from fixed sample levels when no document is
 * given), then refreshes the status line. Every level interaction (quick-pick buttons, row
 * toggles) clears the "Scan entire model" box through DropScanAll and recomputes the status text.
 * On OK, scan-all yields ClashLevelFilter.All(); otherwise the checked level ids and the headroom
 * value go to ClashLevelFilter.FromLevels, and an empty pick keeps the dialog open.
 */
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace FentaRel.UI
{
    /// <summary>
    /// Level picker shown before Clash Detect runs. The selected levels, plus a headroom above
    /// the topmost one, are turned into a <see cref="ClashLevelFilter"/> that limits the scan
    /// to that band. "Scan entire model" skips the level filter altogether.
    ///
    /// Selections are validated on OK: if the user picks zero levels, a message asks them to
    /// pick at least one or to scan the entire model, and the status line flags the empty pick.
    /// </summary>
    public class ClashLevelPickerForm : Form
    {
        // ── Layout constants ───────────────────────────────────────────
        private const int FormW = 560;
        private const int HdrRowH = 48;
        private const int OptionsRowH = 54;
        private const int BottomRowH = 60;
        private const int PadX = 12;
        private const int BtnH = 32;

        // ── Document context ───────────────────────────────────────────
        private readonly Document _doc;
        private readonly ElementId _activeViewLevelId;

        // ── Controls ───────────────────────────────────────────────────
        private SmoothCheckedListBox _levelsList;
        private NumericUpDown _nudHeadroom;
        private RoundedCheckBox _chkScanAll;
        private Button _btnAll;
        private Button _btnNone;
        private Button _btnActive;
        private Button _btnOk;
        private Button _btnCancel;
        private SmoothLabel _lblStatus;

        /// <summary>
        /// The level filter the user confirmed. Null when Cancelled — callers must check
        /// DialogResult before reading this.
        /// </summary>
        public ClashLevelFilter Filter { get; private set; }

        // ── Constructor ────────────────────────────────────────────────
        public ClashLevelPickerForm(Document doc, ElementId activeViewLevelId = null)
        {
            _doc = doc;
            // A missing active-view level becomes InvalidElementId, which LoadLevels and
            // SelectActiveViewLevel both read as having no active level.
            _activeViewLevelId = activeViewLevelId ?? ElementId.InvalidElementId;
            // The order matters: LoadLevels writes into controls that BuildUI creates, and
            // UpdateStatus runs last so the label reflects the loaded check state.
            BuildUI();
            LoadLevels();
            UpdateStatus();
        }

        /// <summary>
        /// DESIGN-ONLY construction path. Creates a picker pre-populated with 6 fake levels and
        /// suitable for ShowDialog rendering outside Revit. Never call this from production code.
        /// </summary>
        public static ClashLevelPickerForm CreateForPreview()
        {
            // A null document sends LoadLevels down the sample-level path, so nothing here touches
            // Revit's API.
            return new ClashLevelPickerForm(null);
        }

        // ── UI construction ────────────────────────────────────────────
        private void BuildUI()
        {
            Text = "Clash Detect — Select Levels";
            ClientSize = new Size(FormW, 620);
            MinimumSize = new Size(FormW, 540);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = UITheme.FontBody;
            BackColor = UITheme.Background;

            // Docking runs from the last control added to the first, so the header (added last)
            // sits on top, the rows below it stack scan-all, options, then quick picks, and the
            // Fill list, added first, takes only the space the Top and Bottom panels leave.
            Controls.Add(BuildLevelsList());
            Controls.Add(BuildQuickPicksPanel());
            Controls.Add(BuildOptionsPanel());
            Controls.Add(BuildScanAllPanel());
            Controls.Add(BuildBottomPanel());
            UITheme.Apply(this);
            UITheme.AddHeader(this,
                "Clash Detect — Select Levels",
                "Pick which levels to scan. Anything outside the band is skipped.",
                UITheme.Accent);

            // Enter triggers the OK handler, with its empty-pick check, and Escape triggers
            // Cancel.
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }

        private Panel BuildScanAllPanel()
        {
            var panel = MakeRowPanel(HdrRowH, UITheme.SurfaceAlt);

            _chkScanAll = new RoundedCheckBox
            {
                Text = "Scan entire model (all levels)",
                Location = new Point(PadX, PadX),
                Size = new Size(320, 24),
                Font = UITheme.FontBold,
                ForeColor = UITheme.TextPrimary
            };
            _chkScanAll.CheckedChanged += (s, e) =>
            {
                // Headroom only matters for a level band, so it is greyed out while the whole
                // model is scanned.
                _nudHeadroom.Enabled = !_chkScanAll.Checked;
                UpdateStatus();
            };

            panel.Controls.Add(_chkScanAll);
            return panel;
        }

        private Panel BuildQuickPicksPanel()
        {
            var panel = MakeRowPanel(OptionsRowH, UITheme.Surface);

            // With 70-pixel buttons and an 8-pixel gap, the three buttons start at x = 12, 90 and
            // 168.
            _btnAll = UITheme.SecondaryBtn("All", PadX, 11, 70, BtnH);
            _btnNone = UITheme.SecondaryBtn("None", PadX + 70 + 8, 11, 70, BtnH);
            _btnActive = UITheme.SecondaryBtn("Active View", PadX + (70 + 8) * 2, 11, 100, BtnH);

            // DropScanAll runs first so the level checks that follow define the band. UpdateStatus
            // is then called directly so the label is correct right away, without waiting for the
            // deferred updates the list's ItemCheck handler queues.
            _btnAll.Click += (s, e) => { DropScanAll(); SetAll(true); UpdateStatus(); };
            _btnNone.Click += (s, e) => { DropScanAll(); SetAll(false); UpdateStatus(); };
            _btnActive.Click += (s, e) => { DropScanAll(); SelectActiveViewLevel(); UpdateStatus(); };

            panel.Controls.Add(_btnAll);
            panel.Controls.Add(_btnNone);
            panel.Controls.Add(_btnActive);
            return panel;
        }

        private Panel BuildOptionsPanel()
        {
            var panel = MakeRowPanel(HdrRowH, UITheme.Surface);

            var lblHr = new SmoothLabel
            {
                Text = "Headroom above topmost selected level:",
                Location = new Point(PadX, 14),
                Size = new Size(260, 22),
                Font = UITheme.FontBody,
                ForeColor = UITheme.TextPrimary,
                TextAlign = ContentAlignment.MiddleLeft
            };
            panel.Controls.Add(lblHr);

            // Whole feet from 0 to 120, defaulting to 20. The value is passed as a double to
            // ClashLevelFilter.FromLevels on OK.
            _nudHeadroom = new NumericUpDown
            {
                Location = new Point(282, 13),
                Size = new Size(64, 22),
                Minimum = 0,
                Maximum = 120,
                Value = 20,
                DecimalPlaces = 0,
                Increment = 1,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = UITheme.Background,
                ForeColor = UITheme.TextPrimary,
                Font = UITheme.FontBody
            };
            panel.Controls.Add(_nudHeadroom);

            panel.Controls.Add(new SmoothLabel
            {
                Text = "ft",
                Location = new Point(350, 14),
                Size = new Size(30, 22),
                Font = UITheme.FontCaption,
                ForeColor = UITheme.TextMuted,
                TextAlign = ContentAlignment.MiddleLeft
            });
            return panel;
        }

        private SmoothCheckedListBox BuildLevelsList()
        {
            _levelsList = new SmoothCheckedListBox
            {
                Dock = DockStyle.Fill,
                Font = UITheme.FontBody,
                BackColor = UITheme.Background,
                ForeColor = UITheme.TextPrimary,
                ItemHeight = BtnH
            };
            _levelsList.ItemCheck += (s, e) =>
            {
                // Before the form has a window handle, which covers checks made by LoadLevels in
                // the constructor, the handler returns. Loading therefore cannot clear "Scan
                // entire model", and BeginInvoke, which needs a handle, is never reached.
                if (!IsHandleCreated) return;
                DropScanAll();
                // ItemCheck fires before the row's check state changes, so CheckedItems still
                // holds the old set. Posting UpdateStatus lets it count after the change lands.
                BeginInvoke(new Action(UpdateStatus));
            };
            return _levelsList;
        }

        private Panel BuildBottomPanel()
        {
            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Size = new Size(FormW, BottomRowH),
                BackColor = UITheme.SurfaceAlt
            };
            bottom.Controls.Add(new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = UITheme.Border
            });

            // With FormW = 560, OK spans x = 378 to 548, and Cancel starts at 560 − 12 − 170 − 8 −
            // 80 = 290. The right anchors keep both buttons on the right edge when the form is
            // widened.
            int rightX = FormW - PadX;
            _btnOk = UITheme.PrimaryBtn("Start Clash Detect", rightX - 170, 14, 170, BtnH);
            _btnOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnOk.Click += BtnOk_Click;
            bottom.Controls.Add(_btnOk);

            int cancelX = rightX - 170 - 8 - 80;
            _btnCancel = UITheme.SecondaryBtn("Cancel", cancelX, 14, 80, BtnH);
            _btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // DialogResult is Cancel and Filter is left unset, so callers must not read it after
            // this path.
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            bottom.Controls.Add(_btnCancel);

            _lblStatus = new SmoothLabel
            {
                Location = new Point(PadX, 21),
                Size = new Size(cancelX - PadX - 16, 22),
                ForeColor = UITheme.TextMuted,
                Font = UITheme.FontCaption,
                TextAlign = ContentAlignment.MiddleLeft,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            bottom.Controls.Add(_lblStatus);

            return bottom;
        }

        /// <summary>
        /// Each row panel docks to the top and carries a 1-pixel border strip docked to its own
        /// bottom edge, which acts as the separator between rows.
        /// </summary>
        private static Panel MakeRowPanel(int height, Color bg)
        {
            return new Panel
            {
                Dock = DockStyle.Top,
                Size = new Size(FormW, height),
                BackColor = bg,
                Padding = new Padding(0),
                Controls =
                {
                    new Panel
                    {
                        Dock = DockStyle.Bottom,
                        Height = 1,
                        BackColor = UITheme.Border
                    }
                }
            };
        }

        // ── Data loading ───────────────────────────────────────────────
        private void LoadLevels()
        {
            if (_doc == null)
            {
                LoadMockLevelsForPreview();
                return;
            }

            // ProjectElevation is in Revit's internal feet. Sorting descending lists the highest
            // level first.
            var allLevels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderByDescending(l => l.ProjectElevation)
                .ToList();

            if (allLevels.Count == 0)
            {
                // A plain string stands in for the rows. GetCheckedLevelIds skips anything that is
                // not a LevelItem, and with OK disabled, only Cancel can close the dialog, so
                // Filter stays null.
                _levelsList.Items.Add("(no levels found in this document)");
                _levelsList.Enabled = false;
                _btnAll.Enabled = _btnNone.Enabled = _btnActive.Enabled = false;
                _btnOk.Enabled = false;
                return;
            }

            // Pre-check the active view's level when there is one; otherwise every level is
            // checked and the whole model is scanned.
            bool hasActive = _activeViewLevelId != null
                          && _activeViewLevelId != ElementId.InvalidElementId
                          && allLevels.Any(l => l.Id == _activeViewLevelId);

            foreach (var lvl in allLevels)
            {
                // Formats as name, three spaces, then elevation to one decimal with a foot mark.
                // For example, a level at 75.5 displays as "LEVEL 2   (75.5′)".
                string display = $"{lvl.Name}   ({lvl.ProjectElevation:0.0}′)";
                // With an active level, only that row is checked. Without one, every row is
                // checked.
                bool preCheck = !hasActive || lvl.Id == _activeViewLevelId;
                _levelsList.Items.Add(new LevelItem(lvl.Id, lvl.Name, lvl.ProjectElevation, display), preCheck);
            }

            _chkScanAll.Checked = !hasActive;
            // This is set explicitly because CheckedChanged fires only on a change. When hasActive
            // is true, Checked stays at its default false, the handler never runs, and headroom
            // would not be updated by it.
            _nudHeadroom.Enabled = !_chkScanAll.Checked;
        }

        private void LoadMockLevelsForPreview()
        {
            // Typical 5-story commercial tower datums. Picks match what a real model carries so
            // the headroom UI is exercised against believable elevations.
            var fakes = new (string Name, double Elevation)[]
            {
                ("ROOF",          120.0),
                ("LEVEL 3",        90.0),
                ("LEVEL 2",        75.5),
                ("LEVEL 2 MEZZ",   62.0),
                ("LEVEL 1",        15.0),
                ("BASEMENT",      -12.0)
            };
            foreach (var f in fakes)
            {
                string display = $"{f.Name}   ({f.Elevation:0.0}′)";
                // Sample rows all use InvalidElementId, so they cannot match an active level, and
                // their ids mean nothing to a real document.
                _levelsList.Items.Add(new LevelItem(ElementId.InvalidElementId, f.Name, f.Elevation, display), true);
            }
            _chkScanAll.Checked = true;
            _nudHeadroom.Enabled = false;
        }

        // ── List interaction ───────────────────────────────────────────
        private void SetAll(bool check)
        {
            // Each SetItemChecked raises ItemCheck, which clears scan-all and queues one more
            // status refresh per row.
            for (int i = 0; i < _levelsList.Items.Count; i++)
            {
                _levelsList.SetItemChecked(i, check);
            }
        }

        private void SelectActiveViewLevel()
        {
            if (_activeViewLevelId == null || _activeViewLevelId == ElementId.InvalidElementId)
            {
                // Shown whenever no active-view level was supplied, which includes the preview
                // path, where the id is always InvalidElementId.
                MessageBox.Show(this,
                    "The active view has no associated level (likely a 3D view or sheet). " +
                    "Pick levels manually or switch to a plan view first.",
                    "No active-view level", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            for (int i = 0; i < _levelsList.Items.Count; i++)
            {
                var item = _levelsList.Items[i] as LevelItem;
                // Every row is written, so the result is exactly the matching row. An id that
                // matches no row leaves all rows unchecked.
                _levelsList.SetItemChecked(i, item != null && item.LevelId == _activeViewLevelId);
            }
        }

        private IList<ElementId> GetCheckedLevelIds()
        {
            var ids = new List<ElementId>();
            // CheckedItems holds the objects in their on-screen order, highest elevation first, so
            // the ids come back in that order.
            foreach (var obj in _levelsList.CheckedItems)
            {
                var item = obj as LevelItem;
                if (item != null) ids.Add(item.LevelId);
            }
            return ids;
        }

        /// <summary>
        /// Drops "Scan entire model" so the picked-level rule band applies. Used by every level
        /// interaction — clicking a quick-pick button, toggling a level row, etc. — so the user
        /// never has to know about the separate checkbox for typical operation.
        /// </summary>
        private void DropScanAll()
        {
            // Setting Checked to false raises CheckedChanged, which re-enables headroom and
            // refreshes the status. The null test covers any call made before BuildScanAllPanel
            // has created the checkbox.
            if (_chkScanAll != null && _chkScanAll.Checked) _chkScanAll.Checked = false;
        }

        // ── Events ─────────────────────────────────────────────────────
        private void BtnOk_Click(object sender, EventArgs e)
        {
            // Scan-all wins even if rows are still checked: the level picks and headroom are
            // ignored.
            if (_chkScanAll.Checked)
            {
                Filter = ClashLevelFilter.All();
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            var ids = GetCheckedLevelIds();
            // Returning without setting DialogResult keeps the dialog open so the user can correct
            // the pick.
            if (ids.Count == 0)
            {
                MessageBox.Show(this,
                    "Pick at least one level, or check \"Scan entire model\".",
                    "No levels selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The spinner's decimal is cast to double. The current document, the checked ids and
            // the headroom in feet together define the band.
            Filter = ClashLevelFilter.FromLevels(_doc, ids, (double)_nudHeadroom.Value);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void UpdateStatus()
        {
            // While scan-all is checked, the row count is irrelevant, so it is not reported.
            if (_chkScanAll.Checked)
            {
                _lblStatus.Text = "Scanning the full model.";
                _lblStatus.ForeColor = UITheme.TextMuted;
                return;
            }

            int n = _levelsList.CheckedItems.Count;
            if (n == 0)
            {
                _lblStatus.Text = "No levels selected.";
                // Zero picks switch to the warning colour, matching the message OK would show.
                _lblStatus.ForeColor = UITheme.Warning;
            }
            else
            {
                _lblStatus.Text = $"{n} level(s) selected.";
                _lblStatus.ForeColor = UITheme.TextMuted;
            }
        }

        // ── Helpers ────────────────────────────────────────────────────
        private class LevelItem
        {
            public ElementId LevelId { get; }
            public string Name { get; }
            public double ElevationFeet { get; }
            public string DisplayLabel { get; }

            public LevelItem(ElementId id, string name, double elevation, string display)
            {
                LevelId = id;
                Name = name;
                ElevationFeet = elevation;
                DisplayLabel = display;
            }

            /// <summary>
            /// The checked list paints each row from ToString, so DisplayLabel is the text the user
            /// sees.
            /// </summary>
            public override string ToString() => DisplayLabel;
        }
    }
}
