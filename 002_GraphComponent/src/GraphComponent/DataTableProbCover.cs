/*
 * Adapts a probability table source to the plain table interface by forwarding every member to the
 * wrapped source. The only state it adds is the request goal, which each table request passes to
 * the wrapped source so that it fills a plain DataSample buffer. Range, point lookup, point time,
 * extra info and change subscriptions go straight through, so the cover holds no data of its own.
 */
using GraphComponent.Signal;

namespace GraphComponent
{
    public class DataTableProbCover : IDataSourceTable, IDataSourceSimple
    {
        public RequestGoal DataType;
        /// <summary>
        /// Public and unchecked, so every member throws a NullReferenceException while this is
        /// null.
        /// </summary>
        public IDataSourceTableProb DataSource;

        public DataTableProbCover(IDataSourceTableProb dataSource, RequestGoal dataType)
        {
            DataSource = dataSource;
            DataType = dataType;
        }

        #region IDataSourceTable Members

        public bool GetTableData(long index, int count, ref DataSample[] data)
        {
            // The goal is read on each call, so assigning DataType changes what the next request
            // asks for.
            return DataSource.GetTableData(index, count, DataType, ref data);
        }

        public long FindPointByX(double x)
        {
            return DataSource.FindPointByX(x);
        }

        public long PointsCnt
        {
            get { return DataSource.PointsCnt; }
        }

        public double GetPointTime(long nIndex)
        {
            return DataSource.GetPointTime(nIndex);
        }

        public string GetPointAdditionalInfo(long nIndex, bool pointExistInSubSignal)
        {
            return DataSource.GetPointAdditionalInfo(nIndex, pointExistInSubSignal);
        }

        #region IDataSource Members

        public void GetDataRange(out RectD dataRange, out RectD sensorRange)
        {
            DataSource.GetDataRange(out dataRange, out sensorRange);
        }

        #endregion
        #region IDataSourceEventNotify Members

        public event SignalAbstractEventDelegate OnDataChanged
        {
            add
            {
                // Handlers are attached to the wrapped source itself, so the cover never raises
                // the event; removal goes to whatever DataSource is at that moment.
                this.DataSource.OnDataChanged += value;
            }
            remove
            {
                this.DataSource.OnDataChanged -= value;
            }
        }
        #endregion

        #endregion
    }
}
