/*
 * Sizes an air duct from a flow, a friction target and a velocity cap in a fixed-size dialog, then
 * shows the size, velocity, friction and equivalent round diameter. The constructor lays the
 * controls out top to bottom, wires the button to Compute and runs Compute once. Compute reads the
 * text boxes through ParseD and branches on the selected radio button. In round mode it solves for
 * a diameter with DuctCalc; in rectangular mode it checks the entered width and height against the
 * limits.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using FentaRel.Services;

namespace FentaRel.UI;

public class DuctulatorForm : Form
{
    private readonly TextBox _txtCfm = new();
    private readonly TextBox _txtFric = new();
    private readonly TextBox _txtVel = new();
    private readonly TextBox _txtWidth = new();
    private readonly TextBox _txtHeight = new();
    private readonly RadioButton _rbRound = new() { Text = "Round" };
    private readonly RadioButton _rbRect = new() { Text = "Rect (enter W × H)" };

    private readonly Label _lblSize = new();
    private readonly Label _lblVel = new();
    private readonly Label _lblFric = new();
    private readonly Label _lblEq = new();

    public DuctulatorForm()
    {
        Text = "Ductulator";
        ClientSize = new System.Drawing.Size(440, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont;

        // y is the running vertical offset: each row adds 28 or 36 pixels, and text boxes sit 3
        // pixels higher so they line up with their labels.
        int y = 12;
        Controls.Add(new Label { Text = "Flow (CFM):", Location = new System.Drawing.Point(16, y), AutoSize = true });
        _txtCfm.Location = new System.Drawing.Point(180, y - 3); _txtCfm.Width = 80; _txtCfm.Text = "1000";
        Controls.Add(_txtCfm); y += 28;

        Controls.Add(new Label { Text = "Target friction (in.wg/100ft):", Location = new System.Drawing.Point(16, y), AutoSize = true });
        _txtFric.Location = new System.Drawing.Point(220, y - 3); _txtFric.Width = 60; _txtFric.Text = "0.08";
        Controls.Add(_txtFric); y += 28;

        Controls.Add(new Label { Text = "Max velocity (fpm):", Location = new System.Drawing.Point(16, y), AutoSize = true });
        _txtVel.Location = new System.Drawing.Point(180, y - 3); _txtVel.Width = 80; _txtVel.Text = "1500";
        Controls.Add(_txtVel); y += 36;

        _rbRound.Location = new System.Drawing.Point(16, y); _rbRound.AutoSize = true;
        _rbRect.Location = new System.Drawing.Point(120, y); _rbRect.AutoSize = true;
        // Both radio buttons share the form as their container, so checking one clears the other;
        // Round starts selected.
        _rbRound.Checked = true;
        Controls.Add(_rbRound); Controls.Add(_rbRect); y += 28;

        Controls.Add(new Label { Text = "Width (in):", Location = new System.Drawing.Point(32, y), AutoSize = true });
        _txtWidth.Location = new System.Drawing.Point(120, y - 3); _txtWidth.Width = 60; _txtWidth.Text = "24";
        Controls.Add(_txtWidth);
        Controls.Add(new Label { Text = "Height (in):", Location = new System.Drawing.Point(210, y), AutoSize = true });
        _txtHeight.Location = new System.Drawing.Point(290, y - 3); _txtHeight.Width = 60; _txtHeight.Text = "12";
        Controls.Add(_txtHeight); y += 36;

        var btn = new Button { Text = "Size it", Location = new System.Drawing.Point(16, y), Width = 100 };
        btn.Click += (s, e) => Compute();
        Controls.Add(btn);
        y += 40;

        Controls.Add(new Label { Text = "Size:", Location = new System.Drawing.Point(16, y), AutoSize = true });
        _lblSize.Location = new System.Drawing.Point(180, y); _lblSize.AutoSize = true;
        _lblSize.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        Controls.Add(_lblSize); y += 24;

        Controls.Add(new Label { Text = "Velocity:", Location = new System.Drawing.Point(16, y), AutoSize = true });
        _lblVel.Location = new System.Drawing.Point(180, y); _lblVel.AutoSize = true;
        Controls.Add(_lblVel); y += 24;

        Controls.Add(new Label { Text = "Friction:", Location = new System.Drawing.Point(16, y), AutoSize = true });
        _lblFric.Location = new System.Drawing.Point(180, y); _lblFric.AutoSize = true;
        Controls.Add(_lblFric); y += 24;

        Controls.Add(new Label { Text = "Equiv. round Ø:", Location = new System.Drawing.Point(16, y), AutoSize = true });
        _lblEq.Location = new System.Drawing.Point(180, y); _lblEq.AutoSize = true;
        Controls.Add(_lblEq);

        // Running Compute here fills the result labels from the default inputs before the first
        // click.
        Compute();
    }

    private void Compute()
    {
        // Unparsable text falls back to 0 for flow, 0.08 for friction and 1500 for velocity, so
        // Compute never throws on bad input.
        double cfm = ParseD(_txtCfm.Text, 0);
        double fric = ParseD(_txtFric.Text, 0.08);
        double vlim = ParseD(_txtVel.Text, 1500);

        if (_rbRound.Checked)
        {
            double byFric = DuctCalc.RoundDiameterForFriction(cfm, fric);
            double byVel = DuctCalc.RoundDiameterForVelocity(cfm, vlim);
            // The larger of the two diameters covers whichever requirement needs the bigger duct.
            // Velocity and friction are then recomputed at that diameter for display.
            double d = System.Math.Max(byFric, byVel);
            double v = DuctCalc.VelocityRoundFpm(cfm, d);
            double fr = DuctCalc.FrictionRoundInWgPer100(cfm, d);
            // Nominal rounds up to the next whole inch, so 13.42 shows as "Ø 13.42" (14"
            // nominal)", while an exact 14.00 stays 14.
            _lblSize.Text = $"Ø {d:F2}\" ({System.Math.Ceiling(d)}\" nominal)";
            _lblVel.Text = $"{v:F0} fpm";
            _lblFric.Text = $"{fr:F3} in.wg/100ft";
            _lblEq.Text = "(round — same Ø)";
        }
        else
        {
            // Rectangular mode sizes nothing; it evaluates the size the user typed, falling back
            // to 24 × 12.
            double w = ParseD(_txtWidth.Text, 24);
            double h = ParseD(_txtHeight.Text, 12);
            double v = DuctCalc.VelocityRectFpm(cfm, w, h);
            double d = DuctCalc.EquivalentRoundDiameter(w, h);
            // Friction for the rectangle is taken from the round duct of equivalent diameter.
            double fr = DuctCalc.FrictionRoundInWgPer100(cfm, d);
            string warn = "";
            // The strict comparisons leave a value exactly at a limit unflagged, and both warnings
            // can appear together.
            if (v > vlim) warn += "  ⚠ over velocity";
            if (fr > fric) warn += "  ⚠ over friction";
            // F0 rounds the displayed dimensions, so a width of 24.6 shows as 25.
            _lblSize.Text = $"{w:F0}\" × {h:F0}\" (W × H){warn}";
            _lblVel.Text = $"{v:F0} fpm";
            _lblFric.Text = $"{fr:F3} in.wg/100ft";
            _lblEq.Text = $"Ø {d:F2}\"";
        }
    }

    /// <summary>
    /// The invariant culture makes "0.08" parse with a dot on any locale. A comma decimal such as
    /// "0,08" fails and yields the fallback.
    /// </summary>
    private static double ParseD(string s, double fallback) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
}
