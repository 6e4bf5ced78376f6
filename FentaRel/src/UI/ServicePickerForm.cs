/*
 * Shows a fixed-size modal dialog where the user picks one service from an id-to-name dictionary,
 * and exposes the choice as ChosenServiceId. The combo box holds SvcItem pairs so the id travels
 * with the shown name, and the caller reads ChosenServiceId after the dialog closes with OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using FentaRel.Helpers;

namespace FentaRel.UI
{
    public class SvcItem
    {
        public int Id { get; }
        public string Display { get; }
        public SvcItem(int id, string display) { Id = id; Display = display; }
        public override string ToString() => Display;
    }

    internal class ServicePickerForm : Form
    {
        /// <summary>
        /// Defaults to 0 and is set only from the OK handler.
        /// </summary>
        public int ChosenServiceId { get; private set; }
        public ServicePickerForm(Dictionary<int, string> services)
        {
            Text        = "Select Fabrication Service";
            Size        = new Size(360, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            BackColor   = UITheme.Background;

            var lbl = new Label
            {
                Text      = "Apply this service to all selected rows:",
                Location  = new Point(12, 14), Size = new Size(320, 18),
                ForeColor = UITheme.TextPrimary, BackColor = Color.Transparent,
                Font      = UITheme.FontBody
            };
            var cmb = new ComboBox
            {
                Location      = new Point(12, 38), Size = new Size(320, 26),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = UITheme.FontBody
            };
            // Entries are sorted by name, not id, and the first one is preselected; with an empty
            // dictionary the list stays empty and nothing is selected.
            foreach (var sv in services.OrderBy(x => x.Value))
                cmb.Items.Add(new SvcItem(sv.Key, sv.Value));
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;

            var ok  = UITheme.PrimaryBtn("OK",     12,  82, 80, 28);
            var can = UITheme.SecondaryBtn("Cancel", 100, 82, 80, 28);

            ok.Click  += (s, e) =>
            {
                // With nothing selected the dialog still closes with OK while ChosenServiceId
                // keeps 0, so a 0 id after OK means no service was chosen.
                if (cmb.SelectedItem is SvcItem svc)
                    ChosenServiceId = svc.Id;
                DialogResult = DialogResult.OK;
                Close();
            };
            can.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            Controls.AddRange(new Control[] { lbl, cmb, ok, can });
            UITheme.Apply(this);
        }
    }
}
