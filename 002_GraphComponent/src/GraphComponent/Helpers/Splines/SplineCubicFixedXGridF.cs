/*
 * Float counterpart of the fixed-grid cubic builder. It sets up one tridiagonal row per knot for
 * the unknown first derivatives, taking the end rows from the chosen boundary types and the
 * interior rows from second-derivative continuity. It solves the rows with
 * SplineCommon.SolveTridiagonal and passes the derivatives to BuildHermiteSpline.
 */
namespace GraphComponent.Helpers.Splines
{
	internal class SplineCubicFixedXGridF : SplineHermiteFixedXGridF
	{
			internal SplineCubicFixedXGridF()
			{
			}
			public static SplineHermiteFixedXGridF BuildSpline(
					float x0, float dx, float[] y)
			{
					// Parabolic ends on both sides, parameters zero.
					return BuildSpline(x0, dx, y, enmBoundType.parabolic, 0, enmBoundType.parabolic, 0);
			}
			public static SplineHermiteFixedXGridF BuildSpline(
					float x0, float dx, float[] y,
					enmBoundType leftBound, float leftBoundPar,
					enmBoundType rightBound, float rightBoundPar)
			{
					// y must hold at least two values, since y[1] and y[n-2] are used.
					int n = y.Length;

					//check input
					if (((int)leftBound < 0) || ((int)leftBound) > 2) {
							// Types outside 0..2 are treated as parabolic.
							leftBound = enmBoundType.parabolic;
					}
					if (((int)rightBound < 0) || ((int)rightBound) > 2) {
							rightBound = enmBoundType.parabolic;
					}

					//initialize temporary arrays for Tridiagonal matrix
					float[] a = new float[n];
					float[] b = new float[n];
					float[] c = new float[n];
					float[] d = new float[n];

					//set for 2 knots spline paraboloic ends
					if ((n == 2) && ((int)leftBound == 0) && ((int)rightBound == 0)) {
							// Two identical parabolic rows (D0 + D1 on both ends) would be
							// singular, so zero second derivatives are used. They solve to D0 = D1
							// = (y1 - y0)/dx.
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
							// Forces the first segment's cubic coefficient to zero: D0 + D1 = 2(y1
							// - y0)/dx.
							d[0] = 2 * (y[1] - y[0]) / dx;
					} else if (leftBound == enmBoundType.first_derivation) {
							//specified derivation
							a[0] = 0;
							b[0] = 1; c[0] = 0;
							d[0] = leftBoundPar;
					} else if (leftBound == enmBoundType.second_derivation) {
							//specified second derivation
							a[0] = 0;
							b[0] = 2; c[0] = 1;
							// Second derivative leftBoundPar at x0: 2*D0 + D1 = 3(y1 - y0)/dx -
							// leftBoundPar*dx/2.
							d[0] = 3 * (y[1] - y[0]) / dx - leftBoundPar * dx / 2;
					}

					//initialize inside points
					for (int i = 1; i < n - 1; i++) {
							// The row dx*D[i-1] + 4dx*D[i] + dx*D[i+1] = 3(y[i+1] - y[i-1]). For
							// example, y = 1, 2, 5 gives a right side of 12.
							a[i] = dx; b[i] = 4 * dx; c[i] = dx;
							d[i] = 3 / 1F * (y[i + 1] - y[i - 1]);
					}

					//initialize spline right bound conditions
					if ((int)rightBound == 0) {
							//solve parabola
							a[n - 1] = 1; b[n - 1] = 1; c[n - 1] = 0;
							float sub1 = y[n - 1] - y[n - 2];
							d[n - 1] = 2 * sub1 / dx;
					}
					if (rightBound == enmBoundType.first_derivation) {
							//specified derivation
							a[n - 1] = 0; b[n - 1] = 1; c[n - 1] = 0;
							d[n - 1] = rightBoundPar;
					}
					if (rightBound == enmBoundType.second_derivation) {
							//specified second derivation
							a[n - 1] = 1; b[n - 1] = 2; c[n - 1] = 0;
							float sub1 = y[n - 1] - y[n - 2];
							// Right-end second derivative: D[n-2] + 2*D[n-1] = 3*sub1/dx +
							// rightBoundPar*dx/2.
							d[n - 1] = 3 * sub1 / dx + rightBoundPar * dx / 2;
					}

					//calculate spline control points
					float[] coefD = SplineCommon.SolveTridiagonal(a, b, c, d);

					return BuildHermiteSpline(x0, dx, y, coefD);
			}
		}
}
