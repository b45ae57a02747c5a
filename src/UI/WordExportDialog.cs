/*
 * Shows a borderless dark dialog where the user picks an open Word document, previews a bitmap and
 * types a description and a caption, then hands all three to WordIntegration for insertion. The
 * constructor builds every control before calling LoadDocuments, because loading writes to the
 * status label, the combo box and the insert button. Inserting goes through BtnInsert_Click,
 * reached from the insert button or from Enter in the key handler. It stores the chosen document
 * in WordIntegration.SelectedDocument, so a later refresh can reselect it. Callers read Success
 * after the dialog closes to learn whether the image went in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WindowCapture.Integration;

namespace WindowCapture.UI
{
    /// <summary>
    /// Closing through the title-bar cross, Cancel or Escape leaves Success false; only a
    /// successful insert sets it true.
    /// </summary>
    public class WordExportDialog : Form
    {
        // Modern Dark Theme Colors
        private static readonly Color DarkBg = Color.FromArgb(30, 30, 34);
        private static readonly Color DarkPanel = Color.FromArgb(40, 40, 45);
        private static readonly Color DarkField = Color.FromArgb(50, 50, 55);
        /// <summary>
        /// AccentColor fills the primary button and its border, and AccentHover replaces the fill
        /// while the pointer is over it.
        /// </summary>
        private static readonly Color AccentColor = Color.FromArgb(86, 156, 214);
        private static readonly Color AccentHover = Color.FromArgb(100, 170, 230);
        private static readonly Color TextColor = Color.FromArgb(230, 230, 230);
        private static readonly Color DimTextColor = Color.FromArgb(140, 140, 140);
        private static readonly Color BorderColor = Color.FromArgb(60, 60, 65);
        private static readonly Color SuccessColor = Color.FromArgb(78, 154, 78);
        private static readonly Color ErrorColor = Color.FromArgb(200, 85, 85);

        private ComboBox cmbDocuments;
        private Button btnRefresh;
        private TextBox txtDescription;
        private TextBox txtCaption;
        private Button btnInsert;
        private Button btnCancel;
        private PictureBox previewBox;
        private Label lblStatus;
        private Label lblPreviewHint;
        /// <summary>
        /// The caller's bitmap, sent unchanged to WordIntegration, while the preview shows a
        /// separate copy. It may be null, in which case the preview and the size hint stay empty.
        /// </summary>
        private Bitmap imageToInsert;
        private bool _success = false;

        /// <summary>
        /// These two calls serve DragMove, which moves the borderless form from its painted title
        /// bar.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        public bool Success { get { return _success; } private set { _success = value; } }

        /// <summary>
        /// InitializeDialog must run first: LoadDocuments sets lblStatus, cmbDocuments and
        /// btnInsert, which are null until the layout creates them.
        /// </summary>
        public WordExportDialog(Bitmap image)
        {
            this.imageToInsert = image;
            InitializeDialog();
            LoadDocuments();
        }

        private void InitializeDialog()
        {
            // Form settings
            this.Text = "Export to Word";
            // With no system border or caption, the form supplies its own title bar, close button,
            // drag handling and a one-pixel border painted further down.
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = DarkBg;
            this.Size = new Size(650, 580);
            this.DoubleBuffered = true;

            // ─── Title Bar ───
            var titlePanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = DarkPanel
            };

            // A 90-degree gradient runs from the lighter colour at the top to the darker one at
            // the bottom. The separator is drawn at Height - 1 so it stays inside the panel.
            titlePanel.Paint += (s, e) =>
            {
                using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    titlePanel.ClientRectangle, 
                    Color.FromArgb(45, 45, 50), 
                    Color.FromArgb(35, 35, 40), 
                    90f))
                {
                    e.Graphics.FillRectangle(brush, titlePanel.ClientRectangle);
                }
                using (var pen = new Pen(BorderColor))
                {
                    e.Graphics.DrawLine(pen, 0, titlePanel.Height - 1, titlePanel.Width, titlePanel.Height - 1);
                }
            };

            this.Controls.Add(titlePanel);

            // Title icon and text
            var lblIcon = new Label
            {
                Text = "📄",
                Font = new Font("Segoe UI", 16),
                ForeColor = AccentColor,
                Location = new Point(16, 10),
                AutoSize = true
            };
            titlePanel.Controls.Add(lblIcon);

            var lblTitle = new Label
            {
                Text = "Экспорт в Word",
                ForeColor = TextColor,
                Font = new Font("Segoe UI Semibold", 12),
                Location = new Point(48, 13),
                AutoSize = true
            };
            titlePanel.Controls.Add(lblTitle);

            // Close button
            var btnClose = CreateCloseButton();
            // With the form 650 wide, the 40-pixel button starts at x 604 and ends 6 pixels short
            // of the right edge.
            btnClose.Location = new Point(this.Width - 46, 4);
            btnClose.Click += (s, e) => { Success = false; this.Close(); };
            titlePanel.Controls.Add(btnClose);

            // Drag support for borderless form
            titlePanel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) DragMove(); };
            // The label and icon sit on top of the title bar and would otherwise take the press
            // themselves, so each forwards a left press to DragMove just as the panel does.
            lblTitle.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) DragMove(); };
            lblIcon.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) DragMove(); };

            // y is a running top offset that each section advances. Traced: document label at 65,
            // combo at 93, preview label at 143, preview panel 171 to 301, description label 326,
            // its box at 354, caption label 454, and caption box 482 to 514, just above the status
            // bar at 520.
            int y = 65;
            const int margin = 24;
            // 650 - 2 × 24 = 602. The combo gets 527 of that, so Refresh starts at 559 and ends at
            // 619, inside the right margin at 626.
            int contentWidth = this.Width - margin * 2;

            // ─── Document Selection ───
            var lblDoc = AddSectionLabel("Документ Word", margin, y);
            y += 28;

            // DropDownList lets the user only pick a listed document, never type one.
            cmbDocuments = new ComboBox
            {
                Location = new Point(margin, y),
                Size = new Size(contentWidth - 75, 32),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = DarkField,
                ForeColor = TextColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10),
            };
            this.Controls.Add(cmbDocuments);

            btnRefresh = CreateIconButton("⟳", cmbDocuments.Right + 8, y, 60, 32);
            // Refresh rebuilds the list from scratch, so documents opened or closed in Word after
            // the dialog appeared are picked up.
            btnRefresh.Click += (s, e) => LoadDocuments();
            this.Controls.Add(btnRefresh);

            y += 50;

            // ─── Preview ───
            var lblPreview = AddSectionLabel("Предпросмотр", margin, y);
            y += 28;

            var previewPanel = new Panel
            {
                Location = new Point(margin, y),
                Size = new Size(contentWidth, 130),
                BackColor = DarkField,
            };
            previewPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, previewPanel.Width - 1, previewPanel.Height - 1);
                }
            };
            this.Controls.Add(previewPanel);

            previewBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
            };
            if (imageToInsert != null)
            {
                // The PictureBox gets its own Bitmap built from the caller's image. If building it
                // throws, the preview simply stays blank.
                try { previewBox.Image = new Bitmap(imageToInsert); }
                catch { }
            }
            previewPanel.Controls.Add(previewBox);

            // The hint sits 2 pixels below the 130-pixel preview panel and reports the source
            // size, for example "1920 × 1080 px", or nothing when there is no image.
            lblPreviewHint = new Label
            {
                Text = (imageToInsert != null) ?
                    string.Format("{0} × {1} px", imageToInsert.Width, imageToInsert.Height) : "",
                ForeColor = DimTextColor,
                Font = new Font("Segoe UI", 8),
                Location = new Point(margin, y + 132),
                AutoSize = true,
            };
            this.Controls.Add(lblPreviewHint);

            y += 155;

            // ─── Description ───
            var lblDesc = AddSectionLabel("Описание (перед рисунком)", margin, y);

            // The hint only describes formatting; this dialog applies none and passes the text
            // trimmed of surrounding whitespace.
            var lblDescHint = new Label
            {
                Text = "Times New Roman 14, интервал 1.5, отступ 1.25 см",
                ForeColor = DimTextColor,
                Font = new Font("Segoe UI", 8),
                Location = new Point(margin + 195, y + 3),
                AutoSize = true,
            };
            this.Controls.Add(lblDescHint);
            y += 28;

            // The description box is multiline with a vertical scrollbar, while the caption box
            // below is a single line.
            txtDescription = CreateTextBox(margin, y, contentWidth, 85, true);
            this.Controls.Add(txtDescription);

            y += 100;

            // ─── Caption ───
            var lblCaption = AddSectionLabel("Название рисунка", margin, y);

            var lblCaptionHint = new Label
            {
                Text = "Рисунок N — [ваш текст]",
                ForeColor = DimTextColor,
                Font = new Font("Segoe UI", 8),
                Location = new Point(margin + 140, y + 3),
                AutoSize = true,
            };
            this.Controls.Add(lblCaptionHint);
            y += 28;

            txtCaption = CreateTextBox(margin, y, contentWidth, 32, false);
            this.Controls.Add(txtCaption);

            y += 50;

            // ─── Status & Buttons ───
            var statusPanel = new Panel
            {
                Location = new Point(0, this.Height - 60),
                Size = new Size(this.Width, 60),
                BackColor = DarkPanel,
            };
            // The status bar is placed from the form height rather than from y: 580 - 60 = 520, so
            // it always fills the bottom 60 pixels. Its top edge gets a separator line.
            statusPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor))
                {
                    e.Graphics.DrawLine(pen, 0, 0, statusPanel.Width, 0);
                }
            };
            this.Controls.Add(statusPanel);

            // Width 650 - 48 - 200 = 402 leaves the right 200 pixels to the buttons.
            lblStatus = new Label
            {
                Location = new Point(margin, 20),
                Size = new Size(this.Width - margin * 2 - 200, 24),
                ForeColor = DimTextColor,
                Font = new Font("Segoe UI", 9),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            statusPanel.Controls.Add(lblStatus);

            // Cancel spans 436 to 526 and Insert spans 536 to 626, so Insert lines up with the
            // right content margin.
            btnCancel = CreateButton("Отмена", this.Width - margin - 190, 14, 90, 34, false);
            btnCancel.Click += (s, e) => { Success = false; this.Close(); };
            statusPanel.Controls.Add(btnCancel);

            btnInsert = CreateButton("Вставить", this.Width - margin - 90, 14, 90, 34, true);
            btnInsert.Click += BtnInsert_Click;
            statusPanel.Controls.Add(btnInsert);

            // Paint borders
            this.Paint += (s, e) =>
            {
                // Drawing to Width - 1 and Height - 1 keeps the one-pixel border inside the client
                // area; drawing to Width would put the right and bottom edges out of view.
                using (var pen = new Pen(BorderColor, 1f))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, this.Width - 1, this.Height - 1);
                }
            };

            // KeyPreview lets the form see keys before the focused control does, so Escape and
            // Enter work from any field.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { Success = false; Close(); }
                else if (e.KeyCode == Keys.Return && (e.Control || !txtDescription.Focused))
                {
                    // Enter inserts from any control except the description box, where only
                    // Ctrl+Enter does, leaving plain Enter to the multiline text. SuppressKeyPress
                    // stops the key from also reaching the focused control. The null arguments are
                    // fine because BtnInsert_Click never reads them.
                    e.SuppressKeyPress = true;
                    BtnInsert_Click(null, null);
                }
            };

            // Focus is set in Shown, once the form is visible, so typing starts in the
            // description.
            Shown += (s, e) => txtDescription.Focus();
        }

        /// <summary>
        /// Rebuilds the list on each call. With no open documents, the list stays empty, the status
        /// turns red and Insert is disabled. Otherwise Insert is re-enabled, which undoes an
        /// earlier empty refresh.
        /// </summary>
        private void LoadDocuments()
        {
            cmbDocuments.Items.Clear();
            lblStatus.Text = "Поиск открытых документов Word...";
            lblStatus.ForeColor = DimTextColor;

            List<WordDocumentInfo> docs = WordIntegration.GetOpenDocuments();

            if (docs.Count == 0)
            {
                lblStatus.Text = "Документы не найдены. Откройте документ в Word.";
                lblStatus.ForeColor = ErrorColor;
                btnInsert.Enabled = false;
                return;
            }

            foreach (var doc in docs)
            {
                cmbDocuments.Items.Add(doc);
            }

            // The entry stored by a previous insert is matched by FullPath rather than by object
            // identity, so it still finds its document in a freshly queried list.
            var lastSelected = WordIntegration.SelectedDocument;
            if (lastSelected != null)
            {
                for (int i = 0; i < cmbDocuments.Items.Count; i++)
                {
                    var item = cmbDocuments.Items[i] as WordDocumentInfo;
                    if (item != null && item.FullPath == lastSelected.FullPath)
                    {
                        cmbDocuments.SelectedIndex = i;
                        break;
                    }
                }
            }

            // If nothing matched, or nothing was stored, the first document is selected so Insert
            // always has a target.
            if (cmbDocuments.SelectedIndex < 0 && cmbDocuments.Items.Count > 0)
                cmbDocuments.SelectedIndex = 0;

            lblStatus.Text = string.Format("Найдено: {0}. Ctrl+Enter для вставки.", docs.Count);
            lblStatus.ForeColor = SuccessColor;
            btnInsert.Enabled = true;
        }

        /// <summary>
        /// Internal so the key handler can call it; the sender and args are ignored.
        /// </summary>
        internal void BtnInsert_Click(object sender, EventArgs e)
        {
            if (cmbDocuments.SelectedItem == null)
            {
                lblStatus.Text = "Выберите документ Word.";
                lblStatus.ForeColor = ErrorColor;
                return;
            }

            // A second Enter pumped while an insert runs finds the button disabled.
            if (!btnInsert.Enabled) return;

            var selectedDoc = cmbDocuments.SelectedItem as WordDocumentInfo;
            if (selectedDoc == null) return;

            // The choice is remembered before inserting, so the next LoadDocuments reselects it
            // even if this insert fails.
            WordIntegration.SelectedDocument = selectedDoc;

            lblStatus.Text = "Вставка изображения...";
            lblStatus.ForeColor = DimTextColor;
            btnInsert.Enabled = false;
            // Insert is disabled and DoEvents pumps messages, so the new status text and the
            // disabled button are painted before the insert call blocks the UI thread.
            Application.DoEvents();

            // Description and caption may be empty strings; they are passed as trimmed text and
            // never as null.
            bool success = WordIntegration.InsertImageWithCaption(
                imageToInsert,
                txtDescription.Text.Trim(),
                txtCaption.Text.Trim()
            );

            // On success the dialog closes with Success true. On failure it stays open with a red
            // status and Insert enabled again for a retry.
            if (success)
            {
                Success = true;
                Close();
            }
            else
            {
                lblStatus.Text = "Ошибка вставки. Убедитесь, что Word запущен.";
                lblStatus.ForeColor = ErrorColor;
                btnInsert.Enabled = true;
            }
        }

        // ─── UI Helpers ───

        private Label AddSectionLabel(string text, int x, int y)
        {
            // The label is added straight to the form, so its coordinates are form coordinates,
            // like the fields placed beside it.
            var lbl = new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = TextColor,
                Font = new Font("Segoe UI Semibold", 9.5f)
            };
            this.Controls.Add(lbl);
            return lbl;
        }

        private TextBox CreateTextBox(int x, int y, int width, int height, bool multiline)
        {
            var tb = new TextBox
            {
                Location = new Point(x, y),
                Size = new Size(width, height),
                Multiline = multiline,
                BackColor = DarkField,
                ForeColor = TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10),
            };
            if (multiline) tb.ScrollBars = ScrollBars.Vertical;
            return tb;
        }

        /// <summary>
        /// Static, using only the static colours, so it needs no dialog instance. A primary button
        /// swaps between AccentColor and AccentHover on hover; a secondary one swaps between
        /// DarkField and a lighter grey.
        /// </summary>
        internal static Button CreateButton(string text, int x, int y, int width, int height, bool isPrimary)
        {
            var btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, height),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = isPrimary ? AccentColor : BorderColor },
                BackColor = isPrimary ? AccentColor : DarkField,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand,
            };

            if (isPrimary)
            {
                btn.MouseEnter += (s, e) => btn.BackColor = AccentHover;
                btn.MouseLeave += (s, e) => btn.BackColor = AccentColor;
            }
            else
            {
                btn.MouseEnter += (s, e) => btn.BackColor = Color.FromArgb(60, 60, 65);
                btn.MouseLeave += (s, e) => btn.BackColor = DarkField;
            }

            return btn;
        }

        /// <summary>
        /// Uses the same hover swap as a secondary button but a larger font, which suits the single
        /// glyph.
        /// </summary>
        private Button CreateIconButton(string icon, int x, int y, int width, int height)
        {
            var btn = new Button
            {
                Text = icon,
                Location = new Point(x, y),
                Size = new Size(width, height),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = BorderColor },
                BackColor = DarkField,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 12),
                Cursor = Cursors.Hand,
            };
            btn.MouseEnter += (s, e) => btn.BackColor = Color.FromArgb(60, 60, 65);
            btn.MouseLeave += (s, e) => btn.BackColor = DarkField;
            return btn;
        }

        /// <summary>
        /// No location is set here; the caller places the button. Hovering turns it red with bright
        /// text, and leaving restores the transparent dim look.
        /// </summary>
        private Button CreateCloseButton()
        {
            var btn = new Button
            {
                Text = "✕",
                Size = new Size(40, 40),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                ForeColor = DimTextColor,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand,
            };
            btn.MouseEnter += (s, e) =>
            {
                btn.BackColor = Color.FromArgb(200, 50, 50);
                btn.ForeColor = TextColor;
            };
            btn.MouseLeave += (s, e) =>
            {
                btn.BackColor = Color.Transparent;
                btn.ForeColor = DimTextColor;
            };
            return btn;
        }

        /// <summary>
        /// Called on a left press in the title area. ReleaseCapture first drops the mouse capture
        /// that the pressed control took. The message is then sent to this form's own handle, so
        /// the form follows the mouse while the button is held.
        /// </summary>
        private void DragMove()
        {
            ReleaseCapture();
            SendMessage(this.Handle, 0xA1, 0x2, 0);
        }
    }
}
