/*
 * Table access to a data source: read blocks of samples by start index and count, find a point
 * index from an x value, and get the point count and each point's time and extra text. The Prob
 * variant also reads probability samples and samples chosen by a RequestGoal.
 */
using GraphComponent.Signal;

namespace GraphComponent
{
	public interface IDataSourceTable : IDataSourceSimple
	{
		bool GetTableData(long index, int count, ref DataSample[] data);
		long FindPointByX(double x);
		long PointsCnt { get; }
		double GetPointTime(long nIndex);
		string GetPointAdditionalInfo(long nIndex, bool pointExistInSubSignal);
	}

	public interface IDataSourceTableProb : IDataSourceTable, IDataSourceSimple
	{
		bool GetTableData(long index, int count, ref DataSampleProb[] data);
		bool GetTableData(long index, int count, RequestGoal dataType, ref DataSample[] data);
	}
}
