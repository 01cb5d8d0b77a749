/*
 * Builds a cubic interpolating spline on an evenly spaced double grid by solving for the first
 * derivative D at every knot, then hands values and derivatives to BuildHermiteSpline for the
 * segment polynomials. Each end condition fills the first or last row of a tridiagonal system, the
 * interior rows keep the second derivative continuous, and SplineCommon.SolveTridiagonal solves
 * it.
 */
namespace GraphComponent.Helpers.Splines
{
	internal class SplineCubicFixedXGridD : SplineHermiteFixedXGridD
	{
			internal SplineCubicFixedXGridD()
			{
			}

			/// <summary>
			/// Shortcut that uses parabolic ends on both sides with zero parameters.
			/// </summary>
			public static SplineHermiteFixedXGridD BuildSpline
					(double x0, double dx, double[] y)
			{
					return BuildSpline(x0, dx, y, enmBoundType.parabolic, 0, enmBoundType.parabolic, 0);
			}
			public static SplineHermiteFixedXGridD BuildSpline(
					double x0, double dx, double[] y,
					enmBoundType leftBound, double leftBoundPar,
					enmBoundType rightBound, double rightBoundPar)
			{
					// Needs at least two points, because y[1] and y[n-2] are read.
					int n = y.Length;
	  
					//check input
					if (((int)leftBound < 0) || ((int)leftBound) > 2){
							// An end type outside 0..2 falls back to the parabolic end.
							leftBound = enmBoundType.parabolic;
					}
					if (((int)rightBound < 0) || ((int)rightBound) > 2){
							rightBound = enmBoundType.parabolic;
					}
					
					//initialize temporary arrays for Tridiagonal matrix
					double[] a = new double[n];
					double[] b = new double[n];
					double[] c = new double[n];
					double[] d = new double[n];

					//set for 2 knots spline parabolic ends
					if((n == 2) && ((int)leftBound == 0) && ((int)rightBound == 0)){
							// With two knots, both value-0 rows read D0 + D1 = 2(y1 - y0)/dx,
							// which makes the system singular, so zero second derivatives are used
							// instead. Those give D0 = D1 = (y1 - y0)/dx, a straight line.
							leftBound = enmBoundType.second_derivation;
							leftBoundPar = 0;
							rightBound = enmBoundType.second_derivation;
							rightBoundPar = 0;
					}
					
					//initialize spline left bound conditions
					if ((int)leftBound == 0) {
							//solve parabola
							a[0] = 0;
							b[0] = 1; c[0] = 1;
							// The row D0 + D1 = 2(y1 - y0)/dx makes the cubic coefficient of the
							// first segment zero, so that segment is a parabola.
							d[0] = 2 * (y[1] - y[0]) / dx;
					}else if (leftBound == enmBoundType.first_derivation) {
							//specified derivation
							a[0] = 0;
							b[0] = 1; c[0] = 0;
							d[0] = leftBoundPar;
					}else if (leftBound == enmBoundType.second_derivation) {
							//specified second derivation
							a[0] = 0;
							b[0] = 2; c[0] = 1;
							// The row 2*D0 + D1 = 3(y1 - y0)/dx - leftBoundPar*dx/2 makes the
							// second derivative at x0 equal leftBoundPar.
							d[0] = 3 * (y[1] - y[0]) / dx - leftBoundPar * dx / 2;
					}
					
					//initialize inside points
					for (int i=1; i < n-1; i++){
							// Continuous second derivative at knot i: dx*D[i-1] + 4dx*D[i] +
							// dx*D[i+1] = 3(y[i+1] - y[i-1]). For y = 0, 1, 4 the middle right
							// side is 12.
							a[i] = dx; b[i] = 4*dx; c[i] = dx;
							d[i] = 3 / 1F * (y[i+1] - y[i-1]);
					}

					//initialize spline right bound conditions
					if((int)rightBound == 0){
							//solve parabola
							a[n-1] = 1; b[n-1] = 1; c[n-1] = 0;
							double sub1 = y[n-1] - y[n-2];
							d[n-1] = 2 * sub1 / dx;
					}
					if(rightBound == enmBoundType.first_derivation){
							//specified derivation
							a[n-1] = 0; b[n-1] = 1; c[n-1] = 0;
							d[n-1] = rightBoundPar;
					}
					if(rightBound == enmBoundType.second_derivation){
							//specified second derivation
							a[n-1] = 1; b[n-1] = 2; c[n-1] = 0;
							double sub1 = y[n-1] - y[n-2];
							// Mirror of the left row: D[n-2] + 2*D[n-1] = 3*sub1/dx +
							// rightBoundPar*dx/2.
							d[n-1] = 3 * sub1 / dx + rightBoundPar * dx / 2;
					}

					//calculate spline control points
					double[] coefD = SplineCommon.SolveTridiagonal(a, b, c, d);

					return BuildHermiteSpline(x0, dx, y, coefD);
			}
		}
}
