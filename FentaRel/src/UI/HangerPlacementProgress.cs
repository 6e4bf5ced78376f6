using System;
using System.Drawing;
using System.Windows.Forms;

namespace FentaRel.UI
{
    /// <summary>
    /// The small window shown while hangers are placed, with a Cancel button. The placing pass
    /// reads the cancel request only at stations, so a hanger being built is always finished.
    /// With show off there is no window and cancel is never requested.
    /// </summary>
    public sealed class HangerPlacementProgress : IDisposable
    {
        private Form _form;
        private Label _label;
        private int _runs;
        private bool _cancel;

        public bool CancelRequested => _cancel;

        public static HangerPlacementProgress Begin(bool show, int runs)
        {
            var progress = new HangerPlacementProgress();
            if (show)
            {
                try { progress.Open(runs); }
                catch { progress._form = null; }
            }
            return progress;
        }

        private void Open(int runs)
        {
            _form = new Form
            {
                Text = "FentaRel — Placing hangers",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(320, 90),
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                TopMost = true
            };
            _runs = runs;
            var label = _label = new Label
            {
                Text = "Placing hangers on " + runs + " run(s)…",
                AutoSize = false,
                Location = new Point(12, 12),
                Size = new Size(296, 30)
            };
            var cancel = new Button { Text = "Cancel", Location = new Point(232, 52), Size = new Size(76, 26) };
            cancel.Click += (s, e) => { _cancel = true; cancel.Enabled = false; label.Text = "Stopping at the next station…"; };
            _form.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) _cancel = true; };
            _form.Controls.Add(label);
            _form.Controls.Add(cancel);
            _form.Show();
            Application.DoEvents();
        }

        /// <summary>Shows how far the pass is: runs done and hangers placed so far.</summary>
        public void Report(int runsDone, int placed)
        {
            if (_form == null || _cancel) return;
            try
            {
                _label.Text = "Placing hangers: run " + runsDone + " of " + _runs + ", " + placed + " placed…";
                Application.DoEvents();
            }
            catch { }
        }

        /// <summary>Lets the window take a Cancel click, then tells whether one came.</summary>
        public bool CancelRequestedAtStation()
        {
            if (_form != null)
            {
                try { Application.DoEvents(); } catch { }
            }
            return _cancel;
        }

        public void Dispose()
        {
            var form = _form;
            _form = null;
            if (form == null) return;
            try { form.Close(); form.Dispose(); } catch { }
        }
    }
}
