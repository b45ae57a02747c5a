/*
 * Holds a numbered marker's position and number, taking its font size from Settings when created.
 */
using System.Drawing;

namespace WindowCapture.Models
{
    public class NumberMarker
    {
        public Point Location;
        public int Number;
        public float FontSize;

        public NumberMarker(Point location, int number)
        {
            Location = location;
            Number = number;
            FontSize = Settings.MarkerFontSize;
        }
    }
}
