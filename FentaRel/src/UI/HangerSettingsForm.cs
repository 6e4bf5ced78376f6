/*
 * Shows a WinForms dialog that edits a HangerSettings object: top-row checkboxes, rod-length and
 * clearance inputs, structure-host checkboxes and a grid of size-band spacing rules. The
 * constructor builds the controls, adds the grid columns in ConfigureRuntime, lets the settings
 * pick up newly loaded services, and only then loads values into the controls, so every combo list
 * is filled before the rows are written. While the user edits, the Hanger column's dropdown is
 * rebuilt per row from that row's Source and Category. OK and Select MEP write the controls and
 * grid back into Settings through CommitSettingsFromUI, Sync SF closes with a flag set, and the
 * caller tells the outcomes apart by DialogResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Models;
using Newtonsoft.Json.Linq;
using System.IO;

namespace FentaRel.UI
{
    /// <summary>
    /// Settings dialog for the Fabrication Hanger Auto-Place tool.
    /// Editable grid of size-based spacing rules + rod length limits.
    /// </summary>
    public class HangerSettingsForm : Form
    {
        /// <summary>
        /// Rules shown in the grid, one per row in the same order; row index i and _rules[i] refer
        /// to the same rule until CommitGridToRules rebuilds the list from the cells.
        /// </summary>
        private BindingList<HangerRule> _rules;
        /// <summary>
        /// Service and palette-button data for the loaded fabrication profile; the constructor
        /// replaces null with an empty list, so later code never null-checks it.
        /// </summary>
        private readonly IList<FabSupportInfo> _supports;
        private readonly IList<string> _allServiceNames;
        /// <summary>
        /// Count of already-selected MEP elements, clamped to zero or more; any positive value
        /// switches the OK button and status text to place-on-selection wording.
        /// </summary>
        private int _selectionCount;

        private const int ColCategory = 0;
        private const int ColSystem = 1;
        private const int ColMinSize = 2;
        private const int ColMaxSize = 3;
        private const int ColMaxSpan = 4;
        private const int ColSource = 5;
        private const int ColButton = 6;

        private IContainer components;
        private Panel pnlLeftBorder;
        private Panel pnlRightBorder;
        private Panel pnlTop;
        private Panel pnlTopRight;
        private Panel pnlTopSlate;
        private CheckBox _chkAutoPlace;
        private CheckBox _chkRfaHangers;
        private CheckBox _chkShapeForgeSync;
        private CheckBox _chkUseDirectShape;
        private Button _btnSyncSF;
        private Panel pnlRod;
        private Panel pnlRodDivider;
        private Label _lblMinRod;
        private Label _lblMaxRod;
        private Label _lblClearance;
        private NumericUpDown _nudMinRod;
        private NumericUpDown _nudMaxRod;
        private NumericUpDown _nudClearance;
        private CheckBox _chkSkipJoints;
        private Panel pnlHost;
        private Panel pnlHostDivider;
        private Label _lblAttachTo;
        private CheckBox _chkUseFraming;
        private CheckBox _chkUseColumns;
        private CheckBox _chkUseFloors;
        private CheckBox _chkUseRoofs;
        private CheckBox _chkIncludeLinks;
        private CheckBox _chkClashAware;
        private DataGridView _rulesGrid;
        private Panel pnlBottom;
        private Panel pnlBottomDivider;
        private Panel pnlBottomLeft;
        private Panel pnlBottomRight;
        private FlowLayoutPanel pnlBottomRightFlow;
        private Button _btnAdd;
        private Button _btnRemove;
        private Button _btnReset;
        private Label _lblStatus;
        private Button _btnCancel;
        private Button _btnSelect;
        private Button _btnOK;

        /// <summary>
        /// The same object passed to the constructor; CommitSettingsFromUI writes into it, so the
        /// caller reads the edited values from its own reference as well.
        /// </summary>
        public HangerSettings Settings { get; private set; }

        /// <summary>
        /// True when the user clicked "Sync SF" — caller should import ShapeForge
        /// hanger ports immediately after the dialog closes.
        /// </summary>
        public bool SyncShapeForgeOnClose { get; private set; }

        /// <summary>
        /// Convenience overload with no service-name list and no selection, so the Category combo
        /// offers only the three built-in aliases plus categories already used by saved rules.
        /// </summary>
        public HangerSettingsForm(HangerSettings cfg, IList<FabSupportInfo> supports)
            : this(cfg, supports, null, 0)
        {
        }

        /// <summary>
        /// All Fabrication Service names found in the model. Used to populate
        /// the Category combo so users can target any service, not just the
        /// built-in Pipe / Duct / Conduit aliases.
        /// </summary>
        public HangerSettingsForm(
            HangerSettings cfg,
            IList<FabSupportInfo> supports,
            IList<string> allServiceNames)
            : this(cfg, supports, allServiceNames, 0)
        {
        }

        /// <summary>
        /// Filled by BuildHangerOptionLists, each sorted and de-duplicated ignoring case; the
        /// palette list also serves as the fallback in OptionsForSource.
        /// </summary>
        private List<string> _paletteButtonNames = new List<string>();
        private List<string> _rfaFamilyNames     = new List<string>();
        private List<string> _dsEntryNames       = new List<string>();

        /// <summary>
        /// Full constructor — pass the number of elements user already
        /// selected in Revit so the OK button becomes an informative
        /// "Place on N selected" action when opened from the Select MEP flow.
        /// </summary>
        public HangerSettingsForm(
            HangerSettings cfg,
            IList<FabSupportInfo> supports,
            IList<string> allServiceNames,
            int initialSelectionCount)
        {
            // Settings is not copied here; later edits land directly on the caller's object.
            Settings = cfg;
            _supports = supports ?? new List<FabSupportInfo>();
            _allServiceNames = allServiceNames ?? new List<string>();
            // A negative count is treated as no selection.
            _selectionCount = Math.Max(0, initialSelectionCount);
            InitializeComponent();
            this.DoubleBuffered = true;
            try
            {
                // DataGridView keeps DoubleBuffered non-public, so it is set through reflection;
                // if that fails the grid still works, only without buffered painting.
                typeof(System.Windows.Forms.DataGridView).GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.SetValue(_rulesGrid, true, null);
            }
            catch { }
            // Must follow InitializeComponent, because it adds columns to _rulesGrid and hooks
            // click handlers on buttons that InitializeComponent creates.
            ConfigureRuntime();

            // Auto-discover any newly loaded Fab Service Options as rules.
            // Run BEFORE LoadSettings so the rules grid + combo lists identify
            // the newly added entries on first paint.
            int autoAdded = 0;
            // A failure in the service sync is swallowed and leaves autoAdded at 0, so the dialog
            // still opens with the rules as they were.
            try
            {
                if (Settings != null)
                    autoAdded = Settings.SyncSupportsFromLoadedServices(_supports);
            }
            catch { }

            LoadSettings();

            // Runs after UpdateSelectionUI has already set the status text, so this message
            // replaces the selection or no-selection message.
            if (autoAdded > 0 && _lblStatus != null)
            {
                _lblStatus.Text = $"Auto-added {autoAdded} newly loaded service(s) to matching rules — OK/Save to keep.";
            }
        }

        /// <summary>
        /// Adds the seven grid columns in the order Category, Shape Filter, Min Size, Max Size, Max
        /// Span, Source, Hanger; the literal cell indices 0–6 used everywhere else depend on this
        /// exact order.
        /// </summary>
        private void ConfigureRuntime()
        {
            // Category combo column — dropdown lists the standard aliases first
            // (Pipe / Duct / Conduit) followed by every other service found in
            // the model.
            var col = new DataGridViewComboBoxColumn
            {
                HeaderText = "Category (Fabrication Service)",
                Name = "Category",
                FillWeight = 25,
                ToolTipText = "Pick a fabrication service name for a precise rule, or pick \"Pipe\" / \"Duct\" / \"Conduit\" for a generic rule that applies across all systems of that type."
            };
            // The three built-in aliases come first; service names follow and are skipped only
            // when an identical string is already listed.
            col.Items.Add("Pipe");
            col.Items.Add("Duct");
            col.Items.Add("Conduit");
            foreach (var n in _allServiceNames)
            {
                if (col.Items.Contains(n)) continue;
                col.Items.Add(n);
            }
            _rulesGrid.Columns.Add(col);

            // Shape Filter — optional shape qualifier. Lets the rule bind
            // to RECTANGULAR vs ROUND vs OVAL ducts independently.
            var shapeCol = new DataGridViewComboBoxColumn
            {
                HeaderText = "Shape Filter",
                Name = "SystemNameFilter",
                FillWeight = 12,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                ToolTipText = "Blank = apply to any shape. Otherwise the rule only matches ducts of the chosen cross-section."
            };
            // The blank entry means any shape and must be listed, because rows with no filter hold
            // "" and a combo cell cannot show a value missing from its items.
            shapeCol.Items.Add("");
            shapeCol.Items.Add("Round");
            shapeCol.Items.Add("Rectangular");
            shapeCol.Items.Add("Oval");
            _rulesGrid.Columns.Add(shapeCol);

            // Free-text numeric columns; CommitGridToRules reads them through Parse, so text that
            // is not a number is saved as 0.
            _rulesGrid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = "Min Size (\")", Name = "MinSizeInches", FillWeight = 8 });
            _rulesGrid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = "Max Size (\")", Name = "MaxSizeInches", FillWeight = 8 });
            _rulesGrid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = "Maximum Hanger Spacing (ft)", Name = "MaxSpanFeet", FillWeight = 15,
                  ToolTipText = "Largest allowed distance between adjacent hangers for this size range. Longer runs receive additional supports to keep every gap within this limit." });
            // Source combo — Palette / ITM / RFA / DirectShape
            var sourceCol = new DataGridViewComboBoxColumn
            {
                HeaderText  = "Source",
                Name        = "HangerSource",
                FillWeight  = 12,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                ToolTipText = "Choose the hanger pipeline for this rule:\n" +
                              "  • Palette — loaded MEP Fabrication palette button\n" +
                              "  • ITM — Fabrication ITM item\n" +
                              "  • RFA — Revit family-instance hanger\n" +
                              "  • DirectShape — ShapeForge-imported DS hanger"
            };
            sourceCol.Items.Add("Palette");
            sourceCol.Items.Add("ITM");
            sourceCol.Items.Add("RFA");
            sourceCol.Items.Add("DirectShape");
            _rulesGrid.Columns.Add(sourceCol);

            // Must run before the Hanger column is built, since that column's items are copied
            // from _paletteButtonNames.
            BuildHangerOptionLists();

            // Hanger combo column — options supplied dynamically per-row via EditingControlShowing
            var supportCol = new DataGridViewComboBoxColumn
            {
                HeaderText    = "Hanger",
                Name          = "FabSupportButtonName",
                FillWeight    = 28,
                DisplayStyle  = DataGridViewComboBoxDisplayStyle.DropDownButton,
                ToolTipText   = "Pick a hanger from the list — options are filtered by the Source column."
            };
            // Column-level items are blank plus palette buttons; RFA and DirectShape names are
            // added per cell, either when a row is loaded or when its editor opens.
            supportCol.Items.Add("");
            foreach (var n in _paletteButtonNames) supportCol.Items.Add(n);
            _rulesGrid.Columns.Add(supportCol);

            _rulesGrid.EditingControlShowing += RulesGrid_EditingControlShowing;
            // Suppresses the grid's default error dialog and exception for a cell value it cannot
            // show or parse; the failing edit is cancelled instead.
            _rulesGrid.DataError += (s, e) => { e.Cancel = true; e.ThrowException = false; };

            _btnAdd.Click += BtnAdd_Click;
            _btnRemove.Click += BtnRemove_Click;
            _btnReset.Click += BtnReset_Click;
            _btnOK.Click += BtnOK_Click;
            _btnSelect.Click += BtnSelect_Click;
            _btnCancel.Click += BtnCancel_Click;
            _btnSyncSF.Click += BtnSyncSF_Click;

            // Sets the OK button text and status line from the selection count given to the
            // constructor.
            UpdateSelectionUI();
            UITheme.AddHeader(this, "Hanger Settings", "Auto-place, rod limits and per-size SMACNA / MSS SP-69 rules", UITheme.Accent);
        }

        /// <summary>
        /// Rod lengths are stored in feet and shown in inches, so 0.5 ft shows as 6.0 and 8 ft as
        /// 96.0; assigning a NumericUpDown value outside its range (1–240 for rods, 0–24 for
        /// clearance) throws.
        /// </summary>
        private void LoadSettings()
        {
            _chkAutoPlace.Checked = Settings.AutoPlaceEnabled;
            _chkUseDirectShape.Checked = Settings.UseDirectShapeAutoPlace;
            _chkRfaHangers.Checked = Settings.AutoPlaceRfaEnabled;
            _chkShapeForgeSync.Checked = Settings.ShapeForgeHangerSyncEnabled;
            _nudMinRod.Value = (decimal)(Settings.MinRodLengthFeet * 12.0);
            _nudMaxRod.Value = (decimal)(Settings.MaxRodLengthFeet * 12.0);
            _nudClearance.Value = (decimal)Settings.ClearanceInches;
            _chkSkipJoints.Checked = Settings.SkipAlternateJoints;
            _chkUseFraming.Checked = Settings.UseStructuralFraming;
            _chkUseColumns.Checked = Settings.UseStructuralColumns;
            _chkUseFloors.Checked = Settings.UseFloors;
            _chkUseRoofs.Checked = Settings.UseRoofs;
            _chkIncludeLinks.Checked = Settings.IncludeLinkedStructure;
            _chkClashAware.Checked = Settings.ClashAwareRodPath;

            // The grid is rebuilt from this list, and it stays the list the Add, Remove and Reset
            // buttons change.
            _rules = new BindingList<HangerRule>(Settings.Rules);
            PopulateGrid();
            ResetGridScrollToTop();
            // Removing the handler before adding it keeps exactly one subscription even if
            // LoadSettings runs more than once.
            this.Shown -= HangerSettingsForm_ResetScrollOnShown;
            this.Shown += HangerSettingsForm_ResetScrollOnShown;
        }

        /// <summary>
        /// Applies the scroll reset again once the form is actually on screen.
        /// </summary>
        private void HangerSettingsForm_ResetScrollOnShown(object sender, EventArgs e)
        {
            ResetGridScrollToTop();
        }

        /// <summary>
        /// Clears the selection, scrolls to the first row and makes its first cell current; an
        /// empty grid returns early and any exception is ignored.
        /// </summary>
        private void ResetGridScrollToTop()
        {
            try
            {
                if (_rulesGrid == null || _rulesGrid.Rows.Count == 0) return;
                _rulesGrid.ClearSelection();
                _rulesGrid.FirstDisplayedScrollingRowIndex = 0;
                _rulesGrid.CurrentCell = _rulesGrid.Rows[0].Cells[0];
            }
            catch { }
        }

        private void PopulateGrid()
        {
            // Clearing and re-adding every row is also how Reset Defaults refreshes the grid.
            _rulesGrid.Rows.Clear();
            // Ensure every Category value in the current rules is in the
            // combo's item list — otherwise DGV throws "value does
            // not fall within the expected range" when the row tries to
            // display a category the combo doesn't know about. New custom
            // service names just get appended.
            var catCol = _rulesGrid.Columns[0] as DataGridViewComboBoxColumn;
            // Adds any saved category missing from the combo, for example a service no longer in
            // the model, so its row can still be shown.
            if (catCol != null)
            {
                foreach (var rule in _rules)
                {
                    string cat = rule.Category ?? "";
                    if (!string.IsNullOrEmpty(cat) && !catCol.Items.Contains(cat))
                        catCol.Items.Add(cat);
                }
            }
            foreach (var rule in _rules)
            {
                // A rule with no source is shown as Palette, so committing the grid writes
                // "Palette" back for it.
                string src = string.IsNullOrEmpty(rule.HangerSource) ? "Palette" : rule.HangerSource;
                int idx = _rulesGrid.Rows.Add(
                    rule.Category,
                    rule.SystemNameFilter ?? "",
                    rule.MinSizeInches,
                    rule.MaxSizeInches,
                    rule.MaxSpanFeet,
                    src,
                    rule.FabSupportButtonName ?? "");
                // The row's Tag holds the rule object the row was built from.
                _rulesGrid.Rows[idx].Tag = rule;

                // Pre-add unknown saved button name so ComboBox can display it
                if (!string.IsNullOrEmpty(rule.FabSupportButtonName))
                {
                    // Hanger cell, index 6; a saved name outside the palette list, such as an RFA
                    // family, is added to this one cell's items and then assigned again so the
                    // cell shows it.
                    var cell = _rulesGrid.Rows[idx].Cells[6] as DataGridViewComboBoxCell;
                    if (cell != null && !cell.Items.Contains(rule.FabSupportButtonName))
                    {
                        cell.Items.Add(rule.FabSupportButtonName);
                        cell.Value = rule.FabSupportButtonName;
                    }
                }
            }
            // Scroll back to the first row so when the dialog opens the
            // user sees the first rule (and the column header above it),
            // instead of being scrolled past it by the default behaviour
            // of bringing the last added/restored row into view.
            if (_rulesGrid.Rows.Count > 0)
            {
                try { _rulesGrid.FirstDisplayedScrollingRowIndex = 0; } catch { }
            }
        }

        /// <summary>
        /// Fires when a cell editor opens; only for the Hanger column does it rebuild the dropdown,
        /// using the current row's Source (cell 5) and Category (cell 0).
        /// </summary>
        private void RulesGrid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (_rulesGrid.CurrentCell == null) return;
            if (_rulesGrid.CurrentCell.ColumnIndex != 6) return;               // only Hanger column

            var cb = e.Control as ComboBox;
            if (cb == null) return;

            string source   = _rulesGrid.CurrentRow?.Cells[5].Value?.ToString() ?? "Palette";
            string category = _rulesGrid.CurrentRow?.Cells[0].Value?.ToString() ?? "";
            var options      = OptionsForSource(source, category);
            // The cell must also hold every offered option, or the chosen value cannot commit.
            var hangerCell   = _rulesGrid.CurrentCell as DataGridViewComboBoxCell;
            if (hangerCell != null)
                foreach (var n in options)
                    if (!hangerCell.Items.Contains(n)) hangerCell.Items.Add(n);

            // Preserve current cell value
            string cur = _rulesGrid.CurrentCell.Value?.ToString() ?? "";
            // The editor list becomes blank, then the options for this row, then the current value
            // if it is not among them, so the existing choice stays selected.
            cb.Items.Clear();
            cb.Items.Add("");
            foreach (var n in options) cb.Items.Add(n);
            if (!string.IsNullOrEmpty(cur) && !cb.Items.Contains(cur)) cb.Items.Add(cur);
            cb.SelectedItem = cur;
        }

        /// <summary>
        /// Returns the hanger names to offer: RFA gives family file names, DirectShape gives
        /// catalog display names, and every other source, ITM included, uses palette buttons
        /// narrowed by category.
        /// </summary>
        private IList<string> OptionsForSource(string source, string category)
        {
            if (string.Equals(source, "RFA",         StringComparison.OrdinalIgnoreCase))
                return _rfaFamilyNames;
            if (string.Equals(source, "DirectShape", StringComparison.OrdinalIgnoreCase))
                return _dsEntryNames;

            // Palette -> plain button names.
            // Generic categories (Pipe/Duct/Conduit) list every palette button;
            // for any other concrete service name the dropdown narrows to that
            // service's OWN buttons — otherwise a hanger rule (e.g. Boiler Drain)
            // could be saved against e.g. a pipe hook and would never fire on
            // its own service.
            bool isGeneric = string.IsNullOrEmpty(category)
                          || string.Equals(category, "Pipe",    StringComparison.OrdinalIgnoreCase)
                          || string.Equals(category, "Duct",    StringComparison.OrdinalIgnoreCase)
                          || string.Equals(category, "Conduit", StringComparison.OrdinalIgnoreCase);
            // For example, category "Duct" or an empty category returns every palette button.
            if (isGeneric) return _paletteButtonNames;

            var scoped = _supports
                .Where(s => string.Equals(s.ServiceName, category, StringComparison.OrdinalIgnoreCase))
                .SelectMany(s => s.ButtonNames)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A concrete service with matching supports, such as "Boiler Drain", gets only its own
            // buttons sorted ignoring case; a service with no match falls back to the full palette
            // list.
            return scoped.Count > 0 ? scoped : _paletteButtonNames;   // unknown service → fall back
        }

        /// <summary>
        /// Builds the three option lists: palette buttons from _supports, RFA files on disk, and
        /// DirectShape catalog entries. Each list is sorted ignoring case, and a failing step
        /// leaves its list empty.
        /// </summary>
        private void BuildHangerOptionLists()
        {
            // Palette button names — all unique button names from _supports service data
            var buttons = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Empty button names are dropped; names differing only in case collapse into one.
            foreach (var svc in _supports)
                foreach (var b in svc.ButtonNames)
                    if (!string.IsNullOrEmpty(b)) buttons.Add(b);
            _paletteButtonNames = buttons.ToList();

            // RFA family names — scan Families/Hangers/ directory
            var rfa = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Looks in a Families/Hangers folder next to this assembly and keeps each .rfa
                // file name without its extension; a missing folder yields an empty list.
                string supportDir = Path.Combine(
                    Path.GetDirectoryName(typeof(HangerSettingsForm).Assembly.Location) ?? "",
                    "Families", "Hangers");
                if (Directory.Exists(supportDir))
                    foreach (var f in Directory.GetFiles(supportDir, "*.rfa"))
                        rfa.Add(Path.GetFileNameWithoutExtension(f));
            }
            catch { }
            _rfaFamilyNames = rfa.ToList();

            // DirectShape entries — from catalog.json
            var ds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Reads the catalog's top-level "Entries" array and keeps each non-empty
                // DisplayName; a missing file or unreadable JSON leaves the list empty.
                string userBase = Path.Combine(App.UserDataDir, "HangerCatalog", "catalog.json");
                if (File.Exists(userBase))
                {
                    var root = JObject.Parse(File.ReadAllText(userBase));
                    var entries = root["Entries"] as JArray;
                    if (entries != null)
                        foreach (var e in entries)
                        {
                            string dn = (string)e["DisplayName"];
                            if (!string.IsNullOrEmpty(dn)) ds.Add(dn);
                        }
                }
            }
            catch { }
            _dsEntryNames = ds.ToList();
        }

        /// <summary>
        /// A new rule starts as Pipe, 8 ft span and DirectShape source; the row shows a 0–100 in
        /// band, and since commit rebuilds every rule from the cells, those cell values are what
        /// gets saved.
        /// </summary>
        private void BtnAdd_Click(object sender, EventArgs e)
        {
            var newRule = new HangerRule { Category = "Pipe", MaxSpanFeet = 8, HangerSource = "DirectShape" };
            _rules.Add(newRule);
            int idx = _rulesGrid.Rows.Add("Pipe", "", 0, 100, 8.0, "DirectShape", "");
            _rulesGrid.Rows[idx].Tag = newRule;
            _rulesGrid.ClearSelection();
            _rulesGrid.Rows[idx].Selected = true;
        }

        /// <summary>
        /// Works on the current row's index, which is valid in _rules because rows and rules are
        /// added in the same order; the bounds check stops a mismatch from removing the wrong rule.
        /// </summary>
        private void BtnRemove_Click(object sender, EventArgs e)
        {
            if (_rulesGrid.CurrentRow == null) return;
            int i = _rulesGrid.CurrentRow.Index;
            if (i < 0 || i >= _rules.Count) return;
            _rules.RemoveAt(i);
            _rulesGrid.Rows.RemoveAt(i);
        }

        /// <summary>
        /// Replaces only the rules with those of a freshly constructed HangerSettings; the
        /// checkboxes and rod inputs keep their current values.
        /// </summary>
        private void BtnReset_Click(object sender, EventArgs e)
        {
            _rules.Clear();
            var fresh = new HangerSettings().Rules;
            foreach (var r in fresh) _rules.Add(r);
            PopulateGrid();
        }

        /// <summary>
        /// Commits first so Settings holds the edits before the caller sees DialogResult.OK.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            CommitSettingsFromUI();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Retry marks the Select MEP intent; settings are committed exactly as for OK.
        /// </summary>
        private void BtnSelect_Click(object sender, EventArgs e)
        {
            CommitSettingsFromUI();
            DialogResult = DialogResult.Retry;     // "Select MEP…" intent
            Close();
        }

        /// <summary>
        /// Nothing is committed, so the control and grid values are not written back to Settings.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Unlike OK, this closes without CommitSettingsFromUI, so the flag is the only thing set;
        /// the caller tells it apart from a save through SyncShapeForgeOnClose.
        /// </summary>
        private void BtnSyncSF_Click(object sender, EventArgs e)
        {
            // Sync SF — close with the public Sync flag set so the caller can
            // import SF hanger ports inside a fresh Revit API context.
            SyncShapeForgeOnClose = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        // ── Shared commit: commit grid edits + read control values into Settings ──
        private void CommitSettingsFromUI()
        {
            // The grid is committed first, so any open cell edit is included when _rules is copied
            // into Settings at the end.
            CommitGridToRules();
            Settings.AutoPlaceEnabled = _chkAutoPlace.Checked;
            Settings.UseDirectShapeAutoPlace = _chkUseDirectShape.Checked;
            Settings.AutoPlaceRfaEnabled = _chkRfaHangers.Checked;
            Settings.ShapeForgeHangerSyncEnabled = _chkShapeForgeSync.Checked;
            // Converts inches back to feet, for example 96 in / 12 = 8 ft.
            Settings.MinRodLengthFeet  = (double)_nudMinRod.Value / 12.0;
            Settings.MaxRodLengthFeet  = (double)_nudMaxRod.Value / 12.0;
            Settings.ClearanceInches   = (double)_nudClearance.Value;
            Settings.SkipAlternateJoints = _chkSkipJoints.Checked;
            Settings.UseStructuralFraming = _chkUseFraming.Checked;
            Settings.UseStructuralColumns = _chkUseColumns.Checked;
            Settings.UseFloors            = _chkUseFloors.Checked;
            Settings.UseRoofs             = _chkUseRoofs.Checked;
            Settings.IncludeLinkedStructure = _chkIncludeLinks.Checked;
            Settings.ClashAwareRodPath    = _chkClashAware.Checked;
            // Settings receives a new list copied from _rules.
            Settings.Rules = _rules.ToList();
        }

        /// <summary>
        /// Updates the number of selected elements so the UI flips into
        /// place-on-selection mode.
        /// </summary>
        public void SetSelectionCount(int count)
        {
            // Can be called while the dialog is open; negative counts become 0 and the button and
            // status text update at once.
            _selectionCount = Math.Max(0, count);
            UpdateSelectionUI();
        }

        private void UpdateSelectionUI()
        {
            // Guards against being called before the controls exist.
            if (_btnOK == null || _lblStatus == null) return;
            if (_selectionCount > 0)
            {
                _btnOK.Text = $"Place on {_selectionCount} selected";
                _lblStatus.Text = $"{_selectionCount} MEP element(s) selected — Save will place hangers on them.";
                _lblStatus.ForeColor = UITheme.Accent;
            }
            else
            {
                _btnOK.Text = "Save Settings";
                // With no selection the status line warns when no fabrication supports were loaded
                // and otherwise explains that Save only stores settings.
                _lblStatus.Text = _supports.Count == 0
                    ? "No fabrication profile loaded — rule supports unavailable."
                    : "No selection — Save stores settings only. Use ▶ Select MEP… to place on chosen elements.";
                _lblStatus.ForeColor = _supports.Count == 0 ? UITheme.Warning : UITheme.TextMuted;
            }
        }

        /// <summary>
        /// Rebuilds _rules from the grid cells and carries Name, service and supports over from the
        /// previous rules. A row pairs with an old rule in the same band (same category and shape
        /// filter ignoring case, min and max within 1e-6), preferring one with the same button;
        /// each paired rule leaves the pool, so two identical bands pair one-to-one. A row that
        /// throws while being built is dropped.
        /// </summary>
        private void CommitGridToRules()
        {
            // Pushes any cell still being edited into its value before the rows are read.
            _rulesGrid.EndEdit();
            var existing = new List<HangerRule>(_rules);
            _rules.Clear();
            foreach (DataGridViewRow row in _rulesGrid.Rows)
            {
                // Skips the grid's placeholder new row if one exists.
                if (row.IsNewRow) continue;
                try
                {
                    // Empty cells fall back to Pipe, Palette and a blank button, and sizes that
                    // are not numbers become 0 via Parse.
                    var rule = new HangerRule
                    {
                        Category           = row.Cells[0].Value?.ToString() ?? "Pipe",
                        SystemNameFilter   = (row.Cells[1].Value?.ToString() ?? "").Trim(),
                        MinSizeInches      = Parse(row.Cells[2].Value),
                        MaxSizeInches      = Parse(row.Cells[3].Value),
                        MaxSpanFeet        = Parse(row.Cells[4].Value),
                        HangerSource       = row.Cells[5].Value?.ToString() ?? "Palette",
                        FabSupportButtonName = row.Cells[6].Value?.ToString() ?? "",
                        FabSupportServiceName = ""
                    };

                    System.Func<HangerRule, bool> sameBand = p =>
                        p != null
                        && string.Equals(p.Category, rule.Category, System.StringComparison.OrdinalIgnoreCase)
                        && string.Equals(p.SystemNameFilter ?? "", rule.SystemNameFilter ?? "", System.StringComparison.OrdinalIgnoreCase)
                        && System.Math.Abs(p.MinSizeInches - rule.MinSizeInches) < 1e-6
                        && System.Math.Abs(p.MaxSizeInches - rule.MaxSizeInches) < 1e-6;
                    // First looks for the same band and the same button, then for the same band
                    // with any button.
                    var match = existing.FirstOrDefault(p => sameBand(p) && string.Equals(p.FabSupportButtonName ?? "", rule.FabSupportButtonName ?? "", System.StringComparison.OrdinalIgnoreCase))
                                ?? existing.FirstOrDefault(sameBand);
                    if (match != null)
                    {
                        existing.Remove(match);
                        rule.Name = match.Name;
                        // Supports and service name are carried over only when the row has a
                        // button; a rule with a blank button keeps only the old Name.
                        if (!string.IsNullOrWhiteSpace(rule.FabSupportButtonName))
                        {
                            // If the user picked a different button than the saved one,
                            // point every saved support at the new button so stale
                            // pairs don't fire unintended twins on insert.
                            bool btnChanged = !string.Equals(match.FabSupportButtonName ?? "", rule.FabSupportButtonName, System.StringComparison.OrdinalIgnoreCase);
                            // Starts from the matched rule's service name; it is replaced by the
                            // first support's service whenever supports are copied.
                            rule.FabSupportServiceName = match.FabSupportServiceName ?? "";
                            if (match.Supports != null && match.Supports.Count > 0)
                            {
                                // Copies each non-null support; for example, saved supports (S1,
                                // A) and (S2, A) with the user now choosing B become (S1, B) and
                                // (S2, B), while an unchanged button keeps each support's own
                                // button name.
                                rule.Supports = match.Supports
                                    .Where(s => s != null)
                                    .Select(s => new FabSupport
                                    {
                                        ServiceName = s.ServiceName ?? "",
                                        ButtonName  = btnChanged ? (rule.FabSupportButtonName ?? "") : (s.ButtonName ?? "")
                                    })
                                    .ToList();
                                rule.FabSupportServiceName = rule.Supports[0].ServiceName ?? "";
                            }
                        }
                    }

                    _rules.Add(rule);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the number in a cell value, or 0 when the value is null or cannot be parsed;
        /// "12.5" gives 12.5 and "abc" gives 0.
        /// </summary>
        private static double Parse(object v)
        {
            if (v == null) return 0;
            return double.TryParse(v.ToString(), out double d) ? d : 0;
        }

        private void pnlHost_Paint(object sender, PaintEventArgs e) { }

        /// <summary>
        /// Disposes the component container when it was created, then lets the base form release
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out every control. The form's controls are added grid first, and
        /// WinForms docks the last-added control first, so the side borders, bottom bar, top bar,
        /// slate strip, rod panel and host panel claim their edges before the grid fills the
        /// remaining space. The DirectShape auto-place checkbox is hidden yet still loaded and
        /// saved with the other settings.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            pnlLeftBorder = new Panel();
            pnlRightBorder = new Panel();
            pnlTop = new Panel();
            pnlTopRight = new Panel();
            pnlTopSlate = new Panel();
            _chkAutoPlace = new CheckBox();
            _chkRfaHangers = new CheckBox();
            _chkShapeForgeSync = new CheckBox();
            _chkUseDirectShape = new CheckBox();
            _btnSyncSF = new Button();
            pnlRod = new Panel();
            pnlRodDivider = new Panel();
            _lblMinRod = new Label();
            _nudMinRod = new NumericUpDown();
            _lblMaxRod = new Label();
            _nudMaxRod = new NumericUpDown();
            _lblClearance = new Label();
            _nudClearance = new NumericUpDown();
            _chkSkipJoints = new CheckBox();
            pnlHost = new Panel();
            pnlHostDivider = new Panel();
            _lblAttachTo = new Label();
            _chkUseFraming = new CheckBox();
            _chkUseColumns = new CheckBox();
            _chkUseFloors = new CheckBox();
            _chkUseRoofs = new CheckBox();
            _chkIncludeLinks = new CheckBox();
            _chkClashAware = new CheckBox();
            _rulesGrid = new DataGridView();
            pnlBottom = new Panel();
            pnlBottomDivider = new Panel();
            _btnAdd = new Button();
            _btnRemove = new Button();
            _btnReset = new Button();
            _lblStatus = new Label();
            _btnCancel = new Button();
            _btnSelect = new Button();
            _btnOK = new Button();
            pnlBottomLeft = new Panel();
            pnlBottomRight = new Panel();
            pnlBottomRightFlow = new FlowLayoutPanel();
            ((ISupportInitialize)_nudMinRod).BeginInit();
            ((ISupportInitialize)_nudMaxRod).BeginInit();
            ((ISupportInitialize)_nudClearance).BeginInit();
            ((ISupportInitialize)_rulesGrid).BeginInit();
            pnlTop.SuspendLayout();
            pnlRod.SuspendLayout();
            pnlHost.SuspendLayout();
            pnlBottom.SuspendLayout();
            SuspendLayout();

            // pnlTop
            pnlTop.BackColor = Color.FromArgb(240, 242, 246);
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Height = 46;
            pnlTop.Padding = new Padding(12, 0, 12, 0);
            pnlTopRight.Dock = DockStyle.Right;
            pnlTopRight.Width = 125;
            pnlTopRight.BackColor = Color.FromArgb(240, 242, 246);
            pnlTopRight.Padding = new Padding(0, 9, 10, 9);
            pnlTopRight.Controls.Add(_btnSyncSF);
            pnlTop.Controls.Add(_chkAutoPlace);
            pnlTop.Controls.Add(_chkRfaHangers);
            pnlTop.Controls.Add(_chkShapeForgeSync);
            pnlTop.Controls.Add(_chkUseDirectShape);
            pnlTop.Controls.Add(pnlTopRight);

            _chkAutoPlace.AutoSize = true;
            _chkAutoPlace.BackColor = Color.Transparent;
            _chkAutoPlace.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _chkAutoPlace.ForeColor = Color.FromArgb(36, 40, 47);
            _chkAutoPlace.Location = new Point(14, 14);
            _chkAutoPlace.Text = "  Auto-Place";
            _chkAutoPlace.UseVisualStyleBackColor = false;

            _chkRfaHangers.AutoSize = true;
            _chkRfaHangers.BackColor = Color.Transparent;
            _chkRfaHangers.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _chkRfaHangers.ForeColor = Color.FromArgb(36, 40, 47);
            _chkRfaHangers.Location = new Point(130, 14);
            _chkRfaHangers.Text = "  RFA Hangers";
            _chkRfaHangers.UseVisualStyleBackColor = false;

            _chkShapeForgeSync.AutoSize = true;
            _chkShapeForgeSync.BackColor = Color.Transparent;
            _chkShapeForgeSync.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _chkShapeForgeSync.ForeColor = Color.FromArgb(36, 40, 47);
            _chkShapeForgeSync.Location = new Point(247, 14);
            _chkShapeForgeSync.Text = "  DirectShape Hangers";
            _chkShapeForgeSync.UseVisualStyleBackColor = false;

            _chkUseDirectShape.Visible = false;
            _chkUseDirectShape.Location = new Point(0, 0);
            _chkUseDirectShape.Size = new Size(10, 10);

            _btnSyncSF.Dock = DockStyle.Fill;
            _btnSyncSF.BackColor = Color.FromArgb(25, 118, 210);
            _btnSyncSF.Cursor = Cursors.Hand;
            _btnSyncSF.FlatStyle = FlatStyle.Flat;
            _btnSyncSF.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _btnSyncSF.ForeColor = Color.White;
            _btnSyncSF.Text = "Sync SF";
            _btnSyncSF.UseVisualStyleBackColor = false;
            _btnSyncSF.FlatAppearance.BorderSize = 0;

            // pnlTopSlate
            pnlTopSlate.BackColor = Color.FromArgb(58, 73, 90);
            pnlTopSlate.Dock = DockStyle.Top;
            pnlTopSlate.Height = 8;

            // pnlRod
            pnlRod.BackColor = Color.FromArgb(250, 250, 250);
            pnlRod.Dock = DockStyle.Top;
            pnlRod.Height = 40;
            pnlRod.Padding = new Padding(12, 6, 12, 0);
            pnlRod.Controls.Add(_lblMinRod);
            pnlRod.Controls.Add(_nudMinRod);
            pnlRod.Controls.Add(_lblMaxRod);
            pnlRod.Controls.Add(_nudMaxRod);
            pnlRod.Controls.Add(_lblClearance);
            pnlRod.Controls.Add(_nudClearance);
            pnlRod.Controls.Add(_chkSkipJoints);
            pnlRod.Controls.Add(pnlRodDivider);

            pnlRodDivider.BackColor = Color.FromArgb(220, 224, 231);
            pnlRodDivider.Dock = DockStyle.Bottom;
            pnlRodDivider.Height = 1;

            _lblMinRod.BackColor = Color.Transparent;
            _lblMinRod.Font = new Font("Segoe UI", 9f);
            _lblMinRod.ForeColor = Color.FromArgb(36, 40, 47);
            _lblMinRod.Location = new Point(10, 10);
            _lblMinRod.Size = new Size(80, 20);
            _lblMinRod.Text = "Min Rod (in):";
            _lblMinRod.TextAlign = ContentAlignment.MiddleLeft;

            _nudMinRod.BorderStyle = BorderStyle.FixedSingle;
            _nudMinRod.DecimalPlaces = 1;
            _nudMinRod.Font = new Font("Segoe UI", 9f);
            _nudMinRod.Location = new Point(94, 8);
            _nudMinRod.Minimum = 1m;
            _nudMinRod.Maximum = 240m;
            _nudMinRod.Size = new Size(60, 22);
            _nudMinRod.Value = 6m;

            _lblMaxRod.BackColor = Color.Transparent;
            _lblMaxRod.Font = new Font("Segoe UI", 9f);
            _lblMaxRod.ForeColor = Color.FromArgb(36, 40, 47);
            _lblMaxRod.Location = new Point(170, 10);
            _lblMaxRod.Size = new Size(84, 20);
            _lblMaxRod.Text = "Max Rod (in):";
            _lblMaxRod.TextAlign = ContentAlignment.MiddleLeft;

            _nudMaxRod.BorderStyle = BorderStyle.FixedSingle;
            _nudMaxRod.DecimalPlaces = 1;
            _nudMaxRod.Font = new Font("Segoe UI", 9f);
            _nudMaxRod.Location = new Point(258, 8);
            _nudMaxRod.Minimum = 1m;
            _nudMaxRod.Maximum = 240m;
            _nudMaxRod.Size = new Size(60, 22);
            _nudMaxRod.Value = 96m;

            _lblClearance.BackColor = Color.Transparent;
            _lblClearance.Font = new Font("Segoe UI", 9f);
            _lblClearance.ForeColor = Color.FromArgb(36, 40, 47);
            _lblClearance.Location = new Point(334, 10);
            _lblClearance.Size = new Size(96, 20);
            _lblClearance.Text = "Clearance (in):";
            _lblClearance.TextAlign = ContentAlignment.MiddleLeft;

            _nudClearance.BorderStyle = BorderStyle.FixedSingle;
            _nudClearance.DecimalPlaces = 1;
            _nudClearance.Font = new Font("Segoe UI", 9f);
            _nudClearance.Location = new Point(434, 8);
            _nudClearance.Minimum = 0m;
            _nudClearance.Maximum = 24m;
            _nudClearance.Size = new Size(60, 22);
            _nudClearance.Value = 2m;

            _chkSkipJoints.AutoSize = true;
            _chkSkipJoints.BackColor = Color.Transparent;
            _chkSkipJoints.Font = new Font("Segoe UI", 9f);
            _chkSkipJoints.ForeColor = Color.FromArgb(36, 40, 47);
            _chkSkipJoints.Location = new Point(520, 11);
            _chkSkipJoints.Text = "Skip every other joint";
            _chkSkipJoints.UseVisualStyleBackColor = false;

            // pnlHost
            pnlHost.BackColor = Color.FromArgb(250, 250, 250);
            pnlHost.Dock = DockStyle.Top;
            pnlHost.Height = 72;
            pnlHost.Padding = new Padding(12, 4, 12, 30);
            pnlHost.Controls.Add(_lblAttachTo);
            pnlHost.Controls.Add(_chkUseFraming);
            pnlHost.Controls.Add(_chkUseColumns);
            pnlHost.Controls.Add(_chkUseFloors);
            pnlHost.Controls.Add(_chkUseRoofs);
            pnlHost.Controls.Add(_chkIncludeLinks);
            pnlHost.Controls.Add(_chkClashAware);
            pnlHost.Controls.Add(pnlHostDivider);

            pnlHostDivider.BackColor = Color.FromArgb(220, 224, 231);
            pnlHostDivider.Dock = DockStyle.Bottom;
            pnlHostDivider.Height = 1;

            _lblAttachTo.AutoSize = true;
            _lblAttachTo.BackColor = Color.Transparent;
            _lblAttachTo.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _lblAttachTo.ForeColor = Color.FromArgb(36, 40, 47);
            _lblAttachTo.Location = new Point(8, 12);
            _lblAttachTo.Text = "Attach to:";

            _chkUseFraming.AutoSize = true;
            _chkUseFraming.BackColor = Color.Transparent;
            _chkUseFraming.Font = new Font("Segoe UI", 9f);
            _chkUseFraming.ForeColor = Color.FromArgb(36, 40, 47);
            _chkUseFraming.Location = new Point(84, 10);
            _chkUseFraming.Text = "Framing";
            _chkUseFraming.UseVisualStyleBackColor = false;

            _chkUseColumns.AutoSize = true;
            _chkUseColumns.BackColor = Color.Transparent;
            _chkUseColumns.Font = new Font("Segoe UI", 9f);
            _chkUseColumns.ForeColor = Color.FromArgb(36, 40, 47);
            _chkUseColumns.Location = new Point(170, 10);
            _chkUseColumns.Text = "Columns";
            _chkUseColumns.UseVisualStyleBackColor = false;

            _chkUseFloors.AutoSize = true;
            _chkUseFloors.BackColor = Color.Transparent;
            _chkUseFloors.Font = new Font("Segoe UI", 9f);
            _chkUseFloors.ForeColor = Color.FromArgb(36, 40, 47);
            _chkUseFloors.Location = new Point(265, 10);
            _chkUseFloors.Text = "Floors";
            _chkUseFloors.UseVisualStyleBackColor = false;

            _chkUseRoofs.AutoSize = true;
            _chkUseRoofs.BackColor = Color.Transparent;
            _chkUseRoofs.Font = new Font("Segoe UI", 9f);
            _chkUseRoofs.ForeColor = Color.FromArgb(36, 40, 47);
            _chkUseRoofs.Location = new Point(345, 10);
            _chkUseRoofs.Text = "Roofs";
            _chkUseRoofs.UseVisualStyleBackColor = false;

            _chkIncludeLinks.AutoSize = true;
            _chkIncludeLinks.BackColor = Color.Transparent;
            _chkIncludeLinks.Font = new Font("Segoe UI", 9f);
            _chkIncludeLinks.ForeColor = Color.FromArgb(36, 40, 47);
            _chkIncludeLinks.Location = new Point(420, 10);
            _chkIncludeLinks.Text = "Include linked models";
            _chkIncludeLinks.UseVisualStyleBackColor = false;

            _chkClashAware.AutoSize = true;
            _chkClashAware.BackColor = Color.Transparent;
            _chkClashAware.Font = new Font("Segoe UI", 9f);
            _chkClashAware.ForeColor = Color.FromArgb(36, 40, 47);
            _chkClashAware.Location = new Point(560, 10);
            _chkClashAware.Text = "Clash-aware (skip if rod path is blocked)";
            _chkClashAware.UseVisualStyleBackColor = false;

            // _rulesGrid
            _rulesGrid.AllowUserToAddRows = false;
            _rulesGrid.AllowUserToDeleteRows = false;
            _rulesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _rulesGrid.BorderStyle = BorderStyle.None;
            _rulesGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            _rulesGrid.ColumnHeadersHeight = 34;
            _rulesGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _rulesGrid.ColumnHeadersVisible = true;
            _rulesGrid.Dock = DockStyle.Fill;
            _rulesGrid.EnableHeadersVisualStyles = false;
            _rulesGrid.RowHeadersVisible = false;
            _rulesGrid.RowTemplate.Height = 28;
            _rulesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            // pnlBottom
            pnlBottom.BackColor = Color.FromArgb(240, 242, 246);
            pnlBottom.Dock = DockStyle.Bottom;
            pnlBottom.Height = 50;

            pnlBottomLeft.Dock = DockStyle.Left;
            pnlBottomLeft.Width = 335;
            pnlBottomLeft.BackColor = Color.FromArgb(240, 242, 246);
            pnlBottomLeft.Controls.Add(_btnAdd);
            pnlBottomLeft.Controls.Add(_btnRemove);
            pnlBottomLeft.Controls.Add(_btnReset);

            pnlBottomRight.Dock = DockStyle.Right;
            pnlBottomRight.Width = 375;
            pnlBottomRight.BackColor = Color.FromArgb(240, 242, 246);
            pnlBottomRight.Controls.Add(pnlBottomRightFlow);

            pnlBottomRightFlow.Dock = DockStyle.Fill;
            pnlBottomRightFlow.FlowDirection = FlowDirection.RightToLeft;
            pnlBottomRightFlow.WrapContents = false;
            pnlBottomRightFlow.Padding = new Padding(0, 8, 10, 0);
            pnlBottomRightFlow.BackColor = Color.FromArgb(240, 242, 246);
            pnlBottomRightFlow.Controls.Add(_btnOK);
            pnlBottomRightFlow.Controls.Add(_btnSelect);
            pnlBottomRightFlow.Controls.Add(_btnCancel);

            pnlBottom.Controls.Add(_lblStatus);
            pnlBottom.Controls.Add(pnlBottomLeft);
            pnlBottom.Controls.Add(pnlBottomRight);
            pnlBottom.Controls.Add(pnlBottomDivider);

            pnlBottomDivider.BackColor = Color.FromArgb(220, 224, 231);
            pnlBottomDivider.Dock = DockStyle.Top;
            pnlBottomDivider.Height = 1;

            _btnAdd.BackColor = Color.FromArgb(76, 175, 80);
            _btnAdd.Cursor = Cursors.Hand;
            _btnAdd.FlatStyle = FlatStyle.Flat;
            _btnAdd.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _btnAdd.ForeColor = Color.White;
            _btnAdd.Location = new Point(10, 8);
            _btnAdd.Size = new Size(95, 32);
            _btnAdd.Text = "+ Add Rule";
            _btnAdd.UseVisualStyleBackColor = false;
            _btnAdd.FlatAppearance.BorderSize = 0;

            _btnRemove.BackColor = Color.FromArgb(239, 83, 80);
            _btnRemove.Cursor = Cursors.Hand;
            _btnRemove.FlatStyle = FlatStyle.Flat;
            _btnRemove.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _btnRemove.ForeColor = Color.White;
            _btnRemove.Location = new Point(113, 8);
            _btnRemove.Size = new Size(90, 32);
            _btnRemove.Text = "− Remove";
            _btnRemove.UseVisualStyleBackColor = false;
            _btnRemove.FlatAppearance.BorderSize = 0;

            _btnReset.BackColor = Color.FromArgb(240, 242, 246);
            _btnReset.Cursor = Cursors.Hand;
            _btnReset.FlatStyle = FlatStyle.Flat;
            _btnReset.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _btnReset.ForeColor = Color.FromArgb(36, 40, 47);
            _btnReset.Location = new Point(211, 8);
            _btnReset.Size = new Size(115, 32);
            _btnReset.Text = "Reset Defaults";
            _btnReset.UseVisualStyleBackColor = false;
            _btnReset.FlatAppearance.BorderSize = 0;

            _lblStatus.Dock = DockStyle.Fill;
            _lblStatus.AutoEllipsis = true;
            _lblStatus.BackColor = Color.Transparent;
            _lblStatus.Font = new Font("Segoe UI", 8.25f);
            _lblStatus.ForeColor = Color.FromArgb(120, 126, 135);
            _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            _lblStatus.Padding = new Padding(10, 0, 10, 0);

            _btnCancel.BackColor = Color.FromArgb(240, 242, 246);
            _btnCancel.Cursor = Cursors.Hand;
            _btnCancel.FlatStyle = FlatStyle.Flat;
            _btnCancel.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _btnCancel.ForeColor = Color.FromArgb(36, 40, 47);
            _btnCancel.Margin = new Padding(3, 0, 3, 0);
            _btnCancel.Size = new Size(95, 32);
            _btnCancel.Text = "Cancel";
            _btnCancel.UseVisualStyleBackColor = false;
            _btnCancel.FlatAppearance.BorderSize = 0;

            _btnSelect.BackColor = Color.FromArgb(240, 242, 246);
            _btnSelect.Cursor = Cursors.Hand;
            _btnSelect.FlatStyle = FlatStyle.Flat;
            _btnSelect.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _btnSelect.ForeColor = Color.FromArgb(36, 40, 47);
            _btnSelect.Margin = new Padding(3, 0, 3, 0);
            _btnSelect.Size = new Size(135, 32);
            _btnSelect.Text = "▶ Select MEP…";
            _btnSelect.UseVisualStyleBackColor = false;
            _btnSelect.FlatAppearance.BorderSize = 0;

            _btnOK.BackColor = Color.FromArgb(25, 118, 210);
            _btnOK.Cursor = Cursors.Hand;
            _btnOK.FlatStyle = FlatStyle.Flat;
            _btnOK.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _btnOK.ForeColor = Color.White;
            _btnOK.Margin = new Padding(3, 0, 3, 0);
            _btnOK.Size = new Size(125, 32);
            _btnOK.Text = "Save Settings";
            _btnOK.UseVisualStyleBackColor = false;
            _btnOK.FlatAppearance.BorderSize = 0;

            // HangerSettingsForm
            AcceptButton = _btnOK;
            BackColor = Color.White;
            CancelButton = _btnCancel;
            ClientSize = new Size(860, 580);
            Font = new Font("Segoe UI", 9f);
            ForeColor = Color.FromArgb(36, 40, 47);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(780, 520);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Hanger Settings";

            pnlLeftBorder.BackColor = Color.FromArgb(220, 224, 231);
            pnlLeftBorder.Dock = DockStyle.Left;
            pnlLeftBorder.Width = 1;
            pnlRightBorder.BackColor = Color.FromArgb(220, 224, 231);
            pnlRightBorder.Dock = DockStyle.Right;
            pnlRightBorder.Width = 1;

            Controls.Add(_rulesGrid);
            Controls.Add(pnlHost);
            Controls.Add(pnlRod);
            Controls.Add(pnlTopSlate);
            Controls.Add(pnlTop);
            Controls.Add(pnlBottom);
            Controls.Add(pnlLeftBorder);
            Controls.Add(pnlRightBorder);

            ((ISupportInitialize)_nudMinRod).EndInit();
            ((ISupportInitialize)_nudMaxRod).EndInit();
            ((ISupportInitialize)_nudClearance).EndInit();
            ((ISupportInitialize)_rulesGrid).EndInit();
            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            pnlRod.ResumeLayout(false);
            pnlRod.PerformLayout();
            pnlHost.ResumeLayout(false);
            pnlHost.PerformLayout();
            pnlBottom.ResumeLayout(false);
            pnlBottom.PerformLayout();
            ResumeLayout(false);
        }
    }
}
