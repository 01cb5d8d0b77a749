/*
 * Describes a candidate marker location: its world position, graph and point index, plus caption
 * text and anchor. The anchor defaults to CenterTop, or the anchor and caption are copied from an
 * existing Marker.
 */
using Libraries;
using Libraries.Signals;
using Libraries.Themes;

namespace GraphComponent
{
	public class MarkerPosInfo
	{
		public GraphWrapper			ConnectedGraph;
		public BrushDescr			MarkerBrushOverride;
		public PointD				Position;
		public long					PointIndex;
		public bool						ForbidStaticMarkerCreation;

		public string	Text;
		public AnchorXY Anchor;

		public MarkerPosInfo(PointD position, GraphWrapper graph, long pointIndex)
		{
			Position = position;
			ConnectedGraph = graph;
			PointIndex = pointIndex;
			Anchor = AnchorXY.CenterTop;
		}

		public MarkerPosInfo(Marker marker, GraphWrapper graph, long pointIndex)
			: this(new PointD(marker.X, marker.Y), graph, pointIndex)
		{
			Anchor = marker.Anchor;
			Text = marker.Caption;
		}
	}
}
