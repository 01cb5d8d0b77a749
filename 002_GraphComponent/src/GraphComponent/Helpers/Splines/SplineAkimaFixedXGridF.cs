using System;

namespace GraphComponent.Helpers.Splines
{
  /// <summary>
  /// A class for builing a spline function of float type using the spline types that
  /// require only X, Y array values.
  /// ATTENTION: works only for regular X grid (constant step values between each neighbor X values
  /// </summary>
  internal class SplineAkimaFixedXGridF : SplineHermiteFixedXGridF
  {

    internal SplineAkimaFixedXGridF ()
    {
    }


    /// <summary>
    /// Computes the Akima slopes d for each row, then hands them to the Hermite builder. The table
    /// needs at least 5 rows for the end formulas.
    /// </summary>
    public static SplineHermiteFixedXGridF BuildSpline (float x0, float dx, float [] y)
    {
      int i;
      int n = y.Length; // number of table lines

      // m[0] is never written and keeps its default value of 0; m is only read from index 1.
      float [] m = new float [n - 1];
      float [] t = new float [n-1];

      // generate the difference values between each point
      for (i = 0; i < n - 1; i++)
        t [i] = (y[i + 1] - y[i])/dx; // t [n-1] are not present

      // m[i] is the absolute change in slope at row i; for t = 1, 3, 3 it gives m[1] = 2 and m[2]
      // = 0.
      for (i = 1; i < n - 1; i++)
        m [i] = Math.Abs(t [i] - t [i - 1]); // m [n] is not present


      // Rows 2 to n-3 take the Akima weighted slope, and the four end rows are filled from
      // three-point derivatives below.
      float [] d = new float[n];
      for (i = 2; i <= n - 3; i++)
      {
        // When both weights are zero the slopes are locally flat, and the plain mean avoids a
        // division by zero.
        if (m [i - 1] + m [i + 1] != 0)
          d [i] = (m [i + 1]*t [i - 1] + m [i - 1]*t [i])/(m [i + 1] + m [i - 1]);
        else
          d [i] = (t [i - 1] + t [i])/2f;
      }
      // The end slopes use the first and last three points, so they need n of at least 3; the
      // Akima loop above needs 5.
      d [0] = SplineCommon.DiffThreePoint (x0, x0, y [0], x0 + dx, y [1], x0 + 2*dx, y [2]);
      d [1] = SplineCommon.DiffThreePoint (x0 + dx, x0, y [0], x0 + dx, y [1], x0 + 2*dx, y [2]); 
      d [n - 2] = SplineCommon.DiffThreePoint (x0 + dx*(n-2), x0 + dx*(n-3), y [n - 3], x0 + dx*(n-2), y [n - 2], x0 + dx*(n-1), y [n - 1]);
      d [n - 1] = SplineCommon.DiffThreePoint (x0 + dx*(n-1), x0 + dx * (n-3), y [n - 3], x0 + dx * (n-2), y [n - 2], x0 + dx * (n-1), y [n - 1]);

      return SplineHermiteFixedXGridF.BuildHermiteSpline(x0, dx, y, d);
    }


  }
}
