/*
 * Runs the program as a tray-icon application: the constructor builds a hidden helper form, the
 * capture Controller, a context menu and the notification icon, then routes Controller status text
 * into the icon's tooltip. The hidden form gives the process a window handle on which other
 * threads can queue work through BeginInvoke. Menu items open modal dialogs, the usage cheat-sheet
 * or the hint reset, and Exit releases the AI service, icon and controller before ending the
 * message loop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Native;
using WindowCapture.UI;

namespace WindowCapture.App
{
    public class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Assigned in the constructor, so it is null until a TrayApp exists and points at the most
        /// recently constructed one afterwards.
        /// </summary>
        private static TrayApp instance;
        public static TrayApp Instance
        {
            get { return instance; }
        }

        private NotifyIcon trayIcon;
        private Controller controller;
        private ContextMenuStrip contextMenu;
        private Form hiddenForm;

        /// <summary>
        /// Also reports true when no hidden form exists, so callers treat a half-built or torn-down
        /// tray the same way.
        /// </summary>
        public bool IsDisposed
        {
            get { return hiddenForm == null || hiddenForm.IsDisposed; }
        }

        /// <summary>
        /// Queues the delegate only while the hidden form has a live handle; otherwise nothing is
        /// queued and null comes back, so callers must check the result.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method)
        {
            if (hiddenForm != null && hiddenForm.IsHandleCreated && !hiddenForm.IsDisposed)
            {
                return hiddenForm.BeginInvoke(method);
            }
            return null;
        }

        public TrayApp()
        {
            instance = this;
            // Show followed by Hide forces the window handle to be created, which the
            // IsHandleCreated check in BeginInvoke depends on; the form is 1x1, borderless, kept
            // off the taskbar and placed at (-1000,-1000) for that brief Show.
            hiddenForm = new Form();
            hiddenForm.ShowInTaskbar = false;
            hiddenForm.FormBorderStyle = FormBorderStyle.None;
            hiddenForm.Size = new Size(1, 1);
            hiddenForm.StartPosition = FormStartPosition.Manual;
            hiddenForm.Location = new Point(-1000, -1000);
            hiddenForm.Show();
            hiddenForm.Hide();

            // Controller's constructor raises its first status before this subscription exists, so
            // the initial tooltip text is set directly below rather than through
            // Controller_StatusChanged.
            controller = new Controller();
            controller.StatusChanged += Controller_StatusChanged;

            // Each item is bound to one handler; the "-" entries become separators.
            contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("Как пользоваться", null, OnAbout);
            contextMenu.Items.Add("Показать подсказки заново", null, OnResetHints);
            contextMenu.Items.Add("-");
            contextMenu.Items.Add("Подписка", null, OnSubscription);
            contextMenu.Items.Add("Настройки", null, OnSettings);
            contextMenu.Items.Add("-");
            contextMenu.Items.Add("Выход", null, OnExit);

            trayIcon = new NotifyIcon();
            trayIcon.Icon = CreateIcon();
            trayIcon.ContextMenuStrip = contextMenu;
            trayIcon.Visible = true;
            trayIcon.Text = "Autoformat\nНажмите " + Models.Settings.ActivationKeyName + " для снимка";
            // Double-clicking the icon opens the same settings dialog as the menu item, passing a
            // null sender.
            trayIcon.DoubleClick += (s, e) => OnSettings(null, EventArgs.Empty);

            // The silent licence check runs once at start-up; its outcome reaches the tray's text
            // through the same path as the controller's status.
            Integration.AiService.RefreshLicenseAsync(r => Controller_StatusChanged(Integration.AiService.StatusLine()));
        }

        /// <summary>
        /// Draws a 32x32 glyph in one blue on a transparent background: an outlined rectangle, a
        /// filled circle inside it and a small filled tab above its right side, then turns the
        /// bitmap into an Icon.
        /// </summary>
        private Icon CreateIcon()
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    using (Pen pen = new Pen(Color.FromArgb(0, 120, 215), 2))
                    {
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
                        {
                            g.DrawRectangle(pen, 4, 8, 24, 18);
                            g.FillEllipse(brush, 11, 12, 10, 10);
                            g.FillRectangle(brush, 20, 4, 6, 4);
                        }
                    }
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
        }

        /// <summary>
        /// Keeps the fixed first tooltip line and replaces only the second line with the new
        /// status; does nothing before the icon exists.
        /// </summary>
        private void Controller_StatusChanged(string status)
        {
            if (trayIcon != null)
            {
                trayIcon.Text = "Autoformat\n" + status;
            }
        }

        public static void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 2000)
        {
            // Error and Warning both get the error styling of the toast; Info and None do not.
            bool isError = icon == ToolTipIcon.Error || icon == ToolTipIcon.Warning;

            // Toasts may be requested from other threads; they are marshalled onto the UI thread
            // before showing, through the tray's hidden form or, when the editor runs without the
            // tray, through the active form.
            Integration.UiThread.Post(() => ToastNotification.Show(title, message, isError));
        }

        private void OnSubscription(object sender, EventArgs e)
        {
            using (SubscriptionForm f = new SubscriptionForm())
            {
                f.ShowDialog();
            }
        }

        private void OnSettings(object sender, EventArgs e)
        {
            controller.ShowSettings();
        }

        private void OnAbout(object sender, EventArgs e)
        {
            // Full printable cheat-sheet — always the whole thing, regardless of
            // the on-screen hint mode.
            string trigger = Models.Settings.ActivationKeyName;
            // The key name is read each time the dialog opens, so the text follows a changed
            // activation key.
            MessageBox.Show(
"Как сделать рисунок для отчёта\n" +
"──────────────────────────────\n" +
"1. Нажмите и держите " + trigger + " — экран замрёт, область под курсором подсветится.\n" +
"2. Щёлкните левой кнопкой — область откроется в редакторе.\n" +
"3. Нарисуйте, что нужно, и нажмите Ctrl+Пробел — рисунок с описанием\n" +
"   и подписью «Рисунок N — …» встанет в открытый документ Word.\n" +
"\n" +
"Во время выбора области (держа " + trigger + ")\n" +
"──────────────────────────────\n" +
"ЛКМ                снять подсвеченную область\n" +
"ЛКМ протяжка       добавить ещё области\n" +
"ПКМ протяжка       выделить свой прямоугольник\n" +
"ПКМ + ЛКМ          найти медиа на странице\n" +
"СКМ                выбрать окно целиком\n" +
"Колесо             расширить или сузить область\n" +
"Отпустить " + trigger + "        отмена\n" +
"\n" +
"В редакторе\n" +
"──────────────────────────────\n" +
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
trigger + "                найти области внутри снимка\n" +
"Ctrl+колесо        масштаб\n" +
"Ctrl+Z             отменить\n" +
"Ctrl+S             сохранить в файл\n" +
"Esc                закрыть\n" +
"\n" +
"F1 в любой момент показывает или прячет подсказки на экране.",
                "WindowCapture — как пользоваться", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OnResetHints(object sender, EventArgs e)
        {
            // Zeroing the seen count, re-enabling hints and saving makes the change persist before
            // the confirmation toast appears.
            Models.Settings.HintsSeenCount = 0;
            Models.Settings.ShowHints = true;
            Models.Settings.Save();
            ShowNotification("Подсказки включены", "Полная шпаргалка снова будет видна при съёмке.", ToolTipIcon.Info, 2000);
        }

        private void OnExit(object sender, EventArgs e)
        {
            // A failure while releasing the AI service is swallowed so the rest of the shutdown
            // still runs.
            try { Integration.AiService.Release(); } catch { }
            // The icon is hidden first, then the controller is disposed, which removes its
            // keyboard hook, and only then does Application.Exit end the message loop.
            trayIcon.Visible = false;
            if (controller != null) controller.Dispose();
            Application.Exit();
        }

        /// <summary>
        /// Managed parts are released only when disposing is true, and each is skipped when it was
        /// never created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (trayIcon != null) trayIcon.Dispose();
                if (controller != null) controller.Dispose();
                if (contextMenu != null) contextMenu.Dispose();
                if (hiddenForm != null) hiddenForm.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
