/*
 * Blur states: none, plain or motion, each inside or outside.
 */
namespace WindowCapture.Models
{
    public enum BlurState
    {
        None,
        BlurInside,
        BlurOutside,
        MotionInside,
        MotionOutside
    }
}
