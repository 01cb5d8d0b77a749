/*
 * Supplies two table and graph data sources and a result record. The first source answers every
 * query as a signal with no points, and the second presents an IDataSourceTableProb through the
 * plain table interface by passing one fixed RequestGoal on each table read. The result record
 * counts how added samples were handled and can be summed across batches.
 */
using System;

namespace Libraries.Signals
{
    /// <summary>
    /// Each query answers as an empty signal: zero points, zero-length arrays, null ranges and a
    /// true result.
    /// </summary>
    public class DataSourceEmpty : IDataSource, IDataSourceGraph, IDataSourceSimple, IDataSourceTable,
                                   IDataSourceWithProbPoint, IDataSourceWithProb, IDataSourceGraphWithProb, IDataSourceTableProb
    {
        #region IDataSource Members

        public void GetDataRange(out RectD dataRange, out RectD sensorRange)
        {
            // Both ranges come back null, not empty rectangles, so callers must handle null before
            // reading them.
            dataRange = null;
            sensorRange = null;
        }

        event SignalAbstractEventDelegate IDataSourceSimple.OnDataChanged
        {
            // Handlers are dropped on both subscribe and unsubscribe, so no change notification is
            // ever raised; the event is implemented explicitly and so is reachable only through an
            // IDataSourceSimple reference.
            add { }
            remove { }
        }
        #endregion

        #region IDataSourceGraph Members

        public bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            // A null array is replaced and a non-empty one is shrunk, so the caller's reference
            // always ends as a zero-length array; an array that is already empty is left as it is.
            if (data == null) { data = new GraphSample[0]; }
            else if (data.Length != 0) Array.Resize(ref data, 0);
            return true;
        }

        // IDataSourceGraphWithProb
        public bool GetGraphData(IAxis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
        {
            if (data == null) { data = new GraphSampleProb[0]; }
            else if (data.Length != 0) Array.Resize(ref data, 0);
            return true;
        }

        #endregion

        #region IDataSourceTable Members

        public bool GetTableData(long index, int count, ref DataSample[] data)
        {
            // Array.Resize also creates a zero-length array when data is null, so no null check is
            // needed here.
            Array.Resize(ref data, 0);
            return true;
        }

        // IDataSourceTableProb
        public bool GetTableData(long index, int count, ref DataSampleProb[] data)
        {
            Array.Resize(ref data, 0);
            return true;
        }

        // IDataSourceTableProb
        public bool GetTableData(long index, int count, RequestGoal dataType, ref DataSample[] data)
        {
            Array.Resize(ref data, 0);
            return true;
        }
        #endregion

        public long FindPointByX(double x)
        {
            // With no points, every lookup maps to index 0.
            return 0;
        }

        public virtual string GetPointAdditionalInfo(long nIndex)
        {
            return String.Empty;
        }

        //IDataSourceSimple Members
        public long PointsCnt
        {
            get { return 0; }
        }

        public double GetPointTime(long index, bool assumeOptimizedLockCall)
        {
            return 0.0;
        }
    }

    /// <summary>
    /// Adapter over an IDataSourceTableProb: table reads pass the stored DataType to the
    /// probability source, and every other member forwards unchanged.
    /// </summary>
    public class DataTableProbCover : IDataSourceTable, IDataSourceSimple
    {
        /// <summary>
        /// Public and writable; a new value takes effect on the next GetTableData call.
        /// </summary>
        public RequestGoal DataType;
        public IDataSourceTableProb DataSource;
        public DataTableProbCover(IDataSourceTableProb dataSource, RequestGoal dataType)
        {
            DataSource = dataSource;
            DataType = dataType;
        }

        //IDataSourceTable Members
        public bool GetTableData(long index, int count, ref DataSample[] data)
        {
            return DataSource.GetTableData(index, count, DataType, ref data);
        }

        public long FindPointByX(double x)
        {
            return DataSource.FindPointByX(x);
        }

        //IDataSourceSimple Members
        public long PointsCnt
        {
            get { return DataSource.PointsCnt; }
        }

        public double GetPointTime(long nIndex, bool assumeOptimizedLockCall)
        {
            return DataSource.GetPointTime(nIndex, assumeOptimizedLockCall);
        }

        public String GetPointAdditionalInfo(long nIndex)
        {
            return DataSource.GetPointAdditionalInfo(nIndex);
        }
        public void GetDataRange(out RectD dataRange, out RectD sensorRange)
        {
            DataSource.GetDataRange(out dataRange, out sensorRange);
        }
        // event info
        public event SignalAbstractEventDelegate OnDataChanged
        {
            // Subscribers are attached directly to the wrapped source, which raises the event;
            // both accessors use the current DataSource, so replacing that field after subscribing
            // leaves handlers attached to the old source.
            add { DataSource.OnDataChanged += value; }
            remove { DataSource.OnDataChanged -= value; }
        }
    }

    /// <summary>
    /// Tally of how a batch of samples was handled; results of several batches are combined with
    /// Append or the + operator.
    /// </summary>
    public class AddSamplesResult
    {
        public long SamplesAdded;
        public long SamplesInserted;
        public long SkippedDiscontinuity;
        public long SkippedNonChronological;
        public long SkippedDuplicates;
        public long SkippedInvalid;
        public long SkippedOthers;

        /// <summary>
        /// Sums only the five Skipped counters and leaves out SamplesAdded and SamplesInserted; for
        /// example, 2 duplicates and 3 invalid samples give 5.
        /// </summary>
        public long SamplesSkipped { get { return SkippedNonChronological + SkippedDiscontinuity + SkippedDuplicates + SkippedInvalid + SkippedOthers; } }

        /// <summary>
        /// Adds each counter of other into this instance and leaves other unchanged; a null other
        /// throws NullReferenceException.
        /// </summary>
        public void Append(AddSamplesResult other)
        {
            SamplesAdded += other.SamplesAdded;
            SamplesInserted += other.SamplesInserted;
            SkippedDiscontinuity += other.SkippedDiscontinuity;
            SkippedNonChronological += other.SkippedNonChronological;
            SkippedDuplicates += other.SkippedDuplicates;
            SkippedInvalid += other.SkippedInvalid;
            SkippedOthers += other.SkippedOthers;
        }

        /// <summary>
        /// Builds a fresh result, so unlike Append neither operand is modified.
        /// </summary>
        public static AddSamplesResult operator +(AddSamplesResult left, AddSamplesResult right)
        {
            AddSamplesResult result = new AddSamplesResult();
            result.Append(left);
            result.Append(right);
            return result;
        }
    }
}
