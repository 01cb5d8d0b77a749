/*
 * Holds a closed float interval whose ends may be infinite. NaN ends become the matching infinity,
 * the constructor orders its two arguments, and the setters keep Min at or below Max by moving the
 * other end along.
 */
using System;

namespace GraphComponent
{
    /// <summary>
    /// Стандартный класс Range не подходит для наших задач, так как он работает с целыми числами
    /// Наш класс работает с Single, притом может иметь -бесконечность и +бесконечность
    /// </summary>
    public class RangeF
    {
        private float _min;
        private float _max;

        public RangeF()
            : this(Single.NegativeInfinity, Single.PositiveInfinity)
        {
        }

        /// <summary>
        /// Arguments may come in either order: (5, 2) gives Min 2 and Max 5.
        /// </summary>
        public RangeF(float min, float max)
        {
            if (Single.IsNaN(min)) min = Single.NegativeInfinity;
            if (Single.IsNaN(max)) max = Single.PositiveInfinity;
            _min = Math.Min(min, max);
            _max = Math.Max(min, max);
        }

        public float Min
        {
            get { return _min; }
            // Raising Min past Max moves Max too: setting Min to 7 on [2, 5] gives [7, 7]. A NaN
            // resets Min to minus infinity and leaves Max as it is.
            set
            {
                if (Single.IsNaN(value))
                {
                    _min = Single.NegativeInfinity;
                    return;
                }
                _min = value;
                if (_max < _min) _max = _min;
            }
        }

        public float Max
        {
            get { return _max; }
            set
            {
                if (Single.IsNaN(value))
                {
                    _max = Single.PositiveInfinity;
                    return;
                }
                _max = value;
                if (_min > _max) _min = _max;
            }
        }

        /// <summary>
        /// A range whose two ends are equal counts as empty, though Contains still accepts that one
        /// value.
        /// </summary>
        public bool IsEmpty
        {
            get { return (_min == _max); }
        }

        public bool Contains(float value)
        {
            if (Double.IsNaN(value)) return false;
            return ((_min <= value) && (value <= _max));
        }

        /// <summary>
        /// Widens this range through the setters so it also covers the given range.
        /// </summary>
        public void Union(RangeF range)
        {
            if (Min > range.Min) Min = range.Min;
            if (Max < range.Max) Max = range.Max;
        }

        public void Union(float value)
        {
            if (Min > value) Min = value;
            if (Max < value) Max = value;
        }
    }
}
