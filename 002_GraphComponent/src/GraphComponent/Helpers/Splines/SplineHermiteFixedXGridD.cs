/*
 * Holds a double cubic Hermite spline on a uniform grid as four polynomial coefficients per
 * segment. BuildHermiteSpline converts knot values and first derivatives into these coefficients.
 * Every Calc overload finds the segment from the grid step and evaluates the cubic by Horner's
 * rule in the offset from that segment's start.
 */
using System;
using GraphComponent.Helpers.Splines;

namespace GraphComponent.Helpers.Splines
{
	internal class SplineHermiteFixedXGridD : ISpline
	{
			double _x0, _dx;
			int _n;
			/// <summary>
			/// _vA has 4*(n-1) entries: positions 4i..4i+3 are the constant, linear, quadratic and
			/// cubic coefficients of segment i in s = x - (x0 + i*dx).
			/// </summary>
			double[] _vA;

			protected SplineHermiteFixedXGridD()
			{
			}

			protected static SplineHermiteFixedXGridD BuildHermiteSpline(
					double x0, double dx, double[] y, double[] d)
			{
					int n = y.Length;
					SplineHermiteFixedXGridD spl = new SplineHermiteFixedXGridD();
					spl._x0 = x0;
					spl._dx = dx;
					spl._n = n;
					double h = dx, h2 = dx * dx, h3 = dx * h2;

					double[] a = spl._vA = new double[(n - 1) * 4];
					int k = 0;
					for (int i = 0; i < n - 1; i++) {
							a[k++] = y[i];
							double t = y[i + 1] - y[i];
							a[k++] = d[i];
							// The quadratic and cubic terms make the segment end at y[i+1] with
							// slope d[i+1]. With t = 1, h = 1 and both slopes 1 they are both 0, a
							// straight line.
							a[k++] = (3 * t - (2 * d[i] + d[i + 1]) * h) / h2;
							a[k++] = (-2 * t + (d[i] + d[i + 1]) * h) / h3;
					}

					return spl;
			}

			public float Calc(float val)
			{
					double x = val - _x0;
					// j is clamped to 0..n-2, so points off the grid extrapolate with the first or
					// last cubic. For x0 = 0, dx = 0.5 and val = 1.2, j = 2 and the offset is 0.2.
					int j = (int)Math.Floor(x / _dx);
					if (j < 0) j = 0;
					else if (j > _n - 2) j = _n - 2;
					x -= j * _dx;
					j *= 4;
					// Arithmetic is in double and only the result is narrowed to float.
					return (float)(_vA[j] + x * (_vA[j + 1] + x * (_vA[j + 2] + x * _vA[j + 3])));
			}
			public double Calc(double val)
			{
					val -= _x0;
					int j = (int)Math.Floor(val / _dx);
					if (j < 0) j = 0;
					else if (j > _n - 2) j = _n - 2;
					val -= j * _dx;
					j *= 4;
					return (_vA[j] + val * (_vA[j + 1] + val * (_vA[j + 2] + val * _vA[j + 3])));
			}

			public void Calc(float[] val, ref float[] res)
			{
					if (res == null || res.Length != val.Length)
						res = new float[val.Length];

					int j = _n - 2;
					double xj = _x0 + j * _dx;
					int ii = val.Length;
					// Walks val from its end and recomputes j only when x falls below the current
					// segment start, so the index only moves down. Ascending val puts each point
					// in its own segment, and values below x0 use segment 0.
					while (ii-- > 0) {
							double x = val[ii];
							if (x < xj) {
									if (x < _x0) {
											xj = _x0; j = 0;
									} else {
											j = (int)Math.Floor((x - _x0) / _dx);
											if (j < 0) j = 0;
											else if (j > _vA.Length - 1) j = _vA.Length - 1;
											xj = _x0 + j * _dx;
									}
							}
							x -= xj;
							int k = j * 4;
							res[ii] = (float)(_vA[k] + x * (_vA[k + 1] + x * (_vA[k + 2] + x * _vA[k + 3])));
					}
			}
			public void Calc(double[] val, ref double[] res)
			{
					if (res == null || res.Length != val.Length)
						res = new double[val.Length];

					int j = _n - 2;
					double xj = _x0 + j * _dx;
					int ii = val.Length;
					while (ii-- > 0) {
							double x = val[ii];
							if (x < xj) {
									if (x < _x0) {
											xj = _x0; j = 0;
									} else {
											j = (int)Math.Floor((x - _x0) / _dx);
											if (j < 0) j = 0;
											else if (j > _vA.Length - 1) j = _vA.Length - 1;
											xj = _x0 + j * _dx;
									}
							}
							x -= xj;
							int k = j * 4;
							res[ii] = _vA[k] + x * (_vA[k + 1] + x * (_vA[k + 2] + x * _vA[k + 3]));
					}
			}
	}
}
