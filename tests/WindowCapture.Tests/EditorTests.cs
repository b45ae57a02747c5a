/*
 * Each test writes a 400 by 300 PNG of a filled, outlined button on a dark background to its own
 * file, opens EditorForm on it, and pulls the private canvas field out by reflection. Mouse input
 * goes through Control's protected OnMouse handlers on the canvas, and key input through the
 * form's private KeyDown and KeyUp handlers, both called by reflection. Positions are given in
 * image pixels and mapped through the canvas's DrawScale, DrawX and DrawY. The LicenseStore
 * collection keeps these tests from running in parallel with the others in that collection,
 * because one of them changes LicenseInfo.Instance.Key. Dispose closes any toasts and the editor.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WindowCapture.Models;
using WindowCapture.UI;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// The editor opened on an image file, as Program does when started with a path, driven through
    /// its own canvas mouse handlers and key handlers.
    /// </summary>
    [Collection("LicenseStore")]
    public class EditorTests : IDisposable
    {
        static readonly Color Background = Color.FromArgb(30, 30, 32);
        static readonly Rectangle Button = new Rectangle(100, 80, 160, 60);
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh file name.
        /// </summary>
        readonly string path = Path.Combine(TestEnvironment.AppData, "editor-" + Guid.NewGuid().ToString("N") + ".png");
        readonly EditorForm editor;
        readonly AnnotationCanvas canvas;

        public EditorTests()
        {
            using (var bmp = new Bitmap(400, 300, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Background);
                using (var fill = new SolidBrush(Color.FromArgb(70, 110, 170))) g.FillRectangle(fill, Button);
                using (var pen = new Pen(Color.FromArgb(200, 200, 200))) g.DrawRectangle(pen, Button);
                bmp.Save(path, ImageFormat.Png);
            }
            editor = new EditorForm(path);
            editor.Show();
            // Lets the shown form handle its pending messages before the canvas and its draw
            // values are read.
            Application.DoEvents();
            canvas = (AnnotationCanvas)typeof(EditorForm).GetField("canvas", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
        }

        public void Dispose()
        {
            foreach (var toast in Application.OpenForms.OfType<ToastNotification>().ToList()) toast.Dispose();
            editor.Dispose();
        }

        /// <summary>
        /// Maps an image point to the canvas by scaling, then offsetting; with DrawScale 0.5 and
        /// DrawX 10, image x 180 lands on canvas x 100.
        /// </summary>
        Point ToCanvas(Point img)
        {
            return new Point((int)Math.Round(img.X * canvas.DrawScale + canvas.DrawX), (int)Math.Round(img.Y * canvas.DrawScale + canvas.DrawY));
        }

        void Mouse(string handler, MouseButtons button, Point img)
        {
            Point p = ToCanvas(img);
            // The handlers are protected on Control, so reflection calls the canvas's overrides as
            // a real event would, with one click and no wheel delta.
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(canvas, new object[] { new MouseEventArgs(button, 1, p.X, p.Y, 0) });
        }

        void Drag(MouseButtons button, Point from, Point to)
        {
            Mouse("OnMouseDown", button, from);
            // The move to the midpoint gives the handlers one step between the press and the end
            // point.
            Mouse("OnMouseMove", button, new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            Mouse("OnMouseMove", button, to);
            Mouse("OnMouseUp", button, to);
        }

        void Key(string handler, Keys keyData)
        {
            typeof(EditorForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(editor, new object[] { editor, new KeyEventArgs(keyData) });
            Application.DoEvents();
        }

        [Fact]
        public void ImageFileComesBackWithHighlightAndArrow()
        {
            // A left drag around the button (100..260 by 80..140) adds the highlight, and the
            // right drag below it adds the arrow, as the single-item asserts check.
            Drag(MouseButtons.Left, new Point(90, 70), new Point(270, 150));
            Drag(MouseButtons.Right, new Point(20, 250), new Point(300, 250));

            Assert.Single(canvas.Highlights);
            Assert.Single(canvas.Arrows);
            using (Bitmap result = canvas.GetFullCompositeImage())
            {
                Assert.Equal(new Size(400, 300), result.Size);
                // Inside the highlight the picture is untouched; the arrow is drawn across the
                // background below it.
                Assert.Equal(Color.FromArgb(70, 110, 170).ToArgb(), result.GetPixel(180, 110).ToArgb());
                // (160,250) lies on the arrow's row, between x 20 and 300.
                Assert.Equal(Settings.ArrowColor.ToArgb(), result.GetPixel(160, 250).ToArgb());
            }
        }

        [Fact]
        public void LeftClickInAHighlightBlursItsInsideInTheExport()
        {
            Drag(MouseButtons.Left, new Point(90, 70), new Point(270, 150));
            // A press and a release at one point inside the highlight, with no move between them,
            // make the click.
            Mouse("OnMouseDown", MouseButtons.Left, new Point(180, 120));
            Mouse("OnMouseUp", MouseButtons.Left, new Point(180, 120));

            using (Bitmap result = canvas.GetFullCompositeImage())
            {
                // The button's one-pixel border inside the highlight is smeared by the blur.
                Assert.NotEqual(Color.FromArgb(200, 200, 200).ToArgb(), result.GetPixel(100, 110).ToArgb());
            }
        }

        [Fact]
        public void HoldingAltInTheViewerPreviewsTheRegionAndReleaseAddsIt()
        {
            // Alt detection works from the cursor position, so the cursor is put over image point
            // (180,110), inside the button.
            Cursor.Position = canvas.PointToScreen(ToCanvas(new Point(180, 110)));

            // Pressing Alt arrives as Keys.Menu with the Alt modifier; on release the modifier is
            // already gone, so the key-up carries Keys.Menu alone.
            Key("EditorForm_KeyDown", Keys.Menu | Keys.Alt);

            Assert.True(editor.AltPressed);
            Rectangle r = editor.AutoDetectedRect;
            // Each side of Button gets two pixels of slack.
            Assert.InRange(r.Left, Button.Left - 2, Button.Left + 2);
            Assert.InRange(r.Right, Button.Right - 2, Button.Right + 2);
            Assert.InRange(r.Top, Button.Top - 2, Button.Top + 2);
            Assert.InRange(r.Bottom, Button.Bottom - 2, Button.Bottom + 2);

            Key("EditorForm_KeyUp", Keys.Menu);

            Assert.False(editor.AltPressed);
            // The released preview becomes the one highlight, with exactly the rectangle shown
            // while Alt was held.
            Assert.Equal(r, Assert.Single(canvas.Highlights).Rect);
        }

        [Fact]
        public void BrowsingOntoAnUnreadableFileKeepsThePicture()
        {
            string dir = Path.Combine(TestEnvironment.AppData, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The folder holds only the copied picture and a text file named as a PNG, so any
            // other file a step of 1 reaches is the unreadable one.
            File.Copy(path, Path.Combine(dir, "a.png"));
            File.WriteAllText(Path.Combine(dir, "b.png"), "not an image");
            using (var viewer = new EditorForm(Path.Combine(dir, "a.png")))
            {
                viewer.BrowseFile(1);
                // The picture loaded from a.png must still be in place.
                Assert.Equal(new Size(400, 300), viewer.CapturedImage.Size);
            }
        }

        [Fact]
        public void AnOvalBubbleIsWholeBesideItsTail()
        {
            var bubble = new CommentBubble(Point.Empty) { Shape = BubbleShape.Oval, Padding = 100, TailPoint = new Point(500, 110) };
            // A point between the oval and its far-off tail, at the tail's height, must count as
            // inside.
            using (var g = canvas.CreateGraphics())
                Assert.True(bubble.Contains(new Point(277, 110), g));
        }

        [Fact]
        public void CtrlSpaceWithoutTrayOrSubscriptionShowsAMessage()
        {
            // The key is saved here and restored in finally, so the other tests see the licence
            // state unchanged even if the assert fails.
            string key = LicenseInfo.Instance.Key;
            LicenseInfo.Instance.Key = null;
            try
            {
                Key("EditorForm_KeyDown", Keys.Space | Keys.Control);

                // A visible toast is the message expected once the key is cleared.
                Assert.Contains(Application.OpenForms.OfType<ToastNotification>(), t => t.Visible);
            }
            finally
            {
                LicenseInfo.Instance.Key = key;
            }
        }
    }
}
