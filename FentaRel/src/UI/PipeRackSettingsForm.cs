using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace FentaRel.UI
{
    public class PipeRackSettingsForm : Form
    {
        public PipeRackSettings Settings { get; private set; }

        // No-doc overload used when the caller has not loaded a Revit document
        // (e.g. tests). The family and button lists stay empty in that case.
        public PipeRackSettingsForm(PipeRackSettings cfg) : this(cfg, null) { }

        private readonly Document _doc;            // null when not loaded with a document
        private BindingList<PipeRackRule> _rules;
        private CheckBox _chkAutoPlace, _chkSkipJoints;
        private Label _lblBuffer, _lblClearance;
        private NumericUpDown _nudBuffer, _nudClearance;
        private DataGridView _grid;
        private Button _btnAdd, _btnRemove, _btnLoadFamily, _btnSave, _btnCancel;

        // Column indexes — keep these in sync with the column order in BuildUI.
        private const int ColName = 0, ColSysFlt = 1, ColMinSize = 2, ColMaxSize = 3,
                          ColMinCt = 4, ColMaxCt = 5, ColMaxSpc = 6, ColSpan = 7,
                          ColSource = 8, ColStrut = 9, ColClamp = 10, ColHybrid = 11;

        // Pre-collected choice lists for the Strut/Clamp combobox columns.
        private List<string> _strutFamilyNames = new List<string>();
        private List<string> _clampFamilyNames = new List<string>();
        private List<string> _fabHangerButtons = new List<string>();     // fab ITM hanger buttons (strut source)
        private List<string> _fabAllButtons = new List<string>();        // every fab button name (clamps source)

        public PipeRackSettingsForm(PipeRackSettings cfg, Document doc)
        {
            Settings = cfg;
            _doc = doc;
            CollectLoadedFamilies();
            BuildUI();
            LoadSettings();
        }

        /// <summary>
        /// Collect labels for the Strut/Clamp columns. Uses FF_Type parameter (authoritative)
        /// so user renames in Revit don't break dispatch. Also pulls fabrication-service hanger
        /// buttons (e.g. Slotted Strut Type 3A, SCH 80 Solid, Hangers Series 3, Whip Restraint)
        /// so users can drop ANY fab support button into a rack rule.
        /// </summary>
        private void CollectLoadedFamilies()
        {
            // The lists are reset before each try so that a failed lookup leaves an empty list,
            // never a partial one. _fabAllButtons is not reset here and keeps its field
            // initializer.
            _strutFamilyNames = new List<string>();
            _clampFamilyNames = new List<string>();
            _fabHangerButtons = new List<string>();
            // Without a document all choice lists stay empty, so the combo columns offer only the
            // blank item plus any saved values added per row.
            if (_doc == null) return;

            try
            {
                var svc = new TypedFamilyService(_doc);
                _strutFamilyNames = svc.GetFamilyNamesByType("PipeRack",
                                                              "MultitradeRack",
                                                              "Strut");
                _clampFamilyNames = svc.GetClampFamilies();
            }
            catch { /* best-effort — family lists stay empty */ }

            // Pull fabrication-service hanger buttons (Strut Type 3A, SCH 80 Solid, etc.) so
            // the dropdown surfaces them even when the family was never loaded as RFA.
            try
            {
                var fabHangers = HangerService.GetFabricationSupportServices(_doc);
                // Case-insensitive set: the same button name coming from several fabrication
                // services appears only once.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var fi in fabHangers)
                    foreach (var n in fi.ButtonNames) if (!string.IsNullOrEmpty(n)) names.Add(n);
                _fabHangerButtons = names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { /* fab service unavailable — dropdown stays with family-only items */ }

            // Pull EVERY fab button (hangers + clamps + anything else) for the Clamp column
            // so a rule can use e.g. 'Pipe Services Support' (a clamp button in the Piping
            // Rack service that isn't tagged with FF_Type).
            try { _fabAllButtons = HangerService.GetAllFabricationServiceButtonNames(_doc); }
            catch { /* fab palette unavailable — skip */ }
        }

        private void BuildUI()
        {
            Text = "Rack Settings";
            ClientSize = new Size(1100, 500);
            MinimumSize = new Size(900, 420);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;

            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            ForeColor = Color.FromArgb(36, 40, 47);

            // ---- Top bar ----
            var topBar = new Panel
            {
                Dock = DockStyle.Top, Height = 46,
                BackColor = Color.FromArgb(240, 242, 246),
                Padding = new Padding(12, 0, 12, 0)
            };
            topBar.Controls.Add(new Panel
            {
                Dock = DockStyle.Bottom, Height = 1,
                BackColor = Color.FromArgb(220, 224, 231)
            });

            _chkAutoPlace = new CheckBox
            {
                Text = "  Auto-Place Pipe Racks",
                Location = new Point(8, 14), AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            topBar.Controls.Add(_chkAutoPlace);

            _chkSkipJoints = new CheckBox
            {
                Text = "  Skip rack at joints",
                Location = new Point(220, 14), AutoSize = true,
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.Transparent
            };
            topBar.Controls.Add(_chkSkipJoints);

            // ---- Middle band: Strut buffer/clearance ----
            var midBand = new Panel
            {
                Dock = DockStyle.Top, Height = 40,
                BackColor = Color.FromArgb(250, 250, 250),
                Padding = new Padding(12, 6, 12, 0)
            };
            midBand.Controls.Add(new Panel
            {
                Dock = DockStyle.Bottom, Height = 1,
                BackColor = Color.FromArgb(220, 224, 231)
            });

            _lblBuffer = MakeLabel("Strut edge buffer (in):", 10, 10, 130);
            _nudBuffer = MakeNud(150, 8, 60, 0, 24, 6);
            _lblClearance = MakeLabel("Strut clearance above pipe (in):", 230, 10, 200);
            _nudClearance = MakeNud(440, 8, 60, 0, 24, 2);

            midBand.Controls.Add(_lblBuffer);
            midBand.Controls.Add(_nudBuffer);
            midBand.Controls.Add(_lblClearance);
            midBand.Controls.Add(_nudClearance);

            // ---- Rules grid ----
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                ColumnHeadersVisible = true,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BorderStyle = BorderStyle.None,
                ColumnHeadersHeight = 52,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false,
                BackgroundColor = Color.White,
                GridColor = Color.FromArgb(220, 224, 231),
                RowTemplate = { Height = 28 }
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(58, 73, 90);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(58, 73, 90);
            _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(187, 222, 251);
            _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(36, 40, 47);
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 249, 251);

            // Combo cells throw when their Value is not among their items; cancelling the error
            // keeps the grid from showing a dialog for each such cell.
            _grid.DataError += (s, e) => { e.Cancel = true; e.ThrowException = false; };

            _grid.Columns.Add(MakeText("Name", "Name", 14,
                "Free-text label so you can identify this rule."));
            _grid.Columns.Add(MakeText("System Filter", "SystemNameFilter", 9,
                "Optional substring filter on the pipe's MEP system name (blank = any)."));
            _grid.Columns.Add(MakeText("Min Size (in)", "MinSizeInches", 6,
                "Minimum pipe diameter (inches) eligible for this rule."));
            _grid.Columns.Add(MakeText("Max Size (in)", "MaxSizeInches", 6,
                "Maximum pipe diameter (inches) eligible for this rule."));
            _grid.Columns.Add(MakeText("Min Pipes", "MinPipeCount", 5,
                "Minimum number of parallel pipes required to form a rack."));
            _grid.Columns.Add(MakeText("Max Pipes", "MaxPipeCount", 5,
                "Maximum pipes covered by a single strut. Larger clusters split into multiple racks."));
            _grid.Columns.Add(MakeText("Max Pipe Spacing (ft)", "MaxPipeSpacingFeet", 9,
                "Max horizontal distance between adjacent pipes in a cluster."));
            _grid.Columns.Add(MakeText("Distance Between Racks (ft)", "MaxSpanFeet", 10,
                "How far apart successive racks are placed along the run."));

            // Source selector — picks whether the rack geometry comes from a loaded RFA
            // or from a fabrication-setup palette button.
            var sourceCol = new DataGridViewComboBoxColumn
            {
                HeaderText = "Source",
                Name = "Source",
                FillWeight = 7,
                ToolTipText = "Where the rack geometry comes from. " +
                              "Family = loaded RFA. Palette = fab palette button.",
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
            };
            sourceCol.Items.Add("Family");
            sourceCol.Items.Add("Palette");
            _grid.Columns.Add(sourceCol);

            // Strut column items = RFA families tagged PipeRack/MultitradeRack/Strut
            // PLUS fab-palette hanger buttons (Slotted Strut Type 3A, SCH 80 Solid, etc.)
            // merged and de-duped. Each row's current cell value is added to its cell's
            // items in AddRowFromRule so the displayed label round-trips.
            var strutItems = _strutFamilyNames
                .Concat(_fabHangerButtons)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _grid.Columns.Add(MakeFamilyCombo("Strut", "StrutName",
                "Pick the strut/rack family or fab-palette hanger button. " +
                "The list swaps based on the row's Source: " +
                "Family → RFA families tagged FF_Type = PipeRack / MultitradeRack / Strut. " +
                "Palette → fab hanger ITM button names from loaded fabrication services " +
                "(e.g. '1-5/8\" Slotted Strut' from the Piping Rack service).",
                strutItems, fillWeight: 16));

            // Clamp column merges the loaded clamp families (PipeClamp tagged) with EVERY
            // fabrication-palette button so users can drop, e.g., 'Pipe Services
            // Support' (a fab clamp button in the Piping Rack service) into the rule.
            var clampItems = _clampFamilyNames
                .Concat(_fabAllButtons)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _grid.Columns.Add(MakeFamilyCombo("Clamp", "ClampName",
                "Optional clamp family / button for Hybrid mode. " +
                "List swaps with the row's Source: " +
                "Family → tagged RFA clamps (PipeClamp / DuctClamp / ConduitClamp). " +
                "Palette → fab buttons from any loaded service (e.g. 'Pipe Services Support'). " +
                "Leave blank when the strut already includes its own clamps.",
                clampItems, fillWeight: 13));

            // EditingControlShowing fires when a cell flips into edit mode. We populate
            // the combo's items with the list matching the row's Source (Family vs Palette);
            // by this point cell.Value already holds the saved label, so we can preserve it.
            _grid.EditingControlShowing += (s, e) =>
            {
                if (_grid.CurrentCell == null) return;
                int colIdx = _grid.CurrentCell.ColumnIndex;
                if (colIdx != ColStrut && colIdx != ColClamp) return;
                if (!(e.Control is ComboBox combo)) return;

                // Decide which backing list to use based on the row's Source cell.
                string src = _grid.CurrentRow?.Cells[ColSource].Value?.ToString() ?? "Family";
                // "ITM" is accepted as a synonym for "Palette", so rules saved with that source
                // value still get the palette lists.
                bool usePalette = string.Equals(src, "Palette", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(src, "ITM", StringComparison.OrdinalIgnoreCase);
                IList<string> source;
                if (colIdx == ColStrut)
                    source = usePalette ? (IList<string>)_fabHangerButtons : _strutFamilyNames;
                else
                    source = usePalette ? (IList<string>)_fabAllButtons    : _clampFamilyNames;

                // The current value is read before the items are cleared, because clearing can
                // reset the editor's selection.
                string current = _grid.CurrentCell.Value?.ToString() ?? "";
                combo.Items.Clear();
                combo.Items.Add("");                          // blank allowed
                foreach (var n in source) combo.Items.Add(n);
                // Always include the current value so the cell doesn't blank out if it's
                // not in the selected list.
                if (!string.IsNullOrEmpty(current) && !combo.Items.Contains(current))
                    combo.Items.Add(current);
                combo.SelectedItem = current;
            };

            // Hybrid mode toggle. When checked for a row, the rack family's built-in
            // clamps are suppressed (No. of Clamps_Max.12 = 0) and instead FentaRel drops
            // a separate Clamp family instance per pipe with its 'Pipe Diameter' set to
            // the pipe's insulated OD. Solves the single-Pipe-1-Diameter problem when the
            // rack's pipes have different sizes.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                HeaderText = "Hybrid",
                Name = "UseSeparateClamps",
                FillWeight = 5,
                ToolTipText = "When checked, the rack is built in HYBRID mode: the " +
                              "strut family's built-in clamps are suppressed " +
                              "(No. of Clamps_Max.12 = 0), and instead a separate Clamp " +
                              "family instance is dropped at each pipe with its " +
                              "'Pipe Diameter' set to the pipe's insulated OD. " +
                              "Sidesteps the family's single Pipe 1 Diameter limit so " +
                              "mixed-size pipes get correctly-sized clamps on a single strut."
            });

            // ---- Bottom bar ----
            var bottomBar = new Panel
            {
                Dock = DockStyle.Bottom, Height = 50,
                BackColor = Color.FromArgb(240, 242, 246)
            };
            bottomBar.Controls.Add(new Panel
            {
                Dock = DockStyle.Top, Height = 1,
                BackColor = Color.FromArgb(220, 224, 231)
            });

            _btnAdd = MakeBtn("+ Add Rule",
                Color.FromArgb(76, 175, 80), Color.White, 10, 8, 95, 32);
            _btnAdd.Click += (s, e) =>
            {
                var r = new PipeRackRule
                {
                    Name = "New rule",
                    MinSizeInches = 0.5,
                    MaxSizeInches = 4.0,
                    MaxPipeSpacingFeet = 4.0,
                    MaxSpanFeet = 8.0,
                    MinPipeCount = 2,
                    MaxPipeCount = 6,
                    Source = "Family"
                };
                // The rule goes into _rules and the row into the grid together, so both lists stay
                // the same length.
                _rules.Add(r);
                AddRowFromRule(r);
            };

            _btnRemove = MakeBtn("− Remove",
                Color.FromArgb(239, 83, 80), Color.White, 113, 8, 90, 32);
            _btnRemove.Click += (s, e) =>
            {
                if (_grid.CurrentRow == null) return;
                int idx = _grid.CurrentRow.Index;
                if (idx >= 0 && idx < _rules.Count)
                {
                    // The rule and the grid row are removed at the same index, which keeps the
                    // positional pairing that CommitGridToRules depends on.
                    _rules.RemoveAt(idx);
                    _grid.Rows.RemoveAt(idx);
                }
            };

            _btnLoadFamily = MakeBtn("Load Strut Family…",
                Color.FromArgb(33, 150, 243), Color.White, 213, 8, 160, 32);
            // Loading a family needs a Revit document, so the button stays disabled on the
            // no-document path.
            _btnLoadFamily.Enabled = _doc != null;
            _btnLoadFamily.Click += BtnLoadFamily_Click;

            _btnCancel = MakeBtn("Cancel",
                Color.FromArgb(240, 242, 246), Color.FromArgb(36, 40, 47),
                0, 0, 90, 32);
            _btnCancel.Margin = new Padding(0, 8, 8, 8);
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            _btnSave = MakeBtn("Save Settings",
                Color.FromArgb(25, 118, 210), Color.White, 0, 0, 110, 32);
            _btnSave.Margin = new Padding(0, 8, 8, 8);
            _btnSave.Click += (s, e) =>
            {
                CommitGridToRules();
                Settings.AutoPlaceEnabled = _chkAutoPlace.Checked;
                Settings.SkipRackAtJoints = _chkSkipJoints.Checked;
                Settings.StrutEdgeBufferInches = (double)_nudBuffer.Value;
                Settings.StrutClearanceInches = (double)_nudClearance.Value;
                Settings.Rules = _rules.ToList();
                DialogResult = DialogResult.OK;
                Close();
            };

            // Save + Cancel flow right-to-left in a right-docked panel so they always
            // sit at the right edge of the bottom bar, regardless of form width.
            var stackButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Color.Transparent,
                Width = 230,
                AutoSize = false,
                WrapContents = false,
                Padding = new Padding(0)
            };
            // With RightToLeft flow, the first control added (Save) sits at the far right and
            // Cancel sits to its left.
            stackButtons.Controls.Add(_btnSave);
            stackButtons.Controls.Add(_btnCancel);

            bottomBar.Controls.Add(_btnAdd);
            bottomBar.Controls.Add(_btnRemove);
            bottomBar.Controls.Add(_btnLoadFamily);
            bottomBar.Controls.Add(stackButtons);

            // ---- Compose ----
            Controls.Add(_grid);
            Controls.Add(midBand);
            Controls.Add(topBar);
            // The bottom bar is added last so it is docked before the others and always keeps its
            // full width along the bottom edge.
            Controls.Add(bottomBar);

            AcceptButton = _btnSave;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Picks any RFA from disk and loads it into the current Revit document.
        /// The new family is then added to the Strut column dropdown and assigned
        /// to the currently-edited row, so the user can adopt any rack RFA without
        /// restarting Revit or using the Revit Family Loader.
        /// </summary>
        private void BtnLoadFamily_Click(object sender, EventArgs e)
        {
            // This guard also covers calls that do not come through the disabled button.
            if (_doc == null) return;

            string startDir = ResolveFentaRelFamilyFolder();

            using (var ofd = new OpenFileDialog
            {
                Title = "Load Strut Family",
                Filter = "Revit Family (*.rfa)|*.rfa|All files (*.*)|*.*",
                InitialDirectory = startDir,
                Multiselect = false,
            })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;

                Family fam = null;
                using (var tx = new Transaction(_doc, "Load Strut Family"))
                {
                    tx.Start();
                    try
                    {
                        bool ok = _doc.LoadFamily(ofd.FileName, out fam);
                        // A false result with a non-null family is treated as success, so an
                        // already loaded family is still picked up and attached to the row.
                        if (!ok && fam == null)
                        {
                            tx.RollBack();
                            MessageBox.Show(this,
                                "Revit declined to load that family. It may already be loaded " +
                                "with a newer version, or the file is not a valid family.",
                                "Load Strut Family",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The rollback happens before the message box, so the document is never
                        // left with an open transaction while the user reads the error.
                        tx.RollBack();
                        MessageBox.Show(this,
                            "Load failed: " + ex.Message,
                            "Load Strut Family",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                // If Revit gives no Family object, the file name without extension is used as the
                // family name.
                string fname = fam?.Name ?? System.IO.Path.GetFileNameWithoutExtension(ofd.FileName);

                // Refresh our cached list and the StrutName column combos so the user can
                // immediately see the new family without restarting the dialog.
                AddFamilyNameToCombos(fname);

                // Assign to the currently-edited row (if there is one); otherwise just
                // announce that the family is loaded so the user knows to pick it.
                if (_grid.CurrentRow != null && !_grid.CurrentRow.IsNewRow)
                {
                    // Make sure the cell's own items contain the new name before setting
                    // its value, so the combo cell accepts it.
                    EnsureComboValueAccepted(_grid.CurrentRow.Cells[ColStrut] as DataGridViewComboBoxCell, fname);
                    _grid.CurrentRow.Cells[ColStrut].Value = fname;
                    // A family loaded from disk is an RFA, so the row's Source is forced to Family
                    // to match the list the Strut editor will offer.
                    _grid.CurrentRow.Cells[ColSource].Value = "Family";
                }
                else
                {
                    MessageBox.Show(this,
                        $"Family '{fname}' loaded into the project.\n\n" +
                        "Click a rule row, then click Load Strut Family again to attach this " +
                        "family to that rule — or just type the name in the Strut column.",
                        "Load Strut Family",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Resolve a sensible default folder for the OpenFileDialog: the FentaRel
        /// assembly's own Families\Hangers folder if present, otherwise Families,
        /// otherwise the assembly folder itself, otherwise Documents.
        /// </summary>
        private static string ResolveFentaRelFamilyFolder()
        {
            try
            {
                // Location can be empty for assemblies loaded from bytes; that case falls through
                // to Documents.
                string asmDir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    var hangerDir = System.IO.Path.Combine(asmDir, "Families", "Hangers");
                    if (System.IO.Directory.Exists(hangerDir)) return hangerDir;
                    var fams = System.IO.Path.Combine(asmDir, "Families");
                    if (System.IO.Directory.Exists(fams)) return fams;
                    if (System.IO.Directory.Exists(asmDir)) return asmDir;
                }
            }
            catch { /* fall through to Documents */ }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        // ------------------------------------------------------------------
        //  DATA BINDING
        // ------------------------------------------------------------------
        private void LoadSettings()
        {
            _chkAutoPlace.Checked = Settings.AutoPlaceEnabled;
            _chkSkipJoints.Checked = Settings.SkipRackAtJoints;
            // NumericUpDown.Value throws ArgumentOutOfRangeException for values outside 0..24, so
            // a stored buffer outside that range makes the constructor fail.
            _nudBuffer.Value = (decimal)Settings.StrutEdgeBufferInches;
            _nudClearance.Value = (decimal)Settings.StrutClearanceInches;

            // Rules are copied into a new list, so Settings.Rules is left alone until Save assigns
            // the edited list back.
            _rules = new BindingList<PipeRackRule>(Settings.Rules.ToList());
            _grid.Rows.Clear();
            foreach (var r in _rules) AddRowFromRule(r);
        }

        private void AddRowFromRule(PipeRackRule r)
        {
            // The value order must match the column order in BuildUI and the Col* constants.
            int idx = _grid.Rows.Add(new object[]
            {
                r.Name,
                r.SystemNameFilter,
                r.MinSizeInches,
                r.MaxSizeInches,
                r.MinPipeCount,
                r.MaxPipeCount,
                r.MaxPipeSpacingFeet,
                r.MaxSpanFeet,
                string.IsNullOrEmpty(r.Source) ? "Family" : r.Source,
                r.StrutName,
                r.ClampName,
                r.UseSeparateClamps
            });
            // Add the row's strut/clamp names to the cells' own combo items so values
            // that aren't in the column lists still display.
            EnsureComboValueAccepted(_grid.Rows[idx].Cells[ColStrut] as DataGridViewComboBoxCell, r.StrutName);
            EnsureComboValueAccepted(_grid.Rows[idx].Cells[ColClamp] as DataGridViewComboBoxCell, r.ClampName);
        }

        /// <summary>If <paramref name="value"/> is non-empty and not already an item on
        /// the cell's combobox, add it as an item so the cell's Value setter can accept it.</summary>
        private static void EnsureComboValueAccepted(DataGridViewComboBoxCell cell, string value)
        {
            if (cell == null || string.IsNullOrEmpty(value)) return;
            if (cell.Items.Contains(value)) return;
            cell.Items.Add(value);
        }

        /// <summary>Add a freshly-created family name to any Strut combo column's items
        /// (so the editor picks it up the next time the user opens one).</summary>
        private void AddFamilyNameToCombos(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            // The check ignores case, matching the case-insensitive de-duplication used when the
            // column lists were built.
            if (_strutFamilyNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
            _strutFamilyNames.Add(name);
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                if (col is DataGridViewComboBoxColumn c && c.Name == "StrutName" && !c.Items.Contains(name))
                    c.Items.Add(name);
            }
        }

        private DataGridViewTextBoxColumn MakeText(string header, string name, float weight, string tooltip)
        {
            return new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                Name = name,
                FillWeight = weight,
                ToolTipText = tooltip
            };
        }

        private DataGridViewComboBoxColumn MakeFamilyCombo(string header, string name, string tooltip,
                                                            List<string> items, float fillWeight = 13f)
        {
            var col = new DataGridViewComboBoxColumn
            {
                HeaderText = header,
                Name = name,
                FillWeight = fillWeight,
                ToolTipText = tooltip,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            // The blank item lets a cell hold an empty name without raising DataError.
            col.Items.Add("");   // allow blank
            if (items != null) foreach (var n in items) col.Items.Add(n);
            return col;
        }

        /// <summary>
        /// Push grid edits back into the rule list. Called from the Save button;
        /// EndEdit() commits the active cell first so a mid-edit value is captured.
        /// </summary>
        private void CommitGridToRules()
        {
            // EndEdit must run before reading cells; otherwise a value still being typed stays in
            // the editing control and the rule keeps the old text.
            _grid.EndEdit();
            // Rules are rebuilt from the grid rather than edited in place, which relies on grid
            // rows and _rules having the same order and count.
            _rules.Clear();
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                var row = _grid.Rows[i];
                if (row.IsNewRow) continue;
                bool hybrid = false;
                var hybridCell = row.Cells[ColHybrid].Value;
                // An unchecked Hybrid cell can hold null rather than false, so only an actual bool
                // true turns hybrid mode on.
                if (hybridCell is bool bHyb) hybrid = bHyb;
                _rules.Add(new PipeRackRule
                {
                    Name = (row.Cells[0].Value ?? "").ToString(),
                    SystemNameFilter = (row.Cells[1].Value ?? "").ToString(),
                    UseSeparateClamps = hybrid,
                    MinSizeInches = ParseD(row.Cells[2].Value),
                    MaxSizeInches = ParseD(row.Cells[3].Value),
                    MinPipeCount = (int)ParseD(row.Cells[4].Value),
                    MaxPipeCount = (int)ParseD(row.Cells[5].Value),
                    MaxPipeSpacingFeet = ParseD(row.Cells[6].Value),
                    MaxSpanFeet = ParseD(row.Cells[7].Value),
                    Source = (row.Cells[8].Value ?? "Family").ToString(),
                    StrutName = (row.Cells[9].Value ?? "").ToString(),
                    ClampName = (row.Cells[ColClamp].Value ?? "").ToString(),
                });
            }
        }

        /// <summary>
        /// Blank or unparsable text becomes 0, so a cleared Min Size or Max Pipes cell saves as 0
        /// rather than being rejected.
        /// </summary>
        private static double ParseD(object v)
        {
            if (v == null) return 0;
            double d; return double.TryParse(v.ToString(), out d) ? d : 0;
        }

        // ------------------------------------------------------------------
        //  HELPERS
        // ------------------------------------------------------------------
        private static Label MakeLabel(string text, int x, int y, int w)
        {
            return new Label
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, 20), AutoSize = false,
                Font = new Font("Segoe UI", 9f), BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static NumericUpDown MakeNud(int x, int y, int w, decimal min, decimal max, decimal val)
        {
            return new NumericUpDown
            {
                Location = new Point(x, y), Size = new Size(w, 22),
                Minimum = min, Maximum = max, Value = val,
                BorderStyle = BorderStyle.FixedSingle,
                DecimalPlaces = 1
            };
        }

        private static Button MakeBtn(string text, Color fill, Color fore, int x, int y, int w, int h)
        {
            return new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, h),
                BackColor = fill, ForeColor = fore, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
                FlatAppearance = { BorderSize = 0 }
            };
        }
    }
}
