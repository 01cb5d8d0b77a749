/*
 * Simple data source that can also fill graph samples for an axis, abortably.
 */
using GraphComponent.Helpers;

namespace GraphComponent
{
	public interface IDataSourceGraph : IDataSourceSimple
	{
		bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort);
	}
}
