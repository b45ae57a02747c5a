using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;
using Timer = System.Windows.Forms.Timer;
using WindowCapture.Helpers;
using WindowCapture.Detection;
using WindowCapture.Native;
using WindowCapture.UI;

namespace WindowCapture.App
{
    /// <summary>
    /// Owns the low-level keyboard hook, the frozen desktop capture and the overlay, and hands each
    /// finished selection to a new EditorForm.
    /// </summary>
    public class Controller : IDisposable
    {
        private IntPtr hook = IntPtr.Zero;
        /// <summary>
        /// Kept in a field so the delegate passed to SetWindowsHookEx stays reachable; if it were
        /// collected, native code would call into a freed delegate.
        /// </summary>
        private WinApi.LowLevelKeyboardProc proc;
        private FrozenOverlay overlay;
        private Detector detector;
        private Bitmap frozen;
        private bool active = false;
        /// <summary>
        /// Set when a capture opens the editor, so a key still held down cannot reopen the overlay
        /// at once; cleared on key up or when that editor closes.
        /// </summary>
        private bool ignoreActivationUntilRelease = false;
        /// <summary>
        /// Zero is the tightest region; the wheel raises it one step at a time and it never goes
        /// below zero.
        /// </summary>
        private int expandLevel = 0;
        /// <summary>
        /// Last cursor position in capture space; the wheel re-detects at this point, and OnIdle
        /// skips work while it is unchanged.
        /// </summary>
        private Point lastCur;
        private GraphicsPath currentPath;
        private System.Windows.Forms.Timer hookWatchdog;
        /// <summary>
        /// MinValue makes the first watchdog tick treat the hook as stale, unless a key event has
        /// arrived by then.
        /// </summary>
        private DateTime lastHookCallback = DateTime.MinValue;
        /// <summary>
        /// Crop of the frozen capture for one monitor; rebuilt only when monitorRegion changes.
        /// </summary>
        private Bitmap monitorBitmap;
        private Rectangle monitorRegion = Rectangle.Empty;

        public event Action<string> StatusChanged;

        public Controller()
        {
            overlay = new FrozenOverlay();
            overlay.MouseClick += Overlay_MouseClick;
            overlay.WheelScrolled += Overlay_WheelScrolled;
            overlay.ManualRectSelected += Overlay_ManualRectSelected;
            overlay.WindowSelected += Overlay_WindowSelected;
            overlay.AddRegionRequested += Overlay_AddRegionRequested;

            detector = new Detector();

            // The field is assigned before InstallHook so the same delegate instance is both
            // registered and kept alive.
            proc = HookCallback;
            InstallHook();

            // Watchdog: the WH_KEYBOARD_LL hook can silently stop firing (for example when
            // the system finds it slow). If the callback has not been seen for a while we
            // reinstall the hook.
            hookWatchdog = new System.Windows.Forms.Timer();
            // Checked every 20 s against the same 20 s threshold, so a silent hook is reinstalled
            // within roughly 40 s.
            hookWatchdog.Interval = 20000;
            hookWatchdog.Tick += HookWatchdog_Tick;
            hookWatchdog.Start();

            StatusChanged?.Invoke("Press Alt to capture");
        }

        private void InstallHook()
        {
            hook = WinApi.SetWindowsHookEx(WinApi.WH_KEYBOARD_LL, proc, WinApi.GetModuleHandle(null), 0);
        }

        private void HookWatchdog_Tick(object sender, EventArgs e)
        {
            // Never reinstalls while capturing or while an editor is open, when a hook swap could
            // lose a key-up.
            if (active || EditorForm.IsOpen) return;
            // With no key presses for 20 s this also passes, so an idle hook is reinstalled on
            // every tick.
            if ((DateTime.Now - lastHookCallback).TotalSeconds < 20) return;

            // No hook traffic for a while: reinstall it.
            try { if (hook != IntPtr.Zero) WinApi.UnhookWindowsHookEx(hook); } catch { }
            InstallHook();
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must be passed straight to the next hook without processing.
            if (nCode >= 0)
            {
                lastHookCallback = DateTime.Now;

                // While the editor is open, the activation key does nothing here, so the editor
                // can use it itself.
                if (EditorForm.IsOpen)
                {
                    // The editor is open: let the keystrokes through to it normally.
                    return WinApi.CallNextHookEx(hook, nCode, wParam, lParam);
                }

                var kb = (WinApi.KBDLLHOOKSTRUCT)System.Runtime.InteropServices.Marshal.PtrToStructure(lParam, typeof(WinApi.KBDLLHOOKSTRUCT));

                // Determine whether the current keystroke is the key we are listening for.
                // For modifiers we treat the left and right codes as one.
                bool isOurKey = false;
                int vk = (int)kb.vkCode;
                // Left and right Alt, Ctrl or Shift match each other, so holding either side works
                // whichever side was configured.
                if (Models.Settings.ActivationKey == 0xA4 || Models.Settings.ActivationKey == 0xA5) // Alt
                {
                    isOurKey = (vk == 0xA4 || vk == 0xA5);
                }
                else if (Models.Settings.ActivationKey == 0xA2 || Models.Settings.ActivationKey == 0xA3) // Ctrl
                {
                    isOurKey = (vk == 0xA2 || vk == 0xA3);
                }
                else if (Models.Settings.ActivationKey == 0xA0 || Models.Settings.ActivationKey == 0xA1) // Shift
                {
                    isOurKey = (vk == 0xA0 || vk == 0xA1);
                }
                else
                {
                    isOurKey = (vk == Models.Settings.ActivationKey);
                }

                if (isOurKey)
                {
                    int message = wParam.ToInt32();
                    // Alt arrives as WM_SYSKEYDOWN/WM_SYSKEYUP, so both message kinds are checked.
                    bool isDown = message == WinApi.WM_KEYDOWN || message == WinApi.WM_SYSKEYDOWN;
                    bool isUp = message == WinApi.WM_KEYUP || message == WinApi.WM_SYSKEYUP;

                    if (isUp)
                    {
                        // Releasing the key always clears the guard, even when no overlay is
                        // showing.
                        ignoreActivationUntilRelease = false;
                        if (active)
                        {
                            Deactivate();
                        }
                    }
                    else if (isDown && !active && !ignoreActivationUntilRelease)
                    {
                        // Open the overlay on key down. We only act when the overlay is not
                        // already active, and the "ignoreActivationUntilRelease" guard stops a
                        // re-trigger right after a capture was finished until the key is released.
                        Activate();
                    }
                }
            }

            // Always chains, even for our key, so other applications still see the keystroke.
            return WinApi.CallNextHookEx(hook, nCode, wParam, lParam);
        }

        private void Activate()
        {
            if (EditorForm.IsOpen) return;

            active = true;
            expandLevel = 0;
            // Forgets the previous capture's position, so the first Idle pass detects at once.
            lastCur = new Point(int.MinValue, int.MinValue);

            // Capture the whole desktop — every connected monitor — as one surface.
            // The capture area can start at negative coordinates (monitors left of or
            // above the primary one), so the bitmap keeps that origin and the overlay
            // offsets its own drawing by it.
            Rectangle area = ScreenGeometry.BeginCapture();
            // A bitmap as large as the whole virtual desktop; it lives until Deactivate disposes
            // it.
            frozen = new Bitmap(area.Width, area.Height);
            using (Graphics g = Graphics.FromImage(frozen))
            {
                g.CopyFromScreen(area.Location, Point.Empty, area.Size);
            }

            ReleaseMonitorBitmap();
            // The overlay gets its own clone, so disposing frozen in Deactivate cannot pull the
            // image out from under it.
            overlay.ShowWithScreenshot((Bitmap)frozen.Clone());
            Application.Idle += OnIdle;
            StatusChanged?.Invoke("Capturing...");
        }

        // Detects regions at a specific expansion level — shared by the Idle refresh,
        // the wheel and the add-region path, so they all agree on what the same point produces.
        private GraphicsPath DetectAt(Point capturePoint, int expandLevel)
        {
            if (frozen == null) return null;

            // Detection runs per monitor: the frozen capture is cropped to the monitor
            // under the cursor. The crop is rebuilt whenever the cursor moves to a
            // different monitor.
            Rectangle monitor = MonitorRegionFor(capturePoint);
            if (monitor.IsEmpty) return null;

            // A crop is reused only when the monitor and the bitmap both still match; a monitor
            // change rebuilds it and points the detector at the new crop.
            if (monitor != monitorRegion || monitorBitmap == null)
            {
                ReleaseMonitorBitmap();
                monitorRegion = monitor;
                monitorBitmap = new Bitmap(monitor.Width, monitor.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(monitorBitmap))
                    g.DrawImage(frozen, new Rectangle(0, 0, monitor.Width, monitor.Height), monitor, GraphicsUnit.Pixel);
                detector.SetScreen(monitorBitmap);
            }

            // Detection works inside the monitor crop; afterwards every coordinate is shifted
            // back into the capture space so highlight masks, copies and selections line up.
            Point local = new Point(capturePoint.X - monitor.X, capturePoint.Y - monitor.Y);
            GraphicsPath path = detector.Detect(local, expandLevel);
            if (path == null) return null;

            // Example: with a monitor at capture (1920,0), a detected point (10,5) becomes
            // (1930,5).
            if (monitor.X != 0 || monitor.Y != 0)
            {
                using (Matrix offset = new Matrix())
                {
                    offset.Translate(monitor.X, monitor.Y);
                    path.Transform(offset);
                }
            }
            return path;
        }

        // The crop region is a single monitor's bounds expressed in capture space. The
        // capture point is checked against real monitor bounds, so the capture-space
        // coordinates are converted through ScreenGeometry before the lookup.
        private Rectangle MonitorRegionFor(Point capturePoint)
        {
            // Screen.Bounds are in screen coordinates, while capturePoint is in capture space with
            // a different origin.
            Point screenPoint = ScreenGeometry.ToScreen(capturePoint);
            foreach (Screen monitor in Screen.AllScreens)
            {
                if (monitor.Bounds.Contains(screenPoint))
                    return Rectangle.Intersect(ScreenGeometry.ToCapture(monitor.Bounds),
                                               new Rectangle(0, 0, frozen.Width, frozen.Height));
            }
            // Empty when the point is on no monitor; DetectAt then returns null and no region is
            // highlighted.
            return Rectangle.Empty;
        }

        private void ReleaseMonitorBitmap()
        {
            if (monitorBitmap != null)
            {
                monitorBitmap.Dispose();
                monitorBitmap = null;
            }
            monitorRegion = Rectangle.Empty;
            // Clears the detector's reference before the crop is disposed, so it never keeps a
            // freed bitmap.
            detector.SetScreen(null);
        }

        private void Deactivate()
        {
            // Unsubscribed first so no Idle pass runs against a half-torn-down state.
            Application.Idle -= OnIdle;
            active = false;
            expandLevel = 0;
            // OnIdle and the wheel handler dispose the previous path when they replace it; the
            // last one goes here, as the click handler keeps its own clone.
            if (currentPath != null) currentPath.Dispose();
            currentPath = null;
            overlay.Reset();
            ReleaseMonitorBitmap();
            if (frozen != null)
            {
                frozen.Dispose();
                frozen = null;
            }
            StatusChanged?.Invoke("Press Alt to capture");
        }

        private void OnIdle(object s, EventArgs e)
        {
            if (!active) return;
            // While a rectangle or window is being picked, the highlight stays fixed instead of
            // following the cursor.
            if (overlay.IsDrawingManualRect || overlay.IsWindowSelectMode) return;

            // The cursor position and the detection work in capture space — the primary
            // monitor sits at (0,0) even when other monitors have negative coordinates there.
            Point cur = ScreenGeometry.ToCapture(Cursor.Position);
            if (cur == lastCur) return;
            lastCur = cur;

            // Moving the cursor resets the wheel expansion, so each new spot starts at the
            // tightest region.
            expandLevel = 0;
            var path = DetectAt(cur, expandLevel);
            // Disposes the old path before replacing it; a null result still clears the highlight.
            if (currentPath != null) currentPath.Dispose();
            currentPath = path;
            overlay.SetRegion(path, expandLevel);
        }

        private void Overlay_WheelScrolled(object sender, int delta)
        {
            if (!active) return;

            // Any positive delta widens by one step, whatever its size.
            if (delta > 0)
            {
                expandLevel++;
            }
            else if (delta < 0 && expandLevel > 0)
            {
                expandLevel--;
            }

            var path = DetectAt(lastCur, expandLevel);
            if (currentPath != null) currentPath.Dispose();
            currentPath = path;
            overlay.SetRegion(path, expandLevel);
        }

        private void Overlay_ManualRectSelected(object sender, Rectangle rect)
        {
            if (!active) return;
            GraphicsPath manualPath = new GraphicsPath();
            manualPath.AddRectangle(rect);
            // Cloned before Deactivate disposes frozen; the editor owns the copy, and it is
            // disposed when the editor closes.
            Bitmap frozenCopy = (Bitmap)frozen.Clone();
            // Set before Deactivate so the key still held cannot start a new capture before the
            // editor is showing.
            ignoreActivationUntilRelease = true;
            Deactivate();
            var editor = new EditorForm(frozenCopy, manualPath);
            editor.FormClosed += (s, ev) => {
                frozenCopy.Dispose();
                manualPath.Dispose();
                ignoreActivationUntilRelease = false;
            };
            editor.Show();
        }

        private void Overlay_WindowSelected(object sender, Rectangle rect)
        {
            if (!active) return;
            GraphicsPath windowPath = new GraphicsPath();
            windowPath.AddRectangle(rect);
            Bitmap frozenCopy = (Bitmap)frozen.Clone();
            ignoreActivationUntilRelease = true;
            Deactivate();
            var editor = new EditorForm(frozenCopy, windowPath);
            editor.FormClosed += (s, ev) => {
                frozenCopy.Dispose();
                windowPath.Dispose();
                ignoreActivationUntilRelease = false;
            };
            editor.Show();
        }

        private void Overlay_AddRegionRequested(Point pt)
        {
            if (!active) return;
            // Always at level 0, whatever the current wheel level, so added regions have the
            // tightest size.
            GraphicsPath path = DetectAt(pt, 0);
            if (path != null)
            {
                // The overlay receives this path; it is not disposed here.
                overlay.AddPath(path);
            }
        }

        private void Overlay_MouseClick(object sender, MouseEventArgs e)
        {
            // A stray left-click in the overlay while an editor window is already
            // open must not open a second editor; one editor at a time.
            if (EditorForm.IsOpen) return;

            if (e.Button == MouseButtons.Left)
            {
                if (!active || currentPath == null) return;
                // The highlight path is cloned because Deactivate drops currentPath and the next
                // Idle pass may dispose it.
                GraphicsPath pathCopy = (GraphicsPath)currentPath.Clone();
                Bitmap frozenCopy = (Bitmap)frozen.Clone();
                ignoreActivationUntilRelease = true;
                Deactivate();
                var editor = new EditorForm(frozenCopy, pathCopy);
                editor.FormClosed += (s, ev) => {
                    frozenCopy.Dispose();
                    pathCopy.Dispose();
                    ignoreActivationUntilRelease = false;
                };
                editor.Show();
            }
        }

        public void ShowSettings()
        {
            var settingsDialog = new SettingsDialog();
            settingsDialog.ShowDialog();
        }

        public void Dispose()
        {
            // Deactivate runs first so the Idle handler and the bitmaps are released before the
            // hook goes.
            Deactivate();
            if (hookWatchdog != null)
            {
                hookWatchdog.Stop();
                hookWatchdog.Dispose();
                hookWatchdog = null;
            }
            if (hook != IntPtr.Zero)
            {
                WinApi.UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
            if (overlay != null) overlay.Dispose();
        }
    }
}
