using System;
using System.Drawing;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.Effects
{
    /// <summary>
    /// Blur effect bound to one highlight. Builds a full-size copy of the source with the effect
    /// applied and keeps it until a property, the source or Invalidate changes it.
    /// </summary>
    public class EffectLayer : IDisposable
    {
        private EffectType type;
        private Rectangle targetRect;
        private int intensity;
        private int featherWidth;

        private Bitmap cachedResult;
        private Bitmap cachedSource;

        public EffectLayer(int highlightId)
        {
            HighlightId = highlightId;
        }

        public int HighlightId { get; }

        public EffectType Type
        {
            get => type;
            set { if (type != value) { type = value; Invalidate(); } }
        }

        /// <summary>Highlight rectangle in source image pixels.</summary>
        public Rectangle TargetRect
        {
            get => targetRect;
            set { if (targetRect != value) { targetRect = value; Invalidate(); } }
        }

        /// <summary>Blur radius, or motion blur distance for the motion types.</summary>
        public int Intensity
        {
            get => intensity;
            set { if (intensity != value) { intensity = value; Invalidate(); } }
        }

        /// <summary>Width of the soft edge of the inside effects.</summary>
        public int FeatherWidth
        {
            get => featherWidth;
            set { if (featherWidth != value) { featherWidth = value; Invalidate(); } }
        }

        /// <summary>
        /// Bitmap of the source's size with the effect applied; owned by the layer, so callers
        /// must not dispose it. Null for EffectType.None.
        /// </summary>
        public Bitmap GetCachedResult(Bitmap source)
        {
            if (source == null || type == EffectType.None) return null;
            if (cachedResult != null && cachedSource == source) return cachedResult;

            Invalidate();
            cachedResult = BuildResult(source);
            cachedSource = source;
            return cachedResult;
        }

        /// <summary>Drops the cached result; the next GetCachedResult builds it again.</summary>
        public void Invalidate()
        {
            cachedResult?.Dispose();
            cachedResult = null;
            cachedSource = null;
        }

        public void Dispose()
        {
            Invalidate();
        }

        // The effects run on whole bitmaps only (a full-size copy or a region copy), because
        // LockBits on an inner rectangle is wrong under libgdiplus.
        private Bitmap BuildResult(Bitmap source)
        {
            Bitmap result = BitmapHelper.Clone32(source);
            Rectangle full = new Rectangle(0, 0, result.Width, result.Height);
            Rectangle area = Rectangle.Intersect(targetRect, full);

            switch (type)
            {
                case EffectType.BlurInside:
                case EffectType.MotionBlurInside:
                {
                    Bitmap region = ImageEffects.CopyRegion(result, area);
                    if (region == null) break;
                    Rectangle regionRect = new Rectangle(0, 0, region.Width, region.Height);
                    if (type == EffectType.BlurInside)
                        ImageEffects.ApplyBlur(region, regionRect, intensity);
                    else
                        ImageEffects.ApplyMotionBlur(region, regionRect, intensity);
                    // The feathered edge turns translucent, so the sharp source shows through it.
                    ImageEffects.ApplyFeather(region, regionRect, featherWidth);
                    ImageEffects.RestoreRegion(result, region, area);
                    region.Dispose();
                    break;
                }

                case EffectType.BlurOutside when Settings.EnableFadeBlur:
                    ImageEffects.ApplyFadeBlur(result, source, targetRect, Settings.FadeBlurWidth, intensity);
                    break;

                case EffectType.BlurOutside:
                case EffectType.MotionBlurOutside:
                {
                    Bitmap sharp = ImageEffects.CopyRegion(result, area);
                    if (type == EffectType.BlurOutside)
                        ImageEffects.ApplyBlur(result, full, intensity);
                    else
                        ImageEffects.ApplyMotionBlur(result, full, intensity);
                    if (sharp != null)
                    {
                        ImageEffects.RestoreRegion(result, sharp, area);
                        sharp.Dispose();
                    }
                    break;
                }
            }

            return result;
        }
    }
}
