/*
 * Serves an indexed series of Y values as a plottable signal, with X time taken from another
 * wrapper, from an explicit array, or from XOrigin + index * XFactor, in that order of priority.
 * Subclasses supply only Length and GetY. Reads and array swaps share SyncObj. The data range is
 * cached and rebuilt lazily on the next GetDataRange when the refresh flag is set. GetGraphData
 * turns the visible index span into per-pixel min/max samples. GetTableData copies a clamped
 * slice. Transform is applied only to what leaves the class, so cached ranges and GetY stay in raw
 * units.
 */
using Libraries;
using Libraries.Signals;
using System;
using System.Collections.Generic;

namespace GraphComponent.Signals {
    public abstract class BaseArrayWrapper : IDataSource, IDataSourceGraph, IDataSourceSimple, IDataSourceTable {
        private double _xFactor = 1.0;
        private double _xOrigin = 0;
        private float[] _xAsArray = null;
        private BaseArrayWrapper _xAsWrapper = null;

        /// <summary>
        /// Every side starts as NaN, so until SensorRange is set, each edge of the sensor range
        /// from GetDataRange falls back to the data range.
        /// </summary>
        private RectD _sensRect = new RectD(double.NaN, double.NaN, double.NaN, double.NaN);
        /// <summary>
        /// Cached bounds of the raw points. RefreshDataRangeInternal rebuilds it only while
        /// _needRefreshDataRange is set.
        /// </summary>
        private RectD _dataRect = new RectD(0.0, 0.0, 0.0, 0.0);

        /// <summary>
        /// Always rescans on each GetDataRange call. OnSetData marks the cache stale when a
        /// subclass replaces its array. Manual leaves it stale until RefreshDataRange is called.
        /// </summary>
        public enum EnumRefreshDataRangeStrategy { Always, Manual, OnSetData };

        public abstract int Length { get; }

        /// <summary>
        /// One lock is shared by the base class and its subclasses. Monitor locks are reentrant, so
        /// a method that holds it can still read PointsCnt, which locks again, without deadlocking.
        /// </summary>
        public object SyncObj { get; } = new object();

        public abstract float GetY(int idx);

        public LinearTransform Transform = new LinearTransform();

        /// <summary>
        /// XFactor used to calculate time value if XAsArray == null and XAsWrapper == null
        /// </summary>
        public double XFactor {
            get => _xFactor;
            set {
                if (_xFactor == value) return;
                // The step is stored as an absolute value, so setting -0.5 gives a step of 0.5 and
                // time never decreases with index.
                _xFactor = Math.Abs(value);
                DataChanged();
            }
        }

        /// <summary>
        /// XOrigin used to calculate time value if XAsArray == null and XAsWrapper == null
        /// </summary>
        public double XOrigin {
            get => _xOrigin;
            set {
                if (_xOrigin == value) return;
                _xOrigin = value;
                DataChanged();
            }
        }

        /// <summary>
        /// XAsArray used to get time value, replace XFactor and XOrigin. Be sure that It has same size as Y array
        /// </summary>
        public float[] XAsArray {
            get => _xAsArray;
            set {
                lock (SyncObj) {
                    _xAsArray = value;
                }
                DataChanged();
            }
        }

        /// <summary>
        /// XAsWrapper used to get time value, replace XFactor and XOrigin. Be sure that It has same size as Y array
        /// </summary>
        public BaseArrayWrapper XAsWrapper {
            get => _xAsWrapper;
            set {
                lock (SyncObj) {
                    _xAsWrapper = value;
                }
                DataChanged();
            }
        }

        /// <summary>
        /// Starts true, so the first GetDataRange scans the data even under Manual.
        /// </summary>
        private bool _needRefreshDataRange = true;

        public EnumRefreshDataRangeStrategy RefreshDataRangeStrategy { get; set; } = EnumRefreshDataRangeStrategy.OnSetData;

        /// <summary>
        /// max range which Signal can display. Set NaN for auto discovery by DataRange
        /// </summary>
        public RectD SensorRange {
            get => _sensRect;
            set {
                if (value == null) {
                    _sensRect = new RectD();
                    return;
                }
                _sensRect = new RectD(value);
            }
        }

        /// <summary>
        /// Only raises the flag. The scan itself runs inside the next GetDataRange.
        /// </summary>
        public void RefreshDataRange() {
            _needRefreshDataRange = true;
        }

        private void RefreshDataRangeInternal() {
            if (_needRefreshDataRange == false) {
                return;
            }
            // The flag is cleared and the rectangle reset before the empty check, so with no
            // points the range stays a fresh RectD until the flag is raised again.
            _needRefreshDataRange = false;
            _dataRect = new RectD();

            lock (SyncObj) {
                if (PointsCnt < 1) {
                    return;
                }
                // Seeds all four edges from the first point, so Union widens from real data rather
                // than from whatever a fresh RectD holds. Times are read raw and Y comes straight
                // from GetY, without Transform.
                _dataRect.Left = _dataRect.Right = GetPointTime(0, false);
                _dataRect.Top = _dataRect.Bottom = GetY(0);
                for (int i = 1; i < PointsCnt; i++) {
                    _dataRect.Union(GetPointTime(i, false), GetY(i));
                }
            }
        }

        /// <summary>
        /// return data range
        /// </summary>
        public void GetDataRange(out RectD dataRange, out RectD sensorRange) {
            lock (SyncObj) {
                // Under Always, this forces the flag on each call, so the internal refresh rescans
                // every point every time.
                if (RefreshDataRangeStrategy == EnumRefreshDataRangeStrategy.Always) {
                    RefreshDataRange();
                }
                RefreshDataRangeInternal();
                dataRange = new RectD(_dataRect);
                // Each edge comes from SensorRange when finite, otherwise from the data range. For
                // example, a sensor Left of NaN and Right of 10 with data spanning 0..5 gives a
                // sensor range of 0..10.
                sensorRange = new RectD(
                    Check.Valid(_sensRect.Left) ? _sensRect.Left : _dataRect.Left,
                    Check.Valid(_sensRect.Right) ? _sensRect.Right : _dataRect.Right,
                    Check.Valid(_sensRect.Bottom) ? _sensRect.Bottom : _dataRect.Bottom,
                    Check.Valid(_sensRect.Top) ? _sensRect.Top : _dataRect.Top
                    );
                // Transform acts on the returned copies, so the cached _dataRect stays
                // untransformed.
                if (!Transform.IsEmpty()) {
                    Transform.RectTransform(ref dataRange);
                    Transform.RectTransform(ref sensorRange);
                }
            }
        }

        public event SignalAbstractEventDelegate OnDataChanged;

        /// <summary>
        /// The setters call this after leaving SyncObj, so handlers run without the lock held.
        /// </summary>
        public void DataChanged() {
            OnDataChanged?.Invoke();
        }

        public long PointsCnt {
            get {
                lock (SyncObj) {
                    return Length;
                }
            }
        }

        /// <summary>
        /// return point's time by index
        /// </summary>
        public double GetPointTime(long nIndex, bool assumeOptimizedLockCall = false) {
            // An X wrapper wins over an X array, which wins over the linear formula. An index past
            // the X source's length yields NaN instead of throwing.
            if (_xAsWrapper != null) {
                if (nIndex >= _xAsWrapper.Length) {
                    return double.NaN;
                }
                return _xAsWrapper.GetY((int)nIndex);
            }
            if (_xAsArray != null) {
                if (nIndex >= _xAsArray.Length) {
                    return double.NaN;
                }
                return _xAsArray[nIndex];
            }
            // For example, XOrigin 2, XFactor 0.5 and index 4 give 2 + 4 * 0.5 = 4.0.
            return _xOrigin + nIndex * _xFactor;
        }

        /// <summary>
        /// return point's value by index
        /// </summary>
        public float GetPointValue(long idx) {
            // Skips the transform call when it is empty. Either way, the index is narrowed to int
            // for GetY.
            if (Transform.IsEmpty()) {
                return GetY((int)idx);
            }
            return Transform.ValueTransform(GetY((int)idx));
        }

        public long FindPointByX(double x) {
            if (_xAsArray == null && _xAsWrapper == null) {
                // Inverts the linear time formula and rounds up to the first index at or after x.
                // For example, origin 0, factor 0.5 and x = 1.2 give 2.4, which becomes 3.
                return (long)Math.Ceiling((x - _xOrigin) / _xFactor);
            } else {
                // Thrown in both X-source modes, so GetGraphData also throws there once it gets
                // past its empty checks.
                throw new NotSupportedException("SignalArrayWrapper does not support FindPointByX in this mode. If XAsArray or XAsWrapper setted It contains unsorted data and should not be used in Table or PlotterX_t");
            }
        }

        public bool GetTableData(long index, int count, ref DataSample[] data) {
            lock (SyncObj) {
                // Returns false for an empty series, a start index outside [0, PointsCnt) or a
                // negative count, and leaves data untouched.
                if (PointsCnt < 1) {
                    return false;
                }
                if (index < 0 || index >= PointsCnt) {
                    return false;
                }
                if (count < 0) {
                    return false;
                }
                // For example, 10 points with index 8 and count 5 clamp the count to 2.
                if (count > (PointsCnt - index)) {
                    count = (int)(PointsCnt - index);
                }

                // Array.Resize returns the same buffer when the length already matches, so a
                // caller can reuse it across calls.
                Array.Resize(ref data, count);
                for (int i = 0; i < count; i++) {
                    long k = index + i;
                    data[i] = new DataSample(GetPointTime(k), GetPointValue(k));
                }
            }
            return true;
        }

        public string GetPointAdditionalInfo(long nIndex) {
            return string.Empty;
        }

        public virtual bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort) {
            // An empty axis or series yields an empty array and true, before FindPointByX can
            // throw.
            if (xAxis.Length == 0 || PointsCnt < 1) {
                Array.Resize(ref data, 0);
                return true;
            }
            // The capacity guesses about two samples per pixel.
            List<GraphSample> outpCoords = new List<GraphSample>(xAxis.Length * 2);

            lock (SyncObj) {
                // Start is one index before the first point at or after MinValue, so the line can
                // enter from the left edge. End is the first point at or after MaxValue. For
                // example, origin 0, factor 1 and a 2.5..7.5 view give start 2 and end 8.
                long start = FindPointByX(xAxis.MinValue) - 1;
                long end = FindPointByX(xAxis.MaxValue);

                if (start < 0) {
                    start = 0;
                }
                if (end >= PointsCnt) {
                    end = PointsCnt - 1;
                }
                if (start > end) {
                    Array.Resize(ref data, 0);
                    return true;
                }
                // A single index becomes one sample, with its pixel saturated onto the axis.
                if (start == end) {
                    double time = GetPointTime(start);
                    int x = (int)Math.Floor(xAxis.ValueToScreenSaturated(time));
                    outpCoords.Add(new GraphSample(x, new PointD(time, GetY((int)start))));
                } else {
                    GraphSample? lastPt = null;
                    for (long i = start; i <= end; i++) {
                        double time = GetPointTime(i);
                        PointD nextPt = new PointD(time, GetY((int)i));

                        int x = (int)Math.Floor(xAxis.ValueToScreenSaturated(time));
                        // Points that fall outside the pixel span are emitted one by one without
                        // merging. The pending pixel is flushed first to keep samples in index
                        // order.
                        if (x < 0 || x >= xAxis.Length) {
                            if (lastPt != null) {
                                outpCoords.Add(lastPt.Value);
                                lastPt = null;
                            }
                            outpCoords.Add(new GraphSample(x, nextPt));
                            continue;
                        }

                        // The first point of a new on-screen run opens a pending sample.
                        if (lastPt == null) {
                            lastPt = new GraphSample(x, nextPt);
                            continue;
                        }

                        if (lastPt.Value.ScreenPosX == x) {
                            // update pixel and update next pixel if need
                            lastPt = UpdateGraphSample(lastPt.Value, nextPt);
                        } else {
                            // A new pixel closes the pending sample and starts another.
                            outpCoords.Add(lastPt.Value);
                            lastPt = new GraphSample(x, nextPt);
                        }
                    }
                    if (lastPt != null) {
                        outpCoords.Add(lastPt.Value);
                    }
                }
                Array.Resize(ref data, outpCoords.Count);
                outpCoords.CopyTo(data, 0);

                // Transform is applied to the finished samples, because the loop worked on raw
                // GetY values.
                Transform.ListTransform(data);
            }
            return true;
        }

        /// <summary>
        /// GraphSample is a struct (it is used as GraphSample?), so this edits a copy and the
        /// caller must keep the returned value. A discontinuous point is ignored. Otherwise it
        /// replaces MinPoint or MaxPoint when that slot is discontinuous or the new Y lies beyond
        /// it.
        /// </summary>
        private GraphSample UpdateGraphSample(GraphSample sample, PointD point) {
            if (PointD.IsDiscontinuity(point)) {
                return sample;
            }
            if (PointD.IsDiscontinuity(sample.MinPoint) || sample.MinPoint.Y > point.Y) {
                sample.MinPoint = point;
            }
            if (PointD.IsDiscontinuity(sample.MaxPoint) || sample.MaxPoint.Y < point.Y) {
                sample.MaxPoint = point;
            }
            return sample;
        }
    }
}
