using System;

namespace GraphComponent.Helpers.Splines
{
  /// <summary>
  /// A class for builing a spline function of float type using the spline types that
  /// require only X, Y array values
  /// </summary>
  internal class SplineAkimaVariableStepTableF : SplineHermiteVariableStepTableF
  {

    internal SplineAkimaVariableStepTableF ()
    {
    }


    /// <summary>
    /// Akima slopes for ascending x. Equal neighbouring X values make t divide by zero.
    /// </summary>
    public static SplineHermiteVariableStepTableF BuildSpline (float [] x, float [] y)
    {
      int i;
      int n = y.Length; // number of table lines

      // m and t have n-1 entries, one per interval; m[0] stays 0.
      float [] m = new float [n - 1];
      float [] t = new float [n-1];

      // generate the difference values between each point
      for (i = 0; i < n - 1; i++)
        t [i] = (y[i + 1] - y[i])/(x[i + 1] - x[i]); // t [n-1] are not present

      for (i = 1; i < n - 1; i++)
        m [i] = Math.Abs(t [i] - t [i - 1]); // m [n] is not present


      // d needs one entry per row for the Hermite builder.
      float [] d = new float[n];
      for (i = 2; i <= n - 3; i++)
      {
        // The fallback weights each slope by the width of the other interval, which for equal
        // steps reduces to the plain mean.
        if (m [i - 1] + m [i + 1] != 0)
          d [i] = (m [i + 1]*t [i - 1] + m [i - 1]*t [i])/(m [i + 1] + m [i - 1]);
        else
          d [i] = ((x [i + 1] - x [i]) *t [i - 1] + (x [i] - x [i - 1]) * t [i])/(x [i + 1] - x [i - 1]);
      }
      // End slopes are three-point derivatives taken at x[0], x[1], x[n-2] and x[n-1].
      d [0] = SplineCommon.DiffThreePoint (x [0], x [0], y [0], x [1], y [1], x [2], y [2]);
      d [1] = SplineCommon.DiffThreePoint (x [1], x [0], y [0], x [1], y [1], x [2], y [2]); 
      d [n - 2] = SplineCommon.DiffThreePoint (x [n - 2], x [n - 3], y [n - 3], x [n - 2], y [n - 2], x [n - 1], y [n - 1]);
      d [n - 1] = SplineCommon.DiffThreePoint (x [n - 1], x [n - 3], y [n - 3], x [n - 2], y [n - 2], x [n - 1], y [n - 1]);

      return SplineHermiteVariableStepTableF.BuildSpline(x, y, d);
    }


  }
}
