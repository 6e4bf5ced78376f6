using System.Drawing.Text;
using System.Windows.Forms;

namespace FentaRel.UI
{
    /// <summary>
    /// A Label that draws its text antialiased.
    /// </summary>
    public class SmoothLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            base.OnPaint(e);
        }
    }
}
