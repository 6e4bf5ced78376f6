/*
 * Shows the clashes of a ClashReport in a tree grouped by linked-model title, shows details for
 * the selected clash, and lets the user change that clash's state or act on it in Revit. Skip,
 * Approve, Close and Reopen edit the ClashResult objects in place and re-render. Zoom,
 * auto-offset, link visibility and re-detect work differently: each fills fields on the shared
 * ClashActionHandler, sets its OnComplete callback, raises the ExternalEvent, and marshals the
 * result back with BeginInvoke. A filter bar of five dropdowns and a search box rebuilds the tree
 * on every change, and a suppression flag silences those handlers while code sets values itself.
 * Host system names and service abbreviations are cached per host element id, and the caches are
 * cleared on each reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using UITheme = FentaRel.Helpers.UITheme;

namespace FentaRel.UI
{
    public class ClashNavigatorForm : Form
    {
        /// <summary>
        /// The event and handler form one channel to Revit-side code. Each action writes Pending
        /// and its inputs on _handler, then calls _event.Raise. The handler runs later, so only one
        /// request should be in flight at a time, which is why SetBusy disables the Revit-action
        /// buttons.
        /// </summary>
        private readonly ExternalEvent _event;
        private readonly ClashActionHandler _handler;
        /// <summary>
        /// Replaced as a whole by ApplyNewReport after a re-detect. Every index shown or exported
        /// is a position in its Clashes list.
        /// </summary>
        private ClashReport _report;
        private readonly Document _doc;
        private readonly ClashService _service;
        /// <summary>
        /// The clash shown in the detail panel, or null when none is shown. It is matched by
        /// reference in Clashes.IndexOf, in tree-node Tags and in the action handlers.
        /// </summary>
        private ClashResult _current;

        // Cache of ElementId (int) -> link instance.
        private readonly Dictionary<int, RevitLinkInstance> _links = new Dictionary<int, RevitLinkInstance>();

        // ---- Filter bar state ----
        private ComboBox _cmbFilterHost;
        private ComboBox _cmbFilterLinked;
        private ComboBox _cmbFilterSystem;
        private ComboBox _cmbFilterAbbrev;
        private ComboBox _cmbFilterStatus;
        private TextBox _txtFilterSearch;
        private Button _btnFilterClear;
        private Label _lblFilterCount;
        /// <summary>
        /// True while code changes combo selections or search text, so their change handlers skip
        /// PopulateTree. Callers save and restore the previous value rather than resetting it to
        /// false, so nested suppression stays intact.
        /// </summary>
        private bool _suppressFilterEvents = false;
        /// <summary>
        /// Sentinel kept at index 0 of every filter combo. When it is selected, PassesFilter
        /// applies no test for that column.
        /// </summary>
        private const string FilterAll = "All";

        // ---- UI controls ----
        private TreeView _tree;
        private Label _lblTitle, _lblHost, _lblHostName, _lblLinked, _lblLinkedName, _lblLinkedFile,
                     _lblPoint, _lblVolume, _lblSuggestion;
        private CheckedListBox _linksList;
        private Button _btnApplyLinks, _btnZoom, _btnAutoOffset, _btnSkip, _btnApprove, _btnCloseClash, _btnReopen,
                        _btnPrev, _btnNext, _btnReDetect, _btnAutoOffsetAll, _btnExport, _btnClose;
        private Label _lblStatus;
        /// <summary>
        /// Marquee bar shown only between raising an external event and its OnComplete callback.
        /// </summary>
        private ProgressBar _pbBusy;

        // ---- HostSystemName cache (avoids repeated Revit API hits when rendering tree) ----
        private readonly Dictionary<long, string> _hostSystemCache  = new Dictionary<long, string>();
        private readonly Dictionary<long, string> _hostAbbrevCache  = new Dictionary<long, string>();
        private const string PlaceholderTag = "placeholder";

        /// <summary>
        /// BuildUI must run before ReloadAll, because loading fills the tree, link list and labels
        /// that BuildUI creates.
        /// </summary>
        public ClashNavigatorForm(ClashReport report, Document doc, ClashService service,
                                  ExternalEvent externalEvent, ClashActionHandler handler)
        {
            _report = report;
            _doc = doc;
            _service = service;
            _event = externalEvent;
            _handler = handler;
            BuildUI();
            ReloadAll();
        }

        // ----------------------------------------------------------------
        // UI construction
        private void BuildUI()
        {
            Text = "Clash Navigator";
            ClientSize = new Size(1080, 640);
            MinimumSize = new Size(980, 680);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UITheme.Background;
            Font = UITheme.FontBody;

            // --- Left list panel ---
            var split = new SplitContainer { Dock = DockStyle.Fill, BackColor = UITheme.Background };
            Controls.Add(split);

            // SplitContainer Panel1MinSize/Panel2MinSize MUST be set to 0 first,
            // otherwise WinForms throws "Splitter distance must be between..." on dynamic resize.
            SafeConfigureSplit(split, desiredDistance: 320, panel1Min: 240, panel2Min: 480);
            // Re-clamps on every resize using the current splitter position. A position the user
            // dragged is kept if it still fits and is otherwise pulled into the new valid range.
            split.SizeChanged += (s, e) =>
                SafeConfigureSplit(split, split.SplitterDistance, panel1Min: 240, panel2Min: 480);

            // ---- Left panel: header + filter bar + tree ----
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 29, BackColor = UITheme.SurfaceAlt };
            var lblHeaderTitle = new Label
            {
                Text      = "  Clashes by Linked Model",
                Font      = UITheme.FontBold,
                ForeColor = UITheme.TextPrimary,
                BackColor = UITheme.SurfaceAlt,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var pnlHeaderBorder = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UITheme.Border };
            pnlHeader.Controls.Add(lblHeaderTitle);
            pnlHeader.Controls.Add(pnlHeaderBorder);
            split.Panel1.Controls.Add(pnlHeader);

            _tree = new TreeView
            {
                Dock          = DockStyle.Fill,
                Font          = UITheme.FontBody,
                BackColor     = UITheme.Background,
                ForeColor     = UITheme.TextPrimary,
                BorderStyle   = BorderStyle.FixedSingle,
                LineColor     = UITheme.Border,
                ShowLines     = true,
                ShowPlusMinus = true,
                FullRowSelect = true,
                HideSelection = false,
                ItemHeight    = 22
            };
            // Selecting a node fires this handler, which is how both user clicks and programmatic
            // SelectedNode changes reach ShowClash.
            _tree.AfterSelect += Tree_AfterSelect;
            split.Panel1.Controls.Add(_tree);

            // Builds the filter bar after _tree exists, because setting the Status combo's index
            // during the build already triggers PopulateTree.
            BuildFilterBar(split.Panel1);

            // --- Right detail panel ---
            BuildDetailPanel(split.Panel2);

            // --- Status + footer ---
            var pnlFooter = new Panel { Dock = DockStyle.Bottom, Height = 44,
                                        BackColor = UITheme.SurfaceAlt };
            pnlFooter.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UITheme.Border });
            _lblStatus = new Label
            {
                AutoSize  = false,
                Dock      = DockStyle.Fill,
                ForeColor = UITheme.TextMuted,
                Font      = UITheme.FontSmall,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(10, 0, 0, 0)
            };
            // The footer buttons are positioned by absolute x offsets inside this 470 px
            // right-docked panel.
            var pnlButtons = new Panel { Dock = DockStyle.Right, Width = 470, BackColor = UITheme.SurfaceAlt };

            _btnReDetect    = MakeFooterBtn("↻  Re-Detect",    6,   UITheme.Accent);
            _btnAutoOffsetAll = MakeFooterBtn("Auto-Offset All", 124, UITheme.Accent);
            _btnExport      = MakeFooterBtn("Export CSV…",     262, UITheme.Background, dark: false);
            _btnClose       = MakeFooterBtn("Close",           370, UITheme.Background, dark: false);
            _btnReDetect.Click       += BtnReDetect_Click;
            _btnAutoOffsetAll.Click  += BtnAutoOffsetAll_Click;
            _btnExport.Click         += BtnExport_Click;
            _btnClose.Click          += (s, e) => Close();
            pnlButtons.Controls.AddRange(new Control[] { _btnReDetect, _btnAutoOffsetAll, _btnExport, _btnClose });

            _pbBusy = new ProgressBar { Dock = DockStyle.Top, Height = 4, Style = ProgressBarStyle.Marquee,
                                        MarqueeAnimationSpeed = 30, Visible = false };

            pnlFooter.Controls.AddRange(new Control[] { _lblStatus, pnlButtons, _pbBusy });
            Controls.Add(pnlFooter);

            // Apply theme + header band
            UITheme.Apply(this);
            UITheme.AddHeader(this, "Clash Navigator",
                "MEP vs linked model — detect, isolate, and resolve clashes",
                UITheme.Danger);
        }

        // Configures a SplitContainer safely: lower-bound both Panel1/Panel2MinSize first,
        // then set SplitterDistance to a clamped value.
        private static void SafeConfigureSplit(
            SplitContainer split, int desiredDistance, int panel1Min, int panel2Min)
        {
            // Measures along the axis the splitter moves: the width for a vertical splitter, the
            // height for a horizontal one.
            int total = split.Orientation == Orientation.Vertical
                ? split.Width
                : split.Height;
            int splitterWidth = split.SplitterWidth;

            // Before layout the size can be smaller than the splitter itself, so there is nothing
            // to clamp against yet.
            if (total < splitterWidth + 2) return; // not laid out yet

            // Settle children min sizes so we always have a valid distance range.
            int p1Min = Math.Max(0, Math.Min(panel1Min, Math.Max(0, total - panel2Min - splitterWidth)));
            // Panel1's minimum is shrunk first, then Panel2 gets what is left. With total 600,
            // splitter 4 and mins 240/480, p1Min becomes min(240, 116) = 116 and p2Min becomes
            // min(480, 480) = 480.
            int p2Min = Math.Max(0, Math.Min(panel2Min, Math.Max(0, total - p1Min    - splitterWidth)));

            int lo = p1Min;
            // Largest legal distance. With total 1080 and splitter 4, the range is 240..596, so a
            // desired distance of 320 is kept unchanged.
            int hi = total - p2Min - splitterWidth;
            // Collapses an empty range to one point, so the clamp below cannot produce a value
            // that exceeds its own upper bound.
            if (hi < lo) hi = lo;

            int clamped = Math.Max(lo, Math.Min(desiredDistance, hi));
            try
            {
                // The minimums are zeroed before moving the splitter, because the SplitterDistance
                // setter throws when the new value conflicts with the old minimums. The computed
                // minimums are restored only after the distance is valid.
                split.Panel1MinSize = 0;
                split.Panel2MinSize = 0;
                split.SplitterDistance = clamped;
                split.Panel1MinSize = p1Min;
                split.Panel2MinSize = p2Min;
            }
            catch { /* container not laid out yet — safe to ignore */ }
        }

        /// <summary>
        /// x is the offset inside the footer button panel. Dark buttons are 114 px wide and light
        /// ones 100 px. Offsets 6, 124, 262 and 370 therefore leave 4–24 px gaps, and the last
        /// button ends exactly at 470, the panel width.
        /// </summary>
        private Button MakeFooterBtn(string text, int x, Color bg, bool dark = true)
        {
            var b = new Button
            {
                Text      = text,
                Location  = new Point(x, 7),
                Size      = new Size(dark ? 114 : 100, 30),
                BackColor = bg,
                ForeColor = dark ? Color.White : UITheme.TextPrimary,
                FlatStyle = FlatStyle.Flat,
                Font      = dark ? UITheme.FontBold : UITheme.FontBody,
                Cursor    = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize  = 1;
            b.FlatAppearance.BorderColor = dark ? UITheme.AccentDark : UITheme.Border;
            b.FlatAppearance.MouseOverBackColor = dark ? UITheme.AccentDark : UITheme.SurfaceAlt;
            return b;
        }

        /// <summary>
        /// The three group boxes sit at fixed y offsets (0, 204, 336) with design-time widths. The
        /// Resize handler below recomputes their widths and the height of the last group.
        /// </summary>
        private void BuildDetailPanel(SplitterPanel panel)
        {
            panel.BackColor = UITheme.Background;
            panel.Padding   = new Padding(12, 8, 12, 8);

            // ----- Clash info group -----
            var grpInfo = UITheme.StyledGroupBox("Clash Details", 0, 0, 720, 196);
            _lblTitle = MakeDetailLabel("",     10,  20, 700, 22,                UITheme.FontLarge, UITheme.Danger);
            _lblHost   = MakeDetailLabel("Host:    —", 10,  48, 700, 18, UITheme.FontBold);
            _lblHostName = MakeDetailLabel("",          26,  66, 684, 18, UITheme.FontBody, UITheme.TextMuted);
            _lblLinked   = MakeDetailLabel("Linked:  —", 10, 88, 700, 18, UITheme.FontBold);
            _lblLinkedName = MakeDetailLabel("",         26, 106, 684, 18, UITheme.FontBody, UITheme.TextMuted);
            _lblLinkedFile = MakeDetailLabel("",         26, 124, 684, 18, UITheme.FontSmall, UITheme.TextMuted);
            _lblPoint    = MakeDetailLabel("Clash point:  —",  10, 146, 340, 18);
            _lblVolume   = MakeDetailLabel("Volume:  —",     360, 146, 340, 18);
            _lblSuggestion = MakeDetailLabel("Suggested fix:  —", 10, 166, 700, 18, UITheme.FontBody, UITheme.Accent);
            grpInfo.Controls.AddRange(new Control[] {
                _lblTitle, _lblHost, _lblHostName, _lblLinked, _lblLinkedName, _lblLinkedFile,
                _lblPoint, _lblVolume, _lblSuggestion
            });
            panel.Controls.Add(grpInfo);

            // ----- Action buttons group -----
            var grpActions = UITheme.StyledGroupBox("Actions for Selected Clash", 0, 204, 720, 124);
            _btnZoom       = UITheme.PrimaryBtn("Zoom to Clash", 10,  30, 160, 34);
            _btnAutoOffset = UITheme.PrimaryBtn("Auto-Offset",    180, 30, 130, 34);
            _btnSkip       = UITheme.SecondaryBtn("Skip",         320, 30,  80, 34);
            _btnPrev       = UITheme.SecondaryBtn("Prev",         530, 30,  86, 34);
            _btnNext       = UITheme.SecondaryBtn("Next",         624, 30,  86, 34);

            _btnApprove    = UITheme.SuccessBtn ("Approve",       10, 74, 140, 34);
            _btnCloseClash = UITheme.SecondaryBtn("Close",        160, 74, 100, 34);
            _btnReopen     = UITheme.SecondaryBtn("Reopen",       270, 74, 160, 34);

            _btnZoom.Click       += BtnZoom_Click;
            _btnAutoOffset.Click += BtnAutoOffsetSingle_Click;
            _btnSkip.Click       += BtnSkip_Click;
            // Prev and Next move through _report.Clashes order, not through the order of nodes in
            // the filtered tree.
            _btnPrev.Click       += (s, e) => NavigateOffset(-1);
            _btnNext.Click       += (s, e) => NavigateOffset(+1);
            _btnApprove.Click    += BtnApprove_Click;
            _btnCloseClash.Click += BtnCloseClash_Click;
            _btnReopen.Click     += BtnReopen_Click;

            grpActions.Controls.AddRange(new Control[] {
                _btnZoom, _btnAutoOffset, _btnSkip, _btnPrev, _btnNext,
                _btnApprove, _btnCloseClash, _btnReopen
            });
            panel.Controls.Add(grpActions);

            // ----- Linked-model visibility group (flex height) -----
            var grpLinks = UITheme.StyledGroupBox(
                "Linked Model Visibility (in your Clash Navigator 3D view)", 0, 336, 720, 200);
            var lblLinksNote = new Label
            {
                Text      = "Tick a link to keep it visible in the navigator view, untick to hide it. Apply when ready.",
                Location  = new Point(10, 22),
                Size      = new Size(700, 16),
                Font      = UITheme.FontSmall,
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent
            };
            grpLinks.Controls.Add(lblLinksNote);

            _linksList = new CheckedListBox
            {
                Location    = new Point(10, 42),
                Size        = new Size(700, 110),
                CheckOnClick= true,
                Font        = UITheme.FontBody,
                BackColor   = UITheme.Surface,
                BorderStyle = BorderStyle.FixedSingle
            };
            grpLinks.Controls.Add(_linksList);

            _btnApplyLinks = UITheme.PrimaryBtn("Apply Visibility", 10, 158, 150, 30);
            _btnApplyLinks.Click += BtnApplyLinks_Click;
            grpLinks.Controls.Add(_btnApplyLinks);

            panel.Controls.Add(grpLinks);

            // Anchor controls so they stretch with the panel width
            grpInfo.Anchor    = AnchorStyles.Top    | AnchorStyles.Left | AnchorStyles.Right;
            grpActions.Anchor = AnchorStyles.Top    | AnchorStyles.Left | AnchorStyles.Right;
            grpLinks.Anchor   = AnchorStyles.Top    | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;

            // Reflows the panel by hand. For example, a client width of 740 with 12+12 padding
            // gives w = 740 − 24 − 4 = 712, the shared width of all three groups.
            panel.Resize += (s, e) =>
            {
                int w = panel.ClientSize.Width - panel.Padding.Horizontal - 4;
                grpInfo.Width    = w;
                grpActions.Width = w;
                grpLinks.Width   = w;
                grpLinks.Height  = panel.ClientSize.Height - grpLinks.Top - panel.Padding.Bottom - 4;
                _linksList.Width = w - 20;
                _linksList.Height = grpLinks.Height - 88; // leave room for note + button
                // Keeps the 30 px Apply button 8 px above the group's bottom edge as the group
                // grows.
                _btnApplyLinks.Top = grpLinks.Height - 38;

                // Reflow detail labels
                _lblTitle.Width      = w - 20;
                _lblHost.Width       = w - 20;
                _lblHostName.Width   = w - 36;
                _lblLinked.Width     = w - 20;
                _lblLinkedName.Width = w - 36;
                _lblLinkedFile.Width = w - 36;
                _lblSuggestion.Width = w - 20;
                // The 86 px Next button ends at w − 10. Prev ends at w − 104, leaving an 8 px gap
                // between them.
                _btnNext.Left        = w - 96;
                _btnPrev.Left        = w - 190;
            };
        }

        /// <summary>
        /// AutoEllipsis truncates text that exceeds the fixed label width with "…", which keeps
        /// long element names or file titles on a single line.
        /// </summary>
        private static Label MakeDetailLabel(string text, int x, int y, int w, int h,
                                             Font font = null, Color? fg = null)
        {
            var lbl = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h) };
            lbl.Font      = font ?? UITheme.FontBody;
            lbl.ForeColor = fg ?? UITheme.TextPrimary;
            lbl.BackColor = Color.Transparent;
            lbl.AutoEllipsis = true;
            return lbl;
        }

        /// <summary>
        /// Clears _current before reloading, so the detail panel never keeps pointing at an object
        /// from the discarded report.
        /// </summary>
        public void ApplyNewReport(ClashReport report)
        {
            _report = report;
            _current = null;
            ReloadAll();
        }

        private void ReloadAll()
        {
            // Links are re-read from the document before the link list is rebuilt, because
            // PopulateLinksList iterates _links.
            CacheLinks();
            // Both caches are cleared before PopulateTree, which refreshes the dropdowns and runs
            // the filters, so host lookups reflect the current model.
            _hostSystemCache.Clear();
            _hostAbbrevCache.Clear();
            PopulateLinksList();
            PopulateTree();
            UpdateStatusBar();
            // Selects the first clash under the first link group, and AfterSelect then shows it.
            // When the only node is a placeholder with no children, the panel is cleared through
            // ShowClash(null) instead.
            if (_tree.Nodes.Count > 0 && _tree.Nodes[0].Nodes.Count > 0)
            {
                _tree.SelectedNode = _tree.Nodes[0].Nodes[0];
            }
            else
            {
                ShowClash(null);
            }
        }

        private void CacheLinks()
        {
            _links.Clear();
            var fec = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance));
            foreach (RevitLinkInstance li in fec.Cast<RevitLinkInstance>())
            {
                // Keyed by the id value narrowed to int. CollectLinkChecks uses the same
                // narrowing, so its keys line up with these.
                _links[(int)li.Id.Value] = li;
            }
        }

        private void PopulateLinksList()
        {
            _linksList.Items.Clear();
            foreach (var kv in _links)
            {
                var doc = kv.Value.GetLinkDocument();
                // GetLinkDocument returns null for a link that is not loaded; the instance name is
                // then used as the label.
                string name = doc?.Title ?? kv.Value.Name;
                // Every link starts ticked, so applying visibility without changes keeps all links
                // shown.
                _linksList.Items.Add(new LinkListItem(kv.Value.Id, name), isChecked: true);
            }
        }

        private void PopulateTree()
        {
            // Every return path below calls EndUpdate, so the tree is never left frozen.
            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            if (_report == null || _report.Clashes.Count == 0)
            {
                _tree.Nodes.Add(new TreeNode("(no clashes)")
                {
                    ForeColor = UITheme.Success
                });
                _tree.EndUpdate();
                // The dropdowns are still refreshed here. UpdateFilterDropdowns returns at once
                // for a null report, leaving the previous options in place.
                UpdateFilterDropdowns();
                UpdateFilterCount(0, 0);
                return;
            }

            // Make sure the dropdowns match what's in the report (and clear stale ones if user narrowed everything out)
            UpdateFilterDropdowns();

            // The filter reads the combo selections only after the refresh above may have reset
            // stale ones to "All".
            var filtered = _report.Clashes.Where(PassesFilter).ToList();
            UpdateFilterCount(filtered.Count, _report.Clashes.Count);

            if (filtered.Count == 0)
            {
                _tree.Nodes.Add(new TreeNode("(no clashes match filter)")
                {
                    ForeColor = UITheme.TextMuted
                });
                _tree.EndUpdate();
                return;
            }

            // Groups by linked document title in alphabetical order; clashes with no title share
            // one "(unknown link)" group.
            var byLink = filtered
                .GroupBy(c => c.LinkedDocTitle ?? "(unknown link)")
                .OrderBy(g => g.Key);

            // Numbering runs across groups in display order. With groups A (2 clashes) and B (1),
            // the nodes read #001 and #002 under A and #003 under B. These numbers can differ from
            // the "Clash #" in the detail title, which uses the position in the report.
            int globalIdx = 1;
            foreach (var grp in byLink)
            {
                var linkNode = new TreeNode($"{grp.Key}  ({grp.Count()})")
                {
                    NodeFont  = UITheme.FontBold,
                    ForeColor = UITheme.TextPrimary
                };
                foreach (var c in grp)
                {
                    // Tag holds the ClashResult reference itself. SelectClashInTree and
                    // RepaintNodeFor find nodes by comparing against it.
                    var node = new TreeNode($"#{globalIdx++:000}  {c.HostCategory} ↔ {c.LinkedCategory}")
                    {
                        Tag       = c,
                        ForeColor = ClashNodeColor(c)
                    };
                    linkNode.Nodes.Add(node);
                }
                _tree.Nodes.Add(linkNode);
            }

            // A rebuild selects nothing, so _current and the detail panel keep showing the
            // previous clash even if the filter has removed its node.
            _tree.EndUpdate();
            if (_tree.Nodes.Count > 0)
            {
                _tree.TopNode = _tree.Nodes[0];
            }
        }

        // ---------------------------------------------------------------
        // Filter bar — search + 5 dropdowns + clear + count
        private void BuildFilterBar(Panel parent)
        {
            var pnl = new Panel
            {
                Dock = DockStyle.Top,
                Height = 66,
                BackColor = UITheme.Surface,
                Padding = new Padding(8, 4, 8, 4)
            };
            // Bottom border
            pnl.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UITheme.Border });

            // Filter combo builder: small label on top + combo below
            _cmbFilterHost     = MakeFilterCombo("Host",     0,   0,  100, pnl);
            // The combos are laid out left to right at fixed x offsets. Each one stacks a caption
            // label at y 0 over its combo at y 13, and the search row sits beneath at y 36.
            _cmbFilterLinked   = MakeFilterCombo("Linked",   108, 0,  100, pnl);
            _cmbFilterSystem   = MakeFilterCombo("System",   216, 0,  150, pnl);
            _cmbFilterAbbrev   = MakeFilterCombo("Abbrev",   374, 0,  90, pnl);
            _cmbFilterStatus   = MakeFilterCombo("Status",   472, 0,  90, pnl);

            // Seed the Status combo with its fixed options
            _cmbFilterStatus.Items.AddRange(new object[] { FilterAll, "Open", "Resolved", "Skipped" });
            // Setting this already fires the change handler, which runs PopulateTree while the
            // search box and count label do not exist yet. This is why PassesFilter and
            // UpdateFilterCount tolerate null controls.
            _cmbFilterStatus.SelectedIndex = 0;

            // Row below the combos: search textbox + clear + count
            _txtFilterSearch = new TextBox
            {
                Location    = new Point(0, 36),
                Size        = new Size(360, 22),
                Font        = UITheme.FontBody,
                BackColor   = UITheme.Background,
                ForeColor   = UITheme.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Rebuilds the tree on every keystroke. Programmatic placeholder swaps also fire this
            // handler.
            _txtFilterSearch.TextChanged += (s, e) =>
            {
                if (_suppressFilterEvents) return;
                PopulateTree();
            };
            pnl.Controls.Add(_txtFilterSearch);
            // Setting the placeholder changes Text and so triggers a rebuild. PassesFilter
            // recognises the placeholder and treats the search as empty.
            AttachPlaceholder(_txtFilterSearch, "Search host / linked / suggestion…");

            _btnFilterClear = UITheme.SecondaryBtn("Clear", 370, 32, 70, 28);
            _btnFilterClear.Click += (s, e) => ClearFilters();
            pnl.Controls.Add(_btnFilterClear);

            _lblFilterCount = new Label
            {
                Location  = new Point(450, 38),
                AutoSize  = true,
                Font      = UITheme.FontCaption,
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent,
                Text      = ""
            };
            pnl.Controls.Add(_lblFilterCount);

            parent.Controls.Add(pnl);
        }

        /// <summary>
        /// The label is 14 px tall and the combo starts 13 px down, so the two overlap by one
        /// pixel. The combo is 4 px narrower than its column, which leaves a gap before the next
        /// column.
        /// </summary>
        private ComboBox MakeFilterCombo(string label, int x, int y, int width, Panel parent)
        {
            // Small column label, sits ABOVE the combobox with a 13 px offset
            parent.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(x, y),
                Size = new Size(width, 14),
                Font = UITheme.FontCaption,
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent
            });
            var cmb = new ComboBox
            {
                Location      = new Point(x, y + 13),
                Size          = new Size(width - 4, 22),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font          = UITheme.FontBody,
                BackColor     = UITheme.Background,
                ForeColor     = UITheme.TextPrimary,
                FlatStyle     = FlatStyle.Flat
            };
            // The same rebuild-on-change rule as the search box, skipped while
            // _suppressFilterEvents is set.
            cmb.SelectedIndexChanged += (s, e) =>
            {
                if (_suppressFilterEvents) return;
                PopulateTree();
            };
            parent.Controls.Add(cmb);
            return cmb;
        }

        // Repopulate dropdown options from current report; always keep "All" at top
        private void UpdateFilterDropdowns()
        {
            if (_report == null) return;

            // Repopulating changes SelectedIndex, which would otherwise trigger a PopulateTree
            // from inside PopulateTree.
            bool was = _suppressFilterEvents;
            _suppressFilterEvents = true;
            try
            {
                // Previous selections are remembered by their text, so they survive the item list
                // being rebuilt.
                string prevHost     = _cmbFilterHost?.SelectedItem as string ?? FilterAll;
                string prevLinked   = _cmbFilterLinked?.SelectedItem as string ?? FilterAll;
                string prevSystem   = _cmbFilterSystem?.SelectedItem as string ?? FilterAll;
                string prevAbbrev   = _cmbFilterAbbrev?.SelectedItem as string ?? FilterAll;

                // Values are de-duplicated case-insensitively, and Distinct keeps the first
                // spelling encountered. The System and Abbrev lines call the host lookups for
                // every clash, which also fills both caches.
                RepopulateCombo(_cmbFilterHost,   _report.Clashes.Select(c => c.HostCategory ?? "").Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s), prevHost);
                RepopulateCombo(_cmbFilterLinked, _report.Clashes.Select(c => c.LinkedCategory ?? "").Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s), prevLinked);
                RepopulateCombo(_cmbFilterSystem, _report.Clashes.Select(c => GetHostSystemName(c) ?? "").Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s), prevSystem);
                RepopulateCombo(_cmbFilterAbbrev, _report.Clashes.Select(c => GetHostServiceAbbrev(c) ?? "").Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s), prevAbbrev);

            }
            finally
            {
                _suppressFilterEvents = was;
            }
        }

        /// <summary>
        /// Example: prev "Duct" with values Conduit and Duct gives items All, Conduit, Duct and
        /// selects index 2. If prev is no longer among the values, IndexOf returns -1 and the combo
        /// falls back to "All". IndexOf matches case-sensitively.
        /// </summary>
        private static void RepopulateCombo(ComboBox cmb, IEnumerable<string> values, string prev)
        {
            cmb.BeginUpdate();
            cmb.Items.Clear();
            cmb.Items.Add(FilterAll);
            foreach (var v in values) cmb.Items.Add(v);
            int idx = cmb.Items.IndexOf(prev);
            cmb.SelectedIndex = idx >= 0 ? idx : 0;
            cmb.EndUpdate();
        }

        private void UpdateFilterCount(int shown, int total)
        {
            if (_lblFilterCount == null) return;
            // Example: 12 of 40 passing gives "Showing 12 of 40". An empty report (0 and 0) gives
            // "0 clash(es)".
            _lblFilterCount.Text = shown == total
                ? $"{total} clash(es)"
                : $"Showing {shown} of {total}";
        }

        // Per-clash filter predicate
        private bool PassesFilter(ClashResult c)
        {
            if (c == null) return false;

            // Reads the live combo selections on each call, so a filter change takes effect with
            // the next PopulateTree and needs no stored state.
            string selHost     = _cmbFilterHost?.SelectedItem as string ?? FilterAll;
            string selLinked   = _cmbFilterLinked?.SelectedItem as string ?? FilterAll;
            string selSystem   = _cmbFilterSystem?.SelectedItem as string ?? FilterAll;
            string selAbbrev   = _cmbFilterAbbrev?.SelectedItem as string ?? FilterAll;
            string selStatus   = _cmbFilterStatus?.SelectedItem as string ?? FilterAll;
            string search      = _txtFilterSearch?.Text?.Trim() ?? "";
            // The placeholder text would otherwise be searched for literally and hide every clash.
            if (IsPlaceholderActive(_txtFilterSearch)) search = "";

            // Every test must pass for the clash to be shown. Category comparison ignores case,
            // matching how the dropdown values were de-duplicated.
            if (selHost     != FilterAll && !string.Equals(c.HostCategory, selHost, StringComparison.OrdinalIgnoreCase)) return false;
            if (selLinked   != FilterAll && !string.Equals(c.LinkedCategory, selLinked, StringComparison.OrdinalIgnoreCase)) return false;
            if (selSystem   != FilterAll && !string.Equals(GetHostSystemName(c) ?? "", selSystem, StringComparison.OrdinalIgnoreCase)) return false;
            // Only fabrication parts yield an abbreviation, so any specific Abbrev selection
            // excludes every other kind of element.
            if (selAbbrev   != FilterAll && !string.Equals(GetHostServiceAbbrev(c) ?? "", selAbbrev, StringComparison.OrdinalIgnoreCase)) return false;
            // "Open" means neither resolved nor skipped. "Resolved" and "Skipped" test their flag
            // alone, so a clash could satisfy more than one status.
            if (selStatus   != FilterAll && !(selStatus == "Resolved" ? c.IsResolved : selStatus == "Skipped" ? c.IsSkipped : selStatus == "Open" ? (!c.IsResolved && !c.IsSkipped) : true)) return false;
            if (!string.IsNullOrEmpty(search))
            {
                // The fields are joined with spaces, so a term can match across neighbouring
                // fields. Null fields become empty text in the join.
                string hay = string.Join(" ",
                    c.HostCategory, c.HostElementName, c.LinkedCategory, c.LinkedElementName,
                    c.LinkedDocTitle, c.Suggestion);
                if (hay.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) return false;
            }
            return true;
        }

        // Cache-aware: read host element's actual MEP system name (qualified service like "Hydronic Supply")
        private string GetHostSystemName(ClashResult c)
        {
            // Returns null without caching when there is no host id, so such clashes have no
            // system and drop out of the System dropdown.
            if (c?.HostElementId == null) return null;
            long key = (long)c.HostElementId.Value;
            if (_hostSystemCache.TryGetValue(key, out var cached))
                return cached;

            string result = null;
            try
            {
                var elem = _doc.GetElement(c.HostElementId);
                // Three element kinds are handled: fabrication parts, duct/pipe-style curves and
                // MEP family instances. Any other element yields null.
                if (elem is FabricationPart fp)
                {
                    result = fp.ServiceName;   // full name, e.g. "Hydronic Supply"
                }
                else if (elem is MEPCurve mc)
                {
                    // MEPCurve.MEPSystem.Name returns the system name. If MEPSystem
                    // is unset, fall back to the system built-in parameters.
                    result = mc.MEPSystem?.Name;
                    if (string.IsNullOrEmpty(result))
                    {
                        // Tries the system name parameter first, then the classification, then the
                        // abbreviation.
                        var p = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)
                             ?? elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM)
                             ?? elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM);
                        // Prefers the display string and falls back to the raw string value.
                        result = p?.AsValueString() ?? p?.AsString();
                    }
                }
                else if (elem is FamilyInstance fi && fi.MEPModel != null)
                {
                    // Family instance (equipment) — try first connector's MEPSystem
                    var conns = fi.MEPModel.ConnectorManager?.Connectors;
                    if (conns != null)
                    {
                        foreach (Connector conn in conns)
                        {
                            // Takes the first connector whose system has a non-empty name. A
                            // connector that throws is skipped without discarding the search.
                            try { result = conn.MEPSystem?.Name; }
                            catch { }
                            if (!string.IsNullOrEmpty(result)) break;
                        }
                    }
                }
            }
            catch { /* element deleted or unreadable */ }

            _hostSystemCache[key] = result;
            return result;
        }

        // Cache-aware: read host element's Service Abbreviation (SHORT "sys" tag e.g. "CHS", "DAS")
        private string GetHostServiceAbbrev(ClashResult c)
        {
            // Same caching pattern as GetHostSystemName, but in a separate cache because the two
            // lookups return different values for the same element.
            if (c?.HostElementId == null) return null;
            long key = (long)c.HostElementId.Value;
            if (_hostAbbrevCache.TryGetValue(key, out var cached))
                return cached;

            string result = null;
            try
            {
                var elem = _doc.GetElement(c.HostElementId);
                // Only fabrication parts are examined, so every other host element gets a null
                // abbreviation.
                if (elem is FabricationPart fp)
                {
                    // Try the resolved service abbreviation first
                    try
                    {
                        var fabConfig = Autodesk.Revit.DB.FabricationConfiguration
                            .GetFabricationConfiguration(_doc);
                        var svc = fabConfig?.GetService(fp.ServiceId);
                        if (svc != null && !string.IsNullOrEmpty(svc.Abbreviation))
                            result = svc.Abbreviation;
                    }
                    catch { }

                    // Fallback: read the Service Abbreviation parameter
                    if (string.IsNullOrEmpty(result))
                    {
                        // Tries two parameter names in turn through FFParamCompat.
                        var abbParam = FFParamCompat.GetFF(elem, "Fabrication Service Abbreviation")
                                    ?? FFParamCompat.GetFF(elem, "Service Abbreviation");
                        result = abbParam?.AsString();
                    }

                    // Last-resort fallback: extract from ServiceName.
                    // The abbreviation is everything after the last ":" up to the first space or "(".
                    if (string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(fp.ServiceName))
                    {
                        // Example: "Mech: HWS Supply" → text after the last colon " HWS Supply" →
                        // trimmed "HWS Supply" → cut at the space → "HWS".
                        var full = fp.ServiceName;
                        int colon = full.LastIndexOf(':');
                        var tail  = colon >= 0 ? full.Substring(colon + 1) : full;
                        tail = tail.Trim();
                        int sep = tail.IndexOfAny(new[] { ' ', '(' });
                        // sep > 0 rather than ≥ 0: when the tail begins with "(" the whole tail is
                        // kept instead of becoming an empty string.
                        result = sep > 0 ? tail.Substring(0, sep) : tail;
                    }
                }
            }
            catch { /* element deleted */ }

            _hostAbbrevCache[key] = result;
            return result;
        }

        private void ClearFilters()
        {
            // Resets all six controls silently and then rebuilds once, instead of running six
            // separate rebuilds.
            bool was = _suppressFilterEvents;
            _suppressFilterEvents = true;
            try
            {
                if (_cmbFilterHost    != null) _cmbFilterHost.SelectedIndex    = 0;
                if (_cmbFilterLinked  != null) _cmbFilterLinked.SelectedIndex  = 0;
                if (_cmbFilterSystem  != null) _cmbFilterSystem.SelectedIndex  = 0;
                if (_cmbFilterAbbrev  != null) _cmbFilterAbbrev.SelectedIndex  = 0;
                if (_cmbFilterStatus  != null) _cmbFilterStatus.SelectedIndex  = 0;
                if (_txtFilterSearch  != null)
                {
                    _txtFilterSearch.Text = "";
                    // Restores the dimmed hint text, so PassesFilter again treats the search as
                    // empty.
                    SetPlaceholder(_txtFilterSearch);
                }
            }
            finally
            {
                _suppressFilterEvents = was;
            }
            PopulateTree();
        }


        // Attach "GotFocus/LostFocus" handlers that swap a placeholder in / out of empty textboxes
        private void AttachPlaceholder(TextBox tb, string text)
        {
            // Tag stores the placeholder text. SetPlaceholder and IsPlaceholderActive read it
            // back, so the Tag must not be used for anything else on this box.
            tb.Tag        = text;
            SetPlaceholder(tb);
            // Clearing Text here fires TextChanged and so rebuilds the tree; the restored primary
            // colour marks the text as real input.
            tb.GotFocus  += (s, e) => { if (IsPlaceholderActive(tb)) { tb.Text = ""; tb.ForeColor = UITheme.TextPrimary; } };
            tb.LostFocus += (s, e) => { if (string.IsNullOrEmpty(tb.Text)) SetPlaceholder(tb); };
        }

        private static void SetPlaceholder(TextBox tb)
        {
            if (tb?.Tag is string ph) { tb.ForeColor = UITheme.TextDim; tb.Text = ph; }
        }

        private static bool IsPlaceholderActive(TextBox tb)
        {
            // Both the text and the dim colour must match. Text the user typed that equals the
            // hint is shown in the primary colour and is still searched.
            return tb?.Tag is string ph && tb.Text == ph && tb.ForeColor == UITheme.TextDim;
        }

        private static Color ClashNodeColor(ClashResult c)
        {
            // Precedence is resolved, then skipped, then visited, then open. For example, a clash
            // that is both skipped and visited is shown muted, not dim.
            if (c.IsResolved) return UITheme.Success;
            if (c.IsSkipped)  return UITheme.TextMuted;
            if (c.IsVisited)  return UITheme.TextDim;
            return UITheme.Danger;
        }

        // Refresh just the currently-selected node's color (after state change)
        private void RefreshCurrentNode()
        {
            // Recolours only the selected node. A clash changed elsewhere needs RepaintNodeFor
            // instead.
            if (_tree.SelectedNode?.Tag is ClashResult c)
                _tree.SelectedNode.ForeColor = ClashNodeColor(c);
        }

        // -------------------------------------------------------------
        // Events
        private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Group header nodes carry no Tag, so selecting one leaves the panel on the previous
            // clash.
            if (e.Node?.Tag is ClashResult c)
                ShowClash(c);
        }

        private void ShowClash(ClashResult c)
        {
            _current = c;
            if (c == null)
            {
                _lblTitle.Text       = "(no clash selected)";
                _lblHost.Text        = "Host:    —";
                _lblHostName.Text    = "";
                _lblLinked.Text      = "Linked:  —";
                _lblLinkedName.Text  = "";
                _lblLinkedFile.Text  = "";
                _lblPoint.Text       = "Clash point:  —";
                _lblVolume.Text      = "Volume:  —";
                _lblSuggestion.Text  = "Suggested fix:  —";
                // With nothing selected, every per-clash action is disabled, and so are Prev and
                // Next.
                _btnZoom.Enabled = _btnAutoOffset.Enabled = _btnSkip.Enabled = false;
                _btnApprove.Enabled = _btnCloseClash.Enabled = _btnReopen.Enabled = false;
                UpdateNavButtons();
                return;
            }

            // IndexOf finds the clash by reference in the full report, so this number ignores
            // filters and matches the Idx column of the CSV export.
            int idx1 = _report.Clashes.IndexOf(c) + 1;   // 1-based for display
            _lblTitle.Text = $"Clash #{idx1}  —  {c.HostCategory}  vs  {c.LinkedCategory}";
            _lblHost.Text = $"Host:    {c.HostCategory}   (ID {c.HostElementId?.Value})";
            _lblHostName.Text = c.HostElementName ?? "";
            _lblLinked.Text = $"Linked:  {c.LinkedCategory}   (ID {c.LinkedElementId?.Value})";
            _lblLinkedName.Text = c.LinkedElementName ?? "";
            _lblLinkedFile.Text = "in " + c.LinkedDocTitle;
            // Revit stores coordinates in feet, so ×12 shows inches. For example, X = 2.5 gives
            // 30.0".
            _lblPoint.Text = c.ClashPoint != null
                ? $"Clash point:  {c.ClashPoint.X * 12:F1}\", {c.ClashPoint.Y * 12:F1}\", {c.ClashPoint.Z * 12:F1}\""
                : "Clash point:  —";
            // ×1728 (12³) converts cubic feet to cubic inches. For example, 0.01 ft³ gives 17.28
            // in³.
            _lblVolume.Text = $"Volume:  {c.ClashVolume * 1728:F2} in³";
            _lblSuggestion.Text = "Suggested fix:  " + (c.Suggestion ?? "—");

            bool clashOpen = !c.IsResolved && !c.IsSkipped;
            _btnZoom.Enabled        = true;
            // Auto-Offset also needs a suggestion; a clash with no suggested fix cannot be
            // auto-offset.
            _btnAutoOffset.Enabled  = clashOpen && !string.IsNullOrEmpty(c.Suggestion);
            _btnSkip.Enabled        = clashOpen;
            _btnApprove.Enabled     = c.Status != ClashStatus.Approved;
            _btnCloseClash.Enabled  = c.Status != ClashStatus.Closed;
            // Skip sets only IsSkipped and leaves Status untouched, so Reopen checks IsSkipped as
            // well to be able to undo a skip.
            _btnReopen.Enabled      = c.Status != ClashStatus.Open || c.IsSkipped;

            UpdateNavButtons();
            UpdateStatusBar();
            RefreshCurrentNode();   // dims visited nodes
        }

        private void NavigateOffset(int delta)
        {
            if (_current == null || _report == null) return;
            // A _current that is not in the report (-1) stops navigation.
            int idx = _report.Clashes.IndexOf(_current);
            if (idx < 0) return;
            int next = idx + delta;
            if (next < 0 || next >= _report.Clashes.Count) return;
            // The neighbour is taken from the report. If that neighbour is filtered out of the
            // tree, no node is found and the selection stays put.
            SelectClashInTree(_report.Clashes[next]);
        }

        private void SelectClashInTree(ClashResult c)
        {
            // Searches only the two levels PopulateTree creates, matching by reference. Setting
            // SelectedNode fires AfterSelect, which shows the clash.
            foreach (TreeNode linkNode in _tree.Nodes)
            {
                foreach (TreeNode node in linkNode.Nodes)
                {
                    if (node.Tag == c)
                    {
                        _tree.SelectedNode = node;
                        return;
                    }
                }
            }
        }

        private void UpdateNavButtons()
        {
            if (_current == null || _report == null)
            {
                _btnPrev.Enabled = _btnNext.Enabled = false;
                return;
            }
            int idx = _report.Clashes.IndexOf(_current);
            _btnPrev.Enabled = idx > 0;
            // Next is disabled on the last report entry and also when _current is not in the
            // report.
            _btnNext.Enabled = idx >= 0 && idx < _report.Clashes.Count - 1;
        }

        private void UpdateStatusBar()
        {
            if (_report == null) { _lblStatus.Text = ""; return; }
            int total = _report.Clashes.Count;
            int resolved = _report.Clashes.Count(x => x.IsResolved);
            int skipped = _report.Clashes.Count(x => x.IsSkipped);
            // Open is derived by subtraction, so a clash flagged both resolved and skipped would
            // be subtracted twice.
            int open = total - resolved - skipped;
            _lblStatus.Text = $"   {total} clash(es)   ·   {open} open   ·   {resolved} resolved   ·   {skipped} skipped";
        }

        // ---------- Action button handlers (raise ExternalEvent) ----------

        private void BtnZoom_Click(object sender, EventArgs e)
        {
            if (_current == null) return;
            SetBusy(true);
            // The handler reads Pending, TargetClash and LinkVisibility when the event runs, so
            // all three must be set before Raise. The current link ticks are sent along with the
            // zoom.
            _handler.Pending = ClashActionHandler.ActionKind.ZoomToClash;
            _handler.TargetClash = _current;
            _handler.LinkVisibility = CollectLinkChecks();
            // Captures the clash at click time, so if the user selects another clash before the
            // callback, the zoomed one is still the one marked visited.
            var zoomed = _current;
            // OnComplete is called from the handler's side, so BeginInvoke posts the work to this
            // form's UI thread before any control is touched.
            _handler.OnComplete = (ok, err) => BeginInvoke(new Action(() =>
            {
                SetBusy(false);
                if (!ok) { ShowError("Zoom failed", err); return; }
                zoomed.IsVisited = true;
                RepaintNodeFor(zoomed);
            }));
            _event.Raise();
        }

        /// <summary>
        /// Finds the node by reference and recolours it. If the clash is not currently in the tree,
        /// nothing happens.
        /// </summary>
        private void RepaintNodeFor(ClashResult clash)
        {
            foreach (TreeNode linkNode in _tree.Nodes)
            {
                foreach (TreeNode node in linkNode.Nodes)
                {
                    if (node.Tag == clash)
                    {
                        node.ForeColor = ClashNodeColor(clash);
                        return;
                    }
                }
            }
        }

        private void BtnApplyLinks_Click(object sender, EventArgs e)
        {
            SetBusy(true);
            _handler.Pending = ClashActionHandler.ActionKind.ApplyLinkVisibility;
            // Sends the state of every link, both ticked and unticked, not just the changes.
            _handler.LinkVisibility = CollectLinkChecks();
            _handler.OnComplete = (ok, err) => BeginInvoke(new Action(() =>
            {
                SetBusy(false);
                if (!ok) ShowError("Visibility update failed", err);
            }));
            _event.Raise();
        }

        private Dictionary<int, bool> CollectLinkChecks()
        {
            var dict = new Dictionary<int, bool>();
            for (int i = 0; i < _linksList.Items.Count; i++)
            {
                // The key uses the same int narrowing as _links, so the handler can match the
                // entries against link instances.
                if (_linksList.Items[i] is LinkListItem li)
                    dict[(int)li.LinkInstanceId.Value] = _linksList.GetItemChecked(i);
            }
            return dict;
        }

        private void BtnAutoOffsetSingle_Click(object sender, EventArgs e)
        {
            if (_current == null) return;
            SetBusy(true);
            _handler.Pending = ClashActionHandler.ActionKind.AutoOffsetSingle;
            _handler.TargetClash = _current;
            // On success, re-renders whatever clash is current when the callback runs, then jumps
            // to the first open clash.
            _handler.OnComplete = (ok, err) => BeginInvoke(new Action(() =>
            {
                SetBusy(false);
                if (!ok) { ShowError("Auto-offset failed", err); return; }
                ShowClash(_current);
                AdvanceToNextOpen();
            }));
            _event.Raise();
        }

        private void BtnAutoOffsetAll_Click(object sender, EventArgs e)
        {
            // Counted before confirmation, so the prompt shows how many clashes are open at click
            // time.
            int openCount = _report?.Clashes.Count(c => !c.IsResolved && !c.IsSkipped) ?? 0;
            if (openCount == 0)
            {
                MessageBox.Show("Nothing to offset — every clash is resolved or skipped.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var ok = MessageBox.Show(
                $"Apply Auto-Offset to {openCount} open clash(es)?\n\nUndoable with Ctrl+Z.",
                "Auto-Offset All", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return;

            SetBusy(true);
            _handler.Pending = ClashActionHandler.ActionKind.AutoOffsetAll;
            _handler.OnComplete = (success, err) => BeginInvoke(new Action(() =>
            {
                SetBusy(false);
                if (!success) { ShowError("Auto-offset failed", err); return; }
                // ReloadAll rebuilds the tree from the same report objects, picking up any flags
                // the handler changed, and then selects the first clash.
                ReloadAll();
                MessageBox.Show("Auto-offset complete. Re-run Re-Detect to verify.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
            _event.Raise();
        }

        private void BtnSkip_Click(object sender, EventArgs e)
        {
            if (_current == null) return;
            // Skipping is purely local: the flag changes and nothing is sent to Revit.
            _current.IsSkipped = true;
            ShowClash(_current);
            AdvanceToNextOpen();
        }

        private void BtnApprove_Click(object sender, EventArgs e)
        {
            if (_current == null) return;
            // Approve and Close both mark the clash resolved and clear any skip, so in every case
            // it ends up counted as resolved.
            _current.Status = ClashStatus.Approved;
            _current.IsResolved = true;
            _current.IsSkipped = false;
            ShowClash(_current);
            AdvanceToNextOpen();
        }

        private void BtnCloseClash_Click(object sender, EventArgs e)
        {
            if (_current == null) return;
            _current.Status = ClashStatus.Closed;
            _current.IsResolved = true;
            _current.IsSkipped = false;
            ShowClash(_current);
            AdvanceToNextOpen();
        }

        private void BtnReopen_Click(object sender, EventArgs e)
        {
            if (_current == null) return;
            // Reopen resets all three fields. Unlike the other state buttons it stays on the same
            // clash.
            _current.Status = ClashStatus.Open;
            _current.IsResolved = false;
            _current.IsSkipped = false;
            ShowClash(_current);
        }

        private void AdvanceToNextOpen()
        {
            // Picks the first open clash in report order, not the next one after _current. Nothing
            // happens if that clash is _current, has been filtered out of the tree, or does not
            // exist.
            var nextOpen = _report?.Clashes.FirstOrDefault(c => !c.IsResolved && !c.IsSkipped);
            if (nextOpen != null && nextOpen != _current)
                SelectClashInTree(nextOpen);
        }

        private void BtnReDetect_Click(object sender, EventArgs e)
        {
            SetBusy(true);
            _handler.Pending = ClashActionHandler.ActionKind.ReDetect;
            _handler.OnComplete = (ok, err) => BeginInvoke(new Action(() =>
            {
                SetBusy(false);
                if (!ok) { ShowError("Re-detect failed", err); return; }
                // NewReport is read from the handler after it succeeds and replaces the whole
                // report.
                ApplyNewReport(_handler.NewReport);
            }));
            _event.Raise();
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter   = "CSV (*.csv)|*.csv";
                // The default name is timestamped to the minute, so two exports made in the same
                // minute suggest the same name.
                sfd.FileName = $"ClashReport_{DateTime.Now:yyyyMMdd_HHmm}.csv";
                if (sfd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    using (var sw = new StreamWriter(sfd.FileName))
                    {
                        sw.WriteLine("Idx,HostCategory,HostId,HostName,LinkedCategory,LinkedId,LinkedName,LinkedFile,X_in,Y_in,Z_in,Volume_in3,Suggestion,Resolved,Skipped");
                        int i = 1;
                        // Writes every clash in report order, ignoring the current filters; Idx
                        // matches the "Clash #" shown in the detail title.
                        foreach (var c in _report.Clashes)
                        {
                            // Null ids or points become empty fields, because string.Join writes
                            // null as empty text. Numbers use the invariant culture, so the
                            // decimal separator is always "." and never collides with the comma
                            // delimiter.
                            sw.WriteLine(string.Join(",",
                                i++,
                                Csv(c.HostCategory),
                                c.HostElementId?.Value,
                                Csv(c.HostElementName),
                                Csv(c.LinkedCategory),
                                c.LinkedElementId?.Value,
                                Csv(c.LinkedElementName),
                                Csv(c.LinkedDocTitle),
                                (c.ClashPoint?.X * 12.0)?.ToString("F2", CultureInfo.InvariantCulture),
                                (c.ClashPoint?.Y * 12.0)?.ToString("F2", CultureInfo.InvariantCulture),
                                (c.ClashPoint?.Z * 12.0)?.ToString("F2", CultureInfo.InvariantCulture),
                                (c.ClashVolume * 1728.0).ToString("F2", CultureInfo.InvariantCulture),
                                Csv(c.Suggestion),
                                c.IsResolved,
                                c.IsSkipped));
                        }
                    }
                    MessageBox.Show("Exported to:\n" + sfd.FileName, "Export",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { ShowError("Export failed", ex.Message); }
            }
        }

        /// <summary>
        /// Quotes every non-empty value and doubles embedded quotes, so commas and quotes survive.
        /// For example, He said "hi" is written as "He said ""hi""". Null or empty values give an
        /// empty, unquoted field.
        /// </summary>
        private static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // ---------- Busy state ----------
        private void SetBusy(bool busy)
        {
            // While busy, every per-clash action and all three Revit-wide actions are disabled.
            // Once the work ends, they are re-enabled by the same state rules that ShowClash uses.
            _pbBusy.Visible = busy;
            _btnZoom.Enabled        = !busy && _current != null;
            _btnAutoOffset.Enabled  = !busy && _current != null && !_current.IsResolved && !_current.IsSkipped;
            _btnSkip.Enabled        = !busy && _current != null && !_current.IsResolved && !_current.IsSkipped;
            _btnApprove.Enabled     = !busy && _current != null && _current.Status != ClashStatus.Approved;
            _btnCloseClash.Enabled  = !busy && _current != null && _current.Status != ClashStatus.Closed;
            _btnReopen.Enabled      = !busy && _current != null && (_current.Status != ClashStatus.Open || _current.IsSkipped);
            _btnAutoOffsetAll.Enabled = !busy;
            _btnReDetect.Enabled    = !busy;
            _btnApplyLinks.Enabled  = !busy;
        }

        private static void ShowError(string title, string msg)
        {
            MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>CheckedListBox item carrying its LinkInstanceId.</summary>
        private class LinkListItem
        {
            /// <summary>
            /// Keeps the link instance id with the display text, so CollectLinkChecks can map each
            /// checked row back to a link.
            /// </summary>
            public ElementId LinkInstanceId { get; }
            public string    DisplayName   { get; }

            public LinkListItem(ElementId id, string name)
            {
                LinkInstanceId = id;
                DisplayName   = name;
            }

            /// <summary>
            /// CheckedListBox shows an item using its ToString, so this supplies the visible row
            /// text.
            /// </summary>
            public override string ToString() => DisplayName;
        }
    }
}
