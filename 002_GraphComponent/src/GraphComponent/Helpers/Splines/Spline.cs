using System;

namespace GraphComponent.Helpers.Splines
{
  /// <summary>
  /// Provides static tools for build spline functions.
  /// Because splines may be constructed for a variable step XY table and a fixed step XY table (X has a fixed step)
  /// these tools provide spline building functions for both these cases.
  /// A XY table must be at least 3 rows count for linear and cubic splines and 5 rows count for akima splines.
  /// </summary>
  public static class Spline
  {
    /// <summary>
    /// Builds a proper spline using specific spline type for irregular grid of X values.
    /// </summary>
    /// <param name="x">X values array. Ascending order is necessary.</param>
    /// <param name="y">Y values array. Length must be the same as the length of the X array.</param>
    /// <param name="type">specifies what type of spline function will be created.</param>
    /// <returns></returns>
    public static ISpline BuildSpline (float [] x, float [] y, enmSplineTypes type)
    {
      // An Akima spline is only built from 5 or more rows. A shorter table falls through to the
      // cubic branch below with type changed, and does not throw.
      if (type == enmSplineTypes.eAkimaSpline)
      {
        // The Akima builders read y[n-3] to y[n-1] and rows 0 to 2 for their end slopes, so fewer
        // than 5 points would give overlapping or out-of-range reads.
        if (x.Length < 5)
          type = enmSplineTypes.eCubicSpline; // if there are less than 5 table rows build a cubic spline
        else
          return SplineAkimaVariableStepTableF.BuildSpline(x, y);
      }
      // This check must come after the Akima block, because the block may have switched type to
      // cubic.
      if (type == enmSplineTypes.eCubicSpline)
        return SplineCubicVariableStepTableF.BuildSpline (x, y);
      else if (type == enmSplineTypes.eLinearSpline)
        return SplineLinearVariableStepTableF.BuildSpline (x,y);
      else
        throw new Exception ("Invalid argument 'type' specified");

    }


    /// <summary>
    /// Builds a proper spline using specific spline type for regular grid of X values.
    /// </summary>
    /// <param name="x0">First value of X.</param>
    /// <param name="dx">Step between neighbouring X values.</param>
    /// <param name="y">Y values array.</param>
    /// <param name="type">specifies what type of spline function will be created.</param>
    /// <returns></returns>
    public static ISpline BuildSpline (float x0, float dx, float [] y, enmSplineTypes type)
    {
      // Same fallback as the irregular grid overload, but the row count comes from y because X is
      // implied by x0 and dx.
      if (type == enmSplineTypes.eAkimaSpline)
      {
        // With 4 rows, a request for Akima returns a cubic spline built on the fixed grid.
        if (y.Length < 5)
          type = enmSplineTypes.eCubicSpline; // if there are less than 5 table rows build a cubic spline
        else
          return SplineAkimaFixedXGridF.BuildSpline (x0, dx, y);
      }
      // Runs after the Akima fallback may have changed type to cubic.
      if (type == enmSplineTypes.eCubicSpline)
        return SplineCubicFixedXGridF.BuildSpline (x0, dx, y);
      else if (type == enmSplineTypes.eLinearSpline)
        return SplineLinearFixedXGridF.BuildSpline (x0, dx, y);
      else
        throw new Exception ("Invalid argument 'type' specified");
    }


    /// <summary>
    /// Cubic spline building function for irregular X grid and user defined values for first and second derivations in first and last X values.
    /// </summary>
    /// <param name="x">Array of X values that consists of increasing values of X.</param>
    /// <param name="y">Array of Y values.</param>
    /// <param name="leftBound">Specified user defined conditions for second derivation in first table row.</param>
    /// <param name="leftPar">Parameter value of second derivation in first X value. Its meaning depend on leftBound parameters.</param>
    /// <param name="rightBound">Specified user definet conditions for second derivation in last table row.</param>
    /// <param name="rightPar">Parameter value of second derivation in last table row. Its meaning depend on rightBound parameter.</param>
    /// <returns></returns>
    public static ISpline BuildCubicSpline (float [] x, float [] y, enmBoundType leftBound, float leftPar, enmBoundType rightBound, float rightPar)
    {
      // Passes the bound settings straight through, with no row count check at this level.
      return SplineCubicVariableStepTableF.BuildSpline (x, y, leftBound, leftPar, rightBound, rightPar);
    }


    /// <summary>
    /// Cubic spline building function for regular X grid (constant step for all values of X) and user defined values for first and second derivations in first and last X values.
    /// </summary>
    /// <param name="x0">First value of X.</param>
    /// <param name="dx">Step between neighbouring X values.</param>
    /// <param name="y">Array of Y values.</param>
    /// <param name="leftBound">Specified user defined conditions for second derivation in first table row.</param>
    /// <param name="leftPar">Parameter value of second derivation in first X value. Its meaning depend on leftBound parameters.</param>
    /// <param name="rightBound">Specified user definet conditions for second derivation in last table row.</param>
    /// <param name="rightPar">Parameter value of second derivation in last table row. Its meaning depend on rightBound parameter.</param>
    /// <returns></returns>
    public static ISpline BuildCubicSpline (float x0, float dx, float [] y, enmBoundType leftBound, float leftPar, enmBoundType rightBound, float rightPar)
    {
      // Passes the bound settings straight through for a grid with a constant step.
      return SplineCubicFixedXGridF.BuildSpline (x0, dx, y, leftBound, leftPar, rightBound, rightPar);
    }



    /// <summary>
    /// Builds a proper spline using specific spline type for irregular grid of X values.
    /// </summary>
    /// <param name="x">X values array. Ascending order is necessary.</param>
    /// <param name="y">Y values array. Length must be the same as the length of the X array.</param>
    /// <param name="type">specifies what type of spline function will be created.</param>
    /// <returns></returns>
    public static ISpline BuildSpline (double [] x, double [] y, enmSplineTypes type)
    {
      // Double precision counterpart of the float overload, with the same rule of 5 rows for Akima
      // and cubic as the fallback.
      if (type == enmSplineTypes.eAkimaSpline)
      {
        if (x.Length < 5)
          type = enmSplineTypes.eCubicSpline; // if there are less than 5 table rows build a cubic spline
        else
          return SplineAkimaVariableStepTableD.BuildSpline(x, y);
      }
      // Must stay after the Akima block, which may have rewritten type.
      if (type == enmSplineTypes.eCubicSpline)
        return SplineCubicVariableStepTableD.BuildSpline (x, y);
      else if (type == enmSplineTypes.eLinearSpline)
        return SplineLinearVariableStepTableD.BuildSpline (x, y);
      else
        throw new Exception ("Invalid argument 'type' specified");

    }


    /// <summary>
    /// Builds a proper spline using specific spline type for regular grid of X values.
    /// </summary>
    /// <param name="x0">First value of X.</param>
    /// <param name="dx">Step between neighbouring X values.</param>
    /// <param name="y">Y values array.</param>
    /// <param name="type">specifies what type of spline function will be created.</param>
    /// <returns></returns>
    public static ISpline BuildSpline (double x0, double dx, double [] y, enmSplineTypes type)
    {
      // Double precision fixed-grid counterpart; the row count comes from y.Length.
      if (type == enmSplineTypes.eAkimaSpline)
      {
        if (y.Length < 5)
          type = enmSplineTypes.eCubicSpline; // if there are less than 5 table rows build a cubic spline
        else
          return SplineAkimaFixedXGridD.BuildSpline (x0, dx, y);
      }
      // Reached for a cubic request or for an Akima request with fewer than 5 rows.
      if (type == enmSplineTypes.eCubicSpline)
        return SplineCubicFixedXGridD.BuildSpline (x0, dx, y);
      else if (type == enmSplineTypes.eLinearSpline)
        return SplineLinearFixedXGridD.BuildSpline (x0, dx, y);
      else
        throw new Exception ("Invalid argument 'type' specified");
    }


    /// <summary>
    /// Cubic spline building function for irregular X grid and user defined values for first and second derivations in first and last X values.
    /// </summary>
    /// <param name="x">Array of X values that consists of increasing values of X.</param>
    /// <param name="y">Array of Y values.</param>
    /// <param name="leftBound">Specified user defined conditions for second derivation in first table row.</param>
    /// <param name="leftPar">Parameter value of second derivation in first X value. Its meaning depend on leftBound parameters.</param>
    /// <param name="rightBound">Specified user definet conditions for second derivation in last table row.</param>
    /// <param name="rightPar">Parameter value of second derivation in last table row. Its meaning depend on rightBound parameter.</param>
    /// <returns></returns>
    public static ISpline BuildCubicSpline (double [] x, double [] y, enmBoundType leftBound, double leftPar, enmBoundType rightBound, double rightPar)
    {
      // Double precision pass-through with the left and right bound settings as given.
      return SplineCubicVariableStepTableD.BuildSpline (x, y, leftBound, leftPar, rightBound, rightPar);
    }


    /// <summary>
    /// Cubic spline building function for regular X grid (constant step for all values of X) and user defined values for first and second derivations in first and last X values.
    /// </summary>
    /// <param name="x0">First value of X.</param>
    /// <param name="dx">Step between neighbouring X values.</param>
    /// <param name="y">Array of Y values.</param>
    /// <param name="leftBound">Specified user defined conditions for second derivation in first table row.</param>
    /// <param name="leftPar">Parameter value of second derivation in first X value. Its meaning depend on leftBound parameters.</param>
    /// <param name="rightBound">Specified user definet conditions for second derivation in last table row.</param>
    /// <param name="rightPar">Parameter value of second derivation in last table row. Its meaning depend on rightBound parameter.</param>
    /// <returns></returns>
    public static ISpline BuildCubicSpline (double x0, double dx, double [] y, enmBoundType leftBound, double leftPar, enmBoundType rightBound, double rightPar)
    {
      // Double precision fixed-grid pass-through with the given bounds.
      return SplineCubicFixedXGridD.BuildSpline (x0, dx, y, leftBound, leftPar, rightBound, rightPar);
    }

  }
}
