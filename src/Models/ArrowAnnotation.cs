using System;
using System.Drawing;

namespace WindowCapture.Models
{
    /// <summary>
    /// An arrow drawn as a cubic Bezier from Start to End through Control1 and Control2.
    /// </summary>
    public class ArrowAnnotation
    {
        public Point Start;
        public Point End;
        public PointF Control1;
        public PointF Control2;
        public bool HasCurve;
        public Color Color;
        public float Width;

        public ArrowAnnotation(Point start, Point end)
        {
            Color = Settings.ArrowColor;
            Width = Settings.ArrowWidth;
            Start = start;
            End = end;
            // Инициализируем Control точки для изгиба
            Control1 = new PointF(start.X + (end.X - start.X) * 0.3f, start.Y + (end.Y - start.Y) * 0.3f);
            // The control points start at 30% and 70% along the straight segment, so the Bezier
            // begins as a straight line.
            Control2 = new PointF(start.X + (end.X - start.X) * 0.7f, start.Y + (end.Y - start.Y) * 0.7f);
            HasCurve = false;
        }

        /// <summary>
        /// Обновляет Control точки на основе текущих Start и End
        /// </summary>
        public void UpdateControlPoints()
        {
            UpdateControlPointsForNewEndpoints();
        }

        /// <summary>
        /// Ставит Control точки на линию Start-End (на 0.3 и 0.7 её длины)
        /// </summary>
        public void UpdateControlPointsForNewEndpoints()
        {
            // Вычисляем новые позиции Control точек как линейная интерполяция
            Control1 = new PointF(
                Start.X + (End.X - Start.X) * 0.3f,
                Start.Y + (End.Y - Start.Y) * 0.3f);
            Control2 = new PointF(
                Start.X + (End.X - Start.X) * 0.7f,
                Start.Y + (End.Y - Start.Y) * 0.7f);
        }

        /// <summary>
        /// Получает точку на кривой Безье по параметру t (0-1)
        /// </summary>
        public PointF GetBezierPoint(float t)
        {
            float oneMinusT = 1 - t;
            float oneMinusTSq = oneMinusT * oneMinusT;
            float oneMinusTCube = oneMinusTSq * oneMinusT;
            float tSq = t * t;
            float tCube = tSq * t;
            
            // Cubic Bernstein form: t=0 gives Start and t=1 gives End.
            float x = oneMinusTCube * Start.X + 
                      3 * oneMinusTSq * t * Control1.X + 
                      3 * oneMinusT * tSq * Control2.X + 
                      tCube * End.X;
            float y = oneMinusTCube * Start.Y + 
                      3 * oneMinusTSq * t * Control1.Y + 
                      3 * oneMinusT * tSq * Control2.Y + 
                      tCube * End.Y;
            return new PointF(x, y);
        }

        /// <summary>
        /// Получает касательную к кривой в точке t
        /// </summary>
        public PointF GetBezierTangent(float t)
        {
            float oneMinusT = 1 - t;
            float dx = 3 * oneMinusT * oneMinusT * (Control1.X - Start.X) + 
                       6 * oneMinusT * t * (Control2.X - Control1.X) + 
                       3 * t * t * (End.X - Control2.X);
            float dy = 3 * oneMinusT * oneMinusT * (Control1.Y - Start.Y) + 
                       6 * oneMinusT * t * (Control2.Y - Control1.Y) + 
                       3 * t * t * (End.Y - Control2.Y);
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // The derivative is normalized to unit length. A near-zero derivative, such as when
            // Start equals End, is returned as it is rather than divided by zero.
            if (len > 0.001f) { dx /= len; dy /= len; }
            return new PointF(dx, dy);
        }

        /// <summary>
        /// Получает прямоугольник вокруг начальной точки стрелки
        /// </summary>
        public Rectangle GetStartRect(int size) => new Rectangle(Start.X - size / 2, Start.Y - size / 2, size, size);
        
        /// <summary>
        /// Получает прямоугольник вокруг конечной точки стрелки
        /// </summary>
        public Rectangle GetEndRect(int size) => new Rectangle(End.X - size / 2, End.Y - size / 2, size, size);
        
        /// <summary>
        /// Получает прямоугольник вокруг первой контрольной точки
        /// </summary>
        public Rectangle GetControl1Rect(int size) => new Rectangle((int)Control1.X - size / 2, (int)Control1.Y - size / 2, size, size);
        
        /// <summary>
        /// Получает прямоугольник вокруг второй контрольной точки
        /// </summary>
        public Rectangle GetControl2Rect(int size) => new Rectangle((int)Control2.X - size / 2, (int)Control2.Y - size / 2, size, size);
    }
}
