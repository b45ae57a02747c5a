using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    /// <summary>
    /// Flat dark integer field. Typed text is taken on Enter or when the field loses focus; the
    /// arrows on the right, the mouse wheel and the Up/Down keys step it by one. Value is always
    /// kept between Minimum and Maximum, and ValueChanged is raised only when it changes.
    /// </summary>
    public class DarkNumeric : DoubleBufferedPanel
    {
        private static readonly Color DarkControl = Color.FromArgb(50, 50, 52);
        private static readonly Color TextColor = Color.FromArgb(200, 200, 200);
        private static readonly Color DimText = Color.FromArgb(120, 120, 120);
        private const int ArrowWidth = 14;

        private readonly TextBox box = new TextBox();
        private int minimum = 0;
        private int maximum = 100;
        private int value = 0;

        public event EventHandler ValueChanged;

        public DarkNumeric()
        {
            BackColor = DarkControl;
            Font = new Font("Segoe UI", 9);
            box.BorderStyle = BorderStyle.None;
            box.BackColor = DarkControl;
            box.ForeColor = TextColor;
            box.Text = "0";
            box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) Commit();
                else if (e.KeyCode == Keys.Up) Step(1);
                else if (e.KeyCode == Keys.Down) Step(-1);
                else return;
                e.Handled = e.SuppressKeyPress = true;
            };
            // LostFocus also comes when the form is deactivated, so typed text is not lost when a
            // popup closes on Deactivate.
            box.LostFocus += (s, e) => Commit();
            box.MouseWheel += (s, e) => Step(Math.Sign(e.Delta));
            Controls.Add(box);
        }

        public int Minimum
        {
            get { return minimum; }
            set { minimum = value; Value = this.value; }
        }

        public int Maximum
        {
            get { return maximum; }
            set { maximum = value; Value = this.value; }
        }

        public int Value
        {
            get { return value; }
            set
            {
                int v = Math.Max(minimum, Math.Min(maximum, value));
                if (box.Text != v.ToString()) box.Text = v.ToString();
                if (v == this.value) return;
                this.value = v;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Text that is not a number puts the current value back.
        /// </summary>
        private void Commit()
        {
            int v;
            Value = int.TryParse(box.Text, out v) ? v : value;
        }

        private void Step(int delta)
        {
            Commit();
            Value += delta;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            box.SetBounds(5, (Height - box.Height) / 2, Width - ArrowWidth - 7, box.Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.X >= Width - ArrowWidth) Step(e.Y < Height / 2 ? 1 : -1);
            else box.Focus();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Step(Math.Sign(e.Delta));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int x = Width - ArrowWidth / 2 - 1;
            int y = Height / 2;
            using (SolidBrush brush = new SolidBrush(DimText))
            {
                e.Graphics.FillPolygon(brush, new[] { new Point(x - 4, y - 3), new Point(x + 4, y - 3), new Point(x, y - 7) });
                e.Graphics.FillPolygon(brush, new[] { new Point(x - 4, y + 3), new Point(x + 4, y + 3), new Point(x, y + 7) });
            }
        }
    }
}
