using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WindowCapture.Detection
{
    /// <summary>Finds the rectangle of the visual element under a point of a screen image.</summary>
    public class Detector
    {
        // Two neighbouring pixels form a boundary when their channels differ by at least this much
        // in sum (a dark-theme panel (40,40,42) on (30,30,32) gives 30; gradients stay far below).
        private const int EdgeContrast = 24;
        // A side of a rectangle counts as bounded when this share of its length lies on a boundary;
        // text, icons and rounded corners leave gaps, a real border does not.
        private const double BoundedShare = 0.7;
        // The boundary must also reach both ends of the side, give or take a rounded corner of up to
        // this many pixels: the edge of an inner element that spans most of the side does not.
        private const int CornerGap = 16;
        // Areas narrower or lower than this (glyph strokes, holes in letters, separator lines) are
        // not elements of their own; detection goes on to the next enclosing one.
        private const int MinSize = 6;

        private int width, height;
        // Prefix counts of boundaries. vPre[x * (height + 1) + y]: rows above y where pixel x-1 and
        // pixel x differ. hPre[y * (width + 1) + x]: columns left of x where row y-1 and row y differ.
        private int[] vPre, hPre;

        public Detector()
        {
        }

        /// <summary>Sets the image to search and precomputes its boundaries; null releases it.</summary>
        public void SetScreen(Bitmap screen)
        {
            vPre = hPre = null;
            width = height = 0;
            if (screen == null) return;

            int w = screen.Width, h = screen.Height;
            int[] px = new int[w * h];
            // The whole image is locked: libgdiplus mishandles areas that do not start at (0,0).
            BitmapData data = screen.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < h; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w, w);
            }
            finally
            {
                screen.UnlockBits(data);
            }

            int[] v = new int[(w + 1) * (h + 1)];
            int[] hz = new int[(h + 1) * (w + 1)];
            for (int x = 1; x < w; x++)
            {
                int col = x * (h + 1);
                for (int y = 0; y < h; y++)
                    v[col + y + 1] = v[col + y] + (Differ(px[y * w + x - 1], px[y * w + x]) ? 1 : 0);
            }
            for (int y = 1; y < h; y++)
            {
                int row = y * (w + 1);
                for (int x = 0; x < w; x++)
                    hz[row + x + 1] = hz[row + x] + (Differ(px[(y - 1) * w + x], px[y * w + x]) ? 1 : 0);
            }
            vPre = v;
            hPre = hz;
            width = w;
            height = h;
        }

        /// <summary>
        /// Outline of the element containing p, in image pixels; each expandLevel steps out to the next
        /// enclosing element. Null without a screen or outside it. The caller disposes the path.
        /// </summary>
        public GraphicsPath Detect(Point p, int expandLevel)
        {
            if (vPre == null || p.X < 0 || p.Y < 0 || p.X >= width || p.Y >= height) return null;

            // Inclusive pixel bounds of the current area.
            int l = p.X, r = p.X, t = p.Y, b = p.Y;
            Grow(ref l, ref r, ref t, ref b);
            for (int level = 0; level <= expandLevel; level++)
            {
                if (level > 0) StepOut(ref l, ref r, ref t, ref b);
                // Too small to be an element: keep stepping out until something larger encloses p.
                while ((r - l + 1 < MinSize || b - t + 1 < MinSize) && !IsWholeImage(l, r, t, b))
                    StepOut(ref l, ref r, ref t, ref b);
            }

            var path = new GraphicsPath();
            path.AddRectangle(new Rectangle(l, t, r - l + 1, b - t + 1));
            return path;
        }

        private static bool Differ(int a, int b)
        {
            int d = Math.Abs((a & 0xFF) - (b & 0xFF))
                  + Math.Abs((a >> 8 & 0xFF) - (b >> 8 & 0xFF))
                  + Math.Abs((a >> 16 & 0xFF) - (b >> 16 & 0xFF))
                  + Math.Abs((a >> 24 & 0xFF) - (b >> 24 & 0xFF));
            return d >= EdgeContrast;
        }

        private bool IsWholeImage(int l, int r, int t, int b)
        {
            return l == 0 && t == 0 && r == width - 1 && b == height - 1;
        }

        // Whether the boundary between column x-1 and column x covers enough of rows t..b and
        // reaches both ends (the image border always does).
        private bool ColumnBounded(int x, int t, int b)
        {
            if (x <= 0 || x >= width) return true;
            return Bounded(vPre, x * (height + 1), t, b);
        }

        // Whether the boundary between row y-1 and row y covers enough of columns l..r and reaches
        // both ends.
        private bool RowBounded(int y, int l, int r)
        {
            if (y <= 0 || y >= height) return true;
            return Bounded(hPre, y * (width + 1), l, r);
        }

        // Whether the boundary whose prefix counts begin at pre[start] covers enough of from..to
        // and lies within CornerGap of each end.
        private static bool Bounded(int[] pre, int start, int from, int to)
        {
            int n = to - from + 1, corner = Math.Min(CornerGap, n);
            int first = pre[start + from], last = pre[start + to + 1];
            return last - first >= BoundedShare * n
                && pre[start + from + corner] > first && last > pre[start + to + 1 - corner];
        }

        // Moves every side outwards until all four lie on a boundary. A side stopped by a short
        // boundary (a letter, a smaller element) is released again once the other sides have grown
        // and that boundary no longer covers enough of it.
        private void Grow(ref int l, ref int r, ref int t, ref int b)
        {
            bool moved = true;
            while (moved)
            {
                moved = false;
                while (!ColumnBounded(l, t, b)) { l--; moved = true; }
                while (!ColumnBounded(r + 1, t, b)) { r++; moved = true; }
                while (!RowBounded(t, l, r)) { t--; moved = true; }
                while (!RowBounded(b + 1, l, r)) { b++; moved = true; }
            }
        }

        // Crosses the boundary on each side (with the border line it belongs to), then grows to the
        // next enclosing element.
        private void StepOut(ref int l, ref int r, ref int t, ref int b)
        {
            while (l > 0 && ColumnBounded(l, t, b)) l--;
            while (r < width - 1 && ColumnBounded(r + 1, t, b)) r++;
            while (t > 0 && RowBounded(t, l, r)) t--;
            while (b < height - 1 && RowBounded(b + 1, l, r)) b++;
            Grow(ref l, ref r, ref t, ref b);
        }
    }
}
