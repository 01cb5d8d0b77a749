using System;
using System.Linq;
using System.Collections.Generic;

namespace GraphComponent.Signal
{
    // Simple implementation of signal that can be used many times. Multiple instances
    // can refer to the same signal data points.
    // Data will be added with AddData()
    public class SignalSimple : IDataSourceTable, IDataSourceSimple, IDisposable
    {
        /// <summary>
        /// Sensor size can't be restored from all points on the signal.
        /// The programmer MUST set PointsRectangle EVERY time 'new' is called.
        ///
        /// If PointsRectangle is not set, PlotterX will think that the signal
        /// is not valid for displaying (sensor should have non-zero width and height).
        ///
        /// PointsRectangle is in physical coordinates, not in pixels
        /// PointsRectangle.Left or Right can be double.NaN - in this case it will be equal to
        /// data boundaries. Height can't be NaN
        /// </summary>
        protected RectD _sensRect = new RectD(double.NaN, double.NaN, double.NaN, double.NaN);
        /// <summary>
        /// Both the getter and the setter copy the rectangle, so callers cannot change the stored
        /// sensor range through a reference.
        /// </summary>
        public RectD SensorRange { get { return new RectD(_sensRect); } set { _sensRect = new RectD(value); } }
        protected RectD _dataRect = new RectD(0, 0, 0, 0);
        protected List<DataSample> _data = new List<DataSample>();
        public LinearTransform Transform = new LinearTransform();
        /// <summary>
        /// Additional info about current signal (for example flash programming progress in micro-devices) will be displayed
        /// in the signal's tooltip. Maximum 1-3 monospaced lines are recommended.
        /// Set string.Empty to hide this information
        /// </summary>
        public string SignalAdditionalInfo = string.Empty;

        /// <summary>
        /// Clears all the data. The object can be reused after that.
        /// PlotterX_t will redraw automatically, if raiseDataChanged==true
        /// </summary>
        /// <param name="raiseDataChanged"></param>
        public void Clear(bool raiseDataChanged)
        {
            if (_disposed)
                return;

            // The instance itself is the lock object for all reads and writes of the sample list
            // and its bounds.
            lock (this)
            {
                _data.Clear();
                _dataRect = new RectD(0, 0, 0, 0);
            }

            if (raiseDataChanged)
                _DataChanged();
        }
        public virtual void AddSample(DataSample data)
        {
            if (_disposed)
                return;

            if (!Check.Valid(data.Time))
                return;

            lock (this)
            {
                // The first valid sample sets all four edges directly, because a union with the
                // initial zero rectangle would wrongly include the origin.
                if (_data.Count == 0)
                {
                    // Only the first sample is checked for a NaN value; later samples are unioned
                    // into the bounds whatever their value is.
                    if (!Check.Valid(data.Value)) // sensor data can't be equal to NaN
                        return;
                    _dataRect.Top = _dataRect.Bottom = data.Value;
                    _dataRect.Left = _dataRect.Right = data.Time;
                }
                else
                    _dataRect.Union(new PointD(data.Time, data.Value));

                _data.Add(data);
            }

            // The change event is raised outside the lock, so handlers that read the signal back
            // do not run while the lock is held.
            _DataChanged();
        }
        public virtual void AddSamples(List<DataSample> data)
        {
            if (_disposed)
                return;

            for (int i = data.Count; (i--) > 0; )
                if (double.IsInfinity(data[i].Time))
                    data.RemoveAt(i);

            lock (this)
            {
                int startIndex = 0;
                if (_data.Count == 0)
                {
                    // For an empty signal, strips leading samples whose value or time is invalid
                    // so that the first kept sample can seed the bounds; if none is valid, nothing
                    // is added and no change is raised.
                    if (!_CheckInvalidLeadingSamples(ref data)) // sensor data can't be NaN
                        return;
                    _dataRect.Top = _dataRect.Bottom = data[0].Value;
                    _dataRect.Left = _dataRect.Right = data[0].Time;
                    // The first sample already set the bounds, so the union loop starts after it.
                    startIndex = 1;
                }

                for (int i = startIndex; i < data.Count ; i++)
                    _dataRect.Union(new PointD(data[i].Time, data[i].Value));
                _data.AddRange(data);
            }

            _DataChanged();
        }
        protected bool _CheckInvalidLeadingSamples(ref List<DataSample> samples)
        {
            // Once data exists the list is not filtered here; it only reports whether there is
            // anything to add.
            if (_data.Count > 0)
                return samples.Count > 0;

            int i;
            for (i = 0; i < samples.Count; i++)
                if (Check.Valid(samples[i].Value) && Check.Valid(samples[i].Time))
                    break;

            if (i == samples.Count)
            {
                // Replaces the caller's reference with an empty list rather than clearing the list
                // that was passed in.
                samples = new List<DataSample>();
                return false;
            }

            if (i != 0)
                samples.RemoveRange(0, i);
            return true;
        }

        /// <summary>
        /// This method is called by PlotterX_t every time data on the screen is regenerated.
        /// 'sensorRange' reflects sensor parameters: _sensRect if it was set.
        /// It can differ from data range accessed by IGraphData.SignalDataRectangle
        /// sensorRange outputs valid data even if GetPointsCnt() returns 0
        /// </summary>
        public void GetDataRange(out RectD dataRange, out RectD sensorRange)
        {
            lock (this)
            {
                // With no points, a sensor range is produced only when both the top and the bottom
                // were set explicitly.
                if (PointsCnt == 0)
                {
                    dataRange = null;
                    if (Check.Valid(_sensRect.Bottom) && Check.Valid(_sensRect.Top))
                        sensorRange = new RectD(
                            Check.Valid(_sensRect.Left) ? _sensRect.Left : _dataRect.Left,
                            Check.Valid(_sensRect.Right) ? _sensRect.Right : _dataRect.Right,
                            Check.Valid(_sensRect.Bottom) ? _sensRect.Bottom : _dataRect.Bottom,
                            Check.Valid(_sensRect.Top) ? _sensRect.Top : _dataRect.Top);
                    else
                        sensorRange = null;
                }
                else
                {
                    // Any NaN edge of the sensor rectangle falls back to the matching edge of the
                    // data bounds. For example, with a sensor rect of (NaN, NaN, 0, 10) and data
                    // times from 2 to 8, the result is (2, 8, 0, 10).
                    dataRange = new RectD(_dataRect);
                    sensorRange = new RectD(
                            Check.Valid(_sensRect.Left) ? _sensRect.Left : dataRange.Left,
                            Check.Valid(_sensRect.Right) ? _sensRect.Right : dataRange.Right,
                            Check.Valid(_sensRect.Bottom) ? _sensRect.Bottom : dataRange.Bottom,
                            Check.Valid(_sensRect.Top) ? _sensRect.Top : dataRange.Top);
                }

                // Both ranges pass through the same linear transform, so the axis ranges match the
                // transformed values that table reads return.
                if (!Transform.IsEmpty())
                {
                    if (dataRange != null)
                        Transform.RectTransform(ref dataRange);
                    if (sensorRange != null)
                        Transform.RectTransform(ref sensorRange);
                }
            }
        }
        /// <summary>
        /// Called every time signal data or sensor size changes
        /// Used to redraw the graph/table.
        /// </summary>
        public event SignalAbstractEventDelegate OnDataChanged;
        protected void _DataChanged()
        {
            if (OnDataChanged != null)
                OnDataChanged();
        }

        public long PointsCnt { get { lock (this) return _data.Count; } }

        /// <summary>
        /// This method is called by PlotterX_t on moving cursor (data track mode).
        /// Can return double.NaN if needed point contains invalid data.
        /// Called very frequently, heavy calculations are not recommended
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public double GetPointTime(long nIndex)
        {
            // An index out of range returns 0, not NaN.
            lock (this)
            {
                if (nIndex >= _data.Count || nIndex < 0)
                    return 0;

                return _data[(int) nIndex].Time;
            }
        }
        /// <summary>
        /// This method is called by PlotterX_t on moving cursor (data track mode).
        /// Can return double.NaN if needed point contains invalid data
        /// Called very frequently, heavy calculations are not recommended
        /// </summary>
        /// <param name="nIndex"></param>
        /// <returns></returns>
        public double GetPointValue(long nIndex)
        {
            lock (this)
            {
                if (nIndex >= _data.Count || nIndex < 0)
                    return 0;

                return _data[(int)nIndex].Value;
            }
        }

        /// <summary>
        /// This method is called in data track mode to highlight point when the cursor is inside signal boundaries on X axis.
        /// If there is data interval going from X to X + 1 we should return point number of its left boundary.
        /// PlotterX_t has logic needed to search points for first or last point, and it can call this method on interval chosen by mouse cursor.
        /// So if data does not exist on specific interval, return -1. If the point is outside interval returned by this method, nothing will be highlighted.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public virtual long FindPointByX(double x)
        {
            throw new NotSupportedException("SignalSimple does not support FindPointByX. It contains unsorted data and should not be used in Table or PlotterX_t");
        }
        /// <summary>
        /// Means "0 .. points count" for simple signal
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual bool GetTableData(long index, int count, ref DataSample[] data)
        {
            lock (this)
            {
                // A zero count, or an index past the end, gives an empty array and still returns true.
                if (count == 0 || index >= _data.Count)
                {
                    if (data == null)
                        data = new DataSample[0];
                    else
                        Array.Resize(ref data, 0);
                    return true;
                }

                // The count is clipped to the samples left after the index. For example, with 10
                // points, index 8 and count 5, 2 samples are copied.
                count = Math.Max(0, Math.Min(count, _data.Count - (int)index));

                if (data == null)
                    data = new DataSample[count];
                else if (data.Length != count)
                    Array.Resize(ref data, count);

                // The copy is taken before the transform, so the stored samples stay untransformed.
                _data.CopyTo((int)index, data, 0, count);
            }

            if (!Transform.IsEmpty())
                Transform.ListTransform(data);
            return true;
        }
        public virtual string GetPointAdditionalInfo(long nIndex, bool pointExistInSubSignal)
        {
            return SignalAdditionalInfo;
        }

        protected bool _disposed;
        public virtual void Dispose()
        {
            if (_disposed)
                return;

            // After disposal every add and clear call returns early; the reads that do not check
            // the flag would fail on the null list.
            _disposed = true;
            _data.Clear();
            _data = null;
        }
    }
}
