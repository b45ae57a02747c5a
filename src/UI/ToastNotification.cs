/*
 * A borderless, topmost popup in the bottom-right of the active working area that slides up and
 * fades in, stays for a few seconds, then fades out and closes itself. A single 15 ms timer drives
 * both animations, and isAnimatingIn decides which one runs. A second timer counts the display
 * time between them and starts only when the fade-in finishes. A click anywhere on the popup
 * closes it early.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    public class ToastNotification : Form
    {
        private Timer fadeTimer;
        private Timer closeTimer;
        private Label lblTitle;
        private Label lblMessage;
        
        /// <summary>
        /// Resting top edge: the working-area bottom minus the height minus 10 px.
        /// </summary>
        private int targetY;
        /// <summary>
        /// Set false by closeTimer so that fadeTimer is reused for the fade-out.
        /// </summary>
        private bool isAnimatingIn = true;
        
        public ToastNotification(string title, string message, bool isError = false)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.Manual;
            this.Size = new Size(300, 80);
            this.BackColor = isError ? Color.FromArgb(60, 30, 30) : Color.FromArgb(30, 30, 30);
            this.Opacity = 0;

            // Example: a working area with right 1920 and bottom 1040 gives targetY 950, X 1610
            // and a start Y of 1000, 50 px below the resting place.
            Rectangle workingArea = WindowCapture.Helpers.ScreenGeometry.ActiveWorkingArea;
            targetY = workingArea.Bottom - this.Height - 10;
            this.Location = new Point(workingArea.Right - this.Width - 10, targetY + 50);

            this.Paint += (s, e) => {
                using (var pen = new Pen(isError ? Color.FromArgb(180, 60, 60) : Color.FromArgb(0, 120, 215), 2))
                {
                    e.Graphics.DrawRectangle(pen, 1, 1, this.Width - 2, this.Height - 2);
                }
            };

            lblTitle = new Label();
            lblTitle.Text = title;
            lblTitle.ForeColor = isError ? Color.FromArgb(255, 100, 100) : Color.FromArgb(0, 150, 255);
            lblTitle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            lblTitle.Location = new Point(10, 8);
            lblTitle.Size = new Size(280, 22);
            lblTitle.BackColor = Color.Transparent;
            this.Controls.Add(lblTitle);

            lblMessage = new Label();
            lblMessage.Text = message;
            lblMessage.ForeColor = Color.White;
            lblMessage.Font = new Font("Segoe UI", 9);
            lblMessage.Location = new Point(10, 32);
            lblMessage.Size = new Size(280, 40);
            lblMessage.BackColor = Color.Transparent;
            this.Controls.Add(lblMessage);

            // Click to close
            this.Click += (s, e) => this.Close();
            // The labels receive their own clicks instead of the form, so each needs the handler
            // too.
            lblTitle.Click += (s, e) => this.Close();
            lblMessage.Click += (s, e) => this.Close();

            fadeTimer = new Timer();
            fadeTimer.Interval = 15;
            fadeTimer.Tick += FadeTimer_Tick;
            fadeTimer.Start();

            closeTimer = new Timer();
            // Errors stay up for 5 s and other toasts for 3 s, counted from the end of the
            // fade-in.
            closeTimer.Interval = isError ? 5000 : 3000;
            closeTimer.Tick += (s, e) => {
                closeTimer.Stop();
                isAnimatingIn = false;
                fadeTimer.Start();
            };
        }

        private void FadeTimer_Tick(object sender, EventArgs e)
        {
            if (isAnimatingIn)
            {
                // At 0.1 and 5 px per tick, both opacity and the 50 px offset take about 10 ticks,
                // roughly 150 ms.
                if (this.Opacity < 1.0) this.Opacity += 0.1;
                if (this.Top > targetY) this.Top -= 5;
                else this.Top = targetY;

                // The display countdown begins only when opacity and position have both arrived.
                if (this.Opacity >= 1.0 && this.Top <= targetY)
                {
                    fadeTimer.Stop();
                    closeTimer.Start();
                }
            }
            else
            {
                // The fade-out also takes about 10 ticks, and the form closes once opacity reaches
                // zero.
                this.Opacity -= 0.1;
                if (this.Opacity <= 0)
                {
                    fadeTimer.Stop();
                    this.Close();
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // A click can close the form while a timer is still running, so both are disposed
            // here.
            if (fadeTimer != null) fadeTimer.Dispose();
            if (closeTimer != null) closeTimer.Dispose();
            base.OnFormClosed(e);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080; // WS_EX_TOOLWINDOW (hides from Alt+Tab)
                return cp;
            }
        }

        /// <summary>
        /// Modeless: returns at once, and the toast's own timers close it.
        /// </summary>
        public static void Show(string title, string message, bool isError = false)
        {
            var toast = new ToastNotification(title, message, isError);
            toast.Show();
        }
    }
}
