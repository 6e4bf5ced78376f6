/*
 * Shows a fixed dialog where the user enters a flow, a head-loss target and a velocity limit,
 * picks a pipe material, and sees a suggested nominal size. The constructor builds the controls
 * top to bottom, fills in default values, wires the button to Compute, and calls Compute once so
 * results appear when the dialog opens. Compute parses the inputs and asks PipeCalc for the inside
 * diameter each limit requires. It keeps the larger of the two and passes it to
 * PipeCalc.NextStandardSize. It then shows the velocity, head loss and pressure drop for the
 * diameter that call returns.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using FentaRel.Services;

namespace FentaRel.UI
{
    /// <summary>
    /// A fast pipe sizing aid. Enter flow + hydronic loop limits,
    /// pick a material, and it suggests the smallest standard nominal size that
    /// keeps both velocity and head loss within the selected limits.
    /// </summary>
    public class PipeulatorForm : Form
    {
        private readonly TextBox _txtGpm = new();
        private readonly TextBox _txtHl  = new();
        private readonly TextBox _txtVel = new();
        private readonly ComboBox _cboMaterial = new();
        private readonly Label _lblSize = new();
        private readonly Label _lblVel  = new();
        private readonly Label _lblHl   = new();
        private readonly Label _lblDp   = new();

        public PipeulatorForm()
        {
            Text = "Pipeulator";
            ClientSize = new Size(420, 340);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = SystemFonts.MessageBoxFont;

            // Running vertical offset: each input row advances it by 28 pixels, and each text box
            // sits 3 pixels above its label's top.
            int y = 12;
            Controls.Add(new Label { Text = "Flow (GPM):", Location = new Point(16, y), AutoSize = true });
            _txtGpm.Location = new Point(180, y - 3); _txtGpm.Width = 80; _txtGpm.Text = "20";
            Controls.Add(_txtGpm); y += 28;

            Controls.Add(new Label { Text = "Target head loss (ft/100ft):", Location = new Point(16, y), AutoSize = true });
            _txtHl.Location = new Point(220, y - 3); _txtHl.Width = 60; _txtHl.Text = "4";
            Controls.Add(_txtHl); y += 28;

            Controls.Add(new Label { Text = "Max velocity (fps):", Location = new Point(16, y), AutoSize = true });
            _txtVel.Location = new Point(200, y - 3); _txtVel.Width = 60; _txtVel.Text = "8";
            Controls.Add(_txtVel); y += 28;

            Controls.Add(new Label { Text = "Material:", Location = new Point(16, y), AutoSize = true });
            _cboMaterial.Location = new Point(120, y - 3); _cboMaterial.Width = 200;
            // DropDownList blocks typed text, so SelectedItem holds one of the added items or
            // null.
            _cboMaterial.DropDownStyle = ComboBoxStyle.DropDownList;
            // The items are boxed enum values, which lets Compute pattern-match SelectedItem
            // straight back to a Material.
            foreach (PipeCalc.Material m in Enum.GetValues(typeof(PipeCalc.Material)))
                _cboMaterial.Items.Add(m);
            _cboMaterial.SelectedItem = PipeCalc.Material.Copper;
            Controls.Add(_cboMaterial); y += 36;

            var go = new Button { Text = "Size it", Location = new Point(16, y), Width = 100 };
            go.Click += (_, __) => Compute();
            Controls.Add(go); y += 40;

            Controls.Add(new Label { Text = "Nominal size:", Location = new Point(16, y), AutoSize = true });
            _lblSize.Location = new Point(180, y); _lblSize.AutoSize = true; _lblSize.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(_lblSize); y += 24;
            Controls.Add(new Label { Text = "Velocity:", Location = new Point(16, y), AutoSize = true }); _lblVel.Location = new Point(180, y); _lblVel.AutoSize = true; Controls.Add(_lblVel); y += 24;
            Controls.Add(new Label { Text = "Head loss:", Location = new Point(16, y), AutoSize = true }); _lblHl.Location = new Point(180, y); _lblHl.AutoSize = true; Controls.Add(_lblHl); y += 24;
            Controls.Add(new Label { Text = "Pressure drop:", Location = new Point(16, y), AutoSize = true }); _lblDp.Location = new Point(180, y); _lblDp.AutoSize = true; Controls.Add(_lblDp);

            // Fills the result labels from the defaults (20 GPM, 4 ft/100ft, 8 fps, Copper) before
            // any click.
            Compute();
        }

        private void Compute()
        {
            // Text that cannot be parsed turns the flow into 0, while the two limits fall back to
            // 4 and 8, matching their initial text.
            double q = ParseD(_txtGpm.Text, 0);
            double targetHl = ParseD(_txtHl.Text, 4);
            double maxV = ParseD(_txtVel.Text, 8);
            // If nothing is selected, the calculation uses Copper.
            PipeCalc.Material m = _cboMaterial.SelectedItem is PipeCalc.Material mm ? mm : PipeCalc.Material.Copper;

            // Smallest ID that satisfies BOTH constraints — take the larger requirement.
            double idHl = PipeCalc.InsideDiameterForHeadLoss(q, targetHl, m);
            double idV  = PipeCalc.InsideDiameterForVelocity(q, maxV);
            // Example: if head loss needs 1.10 in and velocity needs 0.90 in, the required
            // diameter is 1.10 in.
            double required = Math.Max(idHl, idV);

            var (name, nominalId) = PipeCalc.NextStandardSize(required);
            // These figures use the standard size's nominalId rather than the required diameter,
            // so they describe the pipe actually suggested.
            double v  = PipeCalc.VelocityFps(q, nominalId);
            double hl = PipeCalc.HeadLossFtPer100(q, nominalId, m);
            double dp = PipeCalc.PressureDropPsiPer100(q, nominalId, m);

            _lblSize.Text = $"{name}  (ID {nominalId:F3}\")";
            _lblVel.Text  = $"{v:F1} fps";
            _lblHl.Text   = $"{hl:F2} ft/100ft";
            _lblDp.Text   = $"{dp:F2} psi/100ft";
        }

        /// <summary>
        /// Invariant culture means "2.5" parses the same under any regional setting.
        /// NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding spaces,
        /// but not thousands separators. Bad input returns the fallback instead of throwing.
        /// </summary>
        private static double ParseD(string s, double fallback)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }
}
