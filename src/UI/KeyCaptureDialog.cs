/*
 * Shows a borderless dark dialog that waits for one key press and reports it. Escape gives
 * DialogResult.Cancel. Any other key is stored in CapturedKey and gives DialogResult.OK. On
 * Cancel, CapturedKey keeps its default Keys.None, so callers should read it only after an OK
 * result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    public class KeyCaptureDialog : Form
    {
        private static readonly Color DarkBg = Color.FromArgb(30, 30, 32);
        private static readonly Color DarkPanel = Color.FromArgb(40, 40, 42);
        private static readonly Color TextColor = Color.FromArgb(200, 200, 200);
        private static readonly Color DimText = Color.FromArgb(120, 120, 120);

        public Keys CapturedKey { get; private set; }

        public KeyCaptureDialog(string actionName)
        {
            Text = "Нажмите клавишу";
            // Size has to be set before the labels are built, because they take their width from
            // Width (300) so their centered text spans the whole dialog.
            Size = new Size(300, 120);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // With KeyPreview on, the form's KeyDown fires even when a child control has focus, so
            // every key press reaches the handler below.
            KeyPreview = true;
            BackColor = DarkBg;

            Paint += (s, e) =>
            {
                using (Pen pen = new Pen(DarkPanel, 2))
                {
                    // The rectangle is drawn at Width - 1 and Height - 1 because DrawRectangle
                    // includes the right and bottom edge pixels, and the full size would clip
                    // them.
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
            };

            var labelPrompt = new Label
            {
                Text = $"Нажмите клавишу для: {actionName}",
                Location = new Point(0, 30),
                Size = new Size(Width, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 10)
            };
            Controls.Add(labelPrompt);

            var labelHint = new Label
            {
                Text = "ESC — отмена",
                Location = new Point(0, 65),
                Size = new Size(Width, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = DimText,
                Font = new Font("Segoe UI", 9)
            };
            Controls.Add(labelHint);

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }
                // KeyCode carries no modifier flags, so pressing Ctrl alone is captured as
                // Keys.ControlKey, not as a combination.
                CapturedKey = e.KeyCode;
                DialogResult = DialogResult.OK;
                Close();
            };
        }
    }
}
