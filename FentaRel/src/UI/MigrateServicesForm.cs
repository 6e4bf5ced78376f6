namespace FentaRel.UI;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FentaRel.Helpers;

/// <summary>
/// Migrate Fabrication Services: one row per service the model's parts carry, each with the
/// loaded service to move them to (pre-set to the suggestion, or "(leave)"). OK hands back the
/// chosen old id → new id pairs in Mapping, and whether to reconnect open ends afterwards.
/// </summary>
public class MigrateServicesForm : Form
{
    public sealed class SourceRow
    {
        public int OldServiceId { get; set; }
        public int PartCount { get; set; }
        public string Display { get; set; }
        /// <summary>The target service id to propose; -1 for none.</summary>
        public int SuggestedId { get; set; } = -1;
    }

    private sealed class Target
    {
        public int Id;
        public string Name;
        public override string ToString() => Name;
    }

    private readonly List<SourceRow> _rows;
    private readonly List<ComboBox> _choices = new List<ComboBox>();
    private readonly CheckBox _chkReconnect;

    /// <summary>Whether open ends are reconnected after the migration.</summary>
    public bool ReconnectAfter => _chkReconnect.Checked;

    /// <summary>Old service id → the chosen target service id, for rows given a target.</summary>
    public Dictionary<int, int> Mapping { get; } = new Dictionary<int, int>();

    public MigrateServicesForm(List<SourceRow> rows, Dictionary<int, string> targets)
    {
        _rows = rows ?? new List<SourceRow>();
        Text = "Migrate Fabrication Services";
        Size = new Size(820, 560);
        StartPosition = FormStartPosition.CenterParent;
        UITheme.Apply(this);

        var options = new List<Target> { new Target { Id = -1, Name = "(leave)" } };
        options.AddRange((targets ?? new Dictionary<int, string>())
            .OrderBy(t => t.Value, StringComparer.OrdinalIgnoreCase)
            .Select(t => new Target { Id = t.Key, Name = t.Value + "   [id " + t.Key + "]" }));

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 3, Padding = new Padding(12)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        foreach (var row in _rows)
        {
            table.Controls.Add(new Label { Text = row.Display, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(new Label { Text = row.PartCount + " parts", AutoSize = true, Anchor = AnchorStyles.Left });
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            combo.Items.AddRange(options.Cast<object>().ToArray());
            combo.SelectedItem = options.FirstOrDefault(o => o.Id == row.SuggestedId) ?? options[0];
            table.Controls.Add(combo);
            _choices.Add(combo);
        }

        var bot = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UITheme.Surface };
        _chkReconnect = new CheckBox { Text = "Reconnect open ends afterwards", Location = new Point(12, 15), AutoSize = true, Checked = true };
        bot.Controls.Add(_chkReconnect);
        var ok = UITheme.PrimaryBtn("Migrate", 560, 10, 110, 30);
        ok.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        ok.Click += (s, e) => { Collect(); DialogResult = DialogResult.OK; Close(); };
        var cancel = UITheme.SecondaryBtn("Cancel", 680, 10, 110, 30);
        cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        bot.Controls.Add(ok);
        bot.Controls.Add(cancel);

        Controls.Add(table);
        Controls.Add(bot);
        UITheme.AddHeader(this, "Migrate Fabrication Services", "Move each service's parts to a service loaded in this project", UITheme.Accent);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    // A row left on "(leave)" or pointed at its own service is not migrated.
    private void Collect()
    {
        Mapping.Clear();
        for (int i = 0; i < _rows.Count; i++)
        {
            if (_choices[i].SelectedItem is Target t && t.Id >= 0 && t.Id != _rows[i].OldServiceId)
                Mapping[_rows[i].OldServiceId] = t.Id;
        }
    }
}
