/*
 * Shows a modal dialog for browsing equipment templates from EquipmentCatalog, filtering them by
 * category, and previewing each one as a stored image or a hand-drawn schematic. The user then
 * picks piping settings and which component parts to include, and Build packs these choices into
 * an EquipmentBuildConfig. The templates on view live in _filtered, and _currentIndex points into
 * that list; together they define CurrentTemplate, which the navigation labels, the parts panel,
 * the painter and the build step all read. Each rebuild of the parts panel refreshes _partRows,
 * which pairs each row's checkbox and size combo with its component. BuildConfig later reads those
 * rows together with the configuration combos. The chosen workset is stored by name and turned
 * into a numeric ID only when the build runs.
 */
namespace FentaRel.UI;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using Document = Autodesk.Revit.DB.Document;
using FilteredWorksetCollector = Autodesk.Revit.DB.FilteredWorksetCollector;
using Transaction = Autodesk.Revit.DB.Transaction;
using WorksetKind = Autodesk.Revit.DB.WorksetKind;

/// <summary>
/// Callers show this form as a dialog and should read Config only when DialogResult is OK; Config
/// is assigned only by the Build button, so it stays null after Cancel or closing the window.
/// </summary>
public class EquipmentBuildForm : Form
{
    /// <summary>
    /// The active document is used to list worksets, resolve the chosen workset's ID and load
    /// families, and it is passed on to FamilyLibraryForm.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// The full catalog list stays unfiltered; SetImage receives this list so that a new image is
    /// recorded against the catalog rather than the filtered view.
    /// </summary>
    private List<EquipmentTemplate> _allTemplates;
    /// <summary>
    /// This is the subset that navigation walks through; each category change replaces it with a
    /// new list instead of changing the old one.
    /// </summary>
    private List<EquipmentTemplate> _filtered;
    /// <summary>
    /// This is an index into _filtered, kept within range by NavigateTo.
    /// </summary>
    private int _currentIndex;

    private Panel _pnlPreview;
    private PictureBox _pbImage;
    private ComboBox _cmbCategory;
    private Button _btnPrev;
    private Button _btnNext;
    private Label _lblNavInfo;
    private Label _lblDescription;

    private Panel _pnlConfig;
    private ComboBox _cmbSystemType;
    private ComboBox _cmbPipeSize;
    private ComboBox _cmbConnection;
    private ComboBox _cmbOrientation;
    private ComboBox _cmbPartSource;
    private ComboBox _cmbWorkset;
    private Label _lblWorkset;

    private Panel _pnlComponents;
    private Panel _pnlPartsList;
    /// <summary>
    /// Holds one tuple per component of the current template, in template order. RebuildPartsPanel
    /// clears and refills it, and the Build check and BuildConfig read it.
    /// </summary>
    private readonly List<(CheckBox cb, ComboBox size, EquipmentComponent comp)> _partRows = new();
    private Button _btnLoadFamily;
    private Button _btnFamilyLib;
    private Button _btnSetImage;
    private Button _btnBuild;
    private Button _btnCancel;
    /// <summary>
    /// Maps each ComponentType to whether any cached or upgraded family of that type was found; the
    /// parts rows use it to pick a filled or hollow marker.
    /// </summary>
    private Dictionary<ComponentType, bool> _familyAvailability;

    public EquipmentBuildConfig Config { get; private set; }

    public EquipmentBuildForm(Document doc)
    {
        _doc = doc;
        // _filtered starts as a separate copy, so filtering never changes _allTemplates.
        _allTemplates = EquipmentCatalog.LoadAll();
        _filtered = new List<EquipmentTemplate>(_allTemplates);
        // BuildUI ends with NavigateTo(0), so the first parts rows are built before
        // BuildFamilyAvailability has filled the map.
        BuildUI();
        BuildFamilyAvailability();
    }

    /// <summary>
    /// Lays out three fixed-position sections: the preview on the left, and configuration and
    /// components on the right. A bottom button bar follows, and RepositionOnResize keeps it at the
    /// window's bottom edge.
    /// </summary>
    private void BuildUI()
    {
        Text = "Equipment Builder";
        ClientSize = new Size(980, 640); MinimumSize = new Size(900, 600);
        FormBorderStyle = FormBorderStyle.Sizable; StartPosition = FormStartPosition.CenterScreen;
        BackColor = UITheme.Background; Font = UITheme.FontBody;

        _pnlPreview = MakeSection("Equipment Preview", "Browse equipment templates", 12, 12, 540, 470);

        _pbImage = new PictureBox
        {
            Location = new Point(12, 44), Size = new Size(516, 310),
            BackColor = UITheme.HeaderDark, BorderStyle = BorderStyle.None,
            SizeMode = PictureBoxSizeMode.Normal,
        };
        // No Image is ever assigned to the box, so everything shown in it comes from
        // PbImage_Paint.
        _pbImage.Paint += PbImage_Paint;
        _pnlPreview.Controls.Add(_pbImage);

        SectionLabel("Category:", 12, 364, _pnlPreview);
        _cmbCategory = new ComboBox { Location = new Point(82, 360), Size = new Size(160, 24), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = UITheme.Surface, ForeColor = UITheme.TextPrimary, Font = UITheme.FontBody };
        // "All" takes index 0, which shifts each enum entry down by one. ApplyCategoryFilter
        // subtracts one to map back, so the combo order must match the order of Enum.GetValues.
        _cmbCategory.Items.Add("All");
        foreach (EquipmentCategory cat in Enum.GetValues(typeof(EquipmentCategory))) _cmbCategory.Items.Add(cat.ToString());
        _cmbCategory.SelectedIndex = 0;
        _cmbCategory.SelectedIndexChanged += (s, e) => ApplyCategoryFilter();
        _pnlPreview.Controls.Add(_cmbCategory);

        _btnPrev = UITheme.SecondaryBtn("◀", 12, 394, 42, 28);
        _btnPrev.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        // NavigateTo clamps the index, so pressing past either end cannot leave the valid range.
        _btnPrev.Click += (s, e) => NavigateTo(_currentIndex - 1);
        _pnlPreview.Controls.Add(_btnPrev);

        _lblNavInfo = new Label { Location = new Point(60, 398), Size = new Size(420, 20), Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
        _pnlPreview.Controls.Add(_lblNavInfo);

        _btnNext = UITheme.SecondaryBtn("▶", 486, 394, 42, 28);
        _btnNext.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _btnNext.Click += (s, e) => NavigateTo(_currentIndex + 1);
        _pnlPreview.Controls.Add(_btnNext);

        _lblDescription = new Label { Location = new Point(12, 428), Size = new Size(516, 36), Font = UITheme.FontSmall, ForeColor = UITheme.TextMuted, BackColor = Color.Transparent };
        _pnlPreview.Controls.Add(_lblDescription);

        Controls.Add(_pnlPreview);

        int rightX = 560, topY = 12;

        _pnlConfig = MakeSection("System Configuration", "Piping system, sizing, orientation & source", rightX, topY, 410, 300);

        SectionLabel("System Type:", 12, 48, _pnlConfig);
        _cmbSystemType = StyledCombo(12, 68, 386, _pnlConfig);
        foreach (string st in EquipmentCatalog.SystemTypes) _cmbSystemType.Items.Add(st);
        _cmbSystemType.SelectedIndex = 0;
        SectionLabel("Pipe Size:", 12, 100, _pnlConfig);
        _cmbPipeSize = StyledCombo(12, 120, 120, _pnlConfig);
        foreach (string ps in EquipmentCatalog.PipeSizes) _cmbPipeSize.Items.Add(ps);
        // Index 10 of the pipe-size list is the starting choice. NavigateTo replaces it when the
        // template's pipe component has a default size that appears in the list.
        _cmbPipeSize.SelectedIndex = 10;
        SectionLabel("Connection:", 180, 100, _pnlConfig);
        _cmbConnection = StyledCombo(180, 120, 218, _pnlConfig);
        foreach (string ct in EquipmentCatalog.ConnectionTypes) _cmbConnection.Items.Add(ct);
        _cmbConnection.SelectedIndex = 0;

        SectionLabel("Header:", 12, 148, _pnlConfig);
        _cmbOrientation = StyledCombo(12, 168, 160, _pnlConfig);
        _cmbOrientation.Items.Add("Horizontal");
        _cmbOrientation.Items.Add("Vertical");
        _cmbOrientation.SelectedIndex = 0;
        // Orientation is the only configuration choice the schematic depends on, so it is the only
        // one here that forces a repaint.
        _cmbOrientation.SelectedIndexChanged += (s, e) => RefreshSchematic();

        SectionLabel("Part Source:", 180, 148, _pnlConfig);
        _cmbPartSource = StyledCombo(180, 168, 218, _pnlConfig);
        _cmbPartSource.Items.Add("Revit Families");
        _cmbPartSource.Items.Add("Fabrication Parts");
        _cmbPartSource.SelectedIndex = 0;

        SectionLabel("Workset:", 12, 196, _pnlConfig);
        // SectionLabel appends its label last, so Controls[^1] is the "Workset:" label just
        // created; it is kept so it can be dimmed when worksets are unavailable.
        _lblWorkset = _pnlConfig.Controls[^1] as Label;
        _cmbWorkset = StyledCombo(12, 216, 386, _pnlConfig);
        // "(default)" sits at index 0, and ResolveWorksetId turns that index into -1.
        _cmbWorkset.Items.Add("(default)");
        _cmbWorkset.SelectedIndex = 0;
        if (_doc.IsWorkshared)
        {
            try
            {
                // Only user worksets are listed, sorted by name. If the query throws, the list
                // keeps just "(default)".
                var worksets = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset).ToWorksets();
                foreach (var ws in worksets.OrderBy(w => w.Name))
                    _cmbWorkset.Items.Add(ws.Name);
            }
            catch { }
        }
        else
        {
            // A document without worksharing has no worksets to choose from, so the combo is
            // disabled and its label is dimmed.
            _cmbWorkset.Enabled = false;
            if (_lblWorkset != null) _lblWorkset.ForeColor = UITheme.TextMuted;
        }

        Controls.Add(_pnlConfig);

        int midY = 320;
        _pnlComponents = MakeSection("Components", "Check parts to include in the build", rightX, midY, 410, 200);

        var lnkAll = MakeLink("Check All", 12, 44, _pnlComponents);
        lnkAll.Click += (s, e) => SetAllParts(true);
        var lnkNone = MakeLink("None", 82, 44, _pnlComponents);
        lnkNone.Click += (s, e) => SetAllParts(false);
        var lnkRequired = MakeLink("Required Only", 126, 44, _pnlComponents);
        lnkRequired.Click += (s, e) => SetRequiredOnly();

        // AutoScroll lets a long component list scroll inside the fixed 128 px height instead of
        // stretching the section.
        _pnlPartsList = new Panel { Location = new Point(4, 64), Size = new Size(402, 128), AutoScroll = true, BackColor = UITheme.Surface };
        _pnlComponents.Controls.Add(_pnlPartsList);

        Controls.Add(_pnlComponents);

        // The bar starts at y 490 and is anchored to the bottom, left and right;
        // RepositionOnResize moves it to the real bottom edge.
        int bottomY = 490;
        var bot = new Panel { Location = new Point(0, bottomY), Size = new Size(980, 50), BackColor = UITheme.Surface, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
        // Draws a one-pixel border line along the top edge of the bar.
        bot.Paint += (s, e) => { e.Graphics.DrawLine(new Pen(UITheme.Border), 0, 0, bot.Width, 0); };

        _btnLoadFamily = UITheme.SecondaryBtn("Load Family...", 12, 10, 130, 30);
        _btnLoadFamily.Click += BtnLoadFamily_Click;
        bot.Controls.Add(_btnLoadFamily);

        _btnFamilyLib = UITheme.SecondaryBtn("Family Library...", 150, 10, 140, 30);
        _btnFamilyLib.Click += (s, e) => { using var dlg = new FamilyLibraryForm(_doc); dlg.ShowDialog(); };
        bot.Controls.Add(_btnFamilyLib);

        _btnSetImage = UITheme.SecondaryBtn("Set Image...", 298, 10, 120, 30);
        _btnSetImage.Click += BtnSetImage_Click;
        bot.Controls.Add(_btnSetImage);

        _btnCancel = UITheme.SecondaryBtn("Cancel", 600, 10, 90, 30);
        _btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        bot.Controls.Add(_btnCancel);

        // The x of 0 is overwritten by RepositionOnResize, which places the button 12 px from the
        // bar's right edge.
        _btnBuild = UITheme.PrimaryBtn("Build Assembly", 0, 10, 200, 30);
        _btnBuild.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _btnBuild.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnBuild.Click += BtnBuild_Click;
        bot.Controls.Add(_btnBuild);

        Controls.Add(bot);

        // Every resize re-anchors the bottom bar and recomputes the right-aligned Build and Cancel
        // positions.
        Resize += (s, e) => RepositionOnResize();

        UITheme.Apply(this);
        UITheme.AddHeader(this, "Equipment Builder", "Build mechanical equipment assemblies from templates", UITheme.Accent);

        // Shows the first template, fills the parts list and triggers the first repaint.
        NavigateTo(0);
    }

    /// <summary>
    /// Returns null when the list is empty or the index is outside it. The painter, Set Image and
    /// Build all treat null as "nothing selected".
    /// </summary>
    private EquipmentTemplate CurrentTemplate =>
        _filtered.Count > 0 && _currentIndex >= 0 && _currentIndex < _filtered.Count
            ? _filtered[_currentIndex] : null;

    /// <summary>
    /// Clamps the requested index, updates the caption and the Prev and Next states, and syncs the
    /// pipe size from the template. It then rebuilds the parts rows and repaints. Example: with 5
    /// templates, a request for 7 becomes 4, the caption reads "Name  (5 / 5)", and Next is
    /// disabled.
    /// </summary>
    private void NavigateTo(int index)
    {
        // With an empty filter result, both arrows are disabled, the parts panel is cleared, and
        // the painter shows its "No Equipment Selected" text.
        if (_filtered.Count == 0)
        {
            _lblNavInfo.Text = "(no templates)"; _lblDescription.Text = "";
            _btnPrev.Enabled = _btnNext.Enabled = false;
            _pbImage.Invalidate(); RebuildPartsPanel(null); return;
        }
        // Clamping both ways means a request for -1 lands on 0, and one past the end lands on the
        // last item.
        _currentIndex = Math.Max(0, Math.Min(index, _filtered.Count - 1));
        var t = _filtered[_currentIndex];
        _lblNavInfo.Text = $"{t.Name}  ({_currentIndex + 1} / {_filtered.Count})";
        _lblDescription.Text = t.Description ?? "";
        _btnPrev.Enabled = _currentIndex > 0; _btnNext.Enabled = _currentIndex < _filtered.Count - 1;

        // Auto-size pipe size from template
        var pipeComp = t.Components.FirstOrDefault(c => c.Type == ComponentType.Pipe);
        // Only the first Pipe component is checked. If its DefaultSize is not in the list, the
        // previous pipe-size choice stays.
        if (pipeComp != null)
        {
            int idx = _cmbPipeSize.Items.IndexOf(pipeComp.DefaultSize);
            if (idx >= 0) _cmbPipeSize.SelectedIndex = idx;
        }

        RebuildPartsPanel(t);
        _pbImage.Invalidate();
    }

    private void RefreshSchematic() { _pbImage.Invalidate(); }

    /// <summary>
    /// Index 0 or no selection restores a copy of the full list. Any other index minus one is cast
    /// to the enum; for example, index 2 selects the enum value 1. Either way the view returns to
    /// the first match.
    /// </summary>
    private void ApplyCategoryFilter()
    {
        if (_cmbCategory.SelectedIndex <= 0)
            _filtered = new List<EquipmentTemplate>(_allTemplates);
        else
        {
            var cat = (EquipmentCategory)(_cmbCategory.SelectedIndex - 1);
            _filtered = _allTemplates.Where(t => t.Category == cat).ToList();
        }
        NavigateTo(0);
    }

    /// <summary>
    /// Merges the families found by scanning (called with a null folder) with the upgraded
    /// families. For each component type, it records whether any entry of that type exists. If
    /// either call throws, every type is marked false.
    /// </summary>
    private void BuildFamilyAvailability()
    {
        _familyAvailability = new Dictionary<ComponentType, bool>();
        try
        {
            var cachedFolder = FamilyLibraryService.ScanFolderForFamilies(null);
            var upgraded = FamilyLibraryService.GetUpgradedFamilies();
            var allCached = cachedFolder.Concat(upgraded).ToList();
            foreach (ComponentType type in Enum.GetValues(typeof(ComponentType)))
            {
                _familyAvailability[type] = allCached.Any(f => f.Type == type);
            }
        }
        catch
        {
            foreach (ComponentType type in Enum.GetValues(typeof(ComponentType)))
                _familyAvailability[type] = false;
        }
    }

    /// <summary>
    /// Layout is suspended while rows are rebuilt. A null template or one with no components leaves
    /// the panel and _partRows empty, which makes Build report that no components are selected.
    /// </summary>
    private void RebuildPartsPanel(EquipmentTemplate template)
    {
        _pnlPartsList.SuspendLayout(); _pnlPartsList.Controls.Clear(); _partRows.Clear();
        if (template == null || template.Components.Count == 0) { _pnlPartsList.ResumeLayout(); return; }
        // Rows are 26 px apart starting at y 2, so about four rows fit in the 128 px panel before
        // it scrolls. panelW is the client width minus 20.
        int yOff = 2, rowH = 26, panelW = _pnlPartsList.ClientSize.Width - 20;
        foreach (var comp in template.Components)
        {
            // A required component's box is forced on and disabled, so it can't be cleared here;
            // it is drawn in the accent colour to stand out.
            var cb = new CheckBox
            {
                Text = comp.Name, Location = new Point(4, yOff + 3), Size = new Size(panelW - 90, 18),
                Checked = comp.DefaultChecked || comp.Required, Enabled = !comp.Required,
                Font = UITheme.FontBody,
                ForeColor = comp.Required ? UITheme.Accent : UITheme.TextPrimary,
                BackColor = Color.Transparent,
            };
            var sizeCb = new ComboBox
            {
                Location = new Point(panelW - 82, yOff), Size = new Size(78, 22),
                DropDownStyle = ComboBoxStyle.DropDownList, BackColor = UITheme.Surface,
                ForeColor = UITheme.TextPrimary, Font = UITheme.FontSmall,
            };
            foreach (string ps in EquipmentCatalog.PipeSizes) sizeCb.Items.Add(ps);
            int idx = sizeCb.Items.IndexOf(comp.DefaultSize);
            // When the component's DefaultSize is not in the size list, the row falls back to
            // index 10, the same fallback as the main pipe-size combo.
            sizeCb.SelectedIndex = idx >= 0 ? idx : 10;

            // The null and key checks cover the rebuild that BuildUI triggers before the map
            // exists; rows built then get the hollow marker.
            bool hasFam = _familyAvailability != null && _familyAvailability.ContainsKey(comp.Type) && _familyAvailability[comp.Type];
            var indicator = new Label
            {
                Text = hasFam ? "●" : "○",
                ForeColor = hasFam ? Color.FromArgb(80, 200, 80) : Color.FromArgb(180, 80, 80),
                Font = new Font("Segoe UI", 8f),
                Location = new Point(cb.Right + 2, cb.Top + 1),
                Size = new Size(14, 16), AutoSize = false,
            };

            _pnlPartsList.Controls.Add(cb); _pnlPartsList.Controls.Add(indicator); _pnlPartsList.Controls.Add(sizeCb);
            // The tuple keeps the checkbox, size combo and component together, so BuildConfig can
            // read each row without searching the controls.
            _partRows.Add((cb, sizeCb, comp));
            yOff += rowH;
        }
        _pnlPartsList.ResumeLayout();
    }

    /// <summary>
    /// Required rows are skipped because they are already checked and disabled.
    /// </summary>
    private void SetAllParts(bool check)
    {
        foreach (var row in _partRows) if (!row.comp.Required) row.cb.Checked = check;
    }

    /// <summary>
    /// Leaves exactly the required rows checked; optional rows are cleared whatever their default.
    /// </summary>
    private void SetRequiredOnly()
    {
        foreach (var row in _partRows) row.cb.Checked = row.comp.Required;
    }

    /// <summary>
    /// Clears to a dark background, then shows the template's image if the file exists and loads.
    /// Otherwise it draws a schematic chosen by category. Chiller, Pump, Boiler and CoolingTower
    /// honour the vertical orientation, while AHU always uses its own layout. A category not
    /// handled in the switch gets only the background.
    /// </summary>
    private void PbImage_Paint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        UITheme.SmoothGraphics(g);
        var b = _pbImage.ClientRectangle;
        g.Clear(Color.FromArgb(22, 32, 52));
        var t = CurrentTemplate;
        if (t == null) { DrawCenteredText(g, b, "No Equipment Selected", UITheme.FontLarge, UITheme.Muted); return; }

        // Try image first
        if (!string.IsNullOrEmpty(t.ImagePath) && File.Exists(t.ImagePath))
        {
            try
            {
                using var img = Image.FromFile(t.ImagePath);
                // The image is scaled to fit with an 8 px margin and centred; any load or draw
                // error falls through to the schematic.
                var r = FitImageRect(img.Size, b, 8);
                g.DrawImage(img, r);
                return;
            }
            catch { /* fall through to schematic */ }
        }

        // SelectedIndex 1 means "Vertical"; the null check guards paints that could arrive before
        // the combo exists.
        bool isVert = _cmbOrientation != null && _cmbOrientation.SelectedIndex == 1;
        switch (t.Category)
        {
            case EquipmentCategory.Chiller:
                if (isVert) PaintVertical(g, b, t, "CHILLER");
                else PaintChiller(g, b, t);
                break;
            case EquipmentCategory.Pump:
                if (isVert) PaintVertical(g, b, t, "PUMP");
                else PaintPump(g, b, t);
                break;
            case EquipmentCategory.AHU:
                PaintAHU(g, b, t);
                break;
            case EquipmentCategory.Boiler:
                if (isVert) PaintVertical(g, b, t, "BOILER");
                else PaintBoiler(g, b, t);
                break;
            case EquipmentCategory.CoolingTower:
                if (isVert) PaintVertical(g, b, t, "COOLING\nTOWER");
                else PaintCoolingTower(g, b, t);
                break;
        }
    }

    private void PaintChiller(Graphics g, Rectangle b, EquipmentTemplate t)
    {
        // The equipment box is centred horizontally at 42% of the height and measures 28% by 30%
        // of the preview. Example: in a 516×310 preview, cx is 258, cy is about 130.2, the box is
        // about 144.5 px wide and its left edge is about 185.8.
        float cx = b.Width / 2f;
        float cy = b.Height * 0.42f;
        float boxW = b.Width * 0.28f, boxH = b.Height * 0.30f;
        var box = RectF(cx - boxW / 2, cy - boxH / 2, boxW, boxH);
        DrawEquipmentBox(g, box, t.Name, "CHILLER");

        float pipeY = cy;
        // The supply line runs from x 20 to the box's left edge; in the 516-px example that is 20
        // to about 185.8.
        float suppX1 = 20, suppX2 = box.Left;
        DrawPipeLine(g, suppX1, pipeY, suppX2, pipeY);
        DrawPipeLabel(g, suppX1, pipeY - 18, "SUPPLY", true);

        float retX1 = box.Right, retX2 = b.Width - 20;
        DrawPipeLine(g, retX1, pipeY, retX2, pipeY);
        DrawPipeLabel(g, retX2 - 60, pipeY - 18, "RETURN", false);

        // Pipe components are left out because the drawn line already represents the pipe; the
        // rest are placed in ascending Order.
        var suppComps = t.Components.Where(c => c.Leg == PipeLeg.Supply && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        var retComps = t.Components.Where(c => c.Leg == PipeLeg.Return && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        // A 10 px inset at each end keeps the symbols off the pipe end and the box edge.
        DrawComponentsAlongPipe(g, suppX1 + 10, suppX2 - 10, pipeY, suppComps);
        DrawComponentsAlongPipe(g, retX1 + 10, retX2 - 10, pipeY, retComps);

        DrawLegend(g, b);
    }

    private void PaintPump(Graphics g, Rectangle b, EquipmentTemplate t)
    {
        float cx = b.Width / 2f;
        float cy = b.Height * 0.42f;
        // The pump circle's radius is 13% of the preview height, which is about 40 px at a height
        // of 310.
        float r = b.Height * 0.13f;
        using (var pen = new Pen(UITheme.Accent, 3))
        {
            g.DrawEllipse(pen, cx - r, cy - r, r * 2, r * 2);
            float tipX = cx + r * 0.3f, tipY = cy, tipLen = r * 0.4f;
            using var arrowPen = new Pen(UITheme.Accent, 2.5f) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor };
            // The arrow runs from 0.4 r left of centre to 0.7 r right of centre (tipX + tipLen),
            // showing flow from left to right.
            g.DrawLine(arrowPen, cx - r * 0.4f, cy, tipX + tipLen, tipY);
        }
        DrawCenteredText(g, RectF(cx - 50, cy + r + 4, 100, 18), t.Name, new Font("Segoe UI", 8, FontStyle.Bold), UITheme.HeaderFg);

        float pipeY = cy;
        DrawPipeLine(g, 20, pipeY, cx - r, pipeY);
        DrawPipeLabel(g, 20, pipeY - 18, "SUCTION", true);
        DrawPipeLine(g, cx + r, pipeY, b.Width - 20, pipeY);
        // The DISCHARGE label is drawn right-aligned, so its text ends 100 px from the right edge.
        DrawPipeLabel(g, b.Width - 100, pipeY - 18, "DISCHARGE", false);

        var suppComps = t.Components.Where(c => c.Leg == PipeLeg.Supply && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        var retComps = t.Components.Where(c => c.Leg == PipeLeg.Return && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        DrawComponentsAlongPipe(g, 30, cx - r - 10, pipeY, suppComps);
        DrawComponentsAlongPipe(g, cx + r + 10, b.Width - 30, pipeY, retComps);

        DrawLegend(g, b);
    }

    private void PaintAHU(Graphics g, Rectangle b, EquipmentTemplate t)
    {
        float cx = b.Width / 2f, cy = b.Height * 0.35f;
        // The unit box is 52% of the width and 28% of the height, centred at 35% of the height to
        // leave room for the coil piping below.
        float w = b.Width * 0.52f, h = b.Height * 0.28f;
        var box = RectF(cx - w / 2, cy - h / 2, w, h);
        using var pen = new Pen(UITheme.Accent, 2.5f);
        using var sectBrush = new SolidBrush(Color.FromArgb(40, UITheme.Accent));
        g.FillRectangle(sectBrush, box);
        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
        // Three divider lines split the box into four equal sections, labelled FILTER, COIL, FAN
        // and MIXING from left to right.
        float sw = w / 4f;
        for (int i = 1; i < 4; i++) g.DrawLine(pen, box.X + sw * i, box.Y, box.X + sw * i, box.Bottom);

        float fsw = sw;
        using var fnFont = new Font("Segoe UI", 7, FontStyle.Bold);
        DrawCenteredText(g, RectF(box.X, box.Y + 4, fsw, 16), "FILTER", fnFont, Color.FromArgb(180, 220, 255));
        DrawCenteredText(g, RectF(box.X + fsw, box.Y + 4, fsw, 16), "COIL", fnFont, Color.FromArgb(180, 220, 255));
        DrawCenteredText(g, RectF(box.X + fsw * 2, box.Y + 4, fsw, 16), "FAN", fnFont, Color.FromArgb(180, 220, 255));
        DrawCenteredText(g, RectF(box.X + fsw * 3, box.Y + 4, fsw, 16), "MIXING", fnFont, Color.FromArgb(180, 220, 255));

        DrawCenteredText(g, RectF(box.X, box.Bottom + 4, w, 16), t.Name, new Font("Segoe UI", 8, FontStyle.Bold), UITheme.HeaderFg);

        // coilCx is the centre of the second (COIL) section. The supply and return lines drop from
        // 24 px below the box, sit 30 px apart, and are 25% of the preview height long.
        float coilCx = box.X + fsw * 1.5f, coilY = box.Bottom + 24, coilH = b.Height * 0.25f;
        float cw = 30;
        DrawPipeLine(g, coilCx - cw/2, coilY, coilCx - cw/2, coilY + coilH);
        DrawPipeLabel(g, coilCx - cw/2 - 35, coilY + coilH + 4, "CHW S", true);
        DrawPipeLine(g, coilCx + cw/2, coilY, coilCx + cw/2, coilY + coilH);
        DrawPipeLabel(g, coilCx + cw/2 - 10, coilY + coilH + 4, "CHW R", false);

        // At most three components per leg are drawn, so the short vertical coil lines stay
        // readable.
        var sc = t.Components.Where(c => c.Leg == PipeLeg.Supply && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).Take(3).ToList();
        var rc = t.Components.Where(c => c.Leg == PipeLeg.Return && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).Take(3).ToList();
        DrawComponentsVertical(g, coilCx - cw/2, coilY + 8, coilY + coilH - 8, sc);
        DrawComponentsVertical(g, coilCx + cw/2, coilY + 8, coilY + coilH - 8, rc);
        DrawLegend(g, b);
    }

    private void PaintBoiler(Graphics g, Rectangle b, EquipmentTemplate t)
    {
        float cx = b.Width / 2f, cy = b.Height * 0.42f;
        float boxW = b.Width * 0.26f, boxH = b.Height * 0.30f;
        var box = RectF(cx - boxW / 2, cy - boxH / 2, boxW, boxH);
        DrawEquipmentBox(g, box, t.Name, "BOILER");

        // The flame is drawn 10 px below the box centre so that it sits under the BOILER label.
        float cs = cx, cy2 = cy + 10;
        using (var flame = new SolidBrush(Color.FromArgb(220, 145, 0)))
        {
            // The eight points trace a flame outline whose tip is 14 px above cy2 and whose base
            // spreads 8 px to each side.
            var pts = new PointF[] { new(cs, cy2-14), new(cs+8, cy2+4), new(cs+3, cy2), new(cs+5, cy2+8), new(cs, cy2+4), new(cs-5, cy2+8), new(cs-3, cy2), new(cs-8, cy2+4) };
            g.FillPolygon(flame, pts);
        }

        float pipeY = cy;
        DrawPipeLine(g, 20, pipeY, box.Left, pipeY);
        DrawPipeLabel(g, 20, pipeY - 18, "SUPPLY", true);
        DrawPipeLine(g, box.Right, pipeY, b.Width - 20, pipeY);
        DrawPipeLabel(g, b.Width - 85, pipeY - 18, "RETURN", false);

        var suppComps = t.Components.Where(c => c.Leg == PipeLeg.Supply && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        var retComps = t.Components.Where(c => c.Leg == PipeLeg.Return && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        DrawComponentsAlongPipe(g, 30, box.Left - 10, pipeY, suppComps);
        DrawComponentsAlongPipe(g, box.Right + 10, b.Width - 30, pipeY, retComps);
        DrawLegend(g, b);
    }

    private void PaintCoolingTower(Graphics g, Rectangle b, EquipmentTemplate t)
    {
        float cx = b.Width / 2f, cy = b.Height * 0.38f;
        float boxW = b.Width * 0.22f, boxH = b.Height * 0.36f;
        // The trapezoid's top edge is 70% as wide as its bottom edge (0.35 versus 0.5 of boxW on
        // each side of cx).
        var pts = new PointF[] { new(cx - boxW * 0.35f, cy - boxH / 2), new(cx + boxW * 0.35f, cy - boxH / 2), new(cx + boxW / 2, cy + boxH / 2), new(cx - boxW / 2, cy + boxH / 2) };
        using (var pen = new Pen(UITheme.Accent, 2.5f))
        using (var brush = new SolidBrush(Color.FromArgb(40, UITheme.Accent)))
        { g.FillPolygon(brush, pts); g.DrawPolygon(pen, pts); }

        DrawCenteredText(g, RectF(cx - 60, cy - 8, 120, 16), "COOLING", new Font("Segoe UI", 7.5f, FontStyle.Bold), UITheme.HeaderFg);
        DrawCenteredText(g, RectF(cx - 60, cy + 6, 120, 16), "TOWER", new Font("Segoe UI", 7.5f, FontStyle.Bold), UITheme.HeaderFg);
        DrawCenteredText(g, RectF(cx - 60, cy + boxH / 2 + 4, 120, 14), t.Name, new Font("Segoe UI", 7, FontStyle.Bold), UITheme.Muted);

        // The pipes meet the tower 15% of its height below centre, on its wider lower half.
        float pipeY = cy + boxH * 0.15f;
        DrawPipeLine(g, 20, pipeY, cx - boxW / 2, pipeY);
        DrawPipeLabel(g, 20, pipeY - 18, "CW SUPPLY", true);
        DrawPipeLine(g, cx + boxW / 2, pipeY, b.Width - 20, pipeY);
        DrawPipeLabel(g, b.Width - 100, pipeY - 18, "CW RETURN", false);

        var suppComps = t.Components.Where(c => c.Leg == PipeLeg.Supply && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        var retComps = t.Components.Where(c => c.Leg == PipeLeg.Return && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        DrawComponentsAlongPipe(g, 30, cx - boxW / 2 - 10, pipeY, suppComps);
        DrawComponentsAlongPipe(g, cx + boxW / 2 + 10, b.Width - 30, pipeY, retComps);
        DrawLegend(g, b);
    }

    /// <summary>
    /// Draws a shorter box with supply rising from its top at cx − 20 up to y 18, and return
    /// dropping from its bottom at cx + 20 to 50 px above the preview bottom. Components are spread
    /// along each vertical run.
    /// </summary>
    private void PaintVertical(Graphics g, Rectangle b, EquipmentTemplate t, string label)
    {
        float cx = b.Width / 2f, cy = b.Height * 0.38f;
        float boxW = b.Width * 0.24f, boxH = b.Height * 0.2f;
        var box = RectF(cx - boxW / 2, cy - boxH / 2, boxW, boxH);
        DrawEquipmentBox(g, box, t.Name, label);

        float suppX = cx - 20, topY = 18, bottomY = b.Height - 50;
        DrawPipeLine(g, suppX, box.Top, suppX, topY);
        DrawPipeLabel(g, suppX + 6, topY, "SUPPLY", true);

        float retX = cx + 20;
        DrawPipeLine(g, retX, box.Bottom, retX, bottomY);
        // Both labels are left-aligned here because they sit beside vertical lines rather than at
        // the ends of horizontal ones.
        DrawPipeLabel(g, retX + 6, bottomY - 14, "RETURN", true);

        var suppComps = t.Components.Where(c => c.Leg == PipeLeg.Supply && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        var retComps = t.Components.Where(c => c.Leg == PipeLeg.Return && c.Type != ComponentType.Pipe).OrderBy(c => c.Order).ToList();
        DrawComponentsVertical(g, suppX, topY + 6, box.Top - 6, suppComps);
        DrawComponentsVertical(g, retX, box.Bottom + 6, bottomY - 6, retComps);
        DrawLegend(g, b);
    }

    // ─── Schematic drawing helpers ───────────────────────────

    private static void DrawEquipmentBox(Graphics g, RectangleF r, string name, string label)
    {
        // Draws a translucent filled box with a heavy outline, puts the type label at a quarter of
        // its height, and writes the template name just below it.
        using var pen = new Pen(UITheme.Accent, 2.5f);
        using var brush = new SolidBrush(Color.FromArgb(40, UITheme.Accent));
        g.FillRectangle(brush, r);
        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        using var boldFont = new Font("Segoe UI", 10, FontStyle.Bold);
        DrawCenteredText(g, RectF(r.X, r.Y + r.Height * 0.25f, r.Width, 20), label, boldFont, UITheme.HeaderFg);
        using var smallFont = new Font("Segoe UI", 7);
        DrawCenteredText(g, RectF(r.X, r.Bottom + 4, r.Width, 14), name, smallFont, UITheme.Muted);
    }

    private static void DrawPipeLine(Graphics g, float x1, float y1, float x2, float y2)
    {
        // Every pipe line uses the Success colour at 2.5 px, which sets pipes apart from equipment
        // outlines and component symbols.
        using var pen = new Pen(UITheme.Success, 2.5f);
        g.DrawLine(pen, x1, y1, x2, y2);
    }

    private static void DrawPipeLabel(Graphics g, float x, float y, string text, bool leftAlign)
    {
        using var font = new Font("Segoe UI", 6.5f, FontStyle.Bold);
        using var brush = new SolidBrush(UITheme.Success);
        // With leftAlign false the text's right edge sits at x, so callers pass the x where the
        // label should end.
        var sf = new StringFormat { Alignment = leftAlign ? StringAlignment.Near : StringAlignment.Far };
        g.DrawString(text, font, brush, x, y, sf);
    }

    private void DrawComponentsAlongPipe(Graphics g, float startX, float endX, float pipeY, List<EquipmentComponent> comps)
    {
        if (comps.Count == 0) return;
        // The symbols split the span into count + 1 equal gaps, so none lands on an endpoint.
        // Example: from 30 to about 175.8 with three parts, the gap is about 36.4 and the symbols
        // sit near 66.4, 102.9 and 139.3.
        float gap = (endX - startX) / (comps.Count + 1);
        for (int i = 0; i < comps.Count; i++)
        {
            float cx = startX + gap * (i + 1);
            DrawComponentSymbol(g, cx, pipeY, 12, comps[i].Type);
        }
    }

    private void DrawComponentsVertical(Graphics g, float pipeX, float startY, float endY, List<EquipmentComponent> comps)
    {
        if (comps.Count == 0) return;
        // Uses the same even spacing as the horizontal layout but with a 10-px symbol instead of
        // 12.
        float gap = (endY - startY) / (comps.Count + 1);
        for (int i = 0; i < comps.Count; i++)
        {
            float cy = startY + gap * (i + 1);
            DrawComponentSymbol(g, pipeX, cy, 10, comps[i].Type);
        }
    }

    private static void DrawComponentSymbol(Graphics g, float x, float y, float size, ComponentType type)
    {
        // Several types share a drawing: the butterfly, gate, ball, control and pressure-reducing
        // valves all use the plain valve symbol, and the suction diffuser uses the strainer
        // symbol. A type not listed here draws nothing.
        switch (type)
        {
            case ComponentType.ButterflyValve: case ComponentType.GateValve: case ComponentType.BallValve:
                DrawValve(g, x, y, size);
                break;
            case ComponentType.ControlValve:
                DrawValve(g, x, y, size);
                break;
            case ComponentType.CheckValve:
                DrawCheckValve(g, x, y, size);
                break;
            case ComponentType.TripleDutyValve:
                DrawTripleDutyValve(g, x, y, size);
                break;
            case ComponentType.Strainer:
                DrawStrainer(g, x, y, size);
                break;
            case ComponentType.FlexConnector:
                DrawFlex(g, x, y, size);
                break;
            case ComponentType.Flange:
                DrawFlange(g, x, y, size);
                break;
            case ComponentType.Union:
                DrawUnion(g, x, y, size);
                break;
            case ComponentType.TemperatureSensor: case ComponentType.PressureGauge: case ComponentType.FlowSwitch:
                DrawSensor(g, x, y, size, type);
                break;
            case ComponentType.SuctionDiffuser:
                DrawStrainer(g, x, y, size);
                break;
            case ComponentType.FlowMeter:
                DrawFlowMeter(g, x, y, size);
                break;
            case ComponentType.BalancingValve:
                DrawBalancingValve(g, x, y, size);
                break;
            case ComponentType.AirSeparator:
                DrawAirSeparator(g, x, y, size);
                break;
            case ComponentType.PressureReducingValve:
                DrawValve(g, x, y, size);
                break;
            case ComponentType.ExpansionTank:
                DrawExpansionTank(g, x, y, size);
                break;
        }
    }

    private static void DrawValve(Graphics g, float x, float y, float s)
    {
        // The two triangles meet at the centre point to form a bow-tie, each spanning s
        // horizontally and 1.4 s vertically. The first point is repeated to close each outline.
        var p1 = new PointF[] { new(x - s, y - s * 0.7f), new(x, y), new(x - s, y + s * 0.7f), new(x - s, y - s * 0.7f) };
        var p2 = new PointF[] { new(x + s, y - s * 0.7f), new(x, y), new(x + s, y + s * 0.7f), new(x + s, y - s * 0.7f) };
        using var brush = new SolidBrush(Color.FromArgb(100, UITheme.Warning));
        using var pen = new Pen(UITheme.Warning, 1.5f);
        g.FillPolygon(brush, p1); g.DrawPolygon(pen, p1);
        g.FillPolygon(brush, p2); g.DrawPolygon(pen, p2);
    }

    private static void DrawCheckValve(Graphics g, float x, float y, float s)
    {
        // A single triangle points to the right, with a vertical bar at its tip showing the
        // blocked direction.
        var p1 = new PointF[] { new(x - s, y - s * 0.7f), new(x + s * 0.6f, y), new(x - s, y + s * 0.7f) };
        using var brush = new SolidBrush(Color.FromArgb(100, UITheme.Warning));
        using var pen = new Pen(UITheme.Warning, 1.5f);
        g.FillPolygon(brush, p1); g.DrawPolygon(pen, p1);
        g.DrawLine(pen, x + s * 0.6f, y - s * 0.7f, x + s * 0.6f, y + s * 0.7f);
    }

    private static void DrawStrainer(Graphics g, float x, float y, float s)
    {
        using var pen = new Pen(UITheme.Warning, 1.5f);
        g.DrawLine(pen, x - s, y, x, y);
        g.DrawLine(pen, x, y, x + s, y);
        // The diagonal leg ends in a small circle below and to the right of the pipe, marking the
        // strainer basket.
        g.DrawLine(pen, x, y, x + s * 0.5f, y + s);
        g.DrawEllipse(pen, x + s * 0.3f, y + s * 0.6f, s * 0.5f, s * 0.5f);
    }

    private static void DrawFlex(Graphics g, float x, float y, float s)
    {
        using var pen = new Pen(Color.FromArgb(160, 200, 255), 1.5f);
        float w = s * 0.9f, amp = s * 0.5f;
        // The six points form a zigzag 1.8 s wide with peaks 0.5 s above and below the pipe.
        var pts = new PointF[] { new(x - w, y), new(x - w*0.6f, y - amp), new(x - w*0.2f, y + amp), new(x + w*0.2f, y - amp), new(x + w*0.6f, y + amp), new(x + w, y) };
        g.DrawLines(pen, pts);
    }

    private static void DrawFlange(Graphics g, float x, float y, float s)
    {
        using var pen = new Pen(Color.FromArgb(180, 200, 230), 2);
        // Two vertical bars 4 px apart mark the flange faces, each 1.2 s tall.
        g.DrawLine(pen, x - 2, y - s * 0.6f, x - 2, y + s * 0.6f);
        g.DrawLine(pen, x + 2, y - s * 0.6f, x + 2, y + s * 0.6f);
    }

    private static void DrawUnion(Graphics g, float x, float y, float s)
    {
        using var pen = new Pen(Color.FromArgb(180, 200, 230), 1.5f);
        // The union is a diamond whose corners lie 0.4 s from the centre.
        var pts = new PointF[] { new(x, y - s * 0.4f), new(x + s * 0.4f, y), new(x, y + s * 0.4f), new(x - s * 0.4f, y) };
        g.DrawPolygon(pen, pts);
    }

    private static void DrawSensor(Graphics g, float x, float y, float s, ComponentType type)
    {
        using var pen = new Pen(Color.FromArgb(180, 230, 180), 1.5f);
        g.DrawEllipse(pen, x - s * 0.45f, y - s * 0.45f, s * 0.9f, s * 0.9f);
        // PressureGauge is labelled P and TemperatureSensor T; anything else passed here, which
        // from the switch is FlowSwitch, gets F.
        string label = type == ComponentType.PressureGauge ? "P" : type == ComponentType.TemperatureSensor ? "T" : "F";
        // The font is sized in pixels relative to s, so the letter scales with the symbol size.
        using var font = new Font("Segoe UI", s * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.FromArgb(180, 230, 180));
        var sfx = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(label, font, brush, x, y, sfx);
    }

    private static void DrawFlowMeter(Graphics g, float x, float y, float s)
    {
        using var pen = new Pen(Color.FromArgb(120, 200, 255), 1.5f);
        // The flow meter is a diamond with corners 0.6 s out, larger than the union's, with "FM"
        // centred inside.
        var pts = new PointF[] { new(x, y - s * 0.6f), new(x + s * 0.6f, y), new(x, y + s * 0.6f), new(x - s * 0.6f, y) };
        g.DrawPolygon(pen, pts);
        using var font = new Font("Segoe UI", s * 0.35f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.FromArgb(120, 200, 255));
        var sfx = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("FM", font, brush, x, y, sfx);
    }

    private static void DrawBalancingValve(Graphics g, float x, float y, float s)
    {
        DrawValve(g, x, y, s);
        using var pen = new Pen(Color.FromArgb(255, 180, 80), 1.2f);
        pen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
        // The arrow drawn 0.9 s above the valve marks the valve as adjustable.
        g.DrawLine(pen, x - s * 0.3f, y - s * 0.9f, x + s * 0.3f, y - s * 0.9f);
    }

    private static void DrawAirSeparator(Graphics g, float x, float y, float s)
    {
        using var pen = new Pen(Color.FromArgb(180, 200, 230), 1.5f);
        float w = s * 0.5f, h = s * 0.7f;
        // The outline is two 5 px-tall ellipses joined by side lines, forming a vertical vessel
        // 1.4 s tall with "AS" inside.
        g.DrawEllipse(pen, x - w, y - h - 2, w * 2, 5); // top cap
        g.DrawLine(pen, x - w, y - h, x - w, y + h); // left side
        g.DrawLine(pen, x + w, y - h, x + w, y + h); // right side
        g.DrawEllipse(pen, x - w, y + h - 3, w * 2, 5); // bottom cap
        using var font = new Font("Segoe UI", s * 0.33f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.FromArgb(180, 200, 230));
        var sfx = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("AS", font, brush, x, y, sfx);
    }

    private static void DrawTripleDutyValve(Graphics g, float x, float y, float s)
    {
        DrawValve(g, x, y, s);
        using var font = new Font("Segoe UI", s * 0.40f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(UITheme.Warning);
        var sfx = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The "3" is centred 0.9 s above the valve, the same height as the balancing valve's
        // arrow.
        g.DrawString("3", font, brush, x, y - s * 0.9f, sfx);
    }

    private static void DrawExpansionTank(Graphics g, float x, float y, float s)
    {
        using var pen = new Pen(Color.FromArgb(180, 200, 230), 1.5f);
        float w = s * 0.6f, h = s * 0.8f;
        // The tank is an upright ellipse 1.2 s wide and 1.6 s tall, labelled "ET".
        g.DrawEllipse(pen, x - w, y - h, w * 2, h * 2);
        using var font = new Font("Segoe UI", s * 0.35f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.FromArgb(180, 200, 230));
        var sfx = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("ET", font, brush, x, y, sfx);
    }

    private static void DrawLegend(Graphics g, Rectangle b)
    {
        // The legend is one row 30 px above the preview's bottom edge. Each sample symbol is
        // followed 8 px to its right by its caption, and symbols are spaced at fixed offsets from
        // x 14.
        int y = b.Bottom - 30, x = 14;
        using var font = new Font("Segoe UI", 6.5f);
        using var brush = new SolidBrush(UITheme.TextMuted);
        DrawValve(g, x + 6, y + 4, 5); g.DrawString("Valve", font, brush, x + 14, y - 2);
        DrawCheckValve(g, x + 60, y + 4, 5); g.DrawString("Check", font, brush, x + 68, y - 2);
        DrawStrainer(g, x + 116, y + 4, 5); g.DrawString("Strainer", font, brush, x + 124, y - 2);
        DrawFlex(g, x + 186, y + 4, 5); g.DrawString("Flex", font, brush, x + 194, y - 2);
        DrawFlange(g, x + 234, y + 4, 5); g.DrawString("Flange", font, brush, x + 242, y - 2);
        DrawSensor(g, x + 290, y + 4, 8, ComponentType.TemperatureSensor); g.DrawString("Sensor", font, brush, x + 298, y - 2);
        DrawFlowMeter(g, x + 350, y + 4, 8); g.DrawString("Flow Mtr", font, brush, x + 358, y - 2);
        DrawBalancingValve(g, x + 420, y + 4, 5); g.DrawString("Bal Vlv", font, brush, x + 428, y - 2);
    }

    private static void DrawCenteredText(Graphics g, RectangleF r, string text, Font f, Color c)
    {
        using var brush = new SolidBrush(c);
        // Text is centred both ways in the rectangle, and text that doesn't fit is cut with an
        // ellipsis.
        var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString(text, f, brush, r, sf);
    }

    private static RectangleF RectF(float x, float y, float w, float h) => new RectangleF(x, y, w, h);

    private static Rectangle FitImageRect(Size imgSize, Rectangle bounds, int margin)
    {
        // Uses the smaller of the two axis scales so the whole image fits inside the margin while
        // keeping its aspect ratio, then centres it. Example: a 1000×500 image in 516×310 with an
        // 8 px margin gives scales 0.5 and 0.588, so 0.5 is used; the result is 500×250 at (8,
        // 30). Small images are scaled up the same way.
        float scaleX = (bounds.Width - margin * 2) / (float)imgSize.Width;
        float scaleY = (bounds.Height - margin * 2) / (float)imgSize.Height;
        float scale = Math.Min(scaleX, scaleY);
        int w = (int)(imgSize.Width * scale), h = (int)(imgSize.Height * scale);
        return new Rectangle(bounds.X + (bounds.Width - w) / 2, bounds.Y + (bounds.Height - h) / 2, w, h);
    }

    // ─── Event handlers ──────────────────────────────────────

    private void BtnBuild_Click(object sender, EventArgs e)
    {
        // Build needs a current template and at least one checked row. A template with any
        // required component always passes the second check, because required rows are forced on.
        var t = CurrentTemplate;
        if (t == null) { MessageBox.Show("No equipment template selected.", "No Template", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!_partRows.Any(r => r.cb.Checked))
        {
            MessageBox.Show("No components selected.\n\nCheck at least one part to include in the build.", "No Components", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Config is filled before DialogResult is set, so it is ready by the time the caller's
        // ShowDialog returns OK.
        Config = BuildConfig(t);
        DialogResult = DialogResult.OK; Close();
    }

    private void BtnLoadFamily_Click(object sender, EventArgs e)
    {
        // Each chosen file is loaded in its own transaction, so one failure doesn't undo the
        // others.
        using var dlg = new OpenFileDialog { Title = "Load Revit Family", Filter = "Revit Family (*.rfa)|*.rfa", Multiselect = true };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        int loaded = 0;
        foreach (var file in dlg.FileNames)
        {
            try
            {
                using (var t = new Transaction(_doc, "Load Family"))
                {
                    t.Start();
                    // Only a true return counts as loaded; a file that throws is skipped and
                    // counts as not loaded.
                    if (_doc.LoadFamily(file, out _)) loaded++;
                    t.Commit();
                }
            }
            catch { }
        }
        // The summary compares the loaded count with the number of files picked.
        MessageBox.Show($"{loaded} of {dlg.FileNames.Length} families loaded successfully.", "Load Family", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void BtnSetImage_Click(object sender, EventArgs e)
    {
        var template = CurrentTemplate;
        // Without a current template there is nothing to attach an image to, so the dialog is not
        // opened.
        if (template == null) return;
        using var dlg = new OpenFileDialog { Title = "Select Equipment Image", Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // The new path is recorded through the catalog for this template's Id; the repaint then
        // goes through the image branch of PbImage_Paint.
        EquipmentCatalog.SetImage(_allTemplates, template.Id, dlg.FileName);
        _pbImage.Invalidate();
    }

    private EquipmentBuildConfig BuildConfig(EquipmentTemplate template)
    {
        // Each combo falls back to a fixed string if nothing is selected. Orientation and part
        // source are decided by whether index 1 is selected, so any other index gives Horizontal
        // and Revit families.
        var cfg = new EquipmentBuildConfig
        {
            Template = template,
            SystemType = _cmbSystemType.SelectedItem?.ToString() ?? "Other",
            PipeSize = _cmbPipeSize.SelectedItem?.ToString() ?? "6\"",
            ConnectionType = _cmbConnection.SelectedItem?.ToString() ?? "Flanged",
            Orientation = _cmbOrientation.SelectedIndex == 1 ? HeaderOrientation.Vertical : HeaderOrientation.Horizontal,
            Source = _cmbPartSource.SelectedIndex == 1 ? PartSource.FabricationParts : PartSource.RevitFamilies,
            WorksetId = ResolveWorksetId(),
        };
        // Every row is added, checked or not, with IsSelected carrying the checkbox state.
        // Consumers must filter on IsSelected rather than assume the list holds only chosen parts.
        foreach (var (cb, size, comp) in _partRows)
        {
            // A row whose size combo has no selection uses the component's DefaultSize.
            cfg.SelectedParts.Add(new ComponentSelection { Component = comp, IsSelected = cb.Checked, Size = size.SelectedItem?.ToString() ?? comp.DefaultSize });
        }
        return cfg;
    }

    private int ResolveWorksetId()
    {
        // -1 stands for no specific workset. It is returned for documents without worksharing, for
        // the "(default)" entry, and when the name can't be resolved or the query throws.
        if (!_doc.IsWorkshared) return -1;
        if (_cmbWorkset.SelectedIndex <= 0) return -1;
        string wsName = _cmbWorkset.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(wsName)) return -1;
        try
        {
            var collector = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset);
            // The workset is found by name, and the first user workset with that exact name is
            // used.
            var ws = collector.ToWorksets().FirstOrDefault(w => w.Name == wsName);
            return ws != null ? ws.Id.IntegerValue : -1;
        }
        catch { return -1; }
    }

    private void RepositionOnResize()
    {
        // The bottom bar has no field, so it is found by its traits: a bottom-anchored Panel in
        // the Surface colour that is 50 px tall. The section panels are also Surface-coloured but
        // are not bottom-anchored and are taller.
        foreach (Control ctrl in Controls)
        {
            if (ctrl is Panel p && p.Anchor.HasFlag(AnchorStyles.Bottom) && p.BackColor == UITheme.Surface && p.Height == 50)
            {
                // Build is placed 12 px from the right edge and Cancel 8 px to its left. Example:
                // at a client width of 980, Build's Left is 768 and Cancel's is 670.
                p.SetBounds(0, ClientSize.Height - 50, ClientSize.Width, 50);
                if (_btnBuild != null) _btnBuild.Left = ClientSize.Width - _btnBuild.Width - 12;
                if (_btnCancel != null) _btnCancel.Left = _btnBuild.Left - _btnCancel.Width - 8;
            }
        }
    }

    protected override void OnShown(EventArgs e)
    {
        // Running the layout once when the form is shown places the bottom bar and the
        // right-aligned buttons for the starting size; until then Build still sits at x 0.
        base.OnShown(e);
        RepositionOnResize();
        _pbImage?.Invalidate();
    }

    // ─── UI helpers ───────

    internal static Panel MakeSection(string title, string subtitle, int x, int y, int w, int h)
    {
        // Makes a Surface panel with an accent title at y 6 and a muted subtitle at y 24. Its
        // Paint handler draws an outer border and a divider at y 40, so callers place their
        // content from about y 44 down.
        var pnl = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = UITheme.Surface };
        pnl.Controls.Add(new Label { Text = title, Location = new Point(12, 6), Size = new Size(w - 20, 18), Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = UITheme.Accent, BackColor = Color.Transparent });
        pnl.Controls.Add(new Label { Text = subtitle, Location = new Point(12, 24), Size = new Size(w - 20, 14), Font = UITheme.FontSmall, ForeColor = UITheme.TextMuted, BackColor = Color.Transparent });
        pnl.Paint += (s, e) => { UITheme.SmoothGraphics(e.Graphics); e.Graphics.DrawRectangle(new Pen(UITheme.Border), 0, 0, w - 1, h - 1); e.Graphics.DrawLine(new Pen(UITheme.Border), 12, 40, w - 12, 40); };
        return pnl;
    }

    internal static void SectionLabel(string text, int x, int y, Panel parent)
    {
        // The label is appended as the parent's last control, and BuildUI relies on that to grab
        // the workset label through Controls[^1].
        parent.Controls.Add(new Label
        {
            Text = text, Location = new Point(x, y), AutoSize = true,
            Font = new Font("Segoe UI Semibold", 8f), ForeColor = UITheme.TextMuted, BackColor = Color.Transparent
        });
    }

    internal static ComboBox StyledCombo(int x, int y, int w, Panel parent)
    {
        // The combo is a non-editable drop-down list, 24 px tall and w wide, and is added to the
        // parent before it is returned so callers only need to fill its items.
        var cmb = new ComboBox
        {
            Location = new Point(x, y), Size = new Size(w, 24), DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = UITheme.Surface, ForeColor = UITheme.TextPrimary, Font = UITheme.FontBody
        };
        parent.Controls.Add(cmb);
        return cmb;
    }

    private static Label MakeLink(string text, int x, int y, Panel parent)
    {
        // A plain Label is styled as a link with underline, accent colour and hand cursor, and
        // swaps to AccentDark while hovered. The caller attaches the Click handler.
        var lbl = new Label
        {
            Text = text, Location = new Point(x, y), AutoSize = true,
            Font = new Font("Segoe UI", 7.5f, FontStyle.Underline),
            ForeColor = UITheme.Accent, BackColor = Color.Transparent, Cursor = Cursors.Hand
        };
        lbl.MouseEnter += (s, e) => lbl.ForeColor = UITheme.AccentDark;
        lbl.MouseLeave += (s, e) => lbl.ForeColor = UITheme.Accent;
        parent.Controls.Add(lbl);
        return lbl;
    }
}
