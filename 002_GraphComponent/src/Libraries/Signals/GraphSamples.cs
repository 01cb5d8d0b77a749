/*
 * Defines the per-pixel-column samples used to draw a graph. GraphSample holds a minimum and a
 * maximum point for one screen X, and GraphSampleProb adds an average and a multi-point flag. The
 * Discontinuity factories mark gaps. TransformYPos and TransformYNeg apply y*mult+offs; the
 * negative variant also swaps the min and max points so that min stays below max after the flip.
 * The two comparers order samples by ScreenPosX alone, for sorting or searching lists of samples.
 */
using System;
using System.Collections.Generic;

namespace Libraries.Signals
{
    /// <summary>
    /// A value with a fuzzy range around it; the constructor collapses the range to the value
    /// itself.
    /// </summary>
    struct FuzzyPoint
    {
        internal double Value, FuzzyMin, FuzzyMax;
        internal FuzzyPoint(double val)
        {
            Value = val;
            FuzzyMin = val;
            FuzzyMax = val;
        }
    }
    public struct GraphSample
    {
        public int ScreenPosX;
        public PointD MinPoint;
        public PointD MaxPoint;

        public GraphSample(int screenPosX, PointD minPoint, PointD maxPoint)
        {
            ScreenPosX = screenPosX;
            MinPoint = minPoint;
            MaxPoint = maxPoint;
        }
        /// <summary>
        /// Point sample: min and max are the same point, so IsRange is false unless one endpoint is
        /// a discontinuity.
        /// </summary>
        public GraphSample(int screenPosX, PointD point) : this(screenPosX, point, point) { }

        public static GraphSample Discontinuity(int screenPosX)
        {
            return new GraphSample(screenPosX, PointD.Discontinuity);
        }

        /// <summary>
        /// A sample counts as a gap if either endpoint is a discontinuity according to
        /// PointD.IsDiscontinuity.
        /// </summary>
        public bool IsDiscontinuity { get {
                if (PointD.IsDiscontinuity(MinPoint)) return true;
                if (PointD.IsDiscontinuity(MaxPoint)) return true;
                return false;
            } }
        /// <summary>
        /// True only for a non-gap sample whose two Y values differ.
        /// </summary>
        public bool IsRange { get { return !IsDiscontinuity && this.MinPoint.Y != this.MaxPoint.Y; } }

        public override string ToString()
        {
            return string.Format("pix={0}: min{1} max{2}]", ScreenPosX, MinPoint, MaxPoint);
        }
        /// <summary>
        /// Mutates this struct only, so for a List element the caller must copy it out, call this,
        /// and store the copy back.
        /// </summary>
        public void Offset(double dx, double dy)
        {
            this.MaxPoint.X += dx; this.MinPoint.X += dx;
            this.MaxPoint.Y += dy; this.MinPoint.Y += dy;
        }
        /// <summary>
        /// Only for mult &gt;= 0, where order is kept. Example: mult 2, offs 1, min.Y 3, max.Y 5
        /// gives 7 and 11.
        /// </summary>
        public void TransformYPos(float mult, float offs)
        {
            if (mult < 0) throw new ArgumentOutOfRangeException("mult", mult, "Positive value expected. Use TransformYNeg() instead.");
            this.MinPoint.Y = this.MinPoint.Y * mult + offs;
            this.MaxPoint.Y = this.MaxPoint.Y * mult + offs;
        }
        /// <summary>
        /// Only for mult &lt;= 0, which reverses order, so the points trade places with their X
        /// values. Example: mult -1, offs 0, min (t1,3), max (t2,5) gives max (t1,-3) and min
        /// (t2,-5).
        /// </summary>
        public void TransformYNeg(float mult, float offs)
        {
            if (mult > 0) throw new ArgumentOutOfRangeException("mult", mult, "Negative value expected. Use TransformYPos() instead.");
            // Max is saved first because MaxPoint is overwritten from MinPoint before MinPoint
            // gets the old max.
            double tX = this.MaxPoint.X, tY = this.MaxPoint.Y;
            this.MaxPoint.X = this.MinPoint.X;
            this.MaxPoint.Y = this.MinPoint.Y * mult + offs;
            this.MinPoint.X = tX;
            this.MinPoint.Y = tY * mult + offs;
        }
    }
    public struct GraphSampleProb
    {
        public int ScreenPosX;
        public float Average;
        public PointD MinPoint;
        public PointD MaxPoint;
        public bool MultiPoint;

        public GraphSampleProb(int screenPosX, PointD minPoint, PointD maxPoint, float average, bool multiPoint)
        {
            ScreenPosX = screenPosX;
            MinPoint = minPoint;
            MaxPoint = maxPoint;
            Average = average;
            MultiPoint = multiPoint;
        }
        /// <summary>
        /// Average is the point's Y narrowed to float, and MultiPoint is false.
        /// </summary>
        public GraphSampleProb(int screenPosX, PointD point) : this(screenPosX, point, point, (float)point.Y, false) { }
        /// <summary>
        /// Both points share the time X and take the sample's min and max values; the sample is
        /// passed by ref but only read.
        /// </summary>
        public GraphSampleProb(int screenPosX, double time, ref DataSampleFixProb sample, bool multiPoint)
        {
            ScreenPosX = screenPosX;
            MinPoint = new PointD(time, sample.ValueMin);
            MaxPoint = new PointD(time, sample.ValueMax);
            Average = sample.ValueAverage;
            MultiPoint = multiPoint;
        }

        public static GraphSampleProb Discontinuity(int screenPosX)
        {
            // NaN average is what IsDiscontinuity tests, so this gap is detected even though the
            // points are also set to PointD.Discontinuity.
            return new GraphSampleProb(screenPosX, PointD.Discontinuity, PointD.Discontinuity, float.NaN, false);
        }

        /// <summary>
        /// Unlike GraphSample, the gap test looks at Average alone, not at the points.
        /// </summary>
        public bool IsDiscontinuity { get { return !Check.Valid(this.Average); } }
        public bool IsRange { get { return !IsDiscontinuity && this.MinPoint.Y != this.MaxPoint.Y; } }

        public override string ToString()
        {
            return string.Format("pix={0}: aver{1} min{2} max{3}]", ScreenPosX, Average, MinPoint, MaxPoint);
        }
        public void TransformYPos(float mult, float offs)
        {
            if (mult < 0) throw new ArgumentOutOfRangeException("mult", mult, "Positive value expected. Use TransformYNeg() instead.");
            this.MinPoint.Y = this.MinPoint.Y * mult + offs;
            this.MaxPoint.Y = this.MaxPoint.Y * mult + offs;
            // The average uses the same mapping, so with mult >= 0 it keeps its place between min
            // and max.
            this.Average = this.Average * mult + offs;
        }
        public void TransformYNeg(float mult, float offs)
        {
            if (mult > 0) throw new ArgumentOutOfRangeException("mult", mult, "Negative value expected. Use TransformYPos() instead.");
            double tX = this.MaxPoint.X, tY = this.MaxPoint.Y;
            this.MaxPoint.X = this.MinPoint.X;
            this.MaxPoint.Y = this.MinPoint.Y * mult + offs;
            this.MinPoint.X = tX;
            this.MinPoint.Y = tY * mult + offs;
            // Average is a single value, so it is mapped but not swapped.
            this.Average = this.Average * mult + offs;
        }
    }
    /// <summary>
    /// Samples on the same pixel compare as equal.
    /// </summary>
    public class GraphSampleComparer : IComparer<GraphSample>
    {
        #region IComparer<GraphSample> Members
        public int Compare(GraphSample a, GraphSample b)
        {
            return a.ScreenPosX.CompareTo(b.ScreenPosX);
        }
        #endregion
    }
    public class GraphSampleProbComparer : IComparer<GraphSampleProb>
    {
        #region IComparer<GraphSampleProb> Members
        public int Compare(GraphSampleProb a, GraphSampleProb b)
        {
            return a.ScreenPosX.CompareTo(b.ScreenPosX);
        }
        #endregion
    }
}
