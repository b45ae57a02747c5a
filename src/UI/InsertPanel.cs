using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Integration;

namespace WindowCapture.UI
{
    /// <summary>
    /// The editor's Word side panel. It hosts a WordExportDialog for the image as a child form, so
    /// the document list, preview, description, caption and insert are the dialog's own. A strip
    /// below it runs the document jobs (title page, formatting, rephrasing) on the chosen document.
    /// </summary>
    public class InsertPanel : Panel
    {
        private static readonly Color StripBg = Color.FromArgb(40, 40, 45);
        private static readonly Color BorderColor = Color.FromArgb(60, 60, 65);
        private static readonly Color DimTextColor = Color.FromArgb(140, 140, 140);

        private readonly EditorForm owner;
        private WordExportDialog dialog;
        private Bitmap image;
        private readonly Label lblJob;
        private readonly Button btnRephrase;

        /// <summary>
        /// Raised when the hosted dialog closes after a successful insert.
        /// </summary>
        public event EventHandler InsertSuccess;
        /// <summary>
        /// Raised when the hosted dialog closes any other way (cancel, close button, Escape).
        /// </summary>
        public event EventHandler CloseRequested;

        public InsertPanel(EditorForm owner)
        {
            this.owner = owner;
            Width = 650;
            BackColor = Color.FromArgb(30, 30, 34);

            var strip = new Panel { Dock = DockStyle.Bottom, Height = 80, BackColor = StripBg };
            strip.Paint += (s, e) =>
            {
                using (var pen = new Pen(BorderColor)) e.Graphics.DrawLine(pen, 0, 0, strip.Width, 0);
            };
            var btnTitlePage = WordExportDialog.CreateButton("Титульный лист…", 24, 12, 150, 34, false);
            btnTitlePage.Click += TitlePage_Click;
            var btnFormat = WordExportDialog.CreateButton("Оформить по ГОСТ", 184, 12, 160, 34, false);
            btnFormat.Click += Format_Click;
            btnRephrase = WordExportDialog.CreateButton("Переписать тексты", 354, 12, 160, 34, false);
            btnRephrase.Click += Rephrase_Click;
            strip.Controls.Add(btnTitlePage);
            strip.Controls.Add(btnFormat);
            strip.Controls.Add(btnRephrase);
            lblJob = new Label
            {
                Location = new Point(24, 52),
                Size = new Size(602, 20),
                ForeColor = DimTextColor,
                Font = new Font("Segoe UI", 9),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            strip.Controls.Add(lblJob);
            Controls.Add(strip);
        }

        /// <summary>
        /// Shows the panel with a new dialog for the image; the panel owns the image from now on.
        /// </summary>
        public void Open(Bitmap image)
        {
            Close();
            this.image = image;
            dialog = new WordExportDialog(image) { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill };
            dialog.FormClosed += Dialog_FormClosed;
            Controls.Add(dialog);
            // Docking runs from the back, so the dialog is brought to the front to fill what the
            // strip leaves.
            dialog.BringToFront();
            dialog.Show();
            Visible = true;
        }

        /// <summary>
        /// Runs the hosted dialog's insert, as its Insert button would.
        /// </summary>
        public void DoInsert()
        {
            if (dialog != null) dialog.BtnInsert_Click(null, null);
        }

        private void Dialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (sender != dialog) return;
            if (dialog.Success) InsertSuccess?.Invoke(this, EventArgs.Empty);
            else CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hides the panel and disposes the dialog and the image. Safe to call twice and from the
        /// panel's own events.
        /// </summary>
        public void Close()
        {
            Visible = false;
            var d = dialog;
            dialog = null;
            if (d != null)
            {
                d.FormClosed -= Dialog_FormClosed;
                Controls.Remove(d);
                d.Dispose();
            }
            if (image != null) { image.Dispose(); image = null; }
        }

        /// <summary>
        /// The selected document, else the first open one, which becomes the selection. Null, after
        /// a message, when Word has no open document.
        /// </summary>
        private WordDocumentInfo ChosenDocument()
        {
            WordDocumentInfo doc = WordIntegration.SelectedDocument;
            if (doc != null) return doc;
            List<WordDocumentInfo> docs = WordIntegration.GetOpenDocuments();
            if (docs.Count == 0)
            {
                string reason = WordIntegration.LastConnectError;
                if (string.IsNullOrEmpty(reason)) reason = "Откройте документ в Word.";
                TrayApp.ShowNotification("Word недоступен", reason, ToolTipIcon.Error, 7000);
                return null;
            }
            WordIntegration.SelectedDocument = docs[0];
            return docs[0];
        }

        private void TitlePage_Click(object sender, EventArgs e)
        {
            if (ChosenDocument() == null) return;
            using (var dlg = new TitlePageDialog()) dlg.ShowDialog(owner);
        }

        private void Format_Click(object sender, EventArgs e)
        {
            WordDocumentInfo doc = ChosenDocument();
            if (doc == null) return;
            try
            {
                DocumentFormatter.Report report = DocumentFormatter.Format(doc.DocumentObject, new DocumentFormatter.Options(),
                    text => { lblJob.Text = text; lblJob.Refresh(); });
                MessageBox.Show(report.Summary(), "Оформление по ГОСТ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblJob.Text = "";
                TrayApp.ShowNotification("Ошибка", "Не удалось оформить документ: " + ex.Message, ToolTipIcon.Error, 7000);
            }
        }

        private void Rephrase_Click(object sender, EventArgs e)
        {
            if (!AiService.IsReady)
            {
                TrayApp.ShowNotification("Нет подписки", AiService.NotReadyMessage, ToolTipIcon.Warning, 6000);
                return;
            }
            WordDocumentInfo doc = ChosenDocument();
            if (doc == null) return;
            List<DocumentTextItem> items = WordIntegration.ExtractDescriptionsAndCaptions(doc.DocumentObject);
            if (items.Count == 0)
            {
                MessageBox.Show("В документе не найдено описаний и подписей рисунков.", "Переписать тексты",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RunRephrase(doc.DocumentObject, items, false);
        }

        /// <summary>
        /// Sends the texts to the model and, once the user agrees, writes the answers back. Failures
        /// are shown as the editor's quick insert shows them, takeover offer included.
        /// </summary>
        private void RunRephrase(object doc, List<DocumentTextItem> items, bool takeover)
        {
            btnRephrase.Enabled = false;
            lblJob.Text = "Переписываю тексты: " + items.Count + "…";
            AiService.RephraseAsync(items.Select(i => i.TextToRephrase).ToList(), result =>
            {
                btnRephrase.Enabled = true;
                lblJob.Text = "";
                if (!result.Ok)
                {
                    if (result.IsBusyElsewhere && result.CanTakeover && !takeover)
                    {
                        var ans = MessageBox.Show(result.TakeoverPrompt(), "Подписка занята на другом компьютере",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (ans == DialogResult.Yes)
                        {
                            RunRephrase(doc, items, true);
                            return;
                        }
                    }
                    TrayApp.ShowNotification(
                        result.NeedsSubscription || result.IsBusyElsewhere ? "Подписка" : "Ошибка",
                        result.Message ?? "Не удалось переписать тексты",
                        result.NeedsSubscription || result.IsBusyElsewhere ? ToolTipIcon.Warning : ToolTipIcon.Error,
                        7000);
                    if (result.NeedsSubscription && !string.IsNullOrEmpty(result.ActionUrl))
                    {
                        try { System.Diagnostics.Process.Start(result.ActionUrl); } catch { }
                    }
                    return;
                }

                // The answers line up with the texts sent, by index.
                int count = result.Texts == null ? 0 : Math.Min(items.Count, result.Texts.Count);
                for (int i = 0; i < count; i++) items[i].NewText = result.Texts[i];
                if (MessageBox.Show("Заменить в документе переписанные тексты: " + count + "?", "Переписать тексты",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                int replaced = WordIntegration.ApplyReplacements(doc, items);
                TrayApp.ShowNotification("Готово", "Заменено текстов: " + replaced, ToolTipIcon.Info, 3000);
            }, takeover);
        }
    }
}
