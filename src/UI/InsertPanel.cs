using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    /// <summary>
    /// The editor's Word side panel. It hosts a WordExportDialog for the image as a child form, so
    /// the document list, preview, description, caption and insert are the dialog's own.
    /// </summary>
    public class InsertPanel : Panel
    {
        private readonly EditorForm owner;
        private WordExportDialog dialog;
        private Bitmap image;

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
    }
}
