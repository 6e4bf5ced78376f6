/*
 * A Windows Forms dialog for building a list of connector rules and scanning a Revit document
 * against them. Each rule holds a fabrication service, an optional shape, a size range and a
 * target connector name. At construction the services come from ConnectorDefaultService into the
 * editor's service combo. The editor panel fills its connector dropdown from the same service.
 * Save writes a rule into _rules, and RefreshRuleList redraws the list view in the same order, so
 * a selected row index is also a rule index. Run Scan passes the enabled rules to the service,
 * keeps the returned Session and fills the results grid from it. Apply Fixes closes the dialog
 * with OK and ApplyRequested set, leaving Session for the code that showed the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Document = Autodesk.Revit.DB.Document;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Helpers;

namespace FentaRel.UI
{
    public class ConnectorDefaultForm : Form
    {
        /// <summary>
        /// Read in one place only: the Diagnose handler wraps it in a UIDocument to get the current
        /// Revit selection.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Supplies the service list, observed and catalogue connector specs, the scan, the
        /// per-part diagnosis and the CSV export.
        /// </summary>
        private readonly ConnectorDefaultService _service;

        private ListView _lstRules;
        private Button _btnAddRule, _btnEditRule, _btnRemoveRule;

        private Panel _pnlEditor;
        private ComboBox _cmbService, _cmbConnector, _cmbShape;
        private NumericUpDown _nudMinSize, _nudMaxSize;
        private Button _btnConnRefresh, _btnEditorSave, _btnEditorCancel, _btnSmacna;

        private RadioButton _radAudit, _radApply;
        private Button _btnScan;
        private Panel _pnlResults;
        private Label _lblSummary;
        private DataGridView _grid;
        private Button _btnApplyFixes, _btnExport, _btnClose;

        /// <summary>
        /// Assigned only when a scan returns normally, so it stays null until then. ShowResults and
        /// the export handler read it, and it stays readable after the dialog closes.
        /// </summary>
        public ConnectorDefaultSession? Session { get; private set; }
        /// <summary>
        /// Set to true only by the Apply Fixes button, which also closes the form with
        /// DialogResult.OK.
        /// </summary>
        public bool ApplyRequested { get; private set; }

        /// <summary>
        /// Rules being edited. Their order is the row order of _lstRules, so indices from the list
        /// view address this list directly.
        /// </summary>
        private readonly List<ConnectorDefaultRule> _rules = new();
        /// <summary>
        /// Replaced by LoadServices with (id, service) pairs. The SMACNA handler checks its Count
        /// before loading presets.
        /// </summary>
        private IList<(int, Autodesk.Revit.DB.FabricationService)> _serviceList = new List<(int, Autodesk.Revit.DB.FabricationService)>();
        /// <summary>
        /// -1 means the editor panel is adding a new rule. Any other index names the rule that Save
        /// will replace.
        /// </summary>
        private int _editingIdx = -1;

        public ConnectorDefaultForm(Document doc, ConnectorDefaultService service)
        {
            _doc = doc;
            _service = service;
            // BuildUI must run first because LoadServices fills _cmbService, which is created
            // inside the editor panel. LoadServices then selects the first service, which also
            // loads the connector dropdown.
            BuildUI();
            LoadServices();
        }

        // -------------------------------------------------------------------
        // UI construction
        // -------------------------------------------------------------------

        private void BuildUI()
        {
            Text = "Project Default Connector Manager";
            Size = new Size(960, 720);
            MinimumSize = new Size(800, 580);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UITheme.Background;
            Font = UITheme.FontBody;

            // Running top edge for each section. Each section adds its height plus an 8-pixel gap;
            // for example, the 86-pixel guide panel moves y from 12 to 106.
            int y = 12;

            // --- ITM Guide panel at top ---
            _pnlGuide = BuildGuidePanel(12, y, 920, 86);
            Controls.Add(_pnlGuide);
            y += 94;

            // --- Rule list ---
            var grpRules = UITheme.StyledGroupBox("Service Connector Rules", 12, y, 920, 190);

            _lstRules = new ListView
            {
                Location      = new Point(10, 22),
                Size          = new Size(896, 120),
                View          = View.Details,
                FullRowSelect = true,
                GridLines     = true,
                MultiSelect   = false,
                Font          = UITheme.FontBody,
                BackColor     = UITheme.Surface,
                BorderStyle   = BorderStyle.FixedSingle
            };
            // Column order must match the order in which RefreshRuleList adds sub-items. The first
            // column shows ✓ for an enabled rule and ○ for a disabled one.
            _lstRules.Columns.Add("✓",                  36);
            _lstRules.Columns.Add("Service",           180);
            _lstRules.Columns.Add("Shape",              80);
            _lstRules.Columns.Add("Size Range",         90);
            _lstRules.Columns.Add("Target Connector",  250);
            _lstRules.Columns.Add("Svc ID",             60);
            _lstRules.SelectedIndexChanged += (s, e) => UpdateRuleBtns();

            _btnAddRule    = UITheme.PrimaryBtn  ("+ Add Rule",       10, 148, 100, 26);
            _btnEditRule   = UITheme.SecondaryBtn("Edit",              118,148, 70, 26);
            _btnRemoveRule = UITheme.DangerBtn   ("Remove",            196,148, 80, 26);
            _btnSmacna     = UITheme.SecondaryBtn("⚡ SMACNA Defaults", 290, 148, 140, 26);

            // These buttons stay disabled until a row is selected, and UpdateRuleBtns toggles them
            // as the selection changes.
            _btnEditRule.Enabled   = false;
            _btnRemoveRule.Enabled = false;

            _btnAddRule.Click    += (s, e) => OpenEditor(-1);
            // Passes the selected row index as a _rules index, which holds because each rule gets
            // one row in list order. With nothing selected it passes -1, which opens the editor in
            // add mode.
            _btnEditRule.Click   += (s, e) => OpenEditor(_lstRules.SelectedIndices.Count > 0 ? _lstRules.SelectedIndices[0] : -1);
            _btnRemoveRule.Click += BtnRemoveRule_Click;
            _btnSmacna.Click     += BtnSmacna_Click;

            grpRules.Controls.AddRange(new Control[] { _lstRules, _btnAddRule, _btnEditRule, _btnRemoveRule, _btnSmacna });
            Controls.Add(grpRules);
            y += 198;

            // --- Rule editor (hidden until Add/Edit clicked) ---
            _pnlEditor = BuildEditorPanel(12, y, 920, 96);
            Controls.Add(_pnlEditor);
            y += 104;

            // --- Scan mode + button ---
            var grpMode = UITheme.StyledGroupBox("Scan Mode", 12, y, 920, 68);

            // Audit is the checked option when the form opens.
            _radAudit = new RadioButton
            {
                Text      = "Audit  —  dry-run, show mismatches, NO model changes",
                Location  = new Point(12, 18), Size = new Size(460, 20),
                Font      = UITheme.FontBody, ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent, Checked = true
            };
            _radApply = new RadioButton
            {
                Text      = "Apply  —  call SetConnectorSpec() + RebuildPart() on each mismatch",
                Location  = new Point(12, 40), Size = new Size(520, 20),
                Font      = UITheme.FontBody, ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent
            };
            _btnScan = UITheme.PrimaryBtn("Run Scan  →", 790, 16, 120, 36);
            _btnScan.Click += BtnScan_Click;

            // This button lives only in a local; its click handler is wired here and nothing else
            // refers to it.
            Button _btnDiagnose = UITheme.SecondaryBtn(" Diagnose Part", 600, 20, 140, 28);
            _btnDiagnose.Click += BtnDiagnose_Click;

            grpMode.Controls.AddRange(new Control[] { _radAudit, _radApply, _btnScan, _btnDiagnose });
            Controls.Add(grpMode);
            y += 76;

            // --- Results panel (hidden until scan) ---
            _pnlResults = new Panel
            {
                Location   = new Point(12, y), Size = new Size(920, 190),
                BackColor  = UITheme.Background, Visible = false,
                Anchor     = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _lblSummary = new Label
            {
                Location = new Point(0, 0), Size = new Size(920, 22),
                Font = UITheme.FontBold, ForeColor = UITheme.Accent, BackColor = Color.Transparent
            };
            _grid = new DataGridView { Location = new Point(0, 24), Size = new Size(920, 122) };
            UITheme.StyleGrid(_grid);
            BuildGridColumns();

            _btnApplyFixes = UITheme.PrimaryBtn  ("Apply Fixes  →", 0,   152, 140, 30);
            _btnExport     = UITheme.SecondaryBtn("Export CSV…",    148, 152, 110, 30);
            _btnClose      = UITheme.SecondaryBtn("Close",          800, 152, 110, 30);
            // Stays hidden until ShowResults finds at least one fixable mismatch.
            _btnApplyFixes.Visible = false;

            // Sets ApplyRequested before closing with OK, so the code that opened the dialog can
            // tell an apply request from a plain close and can still read Session.
            _btnApplyFixes.Click += (s, e) => { ApplyRequested = true; DialogResult = DialogResult.OK; Close(); };
            _btnExport.Click     += BtnExport_Click;
            // Closing here returns Cancel and leaves ApplyRequested false.
            _btnClose.Click      += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            _pnlResults.Controls.AddRange(new Control[] { _lblSummary, _grid, _btnApplyFixes, _btnExport, _btnClose });
            Controls.Add(_pnlResults);

            UITheme.Apply(this);
            UITheme.AddHeader(this, "Project Default Connector Manager", "Set database-linked connector defaults for every ITM in this project", UITheme.Accent);
        }

        // -------------------------------------------------------------------
        // ITM Education Panel
        // -------------------------------------------------------------------

        private Panel BuildGuidePanel(int x, int y, int w, int h)
        {
            var pnl = new Panel
            {
                Location  = new Point(x, y),
                Size      = new Size(w, h),
                BackColor = Color.FromArgb(230, 240, 255),  // Light blue tint
                BorderStyle = BorderStyle.FixedSingle
            };

            var lblIcon = new Label
            {
                Text = "ℹ",
                Location = new Point(8, 6), Size = new Size(24, 24),
                Font = new Font("Segoe UI", 14f),
                ForeColor = UITheme.Accent, BackColor = Color.Transparent
            };
            var lblTitle = new Label
            {
                Text = "How Service IDs Work — Read Before Setting Rules",
                Location = new Point(36, 6), Size = new Size(w - 44, 18),
                Font = UITheme.FontBold,
                ForeColor = UITheme.HeaderDark,
                BackColor = Color.Transparent
            };
            var lblBody = new Label
            {
                Text =
                    "• Service IDs are assigned by the order services were loaded into the fabrication configuration — " +
                    "they can differ between machines and projects.\r\n" +
                    "• Rules are stored by SERVICE NAME (not ID). The ID is resolved fresh each time you scan " +
                    "so rules stay valid across projects.\r\n" +
                    "• Connector names must exactly match the database string (e.g. \"Brazed\", \"Press Copper\", " +
                    "\"Aquatherm Socket\", \"Ductwork - Round: TDC\"). Use the dropdown — it reads real values from placed parts in this project.",
                Location = new Point(36, 26), Size = new Size(w - 44, 56),
                Font = UITheme.FontSmall, ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent
            };

            pnl.Controls.AddRange(new Control[] { lblIcon, lblTitle, lblBody });
            return pnl;
        }

        /// <summary>
        /// Assigned in BuildUI before anything reads it; the null-forgiving initializer only
        /// silences the nullable warning.
        /// </summary>
        private Panel _pnlGuide = null!;

        // -------------------------------------------------------------------
        // Embedded editor
        // -------------------------------------------------------------------

        private Panel BuildEditorPanel(int x, int y, int w, int h)
        {
            var pnl = new Panel
            {
                Location = new Point(x, y), Size = new Size(w, h),
                BackColor = UITheme.Surface, BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };

            pnl.Controls.Add(new Label { Text = "Service:", Location = new Point(8, 16), Size = new Size(56, 20), BackColor = Color.Transparent, ForeColor = UITheme.TextPrimary });
            // DropDownList allows only entries from the loaded services. Each selection change
            // reloads the connector dropdown through CmbService_Changed.
            _cmbService = new ComboBox { Location = new Point(68, 12), Size = new Size(260, 24), DropDownStyle = ComboBoxStyle.DropDownList, Font = UITheme.FontBody };
            _cmbService.SelectedIndexChanged += CmbService_Changed;
            pnl.Controls.Add(_cmbService);

            pnl.Controls.Add(new Label { Text = "Target Connector:", Location = new Point(344, 16), Size = new Size(116, 20), BackColor = Color.Transparent, ForeColor = UITheme.TextPrimary });
            // An editable DropDown, so a connector name that no placed part shows can still be
            // typed. Save reads Text, not the selected entry.
            _cmbConnector = new ComboBox { Location = new Point(464, 12), Size = new Size(270, 24), DropDownStyle = ComboBoxStyle.DropDown, Font = UITheme.FontBody };
            pnl.Controls.Add(_cmbConnector);
            _btnConnRefresh = new Button { Text = "↺", Location = new Point(740, 12), Size = new Size(28, 24), Font = UITheme.FontBody, BackColor = UITheme.Surface, FlatStyle = FlatStyle.Flat };
            _btnConnRefresh.FlatAppearance.BorderColor = UITheme.Border;
            _btnConnRefresh.Click += (s, e) => RefreshConnectors();
            pnl.Controls.Add(_btnConnRefresh);

            pnl.Controls.Add(new Label { Text = "Shape:", Location = new Point(8, 50), Size = new Size(56, 20), BackColor = Color.Transparent, ForeColor = UITheme.TextPrimary });
            _cmbShape = new ComboBox { Location = new Point(68, 46), Size = new Size(110, 24), DropDownStyle = ComboBoxStyle.DropDownList, Font = UITheme.FontBody };
            _cmbShape.Items.AddRange(new[] { "(any)", "Round", "Rectangular", "Oval" });
            _cmbShape.SelectedIndex = 0;
            // Changing the shape re-queries connectors filtered to that shape.
            _cmbShape.SelectedIndexChanged += (s, e) => RefreshConnectors();
            pnl.Controls.Add(_cmbShape);

            pnl.Controls.Add(new Label { Text = "Min Size (\"):", Location = new Point(196, 50), Size = new Size(80, 20), BackColor = Color.Transparent, ForeColor = UITheme.TextPrimary });
            // The value runs from 0 to 999 with one decimal. As the hint label and RefreshRuleList
            // show, 0 as the minimum and 999 as the maximum mean the range is open at that end.
            _nudMinSize = new NumericUpDown { Location = new Point(280, 46), Size = new Size(70, 24), Minimum = 0, Maximum = 999, Value = 0,   DecimalPlaces = 1, Font = UITheme.FontBody };
            pnl.Controls.Add(_nudMinSize);

            pnl.Controls.Add(new Label { Text = "Max Size (\"):", Location = new Point(364, 50), Size = new Size(80, 20), BackColor = Color.Transparent, ForeColor = UITheme.TextPrimary });
            _nudMaxSize = new NumericUpDown { Location = new Point(448, 46), Size = new Size(70, 24), Minimum = 0, Maximum = 999, Value = 999, DecimalPlaces = 1, Font = UITheme.FontBody };
            pnl.Controls.Add(_nudMaxSize);

            pnl.Controls.Add(new Label { Text = "  (0/999 = any size)", Location = new Point(524, 50), Size = new Size(130, 20), ForeColor = Color.Gray, BackColor = Color.Transparent, Font = UITheme.FontSmall });

            _btnEditorSave   = UITheme.PrimaryBtn  ("Save",   772, 44, 70, 26);
            _btnEditorCancel = UITheme.SecondaryBtn("Cancel", 848, 44, 64, 26);
            _btnEditorSave.Click   += BtnEditorSave_Click;
            _btnEditorCancel.Click += (s, e) => HideEditor();
            pnl.Controls.Add(_btnEditorSave);
            pnl.Controls.Add(_btnEditorCancel);

            return pnl;
        }

        // -------------------------------------------------------------------
        // Grid columns
        // -------------------------------------------------------------------

        private void BuildGridColumns()
        {
            // Local helper that adds a read-only text column. The Name keys it sets are the ones
            // ShowResults and CellFormatting use to find cells.
            void Col(string name, string header, int w)
            {
                var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, ReadOnly = true };
                _grid.Columns.Add(col);
            }
            // Clearing first means the grid ends up with exactly these seven columns.
            _grid.Columns.Clear();
            Col("colRow",     "#",              44);
            Col("colPartId",  "Element ID",     90);
            Col("colService", "Service",       170);
            Col("colParam",   "Param",          54);
            Col("colActual",  "Actual Connector",  200);
            Col("colTarget",  "Target Connector",  200);
            Col("colStatus",  "Status",         90);

            // Runs for every cell as it is formatted and colours the whole row from the status
            // that ShowResults stored in the row's Tag.
            _grid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
                var row = _grid.Rows[e.RowIndex];
                // The as-cast to a nullable status gives null for a Tag that is not a
                // ConnectorApplyStatus, and GetValueOrDefault then yields the enum's default
                // value.
                var stat = (row.Tag as ConnectorApplyStatus?).GetValueOrDefault();
                // Applied rows get the OK colour and Failed rows the error colour. Any other
                // status gets the error colour when the actual-connector text starts with an em
                // dash, and the warning colour otherwise.
                row.DefaultCellStyle.BackColor = stat switch
                {
                    ConnectorApplyStatus.Applied => UITheme.RowOk,
                    ConnectorApplyStatus.Failed  => UITheme.RowError,
                    _ => row.Cells["colActual"].Value?.ToString()?.StartsWith("—") == true
                         ? UITheme.RowError : UITheme.RowWarning
                };
            };
        }

        // -------------------------------------------------------------------
        // Service / connector loading
        // -------------------------------------------------------------------

        private void LoadServices()
        {
            // Each pair is wrapped in a SvcItem, whose ToString supplies the text the combo shows.
            _serviceList = _service.GetAllServices();
            _cmbService.Items.Clear();
            foreach (var (id, svc) in _serviceList)
                _cmbService.Items.Add(new SvcItem(id, svc.Name));
            // Selecting the first entry raises SelectedIndexChanged, which loads connectors. With
            // no services the combo stays empty, and both Save and SMACNA Defaults then stop with
            // a warning.
            if (_cmbService.Items.Count > 0)
                _cmbService.SelectedIndex = 0;
        }

        private void CmbService_Changed(object? sender, EventArgs e) => RefreshConnectors();

        private void RefreshConnectors()
        {
            // Items are cleared before the service check, so with no service selected the dropdown
            // is left empty.
            _cmbConnector.Items.Clear();
            if (_cmbService.SelectedItem is not SvcItem svcItem) return;

            // Use actual part observations from the live model
            // This returns only connectors that are really placed in this project
            var shape  = _cmbShape?.Text == "(any)" || _cmbShape == null ? "" : _cmbShape.Text;
            // Worked case: with Round chosen for a service that only has rectangular parts, this
            // query is empty. The next query drops the shape, and the later fallbacks widen the
            // search further only while the result is still empty.
            var specs  = _service.GetObservedConnectorSpecs(svcItem.ServiceId, shape);

            // Fallback 1: no shape filter from this service — try any shape for this service
            if (specs.Count == 0 && !string.IsNullOrEmpty(shape))
                specs = _service.GetObservedConnectorSpecs(svcItem.ServiceId, "");

            // Fallback 2: this service has no parts yet — try ALL observed connectors
            if (specs.Count == 0)
                specs = _service.GetObservedConnectorSpecs(0, "");

            // Fallback 3: no parts in model at all — show DB catalogue
            if (specs.Count == 0)
                specs = _service.GetConfigurationConnectors();

            // Each spec adds its Description as an entry, so the dropdown lists descriptions.
            foreach (var spec in specs)
                _cmbConnector.Items.Add(spec.Description);
            // The first entry is preselected, which also sets Text. With no entries Text is
            // cleared, so Save asks for a typed value.
            if (_cmbConnector.Items.Count > 0) _cmbConnector.SelectedIndex = 0;
            else _cmbConnector.Text = "";
        }

        // -------------------------------------------------------------------
        // Rule editor
        // -------------------------------------------------------------------

        private void OpenEditor(int editIdx)
        {
            // Recorded before the fields load so that Save knows whether to replace a rule or
            // append one.
            _editingIdx = editIdx;
            if (editIdx >= 0 && editIdx < _rules.Count)
            {
                var r = _rules[editIdx];
                // Matches the stored rule by service name, not ID. If no name matches, the combo
                // keeps its current selection. A changed selection fires RefreshConnectors, which
                // resets the connector list and its Text.
                for (int i = 0; i < _cmbService.Items.Count; i++)
                {
                    if ((_cmbService.Items[i] as SvcItem)?.Name == r.ServiceName)
                    { _cmbService.SelectedIndex = i; break; }
                }
                var shape = string.IsNullOrEmpty(r.Shape) ? "(any)" : r.Shape;
                // A changed shape also fires RefreshConnectors. An empty stored shape maps back to
                // the "(any)" entry.
                for (int i = 0; i < _cmbShape.Items.Count; i++)
                    if ((string)_cmbShape.Items[i] == shape) { _cmbShape.SelectedIndex = i; break; }
                // Clamped to 999 because assigning a NumericUpDown a Value above its Maximum
                // throws ArgumentOutOfRangeException.
                _nudMinSize.Value = (decimal)Math.Min(r.MinSizeInches, 999);
                _nudMaxSize.Value = (decimal)Math.Min(r.MaxSizeInches, 999);
                // Assigned after the service and shape selections so that the RefreshConnectors
                // calls those selections trigger do not overwrite the rule's connector name.
                _cmbConnector.Text = r.TargetConnectorDescription ?? "";

            }
            else
            {
                // RefreshConnectors is called explicitly because setting SelectedIndex to the
                // index it already has raises no change event, which would leave the connector
                // list unrefreshed.
                if (_cmbService.Items.Count > 0) _cmbService.SelectedIndex = 0;
                _cmbShape.SelectedIndex  = 0;
                _nudMinSize.Value = 0; _nudMaxSize.Value = 999;
                _cmbConnector.Text = "";
                RefreshConnectors();
            }

            _pnlEditor.Visible  = true;
            // A scan cannot start while the editor panel is visible. HideEditor turns the Scan
            // button back on, whether the edit ends with Save or Cancel.
            _btnScan.Enabled    = false;
        }

        private void HideEditor()
        {
            _pnlEditor.Visible = false;
            _btnScan.Enabled   = true;
        }

        private void BtnEditorSave_Click(object? sender, EventArgs e)
        {
            if (_cmbService.SelectedItem is not SvcItem svcItem)       { Warn("Select a service."); return; }
            if (string.IsNullOrWhiteSpace(_cmbConnector.Text))         { Warn("Enter or select a target connector value."); return; }

            var shape = _cmbShape.Text == "(any)" ? "" : _cmbShape.Text;
            // The spec ID stays -1 unless the selected entry is a ConnectorSpecItem with a
            // positive SpecId; a typed connector name always keeps -1.
            int specId = -1;
            if (_cmbConnector.SelectedItem is ConnectorSpecItem csi && csi.SpecId > 0)
                specId = csi.SpecId;

            // A rule saved from the editor is always enabled. It stores both the service ID and
            // the service name, and the connector text is trimmed.
            var rule = new ConnectorDefaultRule
            {
                ServiceId                   = svcItem.ServiceId,
                ServiceName                 = svcItem.Name,
                TargetConnectorDescription  = _cmbConnector.Text.Trim(),
                TargetConnectorSpecId       = specId,
                IsEnabled                   = true,
                Shape                       = shape,
                MinSizeInches               = (double)_nudMinSize.Value,
                MaxSizeInches               = (double)_nudMaxSize.Value
            };

            // An edit replaces the rule in place and keeps its position. An index of -1, or one
            // outside the list, appends the rule instead.
            if (_editingIdx >= 0 && _editingIdx < _rules.Count)
                _rules[_editingIdx] = rule;
            else
                _rules.Add(rule);

            HideEditor();
            RefreshRuleList();
        }

        private void BtnRemoveRule_Click(object? sender, EventArgs e)
        {
            if (_lstRules.SelectedIndices.Count == 0) return;
            // Removes the rule at the selected row index straight away, with no confirmation. The
            // list is then rebuilt so rows and rules line up again.
            _rules.RemoveAt(_lstRules.SelectedIndices[0]);
            RefreshRuleList();
        }

        /// <summary>
        /// Auto-populates rules with SMACNA best-practice defaults for the currently selected service.
        /// Rules are loaded DISABLED so the user can assign correct connector names before enabling them.
        /// </summary>
        private void BtnSmacna_Click(object? sender, EventArgs e)
        {
            if (_serviceList.Count == 0) { Warn("No fabrication services found in this project."); return; }

            // Use whichever service is selected in the combo
            var svcItem = _cmbService.SelectedItem as SvcItem;
            if (svcItem == null) { Warn("Select a service first, then click SMACNA Defaults."); return; }

            // The preset rules come for the selected service's ID and name, and preset.Count is
            // the number reported in both dialogs.
            var preset = SmacnaConnectorPresets.ForService(svcItem.ServiceId, svcItem.Name);

            var result = MessageBox.Show(
                $"Load SMACNA size/shape rules for \"{svcItem.Name}\"?\n\n" +
                $"This adds {preset.Count} pre-configured rules:\n" +
                $"  • Round ≤ 14\"\n" +
                $"  • Round 15\"–26\"\n" +
                $"  • Round ≥ 27\"  (flange zone)\n" +
                $"  • Rectangular ≤ 30\"\n" +
                $"  • Rectangular > 30\"  (flange zone)\n" +
                $"  • Oval (any size)\n\n" +
                $"Rules are added DISABLED — select your connector from the dropdown for each row, then enable them.",
                "Load SMACNA Defaults",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);

            // Cancel leaves _rules unchanged.
            if (result != DialogResult.OK) return;

            // Presets are added after the existing rules. Loading them twice adds the whole set
            // twice.
            foreach (var rule in preset)
                _rules.Add(rule);

            RefreshRuleList();
            MessageBox.Show(
                $"Added {preset.Count} SMACNA rules for {svcItem.Name}.\n\n" +
                "Next step: double-click each rule → select Target Connector from the dropdown → Save → enable the rule.",
                "SMACNA Presets Loaded", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateRuleBtns()
        {
            // Edit and Remove are enabled together, only while a row is selected.
            bool has = _lstRules.SelectedIndices.Count > 0;
            _btnEditRule.Enabled   = has;
            _btnRemoveRule.Enabled = has;
        }

        private void RefreshRuleList()
        {
            // The list is rebuilt from scratch, one row per rule in _rules order.
            _lstRules.Items.Clear();
            foreach (var r in _rules)
            {
                // Examples: a rule from 0 to 999 shows "all"; from 27 to 999, "≥ 27""; from 0 to
                // 14, "≤ 14""; from 15 to 26, "15"–26"". Because "all" is tested first, a 0
                // minimum with an open maximum never reaches the "≥" case.
                string sizeStr = r.MinSizeInches == 0 && r.MaxSizeInches >= 999 ? "all"
                               : r.MaxSizeInches >= 999 ? $"≥ {r.MinSizeInches}\""
                               : r.MinSizeInches <= 0   ? $"≤ {r.MaxSizeInches}\""
                               : $"{r.MinSizeInches}\"–{r.MaxSizeInches}\"";
                var li = new ListViewItem(r.IsEnabled ? "✓" : "○");
                li.SubItems.Add(r.ServiceName ?? "—");
                li.SubItems.Add(string.IsNullOrEmpty(r.Shape) ? "Any" : r.Shape);
                li.SubItems.Add(sizeStr);
                li.SubItems.Add(string.IsNullOrEmpty(r.TargetConnectorDescription) ? "— select connector —" : r.TargetConnectorDescription);
                li.SubItems.Add(r.ServiceId.ToString());
                // A rule with no target connector shows a placeholder and the warning colour, so
                // it stands out until a connector is chosen.
                li.ForeColor = string.IsNullOrEmpty(r.TargetConnectorDescription)
                    ? UITheme.Warning : UITheme.TextPrimary;
                _lstRules.Items.Add(li);
            }
        }

        // -------------------------------------------------------------------
        // Scan
        // -------------------------------------------------------------------

        private void BtnDiagnose_Click(object? sender, EventArgs e)
        {
            try
            {
                // Use current selection
                var uiDoc = new Autodesk.Revit.UI.UIDocument(_doc);
                var selIds = uiDoc.Selection.GetElementIds().ToList();
                if (!selIds.Any())
                {
                    MessageBox.Show(
                        "Select one ITM fabrication part in Revit first, then click Diagnose.",
                        "Diagnose — No Selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Diagnosing {selIds.Count} element(s):");
                sb.AppendLine(new string('─', 60));

                // Only the first five selected elements are diagnosed. For example, with 8
                // selected, five reports are followed by "… 3 more element(s) not shown."
                foreach (var id in selIds.Take(5))
                {
                    sb.AppendLine(_service.DiagnosePart(id));
                    sb.AppendLine();
                }
                if (selIds.Count > 5) sb.AppendLine($"… {selIds.Count - 5} more element(s) not shown.");

                MessageBox.Show(sb.ToString(), "Connector Diagnostic", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception during the diagnosis is shown in a message box, and the form stays
                // open.
                MessageBox.Show("Diagnose failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnScan_Click(object? sender, EventArgs e)
        {
            // Only enabled rules are scanned, so disabled rules, such as preset rules, take no
            // part.
            var rules = _rules.Where(r => r.IsEnabled).ToList();
            if (!rules.Any()) { Warn("Add at least one enabled rule first."); return; }

            // The Scan button is disabled and any earlier results are hidden while the scan runs.
            // The finally block re-enables the button on every path out.
            _btnScan.Enabled = false;
            _pnlResults.Visible = false;
            try
            {
                // The using block disposes the progress dialog before the results are shown, or as
                // an exception leaves the block.
                using (var prog = new ProgressDialog("Connector Default – Scanning…", showCancel: true))
                {
                    prog.ShowNonModal();
                    // Session is assigned only if Scan returns, so after a failure or cancel it
                    // keeps its previous value while the results panel stays hidden.
                    Session = _service.Scan(rules, (pct, phase, detail) =>
                    {
                        prog.Report(pct, phase, detail);
                        // Throwing from inside the progress callback unwinds Scan itself. The
                        // exception is caught below and reported as a cancelled scan.
                        if (prog.Cancelled) throw new OperationCanceledException();
                    });
                }
                ShowResults();
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show("Scan cancelled.", "Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Scan failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnScan.Enabled = true;
            }
        }

        private void ShowResults()
        {
            if (Session == null) return;
            _lblSummary.Text = Session.StatusSummary;
            // The summary colour is success when no mismatches are reported, warning when at least
            // one is fixable, and danger otherwise.
            _lblSummary.ForeColor = Session.TotalCount == 0 ? UITheme.Success
                                  : Session.FixableCount > 0 ? UITheme.Warning : UITheme.Danger;

            // Old rows are cleared so the grid shows only the latest session.
            _grid.Rows.Clear();
            foreach (var m in Session.Mismatches)
            {
                int idx = _grid.Rows.Add();
                var row = _grid.Rows[idx];
                // The status is kept in the row's Tag for the CellFormatting handler to colour the
                // row.
                row.Tag = m.Status;
                row.Cells["colRow"].Value     = m.RowIndex;
                // PartId may be null, and then the Element ID cell stays empty.
                row.Cells["colPartId"].Value  = m.PartId?.Value;
                row.Cells["colService"].Value = m.ServiceName;
                row.Cells["colParam"].Value   = m.ConnectorParamName;
                row.Cells["colActual"].Value  = m.ActualConnectorDesc;
                row.Cells["colTarget"].Value  = m.ExpectedConnectorDesc;
                // A fixable row shows its status icon and "Fixable"; any other row shows ✗
                // followed by the skip reason.
                row.Cells["colStatus"].Value  = m.CanBeFixed ? $"{m.StatusIcon} Fixable" : "✗ " + m.SkipReason;
            }

            // Apply Fixes is offered in either mode when at least one mismatch is fixable.
            _btnApplyFixes.Visible = Session.FixableCount > 0;
            // Export is offered only when the session reports at least one mismatch.
            _btnExport.Visible = Session.TotalCount > 0;
            _pnlResults.Visible = true;
        }

        private void BtnExport_Click(object? sender, EventArgs e)
        {
            if (Session == null) return;
            // The suggested file name is stamped with the current local date and time to the
            // minute, so exports made in different minutes get different default names.
            using var dlg = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                FileName = $"ConnectorAudit_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };
            // Cancelling the file dialog ends the export without writing anything.
            if (dlg.ShowDialog() != DialogResult.OK) return;
            try
            {
                // Any exception from writing the file is shown below, and the form stays open.
                _service.ExportCsv(Session, dlg.FileName);
                MessageBox.Show("Exported:\n" + dlg.FileName, "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shared warning dialog used by the validation checks, before they return early.
        /// </summary>
        private static void Warn(string msg) =>
            MessageBox.Show(msg, "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        /// <summary>Lightweight service item for ComboBox.</summary>
        private sealed class SvcItem
        {
            /// <summary>
            /// OpenEditor finds a rule's service by Name, and the combo shows Name through the
            /// ToString override.
            /// </summary>
            public int    ServiceId { get; }
            public string Name      { get; }
            public SvcItem(int id, string name) { ServiceId = id; Name = name; }
            public override string ToString() => Name;
        }
    }
}
