/*
 * Float version of the uniform-grid cubic Hermite spline. BuildHermiteSpline converts knot values
 * and slopes into four coefficients per segment in _vA. The Calc overloads pick a segment from the
 * grid step and evaluate that cubic by Horner's rule in the offset from the segment start.
 */
using System;
using GraphComponent.Helpers.Splines;

namespace GraphComponent.Helpers.Splines
{
	internal class SplineHermiteFixedXGridF : ISpline
	{
			float _x0, _dx;
			int _n;
			/// <summary>
			/// Four coefficients per segment (constant, linear, quadratic, cubic), in segment
			/// order, as functions of the offset from the segment's left knot.
			/// </summary>
			float[] _vA;

			protected SplineHermiteFixedXGridF()
			{
			}

			protected static SplineHermiteFixedXGridF BuildHermiteSpline(
					float x0, float dx, float[] y, float[] d)
			{
					int n = y.Length;
					SplineHermiteFixedXGridF spl = new SplineHermiteFixedXGridF();
					spl._x0 = x0;
					spl._dx = dx;
					spl._n = n;
					float h = dx, h2 = dx * dx, h3 = dx * h2;

					float[] a = spl._vA = new float[(n - 1) * 4];
					int k = 0;
					for (int i = 0; i < n - 1; i++) {
							a[k++] = y[i];
							float t = y[i + 1] - y[i];
							a[k++] = d[i];
							// These two coefficients make the cubic reach y[i+1] with slope d[i+1]
							// at offset h. For t = 2, h = 1 and slopes 0, 0 they are 6 and -4.
							a[k++] = (3 * t - (2 * d[i] + d[i + 1]) * h) / h2;
							a[k++] = (-2 * t + (d[i] + d[i + 1]) * h) / h3;
					}

					return spl;
			}

			public float Calc(float val)
			{
					val -= _x0;
					// The clamp to 0..n-2 extends the end cubics past the grid. For x0 = 1, dx = 1
					// and val = 3.5, j = 2 and the offset is 0.5.
					int j = (int)Math.Floor(val / _dx);
					if (j < 0) j = 0;
					else if (j > _n - 2) j = _n - 2;
					val -= j * _dx;
					j *= 4;
					return _vA[j] + val * (_vA[j + 1] + val * (_vA[j + 2] + val * _vA[j + 3]));
			}
			public double Calc(double val)
			{
					// Only the offset is in double; the coefficients stay float.
					val -= _x0;
					int j = (int)Math.Floor(val / _dx);
					if (j < 0) j = 0;
					else if (j > _n - 2) j = _n - 2;
					val -= j * _dx;
					j *= 4;
					return _vA[j] + val * (_vA[j + 1] + val * (_vA[j + 2] + val * _vA[j + 3]));
			}

			public void Calc(float[] val, ref float[] res)
			{
					if (res == null || res.Length != val.Length)
						res = new float[val.Length];

					int j = _n - 2;
					float xj = _x0 + j * _dx;
					int ii = val.Length;
					// Runs from the last value backwards and moves to a lower segment only when x
					// drops below the current start xj. Ascending val is therefore evaluated
					// segment by segment, and values below x0 use segment 0.
					while (ii-- > 0) {
							float x = val[ii];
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
			public void Calc(double[] val, ref double[] res)
			{
					if (res == null || res.Length != val.Length)
						res = new double[val.Length];

					int j = _n - 2;
					float xj = _x0 + j * _dx;
					int ii = val.Length;
					while (ii-- > 0) {
							// Inputs are narrowed to float and evaluated in float, then stored in
							// the double result.
							float x = (float)val[ii];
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
