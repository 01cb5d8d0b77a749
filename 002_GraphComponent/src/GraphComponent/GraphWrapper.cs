/*
 * Wraps a SimpleGraph with state used when showing it: the vertical Axis it belongs to, a world
 * rectangle, a value range, its index among the owner's graphs, a filtered-marks count and an
 * optional legend image. Effective visibility combines the graph's own Visible flag with a zero
 * filtered-marks count, and each change of that combined state is mirrored into
 * Axis.VisibleGraphsCount. Setting Axis moves the wrapper from the old axis's graph list to the
 * new one. Dispose detaches from the axis and disposes the graph and image. The Image setter
 * size-checks and clones the image, then raises ImageModified with the old and new sizes.
 */
using System;
using System.Drawing;
using System.Threading;
using Libraries.Signals;
using Libraries.Themes;
using Libraries.Drawing;
using Libraries.MenuBuilderLib;

namespace GraphComponent
{
	public class GraphWrapper : IDisposable, IComparable<GraphWrapper>
	{
		private const int fMaxImageSz = 64;

		/// <summary>
		/// Taken from a static counter with Interlocked, so instances created on different threads
		/// still get distinct ids; the first id is 1.
		/// </summary>
		public readonly int	UniqueID = Interlocked.Increment(ref _nextID);
		private static int	_nextID = 0;

		/// <summary>
		/// NaN on both ends marks the range as not yet set.
		/// </summary>
		public RangeD	Range = new RangeD(double.NaN, double.NaN);

		private GraphCollection	_owner;

		private SimpleGraph _graph;
		private int		_filteredMarksCnt = 0;

		private int		_index;
		private int		_indexVisible;

		public RectD	WorldRect;
		private Axis	_axis;
		private bool	_disposed = false;

		private Image	_image = null;

		public SimpleGraph	Graph
		{
			get { return _graph; }
			set
			{ 
				// The wrapper owns its graph, so a replaced graph is disposed here.
				if (_graph != null) {
					_graph.Dispose();
				}
				_graph = value;
			}
		}

		public void	ClearMarkers()
		{
			if (_graph != null) _graph.ClearMarkers();
		}

		public string	Group
		{
			get { return Graph.Group; }
			set { Graph.Group = value; }
		}
		public string	Name
		{
			get { return Graph.Name; }
			set { Graph.Name = value; }
		}
		public string	Units
		{
			get { return _graph.Units; }
			set { _graph.Units = value; }
		}

		public bool		Visible
		{
			get
			{
				// _disposed is checked first because Dispose nulls the graph, and Graph.Visible
				// would otherwise be read on null.
				return !_disposed && (Graph.Visible) && (_filteredMarksCnt == 0); 
			}
			set
			{
				// While filtered marks hide the graph, the combined state stays hidden whatever
				// the flag is, so only the flag changes and the axis count is left alone.
				if (_filteredMarksCnt > 0) {
					Graph.Visible = value;
					return;
				}

				// Returning on no change keeps the axis count from being adjusted twice for one
				// state.
				if (Graph.Visible == value) {
					return;
				}

				if (_axis != null) {
					if (value) Axis.VisibleGraphsCount++;
					else Axis.VisibleGraphsCount--;
				}
				Graph.Visible = value;	
			}
		}

		internal int	FilteredMarksCnt
		{
			get { return _filteredMarksCnt; }
			set
			{
				// Negative values clamp to 0, and the axis count changes only when the combined
				// state flips; e.g. going from 0 to 2 on a visible graph gives was=true,
				// now=false, so the count drops by one.
				bool was	= _filteredMarksCnt == 0 && Graph.Visible;
				_filteredMarksCnt = Math.Max(0, value);
				bool now	= _filteredMarksCnt == 0 && Graph.Visible;

				if (was != now && Axis != null) {
					if (now) Axis.VisibleGraphsCount++;
					else Axis.VisibleGraphsCount--;
				}
			}
		}

		public Color	Color
		{
			get { return Graph.Plotter.Color; }
			set { Graph.Plotter.Color = value; }
		}

		internal ThemePen 	ThemePen
		{
			get { return Graph.ThemePen; }
		}

		public void	UpdateStyleFromTheme(Theme theme)
		{
			// Walks the chain of plotters through SubPlotterAdaptor and rebinds each pen that has
			// a theme ID to the new theme's element. Pens without an ID keep their own values. The
			// break stops the walk before the loop step reads Plotter from a null adaptor.
			for (IPlotter p = Graph.Plotter; p != null; p = p.SubPlotterAdaptor.Plotter) {
				if (p.ThemePen != null && p.ThemePen.ID != null) p.ThemePen = theme.FindElementByID<ThemePen>(p.ThemePen.ID);

				if (p.SubPlotterAdaptor == null) break;
			}
			foreach (Marker m in _graph.Markers) {
				m.UpdateStyleFromTheme(theme);
			}
		}

		public IPlotter	Plotter
		{
			get { return _graph.Plotter; }
			set { _graph.Plotter = value; }
		}

		public GraphCollection	Owner
		{
			get { return _owner; }
			internal set { _owner = value; }
		}

		public int	Index
		{
			get { return _index; }
			internal set { _index = value; }
		}
		public int	IndexVisible
		{
			get { return _indexVisible; }
			internal set { _indexVisible = value; }
		}
		public string SortKey
		{
			get { return _graph.SortKey;}
		}

		public int CompareTo(GraphWrapper graph)
		{
			// Ordinal comparison, so ordering depends on character codes and not on culture.
			return System.String.Compare(this.SortKey, graph.SortKey, System.StringComparison.Ordinal);
		}
		
		public override string ToString()
		{
			return SortKey;
		}

		public Axis Axis
		{
			get { return _axis; }
			set
			{
				// A null axis is ignored, so this setter cannot detach a graph from its axis;
				// assigning the current axis does nothing.
				if (value == null || object.ReferenceEquals(value, _axis)) return;

				if (_axis != null) _axis.RemoveGraph(this);
				_axis = value;
				if (_axis != null) _axis.AddGraph(this);
			}
		}

		public GraphWrapper(SimpleGraph graph) : this(graph, null)
		{
		}
		public GraphWrapper(SimpleGraph graph, Axis axis)
		{
			_graph = graph;

			_axis = axis;
			// With no axis given, a new Axis(true) is made for the graph and takes the graph's
			// sort key.
			if (_axis == null && graph != null)	{
				_axis = new Axis(true);
				_axis.SortKey = graph.SortKey;
			}
			if (_axis != null) {
				_axis.AddGraph(this);
			}

			WorldRect = new RectD(Double.NaN, Double.NaN, Double.NaN, Double.NaN);
		}

		/// <summary>
		/// Deep copy: the graph and image are cloned and WorldRect is copied. parentAxis is stored
		/// directly, without the AddGraph call that the Axis setter makes.
		/// </summary>
		internal GraphWrapper(GraphWrapper template, Axis parentAxis)
		{
			_graph = new SimpleGraph(template._graph);

			_axis = parentAxis;

			WorldRect = template.WorldRect != null ? new RectD(template.WorldRect) : null;

			Range	= template.Range;

			_filteredMarksCnt = template._filteredMarksCnt;

			if (template._image != null) {
				_image = (Image) template._image.Clone();
			}
		}

		public void Dispose()
		{
			// A second Dispose call returns at once.
			if (_disposed) return;
			_disposed = true;

			if (_axis != null) _axis.RemoveGraph(this);
			_axis = null;
			if (_graph != null) _graph.Dispose();
			_graph = null;

			if (_image != null) _image.Dispose();
			_image = null;
		}

		public void DrawImage(DrawBuffer g, Rectangle r)
		{
			if (_image != null) {
				// Centers the image in r by shrinking the rectangle. E.g. r 40x20 with a 16x16
				// image gives sx=12 and sy=2, leaving a centered 16x16 area. If the image is
				// larger than r, the margin stays 0 and the image is clipped.
				int sx = Math.Max(0, (r.Width - _image.Width)/2);
				int sy = Math.Max(0, (r.Height - _image.Height)/2);
				r.Inflate(-sx, -sy);
				g.DrawImageUnscaledAndClipped(_image, r);
			}
			else {
				// With no image, the area is filled with a brush derived from the graph's theme
				// pen.
				g.FillRectangle(_graph.ThemePenToBrush, r);
			}
		}

		public Size	ImageSize
		{
			get
			{
				// 16x16 is the size reported when no image is set.
				if (_image != null)
					return _image.Size;
				else
					return new Size(16, 16);
			}
		}

		public Image	Image
		{
			get { return _image; }
			set
			{
				// Assigning the current image again raises no event.
				if (_image == value) return;

				if (value != null) {
					// Images larger than 64 px on either side are rejected before anything
					// changes.
					if (value.Width > fMaxImageSz || value.Height > fMaxImageSz) {
						throw new ArgumentException("Max supported image size is "
							+ fMaxImageSz + "x" + fMaxImageSz + " px.", "value");
					}
				}

				Size oldSz = ImageSize;

				if (_image != null) _image.Dispose();
				// A clone is stored, so the caller keeps ownership of the image it passed in; the
				// previously held clone was disposed just before.
				_image = (Image) (value != null ? value.Clone() : null);

				Size newSz = ImageSize;

				if (ImageModified != null)
					ImageModified(this, oldSz, newSz);
			}
		}
		public delegate void	ImageModifiedDelegate(GraphWrapper gw, Size oldSize, Size newSize);
		public event ImageModifiedDelegate	ImageModified;
	}
}
