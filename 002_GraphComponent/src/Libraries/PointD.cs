/*
 * Holds one X/Y data point, ordered by X alone, where a NaN Y marks a break in a plotted series.
 */
using System;

namespace Libraries
{
    /// <summary>
    /// Struct that stores a data point
    /// </summary>
    [Serializable]
    public struct PointD : IComparable<PointD>
    {
        public double               X;
        public double               Y;


        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }


        /// <summary>
        /// IsDiscontinuity tests only Y for NaN, so the zero X carries no meaning.
        /// </summary>
        public static PointD        Discontinuity = new PointD(0, double.NaN);	        // special point used for discontinuity plotting


        public override bool Equals(object obj)
        {
            if (obj is PointD != true) return false;

            PointD p = (PointD)obj;

            // Any point with NaN Y, Discontinuity included, is unequal even to itself, since NaN
            // == NaN is false.
            return X == p.X && Y == p.Y;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public int CompareTo(PointD other)
        {
            // Y is ignored: (1, 5) and (1, 9) compare as equal.
            return X.CompareTo(other.X);
        }

        public override string ToString()
        {
            return String.Format("X:{0}, Y:{1}", X, Y);
        }

        public static bool      IsContinuous(PointD p)
        {
            return !Double.IsNaN(p.Y);
        }

        public static bool      IsDiscontinuity(PointD p)
        {
            return !IsContinuous(p);
        }
    }
}
