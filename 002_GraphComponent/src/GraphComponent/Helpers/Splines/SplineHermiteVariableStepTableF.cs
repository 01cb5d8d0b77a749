/*
 * Holds a float cubic Hermite spline over unevenly spaced knots: _vX stores the knots and _vA
 * stores four polynomial coefficients per interval. The builders derive the coefficients from knot
 * values and first derivatives. Calc finds the interval by binary search or a forward walk and
 * evaluates the cubic by Horner's rule in the offset from that interval's left knot. Knots are
 * expected in ascending order for the searches.
 */
using System;
using System.Drawing;

namespace GraphComponent.Helpers.Splines
{
		internal class SplineHermiteVariableStepTableF : ISpline
		{
				/// <summary>
				/// Knot abscissae, ascending; Array.BinarySearch requires that order.
				/// </summary>
				private float[] _vX;
				/// <summary>
				/// Entries 4i..4i+3 hold the constant, linear, quadratic and cubic coefficients of
				/// interval i in s = x - _vX[i].
				/// </summary>
				private float[] _vA;

				protected SplineHermiteVariableStepTableF()
				{
				}

				protected static SplineHermiteVariableStepTableF BuildSpline(
						float[] x, float[] y, float[] d)
				{
						int n = x.Length;
						SplineHermiteVariableStepTableF spl =
								new SplineHermiteVariableStepTableF();

						float[] a = spl._vA = new float[(n - 1) * 4];
						// The caller's x array becomes the knot array itself.
						spl._vX = x;
						int k = 0;
						for (int i = 0; i < n - 1; i++) {
								float xI = x[i + 1] - x[i];
								float xI2 = xI * xI;
								float xI3 = xI * xI2;
								a[k++] = y[i];
								float t = y[i + 1] - y[i];
								a[k++] = d[i];
								// Sets the interval end to y[i+1] with slope d[i+1]. For xI = 2, t
								// = 4 and slopes 2, 2 both higher terms are 0.
								a[k++] = (3 * t - (2 * d[i] + d[i + 1]) * xI) / xI2;
								a[k++] = (-2 * t + (d[i] + d[i + 1]) * xI) / xI3;
						}

						return spl;
				}
				protected static SplineHermiteVariableStepTableF BuildSpline(
						PointF[] data, float[] d)
				{
						int n = data.Length;
						SplineHermiteVariableStepTableF spl =
								new SplineHermiteVariableStepTableF();

						// Knots are copied out of the PointF data into a new array.
						float[] x = spl._vX = new float[n];
						for (int i = 0; i < n; i++) x[i] = data[i].X;

						float[] a = spl._vA = new float[(n - 1) * 4];
						int k = 0;
						for (int i = 0; i < n - 1; i++) {
								float xI = x[i + 1] - x[i];
								float xI2 = xI * xI;
								float xI3 = xI * xI2;
								a[k++] = data[i].Y;
								float t = data[i + 1].Y - data[i].Y;
								a[k++] = d[i];
								a[k++] = (3 * t - (2 * d[i] + d[i + 1]) * xI) / xI2;
								a[k++] = (-2 * t + (d[i] + d[i + 1]) * xI) / xI3;
						}

						return spl;
				}


				public float Calc(float val)
				{
						// An exact hit returns the knot index. Otherwise ~j is the insertion point
						// and ~j - 1 the last knot below val, clamped to 0..n-2. For _vX = 0, 1, 3
						// and val = 2, j = 1 and the offset is 1. For val = 3, j is clamped to 1
						// and the offset is 2.
						int j = Array.BinarySearch(_vX, val);
						if (j < 0) {
								j = ~j - 1;
								if (j < 0) { j = 0; }
						}
						if (j > _vX.Length - 2) {
								j = _vX.Length - 2;
						}
						val -= _vX[j];
						j *= 4;
						return _vA[j] + val * (_vA[j + 1] + val * (_vA[j + 2] + val * _vA[j + 3]));
				}
				public double Calc(double val)
				{
						// The search uses val narrowed to float, but the offset and evaluation are
						// in double.
						int j = Array.BinarySearch(_vX, (float)val);
						if (j < 0) {
								j = ~j - 1;
								if (j < 0) { j = 0; }
						}
						if (j > _vX.Length - 2) {
								j = _vX.Length - 2;
						}
						val -= _vX[j];
						j *= 4;
						return (_vA[j] + val * (_vA[j + 1] + val * (_vA[j + 2] + val * _vA[j + 3])));
				}

				public void Calc(float[] val, ref float[] res)
				{
						if (res == null || res.Length != val.Length)
								res = new float[val.Length];

						// Binary search pays off when knots outnumber val.Length*log2(knots). With
						// 1024 knots it is used for up to 102 inputs; otherwise a linear walk
						// follows. Both paths keep j from the previous value and never move it
						// back, so val is expected ascending.
						if (_vX.Length >= val.Length * Math.Log(_vX.Length, 2)) {
								int j = 0;
								for (int i = 0; i < val.Length; i++) {
										// Searches only when val passes the next knot, and only in
										// the part of _vX from j onwards.
										if (j < _vX.Length - 2 && val[i] > _vX[j + 1]) {
												j = Array.BinarySearch(_vX, j, _vX.Length - j, val[i]);
												if (j < 0) {
														j = ~j - 1;
														if (j < 0) { j = 0; }
												}
												if (j > _vX.Length - 2) {
														j = _vX.Length - 2;
												}
										}
										float y = val[i] - _vX[j];
										int k = j * 4;
										res[i] = _vA[k] + y * (_vA[k + 1] + y * (_vA[k + 2] + y * _vA[k + 3]));
								}
						} else {
								//fast routine
								int j = 0;
								// Advances j one knot at a time while val lies beyond the next
								// knot, stopping at the last interval so larger values
								// extrapolate.
								for (int i = 0; i < val.Length; i++) {
										while (j < _vX.Length - 2 && val[i] > _vX[j + 1]) j++;
										float y = val[i] - _vX[j];
										int k = j * 4;
										res[i] = _vA[k] + y * (_vA[k + 1] + y * (_vA[k + 2] + y * _vA[k + 3]));
								}
						}
				}
				public void Calc(double[] val, ref double[] res)
				{
						if (res == null || res.Length != val.Length)
								res = new double[val.Length];

						if (_vX.Length >= val.Length * Math.Log(_vX.Length, 2)) {
								int j = 0;
								for (int i = 0; i < val.Length; i++) {
										if (j < _vX.Length - 2 && val[i] > _vX[j + 1]) {
												// The search runs on the float-narrowed value, while
												// y below keeps the double offset.
												j = Array.BinarySearch(_vX, j, _vX.Length - j, (float)val[i]);
												if (j < 0) {
														j = ~j - 1;
														if (j < 0) { j = 0; }
												}
												if (j > _vX.Length - 2) {
														j = _vX.Length - 2;
												}
										}
										double y = val[i] - _vX[j];
										int k = j * 4;
										res[i] = _vA[k] + y * (_vA[k + 1] + y * (_vA[k + 2] + y * _vA[k + 3]));
								}
						} else {
								//fast routine
								int j = 0;
								for (int i = 0; i < val.Length; i++) {
										while (j < _vX.Length - 2 && val[i] > _vX[j + 1]) j++;
										double y = val[i] - _vX[j];
										int k = j * 4;
										res[i] = _vA[k] + y * (_vA[k + 1] + y * (_vA[k + 2] + y * _vA[k + 3]));
								}
						}
				}
		}
}
