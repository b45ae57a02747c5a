/*
 * Runs EffectLayer over a checkerboard source and checks, pixel by pixel, that each effect type
 * changes only its own area. It also checks that GetCachedResult hands back the same bitmap until
 * the layer is invalidated, is given another source, or is changed. The tests set the static
 * Settings.EnableFadeBlur and FadeBlurWidth and put them back in finally, and the Settings
 * collection keeps them from running in parallel with the other tests in that collection.
 */
using System.Drawing;
using System.Drawing.Imaging;
using WindowCapture.Effects;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    [Collection("Settings")]
    public class EffectLayerTests
    {
        /// <summary>
        /// Covers columns 20..43 and rows 10..27 of the 64 by 40 source, which leaves background on
        /// every side.
        /// </summary>
        private static readonly Rectangle Target = new Rectangle(20, 10, 24, 18);

        // 2x2 black and white checkerboard, so any blur changes every pixel it touches.
        private static Bitmap Checkerboard()
        {
            var bmp = new Bitmap(64, 40, PixelFormat.Format32bppArgb);
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    bmp.SetPixel(x, y, ((x / 2 + y / 2) % 2 == 0) ? Color.Black : Color.White);
            return bmp;
        }

        private static bool Same(Bitmap a, Bitmap b, int x, int y) => a.GetPixel(x, y).ToArgb() == b.GetPixel(x, y).ToArgb();

        [Theory]
        [InlineData(EffectType.BlurInside, false)]
        [InlineData(EffectType.MotionBlurInside, false)]
        [InlineData(EffectType.BlurOutside, false)]
        [InlineData(EffectType.MotionBlurOutside, false)]
        [InlineData(EffectType.BlurOutside, true)]
        public void EachTypeChangesOnlyItsArea(EffectType type, bool fadeBlur)
        {
            bool oldFade = Settings.EnableFadeBlur;
            int oldFadeWidth = Settings.FadeBlurWidth;
            Settings.EnableFadeBlur = fadeBlur;
            Settings.FadeBlurWidth = 4;
            try
            {
                using (var source = Checkerboard())
                using (var layer = new EffectLayer(1) { Type = type, TargetRect = Target, Intensity = 3, FeatherWidth = 3 })
                {
                    Bitmap result = layer.GetCachedResult(source);
                    Assert.Equal(source.Size, result.Size);

                    bool inside = type == EffectType.BlurInside || type == EffectType.MotionBlurInside;
                    // Pixels within the feather or fade width of the border are a blend; the rest
                    // must be either the source or changed.
                    Rectangle core = Target;
                    // The band skipped is 4 pixels wide, the larger of FeatherWidth 3 and
                    // FadeBlurWidth 4, which makes core (24, 14, 16, 10).
                    core.Inflate(-4, -4);
                    for (int y = 0; y < source.Height; y++)
                        for (int x = 0; x < source.Width; x++)
                        {
                            if (Target.Contains(x, y) && !core.Contains(x, y)) continue;
                            // Inside types must change the core; outside types must change
                            // everything outside Target.
                            bool blurred = inside ? core.Contains(x, y) : !Target.Contains(x, y);
                            // Same must be false exactly where a blur is expected.
                            Assert.True(Same(source, result, x, y) != blurred, $"{type} at {x},{y}");
                        }

                    // The plain outside effects keep the border row sharp; the fade starts there
                    // fully blurred; the inside feather leaves it as the source.
                    bool edgeBlurred = fadeBlur;
                    // The pixel checked is (32, 10), the middle of Target's top row.
                    Assert.Equal(!edgeBlurred, Same(source, result, Target.X + Target.Width / 2, Target.Y));
                }
            }
            finally
            {
                Settings.EnableFadeBlur = oldFade;
                Settings.FadeBlurWidth = oldFadeWidth;
            }
        }

        [Fact]
        public void ResultIsCachedUntilInvalidatedOrChanged()
        {
            using (var source = Checkerboard())
            using (var other = Checkerboard())
            using (var layer = new EffectLayer(7) { Type = EffectType.BlurInside, TargetRect = Target, Intensity = 3 })
            {
                Bitmap first = layer.GetCachedResult(source);
                // A repeat call with the same source returns the very same bitmap.
                Assert.Same(first, layer.GetCachedResult(source));

                layer.Invalidate();
                Bitmap second = layer.GetCachedResult(source);
                Assert.NotSame(first, second);

                // A different source also yields a new bitmap.
                Assert.NotSame(second, layer.GetCachedResult(other));

                // Moving the rectangle rebuilds the result with the effect at the new place.
                layer.TargetRect = new Rectangle(0, 0, 10, 10);
                Bitmap moved = layer.GetCachedResult(other);
                // (5,5) lies in the new rectangle and must be blurred; (30,20) lay in the old
                // Target and must now match the source, so the earlier blur is gone.
                Assert.False(Same(other, moved, 5, 5));
                Assert.True(Same(other, moved, 30, 20));

                layer.Type = EffectType.None;
                // Type None produces no result bitmap at all.
                Assert.Null(layer.GetCachedResult(other));
            }
        }
    }
}
