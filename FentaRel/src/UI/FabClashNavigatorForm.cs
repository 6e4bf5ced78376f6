/*
 * A Windows Forms window for stepping through the fabrication clashes held in a session and acting
 * on each one. The clashes appear in a two-level tree, one node per group key with the clashes
 * beneath it. Selecting a clash fills the detail labels and the option radios, and moves a
 * Detected clash to InReview. Viewing in 3D, applying a fix and exporting the log are not run by
 * the form. Instead it fills the shared handler's fields, sets its OnComplete callback and raises
 * the external event, and the callback hops back through Invoke to clear the busy state. Skip,
 * Retry and Prev/Next work only on the form and the session objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using FentaRel.Commands;
using FentaRel.Helpers;
using FentaRel.Models;
using UITheme = FentaRel.Helpers.UITheme;

namespace FentaRel.UI;

public class FabClashNavigatorForm : Form
{
    /// <summary>
    /// Raising this queues the shared handler for Revit to run; every model action goes through it
    /// rather than calling the API from the form.
    /// </summary>
    private readonly ExternalEvent            _event;
    /// <summary>
    /// Shared request object: each action overwrites Pending, the targets and OnComplete just
    /// before raising the event, so it carries one request at a time.
    /// </summary>
    private readonly FabClashActionHandler    _handler;
    private readonly FabClashSession          _session;
    /// <summary>
    /// The clash shown in the detail panel; null until the first clash node is selected, and every
    /// action returns early while it is null.
    /// </summary>
    private          FabClash?                _current;
    /// <summary>
    /// True from SetBusy(true) until the handler's callback clears it; ShowClash reads it so that
    /// selecting another clash mid-request doesn't re-enable the action buttons.
    /// </summary>
    private          bool                     _busy;

    // ── UI ────────────────────────────────────────────────────────────────────
    private TreeView     _tree  = null!;
    private Label        _lblClashTitle  = null!;
    private Label        _lblFabPart     = null!;
    private Label        _lblLinked      = null!;
    private Label        _lblLevel       = null!;
    private Label        _lblVolume      = null!;
    private Panel        _optionsPanel   = null!;
    /// <summary>
    /// Rebuilt for each clash so that radio i always matches _current.Options[i]; SelectedOption
    /// and Retry rely on that index pairing.
    /// </summary>
    private RadioButton[] _radOptions    = null!;
    private Button       _btnView3D      = null!;
    private Button       _btnApprove     = null!;
    private Button       _btnRetry       = null!;
    private Button       _btnSkip        = null!;
    private Button       _btnPrev        = null!;
    private Button       _btnNext        = null!;
    private Label        _lblStatus      = null!;
    private Button       _btnExport      = null!;
    private ProgressBar  _pbApply        = null!;

    public FabClashNavigatorForm(
        FabClashSession        session,
        ExternalEvent          externalEvent,
        FabClashActionHandler  handler)
    {
        // These must be set before BuildUI, because the header text and the status bar read the
        // session while the controls are built.
        _session  = session;
        _event    = externalEvent;
        _handler  = handler;

        // BuildUI creates _tree and all the labels, so it has to run first; the selection below
        // then fires AfterSelect, which shows the first clash and marks it InReview as soon as the
        // form opens.
        BuildUI();
        PopulateTree();

        // Select first clash
        if (_tree.Nodes.Count > 0 && _tree.Nodes[0].Nodes.Count > 0)
            _tree.SelectedNode = _tree.Nodes[0].Nodes[0];
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Build UI
    // ─────────────────────────────────────────────────────────────────────────

    private void BuildUI()
    {
        Text            = "Fabrication Clash Navigator";
        Size            = new Size(860, 650);
        MinimumSize     = new Size(720, 520);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition   = FormStartPosition.CenterScreen;
        BackColor       = UITheme.Background;
        Font            = UITheme.FontBody;

        var split = new SplitContainer
        {
            Dock               = DockStyle.Fill,
            SplitterDistance   = 240,
            Panel1MinSize      = 180,
            Panel2MinSize      = 400,
            BackColor          = UITheme.Background
        };
        Controls.Add(split);

        // Left: tree
        var lblTree = new Label
        {
            Text      = "Clashes by Level / Scope",
            Font      = UITheme.FontBold,
            ForeColor = UITheme.TextPrimary,
            BackColor = UITheme.Background,
            Dock      = DockStyle.Top,
            Height    = 24,
            Padding   = new Padding(4, 4, 0, 0)
        };
        split.Panel1.Controls.Add(lblTree);

        _tree = new TreeView
        {
            Dock           = DockStyle.Fill,
            Font           = UITheme.FontBody,
            BackColor      = UITheme.Surface,
            ForeColor      = UITheme.TextPrimary,
            BorderStyle    = BorderStyle.FixedSingle,
            ShowLines      = true,
            ShowPlusMinus  = true,
            FullRowSelect  = true,
            HideSelection  = false,
            ItemHeight     = 20
        };
        // The tree is the only path into ShowClash apart from the refreshes after an action;
        // Prev/Next and auto-advance also work by changing its selected node.
        _tree.AfterSelect += Tree_AfterSelect;
        split.Panel1.Controls.Add(_tree);

        // Right: detail panel
        BuildDetailPanel(split.Panel2);

        // Bottom status bar
        var statusPanel = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 36,
            BackColor = UITheme.HeaderDark
        };
        _lblStatus = new Label
        {
            AutoSize  = false,
            Dock      = DockStyle.Fill,
            ForeColor = UITheme.TextMuted,
            Font      = UITheme.FontSmall,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding   = new Padding(10, 0, 0, 0)
        };
        _btnExport = new Button { Text = "Export QC Log", Dock = DockStyle.Right, Width = 110,
                                  Font = UITheme.FontSmall, BackColor = UITheme.Surface,
                                  ForeColor = UITheme.TextPrimary, FlatStyle = FlatStyle.Flat };
        _btnExport.FlatAppearance.BorderColor = UITheme.Border;
        _btnExport.Click += BtnExport_Click;
        statusPanel.Controls.AddRange([_lblStatus, _btnExport]);
        Controls.Add(statusPanel);

        UITheme.Apply(this);
        // The count in the header is read once here; the status bar is the part kept current
        // through UpdateStatusBar.
        UITheme.AddHeader(this, "Fabrication Clash Navigator",
            $"{_session.TotalCount} clash(es) detected — navigate, review, and approve fixes",
            UITheme.Danger);
        UpdateStatusBar();
    }

    private void BuildDetailPanel(SplitterPanel panel)
    {
        panel.BackColor   = UITheme.Background;
        panel.Padding     = new Padding(12, 8, 12, 8);

        // ── Clash info group
        var grpInfo = UITheme.StyledGroupBox("Clash Details", 0, 0, 580, 148);
        // Positions and widths are fixed pixel values inside the group box; the panel's Resize
        // handler later widens the three full-width labels.
        _lblClashTitle = MakeDetailLabel("",  10, 20, 560, 20, UITheme.FontBold, UITheme.Danger);
        _lblFabPart    = MakeDetailLabel("Fab part:  —",   10, 44, 560, 18);
        _lblLinked     = MakeDetailLabel("Linked:    —",   10, 64, 560, 18);
        _lblLevel      = MakeDetailLabel("Level:     —",   10, 84, 270, 18);
        _lblVolume     = MakeDetailLabel("Volume:    —",  290, 84, 280, 18);

        _btnPrev = new Button { Text = "◀  Prev", Location = new Point(10,110), Size = new Size(80,26),
                                BackColor = UITheme.Surface, FlatStyle = FlatStyle.Flat, Font = UITheme.FontSmall };
        _btnPrev.FlatAppearance.BorderColor = UITheme.Border;
        // Prev and Next move through the session's flat clash list, which may differ from the
        // grouped order shown in the tree.
        _btnPrev.Click += (_, _) => NavigateOffset(-1);

        _btnNext = new Button { Text = "Next  ▶", Location = new Point(100,110), Size = new Size(80,26),
                                BackColor = UITheme.Surface, FlatStyle = FlatStyle.Flat, Font = UITheme.FontSmall };
        _btnNext.FlatAppearance.BorderColor = UITheme.Border;
        _btnNext.Click += (_, _) => NavigateOffset(1);

        _btnView3D = UITheme.PrimaryBtn("View in 3D  ↗", 210, 108, 130, 28);
        _btnView3D.Click += BtnView3D_Click;

        grpInfo.Controls.AddRange([_lblClashTitle, _lblFabPart, _lblLinked,
                                    _lblLevel, _lblVolume, _btnPrev, _btnNext, _btnView3D]);
        panel.Controls.Add(grpInfo);

        // ── Options group
        var grpOpts = UITheme.StyledGroupBox("Suggested Fixes", 0, 156, 580, 200);
        // AutoScroll lets long option lists scroll; each option takes a 40 px row, so 168 px shows
        // four rows in full.
        _optionsPanel = new Panel { Location = new Point(8, 20), Size = new Size(560, 168),
                                    AutoScroll = true, BackColor = Color.Transparent };
        grpOpts.Controls.Add(_optionsPanel);
        panel.Controls.Add(grpOpts);

        // ── Action group
        var grpActions = UITheme.StyledGroupBox("Actions", 0, 364, 580, 84);
        // Marquee bar hidden until SetBusy(true) shows it while a request is pending.
        _pbApply = new ProgressBar { Location = new Point(10, 20), Size = new Size(560, 6),
                                     Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30,
                                     Visible = false };

        _btnApprove = UITheme.PrimaryBtn("✓  Approve Fix", 10, 36, 140, 32);
        _btnRetry   = UITheme.SecondaryBtn("↺  Retry",    160, 36, 100, 32);
        _btnSkip    = UITheme.DangerBtn("Skip  →",        270, 36,  90, 32);
        _btnApprove.Click += BtnApprove_Click;
        _btnRetry.Click   += BtnRetry_Click;
        _btnSkip.Click    += BtnSkip_Click;

        grpActions.Controls.AddRange([_pbApply, _btnApprove, _btnRetry, _btnSkip]);
        panel.Controls.Add(grpActions);

        // Anchor groups to panel width
        grpInfo.Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        grpOpts.Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        grpActions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        panel.Resize += (_, _) =>
        {
            // Width left after the 12 + 12 px horizontal padding and a 4 px margin; for a 600 px
            // client width, w = 572, the labels and progress bar get 552 and the options panel
            // 556. The level and volume labels keep their fixed widths.
            int w = panel.ClientSize.Width - panel.Padding.Horizontal - 4;
            grpInfo.Width = grpOpts.Width = grpActions.Width = w;
            _lblClashTitle.Width = _lblFabPart.Width = _lblLinked.Width = w - 20;
            _optionsPanel.Width = w - 16;
            _pbApply.Width = w - 20;
        };
    }

    /// <summary>
    /// A null font or colour falls back to the body font and the primary text colour.
    /// </summary>
    private static Label MakeDetailLabel(string text, int x, int y, int w, int h,
        Font? font = null, Color? foreColor = null)
        => new()
        {
            Text      = text,
            Location  = new Point(x, y),
            Size      = new Size(w, h),
            Font      = font ?? UITheme.FontBody,
            ForeColor = foreColor ?? UITheme.TextPrimary,
            BackColor = Color.Transparent
        };

    // ─────────────────────────────────────────────────────────────────────────
    // Tree population
    // ─────────────────────────────────────────────────────────────────────────

    private void PopulateTree()
    {
        // BeginUpdate/EndUpdate hold off repainting while all nodes are rebuilt; Clear means a
        // second call replaces the tree rather than adding to it.
        _tree.BeginUpdate();
        _tree.Nodes.Clear();

        // Each group becomes a bold top-level node keyed by the group key, with no Tag; only the
        // child nodes carry a clash in Tag.
        foreach (var grp in _session.GroupedClashes)
        {
            var scopeNode = new TreeNode(grp.Key)
            {
                NodeFont  = UITheme.FontBold,
                ForeColor = UITheme.TextPrimary
            };
            foreach (var clash in grp)
            {
                // The Tag is how AfterSelect, RefreshCurrentNode and SelectClashInTree map a node
                // back to its clash.
                var clashNode = new TreeNode($"{clash.StatusIcon} {clash.ShortLabel}")
                {
                    Tag       = clash,
                    ForeColor = ClashNodeColor(clash)
                };
                scopeNode.Nodes.Add(clashNode);
            }
            _tree.Nodes.Add(scopeNode);
            scopeNode.Expand();
        }
        _tree.EndUpdate();
    }

    /// <summary>
    /// Any status not listed, Detected included, uses the normal text colour.
    /// </summary>
    private static Color ClashNodeColor(FabClash c) => c.Status switch
    {
        FabClashStatus.Approved => UITheme.Success,
        FabClashStatus.Skipped  => UITheme.TextMuted,
        FabClashStatus.InReview => UITheme.Warning,
        _                       => UITheme.TextPrimary
    };

    /// <summary>
    /// Updates only the selected node, so it has to run while the selected node is still the clash
    /// whose status just changed.
    /// </summary>
    private void RefreshCurrentNode()
    {
        if (_tree.SelectedNode?.Tag is FabClash c)
        {
            _tree.SelectedNode.Text      = $"{c.StatusIcon} {c.ShortLabel}";
            _tree.SelectedNode.ForeColor = ClashNodeColor(c);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Show selected clash detail
    // ─────────────────────────────────────────────────────────────────────────

    private void Tree_AfterSelect(object? sender, TreeViewEventArgs e)
    {
        // Group nodes have no clash Tag, so selecting one leaves the detail panel showing the last
        // clash.
        if (e.Node?.Tag is FabClash clash)
            ShowClash(clash);
    }

    private void ShowClash(FabClash clash)
    {
        _current = clash;

        // Mark in-review
        if (clash.Status == FabClashStatus.Detected)
            clash.Status = FabClashStatus.InReview;

        // Index is shown 1-based; when there is no part description, the element id is used as the
        // title.
        _lblClashTitle.Text = $"Clash #{clash.Index + 1}  —  {clash.FabPartDesc ?? clash.FabPartId?.Value.ToString()}";
        _lblFabPart.Text    = $"Fab part:   {clash.FabPartDesc}   (ID {clash.FabPartId?.Value})   Service: {clash.FabServiceName}";
        _lblLinked.Text     = $"Linked:     {clash.LinkedCategory}   in  {clash.LinkedDocTitle}   (ID {clash.LinkedElemId?.Value})";
        _lblLevel.Text      = "Level:      " + clash.LevelName + "   ·   " + clash.ScopeBoxName;
        // 12³ = 1728 in³ per ft³; for example, 0.01 ft³ is shown as 17.28 in³.
        _lblVolume.Text     = $"Volume:     {clash.ClashVolumeFt3 * 12 * 12 * 12:F2} in³";   // ft³ → in³

        BuildOptionRadios(clash.Options);

        // Approve needs at least one valid option, Retry needs more than one option, and Skip is
        // off once the clash is approved; all three stay off while a request is pending.
        _btnApprove.Enabled = !_busy && clash.Options.Any(o => o.IsValid);
        _btnRetry.Enabled   = !_busy && clash.Options.Count > 1;
        _btnSkip.Enabled    = !_busy && clash.Status != FabClashStatus.Approved;

        // Only the caption and colour change for an applied fix; Enabled still follows the rule
        // above.
        if (clash.Applied != null)
        {
            _btnApprove.Text      = "✓  Already Applied";
            _btnApprove.BackColor = UITheme.Success;
        }
        else
        {
            _btnApprove.Text      = "✓  Approve Fix";
            _btnApprove.BackColor = UITheme.Accent;
        }

        UpdateNavButtons();
        UpdateStatusBar();
        RefreshCurrentNode();
    }

    /// <summary>
    /// Option i puts its radio at y = 4 + 40·i and its description 18 px lower, so i = 2 gives 84
    /// and 102. Invalid options are disabled and muted. Only the first option starts checked, and
    /// only if it is valid; otherwise nothing is checked and SelectedOption falls back to the first
    /// valid option. All radios share _optionsPanel as parent, so checking one unchecks the others.
    /// </summary>
    private void BuildOptionRadios(List<FabResolutionOption> options)
    {
        _optionsPanel.Controls.Clear();
        _radOptions = new RadioButton[options.Count];

        for (int i = 0; i < options.Count; i++)
        {
            var opt = options[i];
            var rb  = new RadioButton
            {
                Text      = opt.Label,
                Location  = new Point(4, 4 + i * 40),
                Size      = new Size(540, 18),
                Font      = UITheme.FontBold,
                ForeColor = opt.IsValid ? UITheme.TextPrimary : UITheme.TextMuted,
                Enabled   = opt.IsValid,
                BackColor = Color.Transparent,
                Checked   = i == 0 && opt.IsValid
            };

            var lblDesc = new Label
            {
                Text      = (opt.NeedsManualStep ? "  ⚠  " + opt.Description + "  (manual step required)" : "  " + opt.Description),
                Location  = new Point(24, 4 + i * 40 + 18),
                Size      = new Size(530, 16),
                Font      = UITheme.FontSmall,
                ForeColor = UITheme.TextMuted,
                BackColor = Color.Transparent
            };

            _optionsPanel.Controls.Add(rb);
            _optionsPanel.Controls.Add(lblDesc);
            _radOptions[i] = rb;
        }
    }

    // ── Navigation ────────────────────────────────────────────────────────────

    private List<FabClash> FlatClashes() => _session.Clashes;

    /// <summary>
    /// The step stops at the ends without wrapping: index 0 with delta -1 gives -1 and returns. A
    /// current clash missing from the session list also returns.
    /// </summary>
    private void NavigateOffset(int delta)
    {
        if (_current == null) return;
        var all = FlatClashes();
        int idx = all.IndexOf(_current);
        if (idx < 0) return;
        int next = idx + delta;
        if (next < 0 || next >= all.Count) return;
        // Navigation goes through the tree selection, so ShowClash runs from AfterSelect and not
        // directly.
        SelectClashInTree(all[next]);
    }

    private void SelectClashInTree(FabClash clash)
    {
        // Tag is compared by reference; a clash with no node in the tree leaves the selection
        // unchanged.
        foreach (TreeNode scopeNode in _tree.Nodes)
            foreach (TreeNode clashNode in scopeNode.Nodes)
                if (clashNode.Tag == clash)
                { _tree.SelectedNode = clashNode; return; }
    }

    private void UpdateNavButtons()
    {
        if (_current == null) { _btnPrev.Enabled = _btnNext.Enabled = false; return; }
        var all = FlatClashes();
        int idx = all.IndexOf(_current);
        // Prev is off on the first clash and Next is off on the last, both judged by position in
        // the session's flat list.
        _btnPrev.Enabled = idx > 0;
        _btnNext.Enabled = idx < all.Count - 1;
    }

    // ── Actions ───────────────────────────────────────────────────────────────

    private void BtnView3D_Click(object? sender, EventArgs e)
    {
        if (_current == null) return;
        SetBusy(true);

        _handler.Pending      = FabClashActionHandler.ActionKind.NavigateToClash;
        _handler.TargetClash  = _current;
        // The callback can run outside the form's UI thread, so it goes through Invoke before
        // touching any control.
        _handler.OnComplete   = (ok, err) =>
            Invoke(() => { SetBusy(false);
                           if (!ok) ShowError("Navigate failed", err); });
        _event.Raise();
    }

    private void BtnApprove_Click(object? sender, EventArgs e)
    {
        if (_current == null) return;
        var selected = SelectedOption();
        // SelectedOption returns null only when no option is checked and none is valid.
        if (selected == null) { MessageBox.Show("Select a fix option first.", "Approve", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // For options that need a manual step, the guidance is shown first and the user must say
        // Yes before the automated part is queued.
        if (selected.NeedsManualStep)
        {
            var dr = MessageBox.Show(
                $"This fix requires a manual step:\n\n{selected.ManualGuidance}\n\nApply the automated part now?",
                "Manual Step Required", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr != DialogResult.Yes) return;
        }

        SetBusy(true);
        _handler.Pending      = FabClashActionHandler.ActionKind.ApplyFix;
        _handler.TargetClash  = _current;
        _handler.TargetOption = selected;
        _handler.OnComplete   = (ok, err) =>
            Invoke(() =>
            {
                SetBusy(false);
                if (ok)
                {
                    // ShowClash is called again to pick up the clash's new state, reset the
                    // approve caption and reapply the per-clash button rules cleared by SetBusy.
                    ShowClash(_current);
                    // Auto-advance
                    var next = FlatClashes().FirstOrDefault(c => c.Status == FabClashStatus.Detected || c.Status == FabClashStatus.InReview);
                    if (next != null) SelectClashInTree(next);
                }
                else ShowError("Apply failed", err);
            });
        _event.Raise();
    }

    /// <summary>
    /// Moves the check to the next enabled radio, wrapping at the end: with three options and the
    /// third checked, i = 1 gives (2 + 1) % 3 = 0. With none checked, cur is -1 and the search
    /// starts at index 0. When no other radio is enabled, the loop comes back round to the current
    /// one. Nothing is applied until Approve is pressed.
    /// </summary>
    private void BtnRetry_Click(object? sender, EventArgs e)
    {
        if (_radOptions == null || _radOptions.Length <= 1) return;
        int cur = Array.FindIndex(_radOptions, r => r.Checked);
        for (int i = 1; i <= _radOptions.Length; i++)
        {
            int next = (cur + i) % _radOptions.Length;
            if (_radOptions[next].Enabled) { _radOptions[next].Checked = true; break; }
        }
    }

    /// <summary>
    /// Skipping is handled on the form only; no request goes to the handler.
    /// </summary>
    private void BtnSkip_Click(object? sender, EventArgs e)
    {
        if (_current == null) return;
        _current.Status = FabClashStatus.Skipped;
        RefreshCurrentNode();
        UpdateStatusBar();
        var next = FlatClashes().FirstOrDefault(c => c.Status == FabClashStatus.Detected || c.Status == FabClashStatus.InReview);
        if (next != null) SelectClashInTree(next);
        else              ShowClash(_current);
    }

    private void BtnExport_Click(object? sender, EventArgs e)
    {
        // The default file name is stamped with the local time to the minute.
        using var dlg = new SaveFileDialog
        {
            Filter   = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
            FileName = $"FabClash_QC_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;

        SetBusy(true);
        _handler.Pending    = FabClashActionHandler.ActionKind.ExportLog;
        // The export request carries only the path; no clash or option target is set for it.
        _handler.ExportPath = dlg.FileName;
        _handler.OnComplete = (ok, err) =>
            Invoke(() =>
            {
                SetBusy(false);
                if (ok) MessageBox.Show($"QC log exported to:\n{dlg.FileName}", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else    ShowError("Export failed", err);
            });
        _event.Raise();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private FabResolutionOption? SelectedOption()
    {
        // The i < Options.Count check guards against the radio array and the option list being
        // different lengths; with no radio checked, the first valid option is used.
        if (_radOptions == null || _current == null) return null;
        for (int i = 0; i < _radOptions.Length; i++)
            if (_radOptions[i].Checked && i < _current.Options.Count)
                return _current.Options[i];
        return _current.Options.FirstOrDefault(o => o.IsValid);
    }

    /// <summary>
    /// Turning busy off enables all five buttons whatever the current clash allows; the per-clash
    /// limits come back the next time ShowClash runs. Prev, Next and the tree are not changed here.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy               = busy;
        _pbApply.Visible    = busy;
        _btnApprove.Enabled = !busy;
        _btnRetry.Enabled   = !busy;
        _btnSkip.Enabled    = !busy;
        _btnView3D.Enabled  = !busy;
        _btnExport.Enabled  = !busy;
    }

    /// <summary>
    /// The summary text comes from the session; this is called after each status change so the bar
    /// stays in step.
    /// </summary>
    private void UpdateStatusBar()
        => _lblStatus.Text = _session.StatusSummary;

    /// <summary>
    /// MessageBox.Show takes the message first and the caption second, which is the reverse of this
    /// method's parameter order.
    /// </summary>
    private static void ShowError(string title, string msg)
        => MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
}
