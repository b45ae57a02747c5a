using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Desktop geometry for multi-monitor setups.
    ///
    /// SystemInformation.VirtualScreen is the bounding rectangle of all
    /// displays; its X/Y can be negative when a monitor sits left of or above
    /// the primary screen. Capturing BitBlt(0,0,w,h) therefore starts at the
    /// wrong place (or errors), and cropping screenshots uses desktop
    /// coordinates that must be shifted into capture-image space.
    ///
    /// The capture rect is resolved once per capture round (BeginCapture) and
    /// kept stable for the whole round: tools crop screenshots using
    /// Current, screenshots are taken with take_screenshot's own default
    /// (which must be the same rect), and all results are translated back
    /// with ToScreen, so whatever rect is current is self-consistent even if
    /// the display layout changes mid-task.
    /// </summary>
    public static class ScreenGeometry
    {
        /// <summary>Bounding rect of every display, in desktop coordinates.</summary>
        public static Rectangle VirtualBounds
        {
            get
            {
                // All displays are unioned, so gaps between monitors of unequal size fall inside
                // the rect and capture as blank.
                Screen[] all = Screen.AllScreens;
                if (all == null || all.Length == 0)
                    return Screen.PrimaryScreen.Bounds;
                Rectangle r = all[0].Bounds;
                for (int i = 1; i < all.Length; i++)
                    r = Rectangle.Union(r, all[i].Bounds);
                return r;
            }
        }

        /// <summary>
        /// Empty means no round has been pinned yet; Current then reads the live bounds on every
        /// call.
        /// </summary>
        private static Rectangle current = Rectangle.Empty;

        /// <summary>
        /// The capture rect for the current round. If no round has begun yet
        /// (bare tool use outside capture_and_ask, e.g. scripting), falls
        /// back to the live virtual bounds.
        /// </summary>
        public static Rectangle Current
        {
            // Rectangle.IsEmpty needs X, Y, Width and Height all zero, so a pinned rect of any
            // real size never counts as unpinned.
            get { return current.IsEmpty ? VirtualBounds : current; }
        }

        /// <summary>Pin the capture rect for a new round; returns it.</summary>
        public static Rectangle BeginCapture()
        {
            // Re-reads the layout only here, so monitor changes take effect at the next round
            // rather than midway through one.
            current = VirtualBounds;
            return current;
        }

        /// <summary>Desktop point -> coordinates inside the captured image.</summary>
        public static Point ToCapture(Point screenPoint)
        {
            // Subtracting the origin maps a left monitor at X -1920 onto image column 0. For
            // example, screen (-1900, 0) becomes (20, 0).
            Point o = Current.Location;
            return new Point(screenPoint.X - o.X, screenPoint.Y - o.Y);
        }

        /// <summary>Capture-image point -> desktop coordinates.</summary>
        public static Point ToScreen(Point capturePoint)
        {
            Point o = Current.Location;
            return new Point(capturePoint.X + o.X, capturePoint.Y + o.Y);
        }

        /// <summary>Desktop rect -> capture-image space.</summary>
        public static Rectangle ToCapture(Rectangle screenRect)
        {
            Point o = Current.Location;
            // Only the origin shifts; the size stays the same, and no clipping to the capture
            // bounds is done.
            return new Rectangle(screenRect.X - o.X, screenRect.Y - o.Y,
                                 screenRect.Width, screenRect.Height);
        }

        /// <summary>
        /// Work area (excludes the taskbar) of the display the cursor is on.
        /// Fallback for screen dumps when the foreground window is the wallpaper
        /// (desktop), whose bounds would otherwise dump the whole virtual desktop.
        /// </summary>
        public static Rectangle ActiveWorkingArea
        {
            get
            {
                try
                {
                    // The catch keeps a screen query failure from throwing; the primary screen's
                    // work area is returned instead.
                    return Screen.FromPoint(Cursor.Position).WorkingArea;
                }
                catch
                {
                    return Screen.PrimaryScreen.WorkingArea;
                }
            }
        }
    }
}
