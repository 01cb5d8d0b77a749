/*
 * Wraps an IDataSource and shifts its X axis (time) by XAxisOffset. Times going out have the
 * offset added, and X values coming in have it subtracted before they reach the wrapped source.
 * The change event and the point count pass through unchanged. Graph data is fetched through a
 * cloned axis set to the unshifted range, and the samples are then moved back.
 */
using System;
using GraphComponent;

namespace Libraries.Signals
{
    public class TimeShiftDataSource : IDataSource, IDataSourceGraph, IDataSourceSimple, IDataSourceTable
    {
        /// <summary>
        /// The wrapped source, which receives every request.
        /// </summary>
        public readonly IDataSource DataSource;
        private double _xAxisOffset;

        public TimeShiftDataSource(IDataSource dataSource)
        {
            if (dataSource == null) throw new ArgumentNullException();
            this.DataSource = dataSource;
        }
        public double XAxisOffset { get { return _xAxisOffset; } set { _xAxisOffset = value; } }

        /// <summary>
        /// Both rectangles are shifted in X only; a null or NaN rectangle is left as returned.
        /// </summary>
        void IDataSourceSimple.GetDataRange(out RectD dataRange, out RectD sensorRange)
        {
            this.DataSource.GetDataRange(out dataRange, out sensorRange);
            if (RectD.IsValid(dataRange)) dataRange.Offset(this.XAxisOffset, 0);
            if (RectD.IsValid(sensorRange)) sensorRange.Offset(this.XAxisOffset, 0);
        }
        /// <summary>
        /// Handlers are attached directly to the wrapped source.
        /// </summary>
        public event SignalAbstractEventDelegate OnDataChanged
        {
            add { this.DataSource.OnDataChanged += value; }
            remove { this.DataSource.OnDataChanged -= value; }
        }

        /// <summary>
        /// Only linear axes are accepted; this is checked by comparing the pixel weight at both
        /// ends. Example: offset 10 and a visible range 100..200 asks the source for 90..190, and a
        /// sample at 95 comes back at 105.
        /// </summary>
        bool IDataSourceGraph.GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            if (xAxis.GetPixelWeight(0) != xAxis.GetPixelWeight(xAxis.Length))
                throw new ArgumentException("Non-linear axes are not supported.", "xAxis");
            Axis axis = xAxis as Axis;
            if (!(xAxis is Axis)) throw new ArgumentException("Axis expected.", "xAxis");

            // The clone is disposed when the method returns, so the caller's axis is never
            // changed.
            using (Axis axis2 = (Axis)axis.Clone(false))
            {
                int pix0 = 0, pixN = xAxis.Length;
                double v0 = xAxis.ScreenToValue(pix0) - this.XAxisOffset;
                double vN = xAxis.ScreenToValue(pixN) - this.XAxisOffset;
                axis2.SetView(v0, vN, pix0, pixN);
                // On failure or null data nothing is shifted and false is returned.
                if (!this.DataSource.GetGraphData(axis2, ref data, asyncAbort) || data == null) return false;
                for (int i = 0; i < data.Length; i++)
                    data[i].Offset(this.XAxisOffset, 0);
                return true;
            }
        }

        bool IDataSourceTable.GetTableData(long index, int count, ref DataSample[] data)
        {
            // Indexes are not shifted; only the returned times are.
            if (!this.DataSource.GetTableData(index, count, ref data)) return false;
            for (int i = 0; i < data.Length; i++)
                data[i].ShiftTime(this.XAxisOffset);
            return true;
        }
        long IDataSourceTable.FindPointByX(double x)
        {
            // Converts x into the source's own time before searching.
            return this.DataSource.FindPointByX(x - this.XAxisOffset);
        }
        long IDataSourceTable.PointsCnt { get { return this.DataSource.PointsCnt; } }
        double IDataSourceTable.GetPointTime(long nIndex, bool assumeOptimizedLockCall)
        { return this.DataSource.GetPointTime(nIndex, assumeOptimizedLockCall) + this.XAxisOffset; }
        string IDataSourceTable.GetPointAdditionalInfo(long nIndex)
        { return this.DataSource.GetPointAdditionalInfo(nIndex); }
    }
}
