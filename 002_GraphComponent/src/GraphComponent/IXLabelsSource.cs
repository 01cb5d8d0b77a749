using GraphComponent.Helpers;

namespace GraphComponent
{
	public interface IXLabelsSource
	{
		XAxisLabelPixelated[] GetXAxisLabels(Axis axis, Theme theme, AbortFlag asyncAbort);

		/// <summary>
		/// Returns the time span covered by the labels through the two out values.
		/// </summary>
		void GetLabelsRange(out double left, out double right);
	}
}
