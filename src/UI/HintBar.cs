/*
 * Paints a translucent plate of gesture hints, or a small corner label, onto a caller's Graphics.
 * Measure and Draw both run Layout, which measures every hint, settles the column count against
 * the viewport width, and returns the bar rectangle with per-column widths. Draw then fills the
 * rounded plate and writes each hint column by column, using the same index arithmetic as Layout.
 * Both drawing methods save and restore the Graphics state around their antialias settings, and
 * RoundedRect shapes both plates.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace WindowCapture.UI
{
    /// <summary>
    /// Paints the gesture hints: red gestures beside light actions on a dark translucent plate,
    /// centred near the bottom of a viewport, in columns of up to five lines.
    /// </summary>
    public static class HintBar
    {
        /// <summary>
        /// Lines per column when the first column count is chosen; when the bar must drop columns
        /// to fit, rows grow past this.
        /// </summary>
        private const int MaxRows = 5;
        private const int Padding = 10;
        private const int ColumnGap = 24;
        private const int GestureGap = 10;
        private const int Margin = 16;

        /// <summary>
        /// Shared by every call. Layout's line height is the taller of the two fonts' heights,
        /// rounded up.
        /// </summary>
        private static readonly Font GestureFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        private static readonly Font ActionFont = new Font("Segoe UI", 9.5f);
        private static readonly Color PlateColor = Color.FromArgb(30, 30, 34);
        private static readonly Color GestureColor = Color.FromArgb(235, 85, 85);
        private static readonly Color ActionColor = Color.FromArgb(225, 225, 225);
        private static readonly Color CompactText = Color.FromArgb(200, 200, 200);

        /// <summary>
        /// Where Draw puts the bar, in viewport coordinates.
        /// </summary>
        public static Rectangle Measure(Graphics g, Rectangle viewport, Hint[] hints)
        {
            // Only the rectangle is used; given the same Graphics, viewport and hints, it matches
            // where Draw paints.
            int rows, lineHeight;
            float[] gestureWidth, columnWidth;
            return Layout(g, viewport, hints, out rows, out lineHeight, out gestureWidth, out columnWidth);
        }

        /// <summary>
        /// Draws the bar at the given opacity (0 to 1).
        /// </summary>
        public static void Draw(Graphics g, Rectangle viewport, Hint[] hints, float opacity)
        {
            int rows, lineHeight;
            float[] gestureWidth, columnWidth;
            Rectangle bar = Layout(g, viewport, hints, out rows, out lineHeight, out gestureWidth, out columnWidth);
            // Opacity is clamped before scaling, so 1.5 gives 255 and -0.2 gives 0. Anything below
            // 1/255 truncates to 0, and nothing is drawn, although Layout has already measured.
            int alpha = (int)(255 * Math.Max(0f, Math.Min(1f, opacity)));
            if (alpha == 0) return;

            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            // The plate tops out at alpha 200 and scales with opacity: opacity 0.5 gives alpha 127
            // and a plate alpha of 127*200/255 = 99. The text keeps the full alpha.
            using (GraphicsPath plate = RoundedRect(bar, 8))
            using (SolidBrush plateBrush = new SolidBrush(Color.FromArgb(alpha * 200 / 255, PlateColor)))
            using (SolidBrush gestureBrush = new SolidBrush(Color.FromArgb(alpha, GestureColor)))
            using (SolidBrush actionBrush = new SolidBrush(Color.FromArgb(alpha, ActionColor)))
            {
                g.FillPath(plateBrush, plate);
                float x = bar.X + Padding;
                for (int col = 0; col < columnWidth.Length; col++)
                {
                    for (int row = 0; row < rows; row++)
                    {
                        // Hints fill each column top to bottom, the same grouping Layout used for
                        // widths; with 4 rows, column 1 holds hints 4 to 7. The last column may be
                        // short, hence the break.
                        int i = col * rows + row;
                        if (i >= hints.Length) break;
                        float y = bar.Y + Padding + row * lineHeight;
                        g.DrawString(hints[i].Gesture, GestureFont, gestureBrush, x, y);
                        // Every action in a column starts at that column's widest gesture plus
                        // GestureGap, so the actions line up.
                        g.DrawString(hints[i].Action, ActionFont, actionBrush, x + gestureWidth[col] + GestureGap, y);
                    }
                    x += columnWidth[col] + ColumnGap;
                }
            }
            g.Restore(state);
        }

        /// <summary>
        /// A small plate with the text in the bottom-right corner of the viewport.
        /// </summary>
        public static void DrawCompact(Graphics g, Rectangle viewport, string text)
        {
            // The plate is the text size rounded up, plus 12 by 6 pixels, with the text at 6,3
            // inside it. It sits Margin from the right and bottom edges at a fixed alpha of 170,
            // with no opacity.
            SizeF size = g.MeasureString(text, ActionFont);
            Rectangle plate = new Rectangle(0, 0, (int)Math.Ceiling(size.Width) + 12, (int)Math.Ceiling(size.Height) + 6);
            plate.Location = new Point(viewport.Right - plate.Width - Margin, viewport.Bottom - plate.Height - Margin);

            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            using (GraphicsPath path = RoundedRect(plate, 6))
            using (SolidBrush plateBrush = new SolidBrush(Color.FromArgb(170, PlateColor)))
            using (SolidBrush textBrush = new SolidBrush(CompactText))
            {
                g.FillPath(plateBrush, path);
                g.DrawString(text, ActionFont, textBrush, plate.X + 6, plate.Y + 3);
            }
            g.Restore(state);
        }

        /// <summary>
        /// Picks the most columns (one per five lines) that fit the viewport's width, then centres
        /// the bar Margin above the viewport's bottom.
        /// </summary>
        private static Rectangle Layout(Graphics g, Rectangle viewport, Hint[] hints, out int rows, out int lineHeight,
                                        out float[] gestureWidth, out float[] columnWidth)
        {
            // Each hint is measured once up front, because the loop below may regroup the widths
            // several times.
            int n = hints.Length;
            float[] gw = new float[n];
            float[] aw = new float[n];
            for (int i = 0; i < n; i++)
            {
                gw[i] = g.MeasureString(hints[i].Gesture, GestureFont).Width;
                aw[i] = g.MeasureString(hints[i].Action, ActionFont).Width;
            }
            lineHeight = (int)Math.Ceiling(Math.Max(GestureFont.GetHeight(g), ActionFont.GetHeight(g)));

            // The first guess is one column per five hints, and at least one even for an empty
            // array: 16 hints give 4 columns, then rows = ceil(16/4) = 4.
            int columns = Math.Max(1, (n + MaxRows - 1) / MaxRows);
            float width;
            while (true)
            {
                rows = Math.Max(1, (n + columns - 1) / columns);
                gestureWidth = new float[columns];
                columnWidth = new float[columns];
                width = 2 * Padding + ColumnGap * (columns - 1);
                for (int col = 0; col < columns; col++)
                {
                    float actionWidth = 0;
                    for (int i = col * rows; i < Math.Min(n, (col + 1) * rows); i++)
                    {
                        gestureWidth[col] = Math.Max(gestureWidth[col], gw[i]);
                        actionWidth = Math.Max(actionWidth, aw[i]);
                    }
                    columnWidth[col] = gestureWidth[col] + GestureGap + actionWidth;
                    width += columnWidth[col];
                }
                // Each failed fit drops one column, so rows grow: 16 hints in 3 columns need 6
                // rows. A single column is accepted even when it is wider than the viewport.
                if (columns == 1 || width <= viewport.Width - 2 * Margin) break;
                columns--;
            }

            int w = (int)Math.Ceiling(width);
            int h = 2 * Padding + rows * lineHeight;
            // The bar is centred with integer halving and placed Margin above the viewport bottom.
            // With no hints it is still 30 pixels wide and one line tall.
            return new Rectangle(viewport.X + (viewport.Width - w) / 2, viewport.Bottom - Margin - h, w, h);
        }

        /// <summary>
        /// A rounded rectangle one pixel inside the right and bottom edges, so antialiasing stays
        /// within the rectangle.
        /// </summary>
        private static GraphicsPath RoundedRect(Rectangle r, int radius)
        {
            // Each corner is a quarter arc of diameter 2*radius, added clockwise from the
            // top-left; CloseFigure joins the last arc back to the first.
            int d = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - 1 - d, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - 1 - d, r.Bottom - 1 - d, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - 1 - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
