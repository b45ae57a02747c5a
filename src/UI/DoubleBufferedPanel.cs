/*
 * Provides a panel that paints without flicker: painting is double-buffered, the system erase
 * message is swallowed, and the background is either cleared to transparent or painted normally,
 * per TransparentBackground.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    public class DoubleBufferedPanel : Panel
    {
        private const int WM_ERASEBKGND = 0x0014;
        private bool transparentBackground = false;
        public bool TransparentBackground {
            get { return transparentBackground; }
            set { transparentBackground = value; }
        }
        
        public DoubleBufferedPanel()
        {
            this.DoubleBuffered = true;
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
        }
        
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_ERASEBKGND) {
                // A nonzero result tells Windows the background is already erased, so no separate
                // erase pass runs before the buffered paint.
                m.Result = (IntPtr)1;
            } else {
                base.WndProc(ref m);
            }
        }
        
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (TransparentBackground) {
                // Clears with alpha zero instead of painting the BackColor.
                e.Graphics.Clear(Color.FromArgb(0, 0, 0, 0));
            } else {
                base.OnPaintBackground(e);
            }
        }
    }
}
