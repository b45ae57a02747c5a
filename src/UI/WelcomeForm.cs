/*
 * Builds a borderless dark window that lists the steps of making a figure and closes on its
 * button, on Enter or on Escape. The first step names the key held in Settings.ActivationKeyName.
 * The constructor is private, so ShowIfFirstRun is the only way to open the window: it checks
 * Settings.FirstRunDone, shows the form modally, then sets the flag and saves Settings. Controls
 * are placed down a running y coordinate, so each step label pushes the ones below it down by its
 * own wrapped height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// Dark window shown once, on the first start, with the three steps of making a figure.
    /// </summary>
    public class WelcomeForm : Form
    {
        /// <summary>
        /// Palette for this form only; AccentHover is the lighter shade the start button takes
        /// while the mouse is over it.
        /// </summary>
        private static readonly Color DarkBg = Color.FromArgb(30, 30, 34);
        private static readonly Color DarkPanel = Color.FromArgb(40, 40, 45);
        private static readonly Color AccentColor = Color.FromArgb(86, 156, 214);
        private static readonly Color AccentHover = Color.FromArgb(100, 170, 230);
        private static readonly Color TextColor = Color.FromArgb(230, 230, 230);
        private static readonly Color DimTextColor = Color.FromArgb(140, 140, 140);
        private static readonly Color BorderColor = Color.FromArgb(60, 60, 65);

        /// <summary>
        /// Shows the window modally while Settings.FirstRunDone is false; however it is closed,
        /// FirstRunDone is then set and saved, so it never shows again.
        /// </summary>
        public static void ShowIfFirstRun()
        {
            if (Settings.FirstRunDone) return;
            // ShowDialog does not dispose a form when it closes, so the using block releases it
            // once the dialog returns.
            using (var form = new WelcomeForm())
            {
                form.ShowDialog();
            }
            // The flag is set only after ShowDialog returns, so if the dialog throws, FirstRunDone
            // stays false and the window comes back on the next start.
            Settings.FirstRunDone = true;
            Settings.Save();
        }

        private WelcomeForm()
        {
            Text = "WindowCapture";
            // With no system frame there is no caption to drag or close by, so the custom title
            // bar, the start button and Escape take over those roles.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Shown before the tray exists, so the taskbar button is the only way back to it.
            ShowInTaskbar = true;
            BackColor = DarkBg;
            Size = new Size(540, 340);
            // Cuts flicker when the Paint handler at the end redraws the one-pixel frame.
            DoubleBuffered = true;

            var titleBar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = DarkPanel };
            var lblTitle = new Label
            {
                Text = "Добро пожаловать в WindowCapture",
                ForeColor = TextColor,
                Font = new Font("Segoe UI Semibold", 11),
                Location = new Point(16, 10),
                AutoSize = true
            };
            titleBar.Controls.Add(lblTitle);
            Controls.Add(titleBar);
            // The label lies over part of the panel and gets the mouse events there, so both are
            // passed to let the window be moved from either one.
            SettingsDialog.MakeDraggable(this, titleBar);
            SettingsDialog.MakeDraggable(this, lblTitle);

            const int margin = 24;
            // 56 is the 40-pixel title bar plus a 16-pixel gap.
            int y = 56;
            var lblHead = new Label
            {
                Text = "Как сделать рисунок для отчёта",
                ForeColor = AccentColor,
                Font = new Font("Segoe UI Semibold", 10.5f),
                Location = new Point(margin, y),
                AutoSize = true
            };
            Controls.Add(lblHead);
            y += 34;

            // Read when the form is built, so the first step names whatever activation key
            // Settings holds at that moment.
            string trigger = Settings.ActivationKeyName;
            string[] steps =
            {
                "Нажмите и держите " + trigger + " — экран замрёт, область под курсором подсветится.",
                "Щёлкните левой кнопкой — область откроется в редакторе.",
                "Нарисуйте, что нужно, и нажмите Ctrl+Пробел — рисунок с описанием и подписью «Рисунок N — …» встанет в открытый документ Word."
            };
            var stepFont = new Font("Segoe UI", 10);
            // Text starts 34 pixels right of the margin, which leaves room for the 24-pixel number
            // badge and a 10-pixel gap; with the form 540 wide, textWidth is 540 - 58 - 24 = 458.
            int textX = margin + 34;
            int textWidth = Width - textX - margin;
            for (int i = 0; i < steps.Length; i++)
            {
                var lblNumber = new Label
                {
                    Text = (i + 1).ToString(),
                    ForeColor = Color.White,
                    BackColor = AccentColor,
                    Font = new Font("Segoe UI Semibold", 10),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Location = new Point(margin, y),
                    Size = new Size(24, 24)
                };
                Controls.Add(lblNumber);

                // Each step is as tall as its wrapped text, so the next one starts right below it.
                int height = TextRenderer.MeasureText(steps[i], stepFont, new Size(textWidth, 0),
                    TextFormatFlags.WordBreak).Height;
                var lblStep = new Label
                {
                    Text = steps[i],
                    ForeColor = TextColor,
                    Font = stepFont,
                    Location = new Point(textX, y + 2),
                    Size = new Size(textWidth, Math.Max(24, height + 4))
                };
                Controls.Add(lblStep);
                // The label is 4 pixels taller than the measured text and the row 14 pixels
                // taller, with floors of 24 and 34 so a one-line step still fits its badge; a
                // measured height of 40 gives a 44-pixel label and moves y down by 54.
                y += Math.Max(34, height + 14);
            }

            // Fixed at 36 pixels high, it spans the width between the margins (540 - 48 = 492) and
            // sits 4 pixels below the last step.
            var lblTray = new Label
            {
                Text = "Программа ждёт в области уведомлений, рядом с часами: там же «Как пользоваться» и «Настройки».",
                ForeColor = DimTextColor,
                Font = new Font("Segoe UI", 9),
                Location = new Point(margin, y + 4),
                Size = new Size(Width - margin * 2, 36)
            };
            Controls.Add(lblTray);

            // Pinned to the lower right from the form size rather than from y: 540 - 24 - 120 =
            // 396 across and 340 - 34 - 18 = 288 down.
            var btnStart = new Button
            {
                Text = "Начать",
                Size = new Size(120, 34),
                Location = new Point(Width - margin - 120, Height - 34 - 18),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = AccentColor },
                BackColor = AccentColor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10),
                Cursor = Cursors.Hand
            };
            btnStart.MouseEnter += (s, e) => btnStart.BackColor = AccentHover;
            btnStart.MouseLeave += (s, e) => btnStart.BackColor = AccentColor;
            btnStart.Click += (s, e) => Close();
            Controls.Add(btnStart);
            // Enter presses the start button, which closes the form.
            AcceptButton = btnStart;

            // Lets the form see Escape even while the start button has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            Paint += (s, e) =>
            {
                // DrawRectangle covers its width plus one pixel, so Width - 1 and Height - 1 put
                // the frame on the form's last column and row.
                using (var pen = new Pen(BorderColor))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };
        }
    }
}
