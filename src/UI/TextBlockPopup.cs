/*
 * Shows a fading dark popup that edits a TextBlock's font, size, text color, shadow color and
 * offset, 3D depth and side color. Every control change calls ApplyChanges. It writes all current
 * control values back to the block, re-centers the text on its old center, then invokes the
 * onChange callback so the caller can redraw. The popup fades in on construction, and when it
 * loses activation it fades out and closes. The isClosing flag suppresses that fade-out while a
 * color picker dialog holds focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    public class TextBlockPopup : Form
    {
        private static readonly Color DarkBg = Color.FromArgb(30, 30, 32);
        private static readonly Color DarkPanel = Color.FromArgb(40, 40, 42);
        private static readonly Color TextColor = Color.FromArgb(200, 200, 200);

        private TextBlock textBlock;
        private Action onChanged;
        private System.Windows.Forms.Timer fadeTimer;

        private DarkComboBox cmbFont;
        private DarkFontSizeNumeric nudFontSize;
        private Button btnTextColor;
        private Button btnShadowColor;
        private DarkNumeric nudShadowOffset;
        private DarkNumeric nudDepth3D;
        private Button btnSideColor;

        /// <summary>
        /// currentOpacity is the linear fade progress. Opacity gets an eased value derived from it,
        /// so the two differ during a fade.
        /// </summary>
        private double currentOpacity = 0;
        private bool fadingIn = true;
        /// <summary>
        /// isClosing is set both during the fade-out and while a color picker is open. In either
        /// case Deactivate must not start a new fade-out.
        /// </summary>
        private bool isClosing = false;

        /// <summary>
        /// Returns every installed family name in FontFamily.Families order. These names fill the
        /// font combo box.
        /// </summary>
        private static List<string> GetSystemFonts()
        {
            List<string> fonts = new List<string>();
            foreach (FontFamily family in FontFamily.Families)
            {
                fonts.Add(family.Name);
            }
            return fonts;
        }

        public TextBlockPopup(TextBlock tb, Point screenLocation, Action onChange)
        {
            textBlock = tb;
            onChanged = onChange;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = DarkBg;
            Size = new Size(280, 210);
            Location = screenLocation;
            // The form starts fully transparent so it is invisible until StartFadeIn raises
            // Opacity.
            Opacity = 0;

            InitializeControls();
            StartFadeIn();
        }

        private void InitializeControls()
        {
            int y = 12;
            int x = 12;
            int ctrlX = 100;

            AddLabel("Шрифт:", x, y);
            cmbFont = new DarkComboBox();
            cmbFont.Location = new Point(ctrlX, y);
            cmbFont.Size = new Size(160, 26);
            var fonts = GetSystemFonts();
            foreach (var font in fonts)
                cmbFont.Items.Add(font);

            string currentFontName = textBlock.TextFont.FontFamily.Name;
            // If the block's family is not in the installed list, the first entry is selected
            // instead. The index is set before the SelectedIndexChanged handler is attached, so
            // the initial selection does not trigger ApplyChanges.
            int fontIndex = cmbFont.Items.IndexOf(currentFontName);
            if (fontIndex >= 0)
                cmbFont.SelectedIndex = fontIndex;
            else if (cmbFont.Items.Count > 0)
                cmbFont.SelectedIndex = 0;

            cmbFont.SelectedIndexChanged += (s, e) => ApplyChanges();
            Controls.Add(cmbFont);
            y += 34;

            AddLabel("Размер:", x, y);
            nudFontSize = new DarkFontSizeNumeric();
            nudFontSize.Location = new Point(ctrlX, y);
            // The cast truncates fractional sizes for display: 12.5 shows as 12, and ApplyChanges
            // keeps 12.5 while the field still shows 12.
            nudFontSize.Value = (int)textBlock.TextFont.Size;
            // The handler is attached after Value is set, so loading the current size does not
            // fire ApplyChanges. The numerics below follow the same order.
            nudFontSize.ValueChanged += (s, e) => ApplyChanges();
            Controls.Add(nudFontSize);
            y += 34;

            AddLabel("Цвет:", x, y);
            btnTextColor = CreateColorButton(ctrlX, y, textBlock.TextColor);
            Controls.Add(btnTextColor);
            y += 34;

            AddLabel("Тень:", x, y);
            btnShadowColor = CreateColorButton(ctrlX, y, textBlock.ShadowColor);
            Controls.Add(btnShadowColor);
            nudShadowOffset = new DarkNumeric();
            nudShadowOffset.Location = new Point(ctrlX + 90, y);
            nudShadowOffset.Size = new Size(60, 26);
            nudShadowOffset.Minimum = 0;
            nudShadowOffset.Maximum = 50;
            nudShadowOffset.Value = textBlock.ShadowOffset;
            nudShadowOffset.ValueChanged += (s, e) => ApplyChanges();
            Controls.Add(nudShadowOffset);
            y += 34;

            AddLabel("3D Depth:", x, y);
            nudDepth3D = new DarkNumeric();
            nudDepth3D.Location = new Point(ctrlX, y);
            nudDepth3D.Size = new Size(60, 26);
            nudDepth3D.Minimum = 0;
            nudDepth3D.Maximum = 100;
            nudDepth3D.Value = textBlock.Depth3D;
            nudDepth3D.ValueChanged += (s, e) => ApplyChanges();
            Controls.Add(nudDepth3D);

            btnSideColor = CreateColorButton(ctrlX + 90, y, textBlock.SideColor);
            Controls.Add(btnSideColor);

            // Losing activation, for example by clicking the canvas behind the popup, starts the
            // fade-out unless isClosing is already set.
            Deactivate += (s, e) =>
            {
                if (!isClosing)
                    StartFadeOut();
            };

            Paint += (s, e) =>
            {
                using (Pen pen = new Pen(DarkPanel, 2))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
            };
        }

        private Label AddLabel(string text, int x, int y)
        {
            Label lbl = new Label();
            lbl.Text = text;
            // The 4-pixel offset lines the label text up vertically with the 26-pixel-high
            // controls on the same row.
            lbl.Location = new Point(x, y + 4);
            lbl.AutoSize = true;
            lbl.ForeColor = TextColor;
            lbl.Font = new Font("Segoe UI", 9);
            Controls.Add(lbl);
            return lbl;
        }

        private Button CreateColorButton(int x, int y, Color color)
        {
            Button btn = new Button();
            btn.Location = new Point(x, y);
            btn.Size = new Size(70, 26);
            btn.BackColor = color;
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.Cursor = Cursors.Hand;
            btn.Click += (s, e) =>
            {
                // Opening the modal picker deactivates this popup. Setting isClosing first keeps
                // the Deactivate handler from fading it out, and the flag is cleared once the
                // picker returns.
                isClosing = true;
                using (var picker = new DarkColorPicker(btn.BackColor))
                {
                    if (picker.ShowDialog() == DialogResult.OK)
                    {
                        btn.BackColor = picker.SelectedColor;
                        ApplyChanges();
                    }
                }
                isClosing = false;
            };
            return btn;
        }

        private void ApplyChanges()
        {
            string fontName = cmbFont.SelectedItem;
            // The stored fractional size is kept only while the field still shows its truncated
            // value. With a size of 12.5, the field shows 12 and 12.5 is reused, but choosing 14
            // makes the size exactly 14.
            float fontSize = nudFontSize.Value == (int)textBlock.TextFont.Size ? textBlock.TextFont.Size : nudFontSize.Value;

            // Измеряем текст со СТАРЫМ шрифтом (старый размер+имя)
            SizeF oldSize;
            // A 1x1 bitmap exists only to supply a Graphics object for MeasureString.
            using (Bitmap tempBmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(tempBmp))
            {
                oldSize = g.MeasureString(textBlock.Text, textBlock.TextFont);
            }

            // Текущий центр
            float cx = textBlock.Location.X + oldSize.Width / 2f;
            float cy = textBlock.Location.Y + oldSize.Height / 2f;

            // Создаем новый шрифт
            Font newFont;
            try
            {
                // If constructing the chosen font throws, Segoe UI at the same size is used
                // instead.
                newFont = new Font(fontName, fontSize);
            }
            catch
            {
                newFont = new Font("Segoe UI", fontSize);
            }
            // The new font is stored on the block before the new size is measured, but the old
            // measurement above has already captured the previous center.
            textBlock.TextFont = newFont;

            // Измеряем текст с НОВЫМ шрифтом
            SizeF newSize;
            using (Bitmap tempBmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(tempBmp))
            {
                // For example, a block at (100, 50) measuring 80x20 has its center at (140, 60).
                // If the new font measures 120x30, the block moves to (80, 45), and the text grows
                // evenly on all sides.
                newSize = g.MeasureString(textBlock.Text, newFont);
            }

            // Ставим в тот же центр
            textBlock.Location = new Point(
                (int)(cx - newSize.Width / 2f),
                (int)(cy - newSize.Height / 2f)
            );

            // The color buttons' BackColor is the only place a picked color is kept, so each is
            // read back from there.
            textBlock.TextColor = btnTextColor.BackColor;
            textBlock.ShadowColor = btnShadowColor.BackColor;
            textBlock.ShadowOffset = nudShadowOffset.Value;
            textBlock.Depth3D = nudDepth3D.Value;
            textBlock.SideColor = btnSideColor.BackColor;

            // The callback runs after all fields are updated, so the caller sees a consistent
            // block.
            if (onChanged != null)
                onChanged();
        }

        private void StartFadeIn()
        {
            fadingIn = true;
            currentOpacity = 0;
            fadeTimer = new System.Windows.Forms.Timer();
            // A 16 ms interval gives roughly 60 ticks per second.
            fadeTimer.Interval = 16;
            fadeTimer.Tick += new EventHandler(FadeTimer_Tick);
            fadeTimer.Start();
        }

        private void StartFadeOut()
        {
            if (isClosing) return;
            isClosing = true;
            fadingIn = false;
            fadeTimer = new System.Windows.Forms.Timer();
            fadeTimer.Interval = 16;
            fadeTimer.Tick += new EventHandler(FadeTimer_Tick);
            fadeTimer.Start();
        }

        private void FadeTimer_Tick(object sender, EventArgs e)
        {
            // A tick can arrive after the form is disposed or has lost its handle. The timer that
            // raised it, taken from sender, is then stopped and disposed directly, because the
            // fadeTimer field may already be null.
            if (fadeTimer == null || this.IsDisposed || !this.IsHandleCreated)
            {
                // Останавливаем и очищаем таймер
                System.Windows.Forms.Timer t = sender as System.Windows.Forms.Timer;
                if (t != null) { t.Stop(); t.Dispose(); }
                return;
            }

            try
            {
                if (fadingIn)
                {
                    // Each tick adds 0.08, so full opacity takes about 13 ticks. The curve c*(2-c)
                    // eases out: at c = 0.4, Opacity is 0.64.
                    currentOpacity += 0.08;
                    double clamped = Math.Min(1.0, currentOpacity);
                    double eased = clamped * (2 - clamped);
                    Opacity = eased;
                    if (currentOpacity >= 1.0)
                    {
                        fadeTimer.Stop();
                        fadeTimer.Dispose();
                        fadeTimer = null;
                        // Opacity is set to exactly 1.0 because the eased value of the clamped
                        // step is already 1.0, but this keeps the final state explicit.
                        Opacity = 1.0;
                    }
                }
                else
                {
                    // Each tick subtracts 0.12, starting from wherever currentOpacity stands. The
                    // curve c*c eases in: at c = 0.5, Opacity is 0.25. Starting from a completed
                    // fade-in, the popup reaches zero after about nine ticks.
                    currentOpacity -= 0.12;
                    double clamped = Math.Max(0, currentOpacity);
                    double eased = clamped * clamped;
                    Opacity = eased;
                    if (currentOpacity <= 0)
                    {
                        fadeTimer.Stop();
                        fadeTimer.Dispose();
                        fadeTimer = null;
                        // The popup closes only after it is fully transparent, so it never
                        // vanishes abruptly.
                        Close();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // If a disposed object is touched mid-tick, the timer is torn down so it stops
                // firing.
                if (fadeTimer != null)
                {
                    fadeTimer.Stop();
                    fadeTimer.Dispose();
                    fadeTimer = null;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // A fade may still be running when the form is disposed, so its timer is stopped and
            // released here.
            if (disposing && fadeTimer != null)
            {
                fadeTimer.Stop();
                fadeTimer.Dispose();
                fadeTimer = null;
            }
            base.Dispose(disposing);
        }
    }
}
