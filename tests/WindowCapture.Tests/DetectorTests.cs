/*
 * Draws synthetic screens of nested flat boxes, hands them to Detector.SetScreen, and checks what
 * Detect(point, level) returns. The path must have four points, and its bounds must match, within
 * 2 pixels, the element around the point at that level. Level 0 is the innermost element holding
 * the point, each higher level the next one out, and a level past the outermost gives the whole
 * image. A point off the image, or a detector whose screen was set to null, gives no path.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WindowCapture.Detection;
using Xunit;

namespace WindowCapture.Tests
{
    public class DetectorTests
    {
        /// <summary>
        /// The boxes nest: Label lies inside Button, which lies inside Panel, and Label starts at x
        /// 180, right of x 100 where the tests probe the button.
        /// </summary>
        private static readonly Rectangle Panel = new Rectangle(40, 40, 320, 220);
        private static readonly Rectangle Button = new Rectangle(80, 100, 200, 80);
        private static readonly Rectangle Label = new Rectangle(180, 120, 80, 40);

        // A panel holding a button, the button holding a smaller label, each a flat fill with a
        // 1-pixel border, on a flat background.
        private static Bitmap DrawScreen()
        {
            var bmp = new Bitmap(480, 360);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(240, 240, 240));
                Box(g, Panel, Color.FromArgb(200, 200, 200), Color.FromArgb(120, 120, 120));
                Box(g, Button, Color.FromArgb(225, 225, 225), Color.FromArgb(90, 90, 90));
                Box(g, Label, Color.White, Color.FromArgb(160, 160, 160));
            }
            return bmp;
        }

        private static void Box(Graphics g, Rectangle r, Color fill, Color border)
        {
            using (var brush = new SolidBrush(fill)) g.FillRectangle(brush, r);
            // DrawRectangle covers one pixel beyond its size, so Width - 1 and Height - 1 keep the
            // border on r's own last column and row.
            using (var pen = new Pen(border)) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        /// <summary>
        /// Returns null when Detect gives no path; otherwise it requires a rectangle (four points)
        /// and returns its rounded bounds, and the path is disposed in both cases.
        /// </summary>
        private static Rectangle? Bounds(Detector d, Point p, int level)
        {
            using (GraphicsPath path = d.Detect(p, level))
            {
                if (path == null) return null;
                Assert.Equal(4, path.PointCount);
                return Rectangle.Round(path.GetBounds());
            }
        }

        private static void AssertNear(Rectangle expected, Rectangle? actual)
        {
            Assert.True(actual.HasValue);
            Rectangle a = actual.Value;
            // Each of the four sides may be off by up to 2 pixels.
            Assert.True(Math.Abs(a.Left - expected.Left) <= 2 && Math.Abs(a.Top - expected.Top) <= 2
                && Math.Abs(a.Right - expected.Right) <= 2 && Math.Abs(a.Bottom - expected.Bottom) <= 2,
                $"expected about {expected}, got {a}");
        }

        [Fact]
        public void EachLevelGivesTheNextEnclosingElement()
        {
            using (Bitmap bmp = DrawScreen())
            {
                var d = new Detector();
                d.SetScreen(bmp);
                // In the button, level with the label (the label's edge must not stop the search).
                var inButton = new Point(100, 140);
                // (100,140) lies inside Button (80..279 by 100..179) and on Label's rows
                // (120..159), but left of Label.
                AssertNear(Button, Bounds(d, inButton, 0));
                AssertNear(Panel, Bounds(d, inButton, 1));
                // A level of 10 is past the three nested elements, so the exact full image comes
                // back.
                Assert.Equal(new Rectangle(0, 0, 480, 360), Bounds(d, inButton, 10));
            }
        }

        [Fact]
        public void AnInnerEdgeShortOfTheSideEndsDoesNotStopIt()
        {
            // The lower child spans about four fifths of the panel's width: its top edge covers
            // most of the panel's side but reaches neither end of it. The panel's corners are
            // rounded, so its own edges stop short of the ends too.
            var upper = new Rectangle(80, 60, 160, 50);
            using (var bmp = new Bitmap(480, 360))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (var rounded = new GraphicsPath())
                {
                    g.Clear(Color.FromArgb(240, 240, 240));
                    int d = 20;
                    rounded.AddArc(Panel.Left, Panel.Top, d, d, 180, 90);
                    // With a 20-pixel diameter, Panel.Right - d - 1 = 339 puts the far edge of the
                    // right arcs on column 359, the panel's last column.
                    rounded.AddArc(Panel.Right - d - 1, Panel.Top, d, d, 270, 90);
                    rounded.AddArc(Panel.Right - d - 1, Panel.Bottom - d - 1, d, d, 0, 90);
                    rounded.AddArc(Panel.Left, Panel.Bottom - d - 1, d, d, 90, 90);
                    rounded.CloseFigure();
                    g.FillPath(Brushes.White, rounded);
                    using (var pen = new Pen(Color.FromArgb(51, 51, 51))) g.DrawPath(pen, rounded);
                    // Fill and border are one colour, so neither child has an outline of its own.
                    Box(g, upper, Color.FromArgb(60, 110, 200), Color.FromArgb(60, 110, 200));
                    // The lower child runs from x 72 to 327, 256 of the panel's 320 pixels.
                    Box(g, new Rectangle(72, 150, 256, 90), Color.FromArgb(240, 220, 90), Color.FromArgb(240, 220, 90));
                }
                var detector = new Detector();
                detector.SetScreen(bmp);
                // (150,80) lies inside upper (80..239 by 60..109).
                var inUpper = new Point(150, 80);
                AssertNear(upper, Bounds(detector, inUpper, 0));
                AssertNear(Panel, Bounds(detector, inUpper, 1));
            }
        }

        [Fact]
        public void BackgroundGivesWholeImageAndOutsideOrReleasedGivesNull()
        {
            using (Bitmap bmp = DrawScreen())
            {
                var d = new Detector();
                d.SetScreen(bmp);
                // (20,150) is left of Panel, on the plain background, which maps to the whole
                // image.
                Assert.Equal(new Rectangle(0, 0, 480, 360), Bounds(d, new Point(20, 150), 0));
                Assert.Null(Bounds(d, new Point(-1, 150), 0));
                // Valid columns are 0..479, so both -1 and 480 lie off the image.
                Assert.Null(Bounds(d, new Point(480, 150), 0));
                // With the screen cleared, even a point inside the button returns null.
                d.SetScreen(null);
                Assert.Null(Bounds(d, new Point(100, 140), 0));
            }
        }
    }
}
