using System;

namespace GraphComponent.Helpers.Splines
{
  /// <summary>
  /// A class for builing a spline function of double type using the spline types that
  /// require only X, Y array values.
  /// ATTENTION: works only for regular X grid (constant step values between each neighbor X values
  /// </summary>
  internal class SplineAkimaFixedXGridD : SplineHermiteFixedXGridD
  {

    /// <summary>
    /// Double precision version of the fixed-grid Akima builder.
    /// </summary>
    internal SplineAkimaFixedXGridD ()
    {
    }


    /// <summary>
    /// Same steps as the float version; it needs at least 5 y values.
    /// </summary>
    public static SplineHermiteFixedXGridD BuildSpline (double x0, double dx, double [] y)
    {
      int i;
      int n = y.Length; // number of table lines

      double [] m = new double [n - 1];
      double [] t = new double [n-1];

      // generate the difference values between each point
      for (i = 0; i < n - 1; i++)
        t [i] = (y[i + 1] - y[i])/dx; // t [n-1] are not present

      for (i = 1; i < n - 1; i++)
        m [i] = Math.Abs(t [i] - t [i - 1]); // m [n] is not present


      // Inner rows take Akima weights, and the two rows at each end use the three-point
      // derivative.
      double [] d = new double[n];
      for (i = 2; i <= n - 3; i++)
      {
        // When the weights sum to zero, d[i] is the mean of the neighbouring slopes, for example t
        // = 2 and 4 give 3.
        if (m [i - 1] + m [i + 1] != 0)
          d [i] = (m [i + 1]*t [i - 1] + m [i - 1]*t [i])/(m [i + 1] + m [i - 1]);
        else
          d [i] = (t [i - 1] + t [i])/2d;
      }
      // Row X positions are rebuilt as x0 + k*dx, so dx must be nonzero or the slopes divide by
      // zero.
      d [0] = SplineCommon.DiffThreePoint (x0, x0, y [0], x0 + dx, y [1], x0 + 2*dx, y [2]);
      d [1] = SplineCommon.DiffThreePoint (x0 + dx, x0, y [0], x0 + dx, y [1], x0 + 2*dx, y [2]); 
      d [n - 2] = SplineCommon.DiffThreePoint (x0 + dx*(n-2), x0 + dx*(n-3), y [n - 3], x0 + dx*(n-2), y [n - 2], x0 + dx*(n-1), y [n - 1]);
      d [n - 1] = SplineCommon.DiffThreePoint (x0 + dx*(n-1), x0 + dx * (n-3), y [n - 3], x0 + dx * (n-2), y [n - 2], x0 + dx * (n-1), y [n - 1]);

      return SplineHermiteFixedXGridD.BuildHermiteSpline(x0, dx, y, d);
    }


  }
}
