using Libraries;
using Libraries.Signals;
using Libraries.Themes;

namespace GraphComponent
{
	public interface IXLabelSource
	{
		XLabelPixelated[] GetXAxisLabels(Axis axis, Theme theme, AbortFlag asyncAbort);

		/// <summary>
		/// Returns the range covered by the labels, null when there are none.
		/// </summary>
		RangeD GetXAxisLabelsRange();

		/// <summary>
		/// Number of label rows the source draws
		/// </summary>
		int RowCount { get; }
	}

	/// <summary>
	/// Label source with several rows, each of which can be scrolled on its own
	/// </summary>
	public interface IXLabelSourceMulti : IXLabelSource
	{
		/// <summary>
		/// Scrolls the labels of the row by valsDiff; returns whether the row used the drag.
		/// </summary>
		bool ScrollByX(int row, double valsDiff);
	}
}
