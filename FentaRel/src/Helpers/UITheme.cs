using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace FentaRel.Helpers
{
    /// <summary>
    /// Shared colours, fonts and control factories of the FentaRel WinForms dialogs.
    /// </summary>
    public static class UITheme
    {
        /// <summary>
        /// TextMuted and Muted hold the same value, as do TextPrimary and HeaderDark. Changing one
        /// of a pair does not change the other.
        /// </summary>
        public static readonly Color Background = Color.FromArgb(255, 255, 255);
        public static readonly Color Surface = Color.FromArgb(248, 249, 251);
        public static readonly Color SurfaceAlt = Color.FromArgb(240, 242, 246);
        public static readonly Color Input = Color.FromArgb(255, 255, 255);
        public static readonly Color GridAlt = Color.FromArgb(245, 247, 250);
        public static readonly Color Border = Color.FromArgb(214, 219, 226);
        public static readonly Color TextPrimary = Color.FromArgb(32, 51, 69);
        public static readonly Color TextMuted = Color.FromArgb(108, 117, 130);
        public static readonly Color TextDim = Color.FromArgb(150, 158, 168);
        public static readonly Color Muted = Color.FromArgb(108, 117, 130);
        public static readonly Color Accent = Color.FromArgb(30, 144, 255);
        public static readonly Color AccentDark = Color.FromArgb(20, 104, 196);
        public static readonly Color Success = Color.FromArgb(46, 184, 92);
        public static readonly Color Warning = Color.FromArgb(255, 193, 7);
        public static readonly Color Danger = Color.FromArgb(210, 30, 60);
        public static readonly Color HeaderDark = Color.FromArgb(32, 51, 69);
        public static readonly Color HeaderFg = Color.FromArgb(255, 255, 255);
        public static readonly Color RowOk = Color.FromArgb(226, 246, 233);
        public static readonly Color RowWarning = Color.FromArgb(255, 244, 214);
        public static readonly Color RowError = Color.FromArgb(252, 226, 230);

        /// <summary>
        /// These fonts are static and shared by every dialog that uses them. They must stay
        /// undisposed, or the next form that uses them fails.
        /// </summary>
        public static readonly Font FontBody = new Font("Segoe UI", 9f);
        public static readonly Font FontBold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font FontSmall = new Font("Segoe UI", 8f);
        public static readonly Font FontCaption = new Font("Segoe UI", 8.25f);
        public static readonly Font FontLarge = new Font("Segoe UI", 12f, FontStyle.Bold);
        public static readonly Font FontMono = new Font("Consolas", 9f);

        /// <summary>
        /// Gives a form the theme's background, text colour and body font.
        /// </summary>
        public static void Apply(Form form)
        {
            // Child controls that have no Font of their own inherit the form's font, so this also
            // sets the default font of the whole dialog.
            form.BackColor = Background;
            form.ForeColor = TextPrimary;
            form.Font = FontBody;
        }

        /// <summary>
        /// Docks a header band with a title, a subtitle and an accent stripe to the top of the
        /// form.
        /// </summary>
        public static void AddHeader(Form form, string title, string subtitle, Color accent)
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = HeaderDark };
            // The accent stripe is 4 pixels wide, docked left. The title and subtitle start at x
            // 16 and 17, clear of the stripe.
            header.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 4, BackColor = accent });
            header.Controls.Add(new Label
            {
                Text = title, Location = new Point(16, 8), AutoSize = true,
                Font = FontLarge, ForeColor = HeaderFg, BackColor = HeaderDark
            });
            // In the 56-pixel header the title sits at y 8 and the subtitle at y 32, below the 12
            // pt title line.
            header.Controls.Add(new Label
            {
                Text = subtitle, Location = new Point(17, 32), AutoSize = true,
                Font = FontCaption, ForeColor = Color.FromArgb(190, 200, 212), BackColor = HeaderDark
            });
            form.Controls.Add(header);
        }

        public static Button PrimaryBtn(string text, int x, int y, int w, int h)
        {
            return FlatButton(text, x, y, w, h, Accent, Color.White);
        }

        public static Button SecondaryBtn(string text, int x, int y, int w, int h)
        {
            var button = FlatButton(text, x, y, w, h, SurfaceAlt, TextPrimary);
            // FlatButton sets every border to 0. Secondary buttons switch it back to 1 because
            // their fill is close to the background colour.
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Border;
            return button;
        }

        public static Button SuccessBtn(string text, int x, int y, int w, int h)
        {
            return FlatButton(text, x, y, w, h, Success, Color.White);
        }

        public static Button DangerBtn(string text, int x, int y, int w, int h)
        {
            return FlatButton(text, x, y, w, h, Danger, Color.White);
        }

        public static GroupBox StyledGroupBox(string text, int x, int y, int w, int h)
        {
            return new GroupBox
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, h),
                Font = FontBold, ForeColor = TextPrimary, BackColor = Surface
            };
        }

        /// <summary>
        /// A one-pixel horizontal divider.
        /// </summary>
        public static Control HRule(int x, int y, int w)
        {
            // The divider is a 1-pixel-high panel filled with the border colour; its width is w.
            return new Panel { Location = new Point(x, y), Size = new Size(w, 1), BackColor = Border };
        }

        public static void StyleGrid(DataGridView grid)
        {
            grid.BackgroundColor = Background;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Border;
            // This must be false, or the header BackColor, ForeColor and Font set below are
            // ignored and the system visual style is drawn instead.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = HeaderDark;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = HeaderFg;
            grid.ColumnHeadersDefaultCellStyle.Font = FontBold;
            grid.DefaultCellStyle.BackColor = Background;
            grid.DefaultCellStyle.ForeColor = TextPrimary;
            grid.DefaultCellStyle.Font = FontBody;
            grid.DefaultCellStyle.SelectionBackColor = Accent;
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = GridAlt;
        }

        /// <summary>
        /// Antialiased shapes and text for owner-drawn surfaces.
        /// </summary>
        public static void SmoothGraphics(Graphics g)
        {
            // These settings apply only to the given Graphics object. Every paint handler that
            // gets a fresh Graphics has to call this again.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        }

        private static Button FlatButton(string text, int x, int y, int w, int h, Color back, Color fore)
        {
            var button = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore,
                Font = FontBold, Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }
    }
}
