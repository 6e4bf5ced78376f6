/*
 * Builds a fixed-layout dialog that collects spool naming, grouping and sheet options and turns
 * them into a new SpoolSettings plus a SpoolGroupingMode when Generate is pressed. The constructor
 * loads starting settings from the policy client, builds the controls, and in sheets mode swaps
 * the grouping choices for the two existing-spool options. PopulateFromSettings then overwrites
 * the hard-coded control defaults with those settings. Generate copies the fields the form does
 * not show from the prior settings and takes every other field from the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.Revit.DB;
using FentaRel.Commands;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace FentaRel.UI
{
    /// <summary>
    /// Spool naming, grouping and sheet generation options.
    /// </summary>
    public class SpoolSettingsForm : Form
    {
        /// <summary>
        /// Replaced by a new object when Generate is pressed, so callers should read it after the
        /// dialog returns OK.
        /// </summary>
        public Models.SpoolSettings Settings { get; private set; } = new();
        /// <summary>
        /// Keeps ByRun if the dialog is cancelled, because only the Generate handler assigns it.
        /// </summary>
        public SpoolGroupingMode GroupingMode { get; private set; } = SpoolGroupingMode.ByRun;

        /// <summary>
        /// Decides in btnGenerate_Click whether the combo index is mapped to the existing-spool
        /// modes or cast directly.
        /// </summary>
        private readonly bool _forSheets;
        private System.ComponentModel.IContainer components;
        private TextBox txtPrefix;
        private TextBox txtDiscipline;
        private NumericUpDown nudStartNumber;
        private NumericUpDown nudMaxParts;
        private NumericUpDown nudMinFittings;
        private ComboBox cmbGrouping;
        private CheckBox chkPlan, chkIso, chkBOM, chkDimension, chkTag;
        private CheckBox chkCreateAssembly, chkColorMap;
        private Button btnGenerate, btnCancel;

        public SpoolSettingsForm(Document doc, bool forSheets = false)
        {
            _forSheets = forSheets;
            Settings = FentaRel.Services.BeaconCompanyPolicyClient.CreateSpoolSettings(null, true);
            InitializeComponent();
            if (forSheets)
            {
                // Sheets-from-spools: replace the grouping options with the
                // existing-spool choices and disable the numbering fields.
                cmbGrouping.Items.Clear();
                // These two items replace all four grouping options, so in sheets mode index 0
                // means project-wide and index 1 means selection.
                cmbGrouping.Items.AddRange(new object[]
                {
                    "Existing spools in project",
                    "Existing spools in selection"
                });
                cmbGrouping.SelectedIndex = 0;
                txtPrefix.Enabled = nudStartNumber.Enabled = false;
            }
FentaRel.Helpers.UITheme.Apply(this);
            FentaRel.Helpers.UITheme.AddHeader(this, "Spool Settings", "Naming, grouping and sheet generation options", FentaRel.Helpers.UITheme.Accent);
            // Runs after InitializeComponent so the loaded settings override defaults such as
            // "SPL", "M" and the checked boxes.
            PopulateFromSettings(Settings);
        }

        /// <summary>
        /// Each value must lie inside the ranges set in InitializeComponent (start 1–9999, max
        /// parts 0–999, min fittings 0–99), because NumericUpDown throws when Value is out of
        /// range.
        /// </summary>
        private void PopulateFromSettings(Models.SpoolSettings cfg)
        {
            txtPrefix.Text = cfg.NamePrefix;
            txtDiscipline.Text = cfg.DisciplineCode;
            nudStartNumber.Value = cfg.StartNumber;
            nudMaxParts.Value = cfg.MaxPartsPerSpool;
            nudMinFittings.Value = cfg.MinFittingsForSpool;
            chkCreateAssembly.Checked = cfg.CreateAssembly;
            chkColorMap.Checked = cfg.CreateColorMapView;
            chkPlan.Checked = cfg.IncludePlanView;
            chkIso.Checked = cfg.IncludeIsoView;
            chkBOM.Checked = cfg.IncludeBOM;
            chkDimension.Checked = cfg.AutoDimension;
            chkTag.Checked = cfg.AutoTag;
        }

        private void btnGenerate_Click(object sender, EventArgs e)
        {
            // Keeps the previous object so the fields with no control on this form are carried
            // over unchanged.
            var prior = Settings;
            Settings = new Models.SpoolSettings
            {
                // numbering/scheduling are owner policy now — never carry user edits
                NumberFormat = prior.NumberFormat,
                SchedulePrefix = prior.SchedulePrefix,
                CreateSummarySchedule = prior.CreateSummarySchedule,
                PlanViewScale = prior.PlanViewScale,
                IsoViewScale = prior.IsoViewScale,
                TitleBlockFamily = prior.TitleBlockFamily,
                TitleBlockType = prior.TitleBlockType,
                NamePrefix = txtPrefix.Text.Trim(),
                DisciplineCode = txtDiscipline.Text.Trim(),
                StartNumber = (int)nudStartNumber.Value,
                MaxPartsPerSpool = (int)nudMaxParts.Value,
                MinFittingsForSpool = (int)nudMinFittings.Value,
                CreateAssembly = chkCreateAssembly.Checked,
                CreateColorMapView = chkColorMap.Checked,
                IncludePlanView = chkPlan.Checked,
                IncludeIsoView = chkIso.Checked,
                IncludeBOM = chkBOM.Checked,
                AutoDimension = chkDimension.Checked,
                AutoTag = chkTag.Checked
            };

            // In sheets mode, "Existing spools in selection" (index 1) becomes enum value 0 and
            // "Existing spools in project" becomes 3. Otherwise the combo position is cast
            // straight to the enum, so reordering the four items changes which mode is chosen.
            GroupingMode = (SpoolGroupingMode)(_forSheets
                ? (cmbGrouping.SelectedIndex == 1 ? 0 : 3)
                : cmbGrouping.SelectedIndex);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.txtPrefix = new TextBox();
            this.txtDiscipline = new TextBox();
            this.nudStartNumber = new NumericUpDown();
            this.nudMaxParts = new NumericUpDown();
            this.nudMinFittings = new NumericUpDown();
            this.cmbGrouping = new ComboBox();
            this.chkPlan = new CheckBox();
            this.chkIso = new CheckBox();
            this.chkBOM = new CheckBox();
            this.chkDimension = new CheckBox();
            this.chkTag = new CheckBox();
            this.chkCreateAssembly = new CheckBox();
            this.chkColorMap = new CheckBox();
            this.btnGenerate = new Button();
            this.btnCancel = new Button();

            this.Text = "Spool Settings";
            this.Size = new Size(420, 540);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;

            var font = new Font("Segoe UI", 9f);
            int x = 160, lx = 12, lw = 145, cw = 230, y = 30, sy = 12;

            AddLabel(this, "Grouping Mode:", lx, sy, lw, font);
            cmbGrouping.Location = new Point(x, sy); cmbGrouping.Size = new Size(cw, 22);
            cmbGrouping.DropDownStyle = ComboBoxStyle.DropDownList; cmbGrouping.Font = font;
            cmbGrouping.Items.AddRange(new object[] { "By Selection", "By Service", "By Run", "By Spool (smart)" });
            cmbGrouping.SelectedIndex = 3; sy += y;

            AddLabel(this, "Discipline Code:", lx, sy, lw, font);
            txtDiscipline.Location = new Point(x, sy); txtDiscipline.Size = new Size(60, 22);
            txtDiscipline.Text = "M"; txtDiscipline.Font = font; sy += y;

            AddLabel(this, "Spool Name Prefix:", lx, sy, lw, font);
            txtPrefix.Location = new Point(x, sy); txtPrefix.Size = new Size(80, 22);
            txtPrefix.Text = "SPL"; txtPrefix.Font = font; sy += y;

            AddLabel(this, "Start Number:", lx, sy, lw, font);
            nudStartNumber.Location = new Point(x, sy); nudStartNumber.Size = new Size(70, 22);
            nudStartNumber.Minimum = 1; nudStartNumber.Maximum = 9999; nudStartNumber.Value = 1;
            nudStartNumber.Font = font; sy += y + 6;

            AddGroupLabel(this, "Smart Grouping", lx, sy, font); sy += 24;

            AddLabel(this, "Max parts per spool (0 = ∞):", lx + 12, sy, lw + 30, font);
            nudMaxParts.Location = new Point(x + 30, sy); nudMaxParts.Size = new Size(70, 22);
            nudMaxParts.Minimum = 0; nudMaxParts.Maximum = 999; nudMaxParts.Value = 0;
            nudMaxParts.Font = font; sy += y;

            AddLabel(this, "Min fittings to spool a run:", lx + 12, sy, lw + 30, font);
            nudMinFittings.Location = new Point(x + 30, sy); nudMinFittings.Size = new Size(70, 22);
            nudMinFittings.Minimum = 0; nudMinFittings.Maximum = 99; nudMinFittings.Value = 1;
            nudMinFittings.Font = font; sy += y;

            chkCreateAssembly.Text = "Create AssemblyInstance per spool";
            chkCreateAssembly.Checked = true;
            chkCreateAssembly.Location = new Point(lx + 12, sy); chkCreateAssembly.Size = new Size(280, 22);
            chkCreateAssembly.Font = font; sy += 24;

            chkColorMap.Text = "Create 3D color map view (one per run)";
            chkColorMap.Checked = true;
            chkColorMap.Location = new Point(lx + 12, sy); chkColorMap.Size = new Size(280, 22);
            chkColorMap.Font = font; sy += y + 8;

            AddGroupLabel(this, "Sheet Contents", lx, sy, font); sy += 24;

            chkIso.Text = "Isometric 3D view"; chkIso.Checked = true;
            chkIso.Location = new Point(lx + 12, sy); chkIso.Size = new Size(200, 22);
            chkIso.Font = font; sy += 24;

            chkPlan.Text = "Plan view"; chkPlan.Checked = true;
            chkPlan.Location = new Point(lx + 12, sy); chkPlan.Size = new Size(200, 22);
            chkPlan.Font = font; sy += 24;

            chkBOM.Text = "Bill of materials (BOM)"; chkBOM.Checked = true;
            chkBOM.Location = new Point(lx + 12, sy); chkBOM.Size = new Size(200, 22);
            chkBOM.Font = font; sy += 24;

            chkDimension.Text = "Auto-dimension runs"; chkDimension.Checked = true;
            chkDimension.Location = new Point(lx + 12, sy); chkDimension.Size = new Size(200, 22);
            chkDimension.Font = font; sy += 24;

            chkTag.Text = "Auto-tag fabrication parts"; chkTag.Checked = true;
            chkTag.Location = new Point(lx + 12, sy); chkTag.Size = new Size(200, 22);
            chkTag.Font = font; sy += 36;

            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(200, sy); btnCancel.Size = new Size(90, 30);
            btnCancel.Font = font; btnCancel.Click += btnCancel_Click;

            btnGenerate.Text = "Generate";
            btnGenerate.Location = new Point(300, sy); btnGenerate.Size = new Size(100, 30);
            btnGenerate.Font = font; btnGenerate.BackColor = Color.DodgerBlue;
            btnGenerate.ForeColor = Color.White; btnGenerate.FlatStyle = FlatStyle.Flat;
            btnGenerate.Click += btnGenerate_Click;

            this.Controls.AddRange(new Control[] {
                cmbGrouping, txtDiscipline, txtPrefix, nudStartNumber,
                nudMaxParts, nudMinFittings,
                chkCreateAssembly, chkColorMap, chkIso, chkPlan, chkBOM, chkDimension, chkTag,
                btnGenerate, btnCancel
            });
            this.AcceptButton = btnGenerate;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Moves the label down 3 pixels so its 20-pixel-high text lines up with the 22-pixel input
        /// beside it.
        /// </summary>
        private static void AddLabel(Form f, string text, int x, int y, int w, Font font)
            => f.Controls.Add(new Label { Text = text, Location = new Point(x, y + 3), Size = new Size(w, 20), Font = font });

        /// <summary>
        /// Uses a bold copy of the shared font and a fixed 380-pixel width so the section heading
        /// spans the dialog.
        /// </summary>
        private static void AddGroupLabel(Form f, string text, int x, int y, Font font)
            => f.Controls.Add(new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(380, 20),
                Font = new Font(font, FontStyle.Bold)
            });
    }
}
