using System;

namespace GraphComponent.Helpers.Splines
{
  /// <summary>
  /// A class for builing a spline function of double type using the spline types that
  /// require only X, Y array values
  /// </summary>
  internal class SplineAkimaVariableStepTableD : SplineHermiteVariableStepTableD
  {

    internal SplineAkimaVariableStepTableD ()
    {
    }


    /// <summary>
    /// Double precision Akima for ascending, strictly increasing x, with at least 5 rows.
    /// </summary>
    public static SplineHermiteVariableStepTableD BuildSpline (double [] x, double [] y)
    {
      int i;
      int n = y.Length; // number of table lines

      // t[i] is the secant slope of interval i; m[0] is never set.
      double [] m = new double [n - 1];
      double [] t = new double [n-1];

      // generate the difference values between each point
      for (i = 0; i < n - 1; i++)
        t [i] = (y[i + 1] - y[i])/(x[i + 1] - x[i]); // t [n-1] are not present

      for (i = 1; i < n - 1; i++)
        m [i] = Math.Abs(t [i] - t [i - 1]); // m [n] is not present


      // Rows 2 to n-3 use Akima weights; the two rows at each end use three-point derivatives.
      double [] d = new double[n];
      for (i = 2; i <= n - 3; i++)
      {
        // A zero weight sum falls back to the width-weighted mean; for x = 0, 1, 3 with t = 2 and
        // 5 it gives (2*2 + 1*5)/3 = 3.
        if (m [i - 1] + m [i + 1] != 0)
          d [i] = (m [i + 1]*t [i - 1] + m [i - 1]*t [i])/(m [i + 1] + m [i - 1]);
        else
          d [i] = ((x [i + 1] - x [i]) *t [i - 1] + (x [i] - x [i - 1]) * t [i])/(x [i + 1] - x [i - 1]);
      }
      // The end rows rely on the first and last three points only.
      d [0] = SplineCommon.DiffThreePoint (x [0], x [0], y [0], x [1], y [1], x [2], y [2]);
      d [1] = SplineCommon.DiffThreePoint (x [1], x [0], y [0], x [1], y [1], x [2], y [2]); 
      d [n - 2] = SplineCommon.DiffThreePoint (x [n - 2], x [n - 3], y [n - 3], x [n - 2], y [n - 2], x [n - 1], y [n - 1]);
      d [n - 1] = SplineCommon.DiffThreePoint (x [n - 1], x [n - 3], y [n - 3], x [n - 2], y [n - 2], x [n - 1], y [n - 1]);

      return SplineHermiteVariableStepTableD.BuildSpline(x, y, d);
    }


  }
}
