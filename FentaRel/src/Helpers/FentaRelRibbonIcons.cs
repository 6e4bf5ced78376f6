/*
 * Renders named ribbon glyphs into frozen square bitmaps. TryRender filters the name through
 * Supports, opens a DrawingVisual and passes its DrawingContext to Draw, wrapped in a Canvas sized
 * to the requested pixel count. Draw runs one fixed recipe of Canvas calls per name. All
 * coordinates, radii and widths in those recipes are fractions of the side length, which Canvas
 * scales, so the same recipe fits any size. Shapes paint in call order, so a later shape covers an
 * earlier one. Canvas also owns the brushes and the pens, and it drops fine detail lines on icons
 * smaller than 24 pixels.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FentaRel.Helpers
{
    /// <summary>
    /// Draws the FentaRel ribbon glyphs as square bitmaps of the requested size.
    /// </summary>
    public static class FentaRelRibbonIcons
    {
        /// <summary>
        /// Names that Supports rejects, null included, return null so the caller can use another
        /// image. Sizes below 8 are raised to 8; for example, a request for 4 gives an 8 by 8
        /// bitmap.
        /// </summary>
        public static BitmapSource TryRender(string name, int size)
        {
            if (!Supports(name))
            {
                return null;
            }
            if (size < 8) size = 8;

            var visual = new DrawingVisual();
            // The context must be closed, which the using block does, before the visual's content
            // is committed and can be rendered into the bitmap.
            using (DrawingContext dc = visual.RenderOpen())
                Draw(new Canvas(dc, size), name);

            // At 96 DPI one device-independent unit equals one pixel, so coordinates scaled by
            // size fill exactly the size by size bitmap.
            var bitmap = new RenderTargetBitmap(
                size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap immutable, which lets it be shared and used from other
            // threads.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// This list must match the cases in Draw. A name accepted here but missing there would
        /// produce a transparent blank bitmap instead of null.
        /// </summary>
        private static bool Supports(string name)
        {
            switch (name)
            {
                case "FentaRelHub":
                case "FloatingHud":
                case "AutoHangers":
                case "EmbedLayout":
                case "ClashDetect":
                case "TagFabParts":
                case "ProjectAnalysis":
                case "ImportSubmittals":
                case "PcagAwareness":
                case "InsertDetails":
                case "DetailBrowser":
                case "PcagMovement":
                case "SpoolManager":
                case "ModelSleeves":
                case "CadIngest":
                case "MepEngine":
                case "McpStatus":
                case "AutoSpool":
                case "GenerateSpoolSheets":
                case "FabClashDetect":
                case "AutoCoordinate":
                case "DimensionFromWalls":
                case "Renumber":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each case is a fixed call sequence with positions as fractions of the side. Calls later
        /// in a case paint over earlier ones.
        /// </summary>
        private static void Draw(Canvas g, string name)
        {
            switch (name)
            {
                case "FentaRelHub":
                    // The panel is drawn first, with a rule at height 0.30. The unoutlined boxes
                    // then sit on its fill: one tall block on the left and two bars stacked at
                    // 0.40 and 0.65 on the right.
                    g.Panel(0.08, 0.10, 0.84, 0.80);
                    g.Line(0.08, 0.30, 0.92, 0.30, null, 0.062);
                    g.Box(0.16, 0.40, 0.23, 0.40, g.Accent);
                    g.Box(0.48, 0.40, 0.34, 0.15, g.Body);
                    g.Box(0.48, 0.65, 0.34, 0.15, g.Body);
                    break;
                case "ProjectAnalysis":
                    // The grid lines are drawn before the magnifier, and the magnifier's white
                    // lens then covers the panel's lower right corner.
                    g.Panel(0.09, 0.11, 0.67, 0.75);
                    g.Line(0.30, 0.12, 0.30, 0.81, null, 0.062);
                    g.Line(0.10, 0.38, 0.72, 0.38, null, 0.062);
                    g.Line(0.10, 0.63, 0.44, 0.63, null, 0.062);
                    g.Magnifier(0.65, 0.62, 0.20);
                    break;
                case "ImportSubmittals":
                    // The page sits on the right. Its two detail lines vanish below 24 pixels, and
                    // the arrow, drawn last, starts left of the page at 0.08 and ends on it at
                    // 0.59.
                    g.Document(0.30, 0.09, 0.55, 0.82);
                    g.DetailLine(0.44, 0.61, 0.70, 0.61);
                    g.DetailLine(0.44, 0.74, 0.70, 0.74);
                    g.Arrow(0.08, 0.43, 0.59, 0.43, g.Teal);
                    break;
                case "FloatingHud":
                    // A panel holds a header rule, two coloured squares and two text-like lines.
                    // The four-point white pointer shape is drawn last so it overlaps the panel's
                    // right edge.
                    g.Panel(0.09, 0.09, 0.58, 0.76);
                    g.Line(0.10, 0.27, 0.66, 0.27, null, 0.062);
                    g.Box(0.19, 0.38, 0.10, 0.10, g.Accent);
                    g.Box(0.19, 0.62, 0.10, 0.10, g.Teal);
                    g.Line(0.37, 0.43, 0.53, 0.43, null, 0.062);
                    g.Line(0.37, 0.67, 0.48, 0.67, null, 0.062);
                    g.Polygon(
                        g.White,
                        g.Ink,
                        0.62, 0.51,
                        0.92, 0.73,
                        0.78, 0.76,
                        0.72, 0.92);
                    break;
                case "PcagAwareness":
                    // The cross lines through the circle's centre appear only at 24 pixels and up.
                    // An accent stroke runs from the centre, and the amber dot lands inside the
                    // circle at a distance of about 0.32, within the 0.35 radius.
                    g.Ellipse(0.46, 0.48, 0.35, 0.35, g.Body);
                    g.DetailLine(0.12, 0.48, 0.80, 0.48);
                    g.DetailLine(0.46, 0.14, 0.46, 0.82);
                    g.Line(0.46, 0.48, 0.68, 0.22, g.Accent, 0.062);
                    g.Dot(0.46, 0.48, 0.05, g.Accent);
                    g.Dot(0.72, 0.66, 0.075, g.Amber);
                    break;
                case "PcagMovement":
                    // The two pipes overlap at the corner near (0.49, 0.25), and the second one
                    // paints over the first's end. The arrow leaves from the lower pipe end, and
                    // the diamond is drawn last at the top right.
                    g.Pipe(0.15, 0.25, 0.51, 0.25);
                    g.Pipe(0.49, 0.26, 0.49, 0.75);
                    g.Arrow(0.49, 0.75, 0.89, 0.75, g.Teal);
                    g.Polygon(g.Body, g.Ink,
                        0.68, 0.09, 0.88, 0.20, 0.68, 0.32, 0.48, 0.20);
                    break;
                case "CadIngest":
                    // The stepped polyline stays inside the page, which spans 0.09 to 0.67 across.
                    // The arrow starts inside the page at 0.46 and runs past its right edge to
                    // 0.90.
                    g.Document(0.09, 0.09, 0.58, 0.82);
                    g.Polyline(
                        g.Ink,
                        0.20, 0.66,
                        0.20, 0.44,
                        0.32, 0.44,
                        0.32, 0.26,
                        0.48, 0.26);
                    g.Arrow(0.46, 0.68, 0.90, 0.68, g.Teal);
                    break;
                case "MepEngine":
                    // Three pipes form a riser with a top run, and the fourth branches off the
                    // riser at 0.52. The dots are drawn after all pipes so they sit on the three
                    // open ends.
                    g.Pipe(0.13, 0.72, 0.46, 0.72);
                    g.Pipe(0.46, 0.72, 0.46, 0.29);
                    g.Pipe(0.46, 0.29, 0.85, 0.29);
                    g.Pipe(0.46, 0.52, 0.79, 0.52);
                    g.Dot(0.13, 0.72, 0.065, g.Teal);
                    g.Dot(0.85, 0.29, 0.065, g.Teal);
                    g.Dot(0.79, 0.52, 0.065, g.Accent);
                    break;
                case "InsertDetails":
                    // The badge overlaps the page's lower right. The two white strokes are each
                    // 0.20 long and centred on the badge centre (0.76, 0.73), forming a plus
                    // inside its 0.19 radius.
                    g.Document(0.13, 0.09, 0.60, 0.82);
                    g.Polyline(g.Ink, 0.26, 0.59, 0.26, 0.34, 0.50, 0.34, 0.50, 0.50);
                    g.Badge(0.76, 0.73, g.Teal);
                    g.Line(0.66, 0.73, 0.86, 0.73, g.White, 0.062);
                    g.Line(0.76, 0.63, 0.76, 0.83, g.White, 0.062);
                    break;
                case "DetailBrowser":
                    // The back panel is drawn first, and the front one is shifted left and down
                    // over it. The polyline and magnifier then sit on the front panel.
                    g.Panel(0.23, 0.09, 0.57, 0.65);
                    g.Panel(0.08, 0.23, 0.57, 0.64);
                    g.Polyline(g.Ink, 0.20, 0.65, 0.20, 0.43, 0.38, 0.43);
                    g.Magnifier(0.67, 0.64, 0.19);
                    break;
                case "McpStatus":
                    // The three connector lines are drawn before the panels, so the panels cover
                    // their ends. The two white strokes on the teal dot form a check mark.
                    g.Line(0.25, 0.28, 0.73, 0.28, null, 0.062);
                    g.Line(0.25, 0.28, 0.25, 0.76, null, 0.062);
                    g.Line(0.25, 0.76, 0.73, 0.76, null, 0.062);
                    g.Panel(0.11, 0.11, 0.29, 0.31);
                    g.Panel(0.59, 0.11, 0.29, 0.31);
                    g.Panel(0.11, 0.61, 0.29, 0.29);
                    g.Dot(0.74, 0.75, 0.135, g.Teal);
                    g.Line(0.68, 0.76, 0.72, 0.80, g.White, 0.062);
                    g.Line(0.72, 0.80, 0.82, 0.69, g.White, 0.062);
                    break;
                case "AutoSpool":
                    // The pipe is given a width of 0.24, so its outline stroke is 0.34. The end
                    // ellipse and the two vertical ink lines are drawn on top of it, and the arrow
                    // runs above.
                    g.Pipe(0.21, 0.58, 0.79, 0.58, 0.24);
                    g.Ellipse(0.16, 0.58, 0.10, 0.17, g.Body);
                    g.Line(0.41, 0.35, 0.41, 0.80, g.Ink, 0.062);
                    g.Line(0.48, 0.35, 0.48, 0.80, g.Ink, 0.062);
                    g.Arrow(0.17, 0.19, 0.77, 0.19, g.Teal);
                    break;
                case "GenerateSpoolSheets":
                    // Below 24 pixels only the accent line under the cube remains, because both
                    // crossing lines are detail lines.
                    g.Document(0.13, 0.07, 0.71, 0.85);
                    g.Cube(0.32, 0.39, 0.24);
                    g.Line(0.25, 0.70, 0.70, 0.70, g.Accent, 0.062);
                    g.DetailLine(0.25, 0.79, 0.70, 0.79);
                    g.DetailLine(0.51, 0.68, 0.51, 0.85);
                    break;
                case "SpoolManager":
                    // Three columns of width 0.24 start at 0.07, 0.38 and 0.69, leaving gaps of
                    // 0.07. Their boxes step down by 0.19 per column: 0.26, 0.45, then 0.64.
                    g.Panel(0.07, 0.13, 0.24, 0.75);
                    g.Panel(0.38, 0.13, 0.24, 0.75);
                    g.Panel(0.69, 0.13, 0.24, 0.75);
                    g.Box(0.13, 0.26, 0.12, 0.15, g.Accent);
                    g.Box(0.44, 0.45, 0.12, 0.15, g.Amber);
                    g.Box(0.75, 0.64, 0.12, 0.15, g.Teal);
                    break;
                case "AutoHangers":
                    // A top rod and two hangers frame the circle. The base line uses width 0.11,
                    // so at size 32 it is about 3.5 pixels thick.
                    g.Line(0.09, 0.12, 0.91, 0.12, null, 0.062);
                    g.Line(0.24, 0.15, 0.24, 0.78, null, 0.062);
                    g.Line(0.77, 0.15, 0.77, 0.78, null, 0.062);
                    g.Ellipse(0.49, 0.54, 0.18, 0.18, g.Body);
                    g.Line(0.16, 0.80, 0.84, 0.80, g.Teal, 0.11);
                    break;
                case "EmbedLayout":
                    // The slab is drawn first, so the two vertical lines start on its face. The
                    // teal dots at height 0.39 are drawn last to cap the lines' upper ends.
                    g.Polygon(g.Body, g.Ink,
                        0.08, 0.31, 0.53, 0.09, 0.92, 0.35, 0.48, 0.58);
                    g.Line(0.26, 0.42, 0.26, 0.85, null, 0.062);
                    g.Line(0.68, 0.43, 0.68, 0.76, null, 0.062);
                    g.Dot(0.26, 0.39, 0.07, g.Teal);
                    g.Dot(0.68, 0.39, 0.07, g.Teal);
                    break;
                case "ModelSleeves":
                    // The pipe is drawn after the panel so it passes across it. The white ellipse,
                    // slightly smaller and shifted by 0.01, sits inside the teal one, leaving a
                    // ring.
                    g.Panel(0.32, 0.08, 0.40, 0.82);
                    g.Pipe(0.19, 0.53, 0.80, 0.53, 0.25);
                    g.Ellipse(0.68, 0.53, 0.17, 0.23, g.Teal);
                    g.Ellipse(0.69, 0.53, 0.10, 0.14, g.White);
                    break;
                case "ClashDetect":
                // Both names share the crossing pipes and the diamond. FabClashDetect adds two ink
                // lines after the pipes, so the lines cross over them, and before the diamond,
                // which lies clear of them.
                case "FabClashDetect":
                    g.Pipe(0.16, 0.42, 0.84, 0.42, 0.19);
                    g.Pipe(0.52, 0.16, 0.52, 0.84, 0.19);
                    if (name == "FabClashDetect")
                    {
                        g.Line(0.25, 0.27, 0.25, 0.57, null, 0.062);
                        g.Line(0.37, 0.72, 0.67, 0.72, null, 0.062);
                    }
                    g.Polygon(g.Amber, g.Ink,
                        0.52, 0.22, 0.73, 0.42, 0.52, 0.64, 0.30, 0.42);
                    // The white stroke and small dot are drawn inside the diamond's upper and
                    // lower halves.
                    g.Line(0.52, 0.33, 0.52, 0.43, g.White, 0.062);
                    g.Dot(0.52, 0.52, 0.025, g.White);
                    break;
                case "AutoCoordinate":
                    // Three pipe segments make a stepped run, and the panel drawn after them
                    // covers part of the run. The arrow starts at 0.73, on the last segment that
                    // ends at 0.80, and continues past it.
                    g.Pipe(0.15, 0.70, 0.32, 0.70);
                    g.Pipe(0.32, 0.70, 0.32, 0.30);
                    g.Pipe(0.32, 0.30, 0.80, 0.30);
                    g.Panel(0.43, 0.48, 0.26, 0.33);
                    g.Arrow(0.73, 0.30, 0.91, 0.30, g.Teal);
                    break;
                case "TagFabParts":
                    // The small white ellipse sits near the diamond's upper left. The accent line
                    // and the detail line run parallel along the diagonal.
                    g.Polygon(g.Body, g.Ink,
                        0.08, 0.33, 0.49, 0.09, 0.91, 0.51, 0.51, 0.91);
                    g.Ellipse(0.34, 0.34, 0.055, 0.055, g.White);
                    g.Line(0.45, 0.46, 0.66, 0.67, g.Accent, 0.062);
                    g.DetailLine(0.37, 0.56, 0.55, 0.74);
                    break;
                case "DimensionFromWalls":
                    // The two vertical lines mark the span under the panel. The teal line between
                    // them gets polyline chevrons at both ends, with their tips at 0.15 and 0.85.
                    g.Panel(0.12, 0.10, 0.76, 0.31);
                    g.Line(0.13, 0.51, 0.13, 0.88, null, 0.062);
                    g.Line(0.87, 0.51, 0.87, 0.88, null, 0.062);
                    g.Line(0.15, 0.72, 0.85, 0.72, g.Teal, 0.062);
                    g.Polyline(g.Teal, 0.25, 0.62, 0.15, 0.72, 0.25, 0.82);
                    g.Polyline(g.Teal, 0.75, 0.62, 0.85, 0.72, 0.75, 0.82);
                    break;
                case "Renumber":
                    // The second panel is drawn over the first. Each panel then receives its own
                    // stroke, accent on the upper one and teal on the lower one.
                    g.Panel(0.10, 0.10, 0.47, 0.52);
                    g.Panel(0.42, 0.39, 0.47, 0.52);
                    g.Polyline(g.Accent, 0.27, 0.28, 0.34, 0.22, 0.34, 0.48);
                    g.Polyline(
                        g.Teal,
                        0.57, 0.58,
                        0.64, 0.52,
                        0.74, 0.54,
                        0.76, 0.62,
                        0.57, 0.79,
                        0.77, 0.79);
                    break;
            }
        }

        /// <summary>
        /// Serves one render: it maps unit coordinates to pixels through P, builds every stroke
        /// through Pen, and holds the brushes and the detail flag. All of these depend on the size
        /// fixed in the constructor.
        /// </summary>
        private sealed class Canvas
        {
            /// <summary>
            /// The type Color is fully qualified here because this helper's own name hides it. Each
            /// brush is frozen once created and never changed afterwards.
            /// </summary>
            private static Brush Color(byte r, byte g, byte b)
            {
                var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                brush.Freeze();
                return brush;
            }

            private readonly DrawingContext dc;
            private readonly double size;
            /// <summary>
            /// Set from 24 pixels upward. DetailLine checks it and draws nothing on smaller icons.
            /// </summary>
            private readonly bool detail;
            /// <summary>
            /// The brushes are built per Canvas, which means once per rendered icon.
            /// </summary>
            public readonly Brush Ink = Color(47, 111, 181);
            public readonly Brush Body = Color(218, 232, 247);
            public readonly Brush Accent = Color(14, 165, 233);
            public readonly Brush Teal = Color(13, 148, 136);
            public readonly Brush Amber = Color(217, 119, 6);
            public readonly Brush White = Brushes.White;

            public Canvas(DrawingContext context, int pixels)
            {
                dc = context;
                size = pixels;
                detail = pixels >= 24;
            }

            /// <summary>
            /// Scales unit coordinates to pixels: at size 32, (0.25, 0.5) becomes (8, 16).
            /// </summary>
            private Point P(double x, double y)
            {
                return new Point(x * size, y * size);
            }

            /// <summary>
            /// The width is a fraction of the side but never less than 1 pixel. The default 0.062
            /// gives 0.992 at size 16, which is raised to 1, and 1.984 at size 32. Rounded caps and
            /// joins keep line ends and corners soft.
            /// </summary>
            private Pen Pen(Brush brush, double width = 0.062)
            {
                var pen = new Pen(brush, Math.Max(1, size * width))
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round,
                };
                pen.Freeze();
                return pen;
            }

            /// <summary>
            /// A null brush means Ink, which is why many Draw calls pass null for the default
            /// colour.
            /// </summary>
            public void Line(double x1, double y1, double x2, double y2, Brush brush = null, double width = 0.062)
            {
                dc.DrawLine(Pen(brush ?? Ink, width), P(x1, y1), P(x2, y2));
            }

            /// <summary>
            /// This stroke is thinner than Line's default, at 0.045, and it is skipped entirely
            /// when detail is false.
            /// </summary>
            public void DetailLine(double x1, double y1, double x2, double y2)
            {
                if (detail) Line(x1, y1, x2, y2, Ink, 0.045);
            }

            /// <summary>
            /// A filled rectangle with no outline and a corner radius of 0.025 of the side. Its x,
            /// y give the top left corner.
            /// </summary>
            public void Box(double x, double y, double w, double h, Brush fill)
            {
                dc.DrawRoundedRectangle(fill, null,
                    new Rect(x * size, y * size, w * size, h * size),
                    0.025 * size, 0.025 * size);
            }

            /// <summary>
            /// Always filled with Body and outlined in Ink at the default width, with a corner
            /// radius of 0.045.
            /// </summary>
            public void Panel(double x, double y, double w, double h)
            {
                dc.DrawRoundedRectangle(Body, Pen(Ink),
                    new Rect(x * size, y * size, w * size, h * size),
                    0.045 * size, 0.045 * size);
            }

            /// <summary>
            /// The radii are fractions of the side and the outline is always Ink. Only the fill
            /// varies.
            /// </summary>
            public void Ellipse(double x, double y, double rx, double ry, Brush fill)
            {
                dc.DrawEllipse(fill, Pen(Ink), P(x, y),
                    rx * size, ry * size);
            }

            /// <summary>
            /// A plain filled circle with no outline, so it can sit on other shapes as a marker.
            /// </summary>
            public void Dot(double x, double y, double r, Brush fill)
            {
                dc.DrawEllipse(fill, null, P(x, y), r * size, r * size);
            }

            /// <summary>
            /// The radius is fixed at 0.19 whatever the caller passes. The white rim, 0.040 wide,
            /// separates the badge from shapes beneath it.
            /// </summary>
            public void Badge(double x, double y, Brush fill)
            {
                dc.DrawEllipse(fill, Pen(White, 0.040), P(x, y),
                    0.19 * size, 0.19 * size);
            }

            /// <summary>
            /// Closes the figure. It is filled only when fill is not null and outlined only when
            /// outline is not null.
            /// </summary>
            public void Polygon(Brush fill, Brush outline, params double[] points)
            {
                Path(fill, outline, true, points);
            }

            /// <summary>
            /// Leaves the figure open and unfilled, so only the strokes between the points are
            /// drawn.
            /// </summary>
            public void Polyline(Brush outline, params double[] points)
            {
                Path(null, outline, false, points);
            }

            /// <summary>
            /// The points are a flat list of x, y pairs and must hold an even count of at least two
            /// values. The first pair starts the figure, and each later pair adds a stroked
            /// straight segment.
            /// </summary>
            private void Path(Brush fill, Brush outline, bool closed, double[] points)
            {
                var geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    context.BeginFigure(P(points[0], points[1]), fill != null, closed);
                    for (int i = 2; i < points.Length; i += 2)
                        context.LineTo(P(points[i], points[i + 1]), true, false);
                }
                geometry.Freeze();
                // A null outline passes no pen, so the path shows its fill only.
                dc.DrawGeometry(fill, outline == null ? null : Pen(outline), geometry);
            }

            /// <summary>
            /// The top right corner is cut by a fold of 0.29 of the width, and the polyline draws
            /// the crease. For example, a width of 0.55 at x 0.30 gives a fold of 0.1595, so the
            /// cut runs from x 0.6905 to y + 0.1595.
            /// </summary>
            public void Document(double x, double y, double w, double h)
            {
                double fold = w * 0.29;
                Polygon(Body, Ink,
                    x, y, x + w - fold, y, x + w, y + fold, x + w, y + h, x, y + h);
                Polyline(Ink,
                    x + w - fold, y, x + w - fold, y + fold, x + w, y + fold);
            }

            /// <summary>
            /// The arrowhead arms reach back 0.13 along the shaft and 0.13 to either side of it.
            /// For example, a horizontal arrow ending at (0.59, 0.43) has angle 0, with a = 1 and b
            /// = 0, so its arms go to (0.46, 0.30) and (0.46, 0.56).
            /// </summary>
            public void Arrow(double x1, double y1, double x2, double y2, Brush brush)
            {
                Line(x1, y1, x2, y2, brush, 0.080);
                double angle = Math.Atan2(y2 - y1, x2 - x1);
                double h = 0.13;
                double a = Math.Cos(angle), b = Math.Sin(angle);
                Polyline(brush,
                    x2 - h * a + h * b, y2 - h * b - h * a,
                    x2, y2,
                    x2 - h * a - h * b, y2 - h * b + h * a);
            }

            /// <summary>
            /// A wide Ink line is drawn under a narrower Body line, leaving an outline of 0.05 of
            /// the side on each edge. With the default width 0.15 the strokes are 0.25 and 0.15, so
            /// at size 32 each edge is about 1.6 pixels.
            /// </summary>
            public void Pipe(double x1, double y1, double x2, double y2, double width = 0.15)
            {
                Line(x1, y1, x2, y2, Ink, width + 0.10);
                Line(x1, y1, x2, y2, Body, width);
            }

            /// <summary>
            /// The handle runs from 0.65 r to 1.35 r diagonally from the centre and is clamped at
            /// 0.93 so it stays inside the icon. For example, x 0.65, y 0.62 and r 0.20 give an end
            /// point of (0.92, 0.89). The lens is drawn after the handle and covers its inner end.
            /// </summary>
            public void Magnifier(double x, double y, double r)
            {
                Line(x + r * 0.65, y + r * 0.65,
                    Math.Min(0.93, x + r * 1.35), Math.Min(0.93, y + r * 1.35),
                    Teal, 0.10);
                dc.DrawEllipse(White, Pen(Teal, 0.080), P(x, y), r * size, r * size);
            }

            /// <summary>
            /// The hexagon has its top vertex w/2 above y and its bottom at y + w. The accent
            /// polyline and line meet at (x + w/2, y + 0.30 w) and split it into faces. For
            /// example, x 0.32, y 0.39 and w 0.24 put the top at (0.44, 0.27) and the inner point
            /// at (0.44, 0.462).
            /// </summary>
            public void Cube(double x, double y, double w)
            {
                Polygon(Body, Ink,
                    x, y, x + w / 2, y - w / 2, x + w, y, x + w, y + w * 0.65,
                    x + w / 2, y + w, x, y + w * 0.65);
                Polyline(Accent, x, y, x + w / 2, y + w * 0.30, x + w, y);
                Line(x + w / 2, y + w * 0.30, x + w / 2, y + w, Accent);
            }
        }
    }
}
