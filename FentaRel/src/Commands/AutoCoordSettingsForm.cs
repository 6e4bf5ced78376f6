/*
 * A modal WinForms dialog that gathers options for an auto-coordinate pass over a Revit model and
 * returns them as a CoordSettings object. The constructor builds every control in code and then
 * syncs which option group is enabled. Radio-button handlers keep the level list, the dog-leg
 * thresholds and the elevation options enabled only when the current choice uses them. Pressing
 * Run validates the level selection, converts the control values into Settings, sets DialogResult
 * to OK and closes. Cancel leaves Settings null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Services;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;
using View = Autodesk.Revit.DB.View;

namespace FentaRel.Commands
{
    internal class AutoCoordSettingsForm : Form
    {
        // Scope
        private RadioButton radActiveView;
        private RadioButton radLevels;
        private CheckedListBox lstLevels;
        private Label lblViewName;

        // Action
        private RadioButton radEliminateDogLegs;
        private RadioButton radNormalize;

        // Normalize options
        private GroupBox grpNormOptions;
        private RadioButton radFlatBottom;
        private RadioButton radFlatTop;
        private RadioButton radCenterline;
        private RadioButton radLowest;
        private RadioButton radHighest;
        private RadioButton radAverage;

        // Eliminate dog-legs options
        private GroupBox grpThresh;
        private NumericUpDown nudMaxOffset;
        private NumericUpDown nudMaxRun;

        // Buttons
        private Button btnRun;
        private Button btnCancel;

        /// <summary>
        /// Stays null unless Run succeeds, so callers should read it only after the dialog returns
        /// DialogResult.OK.
        /// </summary>
        public CoordSettings Settings { get; private set; }

        /// <summary>
        /// Its order matches the items in lstLevels, which lets BtnRun_Click map each checked index
        /// straight back to a Level.
        /// </summary>
        private readonly List<Level> _levels;
        private readonly View       _activeView;

        /// <summary>
        /// BuildUI must run before UpdateActionState, which reads controls BuildUI creates. The
        /// explicit call is needed because radEliminateDogLegs is checked before its CheckedChanged
        /// handler is attached, so the handler never runs for that default. Without the call, the
        /// elevation options would start enabled.
        /// </summary>
        public AutoCoordSettingsForm(View activeView, List<Level> levels)
        {
            _activeView = activeView;
            _levels     = levels;
            BuildUI();
            UpdateActionState();
        }

        private void BuildUI()
        {
            Text            = "Auto-Coordinate";
            Size            = new System.Drawing.Size(430, 680);
            MinimumSize     = new System.Drawing.Size(400, 580);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition   = FormStartPosition.CenterParent;
            MaximizeBox     = true;
            MinimizeBox     = false;
            Font            = UITheme.FontBody;
            BackColor       = UITheme.Background;

            // ── Fixed bottom action bar ───────────────────────────────────────
            var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UITheme.Background };
            var pnlLine   = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(60, 80, 110) };
            pnlBottom.Controls.Add(pnlLine);

            // The x of 0 is only a placeholder; the bottom panel's SizeChanged handler sets the
            // real Left.
            btnRun = UITheme.PrimaryBtn("Run  →", 0, 10, 110, 32);
            btnRun.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            btnRun.Click += BtnRun_Click;

            btnCancel = UITheme.SecondaryBtn("Cancel", 0, 10, 84, 32);
            btnCancel.Anchor       = AnchorStyles.Right | AnchorStyles.Top;
            // Giving the button a DialogResult lets WinForms close the form with Cancel without a
            // click handler, so Settings stays null.
            btnCancel.DialogResult = DialogResult.Cancel;

            // Right-aligns the buttons whenever the bar resizes. With a panel width of 414,
            // Cancel.Left = 414 − 84 − 8 = 322 and Run.Left = 322 − 110 − 6 = 206, leaving a 6 px
            // gap between them.
            pnlBottom.SizeChanged += (s, e) =>
            {
                btnCancel.Left = pnlBottom.Width - btnCancel.Width - 8;
                btnRun.Left    = btnCancel.Left - btnRun.Width - 6;
            };

            pnlBottom.Controls.AddRange(new Control[] { btnRun, btnCancel });
            Controls.Add(pnlBottom);
            AcceptButton = btnRun;
            CancelButton = btnCancel;

            // ── Scrollable content panel ──────────────────────────────────────
            var pnlContent = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UITheme.Background, Padding = new Padding(0, 4, 0, 4) };
            Controls.Add(pnlContent);

            UITheme.Apply(this);
            UITheme.AddHeader(this, "Auto-Coordinate",
                "Dog-leg elimination  ·  run elevation normalization", UITheme.Accent);

            // ── Scope group ───────────────────────────────────────────────────
            var grpScope = UITheme.StyledGroupBox("Scope", 8, 6, 390, 168);
            grpScope.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            radActiveView = MakeRadio("Active view only", 12, 22, grpScope);
            radActiveView.Checked = true;
            radActiveView.CheckedChanged += (s, e) => UpdateScopeState();

            // The fallback wording is only label text; when the view is null, the form still
            // returns ScopeMode.ActiveView if that radio is checked.
            string viewName = _activeView != null ? "→  " + _activeView.Name : "→  (no active view – will fall back to whole model)";
            lblViewName = MakeLabel(viewName, 28, 42, 346, 16, grpScope, Color.Gray);

            radLevels = MakeRadio("Selected levels:", 12, 62, grpScope);
            radLevels.CheckedChanged += (s, e) => UpdateScopeState();

            // Starts disabled to match the default "Active view only" scope; UpdateScopeState
            // enables it when "Selected levels" is checked.
            lstLevels = new CheckedListBox
            {
                Location    = new Point(28, 82),
                Size        = new Size(346, 76),
                CheckOnClick = true,
                Enabled     = false
            };
            lstLevels.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Items are added unchecked and in _levels order, which keeps list indices and _levels
            // indices aligned.
            foreach (var level in _levels)
                lstLevels.Items.Add(level.Name, false);
            grpScope.Controls.Add(lstLevels);
            pnlContent.Controls.Add(grpScope);

            // ── Thresholds (for Eliminate) ────────────────────────────────────
            grpThresh          = UITheme.StyledGroupBox("Dog-Leg Thresholds", 8, 182, 390, 82);
            grpThresh.Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            MakeLabel("Max offset height to eliminate (inches):", 12, 24, 255, 20, grpThresh);
            // The offset is entered in whole inches from 1 to 36; BtnRun_Click divides it by 12,
            // so the default 12 becomes 1.0 foot in MaxNetOffset.
            nudMaxOffset = new NumericUpDown
            {
                Location      = new Point(275, 21),
                Size          = new Size(58, 24),
                Minimum       = 1,
                Maximum       = 36,
                Value         = 12,
                DecimalPlaces = 0,
                Anchor        = AnchorStyles.Top | AnchorStyles.Right
            };
            grpThresh.Controls.Add(nudMaxOffset);

            MakeLabel("Max horizontal run of offset (feet):", 12, 52, 255, 20, grpThresh);
            // The run is entered in whole feet from 1 to 30 and passed to MaxHorizRun unchanged.
            nudMaxRun = new NumericUpDown
            {
                Location      = new Point(275, 49),
                Size          = new Size(58, 24),
                Minimum       = 1,
                Maximum       = 30,
                Value         = 5,
                DecimalPlaces = 0,
                Anchor        = AnchorStyles.Top | AnchorStyles.Right
            };
            grpThresh.Controls.Add(nudMaxRun);
            pnlContent.Controls.Add(grpThresh);

            // ── Action group ──────────────────────────────────────────────────
            var grpAction = UITheme.StyledGroupBox("Action", 8, 272, 390, 292);
            grpAction.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            radEliminateDogLegs = MakeRadio("Eliminate dog-legs", 12, 22, grpAction);
            radEliminateDogLegs.Checked = true;
            radEliminateDogLegs.CheckedChanged += (s, e) => UpdateActionState();
            MakeLabel("Detect and remove unnecessary go-up / come-back-down offset patterns.",
                      28, 42, 346, 16, grpAction, Color.Gray);

            radNormalize = MakeRadio("Normalize entire run elevation", 12, 66, grpAction);
            radNormalize.CheckedChanged += (s, e) => UpdateActionState();
            MakeLabel("Set every horizontal segment in each run to a consistent elevation.",
                      28, 86, 346, 16, grpAction, Color.Gray);

            // It is nested inside the Action group so its enabled state can follow the
            // Eliminate/Normalize choice as a unit.
            grpNormOptions = UITheme.StyledGroupBox("Elevation Options", 20, 108, 354, 170);
            grpAction.Controls.Add(grpNormOptions);

            MakeLabel("Reference:", 12, 18, 120, 18, grpNormOptions);
            radFlatBottom = MakeRadio("Flat Bottom  (invert / soffit)", 12, 36,  grpNormOptions);
            radFlatBottom.Checked = true;
            radFlatTop    = MakeRadio("Flat Top  (crown)",               12, 58,  grpNormOptions);
            radCenterline = MakeRadio("Centerline",                       12, 80,  grpNormOptions);

            MakeLabel("Target elevation in run:", 12, 106, 200, 18, grpNormOptions);
            // Radio buttons with the same parent are mutually exclusive, so this panel separates
            // the target radios from the reference radios; without it, checking Lowest would
            // uncheck Flat Bottom.
            var pnlTarget = new Panel { Location = new Point(0, 122), Size = new Size(354, 62) };
            grpNormOptions.Controls.Add(pnlTarget);
            radLowest   = MakeRadio("Lowest  (most clearance)",   12, 2,  pnlTarget);
            radLowest.Checked = true;
            radHighest  = MakeRadio("Highest  (most conservative)", 12, 22, pnlTarget);
            radAverage  = MakeRadio("Average",                    12, 42, pnlTarget);

            pnlContent.Controls.Add(grpAction);
        }

        private void BtnRun_Click(object sender, EventArgs e)
        {
            // The check applies only to level scope; active-view scope needs no levels.
            if (radLevels.Checked && lstLevels.CheckedIndices.Count == 0)
            {
                MessageBox.Show("Please select at least one level.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The ids come from whichever items are checked, whatever the scope, so LevelIds can
            // be non-empty even when Scope is ActiveView.
            var levelIds = new List<ElementId>();
            foreach (int idx in lstLevels.CheckedIndices)
                levelIds.Add(_levels[idx].Id);

            // Each choice is resolved by elimination: an unchecked Active View radio means
            // SelectedLevels, and the last option of each chain is taken when the earlier radios
            // are unchecked. Thresholds and elevation options are all filled whichever action is
            // chosen, even though only one group is enabled.
            Settings = new CoordSettings
            {
                Scope            = radActiveView.Checked ? ScopeMode.ActiveView : ScopeMode.SelectedLevels,
                LevelIds         = levelIds,
                Action           = radEliminateDogLegs.Checked ? CoordAction.EliminateDogLegs : CoordAction.NormalizeRunElevation,
                MaxNetOffset     = (double)nudMaxOffset.Value / 12.0,
                MaxHorizRun      = (double)nudMaxRun.Value,
                ElevRef          = radFlatBottom.Checked ? ElevationReference.FlatBottom :
                                   radFlatTop.Checked    ? ElevationReference.FlatTop :
                                                           ElevationReference.Centerline,
                NormTarget       = radLowest.Checked  ? RunNormTarget.LowestInRun :
                                   radHighest.Checked ? RunNormTarget.HighestInRun :
                                                        RunNormTarget.AverageOfRun
            };

            // Setting DialogResult before Close makes ShowDialog return OK, which tells the caller
            // that Settings is filled.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void UpdateScopeState()
        {
            // Both scope radios call this; it reads only the current state, so firing once for the
            // radio that unchecks and once for the one that checks gives the same result.
            lstLevels.Enabled = radLevels.Checked;
        }

        private void UpdateActionState()
        {
            // Exactly one of the two groups is enabled at a time, mirroring which action's options
            // BtnRun_Click will matter for.
            bool eliminate = radEliminateDogLegs.Checked;
            grpThresh.Enabled     = eliminate;
            grpNormOptions.Enabled = !eliminate;
        }

        /// <summary>
        /// The radio is added to its parent here; that parent decides which other radios it is
        /// mutually exclusive with. AutoSize lets the text set its width.
        /// </summary>
        private static RadioButton MakeRadio(string text, int x, int y, Control parent)
        {
            var r = new RadioButton { Text = text, Location = new Point(x, y), AutoSize = true };
            parent.Controls.Add(r);
            return r;
        }

        private static Label MakeLabel(string text, int x, int y, int w, int h, Control parent, Color? fore = null)
        {
            var l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h) };
            // When no color is given, the label uses the system control-text color rather than an
            // inherited one.
            l.ForeColor = fore ?? SystemColors.ControlText;
            parent.Controls.Add(l);
            return l;
        }
    }
}
