/*
 * Asks how to split segments that exceed their maximum span. The user picks 0 to keep each size's
 * own rule, or a value above 0 as an override span in feet. Split stores the value in
 * OverrideLengthFeet and closes with DialogResult.OK. Cancel, or the Escape key, closes with
 * Cancel and leaves the property at 0. Callers should read the property only after an OK result.
 */
using System.Windows.Forms;
using System.Drawing;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.UI
{
    public class FixLengthsForm : Form
    {
        /// <summary>
        /// Zero means no override, so the per-size rule applies; only the Split button sets it.
        /// </summary>
        public double OverrideLengthFeet { get; private set; }

        public FixLengthsForm(int issueCount, HangerSettings cfg)
        {
            Text            = "Fix Unsupported Lengths";
            ClientSize      = new System.Drawing.Size(380, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterScreen;
            MaximizeBox     = false;
            BackColor       = UITheme.Background;
            Font            = UITheme.FontBody;

            var lbl = new Label
            {
                Text      = $"Split {issueCount} over-span segment(s) at:\n\n" +
                            "  0 = use per-size rule max span\n" +
                            "  >0 = override max span (feet)",
                Location  = new System.Drawing.Point(12, 12),
                Size      = new System.Drawing.Size(340, 58),
                Font      = UITheme.FontBody,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent,
            };

            // The allowed range is 0 to 30 feet, and the arrows step by half a foot, for example 0
            // → 0.5 → 1.0. One decimal place is shown, so a typed 7.3 stays 7.3.
            var nud = new NumericUpDown
            {
                Location      = new System.Drawing.Point(12, 75),
                Size          = new System.Drawing.Size(80, 22),
                Minimum       = 0,
                Maximum       = 30,
                Value         = 0,
                DecimalPlaces = 1,
                Increment     = 0.5m,
                Font          = UITheme.FontBody,
                BackColor     = UITheme.Background,
                ForeColor     = UITheme.TextPrimary,
                BorderStyle   = BorderStyle.FixedSingle,
            };
            var nudLbl = new Label
            {
                Text      = "feet",
                Location  = new System.Drawing.Point(98, 78),
                Size      = new System.Drawing.Size(40, 18),
                Font      = UITheme.FontBody,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent,
            };

            var ok = UITheme.PrimaryBtn("Split", 175, 110, 90, 32);
            ok.Click += (s, e) => {
                // The decimal value converts directly to double, for example 12.5 m becomes 12.5
                // feet. A 0 passes through unchanged as the per-size signal.
                OverrideLengthFeet = (double)nud.Value;
                DialogResult = DialogResult.OK;
                Close();
            };

            var cancel = UITheme.SecondaryBtn("Cancel", 272, 110, 90, 32);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { lbl, nud, nudLbl, ok, cancel });
            // Enter triggers Split and Escape triggers Cancel, so keyboard use gives the same
            // DialogResult as clicking.
            AcceptButton = ok; CancelButton = cancel;

            UITheme.Apply(this);
            UITheme.AddHeader(this, "Fix Unsupported Lengths",
                $"Split {issueCount} segment(s) that exceed max-span", UITheme.Warning);
        }
    }
}
