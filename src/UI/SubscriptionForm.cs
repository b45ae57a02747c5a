/*
 * Shows and changes the subscription kept in LicenseInfo.Instance, inside a borderless dark
 * window. Each server call runs on a thread-pool worker through Run. Its result comes back to the
 * UI thread through UiThread.Post, where the shared busy flag is cleared and Render redraws every
 * control from the license, the poll timer and an optional status override. Browser login asks the
 * backend for a device code, opens the verify page, then polls on a WinForms timer until the
 * service answers approved, denied or expired, or until the local deadline passes. Manual key
 * entry stores the key before checking it and puts the previous key back if the check fails, while
 * a device-busy answer from a check reveals the takeover button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// Окно подписки. Вход идёт через сайт: программа открывает браузер, пользователь
    /// нажимает «подтвердить», и окно само переходит в состояние подключено. Ручной
    /// ввод ключа остался раскрывающейся опцией для тех, кто не хочет выходить в браузер.
    ///
    /// Перенос подписки между компьютерами — отдельная кнопка «Перенести сюда», которая
    /// появляется, когда сервис сообщает, что подписка занята другим устройством.
    /// </summary>
    public class SubscriptionForm : Form
    {
        /// <summary>
        /// Side margin in pixels. Controls that span a full row take their width as Width - Pad *
        /// 2, which is 480 - 48 = 432 at the initial size.
        /// </summary>
        private const int Pad = 24;

        /// <summary>
        /// Shared palette. Line also draws the title and bottom separators and the outer frame, and
        /// Border frames the plain buttons.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(26, 28, 33);
        private static readonly Color Card = Color.FromArgb(34, 37, 44);
        private static readonly Color Field = Color.FromArgb(42, 46, 54);
        private static readonly Color Line = Color.FromArgb(56, 61, 71);
        private static readonly Color Border = Color.FromArgb(98, 103, 113);
        private static readonly Color Ink = Color.FromArgb(232, 235, 239);
        private static readonly Color Dim = Color.FromArgb(139, 147, 159);
        private static readonly Color Accent = Color.FromArgb(80, 200, 255);
        private static readonly Color Good = Color.FromArgb(99, 194, 155);
        private static readonly Color Bad = Color.FromArgb(226, 110, 100);
        private static readonly Color Warn = Color.FromArgb(226, 170, 90);

        private Label lblTitle;
        private Label lblPlan;
        private Label lblStatus;
        private Label lblHint;
        private Button btnLogin;
        private Button btnRefresh;
        private Button btnTakeover;
        private Button btnDisconnect;
        private Button btnClose;
        private LinkLabel lnkManual;
        private LinkLabel lnkSite;
        private Panel keyPanel;
        private TextBox txtKey;
        private Button btnApplyKey;
        /// <summary>
        /// Exists only while browser login is pending. Render treats a non-null, enabled timer as
        /// the polling state, so StopPolling must null it for the window to leave that state.
        /// </summary>
        private System.Windows.Forms.Timer pollTimer;

        /// <summary>Код устройства для входа, выданный сервисом.</summary>
        private string linkDeviceCode;
        /// <summary>
        /// Local time after which Poll gives up on its own, even if the service never answers
        /// expired.
        /// </summary>
        private DateTime linkDeadline;
        /// <summary>
        /// Tick period for polling. StartLink replaces it with the server's value, but never with
        /// less than 2 seconds.
        /// </summary>
        private int pollIntervalSeconds = 3;
        /// <summary>
        /// True while a server request is in flight. Render disables buttons from it, and Poll
        /// skips a tick rather than start a second request.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Drag state for the custom title bar. dragStart is the cursor position inside the bar at
        /// the moment the left button went down.
        /// </summary>
        private bool dragging;
        private Point dragStart;

        /// <summary>
        /// Build must run before Render, because Render reads the controls that Build creates. The
        /// first server check waits for Shown, so it starts only once the window is on screen.
        /// </summary>
        public SubscriptionForm()
        {
            Text = "Подписка";
            FormBorderStyle = FormBorderStyle.None;
            // Set before Build, since the sizes and positions computed there come from Width. With
            // no border, Width equals this client width.
            ClientSize = new Size(480, 400);
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            DoubleBuffered = true;
            // Lets the form see key presses before the focused child control, so Escape closes the
            // window even while typing in the key box.
            KeyPreview = true;

            Build();
            Render();

            Shown += delegate { RefreshFromServer(); };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) Close();
            };
        }

        // =====================================================================
        // Building
        // =====================================================================

        private void Build()
        {
            // Title bar — без системной рамки, поэтому окно делаем перетаскиваемым само.
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Bg };
            // Stores the grab point in bar coordinates. The bar moves with the form, so each later
            // MouseMove measures the cursor from that same point inside the bar.
            bar.MouseDown += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) { dragging = true; dragStart = e.Location; }
            };
            bar.MouseMove += delegate(object s, MouseEventArgs e)
            {
                // Shifts the form by the cursor's offset from the grab point. For example, grabbed
                // at (100,20) with the cursor now at (110,25), the form moves 10 right and 5 down.
                if (dragging) Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
            };
            bar.MouseUp += delegate { dragging = false; };
            // Draws a one-pixel separator along the bottom edge of the bar.
            bar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (SolidBrush line = new SolidBrush(Line))
                    e.Graphics.FillRectangle(line, 0, bar.Height - 1, bar.Width, 1);
            };
            Controls.Add(bar);

            lblTitle = new Label
            {
                Text = "Подписка",
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Ink,
                AutoSize = true,
                Location = new Point(Pad, 11),
                BackColor = Color.Transparent,
            };
            bar.Controls.Add(lblTitle);

            // Placed from Width and anchored right, so it stays at the right edge of the bar.
            btnClose = MakeButton("✕", 32, 26);
            btnClose.Location = new Point(Width - Pad - 32, 7);
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(96, 226, 110, 100);
            btnClose.Click += delegate { Close(); };
            bar.Controls.Add(btnClose);

            // Running vertical position for the stacked content. Each block adds its own height
            // plus a small gap.
            int y = 62;

            lblPlan = new Label
            {
                Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                ForeColor = Ink,
                AutoSize = false,
                Size = new Size(Width - Pad * 2, 30),
                Location = new Point(Pad, y),
                BackColor = Color.Transparent,
            };
            Controls.Add(lblPlan);
            y += 36;

            lblStatus = new Label
            {
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Dim,
                // Фиксированная высота двух строк — иначе длинный текст задевал
                // за «Войти через сайт» и смотрелось как поехавшая вёрстка.
                AutoSize = false,
                Size = new Size(Width - Pad * 2, 60),
                Location = new Point(Pad, y),
                BackColor = Color.Transparent,
            };
            Controls.Add(lblStatus);
            y += 64;

            btnLogin = MakePrimary("Войти через сайт", Width - Pad * 2, 44);
            btnLogin.Location = new Point(Pad, y);
            btnLogin.Click += delegate { StartLink(); };
            Controls.Add(btnLogin);

            // Takes the same spot as btnLogin. Render always hides it, and only the device-busy
            // branch of RefreshFromServer shows it, hiding login at the same time.
            btnTakeover = MakePrimary("Перенести подписку сюда", Width - Pad * 2, 44);
            btnTakeover.Location = new Point(Pad, y);
            btnTakeover.Visible = false;
            btnTakeover.Click += delegate { Takeover(); };
            Controls.Add(btnTakeover);
            y += 52;

            lblHint = new Label
            {
                Font = new Font("Segoe UI", 9f),
                ForeColor = Dim,
                AutoSize = false,
                Size = new Size(Width - Pad * 2, 34),
                Location = new Point(Pad, y),
                BackColor = Color.Transparent,
            };
            Controls.Add(lblHint);
            y += 38;

            // Toggles the manual key panel and focuses the key box when the panel opens.
            lnkManual = MakeLink("У меня есть ключ подписки");
            lnkManual.Location = new Point(Pad, y);
            lnkManual.Click += delegate
            {
                keyPanel.Visible = !keyPanel.Visible;
                if (keyPanel.Visible) txtKey.Focus();
            };
            Controls.Add(lnkManual);
            y += 24;

            // Starts hidden. Render also collapses it whenever the toggle link is hidden.
            keyPanel = new Panel
            {
                Location = new Point(Pad, y),
                Size = new Size(Width - Pad * 2, 44),
                BackColor = Bg,
                Visible = false,
            };
            Controls.Add(keyPanel);

            // Leaves 106 pixels of the panel for the 100-pixel apply button plus a 6-pixel gap.
            // Input is forced to upper case and limited to 32 characters.
            txtKey = new TextBox
            {
                Font = new Font("Consolas", 11f),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Field,
                ForeColor = Ink,
                Location = new Point(0, 0),
                Size = new Size(keyPanel.Width - 106, 30),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 32,
            };
            // Enter applies the key. SuppressKeyPress stops the text box from also handling the
            // keystroke.
            txtKey.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ApplyKey(); }
            };
            keyPanel.Controls.Add(txtKey);

            btnApplyKey = MakeButton("Подключить", 100, 30);
            btnApplyKey.Location = new Point(keyPanel.Width - 100, 0);
            btnApplyKey.Click += delegate { ApplyKey(); };
            keyPanel.Controls.Add(btnApplyKey);

            // Docked at the bottom. Its separator is inset by Pad on both sides.
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Bg };
            bottom.Paint += delegate(object s, PaintEventArgs e)
            {
                using (SolidBrush line = new SolidBrush(Line))
                    e.Graphics.FillRectangle(line, Pad, 0, bottom.Width - Pad * 2, 1);
            };
            Controls.Add(bottom);

            btnRefresh = MakeButton("Проверить", 110, 32);
            btnRefresh.Location = new Point(Pad, 14);
            btnRefresh.Click += delegate { RefreshFromServer(); };
            bottom.Controls.Add(btnRefresh);

            btnDisconnect = MakeButton("Отключить здесь", 140, 32);
            // Sits right of the refresh button: Pad + 110 pixels of width + an 8-pixel gap.
            btnDisconnect.Location = new Point(Pad + 118, 14);
            btnDisconnect.Click += delegate { Disconnect(); };
            bottom.Controls.Add(btnDisconnect);

            lnkSite = MakeLink("Тарифы и оплата");
            // Anchored right, with text right-aligned inside a fixed 120-pixel box so it ends at
            // the right margin.
            lnkSite.Location = new Point(bottom.Width - Pad - 120, 20);
            lnkSite.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lnkSite.AutoSize = false;
            lnkSite.Size = new Size(120, 20);
            lnkSite.TextAlign = ContentAlignment.MiddleRight;
            lnkSite.Click += delegate { OpenUrl("https://subscriptions.example/tariff"); };
            bottom.Controls.Add(lnkSite);
        }

        /// <summary>Прямоугольная кнопка в духе Проводника: серый фон, острые края, чёткая рамка.</summary>
        private Button MakeButton(string text, int w, int h)
        {
            Button b = new Button
            {
                Text = text,
                Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                BackColor = Card,
                ForeColor = Ink,
                Font = new Font("Segoe UI", 9f),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
            };
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Field;
            return b;
        }

        /// <summary>
        /// Starts from MakeButton, then replaces font and colors for the accented main actions.
        /// </summary>
        private Button MakePrimary(string text, int w, int h)
        {
            Button b = MakeButton(text, w, h);
            b.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            b.BackColor = Color.FromArgb(28, 96, 128);
            b.ForeColor = Color.White;
            b.FlatAppearance.BorderColor = Accent;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(34, 116, 154);
            return b;
        }

        /// <summary>
        /// Visited color equals the normal color, so a link looks the same after it has been
        /// clicked.
        /// </summary>
        private LinkLabel MakeLink(string text)
        {
            return new LinkLabel
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 9f),
                LinkColor = Dim,
                ActiveLinkColor = Accent,
                VisitedLinkColor = Dim,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = Color.Transparent,
            };
        }

        /// <summary>
        /// Draws a one-pixel frame around the borderless window. Using Width - 1 and Height - 1
        /// keeps the right and bottom lines inside the surface.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(Line))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        // =====================================================================
        // State
        // =====================================================================

        private void Render(string overrideStatus = null, Color? statusColor = null)
        {
            // Recomputes visibility, enablement and texts from the license, the timer and busy.
            // overrideStatus replaces the status text only outside polling. For a connected key,
            // statusColor falls back to Dim when it is not given.
            LicenseInfo lic = LicenseInfo.Instance;
            bool polling = pollTimer != null && pollTimer.Enabled;

            // Перенос виден только по запросу сервиса, из обычного состояния его не показываем.
            btnTakeover.Visible = false;

            btnLogin.Visible = !polling;
            btnLogin.Enabled = !busy;
            // Refresh needs a stored key, because RefreshFromServer without one only re-renders.
            btnRefresh.Enabled = !busy && lic.HasKey;
            btnDisconnect.Visible = lic.HasKey && !polling;
            lnkManual.Visible = !lic.HasKey && !polling;
            // Collapses the key panel whenever its toggle link is hidden, such as during polling
            // or after a key is connected.
            if (!lnkManual.Visible) keyPanel.Visible = false;

            if (polling)
            {
                lblPlan.Text = "Подтвердите вход";
                lblPlan.ForeColor = Ink;
                // Remaining time, clamped at zero. For example, 125 seconds left reads as 2 min 05
                // s through /60 and a zero-padded %60. It updates only when Render runs, which
                // Poll does after each answer.
                int secondsLeft = (int)Math.Max(0, (linkDeadline - DateTime.Now).TotalSeconds);
                lblStatus.ForeColor = Dim;
                lblStatus.Text = "В браузере открылась страница входа. Подтвердите там,\nи программа подключится сама — ключ вводить не нужно."
                    + "\n" + "Осталось" + " " + (secondsLeft / 60) + " " + "мин" + " "
                    + (secondsLeft % 60).ToString("00") + " " + "с.";
                lblHint.Text = "Браузер не открылся? Нажмите «Войти» ещё раз.";
                // The polling view returns early, so any override text passed in is ignored.
                return;
            }

            if (!lic.HasKey)
            {
                lblPlan.Text = "Подписка не подключена";
                lblPlan.ForeColor = Ink;
                lblStatus.ForeColor = Dim;
                lblStatus.Text = overrideStatus
                    ?? "Без подписки снимки, разметка и вставка в Word работают,\nа описания и подписи к рисункам — нет.";
                if (statusColor.HasValue) lblStatus.ForeColor = statusColor.Value;
                lblHint.Text = "Войти можно с любого компьютера — подписка привяжется к этому.";
            }
            else
            {
                // Falls back to a generic title when the license has no plan title.
                lblPlan.Text = string.IsNullOrEmpty(lic.PlanTitle)
                    ? "Подписка подключена" : lic.PlanTitle;
                lblPlan.ForeColor = Ink;
                if (overrideStatus != null)
                {
                    lblStatus.ForeColor = statusColor ?? Dim;
                    lblStatus.Text = overrideStatus;
                }
                else
                {
                    lblStatus.ForeColor = Dim;
                    string line = lic.StatusLine();
                    // Expiry and device lines are appended only when they are present, each on its
                    // own line.
                    string until = string.IsNullOrEmpty(lic.ValidUntil)
                        ? "" : "\n" + "Действует до" + " " + lic.ValidUntil + ".";
                    string who = string.IsNullOrEmpty(lic.DeviceLabel)
                        ? "" : "\nЭтот компьютер: " + lic.DeviceLabel + ".";
                    lblStatus.Text = (string.IsNullOrEmpty(line)
                        ? "Подписка активна." : line) + until + who;
                }
                // Hidden once a key exists, overriding the earlier visibility rule.
                btnLogin.Visible = false;
                lblHint.Text =
                    "Подписка работает на одном компьютере одновременно.\nПеренести на другой — один клик, число машин не ограничено.";
            }
        }

        /// <summary>
        /// Sets busy before rendering, so the disabled buttons and the progress text appear
        /// together. Clearing it re-renders the default status.
        /// </summary>
        private void SetBusy(bool value, string what)
        {
            busy = value;
            if (value) Render(what, Dim);
            else Render();
        }

        // =====================================================================
        // Browser login
        // =====================================================================

        private void StartLink()
        {
            SetBusy(true, "Соединяюсь с сервисом…");

            // The request runs off the UI thread, and every control update goes through
            // UiThread.Post.
            Run(delegate
            {
                ServerBackend.Result r = ServerBackend.LinkStart();
                UiThread.Post(delegate
                {
                    // Cleared directly rather than through SetBusy, so the Render that follows can
                    // still carry an error message.
                    busy = false;
                    // An answer counts as a failure when it is not Ok, and also when it lacks a
                    // device code.
                    if (!r.Ok || string.IsNullOrEmpty(r.LinkDeviceCode))
                    {
                        Render(r.Message ?? "Не удалось начать вход. Попробуйте ещё раз.", Bad);
                        return;
                    }

                    linkDeviceCode = r.LinkDeviceCode;
                    // Floors the interval at 2 seconds: a server value of 1 becomes 2, and 5 stays
                    // 5.
                    pollIntervalSeconds = Math.Max(2, r.LinkIntervalSeconds);
                    // Uses 900 seconds (15 minutes) when the server gives zero or a negative
                    // lifetime.
                    linkDeadline = DateTime.Now.AddSeconds(r.LinkExpiresInSeconds > 0 ? r.LinkExpiresInSeconds : 900);

                    // Код пользователя добавляем к адресу, чтобы его не нужно было вписывать.
                    string url = r.LinkVerifyUrl;
                    if (string.IsNullOrEmpty(url)) url = "https://subscriptions.example/link";
                    // Joins the code with & when the URL already has a query, and with ?
                    // otherwise. EscapeDataString keeps special characters in the code from
                    // breaking the query.
                    if (!string.IsNullOrEmpty(r.LinkUserCode))
                        url += (url.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(r.LinkUserCode);
                    OpenUrl(url);

                    // Starts the timer only after the browser has been asked to open. The first
                    // Poll runs one interval later.
                    StartPolling();
                });
            });
        }

        /// <summary>
        /// Stops any earlier timer first, so repeated logins never leave two timers ticking. The
        /// final Render switches the window into the polling view.
        /// </summary>
        private void StartPolling()
        {
            StopPolling();
            pollTimer = new System.Windows.Forms.Timer { Interval = pollIntervalSeconds * 1000 };
            pollTimer.Tick += delegate { Poll(); };
            pollTimer.Start();
            Render();
        }

        /// <summary>
        /// Does nothing when no timer exists. Afterwards, Render no longer sees polling.
        /// </summary>
        private void StopPolling()
        {
            if (pollTimer == null) return;
            pollTimer.Stop();
            pollTimer.Dispose();
            pollTimer = null;
        }

        private void Poll()
        {
            // Checks the local deadline before anything else, so expiry is shown even if the
            // service cannot be reached.
            if (DateTime.Now > linkDeadline)
            {
                StopPolling();
                Render("Время на подтверждение истекло. Нажмите «Войти» ещё раз.", Warn);
                return;
            }
            // Skips this tick while a request is still pending; the timer keeps ticking.
            if (busy) return;
            busy = true;

            // Captures the device code so the worker asks about this poll's code, even if a new
            // login replaces the field.
            string code = linkDeviceCode;
            Run(delegate(object state)
            {
                ServerBackend.Result r = ServerBackend.LinkPoll(code);
                UiThread.Post(delegate
                {
                    busy = false;

                    // A failed request leaves the timer running, and the next tick tries again.
                    if (!r.Ok)
                    {
                        // Временная сетевая ошибка: просто ждём следующей попытки.
                        Render();
                        return;
                    }

                    // Stops polling, shows success, then calls RefreshFromServer, which checks the
                    // server again only if a key is now stored.
                    if (r.LinkState == "approved")
                    {
                        StopPolling();
                        Render("Подписка подключена.", Good);
                        RefreshFromServer();
                    }
                    else if (r.LinkState == "denied")
                    {
                        StopPolling();
                        Render("Вход отклонён на сайте.", Bad);
                    }
                    else if (r.LinkState == "expired")
                    {
                        StopPolling();
                        Render("Время на подтверждение истекло. Нажмите «Войти» ещё раз.", Warn);
                    }
                    else
                    {
                        // Any other state means still waiting. Render refreshes the countdown.
                        Render();
                    }
                });
            });
        }

        // =====================================================================
        // Manual key and devices
        // =====================================================================

        private void ApplyKey()
        {
            // Trims the input and rejects anything under 8 characters without contacting the
            // server. For example, a 7-character entry only shows a warning.
            string key = (txtKey.Text ?? "").Trim();
            if (key.Length < 8)
            {
                Render("Ключ выглядит слишком коротким. Скопируйте его целиком.", Warn);
                return;
            }

            LicenseInfo lic = LicenseInfo.Instance;
            // CheckLicense takes no key argument, so the new key is stored first. previous keeps
            // the old key for the rollback below.
            string previous = lic.Key;
            lic.Key = key;
            lic.Save();

            SetBusy(true, "Проверяю ключ…");

            Run(delegate(object state)
            {
                ServerBackend.Result r = ServerBackend.CheckLicense();
                UiThread.Post(delegate
                {
                    busy = false;
                    if (r.Ok)
                    {
                        // On success, the key box is emptied and the panel collapsed.
                        keyPanel.Visible = false;
                        txtKey.Text = "";
                        Render("Подписка подключена.", Good);
                        return;
                    }

                    // Restores and saves the earlier key, so a wrong entry does not replace a
                    // working one.
                    lic.Key = previous;
                    lic.Save();
                    Render(r.Message ?? "Ключ не подошёл.", Bad);
                });
            });
        }

        /// <summary>
        /// Without a stored key, this only re-renders and makes no network call.
        /// </summary>
        private void RefreshFromServer()
        {
            LicenseInfo lic = LicenseInfo.Instance;
            if (!lic.HasKey)
            {
                Render();
                return;
            }

            SetBusy(true, "Проверяю подписку…");

            Run(delegate
            {
                ServerBackend.Result r = ServerBackend.CheckLicense();
                UiThread.Post(delegate
                {
                    busy = false;
                    if (r.Ok)
                    {
                        Render();
                        return;
                    }

                    // Render always hides the takeover button, so it has to be shown after that
                    // call for it to stay visible.
                    if (r.Status == ServerBackend.Status.DeviceBusy)
                    {
                        // Кнопка переноса появляется только по запросу сервиса и только
                        // на этом экране — из обычного состояния перенос не доступен.
                        Render(r.Message, Warn);
                        btnLogin.Visible = false;
                        btnTakeover.Visible = true;
                        return;
                    }

                    // Any other failure shows the service's message, or a default one, in the
                    // error color.
                    Render(r.Message ?? "Сервис не ответил.", Bad);
                });
            });
        }

        /// <summary>
        /// Calls ServerBackend.Rephrase with an empty list and true, then lets RefreshFromServer
        /// decide what the window shows.
        /// </summary>
        private void Takeover()
        {
            SetBusy(true, "Переношу подписку сюда…");

            Run(delegate
            {
                ServerBackend.Result r = ServerBackend.Rephrase(
                    new System.Collections.Generic.List<string>(), true);
                UiThread.Post(delegate
                {
                    // Cleared first so that, if no key is stored, the plain Render in
                    // RefreshFromServer leaves the buttons enabled.
                    busy = false;
                    RefreshFromServer();
                });
            });
        }

        private void Disconnect()
        {
            // Button2 makes No the default, so pressing Enter keeps the subscription.
            DialogResult r = MessageBox.Show(
                "Отключить подписку на этом компьютере?" + "\n\n"
                + "Ключ будет забыт здесь, а сама подписка останется — её можно\nподключить снова на этом или другом компьютере.",
                "Подписка", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;

            // Runs only after an explicit Yes. AiService.Release is called before the local
            // license is cleared.
            AiService.Release();
            LicenseInfo.Instance.Clear();
            Render("Подписка отключена на этом компьютере.", Dim);
        }

        // =====================================================================

        private static void Run(WaitCallback work)
        {
            // Queues work on the thread pool. The callback must not touch controls directly, which
            // is why every caller posts back through UiThread.Post.
            ThreadPool.QueueUserWorkItem(work);
        }

        private static void OpenUrl(string url)
        {
            // Any failure to launch the browser is swallowed. The polling hint asks the user to
            // press login again.
            try { Process.Start(url); }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops and disposes the timer, so no Poll tick runs after the window has closed.
            StopPolling();
            base.OnFormClosed(e);
        }
    }
}
