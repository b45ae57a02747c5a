/*
 * Three outline shapes a bubble can take.
 */
namespace WindowCapture.Models
{
    public enum BubbleShape
    {
        RoundedRect,
        Oval,
        Rectangle
    }
}
