/*
 * A modal dialog edits a RenumberService.Settings object that controls how numbers are stamped
 * onto elements. The constructor keeps the given settings, or a new default when none is passed,
 * and builds rows of controls seeded from its values. A monospace label previews the first three
 * generated values and updates whenever the start, step, padding, prefix or suffix changes. The
 * control values are copied back into Settings only in the Apply button's Click handler, so
 * cancelling leaves Settings exactly as it was passed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Services;

namespace FentaRel.UI
{
    public class RenumberForm : Form
    {
        /// <summary>
        /// This is the same instance passed as initial. Apply therefore changes the caller's object
        /// in place instead of returning a copy.
        /// </summary>
        public RenumberService.Settings Settings { get; private set; }

        public RenumberForm(RenumberService.Settings initial, int elementCount)
        {
            // A null initial is replaced with default settings so that BuildUi can read its
            // properties without null checks.
            Settings = initial ?? new RenumberService.Settings();
            BuildUi(elementCount);
        }

        private void BuildUi(int elementCount)
        {
            Text = "Renumber Elements";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(420, 360);

            UITheme.Apply(this);
            UITheme.AddHeader(this, "Renumber Elements",
                $"{elementCount} element(s) will be stamped in selection order", UITheme.Accent);

            // y is the top of the current row and moves down 34 pixels per row. Each label sits 3
            // pixels lower than its input so their text lines up.
            int y = 16;
            int labelW = 110;

            var lblParam = new Label
            {
                Text = "Parameter:",
                Left = 16,
                Top = y + 3,
                Width = labelW,
                ForeColor = UITheme.TextPrimary
            };
            // The DropDown style lets the user type a parameter name that is not in
            // CommonParameters. That free text is trimmed only when Apply is clicked.
            var cmbParam = new ComboBox
            {
                Left = 16 + labelW,
                Top = y,
                Width = 260,
                DropDownStyle = ComboBoxStyle.DropDown,
                BackColor = UITheme.Input,
                ForeColor = UITheme.TextPrimary
            };
            foreach (string p in RenumberService.CommonParameters)
                cmbParam.Items.Add(p);
            // Text is set after the items are added, so a saved name that is missing from the list
            // still appears.
            cmbParam.Text = Settings.ParameterName;
            Controls.Add(lblParam);
            Controls.Add(cmbParam);

            y += 34;
            var lblPrefix = new Label
            {
                Text = "Prefix:",
                Left = 16,
                Top = y + 3,
                Width = labelW,
                ForeColor = UITheme.TextPrimary
            };
            var txtPrefix = new TextBox
            {
                Left = 16 + labelW,
                Top = y,
                Width = 120,
                Text = Settings.Prefix,
                BackColor = UITheme.Input,
                ForeColor = UITheme.TextPrimary
            };
            // The suffix label starts at 16+110+140 = 266, which leaves 20 pixels after the prefix
            // box ending at 16+110+120 = 246.
            var lblSuffix = new Label
            {
                Text = "Suffix:",
                Left = 16 + labelW + 140,
                Top = y + 3,
                Width = 50,
                ForeColor = UITheme.TextPrimary
            };
            var txtSuffix = new TextBox
            {
                Left = 16 + labelW + 140 + 50,
                Top = y,
                Width = 70,
                Text = Settings.Suffix,
                BackColor = UITheme.Input,
                ForeColor = UITheme.TextPrimary
            };
            Controls.Add(lblPrefix);
            Controls.Add(txtPrefix);
            Controls.Add(lblSuffix);
            Controls.Add(txtSuffix);

            y += 34;
            var lblStart = new Label
            {
                Text = "Start number:",
                Left = 16,
                Top = y + 3,
                Width = labelW,
                ForeColor = UITheme.TextPrimary
            };
            // Assigning Value throws if Settings.Start is outside 0..99999. The same applies to
            // Step outside 1..999 and PadWidth outside 0..8 below.
            var numStart = new NumericUpDown
            {
                Left = 16 + labelW,
                Top = y,
                Width = 80,
                Minimum = 0,
                Maximum = 99999,
                Value = Settings.Start,
                BackColor = UITheme.Input,
                ForeColor = UITheme.TextPrimary
            };
            Controls.Add(lblStart);
            Controls.Add(numStart);

            y += 34;
            var lblStep = new Label
            {
                Text = "Increment:",
                Left = 16,
                Top = y + 3,
                Width = labelW,
                ForeColor = UITheme.TextPrimary
            };
            // A minimum of 1 keeps the increment positive, so the stamped numbers strictly
            // increase.
            var numStep = new NumericUpDown
            {
                Left = 16 + labelW,
                Top = y,
                Width = 80,
                Minimum = 1,
                Maximum = 999,
                Value = Settings.Step,
                BackColor = UITheme.Input,
                ForeColor = UITheme.TextPrimary
            };
            Controls.Add(lblStep);
            Controls.Add(numStep);

            y += 34;
            var lblPad = new Label
            {
                Text = "Zero-pad to:",
                Left = 16,
                Top = y + 3,
                Width = labelW,
                ForeColor = UITheme.TextPrimary
            };
            var numPad = new NumericUpDown
            {
                Left = 16 + labelW,
                Top = y,
                Width = 80,
                Minimum = 0,
                Maximum = 8,
                Value = Settings.PadWidth,
                BackColor = UITheme.Input,
                ForeColor = UITheme.TextPrimary
            };
            var lblPadHint = new Label
            {
                Text = "digits (0 = off)",
                Left = 16 + labelW + 90,
                Top = y + 3,
                Width = 150,
                ForeColor = UITheme.TextMuted
            };
            Controls.Add(lblPad);
            Controls.Add(numPad);
            Controls.Add(lblPadHint);

            y += 34;
            // This checkbox is not wired to the preview because it does not change the generated
            // text.
            var chkSkip = new CheckBox
            {
                Text = "Skip elements that already have a value",
                Left = 16,
                Top = y,
                Width = 380,
                Checked = Settings.SkipIfValueSet,
                ForeColor = UITheme.TextPrimary
            };
            Controls.Add(chkSkip);

            y += 30;
            var preview = new Label
            {
                Left = 16,
                Top = y,
                Width = 380,
                Height = 34,
                BackColor = UITheme.SurfaceAlt,
                ForeColor = UITheme.TextPrimary,
                Font = UITheme.FontMono,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Live preview update
            EventHandler refresh = (s, e) => UpdatePreview(preview,
                (int)numStart.Value, (int)numStep.Value, (int)numPad.Value,
                txtPrefix.Text, txtSuffix.Text);
            // Each handler reads every control again, so the preview always reflects the current
            // combination of values rather than only the control that changed.
            numStart.ValueChanged += refresh;
            numStep.ValueChanged += refresh;
            numPad.ValueChanged += refresh;
            txtPrefix.TextChanged += refresh;
            txtSuffix.TextChanged += refresh;
            // The ValueChanged and TextChanged handlers fire only on later edits, so the preview
            // is filled once here with the starting values.
            UpdatePreview(preview,
                (int)numStart.Value, (int)numStep.Value, (int)numPad.Value,
                txtPrefix.Text, txtSuffix.Text);
            Controls.Add(preview);

            // With a client area of 420x360, the buttons land at y = 360-16-32 = 312, with Cancel
            // at x = 420-16-90 = 314 and Apply at 314-8-120 = 186.
            int btnY = ClientSize.Height - 16 - 32;
            int cancelX = ClientSize.Width - 16 - 90;
            int applyX = cancelX - 8 - 120;
            var btnApply = UITheme.PrimaryBtn("Apply", applyX, btnY, 120, 32);
            // The Click handler below still runs before the modal dialog closes with OK, so
            // Settings is updated before the caller sees the result.
            btnApply.DialogResult = DialogResult.OK;
            btnApply.Click += (s, e) =>
            {
                // Only the parameter name is trimmed. The prefix and suffix keep their spaces, so
                // spaces can be part of the stamped value.
                Settings.ParameterName = cmbParam.Text.Trim();
                Settings.Prefix = txtPrefix.Text;
                Settings.Suffix = txtSuffix.Text;
                Settings.Start = (int)numStart.Value;
                Settings.Step = (int)numStep.Value;
                Settings.PadWidth = (int)numPad.Value;
                Settings.SkipIfValueSet = chkSkip.Checked;
            };
            var btnCancel = UITheme.SecondaryBtn("Cancel", cancelX, btnY, 90, 32);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnApply);
            Controls.Add(btnCancel);
            // Pressing Enter clicks Apply and runs its copy-back handler. Pressing Escape clicks
            // Cancel, which copies nothing.
            AcceptButton = btnApply;
            CancelButton = btnCancel;
        }

        private static void UpdatePreview(Label lbl, int start, int step, int pad, string prefix, string suffix)
        {
            // A pad of 0 gives a null format, which prints the number without padding. With pad =
            // 3, the format is "D3", so 7 becomes "007"; numbers with more digits than pad are not
            // cut.
            string fmt = pad > 0 ? "D" + pad : null;
            string n0 = start.ToString(fmt);
            string n1 = (start + step).ToString(fmt);
            // With start = 10, step = 5, pad = 3 and prefix "A-", this produces "A-010, A-015,
            // A-020, ...". The largest inputs, 99999 + 999*2, stay well inside int.
            string n2 = (start + step * 2).ToString(fmt);
            lbl.Text = $"{prefix}{n0}{suffix}, {prefix}{n1}{suffix}, {prefix}{n2}{suffix}, ...";
        }
    }
}
