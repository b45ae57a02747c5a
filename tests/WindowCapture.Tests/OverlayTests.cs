/*
 * Tests overlay drawing and input. HintBar's measured rectangle is checked against the pixels it
 * paints. The Hints lists are checked against the help text. FrozenOverlay's press handling is
 * driven through TestOverlay, which calls the protected OnMouseDown directly. A press arrives with
 * no release, so a right press stays held for the next press. The tests sit in the Settings
 * collection because one of them changes Settings.ActivationKeyName.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    [Collection("Settings")]
    public class OverlayTests
    {
        /// <summary>
        /// Both cases paint on an opaque green background, so any pixel that differs from it was
        /// drawn by HintBar.
        /// </summary>
        [Theory]
        [InlineData(40, 800)]   // room for three columns
        [InlineData(300, 300)]  // too narrow: fewer columns
        public void HintBarPaintsExactlyWhereMeasureSays(int x, int width)
        {
            Color background = Color.FromArgb(255, 10, 200, 10);
            using (Bitmap bmp = new Bitmap(900, 600, PixelFormat.Format32bppArgb))
            {
                Rectangle viewport = new Rectangle(x, 30, width, 540);
                Rectangle measured;
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(background);
                    // Measure runs on the same Graphics as Draw, so both work from the same text
                    // metrics.
                    measured = HintBar.Measure(g, viewport, Hints.Editor);
                    HintBar.Draw(g, viewport, Hints.Editor, 1f);
                }

                Rectangle painted = PaintedBounds(bmp, background.ToArgb());
                Assert.True(measured.Contains(painted), $"painted {painted} outside measured {measured}");
                // The plate fills the rectangle but for its rounded corners and one pixel inset.
                Assert.Equal(measured.Left, painted.Left);
                Assert.Equal(measured.Top, painted.Top);
                // The plate may stop one pixel short on the right and bottom, but it must reach
                // the measured left and top exactly.
                Assert.InRange(painted.Right, measured.Right - 1, measured.Right);
                Assert.InRange(painted.Bottom, measured.Bottom - 1, measured.Bottom);
                Assert.True(measured.Bottom <= viewport.Bottom);
            }
        }

        /// <summary>
        /// Lines turns each run of two or more spaces into " | ", so "ЛКМ                снять..."
        /// reads "ЛКМ | снять...", matching Gesture + " | " + Action.
        /// </summary>
        [Fact]
        public void HintsHoldTheHelpTextLines()
        {
            // The lines of TrayApp.OnAbout under "Во время выбора области" and "В редакторе",
            // with the key set to Ctrl.
            const string capture =
"ЛКМ                снять подсвеченную область\n" +
"ЛКМ протяжка       добавить ещё области\n" +
"ПКМ протяжка       выделить свой прямоугольник\n" +
"ПКМ + ЛКМ          найти медиа на странице\n" +
"СКМ                выбрать окно целиком\n" +
"Колесо             расширить или сузить область\n" +
"Отпустить Ctrl        отмена";
            const string editor =
"Ctrl+Пробел        описать через ИИ и вставить в Word\n" +
"Пробел             копировать в буфер и закрыть\n" +
"ЛКМ протяжка       рамка выделения\n" +
"ПКМ протяжка       стрелка\n" +
"СКМ                номер по порядку\n" +
"2×ЛКМ по пустому   текст\n" +
"2×ПКМ по пустому   выноска\n" +
"ЛКМ по рамке       размыть внутри\n" +
"ПКМ по рамке       размыть вокруг\n" +
"2×ЛКМ по рамке     размытие движением внутри\n" +
"2×ПКМ по рамке     размытие движением вокруг\n" +
"Ctrl                найти области внутри снимка\n" +
"Ctrl+колесо        масштаб\n" +
"Ctrl+Z             отменить\n" +
"Ctrl+S             сохранить в файл\n" +
"Esc                закрыть";

            // The last capture hint names the activation key, so the key is set to Ctrl for the
            // expected text and restored in finally.
            string key = Settings.ActivationKeyName;
            Settings.ActivationKeyName = "Ctrl";
            try
            {
                Assert.Equal(Lines(capture), Hints.Capture.Select(h => h.Gesture + " | " + h.Action));
                Assert.Equal(Lines(editor), Hints.Editor.Select(h => h.Gesture + " | " + h.Action));
            }
            finally
            {
                Settings.ActivationKeyName = key;
            }
        }

        [Fact]
        public void RightHeldLeftClickFindsTheMediaUnderTheCursor()
        {
            Rectangle media = new Rectangle(120, 90, 160, 110);
            // A flat light grey screen holds a 160×110 block of random colours. The seed 1 makes
            // the noise the same on every run.
            Bitmap screen = new Bitmap(400, 300, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(screen))
                g.Clear(Color.FromArgb(240, 240, 240));
            Random random = new Random(1);
            for (int y = media.Top; y < media.Bottom; y++)
                for (int x = media.Left; x < media.Right; x++)
                    screen.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));

            var found = new List<Rectangle>();
            using (var overlay = new TestOverlay())
            {
                overlay.ManualRectSelected += (s, r) => found.Add(r);
                overlay.ShowWithScreenshot(screen);
                // A right press comes first, so the left presses that follow count as presses with
                // the right button held.
                overlay.Press(MouseButtons.Right, 20, 20);
                // A left press on the flat area reports nothing.
                overlay.Press(MouseButtons.Left, 30, 250);   // flat: nothing
                Assert.Empty(found);
                // A left press inside the noisy block must report exactly the block's rectangle
                // through ManualRectSelected.
                overlay.Press(MouseButtons.Left, 200, 140);
                overlay.Reset();
            }
            Assert.Equal(new[] { media }, found);
        }

        [Fact]
        public void RightPressRepaintsTheHighlightItReplaces()
        {
            Rectangle button = new Rectangle(150, 150, 100, 50);
            var repainted = new List<Rectangle>();
            using (var overlay = new TestOverlay())
            using (var path = new GraphicsPath())
            {
                overlay.ShowWithScreenshot(new Bitmap(400, 300, PixelFormat.Format32bppArgb));
                path.AddRectangle(button);
                // The button region becomes the current highlight, and the handler is attached
                // after it, so only invalidations caused by the press are recorded.
                overlay.SetRegion(path, 0);
                overlay.Invalidated += (s, e) => repainted.Add(e.InvalidRect);
                overlay.Press(MouseButtons.Right, 20, 20);
                overlay.Reset();
            }
            // The right press must invalidate an area covering the old highlight so it gets
            // repainted.
            Assert.Contains(repainted, r => r.Contains(button));
        }

        private class TestOverlay : FrozenOverlay
        {
            public void Press(MouseButtons button, int x, int y)
            {
                OnMouseDown(new MouseEventArgs(button, 1, x, y, 0));
            }
        }

        private static IEnumerable<string> Lines(string text)
        {
            return text.Split('\n').Select(line => Regex.Replace(line, @"\s{2,}", " | "));
        }

        /// <summary>
        /// Bounds of the pixels that differ from the background.
        /// </summary>
        private static Rectangle PaintedBounds(Bitmap bmp, int background)
        {
            int w = bmp.Width, h = bmp.Height;
            int[] px = new int[w * h];
            // Rows are copied one by one at Stride, because a row in memory can be longer than its
            // pixels; the result is one int per pixel, w per row.
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++)
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), px, y * w, w);
            bmp.UnlockBits(data);

            // The starting values are inverted so the first differing pixel sets all four sides.
            // Right and bottom take x + 1 and y + 1, which makes them exclusive like
            // Rectangle.Right and Rectangle.Bottom.
            int left = w, top = h, right = 0, bottom = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (px[y * w + x] == background) continue;
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x + 1);
                    bottom = Math.Max(bottom, y + 1);
                }
            return Rectangle.FromLTRB(left, top, right, bottom);
        }
    }
}
