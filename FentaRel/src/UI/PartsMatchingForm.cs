/*
 * Groups detected adjacency candidates into one grid row per combination of original part,
 * normalized system, pattern, half-degree angle and size, and lets the user pick a fabrication
 * service and replacement button for each row. Each row's Tag holds a CandidateGroup of indices
 * into the candidate list, and every event handler reaches the candidates through it. The
 * per-group service and button choices turn into a shared ReplacementRule on each member's
 * ChosenRule. Selecting a row fills the detail panel, draws or fetches a schematic, and isolates
 * the group's elements in a dedicated 3D preview view. Apply Selected then places one
 * FabricationPart per candidate of the checked rows inside a single Revit transaction, moves it to
 * the source's origin and, unless Keep Originals is ticked, deletes the source when the placement
 * checks out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Logging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using UITheme = FentaRel.Helpers.UITheme;
using View = Autodesk.Revit.DB.View;

namespace FentaRel.UI
{
    /// <summary>
    /// Parts Matching – groups detected connections by pattern and lets the user
    /// assign replacement fabrication parts. One DataGridView row per unique
    /// pattern+system+size group, with schematic preview and apply-to-similar features.
    /// </summary>
    public class PartsMatchingForm : Form
    {
        /// <summary>
        /// Every transaction this form opens (preview view setup, isolation, link toggling and the
        /// final apply) is started on this document.
        /// </summary>
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Groups store positions in this list, and rows reach their candidates through those
        /// positions, so the list's order and length must not change while the form is open.
        /// </summary>
        private readonly IList<AdjacencyCandidate> _candidates;
        /// <summary>
        /// Supplies the available services, each service's item names keyed by button key, and the
        /// FabricationServiceButton objects that the rules carry.
        /// </summary>
        private readonly FabricationMapperService _fabricMapper;
        /// <summary>
        /// Sorted by name, ignoring case. The grid shows only names, and handlers map a name back
        /// to its Id with the first match, so two services with the same name resolve to the first
        /// one in this order.
        /// </summary>
        private List<(int Id, string Name)> _orderedServices;
        /// <summary>
        /// The button last passed to UpdateSchematic. An edit to the Pattern cell reuses it, so the
        /// real fitting image stays on screen when one exists.
        /// </summary>
        private FabricationServiceButton _currentButton;

        // ── Grid ──────────────────────────────────────────────────────────────
        private DataGridView _grid;
        /// <summary>
        /// Sits to the right of the grid. RepositionLayout gives it the same top and height as the
        /// grid.
        /// </summary>
        private Panel _detailPanel;
        /// <summary>
        /// Displays either the button's own image or a bitmap drawn from the current pattern text.
        /// </summary>
        private PictureBox _schematic;
        /// <summary>
        /// Value labels in the detail panel, filled from the group's representative candidate on
        /// each selection change.
        /// </summary>
        private Label _lblDPattern, _lblDFamily, _lblDType, _lblDSystem;
        private Label _lblDSize, _lblDAngle, _lblDReplace, _lblDStatus;
        /// <summary>
        /// Re-runs the isolation of the selected group in the preview view.
        /// </summary>
        private Button _btnZoom;
        /// <summary>
        /// Checked when the representative candidate's Decision is Apply. It is set from code on
        /// each selection change.
        /// </summary>
        private CheckBox _chkConfirmed;

        // ── Filter bar ─────────────────────────────────────────────────────────
        private Panel _filterBar;
        /// <summary>
        /// Both combos start with an "All ..." entry at index 0, which ApplyFilter treats as "no
        /// filter".
        /// </summary>
        private ComboBox _cmbSysFilter, _cmbPatternFilter;
        private TextBox _txtSearch;
        /// <summary>
        /// Shows group and instance totals, plus the visible counts while a filter hides rows.
        /// </summary>
        private Label _lblStats;
        /// <summary>
        /// Used both when the bar is built and in RepositionLayout, which places the grid below the
        /// bar.
        /// </summary>
        private const int FILTER_BAR_H = 46;

        // ── Bottom ─────────────────────────────────────────────────────────────
        private Panel _bot;
        /// <summary>
        /// Check All and Uncheck All act on every row, including rows hidden by the filter.
        /// </summary>
        private Button _btnCheckAll, _btnUncheckAll, _btnApplyToSimilar, _btnApplySelected, _btnCancel;
        /// <summary>
        /// Checked by default, so deleting originals requires the user to untick it.
        /// </summary>
        private CheckBox _chkKeepOriginals;

        // ── Grid columns ───────────────────────────────────────────────────────
        private const int ColApply = 0, ColOriginal = 1, ColSystem = 2, ColPattern = 3;
        private const int ColAngle = 4, ColSize = 5, ColService = 6, ColReplacement = 7, ColStatus = 8;

        // One group = one or more candidates sharing the same key
        private class CandidateGroup
        {
            /// <summary>
            /// Positions in _candidates, in the order the candidates were first seen. A group is
            /// only created when its first index is added, so this list is never empty.
            /// </summary>
            public List<int> Indices { get; } = new List<int>();
            /// <summary>
            /// The first member stands in for the whole group in the grid text, the filters, the
            /// detail panel and the pattern comparison of Apply to Similar.
            /// </summary>
            public int RepIdx => Indices[0];
            public int Count => Indices.Count;
            /// <summary>
            /// Built in PopulateGrid from all members' AvailableRules. Keys ignore case, and the
            /// first rule seen for a display name wins.
            /// </summary>
            public Dictionary<string, ReplacementRule> RuleMap { get; set; }  // display -> rule
            /// <summary>
            /// Zero or less means no service is chosen. Every check in this class tests for a value
            /// greater than zero.
            /// </summary>
            public int SelectedServiceId { get; set; }
            /// <summary>
            /// -1 means no replacement part is chosen. Checks test for a value of zero or more.
            /// </summary>
            public int SelectedButtonKey { get; set; } = -1;
            /// <summary>
            /// Set after an apply run. When it is non-empty, the detail panel shows it instead of
            /// the representative's own StatusMessage.
            /// </summary>
            public string AggregateStatus { get; set; } = "";
        }

        // ── Isolation view ─────────────────────────────────────────────────────
        private const string PreviewViewName = "FentaRel_MatchPreview";
        /// <summary>
        /// Stays InvalidElementId when setup failed. Every preview method then returns without
        /// touching the model.
        /// </summary>
        private ElementId _previewViewId = ElementId.InvalidElementId;

        // ── Cache for service→items mapping
        private readonly Dictionary<int, Dictionary<int, string>> _serviceItemsCache
            = new Dictionary<int, Dictionary<int, string>>();

        // ── Current pattern (keeps schematic in sync) ──────────────────────────
        private string _currentPattern = "";

        // ══════════════════════════════════════════════════════════════════════
        public PartsMatchingForm(Document doc, UIDocument uidoc,
            IList<AdjacencyCandidate> candidates)
        {
            // The mapper is built from the same document, so service ids and button keys refer to
            // that model.
            _doc = doc; _uidoc = uidoc; _candidates = candidates;
            _fabricMapper = new FabricationMapperService(doc);
            // Get available services
            var serviceDict = _fabricMapper.GetAvailableServices();
            // Projects each service pair into an (Id, Name) tuple, ordered alphabetically for the
            // service combos.
            _orderedServices = serviceDict.OrderBy(kvp => kvp.Value, StringComparer.OrdinalIgnoreCase)
                                          .Select(kvp => (kvp.Key, kvp.Value))
                                          .ToList();
            // The preview view is prepared before the UI is built. PopulateGrid must run after
            // BuildUI, because it fills the grid that BuildUI creates. PopulateFilterDropdowns
            // comes last, because its UpdateStats call counts the grid's group rows.
            _previewViewId = SetupPreviewView();
            BuildUI();
            PopulateGrid();
            PopulateFilterDropdowns();
            // Clears any temporary isolation when the form closes, so the preview view is not left
            // showing only the last group.
            FormClosed += (s, e) => ResetPreviewIsolation();
        }

        // ── BuildUI ───────────────────────────────────────────────────────────
        private void BuildUI()
        {
            Text = "Parts Matching";
            // These are starting sizes only. RepositionLayout recomputes every panel from the
            // actual client size.
            ClientSize = new Size(1460, 590);
            MinimumSize = new Size(1000, 450);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UITheme.Background;
            Font = UITheme.FontBody;

            // ── Filter bar ────────────────────────────────────────────────────
            _filterBar = new Panel { Location = new Point(0, 12), Size = new Size(ClientSize.Width, FILTER_BAR_H), BackColor = UITheme.Background, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _filterBar.Controls.Add(new Label { Text = "System:", Location = new Point(12, 13), Size = new Size(52, 18), ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent, Font = UITheme.FontBody });
            _cmbSysFilter = new ComboBox { Location = new Point(66, 9), Size = new Size(140, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = UITheme.FontBody };
            // A placeholder entry makes index 0 valid before PopulateFilterDropdowns refills the
            // list with real system names.
            _cmbSysFilter.Items.Add("All Systems"); _cmbSysFilter.SelectedIndex = 0;
            // Each change of any filter control re-runs ApplyFilter over all rows.
            _cmbSysFilter.SelectedIndexChanged += (s, e) => ApplyFilter();
            _filterBar.Controls.Add(_cmbSysFilter);
            _filterBar.Controls.Add(new Label { Text = "Pattern:", Location = new Point(216, 13), Size = new Size(54, 18), ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent, Font = UITheme.FontBody });
            _cmbPatternFilter = new ComboBox { Location = new Point(274, 9), Size = new Size(150, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = UITheme.FontBody };
            _cmbPatternFilter.Items.Add("All Patterns"); _cmbPatternFilter.SelectedIndex = 0;
            _cmbPatternFilter.SelectedIndexChanged += (s, e) => ApplyFilter();
            _filterBar.Controls.Add(_cmbPatternFilter);
            _filterBar.Controls.Add(new Label { Text = "Search:", Location = new Point(436, 13), Size = new Size(50, 18), ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent, Font = UITheme.FontBody });
            _txtSearch = new TextBox { Location = new Point(490, 9), Size = new Size(220, 26), Font = UITheme.FontBody, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // TextChanged fires on every keystroke, so the filter updates as the user types.
            _txtSearch.TextChanged += (s, e) => ApplyFilter();
            _filterBar.Controls.Add(_txtSearch);
            var btnClearFilter = UITheme.SecondaryBtn("✕ Clear", 720, 9, 68, 26);
            btnClearFilter.Font = UITheme.FontBody;
            btnClearFilter.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Each reset fires its own change handler when the value actually changes, so
            // ApplyFilter can run up to three times here.
            btnClearFilter.Click += (s, e) => { _cmbSysFilter.SelectedIndex = 0; _cmbPatternFilter.SelectedIndex = 0; _txtSearch.Clear(); };
            _filterBar.Controls.Add(btnClearFilter);
            // Right-aligned. RepositionLayout moves it to keep it near the right edge.
            _lblStats = new Label { Text = "", Location = new Point(800, 13), Size = new Size(600, 18), Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = UITheme.TextMuted, BackColor = Color.Transparent, Font = UITheme.FontSmall, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
            _filterBar.Controls.Add(_lblStats);
            Controls.Add(_filterBar);

            // ── Grid ──────────────────────────────────────────────────────────
            int gridTop = 12 + FILTER_BAR_H + 4;
            _grid = new DataGridView
            {
                Location = new Point(12, gridTop), Size = new Size(870, 490),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
                Font = UITheme.FontBody,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                EditMode = DataGridViewEditMode.EditOnEnter,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                RowTemplate = { Height = 24 },
                ScrollBars = ScrollBars.Both
            };
            // StyleGrid runs first and ReadOnly is set afterwards, so the grid itself is editable.
            // Each column then controls its own ReadOnly flag.
            UITheme.StyleGrid(_grid);
            _grid.ReadOnly = false;

            BuildColumns();

            // A combo cell whose value is not among its Items raises DataError. Setting
            // ThrowException to false keeps the grid from throwing in that case.
            _grid.DataError += (s, e) => { e.ThrowException = false; };
            // A checkbox edit otherwise stays pending until the cell loses focus. Committing as
            // soon as it becomes dirty makes the new value visible to CellValueChanged and to
            // Apply Selected straight away.
            _grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell != null && _grid.CurrentCell.ColumnIndex == ColApply)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // With EditOnEnter, a click on the Replacement cell starts editing at once.
            // BeginEdit(true) also selects the cell's contents.
            _grid.CellClick += (s, e) => {
                // Open dropdown immediately when user clicks on the combo-box cell
                if (e.RowIndex >= 0 && e.ColumnIndex == ColReplacement)
                    _grid.BeginEdit(true);
            };
            // One handler covers Pattern, Service and Replacement edits.
            _grid.CellValueChanged += Grid_CellValueChanged;
            // Fires on each row change, and each change opens a Revit transaction to isolate the
            // group.
            _grid.SelectionChanged += Grid_SelectionChanged;
            Controls.Add(_grid);

            // ── Detail panel ──────────────────────────────────────────────────
            _detailPanel = new Panel
            {
                Location = new Point(894, 12), Size = new Size(554, 490),
                Anchor = AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
                BackColor = UITheme.Surface, BorderStyle = BorderStyle.FixedSingle
            };
            // Heading label at the top of the detail panel.
            var lblDH = new Label { Text = "Element Details", Location = new Point(12,10), Size = new Size(530,22), Font = UITheme.FontBold, ForeColor = UITheme.Accent, BackColor = Color.Transparent };
            _detailPanel.Controls.Add(lblDH);
            // The picture box sits centred in the detail panel above the detail rows.
            _schematic = new PictureBox
            {
                Location = new Point(107, 40), Size = new Size(240, 180),
                BackColor = UITheme.GridAlt, BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom
            };
            _detailPanel.Controls.Add(_schematic);
            // The first detail row starts at y 234, below the schematic, which ends at 40 + 180 =
            // 220.
            int dy = 234;
            // The local function captures dy and advances it by 24 per row. Eight rows end at 234
            // + 8 × 24 = 426, the +6 below gives 432 for the zoom button, and the checkbox goes 36
            // pixels lower, at 468.
            void DRow(string caption, out Label val)
            { _detailPanel.Controls.Add(MakeDLabel(caption, dy)); val = MakeDVal(dy); _detailPanel.Controls.Add(val); dy += 24; }
            DRow("Pattern:",     out _lblDPattern);
            DRow("Family:",      out _lblDFamily);
            DRow("Type:",        out _lblDType);
            DRow("System:",      out _lblDSystem);
            DRow("Size:",        out _lblDSize);
            DRow("Angle:",       out _lblDAngle);
            DRow("Replacement:", out _lblDReplace);
            DRow("Status:",      out _lblDStatus);
            dy += 6;
            _btnZoom = new Button { Text = "🔍  Focus in Preview", Location = new Point(12, dy), Size = new Size(164, 28), Font = UITheme.FontBody, FlatStyle = FlatStyle.Flat, BackColor = UITheme.Accent, ForeColor = Color.White, Cursor = Cursors.Hand };
            _btnZoom.FlatAppearance.BorderColor = UITheme.AccentDark;
            _btnZoom.Click += BtnZoom_Click;
            _detailPanel.Controls.Add(_btnZoom);
            // Set from the representative candidate's Decision in Grid_SelectionChanged.
            _chkConfirmed = new CheckBox { Text = "✓  Match confirmed", Location = new Point(12, dy + 36), Size = new Size(200,22), Font = UITheme.FontBody, ForeColor = UITheme.Success, BackColor = Color.Transparent };
            _detailPanel.Controls.Add(_chkConfirmed);
            Controls.Add(_detailPanel);

            // ── Bottom ────────────────────────────────────────────────────────
            _bot = new Panel { Location = new Point(0, 514), Size = new Size(1460, 52), BackColor = UITheme.Background };
            _btnCheckAll        = UITheme.SecondaryBtn("Check All",          8,   10, 90, 28);
            _btnUncheckAll      = UITheme.SecondaryBtn("Uncheck All",        104, 10, 90, 28);
            _btnApplyToSimilar  = UITheme.SecondaryBtn("Apply to Similar",  200, 10, 130,28);
            // The default is Checked, so the first apply only creates parts and leaves the source
            // elements in place.
            _chkKeepOriginals   = new CheckBox { Text = "🛡  Keep Originals (safe — no delete)", Location = new Point(346, 14), Size = new Size(250, 20), ForeColor = UITheme.Warning, BackColor = Color.Transparent, Font = UITheme.FontBody, Checked = true };
            // Cancel and Apply Selected use positions laid out for a 1460-pixel width and are
            // anchored to the right edge. The three left buttons keep their offsets from the left.
            _btnCancel          = UITheme.SecondaryBtn("Cancel",               1368, 10, 80, 28);
            _btnApplySelected   = UITheme.PrimaryBtn("▶  Apply Selected",      1168, 10, 194, 28);
            // The right anchor keeps both buttons at the same distance from the right edge when
            // the form is resized.
            _btnCancel.Anchor        = AnchorStyles.Top | AnchorStyles.Right;
            _btnApplySelected.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnCheckAll.Click       += (s, e) => SetAllChecked(true);
            _btnUncheckAll.Click     += (s, e) => SetAllChecked(false);
            _btnApplyToSimilar.Click += BtnApplyToSimilar_Click;
            _btnApplySelected.Click  += BtnApplySelected_Click;
            _btnCancel.Click         += (s, e) => Close();
            // The checkbox sits in the same panel as the buttons and moves with it.
            _bot.Controls.AddRange(new Control[] { _btnCheckAll, _btnUncheckAll, _btnApplyToSimilar, _chkKeepOriginals, _btnApplySelected, _btnCancel });
            Controls.Add(_bot);

            // ── Header ────────────────────────────────────────────────────────
            UITheme.Apply(this);
            // The header is added after the panels are in place.
            UITheme.AddHeader(this,
                "Parts Matching",
                "Review replacement rules — columns marked ✎ are editable (click to override System, Pattern, Angle, Notes). Enable 'Keep Originals' to create parts without deleting the source.",
                UITheme.Accent);

            // Resize and Shown both re-run the layout. The direct call sizes everything before the
            // form is first displayed.
            Resize += (s, e) => RepositionLayout();
            Shown  += (s, e) => RepositionLayout();
            RepositionLayout();
        }

        // ── BuildColumns ──────────────────────────────────────────────────────
        private void BuildColumns()
        {
            // Clearing first means the column indices always start at ColApply = 0.
            _grid.Columns.Clear();
            var cols = _grid.Columns;

            // The indeterminate state maps to false. Every check of this cell uses `is bool b &&
            // b`, so null or unset values count as unchecked.
            var colApply = new DataGridViewCheckBoxColumn
            {
                Name = "colApply", HeaderText = "✓", Width = 38,
                TrueValue = true, FalseValue = false, IndeterminateValue = false
            };
            cols.Add(colApply);

            // Helper: read-only text column
            void RO(string name, string hdr, int w)
            {
                cols.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = hdr, Width = w, ReadOnly = true });
            }
            // Helper: editable text column (tinted background to signal editability)
            void ED(string name, string hdr, int w)
            {
                var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = hdr + " ✎", Width = w, ReadOnly = false };
                c.DefaultCellStyle.BackColor = UITheme.GridAlt;
                c.DefaultCellStyle.ForeColor = UITheme.TextPrimary;
                cols.Add(c);
            }

            RO("colOriginal", "Original Part",      190);
            ED("colSystem",   "System",              150);
            ED("colPattern",  "Pattern",             140);
            ED("colAngle",    "Angle",                52);
            ED("colSize",     "Size",                110);

            // MEP Fabrication Part ComboBox
            var svcCol = new DataGridViewComboBoxColumn { Name = "colService", HeaderText = "MEP Fabrication Part", Width = 190, ReadOnly = false };
            cols.Add(svcCol);

            // Replacement ComboBox
            var replCol = new DataGridViewComboBoxColumn { Name = "colReplacement", HeaderText = "Replacement Part", Width = 230, ReadOnly = false };
            cols.Add(replCol);

            RO("colStatus",  "Status",          110);

            // Keeps the fixed widths given above instead of letting the grid resize the columns.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        }

        // ── Service → items lookup helpers ────────────────────────────────────
        private Dictionary<int, string> GetServiceItems(int serviceId)
        {
            // The first request for a service calls the mapper and stores the result. Later calls
            // return that same stored dictionary.
            if (!_serviceItemsCache.TryGetValue(serviceId, out var items))
            {
                items = _fabricMapper.GetServiceItems(serviceId);
                _serviceItemsCache[serviceId] = items;
            }
            return items;
        }

        /// <summary>
        /// Rebuilds the row's Replacement combo from the service's item names, sorted, with
        /// "(Select Part...)" at index 0. For example, items {12: "Elbow 90", 3: "Cap"} give
        /// ["(Select Part...)", "Cap", "Elbow 90"]. keepDisplay is restored only when it is in that
        /// list; otherwise the cell falls back to the placeholder.
        /// </summary>
        private void SetServiceItemsOnRow(DataGridViewRow row, int serviceId, string keepDisplay = null)
        {
            var combo = row.Cells[ColReplacement] as DataGridViewComboBoxCell;
            // A row whose Replacement cell is not a combo cell is left unchanged.
            if (combo == null) return;

            var items = GetServiceItems(serviceId);
            // Sorts with the default comparer for strings. The list is not de-duplicated, so two
            // buttons with the same name show up twice.
            var sorted = items.Values.OrderBy(v => v).ToList();
            sorted.Insert(0, "(Select Part...)");

            combo.Items.Clear();
            foreach (var name in sorted) combo.Items.Add(name);

            string valueToSet = "(Select Part...)";
            // Setting a value that is missing from the new items would raise DataError. That is
            // why only a listed name is kept.
            if (!string.IsNullOrEmpty(keepDisplay) && sorted.Contains(keepDisplay))
                valueToSet = keepDisplay;
            combo.Value = valueToSet;
        }

        // ── Schematic image helper ─────────────────────────────────────────────
        /// <summary>Try to get the real Revit fitting image for a button.</summary>
        private static Image TryGetButtonImage(FabricationServiceButton btn, int pixelSize)
        {
            if (btn == null || !btn.IsValidObject) return null;
            try { return btn.GetImage(); } catch { return null; }
        }

        // ── PopulateFilterDropdowns ────────────────────────────────────────────
        private void PopulateFilterDropdowns()
        {
            // Returns if the combos do not exist yet.
            if (_cmbSysFilter == null || _cmbPatternFilter == null) return;

            // Uses NormalizeSystem just like the grid rows and ApplyFilter, so the combo entries
            // compare equal to the values being filtered.
            var systems = _candidates
                .Select(c => NormalizeSystem(c.AdjacentDisplay ?? ""))
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();
            // Clearing the items and selecting index 0 fires SelectedIndexChanged, so ApplyFilter
            // runs here. Its null fallbacks cover the moment when no item is selected.
            _cmbSysFilter.Items.Clear();
            _cmbSysFilter.Items.Add("All Systems");
            foreach (var s in systems) _cmbSysFilter.Items.Add(s);
            _cmbSysFilter.SelectedIndex = 0;

            // Lists pattern labels as they are, only dropping empty ones and entries that differ
            // just in case.
            var patterns = _candidates
                .Select(c => c.PatternLabel ?? "")
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p)
                .ToList();
            _cmbPatternFilter.Items.Clear();
            _cmbPatternFilter.Items.Add("All Patterns");
            foreach (var p in patterns) _cmbPatternFilter.Items.Add(p);
            _cmbPatternFilter.SelectedIndex = 0;

            // Called with no arguments, UpdateStats shows the totals.
            UpdateStats();
        }

        // ── ApplyFilter ───────────────────────────────────────────────────────
        private void ApplyFilter()
        {
            // A row stays visible only if it passes all three filters: the system (ignoring case),
            // the pattern (ignoring case) and a substring search. For example, the search "chws"
            // matches a row whose adjacent system "Chilled Water Supply" normalizes to CHWS.
            if (_grid == null) return;
            string sysFilter     = _cmbSysFilter?.SelectedItem?.ToString()     ?? "All Systems";
            string patternFilter = _cmbPatternFilter?.SelectedItem?.ToString() ?? "All Patterns";
            string searchTerm    = (_txtSearch?.Text ?? "").Trim().ToLowerInvariant();
            // The "All ..." entries are compared by their exact text, so they must match the
            // strings added in BuildUI and PopulateFilterDropdowns.
            bool sysAll     = sysFilter     == "All Systems";
            bool patternAll = patternFilter == "All Patterns";
            bool noSearch   = string.IsNullOrEmpty(searchTerm);
            // Clear current cell before bulk visibility changes to prevent
            // "CurrentCell is not visible" cascade that was freezing the grid.
            try { _grid.CurrentCell = null; } catch { }
            int visGroups = 0, visInstances = 0;
            // Every test uses the group's representative candidate, so all members of a group are
            // shown or hidden together.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Rows without a CandidateGroup tag are not filtered and not counted.
                if (!(row.Tag is CandidateGroup grp)) { continue; }
                var rep     = _candidates[grp.RepIdx];
                string sys  = NormalizeSystem(rep.AdjacentDisplay ?? "");
                string pat  = rep.PatternLabel ?? "";
                bool visible = true;
                if (!sysAll     && !string.Equals(sys, sysFilter, StringComparison.OrdinalIgnoreCase))   visible = false;
                if (visible && !patternAll && !string.Equals(pat, patternFilter, StringComparison.OrdinalIgnoreCase)) visible = false;
                if (visible && !noSearch)
                {
                    // The search covers the original display, the normalized system, the pattern
                    // and the size, joined with spaces and lower-cased to match the lower-cased
                    // search term.
                    string haystack = ($"{rep.OriginalDisplay} {sys} {pat} {rep.OriginalItm}").ToLowerInvariant();
                    if (!haystack.Contains(searchTerm)) visible = false;
                }
                // An exception from setting Visible is ignored. The row is still counted according
                // to the visibility that was computed.
                try { row.Visible = visible; } catch { }
                if (visible) { visGroups++; visInstances += grp.Count; }
            }
            // Passes the visible counts so the label can show them next to the totals.
            UpdateStats(visGroups, visInstances);
        }

        // ── UpdateStats ───────────────────────────────────────────────────────
        private void UpdateStats(int visGroups = -1, int visInstances = -1)
        {
            if (_lblStats == null) return;
            var grpRows  = _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is CandidateGroup).ToList();
            int totalGroups    = grpRows.Count;
            int totalInstances = grpRows.Sum(r => ((CandidateGroup)r.Tag).Count);
            if (visGroups < 0) { visGroups = totalGroups; visInstances = totalInstances; }
            // The short form is used whenever every group is visible, whatever the filter settings
            // are.
            _lblStats.Text = visGroups == totalGroups
                ? $"{totalGroups} groups  ·  {totalInstances} instances"
                : $"{visGroups} / {totalGroups} groups  ·  {visInstances} / {totalInstances} instances";
        }

        // ── SetupPreviewView ──────────────────────────────────────────────────
        private ElementId SetupPreviewView()
        {
            try
            {
                var existing = new FilteredElementCollector(_doc).OfClass(typeof(View3D))
                    .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == PreviewViewName);
                ElementId viewId;
                using (var t = new Transaction(_doc, "FentaRel: Create Preview View"))
                {
                    t.Start();
                    View3D view;
                    if (existing != null)
                    { view = existing; }
                    else
                    {
                        var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);
                        // Without a 3D view type no view can be made. The transaction is rolled
                        // back before returning.
                        if (vft == null) { t.RollBack(); return ElementId.InvalidElementId; }
                        view = View3D.CreateIsometric(_doc, vft.Id);
                        // A failed rename is ignored, and the new view keeps whatever name Revit
                        // gave it.
                        try { view.Name = PreviewViewName; } catch { }
                    }
                    // Runs for an existing view as well, so categories that were shown again since
                    // the last session are hidden once more. This method only hides categories; it
                    // never shows them again.
                    ApplyMepOnlyVisibility(view);
                    viewId = view.Id;
                    t.Commit();
                }
                return viewId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        // ── ApplyMepOnlyVisibility ─────────────────────────────────────────────
        private void ApplyMepOnlyVisibility(View3D view)
        {
            var wanted = new HashSet<BuiltInCategory>
            {
                BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctTerminal,
                BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctInsulations,
                BuiltInCategory.OST_DuctLinings,
                BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_PipeInsulations,
                BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_Sprinklers,
                BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationPipework,
                BuiltInCategory.OST_FabricationContainment, BuiltInCategory.OST_FabricationHangers,
                BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
                BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
                BuiltInCategory.OST_GenericModel,
            };
            foreach (Category cat in view.Document.Settings.Categories)
            {
                try { if (!view.CanCategoryBeHidden(cat.Id)) continue;
                    // Turns the category id's numeric value into a BuiltInCategory. Categories
                    // that are not built in are never in the set, so they get hidden.
                    var bic = (BuiltInCategory)(int)cat.Id.Value;
                    if (!wanted.Contains(bic)) view.SetCategoryHidden(cat.Id, true);
                } catch { }
            }
            // Hide links
            try
            {
                // Linked models are hidden explicitly as well.
                var linksCatId = new ElementId(BuiltInCategory.OST_RvtLinks);
                if (view.CanCategoryBeHidden(linksCatId)) view.SetCategoryHidden(linksCatId, true);
            }
            catch { }
        }

        // ── Isolation: Zoom focuses on the currently selected group ───────────
        private void IsolateGroupInView(CandidateGroup grp)
        {
            if (_previewViewId == ElementId.InvalidElementId) return;
            if (!(_doc.GetElement(_previewViewId) is View view)) return;
            var ids = grp.Indices.Select(i => _candidates[i].OriginalElementId)
                .Where(id => id != null && id != ElementId.InvalidElementId).ToList();
            // When no member has a valid id, the previous isolation stays in place.
            if (ids.Count == 0) return;
            try
            {
                using (var t = new Transaction(_doc, "FentaRel: Preview Isolate"))
                {
                    t.Start();
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    view.IsolateElementsTemporary(ids);
                    t.Commit();
                }
            }
            catch { }
        }

        // ── ResetPreviewIsolation ──────────────────────────────────────────────
        private void ResetPreviewIsolation()
        {
            if (_previewViewId == ElementId.InvalidElementId) return;
            if (!(_doc.GetElement(_previewViewId) is View view)) return;
            try
            {
                using (var t = new Transaction(_doc, "FentaRel: Reset Preview"))
                { t.Start(); view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); t.Commit(); }
            }
            catch { }
        }

        /// <summary>
        /// Shows or hides the links category in the preview view, in a transaction named after the
        /// direction.
        /// </summary>
        private void ToggleLinks(bool hide)
        {
            if (_previewViewId == ElementId.InvalidElementId) return;
            if (!(_doc.GetElement(_previewViewId) is View view)) return;
            try
            {
                using (var t = new Transaction(_doc, hide ? "FentaRel: Hide Links" : "FentaRel: Show Links"))
                {
                    t.Start();
                    var linksCatId = new ElementId(BuiltInCategory.OST_RvtLinks);
                    if (view.CanCategoryBeHidden(linksCatId)) view.SetCategoryHidden(linksCatId, hide);
                    t.Commit();
                }
            }
            catch { }
        }

        // ── Re-apply MEP-only visibility to the existing preview view ──────────
        private void ApplyMepVisibilityToPreview()
        {
            if (_previewViewId == ElementId.InvalidElementId) return;
            if (!(_doc.GetElement(_previewViewId) is View3D view3d)) return;
            try
            {
                using (var t = new Transaction(_doc, "FentaRel: MEP Only Visibility"))
                {
                    t.Start();
                    ApplyMepOnlyVisibility(view3d);
                    t.Commit();
                }
            }
            catch { }
        }

        // ── Pattern normalization helpers ─────────────────────────────────────
        // System name full→abbreviation lookup
        private static readonly Dictionary<string, string> SystemFullNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // HVAC Water
            { "chilled water return",    "CHWR" }, { "chilled water supply",  "CHWS" },
            { "condenser water return",  "CWR"  }, { "condenser water supply","CWS"  },
            { "heating hot water return","HHWR"  }, { "heating hot water supply","HHWS"},
            { "heating water return",    "HWR"   }, { "heating water supply",  "HWS"  },
            { "hot water return",        "HWR"   }, { "hot water supply",      "HWS"  },
            { "domestic cold water",     "DCW"   }, { "domestic hot water",    "DHW"  },
            { "glycol return",           "GLR"   }, { "glycol supply",         "GLS"  },
            { "process cooling water return", "PCWR" }, { "process cooling water supply", "PCWS" },
            // HVAC Air
            { "supply air",       "SA"  }, { "return air",       "RA"  },
            { "exhaust air",      "EA"  }, { "outside air",      "OA"  },
            { "outdoor air",      "OA"  }, { "mixed air",        "MA"  },
            { "transfer air",     "TA"  }, { "relief air",       "REL" },
            { "pressurization air","PA" },
            // Plumbing / Piping
            { "sanitary",         "SAN" }, { "storm",            "STM" },
            { "vent",             "VNT" }, { "natural gas",      "GAS" },
            { "compressed air",   "CA"  }, { "medical gas",      "MG"  },
            { "oxygen",           "OXY" }, { "nitrogen",         "NIT" },
            // Fire Protection
            { "fire protection",  "FP"  }, { "sprinkler",        "FP"  }, { "fire suppression", "FP" },
        };

        /// <summary>
        /// Converts a full or raw system name to its standard abbreviation.
        /// Handles Revit's trailing "/" and standardizes common suffixes.
        /// </summary>
        private static string NormalizeSystem(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Strip trailing slash (Revit adds this for named systems)
            string s = raw.Trim().TrimEnd('/', ' ').Trim();
            string lower = s.ToLowerInvariant();
            // Check for full-name prefix match
            foreach (var kv in SystemFullNames)
                if (lower.StartsWith(kv.Key.ToLowerInvariant()))
                    return kv.Value;
            // Strip numbered suffix (CHWR-1, SA-2) then uppercase and strip trailing punctuation
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[\s\-_/\\]+\d+\w*\s*$", "").Trim();
            // A second pass removes separators that are still left at the end, for example
            // "Custom_" becomes "Custom".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[\s\-_/\\]+$", "").Trim();
            return s.ToUpperInvariant();
        }

        // ── GroupKey ──────────────────────────────────────────────────────────
        private static string GroupKey(AdjacencyCandidate c)
        {
            double ar = Math.Round(c.AngleDegrees * 2.0) / 2.0;
            return string.Join("|", c.OriginalDisplay ?? "", NormalizeSystem(c.AdjacentDisplay ?? ""),
                c.PatternLabel ?? "", ar.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), c.OriginalItm ?? "");
        }

        // ── PopulateGrid ──────────────────────────────────────────────────────
        private void PopulateGrid()
        {
            _grid.Rows.Clear();

            // Build ordered groups (preserving first-seen order)
            var order  = new List<string>();
            var groups = new Dictionary<string, CandidateGroup>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _candidates.Count; i++)
            {
                string key = GroupKey(_candidates[i]);
                // A new key creates a group and records its position in order, so rows follow the
                // candidates' input order.
                if (!groups.TryGetValue(key, out var grp))
                { grp = new CandidateGroup(); groups[key] = grp; order.Add(key); }
                grp.Indices.Add(i);
            }

            // Preload service dropdown items
            var serviceOptions = new List<string> { "(Select Service...)" };
            serviceOptions.AddRange(_orderedServices.Select(s => s.Name));

            foreach (var key in order)
            {
                var grp = groups[key];
                var rep = _candidates[grp.RepIdx];

                // Build rule map
                var ruleMap = new Dictionary<string, ReplacementRule>(StringComparer.OrdinalIgnoreCase);
                // Every member contributes rules. The display name, or ToString when there is
                // none, is the key, and the first rule seen for a key is kept.
                foreach (int idx in grp.Indices)
                    foreach (var rule in _candidates[idx].AvailableRules)
                    { string rk = rule.DisplayName ?? rule.ToString(); if (!ruleMap.ContainsKey(rk)) ruleMap[rk] = rule; }
                grp.RuleMap = ruleMap;

                // Shows the representative's raw angle in the current culture, not the rounded key
                // value. An angle of zero or less shows blank.
                string angleStr = rep.AngleDegrees > 0 ? rep.AngleDegrees.ToString("F1") + "°" : "";
                // A "×N" suffix marks groups with more than one instance. The search uses the
                // representative's unsuffixed text instead.
                string origDisp = grp.Count > 1 ? $"{rep.OriginalDisplay}  ×{grp.Count}" : rep.OriginalDisplay;

                // Pre-set service and button based on suggestion
                string initialService = "(Select Service...)";
                string initialReplacement = "(Select Part...)";
                // The suggestion is used only if its service id is positive and that service
                // exists. FirstOrDefault on the tuple list returns (0, null) when nothing matches,
                // which is why Name is tested.
                if (rep.SuggestedRule != null && rep.SuggestedRule.ServiceId > 0)
                {
                    var svcPair = _orderedServices.FirstOrDefault(s => s.Id == rep.SuggestedRule.ServiceId);
                    if (!string.IsNullOrEmpty(svcPair.Name))
                    {
                        initialService = svcPair.Name;
                        grp.SelectedServiceId = svcPair.Id;
                        // The button key is stored even when the service's items lack it. The cell
                        // then shows the placeholder, and Apply Selected skips rebuilding a rule
                        // for that row because its text starts with "(Select".
                        if (rep.SuggestedRule.EncodedButtonKey >= 0)
                        {
                            grp.SelectedButtonKey = rep.SuggestedRule.EncodedButtonKey;
                            var items = GetServiceItems(svcPair.Id);
                            if (items.TryGetValue(rep.SuggestedRule.EncodedButtonKey, out var suggested))
                                initialReplacement = suggested;
                        }
                    }
                }

                // Values follow the column index constants. The Tag is set afterwards, so anything
                // reacting to this Add sees no group.
                int rowIdx = _grid.Rows.Add(
                    false,
                    origDisp,
                    NormalizeSystem(rep.AdjacentDisplay ?? ""), // display abbreviation, short
                    rep.PatternLabel  ?? "",
                    angleStr,
                    rep.OriginalItm ?? "",
                    initialService,
                    initialReplacement,
                    ""
                );
                // From here on, every handler reaches the group through this Tag.
                _grid.Rows[rowIdx].Tag = grp;

                // Pre-set service ComboBox
                if (_grid.Rows[rowIdx].Cells[ColService] is DataGridViewComboBoxCell svcCell)
                {
                    svcCell.Items.Clear();
                    foreach (var s in serviceOptions) svcCell.Items.Add(s);
                    svcCell.Value = initialService;
                }
                // Pre-set replacement ComboBox (or placeholder if no service selected)
                if (grp.SelectedServiceId > 0)
                {
                    SetServiceItemsOnRow(_grid.Rows[rowIdx], grp.SelectedServiceId, initialReplacement);
                }
                else
                {
                    // With no service, the Replacement combo holds only a placeholder that tells
                    // the user to pick a service first.
                    var replCell = _grid.Rows[rowIdx].Cells[ColReplacement] as DataGridViewComboBoxCell;
                    if (replCell != null) { replCell.Items.Add("(Select Service first...)"); replCell.Value = "(Select Service first...)"; }
                }
            }
        }

        // ── RepositionLayout ──────────────────────────────────────────────────
        private void RepositionLayout()
        {
            // Resize can fire before BuildUI has created these controls.
            if (_bot == null || _grid == null) return;
            int cW = ClientSize.Width, cH = ClientSize.Height;
            _bot.SetBounds(0, cH - 52, cW, 52);
            if (_filterBar != null)
            {
                _filterBar.SetBounds(_filterBar.Left, _filterBar.Top, cW, FILTER_BAR_H);
                // The search box takes the width left after the fixed controls, but never less
                // than 80. At 1460 wide it is 660 wide.
                if (_txtSearch != null) _txtSearch.Width = Math.Max(80, cW - 800);
                // The stats label keeps 420 pixels from the right edge, but never starts left of x
                // 800.
                if (_lblStats  != null) _lblStats.SetBounds(Math.Max(800, cW - 420), 13, 400, 18);
            }
            int gridTop = _filterBar != null ? _filterBar.Bottom + 4 : _grid.Top;
            int gridH   = Math.Max(80, cH - gridTop - 52 - 4);
            int detailW = Math.Max(320, cW * 38 / 100);
            int gridW   = Math.Max(400, cW - detailW - 28);
            _grid.SetBounds(12, gridTop, gridW, gridH);
            // The detail width is computed from gridW rather than detailW. When the grid is held
            // at its 400-pixel minimum, the panel takes the remaining width.
            _detailPanel?.SetBounds(gridW + 16, gridTop, cW - gridW - 28, gridH);
        }

        // ── UpdateSchematic ───────────────────────────────────────────────────
        private void UpdateSchematic(FabricationServiceButton btn)
        {
            _currentButton = btn;
            var img = TryGetButtonImage(btn, 240);
            if (img != null)
            {
                _schematic.Image    = img;
                _schematic.SizeMode = PictureBoxSizeMode.Zoom;
                _schematic.BackColor = UITheme.GridAlt;
            }
            else
            {
                _schematic.Image    = DrawSchematicBitmap(_currentPattern, 240, 180);
                _schematic.SizeMode = PictureBoxSizeMode.Zoom;
                _schematic.BackColor = UITheme.GridAlt;
            }
        }

        /// <summary>
        /// Picks a shape from the pattern text with case-sensitive substring tests applied in
        /// order, so a later test overrides an earlier one. For example, "Pants Transition" ends as
        /// Tee, and "Elbow Cap" ends as Endcap. Text that matches no test is used as is, so the
        /// Wye, Offset, Tap and VRF shapes need that exact text. On a 240×180 bitmap the centre is
        /// (120, 90) and the caption goes at (8, 162). The caller owns the returned bitmap.
        /// </summary>
        private static Bitmap DrawSchematicBitmap(string pat, int w, int h)
        {
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                int cx = w / 2, cy = h / 2;
                UITheme.SmoothGraphics(g);
                g.Clear(UITheme.GridAlt);
                // The thick rounded accent pen draws the part's outlines. The dashed warning pen
                // draws inner marks, and the thin border pen closes the open ends.
                using (var mep = new Pen(UITheme.Accent, 4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                using (var fab = new Pen(UITheme.Warning, 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                using (var ann = new Pen(UITheme.Border, 2f))
                using (var br  = new SolidBrush(UITheme.TextMuted))
                using (var fnt = new Font("Segoe UI", 8f))
                {
                    // A null pattern becomes empty, which gives the default shape with the caption
                    // "Element".
                    pat = pat ?? "";
                    string key = pat;
                    // Text containing "Miter" keeps its original value as the key, so it reaches
                    // the Mitered Elbow case only if it is exactly "Mitered Elbow".
                    if (pat.Contains("Elbow") && !pat.Contains("Miter")) key = "Elbow";
                    if (pat.Contains("Transition") || pat.Contains("Reducer")) key = "Transition";
                    if (pat.Contains("Endcap") || pat.Contains("Cap"))  key = "Endcap";
                    if (pat.Contains("Damper"))                          key = "Damper";
                    if (pat.Contains("Tee") || pat.Contains("Pants"))   key = "Tee";
                    switch (key)
                    {
                        // Two straight legs joined by an outer and an inner quarter arc, with a
                        // line closing the left end.
                        case "Elbow":
                            g.DrawLine(mep, cx-60, cy+22, cx+4,  cy+22);
                            g.DrawLine(mep, cx-60, cy-10, cx-10, cy-10);
                            g.DrawArc(mep,  cx-10, cy-42, 46, 64, 90, -90);
                            g.DrawArc(mep,  cx-26, cy-28, 30, 50, 90, -90);
                            g.DrawLine(ann, cx-60, cy+22, cx-60, cy-10);
                            g.DrawString(pat, fnt, br, 8, h-18); break;
                        case "Mitered Elbow":
                            g.DrawLine(mep, cx-60, cy+22, cx+4,  cy+22);
                            g.DrawLine(mep, cx-60, cy-10, cx-10, cy-10);
                            g.DrawLine(mep, cx+4,  cy+22, cx+4,  cy-60);
                            g.DrawLine(mep, cx-10, cy-10, cx-10, cy-60);
                            g.DrawLine(fab, cx-10, cy+22, cx+4,  cy-10);
                            g.DrawLine(ann, cx-60, cy+22, cx-60, cy-10);
                            g.DrawLine(ann, cx+4,  cy-60, cx-10, cy-60);
                            g.DrawString("Mitered Elbow", fnt, br, 8, h-18); break;
                        case "Low-Angle Elbow":
                            g.DrawLine(mep, cx-60, cy+12, cx+6,  cy+12);
                            g.DrawLine(mep, cx-60, cy-2,  cx+6,  cy-2);
                            g.DrawLine(mep, cx+6,  cy+12, cx+60, cy-22);
                            g.DrawLine(mep, cx+6,  cy-2,  cx+50, cy-34);
                            g.DrawLine(ann, cx-60, cy+12, cx-60, cy-2);
                            g.DrawLine(ann, cx+60, cy-22, cx+50, cy-34);
                            g.DrawString("Low-Angle Elbow", fnt, br, 8, h-18); break;
                        // A tapering outline: 44 pixels tall on the left, 20 on the right.
                        case "Transition":
                            var pts = new[]{ new PointF(cx-60,cy-22), new PointF(cx+60,cy-10), new PointF(cx+60,cy+10), new PointF(cx-60,cy+22), new PointF(cx-60,cy-22) };
                            g.DrawLines(mep, pts);
                            g.DrawLine(ann, cx-60, cy-22, cx-60, cy+22);
                            g.DrawLine(ann, cx+60, cy-10, cx+60, cy+10);
                            g.DrawString(pat, fnt, br, 8, h-18); break;
                        // A straight run closed on the right, with a dashed cross marking the cap.
                        case "Endcap":
                            g.DrawLine(mep, cx-60, cy-10, cx+20, cy-10);
                            g.DrawLine(mep, cx-60, cy+10, cx+20, cy+10);
                            g.DrawLine(mep, cx+20, cy-10, cx+20, cy+10);
                            g.DrawLine(ann, cx-60, cy-10, cx-60, cy+10);
                            g.DrawLine(fab, cx+14, cy-6,  cx+26, cy+6);
                            g.DrawLine(fab, cx+26, cy-6,  cx+14, cy+6);
                            g.DrawString(pat, fnt, br, 8, h-18); break;
                        // A straight run with two dashed diagonal blade marks in the middle.
                        case "Damper":
                            g.DrawLine(mep, cx-60, cy-10, cx+60, cy-10);
                            g.DrawLine(mep, cx-60, cy+10, cx+60, cy+10);
                            g.DrawLine(ann, cx-60, cy-10, cx-60, cy+10);
                            g.DrawLine(ann, cx+60, cy-10, cx+60, cy+10);
                            g.DrawLine(fab, cx-12, cy+10, cx+12, cy-10);
                            g.DrawLine(fab, cx-4,  cy+10, cx+4,  cy-10);
                            g.DrawString(pat, fnt, br, 8, h-18); break;
                        // A straight main run with a branch rising 40 pixels above the upper edge.
                        case "Tee":
                            g.DrawLine(mep, cx-60, cy-10, cx+60, cy-10);
                            g.DrawLine(mep, cx-60, cy+10, cx-10, cy+10);
                            g.DrawLine(mep, cx+10, cy+10, cx+60, cy+10);
                            g.DrawLine(mep, cx-10, cy+10, cx-10, cy-10);
                            g.DrawLine(mep, cx+10, cy+10, cx+10, cy-10);
                            g.DrawLine(mep, cx-10, cy-10, cx-10, cy-50);
                            g.DrawLine(mep, cx+10, cy-10, cx+10, cy-50);
                            g.DrawLine(ann, cx-10, cy-50, cx+10, cy-50);
                            g.DrawLine(ann, cx-60, cy-10, cx-60, cy+10);
                            g.DrawLine(ann, cx+60, cy-10, cx+60, cy+10);
                            g.DrawString(pat, fnt, br, 8, h-18); break;
                        case "Wye":
                            g.DrawLine(mep, cx-60, cy, cx, cy);
                            g.DrawLine(mep, cx, cy, cx+50, cy-30);
                            g.DrawLine(mep, cx, cy, cx+50, cy+30);
                            g.DrawLine(ann, cx+50, cy-30, cx+50, cy-20);
                            g.DrawLine(ann, cx+50, cy+20, cx+50, cy+30);
                            g.DrawString("Wye", fnt, br, 8, h-18); break;
                        case "Offset":
                            g.DrawLine(mep, cx-60, cy+16, cx-10, cy+16);
                            g.DrawLine(mep, cx-60, cy+2,  cx-10, cy+2);
                            g.DrawLine(mep, cx-10, cy+16, cx+10, cy-16);
                            g.DrawLine(mep, cx-10, cy+2,  cx+10, cy-30);
                            g.DrawLine(mep, cx+10, cy-16, cx+60, cy-16);
                            g.DrawLine(mep, cx+10, cy-30, cx+60, cy-30);
                            g.DrawLine(ann, cx-60, cy+16, cx-60, cy+2);
                            g.DrawLine(ann, cx+60, cy-16, cx+60, cy-30);
                            g.DrawString("Offset", fnt, br, 8, h-18); break;
                        case "Tap":
                            g.DrawLine(mep, cx-60, cy+10, cx+60, cy+10);
                            g.DrawLine(mep, cx-60, cy+24, cx+60, cy+24);
                            g.DrawLine(mep, cx-8,  cy+10, cx-8,  cy-40);
                            g.DrawLine(mep, cx+8,  cy+10, cx+8,  cy-40);
                            g.DrawLine(ann, cx-8,  cy-40, cx+8,  cy-40);
                            g.DrawLine(ann, cx-60, cy+10, cx-60, cy+24);
                            g.DrawLine(ann, cx+60, cy+10, cx+60, cy+24);
                            g.DrawString("Tap / Takeoff", fnt, br, 8, h-18); break;
                        case "VRF / Condensate Fitting":
                            g.DrawRectangle(mep, cx-38, cy-28, 76, 56);
                            g.DrawLine(mep, cx-60, cy, cx-38, cy);
                            g.DrawLine(mep, cx+38, cy, cx+60, cy);
                            g.DrawLine(fab, cx-38, cy-28, cx+38, cy+28);
                            g.DrawString("VRF / Condensate", fnt, br, 8, h-18); break;
                        // A plain straight segment, captioned with the pattern or "Element".
                        default:
                            g.DrawLine(mep, cx-60, cy-10, cx+60, cy-10);
                            g.DrawLine(mep, cx-60, cy+10, cx+60, cy+10);
                            g.DrawLine(ann, cx-60, cy-10, cx-60, cy+10);
                            g.DrawLine(ann, cx+60, cy-10, cx+60, cy+10);
                            var label = string.IsNullOrEmpty(pat) ? "Element" : pat;
                            g.DrawString(label, fnt, br, 8, h-18); break;
                    }
                }
            }
            return bmp;
        }

        // ── Grid_SelectionChanged ─────────────────────────────────────────────
        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (_grid.SelectedRows.Count == 0) return;
            var row = _grid.SelectedRows[0];
            var grp = row.Tag as CandidateGroup; if (grp == null) return;
            var c   = _candidates[grp.RepIdx];

            // Update pattern for schematic — use the label the user may have edited
            string editedPat = row.Cells[ColPattern].Value as string;
            // A non-blank edit in the Pattern cell wins over the candidate's own label.
            _currentPattern  = !string.IsNullOrWhiteSpace(editedPat) ? editedPat : (c.PatternLabel ?? "");

            FabricationServiceButton btn = null;
            // A button is fetched only when the group has both a service and a part key.
            if (grp.SelectedServiceId > 0 && grp.SelectedButtonKey >= 0)
                btn = _fabricMapper.GetButton(grp.SelectedServiceId, grp.SelectedButtonKey);

            UpdateSchematic(btn);
            _lblDPattern.Text  = _currentPattern;
            _lblDFamily.Text   = c.OriginalFamilyName   ?? "—";
            _lblDType.Text     = c.OriginalTypeName     ?? "—";
            _lblDSystem.Text   = c.AdjacentFamilyName   ?? "—";
            _lblDSize.Text     = c.OriginalItm          ?? "—";
            _lblDAngle.Text    = c.AngleDegrees > 0 ? c.AngleDegrees.ToString("F1") + "°" : "—";
            // Prefers the rule the user chose and falls back to the suggestion, then to "(none)".
            _lblDReplace.Text  = c.ChosenRule?.DisplayName ?? c.SuggestedRule?.DisplayName ?? "(none)";
            string status      = string.IsNullOrEmpty(grp.AggregateStatus) ? (string.IsNullOrEmpty(c.StatusMessage) ? "—" : c.StatusMessage) : grp.AggregateStatus;
            _lblDStatus.Text   = status;
            // Text starting with ✓ turns green, text starting with ⚠ or "Error" turns red, and
            // anything else stays neutral.
            _lblDStatus.ForeColor = status.StartsWith("✓") ? Color.FromArgb(80,220,100)
                : (status.StartsWith("⚠") || status.StartsWith("Error")) ? Color.FromArgb(240,80,80) : Color.FromArgb(210,220,240);
            // Changing Checked from code only reflects the Decision; it does not change any
            // candidate.
            _chkConfirmed.Checked = c.Decision == ReplacementDecision.Apply;

            // Isolate group in preview view
            IsolateGroupInView(grp);
        }

        // ── Grid_CellValueChanged ─────────────────────────────────────────────
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            var row  = _grid.Rows[e.RowIndex];
            var grp  = row.Tag as CandidateGroup;
            bool isSelected = _grid.SelectedRows.Count > 0 && _grid.SelectedRows[0].Index == e.RowIndex;

            // Pattern column edited → refresh schematic
            if (e.ColumnIndex == ColPattern && isSelected)
            {
                // The edit changes only the schematic. The candidates' PatternLabel stays the
                // same, so grouping, filtering and Apply to Similar still use the original label.
                var editedPattern = row.Cells[ColPattern].Value as string;
                _currentPattern = editedPattern ?? "";
                UpdateSchematic(_currentButton);
            }

            // Service Changed -> Populate Replacement Combobox
            if (e.ColumnIndex == ColService && grp != null)
            {
                // The placeholder "(Select Service...)" matches no service, so FirstOrDefault
                // returns (0, null). SelectedServiceId becomes 0, and the Replacement combo gets
                // the "(Select Service first...)" entry.
                var svcName = row.Cells[ColService].Value as string;
                var svcPair = _orderedServices.FirstOrDefault(s => s.Name == svcName);
                grp.SelectedServiceId = svcPair.Id;
                grp.SelectedButtonKey = -1; // Reset selection
                // A new service makes any earlier part choice invalid, so every member's
                // ChosenRule is cleared. Decision is left as it was.
                foreach (int idx in grp.Indices) _candidates[idx].ChosenRule = null;

                if (grp.SelectedServiceId > 0)
                {
                    SetServiceItemsOnRow(row, grp.SelectedServiceId);
                }
                else
                {
                    var replCell = row.Cells[ColReplacement] as DataGridViewComboBoxCell;
                    if (replCell != null)
                    {
                        replCell.Items.Clear();
                        replCell.Items.Add("(Select Service first...)");
                        replCell.Value = "(Select Service first...)";
                    }
                }

                // Passing null makes the schematic fall back to the drawn pattern.
                if (isSelected) UpdateSchematic(null);
            }

            // Replacement Button Changed -> Update Rules & Schematic
            if (e.ColumnIndex == ColReplacement && grp != null)
            {
                // Both "(Select Part...)" and "(Select Service first...)" start with "(Select", so
                // both clear the group's part choice here.
                var replName = row.Cells[ColReplacement].Value as string;
                // Placeholders clear the group's part choice
                if (string.IsNullOrEmpty(replName) || replName.StartsWith("(Select"))
                {
                    grp.SelectedButtonKey = -1;
                    foreach (int idx in grp.Indices) _candidates[idx].ChosenRule = null;
                    return;
                }

                int svcId = grp.SelectedServiceId;
                // A part name cannot be resolved without a service.
                if (svcId <= 0) return;

                var items = GetServiceItems(svcId);
                int btnKey = -1;
                // Looks up the key by exact display name. If two buttons share a name, the first
                // key found in the dictionary is used.
                foreach (var kvp in items) { if (kvp.Value == replName) { btnKey = kvp.Key; break; } }
                grp.SelectedButtonKey = btnKey;

                // A single rule object is built and shared by every member of the group. Setting
                // Decision to Apply does not check the row; the Apply checkbox still decides what
                // Apply Selected processes.
                var fabButton = btnKey >= 0 ? _fabricMapper.GetButton(svcId, btnKey) : null;
                if (fabButton != null)
                {
                    // Apply chosen rule to entire group
                    var rule = new ReplacementRule
                    {
                        DisplayName = replName,
                        ServiceId   = svcId,
                        EncodedButtonKey = btnKey,
                        ResolvedButton = fabButton
                    };
                    foreach (int idx in grp.Indices)
                    {
                        _candidates[idx].ChosenRule = rule;
                        _candidates[idx].Decision = ReplacementDecision.Apply;
                    }

                    // The panel and image update only when the edited row is the one on display.
                    if (isSelected)
                    {
                        _lblDReplace.Text = replName;
                        UpdateSchematic(fabButton);
                    }
                }
                else
                {
                    if (isSelected) UpdateSchematic(null);
                }
            }
        }

        // ── Zoom click ────────────────────────────────────────────────────────
        private void BtnZoom_Click(object sender, EventArgs e)
        {
            if (_grid.SelectedRows.Count == 0) return;
            if (!(_grid.SelectedRows[0].Tag is CandidateGroup grp)) return;
            IsolateGroupInView(grp); // refreshes the isolation in the preview view
        }

        // ── Apply to Similar (same pattern) ───────────────────────────────────
        private void BtnApplyToSimilar_Click(object sender, EventArgs e)
        {
            if (_grid.SelectedRows.Count == 0)
            { MessageBox.Show("Select a row first.", "Parts Matching", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            var srcRow = _grid.SelectedRows[0];
            var srcGrp = srcRow.Tag as CandidateGroup; if (srcGrp == null) return;
            string pat = _candidates[srcGrp.RepIdx].PatternLabel;

            // Grab service, replacement selection and checked state
            bool checkedState = srcRow.Cells[0].Value is bool b && b;
            string svcName = srcRow.Cells[ColService].Value as string;
            string replName = srcRow.Cells[ColReplacement].Value as string;
            int serviceId = srcGrp.SelectedServiceId;
            int buttonKey = srcGrp.SelectedButtonKey;

            int count = 0;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row == srcRow) continue;
                if (!(row.Tag is CandidateGroup grp)) continue;
                // Only representatives are compared, so a group is treated as similar through its
                // first member alone.
                if (_candidates[grp.RepIdx].PatternLabel != pat) continue;

                // Sync all fields to source row
                row.Cells[0].Value = checkedState;

                // Set service
                if (!string.IsNullOrEmpty(svcName))
                {
                    // The service is set only if the target combo lists that name. All rows get
                    // the same service list in PopulateGrid.
                    if (row.Cells[ColService] is DataGridViewComboBoxCell svcCell && svcCell.Items.Contains(svcName))
                    {
                        svcCell.Value = svcName;
                        // The service is set before the part because the service-change branch of
                        // Grid_CellValueChanged resets the group's part key and rules. The part
                        // and its rule are therefore written after it.
                        grp.SelectedServiceId = serviceId;
                    }
                }

                // Set replacement selection
                if (serviceId > 0 && buttonKey >= 0 && !string.IsNullOrEmpty(replName))
                {
                    // Fills the target's part list for the source service and selects the source
                    // part name in it.
                    SetServiceItemsOnRow(row, serviceId, replName);
                    grp.SelectedServiceId = serviceId;
                    grp.SelectedButtonKey = buttonKey;

                    // A separate rule object is made for each target group, carrying the same
                    // service, key and button as the source.
                    var fabButton = _fabricMapper.GetButton(serviceId, buttonKey);
                    if (fabButton != null)
                    {
                        var rule = new ReplacementRule
                        {
                            DisplayName = replName,
                            ServiceId = serviceId,
                            EncodedButtonKey = buttonKey,
                            ResolvedButton = fabButton
                        };
                        foreach (int idx in grp.Indices)
                        {
                            _candidates[idx].ChosenRule = rule;
                            _candidates[idx].Decision = ReplacementDecision.Apply;
                        }
                    }
                }
                count++;
            }
            MessageBox.Show(
                $"Applied service + part selection to {count} similar group row(s) " +
                $"with pattern \"{pat}\".",
                "Apply to Similar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ── Apply Selected ────────────────────────────────────────────────────
        private void BtnApplySelected_Click(object sender, EventArgs e)
        {
            _grid.EndEdit();

            var toApply = new List<(DataGridViewRow row, CandidateGroup grp)>();

            // 1. Sync changes from Service/Button dropdowns into group rules
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (!(row.Tag is CandidateGroup grp)) continue;
                int serviceId = grp.SelectedServiceId;
                int buttonKey = grp.SelectedButtonKey;
                string replName = row.Cells[ColReplacement].Value as string;

                // Only rows with a service, a part key and a non-placeholder part name get a fresh
                // rule. Other rows keep whatever ChosenRule their candidates already have.
                if (serviceId > 0 && buttonKey >= 0 && !string.IsNullOrEmpty(replName) && !replName.StartsWith("(Select"))
                {
                    var fabButton = _fabricMapper.GetButton(serviceId, buttonKey);
                    if (fabButton != null)
                    {
                        var rule = new ReplacementRule
                        {
                            DisplayName = replName,
                            ServiceId = serviceId,
                            EncodedButtonKey = buttonKey,
                            ResolvedButton = fabButton
                        };
                        foreach (int i in grp.Indices)
                        {
                            _candidates[i].ChosenRule = rule;
                            _candidates[i].Decision = ReplacementDecision.Apply;
                        }
                    }
                }

                // Collect rows that are checked
                bool chk = row.Cells[0].Value is bool b && b;
                // Checked rows are collected even when they have no rule. Their candidates are
                // counted as skipped in the loop.
                if (chk) toApply.Add((row, grp));
            }

            // With nothing checked, the user is told and no transaction starts.
            if (toApply.Count == 0)
            { MessageBox.Show("Check at least one row to apply.", "Parts Matching", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // Counts every member of the checked groups, including any that the loop will skip.
            int totalInstances = toApply.Sum(x => x.grp.Count);
            bool keepOrig = _chkKeepOriginals.Checked;
            // Tells the user whether originals will be kept or deleted before they confirm.
            string modeNote = keepOrig ? "\n\n🛡  SAFE MODE: fabrication parts will be created but originals will NOT be deleted." : "\n\n⚠  LIVE MODE: originals will be deleted after successful placement.";
            if (MessageBox.Show(
                $"Apply replacements for {toApply.Count} group(s) " +
                $"({totalInstances} element instance(s))?{modeNote}",
                "Confirm Apply", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;

            int ok = 0, skipped = 0, errors = 0;
            try
            {
                // All creations and deletions share one transaction. A failure outside the
                // per-candidate catch rolls everything back, including parts already created, and
                // returns before the grid is updated.
                using (var trans = new Transaction(_doc, "Parts Matching – Apply Replacements"))
                {
                    trans.Start();
                    try
                    {
                        foreach (var (row, grp) in toApply)
                        {
                            foreach (int idx in grp.Indices)
                            {
                                    var c    = _candidates[idx];
                                    var rule = c.ChosenRule;
                                    // Candidates without a resolved button are skipped, and their
                                    // StatusMessage records why.
                                    if (rule == null || rule.ResolvedButton == null)
                                    { c.StatusMessage = "No rule — skipped"; skipped++; continue; }

                                    try
                                    {
                                        var srcElem = _doc.GetElement(c.OriginalElementId);
                                        // The source no longer resolves in the document, so
                                        // nothing is placed for it.
                                        if (srcElem == null) { c.StatusMessage = "Source not found"; skipped++; continue; }

                                        // ── Get level: fitting's level or first document level ─────
                                        ElementId levelId = srcElem.LevelId;
                                        if (levelId == null || levelId == ElementId.InvalidElementId)
                                        {
                                            var levels = new FilteredElementCollector(_doc)
                                                .OfClass(typeof(Level)).ToElements();
                                            levelId = levels.Count > 0 ? levels[0].Id : ElementId.InvalidElementId;
                                        }

                                        // ── Create fitting ────────────────────────────────────
                                        FabricationPart newPart = FabricationPart.Create(
                                            _doc, rule.ResolvedButton, 0, levelId);

                                        if (newPart == null)
                                        {
                                            c.StatusMessage = "Create returned null";
                                            skipped++; continue;
                                        }

                                        // ── Move to original element origin ───────────────────
                                        var srcOrigin = GetOrigin(srcElem);
                                        if (srcOrigin != null)
                                        {
                                            var newOrigin = newPart.Location as LocationPoint;
                                            if (newOrigin != null)
                                            {
                                                // Moves the part only when it is off by more than
                                                // 1e-6 internal units.
                                                var delta = srcOrigin - newOrigin.Point;
                                                if (delta.GetLength() > 1e-6)
                                                    ElementTransformUtils.MoveElement(_doc, newPart.Id, delta);
                                            }
                                        }

                                        // ── Verify placement ──────────────────────────────────
                                        bool placementPlausible = false;
                                        try
                                        {
                                            var placed = _doc.GetElement(newPart.Id) as FabricationPart;
                                            if (placed != null && placed.IsValidObject)
                                            {
                                                var placedLoc = placed.Location as LocationPoint;
                                                placementPlausible = srcOrigin != null && ((placedLoc != null)
                                                    ? placedLoc.Point.DistanceTo(srcOrigin) < 10.0
                                                    : true);
                                            }
                                        }
                                        catch { }

                                        // ── Handle original: keep or delete ──────────────────
                                        c.WasApplied       = true;
                                        c.ResultElementId  = newPart.Id;
                                        ok++;
                                        if (keepOrig)
                                        {
                                            c.StatusMessage = "✓ Created — original kept (safe mode)";
                                        }
                                        else
                                        {
                                            if (placementPlausible)
                                            {
                                                try
                                                {
                                                    // If Delete throws, the original stays, the part
                                                    // remains, and the status records that the original
                                                    // was not deleted.
                                                    _doc.Delete(c.OriginalElementId);
                                                    c.StatusMessage = "✓ Converted — original deleted";
                                                }
                                                catch
                                                {
                                                    c.StatusMessage = "✓ Created — original locked (not deleted)";
                                                }
                                            }
                                            else
                                            {
                                                // When placement was not verified, the original is
                                                // never deleted, even with Keep Originals off.
                                                c.StatusMessage = "⚠ Created — original kept (placement unverified)";
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The error is recorded on this candidate and the loop
                                        // goes on with the next one.
                                        c.StatusMessage = "Error: " + ex.Message;
                                        errors++;
                                    }
                            }
                        }
                        // Committed only after every checked candidate has been processed.
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rolls back every part placed in this run, shows the message and returns
                        // before the grid is updated.
                        try { trans.RollBack(); } catch { }
                        MessageBox.Show($"Transaction failed: {ex.Message}",
                            "Parts Matching", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner block, such as the transaction failing to
                // construct or start.
                MessageBox.Show($"Transaction failed: {ex.Message}",
                    "Parts Matching", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Update grid
            foreach (var (row, grp) in toApply)
            {
                int aOk = grp.Indices.Count(i => _candidates[i].WasApplied);
                int aN  = grp.Count;
                // Every candidate of a checked group got a StatusMessage in the loop, so there is
                // always a string to test here.
                int aE  = grp.Indices.Count(i => _candidates[i].StatusMessage.StartsWith("Error"));
                string disp;
                if (aE > 0) disp = $"⚠ {aOk}/{aN} created, {aE} error(s)";
                else if (aOk == aN) disp = keepOrig ? $"✓ {aN}/{aN} created (originals kept)" : $"✓ {aN}/{aN} converted";
                else disp = $"⚠ {aOk}/{aN} created";
                grp.AggregateStatus = disp;
                row.Cells[ColStatus].Value       = disp;
                // Rows whose summary starts with ✓ get the OK background; all others get the
                // warning background.
                row.DefaultCellStyle.BackColor   = disp.StartsWith("✓") ? UITheme.RowOk : UITheme.RowWarning;
            }

            // Called directly because the selection has not changed. This shows the new aggregate
            // status in the detail panel.
            Grid_SelectionChanged(this, EventArgs.Empty);
            // Logs the whole candidate list, not only the candidates processed in this run.
            ReplacementLogger.Log(_candidates);
            MessageBox.Show(
                $"Parts Matching complete.\n\n" +
                $"Groups applied:  {toApply.Count}\n" +
                $"Instances created:  {ok}\n" +
                $"Skipped:  {skipped}\n" +
                $"Errors:   {errors}\n\n" +
                (keepOrig ? "🛡  Originals were kept. Review placement and delete manually when satisfied." : "✓  Originals removed where placement was verified."),
                "Parts Matching", MessageBoxButtons.OK,
                errors > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Setting DialogResult before Close lets the caller see OK from ShowDialog.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Sets every row, including rows hidden by the filter, so hidden rows are applied too when
        /// they are checked.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            foreach (DataGridViewRow row in _grid.Rows)
                row.Cells[0].Value = value;
        }

        /// <summary>
        /// Returns a point only for point-based family instances and for MEP curves. A family
        /// instance located by a curve, or any other element, gives null.
        /// </summary>
        private static XYZ GetOrigin(Element e)
        {
            if (e is FamilyInstance fi)
            { if (fi.Location is LocationPoint lp) return lp.Point; return null; }
            if (e is MEPCurve mc)
            { if (mc.Location is LocationCurve lc && lc.Curve != null) return lc.Curve.Evaluate(0.5, true); }
            return null;
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        internal static Label MakeDLabel(string text, int y) => new Label
        { Text = text, Location = new Point(12, y), Size = new Size(90, 20),
          Font = UITheme.FontSmall, ForeColor = UITheme.TextMuted, BackColor = Color.Transparent };

        /// <summary>
        /// Value label for the detail panel, starting at x 106 and 440 pixels wide. It starts as
        /// "—", and AutoEllipsis cuts off long text.
        /// </summary>
        internal static Label MakeDVal(int y) => new Label
        { Text = "—", Location = new Point(106, y), Size = new Size(440, 20),
          Font = UITheme.FontBody, ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent, AutoEllipsis = true };

        /// <summary>
        /// Takes an index into _candidates and returns that candidate's WasApplied flag.
        /// </summary>
        private bool IsGroupApplied(int i) => _candidates[i].WasApplied;
        /// <summary>
        /// Takes an index into _candidates. The candidate's StatusMessage must be non-null for
        /// StartsWith.
        /// </summary>
        private bool IsGroupError(int i)   => _candidates[i].StatusMessage.StartsWith("Error");
    }
}
