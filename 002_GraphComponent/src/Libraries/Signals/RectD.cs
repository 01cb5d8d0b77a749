/*
 * A mutable rectangle in double coordinates with Y growing upward, so Top >= Bottom. Only the
 * four-value constructor sorts its edges; the setters, Offset, Inflate, Mult and Zoom change them
 * without re-sorting. Union grows the rectangle in place and returns it for chaining. IsValid and
 * IsEmpty are static and accept null.
 */
using System;

namespace Libraries.Signals
{
    /// <summary>
    /// Содержит обычные прямоугольные координаты
    /// </summary>
    [Serializable]
    public class RectD
    {
        double _left, _right, _top, _bottom;
        public RectD() { }
        /// <summary>
        /// Copies all four edges from another rectangle.
        /// </summary>
        public RectD(RectD sample) { _left = sample._left; _right = sample._right; _top = sample._top; _bottom = sample._bottom; }
        /// <summary>
        /// Arguments are left, right, bottom, top, and swapped pairs are sorted. Example: RectD(5,
        /// 1, 4, 2) gives L=1, R=5, B=2, T=4.
        /// </summary>
        public RectD(double left, double right, double bottom, double top)
        { _left = Math.Min(left, right); _right = Math.Max(left, right); _top = Math.Max(top, bottom); _bottom = Math.Min(top, bottom); }
        public double Left { get { return _left; } set { _left = value; } }
        public double Right { get { return _right; } set { _right = value; } }
        /// <summary>
        /// The lowest Y value in the rectangle
        /// </summary>
        public double Bottom { get { return _bottom; } set { _bottom = value; } }
        /// <summary>
        /// The highest Y value in the rectangle
        /// </summary>
        public double Top { get { return _top; } set { _top = value; } }
        public double Width { get { return _right - _left; } }
        public double Height { get { return _top - _bottom; } }
        /// <summary>
        /// Grows this instance and returns it rather than a new rectangle; a null argument leaves
        /// it unchanged.
        /// </summary>
        public RectD Union(RectD rect)
        {
            if (rect == null) return this;
            _left = Check.GetMin(_left, rect._left); _right = Check.GetMax(_right, rect._right);
            _bottom = Check.GetMin(_bottom, rect._bottom); _top = Check.GetMax(_top, rect._top);
            return this;
        }
        public RectD Union(PointD point) { return Union(point.X, point.Y); }
        public RectD Union(double x, double y)
        {
            _left = Check.GetMin(_left, x); _right = Check.GetMax(_right, x);
            _bottom = Check.GetMin(_bottom, y); _top = Check.GetMax(_top, y);
            return this;
        }
        public void Offset(double dX, double dY) { _left += dX; _right += dX; _bottom += dY; _top += dY; }
        public void Inflate(double dX, double dY) { _left -= dX; _right += dX; _top += dY; _bottom -= dY; }
        /// <summary>
        /// Scales about the origin, not about the centre.
        /// </summary>
        public void Mult(double multX, double multY) { _left *= multX; _right *= multX; _bottom *= multY; _top *= multY; }
        /// <summary>
        /// Width and Height are read before the edges move, so each side moves by (zoom-1)*size.
        /// Example: width 10, zoomX 1.5 gives dX 5, and the width becomes 20.
        /// </summary>
        public void Zoom(double zoomX, double zoomY) { double dX = (zoomX - 1) * Width, dY = (zoomY - 1) * Height; _left -= dX; _right += dX; _bottom -= dY; _top += dY; }
        /// <summary>
        /// Returns false when either side is null, even when both are null. Otherwise the four
        /// edges are compared exactly.
        /// </summary>
        public static bool Equal(RectD r1, RectD r2)
        {
            if (r1 == null || r2 == null) return false;
            if (r1 == r2) return true;
            if (r1.Bottom != r2.Bottom || r1.Right != r2.Right || r1.Left != r2.Left || r1.Top != r2.Top) return false;
            return true;
        }
        public override bool Equals(object obj)
        { return Equal(this, obj as RectD); }
        public override int GetHashCode()
        { return base.GetHashCode(); }
        public override string ToString()
        { return string.Format("L={0};R={1};B={2};T={3}", _left, _right, _bottom, _top); }

        /// <summary>
        /// Null, any NaN edge, or zero height or width counts as empty.
        /// </summary>
        public static bool IsEmpty(RectD rect)
        { return !RectD.IsValid(rect) || rect.Top == rect.Bottom || rect.Left == rect.Right; }
        public static bool IsValid(RectD rect)
        { return rect != null && !double.IsNaN(rect.Top) && !double.IsNaN(rect.Bottom) && !double.IsNaN(rect.Left) && !double.IsNaN(rect.Right); }
    }
}
