/*
 * Colour arithmetic for tints and text: brightness drives the choice between black and white text,
 * and colours can be repacked as ABGR ints or given new alpha.
 */
using System.Drawing;

namespace WindowCapture.Helpers
{
    public static class ColorHelper
    {
        /// <summary>Perceived brightness 0..1 (Rec. 601 luma).</summary>
        public static float GetBrightness(Color c)
        {
            return (c.R * 0.299f + c.G * 0.587f + c.B * 0.114f) / 255f;
        }

        public static int ToABGR(int alpha, Color c)
        {
            // Bytes run alpha, blue, green, red from high to low; alpha 255 yields a negative int.
            return (alpha << 24) | (c.B << 16) | (c.G << 8) | c.R;
        }

        /// <summary>Adaptive readable text for arbitrary tints.</summary>
        public static Color GetAdaptiveTextColor(Color tint, int textAlpha = 220, float threshold = 0.45f)
        {
            // Example: tint (24,20,20) gives about 0.083, so the text is white.
            return GetBrightness(tint) < threshold
                ? Color.FromArgb(textAlpha, 255, 255, 255)
                : Color.FromArgb(textAlpha, 0, 0, 0);
        }

        public static Color WithAlpha(Color c, int alpha)
        {
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }
    }
}
