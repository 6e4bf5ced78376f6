using System.Drawing;
using System.Windows.Forms;

namespace FentaRel.Helpers
{
    /// <summary>
    /// A small non-modal progress window for work that runs on the calling (Revit) thread. Each
    /// Report repaints it and lets it take a Cancel click; the work reads Cancelled and stops.
    /// </summary>
    public class ProgressDialog : Form
    {
        private readonly Label _phase;
        private readonly Label _detail;
        private readonly ProgressBar _bar;

        public bool Cancelled { get; private set; }

        public ProgressDialog(string title, bool showCancel)
        {
            Text = title;
            ClientSize = new Size(420, showCancel ? 118 : 84);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            UITheme.Apply(this);

            _phase = new Label { Location = new Point(12, 10), Size = new Size(396, 18), Font = UITheme.FontBold };
            _bar = new ProgressBar { Location = new Point(12, 32), Size = new Size(396, 16), Minimum = 0, Maximum = 100 };
            _detail = new Label { Location = new Point(12, 54), Size = new Size(396, 18), ForeColor = UITheme.TextMuted, AutoEllipsis = true };
            Controls.Add(_phase);
            Controls.Add(_bar);
            Controls.Add(_detail);
            if (showCancel)
            {
                var cancel = UITheme.SecondaryBtn("Cancel", 328, 80, 80, 28);
                cancel.Click += (s, e) => { Cancelled = true; cancel.Enabled = false; _phase.Text = "Cancelling…"; };
                Controls.Add(cancel);
            }
            // Closing the window counts as a cancel request; the work decides when to stop.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { Cancelled = true; e.Cancel = true; } };
        }

        public void ShowNonModal(IWin32Window owner = null)
        {
            if (owner != null) Show(owner);
            else Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Percent is clamped to 0–100. Null phase or detail keeps the current text.
        /// </summary>
        public void Report(int percent, string phase, string detail)
        {
            if (IsDisposed) return;
            _bar.Value = percent < 0 ? 0 : percent > 100 ? 100 : percent;
            if (phase != null && !Cancelled) _phase.Text = phase;
            if (detail != null) _detail.Text = detail;
            Application.DoEvents();
        }
    }
}
