/*
 * Shows a modal dialog that edits a MagicSettings object on four tabs and reports how the user
 * closed it. The constructor keeps the given settings (or a new default instance), builds every
 * control, and then copies the values into them. Change handlers keep the mode description and the
 * enabled state of the conversion controls in step with the user's choices. Either selection
 * button reads every control into a fresh settings object, records which selection path was
 * chosen, and closes with OK; Cancel closes without reading anything. Combo box positions stand
 * for enum values in both directions, so item order and enum order must agree.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.UI
{
    public class MagicSettingsForm : Form
    {
        /// <summary>
        /// Starts as the same object the constructor received, or its default fallback. Only the
        /// two selection buttons replace it, each time with a newly built instance. After Cancel or
        /// a window close, the caller gets back that original reference, which this form only
        /// reads.
        /// </summary>
        public MagicSettings Settings { get; private set; }
        /// <summary>
        /// Stays false unless the dialog was closed by the Select Window button; Use Current
        /// Selection sets it false explicitly, and Cancel leaves it at its default.
        /// </summary>
        public bool UseWindowSelection { get; private set; }

        /// <summary>
        /// Never null, because a null constructor argument is replaced by a default instance, whose
        /// values then fill the controls.
        /// </summary>
        private readonly MagicSettings _initial;

        private ComboBox _cmbMode;
        private Label _lblModeDesc;
        private ComboBox _cmbScope;
        private CheckBox _chkLinkedModels;
        private CheckBox _chkAutoConvert;
        private CheckBox _chkConvertStraightsOnly;
        private CheckBox _chkUseServiceDefaults;
        private GroupBox _grpConversion;
        private NumericUpDown _nudTransMaxAngle;
        private NumericUpDown _nudTransMinLenFactor;
        private NumericUpDown _nudTransMaxSizeChange;
        private CheckBox _chkTransAllowShort;
        private NumericUpDown _nudOffMaxAngle;
        private NumericUpDown _nudOffMinLegFactor;
        private CheckBox _chkOffAllowDogleg;
        private NumericUpDown _nudElbMinRadius;
        private CheckBox _chkElbAllowMitered;
        private NumericUpDown _nudGenMinStraight;
        private NumericUpDown _nudGenMinTapSpacing;
        private NumericUpDown _nudGenMaxSlope;
        private NumericUpDown _nudClrStructure;
        private NumericUpDown _nudClrCeiling;
        private NumericUpDown _nudClrDucts;
        private NumericUpDown _nudFixMaxRaise;
        private NumericUpDown _nudFixMaxDrop;
        private NumericUpDown _nudFixMaxHShift;
        private CheckBox _chkRequireConfirm;
        private CheckBox _chkCreateUndo;
        private ComboBox _cmbLogging;
        private Button _btnWindowSelect;
        private Button _btnCurrentSel;
        private Button _btnCancel;
        private System.ComponentModel.IContainer components;

        public MagicSettingsForm(MagicSettings settings)
        {
            _initial = settings ?? new MagicSettings();
            Settings = _initial;
            // BuildUI must run before LoadSettings, since LoadSettings writes straight into the
            // control fields that BuildUI creates; in the other order the first field access would
            // hit null.
            BuildUI();
            LoadSettings(_initial);
        }

        private void BuildUI()
        {
            Text            = "The Magic! - Settings";
            ClientSize      = new Size(800, 620);
            MinimumSize     = new Size(800, 620);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = UITheme.Background;
            Font            = UITheme.FontBody;

            // The tabs span y 8 to 568 (8 + 560), ending just above the bottom bar placed at 572.
            var tabs = new TabControl
            {
                Location = new Point(8, 8), Size = new Size(784, 560),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                Font = UITheme.FontBody
            };
            // Pages appear in the order they are added: Mode & Selection, SMACNA Rules, Clash &
            // Coordination, Safety & Logging.
            tabs.Controls.Add(BuildTab1());
            tabs.Controls.Add(BuildTab2());
            tabs.Controls.Add(BuildTab3());
            tabs.Controls.Add(BuildTab4());
            Controls.Add(tabs);

            var bottomBar = new Panel
            {
                Location = new Point(0, 572), Size = new Size(800, 52),
                BackColor = UITheme.Surface,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // A panel 1 px high in the border color draws a separator line along the top edge of
            // the bar.
            bottomBar.Controls.Add(new Panel
            { Location = new Point(0, 0), Size = new Size(800, 1), BackColor = UITheme.Border });

            // Both primary buttons accept the dialog and differ only in the UseWindowSelection
            // value their handlers set; there is no separate OK button.
            _btnWindowSelect = UITheme.PrimaryBtn("Select Window...", 10, 10, 160, 32);
            _btnCurrentSel   = UITheme.PrimaryBtn("Use Current Selection", 178, 10, 180, 32);
            _btnCancel       = UITheme.SecondaryBtn("Cancel", 710, 10, 80, 32);

            _btnWindowSelect.Click += BtnWindowSelect_Click;
            _btnCurrentSel.Click   += BtnCurrentSel_Click;
            _btnCancel.Click       += BtnCancel_Click;

            bottomBar.Controls.Add(_btnWindowSelect);
            bottomBar.Controls.Add(_btnCurrentSel);
            bottomBar.Controls.Add(_btnCancel);
            Controls.Add(bottomBar);

            // Apply and AddHeader are called only after the tab control and the bottom bar are in
            // Controls, so both receive the form with its full control tree.
            UITheme.Apply(this);
            UITheme.AddHeader(this, "The Magic!",
                "SMACNA · Clash Coordination · Smart Fixes", UITheme.Accent);
        }

        private TabPage BuildTab1()
        {
            var tab = new TabPage("Mode & Selection") { BackColor = UITheme.Background };
            // y holds the top of the next group. Each step adds the previous group's height plus
            // an 8 px gap (110 + 8 = 118, 90 + 8 = 98), which places the groups at 12, 130 and
            // 228.
            int y = 12;

            var grpMode = UITheme.StyledGroupBox("Operation Mode", 10, y, 754, 110);
            grpMode.Controls.Add(new Label { Text = "Mode:", Location = new Point(12, 26), Size = new Size(48, 20), ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent });
            _cmbMode = new ComboBox
            {
                Location = new Point(64, 22), Size = new Size(220, 24),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = UITheme.FontBody
            };
            // Item positions double as MagicMode values. LoadSettings writes (int)Mode into
            // SelectedIndex and CommitSettings casts the index back, so this list must follow the
            // enum order. A mode value with no matching item makes SelectedIndex throw
            // ArgumentOutOfRangeException.
            _cmbMode.Items.AddRange(new object[] { "AuditOnly", "Fix SMACNA", "Fix Clashes", "Full Auto-Fix" });
            // Subscribed before _lblModeDesc is created; the null checks in UpdateModeDescription
            // cover an event raised before both controls exist.
            _cmbMode.SelectedIndexChanged += CmbMode_SelectedIndexChanged;
            _lblModeDesc = new Label
            {
                Location = new Point(12, 54), Size = new Size(730, 44),
                Font = UITheme.FontSmall, ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent
            };
            grpMode.Controls.Add(_cmbMode);
            grpMode.Controls.Add(_lblModeDesc);
            tab.Controls.Add(grpMode);
            y += 118;

            var grpScope = UITheme.StyledGroupBox("Selection Scope", 10, y, 754, 90);
            grpScope.Controls.Add(new Label { Text = "Scope:", Location = new Point(12, 26), Size = new Size(50, 20), ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent });
            _cmbScope = new ComboBox
            {
                Location = new Point(66, 22), Size = new Size(200, 24),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = UITheme.FontBody
            };
            // Uses the same index-to-enum mapping as the mode list, here for MagicSelectionScope.
            // UpdateConversionEnabled also compares the index with OnlyITMs, so reordering these
            // items would disable the conversion group for the wrong entry.
            _cmbScope.Items.AddRange(new object[] { "Ducts Only", "Ducts & Fittings", "All MEP", "Only ITMs", "Only Non-ITMs" });
            _cmbScope.SelectedIndexChanged += CmbScope_SelectedIndexChanged;
            _chkLinkedModels = new CheckBox
            {
                Text = "Include Linked Models", Location = new Point(12, 54),
                Size = new Size(200, 22), Font = UITheme.FontBody,
                ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent
            };
            grpScope.Controls.Add(_cmbScope);
            grpScope.Controls.Add(_chkLinkedModels);
            tab.Controls.Add(grpScope);
            y += 98;

            // Kept as a field so UpdateConversionEnabled can enable or disable the whole group by
            // scope.
            _grpConversion = UITheme.StyledGroupBox("Conversion", 10, y, 754, 96);
            _chkAutoConvert = new CheckBox
            {
                Text = "Auto-Convert Non-ITM Ducts to Fabrication Parts",
                Location = new Point(12, 24), Size = new Size(380, 22),
                Font = UITheme.FontBody, ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent
            };
            // Drives the enabled state of the two dependent boxes below. They start disabled,
            // which matches an unchecked Auto-Convert until LoadSettings sets the real value.
            _chkAutoConvert.CheckedChanged += ChkAutoConvert_CheckedChanged;
            _chkConvertStraightsOnly = new CheckBox
            {
                Text = "Convert Straights Only", Location = new Point(28, 50),
                Size = new Size(200, 22), Font = UITheme.FontBody,
                ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent, Enabled = false
            };
            _chkUseServiceDefaults = new CheckBox
            {
                Text = "Use Service Defaults", Location = new Point(240, 50),
                Size = new Size(180, 22), Font = UITheme.FontBody,
                ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent, Enabled = false
            };
            _grpConversion.Controls.Add(_chkAutoConvert);
            _grpConversion.Controls.Add(_chkConvertStraightsOnly);
            _grpConversion.Controls.Add(_chkUseServiceDefaults);
            tab.Controls.Add(_grpConversion);
            return tab;
        }

        private TabPage BuildTab2()
        {
            var tab = new TabPage("SMACNA Rules") { BackColor = UITheme.Background };

            // Three 226 px columns with 12 px gaps sit at x = 10, 248 and 486; the last ends at
            // 712.
            const int colW = 226;
            const int colH = 132;

            int r = 12;
            var grpT = UITheme.StyledGroupBox("Transitions", 10, r, colW, colH);
            // Each call passes the minimum, maximum, decimal places and a starting value.
            // LoadSettings replaces the starting value, but the range stays and limits what
            // LoadSettings may write.
            AddLabelNud(grpT, "Max Angle (°):", 12, 24, out _nudTransMaxAngle, 0m, 90m, 1, 30m);
            AddLabelNud(grpT, "Min Length Factor:", 12, 54, out _nudTransMinLenFactor, 0m, 20m, 2, 2.5m);
            AddLabelNud(grpT, "Max Size Change/ft (%):", 12, 84, out _nudTransMaxSizeChange, 0m, 200m, 0, 50m);
            _chkTransAllowShort = AddCheckbox(grpT, "Allow Short Transitions", 12, 108);
            tab.Controls.Add(grpT);

            var grpO = UITheme.StyledGroupBox("Offsets", 10 + colW + 12, r, colW, colH);
            AddLabelNud(grpO, "Max Angle (°):", 12, 24, out _nudOffMaxAngle, 0m, 90m, 1, 45m);
            AddLabelNud(grpO, "Min Leg Length Factor:", 12, 54, out _nudOffMinLegFactor, 0m, 20m, 2, 1.5m);
            _chkOffAllowDogleg = AddCheckbox(grpO, "Allow Doglegs", 12, 84);
            tab.Controls.Add(grpO);

            var grpE = UITheme.StyledGroupBox("Elbows", 10 + (colW + 12) * 2, r, colW, colH);
            AddLabelNud(grpE, "Min Radius Factor:", 12, 24, out _nudElbMinRadius, 0m, 10m, 2, 1.0m);
            _chkElbAllowMitered = AddCheckbox(grpE, "Allow Mitered Elbows", 12, 54);
            tab.Controls.Add(grpE);

            // The General group starts 14 px below the row of columns: 12 + 132 + 14 = 158.
            r += colH + 14;
            var grpG = UITheme.StyledGroupBox("General", 10, r, 754, 100);
            AddLabelNud(grpG, "Min Straight Between Fittings (in):", 12, 26, out _nudGenMinStraight, 0m, 999m, 1, 12m);
            AddLabelNud(grpG, "Min Tap Spacing (in):", 12, 56, out _nudGenMinTapSpacing, 0m, 999m, 1, 18m);
            // x = 380 starts a second column inside the 754-wide group; AddLabelNud places its box
            // 168 px further right.
            AddLabelNud(grpG, "Max Allowed Slope (°):", 380, 26, out _nudGenMaxSlope, 0m, 45m, 2, 2.0m);
            tab.Controls.Add(grpG);

            return tab;
        }

        private TabPage BuildTab3()
        {
            var tab = new TabPage("Clash & Coordination") { BackColor = UITheme.Background };
            int r = 12;

            var grpCl = UITheme.StyledGroupBox("Clearances (inches)", 10, r, 754, 100);
            // All clearance and limit boxes on this tab take 0 to 999 with two decimals, so loaded
            // values above 999 or below 0 fail in LoadSettings.
            AddLabelNud(grpCl, "To Structure:",    12,  24, out _nudClrStructure, 0m, 999m, 2, 2.0m);
            AddLabelNud(grpCl, "To Ceiling:",      12,  54, out _nudClrCeiling,   0m, 999m, 2, 1.0m);
            AddLabelNud(grpCl, "To Other Ducts:", 380,  24, out _nudClrDucts,    0m, 999m, 2, 1.0m);
            tab.Controls.Add(grpCl);
            // Same step as on the first tab: group height 100 plus an 8 px gap.
            r += 108;

            var grpFix = UITheme.StyledGroupBox("Auto-Fix Limits (inches)", 10, r, 754, 100);
            AddLabelNud(grpFix, "Max Raise:",            12,  24, out _nudFixMaxRaise,  0m, 999m, 2, 12.0m);
            AddLabelNud(grpFix, "Max Drop:",             12,  54, out _nudFixMaxDrop,   0m, 999m, 2,  6.0m);
            AddLabelNud(grpFix, "Max Horizontal Shift:", 380, 24, out _nudFixMaxHShift, 0m, 999m, 2,  6.0m);
            tab.Controls.Add(grpFix);
            r += 108;

            var grpPrio = UITheme.StyledGroupBox("Clash Priority", 10, r, 754, 86);
            // Fixed text only. No control in this group feeds a setting, and CommitSettings writes
            // no priority value.
            grpPrio.Controls.Add(new Label
            {
                Text = "Priority Order:   1. Structure   →   2. Ceiling   →   3. Duct-to-Duct   →   4. Pipe   →   5. Cable Tray",
                Location = new Point(12, 26), Size = new Size(730, 20),
                Font = UITheme.FontBold, ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent
            });
            grpPrio.Controls.Add(new Label
            {
                Text = "Structure clashes are fixed first, then ceilings, then duct-duct.\nThis priority cannot be changed in the current release.",
                Location = new Point(12, 50), Size = new Size(730, 30),
                Font = UITheme.FontSmall, ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent
            });
            tab.Controls.Add(grpPrio);
            return tab;
        }

        private TabPage BuildTab4()
        {
            var tab = new TabPage("Safety & Logging") { BackColor = UITheme.Background };
            int r = 12;

            var grpSaf = UITheme.StyledGroupBox("Safety", 10, r, 754, 80);
            // AddCheckbox returns the control so it can be kept in a field; only LoadSettings and
            // CommitSettings touch these two afterwards.
            _chkRequireConfirm = AddCheckbox(grpSaf, "Require Confirmation Before Applying Fixes", 12, 24);
            _chkCreateUndo     = AddCheckbox(grpSaf, "Create Undo Group", 12, 50);
            tab.Controls.Add(grpSaf);
            r += 88;

            var grpLog = UITheme.StyledGroupBox("Logging", 10, r, 754, 68);
            grpLog.Controls.Add(new Label
            { Text = "Log Level:", Location = new Point(12, 26), Size = new Size(74, 20), ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent });
            _cmbLogging = new ComboBox
            {
                Location = new Point(90, 22), Size = new Size(160, 24),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = UITheme.FontBody
            };
            // Index maps directly to MagicLoggingLevel in LoadSettings and CommitSettings, so this
            // order must match the enum.
            _cmbLogging.Items.AddRange(new object[] { "None", "Summary", "Detailed", "Debug" });
            grpLog.Controls.Add(_cmbLogging);
            tab.Controls.Add(grpLog);
            // The About group lands at 12 + 88 + 76 = 176 and, at 160 px tall, ends at 336.
            r += 76;

            var grpAbout = UITheme.StyledGroupBox("About The Magic!", 10, r, 754, 160);
            grpAbout.Controls.Add(new Label
            {
                Text = "The Magic! is an all-in-one SMACNA compliance and clash coordination tool for\n" +
                       "Autodesk Revit fabrication (ITM) ductwork.\n\n" +
                       "It scans selected fabrication parts against SMACNA duct construction standards,\n" +
                       "detects clashes with structural and ceiling elements in linked models, and can\n" +
                       "automatically apply compliant fixes — all in a single guided workflow.\n\n" +
                       "Version 1.0  ·  FentaRel  ·  Revit 2024",
                Location = new Point(12, 24), Size = new Size(730, 128),
                Font = UITheme.FontBody, ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent
            });
            tab.Controls.Add(grpAbout);
            return tab;
        }

        /// <summary>
        /// Copies every setting into its control: each enum goes in as a raw index and each double
        /// is cast to decimal. Because the constructor calls this, any failure here surfaces before
        /// the dialog is shown.
        /// </summary>
        private void LoadSettings(MagicSettings s)
        {
            // Starting from no selection (-1), a valid index changes the selection and so raises
            // SelectedIndexChanged, which runs the description and conversion updates through the
            // handlers.
            _cmbMode.SelectedIndex  = (int)s.Mode;
            _cmbScope.SelectedIndex = (int)s.Scope;
            _chkLinkedModels.Checked = s.IncludeLinkedModels;

            // CheckedChanged fires only when the value differs from the current unchecked state.
            // With true, the dependent boxes become enabled; with false nothing fires, and they
            // keep the disabled state set in BuildTab1.
            _chkAutoConvert.Checked         = s.Conversion.AutoConvertNonITM;
            _chkConvertStraightsOnly.Checked = s.Conversion.ConvertOnlyStraights;
            _chkUseServiceDefaults.Checked   = s.Conversion.UseServiceDefaults;
            // Resyncs the group's enabled state and the description text with the loaded scope and
            // mode, whether or not the selection events already did so.
            UpdateConversionEnabled();
            UpdateModeDescription();

            // The double-to-decimal cast throws OverflowException for NaN, infinity or magnitudes
            // beyond decimal's range. A finite value outside the box's Minimum to Maximum instead
            // makes the Value setter throw ArgumentOutOfRangeException.
            _nudTransMaxAngle.Value      = (decimal)s.Smacna.Transitions.MaxAngleDeg;
            _nudTransMinLenFactor.Value  = (decimal)s.Smacna.Transitions.MinLengthFactor;
            _nudTransMaxSizeChange.Value = (decimal)s.Smacna.Transitions.MaxPercentSizeChangePerFoot;
            _chkTransAllowShort.Checked  = s.Smacna.Transitions.AllowShortTransitions;

            _nudOffMaxAngle.Value       = (decimal)s.Smacna.Offsets.MaxAngleDeg;
            _nudOffMinLegFactor.Value   = (decimal)s.Smacna.Offsets.MinLegLengthFactor;
            _chkOffAllowDogleg.Checked  = s.Smacna.Offsets.AllowDoglegs;

            _nudElbMinRadius.Value       = (decimal)s.Smacna.Elbows.MinRadiusFactor;
            _chkElbAllowMitered.Checked  = s.Smacna.Elbows.AllowMiteredElbows;

            _nudGenMinStraight.Value   = (decimal)s.Smacna.General.MinStraightBetweenFittingsInches;
            _nudGenMinTapSpacing.Value = (decimal)s.Smacna.General.MinTapSpacingInches;
            _nudGenMaxSlope.Value      = (decimal)s.Smacna.General.MaxAllowedSlopeDegrees;

            _nudClrStructure.Value = (decimal)s.Clashes.ClearanceToStructureInches;
            _nudClrCeiling.Value   = (decimal)s.Clashes.ClearanceToCeilingInches;
            _nudClrDucts.Value     = (decimal)s.Clashes.ClearanceToOtherDuctsInches;

            _nudFixMaxRaise.Value   = (decimal)s.Clashes.MaxRaiseInches;
            _nudFixMaxDrop.Value    = (decimal)s.Clashes.MaxDropInches;
            _nudFixMaxHShift.Value  = (decimal)s.Clashes.MaxHorizontalShiftInches;

            _chkRequireConfirm.Checked = s.Safety.RequireConfirmationBeforeFix;
            _chkCreateUndo.Checked     = s.Safety.CreateUndoGroup;
            _cmbLogging.SelectedIndex  = (int)s.Safety.LoggingLevel;
        }

        /// <summary>
        /// Builds a new MagicSettings rather than editing _initial, so the caller's original object
        /// is left as it was and Settings points at the fresh one. Values are read from every
        /// control whether it is enabled or not, so disabled conversion options are still saved as
        /// they are shown.
        /// </summary>
        private void CommitSettings()
        {
            var s = new MagicSettings();
            // The casts take each combo's SelectedIndex as the enum value, relying on the
            // selection LoadSettings established.
            s.Mode                = (MagicMode)_cmbMode.SelectedIndex;
            s.Scope               = (MagicSelectionScope)_cmbScope.SelectedIndex;
            s.IncludeLinkedModels = _chkLinkedModels.Checked;

            s.Conversion.AutoConvertNonITM   = _chkAutoConvert.Checked;
            s.Conversion.ConvertOnlyStraights = _chkConvertStraightsOnly.Checked;
            s.Conversion.UseServiceDefaults   = _chkUseServiceDefaults.Checked;

            // Each decimal box value is converted back to double, the type the settings model
            // stores.
            s.Smacna.Transitions.MaxAngleDeg                 = (double)_nudTransMaxAngle.Value;
            s.Smacna.Transitions.MinLengthFactor             = (double)_nudTransMinLenFactor.Value;
            s.Smacna.Transitions.MaxPercentSizeChangePerFoot = (double)_nudTransMaxSizeChange.Value;
            s.Smacna.Transitions.AllowShortTransitions       = _chkTransAllowShort.Checked;

            s.Smacna.Offsets.MaxAngleDeg        = (double)_nudOffMaxAngle.Value;
            s.Smacna.Offsets.MinLegLengthFactor = (double)_nudOffMinLegFactor.Value;
            s.Smacna.Offsets.AllowDoglegs       = _chkOffAllowDogleg.Checked;

            s.Smacna.Elbows.MinRadiusFactor     = (double)_nudElbMinRadius.Value;
            s.Smacna.Elbows.AllowMiteredElbows  = _chkElbAllowMitered.Checked;

            s.Smacna.General.MinStraightBetweenFittingsInches  = (double)_nudGenMinStraight.Value;
            s.Smacna.General.MinTapSpacingInches               = (double)_nudGenMinTapSpacing.Value;
            s.Smacna.General.MaxAllowedSlopeDegrees            = (double)_nudGenMaxSlope.Value;

            s.Clashes.ClearanceToStructureInches  = (double)_nudClrStructure.Value;
            s.Clashes.ClearanceToCeilingInches    = (double)_nudClrCeiling.Value;
            s.Clashes.ClearanceToOtherDuctsInches = (double)_nudClrDucts.Value;
            s.Clashes.MaxRaiseInches              = (double)_nudFixMaxRaise.Value;
            s.Clashes.MaxDropInches               = (double)_nudFixMaxDrop.Value;
            s.Clashes.MaxHorizontalShiftInches    = (double)_nudFixMaxHShift.Value;

            s.Safety.RequireConfirmationBeforeFix = _chkRequireConfirm.Checked;
            s.Safety.CreateUndoGroup              = _chkCreateUndo.Checked;
            s.Safety.LoggingLevel                 = (MagicLoggingLevel)_cmbLogging.SelectedIndex;

            Settings = s;
        }

        /// <summary>
        /// The flag and Settings are set before DialogResult and Close, so a caller reading them
        /// once ShowDialog returns sees the committed values.
        /// </summary>
        private void BtnWindowSelect_Click(object sender, EventArgs e)
        {
            UseWindowSelection = true;
            CommitSettings();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnCurrentSel_Click(object sender, EventArgs e)
        {
            UseWindowSelection = false;
            CommitSettings();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Reads no control, so any edits are dropped. Settings stays the initial object and
        /// UseWindowSelection keeps its default false.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Both one-line handlers delegate to methods that LoadSettings also calls directly.
        /// </summary>
        private void CmbMode_SelectedIndexChanged(object sender, EventArgs e) => UpdateModeDescription();
        private void CmbScope_SelectedIndexChanged(object sender, EventArgs e) => UpdateConversionEnabled();
        /// <summary>
        /// Enables the two sub-options only while Auto-Convert is checked. Their Checked values are
        /// not touched, so unchecking and rechecking brings back what was there.
        /// </summary>
        private void ChkAutoConvert_CheckedChanged(object sender, EventArgs e)
        {
            bool auto = _chkAutoConvert.Checked;
            _chkConvertStraightsOnly.Enabled = auto;
            _chkUseServiceDefaults.Enabled   = auto;
        }
        /// <summary>
        /// Picks the text by the mode combo's index: 0 gives the audit text and 3 the full auto-fix
        /// text. An index of -1 (no selection), or any index past the four entries, blanks the
        /// label instead of throwing.
        /// </summary>
        private void UpdateModeDescription()
        {
            if (_cmbMode == null || _lblModeDesc == null) return;
            var descs = new[]
            {
                "Audit Only — scans selected elements and reports all SMACNA violations and clashes. No model changes are made.",
                "Fix SMACNA — repairs SMACNA non-compliances (transition angles, elbow radii, etc.) but leaves clash issues unreolved.",
                "Fix Clashes — resolves clash conflicts by raising, lowering, or shifting ducts within the configured limits. SMACNA issues are reported but not fixed.",
                "Full Auto-Fix — applies all auto-fixable SMACNA and clash corrections in one pass. Recommended for most workflows."
            };
            int idx = _cmbMode.SelectedIndex;
            _lblModeDesc.Text = (idx >= 0 && idx < descs.Length) ? descs[idx] : string.Empty;
        }
        /// <summary>
        /// Disables the whole Conversion group when the scope index equals OnlyITMs and enables it
        /// for every other scope. The checkboxes inside keep their own Checked and Enabled settings
        /// for when the group is enabled again.
        /// </summary>
        private void UpdateConversionEnabled()
        {
            if (_cmbScope == null || _grpConversion == null) return;
            bool show = _cmbScope.SelectedIndex != (int)MagicSelectionScope.OnlyITMs;
            _grpConversion.Enabled = show;
        }

        /// <summary>
        /// Adds a label and a numeric box to parent and returns the box through nud. The label sits
        /// 3 px lower so its text lines up with the 22 px box. For a 226-wide group, x = 12 gives
        /// min(12 + 168, 226 - 80) = 146, pulling the box left so it ends 8 px inside the edge.
        /// defVal must lie within min to max, or the Value assignment throws.
        /// </summary>
        private static void AddLabelNud(GroupBox parent, string label,
            int x, int y, out NumericUpDown nud,
            decimal min, decimal max, int decimals, decimal defVal)
        {
            parent.Controls.Add(new Label
            {
                Text = label, Location = new Point(x, y + 3), AutoSize = true,
                ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent, Font = UITheme.FontBody
            });
            // The box sits 168 px right of x, or closer when that would pass the group's right
            // edge, so a label wider than the gap runs under the box. The second column at x = 380
            // ends at 380 + 168 + 72 = 620, inside the 754-wide groups.
            nud = new NumericUpDown
            {
                Location = new Point(Math.Min(x + 168, parent.Width - 72 - 8), y), Size = new Size(72, 22),
                Minimum = min, Maximum = max, DecimalPlaces = decimals,
                Value = defVal, Font = UITheme.FontBody, BorderStyle = BorderStyle.FixedSingle
            };
            parent.Controls.Add(nud);
        }

        /// <summary>
        /// AutoSize lets the box grow to fit its text, so only the position is given.
        /// </summary>
        private static CheckBox AddCheckbox(GroupBox parent, string text, int x, int y)
        {
            var chk = new CheckBox
            {
                Text = text, Location = new Point(x, y), AutoSize = true,
                Font = UITheme.FontBody, ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent
            };
            parent.Controls.Add(chk);
            return chk;
        }

        /// <summary>
        /// base.Dispose releases the form's child controls; the components container is disposed
        /// only when it exists.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
