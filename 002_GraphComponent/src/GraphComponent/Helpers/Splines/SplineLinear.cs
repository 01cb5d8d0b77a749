/*
 * Piecewise linear interpolation through sample points, in float (F) and double (D) variants, over
 * either an evenly spaced x grid or a table of ascending x values. Each static BuildSpline stores
 * the points and precomputes one slope per interval. Calc then finds the interval of a query value
 * and returns that interval's left y plus its slope times the distance from its left x. The
 * interval index is clamped to the first and last interval, so queries outside the data
 * extrapolate along the end segments. The array overloads reuse the result array when its length
 * fits, and use the order of the input to avoid a full search for each value.
 */
using System;
using Libraries;

namespace GraphComponent.Helpers.Splines
{
    #region  Linear FixedXGrid
    /// <summary>
    /// Spline over the x values _x0, _x0 + _dx, _x0 + 2*_dx and so on; _vA[i] is the slope between
    /// points i and i + 1.
    /// </summary>
    public class SplineLinearFixedXGridF : ISpline
    {
        private float _x0;
        private float _dx;
        private float[] _vY;
        private float[] _vA;

        private SplineLinearFixedXGridF() { }
        /// <summary>
        /// Keeps a reference to y instead of a copy, while the slopes are computed once here; y
        /// needs at least two values for Calc to have an interval. Example: x0 = 0, dx = 2 and y =
        /// {1, 5, 3} give slopes {2, -1}.
        /// </summary>
        public static ISpline BuildSpline(float x0, float dx, float[] y)
        {
            SplineLinearFixedXGridF spline = new SplineLinearFixedXGridF();
            spline._x0 = x0;
            spline._dx = dx;
            spline._vY = y;
            float[] res = spline._vA = new float[y.Length - 1];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = (y[i + 1] - y[i]) / dx;
            }
            return spline;
        }
        public float Calc(float val)
        {
            // The interval comes straight from the grid; with the example spline, val = 3 gives
            // floor(1.5) = 1 and (3 - 2) * -1 + 5 = 4, while val = 10 gives 5, clamped to 1, so
            // the result is (10 - 2) * -1 + 5 = -3.
            int xpos = (int)Math.Floor((val - _x0) / _dx);
            if (xpos < 0)
            {
                xpos = 0;
            }
            else if (xpos > _vA.Length - 1)
            {
                xpos = _vA.Length - 1;
            }
            return ((val - _x0 - xpos * _dx) * _vA[xpos] + _vY[xpos]);
        }
        //converted from C++. Differse in that it cannot return NaN
        public double Calc(double val)
        {
            // Same computation as the float overload, carried out in double precision.
            int xpos = (int)Math.Floor((val - _x0) / _dx);
            if (xpos < 0)
            {
                xpos = 0;
            }
            else if (xpos > _vA.Length - 1)
            {
                xpos = _vA.Length - 1;
            }
            return ((val - _x0 - xpos * _dx) * _vA[xpos] + _vY[xpos]);
        }
        //UNTESTED - CONVERTED FROM C++
        public void Calc(float[] val, ref float[] res)
        {
            // A result array of the right length is reused; otherwise the ref argument is replaced
            // by a new array.
            if (res == null || res.Length != val.Length)
            {
                res = new float[val.Length];
            }
            // The walk starts at the last interval and runs from the end of val to its start, with
            // va0 holding the left x of the current interval.
            int xpos = (_vA.Length - 1);
            float va0 = _x0 + xpos * _dx;
            int i = val.Length;
            while (--i >= 0)
            {
                // The interval is recomputed only when a value lies left of it, so it only ever
                // moves down; results match the single-value Calc when val is in ascending order,
                // while a larger value met later stays in the current interval.
                if (val[i] < va0)
                {
                    // Values below the grid start all use the first interval and extrapolate from
                    // _x0.
                    if (val[i] < _x0)
                    {
                        va0 = _x0;
                        xpos = 0;
                    }
                    else
                    {
                        xpos = (int)Math.Floor((val[i] - _x0) / _dx);
                        if (xpos < 0)
                        {
                            xpos = 0;
                        }
                        else if (xpos > _vA.Length - 1)
                        {
                            xpos = _vA.Length - 1;
                        }
                        va0 = _x0 + xpos * _dx;
                    }
                }
                // Same formula as the single-value Calc, with va0 standing for _x0 + xpos * _dx.
                res[i] = ((val[i] - va0) * _vA[xpos] + _vY[xpos]);
            }
        }
        public void Calc(double[] val, ref double[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new double[val.Length];
            }
            int xpos = (_vA.Length - 1);
            // va0 stays a float here, so the interval start is computed in float while the values
            // and results are double.
            float va0 = _x0 + xpos * _dx;
            int i = val.Length;
            while (--i >= 0)
            {
                if (val[i] < va0)
                {
                    if (val[i] < _x0)
                    {
                        va0 = _x0;
                        xpos = 0;
                    }
                    else
                    {
                        xpos = (int)Math.Floor((val[i] - _x0) / _dx);
                        if (xpos < 0)
                        {
                            xpos = 0;
                        }
                        else if (xpos > _vA.Length - 1)
                        {
                            xpos = _vA.Length - 1;
                        }
                        va0 = _x0 + xpos * _dx;
                    }
                }
                res[i] = ((val[i] - va0) * _vA[xpos] + _vY[xpos]);
            }
        }
    }
    /// <summary>
    /// Double-precision counterpart of SplineLinearFixedXGridF, with the same grid layout, slopes
    /// and clamping.
    /// </summary>
    public class SplineLinearFixedXGridD : ISpline
    {
        private double _x0;
        private double _dx;
        private double[] _vY;
        private double[] _vA;

        private SplineLinearFixedXGridD() { }
        /// <summary>
        /// As in the float version, y is referenced rather than copied and needs at least two
        /// values.
        /// </summary>
        public static ISpline BuildSpline(double x0, double dx, double[] y)
        {

            SplineLinearFixedXGridD spline = new SplineLinearFixedXGridD();
            spline._x0 = x0;
            spline._dx = dx;
            spline._vY = y;
            double[] res = spline._vA = new double[y.Length - 1];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = (y[i + 1] - y[i]) / dx;
            }
            return spline;
        }
        public float Calc(float val)
        {
            int xpos = (int)Math.Floor((val - _x0) / _dx);
            if (xpos < 0)
            {
                xpos = 0;
            }
            else if (xpos > _vA.Length - 1)
            {
                xpos = _vA.Length - 1;
            }
            // Computed in double and narrowed to float only at the end.
            return (float)((val - _x0 - xpos * _dx) * _vA[xpos] + _vY[xpos]);
        }
        //converted from C++. Differse in that it cannot return NaN
        public double Calc(double val)
        {
            int xpos = (int)Math.Floor((val - _x0) / _dx);
            if (xpos < 0)
            {
                xpos = 0;
            }
            else if (xpos > _vA.Length - 1)
            {
                xpos = _vA.Length - 1;
            }
            return ((val - _x0 - xpos * _dx) * _vA[xpos] + _vY[xpos]);
        }
        //UNTESTED - CONVERTED FROM C++
        public void Calc(float[] val, ref float[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new float[val.Length];
            }
            int xpos = (_vA.Length - 1);
            // x plays the role of va0 in the float class: the left x of the current interval,
            // starting at the last one.
            double x = _x0 + xpos * _dx;
            int i = val.Length;
            while (--i >= 0)
            {
                if (val[i] < x)
                {
                    if (val[i] < _x0)
                    {
                        x = _x0;
                        xpos = 0;
                    }
                    else
                    {
                        xpos = (int)Math.Floor((val[i] - _x0) / _dx);
                        if (xpos < 0)
                        {
                            xpos = 0;
                        }
                        else if (xpos > _vA.Length - 1)
                        {
                            xpos = _vA.Length - 1;
                        }
                        x = _x0 + xpos * _dx;
                    }
                }
                // Each element is computed in double and cast to float.
                res[i] = (float)((val[i] - x) * _vA[xpos] + _vY[xpos]);
            }
        }
        public void Calc(double[] val, ref double[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new double[val.Length];
            }
            int xpos = (_vA.Length - 1);
            // Same reverse walk as the float-array overload, so the results follow the
            // single-value Calc when val ascends.
            double x = _x0 + xpos * _dx;
            int i = val.Length;
            while (--i >= 0)
            {
                if (val[i] < x)
                {
                    if (val[i] < _x0)
                    {
                        x = _x0;
                        xpos = 0;
                    }
                    else
                    {
                        xpos = (int)Math.Floor((val[i] - _x0) / _dx);
                        if (xpos < 0)
                        {
                            xpos = 0;
                        }
                        else if (xpos > _vA.Length - 1)
                        {
                            xpos = _vA.Length - 1;
                        }
                        x = _x0 + xpos * _dx;
                    }
                }
                res[i] = ((val[i] - x) * _vA[xpos] + _vY[xpos]);
            }
        }
    }
    #endregion
    #region  Linear VariableStepTable
    /// <summary>
    /// Spline over a table of x values in _vX, which must ascend for Array.BinarySearch and the
    /// forward walks to find intervals; _vA[i] is the slope from point i to i + 1.
    /// </summary>
    public class SplineLinearVariableStepTableF : ISpline
    {
        private float[] _vX;
        private float[] _vY;
        private float[] _vA;

        private SplineLinearVariableStepTableF() { }
        /// <summary>
        /// Copies X and Y out of the points into new arrays; the points must be sorted by X, and
        /// two neighbouring points with the same X divide by zero in the slope.
        /// </summary>
        public static ISpline BuildSpline(System.Drawing.PointF[] data)
        {
            SplineLinearVariableStepTableF spline = new SplineLinearVariableStepTableF();
            spline._vX = new float[data.Length];
            spline._vY = new float[data.Length];
            for (int i=0; i<data.Length; i++) {
                spline._vX[i] = data[i].X;
                spline._vY[i] = data[i].Y;
            }
            float[] res = spline._vA = new float[data.Length - 1];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = (data[i + 1].Y - data[i].Y) / (data[i + 1].X - data[i].X);
            }
            return spline;
        }
        /// <summary>
        /// Unlike the PointF overload, x and y are kept as references, and the length of x sets the
        /// number of points.
        /// </summary>
        public static ISpline BuildSpline(float[] x, float[] y)
        {
            SplineLinearVariableStepTableF spline = new SplineLinearVariableStepTableF();
            spline._vX = x;
            spline._vY = y;
            float[] res = spline._vA = new float[x.Length - 1];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = (y[i + 1] - y[i]) / (x[i + 1] - x[i]);
            }
            return spline;
        }
        public float Calc(float val)
        {
            // BinarySearch returns the index of an exact match or the complement of the first
            // larger element's index, and ~xpos - 1 turns the latter into the interval to its
            // left. Example: with _vX = {0, 1, 4}, val = 2 returns ~2 and gives interval 1, while
            // val = 4 matches index 2, which is clamped to 1 so the result is the y at 4.
            int xpos = Array.BinarySearch(_vX, val);
            if (xpos < 0) {
                //negative with val>d[-xpos-1] and val<d[-xpos]
                xpos = ~xpos - 1;
                if (xpos < 0) { xpos = 0; }
            }
            if (xpos > _vX.Length - 2) { xpos = _vX.Length - 2; }
            return ((val - _vX[xpos]) * _vA[xpos] + _vY[xpos]);
        }
        public double Calc(double val)
        {
            // The search uses val cast to float, while the interpolation itself uses the double
            // value.
            int xpos = Array.BinarySearch(_vX, (float)val);
            if (xpos < 0) {
                //negative with val>d[-xpos-1] and val<d[-xpos]
                xpos = ~xpos - 1;
                if (xpos < 0) { xpos = 0; }
            }
            if (xpos > _vX.Length - 2) { xpos = _vX.Length - 2; }
            return ((val - _vX[xpos]) * _vA[xpos] + _vY[xpos]);
        }
        //val must by ordered by ascending value, neighboar should be arrange in reasonable distance
        public void Calc(float[] val, ref float[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new float[val.Length];
            }
            // Chooses between searching and walking: with 1000 table points log2 is about 9.97, so
            // up to 100 query values take the search path and 101 or more take the forward walk.
            if (_vX.Length >= val.Length * Math.Log(_vX.Length, 2))
            {
                //getting value from the biggest interval is not worse than from lookup table
                int j = 0;
                for (int i = 0; i < val.Length; i++)
                {
                    // j only moves forward: the search starts from j and runs only when a value
                    // passes the right end of the current interval, and once j reaches the last
                    // interval no further search is made.
                    if (j < _vX.Length - 2 && val[i] > _vX[j + 1])
                    {
                        j = Array.BinarySearch(_vX, j, _vX.Length - j, val[i]);
                        if (j < 0) {
                            //negative with val>d[-xpos-1] and val<d[-xpos]
                            j = ~j - 1;
                            if (j < 0) { j = 0; }
                        }
                        if (j > _vX.Length - 2) { j = _vX.Length - 2; }
                    }
                    res[i] = ((val[i] - _vX[j]) * _vA[j] + _vY[j]);
                }
                return;
            }
            // The walk advances xpos while the value lies beyond its interval's right end and
            // stops at the last interval, so values past the table extrapolate on that interval
            // and values before it use interval 0.
            int xpos = 0;
            for (int i = 0; i < val.Length; i++)
            {
                for (; xpos < _vA.Length - 1; xpos++)
                {
                    if (val[i] <= _vX[xpos + 1])
                    {
                        break;
                    }
                }
                res[i] = ((val[i] - _vX[xpos]) * _vA[xpos] + _vY[xpos]);
            }
        }
        public void Calc(double[] val, ref double[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new double[val.Length];
            }
            if (_vX.Length >= val.Length * Math.Log(_vX.Length, 2))
            {
                //getting value from the biggest interval is not worse than from lookup table
                int j = 0;
                for (int i = 0; i < val.Length; i++)
                {
                    if (j < _vX.Length - 2 && val[i] > _vX[j + 1])
                    {
                        // As in Calc(double), the search key is the value cast to float.
                        j = Array.BinarySearch(_vX, j, _vX.Length - j, (float)val[i]);
                        if (j < 0)
                        {
                            //negative with val>d[-xpos-1] and val<d[-xpos]
                            j = ~j - 1;
                            if (j < 0) { j = 0; }
                        }
                        if (j > _vX.Length - 2) { j = _vX.Length - 2; }
                    }
                    res[i] = ((val[i] - _vX[j]) * _vA[j] + _vY[j]);
                }
                return;
            }
            int xpos = 0;
            for (int i = 0; i < val.Length; i++)
            {
                for (; xpos < _vA.Length - 1; xpos++)
                {
                    if (val[i] <= _vX[xpos + 1])
                    {
                        break;
                    }
                }
                res[i] = ((val[i] - _vX[xpos]) * _vA[xpos] + _vY[xpos]);
            }
        }
    }
    /// <summary>
    /// Double-precision counterpart of SplineLinearVariableStepTableF, with the same interval
    /// search and the same two array strategies.
    /// </summary>
    public class SplineLinearVariableStepTableD : ISpline
    {
        private double[] _vX;
        private double[] _vY;
        private double[] _vA;

        private SplineLinearVariableStepTableD() { }
        /// <summary>
        /// The PointD values are copied into new arrays, whereas the array overload below keeps
        /// references to x and y.
        /// </summary>
        public static ISpline BuildSpline(PointD[] data)
        {
            SplineLinearVariableStepTableD spline = new SplineLinearVariableStepTableD();
            spline._vX = new double[data.Length];
            spline._vY = new double[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                spline._vX[i] = data[i].X;
                spline._vY[i] = data[i].Y;
            }
            double[] res = spline._vA = new double[data.Length - 1];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = (data[i + 1].Y - data[i].Y) / (data[i + 1].X - data[i].X);
            }
            return spline;
        }
        public static ISpline BuildSpline(double[] x, double[] y)
        {
            SplineLinearVariableStepTableD spline = new SplineLinearVariableStepTableD();
            spline._vX = x;
            spline._vY = y;
            double[] res = spline._vA = new double[x.Length - 1];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = (y[i + 1] - y[i]) / (x[i + 1] - x[i]);
            }
            return spline;
        }
        public float Calc(float val)
        {
            // The float query is compared against the double table, so the interval is found at
            // double precision.
            int xpos = Array.BinarySearch(_vX, val);
            if (xpos < 0) {
                //negative with val>d[-xpos-1] and val<d[-xpos]
                xpos = ~xpos - 1;
                if (xpos < 0) { xpos = 0; }
            }
            if (xpos > _vX.Length - 2) { xpos = _vX.Length - 2; }
            // Interpolated in double and narrowed to float.
            return ((float)((val - _vX[xpos]) * _vA[xpos] + _vY[xpos]));
        }
        public double Calc(double val)
        {
            int xpos = Array.BinarySearch(_vX, val);
            if (xpos < 0) {
                //negative with val>d[-xpos-1] and val<d[-xpos]
                xpos = ~xpos - 1;
                if (xpos < 0) { xpos = 0; }
            }
            if (xpos > _vX.Length - 2) { xpos = _vX.Length - 2; }
            return ((val - _vX[xpos]) * _vA[xpos] + _vY[xpos]);
        }
        //val must by ordered by ascending value, neighboar should be arrange in reasonable distance
        public void Calc(float[] val, ref float[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new float[val.Length];
            }
            // Same choice as in the float table class: a binary search from the current interval
            // when the table is large relative to the number of queries, otherwise a forward walk.
            if (_vX.Length >= val.Length * Math.Log(_vX.Length, 2))
            {
                //getting value from the biggest interval is not worse than from lookup table
                int j = 0;
                for (int i = 0; i < val.Length; i++)
                {
                    if (j < _vX.Length - 2 && val[i] > _vX[j + 1])
                    {
                        // The float value is widened to double for the search.
                        j = Array.BinarySearch(_vX, j, _vX.Length - j, (double)val[i]);
                        if (j < 0)
                        {
                            //negative with val>d[-xpos-1] and val<d[-xpos]
                            j = ~j - 1;
                            if (j < 0) { j = 0; }
                        }
                        if (j > _vX.Length - 2) { j = _vX.Length - 2; }
                    }
                    res[i] = (float)((val[i] - _vX[j]) * _vA[j] + _vY[j]);
                }
                return;
            }
            int xpos = 0;
            for (int i = 0; i < val.Length; i++)
            {
                for (; xpos < _vA.Length - 1; xpos++)
                {
                    if (val[i] <= _vX[xpos + 1])
                    {
                        break;
                    }
                }
                res[i] = (float)((val[i] - _vX[xpos]) * _vA[xpos] + _vY[xpos]);
            }
        }
        public void Calc(double[] val, ref double[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new double[val.Length];
            }
            if (_vX.Length >= val.Length * Math.Log(_vX.Length, 2))
            {
                //getting value from the biggest interval is not worse than from lookup table
                int j = 0;
                for (int i = 0; i < val.Length; i++)
                {
                    // A value equal to _vX[j + 1] does not start a search; it is computed on
                    // interval j, which gives exactly the y at that point.
                    if ((j < _vX.Length - 2) && (val[i] > _vX[j + 1]))
                    {
                        j = Array.BinarySearch(_vX, j, _vX.Length - j, val[i]);
                        if (j < 0)
                        {
                            //negative with val>d[-xpos-1] and val<d[-xpos]
                            j = ~j - 1;
                            if (j < 0) { j = 0; }
                        }
                        if (j > _vX.Length - 2) { j = _vX.Length - 2; }
                    }
                    res[i] = ((val[i] - _vX[j]) * _vA[j] + _vY[j]);
                }
                return;
            }
            // Forward walk for many queries: across all values each interval boundary is passed at
            // most once, so its cost grows with the table length plus the number of queries.
            int xpos = 0;
            for (int i = 0; i < val.Length; i++)
            {
                for (; xpos < _vA.Length - 1; xpos++)
                {
                    if (val[i] <= _vX[xpos + 1])
                    {
                        break;
                    }
                }
                res[i] = ((val[i] - _vX[xpos]) * _vA[xpos] + _vY[xpos]);
            }
        }
    }
    #endregion
}
