/*
 * Float counterpart of the variable-step cubic builder. It fills a tridiagonal system whose
 * unknowns are the first derivatives at the knots, taking the end rows from the boundary types and
 * weighting the interior rows by neighbouring steps. It solves the system with
 * SplineCommon.SolveTridiagonal and passes the result to the base BuildSpline for the segment
 * polynomials.
 */
namespace GraphComponent.Helpers.Splines
{
	internal class SplineCubicVariableStepTableF : SplineHermiteVariableStepTableF
	{
			private SplineCubicVariableStepTableF()
			{
			}
			public static SplineHermiteVariableStepTableF
					BuildSpline(float[] x, float[] y)
			{
					// Parabolic ends on both sides, zero parameters.
					return BuildSpline(x, y, enmBoundType.parabolic, 0, enmBoundType.parabolic, 0);
			}
			public static SplineHermiteVariableStepTableF BuildSpline(
					float[] x, float[] y,
					enmBoundType leftBound, float leftBoundPar,
					enmBoundType rightBound, float rightBoundPar)
			{
					// Requires matching x and y lengths of at least two. A repeated x gives a zero
					// step and divides by zero.
					int n = x.Length;

					//check input
					if (((int)leftBound < 0) || ((int)leftBound) > 2){
							leftBound = enmBoundType.parabolic;
					}
					if (((int)rightBound < 0) || ((int)rightBound) > 2){
							rightBound = enmBoundType.parabolic;
					}

					//initialize temporary arrays for Tridiagonal matrix
					float[] a = new float[n];
					float[] b = new float[n];
					float[] c = new float[n];
					float[] d = new float[n];

					//initi boundary 
					if(n == 2 && ((int)leftBound == 0) && ((int)rightBound == 0)){
							// Two knots with parabolic ends would give two equal rows, so natural
							// ends are used. They give D0 = D1 = the chord slope.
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
							// Parabolic start: D0 + D1 = 2*(y1 - y0)/(x1 - x0), so the first cubic
							// term vanishes.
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
							// Sets the second derivative at x[0] to leftBoundPar through 2*D0 + D1
							// = 3*slope - leftBoundPar*h/2.
							d[0] = 3 * (y[1] - y[0]) / (x[1] - x[0]) - leftBoundPar * (x[1] - x[0]) / 2;
					}

					//initialize inside points
					float t1 = (y[1] - y[0]);
					float steph1 = (x[1] - x[0]);
					// Each pass moves the right step into steph1 so the next row reuses it as its
					// left step, and t1 does the same for the y difference.
					for(int i=1; i < n-1; i++){
							c[i] = steph1;
							a[i] = steph1 = x[i+1] - x[i];
							b[i] = 2 * (a[i] + c[i]);
							float t2 = y[i+1] - y[i];
							// The row h[i]*D[i-1] + 2(h[i-1] + h[i])*D[i] + h[i-1]*D[i+1] =
							// 3(h[i]*t1/h[i-1] + h[i-1]*t2/h[i]). For x = 0, 2, 3 and y = 0, 2, 5
							// it gives 3*2/2*1 + 3*3/1*2 = 21.
							d[i] = 3 * t1 / c[i] * a[i] + 3 * t2 / a[i] * c[i];
							t1 = t2;
					}
					
					//set spline right bound conditions
					if((int)rightBound == 0){
							//solve parabola
							a[n-1] = 1; b[n-1] = 1; c[n-1] = 0;
							float tn = y[n-1] - y[n-2];
							float stephn = x[n-1] - x[n-2];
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
							float tn = y[n - 1] - y[n - 2];
							float stephn = x[n - 1] - x[n - 2];
							d[n - 1] = 3 * tn / stephn + rightBoundPar * stephn / 2;
					}

					//calculate spline control points
					float[] coefD = SplineCommon.SolveTridiagonal(a, b, c, d);

					// The base builder keeps x itself as its knot array, so later writes to x
					// change the spline.
					return BuildSpline(x, y, coefD);
			}
	}
}
