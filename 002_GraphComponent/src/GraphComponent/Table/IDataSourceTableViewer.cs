/*
 * Table viewer contract: maps a row index to a time across columns, and fetches a window of rows
 * before and after a start time; both calls take an abort flag.
 */
using System.Collections.Generic;

using Libraries.Signals;

namespace GraphComponent.Table
{
	public interface IDataSourceTableViewer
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
