namespace FentaRel.UI;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FabricationService = Autodesk.Revit.DB.FabricationService;
using FentaRel.Helpers;

/// <summary>
/// Project Setup: a colour for each fabrication service of the model (the saved colours first),
/// and whether the colours also go onto materials. OK hands back ColorMap (service id → colour)
/// for the services given one.
/// </summary>
public class ProjectSetupForm : Form
{
    private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
    private readonly CheckBox _chkMaterials;

    public IReadOnlyDictionary<int, Color> ColorMap => _colors;

    public bool AssignMaterials => _chkMaterials.Checked;

    public ProjectSetupForm(IList<(int Value, FabricationService Service)> services, IDictionary<int, Color> initial)
    {
        Text = "Project Setup";
        Size = new Size(620, 560);
        StartPosition = FormStartPosition.CenterParent;
        UITheme.Apply(this);
        foreach (var pair in initial ?? new Dictionary<int, Color>()) _colors[pair.Key] = pair.Value;

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        foreach (var (id, service) in services ?? new List<(int, FabricationService)>())
        {
            string name = service?.Name ?? ("Service " + id);
            table.Controls.Add(new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Left });
            var swatch = new Button { Width = 96, Height = 24, FlatStyle = FlatStyle.Flat, Text = _colors.ContainsKey(id) ? "" : "(none)" };
            if (_colors.TryGetValue(id, out var c)) swatch.BackColor = c;
            int serviceId = id;
            swatch.Click += (s, e) =>
            {
                using (var dlg = new ColorDialog { FullOpen = true })
                {
                    if (_colors.TryGetValue(serviceId, out var current)) dlg.Color = current;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    _colors[serviceId] = dlg.Color;
                    swatch.BackColor = dlg.Color;
                    swatch.Text = "";
                }
            };
            table.Controls.Add(swatch);
        }

        var bot = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UITheme.Surface };
        _chkMaterials = new CheckBox { Text = "Also assign materials", Location = new Point(12, 15), AutoSize = true };
        var ok = UITheme.PrimaryBtn("Apply", 360, 10, 110, 30);
        ok.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        var cancel = UITheme.SecondaryBtn("Cancel", 480, 10, 110, 30);
        cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        bot.Controls.Add(_chkMaterials);
        bot.Controls.Add(ok);
        bot.Controls.Add(cancel);

        Controls.Add(table);
        Controls.Add(bot);
        UITheme.AddHeader(this, "Project Setup", "Colour-code the view by fabrication service", UITheme.Accent);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
