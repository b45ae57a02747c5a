/*
 * Lets the user edit the capture key and the drawing settings in a dark borderless window, then
 * commit them in one go. The constructor lays out every control at fixed coordinates, and
 * ShowValues copies the current Settings into them. Until Save, the edits live only in the
 * controls, the swatches' Tag colours, and the capturedKey and resetToDefaults fields. Save writes
 * them into Settings, persists Settings and KeyBindings, and stores any Gemini key in
 * TitlePageData; Cancel and Escape just close. ShowDefaults borrows Settings' defaults for
 * display, then puts the live values back.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// Borderless dark dialog for the capture key, the colours, sizes and switches, with a way to
    /// the subscription and, in developer mode, the Gemini key. The controls hold the edits;
    /// "Сохранить" writes them to Settings and settings.ini, Cancel drops them.
    /// </summary>
    public class SettingsDialog : Form
    {
        private static readonly Color DarkBg = Color.FromArgb(30, 30, 34);
        private static readonly Color DarkPanel = Color.FromArgb(40, 40, 45);
        private static readonly Color DarkField = Color.FromArgb(50, 50, 55);
        private static readonly Color AccentColor = Color.FromArgb(86, 156, 214);
        private static readonly Color TextColor = Color.FromArgb(230, 230, 230);
        private static readonly Color DimTextColor = Color.FromArgb(140, 140, 140);
        private static readonly Color BorderColor = Color.FromArgb(60, 60, 65);

        /// <summary>
        /// Pad is the outer margin on both sides; RowHeight spaces the colour and number rows.
        /// </summary>
        private const int Pad = 20;
        private const int RowHeight = 30;

        private Label lblKey;
        private Button btnArrowColor, btnMarkerColor, btnHighlightBorderColor, btnTextBlockColor,
            btnBubbleFillColor, btnBubbleBorderColor, btnBlurTintColor;
        private DarkNumeric numArrowWidth, numDimAlpha, numBlurRadius, numMotionBlurDistance,
            numFeatherWidth, numBlurTintAlpha, numCornerRadius, numHintsFadeAfter;
        private CheckBox chkShowHighlightBorder, chkShowWindowBorder, chkAutoFitToWindow, chkShowHints, chkEnableFadeBlur;
        /// <summary>Developer's Gemini key; only in DirectKey mode, otherwise null.</summary>
        private TextBox txtGeminiKey;

        /// <summary>Key chosen through "Изменить…", applied only on save.</summary>
        private Keys? capturedKey;
        /// <summary>Set by "По умолчанию": on save the defaults go in before the edits.</summary>
        private bool resetToDefaults;

        public SettingsDialog()
        {
            Text = "Настройки";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = DarkBg;
            // Width must be set before the builders run, because the close button, the right
            // column and the bottom buttons are all placed from Width.
            Size = new Size(680, 530);
            DoubleBuffered = true;

            BuildTitleBar();

            // Content starts below the 40-pixel docked title bar.
            int y = 56;
            AddLabel("Клавиша снимка", Pad, y + 4, TextColor);
            // The key label gets the 60 pixels between Pad+150 and the Изменить button; ShowValues
            // or SetCapturedKey fills it.
            lblKey = AddLabel("", Pad + 150, y + 2, AccentColor);
            lblKey.Font = new Font("Segoe UI Semibold", 11);
            var btnChangeKey = WordExportDialog.CreateButton("Изменить…", Pad + 210, y, 110, 28, false);
            btnChangeKey.Click += (s, e) =>
            {
                using (var dialog = new KeyCaptureDialog("снимка экрана"))
                {
                    // Only an OK result records a key, and nothing reaches Settings until Save.
                    if (dialog.ShowDialog(this) == DialogResult.OK) SetCapturedKey(dialog.CapturedKey);
                }
            };
            Controls.Add(btnChangeKey);
            // The button is right-aligned: 680 - 20 - 130 = 530, so it ends at the right margin.
            var btnSubscription = WordExportDialog.CreateButton("Подписка…", Width - Pad - 130, y, 130, 28, false);
            btnSubscription.Click += (s, e) =>
            {
                using (var f = new SubscriptionForm()) f.ShowDialog(this);
            };
            Controls.Add(btnSubscription);
            y += 48;

            int leftX = Pad;
            // The right column starts just past the middle, at 680/2 + 10 = 350.
            int rightX = Width / 2 + 10;
            AddSectionLabel("ЦВЕТА", leftX, y);
            AddSectionLabel("РАЗМЕРЫ И ПРОЗРАЧНОСТЬ", rightX, y);
            y += 26;

            // Both columns start at the same y and advance row by row through the ref argument.
            // The right column has eight rows against seven, so its end decides where the check
            // boxes go.
            int row = y;
            btnArrowColor = AddColorRow("Стрелка", "ArrowColor", leftX, ref row);
            btnMarkerColor = AddColorRow("Номер", "MarkerColor", leftX, ref row);
            btnHighlightBorderColor = AddColorRow("Рамка выделения", "HighlightBorderColor", leftX, ref row);
            btnTextBlockColor = AddColorRow("Текст", "TextBlockColor", leftX, ref row);
            btnBubbleFillColor = AddColorRow("Заливка выноски", "BubbleFillColor", leftX, ref row);
            btnBubbleBorderColor = AddColorRow("Контур выноски", "BubbleBorderColor", leftX, ref row);
            btnBlurTintColor = AddColorRow("Фон редактора", "BlurTintColor", leftX, ref row);

            row = y;
            numArrowWidth = AddNumberRow("Толщина стрелки", "ArrowWidth", 1, 20, rightX, ref row);
            numDimAlpha = AddNumberRow("Затемнение вокруг (0–255)", "DimAlpha", 0, 255, rightX, ref row);
            numBlurRadius = AddNumberRow("Сила размытия", "BlurRadius", 1, 50, rightX, ref row);
            numMotionBlurDistance = AddNumberRow("Размытие движением", "MotionBlurDistance", 1, 100, rightX, ref row);
            numFeatherWidth = AddNumberRow("Мягкий край размытия", "FeatherWidth", 0, 50, rightX, ref row);
            numBlurTintAlpha = AddNumberRow("Плотность фона (0–255)", "BlurTintAlpha", 0, 255, rightX, ref row);
            numCornerRadius = AddNumberRow("Скругление углов окна", "CornerRadius", 0, 40, rightX, ref row);
            numHintsFadeAfter = AddNumberRow("Подсказки, сеансов (0 — всегда)", "HintsFadeAfter", 0, 100, rightX, ref row);
            // With y = 130 at the column heads, eight rows end at 370, so the check boxes sit at
            // 378, 406 and 434.
            y = row + 8;

            chkShowHighlightBorder = AddCheckBox("Рамка вокруг выделения", "ShowHighlightBorder", leftX, y);
            chkShowWindowBorder = AddCheckBox("Контур окна редактора", "ShowWindowBorder", rightX, y);
            y += 28;
            chkAutoFitToWindow = AddCheckBox("Вписывать снимок в окно", "AutoFitToWindow", leftX, y);
            chkShowHints = AddCheckBox("Подсказки на экране", "ShowHints", rightX, y);
            y += 28;
            chkEnableFadeBlur = AddCheckBox("Плавный переход размытия вокруг", "EnableFadeBlur", leftX, y);

            // The key field exists only in DirectKey mode. The form grows by 40 pixels so the
            // field stays above the bottom-docked button bar.
            if (AiService.Mode == AiService.Backend.DirectKey)
            {
                y += 40;
                AddLabel("Ключ Gemini", leftX, y + 4, TextColor);
                txtGeminiKey = new TextBox
                {
                    Location = new Point(leftX + 150, y),
                    Width = Width - Pad - (leftX + 150),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = DarkField,
                    ForeColor = TextColor,
                    Font = new Font("Segoe UI", 9.5f)
                };
                Controls.Add(txtGeminiKey);
                Height += 40;
            }

            // The button bar is built after any height change. ShowValues must come last, because
            // it writes into every control field created above.
            BuildButtonBar();
            ShowValues();

            // KeyPreview lets the form see Escape even when a child control has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Cancel(); };

            Paint += (s, e) =>
            {
                // DrawRectangle covers one pixel beyond its width and height, so Width - 1 and
                // Height - 1 keep the border inside the form.
                using (var pen = new Pen(BorderColor))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };
        }

        /// <summary>
        /// Fills every control from the current Settings.
        /// </summary>
        private void ShowValues()
        {
            // This shows the stored key name; ShowDefaults calls SetCapturedKey afterwards, so the
            // label ends on the key it chose.
            lblKey.Text = Settings.ActivationKeyName;

            // Each swatch takes its colour into Tag, which Save later casts back to Color.
            SetSwatch(btnArrowColor, Settings.ArrowColor);
            SetSwatch(btnMarkerColor, Settings.MarkerColor);
            SetSwatch(btnHighlightBorderColor, Settings.HighlightBorderColor);
            SetSwatch(btnTextBlockColor, Settings.TextBlockColor);
            SetSwatch(btnBubbleFillColor, Settings.BubbleFillColor);
            SetSwatch(btnBubbleBorderColor, Settings.BubbleBorderColor);
            SetSwatch(btnBlurTintColor, Settings.BlurTintColor);

            // ArrowWidth and BlurRadius are rounded to whole numbers for the controls, with
            // Math.Round taking halves to even: 2.5 shows as 2 and 3.5 as 4.
            numArrowWidth.Value = (int)Math.Round(Settings.ArrowWidth);
            numDimAlpha.Value = Settings.DimAlpha;
            numBlurRadius.Value = (int)Math.Round(Settings.BlurRadius);
            numMotionBlurDistance.Value = Settings.MotionBlurDistance;
            numFeatherWidth.Value = Settings.FeatherWidth;
            numBlurTintAlpha.Value = Settings.BlurTintAlpha;
            numCornerRadius.Value = Settings.CornerRadius;
            numHintsFadeAfter.Value = Settings.HintsFadeAfter;

            chkShowHighlightBorder.Checked = Settings.ShowHighlightBorder;
            chkShowWindowBorder.Checked = Settings.ShowWindowBorder;
            chkAutoFitToWindow.Checked = Settings.AutoFitToWindow;
            chkShowHints.Checked = Settings.ShowHints;
            chkEnableFadeBlur.Checked = Settings.EnableFadeBlur;
        }

        /// <summary>
        /// Shows the defaults in the controls. Settings itself is put back right away, so Cancel
        /// still leaves everything as it was; Save resets it for real.
        /// </summary>
        private void ShowDefaults()
        {
            // Only public static fields are captured and put back; anything ResetDefaults changes
            // elsewhere in Settings is not restored here.
            FieldInfo[] fields = typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Static);
            object[] saved = new object[fields.Length];
            for (int i = 0; i < fields.Length; i++) saved[i] = fields[i].GetValue(null);

            // Resetting the real Settings is how the defaults are read: ShowValues copies them
            // into the controls before the snapshot goes back.
            Settings.ResetDefaults();
            ShowValues();

            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
            // Save repeats ResetDefaults first, so settings with no control here also return to
            // their defaults.
            resetToDefaults = true;
            // ResetDefaults brings back Alt, so the key binding follows it.
            SetCapturedKey(Keys.Menu);
        }

        /// <summary>
        /// Takes the key from KeyCaptureDialog; it becomes the capture key on save.
        /// </summary>
        private void SetCapturedKey(Keys key)
        {
            // The key is held until Save; Cancel drops it along with the form.
            capturedKey = key;
            lblKey.Text = KeyName(key);
        }

        /// <summary>
        /// Code the low-level hook compares: the left-hand code for Alt, Ctrl and Shift, whose
        /// Keys values are not what the hook sees; any other key is its own code.
        /// </summary>
        private static int HookCode(Keys key)
        {
            switch (key)
            {
                case Keys.Menu: return 164;
                case Keys.ControlKey: return 162;
                case Keys.ShiftKey: return 160;
                case Keys.LWin: return 91;
                default: return (int)key;
            }
        }

        private static string KeyName(Keys key)
        {
            // The left Windows key is labelled "Win"; every other key takes its name from
            // KeyBindings.
            return key == Keys.LWin ? "Win" : KeyBindings.GetKeyName(key);
        }

        private void Save()
        {
            // The reset runs before anything else, so every value written below from the controls
            // wins over the default. It leaves at default only what this dialog does not show.
            if (resetToDefaults) Settings.ResetDefaults();
            // The key is written only when one was captured or defaults were requested. The Keys
            // value goes to KeyBindings, and the hook code and label go to Settings.
            if (capturedKey.HasValue)
            {
                KeyBindings.CaptureKey = capturedKey.Value;
                KeyBindings.Save();
                Settings.ActivationKey = HookCode(capturedKey.Value);
                Settings.ActivationKeyName = KeyName(capturedKey.Value);
            }

            // Tags always hold a Color: Color.Empty at creation, later replaced by ShowValues or
            // the picker.
            Settings.ArrowColor = (Color)btnArrowColor.Tag;
            Settings.MarkerColor = (Color)btnMarkerColor.Tag;
            Settings.HighlightBorderColor = (Color)btnHighlightBorderColor.Tag;
            Settings.TextBlockColor = (Color)btnTextBlockColor.Tag;
            Settings.BubbleFillColor = (Color)btnBubbleFillColor.Tag;
            Settings.BubbleBorderColor = (Color)btnBubbleBorderColor.Tag;
            Settings.BlurTintColor = (Color)btnBlurTintColor.Tag;

            Settings.ArrowWidth = numArrowWidth.Value;
            Settings.DimAlpha = numDimAlpha.Value;
            Settings.BlurRadius = numBlurRadius.Value;
            Settings.MotionBlurDistance = numMotionBlurDistance.Value;
            Settings.FeatherWidth = numFeatherWidth.Value;
            Settings.BlurTintAlpha = numBlurTintAlpha.Value;
            Settings.CornerRadius = numCornerRadius.Value;
            Settings.HintsFadeAfter = numHintsFadeAfter.Value;

            Settings.ShowHighlightBorder = chkShowHighlightBorder.Checked;
            Settings.ShowWindowBorder = chkShowWindowBorder.Checked;
            Settings.AutoFitToWindow = chkAutoFitToWindow.Checked;
            Settings.ShowHints = chkShowHints.Checked;
            Settings.EnableFadeBlur = chkEnableFadeBlur.Checked;

            // Settings is persisted once, after every field has been assigned.
            Settings.Save();

            // A blank or whitespace-only box adds nothing and leaves existing keys alone. A filled
            // box is trimmed and added to TitlePageData, which is saved separately from Settings.
            if (txtGeminiKey != null && txtGeminiKey.Text.Trim().Length > 0)
            {
                TitlePageData.Instance.Gemini.AddApiKey(txtGeminiKey.Text.Trim());
                TitlePageData.Instance.Save();
            }
            // Setting DialogResult before Close gives a ShowDialog caller OK; Cancel below does
            // the same with Cancel and writes nothing.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Cancel()
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ─── Building ───

        private void BuildTitleBar()
        {
            // The title bar is docked to the top. Every other control except the button bar uses
            // fixed coordinates, which is why content starts at y = 56.
            var titleBar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = DarkPanel };
            var lblTitle = new Label
            {
                Text = "⚙  Настройки",
                ForeColor = TextColor,
                Font = new Font("Segoe UI Semibold", 11),
                Location = new Point(14, 10),
                AutoSize = true
            };
            titleBar.Controls.Add(lblTitle);

            // The close button is placed from Width at build time (680 - 40 = 640). It turns red
            // on hover and cancels the same way Escape does.
            var btnClose = new Button
            {
                Text = "✕",
                Size = new Size(36, 32),
                Location = new Point(Width - 40, 4),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                ForeColor = DimTextColor,
                BackColor = DarkPanel,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand
            };
            btnClose.MouseEnter += (s, e) => { btnClose.BackColor = Color.FromArgb(200, 50, 50); btnClose.ForeColor = TextColor; };
            btnClose.MouseLeave += (s, e) => { btnClose.BackColor = DarkPanel; btnClose.ForeColor = DimTextColor; };
            btnClose.Click += (s, e) => Cancel();
            titleBar.Controls.Add(btnClose);
            Controls.Add(titleBar);

            // Both the bar and its label drag the window, because the label would otherwise take
            // the mouse events over its area.
            MakeDraggable(this, titleBar);
            MakeDraggable(this, lblTitle);
        }

        private void BuildButtonBar()
        {
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = DarkPanel };
            bar.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor))
                    e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
            };

            var btnDefaults = WordExportDialog.CreateButton("По умолчанию", Pad, 12, 130, 32, false);
            btnDefaults.Click += (s, e) => ShowDefaults();
            bar.Controls.Add(btnDefaults);

            // Cancel spans 440 to 540 and Save spans 550 to 660, ending Pad from the right edge
            // with a 10-pixel gap between them.
            var btnCancel = WordExportDialog.CreateButton("Отмена", Width - Pad - 220, 12, 100, 32, false);
            btnCancel.Click += (s, e) => Cancel();
            bar.Controls.Add(btnCancel);

            var btnSave = WordExportDialog.CreateButton("Сохранить", Width - Pad - 110, 12, 110, 32, true);
            btnSave.Click += (s, e) => Save();
            bar.Controls.Add(btnSave);

            Controls.Add(bar);
        }

        private Label AddLabel(string text, int x, int y, Color color)
        {
            var lbl = new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = color,
                Font = new Font("Segoe UI", 9.5f)
            };
            Controls.Add(lbl);
            return lbl;
        }

        private void AddSectionLabel(string text, int x, int y)
        {
            // The section heading reuses AddLabel, then swaps in a smaller semibold font.
            AddLabel(text, x, y, DimTextColor).Font = new Font("Segoe UI Semibold", 8.5f);
        }

        /// <summary>
        /// A label and a swatch button; the swatch keeps its colour in Tag (a Button's BackColor
        /// cannot be translucent) and opens DarkColorPicker on click.
        /// </summary>
        private Button AddColorRow(string text, string name, int x, ref int y)
        {
            // The label is dropped 4 pixels to centre it against the 24-pixel swatch; y advances
            // by RowHeight through the ref argument.
            AddLabel(text, x, y + 4, TextColor);
            var swatch = new Button
            {
                Name = name,
                Location = new Point(x + 190, y),
                Size = new Size(70, 24),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = BorderColor },
                BackColor = DarkField,
                Cursor = Cursors.Hand,
                Tag = Color.Empty
            };
            swatch.Paint += (s, e) =>
            {
                // The inner square is inset 4 pixels, and the extra pixel taken off width and
                // height keeps its outline inside the button. Color.Empty has alpha 0, so it fills
                // as transparent.
                var rect = new Rectangle(4, 4, swatch.Width - 9, swatch.Height - 9);
                using (var brush = new SolidBrush((Color)swatch.Tag))
                    e.Graphics.FillRectangle(brush, rect);
                using (var pen = new Pen(DimTextColor))
                    e.Graphics.DrawRectangle(pen, rect);
            };
            swatch.Click += (s, e) =>
            {
                // The picker starts from the current swatch colour, and only OK replaces it.
                using (var picker = new DarkColorPicker((Color)swatch.Tag))
                {
                    if (picker.ShowDialog(this) == DialogResult.OK) SetSwatch(swatch, picker.SelectedColor);
                }
            };
            Controls.Add(swatch);
            y += RowHeight;
            return swatch;
        }

        private void SetSwatch(Button swatch, Color color)
        {
            swatch.Tag = color;
            // Invalidate makes the Paint handler above redraw with the new Tag.
            swatch.Invalidate();
        }

        private DarkNumeric AddNumberRow(string text, string name, int min, int max, int x, ref int y)
        {
            AddLabel(text, x, y + 4, TextColor);
            // Minimum and Maximum bound what the user can enter in each row.
            var number = new DarkNumeric
            {
                Name = name,
                Location = new Point(x + 240, y),
                Size = new Size(70, 24),
                Minimum = min,
                Maximum = max
            };
            Controls.Add(number);
            y += RowHeight;
            return number;
        }

        private CheckBox AddCheckBox(string text, string name, int x, int y)
        {
            // BackColor matches the form background; the flat style takes its border and checked
            // colours from FlatAppearance below.
            var chk = new CheckBox
            {
                Name = name,
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = TextColor,
                BackColor = DarkBg,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            chk.FlatAppearance.BorderColor = DimTextColor;
            chk.FlatAppearance.CheckedBackColor = AccentColor;
            Controls.Add(chk);
            return chk;
        }

        /// <summary>
        /// Moves the borderless form while the left button drags the given control.
        /// </summary>
        internal static void MakeDraggable(Form form, Control control)
        {
            // Each call keeps its own dragging flag and start point in the handlers' closure, so
            // several controls can drag the same form.
            bool dragging = false;
            Point start = Point.Empty;
            control.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { dragging = true; start = e.Location; } };
            control.MouseMove += (s, e) =>
            {
                // start is the pointer position within the control at the press. Because the
                // control moves with the form, shifting the form by the pointer's offset from
                // start keeps the grab point under the cursor.
                if (dragging) form.Location = new Point(form.Location.X + e.X - start.X, form.Location.Y + e.Y - start.Y);
            };
            // Releasing any button ends the drag, though only the left button starts one.
            control.MouseUp += (s, e) => dragging = false;
        }
    }
}
