/*
 * Static numeric helpers for the cubic spline builders. There is a tridiagonal linear solver and a
 * slope taken from the parabola through three points. Each comes in float and double versions that
 * use the same arithmetic.
 */
namespace GraphComponent.Helpers.Splines
{
		/// <summary>
		/// Common static functions for Splines
		/// </summary>
		internal static class SplineCommon
		{
				/// <summary>
				/// Thomas algorithm: a is the sub-diagonal, b the main diagonal, c the
				/// super-diagonal and d the right side. Forward elimination overwrites b and d in
				/// place, then back substitution fills x. a[0] and c[n-1] are never read.
				/// </summary>
				public static float[] SolveTridiagonal(float[] a, float[] b, float[] c, float[] d)
				{
						int n = a.Length;
						float[] x = new float[n];

						for (int i = 1; i < n; i++) {
								float m = a[i] / b[i - 1];
								b[i] = b[i] - m * c[i - 1];
								d[i] = d[i] - m * d[i - 1];
						}
						x[n - 1] = d[n - 1] / b[n - 1];
						for (int i = n - 2; i >= 0; i--) {
								x[i] = (d[i] - c[i] * x[i + 1]) / b[i];
						}
						return x;
				}
				public static double[] SolveTridiagonal(double[] a, double[] b, double[] c, double[] d)
				{
						int n = a.Length;
						double[] x = new double[n];

						for (int i = 1; i < n; i++) {
								double m = a[i] / b[i - 1];
								b[i] = b[i] - m * c[i - 1];
								d[i] = d[i] - m * d[i - 1];
						}
						x[n - 1] = d[n - 1] / b[n - 1];
						for (int i = n - 2; i >= 0; i--) {
								x[i] = (d[i] - c[i] * x[i + 1]) / b[i];
						}
						return x;
				}
				/// <summary>
				/// Moves all abscissae so that x0 becomes 0, then fits f0 + b*t + a*t² through the
				/// three points and returns its slope 2a*t + b at t.
				/// </summary>
				public static float DiffThreePoint(float t, float x0, float f0, float x1, float f1, float x2, float f2)
				{
						t -= x0; x1 -= x0; x2 -= x0;
						float a = (f2 - f0 - x2 / x1 * (f1 - f0)) / (x2 * x2 - x1 * x2);
						float b = (f1 - f0 - a * x1 * x1) / x1;
						return ((2.0F * a) * t + b);
				}
				public static double DiffThreePoint(double t, double x0, double f0, double x1, double f1, double x2, double f2)
				{
						t -= x0; x1 -= x0; x2 -= x0;
						double a = (f2 - f0 - x2 / x1 * (f1 - f0)) / (x2 * x2 - x1 * x2);
						double b = (f1 - f0 - a * x1 * x1) / x1;
						return ((2.0 * a) * t + b);
				}
		}

}
