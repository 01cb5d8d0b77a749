using System;
using GraphComponent.Signal;

namespace GraphComponent
{
    /// <summary>
    /// Source with no data. Every interface it implements reports zero points, empty buffers and
    /// null ranges, so a chart can be bound to it and will show nothing.
    /// </summary>
    public class DataSourceEmpty : GraphComponent.IDataSource, IDataSourceGraph, IDataSourceSimple, IDataSourceTable, IDataSourceWithProbPoint, IDataSourceWithProb, IDataSourceGraphWithProb, IDataSourceTableProb
    {
        #region IDataSource Members

        /// <summary>
        /// Get overall data and sensor range
        /// </summary>
        /// <param name="dataRange"></param>
        /// <param name="sensorRange"></param>
        public void GetDataRange(out RectD dataRange, out RectD sensorRange)
        {
            // Both ranges come back null rather than as empty rectangles, so callers must treat
            // null as "no range".
            dataRange = null;
            sensorRange = null;
        }
        #region IDataSourceEventNotify Members

        /// <summary>
        /// The accessors are empty, so handlers are dropped. The data never changes, so no event is
        /// ever raised, and no subscriber is kept alive by this source.
        /// </summary>
        event SignalAbstractEventDelegate IDataSourceSimple.OnDataChanged
        {
            add
            {
                
            }
            remove
            {
                
            }
        }
        #endregion
        #region IDataSourceGraph Members
        /// <summary>
        /// Get data as is (raw values). Graph can either copy data to own array or reference data\
        /// 
        /// On entrance 'data' contains reference to buffer. This methon can or can't fill 'data' parameters. 
        /// If 'data' is null buffer creatin on your side is mandatory. If not - filling is nessessary.
        /// New data creation isnt allowed. If you can't store your data in buffer - thow an exception
        /// </summary>
        /// <param name="xAxis">Axis type</param>
        /// <param name="data">Buffer. Data source can fill this buffer (but not bound to do so)</param>
        public bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            // Always leaves data as a zero-length array. A null buffer gets a new empty array, a
            // non-empty buffer is replaced by a resized empty copy, and an already empty buffer is
            // kept. True means success with zero samples.
            if (data == null)
                data = new GraphSample[0];
            else
                if (data.Length != 0)
                    Array.Resize(ref data, 0); 
            return true;
        }
        #endregion
        #region IDataSourceGraphWithProb Members
        /// <summary>
        /// Get data as is (raw values). Graph can either copy data to own array or reference data\
        /// 
        /// On entrance 'data' contains reference to buffer. This methon can or can't fill 'data' parameters. 
        /// If 'data' is null buffer creatin on your side is mandatory. If not - filling is nessessary.
        /// New data creation isnt allowed. If you can't store your data in buffer - thow an exception
        /// </summary>
        /// <param name="xAxis">Axis type</param>
        /// <param name="data">Buffer. Data source can fill this buffer (but not bound to do so)</param>
        public bool GetGraphData(Axis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
        {
            // Same rule as the GraphSample overload: the buffer always ends as a zero-length
            // array.
            if (data == null)
                data = new GraphSampleProb[0];
            else
                if (data.Length != 0)
                    Array.Resize(ref data, 0);
            return true;
        }
        #endregion
        #region IDataSourceTable Members
        /// <summary>
        /// <para>Get table portion. This function can be called with arbitrary parameter inside [0, maxCnt)</para>
        /// <para>This method can or can't fill 'data' parameters. If 'data' is null buffer creation on your side is mandatory. If not - filling is nessessary.</para>
        /// <para>New data creation isnt allowed. If you can't store your data in buffer - thow an exception</para>
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="data"></param>
        /// <returns>If data supplied - true. On error - false</returns>
        public bool GetTableData(long index, int count, ref DataSample[] data)
        {
            // Array.Resize on a null reference allocates a new empty array, so a null buffer and a
            // filled buffer both end with length zero. The index and count arguments are ignored.
            Array.Resize<DataSample>(ref data, 0);
            return true;
        }
        /// <summary>
        /// <para>Get table portion. This function can be called with arbitrary parameter inside [0, maxCnt)</para>
        /// <para>This method can or can't fill 'data' parameters. If 'data' is null buffer creation on your side is mandatory. If not - filling is nessessary.</para>
        /// <para>New data creation isnt allowed. If you can't store your data in buffer - thow an exception</para>
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="data"></param>
        /// <returns>If data supplied - true. On error - false</returns>
        public bool GetTableData(long index, int count, ref DataSampleProb[] data)
        {
            // Same as the DataSample overload, applied to probability samples.
            Array.Resize<DataSampleProb>(ref data, 0);
            return true;
        }

        /// <summary>
        /// <para>Get table portion. This function can be called with arbitrary parameter inside [0, maxCnt)</para>
        /// <para>This method can or can't fill 'data' parameters. If 'data' is null buffer creation on your side is mandatory. If not - filling is nessessary.</para>
        /// <para>New data creation isnt allowed. If you can't store your data in buffer - thow an exception</para>
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="data"></param>
        /// <returns>If data supplied - true. On error - false</returns>
        public bool GetTableData(long index, int count, RequestGoal dataType, ref DataSample[] data)
        {
            // dataType is ignored; the result is empty for every goal.
            Array.Resize<DataSample>(ref data, 0);
            return true;
        }

        /// <summary>
        /// Force string data source to calculate connection between x value and point index
        /// </summary>
        /// <param name="x">Value on x-asix</param>
        /// <returns>Index of point obtained x</returns>
        /// <returns></returns>
        public long FindPointByX(double x)
        {
            // Returns 0 even though PointsCnt is 0, so the result is not a valid point index.
            // Callers must check PointsCnt before using it.
            return 0;
        }
        /// <summary>
        /// Get addition string info for point with specified index. DataGrid call this function 
        /// every time when point is chosed by mouse.
        /// 
        /// This function used also by Results Module to generate report
        /// </summary>
        /// <param name="pointIndex">Index of data point. It is garanteed, that this is a valid index sample</param>
        /// <returns>Addition string info</returns>
        public virtual string GetPointAdditionalInfo(long nIndex, bool pointExistInSubSignal)
        {
            // Virtual, so a derived source can supply point text while keeping all the other empty
            // members.
            return string.Empty;
        }

        public long PointsCnt
        {
            get 
            {
                // Zero points, so table and graph views built on this source have nothing to
                // request or draw.
                return 0;
            }
        }

        /// <summary>
        /// Get point time in relative coords [0 .. 1]
        /// </summary>
        /// <param name="nPoint"></param>
        /// <returns></returns>
        public double GetPointTime(long index)
        { 
            // Returns the start of the relative [0 .. 1] range, since there is no point to place.
            return 0;
        }
        #endregion
        #endregion
    }
}
