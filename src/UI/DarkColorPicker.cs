/*
 * Shows a borderless dialog for picking a colour by dragging over a saturation-brightness square,
 * a hue strip and an alpha strip, or by typing RGBA numbers or a hex code. Every input writes into
 * the shared hue, saturation, brightness and alpha fields and then calls UpdateAllFromHSB. That
 * method rebuilds SelectedColor from those fields and writes it back to the number boxes and the
 * hex box while updatingControls is set, so those writes do not re-enter their own change
 * handlers. Inputs that can change hue also regenerate the square's bitmap, because its pixels
 * depend on hue alone. All panels then repaint from the same fields once UpdatePreview invalidates
 * them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    public class DarkColorPicker : Form
    {
        /// <summary>
        /// Always rebuilt from the hue, saturation, brightness and alpha fields, so even the
        /// constructor's colour is replaced by its round trip through HSB.
        /// </summary>
        public Color SelectedColor { get; private set; }
        private Panel colorSquare;
        private Panel hueSlider;
        private Panel alphaSlider;
        private Panel previewPanel;
        private DarkNumeric nudR, nudG, nudB, nudA;
        private TextBox txtHex;
        
        /// <summary>
        /// Both bitmaps belong to this form and are released in Dispose. The square's bitmap is
        /// replaced on each hue change, while the hue strip's bitmap is drawn once.
        /// </summary>
        private Bitmap colorSquareBmp;
        private Bitmap hueSliderBmp;
        /// <summary>
        /// Each flag is raised by MouseDown on its panel and cleared by MouseUp, so MouseMove only
        /// edits the colour while a button is held down.
        /// </summary>
        private bool draggingSquare = false;
        private bool draggingHue = false;
        private bool draggingAlpha = false;
        
        // Защита от стекирования
        private bool updatingControls = false;
        // Set while the hex box's own text is applied, so it is not rewritten under the caret.
        private bool typingHex = false;
        /// <summary>
        /// Lets only the first click on OK or Cancel set DialogResult and close the form.
        /// </summary>
        private bool closing = false;
        
        /// <summary>
        /// Hue is in degrees from 0 to 360, saturation and brightness run from 0 to 1, and alpha
        /// runs from 0 to 255.
        /// </summary>
        private float currentHue = 0f;
        private float currentSat = 1f;
        private float currentBri = 1f;
        private int currentAlpha = 255;

        private static readonly Color DarkBg = Color.FromArgb(30, 30, 32);
        private static readonly Color DarkPanel = Color.FromArgb(40, 40, 42);
        private static readonly Color DarkControl = Color.FromArgb(50, 50, 52);
        private static readonly Color TextColor = Color.FromArgb(200, 200, 200);
        private static readonly Color DimText = Color.FromArgb(120, 120, 120);

        public DarkColorPicker(Color initialColor)
        {
            SelectedColor = initialColor;
            currentAlpha = initialColor.A;
            // The HSB fields must be set before InitializeComponents, because the square's bitmap
            // is generated there from currentHue. UpdateAllFromHSB must come after it, because it
            // writes to the controls created there.
            ColorToHSB(initialColor, out currentHue, out currentSat, out currentBri);
            InitializeComponents();
            UpdateAllFromHSB();
        }

        private void InitializeComponents()
        {
            this.Text = "Пипетка";
            this.Size = new Size(420, 340);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = DarkBg;
            this.DoubleBuffered = true;

            Panel titleBar = new Panel();
            titleBar.Location = new Point(0, 0);
            titleBar.Size = new Size(this.Width, 28);
            titleBar.BackColor = DarkPanel;
            
            Label titleLabel = new Label();
            titleLabel.Text = "Пипетка";
            titleLabel.Location = new Point(10, 5);
            titleLabel.AutoSize = true;
            titleLabel.ForeColor = TextColor;
            titleLabel.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            titleBar.Controls.Add(titleLabel);
            
            // Both the bar and its label share these captured locals. Mouse coordinates are
            // relative to the control that was pressed, and that control moves with the form, so
            // each move shifts the form by the pointer's offset from dragStart.
            bool dragging = false;
            Point dragStart = Point.Empty;
            titleBar.MouseDown += (s, e) => { dragging = true; dragStart = e.Location; };
            titleBar.MouseMove += (s, e) =>
            {
                if (dragging)
                    Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
            };
            titleBar.MouseUp += (s, e) => dragging = false;
            titleLabel.MouseDown += (s, e) => { dragging = true; dragStart = e.Location; };
            titleLabel.MouseMove += (s, e) =>
            {
                if (dragging)
                    Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
            };
            titleLabel.MouseUp += (s, e) => dragging = false;
            Controls.Add(titleBar);

            colorSquare = new Panel();
            colorSquare.Location = new Point(15, 40);
            colorSquare.Size = new Size(200, 200);
            colorSquare.BackColor = DarkControl;
            colorSquare.MouseDown += ColorSquare_MouseDown;
            colorSquare.MouseMove += ColorSquare_MouseMove;
            colorSquare.MouseUp += (s, e) => draggingSquare = false;
            colorSquare.Paint += ColorSquare_Paint;
            this.Controls.Add(colorSquare);

            hueSlider = new Panel();
            hueSlider.Location = new Point(225, 40);
            hueSlider.Size = new Size(25, 200);
            hueSlider.BackColor = DarkControl;
            hueSlider.MouseDown += HueSlider_MouseDown;
            hueSlider.MouseMove += HueSlider_MouseMove;
            hueSlider.MouseUp += (s, e) => draggingHue = false;
            hueSlider.Paint += HueSlider_Paint;
            this.Controls.Add(hueSlider);

            alphaSlider = new Panel();
            alphaSlider.Location = new Point(260, 40);
            alphaSlider.Size = new Size(25, 200);
            alphaSlider.BackColor = DarkControl;
            alphaSlider.MouseDown += AlphaSlider_MouseDown;
            alphaSlider.MouseMove += AlphaSlider_MouseMove;
            alphaSlider.MouseUp += (s, e) => draggingAlpha = false;
            alphaSlider.Paint += AlphaSlider_Paint;
            this.Controls.Add(alphaSlider);

            Label previewLabel = new Label();
            previewLabel.Text = "Пример:";
            previewLabel.Location = new Point(300, 40);
            previewLabel.AutoSize = true;
            previewLabel.ForeColor = TextColor;
            previewLabel.Font = new Font("Segoe UI", 9);
            this.Controls.Add(previewLabel);

            previewPanel = new Panel();
            previewPanel.Location = new Point(300, 60);
            previewPanel.Size = new Size(100, 60);
            previewPanel.Paint += PreviewPanel_Paint;
            this.Controls.Add(previewPanel);

            // Each number box's starting Value is set inside AddNumericInput before its
            // ValueChanged handler is attached, so building the boxes triggers no update.
            int y = 135;
            AddLabel("R:", 300, y);
            nudR = AddNumericInput(330, y, 0, 255, SelectedColor.R);
            // Skipped while UpdateAllFromHSB is writing the boxes; otherwise writing R would
            // recompute HSB from stale G and B.
            nudR.ValueChanged += (s, e) => { if (!updatingControls) UpdateFromRGB(); };
            y += 28;
            
            AddLabel("G:", 300, y);
            nudG = AddNumericInput(330, y, 0, 255, SelectedColor.G);
            nudG.ValueChanged += (s, e) => { if (!updatingControls) UpdateFromRGB(); };
            y += 28;
            
            AddLabel("B:", 300, y);
            nudB = AddNumericInput(330, y, 0, 255, SelectedColor.B);
            nudB.ValueChanged += (s, e) => { if (!updatingControls) UpdateFromRGB(); };
            y += 28;
            
            AddLabel("A:", 300, y);
            nudA = AddNumericInput(330, y, 0, 255, SelectedColor.A);
            // Alpha is kept apart from hue, saturation and brightness, so a change here needs no
            // redraw of the bitmap; the other fields and the hex code are synced as the alpha
            // slider does.
            nudA.ValueChanged += (s, e) => { 
                if (!updatingControls) { currentAlpha = nudA.Value; UpdateAllFromHSB(); }
            };

            AddLabel("Код цвета:", 15, 252);
            txtHex = new TextBox();
            txtHex.Location = new Point(50, 250);
            txtHex.Size = new Size(80, 24);
            txtHex.BackColor = DarkControl;
            txtHex.ForeColor = TextColor;
            txtHex.BorderStyle = BorderStyle.FixedSingle;
            txtHex.Font = new Font("Consolas", 9);
            txtHex.Text = ColorToHex(SelectedColor);
            // Attached after the starting text is set, so that assignment does not parse the text.
            txtHex.TextChanged += TxtHex_TextChanged;
            this.Controls.Add(txtHex);

            Button okBtn = CreateButton("OK", 220, 290, 80, 30);
            okBtn.Click += (s, e) => {
                if (closing) return;
                closing = true;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(okBtn);
            
            Button cancelBtn = CreateButton("Отмена", 310, 290, 80, 30);
            cancelBtn.Click += (s, e) => {
                if (closing) return;
                closing = true;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(cancelBtn);

            // Both bitmaps take their size from their panels, so these calls must come after the
            // panels are sized.
            GenerateHueSliderBitmap();
            GenerateColorSquareBitmap();
        }

        private Label AddLabel(string text, int x, int y)
        {
            Label lbl = new Label();
            lbl.Text = text;
            lbl.Location = new Point(x, y + 3);
            lbl.AutoSize = true;
            lbl.ForeColor = TextColor;
            lbl.Font = new Font("Segoe UI", 9);
            this.Controls.Add(lbl);
            return lbl;
        }

        private DarkNumeric AddNumericInput(int x, int y, int min, int max, int value)
        {
            DarkNumeric nud = new DarkNumeric();
            nud.Location = new Point(x, y);
            nud.Size = new Size(60, 24);
            nud.Minimum = min;
            nud.Maximum = max;
            nud.Value = value;
            this.Controls.Add(nud);
            return nud;
        }

        private Button CreateButton(string text, int x, int y, int w, int h)
        {
            return new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 },
                BackColor = DarkControl, ForeColor = TextColor, Font = new Font("Segoe UI", 9),
                Cursor = Cursors.Hand
            };
        }

        private void GenerateHueSliderBitmap()
        {
            hueSliderBmp = new Bitmap(hueSlider.Width, hueSlider.Height);
            using (Graphics g = Graphics.FromImage(hueSliderBmp))
            {
                for (int y = 0; y < hueSliderBmp.Height; y++)
                {
                    // Row y maps to y*360/height degrees, so with a height of 200 the rows span 0
                    // up to 358.2 degrees, top to bottom.
                    float hue = y * 360f / hueSliderBmp.Height;
                    Color color = HSBToColor(hue, 1f, 1f);
                    using (Pen pen = new Pen(color))
                        g.DrawLine(pen, 0, y, hueSliderBmp.Width, y);
                }
            }
        }

        /// <summary>
        /// Costs one SetPixel per pixel (40,000 for a 200 by 200 square), which runs on each hue
        /// change from the strip, the RGB boxes or the hex box.
        /// </summary>
        private void GenerateColorSquareBitmap()
        {
            if (colorSquareBmp != null) colorSquareBmp.Dispose();
            colorSquareBmp = new Bitmap(colorSquare.Width, colorSquare.Height);
            using (Graphics g = Graphics.FromImage(colorSquareBmp))
            {
                for (int x = 0; x < colorSquareBmp.Width; x++)
                {
                    for (int y = 0; y < colorSquareBmp.Height; y++)
                    {
                        // Saturation rises from left to right and brightness falls from top to
                        // bottom, at the hue held in currentHue.
                        float sat = (float)x / colorSquareBmp.Width;
                        float bri = 1f - (float)y / colorSquareBmp.Height;
                        Color color = HSBToColor(currentHue, sat, bri);
                        colorSquareBmp.SetPixel(x, y, color);
                    }
                }
            }
        }

        private void ColorSquare_Paint(object sender, PaintEventArgs e)
        {
            if (colorSquareBmp != null)
                e.Graphics.DrawImage(colorSquareBmp, 0, 0);
            
            // The marker is placed by the inverse of UpdateFromSquare. For example, saturation 0.5
            // and brightness 0.25 on a 200-pixel square put the marker at (100, 150).
            int x = (int)(currentSat * colorSquare.Width);
            int y = (int)((1f - currentBri) * colorSquare.Height);
            
            using (Pen pen = new Pen(Color.White, 2f))
                e.Graphics.DrawEllipse(pen, x - 6, y - 6, 12, 12);
            using (Pen pen = new Pen(Color.Black, 1f))
                e.Graphics.DrawEllipse(pen, x - 5, y - 5, 10, 10);
        }

        private void HueSlider_Paint(object sender, PaintEventArgs e)
        {
            if (hueSliderBmp != null)
                e.Graphics.DrawImage(hueSliderBmp, 0, 0);
            
            // The marker is placed at hue/360 of the height; for example, hue 180 lands at y 100
            // on a 200-pixel strip.
            int y = (int)(currentHue / 360f * hueSlider.Height);
            using (Pen pen = new Pen(Color.White, 2f))
                e.Graphics.DrawRectangle(pen, 0, y - 2, hueSlider.Width - 1, 4);
        }

        private void AlphaSlider_Paint(object sender, PaintEventArgs e)
        {
            // Шахматная подложка
            int checkSize = 5;
            for (int x = 0; x < alphaSlider.Width; x += checkSize)
                for (int y = 0; y < alphaSlider.Height; y += checkSize)
                {
                    // Adding the cell column and row indices and taking the parity alternates
                    // white and light grey cells in a chequer pattern.
                    Color c = ((x / checkSize + y / checkSize) % 2 == 0) ? Color.White : Color.LightGray;
                    using (SolidBrush b = new SolidBrush(c))
                        e.Graphics.FillRectangle(b, x, y, checkSize, checkSize);
                }
            
            // The gradient is drawn over the checks at the current colour, so lower rows let more
            // of the checks show through.
            Color baseColor = HSBToColor(currentHue, currentSat, currentBri);
            for (int y = 0; y < alphaSlider.Height; y++)
            {
                // Opacity falls linearly from 255 at the top row toward 0 at the bottom; with
                // integer division, row 100 of 200 gives 255 - 127 = 128.
                int alpha = 255 - (y * 255 / alphaSlider.Height);
                Color gradientColor = Color.FromArgb(alpha, baseColor);
                using (Pen pen = new Pen(gradientColor))
                    e.Graphics.DrawLine(pen, 0, y, alphaSlider.Width, y);
            }
            
            // Inverse of the row formula. Alpha 128 gives (127*200)/255 = 99, so the marker sits
            // on about the same row that produced that alpha.
            int alphaY = (255 - currentAlpha) * alphaSlider.Height / 255;
            using (Pen pen = new Pen(Color.White, 2f))
                e.Graphics.DrawRectangle(pen, 0, alphaY - 2, alphaSlider.Width - 1, 4);
        }

        private void PreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            int checkSize = 8;
            for (int x = 0; x < previewPanel.Width; x += checkSize)
                for (int y = 0; y < previewPanel.Height; y += checkSize)
                {
                    Color c = ((x / checkSize + y / checkSize) % 2 == 0) ? Color.White : Color.LightGray;
                    using (SolidBrush b = new SolidBrush(c))
                        e.Graphics.FillRectangle(b, x, y, checkSize, checkSize);
                }
            
            // Painted over the checks with SelectedColor's alpha, so a translucent colour shows
            // the checks beneath it.
            using (SolidBrush brush = new SolidBrush(SelectedColor))
                e.Graphics.FillRectangle(brush, 0, 0, previewPanel.Width, previewPanel.Height);
            using (Pen pen = new Pen(DarkPanel, 1f))
                e.Graphics.DrawRectangle(pen, 0, 0, previewPanel.Width - 1, previewPanel.Height - 1);
        }

        private void ColorSquare_MouseDown(object sender, MouseEventArgs e) { draggingSquare = true; UpdateFromSquare(e.Location); }
        private void ColorSquare_MouseMove(object sender, MouseEventArgs e) { if (draggingSquare) UpdateFromSquare(e.Location); }
        
        private void UpdateFromSquare(Point pt)
        {
            // Both values are clamped to 0..1, because while the button is held the pointer can
            // leave the panel and report coordinates outside it.
            currentSat = Math.Max(0f, Math.Min(1f, (float)pt.X / colorSquare.Width));
            currentBri = Math.Max(0f, Math.Min(1f, 1f - (float)pt.Y / colorSquare.Height));
            UpdateAllFromHSB();
        }

        private void HueSlider_MouseDown(object sender, MouseEventArgs e) { draggingHue = true; UpdateFromHueSlider(e.Location); }
        private void HueSlider_MouseMove(object sender, MouseEventArgs e) { if (draggingHue) UpdateFromHueSlider(e.Location); }
        
        private void UpdateFromHueSlider(Point pt)
        {
            // Clamped to 0..360. A pointer at the very bottom gives 360, which HSBToColor wraps
            // back to red through its modulo 6.
            currentHue = Math.Max(0f, Math.Min(360f, (float)pt.Y / hueSlider.Height * 360f));
            GenerateColorSquareBitmap();
            UpdateAllFromHSB();
        }

        private void AlphaSlider_MouseDown(object sender, MouseEventArgs e) { draggingAlpha = true; UpdateFromAlphaSlider(e.Location); }
        private void AlphaSlider_MouseMove(object sender, MouseEventArgs e) { if (draggingAlpha) UpdateFromAlphaSlider(e.Location); }
        
        private void UpdateFromAlphaSlider(Point pt)
        {
            // Alpha is 255 at the top and 0 at the bottom, clamped for a pointer dragged beyond
            // the strip. For example, y 50 on 200 gives 255 - 63 = 192.
            currentAlpha = Math.Max(0, Math.Min(255, 255 - (pt.Y * 255 / alphaSlider.Height)));
            UpdateAllFromHSB();
        }

        private void UpdateFromRGB()
        {
            // The number boxes hold only RGB, so the alpha is carried over from currentAlpha and
            // the colour's hue is re-derived before the square is redrawn.
            Color c = Color.FromArgb(currentAlpha, nudR.Value, nudG.Value, nudB.Value);
            ColorToHSB(c, out currentHue, out currentSat, out currentBri);
            GenerateColorSquareBitmap();
            UpdateAllFromHSB();
        }

        private void TxtHex_TextChanged(object sender, EventArgs e)
        {
            if (updatingControls) return;
            // Text with or without a leading # is read. Any length other than 6 or 8 digits, such
            // as a half-typed code, is ignored until it is complete.
            string hex = txtHex.Text.Trim().TrimStart('#');
            if (hex.Length == 6 || hex.Length == 8)
            {
                try
                {
                    // Six digits get an FF prefix, so they are read as opaque. Eight digits are
                    // read as AARRGGBB. Convert.ToInt32 with base 16 reads values above 7FFFFFFF
                    // as negative two's-complement numbers, and Color.FromArgb unpacks those bits
                    // back into the same channels. Text that is not valid hex throws, and the
                    // catch leaves the colour unchanged.
                    int val = Convert.ToInt32(hex.Length == 8 ? hex : "FF" + hex, 16);
                    Color c = Color.FromArgb(val);
                    currentAlpha = c.A;
                    ColorToHSB(c, out currentHue, out currentSat, out currentBri);
                    GenerateColorSquareBitmap();
                    typingHex = true;
                    UpdateAllFromHSB();
                    typingHex = false;
                }
                catch { }
            }
        }

        private void UpdateAllFromHSB()
        {
            // Every write to the number boxes and the hex box below would otherwise raise their
            // change handlers and recompute the colour in the middle of this update.
            updatingControls = true;
            Color c = HSBToColor(currentHue, currentSat, currentBri);
            SelectedColor = Color.FromArgb(currentAlpha, c);
            // The boxes get the colour's RGB as rebuilt from HSB, not the values the user typed,
            // so a typed value can be replaced by its round trip.
            nudR.Value = c.R;
            nudG.Value = c.G;
            nudB.Value = c.B;
            nudA.Value = currentAlpha;
            // Writing the text here puts it back in the form that ColorToHex produces, which has 6
            // digits when the colour is opaque. Text being typed in the box is left as it is.
            if (!typingHex) txtHex.Text = ColorToHex(SelectedColor);
            updatingControls = false;
            UpdatePreview();
        }

        /// <summary>
        /// SelectedColor is rebuilt here from the current hue, saturation, brightness and alpha.
        /// </summary>
        private void UpdatePreview()
        {
            Color c = HSBToColor(currentHue, currentSat, currentBri);
            SelectedColor = Color.FromArgb(currentAlpha, c);
            colorSquare.Invalidate();
            hueSlider.Invalidate();
            alphaSlider.Invalidate();
            previewPanel.Invalidate();
        }

        private static void ColorToHSB(Color color, out float hue, out float sat, out float bri)
        {
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));
            bri = max / 255f;
            // Saturation is the spread between the largest and smallest channel divided by the
            // largest. Black, where max is 0, gets saturation 0 so that no division by zero takes
            // place.
            sat = max == 0 ? 0 : (float)(max - min) / max;
            if (max == min) hue = 0;
            else
            {
                float delta = max - min;
                // The sector is chosen by which channel is largest. For example, (255, 128, 0) has
                // R largest, giving hue (128 - 0)/255 * 60, or about 30.1 degrees. The +6 when G
                // is below B keeps red-side hues in 300..360 and not negative.
                if (max == color.R) hue = (color.G - color.B) / delta + (color.G < color.B ? 6 : 0);
                else if (max == color.G) hue = (color.B - color.R) / delta + 2;
                else hue = (color.R - color.G) / delta + 4;
                hue *= 60;
            }
        }

        private static Color HSBToColor(float hue, float sat, float bri)
        {
            // With no saturation every channel equals brightness, so hue plays no part and the
            // result is grey.
            if (sat == 0)
            {
                int v = (int)(bri * 255);
                return Color.FromArgb(v, v, v);
            }
            float h = hue / 60;
            // The integer sector i selects which channel rises or falls, and f is the position
            // within that sector. For example, hue 90 at full saturation and brightness gives i 1
            // and f 0.5, so q is 0.5 and the result is (127, 255, 0).
            int i = (int)Math.Floor(h) % 6;
            float f = h - (float)Math.Floor(h);
            float p = bri * (1 - sat);
            float q = bri * (1 - sat * f);
            float t = bri * (1 - sat * (1 - f));
            float r, g, b;
            switch (i)
            {
                case 0: r = bri; g = t; b = p; break;
                case 1: r = q; g = bri; b = p; break;
                case 2: r = p; g = bri; b = t; break;
                case 3: r = p; g = q; b = bri; break;
                case 4: r = t; g = p; b = bri; break;
                default: r = bri; g = p; b = q; break;
            }
            // Channels are truncated, not rounded, so 0.5 becomes 127, and the result is always
            // opaque.
            return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        private static string ColorToHex(Color c)
        {
            // Opaque colours are written as #RRGGBB; all others as #AARRGGBB, which matches the
            // two lengths TxtHex_TextChanged accepts.
            if (c.A == 255) return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>
        /// Releases the two generated bitmaps, which the form owns, only on an explicit dispose,
        /// before the base class disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (colorSquareBmp != null) colorSquareBmp.Dispose();
                if (hueSliderBmp != null) hueSliderBmp.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
