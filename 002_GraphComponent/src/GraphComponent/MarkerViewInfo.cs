/*
 * Screen layout of one marker as filled by Marker.GetMarkerViewInfo: cross pixel, caption text
 * origin and caption box.
 */
using System.Drawing;
using GraphComponent;

namespace GraphComponent
{
	public struct MarkerViewInfo
	{
		public GraphWrapper GraphWrapper;
		public Point MarkerPos;
		public Point TextPos;
		public Rectangle TextRect;

		public MarkerViewInfo(GraphWrapper graph, Point markerPos, Point textPos, Rectangle textRect)
		{
			this.GraphWrapper = graph;
			this.MarkerPos = markerPos;
			this.TextPos = textPos;
			this.TextRect = textRect;
		}
	}
}
