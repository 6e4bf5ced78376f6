/*
 * Collects dimensioning options from the user in a WinForms dialog over a Revit document and hands
 * them back as a DimensionSettings snapshot. The constructor reads the document's loaded links and
 * builds every control. OnShown then fits the window to the monitor, fills the link list and
 * applies settings queued through ApplyPreviousSettings, or else those read from a per-user JSON
 * file. Each bottom or section button closes the dialog with its own DialogResult (OK, Yes, Retry,
 * Abort, Cancel), so the code that opened the form can tell which action was chosen.
 * ApplySelection and ApplyPickedWalls accept element ids picked in the model, and Create writes
 * part of the chosen options back to the JSON file.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Models;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace FentaRel.UI
{
    public class DimensionSetupForm : Form
    {
        /// <summary>
        /// Stays null until Create or Drop Points Only passes validation and fills it from
        /// BuildSettings, so a Cancel, Retry or Abort close leaves it null.
        /// </summary>
        public DimensionSettings? Settings { get; private set; }

        // ── Controls (reference) ──────────────────────────────────────────
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Filled once in the constructor by CollectLinks and never refreshed; PopulateLinkList
        /// mirrors it into the list box and SyncLinkList checks its count.
        /// </summary>
        private readonly List<RevitLinkInstance>     _links;
        // Parts chosen before this form opens or via ApplySelection()
        private List<ElementId>  _selectedIds;
        // Settings queued by ApplyPreviousSettings() before OnShown fires
        private DimensionSettings? _pendingRestore;

        /// <summary>
        /// These four share radPanel and the next two share srcPanel; WinForms makes radio buttons
        /// mutually exclusive per parent container, so the separate panels keep reference type and
        /// source as independent choices.
        /// </summary>
        private RadioButton _radWalls, _radGrids, _radStudWalls, _radPickWalls;
        private RadioButton _radHost, _radLinked;
        private CheckBox    _chkIncludeHost;
        private ListBox     _lstLinks;
        private Label       _lblNoLinks;
        private Button      _btnPickWalls;
        private Label       _lblPickCount;
        private RadioButton _radContinuous, _radBaseline;
        private PictureBox  _pbDiagram;
        private RadioButton _radDirX, _radDirY, _radDirBoth, _radDirAligned;
        private ComboBox    _cboAnchor;
        private ComboBox    _cboWallReference;
        private CheckBox    _chkColor;
        private Panel       _pnlColorSwatch;
        private CheckBox    _chkFabParts, _chkPipes, _chkDucts, _chkFittings,
                            _chkAccessories, _chkEquipment, _chkSloped, _chkVertical;
        private CheckBox    _chkLayoutPoints;
        private Button      _btnDropPointsOnly;
        /// <summary>
        /// Wall ids handed in through ApplyPickedWalls or a restored snapshot; Create refuses to
        /// proceed with Pick Walls checked while this is empty.
        /// </summary>
        private List<ElementId> _pickedWallIds = new();
        private RadioButton _radEntireView, _radManual;
        private Button      _btnSelect;
        private Label       _lblSelCount;
        private Button      _btnCreate, _btnCancel;
        /// <summary>
        /// Starts as RGB (0, 100, 200) and is only used in settings while the override checkbox is
        /// on; the swatch dialog or a restored snapshot can replace it.
        /// </summary>
        private Color _dimColor = Color.FromArgb(0, 100, 200);
        /// <summary>
        /// Set while PopulateLinkList rewrites the list box so that its programmatic SelectedIndex
        /// change does not switch the source to Linked model.
        /// </summary>
        private bool _populatingLinks;

        // ── Constructor ───────────────────────────────────────────────────
        public DimensionSetupForm(
            Autodesk.Revit.DB.Document doc,
            List<ElementId>? preSelectedIds = null)
        {
            // The document is kept for SyncElementTypeChecks, which resolves selected ids into
            // elements.
            _doc         = doc;
            _selectedIds = preSelectedIds ?? new();
            // Links are read before BuildUI, but the list box is only filled later in OnShown.
            _links       = CollectLinks(doc);
            BuildUI();
        }

        // ── Build UI ──────────────────────────────────────────────────────
        private void BuildUI()
        {
            Text            = "Dimension Settings";
            ClientSize      = new Size(880, 690);
            MinimumSize     = new Size(780, 460);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = UITheme.Background;
            Font            = UITheme.FontBody;

            // ── Three columns: Reference, Dimension Type, Scope ────────────
            var refSec = MakeSection("Reference", "Measure from walls or grid lines", 12, 80, 262, 300);
            SectionLabel("Reference type:", 12, 44, refSec);

            // A transparent sub-panel keeps the four reference radios in their own exclusive
            // group, separate from the Source radios in the same section.
            var radPanel = new Panel { Location = new Point(12, 60), Size = new Size(238, 100), BackColor = Color.Transparent };
            refSec.Controls.Add(radPanel);
            _radWalls     = Radio("Walls",                     new Point(12, 2),  radPanel);
            _radGrids     = Radio("Grids",                     new Point(12, 22), radPanel);
            _radStudWalls = Radio("Stud Walls  (auto-detect)", new Point(12, 44), radPanel);
            _radPickWalls = Radio("Pick Walls…",               new Point(12, 66), radPanel);
            // Walls is the default reference type; RestorePendingSettings may replace it once the
            // dialog is shown.
            _radWalls.Checked = true;
            _btnPickWalls = UITheme.SecondaryBtn("▶  Pick…", 130, 64, 80, 22);
            _btnPickWalls.Font    = new Font("Segoe UI", 8f, FontStyle.Bold);
            _btnPickWalls.Enabled = false;
            // Abort marks the pick-walls request; the dialog closes so the model can be picked,
            // and the resulting ids come back through ApplyPickedWalls.
            _btnPickWalls.Click  += (_, _) => { DialogResult = DialogResult.Abort; Close(); };
            radPanel.Controls.Add(_btnPickWalls);
            _lblPickCount = new Label
            {
                Text      = "",
                Location  = new Point(30, 86),
                Size      = new Size(202, 14),
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent,
                Font      = UITheme.FontSmall,
            };
            radPanel.Controls.Add(_lblPickCount);
            // The Pick button is usable only while Pick Walls is the chosen reference type.
            _radPickWalls.CheckedChanged += (__, _) => _btnPickWalls.Enabled = _radPickWalls.Checked;

            SectionLabel("Source:", 12, 160, refSec);
            var srcPanel = new Panel { Location = new Point(12, 176), Size = new Size(238, 44), BackColor = Color.Transparent };
            refSec.Controls.Add(srcPanel);
            _radHost   = Radio("Host model",   new Point(12, 2),  srcPanel);
            _radLinked = Radio("Linked model:", new Point(12, 22), srcPanel);
            _radHost.Checked = true;

            _lstLinks = new ListBox
            {
                Location    = new Point(12, 220),
                Size        = new Size(238, 44),
                BackColor   = UITheme.Surface,
                ForeColor   = UITheme.TextPrimary,
                Font        = UITheme.FontBody,
                BorderStyle = BorderStyle.FixedSingle,
                SelectionMode = SelectionMode.One,
                Enabled     = false,
            };
            // Choosing a link in the list also switches the source to Linked model, unless
            // PopulateLinkList is filling the list at that moment.
            _lstLinks.SelectedIndexChanged += (_, _) =>
            {
                if (!_populatingLinks && _lstLinks.SelectedIndex >= 0)
                    _radLinked.Checked = true;
            };
            refSec.Controls.Add(_lstLinks);

            // Starts disabled and unchecked; SyncLinkList enables it only for a linked source with
            // at least one link and Pick Walls not chosen.
            _chkIncludeHost = ElemTypeChk("Also use host model", 12, 270, refSec, false);
            _chkIncludeHost.Enabled = false;

            // Drawn over nearly the same spot as the link list and shown only when Linked model is
            // chosen but no loaded links exist.
            _lblNoLinks = new Label
            {
                Text      = "No linked models are loaded.",
                Location  = new Point(12, 222),
                Size      = new Size(238, 36),
                ForeColor = Color.FromArgb(180, 110, 110),
                BackColor = Color.Transparent,
                Font      = UITheme.FontSmall,
                Visible   = false,
            };
            refSec.Controls.Add(_lblNoLinks);

            // Both radios are wired because a radio raises CheckedChanged when it is unchecked as
            // well as when checked, so either handler re-evaluates the link controls.
            _radHost.CheckedChanged   += (_, _) => SyncLinkList();
            _radLinked.CheckedChanged += (_, _) => SyncLinkList();
            Controls.Add(refSec);

            int col2X = 282;
            var typeSec = MakeSection("Dimension Type", "How segment lengths are measured", col2X, 80, 262, 300);
            _radContinuous = Radio("Continuous  (chain)", new Point(12, 44), typeSec);
            _radContinuous.Checked = true;
            SmallMuted("Ref → A → B → C → D\nStandard shop-drawing chain", new Point(30, 64), new Size(224, 32), typeSec);
            _radBaseline = Radio("Baseline  (all from datum)", new Point(12, 104), typeSec);
            SmallMuted("Ref→A,  Ref→B,  Ref→C\nAll segments measure from same datum", new Point(30, 124), new Size(224, 32), typeSec);

            // Mini diagram
            _pbDiagram = new PictureBox
            {
                Location    = new Point(12, 166),
                Size        = new Size(238, 54),
                BackColor   = UITheme.GridAlt,
                BorderStyle = BorderStyle.FixedSingle,
            };
            // The preview is redrawn whenever Continuous or Baseline changes, so it always shows
            // the chosen mode.
            _pbDiagram.Paint += PbDiagram_Paint;
            typeSec.Controls.Add(_pbDiagram);

            SectionLabel("Targets", 12, 232, typeSec);
            _cboAnchor = new ComboBox
            {
                Location      = new Point(76, 226),
                Size          = new Size(174, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // Index 0 maps to Connectors and index 1 to Centerline in BuildSettings and
            // RestorePendingSettings; the item order must stay in step with those checks.
            _cboAnchor.Items.AddRange(new object[] { "Connectors / ends", "Centerline" });
            _cboAnchor.SelectedIndex = 0;
            typeSec.Controls.Add(_cboAnchor);

            SectionLabel("Walls", 12, 266, typeSec);
            _cboWallReference = new ComboBox
            {
                Location      = new Point(76, 260),
                Size          = new Size(174, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // The four items are cast straight to DimWallReference by index, which is why both
            // BuildSettings and RestorePendingSettings clamp to 0..3.
            _cboWallReference.Items.AddRange(new object[]
            {
                "Wall centerlines",
                "Wall faces",
                "Center of core",
                "Faces of core",
            });
            _cboWallReference.SelectedIndex = 0;
            typeSec.Controls.Add(_cboWallReference);

            // A wall reference mode does nothing for grid references, so the combo is greyed out
            // while Grids is chosen.
            _radGrids.CheckedChanged += (__, _) => _cboWallReference.Enabled = !_radGrids.Checked;
            _radContinuous.CheckedChanged += (__, _) => _pbDiagram.Invalidate();
            _radBaseline.CheckedChanged += (__, _) => _pbDiagram.Invalidate();
            Controls.Add(typeSec);

            // The third column starts after the second column's width plus an 8 px gap: 282 + 262
            // + 8 = 552.
            int col3X = col2X + 262 + 8;
            var scopeSec = MakeSection("Element Scope", "Which elements to dimension", col3X, 80, 262, 300);
            _radEntireView = Radio("Entire View", new Point(12, 44), scopeSec);
            _radEntireView.Checked = true;
            SmallMuted("All checked element types\nvisible in the active view", new Point(30, 64), new Size(224, 32), scopeSec);
            _radManual = Radio("Manual Selection", new Point(12, 104), scopeSec);
            SmallMuted("Pick specific parts to dimension\n(multi-select OK)", new Point(30, 124), new Size(224, 32), scopeSec);
            _btnSelect = UITheme.SecondaryBtn("▶  Select Parts…", 12, 166, 170, 32);
            _btnSelect.Enabled = false;
            _btnSelect.Font    = new Font("Segoe UI", 9f, FontStyle.Bold);
            // Retry marks the select-parts request; the chosen ids come back through
            // ApplySelection.
            _btnSelect.Click  += (_, _) => { DialogResult = DialogResult.Retry; Close(); };
            scopeSec.Controls.Add(_btnSelect);
            _lblSelCount = new Label
            {
                Text      = "0 parts selected",
                Location  = new Point(12, 205),
                Size      = new Size(238, 18),
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent,
                Font      = UITheme.FontSmall,
            };
            scopeSec.Controls.Add(_lblSelCount);

            // Two handlers keep the Select button in step from either side of the Entire View /
            // Manual pair.
            _radEntireView.CheckedChanged += (__, _) => _btnSelect.Enabled = !_radEntireView.Checked;
            _radManual.CheckedChanged     += (__, _) => _btnSelect.Enabled = _radManual.Checked;
            Controls.Add(scopeSec);

            // ── Dimension Direction strip ──────────────────────────────────
            int dirY = 390;
            var dirStrip = new Panel
            {
                Location = new Point(12, dirY), Size = new Size(802, 54),
                BackColor = UITheme.Background,
            };
            dirStrip.Controls.Add(new Label
            {
                Text = "Dimension Direction:",
                Location = new Point(12, 16), AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9f),
                ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent,
            });
            // All four direction radios sit in dirStrip, so they form one exclusive group;
            // BuildSettings treats any case other than X, Y or Aligned as Both.
            _radDirX       = DirRadio("Horizontal (X)",  new Point(178, 14), dirStrip);
            _radDirY       = DirRadio("Vertical (Y)",    new Point(340, 14), dirStrip);
            _radDirBoth    = DirRadio("Both",            new Point(490, 14), dirStrip);
            _radDirAligned = DirRadio("Aligned to wall/grid", new Point(580, 14), dirStrip);
            // Both is the default direction; a snapshot restored in OnShown replaces it.
            _radDirBoth.Checked = true;
            Controls.Add(dirStrip);

            // ── Scope strip ────────────────────────────────────────────────
            int botY = dirY + 58;
            var scopeStrip = new Panel
            {
                Location = new Point(12, botY), Size = new Size(802, 56),
                BackColor = UITheme.Background,
            };
            scopeStrip.Controls.Add(new Label
            {
                Text = "Element Types:",
                Location = new Point(12, 4), AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9f),
                ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent,
            });
            // Row 1: element category checkboxes
            int chkX = 12;
            // chkX steps by each label's width so the boxes sit at 12, 112, 190, 268, 358 and 468;
            // all but Equipment start checked.
            _chkFabParts  = ElemTypeChk("Fab Parts",  chkX,       24, scopeStrip, true);  chkX += 100;
            _chkPipes     = ElemTypeChk("Pipes",       chkX,       24, scopeStrip, true);  chkX += 78;
            _chkDucts     = ElemTypeChk("Ducts",       chkX,       24, scopeStrip, true);  chkX += 78;
            _chkFittings  = ElemTypeChk("Fittings",    chkX,       24, scopeStrip, true);  chkX += 90;
            _chkAccessories = ElemTypeChk("Accessories", chkX,      24, scopeStrip, true); chkX += 110;
            _chkEquipment = ElemTypeChk("Equipment",   chkX,       24, scopeStrip, false);
            // Sloped and Vertical are placed from the strip's right edge: 802 - 198 = 604 and 802
            // - 105 = 697.
            _chkSloped    = new CheckBox { Text = "Sloped",    Location = new Point(scopeStrip.Width - 198, 24), AutoSize = true, Font = UITheme.FontBody, ForeColor = UITheme.TextMuted, BackColor = Color.Transparent, Checked = true };
            _chkVertical  = new CheckBox   { Text = "Vertical",  Location = new Point(scopeStrip.Width - 105, 24), AutoSize = true, Font = UITheme.FontBody, ForeColor = UITheme.TextMuted, BackColor = Color.Transparent, Checked = true };
            scopeStrip.Controls.Add(_chkSloped);
            scopeStrip.Controls.Add(_chkVertical);
            Controls.Add(scopeStrip);

            // ── Layout points strip ────────────────────────────────────────
            int layoutY = botY + 60;
            var layoutStrip = new Panel
            {
                Location = new Point(12, layoutY), Size = new Size(802, 42),
                BackColor = UITheme.Background,
            };
            _chkLayoutPoints = new CheckBox
            {
                Text      = "Use Layout Points (FF_Point)  —  drops reference points at pipe centers",
                Location  = new Point(12, 10),
                AutoSize  = true,
                Font      = new Font("Segoe UI Semibold", 9f),
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent,
                Checked   = false,
            };
            layoutStrip.Controls.Add(_chkLayoutPoints);
            Controls.Add(layoutStrip);

            // ── Dimension color strip ──────────────────────────────────────
            int colorY = layoutY + 44;
            var colorStrip = new Panel
            {
                Location = new Point(12, colorY), Size = new Size(802, 54),
                BackColor = UITheme.Background,
            };
            _chkColor = new CheckBox
            {
                Text      = "Override dimension color:",
                Location  = new Point(12, 16),
                AutoSize  = true,
                Font      = new Font("Segoe UI Semibold", 9f),
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent,
                Checked   = false,
            };
            // Both the swatch and its hint label follow this checkbox; the hint gets its own
            // handler further down.
            _chkColor.CheckedChanged += (__, _) => _pnlColorSwatch.Visible = _chkColor.Checked;
            colorStrip.Controls.Add(_chkColor);

            _pnlColorSwatch = new Panel
            {
                Location    = new Point(220, 12),
                Size        = new Size(30, 26),
                BackColor   = _dimColor,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor      = Cursors.Hand,
                Visible     = false,
            };
            // Cancelling the colour dialog keeps the previous colour; only OK updates both the
            // field and the swatch.
            _pnlColorSwatch.Click += (_, _) =>
            {
                using var dlg = new ColorDialog { Color = _dimColor, FullOpen = true, AnyColor = true };
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _dimColor = dlg.Color;
                    _pnlColorSwatch.BackColor = _dimColor;
                }
            };
            colorStrip.Controls.Add(_pnlColorSwatch);

            var lblPickClr = new Label
            {
                Text      = "(click swatch to change)",
                Location  = new Point(258, 17),
                AutoSize  = true,
                Font      = new Font("Segoe UI", 8f),
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent,
                Visible   = true,
            };
            _chkColor.CheckedChanged += (__, _) => lblPickClr.Visible = _chkColor.Checked;
            // The hint is built visible but hidden here, so it starts hidden like the swatch while
            // the checkbox is off.
            lblPickClr.Visible = false;
            colorStrip.Controls.Add(lblPickClr);
            Controls.Add(colorStrip);

            // ── Bottom bar ─────────────────────────────────────────────────
            int barY = colorY + 64;
            var bot = new Panel
            {
                Location  = new Point(0, barY), Size = new Size(880, 50),
                BackColor = UITheme.Surface,
                Anchor    = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            // Draws a one-pixel border along the top edge of the button bar.
            bot.Paint += (__, e) => e.Graphics.DrawLine(new Pen(UITheme.Border), 0, 0, bot.Width, 0);

            _btnCancel = UITheme.SecondaryBtn("Cancel", 12, 10, 90, 30);
            _btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            // Drop Points Only sits between Cancel and Create and only appears while layout points
            // are enabled.
            _btnDropPointsOnly = UITheme.SecondaryBtn("▶  Drop Points Only", 120, 10, 170, 30);
            _btnDropPointsOnly.Visible = false;   // shown only when layout points is checked
            _btnDropPointsOnly.Click += BtnDropPointsOnly_Click;

            // Created at x 0; its real left position is set at the end of BuildUI and on each
            // resize of the bar.
            _btnCreate = UITheme.PrimaryBtn("▶  Create Dimensions", 0, 10, 200, 30);
            _btnCreate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnCreate.Click += BtnCreate_Click;

            _chkLayoutPoints.CheckedChanged += (__, _) =>
                _btnDropPointsOnly.Visible = _chkLayoutPoints.Checked;

            bot.Controls.AddRange(new Control[] { _btnCancel, _btnDropPointsOnly, _btnCreate });
            Controls.Add(bot);

            // ── Apply theme and header ─────────────────────────────────────
            Resize += (_, _) => RepositionOnResize();
            // The theme and header are applied before the content panel is built, so anything they
            // add to the form's Controls is moved into the scrolling panel along with the
            // sections.
            UITheme.Apply(this);
            UITheme.AddHeader(this, "Dimension Settings",
                "Measure connectors or centerlines to host and linked walls or grids", UITheme.Accent);

            // ── Scrollable content panel ───────────────────────────────
            // Everything except the bottom bar scrolls inside one panel.
            var contentPanel = new Panel
            {
                Dock        = DockStyle.Fill,
                AutoScroll  = true,
                BackColor   = UITheme.Background,
            };

            // ToArray takes a copy first because adding a control to another parent removes it
            // from the form's Controls, which would break a live enumeration.
            foreach (var ctrl in Controls.Cast<Control>()
                                          .Where(c => c != bot)
                                          .ToArray())
            {
                contentPanel.Controls.Add(ctrl);
            }

            // The bar is docked to the bottom and its anchor reset, so docking alone now sets its
            // position and width.
            bot.Dock   = DockStyle.Bottom;
            bot.Anchor = AnchorStyles.None;
            Controls.Add(contentPanel);
            // Docked controls are laid out from the back of the z-order forward, so bringing the
            // fill panel to the front makes it take only the space left above the bottom bar.
            contentPanel.BringToFront();

            // Bar resize-repositioning
            bot.Resize += (_, _) => _btnCreate.Left = bot.ClientSize.Width - _btnCreate.Width - 12;
            // Keeps Create 12 px from the bar's right edge; for an 880 px wide bar that is 880 -
            // 200 - 12 = 668.
            _btnCreate.Left = bot.ClientSize.Width - _btnCreate.Width - 12;
        }

        // ── Create handler ────────────────────────────────────────────────
        private void BtnCreate_Click(object? sender, EventArgs e)
        {
            // The checks run in order and each one stops at the first problem, leaving the dialog
            // open with Settings unchanged.
            if (_radPickWalls.Checked && _pickedWallIds.Count == 0)
            {
                MessageBox.Show(
                    "No walls picked.\n\n" +
                    "Click '▶ Pick…' to select reference walls.",
                    "No Walls Picked",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A linked source needs a chosen link unless Pick Walls is used, since picked walls
            // already name their own references.
            if (_radLinked.Checked && !_radPickWalls.Checked && _lstLinks.SelectedItem == null)
            {
                MessageBox.Show(
                    "Please select a linked model from the list,\nor choose 'Host model'.",
                    "No Link Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_radManual.Checked && _selectedIds.Count == 0)
            {
                MessageBox.Show(
                    "No parts selected.\n\n" +
                    "Click '▶ Select Parts…' to pick FAB parts,\n" +
                    "or switch to 'Entire View' scope.",
                    "No Parts Selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the Create path saves the options to the shared preferences file; Drop Points
            // Only builds settings without saving them.
            Settings = BuildSettings();
            SaveGlobalPrefs(Settings);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Runs only the manual-selection check, because a points-only run uses no walls, grids or
        /// links.
        /// </summary>
        private void BtnDropPointsOnly_Click(object? sender, EventArgs e)
        {
            if (_radManual.Checked && _selectedIds.Count == 0)
            {
                MessageBox.Show(
                    "No parts selected.\n\n" +
                    "Click '▶ Select Parts…' to pick FAB parts,\n" +
                    "or switch to 'Entire View' scope.",
                    "No Parts Selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Settings = BuildSettings();
            Settings.UseLayoutPoints    = true;   // always a layout-point run
            Settings.LayoutPointsOnly   = true;   // signal: no walls/chains
            DialogResult = DialogResult.Yes;      // Yes = Drop Points Only
            Close();
        }

        // ── Called when the user has picked parts ─────────────────────────
        public void ApplySelection(List<ElementId> ids)
        {
            // A null list is treated as empty; Manual scope is switched on only when at least one
            // id arrives.
            _selectedIds = ids ?? new();
            _radManual.Checked = _selectedIds.Count > 0;  // auto-switch to manual
            RefreshSelectionLabel();
            // Element type boxes are reset to match the new picks so the type filter cannot drop
            // what was just selected.
            SyncElementTypeChecks();
        }

        /// <summary>Auto-check element type checkboxes based on picked parts.</summary>
        private void SyncElementTypeChecks()
        {
            // With nothing selected the checkboxes keep their current state rather than all being
            // cleared.
            if (_selectedIds == null || _selectedIds.Count == 0) return;
            bool hasParts = false, hasPipes = false, hasDucts = false;
            bool hasFittings = false, hasAccessories = false, hasEquip = false;
            foreach (var id in _selectedIds)
            {
                var elem = _doc.GetElement(id);
                if (elem == null) continue;
                // FabricationPart is tested before category, so a fabrication part counts only as
                // Fab Parts whatever its category.
                if (elem is FabricationPart) { hasParts = true; continue; }
                var bic = elem.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
                // Categories other than these five are ignored; for example two fabrication parts
                // plus one pipe check Fab Parts and Pipes and clear the other four.
                if      (bic == BuiltInCategory.OST_PipeCurves)          hasPipes       = true;
                else if (bic == BuiltInCategory.OST_DuctCurves)          hasDucts       = true;
                else if (bic == BuiltInCategory.OST_PipeFitting)         hasFittings    = true;
                else if (bic == BuiltInCategory.OST_PipeAccessory)       hasAccessories = true;
                else if (bic == BuiltInCategory.OST_MechanicalEquipment) hasEquip       = true;
            }
            // Each box is set both ways, so types absent from the selection are unchecked; Sloped
            // and Vertical are left unchanged.
            _chkFabParts.Checked   = hasParts;
            _chkPipes.Checked      = hasPipes;
            _chkDucts.Checked      = hasDucts;
            _chkFittings.Checked   = hasFittings;
            _chkAccessories.Checked = hasAccessories;
            _chkEquipment.Checked  = hasEquip;
        }

        public void ApplyPickedWalls(List<ElementId> ids)
        {
            // A null list becomes empty; an empty list leaves the reference radio as it was and
            // clears the pick label.
            _pickedWallIds    = ids ?? new();
            if (_pickedWallIds.Count > 0) _radPickWalls.Checked = true;
            RefreshPickLabel();
        }

        /// <summary>Collects current dialog values as a DimensionSettings snapshot (no file I/O).</summary>
        public DimensionSettings SnapshotSettings() => BuildSettings();

        // ── Apply a saved settings snapshot to restore dialog state ─────────
        /// <summary>
        /// Stores the settings to restore. Actual control wiring happens in
        /// OnShown (after all child controls are fully initialized).
        /// </summary>
        public void ApplyPreviousSettings(DimensionSettings prev) => _pendingRestore = prev;

        /// <summary>
        /// Called from OnShown after the link list is filled, so a saved link id can be matched to
        /// a list entry.
        /// </summary>
        private void RestorePendingSettings()
        {
            var prev = _pendingRestore;
            if (prev == null) return;
            // Clearing the field first makes each queued snapshot apply only once.
            _pendingRestore = null;

            // Setting the matching radio true unchecks its siblings; the others are also set false
            // so that exactly the saved type ends up checked.
            _radGrids.Checked     = prev.RefType == DimRefType.Grids;
            _radStudWalls.Checked = prev.RefType == DimRefType.StudWalls;
            _radPickWalls.Checked = prev.RefType == DimRefType.PickedWalls;
            _radWalls.Checked     = prev.RefType == DimRefType.Walls;
            // An empty saved list keeps any walls already picked in this dialog rather than
            // clearing them.
            if (prev.PickedWallIds != null && prev.PickedWallIds.Count > 0)
            {
                _pickedWallIds = new List<ElementId>(prev.PickedWallIds);
                RefreshPickLabel();
            }

            // The preferences file stores no source or link, so a snapshot loaded from it leaves
            // these fields at whatever DimensionSettings holds by default.
            _radLinked.Checked       = prev.UseLinkedModel;
            _radHost.Checked         = !prev.UseLinkedModel;
            _chkIncludeHost.Checked  = prev.IncludeHostWithLink;

            // Matches the saved link id against the LinkItem ids; selecting it fires
            // SelectedIndexChanged, which checks Linked model again since population is over.
            if (prev.UseLinkedModel && prev.LinkInstanceId != ElementId.InvalidElementId)
                for (int i = 0; i < _lstLinks.Items.Count; i++)
                    if (_lstLinks.Items[i] is LinkItem li && li.Id == prev.LinkInstanceId)
                    { _lstLinks.SelectedIndex = i; break; }

            _radBaseline.Checked         = prev.Mode == DimMode.Baseline;
            _radContinuous.Checked       = prev.Mode == DimMode.Continuous;
            _radDirX.Checked             = prev.Direction == DimDirection.X;
            _radDirY.Checked             = prev.Direction == DimDirection.Y;
            _radDirBoth.Checked          = prev.Direction == DimDirection.Both;
            _radDirAligned.Checked       = prev.Direction == DimDirection.Aligned;
            _cboAnchor.SelectedIndex     = prev.AnchorMode == DimAnchorMode.Centerline ? 1 : 0;
            // Clamps the stored enum value to the four combo items; for example a value of 7
            // becomes 3 and -1 becomes 0.
            _cboWallReference.SelectedIndex = Math.Max(0, Math.Min(3, (int)prev.WallReference));

            if (prev.DimensionColor.HasValue)
            {
                // Only red, green and blue are stored, so the restored colour is always fully
                // opaque.
                _dimColor = Color.FromArgb(prev.DimensionColor.Value.R,
                                           prev.DimensionColor.Value.G,
                                           prev.DimensionColor.Value.B);
                _pnlColorSwatch.BackColor = _dimColor;
                _chkColor.Checked = true;
            }
            else _chkColor.Checked = false;

            // Element type boxes are restored last, after any auto-sync from ApplySelection, so
            // restored values override it.
            _chkFabParts.Checked    = prev.IncludeFabParts;
            _chkPipes.Checked       = prev.IncludePipes;
            _chkDucts.Checked       = prev.IncludeDucts;
            _chkFittings.Checked    = prev.IncludeFittings;
            _chkAccessories.Checked = prev.IncludeAccessories;
            _chkEquipment.Checked   = prev.IncludeEquipment;
            _chkSloped.Checked      = prev.IncludeSloped;
            _chkVertical.Checked    = prev.IncludeVertical;
            _chkLayoutPoints.Checked = prev.UseLayoutPoints;
        }

        // ── Build ─────────────────────────────────────────────────────────
        private DimensionSettings BuildSettings()
        {
            // Stays InvalidElementId unless the source is Linked model and a LinkItem is chosen in
            // the list.
            ElementId linkId = ElementId.InvalidElementId;
            if (_radLinked.Checked && _lstLinks.SelectedItem is LinkItem li)
                linkId = li.Id;

            // Direction falls back to Both and reference type to Walls when none of the earlier
            // radios is checked.
            var dir = _radDirX.Checked ? DimDirection.X
                    : _radDirY.Checked ? DimDirection.Y
                    : _radDirAligned.Checked ? DimDirection.Aligned
                    : DimDirection.Both;
            var filt = _radGrids.Checked     ? DimRefType.Grids
                     : _radStudWalls.Checked ? DimRefType.StudWalls
                     : _radPickWalls.Checked ? DimRefType.PickedWalls
                     : DimRefType.Walls;

            // Lists are copied so later edits in the dialog cannot change a snapshot already
            // handed out.
            return new DimensionSettings
            {
                UseLinkedModel       = _radLinked.Checked,
                IncludeHostWithLink  = _radLinked.Checked && _chkIncludeHost.Checked,
                AnchorMode           = _cboAnchor.SelectedIndex == 1 ? DimAnchorMode.Centerline : DimAnchorMode.Connectors,
                WallReference        = (DimWallReference)Math.Max(0, Math.Min(3, _cboWallReference.SelectedIndex)),
                LinkInstanceId       = linkId,
                RefType              = filt,
                Mode                 = _radBaseline.Checked ? DimMode.Baseline : DimMode.Continuous,
                Direction            = dir,
                EntireView           = _radEntireView.Checked,
                PickedWallIds        = new List<ElementId>(_pickedWallIds),
                DimensionColor       = _chkColor.Checked
                    ? ((byte)_dimColor.R, (byte)_dimColor.G, (byte)_dimColor.B)
                    : (ValueTuple<byte, byte, byte>?)null,
                SelectedIds          = new List<ElementId>(_selectedIds),
                IncludeFabParts      = _chkFabParts.Checked,
                IncludePipes         = _chkPipes.Checked,
                IncludeDucts         = _chkDucts.Checked,
                IncludeFittings      = _chkFittings.Checked,
                IncludeAccessories   = _chkAccessories.Checked,
                IncludeEquipment     = _chkEquipment.Checked,
                IncludeSloped        = _chkSloped.Checked,
                IncludeVertical      = _chkVertical.Checked,
                UseLayoutPoints      = _chkLayoutPoints.Checked,
            };
        }


        /// <summary>
        /// Recomputes enablement from the current radios and link count; it runs on each
        /// Host/Linked change and once in OnShown.
        /// </summary>
        private void SyncLinkList()
        {
            bool enabled = _radLinked.Checked;
            bool hasLinks = _links.Count > 0;
            _lstLinks.Enabled = enabled && hasLinks;
            // Also use host model stays off when Pick Walls is chosen at the time this runs, since
            // the picked walls already fix the references.
            _chkIncludeHost.Enabled = enabled && hasLinks && !_radPickWalls.Checked;
            _lblNoLinks.Visible = enabled && !hasLinks;
        }

        /// <summary>
        /// The null check covers calls that come before BuildUI has created the label.
        /// </summary>
        private void RefreshSelectionLabel()
        {
            if (_lblSelCount == null) return;
            int n = _selectedIds.Count;
            // For example n = 1 gives "1 part selected" and n = 3 gives "3 parts selected", shown
            // in green; zero falls back to the muted colour.
            _lblSelCount.Text      = n == 0 ? "0 parts selected" : $"{n} part{(n == 1 ? "" : "s")} selected";
            _lblSelCount.ForeColor = n > 0
                ? Color.FromArgb(100, 220, 130)
                : UITheme.TextMuted;
        }

        private void RefreshPickLabel()
        {
            if (_lblPickCount == null) return;
            int n = _pickedWallIds.Count;
            // No text at all when no walls are picked, otherwise "1 wall picked" or "n walls
            // picked" in green.
            _lblPickCount.Text      = n == 0 ? "" : $"{n} wall{(n == 1 ? "" : "s")} picked";
            _lblPickCount.ForeColor = n > 0
                ? Color.FromArgb(100, 220, 130)
                : UITheme.TextMuted;
        }

        /// <summary>
        /// Stretches any direct child panel anchored to the bottom into a 50 px bar along the
        /// bottom edge and keeps Create 12 px from the right edge.
        /// </summary>
        private void RepositionOnResize()
        {
            foreach (var c in Controls)
            {
                if (c is Panel p && p.Anchor.HasFlag(AnchorStyles.Bottom))
                {
                    // For a client area of 880 × 690 the bar gets bounds (0, 640, 880, 50) and
                    // Create moves to x 668.
                    p.SetBounds(0, ClientSize.Height - 50, ClientSize.Width, 50);
                    if (_btnCreate != null)
                        _btnCreate.Left = ClientSize.Width - _btnCreate.Width - 12;
                }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            // Runs once after the window handle exists, which Screen.FromHandle needs in order to
            // find the monitor hosting the dialog.
            base.OnShown(e);

            // Keep the dialog usable on smaller displays: the design size remains
            // the preferred size, but the actual window is clamped to the monitor
            // hosting it.
            var designSize = Size;
            // Each limit is the working area minus a 32 px margin, at least 1; on a 1366 × 728
            // work area the minimum stays 780 × 460 and the size is capped at 1334 × 696.
            MinimumSize = new Size(
                Math.Min(MinimumSize.Width, Math.Max(1, Screen.FromHandle(Handle).WorkingArea.Width - 32)),
                Math.Min(MinimumSize.Height, Math.Max(1, Screen.FromHandle(Handle).WorkingArea.Height - 32)));
            Size = new Size(
                Math.Min(designSize.Width, Math.Max(1, Screen.FromHandle(Handle).WorkingArea.Width - 32)),
                Math.Min(designSize.Height, Math.Max(1, Screen.FromHandle(Handle).WorkingArea.Height - 32)));

            // Shifts the window back inside the work area; for example Left 900 with Right 1366
            // and Width 880 becomes 486.
            var work = Screen.FromHandle(Handle).WorkingArea;
            Location = new Point(
                Math.Max(work.Left, Math.Min(Left, work.Right - Width)),
                Math.Max(work.Top, Math.Min(Top, work.Bottom - Height)));
            // The link list must be filled before RestorePendingSettings so a saved link can be
            // selected.
            PopulateLinkList();
            SyncLinkList();
            RefreshSelectionLabel();
            _pbDiagram?.Invalidate();
            RepositionOnResize();

            // Auto-load saved settings if no explicit restore was requested
            if (_pendingRestore == null)
                _pendingRestore = LoadGlobalPrefs();

            RestorePendingSettings();
        }

        // ── Global prefs (shared across all projects) ─────────────────────
        private static string GlobalPrefsPath =>
            Path.Combine(App.UserDataDir, "dimension-settings.json");

        /// <summary>
        /// Writes only the enum choices, element type flags, layout point flag and optional colour;
        /// source, link, scope and element ids are not stored.
        /// </summary>
        private static void SaveGlobalPrefs(DimensionSettings s)
        {
            try
            {
                var json = new Newtonsoft.Json.Linq.JObject
                {
                    ["refType"]          = (int)s.RefType,
                    ["mode"]             = (int)s.Mode,
                    ["direction"]        = (int)s.Direction,
                    ["anchorMode"]       = (int)s.AnchorMode,
                    ["wallReference"]    = (int)s.WallReference,
                    ["includeFabParts"]  = s.IncludeFabParts,
                    ["includePipes"]     = s.IncludePipes,
                    ["includeDucts"]     = s.IncludeDucts,
                    ["includeFittings"]  = s.IncludeFittings,
                    ["includeAccessories"] = s.IncludeAccessories,
                    ["includeEquipment"] = s.IncludeEquipment,
                    ["includeSloped"]    = s.IncludeSloped,
                    ["includeVertical"]  = s.IncludeVertical,
                    ["useLayoutPoints"]  = s.UseLayoutPoints,
                };
                // The colour key is written only when the override is on, so a missing key on load
                // means no override.
                if (s.DimensionColor.HasValue)
                {
                    json["color"] = new Newtonsoft.Json.Linq.JArray(
                        s.DimensionColor.Value.R,
                        s.DimensionColor.Value.G,
                        s.DimensionColor.Value.B);
                }
                // The folder is created first so the first save on a machine does not fail for a
                // missing directory.
                Directory.CreateDirectory(Path.GetDirectoryName(GlobalPrefsPath)!);
                File.WriteAllText(GlobalPrefsPath, json.ToString());
            }
            catch { /* non-critical — don't break the command */ }
        }

        /// <summary>
        /// A missing file or any read or parse error returns null, which leaves the dialog on its
        /// built-in defaults.
        /// </summary>
        private static DimensionSettings? LoadGlobalPrefs()
        {
            try
            {
                if (!File.Exists(GlobalPrefsPath)) return null;
                var j = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(GlobalPrefsPath));
                // Each absent key falls back to its own default: Walls, Continuous, X, Connectors,
                // wall reference 0, every element type on, layout points off.
                var s = new DimensionSettings
                {
                    RefType          = (DimRefType)((int?)j["refType"] ?? (int)DimRefType.Walls),
                    Mode             = (DimMode)((int?)j["mode"] ?? (int)DimMode.Continuous),
                    Direction        = (DimDirection)((int?)j["direction"] ?? (int)DimDirection.X),
                    AnchorMode       = (DimAnchorMode)((int?)j["anchorMode"] ?? (int)DimAnchorMode.Connectors),
                    WallReference    = (DimWallReference)((int?)j["wallReference"] ?? 0),
                    IncludeFabParts  = (bool?)j["includeFabParts"] ?? true,
                    IncludePipes     = (bool?)j["includePipes"]    ?? true,
                    IncludeDucts     = (bool?)j["includeDucts"]    ?? true,
                    IncludeFittings  = (bool?)j["includeFittings"] ?? true,
                    IncludeAccessories = (bool?)j["includeAccessories"] ?? true,
                    IncludeEquipment = (bool?)j["includeEquipment"] ?? true,
                    IncludeSloped    = (bool?)j["includeSloped"]   ?? true,
                    IncludeVertical  = (bool?)j["includeVertical"] ?? true,
                    UseLayoutPoints  = (bool?)j["useLayoutPoints"] ?? false,
                };
                // A colour is restored only from an array of exactly three entries; any other
                // shape leaves the override off.
                if (j["color"] is Newtonsoft.Json.Linq.JArray ca && ca.Count == 3)
                    s.DimensionColor = ((byte)(int)ca[0], (byte)(int)ca[1], (byte)(int)ca[2]);
                return s;
            }
            catch { return null; }
        }



        // ── Mini preview ──────────────────────────────────────────────────
        // Draws a stylised horizontal reference diagram:
        //   Continuous  — chain: ├──A──┤──B──┤──C──┤──D──┤  each post‑ref point
        //   Baseline    — stacked: every point has its own parallel line at the
        //                 same X‑origin, offset vertically from a shared Ref base.
        private void PbDiagram_Paint(object? sender, PaintEventArgs e)
        {
            // Redrawn on each Paint, including every Invalidate when the dimension mode changes.
            var g = e.Graphics;
            UITheme.SmoothGraphics(g);
            g.Clear(UITheme.GridAlt);

            // Scale: design the strip at 238×110, then scale to control dims.
            float sx = _pbDiagram.Width  / 238f;
            // Drawing uses a 238 × 110 design space; on the 238 × 54 control sx is 1 and sy is 54
            // / 110, about 0.49, so the picture is squashed vertically.
            float sy = _pbDiagram.Height / 110f;
            g.ScaleTransform(sx, sy);

            const int h = 110;
            // The null check covers a paint that could arrive before the Baseline radio exists; in
            // that case the continuous chain is drawn.
            bool baseline = _radBaseline?.Checked ?? false;

            using var accentPen = new Pen(UITheme.Accent, 3f);
            using var warnPen   = new Pen(UITheme.Warning, 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using var tickPen   = new Pen(UITheme.Warning, 1.4f) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor };
            using var dotBrush  = new SolidBrush(UITheme.Success);
            using var smallFont = new Font("Segoe UI", 6.5f, FontStyle.Bold);
            using var muteBrush = new SolidBrush(UITheme.TextMuted);

            int refX   = 16;
            // Points sit on the vertical middle of the design space, 110 / 2 = 55.
            int origin = h / 2;

            // Reference start
            g.DrawLine(accentPen, refX, 8, refX, h - 8);
            g.DrawString("Ref", smallFont, muteBrush, refX + 3, 6);

            // A, B, C, D post-reference points
            int[] ptsX  = { 60, 100, 148, 195 };
            string[] ptsL = { "A",  "B",  "C",  "D" };

            if (!baseline)
            {
                // CONTINUOUS — chain
                int chainY = 22;   // shared dimension Y-level above line
                // All segments share one level at y 22; witness lines drop from 4 above it to 6
                // below the points.
                g.DrawLine(warnPen, refX, chainY, ptsX[ptsX.Length - 1] + 8, chainY);
                g.DrawLine(warnPen, refX, chainY - 4, refX, origin + 6);
                for (int i = 0; i < ptsX.Length; i++)
                {
                    g.DrawLine(warnPen, ptsX[i], chainY - 4, ptsX[i], origin + 6);
                    g.FillEllipse(dotBrush, ptsX[i] - 4, origin - 4, 8, 8);
                    g.DrawString(ptsL[i], smallFont, muteBrush, ptsX[i] - 4, origin + 10);
                }
                // Each arrow runs between consecutive positions, 16→60, 60→100, 100→148, 148→195,
                // inset 2 px at each end so they stay off the witness lines.
                int prev = refX;
                foreach (var tx in ptsX)
                {
                    g.DrawLine(tickPen, prev + 2, chainY, tx - 2, chainY);
                    prev = tx;
                }
                g.DrawString("Continuous", smallFont, muteBrush, refX, h - 14);
            }
            else
            {
                // BASELINE — individually staggered lines, all starting at Ref.
                int[] dimYLevels = { 20, 38, 56, 74 };
                for (int i = 0; i < ptsX.Length; i++)
                {
                    int dimY = dimYLevels[i];
                    g.DrawLine(warnPen, refX, dimY, ptsX[i], dimY);
                    g.DrawLine(tickPen, refX + 2, dimY, ptsX[i] - 2, dimY);
                    g.DrawLine(warnPen, refX, dimY - 4, refX, dimY + 4);
                    g.DrawLine(warnPen, ptsX[i], dimY - 4, ptsX[i], origin + 4);
                    g.FillEllipse(dotBrush, ptsX[i] - 4, origin - 4, 8, 8);
                    g.DrawString(ptsL[i], smallFont, muteBrush, ptsX[i] - 4, origin + 10);
                }
                g.DrawString("Baseline", smallFont, muteBrush, refX, h - 14);
            }
        }

        // ── Layout helpers ────────────────────────────────────────────────
        private static Panel MakeSection(string title, string subtitle,
                                          int x, int y, int w, int h)
        {
            // Builds a surface panel with a title, subtitle and painted border; content added by
            // callers starts below the divider drawn at y 40.
            var p = new Panel
            {
                Location  = new Point(x, y),
                Size      = new Size(w, h),
                BackColor = UITheme.Surface,
            };
            p.Controls.Add(new Label
            {
                Text      = title,
                Location  = new Point(12, 6),
                Size      = new Size(w - 20, 18),
                Font      = new Font("Segoe UI Semibold", 9.5f),
                ForeColor = UITheme.Accent,
                BackColor = Color.Transparent,
            });
            p.Controls.Add(new Label
            {
                Text      = subtitle,
                Location  = new Point(12, 24),
                Size      = new Size(w - 20, 14),
                Font      = UITheme.FontSmall,
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent,
            });
            p.Paint += (__, e) =>
            {
                UITheme.SmoothGraphics(e.Graphics);
                // w and h are captured from the arguments, so the border and divider do not follow
                // a later resize of the panel.
                e.Graphics.DrawRectangle(new Pen(UITheme.Border), 0, 0, w - 1, h - 1);
                e.Graphics.DrawLine(new Pen(UITheme.Border), 12, 40, w - 12, 40);
            };
            return p;
        }

        /// <summary>
        /// Adds the radio to the given parent, which decides which exclusive group it joins.
        /// </summary>
        private RadioButton Radio(string text, Point loc, Panel parent)
        {
            var r = new RadioButton
            {
                Text      = text,
                Location  = loc,
                AutoSize  = true,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent,
                Font      = UITheme.FontBody,
            };
            parent.Controls.Add(r);
            return r;
        }

        /// <summary>
        /// Same as Radio but in a bold 9 pt font for the direction strip.
        /// </summary>
        private RadioButton DirRadio(string text, Point loc, Panel parent)
        {
            var r = new RadioButton
            {
                Text      = text,
                Location  = loc,
                AutoSize  = true,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
            };
            parent.Controls.Add(r);
            return r;
        }

        private static void SectionLabel(string text, int x, int y, Panel parent)
            => parent.Controls.Add(new Label
            {
                Text      = text,
                Location  = new Point(x, y),
                AutoSize  = true,
                Font      = new Font("Segoe UI Semibold", 8f),
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent,
            });

        private static void SmallMuted(string text, Point loc, Size sz, Panel parent)
            => parent.Controls.Add(new Label
            {
                Text      = text,
                Location  = loc,
                Size      = sz,
                Font      = UITheme.FontSmall,
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent,
            });

        /// <summary>
        /// Used for the element type row and for Also use host model; chk sets the starting state.
        /// </summary>
        private static CheckBox ElemTypeChk(string text, int x, int y, Panel parent, bool chk)
        {
            var c = new CheckBox
            {
                Text      = text,
                Location  = new Point(x, y),
                AutoSize  = true,
                Font      = UITheme.FontBody,
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent,
                Checked   = chk,
            };
            parent.Controls.Add(c);
            return c;
        }

        // ── Link enumeration ──────────────────────────────────────────────
        private static List<RevitLinkInstance> CollectLinks(Autodesk.Revit.DB.Document doc)
        {
            // Any failure while collecting links yields an empty list, so the dialog still opens
            // and shows the no-links message when Linked model is chosen.
            try
            {
                // Only links whose document is currently loaded are kept, sorted by name for the
                // list box.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .Where(l => l.GetLinkDocument() != null)
                    .OrderBy(l => l.Name)
                    .ToList();
            }
            catch { return new List<RevitLinkInstance>(); }
        }

        /// <summary>
        /// The try/finally makes sure the suppression flag is cleared even if filling the list
        /// throws.
        /// </summary>
        private void PopulateLinkList()
        {
            _populatingLinks = true;
            try
            {
                _lstLinks.Items.Clear();
                foreach (var link in _links)
                    _lstLinks.Items.Add(new LinkItem(link.Id, link.Name));
                // The first link is preselected so a later switch to Linked model already has a
                // link chosen.
                if (_lstLinks.Items.Count > 0)
                    _lstLinks.SelectedIndex = 0;

                // With no links the Linked radio is disabled and Host is forced, so a restored or
                // default linked choice cannot stay active.
                _radLinked.Enabled = _links.Count > 0;
                if (_links.Count == 0)
                    _radHost.Checked = true;
            }
            finally
            {
                _populatingLinks = false;
            }
        }
    }
}
