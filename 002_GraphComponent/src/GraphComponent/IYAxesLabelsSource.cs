using System.Collections.Generic;

namespace GraphComponent
{
	/// <summary>
	/// Labels drawn under the Y axes panel, in pixels of that panel
	/// </summary>
	public interface IYAxesLabelsSource
	{
		IList<XLabelPixelated> GetYAxesLabels(List<Axis> yAxes, int axisWidth);

		int RowCount { get; }
	}
}
