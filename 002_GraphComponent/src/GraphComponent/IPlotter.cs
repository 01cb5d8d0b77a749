/*
 * Contract for a graph's plotter, which is disposable and can be cloned. Its members cover style,
 * data access and drawing. Style means pen, brush, line style, color and sub-plotter. Data access
 * means the point count, the data and sensor ranges, cache clearing and updates against an X axis
 * with an abort flag. Drawing paints into a DrawBuffer within a window rectangle, and hit-testing
 * finds the point nearest the cursor for markers.
 */
using System;
using System.Drawing;
using Libraries.Drawing;
using Libraries.Signals;
using Libraries.Themes;
using GraphComponent.Helpers;

namespace GraphComponent
{
	/// <summary>
	/// Plotter of a graph: draws its data and finds the points under the cursor (see <see cref="Plotter"/>).
	/// </summary>
	public interface IPlotter : IDisposable
	{
		IPlotter Clone();
		ThemePen ThemePen { get; set; }
		BrushDescr ThemePenToBrush { get; }
		SubPlotterIntf SubPlotterAdaptor { get; set; }
		LineStyle LineStyle { get; set; }
		Color Color { get; set; }
		long PointsCnt { get; }
		void FillMarkerText(MarkerPosInfo pos, Axis xAxis, string yAxisNameOverride, string comment);
		void GetDataRange(out RectD full_data_range, out RectD full_sensor_range);
		void ClearCachePoints();
		void UpdateData(Axis xAxis, bool bForceUpdate, DelayedFinalizer fin, AbortFlag asyncAbort);
		bool DrawGraph(DrawBuffer gg, Axis xAxis, Axis yAxis, Rectangle rtWindow);
		bool FindNearestPoint(Point ptCur, Axis xAxis, GraphWrapper connectedGraph, int spyX, int spyY, string yAxisNameOverride, out MarkerPosInfo pos, out int dist2);
	}
}
