/*
 * Builds a cubic interpolating spline over double knots with uneven steps. It solves a tridiagonal
 * system for the first derivative at each knot. The end rows come from the boundary types, and the
 * interior rows weight neighbouring differences by the adjacent step lengths to keep the second
 * derivative continuous. The derivatives then go to the base BuildSpline, which produces the
 * segment cubics.
 */
namespace GraphComponent.Helpers.Splines
{
	internal class SplineCubicVariableStepTableD : SplineHermiteVariableStepTableD
	{
			private SplineCubicVariableStepTableD()
			{
			}
			public static SplineHermiteVariableStepTableD
					BuildSpline(double[] x, double[] y)
			{
					// Parabolic ends at both sides with zero parameters.
					return BuildSpline(x, y, enmBoundType.parabolic, 0, enmBoundType.parabolic, 0);
			}
			public static SplineHermiteVariableStepTableD BuildSpline(
					double[] x, double[] y,
					enmBoundType leftBound, double leftBoundPar,
					enmBoundType rightBound, double rightBoundPar)
			{
					// x and y must be the same length, at least two. Equal neighbouring x values
					// give a zero step and a division by zero.
					int n = x.Length;

					//check input
					if (((int)leftBound < 0) || ((int)leftBound) > 2){
							// An out-of-range end type becomes parabolic.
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

					//initi boundary 
					if(n == 2 && ((int)leftBound == 0) && ((int)rightBound == 0)){
							// With two knots, two parabolic rows would both read D0 + D1 = 2*slope
							// and make the system singular. Zero second derivatives give D0 = D1 =
							// slope instead.
							leftBound = enmBoundType.second_derivation;
							leftBoundPar = 0;
							rightBound = enmBoundType.second_derivation;
							rightBoundPar = 0;
					}

					//set spline left bound conditions
					if ((int)leftBound == 0) {
							//solve parabola
							a[0] = 0;
							b[0] = 1; c[0] = 1;
							// D0 + D1 = 2(y1 - y0)/(x1 - x0) zeroes the first segment's cubic
							// term.
							d[0] = 2 * (y[1] - y[0]) / (x[1] - x[0]);
					}else if (leftBound == enmBoundType.first_derivation) {
							//specified derivation
							a[0] = 0;
							b[0] = 1; c[0] = 0;
							d[0] = leftBoundPar;
					}else if (leftBound == enmBoundType.second_derivation) {
							//specified second derivation
							a[0] = 0;
							b[0] = 2; c[0] = 1;
							// 2*D0 + D1 = 3*slope - leftBoundPar*h/2 sets the second derivative at
							// x[0] to leftBoundPar.
							d[0] = 3 * (y[1] - y[0]) / (x[1] - x[0]) - leftBoundPar * (x[1] - x[0]) / 2;
					}

					//initialize inside points
					double t1 = (y[1] - y[0]);
					double steph1 = (x[1] - x[0]);
					for(int i=1; i < n-1; i++){
							c[i] = steph1;
							// c takes the left step h[i-1] and a the right step h[i], so a, which
							// multiplies D[i-1], is weighted by the far step.
							a[i] = steph1 = x[i+1] - x[i];
							b[i] = 2 * (a[i] + c[i]);
							double t2 = y[i+1] - y[i];
							// For x = 0, 1, 3 and y = 0, 1, 5: c = 1, a = 2, b = 6, d = 3*1/1*2 +
							// 3*4/2*1 = 12.
							d[i] = 3 * t1 / c[i] * a[i] + 3 * t2 / a[i] * c[i];
							t1 = t2;
					}
					
					//set spline right bound conditions
					if((int)rightBound == 0){
							//solve parabola
							a[n-1] = 1; b[n-1] = 1; c[n-1] = 0;
							double tn = y[n-1] - y[n-2];
							double stephn = x[n-1] - x[n-2];
							d[n-1] = 2 * tn / stephn;
					}
					if(rightBound == enmBoundType.first_derivation){
							//specified derivation
							a[n-1] = 0; b[n-1] = 1; c[n-1] = 0;
							d[n-1] = rightBoundPar;
					}
					if(rightBound == enmBoundType.second_derivation){
							//specified second derivation
							a[n-1] = 1; b[n-1] = 2; c[n-1] = 0;
							double tn = y[n - 1] - y[n - 2];
							double stephn = x[n - 1] - x[n - 2];
							// D[n-2] + 2*D[n-1] = 3*tn/stephn + rightBoundPar*stephn/2 sets the
							// second derivative at the last knot.
							d[n - 1] = 3 * tn / stephn + rightBoundPar * stephn / 2;
					}

					//calculate spline control points
					double[] coefD = SplineCommon.SolveTridiagonal(a, b, c, d);

					return BuildSpline(x, y, coefD);
			}
	}
}
