/*
 * Runs an action on the UI thread where possible: it is queued with BeginInvoke on the live
 * TrayApp instance, else on the active form when called off that form's thread, and otherwise run
 * synchronously on the calling thread.
 */
using System;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using WindowCapture.App;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Обёртка для безопасного вызова со всех потоков
    /// </summary>
    public static class UiThread
    {
        public static void Post(Action action)
        {
            if (action == null) return;
            TrayApp app = TrayApp.Instance;
            if (app != null && !app.IsDisposed && app.BeginInvoke(action) != null) return;
            try
            {
                Form af = Form.ActiveForm;
                if (af != null && af.IsHandleCreated && !af.IsDisposed && af.InvokeRequired)
                {
                    af.BeginInvoke(action);
                    return;
                }
            }
            catch { }
            action();
        }
    }
}
