using System.Drawing.Text;
using System.Windows.Forms;

namespace FentaRel.UI
{
    /// <summary>
    /// A CheckedListBox that checks on the first click, draws flicker-free and antialiases its
    /// item text.
    /// </summary>
    public class SmoothCheckedListBox : CheckedListBox
    {
        public SmoothCheckedListBox()
        {
            CheckOnClick = true;
            BorderStyle = BorderStyle.None;
            DoubleBuffered = true;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            base.OnDrawItem(e);
        }
    }
}
