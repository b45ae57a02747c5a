/*
 * Stores a text annotation's content, styling, shadow and 3D-effect settings. Most values are
 * seeded from Settings when the block is created, and it starts in editing mode. It computes the
 * shadow's displacement and a measured bounding box, which is also used for hit-testing.
 */
using System;
using System.Drawing;

namespace WindowCapture.Models
{
    public class TextBlock
    {
        public Point Location;
        public string Text = "";
        public Font TextFont;
        public Color TextColor;
        public Color ShadowColor;
        public int ShadowOffset;
        public float ShadowAngle;
        public bool IsEditing;
        public float RotationX;
        public float RotationY;
        public int Depth3D;
        public Color SideColor;
        public bool HasOutline;
        public Color OutlineColor;
        public float OutlineWidth;

        public TextBlock(Point location)
        {
            Location = location;
            TextFont = new Font(Settings.TextBlockFont, Settings.TextBlockFontSize);
            TextColor = Settings.TextBlockColor;
            ShadowColor = Settings.TextBlockShadowColor;
            ShadowOffset = Settings.TextBlockShadowOffset;
            ShadowAngle = (float)(Math.PI / 4);
            IsEditing = true;
            
            // Настройки 3D эффектов
            Depth3D = 20;  // Глубина по умолчанию
            SideColor = Color.FromArgb(255, 40, 40, 45);  // Темно-серый
            HasOutline = false;
            OutlineColor = Color.FromArgb(255, 30, 30, 35);
            OutlineWidth = 2f;
        }

        /// <summary>
        /// Converts the polar shadow setting to x/y; with the default angle of π/4, an offset of 10
        /// gives about (7.07, 7.07), down and to the right on screen.
        /// </summary>
        public PointF GetShadowOffset()
        {
            return new PointF(
                (float)(ShadowOffset * Math.Cos(ShadowAngle)),
                (float)(ShadowOffset * Math.Sin(ShadowAngle))
            );
        }

        /// <summary>
        /// The box grows by ShadowOffset in both directions to take in the shadow. Empty text gets
        /// a fixed 100×30 box so it can still be clicked. Rotation and depth are not taken into
        /// account.
        /// </summary>
        public Rectangle GetBounds(Graphics g)
        {
            if (string.IsNullOrEmpty(Text)) return new Rectangle(Location.X, Location.Y, 100, 30);
            var size = g.MeasureString(Text, TextFont);
            return new Rectangle(Location.X, Location.Y, 
                (int)size.Width + ShadowOffset, 
                (int)size.Height + ShadowOffset);
        }

        public bool Contains(Point pt, Graphics g)
        {
            return GetBounds(g).Contains(pt);
        }
    }
}
