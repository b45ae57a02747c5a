/*
 * Models a speech-bubble annotation: a text box anchored at Location, sized by measuring Text,
 * with a tail that runs from the box's outline to TailPoint. GetBubblePath measures the box with
 * GetBubbleRect, picks where the tail meets the outline with GetTailAttachPoint, and then traces
 * one of three outlines chosen by Shape, which CycleShape rotates through. Contains and
 * GetTextBounds reuse the same measurement. Every geometry call therefore needs a Graphics to
 * measure text against, and its result changes whenever Text, TextFont or Padding change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WindowCapture.Models
{
    public class CommentBubble
    {
        public Point Location;
        public string Text = "";
        public Font TextFont;
        public Color FillColor;
        public Color BorderColor;
        public Color TextColor;
        public int BorderWidth;
        public bool IsEditing;
        public Point TailPoint; // Конец уголка
        public int Padding = 10; // Паддинг вокруг текста
        public int CornerRadius = 8; // Радиус закруглений прямоугольника
        public int TailWidth = 15; // Ширина уголка
        public int TailHeight = 12; // Высота уголка (выступает наружу)
        /// <summary>
        /// GetBubblePath draws any Shape other than Oval and Rectangle as the rounded rectangle.
        /// </summary>
        public BubbleShape Shape = BubbleShape.RoundedRect;

        public CommentBubble(Point location)
        {
            Location = location;
            // The tail tip starts 20 px right of and 60 px below Location; with empty text the box
            // is 100×40 (see GetBubbleRect), so the tip begins 20 px below the bottom edge.
            TailPoint = new Point(location.X + 20, location.Y + 60);
            // Each bubble gets its own Font instance, built from Settings.
            TextFont = new Font(Settings.BubbleFont, Settings.BubbleFontSize);
            FillColor = Settings.BubbleFillColor;
            BorderColor = Settings.BubbleBorderColor;
            TextColor = Color.Black;
            BorderWidth = Settings.BubbleBorderWidth;
            // New bubbles start in editing mode.
            IsEditing = true;
        }

        /// <summary>
        /// Location is the top-left corner, and the size is the measured text plus Padding on every
        /// side. Measured sizes are truncated to int before padding is added. Example: empty text
        /// uses an 80×20 placeholder, which gives 100×40 with Padding 10.
        /// </summary>
        public Rectangle GetBubbleRect(Graphics g)
        {
            SizeF textSize;
            if (string.IsNullOrEmpty(Text))
            {
                textSize = new SizeF(80, 20);
            }
            else
            {
                textSize = g.MeasureString(Text, TextFont);
            }
            
            int width = (int)textSize.Width + Padding * 2;
            int height = (int)textSize.Height + Padding * 2;
            
            return new Rectangle(Location.X, Location.Y, width, height);
        }

        /// <summary>
        /// Rotates RoundedRect → Oval → Rectangle → RoundedRect; any other value is left unchanged.
        /// </summary>
        public void CycleShape()
        {
            switch (Shape)
            {
                case BubbleShape.RoundedRect:
                    Shape = BubbleShape.Oval;
                    break;
                case BubbleShape.Oval:
                    Shape = BubbleShape.Rectangle;
                    break;
                case BubbleShape.Rectangle:
                    Shape = BubbleShape.RoundedRect;
                    break;
            }
        }

        /// <summary>
        /// Returns a new path that the caller owns and should dispose, as Contains does. The attach
        /// point is computed once and passed to the shape-specific builder. The builder adds the
        /// tail to the same path, so filling and hit-testing cover the tail as well as the box.
        /// </summary>
        public GraphicsPath GetBubblePath(Graphics g)
        {
            Rectangle rect = GetBubbleRect(g);
            GraphicsPath path = new GraphicsPath();
            
            // Уголок выступает от ближайшей точки контура к TailPoint
            // Находим ближайшую точку на контуре для привязки уголка
            Point tailAttach = GetTailAttachPoint(rect);
            
            switch (Shape)
            {
                case BubbleShape.Oval:
                    DrawOvalWithTail(path, rect, tailAttach);
                    break;
                case BubbleShape.Rectangle:
                    DrawRectWithTail(path, rect, tailAttach);
                    break;
                default:
                    DrawRoundedRectWithTail(path, rect, tailAttach);
                    break;
            }
            return path;
        }
        
        /// <summary>
        /// Возвращает ближайшую точку на контуре прямоугольника к TailPoint
        /// </summary>
        private Point GetTailAttachPoint(Rectangle rect)
        {
            // Центр прямоугольника
            int centerX = rect.X + rect.Width / 2;
            int centerY = rect.Y + rect.Height / 2;
            
            // Точка на контуре ближе к TailPoint
            int attachX = Math.Max(rect.X + TailWidth, Math.Min(rect.Right - TailWidth, TailPoint.X));
            int attachY = rect.Bottom; // По умолчанию снизу
            
            // Определяем, с какой стороны TailPoint относительно центра
            float dx = TailPoint.X - centerX;
            float dy = TailPoint.Y - centerY;
            
            // The side is picked by comparing the tip's offsets from the centre, not by true
            // distance to each edge. Example: rect (0,0,100,40) and TailPoint (20,60) give dx =
            // -30 and dy = 40, so the bottom wins; attachX = max(15, min(85, 20)) = 20, giving
            // (20, 40).
            if (Math.Abs(dx) > Math.Abs(dy))
            {
                // Ближе по горизонтали
                if (dx < 0)
                {
                    attachX = rect.X;
                    // Along a side, the point is clamped to stay TailWidth away from both corners,
                    // so the tail base sits on the straight part of the edge. When the side is
                    // shorter than twice TailWidth, the lower bound (Max) wins.
                    attachY = Math.Max(rect.Y + TailWidth, Math.Min(rect.Bottom - TailWidth, TailPoint.Y));
                }
                else
                {
                    attachX = rect.Right;
                    attachY = Math.Max(rect.Y + TailWidth, Math.Min(rect.Bottom - TailWidth, TailPoint.Y));
                }
            }
            else
            {
                // Ближе по вертикали
                if (dy < 0)
                {
                    attachY = rect.Y;
                    attachX = Math.Max(rect.X + TailWidth, Math.Min(rect.Right - TailWidth, TailPoint.X));
                }
                else
                {
                    attachY = rect.Bottom;
                    attachX = Math.Max(rect.X + TailWidth, Math.Min(rect.Right - TailWidth, TailPoint.X));
                }
            }
            
            return new Point(attachX, attachY);
        }
        
        /// <summary>
        /// Traces the outline clockwise, starting at the top-left corner arc. GraphicsPath joins
        /// each added arc or line to the previous one, so a side without the tail is drawn by that
        /// implicit connecting segment. The side with the tail gets four explicit lines: along the
        /// edge to the base start, out to TailPoint, back to the base end, then on toward the next
        /// corner.
        /// </summary>
        private void DrawRoundedRectWithTail(GraphicsPath path, Rectangle rect, Point tailAttach)
        {
            int r = CornerRadius;
            
            // Определяем, с какой стороны прилегает хвост
            bool attachBottom = tailAttach.Y == rect.Bottom;
            bool attachTop = tailAttach.Y == rect.Y;
            bool attachLeft = tailAttach.X == rect.X;
            bool attachRight = tailAttach.X == rect.Right;
            
            // Полный контур с хвостом
            path.AddArc(rect.X, rect.Y, r * 2, r * 2, 180, 90);
            
            // Верх
            if (attachTop)
            {
                // The tail base is centred on tailAttach and extends TailWidth/2 to each side;
                // with the default 15, integer division makes that 7 px.
                path.AddLine(rect.X + r, rect.Y, tailAttach.X - TailWidth / 2, rect.Y);
                path.AddLine(tailAttach.X - TailWidth / 2, rect.Y, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, tailAttach.X + TailWidth / 2, rect.Y);
                path.AddLine(tailAttach.X + TailWidth / 2, rect.Y, rect.Right - r, rect.Y);
            }
            path.AddArc(rect.Right - r * 2, rect.Y, r * 2, r * 2, 270, 90);
            
            // Правая сторона
            if (attachRight)
            {
                path.AddLine(rect.Right, rect.Y + r, rect.Right, tailAttach.Y - TailWidth / 2);
                path.AddLine(rect.Right, tailAttach.Y - TailWidth / 2, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, rect.Right, tailAttach.Y + TailWidth / 2);
                path.AddLine(rect.Right, tailAttach.Y + TailWidth / 2, rect.Right, rect.Bottom - r);
            }
            path.AddArc(rect.Right - r * 2, rect.Bottom - r * 2, r * 2, r * 2, 0, 90);
            
            // Низ
            if (attachBottom)
            {
                path.AddLine(rect.Right - r, rect.Bottom, tailAttach.X + TailWidth / 2, rect.Bottom);
                path.AddLine(tailAttach.X + TailWidth / 2, rect.Bottom, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, tailAttach.X - TailWidth / 2, rect.Bottom);
                path.AddLine(tailAttach.X - TailWidth / 2, rect.Bottom, rect.X + r, rect.Bottom);
            }
            path.AddArc(rect.X, rect.Bottom - r * 2, r * 2, r * 2, 90, 90);
            
            // Левая сторона
            if (attachLeft)
            {
                path.AddLine(rect.X, rect.Bottom - r, rect.X, tailAttach.Y + TailWidth / 2);
                path.AddLine(rect.X, tailAttach.Y + TailWidth / 2, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, rect.X, tailAttach.Y - TailWidth / 2);
                path.AddLine(rect.X, tailAttach.Y - TailWidth / 2, rect.X, rect.Y + r);
            }
            // Closes the figure, which draws the left side from the bottom-left arc back to the
            // start when the tail is elsewhere.
            path.CloseFigure();
        }
        
        private void DrawOvalWithTail(GraphicsPath path, Rectangle rect, Point tailAttach)
        {
            // Эллипс; the tail overlaps it, so both are wound the same way and filled by winding,
            // which keeps the overlap filled.
            path.FillMode = FillMode.Winding;
            path.AddEllipse(rect);
            
            // Рисуем треугольный уголок от точки прилегания на контуре к TailPoint
            
            // Центр эллипса
            float cx = rect.X + rect.Width / 2f;
            float cy = rect.Y + rect.Height / 2f;
            
            // Угол от центра к TailPoint
            float angle = (float)Math.Atan2(TailPoint.Y - cy, TailPoint.X - cx);
            
            // Два вершинных угла уголка на краю эллипса
            float rx = rect.Width / 2f;
            float ry = rect.Height / 2f;
            
            // The base points are taken on the ellipse's parametric curve at ±0.3 radians around
            // the direction to TailPoint, so they lie exactly on the outline. When the ellipse is
            // not a circle, the parameter angle differs from the on-screen angle.
            float x1 = cx + rx * (float)Math.Cos(angle - 0.3f);
            float y1 = cy + ry * (float)Math.Sin(angle - 0.3f);
            float x2 = cx + rx * (float)Math.Cos(angle + 0.3f);
            float y2 = cy + ry * (float)Math.Sin(angle + 0.3f);
            
            PointF[] tail = new PointF[] {
                new PointF(x1, y1), 
                new PointF(TailPoint.X, TailPoint.Y), 
                new PointF(x2, y2) 
            };
            // The tail runs clockwise on screen. The ellipse starts at its right end, and when it
            // runs upward from there it is anticlockwise, so the tail is turned round to match.
            if (path.PathPoints[1].Y < path.PathPoints[0].Y) Array.Reverse(tail);
            path.AddPolygon(tail);
        }
        
        /// <summary>
        /// Unlike the rounded variant, every side is added explicitly, either as a plain edge or as
        /// the edge with the tail detour. Each side continues clockwise from where the previous one
        /// ended, starting at the top-left corner.
        /// </summary>
        private void DrawRectWithTail(GraphicsPath path, Rectangle rect, Point tailAttach)
        {
            bool attachBottom = tailAttach.Y == rect.Bottom;
            bool attachTop = tailAttach.Y == rect.Y;
            bool attachLeft = tailAttach.X == rect.X;
            bool attachRight = tailAttach.X == rect.Right;
            
            // The plain top edge is added first. If the tail is on top, the path is cleared and
            // the top is redrawn with the tail detour instead.
            path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
            
            // Верх
            if (attachTop)
            {
                path.Reset();
                path.AddLine(rect.X, rect.Y, tailAttach.X - TailWidth / 2, rect.Y);
                path.AddLine(tailAttach.X - TailWidth / 2, rect.Y, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, tailAttach.X + TailWidth / 2, rect.Y);
                path.AddLine(tailAttach.X + TailWidth / 2, rect.Y, rect.Right, rect.Y);
            }
            
            // Правая сторона
            if (attachRight)
            {
                path.AddLine(rect.Right, rect.Y, rect.Right, tailAttach.Y - TailWidth / 2);
                path.AddLine(rect.Right, tailAttach.Y - TailWidth / 2, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, rect.Right, tailAttach.Y + TailWidth / 2);
                path.AddLine(rect.Right, tailAttach.Y + TailWidth / 2, rect.Right, rect.Bottom);
            }
            else
            {
                path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom);
            }
            
            // Низ
            if (attachBottom)
            {
                path.AddLine(rect.Right, rect.Bottom, tailAttach.X + TailWidth / 2, rect.Bottom);
                path.AddLine(tailAttach.X + TailWidth / 2, rect.Bottom, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, tailAttach.X - TailWidth / 2, rect.Bottom);
                path.AddLine(tailAttach.X - TailWidth / 2, rect.Bottom, rect.X, rect.Bottom);
            }
            else
            {
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
            }
            
            // Левая сторона
            if (attachLeft)
            {
                path.AddLine(rect.X, rect.Bottom, rect.X, tailAttach.Y + TailWidth / 2);
                path.AddLine(rect.X, tailAttach.Y + TailWidth / 2, TailPoint.X, TailPoint.Y);
                path.AddLine(TailPoint.X, TailPoint.Y, rect.X, tailAttach.Y - TailWidth / 2);
                path.AddLine(rect.X, tailAttach.Y - TailWidth / 2, rect.X, rect.Y);
            }
            else
            {
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
            }
            
            path.CloseFigure();
        }

        /// <summary>
        /// Builds and disposes a fresh path on each call, so the hit test includes the tail and
        /// follows the current text, shape and TailPoint. For the oval it uses the winding fill
        /// mode set while the path is built.
        /// </summary>
        public bool Contains(Point pt, Graphics g)
        {
            using (GraphicsPath path = GetBubblePath(g))
            {
                return path.IsVisible(pt);
            }
        }

        /// <summary>
        /// Returns an 8×8 grab handle centred on TailPoint; e.g. TailPoint (120, 160) gives (116,
        /// 156, 8, 8). It needs no Graphics because it does not depend on text size.
        /// </summary>
        public Rectangle GetTailHandleRect()
        {
            int size = 8;
            return new Rectangle(TailPoint.X - size / 2, TailPoint.Y - size / 2, size, size);
        }

        /// <summary>
        /// Returns the box minus Padding on every side, which equals the measured text size
        /// truncated to whole pixels; with empty text this is the 80×20 placeholder.
        /// </summary>
        public Rectangle GetTextBounds(Graphics g)
        {
            Rectangle bubbleRect = GetBubbleRect(g);
            return new Rectangle(
                bubbleRect.X + Padding,
                bubbleRect.Y + Padding,
                bubbleRect.Width - Padding * 2,
                bubbleRect.Height - Padding * 2
            );
        }
    }
}
