using System;
using System.Drawing;

namespace WindowCapture.Models
{
    /// <summary>
    /// A highlighted region. Ids come from a static counter shared by every instance, and nothing
    /// here makes it thread-safe.
    /// </summary>
    public class HighlightRect
    {
        private static int nextId = 1;
        public int Id;
        public Rectangle Rect;
        public BlurState CurrentBlurState = BlurState.None;
        public bool DimDisabled = false;
        public bool ShowBorder = true; // Настройка showBorder
        public float BlurRadius = 1f; // Индивидуальный радиус размытия
        public int MotionBlurDistance = 15; // Расстояние смазывания
        
        public HighlightRect(Rectangle rect) 
        { 
            Id = nextId++; 
            Rect = rect;
            // The per-instance radius and distance copy whatever the settings hold at construction
            // time. Later settings changes do not reach rectangles that already exist.
            BlurRadius = Settings.BlurRadius;
            MotionBlurDistance = Settings.MotionBlurDistance;
        }
        
        /// <summary>
        /// Вычисляет масштабированный радиус размытия
        /// </summary>
        public int GetScaledBlurRadius(int imageWidth)
        {
            // This reads the rectangle's own BlurRadius. Example: a width of twice
            // ReferenceResolution with a radius of 5 gives 10. The result is never below 1, even
            // for width 0.
            float scale = (float)imageWidth / Settings.ReferenceResolution;
            int scaled = (int)Math.Round(BlurRadius * scale);
            return Math.Max(1, scaled);
        }
        
        /// <summary>
        /// Сбрасывает счетчик ID
        /// </summary>
        public static void ResetIdCounter()
        {
            nextId = 1;
        }
    }
}
