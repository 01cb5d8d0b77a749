namespace Libraries.Signals
{    
    public delegate void SignalAbstractEventDelegate();
    public enum RequestGoal { Min, Average, Max }

    // abstract parent of all data sources, defines event mechanism for clients connection
    public interface IDataSourceSimple
    {        
        void GetDataRange(out RectD dataRange, out RectD sensorRange);
        event SignalAbstractEventDelegate OnDataChanged;
    }

    // fixed freq simple signal with continuity
    public interface IDataSourceTable : IDataSourceSimple
    {
        /// <summary>
        /// Fills data starting at index with up to count samples; the array is passed by ref so it
        /// may be replaced with one of a different size.
        /// </summary>
        bool GetTableData(long index, int count, ref DataSample[] data);
        long FindPointByX(double x);
        long PointsCnt { get; }
        /// <summary>
        /// assumeOptimizedLockCall lets the caller state it already holds the needed lock.
        /// </summary>
        double GetPointTime(long nIndex, bool assumeOptimizedLockCall);
        string GetPointAdditionalInfo(long nIndex);        
    }    

    // fixed freq signal with continuity and probability
    public interface IDataSourceTableProb : IDataSourceTable
    {
        bool GetTableData(long index, int count, ref DataSampleProb[] data);        
        bool GetTableData(long index, int count, RequestGoal dataType, ref DataSample[] data);
    }

    // graph class- user asks for graph, it can return data not only by given dataX but transposed min, max, average and so on
    public interface IDataSourceGraph : IDataSourceSimple
    {
        /// <summary>
        /// Produces samples per screen position of xAxis; asyncAbort lets another thread cancel a
        /// long read.
        /// </summary>
        bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort);
    }

    // graph class with probability, the same process, only with a little different output
    public interface IDataSourceGraphWithProb : IDataSourceSimple
    {
        bool GetGraphData(IAxis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort);
    }

    // data source for both table and graph views
    public interface IDataSource : IDataSourceTable, IDataSourceGraph
    {
    }

    // data source whose graph data also carries probability
    public interface IDataSourceWithProb : IDataSource, IDataSourceGraphWithProb
    {
    }

    // data source with probability in every point, in the graph and in the table
    public interface IDataSourceWithProbPoint : IDataSourceWithProb, IDataSourceTableProb
    {
    }
}
