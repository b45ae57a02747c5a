using System.Drawing;

namespace WindowCapture.UI
{
    /// <summary>
    /// DarkNumeric for a font size in points (6 to 200), sized for a 26-pixel row.
    /// </summary>
    public class DarkFontSizeNumeric : DarkNumeric
    {
        public DarkFontSizeNumeric()
        {
            Size = new Size(60, 26);
            // A size of 0 would make new Font throw, so the range starts above it.
            Minimum = 6;
            Maximum = 200;
        }
    }
}
