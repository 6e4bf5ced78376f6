namespace FentaRel.UI;

using System;
using System.Drawing;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Services;
using Document = Autodesk.Revit.DB.Document;

/// <summary>
/// The family library at a glance: for each equipment component type, whether its family is
/// loaded in the project, cached locally or only in the catalog, and from where.
/// </summary>
public class FamilyLibraryForm : Form
{
    /// <summary>
    /// Built once per form from the document passed in, so the grid always reflects that document.
    /// </summary>
    private readonly FamilyLibraryService _library;
    private readonly DataGridView _grid;

    public FamilyLibraryForm(Document doc)
    {
        _library = new FamilyLibraryService(doc);
        Text = "Family Library";
        Size = new Size(760, 520);
        StartPosition = FormStartPosition.CenterParent;
        UITheme.Apply(this);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false
        };
        UITheme.StyleGrid(_grid);
        _grid.Columns.Add("Type", "Component");
        _grid.Columns.Add("Status", "Status");
        _grid.Columns.Add("Family", "Family");
        _grid.Columns.Add("Source", "Source");

        var bot = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UITheme.Surface };
        // The Close button is anchored to the right, so it keeps its 30 px gap (760 - 620 - 110)
        // when the form is resized.
        var btnFolder = UITheme.SecondaryBtn("Open Cache Folder", 12, 10, 150, 30);
        btnFolder.Click += (s, e) => FamilyLibraryService.OpenCacheFolder();
        var btnClose = UITheme.PrimaryBtn("Close", 620, 10, 110, 30);
        btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnClose.Click += (s, e) => Close();
        bot.Controls.Add(btnFolder);
        bot.Controls.Add(btnClose);

        // WinForms docks controls from the end of the collection first, so the bottom panel claims
        // its 50 px before the Fill grid takes the rest.
        Controls.Add(_grid);
        Controls.Add(bot);
        UITheme.AddHeader(this, "Family Library", "Equipment families: loaded, cached or catalog only", UITheme.Accent);
        // Filling on Load means the form already has a handle, so the warning box can use it as
        // its owner.
        Load += (s, e) => Fill();
    }

    private void Fill()
    {
        // Clearing first keeps a repeated Fill from duplicating rows. Rows added before a failure
        // stay visible.
        _grid.Rows.Clear();
        try
        {
            // A missing TypeName falls back to the Type value's text. Null family or source show
            // as empty cells.
            foreach (var row in _library.GetAllStatuses())
                _grid.Rows.Add(row.TypeName ?? row.Type.ToString(), row.Status.ToString(), row.FamilyName ?? "", row.Source ?? "");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The family library could not be read: " + ex.Message, "Family Library",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
