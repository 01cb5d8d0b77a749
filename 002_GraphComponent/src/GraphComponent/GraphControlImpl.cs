/*
 * Holds the view state behind a graph control and draws its parts: the plot area, the Y axes
 * panel, the strip above the Y axes and the X axis. DataUpdated pulls each graph's extent from its
 * plotter, lets the X and Y trackers follow it and moves the sight point. The sight point is a
 * vertical probe that reports one value per visible graph. ViewAreaResize must run first, because
 * it sets the pixel size and margins that the trackers, scrolling, zooming and drawing all use.
 * Theme elements are looked up whenever Theme is set, and the drawing methods then read them. The
 * X label cache is guarded by lock(this) and is filled through a delayed finalizer callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries;
using Libraries.Drawing;
using Libraries.Globalization;
using Libraries.Signals;
using Libraries.Themes;
using GraphComponent.Graph;
using GraphComponent.Graph.Headers;
using GraphComponent.Graph.SightPoint;
using GraphComponent.Helpers;

namespace GraphComponent
{
	/// <summary>
	/// Owns the X axis, Y axes, graphs, header and string format, and disposes them in Dispose.
	/// Both constructors subscribe to LocalizationMan.OnCultureChanged, and only Dispose
	/// unsubscribes.
	/// </summary>
	internal class GraphControlImpl : IDisposable
	{
		/// <summary>
		/// In the copy constructor this list is filled from the graphs of the cloned axes, not from
		/// the template's list.
		/// </summary>
		private readonly GraphCollection _graphs = new GraphCollection();
		public Marker.GroupingType MarkerGroupingType;
		private bool _disposed;
		/// <summary>
		/// When set, DataUpdated lets the X tracker and the visible Y axes' trackers follow new
		/// data.
		/// </summary>
		private bool _trackX = true, _trackY = true;
		/// <summary>
		/// The XRangeToTrack setter keeps this at 10 or more.
		/// </summary>
		private double _xRangeToTrack = 60;
		/// <summary>
		/// Pixel size of the plot area, set by ViewAreaResize or by the GraphSize setter.
		/// </summary>
		private Size _graphSize = Size.Empty;
		/// <summary>
		/// Per-side margin in pixels, derived from _graphSize in _ViewAreaResizeX/_ViewAreaResizeY
		/// as clamp(round(ratio*size), _boundMin, _boundMax).
		/// </summary>
		private Size _graphBound = Size.Empty;
		private int _boundMin;
		private int _boundMax = 20;
		/// <summary>
		/// With ratio 0.025, a width of 600 gives a bound of 15, a width of 1000 gives 25 which is
		/// capped to 20, and a width of 100 gives Math.Round(2.5), which is 2 (round to even).
		/// </summary>
		private double _boundRatio = 0.025;
		private GraphGrid _grid = new GraphGrid();
		private readonly HeaderTool _header;
		/// <summary>
		/// Four layers drawn by DrawGraph. Layer 0 is drawn over the background before the grid,
		/// layer 1 before the graphs, layer 2 after the graphs and before the cursors, and layer 3
		/// after the sight point. Within a layer the int keys set the order.
		/// </summary>
		public SortedList<int, IDrawingObject>[] AdditionalDrawingObjects = new SortedList<int, IDrawingObject>[4];
		internal int AdditionalDrawingObjectsCnt = 1;
		/// <summary>
		/// Fallback Y axis whose scale feeds the grid when there is no active graph. It is resized
		/// with the plot height like the graph axes.
		/// </summary>
		private readonly Axis _baseAxis = new Axis(true);
		private readonly AxisCollection _axes = new AxisCollection();
		private const int AxisLineWidth = 1;
		/// <summary>
		/// Horizontal scroll of the Y axes panel in pixels. DrawYHead and DrawYAxes shift the
		/// drawing left by this amount and clip a window that starts at it.
		/// </summary>
		public int YAxesScrollOffset;
		/// <summary>
		/// Axis under the mouse. DrawYAxes hides the names of this axis and its direct neighbours.
		/// </summary>
		private Axis _mouseHoverYAxis;

		private Axis _xAxis;
		/// <summary>
		/// Set once a caller assigns XAxis. From then on _ApplyResources no longer overwrites the
		/// axis name and units on culture changes.
		/// </summary>
		private bool _xAxisChanged;

		private bool _showXLabels = true;
		/// <summary>
		/// The XLabelSource setter replaces null with an empty collection.
		/// </summary>
		private IXLabelSource _xLabelSource = new XLabelCollection(null);
		/// <summary>
		/// Labels with pixel positions, kept sorted for binary search. All access goes through
		/// lock(this).
		/// </summary>
		private readonly List<XLabelPixelated> _xLabelCache = new List<XLabelPixelated>();
		/// <summary>
		/// Forces the next UpdateXLabelCache call to rebuild the cache even if the caller does not
		/// ask for it.
		/// </summary>
		private bool _xLabelCacheUpdateNeeded = true;
		/// <summary>
		/// Data range covered by the X labels, refreshed in DataUpdated. It widens the world range
		/// only while labels are shown.
		/// </summary>
		private RangeD _xLabelsRange;

		private IYAxesLabelsSource _yAxesLabelSource;

		#region SightPoint
		private bool _sightPointAvailable;
		private bool _showSightPoint;
		private bool _showSightPanel;
		private int _sightPointSize = 7;
		/// <summary>
		/// NaN means no sight point is set. Check.Valid is used throughout to test this.
		/// </summary>
		private double _sightPoint = Double.NaN;
		/// <summary>
		/// When true, the X axis scale offset follows the sight point, so the scale reads relative
		/// to it.
		/// </summary>
		private bool _sightPointIsOrigin;
		/// <summary>
		/// One entry per visible graph, in the order of _graphs.VisibleItems. DrawGraph indexes
		/// both lists together.
		/// </summary>
		private readonly List<SightPointInfo> _sightPointData = new List<SightPointInfo>();
		#endregion

		#region Markers
		private bool _showMarkers = true;
		#endregion

		#region Theme elements
		private Theme _theme;
		private ThemeBrush _graphBackBrush;
		private ThemeBrush _graphGridBrush;
		/// <summary>
		/// Derives a pen from the background brush, for lines drawn in the background colour.
		/// </summary>
		private readonly PenDescrModif _graphBackBrushToPen = PenDescrModif.CreatePenFromBrushModif();
		private ThemePen _selectionForePen;
		private ThemeBrush _selectionBackBrush;
		/// <summary>
		/// Clones the selection brush with a quarter of its alpha. For example, alpha 200 becomes
		/// 50, so the fill over a selection stays translucent.
		/// </summary>
		private readonly BrushDescrModif _selectionBackBrushHallow = new BrushDescrModif(br => { var hallow_br = br.Clone(); hallow_br.Color = Color.FromArgb(br.Color.A/4, br.Color); return hallow_br; });

		private ThemeBrush _xAxisBackBrush;
		private ThemeBrush _xAxisNameBrush;
		private ThemeFont _xAxisNameFont;
		internal ThemeFont _xAxisScaleMajorFont;
		private ThemeFont _xAxisScaleMinorFont;

		private ThemeBrush _yAxisBackBrushActive;
		internal ThemeBrush _yAxisBackBrushInactive;
		private readonly PenDescrModif _yAxisBackBrushActiveToPen = PenDescrModif.CreatePenFromBrushModif(), _yAxisBackBrushInactiveToPen = PenDescrModif.CreatePenFromBrushModif();

		private ThemeFont _yAxisNameFont;
		private ThemeFont _yAxisScaleFont;
		private ThemePen _yAxisScalePen;
		/// <summary>
		/// Dotted form of the Y scale pen, used for axes other than the active graph's axis.
		/// </summary>
		private readonly PenDescrModif _yAxisScalePenDotted = PenDescrModif.CreateDotterModif();
		/// <summary>
		/// Brush made from the Y scale pen, used for tick text and the world range spot.
		/// </summary>
		private readonly BrushDescrModif _yAxisScalePenToBrush = BrushDescrModif.CreateBrushFromPenModif();
		private ThemeBrush _yAxisGroupBrush;
		private readonly PenDescrModif _yAxisGroupBrushToPen = PenDescrModif.CreatePenFromBrushModif();
		/// <summary>
		/// Resolved from the X axis labels pen ID with "1" appended.
		/// </summary>
		internal ThemePen _debugParamsPen;

		#region Additional form-level style elements
		private ThemeBrush _xAxisScaleMajorBrush;
		private ThemeBrush _xAxisScaleMinorBrush;
		private ThemePen _xAxisScalePen;
		private readonly PenDescrModif _xAxisScalePenDotted = PenDescrModif.CreateDotterModif();
		private ThemeFont _xAxisLabelsFont;
		private ThemePen _sightPointPen;
		#endregion

		#endregion

		/// <summary>
		/// The order matters. The static localizations must exist before _ApplyResources reads
		/// them, and the drawing object lists must exist before the Theme setter walks them.
		/// _header is still null while the theme is applied, which is why
		/// _InitThemeElementsReferences checks it.
		/// </summary>
		public GraphControlImpl(Theme theme)
		{
			_InitializeLocalizations();

			// Lists must exist before the Theme setter, because _InitThemeElementsReferences
			// iterates them.
			for (int i = 0; i < AdditionalDrawingObjects.Length; i++)
				AdditionalDrawingObjects[i] = new SortedList<int, IDrawingObject>();

			// The Theme setter throws on null and resolves every theme element this class draws
			// with.
			Theme = theme;
			// Creates the default time X axis, since _xAxisChanged is false and _xAxis is still
			// null.
			_ApplyResources();
			LocalizationMan.OnCultureChanged += LocalizableResources_OnCultureChanged;

			// Created last and given this instance, so it can reach the fully built control.
			_header = new HeaderTool(this);
		}
		/// <summary>
		/// Builds a copy of a template control, with its own axes, graphs, header and drawing
		/// object lists.
		/// </summary>
		public GraphControlImpl(GraphControlImpl template, Theme theme)
		{
			// A null theme falls back to the template's theme.
			_theme = theme == null ? template._theme : theme;

			_trackX = template._trackX;
			_trackY = template._trackY;
			_xRangeToTrack = template._xRangeToTrack;
			_graphBound = template._graphBound;
			_graphSize = template._graphSize;

			// X axes are cloned with false and Y axes with true, as the Clone calls below show.
			_xAxis = (Axis)template._xAxis.Clone(false);
			_xAxisChanged = template._xAxisChanged;
			_showXLabels = template._showXLabels;
			// Locks the same monitor the template uses for its label sources and cache, so the
			// three are read together while another thread may change them.
			lock (template)
			{
				// An XLabelCollection source is cloned. Any other source is shared by reference
				// with the template.
				var old_clone = template._xLabelSource as XLabelCollection;
				if (old_clone != null)
					_xLabelSource = (IXLabelSource)old_clone.Clone();
				else
					_xLabelSource = template._xLabelSource;
				_yAxesLabelSource = template._yAxesLabelSource;
				_xLabelCache.AddRange(template._xLabelCache);
			}
			_grid = new GraphGrid(template._grid);
			// clone axes and graphs
			foreach (var src_axis in template._axes)
			{
				var axis = (Axis)src_axis.Clone(true);
				foreach (var graph in axis.Graphs)
					_graphs.Add(graph);
				_axes.Add(axis);
			}
			YAxesScrollOffset = template.YAxesScrollOffset;

			_header = template._header.Clone(this);

			_showMarkers = template._showMarkers;

			_sightPointAvailable = template._sightPointAvailable;
			_showSightPoint = template._showSightPoint;
			_showSightPanel = template._showSightPanel;
			_sightPoint = template._sightPoint;
			_sightPointIsOrigin = template._sightPointIsOrigin;
			_sightPointSize = template._sightPointSize;
			// Recomputes the sight point values against the copy's own graphs. No one can be
			// subscribed to SightPointDataChanged yet.
			_UpdateSightPointData();

			_axisBound = template._axisBound;

			AdditionalDrawingObjectsCnt = template.AdditionalDrawingObjectsCnt;
			// Each layer gets a new SortedList holding the same key and object pairs. The drawing
			// objects themselves are shared with the template.
			for (int j = 0; j < AdditionalDrawingObjects.Length; j++)
			{
				AdditionalDrawingObjects[j] = new SortedList<int, IDrawingObject>();
				for (int i = 0; i < template.AdditionalDrawingObjects[j].Count; i++)
					AdditionalDrawingObjects[j].Add(template.AdditionalDrawingObjects[j].Keys[i], template.AdditionalDrawingObjects[j].Values[i]);
			}

			// Theme references are resolved only after the axes, graphs and header exist, so each
			// one is restyled. _ApplyResources then renames the X axis only if the template's axis
			// had not been replaced.
			_InitThemeElementsReferences();
			_ApplyResources();
			LocalizationMan.OnCultureChanged += LocalizableResources_OnCultureChanged;
		}

		public bool IsDisposed
		{
			get { return _disposed; }
		}
		/// <summary>
		/// Calling it again does nothing. The drawing methods check _disposed and skip all work
		/// after disposal.
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
				return;

			_disposed = true;
			LocalizationMan.OnCultureChanged -= LocalizableResources_OnCultureChanged;

			_header.Dispose();

			_sightPointData.Clear();

			_xAxis.Dispose();
			_axes.Dispose();
			_graphs.Dispose();

			_format.Dispose();

			_baseAxis.Dispose();
		}

		public int GraphCount
		{
			get { return _graphs.Count; }
		}
		public GraphCollection Graphs
		{
			get { return _graphs; }
		}
		/// <summary>
		/// Linear search by reference. Returns null when no wrapper holds the given graph.
		/// </summary>
		public GraphWrapper GetGraph(SimpleGraph simpleGraph)
		{
			foreach (var graph in _graphs.Items)
				if (graph.Graph == simpleGraph)
					return graph;
			return null;
		}

		/// <summary>
		/// Forwards subscriptions to the graph collection, so the event is raised by the collection
		/// itself.
		/// </summary>
		public event EventHandler<ActiveGraphChangedEventArgs> ActiveGraphChanged
		{
			add { _graphs.ActiveItemChanged += value; }
			remove { _graphs.ActiveItemChanged -= value; }
		}

		/// <summary>
		/// Same rectangle as _GetWorldDataRange, with Left and Right converted from X values to
		/// pixels. Top and Bottom are already pixels. Returns null when there is no data.
		/// </summary>
		public RectD GetWorldViewRect()
		{
			var world_data_rect = _GetWorldDataRange();
			if (world_data_rect == null)
				return null;

			// convert time values to pixels to jut to graph pixels
			world_data_rect.Left = _xAxis.ValueToScreen(world_data_rect.Left);
			world_data_rect.Right = _xAxis.ValueToScreen(world_data_rect.Right);

			return world_data_rect;
		}
		/// <summary>
		/// Returns a rectangle whose Left and Right are X data values and whose Top and Bottom are
		/// Y screen pixels. It is the union of each visible graph's range, widened by its axis
		/// tracker, then the X label range and the uncollapsed cursor spans. Labels and cursors
		/// contribute NaN for Y, so they widen only X. Returns null when nothing contributes.
		/// </summary>
		private RectD _GetWorldDataRange()
		{
			RectD world_data_rect = null;
			foreach (var graph in _graphs.VisibleItems)
			{
				// A graph counts only if DataUpdated gave it a Range with a valid length and a
				// WorldRect.
				var haveRange = graph.Visible && graph.Range != null && graph.WorldRect != null && Check.Valid(graph.Range.Length);

				if (haveRange)
				{
					// Widens the graph's value range by its axis tracker before mapping it to
					// pixels, so the Y extent covers the tracked margin and not just the raw data.
					var track_range = graph.Axis.Tracker.GetTrackRange(graph.Range);
					world_data_rect = (new RectD(
						graph.WorldRect.Left,
						graph.WorldRect.Right,
						graph.Axis.ValueToScreen(track_range.Max),
						graph.Axis.ValueToScreen(track_range.Min)
						)).Union(world_data_rect);
				}
			}

			if (_showXLabels && _xLabelsRange != null)
				world_data_rect = (new RectD(_xLabelsRange.Min, _xLabelsRange.Max, Double.NaN, Double.NaN)).Union(world_data_rect);

			// важно: ассоциированные курсоры влияют на координаты X и не влияют на координаты Y
			foreach (var tool in _xAxis.MeasTools)
			{
				if (tool.Collapsed)
					continue;
				// The first and last cursor positions give the tool's X extent.
				var positions = tool.Cursors;
				if (positions.Count == 0)
					continue;
				world_data_rect = new RectD(
					positions[0], positions[positions.Count - 1],
					Double.NaN, Double.NaN
					).Union(world_data_rect);
			}

			// additional frame to avoid cut graphs by screen edge
			if (world_data_rect != null && Check.Valid(world_data_rect.Width))
			{
				var track_left_right = new RangeD(world_data_rect.Left, world_data_rect.Right);
				var track_range = _xAxis.Tracker.GetTrackRange(track_left_right);
				if (world_data_rect.Left > track_range.Min) world_data_rect.Left = track_range.Min;
				if (world_data_rect.Right < track_range.Max) world_data_rect.Right = track_range.Max;
			}

			return world_data_rect;
		}

		public bool TrackX
		{
			get { return _trackX; }
			set { _trackX = value; }
		}
		public bool TrackY
		{
			get { return _trackY; }
			set { _trackY = value; }
		}
		public double XRangeToTrack
		{
			get { return _xRangeToTrack; }
			// Values under 10 become 10.
			set { _xRangeToTrack = Math.Max(10.0, value); }
		}

		/// <summary>
		/// Refreshes each graph's world rectangle and value range from its plotter, lets the
		/// trackers follow, updates the X label range and keeps the sight point consistent with the
		/// new X extent.
		/// </summary>
		public void DataUpdated()
		{
			// Does nothing until the plot is more than twice the margin in both directions. For
			// example, a width of 30 with a bound of 15 is skipped.
			if (_graphSize.Width <= _graphBound.Width * 2 || _graphSize.Height <= _graphBound.Height * 2)
				return;

			var old_data_rect = _GetWorldDataRange();
			if (old_data_rect != null && Check.Valid(old_data_rect.Width))
				new RangeD(old_data_rect.Left, old_data_rect.Right);

			RectD graph_boound;
			foreach (var graph in _graphs.Items)
			{
				// The plotter reports a world rectangle and a separate bound rectangle. A missing
				// bound falls back to a copy of the world rectangle. A null Range leaves the graph
				// out of _GetWorldDataRange.
				graph.Graph.Plotter.GetDataRange(out graph.WorldRect, out graph_boound);
				if (graph_boound == null && graph.WorldRect != null)
					graph_boound = new RectD(graph.WorldRect);
				if (graph_boound != null && Check.Valid(graph_boound.Height))
					graph.Range = new RangeD(graph_boound.Bottom, graph_boound.Top);
				else
					graph.Range = null;
			}

			if (_trackY)
			{
				foreach (var axis in _axes.Items)
				{
					if(!axis.Visible)
						continue;
					// Only visible axes follow their data.
					axis.Tracker.Track(axis.Range);
				}
			}

			if (_xLabelSource != null)
				_xLabelsRange = _xLabelSource.GetXAxisLabelsRange();

			var data_rect = _GetWorldDataRange();
			RangeD track_left_right = null;
			if (data_rect != null && Check.Valid(data_rect.Width))
				track_left_right = new RangeD(data_rect.Left, data_rect.Right);
			// The result says which edge of the X view the tracker moved. With X tracking off it
			// is NoTrack.
			var seek_result = _trackX ? _xAxis.Tracker.Track(track_left_right) : AxisTracker.Result.NoTrack;

			// With NoTrack or an unrecognised result the values are just recomputed. TrackBoth
			// moves a point lying outside the data to the middle, so range 0..100 with the point
			// at 130 gives 50. TrackMax and TrackMin clamp only the edge that moved. Assigning
			// SightPoint recomputes the data through its setter.
			if (Check.Valid(_sightPoint))
			{
				if (seek_result == AxisTracker.Result.NoTrack)
					_UpdateSightPointData();
				else if (track_left_right != null)
				{
					if (seek_result == AxisTracker.Result.TrackBoth)
					{
						if (_sightPoint > track_left_right.Max || _sightPoint < track_left_right.Min)
							SightPoint = (track_left_right.Max + track_left_right.Min) / 2;
					}
					else if (seek_result == AxisTracker.Result.TrackMax)
					{
						if (_sightPoint > track_left_right.Max)
							SightPoint = track_left_right.Max;
					}
					else if (seek_result == AxisTracker.Result.TrackMin)
					{
						if (_sightPoint < track_left_right.Min)
							SightPoint = track_left_right.Min;
					}
					else
						_UpdateSightPointData();
				}
			}
		}
		public HeaderTool Header
		{
			get { return _header; }
		}

		/// <summary>
		/// Draws the strip above the Y axes. It fills the background and draws a dotted bottom
		/// line. When the header is visible it also draws each visible axis's image centred at the
		/// top of its column, with a separator line on the column's right.
		/// </summary>
		public void DrawYHead(DrawBuffer g, Rectangle r)
		{
			if (_disposed || r.Width <= 0 || r.Height <= 0)
				return;

			using (new DrawBuffer.Container(g))
			{
				// Layout uses unscrolled coordinates. Shifting by r.Left - YAxesScrollOffset and
				// clipping from YAxesScrollOffset shows the scrolled window. For example, offset
				// 40 and r.Left 0 give a shift of -40 and a clip starting at 40.
				if (r.Left - YAxesScrollOffset != 0 || r.Top != 0)
					g.TranslateTransform(r.Left - YAxesScrollOffset, r.Top);

				var clipRect = new Rectangle(YAxesScrollOffset, 0, r.Width, r.Height);
				g.SetClip(clipRect,	CombineMode.Intersect);

				int axisLeft = 0;
				int scale0 = 0;
				int graphRight = r.Width - 1;
				int graphBottom = r.Height - 1;

				g.FillRectangle(_yAxisBackBrushInactive.Info, clipRect);

				g.DrawLine(_xAxisScalePenDotted.GetPen(_xAxisScalePen.Info), axisLeft, graphBottom, graphRight, graphBottom);
				if(_header.Visible)
				{
					// Column width is the panel width shared equally among visible axes, but never
					// below the minimum width.
					var yAxesWidth = GetYAxisWidth(g, clipRect.Width);
					var height = _header.GetHeight(_header.Panel.DrawBuffer);
					Rectangle headRect = new Rectangle(0, 0, yAxesWidth, height);
					var yAxesBackBrushInactivePen = _yAxisBackBrushInactiveToPen.GetPen(_yAxisBackBrushInactive.Info);
					foreach (Axis axis in _axes.VisibleItems)
					{
						Rectangle yAxisImageRect = GetGraphImageRect(axis, headRect, AnchorXY.CenterTop);
						if (!yAxisImageRect.IsEmpty && yAxisImageRect.IntersectsWith(clipRect))
							axis.DrawImage(g, yAxisImageRect, axis.BrushDescr ?? _yAxisGroupBrush.Info);
						graphRight = headRect.Right - 1;
						// Stops once a separator would fall right of the clip. Separators left of
						// the clip are skipped but the loop goes on.
						if(graphRight >= clipRect.Right)
							break;
						if(graphRight >= clipRect.Left)
						{
							// The Light built-in theme uses the inactive background colour for
							// separators. Other themes use the scale pen.
							var pen = (_theme.CreatedFrom == Theme.BuiltIn.Light ? yAxesBackBrushInactivePen : _yAxisScalePen.Info);
							g.DrawLine(pen, graphRight, scale0, graphRight, graphBottom);
						}
						headRect.Offset(yAxesWidth, 0);
					}
				}
			}
		}

		/// <summary>
		/// Sizes below 10 pixels are raised to 10. Only a dimension that changed has its bound
		/// recomputed and its axes resized.
		/// </summary>
		public void ViewAreaResize(Size newSize)
		{
			if (newSize.Width < 10) newSize.Width = 10;
			if (newSize.Height < 10) newSize.Height = 10;

			if (_graphSize.Width != newSize.Width)
				_ViewAreaResizeX(newSize.Width);
			if (_graphSize.Height != newSize.Height)
				_ViewAreaResizeY(newSize.Height);
		}
		/// <summary>
		/// Recomputes the horizontal margin and resizes the X axis to the new width and margin.
		/// </summary>
		private void _ViewAreaResizeX(int width)
		{
			_graphSize.Width = width;
			var boundWidth = Math.Max(_boundMin, Math.Min(_boundMax, (int)Math.Round(_boundRatio * width)));
			_graphBound.Width = boundWidth;
			_xAxis.Resize(width, boundWidth);
		}
		/// <summary>
		/// Resizes every graph's Y axis and the base axis. An axis shared by several graphs is
		/// resized once per graph.
		/// </summary>
		private void _ViewAreaResizeY(int height)
		{
			_graphSize.Height = height;
			var boundHeight = Math.Max(_boundMin, Math.Min(_boundMax, (int)Math.Round(_boundRatio * height)));
			_graphBound.Height = boundHeight;
			foreach (var graph in _graphs)
				graph.Axis.Resize(height, boundHeight);
			_baseAxis.Resize(height, boundHeight);
		}
		/// <summary>
		/// Gives newly added axes the current height and vertical margin, so they match the
		/// existing ones.
		/// </summary>
		public void _InitNewYAxesWithCurrentSize(List<Axis> axes)
		{
			foreach (var axis in axes)
				axis.Resize(_graphSize.Height, _graphBound.Height);
		}

        public Size GraphSize
        {
            get { return _graphSize; }
            // Sizes of 5 pixels or less are ignored. Unlike ViewAreaResize, this does not
            // recompute bounds or resize axes.
            set
            {
                if (value.Width > 5 && value.Height > 5)
                    _graphSize = value;
            }
        }

		public Size GraphBound
		{
			get { return _graphBound; }
		}
		public int GraphBoundMin
		{
			get { return _boundMin; }
			// Kept between 0 and _boundMax.
			set { _boundMin = Math.Min(Math.Max(value, 0), _boundMax); }
		}
		public int GraphBoundMax
		{
			get { return _boundMax; }
			// Kept at or above _boundMin.
			set { _boundMax = Math.Max(value, _boundMin); }
		}
		public double GraphBoundRatio
		{
			get { return _boundRatio; }
			// Kept between 0 and 0.5, since a larger ratio would give margins wider than half the
			// view.
			set { _boundRatio = Math.Min(Math.Max(value, 0), 0.5); }
		}

		public GraphGrid Grid
		{
			get { return _grid; }
		}

		#region Grid drawing parameters
		/// <summary>
		/// Cache for the cross pen. It is rebuilt only when the grid colour or cross size changes.
		/// </summary>
		private int _graphGridCrossCachedSize; 
		private PenDescr _graphGridCrossPenDescr;
		private Color _graphGridCrossCachedColor = Color.Empty;
		#endregion
		/// <summary>
		/// Draws grid marks where X scale ticks meet ticks of the active graph's Y axis, or of the
		/// base axis when no graph is active. Where both ticks are grid ticks and CrossSize is
		/// above 0 it draws a cross. Otherwise, if at least one tick is a grid tick, it draws a
		/// single pixel.
		/// </summary>
		private void _DrawGrid(DrawBuffer g)
		{
			if (!_grid.Visible)
				return;

			int l = 0, t = 0;
			int r = _graphSize.Width - 1, b = _graphSize.Height - 1;
			Axis linkedAxis = null;
			if (_graphs.ActiveItem != null)
				linkedAxis = _graphs.ActiveItem.Axis;
			if (linkedAxis == null)
				linkedAxis = _baseAxis;

			// The chosen axis may not have drawn yet, so its scale is refreshed before ScaleTicks
			// is read.
			linkedAxis.UpdateScale();

			foreach (var x in _xAxis.ScaleTicks)
			{
				int xPos = (int)Math.Floor(x.Position);
				foreach (var y in linkedAxis.ScaleTicks)
				{
					if (!x.IsGrid && !y.IsGrid)
						continue;
					int yPos = (int)Math.Floor(y.Position);

					if (x.IsGrid && y.IsGrid && _grid.CrossSize > 0)
					{
						// draw grid cross
						if (xPos > l - _grid.CrossSize && xPos < r + _grid.CrossSize && yPos > t - _grid.CrossSize && yPos < b + _grid.CrossSize)
						{
							if (_graphGridCrossPenDescr == null || _graphGridCrossCachedColor != _graphGridBrush.Info.Color || _graphGridCrossCachedSize != _grid.CrossSize)
							{
								_graphGridCrossCachedColor = _graphGridBrush.Info.Color;
								_graphGridCrossCachedSize = _grid.CrossSize;
								// The cross colour is fainter than the grid colour: alpha 255
								// gives 127 for size 1 and 85 for larger crosses.
								int alpha = _graphGridBrush.Info.Color.A;
								if (_graphGridCrossCachedSize <= 1)
									alpha = alpha / 2;
								else
									alpha = alpha / 3;
								_graphGridCrossPenDescr = new PenDescr(Color.FromArgb(alpha, _graphGridBrush.Info.Color));
							}
							g.DrawLine(_graphGridCrossPenDescr, xPos, yPos - _grid.CrossSize, xPos, yPos + _grid.CrossSize);
							g.DrawLine(_graphGridCrossPenDescr, xPos - _grid.CrossSize, yPos, xPos + _grid.CrossSize, yPos);
						}
					}
					else
					{
						// draw dot grid
						if (xPos >= l && xPos <= r && yPos >= t && yPos <= b)
							g.FillRectangle(_graphGridBrush.Info, xPos, yPos, 1, 1);
					}
				}
			}
		}

		/// <summary>
		/// Draws the plot area in layers: background, layer 0, grid, cursor backgrounds, layer 1,
		/// zero lines and graphs (or a status text), layer 2, cursors, markers, sight point, layer
		/// 3, and finally the X scale header boxes at the bottom corners.
		/// </summary>
		public void DrawGraph(DrawBuffer g, Rectangle r, bool graphsUnavailable)
		{
			if (_disposed || r.Width <= 0 || r.Height <= 0)
                return;

			using (new DrawBuffer.Container(g))
			{
				if (r.Left != 0 || r.Top != 0)
					g.TranslateTransform(r.Left, r.Top);

				var clip = new Rectangle(0, 0, r.Width, r.Height);
				g.SetClip(clip, CombineMode.Intersect);

				if (r.Width < 10)
					r.Width = 10;
				if (r.Height < 10)
					r.Height = 10;

				g.FillRectangle(_graphBackBrush.Info, clip);

				foreach (var obj in AdditionalDrawingObjects[0].Values)
					obj.Draw(g, clip);

				_DrawGrid(g);

				// cursors background
				if (_xAxis.MeasTools.Count > 0)
				{
					var backPen = _graphBackBrushToPen.GetPen(_graphBackBrush.Info);
					for (int i = 0; i < _xAxis.MeasTools.Count; i++)
						_xAxis.MeasTools[i].DrawCursorsBackground(g, clip, backPen);
				}

				foreach (var obj in AdditionalDrawingObjects[1].Values)
					obj.Draw(g, clip);

				// The same draw order is used for zero lines, plots and markers. FindMarker walks
				// it in reverse.
				var graphs = _graphs.GetByDrawOrder();

				// While data is loading, a centred loading message replaces the zero lines and
				// plots.
				if (graphsUnavailable)
				{
					_format.Alignment = StringAlignment.Center;
					_format.LineAlignment = StringAlignment.Center;
					var text = GraphControlLocalization.localiz_LoadingData.GetTranslation();
					g.DrawString(text, _xAxisNameFont.Info, _xAxisNameBrush.Info, clip, _format);
				}
				else
				{
					// Keeps one zero line per pixel row. BinarySearch keeps both lists sorted by
					// row, and ~index gives the insertion point. When two graphs share a row, the
					// later graph in draw order replaces the earlier one, so its pen colour is
					// used.
					var graphZeroLevel = new List<GraphWrapper>();
					var graphZeroLevelTop = new List<int>();
					foreach (var graph in graphs)
					{
						int t;
						if (!graph.Axis.IsZeroLevelVisible(out t))
							continue;
						int index = graphZeroLevelTop.BinarySearch(t);
						if (index < 0)
						{
							graphZeroLevel.Insert(~index, graph);
							graphZeroLevelTop.Insert(~index, t);
						}
						else
						{
							graphZeroLevel[index] = graph;
							graphZeroLevelTop[index] = t;
						}
					}
					for (int i = 0; i < graphZeroLevelTop.Count; i++)
					{
						var pt1 = new Point(clip.Left, graphZeroLevelTop[i]);
						var pt2 = new Point(clip.Right, graphZeroLevelTop[i]);
						g.DrawLine(graphZeroLevel[i].ThemePen.Info, pt1.X, pt1.Y, pt2.X, pt2.Y);
					}

					// plot
					bool success = true;
					// The non-short-circuit &= still draws every graph after a failure. Any
					// failure adds the centred load fault text.
					foreach (var graph in graphs)
						success &= graph.Plotter.DrawGraph(g, _xAxis, graph.Axis, clip);

					if (!success)
					{
						_format.Alignment = StringAlignment.Center;
						_format.LineAlignment = StringAlignment.Center;
						var text = GraphControlLocalization.localiz_LoadFileFault.GetTranslation();
						g.DrawString(text, _xAxisNameFont.Info, _xAxisNameBrush.Info, clip, _format);
					}
				}

				// AdditionalDrawingObjects draw above
				foreach (var obj in AdditionalDrawingObjects[2].Values)
					obj.Draw(g, clip);

				// cursors
				for (int i = 0; i < _xAxis.MeasTools.Count; i++)
					_xAxis.MeasTools[i].DrawCursors(g, clip);

				// markers
				if (_showMarkers)
				{
					_format.Alignment = StringAlignment.Center;
					_format.LineAlignment = StringAlignment.Near;
					foreach (var graph in graphs)
					{
						foreach (var marker in graph.Graph.Markers)
							marker.DrawMarker(g, graph, _xAxis, _format);
					}
				}

				// sightpoint
				double sp_screenX = Double.NaN;
				// The sight point is drawn only when it is available, shown, defined, and its
				// floored saturated X lies in [0, width).
				if (_sightPointAvailable && _showSightPoint && Check.Valid(_sightPoint))
					sp_screenX = Math.Floor(_xAxis.ValueToScreenSaturated(_sightPoint));
				if (Check.Valid(sp_screenX) && sp_screenX >= 0 && sp_screenX < _graphSize.Width)
				{
					// Value points more than 5 pixels outside the plot area get no glyph.
					RectD clipSp = new RectD(-5, _graphSize.Width + 5, -5, _graphSize.Height + 5);
					g.SmoothingMode = SmoothingMode.AntiAlias;

					var visGraphs = _graphs.VisibleItems;
					// Rebuilds the data when the visible graph count changed, so
					// _sightPointData[i] matches visGraphs[i].
					if (_sightPointData.Count != visGraphs.Count)
						_UpdateSightPointData();

					for (int i = 0; i < visGraphs.Count; i++)
					{
						var graph = visGraphs[i];
						var spData = _sightPointData[i];

						if (!Check.Valid(spData.Value))
							continue;

						double sp_screenY = Math.Floor(graph.Axis.ValueToScreen(spData.Value));
						if (Plotter.GetClipCode(clipSp, sp_screenX, sp_screenY) != Plotter.ClipCode.None)
							continue;

						// Size 7 gives radius 3 and diameter 6, so spX holds x-6, x-3, x, x+3 and
						// x+6.
						int spRadius = _sightPointSize / 2;
						int spDiameter = spRadius * 2;
						int[] spX = { (int)sp_screenX - spDiameter, (int)sp_screenX - spRadius, (int)sp_screenX, (int)sp_screenX + spRadius, (int)sp_screenX + spDiameter };
						int[] spY = { (int)sp_screenY - spDiameter, (int)sp_screenY - spRadius, (int)sp_screenY, (int)sp_screenY + spRadius, (int)sp_screenY + spDiameter };

						var spPen = graph.ThemePen.Info;
						// Undefined draws a circle around the value. Left and Right draw an arrow
						// at x-6 or x+6 with a small dot at the value, meaning the nearest sample
						// lies beyond the glyph on that side. Each glyph is then excluded from the
						// clip, so the vertical line drawn next leaves it clear. The exclusions
						// last for the rest of this container.
						if (spData.Vector == SightPointVector.Undefined)
						{
							Rectangle spRect = new Rectangle(spX[1], spY[1], spDiameter, spDiameter);
							g.DrawEllipse(spPen, spRect);
							g.SetClip(spRect, CombineMode.Exclude);
						}
						else if (spData.Vector == SightPointVector.Left)
						{
							g.DrawLine(spPen, spX[0], spY[2], spX[1], spY[1]);
							g.DrawLine(spPen, spX[0], spY[2], spX[2], spY[2]);
							g.DrawLine(spPen, spX[0], spY[2], spX[1], spY[3]);
							g.DrawEllipse(spPen, new Rectangle(spX[2] - 1, spY[2] - 1, 2, 2));
							g.SetClip(new Rectangle(spX[2] - 1, spY[2] - 1, 3, 3), CombineMode.Exclude);
						}
						else if (spData.Vector == SightPointVector.Right)
						{
							g.DrawLine(spPen, spX[4], spY[2], spX[3], spY[1]);
							g.DrawLine(spPen, spX[4], spY[2], spX[2], spY[2]);
							g.DrawLine(spPen, spX[4], spY[2], spX[3], spY[3]);
							g.DrawEllipse(spPen, new Rectangle(spX[2] - 1, spY[2] - 1, 2, 2));
							g.SetClip(new Rectangle(spX[2] - 1, spY[2] - 1, 3, 3), CombineMode.Exclude);
						}
					}

					// The vertical sight line spans the full plot height.
					g.DrawLine(_sightPointPen.Info, (float)sp_screenX, 0, (float)sp_screenX, _graphSize.Height);

					g.SmoothingMode = SmoothingMode.None;
				}

				// AdditionalDrawingObjects draw above
				foreach (var obj in AdditionalDrawingObjects[3].Values)
					obj.Draw(g, clip);

				_format.Alignment = StringAlignment.Near;
				_format.LineAlignment = StringAlignment.Near;

				// HeaderMin is boxed at the bottom left and HeaderMax at the bottom right. Each
				// box is skipped when its text is taller or wider than the plot.
				bool xScaleHeaderLeft = _xAxis.ScaleHeaderVisible && !String.IsNullOrEmpty(_xAxis.HeaderMin);
				if (xScaleHeaderLeft)
				{
					SizeF hsize = g.MeasureString(_xAxis.HeaderMin, _xAxisScaleMajorFont.Info);
					int left = 0, top = _graphSize.Height - (int)hsize.Height;
					if (left >= 0 && top >= 0)
					{
						g.DrawLine(_xAxisScalePen.Info, left, top, left + (int)hsize.Width + 1, top);
						g.DrawLine(_xAxisScalePen.Info, left + (int)hsize.Width + 1, top, left + (int)hsize.Width + 1, _graphSize.Height - 1);
						g.FillRectangle(_graphBackBrush.Info, left, top + 1, (int)hsize.Width + 1, (int)hsize.Height - 1);
						g.DrawString(_xAxis.HeaderMin, _xAxisScaleMajorFont.Info, _xAxisScaleMajorBrush.Info, left + 1, top + 1, _format);
					}
				}
				bool xScaleHeaderRight = _xAxis.ScaleHeaderVisible && !String.IsNullOrEmpty(_xAxis.HeaderMax);
				if (xScaleHeaderRight)
				{
					SizeF hsize = g.MeasureString(_xAxis.HeaderMax, _xAxisScaleMajorFont.Info);
					int left = _graphSize.Width - (int)hsize.Width, top = _graphSize.Height - (int)hsize.Height;
					if (left >= 0 && top >= 0)
					{
						g.DrawLine(_xAxisScalePen.Info, left - 1, top, left + (int)hsize.Width + 1, top);
						g.DrawLine(_xAxisScalePen.Info, left - 1, top + 1, left - 1, _graphSize.Height - 1);
						g.FillRectangle(_graphBackBrush.Info, left, top + 1, (int)hsize.Width, (int)hsize.Height - 1);
						g.DrawString(_xAxis.HeaderMax, _xAxisScaleMajorFont.Info, _xAxisScaleMajorBrush.Info, left + 1, top + 1, _format);
					}
				}
			}
		}
		
		/// <summary>
		/// Copies the buffer to the destination outside the selection, then takes the selection
		/// part from the buffer. It fills that part with the translucent brush, outlines it with
		/// the selection pen and draws it back.
		/// </summary>
		public void DrawSelection(DrawBuffer source, Graphics destination, Rectangle selectionRect)
		{
			Rectangle localRect = new Rectangle(0, 0, selectionRect.Width, selectionRect.Height);

			// Margin for half the pen width plus one pixel. A pen width of 3 gives ceil(1.5)+1 =
			// 3, so the rectangle grows by 3 on each side.
			int boxSide = (int)Math.Ceiling(Math.Max(1f, _selectionForePen.Info.Width) / 2f) + 1; // "+1" because of "Inflate"
			selectionRect.Inflate(boxSide, boxSide);
			// Offsetting by the same margin keeps the outline at the selection's original place
			// inside the grown part.
			localRect.Offset(boxSide, boxSide);
			destination.SetClip(selectionRect, CombineMode.Exclude);
			RectangleF cliprf = destination.VisibleClipBounds;
			// Rounds the float clip bounds outward and adds one pixel, so the copy reaches the
			// partly covered edge pixels.
			Rectangle clipr = new Rectangle((int)Math.Floor(cliprf.Left), (int)Math.Floor(cliprf.Top), 
				(int)Math.Ceiling(cliprf.Right) - (int)Math.Floor(cliprf.Left) + 1,
				(int)Math.Ceiling(cliprf.Bottom) - (int)Math.Floor(cliprf.Top) + 1);
			source.DrawTo(destination, clipr);
			destination.ResetClip();
			using (var str8 = source.GetPart(selectionRect))
			{
				// An empty selection colour skips the fill and draws only the outline.
				if (!_selectionBackBrush.Info.Color.IsEmpty)
				{
					var br = _selectionBackBrushHallow.GetBrush(_selectionBackBrush.Info);
					str8.FillRectangle(br, localRect);
				}
				str8.DrawRectangle(_selectionForePen.Info, localRect);
				str8.DrawTo(destination, selectionRect);
			}
		}

		public AxisCollection Axes
		{
			get { return _axes; }
		}
		/// <summary>
		/// Places an axis image inside an area by anchor. When the image is wider than the area, or
		/// less than 4 pixels shorter than it, the result is a zero-size rectangle at the area's
		/// corner, which callers test with IsEmpty.
		/// </summary>
		public Rectangle GetGraphImageRect(Axis yAxis, Rectangle imageArea, AnchorXY anchor)
		{
			var imageSize = yAxis.ImageSize;
			if (imageArea.Width < imageSize.Width ||
				imageArea.Height < imageSize.Height + 4 /* borders outside area*/)
				return new Rectangle(imageArea.Left, imageArea.Top, 0, 0);

			// The masks split the anchor into its low three bits and its next three bits, the X
			// and Y parts.
			var x_anchor = (AnchorX)(anchor & (AnchorXY)7 /*X anchor part*/);
			var y_anchor = (AnchorY)(anchor & (AnchorXY)56 /*Y anchor part*/);

			int innerLeft;
			switch (x_anchor)
			{
				case AnchorX.Right:
					innerLeft = imageArea.Width - imageSize.Width;
					break;
				case AnchorX.Center:
					// Centring works from the spare space. An area 40 wide with an image 16 wide
					// gives innerLeft 12.
					innerLeft = (imageArea.Width - imageSize.Width) / 2;
					break;
				default /*Left*/:
					innerLeft = 0;
					break;
			}

			int innerTop;
			if (y_anchor == AnchorY.Bottom)
				innerTop = imageArea.Height - 1 - imageSize.Height - 2; // with a bit of indentation
			else if (y_anchor == AnchorY.Middle)
				innerTop = (imageArea.Height - imageSize.Height)/2;
			else /*Top*/
				innerTop = 2; // with a bit of indentation

			return new Rectangle(imageArea.Left + innerLeft, imageArea.Top + innerTop, imageSize.Width, imageSize.Height);
		}
		
		/// <summary>
		/// Width that shows every visible axis at its minimum width.
		/// </summary>
		public int GetYAxesPanelPrefferedWidth(DrawBuffer g)
		{
			return _axes.CountVisible * GetYAxisWidth(g);
		}

		/// <summary>
		/// Shares the panel width equally among visible axes, with the minimum width as a floor. A
		/// panel 200 wide with 3 axes and a minimum of 50 gives 66. Returns 0 when no axis is
		/// visible.
		/// </summary>
		public int GetYAxisWidth(DrawBuffer g, int yAxesPanelWidth)
		{
			int axisCount = _axes.CountVisible;
			if(axisCount == 0)
				return 0;
			return Math.Max(yAxesPanelWidth / axisCount, GetYAxisWidth(g));
		}
		/// <summary>
		/// Minimum column width. It is the largest of three values: name font height + 2 (only when
		/// the header is hidden, since names are drawn rotated), the largest tick size plus scale
		/// font height, and the widest axis image. The result is rounded up to even, then 1 is
		/// added for the right border, so 15 becomes 17.
		/// </summary>
		public int GetYAxisWidth(DrawBuffer g)
		{
			int minimalTextWidth = 0;

			// при отображении хедера в панели, нет смысла выделять доп. полосу для имен осей, т.к. они и так видны
			if (!_header.Visible)
			{
				int minY_axis_name_lenght = g.GetFontHeight(_yAxisNameFont.Info, false);
				minY_axis_name_lenght += 2;
				if (minimalTextWidth < minY_axis_name_lenght)
					minimalTextWidth = minY_axis_name_lenght;
			}

			int scaleHeight = 0;
			var visibleAxes = _axes.VisibleItems;
			foreach (Axis axis in visibleAxes)
				scaleHeight = Math.Max(scaleHeight, Math.Max(axis.ScaleTickSize, axis.ScaleSubTickSize));
			scaleHeight += g.GetFontHeight(_yAxisScaleFont.Info, false);

			if (minimalTextWidth < scaleHeight)
				minimalTextWidth = scaleHeight;

			foreach (var axis in visibleAxes)
			{
				var imageWidth = axis.ImageSize.Width;
				if (minimalTextWidth < imageWidth)
					minimalTextWidth = imageWidth;
			}

			if (minimalTextWidth < 0)
				return 0;

			// округление до четного числа
			minimalTextWidth = (minimalTextWidth + 1)/2*2;

			// Правая линия, границы
			minimalTextWidth += 1;

			return minimalTextWidth;
		}
		/// <summary>
		/// Fills the panel and draws a dotted line at the plot bottom. Below the plot it draws axis
		/// images when the header is hidden and the panel is taller than the plot. It then draws
		/// each visible axis in its column, and the Y axes label rows at the bottom.
		/// </summary>
		public void DrawYAxes(DrawBuffer g, Rectangle r)
		{
			if (_disposed || r.Width == 0 || r.Height == 0)
				return;

			using (new DrawBuffer.Container(g))
			{
				
				if (r.Left - YAxesScrollOffset != 0 || r.Top != 0)
					g.TranslateTransform(r.Left - YAxesScrollOffset, r.Top);

				var clipRect = new Rectangle(YAxesScrollOffset, 0, r.Width, r.Height);
				g.SetClip(clipRect, CombineMode.Intersect);

				int axisLeft = 0;
				int scale0 = 0;
				int graphRight = r.Width - 1;
				int graphBottom = _graphSize.Height;

				g.FillRectangle(_yAxisBackBrushInactive.Info, clipRect);
				g.DrawLine(_yAxisScalePenDotted.GetPen(_yAxisScalePen.Info), axisLeft, graphBottom, graphRight, graphBottom);

				int axesWidth = GetYAxisWidth(g, r.Width);
				var axes = _axes.VisibleItems;
				if(!_header.Visible && clipRect.Height > _graphSize.Height)
				{
					Rectangle headRect = new Rectangle(0, _graphSize.Height + 1, axesWidth, clipRect.Height - _graphSize.Height);
					foreach (Axis axis in axes)
					{
						Rectangle yAxisImageRect = GetGraphImageRect(axis, headRect, AnchorXY.CenterTop);
						if (!yAxisImageRect.IsEmpty && yAxisImageRect.IntersectsWith(clipRect))
							axis.DrawImage(g, yAxisImageRect, axis.BrushDescr ?? _yAxisGroupBrush.Info);
						headRect.Offset(axesWidth, 0);
						if (headRect.Left >= clipRect.Right)
							break;
					}
				}

				Rectangle graphRect = new Rectangle(axisLeft, scale0, axesWidth, _graphSize.Height);
				foreach (Axis axis in axes)
				{
					// Names are hidden while the header shows them. Otherwise only the hovered
					// axis and its two neighbours hide their names, so the other names do not
					// collide with hover content.
					var showName = !_header.Visible;
					if (_mouseHoverYAxis != null)
						showName &= Math.Abs(axis.IndexVisible - _mouseHoverYAxis.IndexVisible) > 1;
                    DrawYAxis(axis, g, graphRect, showName);
                    graphRect.Offset(axesWidth, 0);
				}

				if (_yAxesLabelSource != null && axes.Count != 0)
				{
					// Label rows count upward from the panel bottom. With panel height 300 and
					// label height 14, row 0 spans 285..299 and row 1 spans 271..285.
					int labelHeight = GetXLabelHeight(g);
					var pen = GraphControlTheme.GetXAxisLabelColor(Theme, 0).Info;
					foreach (var obj in _yAxesLabelSource.GetYAxesLabels(_axes.VisibleItems, axesWidth))
					{
						graphBottom = r.Height - 1;
						scale0 = graphBottom - labelHeight*(1 + obj.Row);
						graphBottom = scale0 + labelHeight;
						var rect = Rectangle.FromLTRB(obj.Left, scale0, obj.Right, graphBottom);
						obj.Font = _xAxisLabelsFont.Info;
						// A label without its own pen gets the theme's first X label colour.
						if (obj.Pen == null) obj.Pen = pen;
						obj.Draw(g, clipRect, rect);
					}
				}
			}
		}
		/// <summary>
		/// Draws one Y axis column: background, band of the axis range, strip of the world range at
		/// the right edge, ticks, right border, rotated tick text and name, and arrows when the
		/// world range lies fully above or below the view.
		/// </summary>
		private void DrawYAxis(Axis ax, DrawBuffer g, Rectangle r, bool showName)
		{
			using (new DrawBuffer.Container(g))
			{
				if (r.Left != 0 || r.Top != 0)
					g.TranslateTransform(r.Left, r.Top);

				var clip = new Rectangle(0, 0, r.Width, r.Height);
				g.SetClip(clip, CombineMode.Intersect);

				var width = r.Width - 1;
				var height = r.Height - 1;

				// background color for axis
				var graph_Y_bckgroud_brush = ax.BrushDescr ?? _yAxisGroupBrush.Info;
				// The Light theme fills the column with the inactive colour and the range band
				// with the active colour. Other themes fill the column with the axis colour and
				// mark the band's ends with small notches and a line in the background colour.
				if (_theme.CreatedFrom == Theme.BuiltIn.Light)
					g.FillRectangle(_yAxisBackBrushInactive.Info, clip);
				else
					g.FillRectangle(graph_Y_bckgroud_brush, clip);
				var range = ax.Range;
				if (range != null && !range.IsEmpty)
				{
					int maxValuePos = (int)Math.Floor(ax.ValueToScreenSaturated(range.Max));
					int minValuePos = (int)Math.Floor(ax.ValueToScreenSaturated(range.Min));

					// The band runs from the screen position of Max minus 1 to the screen position
					// of Min plus 1, clamped to [0, height]. With Max at 40, Min at 120 and height
					// 199 it spans 39..121.
					int activeMin = Math.Max(0, Math.Min(height, maxValuePos - 1));
					int activeMax = Math.Max(0, Math.Min(height, minValuePos + 1));

					// When the range is entirely off one edge, both ends clamp to the same value
					// and nothing is drawn.
					if (activeMax != activeMin)
					{
						if (activeMax > 0 || activeMin < height)
						{
							if (_theme.CreatedFrom != Theme.BuiltIn.Light)
							{
								if (activeMin > 0)
									g.FillRectangle(_graphBackBrush.Info, 3, activeMin, 3, 2);
								if (activeMax < height)
									g.FillRectangle(_graphBackBrush.Info, 3, activeMax - 1, 3, 2);
								g.DrawLine(_graphBackBrushToPen.GetPen(_graphBackBrush.Info), 2, activeMin, 2, activeMax);
								g.FillRectangle(graph_Y_bckgroud_brush, Rectangle.FromLTRB(0, activeMin, width, activeMax));
							}
							else
								g.FillRectangle(_yAxisBackBrushActive.Info, Rectangle.FromLTRB(0, activeMin, width, activeMax));
						}
					}
				}
				var yAxisGroupBrushedPen = _yAxisScalePenToBrush.GetBrush(_yAxisScalePen.Info);

				// drawing active axes' spot
				int aRangeMinY = -1, aRangeMaxY = -1;
				bool aZero = false, bZero = false;
				var worldRect = ax.WorldRect;
				var showActiveRange = worldRect != null && Check.Valid(worldRect.Height);
				// A 3-pixel strip at the right edge covers the world rectangle's screen extent.
				// aZero means the world data lies wholly above the column, and bZero means wholly
				// below. Both are used for the arrows at the end.
				if (showActiveRange)
				{
					int top = (int)Math.Floor(ax.ValueToScreenSaturated(worldRect.Top));
					int bottom = (int)Math.Floor(ax.ValueToScreenSaturated(worldRect.Bottom));
					aRangeMinY = Math.Max(0, Math.Min(height, top - 1));
					aRangeMaxY = Math.Max(0, Math.Min(height, bottom + 1));
					aZero = aRangeMaxY == 0;
					bZero = aRangeMinY == height;
					if (aRangeMaxY > aRangeMinY)
					{
						if (_theme.CreatedFrom != Theme.BuiltIn.Light)
							g.FillRectangle(yAxisGroupBrushedPen, Rectangle.FromLTRB(width - 4, aRangeMinY, width - 1, aRangeMaxY + 1));
						else
							g.FillRectangle(graph_Y_bckgroud_brush, Rectangle.FromLTRB(width - 4, aRangeMinY, width - 1, aRangeMaxY + 1));
					}
				}

				// regular scale
				Axis linkedAxis = null;
				if (_graphs.ActiveItem != null)
					linkedAxis = _graphs.ActiveItem.Axis;
				// Ticks are read right after this call, so the scale must be current.
				ax.UpdateScale();
			
				int axisWidth = GetYAxisWidth(g, clip.Width);

				var activeBrush = _yAxisBackBrushActiveToPen.GetPen(_yAxisBackBrushActive.Info);
				var activeBrushWidth = _yAxisBackBrushActiveToPen.GetPen(_yAxisBackBrushActive.Info);

				foreach (Axis.ScaleTick tick in ax.ScaleTicks)
				{
					int tickPos = (int)Math.Floor(tick.Position);

					// Draws a right-pointing triangle at the zero tick, as tall as the scale font.
					// It is still drawn up to half a column width beyond the ends so that a
					// partial arrow shows at the edges.
					if (tick.IsZero && ax.ShowZeroArrow && tickPos >= 0 - axisWidth/2 && tickPos <= height + axisWidth/2)
					{
						g.SmoothingMode = SmoothingMode.AntiAlias;
						int zeroArrowX = width - ax.ScaleTickSize - 1;
						int zeroArrowShift = g.GetFontHeight(_yAxisScaleFont.Info, false)/2;
						int zeroArrowSize = zeroArrowShift*2;
						Point[] zeroArrowPoints =
						{
							new Point(zeroArrowX, tickPos),
							new Point(zeroArrowX - zeroArrowSize, tickPos + zeroArrowShift),
							new Point(zeroArrowX - zeroArrowSize, tickPos - zeroArrowShift)
						};
						g.DrawAndFillPolygon(graph_Y_bckgroud_brush, activeBrush, zeroArrowPoints, FillMode.Alternate);
						g.SmoothingMode = SmoothingMode.None;
					}

					if (tickPos < 0 || tickPos > height)
						continue;

					// The active graph's axis gets solid ticks and other axes get dotted ones.
					// Ticks inside the world range strip are overdrawn with the active colour, one
					// pixel shorter at each end.
					g.DrawLine(
						(ax == linkedAxis ? _yAxisScalePen.Info : _yAxisScalePenDotted.GetPen(_yAxisScalePen.Info)),
						width - tick.Size + 1, tickPos,
						width, tickPos);
					if (tickPos >= aRangeMinY && tickPos <= aRangeMaxY)
						g.DrawLine(
							activeBrushWidth,
							width - tick.Size + 2, tickPos,
							width - 1, tickPos);
				}

				if (_theme.CreatedFrom != Theme.BuiltIn.Light)
					g.DrawLine(_yAxisBackBrushInactiveToPen.GetPen(_yAxisBackBrushInactive.Info), width, 0, width, height);
				else
					g.DrawLine(ax == linkedAxis ? _yAxisScalePen.Info : _yAxisScalePenDotted.GetPen(_yAxisScalePen.Info), width, 0, width, height);

				// axes labels
				using (new DrawBuffer.Container(g))
				{
					// After a -90 degree rotation a point (a, b) lands on screen at (b, -a).
					// Drawing at (-tickPos, x) therefore puts centred text at height tickPos,
					// running upward along the axis.
					g.RotateTransform(-90);
					g.SmoothingMode = SmoothingMode.AntiAlias;

					_format.Alignment = StringAlignment.Center;
					_format.LineAlignment = StringAlignment.Far;

					foreach (Axis.ScaleTick tick in ax.ScaleTicks)
					{
						if (ax.ShowZeroArrow && tick.IsZero)
							continue;
						if (String.IsNullOrEmpty(tick.Text))
							continue;
						int tickPos = (int)Math.Floor(tick.Position);
						int tickTextX = (int)(g.MeasureString(tick.Text, _yAxisScaleFont.Info).Width / 2);
						int tickTextY = width - tick.Size + 1;
						// Text is skipped only when its whole width falls outside the column
						// height.
						if (0 < tickPos + tickTextX && tickPos - tickTextX < height)
							g.DrawString(tick.Text, _yAxisScaleFont.Info, yAxisGroupBrushedPen, -tickPos, tickTextY, _format);
					}

					// The name is drawn at rotated (-xShift, 0), which is screen x 0 and y xShift,
					// so it runs upward to the column top. When aZero holds it moves down by one
					// font height to leave room for the top arrow.
					string axisName = ax.Text;
					if (showName && !String.IsNullOrEmpty(axisName))
					{
						_format.Alignment = StringAlignment.Near;
						_format.LineAlignment = StringAlignment.Near;
						int nameTextDy = g.GetFontHeight(_yAxisNameFont.Info, false) / 2;
						SizeF nameSize = g.MeasureString(axisName, _yAxisNameFont.Info);
						int nameWidth = (int)Math.Floor(nameSize.Width);
						int nameHeight = (int)Math.Floor(nameSize.Height) - _axisBound;
						int xShift = nameWidth + (aZero ? nameTextDy * 2 : 0) + 1;
						const int yShift = 0;
						g.FillRectangle(_yAxisBackBrushInactive.Info, -xShift, yShift, nameWidth, nameHeight);
						g.DrawString(axisName, _yAxisNameFont.Info, graph_Y_bckgroud_brush, -xShift, yShift, _format);
						if (_theme.CreatedFrom == Theme.BuiltIn.Light)
						{
							var pen = ax.PenDescr ?? _yAxisGroupBrushToPen.GetPen(_yAxisGroupBrush.Info);
							g.DrawRectangle(pen, -xShift, yShift, nameWidth, nameHeight);
						}
					}
					g.SmoothingMode = SmoothingMode.None;
				}

				// active scale
				if (showActiveRange && (aZero || bZero))
				{
					g.SmoothingMode = SmoothingMode.AntiAlias;
					int zeroArrowShift = g.GetFontHeight(_yAxisScaleFont.Info, false)/2;
					int zeroArrowSize = (bZero? -zeroArrowShift: zeroArrowShift)*2;
					int zeroArrowX = width - ax.ScaleTickSize - zeroArrowShift - 1;
					int zeroArrowY = (bZero ? height - 1 : 1);
					Point[] zeroArrowPoints =
					{
						new Point(zeroArrowX, zeroArrowY),
						new Point(zeroArrowX + zeroArrowShift, zeroArrowY + zeroArrowSize),
						new Point(zeroArrowX - zeroArrowShift, zeroArrowY + zeroArrowSize),
					};
					if (_theme.CreatedFrom == Theme.BuiltIn.Light)
						g.FillPolygon(graph_Y_bckgroud_brush, zeroArrowPoints, FillMode.Alternate);
					else
						g.DrawPolygon(_yAxisBackBrushActiveToPen.GetPen(_yAxisBackBrushActive.Info), zeroArrowPoints);
					g.SmoothingMode = SmoothingMode.None;
				}
			}
		}

		#region MarkerDeleting

		public Axis MouseHoverYAxis
		{
			get { return _mouseHoverYAxis; }
			// Invisible axes are stored as null, so hover only affects visible axes.
			set
			{
				if(value != null && !value.Visible)
					value = null;
				_mouseHoverYAxis = value;
			}
		}
		/// <summary>
		/// Removes the first marker whose X and Y exactly equal the sample. The index in the
		/// returned MarkerPosInfo is -1. The loop returns right after Remove, so the enumeration
		/// does not go on over the changed list.
		/// </summary>
		public bool RemoveMarker(GraphWrapper graph, PointD sample, out MarkerPosInfo removedMarker)
		{
			removedMarker = null;
			foreach (Marker marker in graph.Graph.Markers)
			{
				if (marker.X == sample.X && marker.Y == sample.Y)
				{
					graph.Graph.Markers.Remove(marker);
					removedMarker = new MarkerPosInfo(marker, graph, -1);
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Hit-tests marker text with FindMarker and removes the marker that was hit.
		/// </summary>
		public bool RemoveMarker(DrawBuffer g, Point location, out MarkerPosInfo removedMarker)
		{
			removedMarker = null;
			MarkerViewInfo markerViewInfo;
			Marker marker = FindMarker(g, location, out markerViewInfo);
			if (marker == null)
				return false;
			removedMarker = new MarkerPosInfo(marker, markerViewInfo.GraphWrapper, -1);
			markerViewInfo.GraphWrapper.Graph.Markers.Remove(marker);
			return true;
		}
		/// <summary>
		/// Walks graphs in reverse draw order and markers in reverse, so the topmost marker whose
		/// text rectangle contains the point wins. On a miss, markerViewInfo holds whatever the
		/// last GetMarkerViewInfo call wrote, or the empty default if no marker was examined.
		/// </summary>
		public Marker FindMarker(DrawBuffer g, Point location, out MarkerViewInfo markerViewInfo)
		{
			markerViewInfo = new MarkerViewInfo(null, new Point(0, 0), new Point(0, 0), new Rectangle(0, 0, 0, 0));
			var graphs = _graphs.GetByDrawOrder();
			for (int i = graphs.Count; i-- > 0;)
			{
				for (int j = graphs[i].Graph.Markers.Count; j-- > 0; )
				{
					var marker = graphs[i].Graph.Markers[j];
					if(!marker.GetMarkerViewInfo(g, graphs[i], _xAxis, out markerViewInfo))
						continue;
					if (markerViewInfo.TextRect.Contains(location))
					{
						markerViewInfo.GraphWrapper = graphs[i];
						return marker;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Matches by exact position within the connected graph. Returns null when no marker sits
		/// there.
		/// </summary>
		public Marker FindMarker(MarkerPosInfo markerInfo)
		{
			foreach (var marker in markerInfo.ConnectedGraph.Graph.Markers)
			{
				if(marker.X == markerInfo.Position.X && marker.Y == markerInfo.Position.Y)
					return marker;
			}
			return null;
		}
		#endregion

		#region XAxis

		public Axis XAxis
		{
			get { return _xAxis; }
			// Assigning the current axis does nothing, null throws, and an axis that already has
			// measurement tools throws. The new axis is sized to the current width and styled from
			// the theme. The old axis is disposed and the origin mode is reset.
			set
			{
				if (_xAxis == value)
					return;
				if (value == null)
					throw new ArgumentNullException();
				if (value.MeasTools.Count > 0)
					throw new Exception("Add axis first, then attach measurement tools and add cursors (if needed).");
				var old_axis = _xAxis;
				_xAxisChanged = true;
				_xAxis = value;
				_sightPointIsOrigin = false;
				_ViewAreaResizeX(_graphSize.Width);
				old_axis.Dispose();
				_xAxis.UpdateStyleFromTheme(_theme);
			}
		}
		/// <summary>
		/// One pixel for the top line, plus the scale height, plus the taller of the label rows and
		/// the name font.
		/// </summary>
		internal int GetXAxisHeight(DrawBuffer g)
		{
			return 1 + GetXAxisScaleHeight(g) +
				Math.Max(GetXLabelsHeight(g), g.GetFontHeight(_xAxisNameFont.Info, true));
		}
		/// <summary>
		/// Label rows take the larger of the Y label row count and, while shown, the X label row
		/// count, times the label height.
		/// </summary>
		internal int GetXLabelsHeight(DrawBuffer g)
		{
			int lNum = 0;
			if (ShowXLabels && _xLabelSource != null) lNum = _xLabelSource.RowCount;
			int lYNum = 0;
			if (_yAxesLabelSource != null) lYNum = _yAxesLabelSource.RowCount;
			return GetXLabelHeight(g) * Math.Max(lYNum, lNum);
		}
		/// <summary>
		/// Maps a y offset in the X axis area to a label row counted from the bottom. With area
		/// height 60 and label height 14, y 50 gives row 0 and y 30 gives row 2. Returns -1 outside
		/// the area or past the X label rows.
		/// </summary>
		internal int GetXLabelRow(DrawBuffer g, int y)
		{
			if (y < 0 || _xLabelSource == null) return -1;
			int height = GetXAxisHeight(g);
			if (height <= y) return -1;
			int i = (height - y) / GetXLabelHeight(g);
			int lNum = 0;
			if (ShowXLabels && _xLabelSource != null) lNum = _xLabelSource.RowCount;
			if (i >= lNum) return -1;
			return i;
		}

		private int GetXAxisScaleHeight(DrawBuffer g)
		{
			int timeScaleTextMinorHeight = g.GetFontHeight(_xAxisScaleMinorFont.Info, true);
			int timeScaleTextMajorHeight = g.GetFontHeight(_xAxisScaleMajorFont.Info, true);
			int xAxisScaleHeight =
				Math.Max(_xAxis.ScaleTickSize, _xAxis.ScaleSubTickSize) + Math.Max(timeScaleTextMinorHeight, timeScaleTextMajorHeight);
			return xAxisScaleHeight;
		}
		/// <summary>
		/// Draws the X axis area: background, top line, scale ticks and their text, then either the
		/// axis name or the cached labels. It draws nothing unless r exactly matches the plot width
		/// and GetXAxisHeight.
		/// </summary>
		public void DrawXAxis(DrawBuffer g, Rectangle r, bool xLabelsUnavailable)
		{
			if (_disposed || r.Width <= 0 || r.Height <= 0)
				return;

			using (new DrawBuffer.Container(g))
			{
				if (r.Left != 0 || r.Top != 0)
					g.TranslateTransform(r.Left, r.Top);

				var clip = new Rectangle(0, 0, r.Width, r.Height);
				g.SetClip(clip, CombineMode.Intersect);

				int xAxisL = _graphSize.Width;
				int xAxisH = GetXAxisHeight(g);
				if (r.Width != xAxisL || r.Height != xAxisH)
					return;

				int graphLeft = clip.Left;
				int graphTop = clip.Top;
				int graphRight = clip.Right - 1;
				int graphBottom = clip.Bottom - 1;

				g.FillRectangle(_xAxisBackBrush.Info, clip);
				g.DrawLine(_xAxisScalePen.Info, graphLeft, graphTop, graphRight, graphTop);

				// Ticks are read right after this call, so the scale must be current.
				_xAxis.UpdateScale();

				_format.Alignment = StringAlignment.Center;
				_format.LineAlignment = StringAlignment.Near;
				foreach (var tick in _xAxis.ScaleTicks)
				{
					int tickPos = (int)Math.Floor(tick.Position);

					if (!String.IsNullOrEmpty(tick.Text))
					{
						var font = tick.IsMajor ? _xAxisScaleMajorFont : _xAxisScaleMinorFont;
						var tickTextXRadius = (int)Math.Ceiling(g.MeasureString(tick.Text, font.Info).Width / 2F);
						// Text is drawn while its centre is within half its width of the area, so
						// labels cut at the edges still show. Tick marks are drawn only inside the
						// area.
						if (tickPos >= graphLeft - tickTextXRadius && tickPos <= graphRight + tickTextXRadius) // text may not fit but mark is visible
						{
							var scale_brush = tick.IsMajor ? _xAxisScaleMajorBrush : _xAxisScaleMinorBrush;
							g.DrawString(tick.Text, font.Info, scale_brush.Info, tickPos, tick.Size, _format);
						}
					}

					// The loop breaks at the first tick past the right edge, so it relies on ticks
					// being in increasing position.
					if (tickPos > graphRight)
						break;
					if (tickPos < graphLeft)
						continue;
					g.DrawLine(_xAxisScalePen.Info, tickPos, 0, tickPos, tick.Size);
				}

				// With labels hidden, only the axis name is drawn, aligned to the bottom right
				// corner.
				if (!_showXLabels)
				{
					_format.Alignment = StringAlignment.Far;
					_format.LineAlignment = StringAlignment.Far;
					g.DrawString(_xAxis.Text, _xAxisNameFont.Info, _xAxisNameBrush.Info, graphRight, graphBottom, _format);
					return;
				}

				if (!xLabelsUnavailable)
				{
					lock(this)
					{
						int labelHeight = GetXLabelHeight(g);
						// The cache is sorted, so the first label starting right of the clip ends
						// the drawing. Returning inside the lock and container still releases
						// both.
						foreach (var obj in _xLabelCache)
						{
							if (obj.Left > clip.Right)
								return;
							if (obj.Right < clip.Left)
								continue;
							// Row 0 sits at the bottom and higher rows stack upward.
							graphTop = graphBottom - labelHeight * (obj.Row + 1);
							var rect = Rectangle.FromLTRB(obj.Left, graphTop, obj.Right, graphTop + labelHeight);
							obj.Font = _xAxisLabelsFont.Info;
							obj.Draw(g, clip, rect);
						}
					}
				}
			}
		}
		
		public bool ShowXLabels
		{
			get { return _showXLabels; }
			set { _showXLabels = value; }
		}
		public IXLabelSource XLabelSource
		{
			get { return _xLabelSource; }
			// Changing the source under the lock clears the cache and flags a rebuild. Null is
			// replaced by an empty collection.
			set
			{
				lock(this)
				{
					if (_xLabelSource != value)
					{
						_xLabelSource = value ?? new XLabelCollection(null);
						ClearXLabelCache();
					}
				}
			}
		}
		/// <summary>
		/// Works only when the source is an XLabelCollection. Otherwise the getter returns null and
		/// the setter does nothing. The setter replaces the collection's contents but does not flag
		/// a cache rebuild.
		/// </summary>
		public IEnumerable<XLabel> XLabels
		{
			get { return _xLabelSource as XLabelCollection; }
			set
			{
				var coll = _xLabelSource as XLabelCollection;
				if (coll == null)
					return;
				coll.Clear();
				if (value == null)
					return;
				foreach (var obj in value)
					coll.Add(obj);
			}
		}
		internal void ClearXLabelCache()
		{
			lock (this)
			{
				_xLabelCacheUpdateNeeded = true;
				_xLabelCache.Clear();
			}
		}
		/// <summary>
		/// Sorting keeps the order that DrawXAxis and TryFindXLabel's BinarySearch depend on.
		/// </summary>
		private void SetXLabelCache(XLabelPixelated[] xLabelsPixelated)
		{
			lock(this)
			{
				_xLabelCache.Clear();
				_xLabelCache.AddRange(xLabelsPixelated);
				_xLabelCache.Sort();
			}
		}
		/// <summary>
		/// Rebuilds labels when a rebuild is forced or pending, and only while labels are shown.
		/// The result goes into the cache when the finalizer completes. If the build was aborted,
		/// the pending flag is set again so the next call retries. On a later abort, the result is
		/// applied only if no new rebuild was requested meanwhile.
		/// </summary>
		internal void UpdateXLabelCache(Axis xAxis, bool bForceUpdate, DelayedFinalizer fin, AbortFlag asyncAbort)
		{
			bForceUpdate |= _xLabelCacheUpdateNeeded;
			_xLabelCacheUpdateNeeded = false;

			if (!(_showXLabels && _xLabelSource != null) || !bForceUpdate)
				return;

			var res = _xLabelSource.GetXAxisLabels(xAxis, _theme, asyncAbort);
			fin.OnFinalize += () => SetXLabelCache(res);

			if (asyncAbort.Aborted)
			{
				_xLabelCacheUpdateNeeded = true;
				return;
			}

			fin.OnAbort += () =>
			{
				if (!_xLabelCacheUpdateNeeded)
					SetXLabelCache(res);
			};
		}
		private int GetXLabelHeight(DrawBuffer g)
		{
			// Font height rounded down to an even number, so 15 becomes 14.
			int fontHeight = g.GetFontHeight(_xAxisLabelsFont.Info, true) / 2 * 2;
			return fontHeight;
		}

		/// <summary>
		/// Finds the cached label at a pixel x and row. It uses a search key and the sort order
		/// from SetXLabelCache. A negative row returns null.
		/// </summary>
		internal XLabelPixelated TryFindXLabel(int x, int row)
		{
			if (row < 0)
				return null;
			lock (this)
			{
				var key = XLabelPixelated.CreateSearchTemplate(x, row);
				int index = _xLabelCache.BinarySearch(key);
				return index < 0 ? null : _xLabelCache[index];
			}
		}
		#endregion

		/// <summary>
		/// Returns the new axis's index in the collection.
		/// </summary>
		internal int AddYAxis(Axis axis)
		{
			_axes.Add(axis);
			return _axes.Count - 1;
		}
		
		public IYAxesLabelsSource YAxesLabelsSource
		{
			get { return _yAxesLabelSource; }
			set
			{
				lock (this)
				{
					_yAxesLabelSource = value;
				}
			}
		}

		#region SightPoint
		public bool SightPointAvailable
		{
			get { return _sightPointAvailable; }
			set { _sightPointAvailable = value; }
		}
		public bool ShowSightPoint
		{
			get { return _showSightPoint; }
			set { _showSightPoint = value; }
		}
		public bool ShowSightPanel
		{
			get { return _showSightPanel; }
			set { _showSightPanel = value; }
		}
		public bool SightPointIsOrigin
		{
			get { return _sightPointIsOrigin; }
			// Forced to false when the X axis has no zero. The scale offset then follows the sight
			// point only in origin mode and while the point is defined, and is 0 otherwise.
			set
			{
				if (!_xAxis.HasZero)
					value = false;
				_sightPointIsOrigin = value;
				_xAxis.ScaleOffset = _sightPointIsOrigin && Check.Valid(_sightPoint) ? _sightPoint : 0;
			}
		}
		public int SightPointSize
		{
			get { return _sightPointSize; }
			set { _sightPointSize = value; }
		}
		public double SightPoint
		{
			get { return _sightPoint; }
			// NaN never equals NaN, so assigning NaN over NaN still runs the update. The value is
			// always stored, but the scale offset and data update are skipped while the sight
			// point is unavailable.
			set
			{
				if (_sightPoint == value) // note: deliberately equal (without NaN comparison)
					return;
				double oldPosition = _sightPoint;
				_sightPoint = value;
				if (!_sightPointAvailable)
					return;

				_xAxis.ScaleOffset = _sightPointIsOrigin && Check.Valid(_sightPoint) ? _sightPoint : 0;
				_UpdateSightPointData(oldPosition);
			}
		}
		public bool SightPointDefined
		{
			get { return Check.Valid(_sightPoint); }
		}
		/// <summary>
		/// Uses the same test as DrawGraph, but with unsaturated ValueToScreen.
		/// </summary>
		public bool SightPointVisible
		{
			get
			{
				if (!_sightPointAvailable || !_showSightPoint || !Check.Valid(_sightPoint))
					return false;
				double sp_screenX = Math.Floor(_xAxis.ValueToScreen(_sightPoint));
				return sp_screenX >= 0 && sp_screenX < _graphSize.Width;
			}
		}
		/// <summary>
		/// Returns a copy, so callers cannot change the internal list.
		/// </summary>
		public List<SightPointInfo> GetSightPointData()
		{
			return new List<SightPointInfo>(_sightPointData);
		}
		public event EventHandler<SightPointEventArgs> SightPointDataChanged;
		private void OnSightPointDataChanged()
		{
			if (SightPointDataChanged != null)
				SightPointDataChanged(this, new SightPointEventArgs(_sightPoint, GetSightPointData()));
		}
		private void _UpdateSightPointData()
		{
			_UpdateSightPointData(_sightPoint);
		}
		/// <summary>
		/// Recomputes one entry per visible graph at the sight point and raises
		/// SightPointDataChanged only if the position moved or an entry changed. When the point is
		/// undefined or no graph is visible, the data is cleared instead.
		/// </summary>
		private void _UpdateSightPointData(double oldPosition)
		{
			bool bChanged = oldPosition != _sightPoint;
			var visGraphs = _graphs.VisibleItems;
			if (!SightPointDefined || visGraphs.Count == 0)
			{
				if (_sightPointData.Count != 0)
				{
					_sightPointData.Clear();
					bChanged = true;
				}
				if (bChanged)
					OnSightPointDataChanged();
				return;
			}

			// calc new data and determine who is outside from point of view (left/right)
			SightPointInfo[] tmpSpData = new SightPointInfo[visGraphs.Count];
			for (int i = 0; i < visGraphs.Count; i++)
			{
				tmpSpData[i] = new SightPointInfo(visGraphs[i].Graph, double.NaN, double.NaN);

				// Only PlotterY_t and PlotterProb_Y_t sources are read. Other plotters, and graphs
				// without points, keep NaN time and value.
				if (visGraphs[i].Plotter.PointsCnt == 0)
					continue;

				// get source
				IDataSourceTable source = null;
				LineStyle lineStyle;
				var nonProbPlotter = visGraphs[i].Plotter as PlotterY_t;
				if (nonProbPlotter != null)
				{
					source = nonProbPlotter.DataSource;
					lineStyle = nonProbPlotter.LineStyle;
				}
				else
				{
					var probPlotter = visGraphs[i].Plotter as PlotterProb_Y_t;
					if (probPlotter == null)
						continue;
					source = probPlotter.DataSource;
					lineStyle = probPlotter.LineStyle;
				}
				if (source == null || source.PointsCnt == 0)
					continue;

				// get sightpoint data
				long seekMin = source.FindPointByX(_sightPoint);
				DataSample[] resultData = null;
				double pointTime = Double.NaN, pointValue = Double.NaN;
				// Indices 0 and PointsCnt are treated as the edges. PointsCnt is stepped back to
				// the last sample and its single sample is used. Any other index is read together
				// with its predecessor as a pair.
				if (seekMin == 0 || seekMin == source.PointsCnt)
				{
					if (seekMin == source.PointsCnt)
						seekMin--;
					if (!source.GetTableData(seekMin, 1, ref resultData) || resultData == null || resultData.Length != 1)
						continue;
					if(resultData[0].IsDiscontinuity)
						continue;
					pointTime = resultData[0].Time;
					pointValue = resultData[0].Value;
				}
				else
				{
					if (!source.GetTableData(seekMin - 1, 2, ref resultData) || resultData == null || resultData.Length != 2)
						continue;
					double leftTime = resultData[0].Time, rightTime = resultData[1].Time;
					double leftValue = resultData[0].Value, rightValue = resultData[1].Value;

					// When one side of the pair is a discontinuity, the other side is used, and if
					// both are the entry stays NaN. Undefined line style takes the nearer sample,
					// and Stepwise holds the left value at the sight time. Linear styles
					// interpolate: left (10, 2) and right (20, 6) at 15 give 2 + 4*5/10 = 4.
					if (resultData[0].IsDiscontinuity && resultData[1].IsDiscontinuity)
						continue;
					if (resultData[0].IsDiscontinuity)
					{
						pointTime = rightTime;
						pointValue = rightValue;
					}
					else if (resultData[1].IsDiscontinuity)
					{
						pointTime = leftTime;
						pointValue = leftValue;
					}
					else if (lineStyle == LineStyle.Undefined)
					{
						if (Math.Abs(leftTime - _sightPoint) <= Math.Abs(rightTime - _sightPoint))
						{
							pointTime = leftTime;
							pointValue = leftValue;
						}
						else
						{
							pointTime = rightTime;
							pointValue = rightValue;
						}
					}
					else if (lineStyle == LineStyle.Stepwise)
					{
						pointTime = _sightPoint;
						pointValue = leftValue;
					}
					else if (lineStyle == LineStyle.Linear || lineStyle == LineStyle.LinearDotted || lineStyle == LineStyle.LinearAutoDotted)
					{
						pointTime = _sightPoint;
						pointValue = leftValue + (rightValue - leftValue) * (pointTime - leftTime) / (rightTime - leftTime);
					}
				}

				tmpSpData[i].Time = pointTime;
				tmpSpData[i].Value = pointValue;
			}

			// detect "point is not in graph"
			int sp_screenX = (int)Math.Floor(_xAxis.ValueToScreen(_sightPoint));
			int spRadius = _sightPointSize / 2;
			for (int i = 0; i < tmpSpData.Length; i++)
			{
				int j_screenX = (int)Math.Floor(_xAxis.ValueToScreen(tmpSpData[i].Time));
				if (j_screenX < sp_screenX - spRadius)
					tmpSpData[i].Vector = SightPointVector.Left;
				else if (j_screenX > sp_screenX + spRadius)
					tmpSpData[i].Vector = SightPointVector.Right;
			}

			// A count change replaces the whole list. Otherwise entries are compared one by one
			// with Equals and replaced only where they differ.
			if (_sightPointData.Count != visGraphs.Count)
			{
				_sightPointData.Clear();
				for (int i = 0; i < visGraphs.Count; i++)
					_sightPointData.Add(tmpSpData[i]);
				bChanged = true;
			}
			else
			{
				for (int i = 0; i < visGraphs.Count; i++)
				{
					if (!_sightPointData[i].Equals(tmpSpData[i]))
					{
						_sightPointData[i] = tmpSpData[i];
						bChanged = true;
					}
				}
			}

			if (bChanged)
				OnSightPointDataChanged();
		}
		#endregion

		#region Markers
		public bool ShowMarkers
		{
			get { return _showMarkers; }
			set { _showMarkers = value; }
		}
		#endregion

		#region Scroll
		public event EventHandler XAxisScroll;
		/// <summary>
		/// Scrolls the X view by a pixel delta, clamped so the view does not run past the data plus
		/// one margin. With width 500 and an inflated right edge at 620, a delta of 200 is cut to
		/// 120. Raises XAxisScroll only when the view actually moves.
		/// </summary>
		public void ScrollByX(double screenDeltaX)
		{
			if (screenDeltaX == 0)
				return;
			if (!Check.Valid(screenDeltaX))
				return;
			
			var world_rect = GetWorldViewRect();
			if(world_rect == null || world_rect.Width == 0)
				return;

			// allow scroll range < view width
			world_rect.Inflate(_graphBound.Width, 0);

			screenDeltaX = Math.Min(screenDeltaX, Math.Max(0, world_rect.Right - _graphSize.Width));
			screenDeltaX = Math.Max(screenDeltaX, Math.Min(0, world_rect.Left));
			if (screenDeltaX == 0)
				return;

			_xAxis.ScrollView(screenDeltaX);
			if (XAxisScroll != null)
				XAxisScroll(this, EventArgs.Empty);
		}
		/// <summary>
		/// Scrolls so the value lands in the middle. With width 800 and the value at pixel 500, the
		/// delta is 100.
		/// </summary>
		public void SetScreenCenterX(double centerX)
		{
			if (!Check.Valid(centerX))
				return;
			double deltaX = -(_graphSize.Width / 2.0 - _xAxis.ValueToScreen(centerX));
			if(deltaX != 0)
				ScrollByX(deltaX);
		}
		/// <summary>
		/// centerY is a screen pixel. Every visible Y axis scrolls by its distance from the
		/// vertical middle.
		/// </summary>
		public void SetScreenCenterY(double centerY)
		{
			if (!Check.Valid(centerY))
				return;

			double deltaY = centerY - _graphSize.Height / 2.0;
			if (deltaY != 0)
			{
				foreach (var axis in _axes.VisibleItems)
					axis.ScrollView(deltaY);
			}
		}
		#endregion

		#region Zoom

		/// <summary>
		/// Fits the view to the whole data extent, and does nothing when there is no data or its
		/// width is invalid.
		/// </summary>
		public void FitToWindow()
		{
			var data_rect = _GetWorldDataRange();
			if(data_rect == null || !Check.Valid(data_rect.Width))
				return;
			FitToWindow(data_rect);
		}
		/// <summary>
		/// Converts the screen X edges to values and keeps Y in pixels, the same mix that
		/// _GetWorldDataRange returns.
		/// </summary>
		public void FitToWindow(Rectangle view_rect)
		{
			var data_rect = new RectD(_xAxis.ScreenToValue(view_rect.Left), _xAxis.ScreenToValue(view_rect.Right), view_rect.Bottom, view_rect.Top);
			FitToWindow(data_rect);
		}
		public void FitToWindow(RectD data_rect)
		{
			FitToWindowX(data_rect);
			FitToWindowY(data_rect);
		}
		/// <summary>
		/// Maps the data's left and right values onto the plot inset by the margin. With width 600
		/// and bound 15 they land at 15 and 585. A null rectangle uses the data extent.
		/// </summary>
		public void FitToWindowX(RectD data_rect)
		{
			if (_graphSize.Width == 0)
				return;

			if (data_rect == null)
				data_rect = _GetWorldDataRange();
			if (data_rect == null)
				return;

			var view = new Rectangle(0,0, _graphSize.Width, _graphSize.Height);
			view.Inflate(-_graphBound.Width, 0);
			_xAxis.SetView(data_rect.Left, data_rect.Right, view.Left, view.Right);
		}
		/// <summary>
		/// Y edges are pixels. Each visible axis converts them to its own values and maps them onto
		/// the plot inset by the vertical margin. A null rectangle uses GetWorldViewRect.
		/// </summary>
		public void FitToWindowY(RectD view_rect)
		{
			var view = new Rectangle(0,0, _graphSize.Width, _graphSize.Height);
			view.Inflate(0, -_graphBound.Height);
			if (view.Height <= 0)
				return;

			var data_rect = view_rect ?? GetWorldViewRect();
			if(data_rect == null || !Check.Valid(data_rect.Height) || data_rect.Height == 0)
				return;

			foreach (var axis in _axes.VisibleItems)
			{
				double min = axis.ScreenToValue(data_rect.Bottom);
				double max = axis.ScreenToValue(data_rect.Top);
				axis.SetView(max, min, view.Bottom, view.Top);
			}
		}
		/// <summary>
		/// A negative index fits every axis, hidden ones included, and an index past the end does
		/// nothing. Without a rectangle each axis fits its own range. An invalid range becomes
		/// -10..10, and a single value v becomes v-10..v+10.
		/// </summary>
		public void FitToWindowY(RectD view_rect, int axis_index)
		{
			var axes = _axes.Items;
			if(axis_index >= axes.Count)
				return;

			int boundHeight = _graphBound.Height;
			int viewHeight = _graphSize.Height - _graphBound.Height;

			int i_start = axis_index, i_end = axis_index + 1;
			if(axis_index < 0)
			{
				i_start = 0;
				i_end = axes.Count;
			}

			RectD data_rect = view_rect;

			for (int i = i_start; i < i_end; i++)
			{
				var axis = axes[i];

				if (view_rect == null)
				{
					var range = axis.Range;
					if (range == null)
						continue;
					data_rect = new RectD(0, 0, range.Min, range.Max);
				}

				var min = data_rect.Bottom;
				var max = data_rect.Top;

				if (!Check.Valid(max - min))
				{
					min = -10;
					max = 10;
				}
				else if (max == min)
				{
					min -= 10;
					max += 10;
				}

				axis.SetView(min, max, viewHeight, boundHeight);
			}
		}

		/// <summary>
		/// Zooms around the horizontal middle of the plot.
		/// </summary>
		public void ApplyXZoom(double multX)
		{
			ApplyXZoom(multX, _graphSize.Width/2);
		}
		/// <summary>
		/// Snaps the zoom centre to a nearby scale tick, then zooms. If the data then fits inside
		/// the view, it is refit. Otherwise the view scrolls so neither side leaves empty space: a
		/// left data edge at 40 with the view starting at 15 scrolls by 25.
		/// </summary>
		public void ApplyXZoom(double multX, int zoom_centerX)
		{
			var data_rect = _GetWorldDataRange();
			if(data_rect == null)
				return;

			var view = new Rectangle(0,0, _graphSize.Width, _graphSize.Height);
			view.Inflate(-_graphBound.Width, 0);

			// fix center by scale ticks
			double centerFixed;
			double centerX = zoom_centerX;
			if (_xAxis.FindScaleTickValueAt(_xAxis.ScreenToValue(centerX), 2, out centerFixed))
				centerX = (int)Math.Floor(_xAxis.ValueToScreenSaturated(centerFixed));

			// do ZoomView
			_xAxis.ZoomView(multX, centerX);

			double left = _xAxis.ValueToScreen(data_rect.Left), right = _xAxis.ValueToScreen(data_rect.Right);
			if (right - left < view.Width)
			{
				FitToWindowX(data_rect);
				return;
			}
			if (left > view.Left)
			{
				_xAxis.ScrollView(left - view.Left);
				return;
			}
			if (right < view.Right)
			{
				_xAxis.ScrollView(right - view.Right);
			}
		}

		#endregion

		/// <summary>
		/// Stacks the visible axes in separate horizontal bands. A single axis is fit to the whole
		/// window instead. Height 400, bound 10 and 3 axes give a view of 380 and a gap of min(182,
		/// 5) = 5. Bands are 123 high, at 10..132, 139..261 and 268..390, with the last one pinned
		/// to the bottom.
		/// </summary>
		public void SplitYAxes()
		{
			var axes = _axes.VisibleItems;
			if(axes.Count == 0)
				return;
			if (axes.Count == 1)
			{
				FitToWindowY(null);
				return;
			}

			var boundHeight = _graphBound.Height;
			var viewHeight = _graphSize.Height - boundHeight*2;

			const int minGap = 5;
			int gap = (viewHeight - minGap * axes.Count) / (axes.Count - 1);
			gap = Math.Min(gap, boundHeight/2);
			// A negative gap means the plot is too short for 5 pixels per axis, and nothing
			// changes.
			if(gap < 0)
				return;

			int axisHeight = (viewHeight - gap*(axes.Count - 1)) / axes.Count;
			double realGap = (double) (viewHeight - axisHeight*axes.Count)/(axes.Count - 1);

			for (int i = 0; i < axes.Count; i++)
			{
				var axis = axes[i];
				// Axes without a range keep their current view.
				if(axis.Range == null)
					continue;
				int yTop, yBottom;
				if (i == axes.Count - 1)
				{
					yBottom = _graphSize.Height - boundHeight;
					yTop = yBottom - (axisHeight - 1);
				}
				else
				{
					yTop = boundHeight + axisHeight * i + (int)Math.Round(realGap * i);
					yBottom = yTop + (axisHeight - 1);
				}
				axis.SetView(axis.Range.Min, axis.Range.Max, yBottom, yTop);

			}
		}

		#region Style elements

		/// <summary>
		/// Subtracted from the height of the name background in DrawYAxis.
		/// </summary>
		private readonly int _axisBound = 1;

		#region Discoverable brushes
		public Theme Theme
		{
			get { return _theme; }
			// Throws on null. Otherwise resolves the new theme's elements and restyles every owned
			// object.
			set
			{
				if (value == null)
					throw new ArgumentNullException();
				_theme = value;
				_InitThemeElementsReferences();
			}
		}

		public BrushDescr GraphBackBrush
		{
			get { return _graphBackBrush.Info; }
		}
		public PenDescr GraphBackBrushToPen { get { return _graphBackBrushToPen.GetPen(_graphBackBrush.Info); } }
		#endregion

		/// <summary>
		/// Looks up every theme element by ID, then pushes the theme to the Y axes, graphs, X axis,
		/// header and additional drawing objects. The null checks cover the first call from the
		/// constructor, before the X axis and header exist.
		/// </summary>
		private void _InitThemeElementsReferences()
		{
			// colors
			_graphBackBrush = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.GraphBackBrushID);
			_graphGridBrush = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.GraphGridBrushID);

			_selectionForePen = _theme.FindElementByID<ThemePen>(GraphControlTheme.SelectionForePenID);
			_selectionBackBrush = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.SelectionBackBrushID);

			_xAxisNameFont = _theme.FindElementByID<ThemeFont>(GraphControlTheme.XAxisNameFontID);
			_xAxisNameBrush = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.XAxisNameBrushID);
			_xAxisBackBrush = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.XAxisBackBrushID);

			_xAxisScaleMajorFont = _theme.FindElementByID<ThemeFont>(GraphControlTheme.XAxisScaleMajorFontID);
			_xAxisScaleMinorFont = _theme.FindElementByID<ThemeFont>(GraphControlTheme.XAxisScaleMinorFontID);
			_xAxisScaleMajorBrush = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.XAxisScaleMajorBrushID);
			_xAxisScaleMinorBrush = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.XAxisScaleMinorBrushID);
			_xAxisScalePen = _theme.FindElementByID<ThemePen>(GraphControlTheme.XAxisScalePenID);

			_xAxisLabelsFont = _theme.FindElementByID<ThemeFont>(GraphControlTheme.XAxisLabelsFontID);

			_sightPointPen = _theme.FindElementByID<ThemePen>(GraphControlTheme.SightPointActivePenID);

			_yAxisNameFont = _theme.FindElementByID<ThemeFont>(GraphControlTheme.YAxisNameFontID);
			_yAxisBackBrushActive = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.YAxisBackBrushActiveID);
			_yAxisBackBrushInactive = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.YAxisBackBrushInactiveID);
			_yAxisScaleFont = _theme.FindElementByID<ThemeFont>(GraphControlTheme.YAxisScaleFontID);
			_yAxisScalePen = _theme.FindElementByID<ThemePen>(GraphControlTheme.YAxisScalePenID);

			_yAxisGroupBrush = _theme.FindElementByID<ThemeBrush>(GraphControlTheme.YAxisGroupBrushID);

			_debugParamsPen = _theme.FindElementByID<ThemePen>(GraphControlTheme.XAxisLabelsForePenID + "1");

			foreach (var axis in _axes)
				axis.UpdateStyleFromTheme(_theme);
			foreach (var graph in _graphs)
				graph.UpdateStyleFromTheme(_theme);
			if(_xAxis != null)
				_xAxis.UpdateStyleFromTheme(_theme);
			if(_header != null)
				_header.UpdateStyleFromTheme(_theme);

			foreach (var li in AdditionalDrawingObjects)
			{
				foreach (var obj in li.Values)
					obj.UpdateStyleFromTheme(_theme);
			}
		}
		/// <summary>
		/// The default X axis texts are static. They are created once, under the lock on
		/// LocalizationMan.Inst, and shared by all instances.
		/// </summary>
		private static void _InitializeLocalizations()
		{
			GraphControlLocalization.InitializeLocalizations();
			lock (LocalizationMan.Inst)
			{
				if (localiz_DefXAxis_Text == null)
					localiz_DefXAxis_Text = new LocalizSentence("en", "Time",	"ru", "Время",	"de", "Zeit");
				if (localiz_DefXAxis_Units == null)
					localiz_DefXAxis_Units = GraphControlLocalization.localiz_TimeAxisUnits_Seconds;
			}
		}

		private static LocalizSentence localiz_DefXAxis_Text;
		private static LocalizSentence localiz_DefXAxis_Units;

		/// <summary>
		/// Shared by every drawing method. Each one sets the alignment it needs before drawing
		/// text.
		/// </summary>
		private readonly StringFormat _format = new StringFormat(StringFormatFlags.NoWrap);

		/// <summary>
		/// Runs only while the X axis has not been replaced by a caller. It creates the default
		/// time axis with just a name on first use, and later reapplies the localized name and
		/// units.
		/// </summary>
		private void _ApplyResources()
		{
			if (!_xAxisChanged)
			{
				if (_xAxis == null)
				{
					_xAxis = new AxisTime();
					_xAxis.Name = localiz_DefXAxis_Text.GetTranslation();
					return;
				}

				_xAxis.Name = localiz_DefXAxis_Text.GetTranslation();
				_xAxis.Units = localiz_DefXAxis_Units.GetTranslation();
			}
		}
		/// <summary>
		/// Re-translates the default X axis texts when the culture changes.
		/// </summary>
		private void LocalizableResources_OnCultureChanged()
		{
			_ApplyResources();
		}
		#endregion
	}
}
