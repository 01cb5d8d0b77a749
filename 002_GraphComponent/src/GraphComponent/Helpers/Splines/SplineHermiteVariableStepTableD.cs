/*
 * Piecewise cubic Hermite interpolation over ascending knots that may be unevenly spaced. The two
 * BuildSpline factories take values and slopes d at the knots. For each of the n-1 intervals they
 * store four coefficients of the local cubic in powers of (x - x_j), and they keep the knot array
 * for lookups. Each Calc finds the interval holding a value and evaluates that cubic by Horner's
 * rule. Values below the first knot or beyond the last are extrapolated with the first or last
 * interval's cubic. The array overloads expect ascending inputs and walk the intervals forward.
 */
using System;
using Libraries;

namespace GraphComponent.Helpers.Splines
{
    #region Hermite

    //Range of input can be arbitrary, x_i can be at variablestep
    internal class SplineHermiteVariableStepTableD : ISpline
    {
        /// <summary>
        /// Knot abscissas in ascending order; every lookup relies on this through
        /// Array.BinarySearch.
        /// </summary>
        private double[] _vX;
        /// <summary>
        /// Interval j uses slots 4j..4j+3: value y_j, slope d_j, then the quadratic and cubic
        /// coefficients.
        /// </summary>
        private double[] _vA; // size to be sure of 4*(n-1)


        protected SplineHermiteVariableStepTableD() { }
       
        protected static SplineHermiteVariableStepTableD BuildSpline(double[] x, double[] y, double[] d)
        {
            var n = x.Length;
            SplineHermiteVariableStepTableD spline = new SplineHermiteVariableStepTableD();
            // The caller's x array is stored as it is, so changing it afterwards changes the
            // lookups.
            spline._vX = x;
            double[] res = spline._vA = new double[4 * (n - 1)];
            int i = 0;
            for (int j = 0; j < n - 1; j++)
            {
                double h = x[j + 1] - x[j];
                double h2 = h * h;
                double h3 = h * h2;
                res[i++] = y[j];                                                     // cd
                double v1 = y[j + 1] - y[j];
                res[i++] = d[j];                                                       //bc1
                // These two terms make the cubic reach y_{j+1} with slope d_{j+1} at t = h. For
                // example, with x 0..1, y 0→1 and both slopes 0: h = 1 and v1 = 1, giving 3 and
                // -2, i.e. 3t² - 2t³.
                res[i++] = (3.0 * v1 - (2.0 * d[j] + d[j + 1]) * h) / (h2);   //bc2
                res[i++] = (-2.0 * v1 + (d[j] + d[j + 1]) * h) / (h3);        //bc3
            }
            return spline;
        }


        protected static SplineHermiteVariableStepTableD BuildSpline(PointD[] data, double[] d)
        {
            var n = data.Length;
            SplineHermiteVariableStepTableD spline = new SplineHermiteVariableStepTableD();
            // Unlike the other factory, this one copies the X values into a new array.
            var x = spline._vX = new double[n];
            for (int i=0; i<n; i++) {
                x[i] = data[i].X;
            }
            double[] res = spline._vA = new double[4 * (n - 1)];
            int vA_pos = 0;
            for (int j = 0; j < n - 1; j++)
            {
                double h = x[j + 1] - x[j];
                double h2 = h * h;
                double h3 = h * h2;
                res[vA_pos++] = data[j].Y;                                                     // cd
                double v1 = data[j + 1].Y - data[j].Y;
                res[vA_pos++] = d[j];                                                       //bc1
                res[vA_pos++] = (3.0 * v1 - (2.0 * d[j] + d[j + 1]) * h) / (h2);   //bc2
                res[vA_pos++] = (-2.0 * v1 + (d[j] + d[j + 1]) * h) / (h3);        //bc3
            }
            return spline;
        }

        public float Calc(float val)
        {
            // An exact hit returns the knot index. Otherwise the result is the complement of the
            // next larger index, and ~xpos - 1 is the interval whose left knot lies below val.
            // Values below the first knot give -1, which is clamped to 0.
            int xpos = Array.BinarySearch(_vX, (double)val);
            if (xpos < 0) { 
                //negative with val>d[-xpos-1] and val<d[-xpos]
                xpos = ~xpos - 1;
                if (xpos < 0) { xpos = 0; }
            }
            // Clamping to n-2 makes a hit on the last knot, or anything beyond it, use the last
            // cubic. With x = {0, 1, 2}: val 1.5 gives ~2, so xpos is 1; val 5 gives ~3, so xpos
            // is 2, clamped to 1.
            if (xpos > _vX.Length - 2) { xpos = _vX.Length - 2; }
            val = val - (float)_vX[xpos];
            xpos = xpos * 4; 
            // Horner form of a0 + a1·t + a2·t² + a3·t³, with t measured from the interval's left
            // knot.
            return (float)(_vA[xpos] + val * (_vA[xpos + 1] + val * (_vA[xpos + 2] + val * _vA[xpos + 3])));
        }
        public double Calc(double val)
        {
            int xpos = Array.BinarySearch(_vX, val);
            if (xpos < 0)
            {
                //negative with val>d[-xpos-1] and val<d[-xpos]
                xpos = ~xpos - 1;
                if (xpos < 0) { xpos = 0; }
            }
            if (xpos > _vX.Length - 2) { xpos = _vX.Length - 2; }
            val = val - _vX[xpos];
            xpos = xpos * 4;
            return _vA[xpos] + val * (_vA[xpos + 1] + val * (_vA[xpos + 2] + val * _vA[xpos + 3]));
        }
        //val must by ordered by ascending value, neighboar should be arrange in reasonable distance
        public void Calc(float[] val,ref float[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new float[val.Length];
            }
            int xpos, i;
            // This branch binary-searches when knots are many compared with queries. For example,
            // 1024 knots give log2 = 10, so up to 102 values use it; more values take the linear
            // walk below, which costs O(n + m).
            if (_vX.Length >= val.Length * Math.Log(_vX.Length, 2))
            {
                //getting value from the biggest interval is not worse than from lookup table
                xpos = 0;
                for (i = 0; i < val.Length; i++)
                {
                    // A search happens only when the value passes the current interval's right
                    // knot. It starts at xpos, because the inputs ascend. A value lower than that
                    // is evaluated in the current interval.
                    if ((xpos < _vX.Length - 2) && (val[i]>_vX[xpos+1]))
                    {
                        xpos = Array.BinarySearch(_vX, xpos, _vX.Length-xpos, (double)val[i]);
                        if (xpos < 0)
                        {
                            //negative with val>d[-xpos-1] and val<d[-xpos]
                            xpos = ~xpos - 1;
                            if (xpos < 0) { xpos = 0; }
                        }
                        if (xpos > _vX.Length - 2) { xpos = _vX.Length - 2; }
                    }
                    double val2 = val[i] - _vX[xpos];
                    int xpos2 = xpos * 4;
                    res[i] = (float)(_vA[xpos2] + val2 * (_vA[xpos2 + 1] + val2 * (_vA[xpos2 + 2] + val2 * _vA[xpos2 + 3])));
                }
                return;
            }
            //standard version - O(N) 
            xpos = 0;
            for (i = 0; i < val.Length; i++)
            {
                // xpos is never reset between values, so the whole walk advances at most n-2
                // intervals. It stops at the last interval, which extrapolates larger values.
                for (; xpos < _vX.Length - 2; xpos++)
                {
                    if (val[i] <= _vX[xpos + 1])
                    {
                        break;
                    }
                }
                double val2 = val[i] - _vX[xpos];
                int xpos2 = xpos * 4;
                res[i] = (float)(_vA[xpos2] + val2 * (_vA[xpos2 + 1] + val2 * (_vA[xpos2 + 2] + val2 * _vA[xpos2 + 3])));
            }
        }
        /// <summary>
        /// Same two strategies as the float overload, carried out in double precision.
        /// </summary>
        public void Calc(double[] val,ref double[] res)
        {
            if (res == null || res.Length != val.Length)
            {
                res = new double[val.Length];
            }
            int xpos, i;
            if (_vX.Length >= val.Length * Math.Log(_vX.Length, 2))
            {
                //getting value from the biggest interval is not worse than from lookup table
                xpos = 0;
                for (i = 0; i < val.Length; i++)
                {
                    if ((xpos < _vX.Length - 2) && (val[i] > _vX[xpos + 1]))
                    {
                        xpos = Array.BinarySearch(_vX, xpos, _vX.Length - xpos, val[i]);
                        if (xpos < 0)
                        {
                            //negative with val>d[-xpos-1] and val<d[-xpos]
                            xpos = ~xpos - 1;
                            if (xpos < 0) { xpos = 0; }
                        }
                        if (xpos > _vX.Length - 2) { xpos = _vX.Length - 2; }
                    }
                    double val2 = val[i] - _vX[xpos];
                    int xpos2 = xpos * 4;
                    res[i] = _vA[xpos2] + val2 * (_vA[xpos2 + 1] + val2 * (_vA[xpos2 + 2] + val2 * _vA[xpos2 + 3]));
                }
                return;
            }
            //standard version - O(N) 
            xpos = 0;
            for (i = 0; i < val.Length; i++)
            {
                for (; xpos < _vX.Length - 2; xpos++)
                {
                    
                    if (val[i] <= _vX[xpos + 1])
                    {
                        break;
                    }
                }
                double val2 = val[i] - _vX[xpos];
                int xpos2 = xpos * 4;
                res[i] = _vA[xpos2] + val2 * (_vA[xpos2 + 1] + val2 * (_vA[xpos2 + 2] + val2 * _vA[xpos2 + 3]));
            }
        }
    }
    #endregion
}
