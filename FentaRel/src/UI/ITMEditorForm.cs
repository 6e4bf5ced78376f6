/*
 * Two Windows Forms dialogs for Revit fabrication parts. ITMEditorForm lists the given parts in a
 * left grid. Selecting a row loads that part's parameters, from ITMService, into an editable grid
 * that can be filtered by name, and loads its connectors, each with a Spec dropdown, from
 * ConnectorDefaultService. Nothing is written to the model here: the Apply buttons stage parameter
 * edits into PendingChanges, and spec picks are staged into PendingConnectorChanges, both for the
 * caller to read once the dialog closes. SwapServiceForm lets the user pick one service id from a
 * supplied id-to-name dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace FentaRel.UI
{
    /// <summary>
    /// Dialog state flows one way: a part selection fills _allParams and _currentConnPart, the
    /// grids are built from those, and user edits are only recorded in the two public pending
    /// lists.
    /// </summary>
    public class ITMEditorForm : Form
    {
        /// <summary>
        /// Document used for the fabrication configuration lookup and handed to the connector
        /// service.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Every part the dialog works on; "Apply to All Parts" targets this whole list.
        /// </summary>
        private readonly IList<FabricationPart> _parts;
        /// <summary>
        /// Reads a part's parameters as a name-to-value dictionary, both for item labels and for
        /// the parameter grid.
        /// </summary>
        private readonly ITMService _service;
        private readonly ConnectorDefaultService _connSvc;

        private DataGridView gridParts;
        private DataGridView gridParams;
        private DataGridView gridConnectors;
        private TabControl tabsRight;
        private Label lblPartsCount;
        private Button btnApplyToAll, btnApplyToSelected, btnOK, btnCancel;
        private TextBox txtParamFilter;
        private Label lblFilter;

        // Tracks which part's connectors are currently displayed (also used as
        // the baseline for the per-service spec lookup).
        private FabricationPart _currentConnPart;
        /// <summary>
        /// Set while LoadConnectorsFor rebuilds the connector grid, so CellValueChanged events
        /// raised by its own cell assignments are ignored and are not staged as user picks.
        /// </summary>
        private bool _suppressConnEvents;

        // Parameter edits staged by the Apply buttons, applied by the caller at OK.
        public List<(string paramName, string newValue, List<ElementId> targets)> PendingChanges { get; } =
            new List<(string, string, List<ElementId>)>();

        // Every Spec assigned to a connector in this dialog goes through here.
        public List<(ElementId partId, int connectorIndex, int specId)> PendingConnectorChanges { get; } =
            new List<(ElementId, int, int)>();

        // Cache the per-service spec list so re-selecting a part of the
        // same service doesn't re-hit the Revit API.
        private readonly Dictionary<int, IList<ConnectorSpecItem>> _specsByService =
            new Dictionary<int, IList<ConnectorSpecItem>>();

        // Stores all loaded params for filtering
        private Dictionary<string, string> _allParams = new Dictionary<string, string>();

        /// <summary>
        /// BuildUI must run before LoadParts, because LoadParts fills gridParts and selects its
        /// first row, which can raise SelectionChanged and reach the parameter and connector grids.
        /// </summary>
        public ITMEditorForm(Document doc, IList<FabricationPart> parts, ITMService service)
        {
            _doc = doc;
            _parts = parts;
            _service = service;
            _connSvc = new ConnectorDefaultService(doc);
            BuildUI();
            LoadParts();
        }

        /// <summary>
        /// Layout uses fixed pixel positions with anchors for resizing. Both grids span y 32 to
        /// 512, so the button row at y 524 sits just below them.
        /// </summary>
        private void BuildUI()
        {
            // The title, the count label and the header all show the part count taken at
            // construction.
            Text = $"ITM Editor  —  {_parts.Count} part(s)";
            Size = new Size(1000, 600);
            MinimumSize = new Size(860, 580);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UITheme.Background;
            Font = UITheme.FontBody;

            // Parts count label
            lblPartsCount = new Label
            {
                Text = $"{_parts.Count} fabrication part(s) loaded",
                Location = new Point(12, 10),
                Size = new Size(340, 18),
                Font = UITheme.FontBold,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent
            };

            // Left grid - Parts list
            gridParts = new DataGridView
            {
                Location = new Point(12, 32),
                Size = new Size(340, 480),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                MultiSelect = true
            };
            // Styling is applied before the columns are added; the parts grid stays read-only and
            // multi-select so several rows can be targeted by "Apply to Selected Parts".
            UITheme.StyleGrid(gridParts);

            gridParts.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "ID",
                FillWeight = 15
            });
            gridParts.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Service",
                FillWeight = 40
            });
            gridParts.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Item",
                FillWeight = 45
            });
            // Every selection change reloads the right-hand tabs for the first selected row.
            gridParts.SelectionChanged += GridParts_SelectionChanged;

            // Right panel tabs (parameters + connectors)
            tabsRight = new TabControl
            {
                Location = new Point(366, 32), // 12 + 340 + 14 gap
                Size = new Size(606, 480),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                Font = UITheme.FontBody
            };

            // The parameters tab holds the filter label, the filter box and the parameter grid.
            var tabPagesList = new TabPage("Parameters") { BackColor = UITheme.Background };

            lblFilter = new Label
            {
                Text = "Filter parameters:",
                Location = new Point(8, 8),
                Size = new Size(130, 18),
                Font = UITheme.FontBody,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent
            };

            txtParamFilter = new TextBox
            {
                Location = new Point(140, 5),
                Size = new Size(180, 22),
                Font = UITheme.FontBody,
                BackColor = UITheme.Background,
                ForeColor = UITheme.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Each keystroke re-filters, and this rebuilds the parameter rows from the loaded
            // values.
            txtParamFilter.TextChanged += (s, e) => FilterParams();

            // The initial size comes from the tab page's client area at construction; after that
            // the four-side anchor keeps the grid stretched with the tab.
            gridParams = new DataGridView
            {
                Location = new Point(4, 36),
                Size = new Size(tabPagesList.ClientSize.Width - 8,
                               tabPagesList.ClientSize.Height - 40),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false
            };
            UITheme.StyleGrid(gridParams);
            // Set after StyleGrid so the grid-level value here is the one in force; per-column
            // ReadOnly still keeps the Parameter column locked and only Value editable.
            gridParams.ReadOnly = false;

            gridParams.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Parameter",
                ReadOnly = true,
                FillWeight = 40
            });
            gridParams.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Value",
                ReadOnly = false,
                FillWeight = 60
            });

            // The grid is added first and then the filter controls, which sit above it in the
            // 36-pixel strip at the top of the tab.
            tabPagesList.Controls.Add(gridParams);
            tabPagesList.Controls.Add(lblFilter);
            tabPagesList.Controls.Add(txtParamFilter);

            var tabConnectors = new TabPage("Connectors")
            {
                BackColor = UITheme.Background
            };

            // EditOnEnter puts a cell into edit mode as soon as it gets focus, so a Spec dropdown
            // can be opened with one click.
            gridConnectors = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            UITheme.StyleGrid(gridConnectors);
            gridConnectors.ReadOnly = false;

            // Columns laid out so that the spec dropdown gets the lion's share
            // of the width — spec names can be long.
            gridConnectors.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colIndex",
                HeaderText = "#",
                ReadOnly = true,
                FillWeight = 6,
            });
            gridConnectors.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colType",
                HeaderText = "Type",
                ReadOnly = true,
                FillWeight = 14,
            });
            gridConnectors.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colShape",
                HeaderText = "Shape",
                ReadOnly = true,
                FillWeight = 14,
            });
            gridConnectors.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "colSize",
                HeaderText = "Size",
                ReadOnly = true,
                FillWeight = 18,
            });
            gridConnectors.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "colConnected",
                HeaderText = "Connected",
                ReadOnly = true,
                FillWeight = 10,
            });
            // The items are not set here; LoadConnectorsFor refills this column's list for each
            // part's service.
            var specCol = new DataGridViewComboBoxColumn
            {
                Name = "colSpec",
                HeaderText = "Spec",
                ReadOnly = false,
                FillWeight = 38,
                FlatStyle = FlatStyle.Flat,
            };
            gridConnectors.Columns.Add(specCol);
            // Only changes in the Spec column are acted on; the handler filters by column name.
            gridConnectors.CellValueChanged += GridConnectors_CellValueChanged;
            // Silently drop illegal values instead of letting the default
            // DataError dialog pop up.
            gridConnectors.DataError += (s, e) => { e.ThrowException = false; };
            // The connector grid fills its whole tab, with no filter strip.
            tabConnectors.Controls.Add(gridConnectors);

            tabsRight.TabPages.Add(tabPagesList);
            tabsRight.TabPages.Add(tabConnectors);

            // Bottom buttons (fixed at bottom of dialog)
            int btnY = 524;
            // Apply buttons sit at the bottom left, and Cancel and OK at the bottom right, each
            // anchored so it follows its corner when the form is resized.
            btnApplyToSelected = UITheme.SecondaryBtn("Apply to Selected Parts", 12, btnY, 175, 32);
            btnApplyToSelected.Click += BtnApplyToSelected_Click;

            btnApplyToAll = UITheme.PrimaryBtn("Apply to All Parts", 195, btnY, 150, 32);
            btnApplyToAll.Click += BtnApplyToAll_Click;

            btnCancel = UITheme.SecondaryBtn("Cancel", 780, btnY, 80, 32);
            // Cancel closes with DialogResult.Cancel; anything already staged stays in the pending
            // lists, and the caller decides from the result whether to use them.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            btnOK = UITheme.SuccessBtn("OK", 868, btnY, 100, 32);
            btnOK.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            btnApplyToSelected.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnApplyToAll.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Controls.AddRange(new Control[]
            {
                lblPartsCount, gridParts,
                tabsRight,
                btnApplyToSelected, btnApplyToAll, btnCancel, btnOK
            });

            // Enter triggers OK and Escape triggers Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            // Theme and header are applied after all controls are added, so they reach the whole
            // control set.
            UITheme.Apply(this);
            UITheme.AddHeader(this, "ITM Editor", $"Bulk-edit parameters across {_parts.Count} fabrication part(s)", UITheme.Accent);
        }

        /// <summary>
        /// Fills the parts grid with one row per part, showing id, service name and item label, and
        /// keeps the part object in the row's Tag for later handlers.
        /// </summary>
        private void LoadParts()
        {
            // Resolve service names per id once up front — a single mixed
            // selection can span several services.
            FabricationConfiguration fabConfig = null;
            try
            {
                // If the configuration cannot be read, fabConfig stays null and every service cell
                // shows the numeric id.
                fabConfig = FabricationConfiguration.GetFabricationConfiguration(_doc);
            }
            catch { /* best effort - column falls back to numeric id */ }

            foreach (FabricationPart p in _parts)
            {
                // A service id of 12 with no configuration, or with no service found for that id,
                // shows as "12".
                string serviceName = fabConfig?.GetService(p.ServiceId)?.Name ?? p.ServiceId.ToString();

                // The friendly item label is the FAB_ItemDescription parameter,
                // falling back to the item custom id.
                string itemLabel = null;
                try
                {
                    // Parameters are read once per part here only to build the label; they are
                    // read again when the part is selected.
                    var paramsForPart = _service.GetParameters(p);
                    if (paramsForPart != null
                        && paramsForPart.TryGetValue("FAB_ItemDescription", out string fabDesc)
                        && !string.IsNullOrWhiteSpace(fabDesc))
                    {
                        itemLabel = fabDesc;
                    }
                }
                catch { /* fall back below */ }
                // An empty or whitespace description, or a failed read, falls back to the item
                // custom id.
                if (string.IsNullOrEmpty(itemLabel))
                    itemLabel = p.ItemCustomId.ToString();

                int row = gridParts.Rows.Add();
                // The element id's Value is shown, not the ElementId object itself.
                gridParts.Rows[row].Cells[0].Value = p.Id.Value;
                // Service column shows the human-readable name; the item
                // column shows the FAB_ItemDescription parameter.
                gridParts.Rows[row].Cells[1].Value = serviceName;
                gridParts.Rows[row].Cells[2].Value = itemLabel;
                // The Tag is how the selection and Apply handlers get back to the FabricationPart.
                gridParts.Rows[row].Tag = p;
            }
            // Selecting the first row makes the right-hand tabs show a part on opening.
            if (gridParts.Rows.Count > 0)
                gridParts.Rows[0].Selected = true;
        }

        /// <summary>
        /// With several rows selected, only the first entry of SelectedRows is shown, and its
        /// parameters become the baseline that CollectChanges compares against.
        /// </summary>
        private void GridParts_SelectionChanged(object sender, EventArgs e)
        {
            if (gridParts.SelectedRows.Count == 0) return;

            var part = gridParts.SelectedRows[0].Tag as FabricationPart;
            if (part == null) return;

            var parms = _service.GetParameters(part);
            // _allParams serves both as the source for the filtered grid rows and as the set of
            // loaded values used to detect edits.
            _allParams = parms;
            FilterParams();

            // Also populate the connector view for the newly selected part
            LoadConnectorsFor(part);
        }

        /// <summary>
        /// Rows are rebuilt from _allParams, which holds the loaded values, so an edit not yet
        /// staged by an Apply button is replaced by the loaded value when the filter text or the
        /// selected part changes.
        /// </summary>
        private void FilterParams()
        {
            // Matching is a lower-cased substring test on the parameter name only; for example,
            // "desc" matches "FAB_ItemDescription".
            var filter = txtParamFilter.Text.ToLower();
            gridParams.Rows.Clear();

            foreach (var kvp in _allParams)
            {
                // Apply filter - show all if no filter text
                if (string.IsNullOrEmpty(filter) ||
                    kvp.Key.ToLower().Contains(filter))
                {
                    int r = gridParams.Rows.Add();
                    gridParams.Rows[r].Cells[0].Value = kvp.Key;
                    gridParams.Rows[r].Cells[1].Value = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Shows the connectors of one part and offers, for every row, the same spec list of that
        /// part's service.
        /// </summary>
        private void LoadConnectorsFor(FabricationPart part)
        {
            if (gridConnectors == null)
                return;

            // The try/finally clears the flag even if filling the grid throws, so later user picks
            // are not ignored.
            _suppressConnEvents = true;
            try
            {
                gridConnectors.Rows.Clear();
                _currentConnPart = part;

                IList<PartConnectorInfo> connectors;
                try
                {
                    // A null result or a failing read both give an empty grid rather than an
                    // error.
                    connectors = _connSvc.GetLiveConnectorsOnPart(part) ?? new List<PartConnectorInfo>();
                }
                catch
                {
                    connectors = new List<PartConnectorInfo>();
                }

                var specs = GetSpecsForService(part.ServiceId);
                // The empty first entry lets the dropdown show a connector whose current spec is
                // not in the list.
                var specNames = new List<string> { "" };
                foreach (var s in specs) specNames.Add(s.Description);

                var specCol = (DataGridViewComboBoxColumn)gridConnectors.Columns["colSpec"];
                // The combo column's item list is shared by all of its rows, so it is replaced as
                // a whole for each part.
                specCol.Items.Clear();
                foreach (var n in specNames) specCol.Items.Add(n);

                foreach (var c in connectors)
                {
                    int r = gridConnectors.Rows.Add();
                    var row = gridConnectors.Rows[r];
                    row.Tag = c;
                    row.Cells["colIndex"].Value = c.Index;
                    row.Cells["colType"].Value = c.ConnectorType;
                    row.Cells["colShape"].Value = c.Shape;
                    row.Cells["colSize"].Value = FormatConnectorSize(c);
                    row.Cells["colConnected"].Value = c.IsConnected;

                    string cur = c.CurrentSpecName ?? "";
                    // A current spec name missing from the list is shown as blank, since a value
                    // the combo cannot hold would raise DataError.
                    row.Cells["colSpec"].Value = specNames.Contains(cur) ? cur : "";
                }
            }
            finally
            {
                _suppressConnEvents = false;
            }
        }

        /// <summary>
        /// Returns the spec list of a service, asking the connector service once per service id for
        /// the life of the dialog.
        /// </summary>
        private IList<ConnectorSpecItem> GetSpecsForService(int serviceId)
        {
            if (_specsByService.TryGetValue(serviceId, out var cached))
                return cached;

            IList<ConnectorSpecItem> specs;
            try
            {
                specs = _connSvc.GetObservedConnectorSpecs(serviceId, "") ?? new List<ConnectorSpecItem>();
            }
            catch
            {
                specs = new List<ConnectorSpecItem>();
            }
            // An empty list from a failed lookup is cached too, so the lookup for that service is
            // not retried while the dialog is open.
            _specsByService[serviceId] = specs;
            return specs;
        }

        /// <summary>
        /// Turns a Spec pick into at most one staged entry per part and connector index.
        /// </summary>
        private void GridConnectors_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_suppressConnEvents) return;
            if (_currentConnPart == null) return;
            if (e.RowIndex < 0) return;
            if (gridConnectors.Columns[e.ColumnIndex].Name != "colSpec") return;

            var row = gridConnectors.Rows[e.RowIndex];
            if (!(row.Tag is PartConnectorInfo info)) return;

            string newName = row.Cells["colSpec"].Value as string ?? "";
            // Choosing the blank entry stages nothing and leaves any change already staged for
            // that connector.
            if (string.IsNullOrEmpty(newName)) return;
            // Re-picking the connector's current spec stages nothing and drops any change already
            // staged for this connector. The match ignores case, the same as the lookup below.
            if (string.Equals(newName, info.CurrentSpecName, StringComparison.OrdinalIgnoreCase))
            {
                PendingConnectorChanges.RemoveAll(p =>
                    p.partId == _currentConnPart.Id && p.connectorIndex == info.Index);
                return;
            }

            var specs = GetSpecsForService(_currentConnPart.ServiceId);
            // If two specs share a description, the first one in the list is used.
            var picked = specs.FirstOrDefault(s =>
                string.Equals(s.Description, newName, StringComparison.OrdinalIgnoreCase));
            // A name not found in the list, or a spec id of zero or less, is ignored.
            if (picked == null || picked.SpecId <= 0) return;

            // The remove-then-add keeps the last pick only; for example, picking spec A and then
            // spec B for connector 2 leaves one entry with B's id.
            PendingConnectorChanges.RemoveAll(p =>
                p.partId == _currentConnPart.Id && p.connectorIndex == info.Index);
            PendingConnectorChanges.Add((_currentConnPart.Id, info.Index, picked.SpecId));
        }

        /// <summary>
        /// Formats a connector's size in inches from lengths in feet, preferring a positive radius
        /// as a diameter and otherwise width by height; with neither, it gives an empty string.
        /// </summary>
        private static string FormatConnectorSize(PartConnectorInfo c)
        {
            if (c.Radius.HasValue && c.Radius.Value > 0)
            {
                // Revit internal length unit is feet — radius × 24 gives the diameter in inches.
                return $"⌀ {c.Radius.Value * 24.0:0.##}\"";
            }
            // For example, a width of 0.5 and a height of 0.25 give 6" × 3"; if either value is
            // missing, the result is empty.
            if (c.Width.HasValue && c.Height.HasValue)
            {
                return $"{c.Width.Value * 12.0:0.##}\" × {c.Height.Value * 12.0:0.##}\"";
            }
            return "";
        }

        /// <summary>
        /// Targets are the parts of all selected rows, while the staged values come from the grid
        /// showing the first selected part.
        /// </summary>
        private void BtnApplyToSelected_Click(object sender, EventArgs e)
        {
            var targets = gridParts.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Tag as FabricationPart)
                .Where(p => p != null).ToList();
            CollectChanges(targets);
        }

        private void BtnApplyToAll_Click(object sender, EventArgs e)
        {
            // Copies the list so the staged targets do not depend on later use of _parts.
            CollectChanges(_parts.ToList());
        }

        /// <summary>
        /// Stages one entry for each parameter row whose value differs from the loaded value, all
        /// of them targeting the same part ids.
        /// </summary>
        private void CollectChanges(IList<FabricationPart> targets)
        {
            int staged = 0;
            // Only rows currently in the grid are read, so parameters hidden by the filter are
            // never staged.
            foreach (DataGridViewRow row in gridParams.Rows)
            {
                if (row.Cells[0].Value == null || row.Cells[1].Value == null)
                    continue;
                string paramName = row.Cells[0].Value.ToString();
                string newValue = row.Cells[1].Value.ToString();

                // Only stage values the user actually edited. The parameter table
                // is pre-populated with every param the sample part has, so
                // unchanged values are skipped.
                string original;
                // A row whose name is not in _allParams, or a null _allParams, is staged whatever
                // its value.
                if (_allParams == null || !_allParams.TryGetValue(paramName, out original) || original != newValue)
                {
                    // Each staged entry gets its own id list built from the targets.
                    var elementIds = targets.Select(p => p.Id).ToList();
                    // Entries are appended and never merged, so clicking Apply twice stages the
                    // same edit twice.
                    PendingChanges.Add((paramName, newValue, elementIds));
                    staged++;
                }
            }

            // Always give feedback -- a silent no-op after clicking a button
            // looks identical to a broken button, and the most common cause is
            // simply that nothing was edited yet.
            if (staged == 0)
            {
                MessageBox.Show("No values were edited, so nothing was staged. " +
                                "Change a value in the grid first.",
                                "ITM Editor",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                return;
            }
            // The message reports the count of edited rows and the count of target parts, for
            // example "Staged 2 edited value(s) for 5 part(s)".
            MessageBox.Show($"Staged {staged} edited value(s) for {targets.Count} part(s). " +
                            "Click OK to apply.",
                            "ITM Editor",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
        }
    }

    // Service swap dialog
    public class SwapServiceForm : Form
    {
        /// <summary>
        /// Stays 0 unless an item was selected when Swap was clicked.
        /// </summary>
        public int SelectedServiceId { get; private set; }

        /// <summary>
        /// Builds a fixed-size dialog whose dropdown lists one entry per dictionary pair, in the
        /// dictionary's enumeration order.
        /// </summary>
        public SwapServiceForm(Dictionary<int, string> services)
        {
            Text = "Swap Fabrication Service";
            ClientSize = new Size(360, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            BackColor = UITheme.Background;
            Font = UITheme.FontBody;

            var lbl = new Label
            {
                Text = "Select new service:",
                Location = new Point(12, 16),
                Size = new Size(140, 20),
                Font = UITheme.FontBody,
                ForeColor = UITheme.TextPrimary,
                BackColor = System.Drawing.Color.Transparent
            };

            var cmb = new ComboBox
            {
                Location = new Point(158, 13),
                Size = new Size(180, 22),
                Font = UITheme.FontBody,
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            foreach (var kvp in services)
                cmb.Items.Add(new ServiceItem(kvp.Key, kvp.Value));
            // The first entry is preselected, so Swap with a non-empty list always yields an id.
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;

            var btnOK = UITheme.PrimaryBtn("Swap", 158, 80, 90, 32);
            btnOK.Click += (s, e) =>
            {
                // With an empty list SelectedItem is null, and Swap still closes with OK while
                // SelectedServiceId stays 0.
                var svc = cmb.SelectedItem as ServiceItem;
                if (svc != null)
                    SelectedServiceId = svc.Id;
                DialogResult = DialogResult.OK;
                Close();
            };

            var btnCancel = UITheme.SecondaryBtn("Cancel", 256, 80, 90, 32);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { lbl, cmb, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            UITheme.Apply(this);
            // Theme and header are applied after the controls are added, as in the editor dialog.
            UITheme.AddHeader(this, "Swap Fabrication Service", "Re-assign selected parts to a different service", UITheme.Accent);
        }

    }
}
