using System;
using System.Windows.Forms;
using System.Threading;
using WindowCapture.App;
using WindowCapture.UI;
using WindowCapture.Native;
using WindowCapture.Models;

namespace WindowCapture
{
    internal static class Program
    {
        /// <summary>
        /// Single entry point for the application.
        ///
        /// With a file path argument the file is opened as an editable capture.
        /// Otherwise the application runs as a tray application, guarded by a
        /// single-instance named mutex so a second launch simply exits.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Enable TLS 1.1, 1.2 and 1.3 for outgoing connections.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; }
            catch
            {
                // TLS 1.3 not supported on this platform — fall back to TLS 1.2 only.
                try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
                catch
                {
                }
            }

            // Declare per-monitor DPI awareness before any window is created. The capture
            // geometry (ScreenGeometry) reads Screen.Bounds, and on a high-DPI monitor
            // those are virtualised unless the process asks for awareness explicitly.
            try { WinApi.SetProcessDpiAwareness(2); }
            catch
            {
                // Fall back to the legacy API on systems without SetProcessDpiAwareness.
                try { WinApi.SetProcessDPIAware(); }
                catch { }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Registered before any window or Office call, so it applies to all COM calls on this
            // STA thread.
            OleMessageFilter.Register();

            Settings.Load();
            // Settings load before KeyBindings and before the editor or tray is created, since
            // both read them while starting.
            KeyBindings.Load();

            // A file passed on the command line becomes a new editable capture.
            if (args != null && args.Length > 0 && System.IO.File.Exists(args[0]))
            {
                Application.Run(new EditorForm(args[0]));
                return;
            }

            bool createdNew;
            // A Local\ name limits the guard to the current session; other sessions may each run
            // their own tray.
            using (var mutex = new Mutex(true, "Local\\WindowCapture.TrayInstance", out createdNew))
            {
                // The using block keeps the mutex owned for as long as Application.Run lasts.
                if (!createdNew)
                {
                    MessageBox.Show("WindowCapture уже запущен — значок находится в области уведомлений, рядом с часами.", "WindowCapture", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                WelcomeForm.ShowIfFirstRun();
                Application.Run(new TrayApp());
            }
        }
    }
}
