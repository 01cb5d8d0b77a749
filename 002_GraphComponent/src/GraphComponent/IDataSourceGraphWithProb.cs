/*
 * Simple data source that also fills probability graph samples for an axis, abortably.
 */
using GraphComponent.Helpers;

namespace GraphComponent
{
	public interface IDataSourceGraphWithProb : IDataSourceSimple
	{
		bool GetGraphData(Axis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort);
	}
}
