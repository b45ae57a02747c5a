/*
 * Blur effects with fixed numbers; zero means no effect.
 */
namespace WindowCapture.Effects
{
    public enum EffectType
    {
        None = 0,
        BlurInside = 1,
        BlurOutside = 2,
        MotionBlurInside = 3,
        MotionBlurOutside = 4
    }
}
