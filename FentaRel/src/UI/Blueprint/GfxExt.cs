/*
 * Graphics extension methods that draw rounded rectangles from GraphicsPath figures with
 * quarter-circle arcs of radius r at the corners, using BuildPath for the fully rounded shape.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FentaRel.UI.Blueprint
{
    internal static class GfxExt
    {
        public static void FillRoundedRect(this Graphics g, Brush b, float x, float y, float w, float h, float r)
        {
            using var path = BuildPath(x, y, w, h, r);
            g.FillPath(b, path);
        }

        public static void DrawRoundedRect(this Graphics g, Pen p, float x, float y, float w, float h, float r)
        {
            using var path = BuildPath(x, y, w, h, r);
            g.DrawPath(p, path);
        }

        /// <summary>
        /// Only the top corners are arcs: after the top-right arc the bottom edge runs from x+w to
        /// x at y+h, and CloseFigure returns to the top-left arc.
        /// </summary>
        public static void FillRoundedRectTop(this Graphics g, Brush b, float x, float y, float w, float h, float r)
        {
            using var path = new GraphicsPath();
            path.AddArc(x, y, r * 2, r * 2, 180, 90);
            path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            path.AddLine(x + w, y + h, x, y + h);
            path.CloseFigure();
            g.FillPath(b, path);
        }

        /// <summary>
        /// Arcs run clockwise from the top-left corner, starting at 180, 270, 0 and 90 degrees, and
        /// the path joins them with straight edges; with x=0, w=100, r=8 the right-hand arcs start
        /// at x=84.
        /// </summary>
        private static GraphicsPath BuildPath(float x, float y, float w, float h, float r)
        {
            var path = new GraphicsPath();
            path.AddArc(x, y, r * 2, r * 2, 180, 90);
            path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
            path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
