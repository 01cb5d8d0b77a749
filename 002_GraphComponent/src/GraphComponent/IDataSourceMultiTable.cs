using System.Collections.Generic;

using GraphComponent.Helpers;

namespace GraphComponent
{
	public interface IDataSourceMultiTable
	{
		double GetTimeByRow(long rowIndex,
			List<ColumnConfig> columns,
			AbortFlag asyncAbort);
		bool GetTableData(double startTime,
			int itemsBefore,
			int itemsAfter,
			List<ColumnConfig> columns,
			AbortFlag AsyncAbort,
			out int startTimeItemIndex,
			out TableScreenData data);
	}
}
