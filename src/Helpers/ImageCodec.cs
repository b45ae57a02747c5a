/*
 * Prepares a bitmap for sending to a vision model. Encode optionally downsizes it so its longest
 * side fits a limit, always encodes PNG, also tries JPEG on a copy flattened onto white, and keeps
 * the smaller result. The returned Encoded record carries the bytes, the MIME type and both the
 * source and output sizes. It derives a tile count and token estimate from the output size through
 * TileCount. Resize and Flatten each return a new bitmap; Encode disposes its own temporary copies
 * but not the caller's image.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Image downscaling + tile-size control.
    /// Aspect-preserving resize so the LONG side fits maxSide; each tile is
    /// estimated at TokensPerTile image tokens.
    /// </summary>
    public static class ImageCodec
    {
        public const int TileSize = 768;
        /// <summary>
        /// Multiplied by TileCount in both Encoded.EstimatedTokens and EstimateTokens.
        /// </summary>
        public const int TokensPerTile = 258;

        private static ImageCodecInfo jpegCodec;
        /// <summary>
        /// Looks the JPEG encoder up once and caches it; if none is registered the field stays
        /// null, the scan repeats on each access, and Encode keeps PNG.
        /// </summary>
        private static ImageCodecInfo JpegCodec
        {
            get
            {
                if (jpegCodec == null)
                {
                    foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                    {
                        if (c.MimeType == "image/jpeg") { jpegCodec = c; break; }
                    }
                }
                return jpegCodec;
            }
        }

        public class Encoded
        {
            public byte[] Bytes;
            public string MimeType;
            public int Width;
            public int Height;
            public int SourceWidth;
            public int SourceHeight;
            /// <summary>
            /// Computed from the encoded Width and Height, not the source size.
            /// </summary>
            public int Tiles { get { return TileCount(Width, Height); } }
            public int EstimatedTokens { get { return Tiles * TokensPerTile; } }
        }

        /// <summary>
        /// Encode for a VLM call using exactly one size control: the longest side.
        /// maxSide == 0 keeps native size (PNG); >0 aspect-preserving downscale.
        /// Tries JPEG at jpegQuality (smaller) and keeps whichever full-image
        /// encoding is smaller. jpegQuality <= 0 or >= 100 skips JPEG.
        /// </summary>
        public static Encoded Encode(Bitmap image, int maxSide, int jpegQuality)
        {
            if (image == null) throw new ArgumentNullException("image");
            Encoded encoded = new Encoded();
            encoded.SourceWidth = image.Width;
            encoded.SourceHeight = image.Height;

            Bitmap resized = null;
            Bitmap source = image;
            try
            {
                if (maxSide > 0)
                {
                    int longSide = Math.Max(image.Width, image.Height);
                    // Images already within maxSide are not upscaled.
                    if (longSide > maxSide)
                    {
                        // Example: 3840x2160 with maxSide 1536 gives scale 0.4 and 1536x864;
                        // Math.Max(1, ...) keeps a 4000x1 strip at 1000x1 rather than 0 high.
                        double scale = (double)maxSide / longSide;
                        int w = Math.Max(1, (int)Math.Round(image.Width * scale));
                        int h = Math.Max(1, (int)Math.Round(image.Height * scale));
                        resized = Resize(image, w, h);
                        source = resized;
                    }
                }

                encoded.Width = source.Width;
                encoded.Height = source.Height;

                byte[] png;
                using (MemoryStream ms = new MemoryStream())
                {
                    // PNG is always produced and stays the result unless a smaller JPEG replaces
                    // it.
                    source.Save(ms, ImageFormat.Png);
                    png = ms.ToArray();
                }
                encoded.Bytes = png;
                encoded.MimeType = "image/png";

                if (jpegQuality > 0 && jpegQuality < 100 && JpegCodec != null)
                {
                    try
                    {
                        byte[] jpg;
                        using (MemoryStream ms = new MemoryStream())
                        using (EncoderParameters ep = new EncoderParameters(1))
                        {
                            ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)jpegQuality);
                            // flatten to opaque so it's always valid for JPEG
                            using (Bitmap flat = Flatten(source))
                            {
                                flat.Save(ms, JpegCodec, ep);
                            }
                            jpg = ms.ToArray();
                        }
                        // Ties keep PNG; any exception while encoding JPEG is swallowed below and
                        // also leaves PNG.
                        if (jpg.Length < png.Length)
                        {
                            encoded.Bytes = jpg;
                            encoded.MimeType = "image/jpeg";
                        }
                    }
                    catch { /* fall back to PNG */ }
                }

                return encoded;
            }
            finally
            {
                // Only the temporary resized copy is disposed; the caller's bitmap stays theirs.
                if (resized != null) resized.Dispose();
            }
        }

        /// <summary>
        /// Returns a new 32bpp ARGB bitmap that the caller must dispose.
        /// </summary>
        public static Bitmap Resize(Bitmap source, int width, int height)
        {
            Bitmap dest = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            dest.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (Graphics g = Graphics.FromImage(dest))
            {
                // SourceCopy writes the filtered pixels, alpha included, instead of blending them
                // over the blank destination.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (var attrs = new ImageAttributes())
                {
                    // Mirroring at the edges gives the bicubic filter real pixels to sample past
                    // the border, avoiding a faint transparent fringe.
                    attrs.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(source, new Rectangle(0, 0, width, height),
                        0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attrs);
                }
            }
            return dest;
        }

        private static Bitmap Flatten(Bitmap source)
        {
            // 24bpp has no alpha channel, so transparent areas end up composited over the white
            // clear.
            Bitmap dest = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            // Matching the resolution makes DrawImageUnscaled draw one destination pixel per
            // source pixel.
            dest.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (Graphics g = Graphics.FromImage(dest))
            {
                g.Clear(Color.White);
                g.DrawImageUnscaled(source, 0, 0);
            }
            return dest;
        }

        /// <summary>Estimated tile count for a given image size, based on a
        /// short-edge tile length.</summary>
        public static int TileCount(int width, int height)
        {
            // Non-positive sizes and images within 384x384 count as a single tile.
            if (width <= 0 || height <= 0) return 1;
            if (width <= 384 && height <= 384) return 1;
            // Example: 1536x864 gives tileLength 576, cols 3 and rows 2, so 6 tiles and 1548
            // tokens.
            int tileLength = (int)Math.Floor(Math.Min(width, height) / 1.5);
            // Happens when the short side is 1, since floor(1 / 1.5) is 0.
            if (tileLength <= 0) return 1;
            int cols = (int)Math.Ceiling((double)width / tileLength);
            int rows = (int)Math.Ceiling((double)height / tileLength);
            return Math.Max(1, cols * rows);
        }

        public static int EstimateTokens(int width, int height)
        {
            return TileCount(width, height) * TokensPerTile;
        }
    }
}
