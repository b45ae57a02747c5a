/*
 * Copies an image into a new caller-owned bitmap by drawing it, either as 32bpp ARGB or in the
 * source's own pixel format.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace WindowCapture.Helpers
{
    public static class BitmapHelper
    {
        /// <summary>Bitmap with guaranteed 32bpp alpha-capable pixel format.</summary>
        public static Bitmap Clone32(Image source)
        {
            Bitmap bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Giving the width and height explicitly draws pixel for pixel, whatever the
                // source's DPI.
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            }
            return bmp;
        }

        /// <summary>Bitmap that preserves the source's exact pixel format.</summary>
        public static Bitmap CloneExact(Image source)
        {
            Bitmap bmp = new Bitmap(source.Width, source.Height, source.PixelFormat);
            // Graphics.FromImage throws for indexed pixel formats, so such sources fail here.
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.DrawImage(source, 0, 0);
            }
            return bmp;
        }
    }
}
