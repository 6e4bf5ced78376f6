/*
 * A fixed-size dialog that builds an ordered list of AssemblyStep entries in Assembly. Choosing a
 * category reloads the part list from the service, Add appends a step with the chosen part and
 * parsed sizes, and the chain buttons reorder or remove steps. Each change rebuilds the chain list
 * from Assembly.Steps, so a list row and the step at the same index match. The two bottom buttons
 * only set DialogResult and close, and Assembly keeps its steps either way.
 */
namespace FentaRel.UI;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using FamilySymbol = Autodesk.Revit.DB.FamilySymbol;
using static FentaRel.UI.EquipmentBuildForm;

/// <summary>
/// The Assembly Builder: composes an ordered chain of loaded-family parts, each with its
/// upstream and downstream connector sizes. OK ("Pick point &amp; place") hands the chain back in
/// <see cref="Assembly"/>; the command plans and places it.
/// </summary>
public class AssemblyBuilderForm : Form
{
    private readonly AssemblyBuilderService _service;
    /// <summary>
    /// Holds the symbols in the order their labels were added to _cmbPart, so the part combo's
    /// SelectedIndex indexes this list.
    /// </summary>
    private List<FamilySymbol> _symbols = new();

    private ComboBox _cmbCategory;
    private ComboBox _cmbPart;
    private ComboBox _cmbUpstream;
    private ComboBox _cmbDownstream;
    private ListBox _lstChain;

    public EquipmentAssembly Assembly { get; } = new EquipmentAssembly();

    public AssemblyBuilderForm(AssemblyBuilderService service)
    {
        _service = service;
        BuildUI();
    }

    private void BuildUI()
    {
        Text = "Assembly Builder";
        ClientSize = new Size(460, 500); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
        BackColor = UITheme.Background; Font = UITheme.FontBody;

        var pnlStep = MakeSection("Add a Step", "Category, part from the loaded families, connector sizes", 12, 68, 436, 156);
        SectionLabel("Category:", 12, 48, pnlStep);
        _cmbCategory = StyledCombo(12, 68, 150, pnlStep);
        foreach (AssemblyCategory cat in Enum.GetValues(typeof(AssemblyCategory))) _cmbCategory.Items.Add(cat);
        // Hooked before any category is selected, so setting SelectedIndex at the end of BuildUI
        // triggers the first part load.
        _cmbCategory.SelectedIndexChanged += (s, e) => LoadParts();
        SectionLabel("Part:", 172, 48, pnlStep);
        _cmbPart = StyledCombo(172, 68, 252, pnlStep);
        SectionLabel("Upstream:", 12, 100, pnlStep);
        _cmbUpstream = StyledCombo(12, 120, 90, pnlStep);
        SectionLabel("Downstream:", 112, 100, pnlStep);
        _cmbDownstream = StyledCombo(112, 120, 90, pnlStep);
        foreach (string ps in EquipmentCatalog.PipeSizes) { _cmbUpstream.Items.Add(ps); _cmbDownstream.Items.Add(ps); }
        // Index 8 is 4".
        _cmbUpstream.SelectedIndex = _cmbDownstream.SelectedIndex = 8;
        var btnAdd = UITheme.PrimaryBtn("+ Add to chain", 300, 116, 124, 28);
        btnAdd.Click += (s, e) => AddStep();
        pnlStep.Controls.Add(btnAdd);
        Controls.Add(pnlStep);

        var pnlChain = MakeSection("Chain", "Upstream to downstream; a reducer goes where sizes differ", 12, 232, 436, 206);
        _lstChain = new ListBox { Location = new Point(12, 48), Size = new Size(370, 146), BackColor = UITheme.Surface, ForeColor = UITheme.TextPrimary, Font = UITheme.FontBody };
        pnlChain.Controls.Add(_lstChain);
        var btnUp = UITheme.SecondaryBtn("▲", 390, 48, 34, 28);
        btnUp.Click += (s, e) => MoveStep(-1);
        var btnDown = UITheme.SecondaryBtn("▼", 390, 82, 34, 28);
        btnDown.Click += (s, e) => MoveStep(1);
        var btnRemove = UITheme.SecondaryBtn("×", 390, 116, 34, 28);
        btnRemove.Click += (s, e) => RemoveStep();
        pnlChain.Controls.AddRange(new Control[] { btnUp, btnDown, btnRemove });
        Controls.Add(pnlChain);

        var btnCancel = UITheme.SecondaryBtn("Cancel", 190, 450, 90, 30);
        btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        // "&&" shows a single ampersand, since a lone & would mark a mnemonic key.
        var btnPlace = UITheme.PrimaryBtn("Pick point && place", 288, 450, 160, 30);
        btnPlace.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        btnPlace.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        Controls.AddRange(new Control[] { btnCancel, btnPlace });

        UITheme.Apply(this);
        UITheme.AddHeader(this, "Assembly Builder", "Compose a pump skid from loaded families", UITheme.Accent);
        // Must come after _cmbPart is created, as the handler it fires writes into that combo.
        _cmbCategory.SelectedIndex = 0;
    }

    private void LoadParts()
    {
        // Replaces _symbols and the combo items together so their indexes stay aligned; an empty
        // result leaves no part selected.
        _symbols = _service.GetSymbolsForCategory((AssemblyCategory)_cmbCategory.SelectedItem);
        _cmbPart.Items.Clear();
        // A symbol without a family shows as " : " followed by its own name.
        foreach (var fs in _symbols) _cmbPart.Items.Add($"{fs.Family?.Name} : {fs.Name}");
        if (_symbols.Count > 0) _cmbPart.SelectedIndex = 0;
    }

    private void AddStep()
    {
        // A category with no loaded family offers no part, so nothing is added.
        if (_cmbPart.SelectedIndex < 0) return;
        // Category and sizes are read at this moment, so later changes to the combos do not alter
        // steps already in the chain.
        Assembly.Steps.Add(new AssemblyStep
        {
            Category = (AssemblyCategory)_cmbCategory.SelectedItem,
            DisplayName = _cmbPart.Text,
            FamilySymbolId = _symbols[_cmbPart.SelectedIndex].Id,
            UpstreamSizeFt = EquipmentBuildService.ParsePipeSize(_cmbUpstream.Text),
            DownstreamSizeFt = EquipmentBuildService.ParsePipeSize(_cmbDownstream.Text)
        });
        // Selects the newly added last row.
        RefreshChain(Assembly.Steps.Count - 1);
    }

    private void MoveStep(int by)
    {
        // Example: with the third row selected and by -1, i is 2 and j is 1, so the two steps swap
        // and row 1 ends up selected.
        int i = _lstChain.SelectedIndex, j = i + by;
        // With no selection, or when moving the first row up or the last row down, j falls outside
        // the list and nothing changes.
        if (i < 0 || j < 0 || j >= Assembly.Steps.Count) return;
        (Assembly.Steps[i], Assembly.Steps[j]) = (Assembly.Steps[j], Assembly.Steps[i]);
        RefreshChain(j);
    }

    private void RemoveStep()
    {
        int i = _lstChain.SelectedIndex;
        if (i < 0) return;
        Assembly.Steps.RemoveAt(i);
        // Keeps the selection at the same position, or moves it to the new last row when the last
        // row was removed. Removing the only step gives -1, which clears the selection.
        RefreshChain(Math.Min(i, Assembly.Steps.Count - 1));
    }

    private void RefreshChain(int selected)
    {
        // Rebuilt from Assembly.Steps every time, so row order always follows the step order.
        _lstChain.Items.Clear();
        foreach (var step in Assembly.Steps)
            _lstChain.Items.Add($"{step.Category}  {step.DisplayName}  {AssemblyBuilderService.SizeLabel(step.UpstreamSizeFt)} → {AssemblyBuilderService.SizeLabel(step.DownstreamSizeFt)}");
        // Sizes are shown through SizeLabel, and the index the caller passes becomes the selected
        // row.
        _lstChain.SelectedIndex = selected;
    }
}
