/*
 * Base data source contract: reports its data and sensor ranges through out parameters and raises
 * a parameterless event when its data changes.
 */
using GraphComponent.Helpers;

namespace GraphComponent
{
	public delegate void SignalAbstractEventDelegate();

	public interface IDataSourceSimple
	{
		void GetDataRange(out RectD dataRange,
			out RectD sensorRange);

		event SignalAbstractEventDelegate OnDataChanged;
	}
}
