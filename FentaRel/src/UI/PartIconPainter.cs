/*
 * Renders small square icons of pipe and duct fitting types entirely with GDI+ drawing calls, and
 * separately guesses a color from a category string. Draw creates the bitmap and paints a shared
 * background and border. It then picks a line width from the size and hands the same Graphics,
 * size, color and width to one shape routine chosen by the function name. Each shape routine lays
 * out its geometry as fractions of the size, strokes it with a round-capped pen from MakePen, and
 * marks open ends with Dot. CategoryColor is independent of Draw, and callers can pass its result
 * in as the part color.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using FentaRel.Helpers;

namespace FentaRel.UI {
    /// <summary>
    /// Draws fitting-type icons for the part panel // pure GDI+, no image files.
    /// </summary>
    internal static class PartIconPainter {
        /// <summary>
        /// Draw an icon for the given function.
        /// </summary>
        public static Bitmap Draw(string function, Color partColor, int size = 48) {
            // The returned bitmap belongs to the caller, who must dispose it; only the Graphics is
            // disposed here, before returning.
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp)) {
                // Runs before any fill or stroke, so the whole icon is drawn with whatever
                // settings UITheme.SmoothGraphics puts on g.
                UITheme.SmoothGraphics(g);

                // Background
                using (var bgBrush = new SolidBrush(Color.FromArgb(28, 34, 52))) {
                    g.FillRectangle(bgBrush, 0, 0, size, size);
                }

                // Border
                using (var borderPen = new Pen(Color.FromArgb(48, 56, 80), 1.5f)) {
                    // The 1.5-pixel pen is centered on the path, so insetting by 1 and shrinking
                    // by 3 keeps the stroke inside the bitmap: at size 48 the rectangle runs from
                    // 1 to 46 and the stroke reaches about 46.75.
                    g.DrawRectangle(borderPen, 1, 1, size - 3, size - 3);
                }

                // Stroke width scales with the icon but never drops below 3 pixels: size 48 gives
                // 48/11 ≈ 4.36, while size 22 gives 2 and is raised to 3.
                float lw = Math.Max(3f, size / 11f);  // line width
                // Matching is exact and case-sensitive; any other name, including null, falls to
                // the default and gets the question-mark icon.
                switch (function) {
                    // These three names share one shape, as do tee and wye below.
                    case "straight": case "coupling": case "union":
                        DrawStraight(g, size, partColor, lw);
                        break;
                    case "elbow":
                        DrawElbow(g, size, partColor, lw);
                        break;
                    case "tee": case "wye":
                        DrawTee(g, size, partColor, lw);
                        break;
                    case "cross":
                        DrawCross(g, size, partColor, lw);
                        break;
                    case "reducer":
                        DrawReducer(g, size, partColor, lw);
                        break;
                    case "offset":
                        DrawOffset(g, size, partColor, lw);
                        break;
                    case "tap":
                        DrawTap(g, size, partColor, lw);
                        break;
                    case "cap":
                        DrawCap(g, size, partColor, lw);
                        break;
                    case "valve":
                        DrawValve(g, size, partColor, lw);
                        break;
                    case "damper":
                        DrawDamper(g, size, partColor, lw);
                        break;
                    case "terminal":
                        DrawTerminal(g, size, partColor, lw);
                        break;
                    case "hanger":
                        DrawHanger(g, size, partColor, lw);
                        break;
                    case "flex":
                        DrawFlex(g, size, partColor, lw);
                        break;
                    default:
                        DrawUnknown(g, size, partColor, lw);
                        break;
                }
            }
            return bmp;
        }

        // Heuristic: map category string → color.
        public static Color CategoryColor(string catLow) {
            // Checks run in order and the first match wins, so "air pipe" comes back blue from the
            // duct test; Contains is a case-sensitive substring test, so input such as "Duct"
            // misses every test and gets the gray fallback, and a null string throws.
            if (catLow.Contains("duct") || catLow.Contains("air") || catLow.Contains("hvac"))
                return Color.FromArgb(64, 148, 230);
            if (catLow.Contains("pipe") || catLow.Contains("plumb") || catLow.Contains("hydro"))
                return Color.FromArgb(210, 120, 60);
            if (catLow.Contains("mech") || catLow.Contains("equip"))
                return Color.FromArgb(80, 190, 110);
            if (catLow.Contains("cable") || catLow.Contains("conduit") || catLow.Contains("elec"))
                return Color.FromArgb(220, 190, 50);
            // Fallback gray for anything no keyword matched, including the empty string.
            return Color.FromArgb(140, 148, 180);
        }

        // ----- Helpers -----

        private static Pen MakePen(Color c, float lw) {
            // Round caps and joins make segment ends and corners blend; the caller owns the pen
            // and disposes it, as every shape routine does with using.
            return new Pen(c, lw) {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
        }

        /// Draw a blob at a point (port visual).
        private static void Dot(Graphics g, Color c, float x, float y, float r) {
            // Converts the center and radius into the bounding box FillEllipse needs, so the
            // circle spans x - r to x + r.
            float d = r * 2;
            using (var b = new SolidBrush(c))
                g.FillEllipse(b, x - r, y - r, d, d);
        }

        // ----- Shape specializations -----

        private static void DrawStraight(Graphics g, int sz, Color c, float lw) {
            // At size 48 the padding is 7.2, so the run goes from 7.2 to 40.8 on the middle row
            // with a port dot of radius lw * 0.7 at each end.
            float cy = sz / 2f;
            float pad = sz * 0.15f;
            using (var p = MakePen(c, lw)) {
                g.DrawLine(p, pad, cy, sz - pad, cy);
                Dot(g, c, pad, cy, lw * 0.7f);
                Dot(g, c, sz - pad, cy, lw * 0.7f);
            }
        }

        private static void DrawElbow(Graphics g, int sz, Color c, float lw) {
            float r = sz * 0.32f;
            float cx = sz / 2f, cy = sz / 2f;
            using (var p = MakePen(c, lw)) {
                // GDI+ measures angles clockwise from the positive x-axis with y pointing down, so
                // starting at 90 and sweeping 90 draws the quarter from the bottom of the circle
                // to its left (radius 15.36 at size 48); the two dots sit on exactly those ends.
                g.DrawArc(p, cx - r, cy - r, r * 2, r * 2, 90, 90);
                Dot(g, c, cx, cy + r, lw * 0.7f);
                Dot(g, c, cx - r, cy, lw * 0.7f);
            }
        }

        private static void DrawTee(Graphics g, int sz, Color c, float lw) {
            float cy = sz / 2f;
            float pad = sz * 0.15f;
            using (var p = MakePen(c, lw)) {
                g.DrawLine(p, pad, cy, sz - pad, cy);
                // The branch drops from the middle of the run to the bottom padding, giving a T
                // with three ports.
                g.DrawLine(p, sz / 2f, cy, sz / 2f, sz - pad);
                Dot(g, c, pad, cy, lw * 0.7f);
                Dot(g, c, sz - pad, cy, lw * 0.7f);
                Dot(g, c, sz / 2f, sz - pad, lw * 0.7f);
            }
        }

        private static void DrawCross(Graphics g, int sz, Color c, float lw) {
            float pad = sz * 0.15f;
            float cx = sz / 2f, cy = sz / 2f;
            using (var p = MakePen(c, lw)) {
                g.DrawLine(p, pad, cy, sz - pad, cy);
                g.DrawLine(p, cx, pad, cx, sz - pad);
                Dot(g, c, pad, cy, lw * 0.7f);
                Dot(g, c, sz - pad, cy, lw * 0.7f);
                Dot(g, c, cx, pad, lw * 0.7f);
                Dot(g, c, cx, sz - pad, lw * 0.7f);
            }
        }

        private static void DrawReducer(Graphics g, int sz, Color c, float lw) {
            float pad = sz * 0.14f;
            // Half-heights of the wide and narrow ends: at size 48 the left end is 28.8 pixels
            // tall and the right end 13.44.
            float h1 = sz * 0.30f, h2 = sz * 0.14f;
            float cy = sz / 2f;
            var pts = new PointF[] {
                new PointF(pad, cy - h1), new PointF(sz - pad, cy - h2),
                new PointF(sz - pad, cy + h2), new PointF(pad, cy + h1)
            };
            using (var p = MakePen(c, lw)) {
                g.DrawPolygon(p, pts);
                // The larger dot sits on the wide end and the smaller one on the narrow end,
                // echoing the size change.
                Dot(g, c, pad, cy, lw * 0.8f);
                Dot(g, c, sz - pad, cy, lw * 0.55f);
            }
        }

        private static void DrawOffset(Graphics g, int sz, Color c, float lw) {
            float pad = sz * 0.14f;
            float off = sz * 0.18f;
            float cy = sz / 2f;
            // The jog runs diagonally between the one-third and two-thirds marks; at size 48 the
            // two straight legs sit 8.64 above and below center, a drop of 17.28.
            float x3 = sz / 3f, x4 = 2 * sz / 3f;
            using (var p = MakePen(c, lw)) {
                g.DrawLine(p, pad, cy - off, x3, cy - off);
                g.DrawLine(p, x3, cy - off, x4, cy + off);
                g.DrawLine(p, x4, cy + off, sz - pad, cy + off);
                Dot(g, c, pad, cy - off, lw * 0.7f);
                Dot(g, c, sz - pad, cy + off, lw * 0.7f);
            }
        }

        private static void DrawTap(Graphics g, int sz, Color c, float lw) {
            float cy = sz / 2f;
            float pad = sz * 0.14f;
            using (var p = MakePen(c, lw)) {
                g.DrawLine(p, pad, cy, sz - pad, cy);
                // The branch leaves from the center of the run and climbs to the top-right inset
                // corner, where it gets its own port dot.
                g.DrawLine(p, sz / 2f, cy, sz - pad, pad);
                Dot(g, c, pad, cy, lw * 0.7f);
                Dot(g, c, sz - pad, cy, lw * 0.7f);
                Dot(g, c, sz - pad, pad, lw * 0.7f);
            }
        }

        private static void DrawCap(Graphics g, int sz, Color c, float lw) {
            float cy = sz / 2f;
            float pad = sz * 0.14f;
            float capX = sz * 0.55f;
            using (var p = MakePen(c, lw)) {
                g.DrawLine(p, pad, cy, capX, cy);
                // The closing bar sits 55% across and is 0.56 of the icon tall; only the left end
                // is open, so it is the only end with a dot.
                g.DrawLine(p, capX, cy - sz * 0.28f, capX, cy + sz * 0.28f);
                Dot(g, c, pad, cy, lw * 0.7f);
            }
        }

        private static void DrawValve(Graphics g, int sz, Color c, float lw) {
            float cy = sz / 2f;
            float pad = sz * 0.12f;
            float cx = sz / 2f;
            float tri = sz * 0.28f;
            using (var p = MakePen(c, lw)) {
                // The run is drawn in two halves that meet at the center, and each half gets a
                // triangle whose apex touches the center, forming the bowtie.
                g.DrawLine(p, pad, cy, cx, cy);
                g.DrawLine(p, pad, cy - tri, pad, cy + tri);
                g.DrawLine(p, pad, cy - tri, cx, cy);
                g.DrawLine(p, pad, cy + tri, cx, cy);
                g.DrawLine(p, cx, cy, sz - pad, cy);
                g.DrawLine(p, sz - pad, cy - tri, sz - pad, cy + tri);
                g.DrawLine(p, sz - pad, cy - tri, cx, cy);
                g.DrawLine(p, sz - pad, cy + tri, cx, cy);
                Dot(g, c, pad, cy, lw * 0.7f);
                Dot(g, c, sz - pad, cy, lw * 0.7f);
            }
        }

        private static void DrawDamper(Graphics g, int sz, Color c, float lw) {
            float cy = sz / 2f;
            float pad = sz * 0.14f;
            // db is both where each stub ends and where the body starts, so the stubs touch the
            // box: at size 48 the body spans x 13.44 to 34.56 and y 7.68 to 40.32.
            float db = sz * 0.28f;
            using (var p = MakePen(c, lw))
            using (var bladePen = new Pen(Color.FromArgb(180, c.R, c.G, c.B), lw * 0.55f) {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            }) {
                g.DrawLine(p, pad, cy, db, cy);
                g.DrawLine(p, sz - db, cy, sz - pad, cy);
                var body = new RectangleF(db, sz * 0.16f, sz - db * 2, sz * 0.68f);
                g.DrawRectangle(p, body.X, body.Y, body.Width, body.Height);
                // The blade runs corner to corner inside the body, inset 2 pixels from each
                // corner, and uses the thinner, partly transparent pen.
                g.DrawLine(bladePen, body.Left + 2, body.Bottom - 2, body.Right - 2, body.Top + 2);
                Dot(g, c, pad, cy, lw * 0.7f);
                Dot(g, c, sz - pad, cy, lw * 0.7f);
            }
        }

        private static void DrawTerminal(Graphics g, int sz, Color c, float lw) {
            float cy = sz / 2f;
            float pad = sz * 0.14f;
            float neck = sz * 0.38f;
            using (var p = MakePen(c, lw))
            using (var gridPen = new Pen(Color.FromArgb(160, c.R, c.G, c.B), lw * 0.45f) {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            }) {
                g.DrawLine(p, pad, cy, neck, cy);
                // The face spans from the neck to the right padding and covers 72% of the height,
                // so the stub from the left meets its left edge.
                var face = new RectangleF(neck, sz * 0.14f, sz - neck - pad, sz * 0.72f);
                g.DrawRectangle(p, face.X, face.Y, face.Width, face.Height);
                for (int i = 1; i <= 3; i++) {
                    // Three grille lines at a quarter, half and three quarters of the face width,
                    // each kept 3 pixels clear of the top and bottom edges.
                    float x = face.Left + face.Width * i / 4;
                    g.DrawLine(gridPen, x, face.Top + 3, x, face.Bottom - 3);
                }
                Dot(g, c, pad, cy, lw * 0.7f);
            }
        }

        private static void DrawHanger(Graphics g, int sz, Color c, float lw) {
            float pad = sz * 0.18f;
            float cx = sz / 2f;
            using (var p = MakePen(c, lw)) {
                g.DrawLine(p, cx, sz * 0.08f, cx, sz * 0.28f);
                float cy = sz * 0.28f;
                // Angles 0 to 180 run clockwise from the right side through the bottom, so only
                // the lower half of the ellipse is drawn; its ends lie at cy + 0.26 * sz,
                // mid-height of the box, which is where the two dots go.
                g.DrawArc(p, pad, cy, sz - pad * 2, sz * 0.52f, 0, 180);
                Dot(g, c, pad, cy + sz * 0.26f, lw * 0.7f);
                Dot(g, c, sz - pad, cy + sz * 0.26f, lw * 0.7f);
            }
        }

        private static void DrawFlex(Graphics g, int sz, Color c, float lw) {
            float pad = sz * 0.12f;
            // Splits the padded width into three equal segments: at size 48, a padding of 5.76
            // leaves 36.48, so each segment is 12.16 wide.
            float seg = (sz - pad * 2) / 3f;
            float cy = sz / 2f;
            using (var p = MakePen(c, lw)) {
                for (int i = 0; i < 3; i++) {
                    float x1 = pad + i * seg;
                    float x2 = x1 + seg;
                    // Even segments bulge up (negative y) and the odd one down, by 0.35 of a
                    // segment (about 4.26 at size 48), giving an up-down-up wave.
                    float bump = (i % 2 == 0) ? -seg * 0.35f : seg * 0.35f;
                    float peak = cy + bump;
                    // Both control points share the peak height at 30% and 70% along the segment,
                    // and each curve starts and ends on the center line; because the bumps
                    // alternate, the tangents match where neighbors join, so the wave has no
                    // kinks.
                    g.DrawBezier(p, x1, cy, x1 + seg * 0.3f, peak, x2 - seg * 0.3f, peak, x2, cy);
                }
                Dot(g, c, pad, cy, lw * 0.7f);
                Dot(g, c, sz - pad, cy, lw * 0.7f);
            }
        }

        private static void DrawUnknown(Graphics g, int sz, Color c, float lw) {
            // The ring uses a thinner pen (0.7 of lw) and is inset 14% on every side.
            using (var p = MakePen(c, lw * 0.7f)) {
                g.DrawEllipse(p, sz * 0.14f, sz * 0.14f, sz * 0.72f, sz * 0.72f);
                // The font size is given in pixels so it tracks the icon size: 48 / 3.4 ≈ 14.1.
                using (var f = new Font("Segoe UI", sz / 3.4f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var b = new SolidBrush(Color.FromArgb(180, c.R, c.G, c.B))) {
                    var sf = new StringFormat {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    // Centering the glyph in the full bitmap rectangle puts the question mark in
                    // the middle of the ring.
                    g.DrawString("?", f, b, new RectangleF(0, 0, sz, sz), sf);
                }
            }
        }
    }
}
