/*
 * Implements an editor dialog that builds or edits a CustomButtonDef in one of three ways: a node
 * graph on the Visual tab, a C# script on the Script tab, or an ordered list of commands on the
 * Chain tab. The constructor copies the incoming definition, builds every control and then fills
 * the controls from the copy. Edits flow back into that copy through the sync helpers, the compile
 * handler and the save handler. On save, the selected tab decides the mode. Scripts are compiled
 * through DynamicButtonService unless an unchanged compiled result exists, chains must not be
 * empty, and graphs are flattened into a command chain in topological order. The finished copy is
 * exposed as ResultButton together with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FentaRel.Models;
using FentaRel.Services;
using Newtonsoft.Json;

namespace FentaRel.UI.Blueprint
{
    public class BlueprintEditorForm : Form
    {
        /// <summary>
        /// Working copy of the definition being edited. Every tab and the save handler write into
        /// this instance, and it becomes ResultButton only when Save succeeds.
        /// </summary>
        private readonly CustomButtonDef                    _editing;
        /// <summary>
        /// Compiles script-mode buttons. CompileScript returns null on success and error text
        /// otherwise; on success the DLL path and class name are read back from _editing.
        /// </summary>
        private readonly DynamicButtonService               _service;
        /// <summary>
        /// Set only by a successful Save. It stays null after Cancel or after the window is closed,
        /// so callers check it together with DialogResult.
        /// </summary>
        public  CustomButtonDef? ResultButton               { get; private set; }

        // ── Controls ─────────────────────────────────────────────────────
        private TabControl      tabs        = null!;
        private TabPage         tabVisual   = null!;
        private TabPage         tabScript   = null!;
        private TabPage         tabChain    = null!;
        private TextBox         txtName     = null!;
        private TextBox         txtDesc     = null!;
        private TextBox         txtIconLabel= null!;
        private Panel           pnlIconColor= null!;
        private Label           lblPreview  = null!;

        // Visual tab
        private NodeCanvas      canvas      = null!;
        private ListBox         lstPalette  = null!;
        private Panel           pnlPaletteHeader = null!;

        // Script tab
        private RichTextBox     rtbScript   = null!;
        private Button          btnCompile  = null!;
        private RichTextBox     rtbCompileOutput = null!;

        // Chain tab
        private ListBox         lstAvailable = null!;
        private ListBox         lstChain     = null!;
        private Button          btnChainAdd  = null!;
        private Button          btnChainRemove= null!;
        private Button          btnChainUp   = null!;
        private Button          btnChainDown = null!;

        // Bottom bar
        private Button          btnSave     = null!;
        private Button          btnCancel   = null!;
        private Button          btnTest     = null!;

        /// <summary>
        /// Re-entry guard for HighlightSyntax. Recoloring changes the rich text box, and if that
        /// raises TextChanged again, the nested call returns at once instead of recoloring in a
        /// loop.
        /// </summary>
        private bool _highlighting;

        // Script text the recorded DLL was built from, or null when there is none.
        private string? _compiledScript;

        // ── Constructor ───────────────────────────────────────────────────
        public BlueprintEditorForm(CustomButtonDef? existing = null)
        {
            // A JSON round trip through Newtonsoft produces a separate CustomButtonDef, so edits
            // made here leave the caller's object alone. A null argument starts from a new default
            // definition.
            _editing = existing != null
                ? JsonConvert.DeserializeObject<CustomButtonDef>(JsonConvert.SerializeObject(existing))!
                : new CustomButtonDef();

            _service = new DynamicButtonService();
            // The order matters here. _editing must be assigned before BuildUI, which reads
            // _editing.IconColor for the swatch, and PopulateFromButton writes into controls that
            // only exist after BuildUI.
            BuildUI();
            PopulateFromButton(_editing);
        }

        // ── UI scaffolding ────────────────────────────────────────────────
        private void BuildUI()
        {
            Text            = "Blueprint Editor — Custom Button";
            Size            = new Size(1100, 720);
            MinimumSize     = new Size(860, 580);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = Color.FromArgb(28, 28, 40);
            ForeColor       = Color.FromArgb(220, 220, 240);

            // ── Top header panel ──────────────────────────────────────────
            var pnlHeader = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 56,
                BackColor = Color.FromArgb(38, 38, 56),
                Padding   = new Padding(10, 8, 10, 8)
            };

            // Header fields are placed in one row at fixed x offsets, each text box starting about
            // 90 to 100 pixels after its label.
            AddHeaderLabel(pnlHeader, "Button Name:", 10);
            txtName = AddHeaderTextBox(pnlHeader, 110, 160);
            AddHeaderLabel(pnlHeader, "Description:", 282);
            txtDesc = AddHeaderTextBox(pnlHeader, 382, 300);
            AddHeaderLabel(pnlHeader, "Icon Label:", 698);
            txtIconLabel = AddHeaderTextBox(pnlHeader, 788, 40);
            // The icon label takes at most three characters. When it is left blank, Save fills it
            // with two characters taken from the name.
            txtIconLabel.MaxLength = 3;
            AddHeaderLabel(pnlHeader, "Color:", 844);
            pnlIconColor = new Panel
            {
                Location    = new Point(892, 18),
                Size        = new Size(28, 28),
                BackColor   = _editing.IconColor,
                Cursor      = Cursors.Hand,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Clicking the swatch opens a color dialog. The swatch's BackColor is the icon color
            // that Save converts and stores.
            pnlIconColor.Click += PickIconColor;
            pnlHeader.Controls.Add(pnlIconColor);
            // Starts out showing a hint, but the canvas NodeSelected handler later reuses this
            // label to show the selected node's description.
            lblPreview = new Label
            {
                Location  = new Point(928, 14),
                Size      = new Size(140, 30),
                Font      = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(160, 160, 180),
                Text      = "Preview updates on save"
            };
            pnlHeader.Controls.Add(lblPreview);

            Controls.Add(pnlHeader);

            // ── Tab control ───────────────────────────────────────────────
            tabs = new TabControl
            {
                Dock   = DockStyle.Fill,
                Font   = new Font("Segoe UI", 9.5f),
                Padding = new Point(12, 4),
                DrawMode = TabDrawMode.OwnerDrawFixed,
                ItemSize = new Size(130, 30)
            };
            // With OwnerDrawFixed, the tab headers are painted by DrawTabItem at the fixed 130 by
            // 30 item size.
            tabs.DrawItem += DrawTabItem;

            tabVisual = new TabPage("  Visual (Blueprint)");
            tabScript = new TabPage("  Script (C#)");
            tabChain  = new TabPage("  Chain Commands");

            tabVisual.BackColor = Color.FromArgb(18, 18, 30);
            tabScript.BackColor = Color.FromArgb(22, 22, 34);
            tabChain.BackColor  = Color.FromArgb(22, 22, 34);

            // The three builders run after the tab pages exist because they add their controls
            // straight into tabVisual, tabScript and tabChain.
            BuildVisualTab();
            BuildScriptTab();
            BuildChainTab();

            tabs.TabPages.AddRange(new[] { tabVisual, tabScript, tabChain });
            Controls.Add(tabs);
            // Docked controls are laid out from the back of the z-order forward. Bringing the
            // Fill-docked tabs to the front lets the header and bottom bar claim their strips
            // first, and the tabs take the space that remains.
            tabs.BringToFront();

            // ── Bottom bar ────────────────────────────────────────────────
            var pnlBottom = new Panel
            {
                Dock    = DockStyle.Bottom,
                Size    = new Size(ClientSize.Width, 46),
                BackColor = Color.FromArgb(38, 38, 56),
                Padding = new Padding(10, 7, 10, 7)
            };

            // DarkButton adds each button to the bottom panel as it is created; size and location
            // are set afterwards.
            btnCancel = DarkButton(pnlBottom, "Cancel",  Color.FromArgb(80, 80, 100));
            btnTest   = DarkButton(pnlBottom, "▶ Test Run", Color.FromArgb(0, 130, 80));
            btnSave   = DarkButton(pnlBottom, "💾 Save & Add to Ribbon", Color.FromArgb(0, 100, 200));

            btnCancel.Anchor = btnTest.Anchor = btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Positions come from the panel's initial width W, and the right anchor keeps them
            // that far from the right edge on resize. Cancel spans W-350 to W-270, Test spans
            // W-255 to W-175, and the 155-pixel Save button ends 13 pixels from the edge.
            btnCancel.Location = new Point(pnlBottom.Width - 350, 8);
            btnTest.Location   = new Point(pnlBottom.Width - 255, 8);
            btnSave.Location   = new Point(pnlBottom.Width - 168, 8);
            btnCancel.Size = btnTest.Size = new Size(80, 28);
            btnSave.Size   = new Size(155, 28);

            // Cancel closes without setting ResultButton, so the edited copy is discarded.
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            btnSave.Click   += BtnSave_Click;
            btnTest.Click   += BtnTest_Click;
            Controls.Add(pnlBottom);
        }

        // ── Visual Tab ────────────────────────────────────────────────────
        private void BuildVisualTab()
        {
            // Left: command palette
            pnlPaletteHeader = new Panel
            {
                Dock      = DockStyle.Left,
                Width     = 200,
                BackColor = Color.FromArgb(28, 28, 44),
                Padding   = new Padding(4)
            };
            var lblPalette = new Label
            {
                Text      = "Command Palette",
                Dock      = DockStyle.Top,
                Height    = 24,
                Font      = new Font("Segoe UI Semibold", 9f),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(50, 50, 80)
            };
            var txtSearch = new TextBox
            {
                Dock = DockStyle.Top, Height = 24,
                BackColor = Color.FromArgb(40, 40, 60),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Owner-drawn rows of 38 pixels leave room for the name line and the category line
            // that DrawPaletteItem paints.
            lstPalette = new ListBox
            {
                Dock       = DockStyle.Fill,
                BackColor  = Color.FromArgb(28, 28, 44),
                ForeColor  = Color.FromArgb(200, 200, 220),
                BorderStyle= BorderStyle.None,
                Font       = new Font("Segoe UI", 8.5f),
                DrawMode   = DrawMode.OwnerDrawFixed,
                ItemHeight = 38
            };
            lstPalette.DrawItem += DrawPaletteItem;
            // The palette holds the AvailableCommand objects themselves, so the draw and
            // double-click handlers cast items back to that type.
            foreach (var cmd in AvailableCommand.All)
                lstPalette.Items.Add(cmd);

            // Filtering rebuilds the list from AvailableCommand.All on each keystroke and matches
            // case-insensitively on display name or category. An empty box shows every command,
            // because every string contains the empty string.
            txtSearch.TextChanged += (_, _) =>
            {
                lstPalette.Items.Clear();
                var filter = txtSearch.Text.ToLower();
                foreach (var cmd in AvailableCommand.All.Where(c =>
                    c.DisplayName.ToLower().Contains(filter) ||
                    c.Category.ToLower().Contains(filter)))
                    lstPalette.Items.Add(cmd);
            };

            // AddRange order sets the z-order. The Fill list goes in first and sits in front. Of
            // the two Top-docked controls, the one added last, the title label, is laid out first
            // and ends up above the search box.
            pnlPaletteHeader.Controls.AddRange(new Control[] { lstPalette, txtSearch, lblPalette });
            tabVisual.Controls.Add(pnlPaletteHeader);

            // Center: node canvas
            canvas = new NodeCanvas { Dock = DockStyle.Fill };
            // Every graph change pushes the canvas graph into _editing, keeping the working copy
            // current before Save.
            canvas.GraphChanged += (_, _) => SyncGraphToButton();
            // Start and End nodes clear the label; any other node shows its description.
            canvas.NodeSelected += (_, node) => lblPreview.Text = node.IsStartNode || node.IsEndNode ? "" : node.Description;

            // Double-click palette item to add node
            lstPalette.DoubleClick += (_, _) =>
            {
                if (lstPalette.SelectedItem is AvailableCommand cmd)
                {
                    // The drop point is computed from the canvas size at click time using integer
                    // division. On an 800 by 500 canvas it is (200 + 310, 250 - 32) = (510, 218).
                    var pt = new PointF(200 + (canvas.Width / 2 - 90), canvas.Height / 2 - 32);
                    canvas.AddCommandNode(cmd, pt);
                }
            };

            var pnlToolbar = new Panel
            {
                Dock = DockStyle.Top, Height = 32,
                BackColor = Color.FromArgb(30, 30, 46),
                Padding = new Padding(4, 4, 4, 4)
            };
            // Toolbar buttons are 112 pixels wide, so offsets 0 and 120 leave an 8-pixel gap
            // between them.
            var btnClear = ToolbarButton(pnlToolbar, "Clear Canvas", 0);
            var btnDel   = ToolbarButton(pnlToolbar, "Delete Selected [Del]", 120);
            // Clear is followed by a sync so _editing.Graph reflects the cleared canvas.
            btnClear.Click += (_, _) => { canvas.Clear(); SyncGraphToButton(); };
            btnDel.Click   += (_, _) => canvas.DeleteSelected();
            var lblHint = new Label
            {
                Text      = "Double-click palette to add  ·  Drag nodes  ·  Click ▶ port then target ▶ port to connect  ·  Scroll to zoom",
                Dock      = DockStyle.Right,
                Width     = 620,
                Font      = new Font("Segoe UI", 7.5f),
                ForeColor = Color.FromArgb(100, 100, 140),
                TextAlign = ContentAlignment.MiddleRight
            };
            pnlToolbar.Controls.Add(lblHint);

            var pnlCanvasArea = new Panel { Dock = DockStyle.Fill };
            // The canvas is added before the toolbar so it sits in front and fills the space below
            // the Top-docked toolbar.
            pnlCanvasArea.Controls.AddRange(new Control[] { canvas, pnlToolbar });
            tabVisual.Controls.Add(pnlCanvasArea);
            // Brought to the front so the Fill-docked canvas area takes the space to the right of
            // the Left-docked palette.
            pnlCanvasArea.BringToFront();

            // Keyboard delete
            this.KeyPreview = true;
            // KeyPreview lets the form see Delete before the focused child control does. The key
            // reaches the canvas only on the Visual tab and when no text box has focus.
            this.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete && tabs.SelectedTab == tabVisual && !(ActiveControl is TextBoxBase)) canvas.DeleteSelected(); };
        }

        // ── Script Tab ────────────────────────────────────────────────────
        private void BuildScriptTab()
        {
            // Size is assigned before SplitterDistance in the initializer, so the 420-pixel editor
            // height is applied to a container that is already larger than that. The editor goes
            // in Panel1 on top, and the compiler output goes in Panel2 below.
            var split = new SplitContainer
            {
                Dock        = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Size        = ClientSize,
                SplitterDistance = 420,
                BackColor   = Color.FromArgb(22, 22, 34)
            };

            // Editor pane
            rtbScript = new RichTextBox
            {
                Dock           = DockStyle.Fill,
                BackColor      = Color.FromArgb(16, 16, 26),
                ForeColor      = Color.FromArgb(212, 212, 220),
                Font           = new Font("Consolas", 10f),
                ScrollBars     = RichTextBoxScrollBars.Both,
                WordWrap       = false,
                AcceptsTab     = true
            };
            // Every edit recolors the whole script through HighlightSyntax.
            rtbScript.TextChanged += (_, _) => HighlightSyntax();
            split.Panel1.Controls.Add(rtbScript);

            // Compile toolbar
            var pnlCompileBar = new Panel
            {
                Dock = DockStyle.Top, Height = 30,
                BackColor = Color.FromArgb(30, 30, 46),
                Padding = new Padding(6, 5, 6, 5)
            };
            var lblOut = new Label
            {
                Text = "Compiler Output", Dock = DockStyle.Left, Width = 140,
                Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = Color.White
            };
            btnCompile = new Button
            {
                Text = "▶ Compile", Dock = DockStyle.Right, Width = 90,
                BackColor = Color.FromArgb(0, 120, 60), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f)
            };
            btnCompile.Click += BtnCompile_Click;
            // Inside the thin bar above the output pane, the label docks left and the compile
            // button docks right.
            pnlCompileBar.Controls.AddRange(new Control[] { lblOut, btnCompile });

            // Output pane
            rtbCompileOutput = new RichTextBox
            {
                Dock       = DockStyle.Fill,
                BackColor  = Color.FromArgb(14, 14, 22),
                ForeColor  = Color.FromArgb(200, 200, 200),
                Font       = new Font("Consolas", 8.5f),
                ReadOnly   = true,
                ScrollBars = RichTextBoxScrollBars.Both,
                WordWrap   = false
            };
            // The output box is added first so it sits in front and fills the space under the
            // Top-docked compile bar.
            split.Panel2.Controls.AddRange(new Control[] { rtbCompileOutput, pnlCompileBar });
            tabScript.Controls.Add(split);
        }

        // ── Chain Tab ─────────────────────────────────────────────────────
        private void BuildChainTab()
        {
            // Left: all available commands
            var lblAll = ChainLabel("Available Commands", 12, 10);
            // The two lists sit side by side at x 12 and x 420, each 380 pixels wide, with the
            // move buttons in a column at x 812.
            var lblChain = ChainLabel("Execution Order  (top = first)", 420, 10);

            lstAvailable = new ListBox
            {
                Location   = new Point(12, 34), Size = new Size(380, 480),
                BackColor  = Color.FromArgb(28, 28, 44),
                ForeColor  = Color.FromArgb(200, 200, 220),
                Font       = new Font("Segoe UI", 8.5f),
                DrawMode   = DrawMode.OwnerDrawFixed, ItemHeight = 40,
                BorderStyle= BorderStyle.None
            };
            // Both lists share DrawChainItem, which reads the sender to find which list it is
            // painting.
            lstAvailable.DrawItem += DrawChainItem;
            foreach (var cmd in AvailableCommand.All)
                lstAvailable.Items.Add(cmd);

            lstChain = new ListBox
            {
                Location   = new Point(420, 34), Size = new Size(380, 480),
                BackColor  = Color.FromArgb(28, 28, 44),
                ForeColor  = Color.FromArgb(200, 200, 220),
                Font       = new Font("Segoe UI", 8.5f),
                DrawMode   = DrawMode.OwnerDrawFixed, ItemHeight = 40,
                BorderStyle= BorderStyle.None,
                Anchor     = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
            };
            lstChain.DrawItem += DrawChainItem;

            // The buttons stack vertically at x 812: Add and Remove are 40 pixels apart, then a
            // 60-pixel gap comes before Up and Down.
            btnChainAdd    = ChainButton("→ Add",    812,  80, Color.FromArgb(0, 100, 50));
            btnChainRemove = ChainButton("← Remove", 812, 120, Color.FromArgb(120, 40, 40));
            btnChainUp     = ChainButton("▲ Up",     812, 180, Color.FromArgb(50, 80, 140));
            btnChainDown   = ChainButton("▼ Down",   812, 220, Color.FromArgb(50, 80, 140));

            // Adding appends the same AvailableCommand instance, so one command can appear several
            // times. Each change rewrites _editing.CommandChain from the list.
            btnChainAdd.Click += (_, _) =>
            {
                if (lstAvailable.SelectedItem is AvailableCommand cmd)
                {
                    lstChain.Items.Add(cmd);
                    SyncChainToButton();
                }
            };
            // Removes only the selected row. With nothing selected, SelectedIndex is -1 and the
            // click does nothing.
            btnChainRemove.Click += (_, _) =>
            {
                if (lstChain.SelectedIndex >= 0)
                {
                    lstChain.Items.RemoveAt(lstChain.SelectedIndex);
                    SyncChainToButton();
                }
            };
            // Up passes -1 and Down passes +1; MoveChainItem ignores a move past either end.
            btnChainUp.Click   += (_, _) => MoveChainItem(-1);
            btnChainDown.Click += (_, _) => MoveChainItem(+1);

            // Double-click available → add
            lstAvailable.DoubleClick += (_, _) =>
            {
                if (lstAvailable.SelectedItem is AvailableCommand cmd)
                {
                    lstChain.Items.Add(cmd);
                    SyncChainToButton();
                }
            };

            var note = new Label
            {
                Text      = "Double-click a command to add it to the chain, or use the → button.\nCommands run top-to-bottom. You can add the same command multiple times.",
                Location  = new Point(12, 522), Size = new Size(780, 36),
                Font      = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(120, 120, 160)
            };

            tabChain.Controls.AddRange(new Control[]
            {
                lblAll, lblChain, lstAvailable, lstChain,
                btnChainAdd, btnChainRemove, btnChainUp, btnChainDown, note
            });
        }

        // ── Populate from existing button ─────────────────────────────────
        private void PopulateFromButton(CustomButtonDef btn)
        {
            // Every tab is filled from the definition whatever its mode, so switching tabs before
            // Save shows the stored data for each mode.
            txtName.Text      = btn.Name;
            txtDesc.Text      = btn.Description;
            txtIconLabel.Text = btn.IconLabel;
            pnlIconColor.BackColor = btn.IconColor;

            // An empty or whitespace-only script is replaced with a starter template. Inside the
            // verbatim string, doubled quotes stand for single quote characters in the editor
            // text.
            rtbScript.Text = string.IsNullOrWhiteSpace(btn.ScriptCode)
                ? @"// ─── Custom Shop Tool Script ────────────────────────────────────────────────
// Available variables (injected automatically):
//   Document  doc    – the active Revit document
//   UIDocument uidoc – the UI document
//   View       view  – the currently active view
//
// All FentaRel services are available, e.g.:
//   var svc = new FentaRel.Services.TagPlacementService(doc, view);
//
// Wrap model changes in a using-Transaction block:
//   using (var tx = new Transaction(doc, ""My Change"")) {
//       tx.Start(); /* ... */ tx.Commit();
//   }
// ────────────────────────────────────────────────────────────────────────────

// Example: tag all fabrication parts, then run QC checks
var tagSvc = new FentaRel.Services.TagPlacementService(doc, view);
int tagged;
using (var tx = new Autodesk.Revit.DB.Transaction(doc, ""Custom: Tag Fab Parts"")) {
    tx.Start();
    tagged = tagSvc.TagFabricationParts();
    tx.Commit();
}
TaskDialog.Show(""My Script"", $""{tagged} fabrication part(s) tagged."");
"
                : btn.ScriptCode;
            // A stored DLL was built from the stored text, so Save reuses it while that text is unchanged.
            if (!string.IsNullOrEmpty(btn.CompiledDllPath)) _compiledScript = rtbScript.Text;

            // Colors the loaded script. If assigning Text above already triggered highlighting,
            // this call simply repeats it.
            HighlightSyntax();

            // Chain tab
            lstChain.Items.Clear();
            // Stored class names are matched against AvailableCommand.All by FullClassName. Names
            // with no match are left out of the list, although _editing.CommandChain keeps them
            // until the next SyncChainToButton.
            foreach (var cls in btn.CommandChain)
            {
                var found = AvailableCommand.All.FirstOrDefault(c => c.FullClassName == cls);
                if (found != null) lstChain.Items.Add(found);
            }

            // Visual tab
            canvas.LoadGraph(btn.Graph ?? new BlueprintGraph());

            // Select initial tab
            tabs.SelectedTab = btn.Mode switch
            {
                CustomButtonMode.Script => tabScript,
                CustomButtonMode.Chain  => tabChain,
                _                       => tabVisual
            };
        }

        // ── Sync helpers ──────────────────────────────────────────────────
        private void SyncGraphToButton() => _editing.Graph = canvas.Graph;
        /// <summary>
        /// Rebuilds the stored chain as the full class names of the listed commands, top to bottom.
        /// Duplicates are kept, so a command listed twice appears twice in the chain.
        /// </summary>
        private void SyncChainToButton() =>
            _editing.CommandChain = lstChain.Items.Cast<AvailableCommand>().Select(c => c.FullClassName).ToList();

        // ── Compile ───────────────────────────────────────────────────────
        private void BtnCompile_Click(object? sender, EventArgs e)
        {
            // Name, script and mode are written into the working copy first because CompileScript
            // takes the whole definition.
            _editing.Name       = txtName.Text.Trim();
            _editing.ScriptCode = rtbScript.Text;
            _editing.Mode       = CustomButtonMode.Script;

            rtbCompileOutput.Clear();
            // Setting SelectionColor before each AppendText gives the appended text that color.
            rtbCompileOutput.SelectionColor = Color.FromArgb(160, 160, 160);
            rtbCompileOutput.AppendText("Compiling…\n");

            // A null result means success. After that, CompiledDllPath and CompiledClass on
            // _editing describe the built output.
            var error = _service.CompileScript(_editing);
            if (error == null)
            {
                rtbCompileOutput.SelectionColor = Color.FromArgb(80, 200, 80);
                rtbCompileOutput.AppendText("✓ Compiled successfully.\n");
                // Remembering the exact text that compiled lets Save skip recompiling while the
                // editor text still matches it.
                _compiledScript = _editing.ScriptCode;
                rtbCompileOutput.AppendText("  DLL: " + _editing.CompiledDllPath + "\n");
                rtbCompileOutput.AppendText("  Class: " + _editing.CompiledClass + "\n");
            }
            else
            {
                // The error text is shown in red, exactly as returned.
                rtbCompileOutput.SelectionColor = Color.FromArgb(255, 80, 80);
                rtbCompileOutput.AppendText(error);
            }
        }

        // ── Test run ──────────────────────────────────────────────────────
        private void BtnTest_Click(object? sender, EventArgs e)
        {
            // Test Run only explains that the button must be saved and started from the ribbon;
            // nothing is executed here.
            MessageBox.Show(
                "Test Run is only available when launched from inside Revit via the 'My Buttons' panel.\n\n" +
                "Save the button and click it from the ribbon to test.",
                "Blueprint Editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ── Save ──────────────────────────────────────────────────────────
        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // A blank or whitespace-only name stops Save before anything is written to the working
            // copy.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Please enter a button name.", "Blueprint Editor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _editing.Name        = txtName.Text.Trim();
            _editing.Description = txtDesc.Text.Trim();
            // A blank icon label is built from the trimmed name: its first two characters in upper
            // case, or the only character of a one-letter name. For example, "pipe tags" gives
            // "PI" and "x" gives "X". The name check above guarantees at least one character.
            _editing.IconLabel   = string.IsNullOrWhiteSpace(txtIconLabel.Text)
                ? _editing.Name.Substring(0, Math.Min(2, _editing.Name.Length)).ToUpper()
                : txtIconLabel.Text.Trim();
            // The swatch color is converted with ColorTranslator.ToHtml, the form in which
            // IconColorHex is stored.
            _editing.IconColorHex = ColorTranslator.ToHtml(pnlIconColor.BackColor);

            // Determine mode from active tab
            _editing.Mode = tabs.SelectedTab == tabScript ? CustomButtonMode.Script
                          : tabs.SelectedTab == tabChain  ? CustomButtonMode.Chain
                          : CustomButtonMode.Blueprint;

            if (_editing.Mode == CustomButtonMode.Script)
            {
                _editing.ScriptCode = rtbScript.Text;
                // The script is compiled unless the recorded DLL was built from this exact text. In
                // that case Save reuses that result and does not compile again.
                if (string.IsNullOrEmpty(_editing.CompiledDllPath) || _compiledScript != _editing.ScriptCode)
                {
                    // On a compile error the dialog stays open on the Script tab with the message
                    // shown, and ResultButton stays unset.
                    var err = _service.CompileScript(_editing);
                    if (err != null)
                    {
                        MessageBox.Show("Compilation failed:\n\n" + err + "\n\nFix errors before saving.",
                            "Blueprint Editor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        tabs.SelectedTab = tabScript;
                        return;
                    }
                }
            }
            else if (_editing.Mode == CustomButtonMode.Chain)
            {
                // The list is synced again before the emptiness check so the check sees the rows
                // as they are now.
                SyncChainToButton();
                if (!_editing.CommandChain.Any())
                {
                    MessageBox.Show("Add at least one command to the chain.", "Blueprint Editor",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else // Visual
            {
                // Visual mode stores the graph and also flattens it into a chain. The chain keeps
                // nodes in topological order, drops Start and End, and keeps only nodes that have
                // a command class.
                SyncGraphToButton();
                // Unlike Chain mode, an empty result is accepted here; a graph with no command
                // nodes saves with an empty chain.
                _editing.CommandChain = TopologicalOrder(canvas.Graph)
                    .Where(n => !n.IsStartNode && !n.IsEndNode)
                    .Select(n => n.CommandClass)
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                _editing.Mode = CustomButtonMode.Chain; // visual runs as chain
            }

            // Only this path sets ResultButton and DialogResult.OK before closing.
            ResultButton = _editing;
            DialogResult = DialogResult.OK;
            Close();
        }

        // ── Topological sort helper ───────────────────────────────────────
        private static IList<BlueprintNode> TopologicalOrder(BlueprintGraph graph)
        {
            // Kahn's algorithm. In-degree counts and adjacency lists are keyed by node Id, so Ids
            // must be unique, because ToDictionary throws on a duplicate key.
            var inDeg = graph.Nodes.ToDictionary(n => n.Id, _ => 0);
            var adj   = graph.Nodes.ToDictionary(n => n.Id, _ => new List<string>());

            // A connection from an unknown node is skipped entirely. A connection to an unknown
            // node is recorded in the adjacency list but adds no in-degree, and it is skipped when
            // processed.
            foreach (var conn in graph.Connections)
            {
                if (adj.ContainsKey(conn.FromNodeId))
                {
                    adj[conn.FromNodeId].Add(conn.ToNodeId);
                    if (inDeg.ContainsKey(conn.ToNodeId))
                        inDeg[conn.ToNodeId]++;
                }
            }

            // The queue starts with every node that has no incoming connection, isolated nodes
            // included.
            var queue = new Queue<string>(inDeg.Where(kv => kv.Value == 0).Select(kv => kv.Key));
            var sorted = new List<BlueprintNode>();

            // For example, with Start→A, Start→B and A→End, the in-degrees are Start 0, A 1, B 1
            // and End 1. Removing Start frees A and then B, removing A frees End, and the order is
            // Start, A, B, End.
            while (queue.Count > 0)
            {
                var id   = queue.Dequeue();
                var node = graph.Nodes.FirstOrDefault(n => n.Id == id);
                if (node != null) sorted.Add(node);

                if (!adj.TryGetValue(id, out var neighbors)) neighbors = new List<string>();
                foreach (var nb in neighbors)
                {
                    if (!inDeg.ContainsKey(nb)) continue;
                    // A neighbour is queued only when its last incoming connection has been
                    // counted off, so each node comes after all its predecessors. Nodes on a cycle
                    // never reach zero and are left out of the result.
                    if (--inDeg[nb] == 0) queue.Enqueue(nb);
                }
            }

            return sorted; // Start and End nodes included, caller filters
        }

        // ── Syntax highlighting ───────────────────────────────────────────
        private void HighlightSyntax()
        {
            if (_highlighting) return;
            _highlighting = true;

            // The caret position is saved because coloring works by moving the selection over each
            // match.
            int selStart = rtbScript.SelectionStart;
            rtbScript.SuspendLayout();

            string text = rtbScript.Text;
            // Everything is first reset to the default color so that colors from earlier passes do
            // not linger after edits.
            rtbScript.SelectAll();
            rtbScript.SelectionColor = Color.FromArgb(212, 212, 220);
            rtbScript.DeselectAll();

            // Keywords
            ColorPattern(text, @"\b(using|var|new|class|public|private|static|void|return|if|else|for|foreach|while|try|catch|in|out|ref|this|null|true|false|int|double|string|bool|float|char|object)\b",
                Color.FromArgb(86, 156, 214));
            // Comments
            ColorPattern(text, @"(//.*)", Color.FromArgb(106, 153, 85));
            // Strings
            ColorPattern(text, @"""[^""\\]*(?:\\.[^""\\]*)*""", Color.FromArgb(206, 145, 120));
            // Types (capitalised)
            ColorPattern(text, @"\b([A-Z][A-Za-z0-9_]+)\b", Color.FromArgb(78, 201, 176));

            // The caret is restored, clamped to the current length, with no selection left behind.
            rtbScript.SelectionStart  = Math.Min(selStart, rtbScript.TextLength);
            rtbScript.SelectionLength = 0;
            rtbScript.ResumeLayout();
            _highlighting = false;
        }

        /// <summary>
        /// Colors each regex match by selecting its range and setting SelectionColor. The passes
        /// run as keywords, comments, strings, then capitalised words, and a later pass overrides
        /// an earlier one where they overlap. In "// Note", for example, the word Note ends up in
        /// the type color.
        /// </summary>
        private void ColorPattern(string text, string pattern, Color color)
        {
            foreach (System.Text.RegularExpressions.Match m in
                System.Text.RegularExpressions.Regex.Matches(text, pattern))
            {
                rtbScript.SelectionStart  = m.Index;
                rtbScript.SelectionLength = m.Length;
                rtbScript.SelectionColor  = color;
            }
        }

        // ── Draw helpers ──────────────────────────────────────────────────
        private void DrawTabItem(object? sender, DrawItemEventArgs e)
        {
            // The selected header gets the same dark fill as the script and chain pages; the
            // others get a lighter fill and grey text.
            bool sel = e.Index == tabs.SelectedIndex;
            var bg   = sel ? Color.FromArgb(22, 22, 34) : Color.FromArgb(30, 30, 50);
            e.Graphics.FillRectangle(new SolidBrush(bg), e.Bounds);
            e.Graphics.DrawString(tabs.TabPages[e.Index].Text,
                new Font("Segoe UI Semibold", 9f), sel ? Brushes.White : new SolidBrush(Color.FromArgb(140, 140, 170)),
                e.Bounds.X + 4, e.Bounds.Y + 7);
        }

        private void DrawPaletteItem(object? sender, DrawItemEventArgs e)
        {
            // The index is -1 when an empty list repaints, so there is nothing to draw.
            if (e.Index < 0) return;
            var cmd = lstPalette.Items[e.Index] as AvailableCommand;
            if (cmd == null) return;

            // Selected rows are highlighted; other rows alternate between two shades by even or
            // odd index.
            var bg = (e.State & DrawItemState.Selected) != 0
                ? Color.FromArgb(60, 60, 90)
                : e.Index % 2 == 0 ? Color.FromArgb(30, 30, 48) : Color.FromArgb(26, 26, 42);
            e.Graphics.FillRectangle(new SolidBrush(bg), e.Bounds);

            // A 4-pixel strip at the left edge shows the command's color, parsed from its HTML
            // color string.
            var dotColor = ColorTranslator.FromHtml(cmd.ColorHex);
            e.Graphics.FillRectangle(new SolidBrush(dotColor), e.Bounds.X, e.Bounds.Y, 4, e.Bounds.Height);

            using var f1 = new Font("Segoe UI Semibold", 8.5f);
            using var f2 = new Font("Segoe UI", 7.5f);
            // The name goes on the first line at y+4 and the bracketed category below it at y+22,
            // both inside the 38-pixel row.
            e.Graphics.DrawString(cmd.DisplayName, f1, Brushes.White, e.Bounds.X + 10, e.Bounds.Y + 4);
            e.Graphics.DrawString($"[{cmd.Category}]", f2,
                new SolidBrush(Color.FromArgb(120, 120, 160)), e.Bounds.X + 10, e.Bounds.Y + 22);
        }

        private void DrawChainItem(object? sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            // The sender tells which of the two chain-tab lists is being painted.
            var lb  = (ListBox)sender!;
            var cmd = lb.Items[e.Index] as AvailableCommand;
            if (cmd == null) return;

            var bg = (e.State & DrawItemState.Selected) != 0
                ? Color.FromArgb(60, 80, 120) : Color.FromArgb(30, 30, 50);
            e.Graphics.FillRectangle(new SolidBrush(bg), e.Bounds);

            var dotColor = ColorTranslator.FromHtml(cmd.ColorHex);
            e.Graphics.FillRectangle(new SolidBrush(dotColor), e.Bounds.X, e.Bounds.Y, 4, e.Bounds.Height);

            // Order number
            using var fNum = new Font("Consolas", 9f, FontStyle.Bold);
            // Numbers come from the row index at paint time, so reordering renumbers the rows on
            // the next repaint. The name starts at x+34 to clear a number such as "12.".
            e.Graphics.DrawString($"{e.Index + 1}.", fNum, new SolidBrush(Color.FromArgb(100, 100, 140)),
                e.Bounds.X + 8, e.Bounds.Y + 10);

            using var f1 = new Font("Segoe UI Semibold", 8.5f);
            e.Graphics.DrawString(cmd.DisplayName, f1, Brushes.White, e.Bounds.X + 34, e.Bounds.Y + 10);
        }

        /// <summary>
        /// Moves the selected row one step by removing and reinserting it, then reselects it so
        /// repeated clicks keep moving the same item. With three rows and the row at index 2
        /// selected, +1 is ignored because index 3 is out of range, while -1 moves the row to index
        /// 1.
        /// </summary>
        private void MoveChainItem(int dir)
        {
            int idx = lstChain.SelectedIndex;
            int newIdx = idx + dir;
            if (idx < 0 || newIdx < 0 || newIdx >= lstChain.Items.Count) return;

            var item = lstChain.Items[idx];
            lstChain.Items.RemoveAt(idx);
            lstChain.Items.Insert(newIdx, item);
            lstChain.SelectedIndex = newIdx;
            SyncChainToButton();
        }

        /// <summary>
        /// The dialog opens on the current swatch color; cancelling it leaves the swatch unchanged.
        /// </summary>
        private void PickIconColor(object? sender, EventArgs e)
        {
            using var dlg = new ColorDialog { Color = pnlIconColor.BackColor, FullOpen = true };
            if (dlg.ShowDialog() == DialogResult.OK)
                pnlIconColor.BackColor = dlg.Color;
        }

        // ── UI helpers ────────────────────────────────────────────────────
        private static void AddHeaderLabel(Panel p, string text, int x)
        {
            // Labels sit at y 20, four pixels lower than the text boxes at y 16, so their text
            // lines up with the box text.
            p.Controls.Add(new Label
            {
                Text = text, Location = new Point(x, 20), AutoSize = true,
                Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(160, 160, 200)
            });
        }

        /// <summary>
        /// Creates a header text box at the given x offset and width and adds it to the panel. The
        /// caller keeps the returned box to read its text later.
        /// </summary>
        private static TextBox AddHeaderTextBox(Panel p, int x, int w, bool multiline = false)
        {
            var tb = new TextBox
            {
                Location = new Point(x, 16), Size = new Size(w, 22),
                BackColor = Color.FromArgb(48, 48, 68), ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9f),
                Multiline = multiline
            };
            p.Controls.Add(tb);
            return tb;
        }

        /// <summary>
        /// Creates a flat, borderless button inside the panel; callers set its location and size
        /// afterwards.
        /// </summary>
        private static Button DarkButton(Panel p, string text, Color bg)
        {
            var b = new Button
            {
                Text = text, BackColor = bg, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f)
            };
            b.FlatAppearance.BorderSize = 0;
            p.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Toolbar buttons have a fixed 112 by 24 size, so callers space them by the x offset
        /// alone.
        /// </summary>
        private static Button ToolbarButton(Panel p, string text, int x)
        {
            var b = new Button
            {
                Text = text, Location = new Point(x, 3), Size = new Size(112, 24),
                BackColor = Color.FromArgb(50, 50, 80), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8f)
            };
            b.FlatAppearance.BorderSize = 0;
            p.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// An instance method because it adds the button straight into tabChain, which must exist
        /// before BuildChainTab runs.
        /// </summary>
        private Button ChainButton(string text, int x, int y, Color bg)
        {
            var b = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(90, 28),
                BackColor = bg, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f)
            };
            b.FlatAppearance.BorderSize = 0;
            tabChain.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Like ChainButton, this adds the label directly to tabChain and returns it for the
        /// caller's control list.
        /// </summary>
        private Label ChainLabel(string text, int x, int y)
        {
            var lbl = new Label
            {
                Text = text, Location = new Point(x, y), AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9f), ForeColor = Color.White
            };
            tabChain.Controls.Add(lbl);
            return lbl;
        }
    }
}
